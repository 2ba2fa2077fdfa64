/*
 * Gathers the fingers on the screen into fixed arrays once per frame, and can let the mouse stand
 * in for one finger. Callers use the shared instance and call InspectTouch or Poll first each
 * frame. TouchCount, TouchPhases and GetTouch then read that frame's entries by index, in the
 * order Unity lists the touches.
 */
using UnityEngine;

namespace App.Effects
{
	// The fingers on the screen this frame, each with its id, screen position and phase:
	// 1 = touch began (a tap), 2 = held or moved (a drag), 0 = released.
	public sealed class TouchInput : CanObfusFull
	{
		private const int MAX_FINGERS = 5;
		
		private static TouchInput instance;
		
		public int touchFingerCnt;
		public int[] touchFingers = new int[MAX_FINGERS];
		private int[] fingerIds = new int[MAX_FINGERS];
		private Vector2[] fingerPositions = new Vector2[MAX_FINGERS];
		
		public static TouchInput GetSingletonInstance ()
		{
			if (instance == null)
			{
				instance = new TouchInput();
			}
			return instance;
		}
		
		public int TouchCount
		{
			get { return touchFingerCnt; }
		}
		
		public int[] TouchPhases
		{
			get { return touchFingers; }
		}
		
		// reads the touches; with mouseAsFinger the mouse is one finger while no touch is on the screen
		public void InspectTouch (bool mouseAsFinger)
		{
			// Resetting the count lets each frame overwrite the slots from the start, while slots
			// past the count keep old data.
			touchFingerCnt = 0;
			
			// Touches past the fifth are dropped, which keeps AddFinger inside its arrays.
			int count = Mathf.Min(Input.touchCount, MAX_FINGERS);
			for (int index = 0; index < count; ++index)
			{
				Touch touch = Input.GetTouch(index);
				
				int phase;
				if (touch.phase == TouchPhase.Began)
				{
					phase = 1;
				}
				else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
				{
					phase = 0;
				}
				else
				{
					phase = 2;
				}
				
				AddFinger(touch.fingerId, touch.position, phase);
			}
			
			// With no button event and no held button the mouse adds nothing, so the count stays
			// 0.
			if (count == 0 && mouseAsFinger)
			{
				if (Input.GetMouseButtonDown(0))
				{
					AddFinger(0, Input.mousePosition, 1);
				}
				else if (Input.GetMouseButtonUp(0))
				{
					AddFinger(0, Input.mousePosition, 0);
				}
				else if (Input.GetMouseButton(0))
				{
					AddFinger(0, Input.mousePosition, 2);
				}
			}
		}
		
		public void Poll (bool mouseAsFinger)
		{
			InspectTouch(mouseAsFinger);
		}
		
		private void AddFinger (int fingerId, Vector2 position, int phase)
		{
			fingerIds[touchFingerCnt] = fingerId;
			fingerPositions[touchFingerCnt] = position;
			touchFingers[touchFingerCnt] = phase;
			touchFingerCnt++;
		}
		
		/// <summary>
		/// Only an index below TouchCount gives this frame's data.
		/// </summary>
		public void GetTouchFingerInfo (int index, out int fingerId, out Vector2 position)
		{
			fingerId = fingerIds[index];
			position = fingerPositions[index];
		}
		
		public void GetTouch (int index, out int fingerId, out Vector2 position)
		{
			GetTouchFingerInfo(index, out fingerId, out position);
		}
	}
}
