/*
 * Character config subtype that only adds count constants. GameData keeps MaxCount (4) of these in
 * Pets.
 */
namespace App.Effects
{
  public sealed class CharacterAnimConfig : CharacterConfig
  {
    private const int FirstAnim = 0;
    public const int MaxCount = 4;
    public const int AnimCount = 6;
  }
}
