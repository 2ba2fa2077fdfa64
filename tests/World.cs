// Test helper: each test starts a fresh world through the host's level setup, with its own PlayerPrefs file.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
	public static string Start(int level, string prefs = null)
	{
		prefs = prefs ?? Path.Combine(Path.GetTempPath(), "program-test-" + Guid.NewGuid().ToString("N") + ".prefs");
		Levels.Install(prefs);
		UnityEngine.Random.seed = 1;
		StandIn.LoadLevel(level);
		StandIn.RunSeconds(1f);
		return prefs;
	}

	public static void Tap(string name)
	{
		StandIn.Tap(StandIn.Find(name));
		StandIn.RunSeconds(0.5f);
	}
}
