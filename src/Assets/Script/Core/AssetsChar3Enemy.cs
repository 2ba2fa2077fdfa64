namespace App.Effects
{
  public sealed class Occupation : CharacterConfig
  {
    public const int AbilityCap = 30;
    public const int RankCount = 11;
    private const int FirstRank = 1;
    public const int MaxOccupations = 12;
    public bool[] JobFlags = new bool[6];
    public const int BonusSlots = 4;
    public bool[] BonusFlags = new bool[3];
    public int[] StatBonuses = new int[5];
    public bool[] TriggerFlags = new bool[18];
    public bool[] ActiveTriggerFlags;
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
    public Occupation()
    {
      this.ActiveTriggerFlags = new bool[18];
      this.TriggerFlags[0] = true;
      this.ActiveTriggerFlags[0] = true;
    }
  }
}
