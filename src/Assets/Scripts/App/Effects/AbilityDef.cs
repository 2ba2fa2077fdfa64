/*
 * Data record for one ability: its trigger, targeting, motion, effect list and presentation
 * settings, plus the string tables and integer codes that map between them. Each group of int
 * constants indexes the string table beside it (TriggerTypes, TargetTypes, MoveTypes,
 * EffectTypeNames), so a code and its table position must stay in step. Effect entries sit in
 * three parallel four-slot arrays, and EffectCount says how many are used. CharBaseWithAbility
 * walks those entries to build runtime abilities and to let passive definitions modify them. The
 * read-only properties return existing fields under second names, and two static helpers classify
 * target, move and trigger codes.
 */
using System;

namespace App.Effects
{
  public sealed class AbilityDef : CanObfusFull
  {
    /// <summary>
    /// Equals the 18 entries of TriggerTypes, one per Trigger* code from 0 to 17.
    /// </summary>
    public const int TriggerCount = 18;
    /// <summary>
    /// Matches the 30-slot ability arrays in CharacterPreset, GameData.EnemyAbilities and
    /// Enemy.Initialize, which index abilities by id.
    /// </summary>
    public const int MaxAbilities = 30;
    /// <summary>
    /// Indexed by the Target* constants 0 through 6, so its order must follow theirs.
    /// </summary>
    public static string[] TargetTypes = new string[]
		{
			"Self",
			"SelfAndPet",
			"AFriend",
			"AllFriend",
			"Target",
			"AllOppo",
			"AllOppoInLine"
		};
    /// <summary>
    /// Holds an Effect* code for each effect entry. It runs parallel to EffectNames and
    /// EffectValues, and CreateAbility reads only the first EffectCount entries.
    /// </summary>
    public int[] EffectKeys = new int[4];
    /// <summary>
    /// CreateAbility compares a global passive's TriggerKey with this value, written there as a
    /// literal. A match lets that passive apply to every ability whatever its SourceKey.
    /// </summary>
    public const string AllKey = "_ALL";
    public const int GroupNone = 0;
    public const int GroupFirst = 1;
    public const int GroupSecond = 2;
    public const int GroupThird = 3;
    public const int TargetSelf = 0;
    public const int TargetSelfAndPet = 1;
    public const int TargetAFriend = 2;
    public const int TargetAllFriend = 3;
    public const int TargetTarget = 4;
    public const int TargetAllOppo = 5;
    public const int TargetAllOppoInLine = 6;
    public int AbilityId;
    public int AbilityGroup;
    public int AbilityLevel;
    /// <summary>
    /// A global passive applies to this ability when the passive's TriggerKey equals this key.
    /// </summary>
    public string SourceKey;
    public string AbilityLabel;
    /// <summary>
    /// Decides which of the two passes in ApplyAbilityList picks up the definition: passives are
    /// registered and the others become runtime abilities.
    /// </summary>
    public bool IsPassive;
    /// <summary>
    /// CreateAbility tests this before IsConditional, so a definition with both flags set is
    /// handled only as global.
    /// </summary>
    public bool IsGlobalTrigger;
    public string TriggerKey;
    public bool IsConditional;
    /// <summary>
    /// A conditional passive applies when this key equals the ConditionTag of the ability being
    /// built.
    /// </summary>
    public string ConditionKey;
    public string ConditionTag;
    public int TargetType;
    public bool TargetFlag;
    public int AbilityOwner = -1;
    public float TargetRadius;
    public bool TargetSticky;
    /// <summary>
    /// Trigger codes index TriggerTypes. Codes 0 through 5 are the ones AllowsEnemyTarget accepts,
    /// so inserting a code below 6 changes that helper's result.
    /// </summary>
    public const int TriggerAlways = 0;
    public const int TriggerOneEnemy = 1;
    public const int TriggerBefAttack = 2;
    public const int TriggerBefAttackNS = 3;
    public const int TriggerAftAttack = 4;
    public const int TriggerBeingMeleeAtk = 5;
    public const int TriggerClose = 6;
    public const int TriggerCloseNR = 7;
    public const int TriggerCloseNS = 8;
    public const int TriggerRandom = 9;
    public const int TriggerRandomNR = 10;
    public const int TriggerLowHP = 11;
    public const int TriggerLowHPNS = 12;
    public const int TriggerLowHPFH = 13;
    public const int TriggerHighHP = 14;
    public const int TriggerHighHPNS = 15;
    public const int TriggerLine = 16;
    public const int TriggerNoPet = 17;
    public static string[] TriggerTypes = new string[]
		{
			"Always",
			"OneEnemy",
			"BefAttack",
			"BefAttack_NS",
			"AftAttack",
			"BeingMeleeAtk",
			"Close",
			"Close_NR",
			"Close_NS",
			"Random",
			"Random_NR",
			"LowHP",
			"LowHP_NS",
			"LowHP_FH",
			"HighHP",
			"HighHP_NS",
			"Line",
			"NoPet"
		};
    public int TriggerType;
    public string TriggerArg1;
    public string TriggerArg2;
    public int TriggerChance;
    /// <summary>
    /// Move codes index the ten-entry MoveTypes table. NeedsTarget treats codes 0, 1, 2, 7 and 8 as
    /// needing a target.
    /// </summary>
    public const int MoveToTarget = 0;
    public const int MoveToTargetThru = 1;
    public const int MoveToTargetMaAm = 2;
    public const int MoveInFront = 3;
    public const int MoveFullOverlay = 4;
    public const int MoveAtOwner = 5;
    public const int MoveFollowOwner = 6;
    public const int MoveAtTarget = 7;
    public const int MoveFollowTarget = 8;
    public const int MoveWatchForFlip = 9;
    /// <summary>
    /// Effect codes index the 64-entry EffectTypeNames table. In CreateAbility, codes 0 to 2 act as
    /// bookkeeping: a Ref entry is skipped for global passives, a TagRef entry is skipped for
    /// conditional ones, and a Mode entry changes how later entries combine. Range, CoolDown and
    /// LasingDur edit fields of the whole ability rather than an effect slot.
    /// </summary>
    public const int EffectRef = 0;
    public const int EffectTagRef = 1;
    public const int EffectMode = 2;
    public const int EffectRange = 3;
    public const int EffectLasingDur = 4;
    public const int EffectCoolDown = 5;
    public const int EffectCoolDownRedMax = 6;
    public const int EffectCoolDownReset = 7;
    public const int EffectCDResetByName = 8;
    public const int EffectAtkAdd = 9;
    public const int EffectAtkAddMax = 10;
    public const int EffectAtkRed = 11;
    public const int EffectAtkerAtkAdd = 12;
    public const int EffectAtkSpdAdd = 13;
    public const int EffectAtkSpdRed = 14;
    public const int EffectCancelCurrAtk = 15;
    public const int EffectOwDamSpreadRange = 16;
    public const int EffectOwDamSpreadDam = 17;
    public const int EffectDefAdd = 18;
    public const int EffectDefAddMax = 19;
    public const int EffectDefRed = 20;
    public const int EffectOwDefRed = 21;
    public const int EffectMaxHealthAdd = 22;
    public const int EffectOwnerHPRed = 23;
    public const int EffectHPRed = 24;
    public const int EffectHPRedNotBoss = 25;
    public const int EffectHPRedBoss = 26;
    public const int EffectAtkDefHPAdd = 27;
    /// <summary>
    /// When a passive uses Add or AddPn mode, this code changes the value of every effect slot of
    /// the target ability, not just one.
    /// </summary>
    public const int EffectAllAttribute = 28;
    public const int EffectCritAdd = 29;
    public const int EffectCritAddMax = 30;
    public const int EffectAvoidCritical = 31;
    public const int EffectSpeedAdd = 32;
    public const int EffectSpeedRed = 33;
    public const int EffectRemoveAllMvEff = 34;
    public const int EffectStunImmu = 35;
    public const int EffectStun = 36;
    public const int EffectFreeze = 37;
    public const int EffectPush = 38;
    public const int EffectInvul = 39;
    public const int EffectFear = 40;
    public const int EffectCannotBeSeen = 41;
    public const int EffectAllAtkMe = 42;
    public const int EffectAttRangeIS = 43;
    public const int EffectAttractCertain = 44;
    public const int EffectNormalAtk = 45;
    public const int EffectDamage = 46;
    public const int EffectDamReflect = 47;
    public const int EffectSuckHP = 48;
    public const int EffectHeal = 49;
    public const int EffectCannotHeal = 50;
    public const int EffectHealPowerAdd = 51;
    public const int EffectHealPowerAddMax = 52;
    public const int EffectSetPetID = 53;
    public const int EffectSummon = 54;
    public const int EffectTempValue0 = 55;
    public const int EffectAnimation = 56;
    public const int EffectSpawnEnemy = 57;
    public const int EffectSpawnAtkTar = 58;
    public const int EffectRunAndHit = 59;
    public const int EffectTeleport = 60;
    public const int EffectTeleOutOnly = 61;
    public const int EffectOwnerChangeTar = 62;
    public const int EffectSwitchSecondBody = 63;
    /// <summary>
    /// 999 lies outside the 0 to 63 range of EffectTypeNames, so this code has no name in that
    /// table.
    /// </summary>
    public const int EffectUnknown = 999;
    /// <summary>
    /// Matches the four-slot EffectKeys, EffectNames and EffectValues arrays, which EffectCount
    /// must not exceed.
    /// </summary>
    public const int MaxEffects = 4;
    public static string[] MoveTypes = new string[]
		{
			"MvToTarget",
			"MvToTargetThru",
			"MvToTargetMaAm",
			"InFront",
			"FullOverlay",
			"AtOwner",
			"FollowOwner",
			"AtTarget",
			"FollowTarget",
			"WatchForFlip"
		};
    public string AnimationClip;
    public string AnimationPoint;
    public float AnimationDelay;
    public string SoundName;
		public int MoveType;
    public int MoveLayer;
    public float MoveSpeed;
    public bool MoveFlip;
    public float MoveDuration;
    public string ProjectileName;
    public string ProjectilePoint;
    public string HitEffectName;
    public string HitEffectPoint;
    public int HitLayer;
    public float HitDelay;
    public int SecondMoveType;
    public int SecondLayer;
    public float SecondSpeed;
    public bool SecondFlip;
    public float SecondDuration;
    public string SecondEffectName;
    public string SecondEffectPoint;
    public int SecondLayerIndex;
    public bool IsRepeat;
    public float RepeatInterval;
    public string EndEffectName;
    public string EndEffectPoint;
    public static string[] EffectTypeNames = new string[]
		{
			"Ref",
			"TagRef",
			"Mode",
			"Range",
			"LasingDur",
			"CoolDown",
			"CoolDownRed_max",
			"CoolDownReset",
			"CDResetByName",
			"AtkAdd",
			"AtkAdd_max",
			"AtkRed",
			"AtkerAtkAdd",
			"AtkSpdAdd",
			"AtkSpdRed",
			"CancelCurrAtk",
			"OwDamSpreadRange",
			"OwDamSpreadDam",
			"DefAdd",
			"DefAdd_max",
			"DefRed",
			"OwDefRed",
			"MaxHealthAdd",
			"OwnerHPRed",
			"HPRed",
			"HPRed_NotBoss",
			"HPRed_Boss",
			"AtkDefHPAdd",
			"AllAttribute",
			"CritAdd",
			"CritAdd_max",
			"AvoidCritical",
			"SpeedAdd",
			"SpeedRed",
			"RemoveAllMvEff",
			"StunImmu",
			"Stun",
			"Freeze",
			"Push",
			"Invul",
			"Fear",
			"CannotBeSeen",
			"AllAtkMe",
			"AttRange_IS",
			"AttractCertain",
			"NormalAtk",
			"Damage",
			"DamReflect",
			"SuckHP",
			"Heal",
			"CannotHeal",
			"HealPowerAdd",
			"HealPowerAdd_max",
			"SetPetID",
			"Summon",
			"TempValue0",
			"Animation",
			"SpawnEnemy",
			"SpawnAtkTar",
			"RunAndHit",
			"Teleport",
			"TeleOutOnly",
			"OwnerChangeTar",
			"SwitchSecondBody"
		};
    /// <summary>
    /// The number of leading entries in the three effect arrays that hold data.
    /// </summary>
    public int EffectCount;
    public string[] EffectNames = new string[4];
    public float[] EffectValues = new float[4];
    public UnityEngine.Color TintColor;
    public bool UseTint;
    public string IconName;
    public string Description;
    public int Price;
    public bool IsLocked;
    public float ValueMin;
    public float ValueMax;
    public float ValueStep;
    public string ExtraKey;
    public string ExtraText;
    public int ExtraCount;
    public float ExtraValue1;
    public float ExtraValue2;
    public float CastTime;
    public float Power;
    public float CoolDown;
    public float FixedCoolDown;
    public string PrepareAnimation;
    public string ChargeLoopAnimation;
    /// <summary>
    /// Starts at -1 rather than 0.
    /// </summary>
    public float ActionTime = -1f;
    public int ActionTimeMode;
    public float RecoverDelay;
    public bool FlashOnAction;
    public bool FlashOnFly;
    public bool FlashOnFinish;
    public string StartEffect;
    public int StartEffectNode;
    public string ReleaseEffect;
    public int FlyEffectNode;
    public int FlyTargetNode;
    public float FlyHoldTime;
    public float FlyWait;
    public int FinishEffectNode;
    public float FinishDuration;
    public int SecondEffectNode;
    public bool SecondEffectStatic;
    public string AffectEffect;
    public int AffectEffectNode;
    public bool RecollectTargets;
    public bool OnScreenOnly;
    public string StartSound;
    public string CastSound;
    public string ReleaseSound;
    public string FinishSound;
    public string HitSound;
    public string SecondSound;
    public string AffectSound;

