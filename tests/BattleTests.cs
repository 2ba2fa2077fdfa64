using System.Linq;
using App.Effects;
using UnityEngine;
using Xunit;

// Battles (level 1) as the town leaves them on "go to battle": a saved session past the tutorial with the stage
// (or arena) chosen, then level 1 loaded. The heroes are Jake (Rancher, melee) and Annie (Bounty Hunter, ranged).
public class BattleTests
{
	static BattleDirector Director { get { return BattleDirector.GetInstance(); } }

	/// <summary>
	/// Builds the session the town saves before a battle, then loads level 1 from it. Abilities
	/// passed in replace Jake's whole equipped set, and heroLevel applies to both heroes.
	/// </summary>
	static GameData Battle(int stage, bool arena = false, int heroLevel = 1, bool jakeAlone = false, params int[] jakesAbilities)
	{
		World.Start(4);
		GameData data = GameData.GetInstance();
		data.NewGame();
		data.IsTutorial = false;
		data.LastLevel = stage;
		// The arena choice travels in IsDirty.
		data.IsDirty = arena;
		if (jakeAlone)
		{
			// -1 in the second team slot leaves Jake to fight alone.
			data.Team[1] = -1;
		}
		Occupation jake = data.Players[0];
		if (jakesAbilities.Length > 0)
		{
			// Cleared first so that the listed abilities end up the only ones equipped.
			System.Array.Clear(jake.Equipped, 0, jake.Equipped.Length);
		}
		foreach (int ability in jakesAbilities)
		{
			jake.Learned[ability] = jake.Equipped[ability] = true;
		}
		for (int index = 0; index < 2; index++)
		{
			data.Players[index].Level = heroLevel;
			// Recalculate after setting Level so the stats match the new level before they are
			// saved.
			data.Players[index].Recalculate();
		}
		// Level 1 starts from the saved session, so the save must come before the load.
		data.Save();
		StandIn.LoadLevel(1);
		StandIn.RunFrames(2);
		return data;
	}

	static void RunUntil(System.Func<bool> done, float seconds)
	{
		// Polls in 0.1 s steps, so the limit can be overshot by at most one step. The final assert
		// fails the test on a timeout instead of letting it go on with the condition false.
		for (float waited = 0f; !done() && waited < seconds; waited += 0.1f)
		{
			StandIn.RunSeconds(0.1f);
		}
		Assert.True(done(), "still waiting after " + seconds + "s");
	}

	static void Tap(Component target)
	{
		StandIn.Tap(target.gameObject);
		// Every tap is followed by 1.2 s of play, so checks after Tap see its effect and any
		// running timers have moved on by that much.
		StandIn.RunSeconds(1.2f);
	}

