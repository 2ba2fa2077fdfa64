/*
 * Forwards events raised by this object's animation clips to the shared AnimEventHandler, and
 * forwards two battle-flow calls to static BattleDirector methods. Start caches the handler, so
 * events that use it depend on Start having run first.
 */
using UnityEngine;

public class AnimEvent : MonoBehaviour 
{
    private AnimEventHandler animevt;
	
	public void Start() {
        this.animevt = AnimEventHandler.getInstance();
    }

	public void playAudio(int slot) {
        this.animevt.playAudio(slot);
    }

    public void showObject(string objectName){
        this.animevt.showHideObject(objectName, true);
    }

    public void hideObject(string objectName) {
        this.animevt.showHideObject(objectName, false);
    }

    /// <summary>
    /// The combined name, slot and layer string is passed on whole; this component does not split
    /// it.
    /// </summary>
    public void playEffect(string objectName_and_slot_and_layer) {
        this.animevt.playEffect(objectName_and_slot_and_layer);
    }

    /// <summary>
    /// The combined object and animation name string is likewise passed through unsplit.
    /// </summary>
    public void playAnimation(string objectName_and_animName) {
        this.animevt.playAnimation(objectName_and_animName);
    }

    public void fadeIn(float duration) {
        this.animevt.fadeIn(duration);
    }

    public void fadeOut(float duration) {
        this.animevt.fadeOut(duration);
    }

    /// <summary>
    /// Unlike the methods above, these two do not go through the cached handler, so they work
    /// before Start.
    /// </summary>
    public void startTutorial() {
        App.Effects.BattleDirector.StartTutorial();
    }

    public void loadUIScene() {
			App.Effects.BattleDirector.SkipIntro();
		}

}
