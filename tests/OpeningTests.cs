/*
 * Checks the opening level 0, the loading level 2 and the congratulations level 5. It sends
 * animation-event messages to the Opening object and calls the host's own entry point.
 * FollowLevels wraps StandIn.LevelBuilder after World.Start, so only loads that come later are
 * recorded, while the host still builds each level. SoundOffPrefs writes a save with sound off so
 * that a second start can check the music stays silent. Bad commands are checked by the error
 * lines they log, not by exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using App.Effects;
using UnityEngine;
using Xunit;

public class OpeningTests
{
	// The levels the game loads from now on, in order (the host's level setup still builds them).
	static List<int> FollowLevels()
	{
		List<int> levels = new List<int>();
		System.Action<int> build = StandIn.LevelBuilder;
		// The previous builder is kept and still called after recording, so levels keep being
		// built while the returned list fills with later loads.
		StandIn.LevelBuilder = level => { levels.Add(level); build(level); };
		return levels;
	}

	// A prefs file in which the sound is off, as the town's FX button leaves it and the game saves it.
	static string SoundOffPrefs()
	{
		// The setting is saved into a new prefs file that later starts read back.
		string prefs = World.Start(0);
		GameData.GetInstance().IsSoundOn = false;
		GameData.GetInstance().Save();
		return prefs;
	}

	[Fact]
	public void SkipButtonLeavesTheOpeningForTheTownThroughLoading()
	{
		World.Start(0);
		Assert.Equal(0, Application.loadedLevel);
		List<int> levels = FollowLevels();
		World.Tap("SkipButton");
		// Skipping passes through loading (2) before the town (4).
		Assert.Equal(new[] { 2, 4 }, levels);
		Assert.Equal(4, Application.loadedLevel);
		Assert.Equal("New game", StandIn.Find("Text of new slot 0").GetComponent<TextMesh>().text);
	}

	[Fact]
	public void OpeningSetsItsDepthsAndPlaysMusicOnlyWhenSoundIsOn()
	{
		World.Start(0);
		foreach (string name in new[] { "blackbar_bottom", "blackbar_top", "Fader", "SkipButton" })
		{
			// All four overlay objects must share render queue 3100.
			Assert.Equal(3100, StandIn.Find(name).renderer.material.renderQueue);
		}
		Assert.True(StandIn.Find("Opening").GetComponent<OpeningScript>().mainSound.isPlaying);

		World.Start(0, SoundOffPrefs());
		Assert.False(StandIn.Find("Opening").GetComponent<OpeningScript>().mainSound.isPlaying);
	}

	[Fact]
	public void AnimationEventsPlaySoundsEffectsAnimationsAndShowHide()
	{
		World.Start(0);
		GameObject opening = StandIn.Find("Opening");
		AnimEventHandler handler = StandIn.Find("AnimEventHandler").GetComponent<AnimEventHandler>();
		// Index 1 plays its clip on one of the handler's audio sources, while index 2 lies past
		// the clips and only logs an error.
		opening.SendMessage("playAudio", 1);
		Assert.Contains(handler.GetComponents<AudioSource>(), s => s.isPlaying && s.clip == handler.audioClips[1]);
		opening.SendMessage("playAudio", 2);
		Assert.Contains(World.Errors(), line => line.Contains("audio clip at index: 2"));

		GameObject button = StandIn.Find("SkipButton");
		opening.SendMessage("hideObject", "SkipButton");
		Assert.False(button.renderer.enabled);
		opening.SendMessage("showObject", "SkipButton");
		Assert.True(button.renderer.enabled);

		button.transform.position = new Vector3(3f, 2f, 1f);
		// The argument is the object name and the effect slot joined by a comma. Slot 0 spawns the
		// only SimpleEffect at the object's position, while a missing slot or an absent prefab
		// logs an error.
		opening.SendMessage("playEffect", "SkipButton,0");
		SimpleEffect arrow = StandIn.AllObjects.Select(o => o.GetComponent<SimpleEffect>()).Single(e => e != null);
		Assert.False(arrow.done);
		Assert.Equal(button.transform.position, arrow.transform.position);
		opening.SendMessage("playEffect", "SkipButton");
		Assert.Contains(World.Errors(), line => line.Contains("Wrong format: Must be in this format: objName,slot"));
		opening.SendMessage("playEffect", "SkipButton,1");
		Assert.Contains(World.Errors(), line => line.Contains("effect prefabs at index: 1 not exist"));

		// This uses the same "object,name" format: the named animation plays on the object, and a
		// missing name logs the format error.
		opening.SendMessage("playAnimation", "SkipButton,shine");
		Assert.True(button.animation.IsPlaying("shine"));
		opening.SendMessage("playAnimation", "SkipButton");
		Assert.Contains(World.Errors(), line => line.Contains("objName,animName"));
	}

	// The host's start: a command naming an object that isn't on screen is reported and the next one still runs.
	[Fact]
	public void HostSkipsACommandForAnObjectNotOnScreen()
	{
		string prefs = World.Start(0);
		// The first send names no object, yet Main returns 0 and the second send still runs and
		// logs its clip error.
		Assert.Equal(0, Program.Main(new[] { "--prefs", prefs, "send", "Nobody", "playAudio", "0", "send", "Opening", "playAudio", "2" }));
		StandIn.EchoLog = false;
		Assert.Contains(World.Errors(), line => line.Contains("audio clip at index: 2"));
	}

	[Fact]
	public void AnimationEventsFadeAndLoadTheirLevelsThroughLoading()
	{
		World.Start(0);
		GameObject opening = StandIn.Find("Opening");
		Renderer fader = StandIn.Find("Fader").renderer;
		// A 0.5-second fade in ends at alpha 0 with the fader disabled, and a fade out ends at
		// alpha 1 with it enabled; one second leaves room for each fade to finish.
		opening.SendMessage("fadeIn", 0.5f);
		StandIn.RunSeconds(1f);
		Assert.Equal(0f, fader.material.color.a);
		Assert.False(fader.enabled);
		opening.SendMessage("fadeOut", 0.5f);
		StandIn.RunSeconds(1f);
		Assert.Equal(1f, fader.material.color.a);
		Assert.True(fader.enabled);

		List<int> levels = FollowLevels();
		opening.SendMessage("startTutorial");
		StandIn.RunSeconds(0.5f);
		Assert.Equal(new[] { 2, 3 }, levels);

		// A fresh start is needed because startTutorial has already left the opening.
		World.Start(0);
		levels = FollowLevels();
		StandIn.Find("Opening").SendMessage("loadUIScene");
		StandIn.RunSeconds(0.5f);
		Assert.Equal(new[] { 2, 4 }, levels);
	}

	// As a won final stage does: the loading level goes on to the congratulations, whose music needs sound on.
	[Fact]
	public void LoadingGoesOnToThePendingLevelAndCongratulationsPlaysMusicOnlyWithSound()
	{
		World.Start(0);
		List<int> levels = FollowLevels();
		// Loading goes on to whichever level waits in pendingLoadLevel, here level 5.
		LoadingScript.pendingLoadLevel = 5;
		Application.LoadLevel(2);
		StandIn.RunSeconds(0.5f);
		Assert.Equal(new[] { 2, 5 }, levels);
		Assert.True(StandIn.Find("Congratulations").GetComponent<CongratScript>().mainSound.isPlaying);
		Assert.Empty(World.Errors());

		World.Start(5, SoundOffPrefs());
		Assert.False(StandIn.Find("Congratulations").GetComponent<CongratScript>().mainSound.isPlaying);
	}
}
