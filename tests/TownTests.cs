// The town (level 4): each of its jobs played by taps through the host's level setup, read back
// from the town's texts, the session (GameData) and the save.
using System;
using App.Effects;
using UnityEngine;
using Xunit;

public class TownTests
{
	// A saved game (slot 0) whose town tutorial is done, changed by setup before the save, continued
	// by a fresh start of the town; returns the save's prefs file.
	static string Town(Action<GameData> setup = null)
	{
		// The helper starts the town, clears the tutorial flag and applies setup. It then saves
		// and restarts on the same prefs, so each test sees state that came back from the save.
		string prefs = World.Start(4);
		GameData sess = GameData.GetInstance();
		sess.IsTutorial = false;
		if (setup != null)
		{
			setup(sess);
		}
		sess.Save();
		World.Start(4, prefs);
		return prefs;
	}

	static GameData Sess { get { return GameData.GetInstance(); } }

	static string Text(string name)
	{
		return StandIn.Find(name).GetComponent<TextMesh>().text;
	}

	static bool Shown(string name)
	{
		return StandIn.Find(name).renderer.enabled;
	}

	static AudioSource TownMusic()
	{
		// The music is picked out as the town's looping audio source.
		return Array.Find(StandIn.Find("Town").GetComponents<AudioSource>(), source => source.loop);
	}

	// The full hint box comes to the front (z -6) for a house hint and goes back on closing.
	static bool HouseHintShown()
	{
		return StandIn.Find("TownHintsFull").transform.position.z == -6f;
	}

	static void Escape()
	{
		// Half a second lets the screen react to the key.
		StandIn.PressKey(KeyCode.Escape);
		StandIn.RunSeconds(0.5f);
	}

	static void Drag(string from, string to)
	{
		// The touch goes down, moves and lifts, with frames between each step, so the town sees a
		// drag rather than a tap.
		StandIn.TouchDown(StandIn.Find(from));
		StandIn.RunFrames(3);
		StandIn.TouchMove(StandIn.Find(to));
		StandIn.RunFrames(3);
		StandIn.TouchUp();
		StandIn.RunSeconds(0.5f);
	}

	// 1 load screen
	[Fact]
	public void LoadScreenEscapeQuits()
	{
		World.Start(0);
		World.Tap("SkipButton");
		Assert.Equal("New game", Text("Text of new slot 0"));
		StandIn.RunSeconds(1f);
		// On the load screen, Escape asks the host to quit.
		Escape();
		Assert.True(StandIn.QuitRequested);
		Assert.Empty(World.Errors());
	}

	// 2 town menu
	[Fact]
	public void TownMenuOpensAHouseTogglesAudioIntoTheSaveOpensLinksAndGoesBack()
	{
		string prefs = Town();
		World.Tap("Tn_Home");
		// In the home house the coin text sits under the equipment panel's holder, while the shop
		// moves it under its own.
		Assert.Equal("Eq_coin", StandIn.Find("Text of coin").transform.parent.name);
		Assert.Equal("Jake", Text("Character name"));
		World.Tap("HintsBackground");
		Escape();
		AudioSource music = TownMusic();
		Assert.True(music.isPlaying);
		// Both taps stop the music, and the sound setting reaches the save, which the restart
		// below reads back.
		World.Tap("Music");
		World.Tap("Sound");
		Assert.False(music.isPlaying);
		World.Tap("Facebook");
		World.Tap("Website");
		Assert.Equal(new[] { "http://www.facebook.com/example.studio", "http://www.studio.example/home/game" }, StandIn.OpenedUrls);
		// Exit returns to the load screen, where slot 0 now shows as saved.
		World.Tap("Exit");
		Assert.Equal("Last saved", Text("Text of load slot 0"));
		World.Start(4, prefs);
		Assert.False(Sess.IsSoundOn);
		music = TownMusic();
		Assert.False(music.isPlaying);
		World.Tap("Music");
		Assert.True(music.isPlaying);
		// In the town, unlike on the load screen, Escape does not quit.
		Escape();
		Assert.False(StandIn.QuitRequested);
		Assert.Equal("Last saved", Text("Text of load slot 0"));
		Assert.Empty(World.Errors());
	}

