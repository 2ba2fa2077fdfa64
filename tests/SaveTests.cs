/*
 * Checks save slots on the load screen, reached by skipping the opening. Choosing an empty slot
 * starts and saves a new game, a restart on the same prefs file continues it, and deleting asks
 * yes or no. Slot meshes are numbered from 1 while HasSave takes indices from 0, so the third slot
 * is HasSave(2).
 */
using App.Effects;
using UnityEngine;
using Xunit;

public class SaveTests
{
	// The load screen as the game shows it: the opening skipped into the town.
	static string LoadScreen(string prefs = null)
	{
		prefs = World.Start(0, prefs);
		World.Tap("SkipButton");
		StandIn.RunSeconds(2f);
		return prefs;
	}

	// An empty slot (the third) chosen on the load screen: a new game, saved in that slot.
	static string NewGame()
	{
		string prefs = LoadScreen();
		// The third slot is empty in a fresh prefs file, so tapping it starts a new game.
		World.Tap("L_Save03_mesh");
		StandIn.RunSeconds(2f);
		return prefs;
	}

	[Fact]
	public void AnEmptySlotStartsANewGameInTheTutorialBattle()
	{
		NewGame();
		GameData sess = GameData.GetInstance();
		Assert.Equal(3, Application.loadedLevel);
		Assert.True(sess.IsTutorial);
		Assert.Equal(new[] { 0, 1, -1, -1 }, sess.Team);
		Assert.Equal(GameData.StartMoney, sess.Money);
		Assert.True(GameData.HasSave(2));
		Assert.False(GameData.HasSave(0));
	}

	[Fact]
	public void TheSlotContinuesAfterARestartWithWhatWasSaved()
	{
		string prefs = NewGame();
		GameData sess = GameData.GetInstance();
		sess.Money = 123;
		sess.Recruited[2] = 2;
		sess.Team[2] = 2;
		sess.Passed[5] = true;
		sess.IsMusicOn = false;
		sess.Save();
		LoadScreen(prefs);
		World.Tap("L_Save03_mesh");
		sess = GameData.GetInstance();
		// The 123 set through Money before the save comes back through coins after the reload.
		Assert.Equal(123, sess.coins);
		Assert.Equal(new[] { 0, 1, 2, -1 }, sess.Team);
		Assert.Equal(2, sess.Recruited[2]);
		Assert.True(sess.Passed[5]);
		Assert.False(sess.IsMusicOn);
		Assert.Equal(4, Application.loadedLevel);
		Assert.Empty(World.Errors());
	}

	[Fact]
	public void DeleteEmptiesTheSlotOnYesAndKeepsItOnNo()
	{
		string prefs = NewGame();
		LoadScreen(prefs);
		// Delete opens a yes-or-no box: No keeps slot 2, while Yes removes its PlayerPrefs keys
		// and relabels the slot as new.
		World.Tap("L_Delete3_mesh");
		World.Tap("Load_Save/L_mesh/L_animate/L_No_mesh");
		Assert.True(GameData.HasSave(2));
		World.Tap("L_Delete3_mesh");
		World.Tap("Load_Save/L_mesh/L_animate/L_Yes_mesh");
		Assert.False(GameData.HasSave(2));
		Assert.False(PlayerPrefs.HasKey("Slot2.Money"));
		Assert.Equal("New game", StandIn.Find("Text of new slot 2").GetComponent<TextMesh>().text);
		Assert.Empty(World.Errors());
	}
}
