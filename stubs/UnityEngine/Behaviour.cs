// Stand-in for the Unity engine (UnityEngine): Behaviour, MonoBehaviour, coroutines and script messages.
// Not Unity; written from how this project's scripts call it.
// Scripts get their messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit,
// SendMessage...) by reflection, private methods too. A coroutine's first step runs inside StartCoroutine;
// later steps run in StandIn.Frame (yield null: next frame; WaitForSeconds: game time; WaitForEndOfFrame;
// a nested IEnumerator or Coroutine: when it ends). Coroutines end with their script or when its object is turned off.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool enabledValue = true;

		public virtual bool enabled
		{
			get { return enabledValue; }
			set { enabledValue = value; }
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;

		// A script's enabled switch calls its OnEnable / OnDisable (once it is awake on an active object).
		public override bool enabled
		{
			get { return enabledValue; }
			set
			{
				if (enabledValue == value)
				{
					return;
				}
				enabledValue = value;
				if (awoken && gameObject.activeInHierarchy)
				{
					Messages.Call(this, value ? "OnEnable" : "OnDisable");
				}
			}
		}

		internal bool isActiveAndEnabled { get { return enabledValue && !destroyed && owner.activeInHierarchy; } }

		// Awake the first time its object is active, then OnEnable.
		internal void Wake()
		{
			if (!awoken)
			{
				awoken = true;
				Messages.Call(this, "Awake");
			}
			if (enabledValue && !destroyed && owner.activeInHierarchy)
			{
				Messages.Call(this, "OnEnable");
			}
		}

		// Its object was turned off.
		internal void Sleep()
		{
			if (awoken && enabledValue)
			{
				Messages.Call(this, "OnDisable");
			}
			StopAllCoroutines();
		}

		internal override Component CopyFor(GameObject newOwner)
		{
			MonoBehaviour copy = (MonoBehaviour)base.CopyFor(newOwner);
			copy.awoken = false;
			copy.started = false;
			return copy;
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				// Unity returns null here; this stub returns a Coroutine that is already done, so
				// yielding it does not wait.
				return new Coroutine(this, null);
			}
			Coroutine coroutine = new Coroutine(this, routine);
			StandIn.coroutines.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in StandIn.coroutines.Where(c => c.owner == this && c.routine == routine))
			{
				c.done = true;
			}
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine c in StandIn.coroutines.Where(c => c.owner == this))
			{
				c.done = true;
			}
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HideInInspector : Attribute { }

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	// A running coroutine: a stack of enumerators (a nested IEnumerator runs on top of its caller).
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;

		int resumeFrame;          // yield null and the like: not before this frame
		float resumeTime;         // WaitForSeconds: not before this game time
		int endOfFrame = -1;      // WaitForEndOfFrame: at the end of this frame
		Coroutine waitingFor;     // yield return a Coroutine

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
			if (routine != null)
			{
				stack.Push(routine);
			}
			else
			{
				done = true;
			}
		}

		internal bool ReadyInFrame()
		{
			return !done && endOfFrame < 0 && Time.frameCount >= resumeFrame && Time.time >= resumeTime - 1e-5f && (waitingFor == null || waitingFor.done);
		}

		internal bool ReadyAtEndOfFrame() { return !done && endOfFrame >= 0 && Time.frameCount >= endOfFrame; }

		// Runs until the next yield that waits, or to the end.
		internal void Step()
		{
			waitingFor = null;
			endOfFrame = -1;
			while (!done && stack.Count > 0)
			{
				IEnumerator top = stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					done = true;
					return;
				}
				if (!more)
				{
					stack.Pop();
					continue;
				}
				object yielded = top.Current;
				if (yielded is IEnumerator)
				{
					stack.Push((IEnumerator)yielded);
					continue;
				}
				Wait(yielded);
				return;
			}
			done = true;
		}

		void Wait(object yielded)
		{
			resumeFrame = Time.frameCount + 1;
			resumeTime = 0f;
			if (yielded is WaitForSeconds)
			{
				resumeTime = Time.time + ((WaitForSeconds)yielded).seconds;
			}
			else if (yielded is WaitForEndOfFrame)
			{
				endOfFrame = StandIn.inFrame && !StandIn.pastEndOfFrame ? Time.frameCount : Time.frameCount + 1;
			}
			else if (yielded is Coroutine)
			{
				waitingFor = (Coroutine)yielded;
			}
		}
	}

	// Calls a script's message methods by name through reflection.
	internal static class Messages
	{
		static readonly Dictionary<(Type, string), MethodInfo[]> found = new Dictionary<(Type, string), MethodInfo[]>();

		// Instance methods of that name on the script's class or its bases (the most derived first).
		static MethodInfo[] Methods(Type type, string name)
		{
			var key = (type, name);
			MethodInfo[] methods;
			if (!found.TryGetValue(key, out methods))
			{
				List<MethodInfo> list = new List<MethodInfo>();
				for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				{
					list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod));
				}
				methods = list.ToArray();
				found[key] = methods;
			}
			return methods;
		}

		// Calls the message with no argument, if the script has it. True when it had it.
		internal static bool Call(MonoBehaviour script, string name)
		{
			MethodInfo method = Methods(script.GetType(), name).FirstOrDefault(m => m.GetParameters().Length == 0);
			if (method == null)
			{
				return false;
			}
			Invoke(script, method, new object[0]);
			return true;
		}

		// Like SendMessage: a one-argument method taking the value, or one with no argument.
		internal static bool Call(MonoBehaviour script, string name, object value)
		{
			MethodInfo[] methods = Methods(script.GetType(), name);
			MethodInfo method = methods.FirstOrDefault(m => m.GetParameters().Length == 1 && Accepts(m.GetParameters()[0].ParameterType, value))
				?? methods.FirstOrDefault(m => m.GetParameters().Length == 0);
			if (method == null)
			{
				return false;
			}
			Invoke(script, method, method.GetParameters().Length == 1 ? new[] { value } : new object[0]);
			return true;
		}

		static bool Accepts(Type parameter, object value)
		{
			return value == null ? !parameter.IsValueType : parameter.IsInstanceOfType(value);
		}

		// An exception in a script is logged (as Unity does) and the frame goes on.
		static void Invoke(MonoBehaviour script, MethodInfo method, object[] args)
		{
			object result;
			try
			{
				result = method.Invoke(script, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return;
			}
			if (result is IEnumerator && script.gameObject.activeInHierarchy)
			{
				script.StartCoroutine((IEnumerator)result);
			}
		}

		// SendMessage / BroadcastMessage / SendMessageUpwards: every script on those objects that are active
		// (disabled scripts too, like Unity).
		internal static void Deliver(IEnumerable<GameObject> objects, string name, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (GameObject go in objects.Where(g => g.activeInHierarchy).ToList())
			{
				foreach (MonoBehaviour script in go.components.OfType<MonoBehaviour>().ToList())
				{
					if (!script.destroyed)
					{
						received |= Call(script, name, value);
					}
				}
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError("SendMessage " + name + " has no receiver!");
			}
		}
	}
}
