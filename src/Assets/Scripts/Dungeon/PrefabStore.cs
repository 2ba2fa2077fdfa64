/*
 * Loads interface and effect prefabs from Resources once, when constructed, and keeps the enemy HP
 * bar texture and each prefab's transform in public fields for other code to read.
 */
using UnityEngine;

namespace App.Effects
{
public sealed class PrefabStore : CanObfusFull {

	public const string InterfacePathPrefix = "Interface/";
	public const string EffectPathPrefix = "Effects/";

	public Texture enemyHPBarTex;
	public Transform handTrans;
	public Transform moveToTrans;
	public Transform upHandTrans;
	public Transform characterDropTrans;
	public Transform stopMotionTrans;

	public PrefabStore()
	{
		// A missing or non-texture asset leaves this field null without throwing.
		enemyHPBarTex = Resources.Load(InterfacePathPrefix + "EnemyHPBar") as Texture;
		handTrans = LoadTransform(InterfacePathPrefix + "Hand");
		moveToTrans = LoadTransform(InterfacePathPrefix + "MoveTo");
		upHandTrans = LoadTransform(InterfacePathPrefix + "UpHand");
		characterDropTrans = LoadTransform(EffectPathPrefix + "CharacterDrop_PF");
		stopMotionTrans = LoadTransform(EffectPathPrefix + "StopMotion_PF");
	}

	/// <summary>
	/// Returns the prefab's transform; when the path finds no GameObject, the cast gives null and
	/// reading transform throws, so construction fails.
	/// </summary>
	private static Transform LoadTransform(string path)
	{
		GameObject prefab = Resources.Load(path) as GameObject;
		return prefab.transform;
	}
}
}
