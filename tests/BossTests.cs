using System;
using System.Linq;
using App.Effects;
using UnityEngine;
using Xunit;

// Boss stages as the town leaves them on "go to battle": a saved session past the tutorial with the boss's stage
// chosen and the four first heroes recruited, in the team and at the top of the level table; then a fresh start of
// the battle level. The player's part: close each dialog and send every idle hero onto the first enemy standing.
public class BossTests
{
	static BattleDirector Director { get { return BattleDirector.GetInstance(); } }

	/// <summary>
	/// Only the enemies spawned so far, as counted by DialogProgress.
	/// </summary>
	static Enemy[] Enemies { get { return Director.Enemies.Take(Director.DialogProgress).ToArray(); } }

	static T Fight<T>(int stage) where T : Boss
	{
		// Start returns the prefs file. The second Start reopens from it, so the battle sees only
		// what was saved.
		string prefs = World.Start(4);
		GameData data = GameData.GetInstance();
		data.NewGame();
		data.IsTutorial = false;
		data.LastLevel = stage;
		for (int index = 0; index < GameData.TeamCount; index++)
		{
			data.Recruited[index] = data.Team[index] = index;
			// The last row of PlayerClassStats is the top of the level table.
			data.Players[index].Level = data.PlayerClassStats.Length - 1;
			data.Players[index].Recalculate();
		}
		data.Save();
		World.Start(1, prefs);
		Play(() => Enemies.OfType<T>().Any(), 30f);
		// Exactly one boss of that type may be in.
		return Enemies.OfType<T>().Single();
	}

	// frame by frame until done; every half second the player taps
	static void Play(Func<bool> done, float seconds)
	{
		// Runs frame by frame; every 15th frame the player taps.
		for (int frame = 0; !done() && frame * StandIn.FrameTime < seconds; frame++)
		{
			if (frame % 15 == 0)
			{
				Command();
			}
			StandIn.Frame();
		}
		Assert.True(done(), "still waiting after " + seconds + "s");
	}

	static void Command()
	{
		// While a dialog can be closed, tapping it is the only input.
		if (Director.IsDialogActive && Director.IsDialogClosing)
		{
			StandIn.Tap(StandIn.Find("DialogFrame"));
			return;
		}
		Enemy foe = Enemies.FirstOrDefault(enemy => enemy.isAlive);
		if (Director.IsTurnActive || foe == null)
		{
			return;
		}
		// Copied first, since the taps change the targets this filter reads.
		foreach (Player hero in Director.Players.Take(Director.PlayerCount).Where(hero => hero.target == null || !hero.target.isAlive).ToArray())
		{
			StandIn.Tap(hero.gameObject);
			StandIn.Tap(foe.gameObject);
		}
	}

	// the stage is won: the loading level (2) sends on to the next one, and the save has the stage cleared
	static void Won(int stage, int next, float seconds)
	{
		// Leaving level 1 must go through loading (2) with the next level pending; two frames
		// later that level is loaded.
		Play(() => Application.loadedLevel != 1, seconds);
		Assert.Equal(2, Application.loadedLevel);
		Assert.Equal(next, LoadingScript.pendingLoadLevel);
		StandIn.RunFrames(2);
		Assert.Equal(next, Application.loadedLevel);
		GameData data = GameData.GetInstance();
		data.Load();
		Assert.True(data.Passed[stage]);
		// The whole fight must log no errors.
		Assert.Empty(World.Errors());
	}

	// 1: the boss comes in after the first wave and fights; once its health is spent it plays its last scene and
	// leaves, the stage is won and the town loads
	[Theory]
	[InlineData(12)]
	[InlineData(26)]
	public void ABossFightRunsToTheBosssDeathAndTheStagesVictory(int stage)
	{
		Boss boss = Fight<Boss>(stage);
		Play(() => !boss.isAlive, 90f);
		Play(() => !Enemies.Contains(boss), 20f);
		Won(stage, 4, 30f);
	}

	// 2: Lilia's portal brings outlaws in, and she shells the heroes with her mortar and freezes them with her idol
	[Fact]
	public void LiliaSummonsThroughHerPortalAndUsesHerMortarAndIdol()
	{
		Lilia lilia = Fight<Lilia>(12);
		Ability idol = lilia.all[0], portal = lilia.all[1], mortar = lilia.all[2];
		int enemies = Enemies.Length;
		// The portal's tickCount starts at -1. Reaching 0 or more is taken as its first use.
		Assert.Equal(-1, portal.tickCount);
		Play(() => portal.tickCount >= 0, 20f);
		Assert.True(Enemies.Length > enemies);
		Play(() => idol.tickCount > 0 && mortar.tickCount > 0, 20f);
	}

	// 3: Dr Knox shoots his energy ball and his freeze ray, and after two balls runs his templates to the corner
	[Fact]
	public void DrKnoxUsesHisEnergyBallAndFreezeRayAndRunsToTheCorner()
	{
		DrKnox knox = Fight<DrKnox>(26);
		Ability ball = knox.all[0], ray = knox.all[1];
		Play(() => ball.tickCount > 0 && ray.tickCount > 0, 20f);
		// The corner is PlayerSpacing from the centre less his radius, with 0.1 of slack.
		Play(() => knox.cachedTransform.position.x <= -Director.PlayerSpacing + knox.factorRadius + 0.1f, 20f);
	}

	// 4: the Evil Chief orders chaos and raises his wall; below 70% health his next order hides him among three
	// copies at the smoke posts with his health ratio; when he falls they fall too, and his defeat ends the game
	// (level 5). The test readies that next order rather than wait out its cooldown.
	[Fact]
	public void TheEvilChiefUsesChaosAndWallHidesAmongCopiesThatFallWithHim()
	{
		EvilChief chief = Fight<EvilChief>(BattleDirector.FinalStageId);
		Play(() => chief.all[0].tickCount > 0 && chief.all[1].tickCount > 0, 20f);
		Play(() => chief.hp / chief.maxHp < 0.7f, 30f);
		chief.all[0].StartCoolDown(true);
		Play(() => Enemies.OfType<EvilChief>().Count() == 4, 30f);
		EvilChief[] copies = Enemies.OfType<EvilChief>().Where(copy => copy != chief).ToArray();
		// The chief and his copies all stand PlayerSpacing less their radius from the centre, at
		// four distinct spots.
		Assert.All(copies.Append(chief), one => Assert.Equal(Director.PlayerSpacing - one.factorRadius, Mathf.Abs(one.cachedTransform.position.x), 3));
		Assert.Equal(4, copies.Append(chief).Select(one => one.cachedTransform.position).Distinct().Count());
		Assert.True(chief.hp / chief.maxHp < 0.7f);
		Assert.All(copies, copy => Assert.Equal(chief.hp / chief.maxHp, copy.hp / copy.maxHp, 3));
		// Ten times his remaining health, with no attacker passed.
		chief.TakeDamage(chief.hp * 10f, null, false, true);
		Assert.All(copies, copy => Assert.False(copy.isAlive));
		Won(BattleDirector.FinalStageId, 5, 30f);
	}

	// 5: a team at the top of the level table beats him by play alone, with no health set by hand: the stage is
	// saved as cleared and the game goes on to the congratulations (level 5)
	[Fact]
	public void ATopLevelTeamBeatsTheEvilChiefByPlayAndTheGameGoesOn()
	{
		Fight<EvilChief>(BattleDirector.FinalStageId);
		// By play alone, so the limit is 180 s.
		Won(BattleDirector.FinalStageId, 5, 180f);
	}
}
