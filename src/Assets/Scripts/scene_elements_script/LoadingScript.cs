using UnityEngine;
using App.Effects;

public class LoadingScript : MonoBehaviour {
	public static int pendingLoadLevel = -1;
	//
	//
	public void Awake()
	{
		GameUtil.PrepareScene();
		//
		Asserter.Assert(-1 != pendingLoadLevel, null);
		// pendingLoadLevel must be set before this scene loads; -1 means unset.
		Application.LoadLevel(pendingLoadLevel);
		//
		GameUtil.FinishSceneLoad();
	}
}
