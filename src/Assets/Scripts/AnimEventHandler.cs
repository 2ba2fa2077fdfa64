/*
 * Serves as a single scene-wide target for animation events, with methods that play sounds, show
 * or hide objects, launch pooled effects, restart animations and fade a full-screen fader. Awake
 * registers the instance that getInstance returns, adds a fixed pool of AudioSource components and
 * spawns one reusable effect per prefab, so every later call depends on Awake having run. Targets
 * are found by name with GameObject.Find on each call. Bad arguments or missing targets are
 * reported through Asserter and then ignored.
 */
using UnityEngine;
using System.Collections;
using System;
using App.Effects;

public class AnimEventHandler : MonoBehaviour
{
    /// <summary>
    /// Size of the AudioSource pool, which caps how many clips can sound at once; playAudio asserts
    /// when every source is busy.
    /// </summary>
    private static int AudioSourcesLen = 5;
    private AudioSource[] AudioSources = new AudioSource[AudioSourcesLen];
    public AudioClip[] audioClips;
    public Transform[] effectPrefabs;
    /// <summary>
    /// Parallel to effectPrefabs: entry i is the one spawned instance for prefab i, so a slot from
    /// playEffect selects both, and launching a slot again reuses that same instance.
    /// </summary>
    private SimpleEffect[] effectsPool;
    public Transform fader;
    public string effectBasePath = "Effects/";

    /// <summary>
    /// Set in Awake; getInstance returns null before then.
    /// </summary>
    private static AnimEventHandler instance;

    private GameData gameData;

    public static AnimEventHandler getInstance()
    {
        return instance;
    }

    // Use this for initialization
    void Awake()
    {
        instance = this;

        //Preload audio
        GameObject go = gameObject;
        int i = 0;
        for (; i < AudioSourcesLen; i++)
        {
            AudioSources[i] = go.AddComponent<AudioSource>();
            AudioSources[i].playOnAwake = false;
        }

        effectsPool = new SimpleEffect[effectPrefabs.Length];
        for (i = 0; i < effectPrefabs.Length; i++)
        {
            // The load path is the base folder plus the prefab's name, e.g. "Effects/" and a
            // prefab named Spark give "Effects/Spark".
            string path = effectBasePath + effectPrefabs[i].name;
            effectsPool[i] = SimpleEffect.Spawn(path, null, null, null, null, 0, 4, 0);
        }

        if (fader != null)
        {
            // The fader starts visible so the scene stays covered until fadeIn is called.
            fader.renderer.enabled = true;
        }
    }

    //=======================================
    //Animation Event fuctions
    //=======================================
    // Update is called once per frame
    void Update()
    {
    }

    public void playAudio(int slot)
    {
        if (!GameData.IsSoundEnabled())
        {
            return;
        }

        if (slot >= audioClips.Length)
        {
            Asserter.Assert(false, "The audio clip at index: " + slot + " not exist");
            return;
        }
        bool isFounded = false;
        {
            AudioSource aSource;
            int i = 0;
            for (; i < AudioSourcesLen; i++)
            {
                aSource = AudioSources[i];
                // Takes the first idle source in pool order; a source that is still playing is
                // never interrupted.
                if (!aSource.isPlaying)
                {
                    aSource.clip = audioClips[slot];
                    aSource.Play();
                    isFounded = true;
                    break;
                }
            }
        }
        if (!isFounded)
        {
            Asserter.Assert(false, "Enlarge AudioSouceLen");
        }
    }

    public void showHideObject(string objName, bool enable)
    {
        GameObject o = GameObject.Find(objName);
        if (o == null)
        {
            Asserter.Assert(false, "Cannot find object: " + objName);
            return;
        }
        GameUtil.ShowHide(o.transform, enable);
    }

    public void playEffect(string objectName_and_slot_and_layer)
    {
        // Expects "objName,slot" with an optional ",layer"; empty pieces are dropped, so "Hero,,2"
        // still parses as two entries.
        string[] list = objectName_and_slot_and_layer.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (list.Length < 2)
        {
            Asserter.Assert(false, "Wrong format: Must be in this format: objName,slot");
            return;
        }
        GameObject parent = GameObject.Find(list[0]);
        if (parent == null)
        {

            Asserter.Assert(false, "Cannot find object: " + list[0]);
            return;
        }
        int slot = GameUtil.ParseInt(list[1]);
        if (slot >= effectsPool.Length)
        {
            Asserter.Assert(false, "The effect prefabs at index: " + slot + " not exist");
            return;
        }
        SimpleEffect ef = effectsPool[slot];
        ef.SetLaunchPosition(parent.transform.position);
        //if a layer is given, use it
        if (list.Length == 3)
        {
            int layerIdx = GameUtil.ParseInt(list[2]);
            // The layer is an offset from render queue 3000, where Unity's transparent range
            // starts, e.g. layer 5 gives queue 3005; with only two entries the effect keeps its
            // current queue.
            ef.SetRenderQueue(layerIdx + 3000);
        }
        ef.Launch();

    }

    public void playAnimation(string objectName_and_animName)
    {
        string[] list = objectName_and_animName.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (list.Length != 2)
        {
            Asserter.Assert(false, "Wrong format: Must be in this format: objName,animName");
            return;
        }
        string objName = list[0];
        GameObject o = GameObject.Find(objName);
        if (o == null)
        {
            Asserter.Assert(false, "Cannot find object: " + list[0]);
            return;
        }
        string animName = list[1];
        Animation anim = o.animation;
        if (anim == null)
        {
            Asserter.Assert(false, "No animation found for: " + objName);
            return;
        }
        if (anim[animName] == null)
        {
            Asserter.Assert(false, "Animation not exist: " + animName);
            return;
        }

        // Stopping first makes Play restart the clip from its start even when it is already
        // running.
        anim.Stop(animName);
        bool suc = anim.Play(animName);
    }



    public void fadeIn(float duration)
    {
        Coroutine c = StartCoroutine(fadeClose_0(duration));
    }


    IEnumerator fadeClose_0(float duration)
    {
        iTween.FadeTo(fader.gameObject, iTween.Hash("alpha", 0.0f, "time", duration, "easetype", iTween.EaseType.easeInCubic));

        // Waiting the tween's own duration means the renderer is turned off only once alpha has
        // reached zero.
        yield return new WaitForSeconds(duration);

        fader.renderer.enabled = false;
    }

    public void fadeOut(float duration)
    {
        // Re-enabled before the tween so the fade to opaque is visible, which undoes the disable
        // at the end of fadeClose_0.
        fader.renderer.enabled = true;
        iTween.FadeTo(fader.gameObject, iTween.Hash("alpha", 1.0f, "time", duration, "easetype", iTween.EaseType.easeInCubic));
    }
}