	// 3 recruit
	[Fact]
	public void RecruitHiresForTheFeeAndRefusesWhenShort()
	{
		Town();
		World.Tap("Tn_Bar");
		Assert.Equal("Boris", Text("Character name"));
		Assert.Equal("300", Text("Hire fee"));
		// A fee of 300 leaving 200 means the session started with 500, and the recruit takes the
		// first free team place.
		World.Tap("Re_hire_mesh");
		Assert.Equal(200, Sess.Money);
		Assert.Equal("200", Text("Text of coin"));
		Assert.Equal(new[] { 0, 1, 2, -1 }, Sess.Team);
		Assert.Equal("Rosa", Text("Character name"));
		// The hire button hides when the next recruit can't be afforded, and a tap on it then
		// changes nothing.
		Assert.False(Shown("Re_hire_mesh"));
		World.Tap("Re_hire_mesh");
		Assert.Equal(200, Sess.Money);
		Assert.Equal(-1, Array.IndexOf(Sess.Recruited, 3));
		Assert.Empty(World.Errors());
	}

	// 4 team
	[Fact]
	public void TeamMovesMembersToTheReserveAndBackKeepingOne()
	{
		Town();
		World.Tap("Tn_Bar");
		World.Tap("Re_teamate_mesh");
		// Two taps move a member to the reserve, but the last member stays, so the team never
		// empties.
		World.Tap("Te_characterB");
		World.Tap("Te_characterB");
		Assert.Equal(new[] { 0, -1, -1, -1 }, Sess.Team);
		World.Tap("Te_characterA");
		World.Tap("Te_characterA");
		Assert.Equal(new[] { 0, -1, -1, -1 }, Sess.Team);
		// The first tap on a reserve member selects them and the second brings them back into the
		// first free place.
		World.Tap("Te_character1");
		Assert.Equal("Annie", Text("Character name"));
		World.Tap("Te_character1");
		Assert.Equal(new[] { 0, 1, -1, -1 }, Sess.Team);
		Assert.Empty(World.Errors());
	}

	// 5 shop: buy and sell; refused without money or room
	[Fact]
	public void ShopBuysAndSellsAndRefusesWithoutMoneyOrRoom()
	{
		Town();
		World.Tap("Tn_Shop");
		World.Tap("Sh_weapon_mesh");
		// Starting from 500 coins, buying costs 120, which leaves 380, and selling the item back
		// returns 60, which gives 440.
		World.Tap("Sh_buy02");
		Assert.Equal("Pocket Knife", Text("Text of Item Name"));
		World.Tap("Sh_bigCoinIcon_mesh");
		World.Tap("ConfirmationBox/L_Yes_mesh");
		Assert.Equal(380, Sess.Money);
		Assert.Equal("380", Text("Text of coin"));
		// The bought item (3) lands in the first place of GetInventory(1), and selling it leaves
		// -1 there.
		Assert.Equal(3, Sess.GetInventory(1)[0]);
		World.Tap("Sh_item01");
		World.Tap("Sh_bigCoinIcon_mesh");
		World.Tap("ConfirmationBox/L_Yes_mesh");
		Assert.Equal(440, Sess.Money);
		Assert.Equal(-1, Sess.GetInventory(1)[0]);
		// With only 10 coins the buy icon hides and the confirm taps change nothing.
		Sess.Money = 10;
		World.Tap("Sh_buy02");
		Assert.False(Shown("Sh_bigCoinIcon_mesh"));
		World.Tap("Sh_bigCoinIcon_mesh");
		World.Tap("ConfirmationBox/L_Yes_mesh");
		Assert.Equal(10, Sess.Money);
		Sess.Money = 1000;
		// Filling every place with item 1 leaves no room, so the icon hides even with 1000 coins.
		GameUtil.Fill<int>(Sess.GetInventory(1), 1);
		World.Tap("Sh_buy02");
		Assert.False(Shown("Sh_bigCoinIcon_mesh"));
		Assert.Empty(World.Errors());
	}

