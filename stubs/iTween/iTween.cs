// Stand-in for the iTween library: a small tween component that runs on the engine stand-in's frames.
// It is not iTween's code; written from how this project's scripts call it.
// Each tween is an iTween component on its target; its Update advances the tween with Time.deltaTime
// and, when a non-looping tween ends, it sets the exact end value and removes itself.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
	public enum EaseType
	{
		linear,
		easeInQuad, easeOutQuad, easeInOutQuad,
		easeInCubic, easeOutCubic, easeInOutCubic,
		easeInSine, easeOutSine, easeInOutSine,
		easeOutExpo,
		easeOutElastic
	}

	public enum LoopType { none, loop, pingPong }

	enum Kind { MoveTo, MoveBy, ScaleTo, FadeTo, AudioTo }

	static int launched;

	Kind kind;
	Hashtable args;
	int order;
	float duration;
	EaseType easeType;
	LoopType loopType;
	float elapsed;
	bool reverse;
	bool started;

	// MoveTo / ScaleTo: from and to; MoveBy: to is the amount, applied is the part already moved.
	Vector3 from, to, applied;
	// FadeTo
	Renderer[] renderers;
	Color[] startColors;
	float alphaTo;
	// AudioTo
	AudioSource source;
	float volumeFrom, volumeTo;

	public static Hashtable Hash(params object[] args)
	{
		Hashtable table = new Hashtable();
		for (int i = 0; i + 1 < args.Length; i += 2)
		{
			table[args[i]] = args[i + 1];
		}
		return table;
	}

	public static void MoveTo(GameObject target, Hashtable args) { Launch(target, args, Kind.MoveTo); }
	public static void MoveBy(GameObject target, Hashtable args) { Launch(target, args, Kind.MoveBy); }
	public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, args, Kind.ScaleTo); }
	public static void FadeTo(GameObject target, Hashtable args) { Launch(target, args, Kind.FadeTo); }
	public static void AudioTo(GameObject target, Hashtable args) { Launch(target, args, Kind.AudioTo); }

	// Removes every tween on the object.
	public static void Stop(GameObject target)
	{
		foreach (iTween tween in target.GetComponents<iTween>())
		{
			tween.enabled = false;
			Destroy(tween);
		}
	}

	// Holds every tween on the object where it is.
	public static void Pause(GameObject target)
	{
		foreach (iTween tween in target.GetComponents<iTween>())
		{
			tween.enabled = false;
		}
	}

	// Puts every tween on the object back to its start and runs it again.
	public static void Restart(GameObject target)
	{
		foreach (iTween tween in target.GetComponents<iTween>())
		{
			tween.elapsed = 0f;
			tween.reverse = false;
			if (tween.started)
			{
				tween.Apply(0f);
			}
			tween.enabled = true;
		}
	}

	static void Launch(GameObject target, Hashtable args, Kind kind)
	{
		iTween tween = target.AddComponent<iTween>();
		tween.kind = kind;
		tween.args = args;
		tween.order = ++launched;
		tween.duration = args.Contains("time") ? Convert.ToSingle(args["time"]) : 1f;
		tween.easeType = args.Contains("easetype") ? (EaseType)args["easetype"] : EaseType.easeOutExpo;
		tween.loopType = args.Contains("looptype") ? (LoopType)args["looptype"] : LoopType.none;
	}

	float Number(string key, float otherwise)
	{
		return args.Contains(key) ? Convert.ToSingle(args[key]) : otherwise;
	}

	// Reads the start values when the tween begins, and ends older tweens of the same sort on this object.
	void Begin()
	{
		started = true;
		foreach (iTween other in GetComponents<iTween>())
		{
			if (other != this && other.order < order && Group(other.kind) == Group(kind))
			{
				other.enabled = false;
				Destroy(other);
			}
		}
		switch (kind)
		{
			case Kind.MoveTo:
				from = transform.position;
				to = args.Contains("position") ? (Vector3)args["position"] : from;
				to = new Vector3(Number("x", to.x), Number("y", to.y), Number("z", to.z));
				break;
			case Kind.MoveBy:
				to = new Vector3(Number("x", 0f), Number("y", 0f), Number("z", 0f));
				applied = Vector3.zero;
				break;
			case Kind.ScaleTo:
				from = transform.localScale;
				to = args.Contains("scale") ? (Vector3)args["scale"] : from;
				break;
			case Kind.FadeTo:
				renderers = GetComponentsInChildren<Renderer>();
				startColors = new Color[renderers.Length];
				for (int i = 0; i < renderers.Length; i++)
				{
					startColors[i] = renderers[i].material.color;
				}
				alphaTo = Number("alpha", 0f);
				break;
			case Kind.AudioTo:
				source = args.Contains("audiosource") ? (AudioSource)args["audiosource"] : GetComponent<AudioSource>();
				volumeFrom = source.volume;
				volumeTo = Number("volume", volumeFrom);
				break;
		}
	}

	static int Group(Kind kind)
	{
		return kind == Kind.MoveBy ? (int)Kind.MoveTo : (int)kind;
	}

	void Update()
	{
		if (!started)
		{
			Begin();
		}
		elapsed += Time.deltaTime;
		if (elapsed >= duration)
		{
			if (loopType == LoopType.none)
			{
				Apply(1f);
				enabled = false;
				Destroy(this);
				return;
			}
			elapsed = duration > 0f ? elapsed % duration : 0f;
			if (loopType == LoopType.pingPong)
			{
				reverse = !reverse;
			}
		}
		float progress = duration > 0f ? elapsed / duration : 1f;
		Apply(Ease(easeType, reverse ? 1f - progress : progress));
	}

	// Sets the target to the value at this share of the way (1 = exactly the end value).
	void Apply(float share)
	{
		switch (kind)
		{
			case Kind.MoveTo:
				transform.position = Mix(from, to, share);
				break;
			case Kind.MoveBy:
				Vector3 now = Mix(Vector3.zero, to, share);
				transform.position += now - applied;
				applied = now;
				break;
			case Kind.ScaleTo:
				transform.localScale = Mix(from, to, share);
				break;
			case Kind.FadeTo:
				for (int i = 0; i < renderers.Length; i++)
				{
					Color color = startColors[i];
					color.a = Mix(color.a, alphaTo, share);
					renderers[i].material.color = color;
				}
				break;
			case Kind.AudioTo:
				source.volume = Mix(volumeFrom, volumeTo, share);
				break;
		}
	}

	static Vector3 Mix(Vector3 a, Vector3 b, float share)
	{
		return share == 1f ? b : a + (b - a) * share;
	}

	static float Mix(float a, float b, float share)
	{
		return share == 1f ? b : a + (b - a) * share;
	}

	// The share of the way (0..1, overshooting for elastic) at time t (0..1).
	static float Ease(EaseType type, float t)
	{
		switch (type)
		{
			case EaseType.easeInQuad: return t * t;
			case EaseType.easeOutQuad: return t * (2f - t);
			case EaseType.easeInOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
			case EaseType.easeInCubic: return easeInCubic(0f, 1f, t);
			case EaseType.easeOutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
			case EaseType.easeInOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
			case EaseType.easeInSine: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
			case EaseType.easeOutSine: return Mathf.Sin(t * Mathf.PI / 2f);
			case EaseType.easeInOutSine: return (1f - Mathf.Cos(t * Mathf.PI)) / 2f;
			case EaseType.easeOutExpo: return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
			case EaseType.easeOutElastic:
				if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
				return 1f + Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f));
			default: return t;
		}
	}

	// The value from start to end at time value (0..1), slow at first.
	public static float easeInCubic(float start, float end, float value)
	{
		return start + (end - start) * value * value * value;
	}

	// A shake that jumps out to about the amplitude and dies away to 0 by value 1.
	public static float punch(float amplitude, float value)
	{
		if (value <= 0f || value >= 1f)
		{
			return 0f;
		}
		return amplitude * Mathf.Sin(value * Mathf.PI * 3f) * (1f - value);
	}
}
