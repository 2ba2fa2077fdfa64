using System.Collections.Generic;
using UnityEngine;

namespace App.Effects
{
  public sealed partial class GameData : CanObfusFull
  {
    public enum HouseType
    {
      Recruit,
      Team,
      Shop,
      Equip,
      Train,
      Map,
      Length
    }
		
    public const int TeamCount = 4;
    public Dictionary<string, LocalizedText> ProfileCache = new Dictionary<string, LocalizedText>();
    private static GameData instance;
    public ItemData[] EnemyRecords = new ItemData[300];
    public AbilityDef[][] ShopRows = new AbilityDef[6][];
    public AbilityDef[] ItemStacks = new AbilityDef[30];
    public Occupation[] Occupations = new Occupation[12];
    public CharacterAnimConfig[] HouseSlots = new CharacterAnimConfig[4];
    public StatBlock[] SkillRecords = new StatBlock[31];
    public StatBlock[] ChestRecords = new StatBlock[51];
    public int[][] ShopLevels = new int[6][];
    public CharacterPreset[] Presets = new CharacterPreset[40];
    public BattleSlot[] Slots = new BattleSlot[35];
    public ActionState[] States = new ActionState[3];
    public bool[] SlotUnlocked = new bool[35];
    public int[] StateLevels = new int[3];
    public int[] ShopItemIds = new int[15];
    public int[] ShopItemCounts = new int[15];
    public int[] ShopItemPrices = new int[15];
    public int[] ShopItemStock = new int[15];
    public int[] OccupationLevels = new int[12];
    public bool[] OccupationUnlocked = new bool[12];
    public int[] HouseLevels = new int[4];
    public int[][] TeamMembers = new int[][]
		{
			new int[9],
			new int[9],
			new int[9],
			new int[9]
		};
    public bool[] HouseUnlocked = new bool[6];
    public int MaxStamina = 100;
    private bool isReady;
    public bool IsLoaded;
    public bool IsSaving;
    public int SelectedIndex = -1;
    private bool isInitialized;
    public string[] SaveKeys;
    public int[] SaveValues;
    private TextAsset dataAsset;
    public int GoldAmount;
    public float PlayTime;
    public bool IsTutorialDone;
    public int CurrentChapter;
    public bool IsNightMode;
    public bool IsMusicOn;
    public bool IsSoundOn;
    public int LastSlot = 0;
    public int LastLevel;
    public bool IsDirty;

    public int SaveVersion;

    static bool[] occupationSeen = new bool[12];

    private GameData()
    {
      Asserter.Assert(GameData.instance == null, null);
      GameData.instance = this;
      for (int i = 0; i < 6; i++)
      {
        this.ShopRows[i] = new AbilityDef[18];
      }

      GameUtil.SetSaveOrLoad sol = new GameUtil.SetSaveOrLoad(false);

      using (sol)
      {
        LoadSettings();
      }
    }
  }
}
