// Stand-in for the Unity engine (UnityEngine): StandIn, the entry points that do the engine's own part
// (not Unity API): the world of objects, the frame loop, level loading, fed input and the log.
// Used by the host and the tests; it knows nothing of any game.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class StandIn
	{
		// Set by the host: makes the start objects of a level (called by LoadLevel).
		public static Action<int> LevelBuilder;
		public static float FrameTime = 1f / 30f;
		// The object the current touch points at (Physics.Raycast answers with it).
		public static GameObject Pointed;
		public static List<string> Log = new List<string>();
		public static bool EchoLog;
		public static string PrefsPath;
		public static string ResourcesRoot;
		public static List<string> OpenedUrls = new List<string>();
		public static bool QuitRequested;

		static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
		static readonly HashSet<Object> registered = new HashSet<Object>(ReferenceEqualityComparer.Instance);
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static int pendingLevel = -1;
		internal static bool inFrame;
		internal static bool pastEndOfFrame;
		static bool quitSent;

		// Every live object of the scene, active or not, in the order they were made.
		public static IEnumerable<GameObject> AllObjects { get { return objects.Where(o => !o.destroyed).ToList(); } }

		// A fresh world: every object goes (without messages); time, input, log, urls and a pending load are cleared;
		// PlayerPrefs and Resources are read again when next used. (Random keeps its seed: set Random.seed to repeat.)
		public static void Reset()
		{
			foreach (GameObject go in objects)
			{
				go.destroyed = true;
				foreach (Component c in go.components)
				{
					c.destroyed = true;
				}
			}
			objects.Clear();
			scripts.Clear();
			registered.Clear();
			destroyQueue.Clear();
			coroutines.Clear();
			pendingLevel = -1;
			inFrame = pastEndOfFrame = quitSent = false;
			QuitRequested = false;
			Pointed = null;
			Log.Clear();
			OpenedUrls.Clear();
			Time.Reset();
			Input.Clear();
			Application.loadedLevel = 0;
			PlayerPrefs.Forget();
			Resources.Forget();
		}

		// Now: the scene's objects go (not DontDestroyOnLoad ones), then LevelBuilder makes the level's.
		public static void LoadLevel(int level)
		{
			pendingLevel = -1;
			foreach (GameObject go in objects.Where(o => o.transform.parent == null && !o.keepOnLoad).ToList())
			{
				DestroyNow(go);
			}
			Application.loadedLevel = level;
			if (LevelBuilder != null)
			{
				LevelBuilder(level);
			}
		}

		// One frame: Start for new scripts, Update, coroutines, animation and audio, LateUpdate,
		// WaitForEndOfFrame coroutines, destroys that are due, OnApplicationQuit after Quit, a pending LoadLevel.
		public static void Frame()
		{
			inFrame = true;
			pastEndOfFrame = false;
			Time.Advance(FrameTime);
			Input.BeginFrame();
			foreach (MonoBehaviour script in scripts.ToList())
			{
				if (!script.started && script.isActiveAndEnabled)
				{
					if (!script.awoken)
					{
						script.Wake();
					}
					script.started = true;
					Messages.Call(script, "Start");
				}
			}
			CallAll("Update");
			foreach (Coroutine c in LiveCoroutines())
			{
				if (c.ReadyInFrame())
				{
					c.Step();
				}
			}
			foreach (GameObject go in objects.Where(o => o.activeInHierarchy).ToList())
			{
				foreach (Component c in go.components.ToList())
				{
					if (!(c is Behaviour) || ((Behaviour)c).enabled)
					{
						c.Advance(Time.deltaTime);
					}
				}
			}
			CallAll("LateUpdate");
			pastEndOfFrame = true;
			foreach (Coroutine c in LiveCoroutines())
			{
				if (c.ReadyAtEndOfFrame())
				{
					c.Step();
				}
			}
			foreach (KeyValuePair<Object, float> due in destroyQueue.Where(d => d.Value <= Time.time + 1e-5f).ToList())
			{
				destroyQueue.Remove(due);
				DestroyNow(due.Key);
			}
			coroutines.RemoveAll(c => c.done);
			if (QuitRequested && !quitSent)
			{
				quitSent = true;
				CallAll("OnApplicationQuit", false);
			}
			inFrame = false;
			if (pendingLevel >= 0)
			{
				LoadLevel(pendingLevel);
			}
		}

		public static void RunFrames(int n)
		{
			for (int i = 0; i < n; i++)
			{
				Frame();
			}
		}

		// Frames until that much unscaled time has passed.
		public static void RunSeconds(float seconds)
		{
			float end = Time.realtimeSinceStartup + seconds;
			while (Time.realtimeSinceStartup < end - 1e-5f)
			{
				Frame();
			}
		}

		// Any live object of the scene by name or path (active or not), without making a placeholder; null if none.
		public static GameObject Find(string name) { return FindByPath(name, false); }

		// Touch (and mouse button) down on the target in one frame, up in the next.
		public static void Tap(GameObject target)
		{
			TouchDown(target);
			TouchUp();
		}

		// Each runs one frame: the finger goes down on the target (Began), moves to another (Moved), lifts (Ended).
		// Frames run between them see the finger held (Stationary).
		public static void TouchDown(GameObject target)
		{
			Pointed = target;
			Input.FeedDown(ScreenPointOf(target));
			Frame();
		}

		public static void TouchMove(GameObject target)
		{
			Pointed = target;
			Input.FeedMove(target != null ? ScreenPointOf(target) : (Vector2)Input.mousePosition);
			Frame();
		}

		public static void TouchUp()
		{
			Input.FeedUp();
			Frame();
		}

		// Input.GetKeyDown(key) is true during the next frame only.
		public static void PressKey(KeyCode key) { Input.FeedKey(key); }

		// Where the target is on the screen, seen by the main camera (the screen's middle without one).
		static Vector2 ScreenPointOf(GameObject target)
		{
			Camera camera = Camera.main;
			if (target == null || camera == null)
			{
				return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
			}
			return camera.WorldToScreenPoint(target.transform.position);
		}

		static void CallAll(string message, bool startedOnly = true)
		{
			foreach (MonoBehaviour script in scripts.ToList())
			{
				if ((script.started || !startedOnly) && script.isActiveAndEnabled)
				{
					Messages.Call(script, message);
				}
			}
		}

		// Coroutines that may go on; those of a destroyed script or an inactive object end.
		static List<Coroutine> LiveCoroutines()
		{
			foreach (Coroutine c in coroutines)
			{
				if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
				{
					c.done = true;
				}
			}
			return coroutines.Where(c => !c.done).ToList();
		}

		internal static void AddLog(string line)
		{
			Log.Add(line);
			if (EchoLog)
			{
				Console.WriteLine(line);
			}
		}

		internal static void Register(GameObject go)
		{
			if (registered.Add(go))
			{
				objects.Add(go);
			}
			foreach (MonoBehaviour script in go.components.OfType<MonoBehaviour>())
			{
				RegisterScript(script);
			}
		}

		internal static void RegisterScript(MonoBehaviour script)
		{
			if (registered.Add(script))
			{
				scripts.Add(script);
			}
		}

		internal static void QueueDestroy(Object obj, float time)
		{
			destroyQueue.Add(new KeyValuePair<Object, float>(obj, time));
		}

		// Destroys now: a game object with its children and components (OnDisable, OnDestroy for woken scripts).
		internal static void DestroyNow(Object obj)
		{
			if (!obj)
			{
				return;
			}
			GameObject go = obj as GameObject;
			if (go != null)
			{
				foreach (Transform child in go.transform)
				{
					DestroyNow(child.gameObject);
				}
				bool wasActive = go.activeInHierarchy;
				foreach (Component c in go.components.ToList())
				{
					DestroyComponent(c, wasActive);
				}
				go.transform.Detach();
				go.destroyed = true;
				objects.Remove(go);
				registered.Remove(go);
			}
			else if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the game object instead.");
			}
			else if (obj is Component)
			{
				Component c = (Component)obj;
				DestroyComponent(c, c.gameObject.activeInHierarchy);
				c.gameObject.components.Remove(c);
			}
			else
			{
				obj.destroyed = true;
			}
		}

		static void DestroyComponent(Component c, bool wasActive)
		{
			MonoBehaviour script = c as MonoBehaviour;
			if (script != null)
			{
				if (script.awoken && wasActive && script.enabled)
				{
					Messages.Call(script, "OnDisable");
				}
				if (script.awoken)
				{
					Messages.Call(script, "OnDestroy");
				}
				script.StopAllCoroutines();
				scripts.Remove(script);
				registered.Remove(script);
			}
			c.destroyed = true;
		}

		// The object at that name or path: "/a/b" from a root named a, "a/b" from any a, "b" anywhere.
		internal static GameObject FindByPath(string path, bool activeOnly)
		{
			string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
			{
				return null;
			}
			bool fromRoot = path.StartsWith("/");
			foreach (GameObject go in objects)
			{
				if (go.destroyed || go.name != parts[0] || (fromRoot && go.transform.parent != null))
				{
					continue;
				}
				Transform t = go.transform;
				for (int i = 1; i < parts.Length && t != null; i++)
				{
					t = t.FindDirect(parts[i]);
				}
				if (t != null && (!activeOnly || t.gameObject.activeInHierarchy))
				{
					return t.gameObject;
				}
			}
			return null;
		}

		// A blank placeholder for absent art at that name or path (below what of the path exists).
		internal static GameObject MakePlaceholder(string path)
		{
			string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			GameObject first = FindByPath((path.StartsWith("/") ? "/" : "") + parts[0], false);
			if (first == null)
			{
				first = new GameObject(parts[0]);
				first.isBlank = true;
			}
			return parts.Length == 1 ? first : first.transform.Find(string.Join("/", parts.Skip(1))).gameObject;
		}
	}
}
