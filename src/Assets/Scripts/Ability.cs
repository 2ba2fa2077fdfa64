/*
 * Drives one character ability through a battle. Initialize copies an AbilityDef onto fields,
 * preloads effects and sounds, and turns effect codes into flags. The RunAbility coroutine then
 * plays the prepare, charge, action, flight and finish phases, and afterwards applies the effect
 * codes to a collected target list. Targets and their skip flags share indexes in fixed 14-slot
 * arrays, beside three growing pools of reusable hit, second and affect effects. Cancel sets a
 * flag that every later phase of RunAbility checks after each yield. The cooldown is a timer that
 * UpdateTimer counts up toward coolDown, and a flying effect in mode 1 reports each unit it hits
 * back through charBaseGotHit.
 */
using System;
using UnityEngine;
using System.Collections;
using App.Effects;

public class Ability : CanObfusContent, CharBaseGotHitNotifier {
	/// <summary>
	/// Same prefix that LoadIcon builds its resource path from; LoadIcon repeats the literal string
	/// instead of using this constant.
	/// </summary>
	public const string IconPathPrefix = "Ability/icon/";

	private const float FullRatio = 1.0f;

	/// <summary>
	/// Values of abilityKind. CanStart always allows Idle, allows Single only when DialogProgress
	/// is 1, and never allows Melee, Ranged, Special or Chain; IsMeleeOrRanged, IsKindFour and
	/// IsKindFive test these values.
	/// </summary>
	public const int KindIdle = 0;
	public const int KindSingle = 1;
	public const int KindMelee = 2;
	public const int KindRanged = 3;
	public const int KindSpecial = 4;
	public const int KindChain = 5;
	public const int KindArea = 6;
	public const int KindSummon = 7;

	private BattleDirector director;
	private GameData gameData;
	/// <summary>
	/// Shared by every Ability. While true, AcquireTarget skips its single-character pick and its
	/// FindTarget fallback, and the charge-phase fallback search is not taken, so only the owner's
	/// stored ally or enemy target can be used.
	/// </summary>
	public static bool targetingLocked;
	public int stepCount;
	private CharBase owner;
	private AbilityDef data;

	//Target that will be applied correspondingly by ability
	public CharBase target;
	/// <summary>
	/// Incremented once in each EndAction, so it counts finished and cancelled runs alike.
	/// </summary>
	public int tickCount;
	/// <summary>
	/// Set from the target type in Initialize: types 2 and 3 count as ally targeting, 4 to 6 as
	/// enemy targeting; types 0 and 1 set neither, so AcquireTarget is never called for them.
	/// </summary>
	private bool targetsAllies;
	private bool targetsEnemies;
	/// <summary>
	/// Set when any effect code is HP reduction, damage or HP drain; PlayAffectEffects then leaves
	/// out guarding targets.
	/// </summary>
	private bool suppressAffectEffect;
	/// <summary>
	/// Set from the freeze, fear and stun codes; IsProtected uses all three to skip bosses, and
	/// capturesTarget also keeps second effects visible when Cancel runs.
	/// </summary>
	private bool sealsTarget;
	private bool bindsTarget;
	private bool capturesTarget;
	/// <summary>
	/// From the teleport code: the owner begins despawning when a run starts, and after the finish
	/// phase it is removed or plays a drop animation.
	/// </summary>
	private bool despawnsSelf;
	public bool despawnsTarget;
	public bool resetsCoolDowns;
	public int abilityKind;
	public float range;
	public float castTime;
	public float power;
	public float coolDownBase;
	/// <summary>
	/// Starting timer value that ResetCoolDown uses when it is not randomizing.
	/// </summary>
	public float fixedCoolDown;
	public int effectCount;
	private string attackAnim;
	public UnityEngine.Texture icon;
	/// <summary>
	/// coolDown is the bonus-adjusted length from UpdateCoolDown; timer counts up toward it only
	/// while cooldownActive is true.
	/// </summary>
	public float coolDown;
	public float timer;
	private bool cooldownActive;
	private bool isCancelled;
	public bool isActing;
	public bool isRunning;
	/// <summary>
	/// Set when the flying effect in FlyMode 1 or a charge gathers the targets, so the finish phase
	/// skips CollectTargets.
	/// </summary>
	private bool targetsCollected;
	public bool canUse;
	public bool isSelectable;
	public bool isPaused;
	/// <summary>
	/// isInstantCast is set by StartCoolDown to mark the ability ready and stop UpdateTimer
	/// counting; ResetCoolDown and the start of RunAbility clear it.
	/// </summary>
	public bool isRepeating;
	public bool isInstantCast;
	public bool isAutoCast;
	/// <summary>
	/// Reloaded from effect values on each run by ReadEffectValues. The repeated-hit loop counts
	/// repeatCount down and zeroes it; repeatInterval also spaces out SpawnUnits.
	/// </summary>
	private float repeatInterval;
	private int repeatCount;
	/// <summary>
	/// Alternative unit groups parsed from the spawn effect argument, each holding indexes into
	/// GameData.UnitIds; SpawnUnits picks one group at random per run.
	/// </summary>
	private int[][] spawnGroups;
	private bool spawnsTargetEnemy;
	public bool spawnsAtSelf;
	/// <summary>
	/// Indexes into GameData.UnitIds of the units that DrawByIds turns toward the target.
	/// </summary>
	private int[] aggroIds;
	/// <summary>
	/// True while a charge started by ApplySelfEffects is running; RunAbility polls until the owner
	/// leaves state 3.
	/// </summary>
	private bool waitsForChannel;
	/// <summary>
	/// Argument of the animation effect code, passed on to StartCharge.
	/// </summary>
	private string channelArg;
	private SimpleEffect startEffect;
	private SimpleEffect releaseEffect;
	private SimpleEffect flyEffect;
	private SimpleEffect finishEffect;
	/// <summary>
	/// Number of pooled effects created so far in each pool below; PrepareEffect grows these, and
	/// Cancel and Resume walk exactly that many entries.
	/// </summary>
	private int hitEffectCount;
	private int secondEffectCount;
	private bool secondEffectPlaying;
	private int affectEffectCount;
	/// <summary>
	/// Point that AddInRange measures range from. It starts at the owner's position when a run
	/// begins; CollectTargets moves it to the flying effect, or to the owner if that is still
	/// alive.
	/// </summary>
	private UnityEngine.Vector3 areaCenter;
	private int targetCount;
	/// <summary>
	/// Parallel arrays with four slots: index i of each belongs to the same effect, and only the
	/// first effectCount entries are read.
	/// </summary>
	public int[] effectCodes = new int[4];
	public string[] effectArgs = new string[4];
	public float[] effectValues = new float[4];
	/// <summary>
	/// Fixed 14-slot buffers. targets and skipTarget share indexes, and targetCount marks the used
	/// part of targets.
	/// </summary>
	private SimpleEffect[] hitEffects = new SimpleEffect[14];
	private SimpleEffect[] secondEffects = new SimpleEffect[14];
	private SimpleEffect[] affectEffects = new SimpleEffect[14];
	private CharBase[] targets = new CharBase[14];
	private bool[] skipTarget = new bool[14];
	/// <summary>
	/// Seven sound slots filled in Initialize: 0 start, 1 cast, 2 release, 3 finish, 4 hit, 5
	/// second, 6 affect. PlayAudio and StopAudio take these indexes.
	/// </summary>
	public UnityEngine.AudioSource[] audioSources = new UnityEngine.AudioSource[7];