	// 1: the team walks in, each wave comes in by its spawn kind, both sides pick targets and fight to the death,
	// and the team moves on to the stage's next wave
	[Fact]
	public void AStageWalksInSpawnsByKindFightsAndMovesOn()
	{
		Battle(2);
		Player jake = Director.Players[0], annie = Director.Players[1];
		// The team enters about 3 units left of its slots, between -3.2 and -2.8 from slot 0, and
		// walks in.
		Assert.InRange(jake.cachedTransform.position.x, Director.SlotPositions[0].x - 3.2f, Director.SlotPositions[0].x - 2.8f);
		// DialogProgress counts the enemies spawned so far. At 2, both enemies of the first wave
		// are in.
		RunUntil(() => Director.DialogProgress == 2, 10f);
		Assert.InRange(jake.cachedTransform.position.x, Director.SlotPositions[0].x - 0.5f, Director.SlotPositions[0].x + 0.5f);
		Enemy coyote = Director.Enemies[0], bandit = Director.Enemies[1];
		Assert.Equal(CharacterPreset.SpawnLeftRight, coyote.EnemyKind);
		// A SpawnLeftRight enemy may come from either side, so only its distance beyond
		// PlayerSpacing is checked.
		Assert.True(Mathf.Abs(coyote.cachedTransform.position.x) > Director.PlayerSpacing);
		Assert.Equal(CharacterPreset.SpawnLeft, bandit.EnemyKind);
		Assert.True(bandit.cachedTransform.position.x < -Director.PlayerSpacing);
		RunUntil(() => annie.target != null && bandit.target != null, 5f);
		Assert.Contains(bandit.target, new CharBase[] { jake, annie });
		RunUntil(() => !coyote.isAlive && !bandit.isAlive, 30f);
		Assert.True(jake.hp < jake.maxHp);
		// The Gunman among the spawned enemies marks the second wave.
		RunUntil(() => Director.Enemies.Take(Director.DialogProgress).Any(enemy => enemy.name == "Gunman"), 10f);
		Assert.Equal("Wave 2/2", StandIn.Find("WaveText").GetComponent<TextMesh>().text);
		Enemy gunman = Director.Enemies.First(enemy => enemy.name == "Gunman");
		Assert.Equal(CharacterPreset.SpawnRight, gunman.EnemyKind);
		Assert.True(gunman.cachedTransform.position.x > Director.PlayerSpacing);

		// a teleporting entrance ends (free to act again) also when the art has no teleIn clip
		gunman.LoadTeleportEffect();
		gunman.ANIMATION.AddClip(gunman.ANIMATION["idle"].clip, "idle");
		// holding marks the entrance in progress, and DropAnimRoutine has to clear it within 2 s.
		gunman.holding = true;
		gunman.StartCoroutine(gunman.DropAnimRoutine());
		RunUntil(() => !gunman.holding, 2f);
	}

	// 2: a hero is selected by a tap, sent to the ground or onto an enemy, and uses its ability slots
	// (a buff, a stun, a summoned pet); a slot still cooling down and a dead enemy are refused
	[Fact]
	public void CommandsSelectMoveAttackAndUseAbilitiesRefusingCoolDownAndDeadTargets()
	{
		// Jake fights alone, with only the three listed abilities in the slots tapped below.
		Battle(0, false, 1, true, 2, 12, 14);
		Player jake = Director.Players[0];
		// Commands are only taken once the first enemy is in and no turn is running.
		RunUntil(() => Director.DialogProgress == 1 && !Director.IsTurnActive, 10f);
		Tap(jake);
		Assert.Same(jake, Director.ActivePlayer);
		Tap(StandIn.Find("Stage").transform);
		Assert.Equal(1, jake.state);
		Enemy bandit = Director.Enemies[0];
		Tap(bandit);
		Assert.Same(bandit, jake.target);
		float attack = jake.attack;
		Tap(StandIn.Find("Slot0").transform);
		Assert.True(jake.attack > attack);
		Tap(StandIn.Find("Slot1").transform);
		Assert.True(bandit.isStunned);
		// Tapping a slot still cooling down must not restart it. The timer only moves on by the
		// tap's 1.2 s and stays under coolDown.
		Ability daze = jake.all[1];
		float timer = daze.timer;
		Tap(StandIn.Find("Slot1").transform);
		Assert.True(daze.timer > timer && daze.timer < daze.coolDown);
		Tap(StandIn.Find("Slot2").transform);
		Assert.Equal(1, Director.PetCount);
		Assert.Same(jake, Director.Pets[0].owner);
		RunUntil(() => !bandit.isAlive, 20f);
		// A dead enemy is refused as a target, and the hero is not sent toward it either.
		Tap(bandit);
		Assert.NotSame(bandit, jake.target);
		Assert.NotEqual(1, jake.state);
	}

