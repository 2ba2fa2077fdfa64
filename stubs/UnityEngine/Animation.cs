// Stand-in for the Unity engine (UnityEngine): Animation, AnimationState, AnimationClip.
// Not Unity; written from how this project's scripts call it. Nothing moves (the clips are absent art):
// a blank animation answers every state name with a state whose clip has zero length. The states keep
// their time, speed, weight, layer and wrap mode; time advances each frame (game time) while a state plays,
// a non-looping state stops once its clip's length has passed, weights fade for CrossFade,
// and queued states start once the others in their layer have stopped.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum WrapMode
	{
		Default = 0,
		Once = 1,
		Clamp = 1,
		Loop = 2,
		PingPong = 4,
		ClampForever = 8
	}

	public enum PlayMode
	{
		StopSameLayer = 0,
		StopAll = 4
	}

	public enum AnimationBlendMode
	{
		Blend = 0,
		Additive = 1
	}

	public sealed class AnimationClip : Object
	{
		internal AnimationClip(string name, float length = 0f)
		{
			this.name = name;
			this.length = length;
		}

		// A blank clip has no keys and no length; a prefab placeholder may give one its length.
		public float length { get; private set; }
	}

	public sealed class AnimationState
	{
		readonly AnimationClip stateClip;
		public float time;
		public float speed = 1f;
		public float weight;
		public bool enabled;
		public WrapMode wrapMode;
		public int layer;
		public AnimationBlendMode blendMode;

		internal float fadeTarget;     // the weight it fades toward
		internal float fadeSpeed;      // weight per second (0 = no fade)

		internal AnimationState(AnimationClip clip, WrapMode wrapMode)
		{
			stateClip = clip;
			this.wrapMode = wrapMode;
		}

		public string name { get { return stateClip.name; } }
		public AnimationClip clip { get { return stateClip; } }
		public float length { get { return stateClip.length; } }

		public float normalizedTime
		{
			get { return length > 0f ? time / length : 0f; }
			set { time = value * length; }
		}

		// Like Unity's tracked reference: a state counts as true.
		public static implicit operator bool(AnimationState state) { return state != null; }

		internal AnimationState Copy() { return (AnimationState)MemberwiseClone(); }

		internal void Halt()
		{
			enabled = false;
			weight = 0f;
			time = 0f;
			fadeSpeed = 0f;
		}

		// Toward a weight over fadeLength seconds (at once when 0); a state faded to 0 stops.
		internal void FadeTo(float target, float fadeLength)
		{
			fadeTarget = target;
			fadeSpeed = fadeLength > 0f ? 1f / fadeLength : 0f;
			if (fadeSpeed == 0f)
			{
				weight = target;
				if (target == 0f)
				{
					Halt();
				}
			}
		}

		internal void AdvanceFade(float deltaTime)
		{
			if (fadeSpeed > 0f)
			{
				weight = Mathf.MoveTowards(weight, fadeTarget, fadeSpeed * deltaTime);
				if (weight == fadeTarget)
				{
					FadeTo(fadeTarget, 0f);
				}
			}
		}
	}

	public sealed class Animation : Behaviour
	{
		Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
		List<string> queued = new List<string>();
		AnimationClip defaultClip;
		public WrapMode wrapMode = WrapMode.Default;

		bool hasClips;

		// A blank animation has a state (with a blank clip) for every name, made the first time it is asked for;
		// one whose clips were added (AddClip) has only those, and answers null for any other name, as in Unity.
		public AnimationState this[string name]
		{
			get
			{
				AnimationState state;
				if (!states.TryGetValue(name ?? "", out state) && !hasClips)
				{
					state = new AnimationState(new AnimationClip(name ?? ""), wrapMode);
					states[name ?? ""] = state;
				}
				return state;
			}
		}

		// The default clip; a blank animation's is a blank clip named after its object.
		public AnimationClip clip
		{
			get
			{
				if (defaultClip == null)
				{
					defaultClip = this[gameObject.name].clip;
				}
				return defaultClip;
			}
			set { defaultClip = value; }
		}

		public void AddClip(AnimationClip clip, string newName)
		{
			hasClips = true;
			states[newName] = new AnimationState(clip ?? new AnimationClip(newName), wrapMode);
			if (defaultClip == null)
			{
				defaultClip = states[newName].clip;
			}
		}

		public bool isPlaying { get { return states.Values.Any(s => s.enabled); } }

		public bool IsPlaying(string name)
		{
			AnimationState state;
			return states.TryGetValue(name, out state) && state.enabled;
		}

		public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }

		public bool Play(string animation, PlayMode mode)
		{
			AnimationState state = this[animation];
			StopOthers(state, mode);
			state.enabled = true;
			state.FadeTo(1f, 0f);
			return true;
		}

		public void CrossFade(string animation) { CrossFade(animation, 0.3f); }

		public void CrossFade(string animation, float fadeLength) { CrossFade(animation, fadeLength, PlayMode.StopSameLayer); }

		// Fades this state in and the others (of its layer, or all) out over fadeLength seconds.
		public void CrossFade(string animation, float fadeLength, PlayMode mode)
		{
			AnimationState state = this[animation];
			foreach (AnimationState other in states.Values)
			{
				if (other != state && other.enabled && (mode == PlayMode.StopAll || other.layer == state.layer))
				{
					other.FadeTo(0f, fadeLength);
				}
			}
			state.enabled = true;
			state.FadeTo(1f, fadeLength);
		}

		// Starts once the other states of its layer have stopped.
		public AnimationState PlayQueued(string animation)
		{
			queued.Add(animation);
			return this[animation];
		}

		public AnimationState CrossFadeQueued(string animation, float fadeLength)
		{
			return PlayQueued(animation);
		}

		public void Stop()
		{
			foreach (AnimationState state in states.Values)
			{
				state.Halt();
			}
			queued.Clear();
		}

		public void Stop(string name)
		{
			AnimationState state;
			if (states.TryGetValue(name, out state))
			{
				state.Halt();
			}
		}

		void StopOthers(AnimationState state, PlayMode mode)
		{
			foreach (AnimationState other in states.Values)
			{
				if (other != state && (mode == PlayMode.StopAll || other.layer == state.layer))
				{
					other.Halt();
				}
			}
		}

		internal override void Advance(float deltaTime)
		{
			foreach (AnimationState state in states.Values.Where(s => s.enabled).ToList())
			{
				state.time += deltaTime * state.speed;
				state.AdvanceFade(deltaTime);
				WrapMode mode = state.wrapMode == WrapMode.Default ? wrapMode : state.wrapMode;
				if ((mode == WrapMode.Default || mode == WrapMode.Once) && state.time >= state.length)
				{
					state.Halt();
				}
			}
			if (queued.Count > 0)
			{
				AnimationState next = this[queued[0]];
				if (!states.Values.Any(s => s.enabled && s.layer == next.layer))
				{
					queued.RemoveAt(0);
					Play(next.name);
				}
			}
		}

		internal override Component CopyFor(GameObject newOwner)
		{
			Animation copy = (Animation)base.CopyFor(newOwner);
			copy.states = states.ToDictionary(pair => pair.Key, pair => pair.Value.Copy());
			copy.queued = new List<string>(queued);
			return copy;
		}
	}
}
