/*
 * Holds the game's shared tables and progress in a single instance. The tables cover item,
 * ability, class, preset, stage and arena definitions in fixed-size arrays, alongside save fields
 * such as gold, team, shop stock and unlock flags. The private constructor asserts that no
 * instance exists yet, registers itself in the static field, and gives each of the six ShopRows an
 * 18-slot array. It then calls LoadSettings inside a SetSaveOrLoad scope, which is disposed when
 * loading returns or throws. Array elements stay null until they are filled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace App.Effects
{
  public sealed partial class GameData : CanObfusFull
  {
    /// <summary>
    /// Length is a count, not a house: HouseHintPending has six flags, one per value before it.
    /// </summary>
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
    public Dictionary<string, LocalizedText> EffectSwaps = new Dictionary<string, LocalizedText>();
    private static GameData instance;
    public ItemData[] Items = new ItemData[300];
    public AbilityDef[][] ShopRows = new AbilityDef[6][];
    public AbilityDef[] EnemyAbilities = new AbilityDef[30];
    public Occupation[] Occupations = new Occupation[12];
    public CharacterAnimConfig[] Pets = new CharacterAnimConfig[4];
    /// <summary>
    /// 31 rows cover levels 0 to 30, and Occupation.Recalculate clamps Level into that range.
    /// </summary>
    public StatBlock[] PlayerClassStats = new StatBlock[31];
    /// <summary>
    /// 51 rows cover levels 0 to 50, matching CharacterPreset.LevelCap, and CharacterConfig.Prepare
    /// clamps Level into that range.
    /// </summary>
    public StatBlock[] EnemyClassStats = new StatBlock[51];
    public int[][] AbilityOrder = new int[6][];
    public CharacterPreset[] Presets = new CharacterPreset[40];
    public BattleSlot[] Stages = new BattleSlot[35];
    public ActionState[] ArenaStates = new ActionState[3];
    public bool[] Passed = new bool[35];
    public int[] ArenaBestKills = new int[3];
    public int[] BeverageIds = new int[15];
    public int[] WeaponIds = new int[15];
    public int[] OutfitIds = new int[15];
    public int[] AccessoryIds = new int[15];
    public int[] Recruited = new int[12];
    public bool[] OccupationUnlocked = new bool[12];
    public int[] Team = new int[4];
    /// <summary>
    /// Four rows of nine entries. Nine equals ItemData.KindCount.
    /// </summary>
    public int[][] ShopStock = new int[][]
		{
			new int[9],
			new int[9],
			new int[9],
			new int[9]
		};
    public bool[] HouseHintPending = new bool[6];
    public int MaxStamina = 100;
    private bool isReady;
    public bool IsLoaded;
    public bool IsTutorial;
    public int MapSelectedIndex = -1;
    private bool isInitialized;
    public string[] UnitIds;
    public int[] SaveValues;
    private TextAsset dataAsset;
    public int GoldAmount;
    public float PlayTime;
    public bool BattleWon;
    public int CurrentChapter;
    public bool MapSelectedIsArena;
    public bool IsMusicOn;
    public bool IsSoundOn;
    public int LastSlot = 0;
    public int LastLevel;
    public bool IsDirty;

    public int SaveVersion;

    static bool[] occupationSeen = new bool[12];

    private GameData()
    {
      // Runs before the static field is set, so a second construction fails the assertion instead
      // of silently replacing the instance.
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
