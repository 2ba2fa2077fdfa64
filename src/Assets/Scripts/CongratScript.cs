/*
 * On Awake, plays the assigned audio source when GameData reports sound enabled and stops it
 * otherwise. mainSound is dereferenced either way, so it must be assigned.
 */
using UnityEngine;
using App.Effects;

public class CongratScript : MonoBehaviour {
	public AudioSource mainSound;

	public void Awake() {

    if (GameData.IsSoundEnabled())
    {
        mainSound.Play();
    }
    else
    {
        mainSound.Stop();
    }

  }

}
