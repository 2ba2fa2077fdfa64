using UnityEngine;

public class SingleSoundPlayerScript : MonoBehaviour {
	AudioSource			track;
	
	// Use this for initialization
	void Start () {
		track = audio;
	}
	
	// Update is called once per frame
	void Update () {
		if (!track.isPlaying)
		{
			Destroy(gameObject);
		}
	}
}
