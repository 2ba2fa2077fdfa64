using UnityEngine;
using System.Collections;
using App.Effects;

public class StopMotionEffect : SimpleEffect
{
	private AnimationState		myAnimState;
	private float				directorSpeed;
	private float				playTime;
	private float				stampTime;
	//
	public bool					isPlaying;
	//
	private	AnimationState		extraPlayAnim;
	private	float				extraPlayAnimDuration;
	private	bool				extraPlayAnim_ended = false;
	private bool				extraPlayAnimControlled_ended = false;
	//
	public override void Awake()
	{
		base.Awake();
		//
		Asserter.Assert(!playThreeAnimation, null);
		myAnimState = myAnimation[defaultAnimName];
	}
	//
	public void LaunchAt( Vector3 p )
	{
		SetLaunchPosition(p);
		Begin( null, null, 1f );
		//
		StartCoroutine(setFree());
	}
	private IEnumerator setFree()
	{
		while ( AdvanceMotion() )
		{
			yield return new WaitForSeconds(0.15f);
		}
		//
		useThisLaunchPosSet = false;
	}
	//
	public void Begin(CharBase attackingChar,
			AnimationState attackerAttackAnim, float directSpeed)
	{
		if (attackingChar != null)
		{
			SetOwner(attackingChar);
			SetOwnerTransform(attackingChar.cachedNode);
			PlaceAtLaunch();
		}
		//
		Asserter.Assert( directSpeed > 0, null );
		directorSpeed = directSpeed;
		playTime = 0f;
		stampTime = Time.realtimeSinceStartup;
		//
		myAnimState.weight = 1f;
		myAnimState.normalizedTime = 0f;
		myAnimState.enabled = true;
		//
		Show();
		SetRenderersAlpha(1f);
		//
		isPlaying = true;
		//
		extraPlayAnim = attackerAttackAnim;
		extraPlayAnim_ended = false;
		//
		if (attackerAttackAnim != null)
		{
			extraPlayAnimDuration = attackerAttackAnim.length;
			//
			extraPlayAnimControlled_ended = false;
			//
			attackerAttackAnim.weight = 1f;
			attackerAttackAnim.normalizedTime = 0f;
			attackerAttackAnim.enabled = true;
		}
		else
		{
			extraPlayAnimControlled_ended = true;
		}
	}
	//
	public bool AdvanceMotion()
	{
		playTime += (Time.realtimeSinceStartup - stampTime) * directorSpeed;
		stampTime = Time.realtimeSinceStartup;
		//
		float		playerRatio;
		if ( !extraPlayAnim_ended )
		{
			playerRatio = playTime / defaultAnimDuration;
			if (playerRatio >= 1f)
			{
				extraPlayAnim_ended = true;
				playerRatio = 1f;
				//
				myAnimState.enabled = false;
				Hide();
			}
			//
			myAnimState.normalizedTime = playerRatio;
			SyncMaterialAlpha();
		}
		//
		if ( !extraPlayAnimControlled_ended )
		{
			playerRatio = playTime / extraPlayAnim.length;
			extraPlayAnim.normalizedTime = playerRatio;
			//
			if ( playTime >= extraPlayAnimDuration )
			{
				extraPlayAnimControlled_ended = true;
			}
		}
		//
		if (extraPlayAnim_ended && extraPlayAnimControlled_ended)
		{
			isPlaying = false;
			return false;
		}
		//
		return true;
	}
	//
	public bool IsRunning()
	{
		return AdvanceMotion();
	}
}
