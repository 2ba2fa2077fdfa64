/*
 * Fades a fixed set of up to 10 renderers on this object from opaque to transparent over duration
 * seconds, then hides them.
 */
using UnityEngine;

public class FaderScript : MonoBehaviour {
	const int maxRenderer = 10;
	public float  elapsed;
	public float duration;
	
	Renderer[] gameRenderer = new Renderer[maxRenderer];

	void Awake (){
		App.Effects.GameUtil.GetRenderers (gameObject, gameRenderer);
		// Turned off until start() runs, so Update only runs while a fade is in progress.
		enabled = false;
	}
	
	public void start (){
		elapsed = 0f;
		enabled = true;
		App.Effects.GameUtil.SetRenderersEnabled (gameRenderer, true);
	}
	
	public void end (){
		enabled = false;
		App.Effects.GameUtil.SetRenderersEnabled (gameRenderer, false);
	}
	
	void Update (){
		elapsed += Time.deltaTime;
		if (elapsed > duration) {
			end ();
			return;
		}
		
		// Alpha goes from 1 to 0 along a cubic ease-in, so it falls slowly at first and fastest
		// near the end.
		float progress = iTween.easeInCubic (1.0f, 0.0f, elapsed / duration);
		App.Effects.GameUtil.SetAlpha (gameRenderer, progress);
	}
}
