using UnityEngine;

public class Pet : CharBase
{
	public float		cooldown = 0f;
	//
	public override void Initialize()
	{
		hasHpGauge = true;
		forceInvincible = true;
		//
		base.Initialize();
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
