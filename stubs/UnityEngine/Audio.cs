// Stand-in for the Unity engine (UnityEngine): audio sources and clips. Not Unity; written from how this
// project's scripts call it. Nothing is heard: a source keeps what is set on it, and a playing source counts
// as playing until its clip's length has passed (in unscaled time, pitch taken into account), unless it loops.
namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		readonly float clipLength;

		// A blank clip (no sound, no length).
		public AudioClip() : this("", 0f) { }

		internal AudioClip(string name, float length)
		{
			this.name = name;
			clipLength = length;
		}

		public float length { get { return clipLength; } }
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		public bool mute;
		public bool playOnAwake = true;
		public float time;

		bool playing;
		bool awakeDone;

		public bool isPlaying { get { return playing; } }

		public void Play()
		{
			time = 0f;
			playing = clip != null;
		}

		public void Stop()
		{
			playing = false;
			time = 0f;
		}

		public void Pause() { playing = false; }

		internal override void Advance(float deltaTime)
		{
			if (!awakeDone)
			{
				awakeDone = true;
				if (playOnAwake && !playing)
				{
					Play();
				}
			}
			if (!playing)
			{
				return;
			}
			float length = clip != null ? clip.length : 0f;
			time += Time.unscaledFrameTime * pitch;
			if (time >= length)
			{
				if (loop && length > 0f)
				{
					time %= length;
				}
				else if (!loop)
				{
					Stop();
				}
			}
		}

		internal override Component CopyFor(GameObject newOwner)
		{
			AudioSource copy = (AudioSource)base.CopyFor(newOwner);
			copy.playing = false;
			copy.awakeDone = false;
			copy.time = 0f;
			return copy;
		}
	}
}
