using System;
using System.Collections.Generic;
using System.Reflection;
using App.Effects;
using UnityEngine;
using Xunit;

public class DataTests
{
	// The town hands the twelve tables to GameData.LoadAll (as BrainLoader does) and reads its own texts:
	// one row of each file, read back under the names the battle and the town read it by.
	[Fact]
	public void EachTableArrivesInTheFieldTheCodeReads()
	{
		// Loading the town reads every table, and no errors may be logged on the way.
		World.Start(4);
		Assert.Empty(World.Errors());
		GameData data = GameData.GetInstance();
		Assert.Equal("glowMaterial", data.EffectSwaps["Effects/Healing_PF"].MaterialNodeNames[0]);  // simpleEffect.csv
		Assert.Equal(150, data.Items[1].UpgradeCost);                                             // item.csv
		AbilityDef taunt = data.ShopRows[Occupation.JobRancher][11];                              // playerAbility.csv
		// Effect keys are read back through EffectTypeNames.
		Assert.Equal(AbilityDef.EffectTypeNames[taunt.EffectKeys[1]] + "=" + taunt.EffectValues[1], "DefAdd=20");
		Assert.Equal(AbilityDef.TargetAFriend, data.EnemyAbilities[1].TargetType);                // enemyAbility.csv
		Assert.Equal(6, data.PlayerClassStats[30].StatCritical);                                  // playerClassBaseStat.csv
		Assert.Equal(600, data.EnemyClassStats[50].StatHealth);                                   // enemyClassBaseStat.csv
		Assert.Equal(300, data.Players[2].HireFee);                                               // player.csv
		Assert.Equal("Hawk", data.Pets[1].CharacterName);                                         // pet.csv
		// Enemies are referred to by their index in UnitIds, and the stage uses that index.
		int chief = Array.IndexOf(data.UnitIds, "ECC");                                           // enemyID.txt
		Assert.Equal("EvilChief", data.Presets[chief].BossId);                                    // enemy.csv
		Assert.Equal(chief, data.Stages[34].Waves[1].EnemyIds[0]);                                // stage.csv
		Assert.Equal(new[] { 10, 20, 30 }, data.ArenaStates[0].KillThresholds);                   // arena.csv
		UIScript town = StandIn.Find("Town").GetComponent<UIScript>();
		Assert.EndsWith("and the map to go to battle.", Read<string[][]>(town, "hints")[0][1]);  // hints.csv
		Assert.Equal("Play time {0}", Read<Dictionary<string, string>>(town, "otherTexts")["PlayTime"]); // otherTexts.csv
		Assert.StartsWith("Well done, partner! You beat", StandIn.Find("TownHintsBottom/HintsText").GetComponent<TextMesh>().text); // TownHelp.txt
	}

	static T Read<T>(object owner, string field)
	{
		// Reads a private instance field. If the field is renamed, GetField returns null and the
		// call throws.
		return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
	}
}
