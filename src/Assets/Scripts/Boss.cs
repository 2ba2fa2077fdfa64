/*
 * Runs a boss's ability rotation and the scene it plays once its health is spent. A subclass fills
 * abilities, mainAbility and optionally primaryIndex, then calls InitializeAbilities. Its Decide
 * then calls TryPrimaryAbility and TryNextAbility, and the rotation only advances after
 * mainAbility's tickCount has moved. The final scene is a state machine in UpdateCooldown, kept in
 * the intro flags and introT. It takes one step per call and needs engaged set by BeginEncounter
 * and, to leave, a call to Activate.
 */
using System.Collections;
using App.Effects;
using UnityEngine;

public class Boss : Enemy
{
	protected string deathAnimation = "die";

	protected bool hasRoutine;

	protected bool isActivated;

	private bool introCam;

	protected Vector3 spawnPoint;

	private bool introNoCam;

	protected string bossId;

	private bool introStart;

	private bool introFinished;

	private float introT;

	protected Ability mainAbility;

	protected int abilityIndex;

	protected int mainAbilityState;

	protected Ability[] abilities;

	protected int abilityCount;

	protected int primaryIndex = -1;

	protected bool engaged;

	public override void Initialize(CharacterConfig config)
	{
		base.Initialize(config);
		skipDeathAnim = true;
		engaged = false;
		// engaged only becomes true when the preset names a boss; otherwise UpdateCooldown returns
		// before any part of the final scene runs.
		CharacterPreset preset = config as CharacterPreset;
		if (preset.BossId != null)
		{
			BeginEncounter(preset.BossId, preset.BossPosition);
		}
	}

	/// <summary>
	/// isActivated is cleared here, so the boss only runs off after a later Activate call, not
	/// straight after the scene.
	/// </summary>
	protected void BeginEncounter(string id, Vector3 position)
	{
		engaged = true;
		isActivated = false;
		spawnPoint = position;
		bossId = id;
		CharacterView.Preload(bossId);
	}

	/// <summary>
	/// Must run after the subclass has assigned abilities, mainAbility and primaryIndex. A primary
	/// ability's tickCount of -1 is what TryPrimaryAbility waits for, and the rotation starts just
	/// after it: with primaryIndex 0 and two abilities, abilityIndex becomes 1, and with one
	/// ability, (0+1)%1 = 0.
	/// </summary>
	protected void InitializeAbilities()
	{
		if (abilities != null)
		{
			for (int i = 0; i < abilities.Length; i++)
			{
				if (abilities[i] != null)
				{
					abilities[i].isSelectable = true;
				}
			}
			abilityCount = abilities.Length;
		}
		if (primaryIndex != -1)
		{
			abilities[primaryIndex].tickCount = -1;
			abilityIndex = (primaryIndex + 1) % abilities.Length;
		}
		if (mainAbility != null)
		{
			// Snapshot of the main ability's tick count, so the first TryNextAbility does nothing
			// until that ability has ticked once.
			mainAbilityState = mainAbility.tickCount;
		}
	}

	public override void UpdateCooldown()
	{
		base.UpdateCooldown();
		if (health > 0f)
		{
			return;
		}
		// State 4 is a forced walk; the scene waits until MoveToTarget reports arrival, then drops
		// back to state 0.
		if (state == 4)
		{
			if (IsForcedInWalkingState(true))
			{
				return;
			}
			state = 0;
		}
		if (!introStart)
		{
			if (!engaged)
			{
				return;
			}
			// Each call takes one step: first send the boss to spawnPoint, then, once state is 0
			// again, play walk and the death clip and set introT to its length, then count introT
			// down, then finish the cutscene once a single player remains.
			if (bossId != null)
			{
				if (!introNoCam)
				{
					introNoCam = true;
					MoveToPosition(ref spawnPoint, true);
				}
				else if (!introCam)
				{
					if (state == 0)
					{
						introCam = true;
						CrossFadeAnim("walk");
						PlayAnim(deathAnimation);
						introT = animations[deathAnimation].length;
						if (hasRoutine)
						{
							StartCoroutine(PlayDeathEffects());
						}
					}
				}
				else if (introT > 0f)
				{
					introT -= Time.deltaTime;
				}
				else if (!introFinished && host.playerCount == 1)
				{
					introFinished = true;
					CancelAbilities();
					host.FinishBossCutscene(this, bossId);
				}
			}
			// This check runs whether or not a boss id was set, so Activate alone is enough to
			// make a boss run off.
			if (isActivated && !introStart)
			{
				introStart = true;
				RunAway();
			}
			return;
		}
		// After RunAway the boss is pushed each call and removed once an active player is within
		// 1.5 × distanceToWall; for example, with a distanceToWall of 2 that is 3 units.
		UpdatePush();
		if (host.IsActivePlayerNearby(cachedTransform.position, distanceToWall * 1.5f))
		{
			Remove();
		}
	}