	// 5 upgrade (at home, on an equipped item)
	[Fact]
	public void UpgradeReplacesTheItemForItsCostAndRefusesWhenShort()
	{
		Town();
		World.Tap("Tn_Home");
		World.Tap("Eq_weapon");
		// The upgrade costs 150, which takes 500 down to 350, and replaces the weapon with item 2.
		World.Tap("Eq_bigCoinIcon_mesh");
		World.Tap("ConfirmationBox/L_Yes_mesh");
		Assert.Equal(350, Sess.Money);
		Assert.Equal(2, Sess.Players[0].Equipment[0]);
		Assert.Equal("49", Text("Text of AP"));
		Sess.Money = 50;
		// With 50 coins the hat's upgrade icon stays hidden and the hat keeps item 11.
		World.Tap("Eq_hat");
		Assert.False(Shown("Eq_bigCoinIcon_mesh"));
		Assert.Equal(11, Sess.Players[0].Equipment[1]);
		Assert.Empty(World.Errors());
	}

	// 6 equipment
	[Fact]
	public void EquipmentDragFitsOnlyTheRightSlotKindAndClass()
	{
		// Items 5 and 6 go into the first two inventory places before the save.
		Town(sess => { sess.GetInventory(1)[0] = 5; sess.GetInventory(1)[1] = 6; });
		World.Tap("Tn_Home");
		World.Tap("Eq_weapon_mesh");
		Assert.Equal("34", Text("Text of AP"));
		// A fitting drag swaps the items: 5 goes to the weapon slot, the old weapon 1 takes its
		// inventory place, and AP rises from 34 to 44.
		Drag("Eq_item01", "Eq_weapon");
		Assert.Equal(5, Sess.Players[0].Equipment[0]);
		Assert.Equal(1, Sess.GetInventory(1)[0]);
		Assert.Equal("44", Text("Text of AP"));
		Drag("Eq_item02", "Eq_weapon");	// a pistol: not for Jake's class
		Drag("Eq_item01", "Eq_hat");	// a shovel: not for the hat slot
		// The two refused drags leave both slots, both inventory places and AP unchanged.
		Assert.Equal(new[] { 5, 11 }, new[] { Sess.Players[0].Equipment[0], Sess.Players[0].Equipment[1] });
		Assert.Equal(new[] { 1, 6 }, new[] { Sess.GetInventory(1)[0], Sess.GetInventory(1)[1] });
		Assert.Equal("44", Text("Text of AP"));
		Assert.Empty(World.Errors());
	}

	// 7 trainer
	[Fact]
	public void TrainerLearnsWithPointsSlotsAbilitiesAndRefusesWithoutPoints()
	{
		// Level 2 gives the single ability point shown below.
		Town(sess => sess.Players[0].Level = 2);
		Occupation jake = Sess.Players[0];
		// This maps the trainer's buttons to ability indices, so T_ability2 is order[1] and
		// T_ability3 is order[2].
		int[] order = Sess.AbilityOrder[jake.OccupationId];
		World.Tap("Tn_Trainer");
		Assert.Equal("1", Text("Text of Ability point"));
		// An ability that can't be learned yet keeps the learn button hidden.
		World.Tap("T_ability9");	// not next to a learned one
		Assert.False(Shown("T_learn"));
		World.Tap("T_ability2");
		World.Tap("T_learn");
		Assert.True(jake.Learned[order[1]]);
		Assert.True(jake.Equipped[order[1]]);
		Assert.Equal("0", Text("Text of Ability point"));
		// Learning also equips the ability, which fills two of the three equip places.
		Assert.Equal("2/3", Text("Text of equipped ability"));
		World.Tap("T_detach");
		Assert.False(jake.Equipped[order[1]]);
		World.Tap("T_equip");
		Assert.True(jake.Equipped[order[1]]);
		// With the point spent, tapping learn changes nothing.
		World.Tap("T_ability3");	// no point left
		Assert.False(Shown("T_learn"));
		World.Tap("T_learn");
		Assert.False(jake.Learned[order[2]]);
		Assert.Empty(World.Errors());
	}

