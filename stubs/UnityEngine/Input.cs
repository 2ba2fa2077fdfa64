// Stand-in for the Unity engine (UnityEngine): Input (touches, mouse button 0, keys). Not Unity; written from
// how this project's scripts call it. There is no device: StandIn feeds one finger (which is also the mouse)
// and key presses, and each StandIn.Frame turns what was fed into this frame's input.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TouchPhase
	{
		Began = 0,
		Moved = 1,
		Stationary = 2,
		Ended = 3,
		Canceled = 4
	}

	public struct Touch
	{
		int touchFingerId;
		Vector2 touchPosition;
		Vector2 touchDelta;
		TouchPhase touchPhase;

		internal Touch(int fingerId, Vector2 position, Vector2 deltaPosition, TouchPhase phase)
		{
			touchFingerId = fingerId;
			touchPosition = position;
			touchDelta = deltaPosition;
			touchPhase = phase;
		}

		public int fingerId { get { return touchFingerId; } }
		public Vector2 position { get { return touchPosition; } }
		public Vector2 deltaPosition { get { return touchDelta; } }
		public TouchPhase phase { get { return touchPhase; } }
	}

	public enum KeyCode
	{
		None = 0,
		Backspace = 8,
		Return = 13,
		Escape = 27,
		Space = 32,
		Menu = 319
	}

	public static class Input
	{
		// This frame's input.
		static readonly List<Touch> frameTouches = new List<Touch>();
		static bool mouseDown, mouseHeld, mouseUp;
		static Vector2 mouse;
		static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

		// What StandIn fed for the next frame.
		static TouchPhase? fedPhase;
		static bool fingerHeld;
		static Vector2 fingerPosition, lastFingerPosition;
		static HashSet<KeyCode> fedKeys = new HashSet<KeyCode>();

		public static int touchCount { get { return frameTouches.Count; } }
		public static Touch GetTouch(int index) { return frameTouches[index]; }

		public static Vector3 mousePosition { get { return mouse; } }
		public static bool GetMouseButton(int button) { return button == 0 && mouseHeld; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
		public static bool GetMouseButtonUp(int button) { return button == 0 && mouseUp; }

		public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }

		// A finger is on the screen (or lifting off) this frame.
		internal static bool HasCurrentPointer { get { return frameTouches.Count > 0; } }

		internal static void FeedDown(Vector2 position)
		{
			fedPhase = TouchPhase.Began;
			fingerHeld = true;
			fingerPosition = lastFingerPosition = position;
		}

		internal static void FeedMove(Vector2 position)
		{
			fedPhase = TouchPhase.Moved;
			fingerPosition = position;
		}

		internal static void FeedUp()
		{
			fedPhase = TouchPhase.Ended;
			fingerHeld = false;
		}

		internal static void FeedKey(KeyCode key) { fedKeys.Add(key); }

		// A finger that was put down and not moved or lifted since is Stationary.
		internal static void BeginFrame()
		{
			TouchPhase? phase = fedPhase ?? (fingerHeld ? TouchPhase.Stationary : (TouchPhase?)null);
			fedPhase = null;
			Vector2 delta = phase == TouchPhase.Moved ? fingerPosition - lastFingerPosition : Vector2.zero;
			lastFingerPosition = fingerPosition;
			frameTouches.Clear();
			if (phase.HasValue)
			{
				frameTouches.Add(new Touch(0, fingerPosition, delta, phase.Value));
			}
			mouse = fingerPosition;
			mouseDown = phase == TouchPhase.Began;
			mouseUp = phase == TouchPhase.Ended;
			mouseHeld = phase.HasValue && phase != TouchPhase.Ended;
			keysDown = fedKeys;
			fedKeys = new HashSet<KeyCode>();
		}

		internal static void Clear()
		{
			fedPhase = null;
			fingerHeld = false;
			fingerPosition = lastFingerPosition = Vector2.zero;
			fedKeys.Clear();
			BeginFrame();
		}
	}
}