	/// <summary>
	/// The ability is not run here: success starts the host's IdolEventSequence with the ability's
	/// stepCount on the host runner, and it happens only when the boss is not casting, the ability
	/// is instant cast and the host lets this unit act.
	/// </summary>
	protected bool TryStartAbility(Ability ability)
	{
		if (!isCasting && ability.isInstantCast && host.CanAct(this))
		{
			host.runner.StartCoroutine(host.IdolEventSequence(ability.stepCount, this));
			return true;
		}
		return false;
	}

	/// <summary>
	/// Writes canUse straight into isPaused of every non-null ability except the one passed.
	/// </summary>
	protected void SetAbilitiesBlocked(bool canUse, Ability except = null)
	{
		Ability[] array = abilities;
		foreach (Ability ability in array)
		{
			if (ability != null && except != ability)
			{
				ability.isPaused = canUse;
			}
		}
	}

	protected void TryPrimaryAbility()
	{
		if (abilities[primaryIndex].tickCount == -1)
		{
			TryStartAbility(abilities[primaryIndex]);
		}
	}

	/// <summary>
	/// Only one rotation step is allowed per tick of mainAbility. A repeating ability is skipped
	/// with no state change, so the same slot is tried again after the next tick. On success every
	/// ability gets isPaused false, the index wraps (count 2, index 1 → 0) and the new tick count
	/// is recorded.
	/// </summary>
	protected bool TryNextAbility()
	{
		if (mainAbilityState != mainAbility.tickCount)
		{
			Ability ability = abilities[abilityIndex];
			bool result = false;
			if (!ability.isRepeating)
			{
				ability.StartCoolDown(true);
				if (ability.CanStart() && TryStartAbility(ability))
				{
					result = true;
				}
				else
				{
					SetAbilitiesBlocked(canUse: true, ability);
				}
			}
			if (result)
			{
				SetAbilitiesBlocked(canUse: false);
				abilityIndex++;
				abilityIndex %= abilityCount;
				mainAbilityState = mainAbility.tickCount;
			}
			return result;
		}
		return false;
	}

	/// <summary>
	/// Lets UpdateCooldown call RunAway once the final scene's earlier steps are done.
	/// </summary>
	public void Activate()
	{
		isActivated = true;
	}

	// The names the bosses use for members of CharBase. Once its health is spent (UpdateCooldown) a boss plays its last
	// scene: Die stops after OnDeath (skipDeathAnim), it walks to its spot, plays its death, and when the scene is over it
	// runs off (RunAway, UpdatePush) and leaves the battle once out of the field (Remove).
	protected BattleDirector host { get { return director; } }
	protected GameData catalog { get { return gameData; } }
	protected float health { get { return hp; } }
	protected Animation animations { get { return ANIMATION; } }
	protected string idleAnimation { get { return IDLE_ANIM; } }
	protected float distanceToWall { get { return factorRadius; } }
	protected bool hasAuthority { get { return GameUtil.IsServer(); } }
	protected bool holdPosition { get { return holding; } set { holding = value; } }
	protected float actionTimer { get { return attackDelay; } set { attackDelay = value; } }

	// true while the boss still walks to the spot it was sent to (MoveToPosition: 1, or 4 when forced)
	protected bool IsForcedInWalkingState(bool animate)
	{
		return (state == 1 || state == 4) && MoveToTarget(animate);
	}
}