	// 8 battle map
	[Fact]
	public void MapKeepsLockedStagesSlidesAndGoesToBattleSavingTheChoice()
	{
		string prefs = Town(sess => sess.Passed[0] = true);
		World.Tap("Tn_Battle");
		World.Tap("HintsBackground");
		// Stage 2 stays locked here, so its Go button stays hidden.
		World.Tap("M_Stage02");
		Assert.False(Shown("M_Go_Gun_mesh"));
		// Next slides the map to x = -14 and back returns it to 0, compared to 3 decimal places.
		World.Tap("M_next1");
		Assert.Equal(-14f, StandIn.Find("All_Map 1").transform.localPosition.x, 3);
		World.Tap("M_back2");
		Assert.Equal(0f, StandIn.Find("All_Map 1").transform.localPosition.x, 3);
		World.Tap("M_Stage01");
		Assert.Equal("Dusty Road", Text("Text of stage name"));
		// This runs frame by frame for up to 60 frames until the town level is left.
		StandIn.Tap(StandIn.Find("M_Go_Gun_mesh"));
		for (int frame = 0; frame < 60 && Application.loadedLevel == 4; frame++)
		{
			StandIn.Frame();
		}
		// Going to battle passes through loading (2) with stage 1 pending, and the restart shows
		// the choice was saved.
		Assert.Equal(2, Application.loadedLevel);
		Assert.Equal(1, LoadingScript.pendingLoadLevel);
		Assert.Empty(World.Errors());
		World.Start(4, prefs);
		Assert.Equal(1, Sess.MapSelectedIndex);
		Assert.Equal(1, Sess.LastLevel);
		Assert.False(Sess.MapSelectedIsArena);
	}

	// 9 hints
	[Fact]
	public void HouseHintShowsOnTheFirstVisitOnly()
	{
		Town();
		World.Tap("Tn_Shop");
		Assert.StartsWith("Pick a kind of goods", Text("TownHintsFull/HintsText"));
		// The first visit to a house brings its hint forward and closing it sends the box back; on
		// later visits the hint shows only through the hints button.
		Assert.True(HouseHintShown());
		World.Tap("HintsBackground");
		Assert.False(HouseHintShown());
		World.Tap("Sh_exit_mesh");
		World.Tap("Tn_Shop");
		Assert.False(HouseHintShown());
		World.Tap("Sh_hints_mesh");
		Assert.True(HouseHintShown());
		Assert.Empty(World.Errors());
	}

	// 10 town tutorial
	[Fact]
	public void TownTutorialStepsOnTapsThenClearsTheFlagInTheSave()
	{
		string prefs = World.Start(4);
		Assert.StartsWith("Well done, partner!", Text("TownHintsBottom/HintsText"));
		// Seven taps step the bottom hint to its last line, and any tap advances it, here on the
		// shop.
		for (int step = 1; step < 8; step++)
		{
			World.Tap("Tn_Shop");
		}
		Assert.Equal("That's all, partner. Good luck out there!", Text("TownHintsBottom/HintsText"));
		Assert.True(Sess.IsTutorial);
		// The eighth tap clears the flag and shows the town's welcome hint instead of opening the
		// shop.
		World.Tap("Tn_Shop");
		Assert.False(Sess.IsTutorial);
		Assert.StartsWith("Welcome to town!", Text("TownHintsFull/HintsText"));
		Assert.Empty(World.Errors());
		// After the restart the flag stays cleared, so a shop tap now opens the shop and moves the
		// coin text under it.
		World.Start(4, prefs);
		Assert.False(Sess.IsTutorial);
		World.Tap("Tn_Shop");
		Assert.Equal("Sh_coin", StandIn.Find("Text of coin").transform.parent.name);
	}
}
