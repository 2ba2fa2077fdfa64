// Stand-in for the Unity engine (UnityEngine): Object, the base of everything the engine holds
// (name, == null after Destroy, Instantiate, Destroy, DontDestroyOnLoad).
// Not Unity; written from how this project's scripts call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int lastInstanceId;

		string objectName = "";
		int instanceId = ++lastInstanceId;
		internal bool destroyed;

		public virtual string name
		{
			get { return objectName; }
			set { objectName = value; }
		}

		public int GetInstanceID() { return instanceId; }

		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		// Like Unity: a destroyed object compares equal to null and counts as false.
		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = IsNull(a), bNull = IsNull(b);
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }
		public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && destroyed; }
		public override int GetHashCode() { return instanceId; }

		// A fresh identity for a copy made by Instantiate.
		internal Object CopyAsNew()
		{
			Object copy = (Object)MemberwiseClone();
			copy.instanceId = ++lastInstanceId;
			copy.destroyed = false;
			return copy;
		}

		// Destroys the object at the end of this frame (or t seconds of game time later).
		public static void Destroy(Object obj, float t)
		{
			if (!IsNull(obj))
			{
				StandIn.QueueDestroy(obj, Time.time + t);
			}
		}

		public static void Destroy(Object obj) { Destroy(obj, 0f); }

		public static void DestroyImmediate(Object obj)
		{
			if (!IsNull(obj))
			{
				StandIn.DestroyNow(obj);
			}
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target is Component ? ((Component)target).gameObject : target as GameObject;
			if (go != null)
			{
				go.transform.root.gameObject.keepOnLoad = true;
			}
		}

		public static Object Instantiate(Object original)
		{
			return Clone(original, null, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Clone(original, position, rotation);
		}

		// A game object (or a component's game object) is copied with its children and components;
		// references between them are pointed at the copies. Other objects (materials...) are copied alone.
		static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			if (IsNull(original))
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			GameObject source = original is Component ? ((Component)original).gameObject : original as GameObject;
			if (source == null)
			{
				Object single = original is Material ? new Material((Material)original) : original.CopyAsNew();
				single.name = original.name + "(Clone)";
				return single;
			}
			Dictionary<Object, Object> copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject copy = CopyTree(source, null, copies);
			copy.name = source.name + "(Clone)";
			if (position.HasValue)
			{
				copy.transform.position = position.Value;
				copy.transform.rotation = rotation.Value;
			}
			foreach (Object o in copies.Values)
			{
				if (o is Component)
				{
					RedirectFields((Component)o, copies);
				}
			}
			copy.EnterScene();
			return copies[original];
		}

		static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> copies)
		{
			GameObject copy = new GameObject(source.name, false);
			copy.tag = source.tag;
			copy.CopyLayerFrom(source);
			copy.activeSelfValue = source.activeSelfValue;
			copy.isBlank = source.isBlank;
			copies[source] = copy;
			copies[source.transform] = copy.transform;
			copy.transform.SetLocal(parent, source.transform.localPosition, source.transform.localRotation, source.transform.localScale);
			foreach (Component c in source.components)
			{
				if (!(c is Transform))
				{
					Component cc = c.CopyFor(copy);
					copy.components.Add(cc);
					copies[c] = cc;
				}
			}
			foreach (Transform child in source.transform)
			{
				CopyTree(child.gameObject, copy.transform, copies);
			}
			return copy;
		}

		// In the scripts' fields, references inside the copied hierarchy point at the copies;
		// arrays and lists are copied too. (Engine components copy their own state in CopyFor.)
		static void RedirectFields(Component c, Dictionary<Object, Object> copies)
		{
			for (Type t = c.GetType(); t.Assembly != typeof(Object).Assembly; t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					object value = f.GetValue(c);
					if (value is Object && copies.ContainsKey((Object)value))
					{
						f.SetValue(c, copies[(Object)value]);
					}
					else if (value is Array)
					{
						Array array = (Array)((Array)value).Clone();
						for (int i = 0; array.Rank == 1 && i < array.Length; i++)
						{
							object item = array.GetValue(i);
							if (item is Object && copies.ContainsKey((Object)item))
							{
								array.SetValue(copies[(Object)item], i);
							}
						}
						f.SetValue(c, array);
					}
					else if (value is IList && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
					{
						IList list = (IList)Activator.CreateInstance(value.GetType());
						foreach (object item in (IList)value)
						{
							list.Add(item is Object && copies.ContainsKey((Object)item) ? copies[(Object)item] : item);
						}
						f.SetValue(c, list);
					}
				}
			}
		}
	}
}
