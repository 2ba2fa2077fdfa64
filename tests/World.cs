// Test helper: each test starts as a fresh run of the host: the game's statics as at start-up, a fresh world
// built through the host's level setup, and its own PlayerPrefs file unless it continues an earlier one.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
	public static string Start(int level, string prefs = null)
	{
		// A unique file per run unless a test continues an earlier save.
		prefs = prefs ?? Path.Combine(Path.GetTempPath(), "program-test-" + Guid.NewGuid().ToString("N") + ".prefs");
		// Reset comes first, so the prefs file and seed set after it hold for the run.
		ResetStatics();
		Levels.Install(prefs);
		UnityEngine.Random.seed = 1;
		StandIn.LoadLevel(level);
		StandIn.RunSeconds(1f);
		return prefs;
	}

	public static void Tap(string name)
	{
		GameObject target = StandIn.Find(name);
		Assert.True(target != null, "no object named " + name);
		StandIn.Tap(target);
		StandIn.RunSeconds(0.5f);
	}

	public static string[] Errors()
	{
		return StandIn.Log.Where(line => line.StartsWith("Error")).ToArray();
	}

	// A new process: every static field of the game's scripts back to its initial value.
	static void ResetStatics()
	{
		foreach (Type type in typeof(UIScript).Assembly.GetTypes())
		{
			// Fields of open generic types can't be set, so those types are skipped.
			if (type.ContainsGenericParameters)
			{
				continue;
			}
			foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				// Constants and readonly fields keep their values.
				if (!field.IsLiteral && !field.IsInitOnly)
				{
					// For value types null sets the default, such as 0 or false; the initializer
					// below restores declared values.
					field.SetValue(null, null);
				}
			}
			if (type.TypeInitializer != null)
			{
				// The static initializer again (ConstructorInfo.Invoke doesn't re-run it).
				Marshal.GetDelegateForFunctionPointer<Action>(type.TypeInitializer.MethodHandle.GetFunctionPointer())();
			}
		}
	}
}
