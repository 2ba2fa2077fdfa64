/*
 * Two parallel 15-entry arrays, one of node names and one of material node names. GameData keys
 * these by string in EffectSwaps.
 */
namespace App.Effects
{
  public sealed class LocalizedText : CanObfusFull
  {
    public string[] NodeNames = new string[15];
    public string[] MaterialNodeNames = new string[15];
  }
}
