/*
 * One list of target indices. BattleSlot keeps five of these for primary effects and five for
 * secondary effects.
 */
namespace App.Effects
{
  public sealed class EffectTargets : CanObfusFull
  {
    public int[] TargetIndices;
  }
}
