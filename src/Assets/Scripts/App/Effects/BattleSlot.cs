/*
 * Record for one stage: five parallel action slots (order, names, and primary and secondary effect
 * target lists), up to 16 waves of scan settings, target counts and names, and coin and experience
 * rewards. GameData holds MaxSlots (35) of these in Stages.
 */
namespace App.Effects
{
  public sealed class BattleSlot : CanObfusFull
  {
    public int[] ActionOrder = new int[5];
    public int StageId;
    public string Name;
    public string Description;
    public int UnlockStage;
    public int RewardGrade;
    public int SlotState;
    public const int MaxSlots = 35;
    public string[] ActionNames = new string[5];
    public string speaker;
    public EffectTargets[] PrimaryEffects = new EffectTargets[5];
    public EffectTargets[] SecondaryEffects = new EffectTargets[5];
    public const int MaxActions = 5;
    public ScanSettings[] Waves = new ScanSettings[16];
    public int[] TargetCounts;
    public string[] TargetNames;
    public string TargetLabel;
    public int coinReward;
    public int expReward;
    public BattleSlot()
    {
      // TargetCounts gets 16 slots to match Waves, and TargetNames gets 5 to match MaxActions. The
      // Waves and effect arrays start with null elements.
      this.TargetCounts = new int[16];
      this.TargetNames = new string[5];
      // Presets every action order entry to -1 so that unused action slots are distinguishable
      // from a real index 0.
      GameUtil.Fill<int>(this.ActionOrder, -1);
    }
  }
}
