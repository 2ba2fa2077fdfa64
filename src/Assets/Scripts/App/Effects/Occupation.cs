/*
 * Player class record built on CharacterConfig. It adds allowed weapon and armor kinds, five
 * equipped item ids, 18 learned flags and 18 equipped ability flags, and hiring data. Prepare
 * calls Recalculate, which rebuilds the effective stats from the player level table and then adds
 * the bonuses of equipped items. Because ApplyLevel resets index 1 first, calling Recalculate
 * again after an equipment change does not stack old bonuses.
 */
namespace App.Effects
{
  public sealed class Occupation : CharacterConfig
  {
    public const int AbilityCap = 30;
    public const int RankCount = 11;
    private const int FirstRank = 1;
    public const int MaxOccupations = 12;
    /// <summary>
    /// Six weapon flags match the Kind* weapon codes 0 to 5, and three armor flags match the three
    /// ItemSizes.
    /// </summary>
    public bool[] CanUseWeapon = new bool[6];
    public const int BonusSlots = 4;
    public bool[] CanUseArmor = new bool[3];
    /// <summary>
    /// Item ids indexing GameData.Items. An id of zero or less means an empty slot.
    /// </summary>
    public int[] Equipment = new int[5];
    public bool[] Learned = new bool[18];
    public bool[] Equipped;
    public const int EquipSlots = 8;
    public const int JobRancher = 0;
    public const int JobBountyHunter = 1;
    public const int JobMiner = 2;
    public const int JobBartender = 3;
    public const int JobMessenger = 4;
    public const int JobEntertainer = 5;
    public const int JobCount = 6;
    private const int MinLevel = 1;
    public const int BonusCount = 3;
    public static string[] OccupationNames = new string[]
		{
			"Rancher",
			"Bounty Hunter",
			"Miner",
			"Bartender",
			"Messenger",
			"Entertainer"
		};
    public int OccupationId;
    public string OccupationTitle;
    public string Description;
    public int Cost;
    public int JobLevel;
    public int Experience;
    public int BaseHealth;
    public int BaseAttack;
    public bool IsUnlocked;
    public int UnlockLevel;
    public AbilityDef[] Abilities;
    public int AbilityCount;
    /// <summary>
    /// Both flag arrays get 18 entries. Ability 0 starts learned and equipped, so it counts against
    /// ability points from the start.
    /// </summary>
    public Occupation()
    {
      this.Equipped = new bool[18];
      this.Learned[0] = true;
      this.Equipped[0] = true;
    }

    public bool IsTemporary;

    public int HireFee
    {
      get { return this.Cost; }
    }

    public string Biography
    {
      get { return this.Description; }
    }

    public int[] HpStats
    {
      get { return this.HealthSteps; }
    }

    public int[] AttackStats
    {
      get { return this.AttackSteps; }
    }

    public int[] DefenseStats
    {
      get { return this.DefenseSteps; }
    }

    /// <summary>
    /// Counts the set flags among all 18 equipped slots.
    /// </summary>
    public int CountEquipped()
    {
      int count = 0;
      for (int i = 0; i < this.Equipped.Length; i++)
      {
        if (this.Equipped[i])
        {
          count++;
        }
      }
      return count;
    }

    /// <summary>
    /// Points equal Level minus the number of learned abilities. At Level 5 with three learned,
    /// including the default ability 0, this returns 2. The result goes negative if more abilities
    /// are learned than the level allows.
    /// </summary>
    public int GetAbilityPoints()
    {
      int learned = 0;
      for (int i = 0; i < this.Learned.Length; i++)
      {
        if (this.Learned[i])
        {
          learned++;
        }
      }
      return this.Level - learned;
    }

    public override void Prepare()
    {
      this.Recalculate();
    }

    /// <summary>
    /// First rebuilds index 1 from the 31-row player table, with Level clamped into 0 to 30, and
    /// then adds item bonuses to index 1.
    /// </summary>
    public void Recalculate()
    {
      GameData data = GameData.GetInstance();
      StatBlock[] levels = data.PlayerClassStats;
      this.ApplyLevel(levels[UnityEngine.Mathf.Clamp(this.Level, 0, levels.Length - 1)]);
      for (int i = 0; i < this.Equipment.Length; i++)
      {
        // An id of zero or less, or an id whose Items entry is null, is skipped.
        ItemData item = this.Equipment[i] > 0 ? data.Items[this.Equipment[i]] : null;
        if (item == null)
        {
          continue;
        }
        switch (item.StatIndex)
        {
        case ItemData.StatAttack:
          // Flat bonuses are cast to int, so a StatValue of 2.7 adds 2.
          this.AttackSteps[1] += (int)item.StatValue;
          break;
        case ItemData.StatDefense:
          this.DefenseSteps[1] += (int)item.StatValue;
          break;
        case ItemData.StatAtkSpeed:
          // The reduction is a percent of the current interval, so several speed items compound.
          // With a 1.5 interval, one 20 percent item gives 1.2, and a second gives 0.96 rather
          // than 0.9.
          this.AttackIntervals[1] -= this.AttackIntervals[1] * item.StatValue / ItemData.PercentBase;
          break;
        case ItemData.StatCritical:
          this.CriticalSteps[1] += (int)item.StatValue;
          break;
        case ItemData.StatHealingRc:
          this.healBonus[1] += (int)item.StatValue;
          break;
        case ItemData.StatHPRegen:
          // Regen is stored as a fraction: a StatValue of 5 adds 0.05.
          this.regenRate[1] += item.StatValue / ItemData.PercentBase;
          break;
        }
      }
    }
  }
}
