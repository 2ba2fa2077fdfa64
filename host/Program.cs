// The start of Program without Unity: loads level 0 (or the level --level names), follows every
// Application.LoadLevel, and plays the input its arguments give, like a player at the screen.
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Reads leading "--option value" pairs, installs the level builder and loads the start level, then
/// replays the remaining words as input commands. The game runs half a second after each command,
/// and the loop stops early once a quit is requested. At the end it prints the visible text of the
/// loaded level.
/// </summary>
public static class Program
{
	const string Usage =
		"usage: Host [--level N] [--prefs FILE] [--seed N] COMMAND...\n" +
		"  tap NAME            tap the object of that name\n" +
		"  drag FROM TO        press on FROM, move to TO, release\n" +
		"  escape              press the escape key\n" +
		"  wait SECONDS        let the game run\n" +
		"  send OBJECT EVENT [ARG]  send an animation event (SendMessage) to an object";

	public static int Main(string[] args)
	{
		int level = 0;
		string prefs = "program.prefs";
		int first = 0;
		// Options are taken in pairs only while a value word follows and the word starts with
		// "--". For example, "--level 4 tap X" sets level 4 and leaves first at 2.
		for (; first + 1 < args.Length && args[first].StartsWith("--"); first += 2)
		{
			switch (args[first])
			{
			case "--level": level = int.Parse(args[first + 1]); break;
			case "--prefs": prefs = args[first + 1]; break;
			case "--seed": UnityEngine.Random.seed = int.Parse(args[first + 1]); break;
			default: Console.Error.WriteLine(Usage); return 2;
			}
		}
		Levels.Install(prefs);
		StandIn.EchoLog = true;
		StandIn.LoadLevel(level);
		StandIn.RunSeconds(1f);
		for (int i = first; i < args.Length; i++)
		{
			// end is used only to echo the command with its arguments; each case below consumes
			// its own arguments through ++i, so the loop's i++ lands on the next command.
			int end = i + 1;
			while (end < args.Length && !IsCommand(args[end]))
			{
				end++;
			}
			Console.WriteLine("> " + string.Join(" ", args, i, end - i));
			switch (args[i])
			{
			case "tap": StandIn.Tap(Target(args[++i])); break;
			case "drag":
				StandIn.TouchDown(Target(args[++i]));
				// A few frames between press, move and release let the game see each touch phase
				// separately.
				StandIn.RunFrames(3);
				StandIn.TouchMove(Target(args[++i]));
				StandIn.RunFrames(3);
				StandIn.TouchUp();
				break;
			case "escape": StandIn.PressKey(KeyCode.Escape); break;
			case "wait": StandIn.RunSeconds(float.Parse(args[++i], CultureInfo.InvariantCulture)); break;
			case "send":
				GameObject target = Target(args[++i]);
				string method = args[++i];
				// The event argument is optional and is taken only if a word follows that is not a
				// command. So "send Fader Go 2 tap X" passes "2", while "send Fader Go tap X"
				// passes none.
				Send(target, method, i + 1 < args.Length && !IsCommand(args[i + 1]) ? args[++i] : null);
				break;
			default: Console.Error.WriteLine(Usage); return 2;
			}
			StandIn.RunSeconds(0.5f);
			if (StandIn.QuitRequested)
			{
				Console.WriteLine("== quit");
				break;
			}
		}
		PrintTexts();
		return 0;
	}

	static bool IsCommand(string word)
	{
		return word == "tap" || word == "drag" || word == "escape" || word == "wait" || word == "send";
	}

	static GameObject Target(string name)
	{
		GameObject target = StandIn.Find(name);
		if (target == null)
		{
			Console.WriteLine("(no object named " + name + " on screen)");
		}
		return target;
	}

	// SendMessage with the argument converted to the type the receiving event takes.
	static void Send(GameObject target, string method, string arg)
	{
		if (target == null)
		{
			return;
		}
		// value starts as the raw string. Every script on the target with a one-parameter method
		// of that name converts it to that parameter's type, so "2" becomes 2f for a float
		// parameter. With no argument value stays null and SendMessage goes out without one.
		object value = arg;
		foreach (MonoBehaviour script in target.GetComponents<MonoBehaviour>())
		{
			MethodInfo info = script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (info != null && arg != null && info.GetParameters().Length == 1)
			{
				value = Convert.ChangeType(arg, info.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture);
			}
		}
		if (value == null)
		{
			target.SendMessage(method);
		}
		else
		{
			target.SendMessage(method, value);
		}
	}

	static void PrintTexts()
	{
		Console.WriteLine("== texts on screen (level " + Application.loadedLevel + " " + Levels.Names[Application.loadedLevel] + ")");
		foreach (GameObject go in StandIn.AllObjects)
		{
			foreach (TextMesh text in go.GetComponents<TextMesh>())
			{
				// Only texts that are non-empty, enabled and in an active hierarchy are printed,
				// with newlines turned into " | " so each text stays on one output line.
				if (go.activeInHierarchy && !string.IsNullOrEmpty(text.text) && text.renderer.enabled)
				{
					Console.WriteLine(go.name + ": " + text.text.Replace("\n", " | "));
				}
			}
		}
	}
}
