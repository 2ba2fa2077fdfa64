using UnityEngine;

namespace App.Effects
{
	// The game's checks: a failed one is logged as an error, and the game goes on.
	public static class Asserter
	{
		public static void Assert(bool condition, string message)
		{
			if (!condition)
			{
				// A null message logs the plain text, with no colon.
				Debug.LogError(message == null ? "Assertion failed" : "Assertion failed: " + message);
			}
		}
	}
}
