/*
 * Plain mutable data holder with public fields: an integer key, a flag, a float value, a Unity
 * Color and a remaining-time float.
 */
using UnityEngine;
namespace App.Effects
{
    public sealed class StyleSettings : CanObfusFull
    {
        public int EffectKey;
        public bool IsHarmful;
        public float Value;
        public Color Tint;
        public float TimeLeft;
        public StyleSettings()
        {
        }
    }
}
