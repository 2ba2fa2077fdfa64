/*
 * Runs one battle character in Unity. Initialize() finds the model hierarchy, clips and HP bar,
 * and Initialize(CharacterConfig) then turns the config into stats, effect anchors, effects and
 * sounds. Each frame, UpdateStatus ticks buffs, regeneration and ability timers, and rebuilds
 * stats through RefreshStats when a buff expires. UpdateCooldown handles death, the Think/Decide
 * movement and targeting state machine, the HP bar, color flashes and knockback. SetTarget,
 * MoveToPosition and StartCharge change the state field that Decide reads. Melee attackers hold
 * one of six slots in their target's ATTACKER array, and attacks, knockdowns and death run as
 * coroutines that recheck ACTIVE and counters after every wait.
 */
using UnityEngine;
using System;
using System.Collections;
using App.Effects;

public class CharBase : MonoBehaviour {

  private const int DEFAULT_TEAM = 1;

  public const float LANE_TOLERANCE = 0.6f;
  public const float MELEE_SEARCH_RANGE = 3f;
  public const float FOLLOW_DISTANCE_SQR = 9f;
  public const float SEPARATION_DISTANCE = 1.5f;
  /// <summary>
  /// This is 1.5 squared. Separate and SwapAttackerSlot compare it against sqrMagnitude, which
  /// avoids a square root, so change it together with SEPARATION_DISTANCE.
  /// </summary>
  public const float SEPARATION_DISTANCE_SQR = 2.25f;
  public const float ARRIVE_DISTANCE = 0.05f;
  /// <summary>
  /// This is 0.05 squared, with float rounding. MoveToTarget treats a character within 0.05 units
  /// of targetPosition as arrived.
  /// </summary>
  public const float ARRIVE_DISTANCE_SQR = 0.0025000002f;
  public const float CROSS_FADE_TIME = 0.15f;
  public const float CONFUSED_SPEED = 2f;
  public const float RETREAT_SPEED = 3f;
  public const float RAMPAGE_SPEED = 2f;
  public const float RETREAT_DISTANCE = 3f;
  public const float HP_BAR_HIDE_DELAY = 2.5f;
  protected const float CHASE_CHECK_INTERVAL = 3f;
  protected const float RANGED_SEARCH_RANGE = 4.5f;
  private const float WALK_DURATION_FORCE = 0.3f;
  private const float WALK_DURATION = 0.09f;
  private const float ATTACK_PAUSE = 0.6f;
  public const float RELEASE_PAUSE = 0.2f;
  public const float ATTACK_TIMING = 0.5f;
  public const float BE_HIT_TIMING = 0.6f;

  protected const string BACK_TO_PLACE_FX = "Effects/Teleport_PF";

  public const int BATTLE_STATUS_MELEE_NON_ATTACK_INDEX = 0;
  public const int BATTLE_STATUS_RANGE_NON_ATTACK_INDEX = 1;
  public const int BATTLE_STATUS_MELEE_ATTACK_INDEX = 3;
  public const int BATTLE_STATUS_RANGE_ATTACK_INDEX = 4;
  public const int BATTLE_STATUS_DEAD_INDEX = 5;

  private const float PAUSE_RENEW_DURATION = 0.2f;

  public const int LEFT = 0;
  public const int RIGHT = 1;

  /// <summary>
  /// These values are stored in atkRangeType. TRAVEL makes state 2 start RangeAttack and any other
  /// attacking value starts MeleeAttack. NO_ATK skips attack clip setup in ApplyConfig and never
  /// attacks in Decide.
  /// </summary>
  public const int ATK_RANGE_IMME = 0;
  public const int ATK_RANGE_TRAVEL = 1;
  public const int ATK_RANGE_NO_ATK = 2;

  public const int ATK_TYPE_MELEE = 0;
  public const int ATK_TYPE_RANGE = 1;
  public const int ATK_TYPE_FMELEE = 2;
  public const int ATK_TYPE_FRANGE = 3;

  public const int AFTER_ATK_NO = 0;
  public const int AFTER_ATK_BEING_ATK = 1;

  public const int HP_STATUS_NORMAL = 0;
  public const int HP_STATUS_FAINT_RED = 1;
  public const int HP_STATUS_FAINT_YELLOW = 2;
  public const int HP_STATUS_RED = 3;
  public const int HP_STATUS_YELLOW = 4;

  private const float SLOT_Z_OFFSET = 0.3f;
  public const float ATTACKABLE_TOLERENT = 0.3f;
  private const float ARROW_HEIGHT = 0.3f;
  private const float REJOIN_CHECK_INTERVAL = 2f;
  private const float STUCK_CHECK_INTERVAL = 1f;

  // For Anim FSM
  protected const int AM_IDLE = 1;
  protected const int AM_CHASE = 2;
  protected const int AM_RUNNING = 3;
  protected const int AM_ATTACK = 4;
  protected const int AM_DEAD = 5;

  public const string IDLE_ANIM = "idle";
  public const string WALK_ANIM = "walk";
  public const string WALK2_ANIM = "walk2";
  public const string SELECT_ANIM = "select";
  public const string ATTACK_MELEE_ANIM = "attMelee";
  public const string ATTACK_RANGE_ANIM = "attRange";
  public const string BE_HIT_ANIM = "beHit";
  public const string BE_HIT_EYES_ANIM = "beHitEyes";
  public const string KNOCKDOWN_START_ANIM = "knockdn";
  public const string KNOCKDOWN_IDLE_ANIM = "knockdnlp";
  public const string KNOCKDOWN_GET_UP_ANIM = "getup";
  public const string DIE_ANIM = "die";
  public const string BLINK_ANIM = "blink";
  public const string TELEPORT_OUT_ANIM = "teleOut";
  public const string TELEPORT_IN_ANIM = "teleIn";

  // For effects
  private const string HEALING_FX = "Effects/Healing_PF";
  private const string BLOOD_FX = "Effects/Blood_PF";
  private const string HEAD_BLOW_FX = "Effects/HeadBlow_PF";

  /// <summary>
  /// Indices into effectSrcLocations. ApplyConfig fills BODY through ROOT for non-pets, and
  /// ARRAY_SIZE matches the eight-entry array.
  /// </summary>
  public const int ARRAY_BODY = 0;
  public const int ARRAY_HEAD = 1;
  public const int ARRAY_LEG = 2;
  public const int ARRAY_EXTRA = 3;
  public const int ARRAY_EXTRA2 = 4;
  public const int ARRAY_ATK = 5;
  public const int ARRAY_ROOT = 6;
  public const int ARRAY_OTHERWISE = 7;
  public const int ARRAY_SIZE = 8;

  // Some Tunings
  public const float PLACEHOLDER_RADIUS_PLUS = 0.6f;
  public const int EID_START_SPEED_UP = 6;
  public const int EID_START_SPEED_UP_CHAMPION_SINGLE = 4;
  public const int EID_BUBBLE_DMG_INDICATOR = 0;
  public const int EID_BUBBLE_STUN_INDICATOR = 1;
  public const int EID_BUBBLE_HEAL_INDICATOR = 2;
  public const int EID_BUBBLE = 20;

  // HP Bar
  public const string SHOW_BAR_ANIM = "showBar_anim";
  public const string HIDE_BAR_ANIM = "hideBar_anim";
  private const float SHOWN_DURATION = 0.5f;
  private const float SHOW_DURATION = 3f;
  private const float LERPING_DURATION = 1f / 6f;

  // ATTACK STATE
  public static string[] i_melee_CHOICES = { "Range", "Melee" };
  /// <summary>
  /// Display labels are listed in the same order as the matching integer constants, so a value
  /// indexes its label directly: atkRange_CHOICES[ATK_RANGE_TRAVEL] is "Travel".
  /// </summary>
  public static string[] atkRange_CHOICES = { "Imme", "Travel", "NoAtk" };
  public static string[] atkType_CHOICES = { "Melee", "Range", "FMelee", "FRange" };
  public static string[] afterAtkRange_CHOICES = { "No", "BeingAtk" };
  public static string[] ARRAY_CHOICES = { "Body", "Head", "Leg", "Extra", "Extra2", "Atk", "Root", "Other", "Length" };

  protected GameData gameData;
  protected BattleDirector director;
  /// <summary>
  /// This is static, so it is shared by every character. While it is set, TakeDamage still runs
  /// dodge, crit, lifesteal, reflect, splash, knockback and retaliation, but it skips the hp change
  /// unless force is passed.
  /// </summary>
  public static bool damageDisabled;

  public Transform aligned;
  public Transform alignedNode;
  public Transform actual;
  public Animation ANIMATION;
  public Renderer activeRenderer;
  public Renderer BODY_RENDERER;
  public Renderer DEAD_RENDERER;
  public Renderer extraRenderer;
  public Material[] euphoriaColoredMaterialArray;
  public Material[] BODY_MATERIAL_ARRAY;
  public Material[] deadMaterials;
  public Material armorMaterial;
  public Collider thisCollider;
  /// <summary>
  /// baseScale is the unflipped local scale of actual, captured in Initialize. currentScale is the
  /// same value with x negated while facing left, and ResetScale and the syncFlip path write it
  /// back.
  /// </summary>
  private Vector3 baseScale, currentScale;
  /// <summary>
  /// ApplyConfig fills slots 0 (attack), 1 (hit), 3 (teleport, non-heroes only) and 4 (death).
  /// PlaySound, StopSound and DestroyAfterSound address them by these numbers.
  /// </summary>
  public AudioSource[] sounds = new AudioSource[5];

  public bool isHero;
  public bool isPet;
  public bool isFixed;
  public bool approaching;
  public bool enteredField;
  public bool canMoveWhileAttacking;
  public bool movementLocked;
  private float idleTimer;
  /// <summary>
  /// Copied from the config. 0 makes isMelee false and any other value makes it true.
  /// </summary>
  public int meleeType = -1;
  public int atkRangeType = -1;
  public int searchType = -1;
  public float attackDelay;
  /// <summary>
  /// Only the value 1 lets TakeDamage switch the target to the attacker.
  /// </summary>
  public int counterMode;
  public bool randomRetarget;
  /// <summary>
  /// For non-heroes with randomRetarget, AfterAttack counts finished attacks. Once the count
  /// reaches retargetThreshold it searches for a new target and draws a new threshold.
  /// </summary>
  private int attackCount;
  private int retargetThreshold;
  /// <summary>
  /// Behaviour selector read by Decide: 0 idle and searching, 1 walking to targetPosition, 2
  /// engaging target, 3 charging through chargeTargets. MoveToPosition with special set to true
  /// writes 4 instead of 1.
  /// </summary>
  public int state;
  protected bool isMoving;
  private float searchTimer;
  public float pauseTimer;
  private float repositionTimer;
  private float rejoinTimer;
  private float stuckTimer;
  private Vector3 lastPosition;
  /// <summary>
  /// Seconds into the attack clip at normal speed when the hit lands. The attack coroutines divide
  /// it by the clip speed-up when the clip is longer than attackInterval.
  /// </summary>
  public float attackHitTiming;

  //Attack Target
  public CharBase prevTarget;
  public CharBase owner;
  public CharBase target;
  public CharBase pendingTarget;
  public int targetChangeCount;
  public int attackCancelCount;
  public Vector3 targetPosition;
  public bool faceRightOnArrival;
  /// <summary>
  /// Set by StartPush. While it is set and the character can move and is not casting, UpdatePush
  /// slides the character at pushVelocity each frame, and Think skips Decide.
  /// </summary>
  private bool isPushed;
  private bool pushFaceLeft;
  private Vector3 pushVelocity;
  /// <summary>
  /// Caches the last looping clip requested through PlayWalk or PlayIdle, so per-frame calls do not
  /// restart the cross-fade. Any PlayAnim, StopAnim or CrossFadeAnim resets it to None.
  /// </summary>
  private Settings animSetting;

  public bool noIdle;
  public bool useWalk2;
  public bool hasWalk2;
  protected AnimationState walkAni;
  public string chargeAnimName;
  public string atkAniName;
  protected AnimationState atkAni;
  protected float atkAniDur;
  /// <summary>
  /// hasBeenHit is true when the model has no beHit clip, which makes TakeDamage skip the hit
  /// reaction. hasBeenHitInEyes is true only when a beHitEyes clip exists, and it gates that
  /// overlay in TakeDamage and KnockDown.
  /// </summary>
  public bool hasBeenHit;
  public bool hasBeenHitInEyes;
  protected bool blinkEnabled;

  public SimpleEffect atkStartEffect;
  public SimpleEffect atkNormalEffect;
  public SimpleEffect projectileEffect;
  public SimpleEffect impactEffect;
  public SimpleEffect teleportEffect;
  public SimpleEffect healEffect;
  public SimpleEffect bloodEffect;
  public SimpleEffect headBlowEffect;

  public Transform bodyNode;
  public Transform headNode;
  public Transform legNode;
  public Transform extraNode;
  public Transform extra2Node;
  public Transform[] effectSrcLocations = new Transform[8];
  private Transform[] effectAppearLocations = new Transform[3];
  /// <summary>
  /// These are pools built from CharacterConfig.HitBodyEffects and HitHeadEffects. The matching
  /// order arrays are index sequences that PlayHitEffect shuffles to pick a random finished effect.
  /// </summary>
  private SimpleEffect[] bodyHitEffects;
  private int[] bodyHitOrder;
  private SimpleEffect[] headHitEffects;
  private int[] headHitOrder;

  public float bodyRadius;
  /// <summary>
  /// Derived from bodyRadius in Initialize. The squared forms let distance checks compare against
  /// sqrMagnitude directly.
  /// </summary>
  public float bodyRadiusPow2;
  public float extHandOverlapRadius;
  public float handOverlapRadiusPow2;
  public float factorRadius;
  public float enemyScaling;
  public float pushFriction = 0.1f;
  public float pushMass = 60f;
  public float knockbackForce = 60f;
  /// <summary>
  /// Knockback velocity, added to by AddImpulse and reduced by UpdateImpulse. hasImpulse stays true
  /// until both the x and z components drop to 0.005 or below.
  /// </summary>
  protected Vector3 impulseVelocity;
  protected bool hasImpulse;

  /// <summary>
  /// The position this character holds around its target. It indexes target.ATTACKER and picks the
  /// offset in GetAttackPosition; -1 means no slot.
  /// </summary>
  public int attackerSlot = -1;
  /// <summary>
  /// Melee attackers around this character, by slot: 0 is left and 1 is right; 2 and 3 hold two
  /// attackers sharing the left side, and 4 and 5 do the same on the right. SetTarget refuses a
  /// melee attacker once attackerCount reaches 4.
  /// </summary>
  public CharBase[] ATTACKER = new CharBase[6];
  public int attackerCount;
  public CharacterConfig characterInformation;
  public string prefabName;
  public int usedNodeNum;
  public bool isMelee;

  public float bonusDamage;
  public float attack;
  public float defense;
  public float maxHp;
  public float hp;
  public int critChance;
  public float moveSpeed;
  public float speedFactor = 1f;
  private float chargeSpeed = -1f;
  public float walkAnimSpeed = 0.6f;
  public float attackInterval;
  public int skillPower;
  public int coolDownBonus;
  public int spellPower;
  public int spellDefense;
  public int healBonus;
  public float regenRate;
  public float regenTimer;
  public float regenInterval = 1f;
  public int damageReduction;
  public int critResistance;
  public float splashRadius;
  public float splashRatio;
  public int reflectPercent;
  public bool isMarked;
  public bool isInvincible;
  public bool isImmortal;
  public bool isUntargetable;
  public int healPower;
  public bool healBlocked;
  public float lifeSteal;
  public float dodgeChance;
  /// <summary>
  /// Scratch buffer reused by Splash. splashCount is only meaningful during a single Splash call.
  /// </summary>
  private CharBase[] splashTargets = new CharBase[14];
  private int splashCount;

