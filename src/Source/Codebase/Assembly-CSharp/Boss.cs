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

	public override void Initialize(CharacterConfig config)
	{
		base.Initialize(config);
		neverActive = true;
		engaged = false;
		CharacterPreset preset = config as CharacterPreset;
		if (preset.PresetName != null)
		{
			BeginEncounter(preset.PresetName, preset.PresetOffset);
		}
	}

	protected void BeginEncounter(string id, Vector3 position)
	{
		engaged = true;
		isActivated = false;
		spawnPoint = position;
		bossId = id;
		CharacterView.Preload(bossId);
	}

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
			mainAbilityState = mainAbility.tickCount;
		}
	}

	public override void UpdateCooldown()
	{
		base.UpdateCooldown();
		if (!(health <= 0f))
		{
			return;
		}
		if (stunState == 4)
		{
			if (IsForcedInWalkingState(true))
			{
				return;
			}
			stunState = 0;
		}
		if (!introStart)
		{
			if (!engaged)
			{
				return;
			}
			if (bossId != null)
			{
				if (!introNoCam)
				{
					introNoCam = true;
					FastBossMove(ref spawnPoint, true);
				}
				else if (!introCam)
				{
					if (stunState == 0)
					{
						introCam = true;
						CrossFadeAnimation("walk");
						PlayAnimation(deathAnimation);
						introT = animations[deathAnimation].length;
						if (hasRoutine)
						{
							StartCoroutine(IntroCo());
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
					Disable();
					host.FinishBossCutscene(this, bossId);
				}
			}
			if (isActivated && !introStart)
			{
				introStart = true;
				StartIntroAnimation();
			}
			return;
		}
		UpdateMovement();
		if (host.IsActivePlayerNearby(cachedTransform.position, distanceToWall * 1.5f))
		{
			ReachTarget();
		}
	}

	protected bool TryStartAbility(Ability ability)
	{
		if (!attackMode && ability.isInstantCast && host.CanAct(this))
		{
			host.runner.StartCoroutine(host.IdolEventSequence(ability.stepCount, this));
			return true;
		}
		return false;
	}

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

	public void Activate()
	{
		isActivated = true;
	}
}
