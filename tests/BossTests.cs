using System;
using System.Linq;
using App.Effects;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class BossTests
{
	readonly ITestOutputHelper output;
	public BossTests(ITestOutputHelper output) { this.output = output; }

	static BattleDirector Director { get { return BattleDirector.GetInstance(); } }

	[Theory]
	[InlineData(34)]
	public void Probe(int stage)
	{
		string prefs = World.Start(4);
		GameData data = GameData.GetInstance();
		data.NewGame();
		data.IsSaving = false;
		data.LastLevel = stage;
		for (int index = 0; index < 4; index++)
		{
			data.Recruited[index] = data.Team[index] = index;
			data.Players[index].Level = 30;
			data.Players[index].Recalculate();
		}
		data.Save();
		World.Start(1, prefs);
		var clock = System.Diagnostics.Stopwatch.StartNew();
		Boss boss = null;
		for (float t = 0; t < 150f && Application.loadedLevel == 1; t += 0.5f)
		{
			if (Director.IsDialogActive && Director.IsDialogClosing) World.Tap("DialogFrame");
			else if (!Director.IsTurnActive && Director.DialogProgress > 0)
				foreach (Player hero in Director.Players.Take(Director.PlayerCount).Where(h => h.target == null || !h.target.isAlive).ToArray())
				{
					Enemy foe = Director.Enemies.Take(Director.DialogProgress).FirstOrDefault(e => e.isAlive);
					if (foe == null) break;
					StandIn.Tap(hero.gameObject);
					StandIn.Tap(foe.gameObject);
				}
			StandIn.RunSeconds(0.5f);
			boss = boss ?? Director.Enemies.Take(Director.DialogProgress).OfType<Boss>().FirstOrDefault();
			string heroes = string.Join(",", Director.Players.Take(Director.PlayerCount).Select(p => p.hp.ToString("0") + "/" + p.maxHp.ToString("0")));
			string enemies = string.Join(",", Director.Enemies.Take(Director.DialogProgress).Select(e => e.name + ":" + e.hp.ToString("0")));
			string abil = boss == null ? "" : string.Join(",", Enumerable.Range(0, boss.abilityNum).Select(k => boss.all[k].GetDisplayName() + ":" + boss.all[k].tickCount));
			output.WriteLine(t + " turn=" + Director.IsTurnActive + " dlg=" + Director.IsDialogActive + " heroes=" + heroes + " enemies=" + enemies + " [" + abil + "]");
		}
		output.WriteLine("level=" + Application.loadedLevel + " wall=" + clock.Elapsed.TotalSeconds);
	}
}
