using UnityEngine;
using App.Effects;

public class OpeningScript : MonoBehaviour {
	public	AudioSource			mainSound;
	private const float		MaxSkipButtonDist = 30f;
	//
	public Transform		skipButtonTrans;
	//
	public Camera			myCamera;
	private TouchInput			touchQuerier;
	//
	public void Awake()
	{
		touchQuerier = TouchInput.GetSingletonInstance();
		//
		GameUtil.PrepareScene();
		//
		DepthSetting.handleDepthSetting("/opening");
		// Queue 3100 is above Unity's Transparent queue (3000), so the bars, fader and skip button
		// draw over the scene.
		GameUtil.SetRenderQueue("blackbar_bottom", 3100);
		GameUtil.SetRenderQueue("blackbar_top", 3100);
		GameUtil.SetRenderQueue("Fader", 3100);
		GameUtil.SetRenderQueue("SkipButton", 3100);
		//
		if ( GameData.IsSoundEnabled() )
		{
			mainSound.Play();
		}
		else
		{
			mainSound.Stop();
		}
	}
	private void Update()
	{
		touchQuerier.Poll( true );
		int		touchDown = touchQuerier.TouchCount;
		// Only the first touch is checked, so extra fingers can't trigger the skip twice in one
		// frame.
		const int		MaxTouchReserved = 1;
		//
		if ( touchDown > MaxTouchReserved )
		{
			touchDown = MaxTouchReserved;
		}
		//
		for ( int ic = 0; ic < touchDown; ++ic )
		{
			// Only touches whose phase code is 1 are tested against the skip button.
			int		touchStageCode = touchQuerier.TouchPhases[ic];
			//
			if ( touchStageCode != 1 )
			{
				continue;
			}
			//
			Ray ray;
			RaycastHit	hit;
			//
			Transform	hitTrans;
			//
			int			touchIdx;
			Vector2		readTouch;
			//
			touchQuerier.GetTouch( ic, out touchIdx, out readTouch );
			//
			ray			= myCamera.ScreenPointToRay( readTouch );

			// Mask 1024 is 1 << 10, so only colliders on layer 10 are tested, and only within 30
			// units.
			if ( Physics.Raycast( ray, out hit, MaxSkipButtonDist, 1024 ) )
			{
				hitTrans = hit.transform;
				if ( hitTrans == skipButtonTrans )
				{
					BattleDirector.SkipIntro();
				}
			}
		}
	}
}
