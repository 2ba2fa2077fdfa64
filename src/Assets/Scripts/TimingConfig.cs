/*
 * Sealed class holding two private constants: an integer section and float width.
 */
using UnityEngine;
using App.Effects;

namespace App.Effects{
    public sealed class TimingConfig : CanObfusFull {

		const int section0 = 0;
        const float tileWidth = 30f;
    }
}
