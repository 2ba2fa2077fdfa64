/*
 * Opens with the portal, which sits at primaryIndex 0 and fires while its tickCount is -1, then
 * rotates portal and mortar, paced by the cage ability. A server-side portal use makes the cage
 * selectable and holds her in place until at most one player remains. hasRoutine makes the final
 * scene start PlayDeathEffects.
 */
using App.Effects;
using UnityEngine;

public class Lilia : Boss
{
	private const int cage = 0;

	private const int heal = 1;

	private const int mortar = 2;

	private Ability idolBack;

	private Ability portalAbility;

	private Ability mortarAbility;

	private bool portalUpdateState;

	public override void Initialize(CharacterConfig config)
	{
		base.Initialize(config);
		idolBack = all[0];
		portalAbility = all[1];
		mortarAbility = all[2];
		portalAbility.spawnsAtSelf = true;
		abilities = new Ability[2];
		abilities[0] = portalAbility;
		abilities[1] = mortarAbility;
		mainAbility = idolBack;
		primaryIndex = 0;
		InitializeAbilities();
		hasRoutine = true;
	}

	protected override void Decide()
	{
		TryPrimaryAbility();
		bool reset = TryNextAbility();
		if (portalUpdateState && host.playerCount <= 1)
		{
			portalUpdateState = false;
			mainAbility.isSelectable = false;
			holdPosition = false;
		}
		base.Decide();
	}

	public override void OnAbilityUsed(Ability active)
	{
		// Only the server reacts, and only to the portal ability.
		if (hasAuthority && active == portalAbility)
		{
			portalUpdateState = true;
			mainAbility.isSelectable = true;
			holdPosition = true;
		}
	}
}
