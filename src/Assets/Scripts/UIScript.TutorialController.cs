using UnityEngine;
using App.Effects;

public partial class UIScript
{
	private sealed partial class TutorialController
	{
		// Each step shows its row of dialog/tutor/TownHelp (column 1) in a hint popup, and a step about
		// a house shows that house's frame on the town menu. A tap goes on to the next step.
		public void Begin ()
		{
			currentStep = TutorialStep.Intro;
			ShowStep(true);
		}
		
		/// <summary>
		/// Hides the step on screen before moving on, so no frame or popup from an earlier step
		/// stays visible.
		/// </summary>
		public void OnTouch ()
		{
			ShowStep(false);
			
			if (currentStep == TutorialStep.Completion)
			{
				owner.FinishTutorial();
				// House type -1 picks hint row 0 (ShowHouseHint reads row type + 1).
				owner.ShowHouseHint((GameData.HouseType)(-1));
				return;
			}
			
			currentStep++;
			ShowStep(true);
		}
		
		private void ShowStep (bool show)
		{
			SkinnedMeshRenderer frame = GetHouseFrame(currentStep);
			// Steps without a house show the bottom popup.
			bool top = false;
			
			if (frame != null)
			{
				frame.enabled = show;
				// A frame in the lower half of the screen moves the popup to the top, so the text
				// does not cover the frame.
				top = frame.bounds.center.y < 0f;
			}
			
			// The row is picked by the step's number. Hiding passes the same top value, so it
			// hides the same popup it showed.
			owner.ShowHintPopup(show, top, texts[(int)currentStep][1]);
		}
		
		private SkinnedMeshRenderer GetHouseFrame (TutorialStep step)
		{
			switch (step)
			{
			case TutorialStep.Movement:
				return owner.tnBarFrame;
			case TutorialStep.Equipment:
				return owner.tnHomeFrame;
			case TutorialStep.Trade:
				return owner.tnShopFrame;
			case TutorialStep.Combat:
				return owner.tnBattleFrame;
			case TutorialStep.Training:
				return owner.tnTrainerFrame;
			default:
				return null;
			}
		}
	}
}
