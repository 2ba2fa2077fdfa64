/*
 * Rotates only freezeRay, paced by NRGBall's ticks, while the host is not in combat. Once NRGBall
 * has ticked twice, the boss starts walking to a corner and keeps being sent there while more than
 * one player is present, as long as it is not casting (or is casting the third ability) and is not
 * already walking.
 */
using App.Effects;
using UnityEngine;

public class DrKnox : Boss
{
	private const int energyBall = 0;

	private const int freezeBeam = 1;

	private const int templatesBeam = 2;

	private Ability NRGBall;

	private Ability freezeRay;

	private bool templatesRunning;

	public override void Initialize(CharacterConfig config)
	{
		base.Initialize(config);
		IsWaiting = true;
		NRGBall = all[0];
		freezeRay = all[1];
		all[2].canUse = true;
		animations[idleAnimation].blendMode = AnimationBlendMode.Additive;
		abilities = new Ability[1];
		abilities[0] = freezeRay;
		mainAbility = NRGBall;
		InitializeAbilities();
	}

	protected override void Decide()
	{
		if (host.combat)
		{
			base.Decide();
			return;
		}
		// With several players freezeRay counts as repeating, so TryNextAbility skips it.
		freezeRay.isRepeating = host.playerCount > 1;
		bool reset = TryNextAbility();
		if (!templatesRunning && NRGBall.tickCount >= 2)
		{
			templatesRunning = true;
			TemplatesSummon();
		}
		if (templatesRunning && host.playerCount > 1 && (!isCasting || currentAbility == all[templatesBeam]) && !IsForcedInWalkingState(true))
		{
			TemplatesSummon();
		}
	}

	/// <summary>
	/// Server and client pick opposite corners. With arenaHalfWidth 10 and distanceToWall 1, the
	/// server goes to (-9, 0, arenaFarZ+1) and a client to (9, 0, arenaNearZ-1).
	/// </summary>
	private void TemplatesSummon()
	{
		float x;
		if (GameUtil.IsServer())
		{
			x = -host.arenaHalfWidth + distanceToWall;
		}
		else
		{
			x = host.arenaHalfWidth - distanceToWall;
		}
		float z;
		if (GameUtil.IsServer())
		{
			z = host.arenaFarZ + distanceToWall;
		}
		else
		{
			z = host.arenaNearZ - distanceToWall;
		}
		Vector3 position = new Vector3(x, 0f, z);
		MoveToPosition(ref position, false);
	}
}
