using UnityEngine;
using System.Collections;

namespace App.Effects
{
public sealed partial class BattleDirector {

	// The tutorial battle: CharacterView runs the dialog script dialog/tutor/Battle, and this sequence
	// answers it: the outlaws come in on "greetingDone", "showPause" holds the script until the hero
	// has moved to the marker, and the hand shows where to tap whenever the dialog frame goes away.
	private sealed partial class IntroSequence
	{
		private const float HAND_TIME = 1f;

		private bool isMoving;

		public void OnEntranceDone()
		{
			firstPlayer = director.Players[0];
			secondPlayer = director.Players[1];
			currentPose = PoseIndex.Pose3;
			director.characterView.Begin(CharacterView.TutorialDialog);
		}

		// the team walks on to the next stage, and the second hero comes along
		public void OnStageAdvance()
		{
			HideHand();
			Vector3 position = director.SlotPositions[secondPlayer.slotIndex];
			secondPlayer.WalkTo(ref position, false);
		}

		public void OnDialogShown()
		{
			HideHand();
		}

		// the frame is away: the fight goes on, and the hand shows the move the script waits for
		public void OnDialogHidden()
		{
			// Handing the turn back lets the fight go on while the script stays paused.
			director.IsTurnActive = false;
			if (!director.characterView.IsPaused)
			{
				HideHand();
			}
			else if (isMoving)
			{
				// The marker goes to the pose the hero must reach, and the wait below checks for
				// that same pose.
				moveMarker.position = poses[(int)currentPose];
				director.Owner.StartCoroutine(PoseMoveRoutine(currentPose, firstPlayer, false));
				director.Owner.StartCoroutine(MoveWaitRoutine());
			}
			else if (director.DialogProgress > 0)
			{
				// On the first wave the hand points from above the first hero to the first enemy;
				// later it points from the second hero to the first ability slot.
				if (director.waveIndex == 0)
				{
					director.Owner.StartCoroutine(PoseSetupRoutine(false, firstPlayer.cachedTransform.position + liftOffset, director.Enemies[0].aligned.position));
				}
				else
				{
					director.Owner.StartCoroutine(PoseSetupRoutine(true, secondPlayer.cachedTransform.position, director.slotIcons[0].position));
				}
			}
		}

		// "showPause": the script holds until the hero stands on the marker
		public void ShowPause()
		{
			isMoving = true;
			director.characterView.Pause();
		}

		// "greetingDone": the stage's outlaws come in; they fight once the dialog frame is away
		public void EnterBossSequence()
		{
			director.BeginNextTurn();
			director.IsTurnActive = true;
		}

		private IEnumerator MoveWaitRoutine()
		{
			Vector3 target = poses[(int)currentPose];
			Vector3 offset;
			do
			{
				yield return new WaitForSeconds(StepDelaySeconds);
				offset = firstPlayer.cachedTransform.position - target;
				offset.y = 0f;
			} while (offset.sqrMagnitude > HAND_SCALE_SQUARED && firstPlayer.isAlive && !director.IsTurnActive);
			isMoving = false;
			// The pose only advances here, so the next "showPause" uses the next marker.
			currentPose++;
			moveMarker.position = offscreenPos;
			HideHand();
			director.characterView.Resume();
		}

		// the hand goes from one point to the other and again, showing a tap and where the next one goes
		private void PointHand(Vector3 from, Vector3 to, bool lifted)
		{
			Transform pointer = lifted ? upHand : hand;
			pointer.position = from;
			// With loop the hand jumps back to the start and repeats until iTween.Stop, which
			// HideHand or PrepareHand calls.
			iTween.MoveTo(pointer.gameObject, iTween.Hash(
				"position", to,
				"time", HAND_TIME,
				"easetype", iTween.EaseType.easeInOutSine,
				"looptype", iTween.LoopType.loop
				));
		}

		// the hand pointing down for the field, the one pointing up for the ability slots
		private void PrepareHand(bool lifted)
		{
			handLifted = lifted;
			Transform other = lifted ? hand : upHand;
			// The other hand is stopped and moved away so that only one hand shows.
			iTween.Stop(other.gameObject);
			other.position = offscreenPos;
		}

		private void HideHand()
		{
			iTween.Stop(hand.gameObject);
			iTween.Stop(upHand.gameObject);
			hand.position = offscreenPos;
			upHand.position = offscreenPos;
		}
	}
}
}
