/*
 * Character config for a predefined enemy. It adds a spawn type, 30 per-id ability flags and
 * ability ids, and death, vanish and boss settings. Enemy.Initialize reads SpawnType and
 * DeathEffectName and feeds AbilityIds and AbilityEnabled to ApplyAbilityList.
 */
namespace App.Effects
{
  public sealed class CharacterPreset : CharacterConfig
  {
    public const int LevelCap = 50;
    public const int MaxPresets = 40;
    public const int BatchSize = 10;
    public bool VanishOnDeath;
    public int SpawnType;
    public bool[] AbilityEnabled;
    public int[] AbilityIds;
    /// <summary>
    /// Spawn codes read by Enemy.Spawn: 0 and 1 walk in from the left or right edge, 2 picks one of
    /// those by coin flip, 3 and 7 teleport in, 4 drops in, 5 stays in place facing left, and 6
    /// appears at a random point.
    /// </summary>
    public const int SpawnLeft = 0;
    public const int SpawnRight = 1;
    public const int SpawnLeftRight = 2;
    public const int SpawnTeleport = 3;
    public const int SpawnDrop = 4;
    public const int SpawnStandAdv = 5;
    public const int SpawnRandom = 6;
    public const int SpawnRandomTeleport = 7;
    public static string[] SpawnTypeNames = new string[]
		{
			"Left",
			"Right",
			"LeftRight",
			"Teleport",
			"Drop",
			"StandAdv"
		};
    public float VanishDelay;
    public string DeathEffectName;
    public string BossId;
    public UnityEngine.Vector3 BossPosition;
    public CharacterPreset()
    {
      // Both arrays have 30 entries, matching AbilityDef.MaxAbilities. Ids start at 0 and
      // ApplyAbilityList skips only -1, so a zero entry is looked up as ability 0 and gated by
      // AbilityEnabled[0].
      this.AbilityEnabled = new bool[30];
      this.AbilityIds = new int[30];
      this.IsPreset = true;
    }
  }
}
