/*
 * Base stat and presentation record for a character. Each scalable stat is a two-element array:
 * index 0 holds the base value, and index 1 holds the value in effect after ApplyLevel. Prepare
 * picks a StatBlock row from GameData's enemy table by Level and rebuilds every index 1 from index
 * 0, so it must run after the base values are set and before index 1 is read. Subclasses override
 * Prepare to use another table. The lower-case properties return the same fields or arrays, not
 * copies, so writes through them change this object.
 */
using UnityEngine;

namespace App.Effects
{
  public class CharacterConfig : CanObfusFull
  {
    private const int PartBody = 0;
    private const int PartHead = 1;
    private const int PartLeg = 2;
    /// <summary>
    /// Default transform paths down the model hierarchy for the body, head and leg nodes, copied
    /// into bodyNode, headNode and legNode.
    /// </summary>
    public const string BodyPath = "root/back1/back2";
    public const string HeadPath = "root/back1/back2/chest/neck/head";
    public const string LegPath = "root/back1/RightLeg";
    public int CharacterId;
    public string CharacterName;
    public int Level;
    public int Rarity;
    public bool IsBoss;
    public bool IsPreset;
    public string RootPath;
    public string AnimPath;
    public bool HasShadow;
    public string PrefabPath;
    public string IconPath;
    public string PortraitPath;
    public string SoundPath;
    public string VoicePath;
    public int Price;
    public bool IsFlying;
    public bool IsRanged;
    public int Health;
    public int Attack;
    public int Defense;
    public int Speed;
    public float MoveSpeed;
    public string AttackSound;
    public string HitSound;
    public string DeathSound;
    public string SpawnSound;
    public float SoundVolume;
    public string AttackEffect;
    public string HitEffect;
    public string DeathEffect;
    public float EffectScale;
    public string SpecialEffect;
    public int PortraitIndex;
    public float ModelScale;
    public float ShadowSize;
    public int AttackCount;
    public int[] HealthSteps;
    public int[] AttackSteps;
    public int[] skillPower;
    public int[] DefenseSteps;
    public float[] AttackIntervals;
    public float[] SpeedScales;
    public int[] CriticalSteps;
    public int[] spellPower;
    public int[] spellDefense;
    public int[] healBonus;
    public float[] regenRate;
    public static string[] HitBodyEffects = new string[]
		{
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF"
		};
    public static string[] HitHeadEffects = new string[]
		{
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF"
		};
    public bool IsActive;
    public int HitSlot;
    public int atkRangeType;
    /// <summary>
    /// Starts at -1 rather than 0.
    /// </summary>
    public int searchType = -1;
    public int counterMode;
    public bool randomRetarget;
    public bool canMoveWhileAttacking;
    public float hitTiming;
    public float walkAnimSpeed = 0.6f;
    public float bonusDamage;
    public bool useRootNodes;
    public string bodyNode = BodyPath;
    public string headNode = HeadPath;
    public string legNode = LegPath;
    public string extraNode;
    public string extra2Node;
    public string attackNode;
    public string projectileEffect;
    public string impactEffect;
    public float projectileDelay;
    public float deathEffectDelay;
    public bool canAutoTarget = true;

    public int unitId
    {
      get { return this.CharacterId; }
    }

    public float effectCoefficient
    {
      get { return this.EffectScale; }
    }

    /// <summary>
    /// Ranged characters give 0 and all others give 1.
    /// </summary>
    public int meleeType
    {
      get { return this.IsRanged ? 0 : 1; }
    }

    public int[] hp
    {
      get { return this.HealthSteps; }
    }

    public int[] attack
    {
      get { return this.AttackSteps; }
    }

    public int[] defense
    {
      get { return this.DefenseSteps; }
    }

    public int[] critChance
    {
      get { return this.CriticalSteps; }
    }

    public float[] moveSpeed
    {
      get { return this.SpeedScales; }
    }

    public float[] attackInterval
    {
      get { return this.AttackIntervals; }
    }

    public string atkStartEffect
    {
      get { return this.AttackEffect; }
    }

    public string atkHitEffect
    {
      get { return this.HitEffect; }
    }

    public string attackSound
    {
      get { return this.AttackSound; }
    }

    public string hitSound
    {
      get { return this.HitSound; }
    }

    public string dieSound
    {
      get { return this.DeathSound; }
    }

    /// <summary>
    /// Clamps Level into the enemy table's range before indexing. With the table's 51 rows, Level
    /// 60 uses row 50 and a negative Level uses row 0.
    /// </summary>
    public virtual void Prepare()
    {
      StatBlock[] levels = GameData.GetInstance().EnemyClassStats;
      this.ApplyLevel(levels[Mathf.Clamp(this.Level, 0, levels.Length - 1)]);
    }

    /// <summary>
    /// Rebuilds index 1 from index 0 on each call, so repeated calls do not compound. Health,
    /// attack and defense are multiplied by the row's factors, critical is added to, and the other
    /// stats are copied unchanged. For example, HealthSteps {2, 2} with StatHealth 10 becomes {2,
    /// 20}. Every array must hold at least two entries.
    /// </summary>
    protected void ApplyLevel(StatBlock level)
    {
      this.HealthSteps[1] = this.HealthSteps[0] * level.StatHealth;
      this.AttackSteps[1] = this.AttackSteps[0] * level.StatAttack;
      this.DefenseSteps[1] = this.DefenseSteps[0] * level.StatDefense;
      this.CriticalSteps[1] = this.CriticalSteps[0] + level.StatCritical;
      this.skillPower[1] = this.skillPower[0];
      this.spellPower[1] = this.spellPower[0];
      this.spellDefense[1] = this.spellDefense[0];
      this.healBonus[1] = this.healBonus[0];
      this.AttackIntervals[1] = this.AttackIntervals[0];
      this.SpeedScales[1] = this.SpeedScales[0];
      this.regenRate[1] = this.regenRate[0];
    }
    /// <summary>
    /// Gives every stat array two slots so that ApplyLevel's index 1 exists. Arrays created with
    /// only a size start at zero, so defense, critical, spell and regen begin at 0, while health
    /// starts at 2, attack at 1, skill power at 20, attack interval at 1.5 and speed scale at 1.
    /// </summary>
    public CharacterConfig()
    {
      this.PortraitIndex = -1;
      this.ModelScale = 1f;
      this.IsActive = true;
      this.ShadowSize = 0.5f;
      this.AttackCount = 1;
      this.HealthSteps = new int[]
			{
				2,
				2
      };
      this.AttackSteps = new int[]
			{
				1,
				1
      };
      this.skillPower = new int[]
			{
				20,
				20
      };
      this.DefenseSteps = new int[2];
      this.AttackIntervals = new float[]
			{
				1.5f,
				1.5f
      };
      this.SpeedScales = new float[]
			{
				1f,
				1f
      };
      this.CriticalSteps = new int[2];
      this.spellPower = new int[2];
      this.spellDefense = new int[2];
      this.healBonus = new int[2];
      this.regenRate = new float[2];
    }
  }
}
