/*
 * A boss that splits into smoke copies. When the original's BeginAction runs, it hands itself back
 * to the host and waits for a single player. If still alive it then takes one corner post and
 * spawns three copies, with health scaled to its own, at the other posts. Any later health change
 * to the original, or its death on the server, kills the copies; a copy that dies fires chaos once
 * before finishing its death.
 */
using System;
using System.Collections;
using App.Effects;
using UnityEngine;

public class EvilChief : Boss
{
	private const int chaosOrder = 0;

	private const int position = 1;

	private const int minions = 2;

	private const int speed = 3;

	private const string serviceId = "ECC";

	private Ability chaos;

	private Ability wall;

	private Ability minion;

	private Ability speedAbility;

	private int[] mapField;

	private int sceneIndex;

	private EvilChief[] backups;

	private bool smokeMode;

	private bool heroChief;

	private bool endChief;

	public override void Initialize(CharacterConfig config)
	{
		keepAbilitiesOnDeath = true;
		// The unit index is looked up before base.Initialize and is later passed to SpawnUnit to
		// create the copies.
		sceneIndex = Array.IndexOf(catalog.UnitIds, "ECC");
		Asserter.Assert(sceneIndex != -1, null);
		base.Initialize(config);
		chaos = all[0];
		wall = all[1];
		minion = all[2];
		speedAbility = all[3];
		abilities = new Ability[1];
		abilities[0] = wall;
		mainAbility = chaos;
		primaryIndex = 0;
		InitializeAbilities();
		// Holds the four post indices that SmokepostPosition accepts; shuffled each time smoke
		// mode starts.
		mapField = GameUtil.CreateSequence(4, 0);
	}

	protected override void Decide()
	{
		if (!smokeMode)
		{
			TryPrimaryAbility();
			TryNextAbility();
		}
		base.Decide();
	}

	private IEnumerator SmokeMode()
	{
		do
		{
			yield return new WaitForSeconds(0.5f);
		}
		while (host.playerCount != 1);
		if (health > 0f)
		{
			backups = new EvilChief[3];
			SetTarget(null);
			SetAbilityCD();
			SetShielded(true);
			GameUtil.Shuffle(mapField);
			// The original takes the entry after the three copy entries, mapField[3].
			cachedTransform.localPosition = SmokepostPosition(mapField[backups.Length]);
			StartCoroutine(RandomMoveRoutine());
			// Copies start at the same fraction of health; at 40% each copy gets 40% of its own
			// maxHealth.
			float diff = health / maxHealth;
			for (int i = 0; i < backups.Length; i++)
			{
				EvilChief evilChief = host.SpawnUnit(sceneIndex, 7, SmokepostPosition(mapField[i])) as EvilChief;
				if (evilChief == null)
				{
					// A failed spawn stops the loop and leaves the rest of backups null, which
					// ReleaseMinions skips.
					break;
				}
				evilChief.heroChief = true;
				evilChief.SetAbilityCD();
				evilChief.SetHp(evilChief.maxHealth * diff);
				backups[i] = evilChief;
			}
		}
	}

	/// <summary>
	/// While smokeMode is true, Decide skips the rotation and only runs base.Decide.
	/// </summary>
	private void SmokeActivation(bool activate)
	{
		mainAbility.isSelectable = activate;
		minion.isSelectable = activate;
		smokeMode = activate;
	}

	private void SetAbilityCD()
	{
		SmokeActivation(activate: true);
		// Each chief gets its own random delay of 0 to 0.5 s before acting.
		actionTimer = UnityEngine.Random.Range(0f, 0.5f);
		speedAbility.ResetCoolDown(true);
	}

	public override void ChangeHp(float delta, bool isDamage = true, bool rangedDamage = true)
	{
		base.ChangeHp(delta, isDamage, rangedDamage);
		if (heroChief)
		{
			// A copy reacts only to its first drop to zero health: it runs chaos with
			// despawnsTarget set, and BeginAction later finishes its death.
			if (health > 0f || endChief)
			{
				return;
			}
			endChief = true;
			engaged = true;
			CancelAbilities();
			chaos.isSelectable = false;
			chaos.despawnsTarget = true;
			chaos.StartCoolDown(true);
			StartCoroutine(chaos.RunAbility());
		}
		else if (!chaos.despawnsTarget)
		{
			// The first drop below 70% health turns on despawnsTarget and restarts the rotation at
			// slot 0; with despawnsTarget already set, health changes only act on the copies once
			// they exist.
			if (health / maxHealth < 0.7f)
			{
				chaos.despawnsTarget = true;
				abilityIndex = 0;
			}
		}
		else if (backups != null)
		{
			ReleaseMinions();
			SmokeActivation(activate: false);
		}
	}

	public override void SetShielded(bool shielded)
	{
		base.SetShielded(shielded);
	}

	public override void BeginAction()
	{
		if (heroChief)
		{
			FinishDeath();
		}
		else
		{
			host.ReturnUnit(this);
			StartCoroutine(SmokeMode());
		}
	}

	public override void UpdateCooldown()
	{
		if (health <= 0f)
		{
			if (hasAuthority)
			{
				chaos.Cancel();
				ReleaseMinions();
			}
		}
		base.UpdateCooldown();
	}

	protected void ReleaseMinions()
	{
		if (backups != null)
		{
			for (int i = 0; i < backups.Length; i++)
			{
				EvilChief evilChief = backups[i];
				if (evilChief != null)
				{
					// Damage of twice the copy's current health takes it below zero.
					evilChief.ChangeHp(-backups[i].health * 2f, true, true);
				}
			}
			backups = null;
		}
	}

	private Vector3 SmokepostPosition(int index)
	{
		float x;
		float z;
		switch (index)
		{
		case 0:
			x = -host.arenaHalfWidth + distanceToWall;
			// Posts 0 and 1 are the near corners, pulled 3.5 × distanceToWall in from arenaNearZ;
			// posts 2 and 3 are the far corners.
			z = host.arenaNearZ - 3.5f * distanceToWall;
			break;
		case 1:
			x = host.arenaHalfWidth - distanceToWall;
			z = host.arenaNearZ - 3.5f * distanceToWall;
			break;
		case 2:
			x = -host.arenaHalfWidth + distanceToWall;
			z = host.arenaFarZ + distanceToWall;
			break;
		case 3:
			x = host.arenaHalfWidth - distanceToWall;
			z = host.arenaFarZ + distanceToWall;
			break;
		default:
			Asserter.Assert(false, null);
			x = 0f;
			z = 0f;
			break;
		}
		return new Vector3(x, 0f, z);
	}
}
