using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace App.Effects
{
	// Small helpers the scenes, characters and effects share.
	public static partial class GameUtil
	{
		//
		// Scenes
		//
		// Each scene starts with time running: a battle can leave it stopped (bullet time, pause).
		public static void PrepareScene()
		{
			Time.timeScale = 1f;
		}
		/// <summary>
		/// These entry points only reset the time scale.
		/// </summary>
		public static void Initialize() { PrepareScene(); }
		public static void ResetTweens() { PrepareScene(); }
		public static void AfterDialog() { PrepareScene(); }
		//
		// The loading level frees what the level before left behind, while the next one loads.
		public static void FinishSceneLoad()
		{
			// Forces a full collection, which blocks until it is done.
			GC.Collect();
		}
		//
		// The game runs alone on the device: it is always the side that decides.
		public static bool IsServer()
		{
			return true;
		}
		//
		// While one stands, GameData is being saved (true) or loaded (false); the state before comes back at Dispose.
		public sealed class SetSaveOrLoad : IDisposable
		{
			/// <summary>
			/// Static, so there is one state for the whole game. Nested uses restore the outer
			/// state only if they are disposed in reverse order, as nested using blocks do.
			/// </summary>
			public static bool Busy;
			public static bool Saving;
			private bool wasBusy;
			private bool wasSaving;
			//
			public SetSaveOrLoad(bool saving)
			{
				// Keeps the outer state for Dispose.
				wasBusy = Busy;
				wasSaving = Saving;
				Busy = true;
				Saving = saving;
			}
			public void Dispose()
			{
				Busy = wasBusy;
				Saving = wasSaving;
			}
		}
		//
		// Arrays and numbers
		//
		public static void Swap<T>(ref T a, ref T b)
		{
			T kept = a;
			a = b;
			b = kept;
		}
		/// <summary>
		/// Throws on a null array. An empty array is left as it is.
		/// </summary>
		public static void Fill<T>(T[] array, T value)
		{
			for (int i = 0; i < array.Length; ++i)
			{
				array[i] = value;
			}
		}
		//
		public static T[] CreateArray<T>(int count) where T : new()
		{
			// Every place gets its own new T. new T[count] alone leaves reference types null.
			T[] array = new T[count];
			for (int i = 0; i < count; ++i)
			{
				array[i] = new T();
			}
			return array;
		}
		// count numbers from start on: start, start + 1, ...
		public static int[] CreateSequence(int count, int start)
		{
			// For example, count 4 and start 0 give {0, 1, 2, 3}.
			int[] sequence = new int[count];
			for (int i = 0; i < count; ++i)
			{
				sequence[i] = start + i;
			}
			return sequence;
		}
		//
		public static void Shuffle(int[] array)
		{
			// Fisher–Yates: every order is equally likely. Arrays of length 0 or 1 stay unchanged.
			for (int i = array.Length - 1; i > 0; --i)
			{
				// The int overload of Range excludes its maximum, so i + 1 lets i be swapped with
				// itself.
				int j = UnityEngine.Random.Range(0, i + 1);
				Swap<int>(ref array[i], ref array[j]);
			}
		}
		//
		public static float Percent(float value)
		{
			// For example, 25 gives 0.25.
			return value / 100f;
		}
		// what is left of a damage after a reduction of that many percent
		public static float ReductionFactor(float percent)
		{
			// For example, 30 gives 0.7. Reductions above 100 give a negative factor.
			return 1f - Percent(percent);
		}
		// a reward grows by a tenth for each step (level, version)
		public static float ScaleFactor(float steps)
		{
			// For example, 3 steps give 1.3.
			return 1f + steps * 0.1f;
		}
		// true with a chance of that many percent
		public static bool Roll(float chance)
		{
			// A chance of 0 or less is never true.
			return UnityEngine.Random.Range(0f, 100f) < chance;
		}
		public static bool FlipCoin() { return Roll(50f); }
		//
		public static bool Approximately(float a, float b)
		{
			return Mathf.Approximately(a, b);
		}
		//
		public static int ParseInt(string text)
		{
			int value;
			// The result of TryParse is ignored. Unparsable or null text gives 0, and parsing does
			// not depend on the device culture.
			int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
			return value;
		}
		//
		// Texts
		//
		public static string Num2Text(int number)
		{
			// Grouping is fixed to the invariant culture: 1234567 becomes "1,234,567" on every
			// device.
			return number.ToString("#,0", CultureInfo.InvariantCulture);
		}
		// The texts of this game carry a single language: the player's text is the text itself.
		public static string GetTripleLang(string text)
		{
			return text;
		}
		// Breaks the text into lines of at most width characters, at the spaces; its own line breaks stay.
		public static string FitBox(string text, int width)
		{
			StringBuilder box = new StringBuilder();
			// Existing line breaks start a fresh count.
			string[] paragraphs = text.Split('\n');
			for (int p = 0; p < paragraphs.Length; ++p)
			{
				if (p > 0)
				{
					box.Append('\n');
				}
				int lineLength = 0;
				foreach (string word in paragraphs[p].Split(' '))
				{
					// A word is moved to the next line only when a line already has text. A word
					// longer than width stays whole on a line of its own. For example, "aa bb cc"
					// at width 5 becomes "aa bb" and "cc".
					if (lineLength > 0 && lineLength + 1 + word.Length > width)
					{
						box.Append('\n');
						lineLength = 0;
					}
					else if (lineLength > 0)
					{
						// Runs of spaces give empty words, and each one still adds a space.
						box.Append(' ');
						lineLength++;
					}
					box.Append(word);
					lineLength += word.Length;
				}
			}
			return box.ToString();
		}
		public static void SetTextColor(GameObject text, Color color)
		{
			// Reading renderer.material gives this object its own copy of the material, so the
			// colour does not spread to other texts.
			text.renderer.material.color = color;
		}
		//
		// Objects
		//
		public static void SetActive(Transform t, bool active)
		{
			t.gameObject.SetActive(active);
		}
		// shows or hides every renderer of the object and its children
		public static void ShowHide(Transform t, bool show)
		{
			foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
			{
				r.enabled = show;
			}
		}
		// the object and all below it
		public static void SetLayer(GameObject go, int layer)
		{
			go.layer = layer;
			for (int i = 0; i < go.transform.childCount; ++i)
			{
				SetLayer(go.transform.GetChild(i).gameObject, layer);
			}
		}
		// the node of that name anywhere below root (Find answers when there is none)
		public static Transform FindDeep(Transform root, string name)
		{
			// A depth-first search that returns the first match in child order. Find is the
			// fallback, so a path with '/' (which never matches a single name) still resolves.
			Transform found = FindBelow(root, name);
			return found != null ? found : root.Find(name);
		}
		private static Transform FindBelow(Transform root, string name)
		{
			for (int i = 0; i < root.childCount; ++i)
			{
				Transform child = root.GetChild(i);
				Transform found = child.name == name ? child : FindBelow(child, name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
		//
		public static void Translate(Transform t, Vector3 delta)
		{
			t.position += delta;
		}
		/// <summary>
		/// These work in world space. SetLocalPositionX works in the parent's space.
		/// </summary>
		public static void SetPositionX(Transform t, float x) { Vector3 p = t.position; t.position = new Vector3(x, p.y, p.z); }
		public static void SetPositionY(Transform t, float y) { Vector3 p = t.position; t.position = new Vector3(p.x, y, p.z); }
		public static void SetPositionZ(Transform t, float z) { Vector3 p = t.position; t.position = new Vector3(p.x, p.y, z); }
		public static void SetLocalPositionX(Transform t, float x) { Vector3 p = t.localPosition; t.localPosition = new Vector3(x, p.y, p.z); }
		//
		// Renderers (arrays are kept at a fixed size: the places after the last renderer stay null)
		//
		// adds the renderers of the object and its children after the count already there
		public static void CollectRenderers(GameObject go, Renderer[] into, ref int count)
		{
			foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
			{
				// When the array is full, the remaining renderers are dropped silently. count
				// always ends at the next free place.
				if (count >= into.Length)
				{
					break;
				}
				into[count++] = r;
			}
		}
		public static void GetRenderers(GameObject go, Renderer[] into)
		{
			// Starts again from place 0. Places after the new count keep whatever was there
			// before.
			int count = 0;
			CollectRenderers(go, into, ref count);
		}
		//
		public static void SetRenderersEnabled(Renderer[] renderers, bool enabled)
		{
			foreach (Renderer r in renderers)
			{
				if (r != null)
				{
					r.enabled = enabled;
				}
			}
		}
		//
		public static void SetAlpha(Renderer[] renderers, float alpha)
		{
			foreach (Renderer r in renderers)
			{
				if (r != null)
				{
					// Colour is copied, changed and written back, because a Color read from the
					// material is a copy.
					Color c = r.material.color;
					c.a = alpha;
					r.material.color = c;
				}
			}
		}
		//
		public static void SetRenderQueue(Renderer[] renderers, int queue)
		{
			foreach (Renderer r in renderers)
			{
				if (r != null)
				{
					r.material.renderQueue = queue;
				}
			}
		}
		// the scene object of that name
		public static void SetRenderQueue(string objectName, int queue)
		{
			// Throws when no object has that name or it has no renderer.
			GameObject.Find(objectName).renderer.material.renderQueue = queue;
		}
		//
		// Sounds: sources[index] gets an AudioSource on the owner with the clip of that name; no name, no source.
		//
		public static void AttachSound(GameObject owner, AudioSource[] sources, int index, string clipName)
		{
			AttachClip(owner, sources, index, BattleDirector.SoundPathPrefix, clipName, false);
		}
		// music plays on in a loop
		public static void SetupMusic(GameObject owner, AudioSource[] sources, int index, string clipName)
		{
			AttachClip(owner, sources, index, BattleDirector.MusicPathPrefix, clipName, true);
		}
		private static void AttachClip(GameObject owner, AudioSource[] sources, int index, string prefix, string clipName, bool loop)
		{
			if (clipName == null)
			{
				return;
			}
			// Every call adds another AudioSource to the owner. A clip that cannot be loaded
			// leaves the source with no clip.
			AudioSource source = owner.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.loop = loop;
			// The path is prefix + name. A type other than AudioClip gives null.
			source.clip = Resources.Load(prefix + clipName) as AudioClip;
			sources[index] = source;
		}
		// plays sources[index]; one already playing starts over only when restart
		public static void PlaySound(AudioSource[] sources, int index, bool restart)
		{
			AudioSource source = sources[index];
			// A null place is skipped, so sounds that were never attached are simply silent.
			if (source != null && (restart || !source.isPlaying))
			{
				source.Play();
			}
		}
		public static void PlayClip(AudioSource[] sources, int index, bool loop)
		{
			// loop is set before playing, and the clip always starts over.
			if (sources[index] != null)
			{
				sources[index].loop = loop;
			}
			PlaySound(sources, index, true);
		}
		//
		public static void StopSound(AudioSource[] sources, int index)
		{
			if (sources[index] != null)
			{
				sources[index].Stop();
			}
		}
	}
}
