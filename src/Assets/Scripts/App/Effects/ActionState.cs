/*
 * Plain record for one arena mode: unlock stage, reward grade, coins per kill, ratio, level and
 * text. KillThresholds is not allocated here. GameData keeps MaxStates (3) of these in
 * ArenaStates, next to ArenaBestKills.
 */
namespace App.Effects
{
  public sealed class ActionState : CanObfusFull
  {
    public const int MaxStates = 3;
    public int StageId;
    public int UnlockStage;
    public int StateStep;
    public int StateFlags;
    public int RewardGrade;
    public int[] KillThresholds;
    public int CoinsPerKill;
    public float StateRatio;
    public int StateLevel;
    public string Name;
    public string Description;

    public ActionState()
    {
    }
  }
}