  public bool frozen;
  public bool holding;
  public bool unstucking;
  public bool ACTIVE = true;
  public bool skipDeathAnim;
  public bool keepAbilitiesOnDeath;
  public bool isStunned;
  public bool isConfused;
  public bool isKnockedDown;
  public bool isCasting;
  public bool isAttacking;
  public bool retargetRequested;
  public CharBase faceTarget;
  private float noiseSeed;
  public int sortOrder;
  public int defaultSortOrder;
  public bool syncFlip;
  private Transform FlippingCtrl;
  /// <summary>
  /// The first buffCount entries are the active buffs. UpdateBuffTimers moves expired ones past
  /// buffCount instead of discarding them, so the entry objects stay in the array.
  /// </summary>
  public StyleSettings[] buffs = GameUtil.CreateArray<StyleSettings>(20);
  public int buffCount;
  public Pet pet;

  // HP Bar
  protected Transform HPBarGreen;
  protected Transform HPBarRed;
  protected Transform HPBar_GO;
  public Renderer HPBarRoot;
  protected Animation HPBarAnimation;
  protected bool hidingHpBar;
  public bool hpBarShown;
  public float hpBarTimer;
  protected bool hideHpBar;
  private Transform arrowTransform;
  public Renderer selectMesh;

  private float flashDuration = 0.5f;
  private float flashTimer;
  private Color flashColor;
  private StyleSettings activeTint;
  public int maxMeleeAttackers = 4;
  public bool noAutoTarget;

  public Ability[] iAbs;
  public int abilityNum;
  protected AbilityDef[] abilityDefs;
  public int abilityDefCount;
  public Ability currentAbility;

  private CharBase[] chargeTargets = new CharBase[14];
  private int chargeTargetCount;
  private CharBaseGotHitNotifier hitNotifier;

  /// <summary>
  /// Progress of KnockDown: 1 lying down, 2 down time over, 3 playing the get-up clip, 4 get-up
  /// finished, 5 done. stunDuration holds the length of the current stage.
  /// </summary>
  public int stunStage;
  public float stunElapse;
  public float stunDuration;
  protected SimpleEffect deathEffect;

  /// <summary>
  /// Random.Range with int arguments excludes the maximum, so the threshold is 2, 3 or 4 attacks.
  /// </summary>
  protected void ResetRetargetThreshold() {
    retargetThreshold = UnityEngine.Random.Range(2, 5);
  }

  /// <summary>
  /// Dividing by pushMass turns a force into a velocity. The default knockbackForce of 60 over
  /// pushMass 60 adds 1 unit per second along the push direction.
  /// </summary>
  public void AddImpulse(Vector3 impulse) {
    impulseVelocity += impulse / pushMass;
    hasImpulse = true;
  }

  /// <summary>
  /// A move speed of about zero marks a character that never walks. KnockBack, MoveTo and state 1
  /// use it to keep the character in place and playing idle.
  /// </summary>
  public bool IsImmobile() {
    return GameUtil.Approximately(moveSpeed, 0f);
  }

  public bool CannotMove() {
    return isKnockedDown || IsImmobile();
  }

  /// <summary>
  /// Base gate for the Can* queries below. Each of them adds its own exclusions, such as casting or
  /// attacking.
  /// </summary>
  public bool CanAct() {
    return ACTIVE && !isStunned && !isConfused && !isKnockedDown;
  }

  public bool IsDisabled() {
    return isStunned || isConfused || isKnockedDown;
  }

  public bool CanAttack() {
    return CanAct() && !isCasting;
  }

  public bool CanMove() {
    return CanAct();
  }

  public bool CanUseAbility() {
    return CanAct() && !isCasting && !isAttacking;
  }

  public bool CanBeCommanded() {
    return CanAct() && !isCasting;
  }

  public bool IsUntargetable() {
    return !ACTIVE || isUntargetable;
  }

  /// <summary>
  /// Must run before Initialize(CharacterConfig), because ApplyConfig relies on the hierarchy,
  /// renderers, HP bar and clips looked up here. Missing required nodes trip the asserts.
  /// </summary>
  public virtual void Initialize() {
    Asserter.Assert(true, null);
    Asserter.Assert(true, null);
    gameData = GameData.GetInstance();
    director = BattleDirector.GetInstance();

    aligned = transform;
    // The prefab must contain aligned/actual. All movement writes go to aligned (this transform),
    // while flipping and effects use actual.
    alignedNode = aligned.Find("aligned");
    actual = aligned.Find("aligned/actual");

    Asserter.Assert(actual != null, "No geometery named: 'actual' found.");
    ANIMATION = actual.animation;
    Asserter.Assert(ANIMATION != null, "No animation inside geometery('actual') ");

    // Set the body and dead renderers.
    BODY_RENDERER = actual.Find("bodyMesh").renderer;
    Asserter.Assert(BODY_RENDERER != null, "No renderer of the geometery('actual')");
    // The dead mesh is optional. When present it stays hidden until OnDeath swaps it in as
    // activeRenderer.
    Transform deadRendererTransform = actual.Find("deadMesh");
    if (deadRendererTransform != null) {
      DEAD_RENDERER = deadRendererTransform.renderer;
    }
    activeRenderer = BODY_RENDERER;
    if (DEAD_RENDERER != null) {
      DEAD_RENDERER.enabled = false;
    }

    BODY_MATERIAL_ARRAY = BODY_RENDERER.materials;
    Asserter.Assert(BODY_MATERIAL_ARRAY != null, "No material of the geometery('actual')");

    if (DEAD_RENDERER != null) {
      deadMaterials = DEAD_RENDERER.materials;
    }
    // Flash and SetColor tint whatever this array points at. It starts as the body materials, and
    // OnDeath points it at deadMaterials.
    euphoriaColoredMaterialArray = BODY_MATERIAL_ARRAY;

    thisCollider = GetComponent<CapsuleCollider>();
    baseScale = actual.localScale;
    currentScale = baseScale;
    FlippingCtrl = actual.Find("FlippingCtrl");

    HPBar_GO = aligned.Find("aligned/HP");
    if (HPBar_GO != null) {
      HPBarGreen = HPBar_GO.Find("Root/Green");
      HPBarRed = HPBar_GO.Find("Root/Red");
      HPBarRoot = HPBar_GO.Find("Root").renderer;
      // Heroes keep the prefab's HP bar texture, while everyone else gets the director's enemy
      // texture. The bar stays disabled until ShowHpBar.
      if (!isHero)
        HPBarRoot.material.mainTexture = director.Prefabs.enemyHPBarTex;
      HPBarRoot.enabled = false;
      HPBarAnimation = HPBar_GO.animation;

      // Pets get no selection arrow. For others, the arrow sits ARROW_HEIGHT above the HP bar
      // under alignedNode and starts hidden.
      if (!isPet) {
        UnityEngine.Object arrowPrefab = Resources.Load("Interface/SelectArrow");
        arrowTransform = (Instantiate(arrowPrefab) as GameObject).transform;
        arrowTransform.parent = alignedNode;
        Vector3 arrowPos = HPBar_GO.localPosition;
        arrowPos.y += ARROW_HEIGHT;
        arrowTransform.localPosition = arrowPos;
        selectMesh = arrowTransform.Find("selectMesh").renderer;
        if (selectMesh != null) {
          selectMesh.enabled = false;
        }
      }
    }

    // Initialize the attack & idle animation
    if (!atkAni) SetAnimByAniNames(ANIMATION, ATTACK_RANGE_ANIM, ref atkAni, ref atkAniName);
    // This lookup only runs when no attRange clip was found, so a model with both clips attacks
    // with attRange.
    if (!atkAni) SetAnimByAniNames(ANIMATION, ATTACK_MELEE_ANIM, ref atkAni, ref atkAniName);
    // Without an idle clip, noIdle is set and PlayIdle does nothing.
    if (ANIMATION[IDLE_ANIM])
      ANIMATION[IDLE_ANIM].wrapMode = WrapMode.Loop;
    else
      noIdle = true;

    // Overlay clips go on separate layers with additive blending: select on 1, beHit on 2,
    // beHitEyes on 3 and blink on 5. The attack clip gets layer 4 in ApplyConfig.
    if (ANIMATION[SELECT_ANIM]) {
      ANIMATION[SELECT_ANIM].layer = 1;
      ANIMATION[SELECT_ANIM].blendMode = AnimationBlendMode.Additive;
    }

    if (ANIMATION[BLINK_ANIM]) {
      ANIMATION[BLINK_ANIM].layer = 5;
      ANIMATION[BLINK_ANIM].blendMode = AnimationBlendMode.Additive;
    }

    if (ANIMATION[BE_HIT_ANIM]) {
      hasBeenHit = false;
      ANIMATION[BE_HIT_ANIM].layer = 2;
      ANIMATION[BE_HIT_ANIM].blendMode = AnimationBlendMode.Additive;
    } else
      hasBeenHit = true;
    if (ANIMATION[BE_HIT_EYES_ANIM]) {
      hasBeenHitInEyes = true;
      ANIMATION[BE_HIT_EYES_ANIM].layer = 3;
      ANIMATION[BE_HIT_EYES_ANIM].blendMode = AnimationBlendMode.Additive;
    }

    if (ANIMATION[IDLE_ANIM]) ANIMATION[IDLE_ANIM].wrapMode = WrapMode.Loop;
    if (ANIMATION[WALK_ANIM]) ANIMATION[WALK_ANIM].wrapMode = WrapMode.Loop;
    if (ANIMATION[WALK2_ANIM]) ANIMATION[WALK2_ANIM].wrapMode = WrapMode.Loop;
    if (ANIMATION[KNOCKDOWN_IDLE_ANIM]) ANIMATION[KNOCKDOWN_IDLE_ANIM].wrapMode = WrapMode.Loop;

    // walkAni may be null when the model has no walk clip. Decide, MoveTo and UpdatePush check it
    // before calling PlayWalk, and SetWalkSpeed skips it.
    walkAni = ANIMATION[WALK_ANIM];
    hasWalk2 = ANIMATION[WALK2_ANIM] != null;
    if (!noIdle) {
      PlayAnim(IDLE_ANIM);
    }
    // A per-character offset into the Perlin noise that steers confused wandering, so each
    // confused character takes its own path.
    noiseSeed = UnityEngine.Random.Range(0f, 1000f);

    // The prefab's BoxCollider only supplies the radius, as half its x size, and is then disabled.
    // Without one, the radius defaults to 0.6.
    BoxCollider prefabBox = GetComponent<BoxCollider>();
    if (prefabBox) {
      bodyRadius = prefabBox.size.x / 2;
      prefabBox.enabled = false;
    } else {
      bodyRadius = PLACEHOLDER_RADIUS_PLUS;
    }

    // Example: a box 1.6 wide gives bodyRadius 0.8, factorRadius 1.6, extHandOverlapRadius 1.4,
    // handOverlapRadiusPow2 1.96 and enemyScaling 0.8 / 0.6 ≈ 1.33.
    bodyRadiusPow2 = bodyRadius * bodyRadius;
    factorRadius = bodyRadius * 2;
    extHandOverlapRadius = bodyRadius + PLACEHOLDER_RADIUS_PLUS;
    handOverlapRadiusPow2 = extHandOverlapRadius * extHandOverlapRadius;
    enemyScaling = bodyRadius / PLACEHOLDER_RADIUS_PLUS;
  }

  /// <summary>
  /// Reads the config into attack setup, effect anchor nodes, effect instances and sounds, then
  /// builds stats and fills hp. It uses atkAni, atkAniName and ANIMATION, so Initialize() must have
  /// run first.
  /// </summary>
  protected void ApplyConfig(CharacterConfig s) {
    characterInformation = s;
    canMoveWhileAttacking = characterInformation.canMoveWhileAttacking;
    meleeType = characterInformation.meleeType;
    if (meleeType == 0)
      isMelee = false;
    else
      isMelee = true;
    atkRangeType = characterInformation.atkRangeType;
    // For attacking characters, the clip length becomes atkAniDur, which the attack coroutines
    // compare with attackInterval. Layer 4 with Blend lets the attack clip override walk and idle.
    if (atkRangeType != ATK_RANGE_NO_ATK) {
      Asserter.Assert(atkAni != null, "No attack animation set");
      atkAniDur = atkAni.length;
      ANIMATION[atkAniName].layer = 4;
      ANIMATION[atkAniName].blendMode = AnimationBlendMode.Blend;
    }
    searchType = characterInformation.searchType;
    counterMode = characterInformation.counterMode;
    randomRetarget = characterInformation.randomRetarget;
    attackHitTiming = characterInformation.hitTiming;

    // Pets only get the root anchor. Their other effect slots stay null, and no hit, heal, blood
    // or head-blow effects are created for them.
    if (isPet) {
      effectSrcLocations[ARRAY_ROOT] = actual;
    } else {
      // With useRootNodes set, the body, head and leg nodes are not looked up here, so whatever is
      // already in those public fields is used.
      if (!characterInformation.useRootNodes) {
        bodyNode = GameUtil.FindDeep(actual, characterInformation.bodyNode);
        Asserter.Assert(bodyNode != null, null);
        headNode = GameUtil.FindDeep(actual, characterInformation.headNode);
        Asserter.Assert(headNode != null, null);
        legNode = GameUtil.FindDeep(actual, characterInformation.legNode);
        Asserter.Assert(legNode != null, null);
        if (characterInformation.extraNode != null) {
          extraNode = GameUtil.FindDeep(actual, characterInformation.extraNode);
        }
        if (characterInformation.extra2Node != null) {
          extra2Node = GameUtil.FindDeep(actual, characterInformation.extra2Node);
        }
      }
      effectAppearLocations[0] = bodyNode;
      effectAppearLocations[1] = headNode;
      effectAppearLocations[2] = legNode;
      effectSrcLocations[ARRAY_BODY] = bodyNode;
      effectSrcLocations[ARRAY_HEAD] = headNode;
      effectSrcLocations[ARRAY_LEG] = legNode;
      effectSrcLocations[ARRAY_EXTRA] = extraNode;
      effectSrcLocations[ARRAY_EXTRA2] = extra2Node;
      // Without a named attack node, attack effects originate from actual.
      if (characterInformation.attackNode != null) {
        effectSrcLocations[ARRAY_ATK] = GameUtil.FindDeep(actual, characterInformation.attackNode);
      } else {
        effectSrcLocations[ARRAY_ATK] = actual;
      }
      effectSrcLocations[ARRAY_ROOT] = actual;

      if (atkRangeType != ATK_RANGE_NO_ATK) {
        if (characterInformation.atkStartEffect != null) {
          atkStartEffect = SimpleEffect.Spawn(characterInformation.atkStartEffect, this, characterInformation.attackNode, null, null, 0, 0, 0);
        }
        if (characterInformation.atkHitEffect != null) {
          atkNormalEffect = SimpleEffect.Spawn(characterInformation.atkHitEffect, this, characterInformation.attackNode, null, null, 0, 0, 0);
        }
        if (characterInformation.projectileEffect != null) {
          projectileEffect = SimpleEffect.Spawn(characterInformation.projectileEffect, this, characterInformation.attackNode, null, null, 3, 0, 0);
        }
        if (characterInformation.impactEffect != null) {
          impactEffect = SimpleEffect.Spawn(characterInformation.impactEffect, this, null, null, null, 0, 4, 0);
        }
      }

      // One pooled effect is created per configured hit effect name. The order arrays start as
      // 0..n-1 and are reshuffled on every hit.
      int i = CharacterConfig.HitBodyEffects.Length;
      bodyHitEffects = new SimpleEffect[i];
      bodyHitOrder = GameUtil.CreateSequence(i, 0);
      SimpleEffect.CreateAll(bodyHitEffects, CharacterConfig.HitBodyEffects, this, null, null, null, 1, 0, 0);

      i = CharacterConfig.HitHeadEffects.Length;
      headHitEffects = new SimpleEffect[i];
      headHitOrder = GameUtil.CreateSequence(i, 0);
      SimpleEffect.CreateAll(headHitEffects, CharacterConfig.HitHeadEffects, this, null, null, null, 1, 0, 0);

      // Only heroes get the heal effect. It follows the body node and is flagged to watch for its
      // owner's death.
      if (isHero) {
        healEffect = SimpleEffect.Spawn(HEALING_FX, this, null, null, null, 1, 0, 0);
        healEffect.SetOwnerTransform(effectSrcLocations[ARRAY_BODY]);
        healEffect.watchForOwnerDie = true;
      }

      bloodEffect = SimpleEffect.Spawn(BLOOD_FX, this, null, null, null, 0, 0, 0);
      bloodEffect.SetOwnerTransform(effectSrcLocations[ARRAY_ROOT]);
      bloodEffect.SetRenderQueue(3001);

      headBlowEffect = SimpleEffect.Spawn(HEAD_BLOW_FX, this, null, null, null, 0, 0, 0);
      headBlowEffect.SetOwnerTransform(effectSrcLocations[ARRAY_HEAD]);
    }

    // Order matters here: Prepare runs before ResetStats reads the stat arrays, then hp is filled
    // to the new maxHp and the walk clip speed is set from moveSpeed.
    characterInformation.Prepare();
    ResetStats();
    SetHp(maxHp);
    SetWalkSpeed(1f, false);
    GameUtil.AttachSound(gameObject, sounds, 0, characterInformation.attackSound);
    GameUtil.AttachSound(gameObject, sounds, 1, characterInformation.hitSound);
    // The teleport sound in slot 3 is attached only for non-heroes. BeginDespawn plays that slot.
    if (!isHero) {
      GameUtil.AttachSound(gameObject, sounds, 3, "teleport");
    }
    GameUtil.AttachSound(gameObject, sounds, 4, characterInformation.dieSound);
  }

