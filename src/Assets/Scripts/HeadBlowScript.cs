/*
 * Moves a three-part effect vertically on the current stage over the start animation, then draws
 * it on another layer and render queue before it ends.
 */
using UnityEngine;
using App.Effects;

public class HeadBlowScript : SimpleEffect {
	private float endOffsetY;
	private bool isCrossThreshold = false;
	
	private float startPosY;
	
	public override void Awake(){
		base.Awake ();
		Asserter.Assert (playThreeAnimation, null);
	}
	
	protected override void OnBeforeEndAnimation (){
		GameUtil.SetLayer (gameObject, 11);
		this.SetRenderQueue (3002);
	}
	
	public override void Launch (){
		BattleDirector director = BattleDirector.GetInstance ();
		base.Launch ();
		SetParent (director.CurrentStage);
		startPosY = myTransform.position.y;
		// Sets the offset so the effect ends at y = 1. For example, a start y of 4 gives an offset
		// of -3.
		endOffsetY = -1 * (startPosY - 1);
	}

	public override void LateUpdate (){
		base.LateUpdate ();
		if (!isCrossThreshold) {
			// Progress is clamped to 1 on the first frame it passes 1. After that frame the
			// position is no longer updated.
			float progress = activeElapse / startAnimDuration;
			if (progress > 1.0f) {
				progress = 1.0f;
				isCrossThreshold = true;
			}
			float y = startPosY + (progress * endOffsetY);
			GameUtil.SetPositionY (myTransform, y);
		}
	}
}