	public Ability() {
	}
	public string GetDisplayName() 
	{
		return this.data.SourceKey;
	}
	public int GetTargetType() 
	{
		return this.data.TargetType;
	}
	/// <summary>
	/// Must run before any other member, since it sets director, gameData, owner and data, which
	/// every later method reads.
	/// </summary>
	public void Initialize(CharBase character, AbilityDef definition)
	{
		this.director = BattleDirector.GetInstance();
		this.gameData = GameData.GetInstance();
		this.owner = character;
		this.data = definition;
		this.abilityKind = this.data.Kind;
		this.range = this.data.Range;
		this.castTime = this.data.CastTime;
		this.power = this.data.Power;
		this.coolDownBase = this.data.CoolDown;
		this.fixedCoolDown = this.data.FixedCoolDown;
		Array.Copy(this.data.EffectKeys, this.effectCodes, this.data.EffectKeys.Length);
		this.effectCount = this.data.EffectCount;
		Array.Copy(this.data.EffectNames, this.effectArgs, this.data.EffectNames.Length);
		Array.Copy(this.data.EffectValues, this.effectValues, this.data.EffectValues.Length);
		if (this.data.AnimationName != null) {
			// The token *ATK_ANIM means the owner's own attack animation and any other name is
			// used as given. A null name leaves attackAnim null, and then RunAbility skips the
			// action phase.
			if (this.data.AnimationName == "*ATK_ANIM") {
				this.attackAnim = character.attackAnimation;
			} else {
				this.attackAnim = this.data.AnimationName;
			}
		}

		if (this.data.PrepareAnimation != null) 
		{
			character.anim[this.data.PrepareAnimation].blendMode = UnityEngine.AnimationBlendMode.Blend;
		}
		// The four phase effects are spawned once here and reused on every run. The finish effect
		// gets no owner because RunAbility attaches it to a node or to the flying effect before
		// launching it.
		if (this.data.StartEffect != null) {
			this.startEffect = SimpleEffect.Spawn(this.data.StartEffect, character, null, null, null, 0, 0, 0);
		}
		if (this.data.ReleaseEffect != null) {
			this.releaseEffect = SimpleEffect.Spawn(this.data.ReleaseEffect, character, null, null, null, 0, 0, 0);
		}
		if (this.data.FlyEffect != null) 
		{
			this.flyEffect = SimpleEffect.Spawn(this.data.FlyEffect, character, null, null, null, 0, 0, 0);
		}
		if (this.data.FinishEffect != null) 
		{
			this.finishEffect = SimpleEffect.Spawn(this.data.FinishEffect, null, null, null, null, 0, 4, 0);
		}
		// Flags must be read before the teleport check below, because despawnsSelf is set here.
		this.ReadEffectFlags();
		this.targetsAllies = this.IsAllyTargetType(this.data.TargetType);
		this.targetsEnemies = this.IsEnemyTargetType(this.data.TargetType);
		if (this.despawnsSelf) 
		{
			character.LoadTeleportEffect();
		}

		// Loads the per-target effect resources ahead of use and discards the results;
		// PrepareEffect spawns them by name later.
		UnityEngine.Resources.Load(this.data.HitEffect);
		UnityEngine.Resources.Load(this.data.SecondEffect);
		UnityEngine.Resources.Load(this.data.AffectEffect);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 0, this.data.StartSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 1, this.data.CastSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 2, this.data.ReleaseSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 3, this.data.FinishSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 4, this.data.HitSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 5, this.data.SecondSound);
		GameUtil.AttachSound(character.gameObject, this.audioSources, 6, this.data.AffectSound);
	}
	/// <summary>
	/// Builds the path from the prefix and the definition's ability id; for example, prefix p and
	/// id 12 give Ability/icon/p_12.
	/// </summary>
	public void LoadIcon(string prefix) 
	{
		this.icon = (UnityEngine.Texture)UnityEngine.Resources.Load("Ability/icon/" + prefix + "_" + this.data.AbilityId);
	}

	/// <summary>
	/// Starts from coolDownBase and applies the owner's cooldown bonus, then skill power. Each step
	/// subtracts coolDown times GameUtil.Percent of the bonus from what is left after the step
	/// before, and neither step lets the result fall below one second. A bonus of zero or less
	/// skips its step.
	/// </summary>
	private void UpdateCoolDown()
	{
		this.coolDown = this.coolDownBase;
		if (this.owner.coolDownBonus > 0f) {
			this.coolDown -= this.coolDown * GameUtil.Percent(this.owner.coolDownBonus);
			if (this.coolDown < 1f) {
				this.coolDown = 1f;
			}
		}
		if (this.owner.skillPower > 0f) {
			this.coolDown -= this.coolDown * GameUtil.Percent(this.owner.skillPower);
			if (this.coolDown < 1f) {
				this.coolDown = 1f;
			}
		}
	}

	/// <summary>
	/// Sets timer to the full cooldown and sets isInstantCast, which marks the ability ready and
	/// stops UpdateTimer counting. UpdateTimer calls this itself when the count reaches coolDown.
	/// </summary>
	public void StartCoolDown(bool autoCast = true)
	{
		this.UpdateCoolDown();
		this.timer = this.coolDown;
		this.isInstantCast = true;
		this.isAutoCast = autoCast;
	}

	/// <summary>
	/// Restarts the count. With randomize the timer starts at a random point between 0 and
	/// coolDown, so less waiting remains; otherwise it starts at fixedCoolDown. Either way
	/// cooldownActive lets UpdateTimer count up from there.
	/// </summary>
	public void ResetCoolDown(bool randomize)
	{
		this.UpdateCoolDown();
		if (randomize) {
			this.timer = UnityEngine.Random.Range(0f, this.coolDown);
		} else {
			this.timer = this.fixedCoolDown;
		}
		this.isInstantCast = false;
		this.isAutoCast = false;
		this.cooldownActive = true;
	}

	private bool IsAllyTargetType(int targetType)
	{
		return targetType >= 2 && targetType <= 3;
	}

	/// <summary>
	/// CollectTargets reads these types as one enemy area, all enemies, and enemies in front of the
	/// owner.
	/// </summary>
	private bool IsEnemyTargetType(int targetType)
	{
		return targetType >= 4 && targetType <= 6;
	}

	/// <summary>
	/// One use of the ability. Each phase rechecks isCancelled, because Cancel can set it from
	/// outside while this coroutine waits at a yield. Once the run is cancelled, the later phases
	/// are skipped and EndAction runs directly.
	/// </summary>
	public IEnumerator RunAbility() {
		this.isActing = true;
		this.secondEffectPlaying = false;
		this.isRunning = true;
		this.owner.isCasting = true;
		this.owner.currentAbility = this;
		// The cooldown count is held for the whole run; at the end cooldownActive is set again and
		// counting starts from zero.
		this.cooldownActive = false;
		this.isCancelled = false;
		this.timer = 0f;
		this.isInstantCast = false;
		this.areaCenter = this.owner.bodyTransform.position;
		if (this.despawnsSelf) {
			this.owner.BeginDespawn();
		}
		this.owner.allyTarget = null;
		this.target = null;
		this.targetCount = 0;
		GameUtil.Fill<CharBase>(this.targets, null);
		GameUtil.Fill<bool>(this.skipTarget, false);
		float startDelay = 0f;
		bool wasInterrupted = false;
		// Says whether the run needs a target at all; a needed target that is never found cancels
		// the run further down.
		bool hasTargets = AbilityDef.NeedsTarget(this.data.TargetType, this.data.FlyMode);
		float waitTime = 0f;
		if (this.owner.isAttacking) {
			this.owner.CancelAttack(true);
		}
		this.owner.PlayIdle();
		// First targeting attempt. It is repeated after the prepare phase and during the charge,
		// because units may have appeared or died in between.
		if (!this.isCancelled) {
			if (this.targetsAllies || this.targetsEnemies) {
				this.AcquireTarget(this.targetsAllies, this.targetsEnemies);
			}
		}
		// A player with no target is put into a manual navigation mode.
		if (!this.isCancelled && this.target == null && hasTargets && this.owner.isPlayer) {
			this.StopAutoNavigation(this.targetsAllies, this.targetsEnemies);
		}
		if (this.startEffect != null) {
			this.startEffect.SetOwnerTransform(this.owner.nodes[this.data.StartEffectNode]);
			this.startEffect.Launch();
		}
		this.PlayAudio(0, false);

		// Player casts freeze the game: timeScale drops to zero while the director's stop-motion
		// plays the prepare animation, and focus advances by real elapsed time times the saved
		// timeScale. A saved timeScale of zero is replaced by one, so time resumes afterwards.
		if (this.owner.isPlayer) {
			AnimationState animState = null;
			if (this.data.PrepareAnimation != null) {
				this.owner.PlayAnim(this.data.PrepareAnimation, PlayMode.StopAll);
				animState = this.owner.anim[this.data.PrepareAnimation];
			}
			this.director.BeginFocus();
			this.director.Shake();
			float savedTimeScale = Time.timeScale;
			if (GameUtil.Approximately(savedTimeScale, 0f)) {
				savedTimeScale = 1f;
			}
			Time.timeScale = 0f;
			this.director.StopMotion.Begin(this.owner, animState, savedTimeScale);
			float lastRealTime = Time.realtimeSinceStartup;

			//Play Bullet Time
			while (this.director.StopMotion.IsRunning()) {
				this.director.AdvanceFocus((Time.realtimeSinceStartup - lastRealTime) * savedTimeScale);
				lastRealTime = Time.realtimeSinceStartup;
				yield return new WaitForEndOfFrame();
				// While the camera is locked, the loop waits without advancing focus; timeScale is
				// restored only if the camera is unlocked when stop-motion ends.
				while (this.director.IsCameraLocked) {
					yield return new WaitForSeconds(0.15f);
				}
			}
			if (!this.director.IsCameraLocked) {
				Time.timeScale = savedTimeScale;
				if (GameUtil.Approximately(Time.timeScale, 0f)) {
					Time.timeScale = 1f;
				}
			}
		} else {
			// Non-players play the prepare animation in normal time and wait for its full length.
			if (this.data.PrepareAnimation != null) 
			{
				this.owner.StopAnim(this.data.PrepareAnimation);
				this.owner.CrossFadeAnim(this.data.PrepareAnimation);
				waitTime = this.owner.anim[this.data.PrepareAnimation].length;
				yield return new WaitForSeconds(waitTime);
			}
		}

		if (!this.isCancelled) 
		{
			if (this.targetsAllies || this.targetsEnemies) {
				this.AcquireTarget(this.targetsAllies, this.targetsEnemies);
			}
		}
		if (!this.isCancelled) 
		{
			if (this.target == null && hasTargets && this.owner.isPlayer) {
				this.StopAutoNavigation(this.targetsAllies, this.targetsEnemies);
			}
		}

		if (!this.isCancelled) 
		{
			// Charge phase: the charge animation loops for castTime, then the target search
			// repeats every 0.15 seconds until a target is found or the run is cancelled.
			if (this.data.ChargeLoopAnimation != null) {
				this.owner.anim[this.data.ChargeLoopAnimation].wrapMode = WrapMode.Loop;
				this.owner.PlayAnim(this.data.ChargeLoopAnimation, PlayMode.StopSameLayer);
				waitTime = this.castTime;
				if (waitTime > 0f) {
					yield return new WaitForSeconds(waitTime);
				}
				if (!this.isCancelled && hasTargets && (this.targetsAllies || this.targetsEnemies)) {
					float idleTime = 0f;
					while (!this.isCancelled && this.target == null) {
						this.AcquireTarget(this.targetsAllies, this.targetsEnemies);
						if (this.target == null) {
							// idleTime grows only while the owner is not the director's active
							// player. After about three seconds a non-active owner falls back to
							// FindTarget unless targeting is locked; the active player keeps
							// waiting with no limit.
							if (this.owner != this.director.ActivePlayer) {
								idleTime += 0.15f;
							} else {
								idleTime = 0f;
							}
							if (idleTime > 3f && !Ability.targetingLocked) {
								this.target = this.owner.FindTarget(this.abilityKind, this.targetsEnemies, this.range, this.data.AbilityOwner);
								if (this.target != null) {
									this.owner.FaceCharacter(this.target);
									break;
								}
							}
							//wait a while
							yield return new WaitForSeconds(0.15f);
						}
					}
				}
			}
			else if (this.targetsAllies || this.targetsEnemies) {
				this.AcquireTarget(this.targetsAllies, this.targetsEnemies);
			}
		}

		// Leaves manual navigation once targeting is over.
		if (hasTargets && this.owner.isPlayer) {
			this.owner.SetNavMode(0);
		}
		// Only a target on the other side becomes the owner's attack target, and not while a
		// dialog is active.
		if (!this.director.IsDialogActive && this.target != null && this.owner.isPlayer != this.target.isPlayer) {
			this.owner.SetTarget(this.target);
		}
		// A run that needs a target but has none is cancelled here.
		if (!this.isCancelled && hasTargets && this.target == null) {
			this.isCancelled = true;
		}

		//Real action
		if (!this.isCancelled && this.attackAnim != null) {
			this.owner.StopAnim(this.attackAnim);
			if (this.data.PrepareAnimation != null) {
				this.owner.PlayAnim(this.attackAnim, PlayMode.StopSameLayer);
			} else {
				this.owner.CrossFadeAnim(this.attackAnim);
			}
			// A negative ActionTime waits for the whole attack animation (mode -2) or its length
			// less 0.15 seconds, never below zero, and finishing starts at once. Otherwise the
			// wait is ActionTime and the rest of the animation less 0.15 becomes the delay before
			// FinishAfter: a 2-second animation with ActionTime 1 gives a startDelay of 0.85.
			if (this.data.ActionTime < 0f) {
				//Find Animation Length
				if (this.data.ActionTimeMode == -2) {
					waitTime = this.owner.anim[this.attackAnim].length;
				} else {
					waitTime = Mathf.Max(0f, this.owner.anim[this.attackAnim].length - 0.15f);
				}
				startDelay = 0f;
			}
			else {
				waitTime = this.data.ActionTime;
				startDelay = Mathf.Max(0f, this.owner.anim[this.attackAnim].length - waitTime - 0.15f);
			}
			// Move type 2 first clears slow, then moves the owner in a straight line to the
			// target's approach point over the action wait. Type 9 hides the owner until EndAction
			// resets its scale.
			switch (this.data.MoveType) {
				case 2: {
					//Move to Target (Run)
					this.owner.EndBuff(AbilityDef.EffectSpeedRed);
					this.owner.moveTarget = this.target;
					Vector3 attackPoint = this.target.GetApproachPosition(this.owner);
					// Near an edge the owner is not allowed to turn during the move.
					if (this.director.IsAtEdge(attackPoint, 0f)) {
						this.owner.canTurn = false;
					}
					iTween.MoveTo(this.owner.bodyTransform.gameObject, iTween.Hash("position", attackPoint, "time", waitTime, "easetype", iTween.EaseType.linear));
					break;
				}
				case 9: {
					this.owner.isVanished = true;
					break;
				}
			}
			yield return new WaitForSeconds(waitTime);
			this.owner.moveTarget = null;
		}

		if (!this.isCancelled && this.data.FlashOnAction) {
			this.director.Shake();
		}
		// Records a cancel that happened before the action, because isCancelled is reset at the
		// end of the run; an interrupted ability is made ready again at once.
		if (this.isCancelled) {
			wasInterrupted = true;
		}
		this.isActing = false;

		if (!this.isCancelled) 
		{
			this.ReadEffectValues();
		}

		if (!this.isCancelled) {
			// Repeated hits: the owner's hit interval is swapped for repeatInterval, and
			// HitRoutine starts repeatCount times, one per interval. The loop stops early if the
			// owner's enemy target changes or the target dies, and the owner's interval is
			// restored afterwards.
			if (this.repeatCount > 0) {
				float savedHitInterval = this.owner.hitInterval;
				this.owner.hitInterval = this.repeatInterval;
				// This path asserts that the ability targets enemies.
				Asserter.Assert(this.targetsEnemies, null);
				this.owner.SetTarget(this.target);

				while (!this.isCancelled && this.repeatCount > 0) {
					if (this.target != this.owner.enemyTarget || !this.target.isAlive) {
						break;
					}
					this.owner.StartCoroutine(this.owner.HitRoutine());
					this.repeatCount--;
					yield return new WaitForSeconds(this.repeatInterval);
				}
				this.repeatCount = 0;
				this.owner.hitInterval = savedHitInterval;
			}
			if (this.spawnGroups != null) {
				this.owner.StartCoroutine(this.SpawnUnits());
			}
		}

		// Recovery runs on its own coroutine, so the flight and finish phases below go on while it
		// waits.
		if (!this.isCancelled) {
			this.owner.StartCoroutine(this.FinishAfter(this.data.RecoverDelay, startDelay));
		} else {
			this.EndAction();
		}

		if (!this.isCancelled) {
			this.PlayAudio(1, true);

			// The release effect always attaches to owner node 5.
			if (this.releaseEffect != null) {
				this.releaseEffect.SetOwnerTransform(this.owner.nodes[5]);
				this.releaseEffect.Launch();
			}

			this.PlayAudio(2, false);
			if (this.flyEffect != null) {
				// Fly node 7 triggers an assertion here and is replaced by node 5.
				if (this.data.FlyEffectNode == 7) {
					Asserter.Assert(false, "Wrong setting of data.effectAthNode");
					this.flyEffect.SetOwnerTransform(this.owner.nodes[5]);
				} else {
					this.flyEffect.SetOwnerTransform(this.owner.nodes[this.data.FlyEffectNode]);
				}
				// Each fly mode sets how the flying effect is placed, moved and faced; modes 0, 1,
				// 2, 7 and 8 read this.target.
				switch (this.data.FlyMode) {
				case 0:
					this.flyEffect.SetTarget(this.target);
					this.flyEffect.SetTargetTransform(this.target.nodes[this.data.FlyTargetNode]);
					this.flyEffect.SetMoveMode(3);
					this.flyEffect.SetFaceMode(0);
					break;
				// The flying effect gets this Ability plus a side's list, and each unit it hits
				// calls charBaseGotHit; targetCount starts at zero, and targetsCollected stops the
				// finish phase from collecting again. For a non-player owner, allies come from the
				// Enemies list and opponents from Players.
				case 1:
					this.targetsCollected = true;
					this.targetCount = 0;
					if (this.owner.isPlayer) {
						if (this.targetsAllies) {
							this.flyEffect.SetHitTargets(this, this.director.Players, this.director.PlayerCount);
						} else {
							this.flyEffect.SetHitTargets(this, this.director.Enemies, this.director.DialogProgress);
						}
					} else if (this.targetsAllies) {
						this.flyEffect.SetHitTargets(this, this.director.Enemies, this.director.DialogProgress);
					} else {
						this.flyEffect.SetHitTargets(this, this.director.Players, this.director.PlayerCount);
					}
					this.flyEffect.SetTargetTransform(this.target.nodes[this.data.FlyTargetNode]);
					this.flyEffect.SetMoveMode(4);
					this.flyEffect.SetFaceMode(0);
					break;
				case 2:
					this.flyEffect.SetTargetTransform(this.target.nodes[this.data.FlyTargetNode]);
					this.flyEffect.SetMoveMode(5);
					this.flyEffect.SetFaceMode(0);
					break;
				// Launches two units to whichever side the owner faces.
				case 3:
					if (this.owner.IsFacingLeft()) {
						this.flyEffect.SetLaunchPosition(this.owner.bodyTransform.position + new Vector3(-2f, 0f, 0f));
					} else {
						this.flyEffect.SetLaunchPosition(this.owner.bodyTransform.position + new Vector3(2f, 0f, 0f));
					}
					this.flyEffect.SetMoveMode(0);
					this.flyEffect.SetFaceMode(0);
					break;
				case 4:
					this.flyEffect.SetMoveMode(6);
					this.flyEffect.SetFaceMode(3);
					break;
				case 5:
					this.flyEffect.SetLaunchPosition(this.owner.nodes[this.data.FlyEffectNode].position);
					this.flyEffect.SetMoveMode(0);
					this.flyEffect.SetFaceMode(0);
					break;
				case 6:
					this.flyEffect.SetMoveMode(1);
					this.flyEffect.SetFaceMode(0);
					break;
				case 7:
					this.flyEffect.SetTarget(this.target);
					this.flyEffect.SetLaunchPosition(this.target.nodes[this.data.FlyEffectNode].position);
					this.flyEffect.SetMoveMode(0);
					this.flyEffect.SetFaceMode(1);
					break;
				case 8:
					this.flyEffect.SetTarget(this.target);
					this.flyEffect.SetTargetTransform(this.target.nodes[this.data.FlyEffectNode]);
					this.flyEffect.SetMoveMode(2);
					this.flyEffect.SetFaceMode(1);
					break;
				}
				if (this.data.FlyDuration > 0f) {
					this.flyEffect.SetDuration(this.data.FlyDuration);
				}
				// Modes 0 and 2 with a hold time keep the effect alive after it arrives, play its
				// wait animation for FlyHoldTime, then release it.
				bool hasFollowUp = (this.data.FlyMode == 0 || this.data.FlyMode == 2) && this.data.FlyHoldTime > 0f;
				if (hasFollowUp) {
					this.flyEffect.SetKeepAlive(true);
				}
				this.flyEffect.Launch();
				// A negative FlyWait polls every 0.15 seconds, at least once, until the effect
				// reaches its target, finishes or is disabled. A positive value waits that fixed
				// time, and zero does not wait.
				if (this.data.FlyWait < 0f) {
					do {
						yield return new WaitForSeconds(0.15f);
					} while (!this.flyEffect.targetReached && !this.flyEffect.done && this.flyEffect.enabled);
				} else if (this.data.FlyWait > 0f) {
					yield return new WaitForSeconds(this.data.FlyWait);
				}
				if (!this.isCancelled && this.data.FlashOnFly) {
					this.director.Shake();
				}
				if (hasFollowUp) {
					if (!this.isCancelled) {
						this.flyEffect.SetMoveMode(0);
						this.flyEffect.PlayAnimation("wait");
						yield return new WaitForSeconds(this.data.FlyHoldTime);
						this.flyEffect.StopAnimation();
					}
					this.flyEffect.SetKeepAlive(false);
				}
			}
		}

		if (!this.isCancelled) {
			this.PlayAudio(3, false);
			if (this.finishEffect != null) {
				// Finish node 7 attaches to the flying effect's transform, so that setting reads
				// flyEffect.
				if (this.data.FinishEffectNode == 7) {
					this.finishEffect.SetOwnerTransform(this.flyEffect.myTransform);
				} else {
					this.finishEffect.SetOwnerTransform(this.owner.nodes[this.data.FinishEffectNode]);
				}
				if (this.data.FinishDuration > 0f) {
					this.finishEffect.SetDuration(this.data.FinishDuration);
				}
				this.finishEffect.Launch();
			}
			if (this.data.FlashOnFinish) {
				this.director.Shake();
			}
			// Owner effects run first, because a charge code sets targetsCollected and so stops
			// the collection below.
			this.ApplySelfEffects();
			if (!this.targetsCollected) {
				this.CollectTargets();
			}
			this.ApplyToTargets(0);
		}

		if (!this.isCancelled) {
			// A charge keeps the run open. It polls every 0.15 seconds until a cancel, the owner
			// is gone or dead, or the owner leaves state 3, and then it ends the charge if the
			// owner is still alive.
			if (this.waitsForChannel) {
				while (!this.isCancelled) {
					yield return new WaitForSeconds(0.15f);
					if (this.owner == null || !this.owner.isAlive || this.owner.state != 3) {
						break;
					}
				}
				if (this.owner != null && this.owner.isAlive) {
					this.owner.EndCharge();
				}
				this.waitsForChannel = false;
			}
			// With both teleport flags the owner leaves the battle: it is marked dead, unshielded,
			// removed from the director and has its collider turned off, and a boss is also
			// unregistered and cleared of buffs. With only the teleport flag, the owner is cast to
			// Enemy and this waits for its drop animation.
			if (this.despawnsSelf) {
				if (this.despawnsTarget) {
					this.owner.isAlive = false;
					this.owner.SetShielded(false);
					this.director.RemoveCharacter(this.owner);
					if (this.owner.isBoss) {
						this.owner.Unregister();
						this.owner.ClearBuffs();
					}
					if (this.owner.hitCollider != null) {
						this.owner.hitCollider.enabled = false;
					}
					this.owner.BeginAction();
				} else {
					Enemy enemyTarget = this.owner as Enemy;
					yield return enemyTarget.StartCoroutine(enemyTarget.DropAnimRoutine());
				}
			}
		}

		// Periodic effects: power is the total time and AffectInterval the period, so power 5 and
		// interval 2 give FloorToInt(2.5) = 2 ticks. Each tick waits first, then refreshes targets
		// (recollecting only when allowed, otherwise dropping the dead), applies damage or heals,
		// and plays hit and affect effects.
		if (!this.isCancelled && this.data.AffectInterval > 0f) {
			int repeatsLeft = Mathf.FloorToInt(this.power / this.data.AffectInterval);
			waitTime = this.data.AffectInterval;
			while (repeatsLeft > 0 && !this.isCancelled) {
				repeatsLeft--;
				yield return new WaitForSeconds(waitTime);
				if (this.isCancelled) {
					break;
				}
				if (!this.targetsCollected && this.data.RecollectTargets) {
					this.CollectTargets();
				} else {
					this.RemoveDeadTargets();
				}
				this.ApplyImpacts(0);
				this.PlayHitEffects(0);
				this.PlayAffectEffects(0);
			}
		}

		this.cooldownActive = true;
		this.isCancelled = false;
		// An interrupted run is ready again at once; otherwise a roll on the owner's spellPower
		// may skip the cooldown.
		if (wasInterrupted) 
		{
			this.StartCoolDown(true);
		} else if (this.owner.spellPower > 0) {
			if (GameUtil.Roll(this.owner.spellPower)) {
				this.StartCoolDown(true);
			}
		}

		// If any second effect was launched, the run stays marked as running for power more
		// seconds.
		if (this.secondEffectPlaying) {
			yield return new WaitForSeconds(this.power);
			this.secondEffectPlaying = false;
		}

		this.isRunning = false;
	}

	/// <summary>
	/// Removes dead entries in place; after each removal i steps back, so slot i is read again now
	/// that the list has changed.
	/// </summary>
	public void RemoveDeadTargets()
	{
		for (int i = 0; i < this.targetCount; i++)
		{
			if (!this.targets[i].isAlive)
			{
				BattleDirector.RemoveAt(this.targets, ref this.targetCount, i);
				i--;
			}
		}
	}

	/// <summary>
	/// Does nothing once the run has a target or is cancelled. For allies, when targeting is
	/// unlocked and the owner's side has exactly one unit and it is alive, that unit is chosen;
	/// otherwise the owner's living allyTarget is used. For enemies the same single-unit rule
	/// applies to the other side, and then, for AbilityOwner -1 and a kind that allows it, the
	/// owner's living enemyTarget. A profile with canAutoTarget falls back to FindTarget, and the
	/// owner turns to face any target found.
	/// </summary>
	private void AcquireTarget(bool allies, bool enemies)
	{
		Asserter.Assert(allies || enemies, null);

		if (!this.isCancelled && this.target == null) {
			if (allies) {
				if (!Ability.targetingLocked) {
					if (this.owner.isPlayer) {
						if (this.director.PlayerCount == 1 && this.director.Players[0].isAlive) {
							this.target = this.director.Players[0];
						}
					} else if (this.director.DialogProgress == 1 && this.director.Enemies[0].isAlive) {
						this.target = this.director.Enemies[0];
					}
				}
				if (this.target == null) {
					if (this.owner.allyTarget != null && this.owner.allyTarget.isAlive) {
						this.target = this.owner.allyTarget;
					}
				}
			} else if (enemies) {
				if (!Ability.targetingLocked) {
					if (this.owner.isPlayer) {
						if (this.director.DialogProgress == 1 && this.director.Enemies[0].isAlive) {
							this.target = this.director.Enemies[0];
						}
					} else if (this.director.PlayerCount == 1 && this.director.Players[0].isAlive) {
						this.target = this.director.Players[0];
					}
				}
				if (this.data.AbilityOwner == -1) {
					if (this.target == null && AbilityDef.AllowsEnemyTarget(this.abilityKind) && this.owner.enemyTarget != null && this.owner.enemyTarget.isAlive) {
						this.target = this.owner.enemyTarget;
					}
				}
			}

			if (this.target == null && this.owner.profile.canAutoTarget && !Ability.targetingLocked) {
				this.target = this.owner.FindTarget(this.abilityKind, enemies, this.range, this.data.AbilityOwner);
			}

			if (this.target != null) {
				this.owner.FaceCharacter(this.target);
			}
		}
	}

	/// <summary>
	/// Spawns each unit of one randomly chosen group in order. Units appear at the owner's position
	/// (with spawn argument 6) when spawnsAtSelf is set, otherwise with -1 and no position, and a
	/// positive repeatInterval is waited between them. Cancellation or the owner's death stops the
	/// loop, and OnAbilityUsed is called once it ends either way.
	/// </summary>
	private IEnumerator SpawnUnits()
	{
		int groupIndex = UnityEngine.Random.Range(0, this.spawnGroups.Length);
		int[] idGroup = this.spawnGroups[groupIndex];
		int idIndex = 0;
		while (!this.isCancelled && idIndex < idGroup.Length && this.owner.isAlive)
		{
			int spawnId = idGroup[idIndex++];
			Enemy spawnedEnemy;
			if (this.spawnsAtSelf)
			{
				spawnedEnemy = this.director.SpawnEnemy(spawnId, 6, new Vector3?(this.owner.bodyTransform.position));
			}
			else
			{
				spawnedEnemy = this.director.SpawnEnemy(spawnId, -1, null);
			}
			// When the spawn-at-target code is present, each spawned unit is pointed at the
			// owner's current enemy target; a null spawn is skipped.
			if (this.spawnsTargetEnemy)
			{
				if (spawnedEnemy != null)
				{
					spawnedEnemy.SetTarget(this.owner.enemyTarget);
				}
			}
			if (this.repeatInterval > 0f)
			{
				yield return new WaitForSeconds(this.repeatInterval);
			}
		}
		this.owner.OnAbilityUsed(this);
	}

	/// <summary>
	/// Only acts for a player with no target: nav mode 1 with a cleared selection when seeking an
	/// ally, nav mode 2 when seeking an enemy.
	/// </summary>
	private void StopAutoNavigation(bool allies, bool enemies)
	{
		if (this.owner.isPlayer) {
			if (allies) {
				if (this.target == null) {
					this.owner.SetNavMode(1);
					this.director.ClearSelection();
				}
			} else if (enemies && this.target == null) {
				this.owner.SetNavMode(2);
			}
		}
	}

	/// <summary>
	/// Waits startDelay, returns a still-posing owner to idle, and sets recoverTime unless the run
	/// was cancelled meanwhile, then ends the action.
	/// </summary>
	private IEnumerator FinishAfter(float recoverTime, float delayTime)
	{
		if (delayTime > 0f)
		{
			yield return new WaitForSeconds(delayTime);
		}
		if (this.owner.IsPosing())
		{
			this.owner.PlayIdle();
		}
		if (!this.isCancelled)
		{
			this.owner.recoverTime = recoverTime;
		}
		this.EndAction();
	}

	/// <summary>
	/// Common end of a run, reached from FinishAfter or directly on a cancel. It clears the owner's
	/// casting state and undoes the move-type-9 vanish by resetting scale. Outside dialogs, it also
	/// hands a living enemy target to an owner that has none.
	/// </summary>
	private void EndAction()
	{
		this.tickCount++;
		this.owner.isCasting = false;
		this.owner.currentAbility = null;
		if (this.owner.isVanished) {
			this.owner.isVanished = false;
			this.owner.ResetScale();
		}
		if (this.targetsEnemies && this.target != null && this.target.isAlive) {
			if (this.owner.enemyTarget == null && !this.director.IsDialogActive) {
				this.owner.SetTarget(this.target);
			}
		}
	}

	public bool IsMeleeOrRanged()
	{
		return this.abilityKind == Ability.KindMelee || Ability.KindRanged == this.abilityKind;
	}

	public bool IsKindFour()
	{
		return Ability.KindSpecial == this.abilityKind;
	}

	public bool IsKindFive()
	{
		return Ability.KindChain == this.abilityKind;
	}

	/// <summary>
	/// Readiness check by kind. Kinds with a target side are ready only when FindTarget finds a
	/// unit in range, searching with false for allies and true for enemies; any other kind is
	/// ready.
	/// </summary>
	public bool CanStart()
	{
		if (this.abilityKind == Ability.KindIdle) {
			return true;
		}
		if (this.abilityKind == Ability.KindSingle) {
			return this.director.DialogProgress == 1;
		}
		if (this.abilityKind == Ability.KindMelee || this.abilityKind == Ability.KindRanged || this.abilityKind == Ability.KindSpecial || this.abilityKind == Ability.KindChain) {
			return false;
		}
		// Kind 17 is ready only while the owner has no living partner.
		if (this.abilityKind == 17) {
			return this.owner.partner == null || !this.owner.partner.isAlive;
		}
		if (this.targetsAllies) {
			return this.owner.FindTarget(this.abilityKind, false, this.range, this.data.AbilityOwner) != null;
		}
		if (this.targetsEnemies) {
			return this.owner.FindTarget(this.abilityKind, true, this.range, this.data.AbilityOwner) != null;
		}
		return true;
	}

	/// <summary>
	/// Works on targets from start to targetCount. Buffs come first, then damage and hit effects
	/// unless a positive AffectInterval leaves them to the periodic loop, then second effects,
	/// which read the skip flags the buff step set.
	/// </summary>
	private void ApplyToTargets(int start = 0)
	{
		this.ApplyTargetEffects(start);
		if (this.data.AffectInterval <= 0f) {
			this.ApplyImpacts(start);
			this.PlayHitEffects(start);
		}
		this.PlaySecondEffects(start);
	}

	/// <summary>
	/// Hit callback from the flying effect. It appends the unit and processes only that unit,
	/// because start is the old count: with a count of 3 the unit goes to index 3 and only index 3
	/// is processed. Effect pool slots start at the same index.
	/// </summary>
	public void charBaseGotHit(CharBase charBase) {
		int start = this.targetCount;
		this.targets[this.targetCount++] = charBase;
		this.ApplyToTargets(start);
	}

	/// <summary>
	/// Rebuilds the list from the target type. Type 0 adds the owner and type 1 adds the owner plus
	/// a living partner; types 2 and 4 pass this.target to AddInRange. Type 3 passes each living
	/// unit on the owner's side to AddInRange, type 5 each on the other side, and type 6 passes the
	/// other side to AddInLine with the owner.
	/// </summary>
	private void CollectTargets()
	{
		this.targetCount = 0;
		if (this.flyEffect != null)
		{
			this.areaCenter = this.flyEffect.myTransform.position;
		}
		else if (this.owner != null && this.owner.isAlive)
		{
			this.areaCenter = this.owner.bodyTransform.position;
		}
		switch (this.data.TargetType)
		{
		case 0:
			this.targets[this.targetCount++] = this.owner;
			break;
		case 1:
			this.targets[this.targetCount++] = this.owner;
			if (this.owner.partner != null && this.owner.partner.isAlive)
			{
				this.targets[this.targetCount++] = this.owner.partner;
			}
			break;
		case 2:
		case 4:
			this.AddInRange(this.target);
			break;
		case 3:
			if (this.owner.isPlayer)
			{
				for (int i = 0; i < this.director.PlayerCount; i++)
				{
					Player player = this.director.Players[i];
					if (player.isAlive)
					{
						this.AddInRange(player);
					}
				}
			}
			else
			{
				for (int i = 0; i < this.director.DialogProgress; i++)
				{
					Enemy enemy = this.director.Enemies[i];
					if (enemy.isAlive)
					{
						this.AddInRange(enemy);
					}
				}
			}
			break;
		case 5:
			if (this.owner.isPlayer)
			{
				for (int i = 0; i < this.director.DialogProgress; i++)
				{
					Enemy enemy = this.director.Enemies[i];
					if (enemy.isAlive)
					{
						this.AddInRange(enemy);
					}
				}
			}
			else
			{
				for (int i = 0; i < this.director.PlayerCount; i++)
				{
					Player player = this.director.Players[i];
					if (player.isAlive)
					{
						this.AddInRange(player);
					}
				}
			}
			break;
		case 6:
			if (this.owner.isPlayer)
			{
				for (int i = 0; i < this.director.DialogProgress; i++)
				{
					Enemy enemy = this.director.Enemies[i];
					if (enemy.isAlive)
					{
						this.AddInLine(enemy);
					}
				}
			}
			else
			{
				for (int i = 0; i < this.director.PlayerCount; i++)
				{
					Player player = this.director.Players[i];
					if (player.isAlive)
					{
						this.AddInLine(player);
					}
				}
			}
			break;
		}
	}

	/// <summary>
	/// Adds units through CharBase.CollectInRadius with areaCenter and range; with OnScreenOnly,
	/// the off-screen filter then runs over the whole list after each call.
	/// </summary>
	private void AddInRange(CharBase center)
	{
		CharBase.CollectInRadius(center, this.targets, ref this.targetCount, this.areaCenter, this.range);
		if (this.data.OnScreenOnly)
		{
			this.RemoveOffscreenTargets();
		}
	}

	private void AddInLine(CharBase center)
	{
		CharBase.CollectInFront(center, this.targets, ref this.targetCount, this.owner);
		if (this.data.OnScreenOnly)
		{
			this.RemoveOffscreenTargets();
		}
	}

	/// <summary>
	/// Same in-place removal pattern as RemoveDeadTargets, testing each unit's body position and
	/// size against the screen.
	/// </summary>
	private void RemoveOffscreenTargets()
	{
		for (int i = 0; i < this.targetCount; i++)
		{
			CharBase charBase = this.targets[i];
			if (!this.director.IsOnScreen(charBase.bodyTransform.position, charBase.bodySize))
			{
				BattleDirector.RemoveAt(this.targets, ref this.targetCount, i);
				i--;
			}
		}
	}

	/// <summary>
	/// Launches one pooled hit effect per living target from start, on node 0 when the owner hits
	/// at root and node 1 otherwise, facing set by the owner and target. The hit sound plays once
	/// if any effect launched.
	/// </summary>
	private void PlayHitEffects(int start = 0)
	{
		if (this.data.HitEffect != null)
		{
			int slot = start;
			bool played = false;
			for (int i = start; i < this.targetCount; i++)
			{
				string effectName = this.data.HitEffect;
				int node;
				if (this.owner.hitsAtRoot)
				{
					node = 0;
				}
				else
				{
					node = 1;
				}
				SimpleEffect simpleEffect = this.PrepareEffect(effectName, node, this.targets[i], ref slot, this.hitEffects, ref this.hitEffectCount, 0f, false);
				if (simpleEffect)
				{
					CharBase.SetEffectFacing(simpleEffect, this.owner, this.targets[i]);
					simpleEffect.Launch();
					played = true;
				}
			}
			if (played)
			{
				this.PlayAudio(4, false);
			}
		}
	}

	/// <summary>
	/// Works like PlayHitEffects, but a target flagged in skipTarget still uses a pool slot without
	/// a launch. Any launch sets secondEffectPlaying, which keeps RunAbility marked as running for
	/// power more seconds.
	/// </summary>
	private void PlaySecondEffects(int start = 0)
	{
		if (this.data.SecondEffect != null)
		{
			int slot = start;
			bool played = false;
			for (int i = start; i < this.targetCount; i++)
			{
				SimpleEffect simpleEffect = this.PrepareEffect(this.data.SecondEffect, this.data.SecondEffectNode, this.targets[i], ref slot, this.secondEffects, ref this.secondEffectCount, this.data.SecondEffectDuration, true);
				if (simpleEffect)
				{
					if (this.data.SecondEffectStatic)
					{
						simpleEffect.SetMoveMode(0);
					}
					if (!this.skipTarget[i])
					{
						simpleEffect.Launch();
						played = true;
						this.secondEffectPlaying = true;
					}
				}
			}
			if (played)
			{
				this.PlayAudio(5, false);
			}
		}
	}

	/// <summary>
	/// Only acts for periodic abilities; a guarding target gets no affect effect when the ability
	/// deals damage or drains HP.
	/// </summary>
	private void PlayAffectEffects(int start = 0)
	{
		if (this.data.AffectInterval > 0f)
		{
			if (this.data.AffectEffect != null)
			{
				int slot = start;
				bool played = false;
				for (int i = start; i < this.targetCount; i++)
				{
					SimpleEffect simpleEffect = this.PrepareEffect(this.data.AffectEffect, this.data.AffectEffectNode, this.targets[i], ref slot, this.affectEffects, ref this.affectEffectCount, 0f, true);
					if (simpleEffect)
					{
						bool hidden = this.suppressAffectEffect && this.targets[i].isGuarding;
						if (!hidden)
						{
							simpleEffect.Launch();
							played = true;
						}
					}
				}
				if (played)
				{
					this.PlayAudio(6, false);
				}
			}
		}
	}

	/// <summary>
	/// Returns null for a dead unit without using a slot. Otherwise it reuses pool[slot] when slot
	/// is below poolCount, or spawns a new effect at index poolCount and grows the pool, and slot
	/// then advances. With two pooled effects and three targets from slot 0, slots 0 and 1 are
	/// reused and a third effect is spawned into index 2. Node 7 is redirected to node 6, and a
	/// positive duration is applied.
	/// </summary>
	private SimpleEffect PrepareEffect(string effectName, int node, CharBase unit, ref int slot, SimpleEffect[] pool, ref int poolCount, float duration = 0f, bool watchOwner = true)
	{
		if (!unit.isAlive)
		{
			return null;
		}
		SimpleEffect simpleEffect = null;
		if (slot < poolCount)
		{
			simpleEffect = pool[slot];
		}
		else
		{
			simpleEffect = SimpleEffect.Spawn(effectName, null, null, null, null, 1, 0, 0);
			slot = poolCount;
			pool[slot] = simpleEffect;
			poolCount++;
			simpleEffect.watchForOwnerDie = watchOwner;
		}
		slot++;
		simpleEffect.SetOwner(unit);
		if (node == 7)
		{
			Asserter.Assert(false, "Wrong setting of attachNode");
			simpleEffect.SetOwnerTransform(unit.nodes[6]);
		}
		else
		{
			simpleEffect.SetOwnerTransform(unit.nodes[node]);
		}
		if (duration > 0f)
		{
			simpleEffect.SetDuration(duration);
		}
		return simpleEffect;
	}

	/// <summary>
	/// Runs once in Initialize, turning effect codes into flags and parsed id lists.
	/// </summary>
	private void ReadEffectFlags()
	{
		for (int i = 0; i < this.effectCount; i++)
		{
			int code = this.effectCodes[i];
			switch (code)
			{
			case AbilityDef.EffectCoolDownReset:
				this.resetsCoolDowns = true;
				break;
			case AbilityDef.EffectStun:
				this.capturesTarget = true;
				break;
			case AbilityDef.EffectFreeze:
				this.sealsTarget = true;
				break;
			case AbilityDef.EffectFear:
				this.bindsTarget = true;
				break;
			case AbilityDef.EffectAttractCertain:
				this.aggroIds = Ability.ParseIds(this.effectArgs[i]);
				break;
			case AbilityDef.EffectAnimation:
				this.channelArg = this.effectArgs[i];
				break;
			case AbilityDef.EffectSpawnEnemy:
				this.ParseSpawnGroups(this.effectArgs[i]);
				break;
			case AbilityDef.EffectSpawnAtkTar:
				this.spawnsTargetEnemy = true;
				break;
			case AbilityDef.EffectTeleport:
				this.despawnsSelf = true;
				break;
			case AbilityDef.EffectTeleOutOnly:
				this.despawnsTarget = true;
				break;
			}
			// This check runs for every code, as well as the switch above.
			if (code == AbilityDef.EffectHPRed || code == AbilityDef.EffectDamage || code == AbilityDef.EffectSuckHP)
			{
				this.suppressAffectEffect = true;
			}
		}
	}

	/// <summary>
	/// Runs each time the action completes, restoring repeatInterval and repeatCount from the
	/// effect values; the count truncates the value to an int.
	/// </summary>
	private void ReadEffectValues()
	{
		for (int i = 0; i < this.effectCount; i++)
		{
			int code = this.effectCodes[i];
			float value = this.effectValues[i];
			switch (code)
			{
			case AbilityDef.EffectTempValue0:
				this.repeatInterval = value;
				break;
			case AbilityDef.EffectNormalAtk:
				this.repeatCount = (int)value;
				break;
			}
		}
	}

	/// <summary>
	/// Groups are split by hyphens and ids within a group by commas, so a,b-c gives two groups,
	/// {a,b} and {c}. Only the first spawn code is parsed; a later one returns at once.
	/// </summary>
	private void ParseSpawnGroups(string text)
	{
		if (this.spawnGroups != null)
		{
			return;
		}
		string[] groups = text.Split(new string[] {"-"}, StringSplitOptions.RemoveEmptyEntries);
		this.spawnGroups = new int[groups.Length][];
		for (int i = 0; i < groups.Length; i++)
		{
			this.spawnGroups[i] = Ability.ParseIds(groups[i]);
		}
	}

	/// <summary>
	/// Maps each comma-separated unit key to its index in GameData.UnitIds. Empty entries are
	/// dropped, and a missing key triggers an assertion and stores -1.
	/// </summary>
	private static int[] ParseIds(string text)
	{
		string[] keys = text.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries);
		int[] ids = new int[keys.Length];
		GameData data = GameData.GetInstance();
		for (int i = 0; i < keys.Length; i++)
		{
			string key = keys[i];
			int index = Array.IndexOf<string>(data.UnitIds, key);
			Asserter.Assert(index != -1, null);
			ids[i] = index;
		}
		return ids;
	}

	/// <summary>
	/// Applies owner-side codes in list order, so the pet-id code must come before the summon code:
	/// summonId starts at 0 and changes only when the loop reaches that code. Owner buffs each take
	/// a style slot marked not harmful and lasting power seconds, and RefreshStats runs once after
	/// all codes.
	/// </summary>
	private void ApplySelfEffects()
	{
		int summonId = 0;
		for (int i = 0; i < this.effectCount; i++)
		{
			int code = this.effectCodes[i];
			float value = this.effectValues[i];
			bool addStyle = false;
			switch (code)
			{
			case AbilityDef.EffectOwDamSpreadRange:
			case AbilityDef.EffectOwDamSpreadDam:
			case AbilityDef.EffectOwDefRed:
			case AbilityDef.EffectOwnerHPRed:
				addStyle = true;
				break;
			// Starts a charge against the other side's list and lets it gather targets, setting
			// targetsCollected and waitsForChannel.
			case AbilityDef.EffectRunAndHit:
				if (this.owner.isPlayer)
				{
					this.owner.StartCharge(this, this.director.Enemies, this.director.DialogProgress, value, this.channelArg);
				}
				else
				{
					this.owner.StartCharge(this, this.director.Players, this.director.PlayerCount, value, this.channelArg);
				}
				this.waitsForChannel = true;
				this.targetsCollected = true;
				break;
			case AbilityDef.EffectOwnerChangeTar:
				this.owner.retargetRequested = true;
				break;
			case AbilityDef.EffectSetPetID:
				summonId = (int)value;
				break;
			case AbilityDef.EffectSummon:
				this.owner.ReleasePet();
				// The partner is placed at the flying effect's position, so the summon code reads
				// flyEffect.
				this.owner.partner = this.director.SummonPartner(this.owner, summonId, this.flyEffect.myTransform.position, value);
				break;
			case AbilityDef.EffectCDResetByName:
				this.owner.CoolDownAbility(this.effectArgs[i]);
				break;
			}
			if (addStyle)
			{
				StyleSettings style = this.NextStyleSlot(this.owner);
				if (style != null)
				{
					style.EffectKey = code;
					style.IsHarmful = false;
					style.Value = value;
					style.TimeLeft = this.power;
				}
			}
		}
		this.owner.RefreshStats();
	}

	/// <summary>
	/// Bosses resist abilities that carry freeze, fear or stun: such a target gets no effects at
	/// all and its second effect is not launched.
	/// </summary>
	private bool IsProtected(CharBase unit)
	{
		if (unit.isBoss) {
			if (this.sealsTarget || this.bindsTarget || this.capturesTarget)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Protected targets are only flagged in skipTarget. Each other living target from start gets
	/// one style slot per buff or debuff code, harmful when the ability targets enemies and lasting
	/// power seconds, and direct actions run at once. An overlay takes one more slot with key 999
	/// and the definition's tint, and stats are refreshed once per target.
	/// </summary>
	private void ApplyTargetEffects(int start = 0)
	{
		for (int i = start; i < this.targetCount; i++)
		{
			CharBase charBase = this.targets[i];
			if (!charBase.isAlive)
			{
				continue;
			}
			if (this.IsProtected(charBase))
			{
				this.skipTarget[i] = true;
			}
			else
			{
				StyleSettings style;
				for (int j = 0; j < this.effectCount; j++)
				{
					int code = this.effectCodes[j];
					float value = this.effectValues[j];
					bool addStyle = false;
					switch (code)
					{
					case AbilityDef.EffectCoolDownReset:
					case AbilityDef.EffectAtkAdd:
					case AbilityDef.EffectAtkRed:
					case AbilityDef.EffectAtkerAtkAdd:
					case AbilityDef.EffectAtkSpdAdd:
					case AbilityDef.EffectAtkSpdRed:
					case AbilityDef.EffectDefAdd:
					case AbilityDef.EffectDefRed:
					case AbilityDef.EffectHPRed:
					case AbilityDef.EffectAtkDefHPAdd:
					case AbilityDef.EffectCritAdd:
					case AbilityDef.EffectSpeedAdd:
					case AbilityDef.EffectSpeedRed:
					case AbilityDef.EffectFreeze:
					case AbilityDef.EffectInvul:
					case AbilityDef.EffectFear:
					case AbilityDef.EffectCannotBeSeen:
					case AbilityDef.EffectDamReflect:
					case AbilityDef.EffectCannotHeal:
					case AbilityDef.EffectHealPowerAdd:
						addStyle = true;
						break;
					// These two codes apply only to non-bosses or only to bosses.
					case AbilityDef.EffectHPRedNotBoss:
						if (!charBase.isBoss)
						{
							addStyle = true;
						}
						break;
					case AbilityDef.EffectHPRedBoss:
						if (charBase.isBoss)
						{
							addStyle = true;
						}
						break;
					case AbilityDef.EffectCancelCurrAtk:
						charBase.CancelAttack(false);
						break;
					case AbilityDef.EffectRemoveAllMvEff:
						charBase.EndBuff(AbilityDef.EffectSpeedRed);
						charBase.EndBuff(AbilityDef.EffectFreeze);
						break;
					// Stun can also flag the target in skipTarget when it cannot be knocked down.
					case AbilityDef.EffectStun:
						this.TryCapture(i, charBase, this.power, value);
						break;
					case AbilityDef.EffectPush:
						charBase.KnockBack(this.owner, value);
						break;
					case AbilityDef.EffectAllAtkMe:
						this.DrawAllEnemies();
						break;
					case AbilityDef.EffectAttRangeIS:
						if (charBase.isLinked)
						{
							this.DrawGroup(charBase);
						}
						break;
					case AbilityDef.EffectAttractCertain:
						this.DrawByIds(charBase);
						break;
					case AbilityDef.EffectSwitchSecondBody:
						// Reads data.Power directly rather than the public power field.
						charBase.StartCoroutine(charBase.SwapBodyMesh(this.effectArgs[j], this.data.Power));
						break;
					}
					if (addStyle)
					{
						style = this.NextStyleSlot(charBase);
						if (style != null)
						{
							style.EffectKey = code;
							style.IsHarmful = this.targetsEnemies;
							style.Value = value;
							style.TimeLeft = this.power;
						}
					}
				}
				if (this.data.HasOverlay)
				{
					style = this.NextStyleSlot(charBase);
					if (style != null)
					{
						style.EffectKey = 999;
						style.IsHarmful = this.targetsEnemies;
						style.Tint = this.data.OverlayTint;
						style.TimeLeft = this.power;
					}
				}
				charBase.RefreshStats();
			}
		}
	}

	/// <summary>
	/// Hands out the unit's next buff slot while fewer than 19 are used; a full list triggers an
	/// assertion and returns null, and the callers then skip that style.
	/// </summary>
	private StyleSettings NextStyleSlot(CharBase unit)
	{
		if (unit.buffCount < 19)
		{
			return unit.buffs[unit.buffCount++];
		}
		Asserter.Assert(false, "Adjust larger AE_Length");
		return null;
	}

	/// <summary>
	/// Runs every damage, drain and heal code against each living target from start.
	/// </summary>
	private void ApplyImpacts(int start = 0)
	{
		for (int i = start; i < this.targetCount; i++)
		{
			CharBase charBase = this.targets[i];
			if (!charBase.isAlive)
			{
				continue;
			}
			for (int j = 0; j < this.effectCount; j++)
			{
				switch (this.effectCodes[j])
				{
				case AbilityDef.EffectDamage:
					this.Strike(charBase, this.effectValues[j]);
					break;
				case AbilityDef.EffectSuckHP:
					this.DrainStrike(charBase, this.effectValues[j]);
					break;
				case AbilityDef.EffectHeal:
					this.HealByPercent(charBase, this.effectValues[j]);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Turns each living member of the Enemies list toward the owner, whichever side the owner is
	/// on; does nothing if the owner is gone or dead.
	/// </summary>
	private void DrawAllEnemies()
	{
		if (this.owner == null || !this.owner.isAlive)
		{
			return;
		}
		for (int i = 0; i < this.director.DialogProgress; i++)
		{
			Enemy enemy = this.director.Enemies[i];
			if (enemy.isAlive)
			{
				enemy.SetTarget(this.owner);
			}
		}
	}

	/// <summary>
	/// Turns the living members of group 2 on the side opposite the unit toward that unit.
	/// </summary>
	private void DrawGroup(CharBase unit)
	{
		CharBase[] group;
		int count;
		if (unit.isPlayer)
		{
			group = this.director.EnemyGroups[2];
			count = this.director.EnemyGroupSizes[2];
		}
		else
		{
			group = this.director.PlayerGroups[2];
			count = this.director.PlayerGroupSizes[2];
		}
		for (int i = 0; i < count; i++)
		{
			CharBase member = group[i];
			if (member.isAlive)
			{
				member.SetTarget(unit);
			}
		}
	}

	/// <summary>
	/// Turns living opponents of the unit whose profile unit id appears in aggroIds toward that
	/// unit.
	/// </summary>
	private void DrawByIds(CharBase unit)
	{
		CharBase[] group;
		int count;
		if (unit.isPlayer)
		{
			group = this.director.Enemies;
			count = this.director.DialogProgress;
		}
		else
		{
			group = this.director.Players;
			count = this.director.PlayerCount;
		}
		for (int i = 0; i < count; i++)
		{
			CharBase member = group[i];
			if (member.isAlive && Array.IndexOf<int>(this.aggroIds, member.profile.unitId) != -1)
			{
				member.SetTarget(unit);
			}
		}
	}

	/// <summary>
	/// Damage is the owner's attack power times GameUtil.Percent of the effect value.
	/// </summary>
	private void Strike(CharBase unit, float percent)
	{
		float amount = this.owner.attackPower * GameUtil.Percent(percent);
		unit.TakeDamage(amount, this.owner, true, false);
	}

	/// <summary>
	/// Deals the same damage as Strike and heals the owner for four times that amount.
	/// </summary>
	private void DrainStrike(CharBase unit, float percent)
	{
		float amount = this.owner.attackPower * GameUtil.Percent(percent);
		unit.TakeDamage(amount, this.owner, true, false);
		this.owner.Heal(amount * 4f, this.owner);
	}

	/// <summary>
	/// Heals a share of the target's own max health, scaled by GameUtil.Percent of the value.
	/// </summary>
	private void HealByPercent(CharBase unit, float percent)
	{
		float amount = unit.maxHealth * GameUtil.Percent(percent);
		unit.Heal(amount, this.owner);
	}

	/// <summary>
	/// Bosses and linked units cannot be knocked down and are flagged in skipTarget instead; others
	/// run KnockDown for the given duration, which ApplyTargetEffects passes as power.
	/// </summary>
	private void TryCapture(int index, CharBase unit, float duration, float value)
	{
		bool canCapture = false;
		if (!unit.isBoss && !unit.isLinked)
		{
			canCapture = true;
		}
		if (canCapture)
		{
			unit.StartCoroutine(unit.KnockDown(this.owner, duration, value));
		}
		else
		{
			this.skipTarget[index] = true;
		}
	}

	/// <summary>
	/// Counts timer up by frame time while the cooldown is active, not paused and not already
	/// ready; once timer reaches coolDown, StartCoolDown marks the ability ready.
	/// </summary>
	public void UpdateTimer()
	{
		if (!this.isPaused && !this.isInstantCast && this.cooldownActive)
		{
			if (this.timer < this.coolDown)
			{
				this.timer += Time.deltaTime;
			}
			else
			{
				this.StartCoolDown(true);
			}
		}
	}

	/// <summary>
	/// Flags the running coroutine and hides every phase effect and pooled effect. Second effects
	/// stay visible when the ability carries the stun code, and sounds are stopped only while sound
	/// is on.
	/// </summary>
	public void Cancel()
	{
		this.isCancelled = true;
		if (this.startEffect != null)
		{
			this.startEffect.Hide();
		}
		if (this.releaseEffect != null)
		{
			this.releaseEffect.Hide();
		}
		if (this.flyEffect != null)
		{
			this.flyEffect.Hide();
		}
		if (this.finishEffect != null)
		{
			this.finishEffect.Hide();
		}
		for (int i = 0; i < this.hitEffectCount; i++)
		{
			this.hitEffects[i].Hide();
		}
		if (!this.capturesTarget)
		{
			for (int i = 0; i < this.secondEffectCount; i++)
			{
				this.secondEffects[i].Hide();
			}
		}
		for (int i = 0; i < this.affectEffectCount; i++)
		{
			this.affectEffects[i].Hide();
		}
		if (this.gameData.IsSoundOn)
		{
			for (int i = 0; i < 7; i++)
			{
				this.StopAudio(i);
			}
		}
	}

	/// <summary>
	/// Calls Dismiss(false) on every phase effect and every pooled effect created so far.
	/// </summary>
	public void Resume()
	{
		if (this.startEffect != null)
		{
			this.startEffect.Dismiss(false);
		}
		if (this.releaseEffect != null)
		{
			this.releaseEffect.Dismiss(false);
		}
		if (this.flyEffect != null)
		{
			this.flyEffect.Dismiss(false);
		}
		if (this.finishEffect != null)
		{
			this.finishEffect.Dismiss(false);
		}
		for (int i = 0; i < this.hitEffectCount; i++)
		{
			this.hitEffects[i].Dismiss(false);
		}
		for (int i = 0; i < this.secondEffectCount; i++)
		{
			this.secondEffects[i].Dismiss(false);
		}
		for (int i = 0; i < this.affectEffectCount; i++)
		{
			this.affectEffects[i].Dismiss(false);
		}
	}

	/// <summary>
	/// Index follows the sound slots set in Initialize; nothing plays while sound is off.
	/// </summary>
	public void PlayAudio(int index, bool loop = false)
	{
		if (!this.gameData.IsSoundOn)
		{
			return;
		}
		GameUtil.PlayClip(this.audioSources, index, loop);
	}

	public void StopAudio(int index)
	{
		if (!this.gameData.IsSoundOn)
		{
			return;
		}
		GameUtil.StopSound(this.audioSources, index);
	}
}
