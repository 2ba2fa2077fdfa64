/*
 * Plays the idle clip on the Animation under the child path aligned/actual and, if a blink clip
 * exists, layers blink additively above idle. A coroutine started once in Awake then replays blink
 * at random intervals.
 */
using UnityEngine;
using System.Collections;

namespace App.Effects
{
    public sealed class IdleBlinker : MonoBehaviour, CanObfusFull
    {

        protected const int BlinkLayer = 4;
        public const string IdleAnim = "idle";
        public const string BlinkAnim = "blink";
        public const float MinBlinkDelay = 1f;
        public const float MaxBlinkDelay = 5f;

        public Transform root;
        public Transform actualTransform;
        public new Animation animation;

        void Awake()
        {
            root = transform;
            actualTransform = root.Find("aligned/actual");
            Asserter.Assert(actualTransform != null, "No geometery named: 'actual' found.");
            animation = actualTransform.animation;
            Asserter.Assert(animation != null, "No animation inside geometery('actual') ");

            //Start running
            bool succ = animation.Play(IdleAnim);

            if (animation[BlinkAnim])
            {
                animation[BlinkAnim].layer = BlinkLayer;
                // Layer 4 with additive blending makes blink add on top of the looping idle pose
                // instead of replacing it.
                animation[BlinkAnim].blendMode = AnimationBlendMode.Additive;
            }

            if (animation[BlinkAnim] != null)
            {

                Coroutine c = StartCoroutine(switchBlinkCorou());
            }

        }


        IEnumerator switchBlinkCorou()
        {
            // This is checked only after each wait, and once disabled the loop ends; nothing
            // restarts it, because Awake runs once.
            while (enabled)
            {
                float delay = UnityEngine.Random.Range(MinBlinkDelay, MaxBlinkDelay);
                yield return new WaitForSeconds(delay);

                bool succ = animation.Play(BlinkAnim);
            }
        }
    }
    
}