	// 3: a won stage adds coins, an item and experience (here a level-up), saves them with the stage cleared,
	// and goes to the town; the final stage goes to the congratulations level instead
	[Fact]
	public void VictoryAddsCoinsItemAndExperienceSavesAndGoesToTownOrCongratulations()
	{
		GameData data = Battle(0);
		// 190 experience before the reward is meant to carry Jake to level 2.
		data.Players[0].Experience = 190;
		RunUntil(() => Application.loadedLevel == 4, 60f);
		data.Load();
		// A new game starts with 500 coins (the defeat test keeps that), so the victory pays about
		// 40 to 60.
		Assert.InRange(data.coins, 540, 560);
		// Any id above 0 on any of the four inventory pages counts as the item.
		Assert.Contains(Enumerable.Range(0, 4).SelectMany(data.GetInventory), id => id > 0);
		Assert.Equal(2, data.Players[0].Level);
		Assert.True(data.Passed[0]);

		Battle(BattleDirector.FinalStageId, false, 20);
		// Each pass closes the dialog and zeroes every spawned enemy. 120 passes bound the loop if
		// level 1 is never left.
		for (int step = 0; step < 120 && Application.loadedLevel == 1; step++)
		{
			World.Tap("DialogFrame");
			for (int index = 0; index < Director.DialogProgress; index++)
			{
				Director.Enemies[index].SetHp(0f);
			}
		}
		Assert.Equal(5, Application.loadedLevel);
	}

	// 4: when the heroes fall the battle fades out, the session is saved (no reward, the stage not cleared) and the town loads
	[Fact]
	public void DefeatSavesWithoutRewardAndGoesToTown()
	{
		GameData data = Battle(7);
		// Play time of slot 0 must grow during the battle and reach the save with the defeat.
		float playTime = GameData.GetPlayTime(0);
		RunUntil(() => Director.PlayerCount == 0, 60f);
		RunUntil(() => StandIn.Find("Fader").renderer.enabled, 5f);
		RunUntil(() => Application.loadedLevel == 4, 10f);
		Assert.True(GameData.GetPlayTime(0) > playTime);
		data.Load();
		// Still 500: a defeat pays nothing.
		Assert.Equal(500, data.coins);
		Assert.False(data.Passed[7]);
	}

	// 5: the arena's kills are its score: coins by the kill, the best score kept, an item once past its first threshold
	[Fact]
	public void ArenaPaysByKillsKeepsTheBestAndGivesAnItemPastTheThreshold()
	{
		GameData data = Battle(0, true, 20);
		Player annie = Director.Players[1];
		TextMesh score = StandIn.Find("ScoreText").GetComponent<TextMesh>();
		// The score text has seven characters before the number. The loop ends at 10 kills or
		// after 200 half-second steps.
		for (int step = 0; step < 200 && int.Parse(score.text.Substring(7)) < 10; step++)
		{
			// Annie is sent onto the first spawned enemy whenever she has no target and commands
			// are taken.
			if (annie.target == null && Director.DialogProgress > 0 && !Director.IsTurnActive)
			{
				Tap(annie);
				Tap(Director.Enemies[0]);
			}
			StandIn.RunSeconds(0.5f);
		}
		// Copied first, since a hero's death may change Players while it is being walked.
		foreach (Player player in Director.Players.Take(Director.PlayerCount).ToArray())
		{
			player.SetHp(0f);
		}
		RunUntil(() => Application.loadedLevel == 4, 20f);
		data.Load();
		int kills = data.ArenaBestKills[0];
		// One or two kills may land after the score reads 10 and before the heroes fall.
		Assert.InRange(kills, 10, 12);
		// Exactly 500 plus kills times CoinsPerKill, with nothing else added.
		Assert.Equal(500 + kills * data.ArenaStates[0].CoinsPerKill, data.coins);
		// 10 is the first of arena 0's KillThresholds.
		Assert.Contains(Enumerable.Range(0, 4).SelectMany(data.GetInventory), id => id > 0);
	}

	// 6: the app paused or quit in a battle keeps the session (its play time) in the save
	[Fact]
	public void PauseAndQuitSaveTheSession()
	{
		Battle(0);
		float playTime = GameData.GetPlayTime(0);
		StandIn.RunSeconds(3f);
		StandIn.Find("Battle").SendMessage("OnApplicationPause", true);
		// 2.9 rather than 3 leaves room for frame rounding. The pause must add the 3 s played to
		// the saved time.
		Assert.True(GameData.GetPlayTime(0) >= playTime + 2.9f);
		playTime = GameData.GetPlayTime(0);
		StandIn.RunSeconds(3f);
		StandIn.Find("Battle").SendMessage("OnApplicationQuit");
		Assert.True(GameData.GetPlayTime(0) >= playTime + 2.9f);
	}