  public virtual void Initialize(CharacterConfig s) {
    ApplyConfig(s);
  }

  /// <summary>
  /// Restores every stat to its config value at index 1 of each stat array and clears the
  /// buff-driven flags. addAbility and ApplyBuffs then build on these values, so calling this alone
  /// drops all ability and buff effects.
  /// </summary>
  protected virtual void ResetStats() {
    bonusDamage = characterInformation.bonusDamage;
    attack = characterInformation.attack[1];
    defense = characterInformation.defense[1];
    maxHp = characterInformation.hp[1];
    critChance = characterInformation.critChance[1];
    moveSpeed = characterInformation.moveSpeed[1];
    walkAnimSpeed = characterInformation.walkAnimSpeed;
    attackInterval = characterInformation.attackInterval[1];
    skillPower = characterInformation.skillPower[1];
    coolDownBonus = 0;
    spellPower = characterInformation.spellPower[1];
    spellDefense = characterInformation.spellDefense[1];
    healBonus = characterInformation.healBonus[1];
    regenRate = characterInformation.regenRate[1];

    damageReduction = 0;
    critResistance = 0;
    splashRadius = 0f;
    splashRatio = 0f;
    isMarked = false;
    isInvincible = false;
    isUntargetable = false;
    healPower = 0;
    healBlocked = false;
    lifeSteal = 0f;
    dodgeChance = 0f;
    isStunned = false;
    isConfused = false;
    reflectPercent = 0;
  }

  /// <summary>
  /// Applies the passive parts of each AbilityDef. The six *Max effect kinds keep only the largest
  /// value across all defs and are applied once at the end. Other kinds go straight to ApplyEffect
  /// and compound in def order. For example, two defs with EffectAtkAddMax 10 and 20 apply only the
  /// 20.
  /// </summary>
  protected void addAbility(AbilityDef[] abilities = null) {
    int i;
    AbilityDef def;
    int j, effectKey;
    float value;
    float attackBonus = 0f;
    float defenseBonus = 0f;
    float hpBonus = 0f;
    float critBonus = 0f;
    float healPowerBonus = 0f;
    float coolDownRedBonus = 0f;

    for (i = 0; i < abilityDefCount; i++) {
      def = abilityDefs[i];
      for (j = 0; j < def.EffectCount; j++) {
        effectKey = def.EffectKeys[j];
        value = def.EffectValues[j];
        // A reference entry marks the def as a global trigger or as conditional and records the
        // named key. It then ends processing of that def, so effects listed after it in the same
        // def are not applied here.
        if (effectKey == AbilityDef.EffectRef || effectKey == AbilityDef.EffectTagRef) {
          if (effectKey == AbilityDef.EffectRef && !def.IsGlobalTrigger) {
            def.IsGlobalTrigger = true;
            def.TriggerKey = def.EffectNames[j];
          }
          if (effectKey == AbilityDef.EffectTagRef && !def.IsConditional) {
            def.IsConditional = true;
            def.ConditionKey = def.EffectNames[j];
          }
          // When an ability list is passed, a trigger key other than "_ALL" must match the
          // SourceKey of one of the first 18 entries, otherwise the assert reports the missing
          // reference.
          if (abilities != null && effectKey == AbilityDef.EffectRef) {
            if (def.TriggerKey != "_ALL") {
              bool found = false;
              for (int k = 0; k < 18; k++) {
                found = def.TriggerKey == abilities[k].SourceKey;
                if (found) {
                  break;
                }
              }
              Asserter.Assert(found, "Cannot reference the ability: " + def.TriggerKey);
            }
          }
          break;
        }

        switch (effectKey) {
        case AbilityDef.EffectAtkAddMax:
          attackBonus = Mathf.Max(attackBonus, value);
          break;
        case AbilityDef.EffectDefAddMax:
          defenseBonus = Mathf.Max(defenseBonus, value);
          break;
        case AbilityDef.EffectMaxHealthAdd:
          hpBonus = Mathf.Max(hpBonus, value);
          break;
        case AbilityDef.EffectCritAddMax:
          critBonus = Mathf.Max(critBonus, value);
          break;
        case AbilityDef.EffectHealPowerAddMax:
          healPowerBonus = Mathf.Max(healPowerBonus, value);
          break;
        case AbilityDef.EffectCoolDownRedMax:
          coolDownRedBonus = Mathf.Max(coolDownRedBonus, value);
          break;
        default:
          ApplyEffect(effectKey, value);
          break;
        }
      }
    }

    // These bonuses scale the stat after the loop's ApplyEffect changes. An EffectAtkAdd from an
    // earlier def is therefore multiplied again by the best *Max bonus.
    attack += attack * GameUtil.Percent(attackBonus);
    defense += defense * GameUtil.Percent(defenseBonus);
    maxHp += maxHp * GameUtil.Percent(hpBonus);
    // Only a call with an ability list refills hp to the new maxHp. RefreshStats passes null, so
    // current hp is kept across rebuilds.
    if (abilities != null) {
      hp = maxHp;
    }
    critChance += (int)critBonus;
    healPower += (int)healPowerBonus;
    coolDownBonus += (int)coolDownRedBonus;
  }

  /// <summary>
  /// Applies each active buff in array order. The last buff whose key is 999 becomes the tint, and
  /// with none the tint is cleared. A stunned character's Animation component is disabled, freezing
  /// its pose.
  /// </summary>
  private void ApplyBuffs() {
    StyleSettings tint = null;
    for (int i = 0; i < buffCount; i++) {
      StyleSettings buff = buffs[i];
      ApplyEffect(buff.EffectKey, buff.Value);
      if (buff.EffectKey == 999) {
        tint = buff;
      }
    }
    SetTint(tint);
    ANIMATION.enabled = !isStunned;
  }

  /// <summary>
  /// Only zeroes TimeLeft. The next UpdateStatus removes the buff in UpdateBuffTimers and rebuilds
  /// stats.
  /// </summary>
  public void EndBuff(int effectKey) {
    for (int i = 0; i < buffCount; i++) {
      StyleSettings buff = buffs[i];
      if (buff.EffectKey == effectKey) {
        buff.TimeLeft = 0f;
      }
    }
  }

  /// <summary>
  /// Percentage cases scale the stat's current value, so two +10 attack effects multiply rather
  /// than add. The hp cases act on current hp and change it immediately, so they take effect again
  /// every time RefreshStats reapplies an active buff. Unknown keys are ignored.
  /// </summary>
  private void ApplyEffect(int effectKey, float value) {
    switch (effectKey) {
    case AbilityDef.EffectCoolDownReset:
      CoolDownAbilities(false);
      break;
    case AbilityDef.EffectAtkAdd:
      attack += attack * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectAtkRed:
      attack -= attack * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectAtkerAtkAdd:
      damageReduction += (int)value;
      break;
    // Faster attack speed shortens attackInterval, the total time each MeleeAttack or RangeAttack
    // swing takes.
    case AbilityDef.EffectAtkSpdAdd:
      attackInterval -= attackInterval * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectAtkSpdRed:
      attackInterval += attackInterval * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectOwDamSpreadRange:
      splashRadius = value;
      break;
    case AbilityDef.EffectOwDamSpreadDam:
      splashRatio = value;
      break;
    case AbilityDef.EffectDefAdd:
      defense += defense * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectDefRed:
    case AbilityDef.EffectOwDefRed:
      defense -= defense * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectOwnerHPRed:
    case AbilityDef.EffectHPRed:
    case AbilityDef.EffectHPRedNotBoss:
    case AbilityDef.EffectHPRedBoss:
      ChangeHp(-hp * GameUtil.Percent(value), true, true);
      break;
    case AbilityDef.EffectAtkDefHPAdd:
      attack += attack * GameUtil.Percent(value);
      defense += defense * GameUtil.Percent(value);
      ChangeHp(hp * GameUtil.Percent(value), false, true);
      break;
    case AbilityDef.EffectCritAdd:
      critChance += (int)value;
      break;
    case AbilityDef.EffectAvoidCritical:
      critResistance += (int)value;
      break;
    case AbilityDef.EffectSpeedAdd:
      moveSpeed += moveSpeed * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectSpeedRed:
      moveSpeed -= moveSpeed * GameUtil.Percent(value);
      break;
    case AbilityDef.EffectStunImmu:
      isMarked = true;
      break;
    // Freeze and fear cancel a running attack without stopping its clip. The coroutine sees the
    // changed attackCancelCount after its wait and drops the hit.
    case AbilityDef.EffectFreeze:
      CancelAttack(false);
      isStunned = true;
      break;
    case AbilityDef.EffectInvul:
      isInvincible = true;
      break;
    case AbilityDef.EffectFear:
      CancelAttack(false);
      isConfused = true;
      break;
    case AbilityDef.EffectCannotBeSeen:
      isUntargetable = true;
      break;
    case AbilityDef.EffectDamReflect:
      reflectPercent += (int)value;
      break;
    case AbilityDef.EffectCannotHeal:
      healBlocked = true;
      break;
    case AbilityDef.EffectHealPowerAdd:
      healPower += (int)value;
      break;
    default:
      break;
    }
  }

  /// <summary>
  /// Rebuild order: config base values, passive abilities, active buffs, then walk clip speed.
  /// Confusion overrides a charge speed, which in turn overrides the normal factor of 1.
  /// </summary>
  public void RefreshStats() {
    ResetStats();
    addAbility(null);
    ApplyBuffs();
    if (isConfused) {
      SetWalkSpeed(CONFUSED_SPEED, true);
    } else if (chargeSpeed > 0f) {
      SetWalkSpeed(chargeSpeed, false);
    } else {
      SetWalkSpeed(1f, false);
    }
  }

  /// <summary>
  /// Example: buffs A, B, C with B expired become A, C, B with buffCount 2. i is stepped back so
  /// the entry shifted into the freed index is checked too. Returns whether anything expired so the
  /// caller can rebuild stats.
  /// </summary>
  private bool UpdateBuffTimers() {
    int i;
    StyleSettings buff;
    for (i = 0; i < buffCount; i++) {
      buff = buffs[i];
      buff.TimeLeft -= Time.deltaTime;
    }
    bool changed = false;
    for (i = 0; i < buffCount; i++) {
      buff = buffs[i];
      if (buff.TimeLeft <= 0f) {
        changed = true;
        for (int k = i + 1; k < buffCount; k++) {
          buffs[k - 1] = buffs[k];
        }
        buffs[buffCount - 1] = buff;
        buffCount--;
        i--;
      }
    }
    return changed;
  }

  /// <summary>
  /// Starts the Wink loop only when blinking is enabled and the model has a blink clip. Each call
  /// starts a separate loop.
  /// </summary>
  public void StartBlinking() {
    if (blinkEnabled) {
      if (ANIMATION[BLINK_ANIM] != null) {
        StartCoroutine(Wink());
      }
    }
  }

  public void ResetScale() {
    actual.localScale = currentScale;
  }

  /// <summary>
  /// Per-frame driver that relies on Time.deltaTime. Unity runs Die up to its first yield inside
  /// StartCoroutine, and OnDeath clears ACTIVE there. Think is therefore skipped on the same frame,
  /// and Die is not started twice.
  /// </summary>
  public virtual void UpdateCooldown() {
    if (frozen)
      return;

    if (hp <= 0f && ACTIVE) {
      StartCoroutine(Die());
    }

    if (ACTIVE) {
      Think();
    } else if (unstucking) {
      UpdatePush();
    }

    // hideHpBar suppresses all HP bar updates. After PlayHideHpBar, HPBarRoot stays enabled until
    // the hide clip has finished playing.
    if (!hideHpBar) {
      if (hpBarShown) {
        UpdateHpBar();
      } else if (hidingHpBar) {
        if (!HPBarAnimation.IsPlaying(HIDE_BAR_ANIM)) {
          HPBarRoot.enabled = false;
          hidingHpBar = false;
        }
      }
    }

    UpdateFlash();

    // During dialog the impulse moves even fixed characters. Otherwise, isFixed characters ignore
    // knockback.
    if (director.IsDialogActive) {
      if (hasImpulse) {
        UpdateImpulse();
      }
    } else if (hasImpulse && !isFixed) {
      UpdateImpulse();
    }
  }

  /// <summary>
  /// When syncFlip is set, FlippingCtrl must exist: an x scale below -0.8 on it mirrors actual.
  /// Regen example: maxHp 500 with regenRate 0.02 heals 10 per regenInterval, which defaults to 1
  /// s. Ability timers tick even after death.
  /// </summary>
  public void UpdateStatus() {
    if (ACTIVE) {
      if (syncFlip) {
        Vector3 scale = currentScale;
        if (FlippingCtrl.localScale.x < -0.8f) {
          scale.x *= -1f;
        }
        actual.localScale = scale;
      }
      if (UpdateBuffTimers()) {
        RefreshStats();
      }
      if (regenRate > 0f) {
        regenTimer -= Time.deltaTime;
        if (regenTimer < 0f) {
          regenTimer = regenInterval;
          ChangeHp(maxHp * regenRate, false, false);
        }
      }
    }
    for (int i = 0; i < abilityNum; i++) {
      iAbs[i].UpdateTimer();
    }
  }

  /// <summary>
  /// Priority order each frame: a requested retarget, a forced facing, disabled states, confused
  /// wandering, an active push, then Decide. Each earlier case returns before later ones run.
  /// </summary>
  protected void Think() {
    if (retargetRequested) {
      retargetRequested = false;
      SearchTarget();
      return;
    }
    if (faceTarget != null) {
      FaceCharacter(faceTarget);
      return;
    }
    if (!ACTIVE || isStunned || isKnockedDown) {
      return;
    }
    // Confused wandering maps two Perlin samples to about -1..1 and adds 0.065, giving a slowly
    // drifting direction. The character walks it at CONFUSED_SPEED and Step clamps it to the
    // field. Without a walk clip it just idles.
    if (!isCasting && isConfused) {
      if (walkAni != null) {
        noiseSeed += Time.deltaTime * 1f;
        float x = (Mathf.PerlinNoise(noiseSeed, 0f) - 0.5f) * 2f + 0.065f;
        float z = (Mathf.PerlinNoise(0f, noiseSeed) - 0.5f) * 2f + 0.065f;
        Vector3 direction = new Vector3(x, 0f, z);
        direction.Normalize();
        Step(ref direction, CONFUSED_SPEED);
        if (walkAni) {
          PlayWalk();
        }
        FaceDirection(ref direction);
      } else {
        PlayIdle();
      }
      return;
    }
    if (UpdatePush()) {
      return;
    }
    // enteredField turns true once the director reports the character inside the field. Decide
    // then stops sending it to the edge and starts clamping its positions.
    if (!enteredField) {
      if (director.IsInField(aligned.position, bodyRadius)) {
        enteredField = true;
      }
    }
    Decide();
  }

