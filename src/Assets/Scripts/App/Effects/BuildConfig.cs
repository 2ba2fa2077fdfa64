/*
 * Build-wide switches and limits: the intro is shown, the tutorial is not skipped, and every
 * debug, unlock, gold, speed and invulnerability flag is off. These are constants, so their values
 * are compiled into each use; changing one takes a rebuild of the code that reads it.
 */
namespace App.Effects
{
  public sealed class BuildConfig : CanObfusFull
  {
    public const string FacebookUrl = "http://www.facebook.com/sample.studio";
    public const string AndroidUrl = "http://www.studio.example/home/sampleandroid";
    public const bool ShowIntro = true;
    public const bool SkipTutorial = false;
    public const bool ShowDebugMenu = false;
    public const bool UnlockAll = false;
    public const bool InfiniteGold = false;
    public const bool FastMode = false;
    public const bool GodMode = false;
    public const bool LogEnabled = false;
    public const int MaxPartySize = 5;
    public const int MaxTeamSize = 7;
  }
}
