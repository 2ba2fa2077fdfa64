using UnityEngine;
using System.Collections;

public class Pet : CharBase
{
	public float		cooldown = 0f;
	private bool		hasHpGauge { get { return isPet; } set { isPet = value; } }
	private bool		forceInvincible { get { return isImmortal; } set { isImmortal = value; } }
	//
	public override void Initialize()
	{
		hasHpGauge = true;
		forceInvincible = true;
		//
		base.Initialize();
		DEAD_RENDERER = null;	// a pet has no dead mesh to swap to when it dies
	}
	//
	public void SetFollow(bool follow)
	{
		SetFollowSpeed(follow);
	}
	//
	private IEnumerator deathResponse()
	{
		return Die();
	}
	//
	public override void UpdateCooldown()
	{
		cooldown -= Time.deltaTime;
		if (cooldown <= 0f && meAlive)
		{
			StartCoroutine(deathResponse());
		}
		base.UpdateCooldown();
	}
}
