// Stand-in for the Unity engine (UnityEngine): GameObject (components, active state, layer, tag, Find, messages).
// Not Unity; written from how this project's scripts call it.
// The scene's art is absent here: GameObject.Find that finds nothing makes a blank placeholder object,
// and an engine component (renderer, animation, collider, audio source, text mesh...) asked of an object
// that lacks one is added as a blank one and kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		readonly Transform myTransform;
		internal bool activeSelfValue = true;
		int layerValue;
		string tagValue = "Untagged";

		internal bool inScene;     // false for templates loaded by Resources (not in the scene)
		internal bool isBlank;     // a placeholder for absent art (or a blank loaded template)
		internal bool layerSet;    // the scripts set the layer (else a blank object counts as in any layer)
		internal bool keepOnLoad;  // DontDestroyOnLoad

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, true) { }

		public GameObject(string name, params Type[] components) : this(name, true)
		{
			foreach (Type t in components)
			{
				AddComponent(t);
			}
		}

		internal GameObject(string name, bool inScene)
		{
			this.name = name;
			myTransform = new Transform();
			myTransform.owner = this;
			components.Add(myTransform);
			if (inScene)
			{
				EnterScene();
			}
		}

		public Transform transform { get { return myTransform; } }
		public GameObject gameObject { get { return this; } }

		public int layer
		{
			get { return layerValue; }
			set { layerValue = value; layerSet = true; }
		}

		internal void CopyLayerFrom(GameObject other)
		{
			layerValue = other.layerValue;
			layerSet = other.layerSet;
		}

		public string tag
		{
			get { return tagValue; }
			set { tagValue = value; }
		}

		public bool activeSelf { get { return activeSelfValue; } }

		public bool activeInHierarchy
		{
			get
			{
				Transform parent = myTransform.parent;
				return inScene && !destroyed && activeSelfValue && (parent == null || parent.gameObject.activeInHierarchy);
			}
		}

		// Turning an object on wakes its scripts (Awake the first time, OnEnable); turning it off
		// calls OnDisable and stops their coroutines, for it and every child whose state changes.
		public void SetActive(bool value)
		{
			if (activeSelfValue == value)
			{
				return;
			}
			List<GameObject> tree = Tree();
			bool[] before = tree.Select(g => g.activeInHierarchy).ToArray();
			activeSelfValue = value;
			for (int i = 0; i < tree.Count; i++)
			{
				if (tree[i].activeInHierarchy != before[i])
				{
					tree[i].ActiveChanged(!before[i]);
				}
			}
		}

		void ActiveChanged(bool nowActive)
		{
			foreach (MonoBehaviour script in components.OfType<MonoBehaviour>().ToList())
			{
				if (nowActive)
				{
					script.Wake();
				}
				else
				{
					script.Sleep();
				}
			}
		}

		// This object and all below it, parents before children.
		internal List<GameObject> Tree()
		{
			List<GameObject> list = new List<GameObject>();
			list.Add(this);
			for (int i = 0; i < list.Count; i++)
			{
				foreach (Transform child in list[i].transform)
				{
					list.Add(child.gameObject);
				}
			}
			return list;
		}

		// Puts this object and its children into the scene and wakes their scripts.
		internal void EnterScene()
		{
			List<GameObject> tree = Tree();
			foreach (GameObject go in tree)
			{
				go.inScene = true;
				StandIn.Register(go);
			}
			foreach (GameObject go in tree)
			{
				if (go.activeInHierarchy)
				{
					go.ActiveChanged(true);
				}
			}
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType)
		{
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.owner = this;
			components.Add(c);
			MonoBehaviour script = c as MonoBehaviour;
			if (script != null && inScene)
			{
				StandIn.RegisterScript(script);
				if (activeInHierarchy)
				{
					script.Wake();
				}
			}
			return c;
		}

		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
			{
				if (type.IsInstanceOfType(c) && !c.destroyed)
				{
					return c;
				}
			}
			Type blank = BlankTypeFor(type);
			return blank != null ? AddComponent(blank) : null;
		}

		// The engine's own art components are made on demand; scripts are not (null, like Unity).
		static Type BlankTypeFor(Type requested)
		{
			if (requested.Assembly != typeof(Object).Assembly || typeof(MonoBehaviour).IsAssignableFrom(requested) || requested == typeof(Transform))
			{
				return null;
			}
			if (requested == typeof(Renderer))
			{
				return typeof(SkinnedMeshRenderer);
			}
			if (requested == typeof(Collider))
			{
				return typeof(BoxCollider);
			}
			return requested.IsAbstract || requested == typeof(Component) || requested == typeof(Behaviour) ? null : requested;
		}

		public T[] GetComponents<T>() where T : Component { return components.OfType<T>().Where(c => !c.destroyed).ToArray(); }

		// Unity 4: active objects only, unless includeInactive.
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
		{
			return Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
		}

		public T[] GetComponentsInChildren<T>() where T : Component { return GetComponentsInChildren<T>(false); }

		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Animation animation { get { return GetComponent<Animation>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public AudioSource audio { get { return GetComponent<AudioSource>(); } }
		public Camera camera { get { return GetComponent<Camera>(); } }

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			Messages.Deliver(new[] { this }, methodName, value, options);
		}

		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, object value) { BroadcastMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, object value, SendMessageOptions options)
		{
			Messages.Deliver(Tree(), methodName, value, options);
		}

		public void SendMessageUpwards(string methodName) { SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessageUpwards(string methodName, object value) { SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
		{
			List<GameObject> chain = new List<GameObject>();
			for (Transform t = myTransform; t != null; t = t.parent)
			{
				chain.Add(t.gameObject);
			}
			Messages.Deliver(chain, methodName, value, options);
		}

		// An active object by name or path ("/root/child" from a root, "a/b" below any a); when the scene
		// holds none, an inactive one of that name, else a blank placeholder (never null: the art is absent).
		public static GameObject Find(string name)
		{
			GameObject found = StandIn.FindByPath(name, true) ?? StandIn.FindByPath(name, false);
			return found ?? StandIn.MakePlaceholder(name);
		}
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
