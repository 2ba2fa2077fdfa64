using UnityEngine;
namespace App.Effects
{
    public sealed class StyleSettings : CanObfusFull
    {
        public int Layer;
        public bool IsVisible;
        public float Opacity;
        public Color Tint;
        public float Scale;
        public StyleSettings()
        {
        }
    }
}
