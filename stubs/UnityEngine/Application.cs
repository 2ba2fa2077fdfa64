// Stand-in for the Unity engine (UnityEngine): Application, Time, Screen, Debug, PlayerPrefs, Resources, TextAsset.
// Not Unity; written from how this project's scripts call it. Time only moves with StandIn's frames (no wall clock);
// PlayerPrefs live in the file at StandIn.PrefsPath; Resources.Load reads the folder at StandIn.ResourcesRoot.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public static class Application
	{
		public static int loadedLevel { get; internal set; }

		// Like Unity, the level is loaded at the end of the frame (by StandIn).
		public static void LoadLevel(int index) { StandIn.pendingLevel = index; }

		public static void Quit() { StandIn.QuitRequested = true; }

		public static void OpenURL(string url)
		{
			StandIn.OpenedUrls.Add(url);
			Debug.Log("OpenURL " + url);
		}
	}

	public static class Time
	{
		static float timeScaleValue = 1f;

		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float realtimeSinceStartup { get; internal set; }
		public static int frameCount { get; internal set; }
		internal static float unscaledFrameTime;

		public static float timeScale
		{
			get { return timeScaleValue; }
			set { timeScaleValue = value; }
		}

		internal static void Advance(float frameTime)
		{
			frameCount++;
			unscaledFrameTime = frameTime;
			deltaTime = frameTime * timeScaleValue;
			time += deltaTime;
			realtimeSinceStartup += frameTime;
		}

		internal static void Reset()
		{
			time = deltaTime = realtimeSinceStartup = unscaledFrameTime = 0f;
			frameCount = 0;
			timeScaleValue = 1f;
		}
	}

	public static class Screen
	{
		public static int width { get { return 960; } }
		public static int height { get { return 640; } }
	}

	// Lines go to StandIn.Log (and the console when StandIn.EchoLog).
	public static class Debug
	{
		public static void Log(object message) { StandIn.AddLog(message == null ? "Null" : message.ToString()); }
		public static void LogWarning(object message) { StandIn.AddLog("Warning: " + message); }
		public static void LogError(object message) { StandIn.AddLog("Error: " + message); }
		public static void LogException(Exception exception) { StandIn.AddLog("Error: " + exception); }
	}

	// Kept in memory and written to the file at StandIn.PrefsPath on every change (memory only when it is null).
	// The file is read the first time PlayerPrefs is used with that path. One line a key: type, key, value.
	public static class PlayerPrefs
	{
		static Dictionary<string, object> values;
		static string loadedFrom;

		static Dictionary<string, object> Values
		{
			get
			{
				if (values == null || loadedFrom != StandIn.PrefsPath)
				{
					Load();
				}
				return values;
			}
		}

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { object v; return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue; }
		public static float GetFloat(string key) { return GetFloat(key, 0f); }
		public static float GetFloat(string key, float defaultValue) { object v; return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue; }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { object v; return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue; }

		public static void SetInt(string key, int value) { Values[key] = value; Save(); }
		public static void SetFloat(string key, float value) { Values[key] = value; Save(); }
		public static void SetString(string key, string value) { Values[key] = value; Save(); }

		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { Values.Remove(key); Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }

		public static void Save()
		{
			string path = StandIn.PrefsPath;
			if (path == null || values == null)
			{
				return;
			}
			string folder = Path.GetDirectoryName(Path.GetFullPath(path));
			Directory.CreateDirectory(folder);
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, object> pair in values)
			{
				string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
				string value = pair.Value is float ? ((float)pair.Value).ToString("R", CultureInfo.InvariantCulture) : pair.Value.ToString();
				text.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(value)).Append('\n');
			}
			File.WriteAllText(path, text.ToString());
		}

		static void Load()
		{
			values = new Dictionary<string, object>();
			loadedFrom = StandIn.PrefsPath;
			if (loadedFrom == null || !File.Exists(loadedFrom))
			{
				return;
			}
			foreach (string line in File.ReadAllLines(loadedFrom))
			{
				string[] parts = line.Split('\t');
				if (parts.Length != 3)
				{
					continue;
				}
				string key = Unescape(parts[1]), value = Unescape(parts[2]);
				if (parts[0] == "int")
				{
					values[key] = int.Parse(value, CultureInfo.InvariantCulture);
				}
				else if (parts[0] == "float")
				{
					values[key] = float.Parse(value, CultureInfo.InvariantCulture);
				}
				else
				{
					values[key] = value;
				}
			}
		}

		// Forget what was read; the next use reads the file again.
		internal static void Forget() { values = null; }

		static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

		static string Unescape(string s)
		{
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					char next = s[++i];
					result.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
				}
				else
				{
					result.Append(s[i]);
				}
			}
			return result.ToString();
		}
	}

	public class TextAsset : Object
	{
		readonly byte[] data;

		public TextAsset(string text) : this("", new UTF8Encoding(false).GetBytes(text)) { }

		internal TextAsset(string name, byte[] data)
		{
			this.name = name;
			this.data = data;
		}

		public string text { get { return new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF'); } }
		public byte[] bytes { get { return data; } }
	}

	// Finds a file under StandIn.ResourcesRoot by its path without extension (folders and names match
	// without regard to case). Text files give a TextAsset, images a Texture2D, sounds an AudioClip,
	// .prefab a blank template GameObject (not in the scene; Instantiate makes scene copies), .mat a Material.
	// The same file gives the same object each time. No file: null, as in Unity.
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		static readonly string[] textFiles = { ".txt", ".csv", ".bytes", ".json", ".xml" };
		static readonly string[] imageFiles = { ".png", ".jpg", ".jpeg", ".tga", ".psd" };
		static readonly string[] soundFiles = { ".wav", ".mp3", ".ogg" };

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance)
		{
			if (StandIn.ResourcesRoot == null || path == null)
			{
				return null;
			}
			string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			string folder = StandIn.ResourcesRoot;
			for (int i = 0; i < parts.Length - 1 && folder != null; i++)
			{
				folder = Match(Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0], parts[i]);
			}
			if (folder == null || parts.Length == 0)
			{
				return null;
			}
			string name = parts[parts.Length - 1];
			foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
			{
				if (!string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				Object asset = Asset(file);
				if (asset != null && systemTypeInstance.IsInstanceOfType(asset))
				{
					return asset;
				}
			}
			return null;
		}

		// The folder of that name: the exact name first, else the same name in other case.
		static string Match(string[] folders, string name)
		{
			return folders.FirstOrDefault(f => Path.GetFileName(f) == name)
				?? folders.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
		}

		static Object Asset(string file)
		{
			Object asset;
			if (loaded.TryGetValue(file, out asset) && asset)
			{
				return asset;
			}
			string name = Path.GetFileNameWithoutExtension(file);
			string extension = Path.GetExtension(file).ToLowerInvariant();
			if (textFiles.Contains(extension))
			{
				asset = new TextAsset(name, File.ReadAllBytes(file));
			}
			else if (imageFiles.Contains(extension))
			{
				asset = new Texture2D(0, 0) { name = name };
			}
			else if (soundFiles.Contains(extension))
			{
				asset = new AudioClip(name, 0f);
			}
			else if (extension == ".prefab")
			{
				GameObject template = new GameObject(name, false);
				template.isBlank = true;
				// A line "child/path: clip=seconds ..." names the clips of the animation the art has on that child.
				foreach (string line in File.ReadAllLines(file).Where(l => l.Contains(":")))
				{
					string[] halves = line.Split(':');
					Animation animation = template.transform.Find(halves[0].Trim()).gameObject.AddComponent<Animation>();
					foreach (string clip in halves[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] nameAndLength = clip.Split('=');
						float length = nameAndLength.Length > 1 ? float.Parse(nameAndLength[1], CultureInfo.InvariantCulture) : 0f;
						animation.AddClip(new AnimationClip(nameAndLength[0], length), nameAndLength[0]);
					}
				}
				asset = template;
			}
			else if (extension == ".mat")
			{
				asset = new Material { name = name };
			}
			else
			{
				return null;
			}
			loaded[file] = asset;
			return asset;
		}

		internal static void Forget() { loaded.Clear(); }
	}
}