    /// <summary>
    /// Returns the trigger code, which is the value AllowsEnemyTarget expects.
    /// </summary>
    public int Kind
    {
      get { return this.TriggerType; }
    }

    public float Range
    {
      get { return this.TargetRadius; }
    }

    public string AnimationName
    {
      get { return this.AnimationClip; }
    }

    public string FlyEffect
    {
      get { return this.ProjectileName; }
    }

    public int FlyMode
    {
      get { return this.MoveType; }
    }

    public float FlyDuration
    {
      get { return this.MoveDuration; }
    }

    public string HitEffect
    {
      get { return this.HitEffectName; }
    }

    public string SecondEffect
    {
      get { return this.SecondEffectName; }
    }

    public float SecondEffectDuration
    {
      get { return this.SecondDuration; }
    }

    public string FinishEffect
    {
      get { return this.EndEffectName; }
    }

    public float AffectInterval
    {
      get { return this.RepeatInterval; }
    }

    public bool HasOverlay
    {
      get { return this.UseTint; }
    }

    public UnityEngine.Color OverlayTint
    {
      get { return this.TintColor; }
    }

    /// <summary>
    /// Returns true either because of the target type or because of the move type. For example,
    /// targetType 4 (Target) gives true at once. targetType 0 (Self) with flyMode 3 (InFront) gives
    /// false, while the same target type with flyMode 7 (AtTarget) gives true.
    /// </summary>
    public static bool NeedsTarget(int targetType, int flyMode)
    {
      if (targetType == AbilityDef.TargetAFriend || targetType == AbilityDef.TargetTarget)
      {
        return true;
      }
      return flyMode == AbilityDef.MoveToTarget || flyMode == AbilityDef.MoveToTargetThru || flyMode == AbilityDef.MoveToTargetMaAm || flyMode == AbilityDef.MoveAtTarget || flyMode == AbilityDef.MoveFollowTarget;
    }

    /// <summary>
    /// Accepts trigger codes 0 through 5 (Always to BeingMeleeAtk). Code 6 (Close) and above give
    /// false, and negative codes pass the comparison too.
    /// </summary>
    public static bool AllowsEnemyTarget(int kind)
    {
      return kind <= AbilityDef.TriggerBeingMeleeAtk;
    }
  }
}