  /// <summary>
  /// Makes the character invincible and pushes it toward +x at RAMPAGE_SPEED facing right.
  /// UpdatePush carries on this movement every frame while isPushed stays set.
  /// </summary>
  public void RunAway() {
    isInvincible = true;
    SetWalkSpeed(RAMPAGE_SPEED, true);
    StartPush(new Vector3(RAMPAGE_SPEED, 0f, 0f), false);
  }

  /// <summary>
  /// Returns true when it moved the character this frame, which makes Think skip Decide. Casting or
  /// being unable to move pauses the push without clearing it.
  /// </summary>
  protected bool UpdatePush() {
    if (!isCasting) {
      if (isPushed && !CannotMove()) {
        if (pushFaceLeft) {
          FaceLeft();
        } else {
          FaceRight();
        }
        GameUtil.Translate(aligned, pushVelocity * Time.deltaTime);
        if (walkAni) {
          PlayWalk();
        }
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The top block runs only outside an active turn and outside the tutorial. Characters outside
  /// the field head for the nearest edge. Non-heroes retry when they moved less than about 0.32
  /// units (squared 0.1) in a second. Characters that drift out are marked outside again on a
  /// 2-second check.
  /// </summary>
  protected virtual void Decide() {
    if (isCasting) {
      return;
    }
    if (!director.IsTurnActive && !gameData.IsTutorial) {
      if (!enteredField) {
        if (isHero) {
          // Melee enemies that already have a target are not sent to the edge. Heroes and ranged
          // characters in state 0 or 2 always are, and MoveToEdge puts them in state 1.
          if (state == 0 || state == 2) {
            if (!isCasting) {
              MoveToEdge();
            }
          }
        } else if (state == 0 || state == 2) {
          if (isMelee) {
            if (target == null) {
              MoveToEdge();
            }
          } else {
            MoveToEdge();
          }
        }
        if (!isHero) {
          stuckTimer -= Time.deltaTime;
          if (stuckTimer <= 0f) {
            stuckTimer = STUCK_CHECK_INTERVAL;
            Vector3 position = aligned.position;
            Vector3 moved = position - lastPosition;
            if (moved.sqrMagnitude < 0.1f) {
              MoveToEdge();
            }
            lastPosition = position;
          }
        }
      } else if (state != 3) {
        rejoinTimer -= Time.deltaTime;
        if (rejoinTimer <= 0f) {
          rejoinTimer = REJOIN_CHECK_INTERVAL;
          if (director.IsOutOfField(aligned.position, bodyRadius)) {
            enteredField = false;
            lastPosition = aligned.position;
          }
        }
      }
    }

    isMoving = false;
    // State 0 with a target is inconsistent. The assert flags it, and state is then switched to 2.
    if (ACTIVE && state == 0) {
      if (target) {
        Asserter.Assert(false, null);
        state = 2;
      }
    }

    if (state == 0) {
      if (ACTIVE && !director.IsTurnActive) {
        // Searches at most every 0.3 s. Ranged characters first retry their previous target;
        // SetTarget ignores it if it has become inactive, untargetable or a pet, leaving target
        // null.
        if (!target && !noAutoTarget) {
          searchTimer -= Time.deltaTime;
          if (searchTimer <= 0f) {
            searchTimer = 0.3f;
            if (isMelee) {
              SearchTarget();
            } else if (prevTarget != null) {
              SetTarget(prevTarget);
            } else {
              SearchTarget();
            }
          }
          // Pets borrow the owner's target. With none, they follow to within 3 units
          // (FOLLOW_DISTANCE_SQR 9) at 99% of the owner's speed, using walk2 when present. owner
          // must be set for any pet.
          if (isPet) {
            if (!target) {
              if (owner.target) {
                SetTarget(owner.target);
                SetFollowSpeed(false);
                if (hasWalk2) {
                  UseWalk();
                }
              } else {
                isMoving = MoveTo(owner.aligned.position, FOLLOW_DISTANCE_SQR, true);
                SetFollowSpeed(true);
                if (hasWalk2) {
                  UseWalk2();
                }
              }
            } else {
              SetFollowSpeed(false);
              if (hasWalk2) {
                UseWalk();
              }
            }
          }
        }
      }
      // The idle clip plays only once idleTimer runs out. MoveTo resets it to 0.2 s on each moving
      // frame, so brief stops do not flip between walk and idle.
      if (!isMoving) {
        idleTimer -= Time.deltaTime;
        if (idleTimer <= 0f) {
          PlayIdle();
        }
      }
    } else if (state == 1) {
      // State 1 walks to targetPosition. On arrival it engages the target if there is one and the
      // director is not busy; otherwise it returns to state 0.
      if (IsImmobile()) {
        PlayIdle();
      } else {
        isMoving = MoveToTarget(true);
        if (!isMoving) {
          if (target) {
            if (director.IsBusy) {
              state = 0;
            } else {
              state = 2;
            }
          } else {
            state = 0;
          }
        }
      }
    } else if (state == 3) {
      // State 3 is a charge and uses the charge clip when one is given. Each charge target whose
      // hand-overlap circle contains this position is reported once to hitNotifier, then removed
      // from the list.
      isMoving = MoveToTarget(false);
      if (!isMoving) {
        PlayIdle();
      } else if (chargeAnimName != null) {
        CrossFadeAnim(chargeAnimName);
      } else if (walkAni) {
        PlayWalk();
      }
      if (isMoving) {
        Vector3 position = aligned.position;
        for (int i = 0; i < chargeTargetCount; i++) {
          CharBase other = chargeTargets[i];
          if (other && other.ACTIVE && !other.isInvincible) {
            if (other.Contains(position, true)) {
              chargeTargets[i] = null;
              hitNotifier.charBaseGotHit(other);
            }
          }
        }
      } else {
        // Arriving ends the charge: the target is cleared (which also sets state 0) or state is
        // set directly. The notifier is dropped, and enteredField is cleared so the edge logic
        // walks the character back in. EndCharge restores speed separately.
        if (target) {
          SetTarget(null);
        } else {
          state = 0;
        }
        hitNotifier = null;
        enteredField = false;
      }
    } else if (state == 2) {
      // State 2: holding idles in place, and a missing, inactive or untargetable target is dropped
      // through SetTarget(null).
      if (holding) {
        PlayIdle();
      } else if (target == null || !target.ACTIVE || target.isUntargetable) {
        SetTarget(null);
      } else {
        if (!isAttacking) {
          if (IsInAttackRange()) {
            if (approaching) {
              approaching = false;
            }
            // attackDelay counts down only while in range and before a swing. Nothing here refills
            // it, so it only postpones attacks until it reaches zero.
            if (attackDelay > 0f) {
              attackDelay -= Time.deltaTime;
            } else if (atkRangeType != ATK_RANGE_NO_ATK) {
              if (!isHero) {
                director.ReportAction(this, null, true, false, false);
              }
              if (!isCasting) {
                // Non-heroes report the action to the director before swinging.
                if (atkRangeType == ATK_RANGE_TRAVEL) {
                  StartCoroutine(RangeAttack());
                } else {
                  StartCoroutine(MeleeAttack());
                }
              }
            }
          }
        }
        // Melee characters without canMoveWhileAttacking stay put until the attack clip's blend
        // weight is back at zero.
        if (!isCasting) {
          if (isMelee) {
            bool canMove;
            if (canMoveWhileAttacking) {
              canMove = true;
            } else if (atkAni != null) {
              canMove = atkAni.weight == 0f;
            } else {
              canMove = false;
            }
            // When a melee enemy and its melee target are attacking each other within range, the
            // enemy stops. Every 0.3 s it tries SwapAttackerSlot to stand on the side its slot
            // belongs to.
            if (canMove && !isHero && target.isMelee) {
              if (target.target == this) {
                if (target.IsInAttackRange(this)) {
                  canMove = false;
                  repositionTimer -= Time.deltaTime;
                  if (repositionTimer <= 0f) {
                    repositionTimer = 0.3f;
                    SwapAttackerSlot();
                  }
                }
              }
            }
            if (canMove) {
              targetPosition = GetAttackPosition();
              // Heroes, and enemies already inside the field, have the slot position clamped to
              // the field.
              if (isHero || enteredField) {
                targetPosition = director.ClampToField(targetPosition, bodyRadius);
              }
              isMoving = MoveToTarget(true);
            } else {
              PlayIdle();
            }
          } else {
            PlayIdle();
          }
          if (atkRangeType != ATK_RANGE_NO_ATK) {
            FaceTarget();
          }
        }
      }
    }

    // Separation only nudges characters that are standing still: ranged characters engaging a
    // target while not mid-swing, and idle characters outside a turn. Step with -1 uses the normal
    // move speed.
    if (!isMoving) {
      if (walkAni != null) {
        bool separated = false;
        if (state == 2) {
          if (!isMelee && CanAct() && !isCasting) {
            if (atkAni != null) {
              if (atkAni.weight == 0f) {
                separated = Separate();
              }
            } else {
              separated = Separate();
            }
          }
        } else if (state == 0 && !director.IsTurnActive) {
          separated = Separate();
        }
        if (separated) {
          if (walkAni) {
            PlayWalk();
          }
        }
      }
    }
  }

  /// <summary>
  /// Asserts the character is a pet. Following uses 99% of the owner's speed so the pet does not
  /// outpace it; otherwise the config move speed at index 1 is used.
  /// </summary>
  public void SetFollowSpeed(bool follow) {
    Asserter.Assert(isPet, null);
    if (follow) {
      moveSpeed = owner.moveSpeed * 0.99f;
      SetWalkSpeed(1f, false);
    } else {
      moveSpeed = characterInformation.moveSpeed[1];
      SetWalkSpeed(1f, false);
    }
  }

  /// <summary>
  /// Cross-fades only when the cached setting differs, so per-frame calls do not restart the clip.
  /// useWalk2 picks which looping clip is requested.
  /// </summary>
  public void PlayWalk() {
    if (useWalk2) {
      if (animSetting != Settings.Walk2) {
        animSetting = Settings.Walk2;
        ANIMATION.CrossFade(WALK2_ANIM, CROSS_FADE_TIME);
      }
    } else if (animSetting != Settings.Walk) {
      animSetting = Settings.Walk;
      ANIMATION.CrossFade(WALK_ANIM, CROSS_FADE_TIME);
    }
  }

  public void PlayIdle() {
    if (!noIdle) {
      if (animSetting != Settings.Idle) {
        animSetting = Settings.Idle;
        ANIMATION.CrossFade(IDLE_ANIM, CROSS_FADE_TIME);
      }
    }
  }

  /// <summary>
  /// Direct plays reset the cache, so the next PlayIdle or PlayWalk cross-fades again even if it
  /// asks for the clip requested last time.
  /// </summary>
  public void PlayAnim(string animName, PlayMode playMode = PlayMode.StopSameLayer) {
    ANIMATION.Play(animName, playMode);
    animSetting = Settings.None;
  }

  public void StopAnim() {
    ANIMATION.Stop();
    animSetting = Settings.None;
  }

  public void StopAnim(string animName) {
    ANIMATION.Stop(animName);
    animSetting = Settings.None;
  }

  public void CrossFadeAnim(string animName) {
    ANIMATION.CrossFade(animName, CROSS_FADE_TIME);
    animSetting = Settings.None;
  }

  /// <summary>
  /// Heads for the inner edge on the side of x = 0 the character is on, keeping its z. With
  /// PlayerSpacing 6 and bodyRadius 0.6, a character at x = -8 targets x = -4.8. Sets state 1
  /// through MoveToPosition.
  /// </summary>
  private void MoveToEdge() {
    float edgeX;
    Vector3 edge;
    Vector3 position = aligned.position;
    if (position.x < 0f) {
      edgeX = -director.PlayerSpacing + factorRadius;
    } else {
      edgeX = director.PlayerSpacing - factorRadius;
    }
    edge = new Vector3(edgeX, 0f, aligned.localPosition.z);
    Vector3 destination = director.ClampToField(edge, bodyRadius);
    MoveToPosition(ref destination, false);
  }

  /// <summary>
  /// Heroes separate from pets and players, while enemies separate only from the first
  /// DialogProgress entries of the enemy list. The summed away vectors are normalized, so step
  /// speed does not depend on how many neighbours are close.
  /// </summary>
  private bool Separate() {
    int count = 0;
    Vector3 push = Vector3.zero;
    if (isHero) {
      Separate(director.Pets, director.PetCount, ref count, ref push);
      Separate(director.Players, director.PlayerCount, ref count, ref push);
    } else {
      Separate(director.Enemies, director.DialogProgress, ref count, ref push);
    }
    if (count > 0) {
      push.Normalize();
      Step(ref push, -1f);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Moving neighbours are skipped, so only standing ones push. A neighbour counts when its centre
  /// is within 1.5 units.
  /// </summary>
  private void Separate(CharBase[] others, int count, ref int found, ref Vector3 push) {
    for (int i = 0; i < count; i++) {
      CharBase other = others[i];
      if (other == this || other.isMoving) {
        continue;
      }
      Vector3 away = aligned.position - other.aligned.position;
      float distance = away.sqrMagnitude;
      if (distance < SEPARATION_DISTANCE_SQR) {
        push += away;
        found++;
      }
    }
  }

  /// <summary>
  /// Centre distance at which two bodies count as touching, with 0.5 of clearance: two radii of 0.6
  /// give 1.7.
  /// </summary>
  public float GetContactDistance(CharBase other) {
    return bodyRadius + other.bodyRadius + 0.5f;
  }

  /// <summary>
  /// Requires a target and a slot from 0 to 5. Slots 0 and 1 sit at full contact distance, 2 and 4
  /// at full distance and -0.3 in z, and 3 and 5 at 60% distance and +0.3 in z. With a contact
  /// distance of 1.7, slot 3 sits 1.02 to the left.
  /// </summary>
  public Vector3 GetAttackPosition() {
    float distance = GetContactDistance(target);
    Vector3 offset;
    switch (attackerSlot) {
    case 0:
      offset = new Vector3(-distance, 0f, 0f);
      break;
    case 1:
      offset = new Vector3(distance, 0f, 0f);
      break;
    case 2:
      offset = new Vector3(-distance, 0f, -SLOT_Z_OFFSET);
      break;
    case 3:
      offset = new Vector3(-distance * 0.6f, 0f, SLOT_Z_OFFSET);
      break;
    case 4:
      offset = new Vector3(distance, 0f, -SLOT_Z_OFFSET);
      break;
    case 5:
      offset = new Vector3(distance * 0.6f, 0f, SLOT_Z_OFFSET);
      break;
    default:
      offset = Vector3.zero;
      Asserter.Assert(false, null);
      break;
    }
    return target.aligned.position + offset;
  }

  /// <summary>
  /// A ground-level point one contact distance from this character, along x toward other's side.
  /// </summary>
  public Vector3 GetApproachPosition(CharBase other) {
    float otherX = other.aligned.position.x;
    float myX = aligned.position.x;
    float distance = GetContactDistance(other);
    Vector3 offset;
    if (otherX < myX) {
      offset = new Vector3(-distance, 0f, 0f);
    } else {
      offset = new Vector3(distance, 0f, 0f);
    }
    Vector3 position = aligned.position + offset;
    position.y = 0f;
    return position;
  }

  // Blink
  private IEnumerator Wink() {
    // Blinks every 1 to 5 seconds while able to act, and rechecks every second while disabled. The
    // loop ends once ACTIVE is cleared.
    while (ACTIVE) {
      if (CanAct()) {
        PlayAnim(BLINK_ANIM);
        float blinkInterval = UnityEngine.Random.Range(1f, 5f);
        yield return new WaitForSeconds(blinkInterval);
      } else
        yield return new WaitForSeconds(1f);
    }
  }

  /// <summary>
  /// Heroes slide toward -x facing left and others toward +x facing right, at RETREAT_DISTANCE
  /// units per second. The walk clip speed ignores moveSpeed here.
  /// </summary>
  public void Retreat() {
    SetWalkSpeed(RETREAT_SPEED, true);
    if (isHero) {
      StartPush(new Vector3(-RETREAT_DISTANCE, 0f, 0f), true);
    } else {
      StartPush(new Vector3(RETREAT_DISTANCE, 0f, 0f), false);
    }
  }

  protected void StartPush(Vector3 velocity, bool faceLeft) {
    pushVelocity = velocity;
    pushFaceLeft = faceLeft;
    isPushed = true;
  }

  public bool IsInAttackRange() {
    return IsInAttackRange(target);
  }

  /// <summary>
  /// Ranged characters are always in range. Melee needs an x gap within contact distance plus 0.2,
  /// and a z gap within LANE_TOLERANCE: two radii of 0.6 allow up to 1.9 in x and 0.6 in z.
  /// </summary>
  public bool IsInAttackRange(CharBase other) {
    if (!isMelee) {
      return true;
    }
    float myZ = aligned.position.z;
    float otherZ = other.aligned.position.z;
    float myX = aligned.position.x;
    float otherX = other.aligned.position.x;
    float reach = GetContactDistance(other) + 0.2f;
    return Mathf.Abs(myX - otherX) <= reach && Mathf.Abs(myZ - otherZ) <= LANE_TOLERANCE;
  }

  /// <summary>
  /// order picks the groups: -1 searches group 0 only, 0 tries group 1 then 2, and 1 tries 2 then
  /// 1. Orders 2 and 3 fall back only when the first group is empty, not when it has no match.
  /// Unknown orders assert and return null.
  /// </summary>
  public CharBase FindTarget(int mode, bool opponents, float range, int order) {
    CharBase found;
    int groupSize;
    switch (order) {
    case -1:
      found = FindTargetInGroup(mode, opponents, range, 0, out groupSize);
      break;
    case 0:
      found = FindTargetInGroup(mode, opponents, range, 1, out groupSize);
      if (found == null) {
        found = FindTargetInGroup(mode, opponents, range, 2, out groupSize);
      }
      break;
    case 1:
      found = FindTargetInGroup(mode, opponents, range, 2, out groupSize);
      if (found == null) {
        found = FindTargetInGroup(mode, opponents, range, 1, out groupSize);
      }
      break;
    case 2:
      found = FindTargetInGroup(mode, opponents, range, 1, out groupSize);
      if (found == null && groupSize == 0) {
        found = FindTargetInGroup(mode, opponents, range, 2, out groupSize);
      }
      break;
    case 3:
      found = FindTargetInGroup(mode, opponents, range, 2, out groupSize);
      if (found == null && groupSize == 0) {
        found = FindTargetInGroup(mode, opponents, range, 1, out groupSize);
      }
      break;
    default:
      Asserter.Assert(false, null);
      found = null;
      break;
    }
    return found;
  }

  /// <summary>
  /// mode picks the search: 6-8 nearest ahead, 9-10 nearest, 11-13 by hp (13 sets the flag), 14-15
  /// random, 16 nearest to this character; 0-5 and 17 find nothing. Modes 7 and 10 pass -1 instead
  /// of range, and modes 8, 12 and 15 restrict to the front. groupSize reports the searched group's
  /// size for FindTarget's fallbacks.
  /// </summary>
  private CharBase FindTargetInGroup(int mode, bool opponents, float range, int group, out int groupSize) {
    groupSize = 0;
    CharBase found;
    float searchRange;
    if (mode == 7 || mode == 10) {
      searchRange = -1f;
    } else {
      searchRange = range;
    }
    bool frontOnly = mode == 8 || mode == 12 || mode == 15;
    // A hero looking for opponents and a non-hero looking for allies both search the enemy lists;
    // the other two combinations search the player lists.
    bool useEnemies = isHero == opponents;

    switch (mode) {
    case 0:
    case 1:
    case 2:
    case 3:
    case 4:
    case 5:
      found = null;
      break;
    case 6:
    case 7:
    case 8:
      if (useEnemies) {
        found = BattleDirector.FindNearestAhead(director.EnemyGroups[group], director.EnemyGroupSizes[group], false, aligned, searchRange, frontOnly);
        groupSize = director.EnemyGroupSizes[group];
      } else {
        found = BattleDirector.FindNearestAhead(director.PlayerGroups[group], director.PlayerGroupSizes[group], false, aligned, searchRange, frontOnly);
        groupSize = director.PlayerGroupSizes[group];
      }
      break;
    case 9:
    case 10:
      if (useEnemies) {
        found = BattleDirector.FindNearest(director.EnemyGroups[group], director.EnemyGroupSizes[group], false, aligned, searchRange);
        groupSize = director.EnemyGroupSizes[group];
      } else {
        found = BattleDirector.FindNearest(director.PlayerGroups[group], director.PlayerGroupSizes[group], false, aligned, searchRange);
        groupSize = director.PlayerGroupSizes[group];
      }
      break;
    case 11:
    case 12:
    case 13:
      if (useEnemies) {
        found = BattleDirector.FindByHp(director.EnemyGroups[group], director.EnemyGroupSizes[group], mode == 13, frontOnly);
        groupSize = director.EnemyGroupSizes[group];
      } else {
        found = BattleDirector.FindByHp(director.PlayerGroups[group], director.PlayerGroupSizes[group], mode == 13, frontOnly);
        groupSize = director.PlayerGroupSizes[group];
      }
      break;
    case 14:
    case 15:
      if (useEnemies) {
        found = BattleDirector.FindRandom(director.EnemyGroups[group], director.EnemyGroupSizes[group], frontOnly);
        groupSize = director.EnemyGroupSizes[group];
      } else {
        found = BattleDirector.FindRandom(director.PlayerGroups[group], director.PlayerGroupSizes[group], frontOnly);
        groupSize = director.PlayerGroupSizes[group];
      }
      break;
    case 16:
      if (useEnemies) {
        found = BattleDirector.FindNearestTo(director.EnemyGroups[group], director.EnemyGroupSizes[group], this);
        groupSize = director.EnemyGroupSizes[group];
      } else {
        found = BattleDirector.FindNearestTo(director.PlayerGroups[group], director.PlayerGroupSizes[group], this);
        groupSize = director.PlayerGroupSizes[group];
      }
      break;
    case 17:
      found = null;
      break;
    default:
      Asserter.Assert(false, null);
      found = null;
      break;
    }
    return found;
  }

  /// <summary>
  /// searchType -1 searches group 0, 0 prefers group 1 then 2, and 1 the reverse. The result goes
  /// to SetTarget even when it is null, which clears the target and returns to state 0.
  /// </summary>
  public void SearchTarget() {
    if (!ACTIVE) {
      return;
    }
    CharBase found;
    switch (searchType) {
    case -1:
      found = FindNearest(0);
      break;
    case 0:
      found = FindNearest(1);
      if (found == null) {
        found = FindNearest(2);
      }
      break;
    case 1:
      found = FindNearest(2);
      if (found == null) {
        found = FindNearest(1);
      }
      break;
    default:
      Asserter.Assert(false, null);
      found = null;
      break;
    }
    SetTarget(found);
  }

  /// <summary>
  /// Heroes look ahead within 4.5 units when ranged or 3 when melee. Non-heroes search the player
  /// group and pass -1 as the range.
  /// </summary>
  private CharBase FindNearest(int group) {
    CharBase found;
    if (isHero) {
      found = BattleDirector.FindNearestAhead(director.EnemyGroups[group], director.EnemyGroupSizes[group], isMelee, aligned, !isMelee ? RANGED_SEARCH_RANGE : MELEE_SEARCH_RANGE, false);
    } else {
      found = BattleDirector.FindNearest(director.PlayerGroups[group], director.PlayerGroupSizes[group], isMelee, null, -1f);
    }
    return found;
  }

  protected bool MoveToTarget(bool animate) {
    return MoveTo(targetPosition, ARRIVE_DISTANCE_SQR, animate);
  }

  /// <summary>
  /// Returns whether it stepped this frame. movementLocked stops everything here, including
  /// idleTimer and animation updates. During dialog or the tutorial, idleTimer is set to -1 so idle
  /// plays the moment the character stops.
  /// </summary>
  protected bool MoveTo(Vector3 destination, float arriveDistanceSqr, bool animate) {
    if (movementLocked) {
      return false;
    }
    bool moving;
    float distance = Vector3.SqrMagnitude(aligned.position - destination);
    if (distance > arriveDistanceSqr) {
      Vector3 direction = destination - aligned.position;
      direction.Normalize();
      Step(ref direction, ref destination);
      FaceDirection(ref direction);
      moving = true;
    } else {
      if (faceRightOnArrival) {
        faceRightOnArrival = false;
        FaceRight();
      }
      moving = false;
    }
    if (director.IsDialogActive || gameData.IsTutorial) {
      idleTimer = -1f;
    } else if (moving) {
      idleTimer = 0.2f;
    } else {
      idleTimer -= Time.deltaTime;
    }
    if (animate) {
      if (IsImmobile()) {
        PlayIdle();
      } else if (!moving && idleTimer <= 0f) {
        PlayIdle();
      } else if (walkAni) {
        PlayWalk();
      }
    }
    return moving;
  }

  public void HideHpBarIfIdle() {
    if (hpBarTimer <= 0f) {
      HideHpBar();
    }
  }

  public void Select() {
    ShowHpBar(false);
    if (!isCasting) {
      PlayAnim(SELECT_ANIM);
    }
  }

  /// <summary>
  /// keepLonger gives 3 s and otherwise 2.5 s. The red part only moves once the timer is below 2.5,
  /// so damage, which passes true, holds the red part for 0.5 s before it slides.
  /// </summary>
  public void ShowHpBar(bool keepLonger = false) {
    if (keepLonger) {
      hpBarTimer = SHOW_DURATION;
    } else {
      hpBarTimer = HP_BAR_HIDE_DELAY;
    }
    if (!hpBarShown) {
      hpBarShown = true;
      hidingHpBar = false;
      HPBarRoot.enabled = true;
      HPBarAnimation.Play(SHOW_BAR_ANIM);
    }
  }

  public void HideHpBar() {
    if (hpBarShown) {
      PlayHideHpBar();
    }
  }

  /// <summary>
  /// HPBarRoot stays enabled until UpdateCooldown sees that the hide clip has finished.
  /// </summary>
  public void PlayHideHpBar() {
    hpBarShown = false;
    hidingHpBar = true;
    HPBarAnimation.Play(HIDE_BAR_ANIM);
  }

  /// <summary>
  /// The red part slides toward the green edge at 1 unit per second, capped at x = 0. When the
  /// timer runs out the bar hides, except for the hero the director has as active player.
  /// </summary>
  protected void UpdateHpBar() {
    if (hpBarTimer > 0f) {
      hpBarTimer -= Time.deltaTime;
      if (hpBarTimer < HP_BAR_HIDE_DELAY) {
        Vector3 redPos = HPBarRed.localPosition;
        if (redPos.x < HPBarGreen.localPosition.x) {
          redPos.x += Time.deltaTime;
          if (redPos.x > 0f) {
            redPos.x = 0f;
          }
          HPBarRed.localPosition = redPos;
        }
      }
    } else {
      bool hide;
      if (isHero) {
        hide = hpBarShown && director.ActivePlayer != this;
      } else {
        hide = hpBarShown;
      }
      if (hide) {
        HideHpBar();
      }
    }
  }

  /// <summary>
  /// Clamps to 0..maxHp and lets the red part jump forward with the green one.
  /// </summary>
  public void SetHp(float value) {
    hp = Mathf.Clamp(value, 0f, maxHp);
    RefreshHpBar(true);
  }

  /// <summary>
  /// Clamps to 0..maxHp; death is left to UpdateCooldown, which starts Die once hp is 0. A gain
  /// flashes with a strong green channel and a loss with a strong red one, and a zero change does
  /// not flash.
  /// </summary>
  public virtual void ChangeHp(float amount, bool flash = true, bool showBar = true) {
    hp += amount;
    hp = Mathf.Clamp(hp, 0f, maxHp);
    RefreshHpBar(false);
    if (showBar) {
      ShowHpBar(true);
    }
    if (flash) {
      if (amount > 0f) {
        Flash(0.25f, 0.6f, 0.25f);
      } else if (amount < 0f) {
        Flash(0.6f, 0.25f, 0.25f);
      }
    }
  }

  /// <summary>
  /// Green x is the negated hp ratio: 30 of 120 hp gives -0.25. With syncRed, red only moves when
  /// it lags behind green.
  /// </summary>
  protected void RefreshHpBar(bool syncRed) {
    if (HPBarGreen != null) {
      Vector3 greenPos = HPBarGreen.localPosition;
      float ratio = hp / maxHp;
      ratio = Mathf.Clamp01(ratio);
      greenPos.x = -ratio;
      HPBarGreen.localPosition = greenPos;
      if (syncRed) {
        Vector3 redPos = HPBarRed.localPosition;
        if (redPos.x < greenPos.x) {
          redPos.x = greenPos.x;
          HPBarRed.localPosition = redPos;
        }
      }
    }
  }

  /// <summary>
  /// t falls from 1 to 0 over flashDuration, fading each color channel from flashColor to 0.25 and
  /// alpha to 1. When no flash is running and a tint buff still has time left, the tint flashes
  /// again, so tints pulse.
  /// </summary>
  public void UpdateFlash() {
    if (flashTimer > 0f) {
      flashTimer -= Time.deltaTime;
      if (flashTimer < 0f) {
        flashTimer = 0f;
      }
      float t = flashTimer / flashDuration;
      Color color = BattleDirector.HighlightColor;
      color.r = Mathf.Lerp(0.25f, flashColor.r, t);
      color.g = Mathf.Lerp(0.25f, flashColor.g, t);
      color.b = Mathf.Lerp(0.25f, flashColor.b, t);
      color.a = Mathf.Lerp(1f, flashColor.a, t);
      SetColor(ref color);
    } else if (activeTint != null && activeTint.TimeLeft > 0f) {
      ApplyTint();
    }
  }

  /// <summary>
  /// A negative value keeps the HighlightColor channel. Flash's default alpha of -1 relies on this.
  /// </summary>
  private static void SetChannel(ref Color color, int channel, float value) {
    if (value >= 0f) {
      color[channel] = value;
    }
  }

  /// <summary>
  /// Applies the color immediately, then starts a SHOWN_DURATION fade handled by UpdateFlash.
  /// </summary>
  public void Flash(float r, float g, float b, float a = -1f) {
    flashColor = BattleDirector.HighlightColor;
    SetChannel(ref flashColor, 0, r);
    SetChannel(ref flashColor, 1, g);
    SetChannel(ref flashColor, 2, b);
    SetChannel(ref flashColor, 3, a);
    SetColor(ref flashColor);
    SetFlashDuration(SHOWN_DURATION);
  }

  protected void SetFlashDuration(float duration = SHOWN_DURATION) {
    flashDuration = duration;
    flashTimer = flashDuration;
  }

  private void SetTint(StyleSettings tint) {
    activeTint = tint;
    if (activeTint != null) {
      if (activeTint.TimeLeft > 0f) {
        ApplyTint();
      }
    }
  }

  /// <summary>
  /// Pulses shorten near the buff's end: with 1.2 s left the fade lasts 0.2 s, while with 3 s or
  /// more it lasts 0.5 s.
  /// </summary>
  private void ApplyTint() {
    Flash(activeTint.Tint.r, activeTint.Tint.g, activeTint.Tint.b, activeTint.Tint.a);
    if (activeTint.TimeLeft < SHOW_DURATION) {
      float duration = activeTint.TimeLeft * LERPING_DURATION;
      SetFlashDuration(duration);
    } else {
      SetFlashDuration(SHOWN_DURATION);
    }
  }

  /// <summary>
  /// Colors every material in euphoriaColoredMaterialArray, and the armor material if one is set.
  /// </summary>
  public void SetColor(ref Color color) {
    for (int i = euphoriaColoredMaterialArray.Length - 1; i >= 0; i--) {
      euphoriaColoredMaterialArray[i].color = color;
    }
    if (armorMaterial != null) {
      armorMaterial.color = color;
    }
  }

  public void FlashGray() {
    Flash(0.6f, 0.6f, 0.6f);
  }

  /// <summary>
  /// Order: dodge, reduction, crit (doubled unless resisted), then defense: max(0, damage -
  /// defense/4) plus the attacker's bonus. Example: 40 damage, defense 40 and bonus 5 give 35, and
  /// a crit gives 75. Invincible targets skip all of this but are still knocked back and may
  /// retaliate.
  /// </summary>
  public void TakeDamage(float damage, CharBase attacker = null, bool silent = false, bool force = false) {
    if (!isInvincible) {
      if (attacker != null && GameUtil.Roll(dodgeChance)) {
        return;
      }
      if (attacker != null) {
        if (damageReduction > 0) {
          damage *= GameUtil.ReductionFactor(damageReduction);
        }
        if (attacker.critChance > 0) {
          if (GameUtil.Roll(attacker.critChance) && !GameUtil.Roll(critResistance)) {
            damage *= 2f;
          }
        }
      }
      float bonus;
      if (attacker != null) {
        bonus = attacker.bonusDamage;
      } else {
        bonus = 0f;
      }
      float finalDamage = Math.Max(0f, damage - defense / 4f) + bonus;
      // Lifesteal, reflect and splash run before the damage is applied, and even when
      // damageDisabled or isImmortal block it. Reflected and splash hits pass no attacker, so they
      // cannot be dodged, crit, reflected back or cause retaliation.
      if (attacker != null) {
        if (attacker.lifeSteal > 0f && attacker.ACTIVE) {
          attacker.ChangeHp(finalDamage * attacker.lifeSteal, true, true);
        }
        if (reflectPercent > 0) {
          attacker.TakeDamage(finalDamage * GameUtil.Percent(reflectPercent));
        }
        if (attacker.splashRadius > 0f) {
          attacker.Splash(this);
        }
      }
      bool applyDamage = true;
      if (!force && damageDisabled) {
        applyDamage = false;
      }
      if (applyDamage && !isImmortal) {
        ChangeHp(-finalDamage, true, true);
      }
      // The hit overlay restarts from the beginning on every hit; casting characters skip it.
      if (!hasBeenHit && !isCasting) {
        StopAnim(BE_HIT_ANIM);
        PlayAnim(BE_HIT_ANIM);
        if (!isKnockedDown && hasBeenHitInEyes) {
          StopAnim(BE_HIT_EYES_ANIM);
          PlayAnim(BE_HIT_EYES_ANIM);
        }
      }
    }

    // Characters in state 3 (charging) ignore both knockback and retaliation. Pets, inactive or
    // untargetable attackers, and victims outside the field never cause a target switch.
    if (attacker != null && state != 3) {
      KnockBack(attacker, attacker.knockbackForce);
      if (!attacker.isPet && attacker.ACTIVE && !attacker.isUntargetable && enteredField) {
        bool retaliate = false;
        // Heroes with counterMode 1 retaliate only when they have no target: always while casting,
        // otherwise unless they are walking to a position or auto-targeting is off.
        if (isHero) {
          if (counterMode == 1) {
            if (target == null) {
              if (isCasting) {
                retaliate = true;
              } else {
                retaliate = state != 1 && !noAutoTarget;
              }
            }
          }
        } else if (counterMode == 1) {
          // Enemies with counterMode 1 react as follows. Ranged ones always switch. Melee ones
          // switch when they have no target, or when their target is ranged and the attacker is
          // melee. When both are melee, they switch only if the attacker is a different character
          // with higher defense than the current target.
          if (isMelee) {
            if (target == null) {
              retaliate = true;
            } else if (attacker.isMelee) {
              if (target.isMelee) {
                retaliate = target != attacker && attacker.defense > target.defense;
              } else {
                retaliate = true;
              }
            }
          } else {
            retaliate = true;
          }
        }
        if (retaliate) {
          SetTarget(attacker);
        }
      }
    }

    // Melee hits on non-heroes are reported to the director unless silent is passed.
    if (attacker != null && !silent && attacker.isMelee && !isHero) {
      director.ReportAction(this, null, false, false, true);
    }
  }

  /// <summary>
  /// Splash damage is this character's attack scaled by splashRatio. It hits every active opponent
  /// whose body overlaps splashRadius around the struck target, excluding the struck target itself.
  /// </summary>
  private void Splash(CharBase center) {
    splashCount = 0;
    Vector3 centerPos = center.aligned.position;
    int i;
    if (isHero) {
      for (i = 0; i < director.DialogProgress; i++) {
        Enemy enemy = director.Enemies[i];
        if (enemy.ACTIVE) {
          if (enemy != center) {
            CollectInRadius(enemy, splashTargets, ref splashCount, centerPos, splashRadius);
          }
        }
      }
    } else {
      for (i = 0; i < director.PlayerCount; i++) {
        Player player = director.Players[i];
        if (player.ACTIVE) {
          if (player != center) {
            CollectInRadius(player, splashTargets, ref splashCount, centerPos, splashRadius);
          }
        }
      }
    }
    float splashDamage = attack;
    splashDamage *= GameUtil.Percent(splashRatio);
    for (i = 0; i < splashCount; i++) {
      splashTargets[i].TakeDamage(splashDamage);
    }
  }

  /// <summary>
  /// A radius of 0 or less counts everything as inside. The other body's radius is added: radius 1
  /// against a 0.5-radius body includes centres closer than 1.5.
  /// </summary>
  public static bool IsInRadius(CharBase other, Vector3 center, float radius) {
    bool inside = false;
    if (radius > 0f) {
      Vector3 offset = center - other.aligned.position;
      float distance = offset.sqrMagnitude;
      float reach = radius + other.bodyRadius;
      if (distance < reach * reach) {
        inside = true;
      }
    } else {
      inside = true;
    }
    return inside;
  }

  public static void CollectInRadius(CharBase other, CharBase[] found, ref int count, Vector3 center, float radius) {
    if (IsInRadius(other, center, radius)) {
      found[count++] = other;
    }
  }

  /// <summary>
  /// Requires the same lane (z gap within 0.6) and being on the side the viewer faces. Equal x
  /// counts as in front for both facings.
  /// </summary>
  public static bool IsInFront(CharBase other, CharBase viewer) {
    bool inFront;
    Vector3 offset = other.aligned.position - viewer.aligned.position;
    float laneDistance = Mathf.Abs(offset.z);
    if (laneDistance <= LANE_TOLERANCE) {
      if (viewer.IsFacingLeft()) {
        inFront = offset.x <= 0f;
      } else {
        inFront = offset.x >= 0f;
      }
    } else {
      inFront = false;
    }
    return inFront;
  }

  public static void CollectInFront(CharBase other, CharBase[] found, ref int count, CharBase viewer) {
    if (IsInFront(other, viewer)) {
      found[count++] = other;
    }
  }

  /// <summary>
  /// Checks against this character's extHandOverlapRadius around its collider centre; flat ignores
  /// height.
  /// </summary>
  public bool Contains(Vector3 point, bool flat) {
    Vector3 center = thisCollider.bounds.center;
    Vector3 offset = point - center;
    if (flat) {
      offset.y = 0f;
    }
    if (offset.sqrMagnitude < handOverlapRadiusPow2) {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Dead or heal-blocked characters ignore healing. The bonus percentage adds this character's
  /// healBonus to the healer's healPower.
  /// </summary>
  public void Heal(float amount, CharBase healer) {
    if (!ACTIVE || healBlocked) {
      return;
    }
    float total = amount + amount * GameUtil.Percent(healBonus + healer.healPower);
    ChangeHp(total, true, true);
  }

  /// <summary>
  /// Friction removes pushFriction × pushMass units per second from each axis. The defaults take
  /// off 6 per second, so a knock of 1 unit per second stops after about 1/6 s. Positions are
  /// clamped for heroes outside a turn, for characters without a walk clip, and for enemies inside
  /// the field.
  /// </summary>
  protected void UpdateImpulse() {
    if (!hasImpulse) {
      return;
    }
    Vector3 next = aligned.position + impulseVelocity * Time.deltaTime;
    if (isHero && !director.IsTurnActive || walkAni == null || !isHero && enteredField) {
      aligned.position = director.ClampToField(next, bodyRadius);
    } else {
      aligned.position = next;
    }
    float decay = Time.deltaTime * pushFriction * pushMass;
    impulseVelocity = new Vector3(Decay(impulseVelocity.x, decay), Decay(impulseVelocity.y, decay), Decay(impulseVelocity.z, decay));
    float deltaX = Mathf.Abs(impulseVelocity.x);
    float deltaZ = Mathf.Abs(impulseVelocity.z);
    if (deltaX <= 0.005f && deltaZ <= 0.005f) {
      hasImpulse = false;
    }
  }

  /// <summary>
  /// Moves value toward zero by amount without crossing it: 0.3 with amount 0.5 gives 0, and -0.8
  /// gives -0.3.
  /// </summary>
  private float Decay(float value, float amount) {
    if (value == 0f) {
      return 0f;
    }
    float magnitude = Mathf.Abs(value);
    magnitude = Mathf.Max(0f, magnitude - amount);
    if (value > 0f) {
      return magnitude;
    }
    return -magnitude;
  }

  /// <summary>
  /// A direction with x of 0 counts as facing right.
  /// </summary>
  protected void FaceDirection(ref Vector3 direction) {
    if (direction.x < 0f) {
      FaceLeft();
    } else if (direction.x >= 0f) {
      FaceRight();
    }
  }

  protected void FacePosition(Vector3 position) {
    if (position.x < aligned.position.x) {
      FaceLeft();
    } else if (position.x >= aligned.position.x) {
      FaceRight();
    }
  }

  public void FaceCharacter(CharBase other) {
    FacePosition(other.actual.position);
  }

  public void FaceTarget() {
    FacePosition(target.actual.position);
  }

  /// <summary>
  /// Facing is stored only in the sign of actual's x scale. FaceLeft and FaceRight write it only
  /// when it changes.
  /// </summary>
  public bool IsFacingLeft() {
    return actual.localScale.x < 0f;
  }

  public void FaceLeft() {
    if (!IsFacingLeft()) {
      currentScale.x = baseScale.x * -1f;
      actual.localScale = currentScale;
    }
  }

  public void FaceRight() {
    if (IsFacingLeft()) {
      currentScale.x = baseScale.x;
      actual.localScale = currentScale;
    }
  }

  /// <summary>
  /// Switches walkAni to the walk2 clip and keeps the current playback speed. The clip must exist,
  /// which Decide checks through hasWalk2.
  /// </summary>
  public void UseWalk2() {
    if (useWalk2) {
      return;
    }
    useWalk2 = true;
    float speed = walkAni.speed;
    walkAni = ANIMATION[WALK2_ANIM];
    walkAni.speed = speed;
    Asserter.Assert(walkAni != null, null);
  }

  public void UseWalk() {
    if (!useWalk2) {
      return;
    }
    useWalk2 = false;
    float speed = walkAni.speed;
    walkAni = ANIMATION[WALK_ANIM];
    walkAni.speed = speed;
    Asserter.Assert(walkAni != null, null);
  }

  /// <summary>
  /// Example: moveSpeed 2, walkAnimSpeed 0.6 and factor 1 give a clip speed of 1.2; with
  /// ignoreMoveSpeed the same values give 0.6. speedFactor also scales the distance Step moves.
  /// </summary>
  public void SetWalkSpeed(float factor = 1f, bool ignoreMoveSpeed = false) {
    speedFactor = factor;
    if (walkAni) {
      if (ignoreMoveSpeed) {
        walkAni.speed = walkAnimSpeed * speedFactor;
      } else {
        walkAni.speed = moveSpeed * walkAnimSpeed * speedFactor;
      }
    }
  }

  /// <summary>
  /// Compares squared lengths and lands exactly on destination when this frame's step would pass
  /// it. No field clamp is applied here.
  /// </summary>
  protected void Step(ref Vector3 direction, ref Vector3 destination) {
    Vector3 delta = direction * (moveSpeed * speedFactor * Time.deltaTime);
    float remaining = (destination - aligned.position).sqrMagnitude;
    float stepLength = delta.sqrMagnitude;
    if (stepLength > remaining) {
      aligned.position = destination;
    } else {
      aligned.position += delta;
    }
  }

  /// <summary>
  /// A negative speed means the current move speed times speedFactor. The result is clamped to the
  /// field.
  /// </summary>
  protected void Step(ref Vector3 direction, float speed = -1f) {
    if (speed < 0f) {
      speed = moveSpeed * speedFactor;
    }
    Vector3 next = aligned.position + direction * speed * Time.deltaTime;
    aligned.position = director.ClampToField(next, bodyRadius);
  }

  /// <summary>
  /// Returns immediately when this character already stands on its slot's side of the target.
  /// Otherwise it trades slots with the nearest other attacker of the same target closer than 1.5
  /// units, swapping both the array entries and their attackerSlot values.
  /// </summary>
  private void SwapAttackerSlot() {
    float myX = aligned.position.x;
    float targetX = target.aligned.position.x;
    if (targetX < myX) {
      if (attackerSlot == 1 || attackerSlot == 4 || attackerSlot == 5) {
        return;
      }
    } else if (targetX > myX) {
      if (attackerSlot == 0 || attackerSlot == 2 || attackerSlot == 3) {
        return;
      }
    }
    CharBase[] slots = target.ATTACKER;
    CharBase closest = null;
    float closestDistance = float.MaxValue;
    for (int i = 0; i < 6; i++) {
      CharBase other = slots[i];
      if (other == null || other == this) {
        continue;
      }
      Vector3 offset = aligned.position - other.aligned.position;
      float distance = offset.sqrMagnitude;
      if (distance < SEPARATION_DISTANCE_SQR && distance < closestDistance) {
        closestDistance = distance;
        closest = other;
      }
    }
    if (closest != null) {
      GameUtil.Swap<CharBase>(ref slots[closest.attackerSlot], ref slots[attackerSlot]);
      GameUtil.Swap<int>(ref closest.attackerSlot, ref attackerSlot);
    }
  }

  /// <summary>
  /// Requires an occupied source slot and an empty destination slot. It also updates the moved
  /// attacker's attackerSlot.
  /// </summary>
  private void MoveAttackerSlot(int from, int to) {
    Asserter.Assert(ATTACKER[to] == null, null);
    Asserter.Assert(ATTACKER[from] != null, null);
    ATTACKER[to] = ATTACKER[from];
    ATTACKER[to].attackerSlot = to;
    ATTACKER[from] = null;
  }

  /// <summary>
  /// The first attacker takes the side it stands on. The second takes its own side, or the other
  /// side if that is already held. The third and fourth share a side, and the occupant of slot 0 or
  /// 1 moves into the pair slots. The larger body takes the nearer pair slot, 3 or 5; with equal
  /// sizes, the newcomer takes it when its z is greater than this character's.
  /// </summary>
  private void AddAttacker(CharBase attacker) {
    Asserter.Assert(attacker.ACTIVE, null);
    Vector3 position = aligned.position;
    float myX = position.x;
    float myZ = position.z;
    position = attacker.aligned.position;
    float attackerX = position.x;
    float attackerZ = position.z;
    bool shareLeft = false;
    bool shareRight = false;
    int slot = 0;
    if (attackerCount == 0) {
      if (attackerX < myX) {
        slot = 0;
      } else {
        slot = 1;
      }
    } else if (attackerCount == 1) {
      if (attackerX < myX) {
        if (!ATTACKER[0]) {
          slot = 0;
        } else {
          slot = 1;
        }
      } else if (!ATTACKER[1]) {
        slot = 1;
      } else {
        slot = 0;
      }
    } else if (attackerCount == 2) {
      if (attackerX < myX) {
        shareLeft = true;
      } else {
        shareRight = true;
      }
    } else if (attackerCount == 3) {
      // With three attackers, one side already holds a pair, so the newcomer joins the side whose
      // single slot 0 or 1 is occupied.
      if (ATTACKER[0]) {
        shareLeft = true;
      } else {
        shareRight = true;
      }
    } else {
      Asserter.Assert(false, "Too many melee attackers");
    }
    if (shareLeft) {
      if (attacker.bodyRadius > ATTACKER[0].bodyRadius) {
        MoveAttackerSlot(0, 2);
        slot = 3;
      } else if (attacker.bodyRadius < ATTACKER[0].bodyRadius) {
        MoveAttackerSlot(0, 3);
        slot = 2;
      } else if (attackerZ > myZ) {
        MoveAttackerSlot(0, 2);
        slot = 3;
      } else {
        MoveAttackerSlot(0, 3);
        slot = 2;
      }
    } else if (shareRight) {
      if (attacker.bodyRadius > ATTACKER[1].bodyRadius) {
        MoveAttackerSlot(1, 4);
        slot = 5;
      } else if (attacker.bodyRadius < ATTACKER[1].bodyRadius) {
        MoveAttackerSlot(1, 5);
        slot = 4;
      } else if (attackerZ > myZ) {
        MoveAttackerSlot(1, 4);
        slot = 5;
      } else {
        MoveAttackerSlot(1, 5);
        slot = 4;
      }
    }
    attackerCount++;
    ATTACKER[slot] = attacker;
    attacker.attackerSlot = slot;
  }

  /// <summary>
  /// After the slot is cleared, a lone pair member drops back into its side's single slot. A full
  /// pair is split across slots 0 and 1. Example: with attackers in slots 2, 3 and 1, removing 1
  /// moves 3 to slot 0 and 2 to slot 1.
  /// </summary>
  private void RemoveAttacker(int slot) {
    attackerCount--;
    ATTACKER[slot] = null;
    if (ATTACKER[2] && !ATTACKER[3]) {
      MoveAttackerSlot(2, 0);
    } else if (ATTACKER[3] && !ATTACKER[2]) {
      MoveAttackerSlot(3, 0);
    } else if (ATTACKER[4] && !ATTACKER[5]) {
      MoveAttackerSlot(4, 1);
    } else if (ATTACKER[5] && !ATTACKER[4]) {
      MoveAttackerSlot(5, 1);
    } else if (ATTACKER[2] && ATTACKER[3]) {
      MoveAttackerSlot(3, 0);
      MoveAttackerSlot(2, 1);
    } else if (ATTACKER[4] && ATTACKER[5]) {
      MoveAttackerSlot(5, 1);
      MoveAttackerSlot(4, 0);
    }
  }

  /// <summary>
  /// Only a character holding a slot on an existing target gives it back. The slot index is cleared
  /// so Unregister's assert holds.
  /// </summary>
  private void ReleaseAttackerSlot() {
    if (target && attackerSlot != -1) {
      target.RemoveAttacker(attackerSlot);
      attackerSlot = -1;
    }
  }

  /// <summary>
  /// Ignored once results are shown, for the current target, and for inactive, untargetable or pet
  /// targets. Also ignored when this character is melee and the target already has four melee
  /// attackers. Otherwise it frees the old slot, stores the old target in prevTarget, and bumps
  /// targetChangeCount so running attack coroutines drop their hit. An active character then enters
  /// state 2 (claiming a slot if melee), or state 0 when the target is null.
  /// </summary>
  public void SetTarget(CharBase newTarget) {
    if (director.IsResultShown) {
      return;
    }
    if (newTarget == target) {
      return;
    }
    if (newTarget != null) {
      if (!newTarget.ACTIVE) {
        return;
      }
      if (newTarget.isUntargetable) {
        return;
      }
      if (newTarget.isPet) {
        return;
      }
      if (isMelee && newTarget.attackerCount >= 4) {
        return;
      }
    }
    ReleaseAttackerSlot();
    prevTarget = target;
    target = newTarget;
    targetChangeCount++;
    CancelAttack(false);
    if (target != null) {
      if (ACTIVE) {
        if (isMelee) {
          target.AddAttacker(this);
        }
        state = 2;
      }
    } else {
      state = 0;
    }
  }

  /// <summary>
  /// Clears both references to a character that is leaving, so neither a search nor a ranged retry
  /// picks it again.
  /// </summary>
  public void ForgetCharacter(CharBase other) {
    if (other == target) {
      SetTarget(null);
    }
    if (other == prevTarget) {
      prevTarget = null;
    }
  }

  /// <summary>
  /// Clears movementLocked and starts walking. The target is kept, so arriving resumes engaging it
  /// (state 2) unless the director is busy.
  /// </summary>
  public void MoveToPosition(ref Vector3 destination, bool special = false) {
    movementLocked = false;
    targetPosition = destination;
    if (special) {
      state = 4;
    } else {
      state = 1;
    }
  }

  public void FaceRightOnArrival() {
    faceRightOnArrival = true;
  }

  /// <summary>
  /// Only affects a character in state 1.
  /// </summary>
  public void CancelMove() {
    if (state == 1) {
      faceRightOnArrival = false;
      state = 0;
      PlayIdle();
    }
  }

  /// <summary>
  /// Leaves both refs untouched when the clip is missing, so callers can try several names in turn.
  /// </summary>
  protected void SetAnimByAniNames(Animation animation, string animName, ref AnimationState animState, ref string foundName) {
    AnimationState found = animation[animName];
    if (found) {
      animState = found;
      foundName = animName;
    }
  }

  protected void SetAnimByAniNames(Animation animation, string animName, ref AnimationState animState) {
    AnimationState found = animation[animName];
    if (found) {
      animState = found;
    }
  }

  /// <summary>
  /// The clip is sped up to fit attackInterval. A 1.2 s clip with interval 0.8 plays at 1.5×, so a
  /// hit timing of 0.6 lands at 0.4 s and the swing ends 0.4 s later. The hit is dropped if this
  /// character died, the target changed or died, it left range, or CancelAttack ran.
  /// </summary>
  public IEnumerator MeleeAttack() {
    CharBase attackTarget = target;
    int targetChange = targetChangeCount;
    int cancelCount = attackCancelCount;
    isAttacking = true;
    float hitDelay;
    if (atkAniDur > attackInterval) {
      float animSpeed = atkAniDur / attackInterval;
      hitDelay = attackHitTiming / animSpeed;
      atkAni.speed = animSpeed;
    } else {
      hitDelay = attackHitTiming;
      atkAni.speed = 1f;
    }
    StopAnim(atkAniName);
    CrossFadeAnim(atkAniName);
    if (atkStartEffect != null) {
      atkStartEffect.Launch();
    }
    yield return new WaitForSeconds(hitDelay);

    bool canHit = ACTIVE && attackTarget != null && targetChange == targetChangeCount && attackTarget.ACTIVE && IsInAttackRange();
    if (ACTIVE && canHit && cancelCount == attackCancelCount) {
      PlaySound(0, true);
      if (atkNormalEffect != null) {
        atkNormalEffect.Launch();
      }
      attackTarget.TakeDamage(attack, this);
      if (!attackTarget.isInvincible) {
        ShowHitEffect(attackTarget);
      }
    }
    // isAttacking stays set for the whole interval, which keeps Decide from starting another
    // swing.
    float remaining = attackInterval - hitDelay;
    if (remaining > 0f) {
      yield return new WaitForSeconds(remaining);
    }
    isAttacking = false;
    if (!isHero && ACTIVE) {
      director.ReportAction(this, attackTarget, false, true, false);
      if (!isCasting) {
        AfterAttack();
      }
    }
  }

  /// <summary>
  /// Bumps attackCancelCount, which running coroutines compare against the value they captured.
  /// isAttacking stays set until the coroutine's interval ends.
  /// </summary>
  public void CancelAttack(bool stopAnim) {
    if (isAttacking) {
      attackCancelCount++;
      if (stopAnim) {
        StopSound(0);
        StopAttackAnim();
      }
      if (atkStartEffect != null) {
        atkStartEffect.Hide();
      }
    }
  }

  public void StopAttackAnim() {
    if (atkRangeType != ATK_RANGE_NO_ATK) {
      StopAnim(atkAniName);
      atkAni.weight = 0f;
    }
  }

  /// <summary>
  /// Melee hits use the victim's body anchor and body pool, while ranged hits use the head anchor
  /// and head pool.
  /// </summary>
  protected void ShowHitEffect(CharBase victim) {
    if (isMelee) {
      PlayHitEffect(victim, victim.effectAppearLocations[0], victim.bodyHitOrder, victim.bodyHitEffects);
    } else {
      PlayHitEffect(victim, victim.effectAppearLocations[1], victim.headHitOrder, victim.headHitEffects);
    }
  }

  /// <summary>
  /// Takes the first finished effect in the shuffled order. If none has finished, the last one
  /// checked is launched anyway.
  /// </summary>
  private void PlayHitEffect(CharBase victim, Transform node, int[] order, SimpleEffect[] effects) {
    GameUtil.Shuffle(order);
    int count = order.Length;
    SimpleEffect effect = null;
    for (int i = 0; i < count; i++) {
      effect = effects[order[i]];
      if (effect.done) {
        break;
      }
    }
    effect.SetOwnerTransform(node);
    SetEffectFacing(effect, this, victim);
    effect.Launch();
  }

  /// <summary>
  /// The face mode depends only on whether the attacker stands right of the victim.
  /// </summary>
  public static void SetEffectFacing(SimpleEffect effect, CharBase attacker, CharBase victim) {
    Vector3 position = attacker.aligned.position;
    if (position.x > victim.aligned.position.x) {
      effect.SetFaceMode(3);
    } else {
      effect.SetFaceMode(2);
    }
  }

  /// <summary>
  /// Same timing as MeleeAttack, plus an optional projectileDelay and the flight time, polled every
  /// 0.15 s. Flight time is subtracted from the interval but projectileDelay is not. Example:
  /// interval 1.0, hit at 0.3 and 0.45 s of flight leave 0.25 s. After landing, only the target
  /// being alive is checked, not range or target changes.
  /// </summary>
  public IEnumerator RangeAttack() {
    CharBase attackTarget = target;
    int targetChange = targetChangeCount;
    int cancelCount = attackCancelCount;
    isAttacking = true;
    float hitDelay;
    if (atkAniDur > attackInterval) {
      float animSpeed = atkAniDur / attackInterval;
      hitDelay = attackHitTiming / animSpeed;
      atkAni.speed = animSpeed;
    } else {
      hitDelay = attackHitTiming;
      atkAni.speed = 1f;
    }
    StopAnim(atkAniName);
    CrossFadeAnim(atkAniName);
    if (atkStartEffect != null) {
      atkStartEffect.Launch();
    }
    yield return new WaitForSeconds(hitDelay);

    float travelTime = 0f;
    if (ACTIVE) {
      if (attackTarget != null && attackTarget.ACTIVE && targetChange == targetChangeCount && cancelCount == attackCancelCount) {
        PlaySound(0, true);
        if (atkNormalEffect != null) {
          atkNormalEffect.Launch();
        }
      }
    }
    if (characterInformation.projectileDelay > 0f) {
      yield return new WaitForSeconds(characterInformation.projectileDelay);
    }

    if (ACTIVE && attackTarget != null && attackTarget.ACTIVE && targetChange == targetChangeCount && cancelCount == attackCancelCount) {
      projectileEffect.SetTarget(attackTarget);
      projectileEffect.SetTargetTransform(attackTarget.headNode);
      projectileEffect.Launch();
      do {
        yield return new WaitForSeconds(0.15f);
        travelTime += 0.15f;
      } while (!projectileEffect.targetReached && !projectileEffect.done);

      if (attackTarget != null && attackTarget.ACTIVE) {
        if (impactEffect != null) {
          impactEffect.SetLaunchPosition(attackTarget.headNode.position);
          SetEffectFacing(impactEffect, this, attackTarget);
          impactEffect.SetTarget(attackTarget);
          impactEffect.Launch();
        }
        PlaySound(1, true);
        attackTarget.TakeDamage(attack, this);
        ShowHitEffect(attackTarget);
      }
    }

    float remaining = attackInterval - hitDelay - travelTime;
    if (remaining > 0f) {
      yield return new WaitForSeconds(remaining);
    }
    isAttacking = false;
    if (!isHero && ACTIVE) {
      director.ReportAction(this, attackTarget, false, true, false);
      AfterAttack();
    }
  }

  /// <summary>
  /// Does not retarget while the current target is still alive and knocked down.
  /// </summary>
  private void AfterAttack() {
    if (!ACTIVE) {
      return;
    }
    if (!isHero && randomRetarget && !isCasting) {
      attackCount++;
      if (target == null || !target.ACTIVE || !target.isKnockedDown) {
        if (attackCount >= retargetThreshold) {
          SearchTarget();
          attackCount = 0;
          ResetRetargetThreshold();
        }
      }
    }
  }

  /// <summary>
  /// Ignored when the character is already down or dead. It cancels other abilities and the attack,
  /// plays the knockdown clip then its loop, and pushes away from the attacker (a negative force
  /// uses the attacker's knockbackForce). After duration it plays get-up, shortened by the
  /// cross-fade time. Duration must exceed the knockdown clip's length. isKnockedDown clears even
  /// if the character died meanwhile.
  /// </summary>
  public IEnumerator KnockDown(CharBase attacker, float duration, float force = -1f) {
    if (isKnockedDown || !ACTIVE) {
      yield break;
    }
    isKnockedDown = true;
    CancelOtherAbilities();
    CancelAttack(true);
    if (ANIMATION[KNOCKDOWN_START_ANIM] != null) {
      Asserter.Assert(duration > ANIMATION[KNOCKDOWN_START_ANIM].length, null);
      if (hasBeenHitInEyes) {
        StopAnim(BE_HIT_EYES_ANIM);
      }
      PlayAnim(KNOCKDOWN_START_ANIM);
      if (ANIMATION[KNOCKDOWN_IDLE_ANIM] != null) {
        ANIMATION.CrossFadeQueued(KNOCKDOWN_IDLE_ANIM, CROSS_FADE_TIME);
      }
    }
    if (attacker != null) {
      if (force >= 0f) {
        KnockBack(attacker, force);
      } else {
        KnockBack(attacker, attacker.knockbackForce);
      }
    }
    stunStage = 1;
    stunDuration = duration;
    yield return new WaitForSeconds(duration);

    stunStage = 2;
    if (ACTIVE) {
      float getUpTime;
      if (ANIMATION[KNOCKDOWN_GET_UP_ANIM] != null) {
        PlayAnim(KNOCKDOWN_GET_UP_ANIM);
        getUpTime = Mathf.Max(0f, ANIMATION[KNOCKDOWN_GET_UP_ANIM].length - CROSS_FADE_TIME);
      } else {
        getUpTime = 0f;
      }
      if (getUpTime > 0f) {
        stunStage = 3;
        stunDuration = getUpTime;
        yield return new WaitForSeconds(getUpTime);
        stunStage = 4;
      }
      if (ACTIVE) {
        PlayIdle();
      }
    }
    isKnockedDown = false;
    stunStage = 5;
  }

  /// <summary>
  /// Pushes directly away from the attacker's position; immobile characters are not moved.
  /// </summary>
  public void KnockBack(CharBase attacker, float force) {
    if (IsImmobile()) {
      return;
    }
    Vector3 direction = aligned.position - attacker.aligned.position;
    direction.Normalize();
    direction *= force;
    AddImpulse(direction);
  }

  public virtual void SetShielded(bool visible) {
    if (HPBarRoot != null) {
      HPBarRoot.enabled = visible;
    }
    activeRenderer.enabled = visible;
    if (extraRenderer != null) {
      extraRenderer.enabled = visible;
    }
  }

  public virtual void BeginAction() {
  }

  /// <summary>
  /// Waits deathEffectDelay, then plays the death sound and launches blood, which is reparented to
  /// the current stage.
  /// </summary>
  protected IEnumerator PlayDeathEffects() {
    if (characterInformation.deathEffectDelay > 0f) {
      yield return new WaitForSeconds(characterInformation.deathEffectDelay);
    }
    PlaySound(4, true);
    if (bloodEffect != null) {
      bloodEffect.Launch();
      bloodEffect.SetParent(director.CurrentStage);
    }
  }

  /// <summary>
  /// OnDeath runs before the first yield, so ACTIVE is already false when StartCoroutine returns.
  /// Non-hero configs must be CharacterPreset. The flicker path waits for the die clip, then
  /// toggles alpha with waits shrinking from 0.135 s by 0.015 s: about ten toggles over roughly 0.7
  /// s.
  /// </summary>
  public IEnumerator Die() {
    if (isFixed && hasImpulse) {
      hasImpulse = false;
    }
    OnDeath();
    if (skipDeathAnim) {
      yield break;
    }
    StopAnim();
    PlayAnim(DIE_ANIM);
    StartCoroutine(PlayDeathEffects());

    bool flicker = true;
    float presetDelay = 0f;
    if (!isHero) {
      CharacterPreset preset = characterInformation as CharacterPreset;
      if (preset.VanishOnDeath) {
        flicker = false;
        presetDelay = preset.VanishDelay;
      }
    }

    if (flicker) {
      yield return new WaitForSeconds(ANIMATION[DIE_ANIM].length);
      int count = 0;
      float interval = 0.15f;
      while (interval > 0.002) {
        Color color = BattleDirector.HighlightColor;
        if (count % 2 == 0) {
          color.a = 0f;
        } else {
          color.a = 1f;
        }
        SetColor(ref color);
        count++;
        interval -= 0.015f;
        yield return new WaitForSeconds(interval);
      }
    } else {
      // Example: die clip 1.2 s and no delay give flashes of 0.2, 0.17, 0.14, 0.11, 0.08, 0.05 and
      // 0.02 s. The loop stops when the step turns negative.
      yield return new WaitForSeconds(presetDelay);
      float remaining = ANIMATION[DIE_ANIM].length - presetDelay;
      float step = remaining / 6f;
      while (remaining > 0f && step > 0f) {
        Flash(1f, 1f, 1f);
        SetFlashDuration(step);
        yield return new WaitForSeconds(step);
        remaining -= step;
        step -= 0.03f;
      }
    }

    if (deathEffect != null) {
      deathEffect.SetLaunchPosition(aligned.position);
      deathEffect.Launch();
    }
    FinishDeath();
  }

  /// <summary>
  /// Deactivates first, disables the capsule, drops abilities, the attack, buffs and the pet, hands
  /// off active-player selection, and frees the attacker slot through Unregister. It also swaps to
  /// the dead mesh and its materials if one exists.
  /// </summary>
  private void OnDeath() {
    ACTIVE = false;
    if (GetComponent<CapsuleCollider>()) {
      GetComponent<CapsuleCollider>().enabled = false;
    }
    if (selectMesh != null) {
      selectMesh.enabled = false;
    }
    if (!keepAbilitiesOnDeath) {
      CancelOtherAbilities();
    }
    CancelAttack(true);
    ClearBuffs();
    ReleasePet();
    if (director.ActivePlayer == this) {
      director.Owner.StartCoroutine(director.SwitchActivePlayer(true, false));
      director.Owner.StartCoroutine(director.UpdateSelection());
    }
    Unregister();
    HPBarRoot.enabled = false;
    if (DEAD_RENDERER != null) {
      activeRenderer.enabled = false;
      activeRenderer = DEAD_RENDERER;
      activeRenderer.enabled = true;
      euphoriaColoredMaterialArray = deadMaterials;
      headBlowEffect.Launch();
    }
  }

  /// <summary>
  /// The director clears other characters' targets on this one, then this one drops its own target,
  /// which must leave it without an attacker slot.
  /// </summary>
  public void Unregister() {
    director.ClearTargetsOn(this);
    SetTarget(null);
    Asserter.Assert(attackerSlot == -1, null);
  }

  /// <summary>
  /// If an ability is still running, the character is put back into AllCharacters and not
  /// destroyed.
  /// </summary>
  protected void FinishDeath() {
    activeRenderer.enabled = false;
    director.RemoveCharacter(this);
    if (HasRunningAbility()) {
      director.AllCharacters.Add(this);
    } else {
      DestroySelf();
    }
  }

  public void Remove() {
    Unregister();
    director.RemoveCharacter(this);
    DestroySelf();
  }

  /// <summary>
  /// The GameObject is destroyed after the death sound's clip length. Effects owned only by this
  /// character are destroyed now, the three follow effects are dismissed, and every ability is
  /// resumed.
  /// </summary>
  public void DestroySelf() {
    StartCoroutine(DestroyAfterSound());
    if (atkStartEffect) {
      Destroy(atkStartEffect.gameObject);
    }
    if (atkNormalEffect) {
      Destroy(atkNormalEffect.gameObject);
    }
    if (projectileEffect) {
      Destroy(projectileEffect.gameObject);
    }
    if (impactEffect) {
      Destroy(impactEffect.gameObject);
    }
    if (teleportEffect) {
      Destroy(teleportEffect.gameObject);
    }
    if (healEffect) {
      healEffect.Dismiss(false);
    }
    if (bloodEffect) {
      bloodEffect.Dismiss(false);
    }
    if (headBlowEffect) {
      headBlowEffect.Dismiss(false);
    }
    SimpleEffect.DestroyAll(bodyHitEffects);
    SimpleEffect.DestroyAll(headHitEffects);
    for (int i = 0; i < abilityNum; i++) {
      iAbs[i].Resume();
    }
  }

  private IEnumerator DestroyAfterSound() {
    AudioSource dieSound = sounds[4];
    if (dieSound != null) {
      yield return new WaitForSeconds(dieSound.clip.length);
    }
    Destroy(gameObject);
  }

  public bool HasRunningAbility() {
    for (int i = 0; i < abilityNum; i++) {
      Ability ability = iAbs[i];
      if (ability.isRunning) {
        return true;
      }
    }
    return false;
  }

  public void CancelAbilities() {
    for (int i = 0; i < abilityNum; i++) {
      Ability ability = iAbs[i];
      ability.Cancel();
    }
  }

  /// <summary>
  /// Skips except by reference and cancels only abilities that are acting.
  /// </summary>
  public void CancelOtherAbilities(Ability except = null) {
    for (int i = 0; i < abilityNum; i++) {
      Ability ability = iAbs[i];
      if (object.ReferenceEquals(ability, except)) {
        continue;
      }
      if (ability.isActing) {
        ability.Cancel();
      }
    }
  }

  /// <summary>
  /// Rebuilds stats only when at least one buff was active.
  /// </summary>
  public void ClearBuffs() {
    if (buffCount > 0) {
      buffCount = 0;
      RefreshStats();
    }
  }

  /// <summary>
  /// Only zeroes harmful buffs' time; removal and the stat rebuild happen on the next UpdateStatus.
  /// </summary>
  public void DispelBuffs() {
    for (int i = 0; i < buffCount; i++) {
      StyleSettings buff = buffs[i];
      if (buff.IsHarmful) {
        buff.TimeLeft = 0f;
      }
    }
  }

  public void SetSortOrder(int order) {
    defaultSortOrder = order;
    RestoreSortOrder();
  }

  /// <summary>
  /// The director re-sorts all render orders after each change.
  /// </summary>
  public void RestoreSortOrder() {
    sortOrder = defaultSortOrder;
    director.SortRenderOrder();
  }

  /// <summary>
  /// With all set to false, abilities flagged resetsCoolDowns keep their current cooldown.
  /// </summary>
  public void CoolDownAbilities(bool all) {
    for (int i = 0; i < abilityNum; i++) {
      Ability ability = iAbs[i];
      if (all) {
        ability.StartCoolDown(true);
      } else if (!ability.resetsCoolDowns) {
        ability.StartCoolDown(true);
      }
    }
  }

  /// <summary>
  /// Every ability whose display name matches starts its cooldown, not just the first.
  /// </summary>
  public void CoolDownAbility(string abilityName) {
    for (int i = 0; i < abilityNum; i++) {
      Ability ability = iAbs[i];
      if (ability.GetDisplayName() == abilityName) {
        ability.StartCoolDown(true);
      }
    }
  }

  /// <summary>
  /// Only an active pet is released: its cooldown is zeroed and the reference is dropped. An
  /// inactive pet stays referenced.
  /// </summary>
  public void ReleasePet() {
    if (pet != null) {
      if (pet.ACTIVE) {
        pet.cooldown = 0f;
        pet = null;
      }
    }
  }

  public void LoadTeleportEffect() {
    if (teleportEffect == null) {
      teleportEffect = SimpleEffect.Spawn(BACK_TO_PLACE_FX, this, null, null, null, 0, 0, 0);
    }
  }

  /// <summary>
  /// MoveOffField sets the destination and state 1, which is then overwritten with 3. The first
  /// count targets are copied in, and each is hit at most once.
  /// </summary>
  public void StartCharge(CharBaseGotHitNotifier notifier, CharBase[] targets, int count, float speed, string animName) {
    chargeSpeed = speed;
    SetWalkSpeed(speed, true);
    chargeAnimName = animName;
    MoveOffField();
    hitNotifier = notifier;
    state = 3;
    Array.Copy(targets, chargeTargets, count);
    chargeTargetCount = count;
  }

  public void EndCharge() {
    chargeSpeed = -1f;
    SetWalkSpeed(1f, false);
  }

  /// <summary>
  /// Targets a point just past the field edge in the facing direction: with PlayerSpacing 6 and
  /// bodyRadius 0.6, a right-facing character heads for x = 6.6.
  /// </summary>
  public void MoveOffField() {
    Vector3 destination = aligned.position;
    if (IsFacingLeft()) {
      destination.x = -director.PlayerSpacing - bodyRadius;
    } else {
      destination.x = director.PlayerSpacing + bodyRadius;
    }
    MoveToPosition(ref destination, false);
  }

  /// <summary>
  /// Plays idle after the delay only if the character is alive, not disabled, not attacking and not
  /// casting.
  /// </summary>
  public IEnumerator IdleAfter(float delay) {
    if (delay > 0f) {
      yield return new WaitForSeconds(delay);
    }
    if (hp > 0f) {
      if (!IsDisabled() && !isAttacking && !isCasting) {
        PlayIdle();
      }
    }
  }

  /// <summary>
  /// Duration must be at least 3 s. The node mesh is shown in gray for duration minus 3, then
  /// alternates with the body for 3 real seconds. Each wait is elapsed/6, so the flicker slows
  /// down: at 0.6 s elapsed the wait is 0.1 s.
  /// </summary>
  public IEnumerator SwapBodyMesh(string nodeName, float duration) {
    if (duration < 3f) {
      Asserter.Assert(false, "lastingDuration is too small, or adjust StartSpeedUpTime");
      yield break;
    }
    Transform node = actual.Find(nodeName);
    if (node == null) {
      Asserter.Assert(false, "Cannot find the node: " + nodeName);
      yield break;
    }
    Renderer nodeRenderer = node.renderer;
    Material nodeMaterial = nodeRenderer.material;
    BODY_RENDERER.enabled = false;
    nodeRenderer.enabled = true;
    nodeMaterial.color = new Color(0.25f, 0.25f, 0.25f, 1f);
    yield return new WaitForSeconds(duration - 3f);

    float startTime = Time.realtimeSinceStartup;
    int count = 0;
    while (true) {
      if (count % 2 == 0) {
        BODY_RENDERER.enabled = true;
        nodeRenderer.enabled = false;
      } else {
        BODY_RENDERER.enabled = false;
        nodeRenderer.enabled = true;
      }
      float elapsed = Time.realtimeSinceStartup - startTime;
      if (elapsed > 3f) {
        break;
      }
      yield return new WaitForSeconds(elapsed * LERPING_DURATION);
      count++;
    }
    BODY_RENDERER.enabled = true;
    nodeRenderer.enabled = false;
  }

  public virtual void OnAbilityUsed(Ability ability) {
  }

  /// <summary>
  /// Sounds are skipped entirely while sound is off in GameData.
  /// </summary>
  public void PlaySound(int index, bool restart = false) {
    if (!gameData.IsSoundOn) {
      return;
    }
    GameUtil.PlaySound(sounds, index, restart);
  }

  public void StopSound(int index) {
    if (!gameData.IsSoundOn) {
      return;
    }
    GameUtil.StopSound(sounds, index);
  }

  // The names Ability, the effects and the battle scripts use for the members above.
  public bool isAlive { get { return ACTIVE; } set { ACTIVE = value; } }
  public bool meAlive { get { return ACTIVE; } }
  public bool meInvincible { get { return isInvincible; } }
  public bool isGuarding { get { return isInvincible; } }
  public bool isPlayer { get { return isHero; } }
  public bool isLeader { get { return characterInformation.IsBoss; } }
  public bool isBoss { get { return characterInformation.IsBoss; } }
  public bool isLinked { get { return isMarked; } }
  public bool isVanished { get { return syncFlip; } set { syncFlip = value; } }
  public bool canTurn { get { return enteredField; } set { enteredField = value; } }
  public bool hitsAtRoot { get { return isMelee; } }
  public Animation anim { get { return ANIMATION; } }
  public string attackAnimation { get { return atkAniName; } }
  public Transform bodyTransform { get { return aligned; } }
  public Transform cachedTransform { get { return aligned; } }
  public Transform cachedNode { get { return actual; } }
  public Transform handControlNode { get { return actual; } }
  public Transform[] nodes { get { return effectSrcLocations; } }
  public Collider hitCollider { get { return thisCollider; } }
  public CharacterConfig charData { get { return characterInformation; } }
  public CharacterConfig profile { get { return characterInformation; } }
  public float effectAutoScale { get { return enemyScaling; } }
  public float bodySize { get { return bodyRadius; } }
  public float attackPower { get { return attack; } }
  public float maxHealth { get { return maxHp; } }
  public float hitInterval { get { return attackInterval; } set { attackInterval = value; } }
  public float recoverTime { get { return attackDelay; } set { attackDelay = value; } }
  public CharBase enemyTarget { get { return target; } }
  public CharBase allyTarget { get { return pendingTarget; } set { pendingTarget = value; } }
  public CharBase moveTarget { get { return faceTarget; } set { faceTarget = value; } }
  public CharBase partner { get { return pet; } set { pet = value as Pet; } }
  public Ability[] all { get { return iAbs; } set { iAbs = value; } }

  /// <summary>
  /// True whenever the cached setting is not Idle, including None after any direct PlayAnim.
  /// </summary>
  public bool IsPosing() { return animSetting != Settings.Idle; }
  public void SetNavMode(int mode) { noAutoTarget = mode != 0; }
  public bool IsIdle() { return state == 0; }
  public bool IsActing() { return isCasting || isAttacking; }

  /// <summary>
  /// Returns the coroutine without starting it, so the caller must pass it to StartCoroutine.
  /// </summary>
  public IEnumerator HitRoutine() {
    if (atkRangeType == ATK_RANGE_TRAVEL) {
      return RangeAttack();
    }
    return MeleeAttack();
  }

  /// <summary>
  /// teleportEffect is only created by LoadTeleportEffect, which must have run first.
  /// </summary>
  public void BeginDespawn() {
    isUntargetable = true;
    PlaySound(3, false);
    if (ANIMATION[TELEPORT_OUT_ANIM]) {
      PlayAnim(TELEPORT_OUT_ANIM);
    }
    teleportEffect.Launch();
  }

  /// <summary>
  /// Cache values for animSetting. None forces the next PlayIdle or PlayWalk to cross-fade.
  /// </summary>
  private enum Settings {
    None = 0,
    Idle = 1,
    Walk = 2,
    Walk2 = 3,
  }
}