	// Rules: a hit takes the defense off (doubled on a critical) and knocks the victim away from the attacker;
	// a hero picks an enemy by itself only within its search range (3 for melee, 4.5 for ranged);
	// a character turns both ways; a reflecting buff (DamReflect=30) stays at 30% however often stats are refreshed
	[Fact]
	public void DamageCriticalKnockBackAndTargetChoice()
	{
		Battle(0);
		Player jake = Director.Players[0], annie = Director.Players[1];
		RunUntil(() => Director.DialogProgress == 1, 10f);
		Enemy bandit = Director.Enemies[0];
		float hp = jake.hp;
		// critChance 0 and then 100 make each hit's outcome certain.
		bandit.critChance = 0;
		jake.TakeDamage(40f, bandit);
		// The hit is 40 less a quarter of the defense; with defense 20 that is 35. A critical
		// doubles the raw 40 to 80 before the same quarter is taken off.
		Assert.Equal(hp - (40f - jake.defense / 4f), jake.hp, 3);
		hp = jake.hp;
		bandit.critChance = 100;
		jake.TakeDamage(40f, bandit);
		Assert.Equal(hp - (80f - jake.defense / 4f), jake.hp, 3);
		float x = jake.cachedTransform.position.x;
		// The knock-back plays over the following frames.
		StandIn.RunFrames(3);
		Assert.True(jake.cachedTransform.position.x > x);

		jake.SetTarget(null);
		// 3.5 lies outside Jake's melee range of 3. Annie at 4 lies inside her ranged 4.5.
		bandit.cachedTransform.position = jake.cachedTransform.position + new Vector3(3.5f, 0f, 0f);
		jake.SearchTarget();
		Assert.Null(jake.target);
		annie.cachedTransform.position = bandit.cachedTransform.position + new Vector3(-4f, 0f, 0f);
		annie.SearchTarget();
		Assert.Same(bandit, annie.target);

		jake.FaceLeft();
		Assert.True(jake.IsFacingLeft());
		jake.FaceRight();
		Assert.False(jake.IsFacingLeft());

		// The buff is written straight into the next free buff slot, with no ability behind it.
		StyleSettings mirror = jake.buffs[jake.buffCount++];
		mirror.EffectKey = AbilityDef.EffectDamReflect;
		mirror.Value = 30f;
		mirror.TimeLeft = 10f;
		jake.RefreshStats();
		// A second refresh shows the reflect is set from the buff, not added each time: 30, not
		// 60.
		jake.RefreshStats();
		Assert.Equal(30, jake.reflectPercent);
	}

	// Rules: a passive (Quick Hands: CoolDown -2) shortens an ability's cool-down, which once run makes it ready again by itself
	[Fact]
	public void PassivesShortenTheCoolDownThatThenEndsByItself()
	{
		// Only strike and the passive are equipped.
		Battle(0, false, 1, false, 0, 16);
		Player jake = Director.Players[0];
		RunUntil(() => Director.DialogProgress == 1 && !Director.IsTurnActive, 10f);
		Ability strike = jake.all[0];
		// 3 s is strike's cool-down after the passive's -2.
		Assert.Equal(3f, strike.coolDown);
		Tap(jake);
		Tap(StandIn.Find("Slot0").transform);
		Assert.False(strike.isInstantCast);
		// 1.2 s after the tap plus 1.5 s is 2.7 s, still cooling. It must be ready within the next
		// 1.5 s.
		StandIn.RunSeconds(1.5f);
		Assert.False(strike.isInstantCast);
		RunUntil(() => strike.isInstantCast, 1.5f);
	}
}
