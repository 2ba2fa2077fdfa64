using UnityEngine;
using App.Effects;

public class CongratScript : MonoBehaviour {
	public AudioSource mainSound;

	public void Awake() {

    if (GameData.bkj())
    {
        mainSound.Play();
    }
    else
    {
        mainSound.Stop();
    }

  }

}
