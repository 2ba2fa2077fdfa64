using System.Collections.Generic;
using System.Linq;
using App.Effects;
using UnityEngine;
using Xunit;

public class DialogTests
{
	/// <summary>
	/// The three lines after which the tutorial waits for a player action, in the order the hands
	/// must point at them.
	/// </summary>
	const string MoveLine = "Tap me, then tap the marker on the ground to walk there.";
	const string AttackLine = "Good! Now tap me, then tap the outlaw to attack him.";
	const string AbilityLine = "Tap me, then tap one of my abilities below to use it.";

	static string DialogText()
	{
		// The frame and its child text mesh must both be in the scene for this read to succeed.
		return StandIn.Find("DialogFrame").transform.Find("text").GetComponent<TextMesh>().text;
	}

	// the hit points of everyone in the fight
	static float Health(BattleDirector director)
	{
		// Players are counted up to PlayerCount and enemies up to DialogProgress, so a drop in
		// this sum means one of those units took damage.
		return director.Players.Take(director.PlayerCount).Sum(unit => unit.hp) + director.Enemies.Take(director.DialogProgress).Sum(unit => unit.hp);
	}

	// 1: a new game's first battle runs the tutorial's lines, points the hand at each move it waits for,
	// and ends in the town with the first level cleared and saved
	[Fact]
	public void NewGameTutorialBattleRunsItsStepsAndEndsInTheTown()
	{
		// Skipping the opening reaches the load screen, and the first slot in a fresh prefs file
		// starts the tutorial battle at level 3.
		string prefs = World.Start(0);
		World.Tap("SkipButton");
		StandIn.RunSeconds(2f);
		World.Tap("L_Save01_mesh");
		StandIn.RunSeconds(2f);
		Assert.Equal(3, Application.loadedLevel);
		Transform hand = StandIn.Find("Hand(Clone)").transform;
		Transform upHand = StandIn.Find("UpHand(Clone)").transform;
		Vector3 hidden = hand.position;
		List<string> lines = new List<string>();
		HashSet<string> pointed = new HashSet<string>();
		bool moved = false;
		Vector3 marker = Vector3.zero;
		Enemy[] outlaws = null;
		// The polling ends once the battle level is left, or after 2000 steps of 0.25 seconds,
		// which is 500 seconds of game time.
		for (int step = 0; Application.loadedLevel == 3 && step < 2000; step++)
		{
			BattleDirector director = BattleDirector.GetInstance();
			if (director.IsDialogActive && director.IsDialogClosing)
			{
				// A line stays up across several polls, so comparing it with the last recorded
				// line keeps each line from being recorded twice.
				if (lines.LastOrDefault() != DialogText())
				{
					lines.Add(DialogText());
					// each wait held the script until its condition: the marker reached, the outlaws dead
					if (DialogText() == AttackLine)
					{
						// The attack line only follows the move, so Jake must stand within 0.8
						// units of the marker, measured flat with height ignored.
						Vector3 offset = StandIn.Find("Jake").transform.position - marker;
						offset.y = 0f;
						Assert.True(offset.magnitude < 0.8f);
						outlaws = new[] { director.Enemies[0] };
					}
					else if (DialogText() == AbilityLine)
					{
						// The first outlaw must be dead before the ability line. Then the two
						// enemies up to DialogProgress become the ones checked at the tenth line.
						Assert.True(outlaws.All(outlaw => outlaw.hp <= 0f));
						outlaws = director.Enemies.Take(director.DialogProgress).ToArray();
						Assert.Equal(2, outlaws.Length);
					}
					else if (lines.Count == 10)
					{
						Assert.True(outlaws.All(outlaw => outlaw.hp <= 0f));
					}
				}
				World.Tap("DialogFrame");
			}
			else if (!director.IsDialogActive && lines.Count > 0)
			{
				// Hidden hands rest where they started, so any move away from that spot marks the
				// last line as one the hand pointed at.
				if (hand.position != hidden || upHand.position != hidden)
				{
					pointed.Add(lines.Last());
				}
				if (!moved && lines.Last() == MoveLine)
				{
					// The marker's position is kept so that the attack line can later check Jake
					// reached it.
					StandIn.RunSeconds(0.5f);
					World.Tap("Jake");
					marker = StandIn.Find("MoveTo(Clone)").transform.position;
					World.Tap("MoveTo(Clone)");
					moved = true;
				}
			}
			StandIn.RunSeconds(0.25f);
		}
		Assert.Equal(10, lines.Count);
		// The pointed lines, ordered by when they appeared, must be exactly the three waiting
		// lines in script order.
		Assert.Equal(new[] { MoveLine, AttackLine, AbilityLine }, pointed.OrderBy(line => lines.IndexOf(line)));
		Assert.Equal(4, Application.loadedLevel);
		Assert.True(GameData.GetInstance().Passed[0]);
		Assert.Equal(new string[0], World.Errors());
		// Restarting the town on the same prefs shows the cleared level and the won flag were
		// saved, not just held in the session.
		World.Start(4, prefs);
		Assert.True(GameData.GetInstance().Passed[0]);
		Assert.True(GameData.GetInstance().BattleWon);
	}

	// 2: an ordinary battle's stage with a speaker (Dusty Road: the Sheriff) opens its dialog once the
	// wave is in, holds the fight while it is up, and closes on taps
	[Fact]
	public void StageSpeakerDialogPausesTheFightAndClosesOnTaps()
	{
		string prefs = World.Start(4);
		GameData sess = GameData.GetInstance();
		// A fresh session, past the tutorial and with the first stage as its last level, is saved
		// so that restarting at level 1 gives an ordinary battle.
		sess.NewGame();
		sess.IsTutorial = false;
		sess.LastLevel = 1;
		sess.Save();
		World.Start(1, prefs);
		BattleDirector director = BattleDirector.GetInstance();
		// This waits up to 80 steps of 0.25 seconds, which is 20 seconds, for the wave to arrive
		// and the dialog to open.
		for (int step = 0; !director.IsDialogActive && step < 80; step++)
		{
			StandIn.RunSeconds(0.25f);
		}
		StandIn.RunSeconds(0.5f);
		Assert.True(director.IsDialogActive);
		Assert.True(director.DialogProgress > 0);
		Assert.Equal("Sheriff", StandIn.Find("DialogFrame").transform.Find("portrait").renderer.material.mainTexture.name);
		Assert.Equal("Glad you folks came. These outlaws have the whole road scared stiff.", DialogText());
		Assert.True(director.IsTurnActive);
		float health = Health(director);
		// Three seconds with the dialog up must leave every hit point unchanged.
		StandIn.RunSeconds(3f);
		Assert.Equal(health, Health(director));
		World.Tap("DialogFrame");
		Assert.Equal("Leave 'em to us, Sheriff!", DialogText());
		World.Tap("DialogFrame");
		StandIn.RunSeconds(1f);
		Assert.False(director.IsDialogActive);
		Assert.False(director.IsTurnActive);
		// Once the dialog is closed, five seconds of fighting must lower the total.
		StandIn.RunSeconds(5f);
		Assert.True(Health(director) < health);
		Assert.Equal(new string[0], World.Errors());
	}
}
