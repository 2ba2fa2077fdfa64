// The start: does Unity's part of loading a level. For each level of the game's list it creates the objects
// that carry the level's start scripts, with the public fields a scene would have set.
using System;
using System.IO;
using UnityEngine;

public static class Levels
{
	public static readonly string[] Names = { "Opening", "Battle", "Loading", "Tutorial battle", "Town", "Congratulations" };

	public static string DataRoot;

	// A fresh world whose LoadLevel builds the levels below; PlayerPrefs are kept in prefsPath.
	public static void Install(string prefsPath)
	{
		StandIn.Reset();
		string assets = Path.Combine(FindRoot(), "src", "Assets");
		DataRoot = Path.Combine(assets, "Data");
		StandIn.ResourcesRoot = Path.Combine(assets, "Resources");
		StandIn.PrefsPath = prefsPath;
		StandIn.LevelBuilder = Build;
		LoadingScript.pendingLoadLevel = -1;
		UIScript.previousSceneIsTitle = false;
	}

	static string FindRoot()
	{
		DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "src", "Assets")))
		{
			dir = dir.Parent;
		}
		if (dir == null)
		{
			throw new DirectoryNotFoundException("src/Assets not found above " + AppContext.BaseDirectory);
		}
		return dir.FullName;
	}

	public static void Build(int level)
	{
		Console.WriteLine("== level " + level + " " + Names[level]);
		Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
		camera.tag = "MainCamera";
		// Scripts are added to an inactive object, their fields set, then the object is activated: Awake sees the fields.
		GameObject root = new GameObject(Names[level]);
		root.SetActive(false);
		switch (level)
		{
		case 0:
			OpeningScript opening = root.AddComponent<OpeningScript>();
			opening.mainSound = Music(root, "opening");
			opening.skipButtonTrans = GameObject.Find("SkipButton").transform;
			opening.myCamera = camera;
			GameObject events = new GameObject("AnimEventHandler");
			events.SetActive(false);
			AnimEventHandler handler = events.AddComponent<AnimEventHandler>();
			handler.audioClips = new AudioClip[] { new AudioClip(), new AudioClip() };
			handler.effectPrefabs = new Transform[] { ((GameObject)Resources.Load("Effects/Arrow_PF")).transform };
			handler.fader = GameObject.Find("Fader").transform;
			root.AddComponent<AnimEvent>();
			events.SetActive(true);
			break;
		case 1:
		case 3:
			SetTables(root.AddComponent<BrainLoader>());
			break;
		case 2:
			root.AddComponent<LoadingScript>();
			break;
		case 4:
			UIScript town = root.AddComponent<UIScript>();
			SetTables(town);
			town.itemTexture = new Texture[64];
			for (int i = 0; i < town.itemTexture.Length; i++)
			{
				town.itemTexture[i] = new Texture2D(1, 1);
			}
			break;
		case 5:
			root.AddComponent<CongratScript>().mainSound = Music(root, "congrat");
			break;
		}
		root.SetActive(true);
	}

	// The level's music, as a scene sets it up: the script decides whether it plays.
	static AudioSource Music(GameObject owner, string name)
	{
		AudioSource source = owner.AddComponent<AudioSource>();
		source.clip = (AudioClip)Resources.Load("Music/" + name);
		source.loop = true;
		source.playOnAwake = false;
		return source;
	}

	// Each TextAsset field xxxCSV or xxxTxt gets the data file Data/xxx.csv or Data/xxx.txt.
	static void SetTables(MonoBehaviour script)
	{
		foreach (System.Reflection.FieldInfo field in script.GetType().GetFields())
		{
			if (field.FieldType != typeof(TextAsset))
			{
				continue;
			}
			string name = field.Name;
			string file = name.EndsWith("CSV") ? name.Substring(0, name.Length - 3) + ".csv" : name.Substring(0, name.Length - 3) + ".txt";
			field.SetValue(script, new TextAsset(File.ReadAllText(Path.Combine(DataRoot, file))));
		}
	}
}
