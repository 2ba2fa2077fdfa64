/*
 * Enemy character built from a CharacterPreset: it loads its abilities and optional effects,
 * scales its stats, and places itself on the field according to its spawn type. The spawn code
 * picks one of three arrivals: a walk in from an edge, a drop animation, or a teleport-in flash.
 * While a drop or teleport arrival runs, holding and isUntargetable stay set, and a coroutine
 * clears them when it ends. The position helpers keep X inside plus or minus PlayerSpacing and Z
 * between EnemySpacing and CameraHeight, each inset by factorRadius.
 */
using System;
using UnityEngine;
using App.Effects;
using System.Collections;

public class Enemy : CharBaseWithAbility {
  public int EnemyKind;
  public float SpeedScale;
  public bool IsWaiting;
  public Enemy()
  {
    this.SpeedScale = 1f;
  }
  /// <summary>
  /// config must be a CharacterPreset. The "as" cast yields null for any other type, and reading
  /// SpawnType then throws.
  /// </summary>
  public override void Initialize(CharacterConfig config) {
    base.Initialize(config);
    CharacterPreset preset = config as CharacterPreset;
    this.EnemyKind = preset.SpawnType;
    if (this.randomRetarget) {
      this.ResetRetargetThreshold();
    }
    // Only spawn type 3 loads the teleport effect here.
    if (this.EnemyKind == 3) {
      this.LoadTeleportEffect();
    }
    if (preset.DeathEffectName != null) {
      this.deathEffect = SimpleEffect.Spawn(preset.DeathEffectName, null, null, null, null, 0, 0, 0);
    }
		// Allocates 30 slots for runtime abilities and for registered passives before
		// ApplyAbilityList fills them. The enemy ability table is passed as the definitions, and
		// no icon is loaded.
		all = new Ability[30];
		abilityDefs = new AbilityDef[30];
    ApplyAbilityList(preset.AbilityIds, gameData.EnemyAbilities, preset.AbilityEnabled, preset.AbilityEnabled, null);
  }
  /// <summary>
  /// Scales after the base reset, so the factor applies once per reset. With the default of 1,
  /// attack and maxHp are unchanged.
  /// </summary>
  protected override void ResetStats() {
    base.ResetStats();
    this.attack *= this.SpeedScale;
      this.maxHp *= this.SpeedScale;
  }
  /// <summary>
  /// With a PlayerSpacing of 5 and a factorRadius of 0.5, this gives a value between -4.5 and 4.5.
  /// </summary>
  private float RandomX() {
    return UnityEngine.Random.Range(-this.director.PlayerSpacing + this.factorRadius, this.director.PlayerSpacing - this.factorRadius);
  }
  /// <summary>
  /// Two fifths of the inset half-width doubled. With the same numbers, (5 - 0.5) * 2 / 5 = 1.8.
  /// </summary>
  private float SideRange() {
    return (this.director.PlayerSpacing - this.factorRadius) * 2f / 5f;
  }
  /// <summary>
  /// The band runs from the left inset edge inward by SideRange: -4.5 to -2.7 in that example.
  /// RandomRightX mirrors it at 2.7 to 4.5.
  /// </summary>
  private float RandomLeftX() {
    float min = -this.director.PlayerSpacing + this.factorRadius;
    float max = min + this.SideRange();
    return UnityEngine.Random.Range(min, max);
  }
  private float RandomRightX() {
    float max = this.director.PlayerSpacing - this.factorRadius;
    float min = max - this.SideRange();
    return UnityEngine.Random.Range(min, max);
  }
  private float RandomZ() {
    return UnityEngine.Random.Range(this.director.EnemySpacing + this.factorRadius, this.director.CameraHeight - this.factorRadius);
  }
  /// <summary>
  /// Checks a candidate Z against enemies that are active and still approaching, rejecting it when
  /// it lies within 0.6 of one of them. Only the first DialogProgress entries of director.Enemies
  /// are checked.
  /// </summary>
  private float FindFreeZ() {
    float z = this.RandomZ();
    // After six rejected checks, the seventh draw is returned without being checked.
    for (int attempt = 0; attempt < 6; attempt++) {
      bool isFree = true;
      for (int i = 0; i < this.director.DialogProgress; i++) {
        Enemy other = this.director.Enemies[i];
        if (other.ACTIVE && other.approaching) {
          float distance = Mathf.Abs(other.aligned.position.z - z);
          if (distance < 0.6f) {
            isFree = false;
            break;
          }
        }
      }
      if (isFree) {
        return z;
      }
      z = this.RandomZ();
    }
    return z;
  }
  /// <summary>
  /// Sets approaching first, so enemies spawned after this one avoid its Z in FindFreeZ. Type 2
  /// becomes 0 or 1 by coin flip before the switch.
  /// </summary>
  public void Spawn() {
    this.approaching = true;
    int kind = this.EnemyKind;
    if (this.EnemyKind == 2) {
      if (GameUtil.FlipCoin()) {
        kind = 0;
      }
      else {
        kind = 1;
      }
    }
    bool faceRandom = false;
    switch (kind) {
      case 0:
        // Starts just beyond the left edge of the field, at -PlayerSpacing - factorRadius, facing
        // right, and then walks in. Type 1 mirrors this on the right.
        this.aligned.localPosition = new UnityEngine.Vector3(-this.director.PlayerSpacing - this.factorRadius, 0f, this.FindFreeZ());
        this.FaceRight();
        this.WalkIn();
        break;
      case 1:
        this.aligned.localPosition = new UnityEngine.Vector3(this.director.PlayerSpacing + this.factorRadius, 0f, this.FindFreeZ());
        this.FaceLeft();
        this.WalkIn();
        break;
      // The drop coroutine sets holding and isUntargetable itself. It runs until its first yield
      // before the switch ends, so the random facing below is set after the drop has begun.
      case 4:
        faceRandom = true;
        base.StartCoroutine(this.DropInRoutine());
        break;
      // Stays held and untargetable until RandomMoveRoutine clears both flags.
      case 3: {
        this.holding = true;
        this.isUntargetable = true;
        base.StartCoroutine(this.DropAnimRoutine());
        break;
                     }
      // Type 5 keeps its current position and only turns to face left.
      case 5:
        this.FaceLeft();
        break;
      // Type 6 walks to a random point only when SearchTarget leaves no target.
      case 6: {
        faceRandom = true;
        this.SearchTarget();
        if (this.target == null) {
          UnityEngine.Vector3 target = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
          this.MoveToPosition(ref target, false);
        }
        break;
              }
      case 7: {
        this.holding = true;
        this.isUntargetable = true;
        base.StartCoroutine(this.RandomMoveRoutine());
        break;
              }
    }
    // Drop-in and random spawns pick a facing by coin flip.
    if (faceRandom) {
      if (GameUtil.FlipCoin()) {
        this.FaceLeft();
      }
      else {
        this.FaceRight();
      }
    }
  }
  /// <summary>
  /// Picks the side from the sign of the current world X. Melee enemies stop at the inset edge of
  /// that side, and ranged ones stop at a random X within their side's band. The result is then
  /// clamped to the field by bodyRadius.
  /// </summary>
  private void WalkIn() {
    float x;
    UnityEngine.Vector3 local;
    if (this.aligned.position.x < 0f) {
      if (this.isMelee) {
        x = -this.director.PlayerSpacing + this.factorRadius;
      }
      else {
        x = this.RandomLeftX();
      }
      local = new UnityEngine.Vector3(x, 0f, this.aligned.localPosition.z);
    }
    else {
      if (this.isMelee) {
        x = this.director.PlayerSpacing - this.factorRadius;
      }
      else {
        x = this.RandomRightX();
      }
      local = new UnityEngine.Vector3(x, 0f, this.aligned.localPosition.z);
    }
    UnityEngine.Vector3 target = this.director.ClampToField(local, this.bodyRadius);
    this.MoveToPosition(ref target, false);
  }
  /// <summary>
  /// Parents the enemy under the drop prefab's "actual" child so that it rides the clip, waits one
  /// clip length, and then restores the old parent. It places the enemy at the same target point
  /// the drop was placed at, destroys the drop object, clears the held and untargetable flags, and
  /// re-sorts render order.
  /// </summary>
  private IEnumerator DropInRoutine() {
    this.holding = true;
    this.isUntargetable = true;
    UnityEngine.Vector3 target = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
    UnityEngine.Transform drop = UnityEngine.Object.Instantiate(this.director.Prefabs.characterDropTrans) as UnityEngine.Transform;
    UnityEngine.Transform actual = drop.Find("actual");
    UnityEngine.Animation dropAnimation = actual.animation;
    string clipName = dropAnimation.clip.name;
    float clipLength = dropAnimation[clipName].length;
    drop.localPosition = target;
    UnityEngine.Transform oldParent = this.aligned.parent;
    this.aligned.parent = actual;
    this.aligned.localPosition = UnityEngine.Vector3.zero;
    dropAnimation.Play(clipName);
    yield return new UnityEngine.WaitForSeconds(clipLength);
    this.aligned.parent = oldParent;
    this.aligned.localPosition = target;
    UnityEngine.Object.Destroy(drop.gameObject);
    this.holding = false;
    this.isUntargetable = false;
    this.director.SortRenderOrder();
  }
  /// <summary>
  /// Places the enemy at a random point, and then waits for the teleport-in routine to finish as a
  /// nested coroutine.
  /// </summary>
  public IEnumerator DropAnimRoutine() {
    UnityEngine.Vector3 position = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
    this.aligned.localPosition = position;
    yield return this.StartCoroutine(this.RandomMoveRoutine());
  }
  /// <summary>
  /// Faces the origin, plays sound slot 3 and the "teleIn" clip when the clip exists, launches the
  /// teleport effect and flashes for one second. It then clears the held and untargetable flags and
  /// reactivates the enemy if it still has health.
  /// </summary>
  public IEnumerator RandomMoveRoutine() {
    this.FacePosition(UnityEngine.Vector3.zero);
    this.PlaySound(3, false);
    if (this.ANIMATION["teleIn"]) {
      this.PlayAnim("teleIn", UnityEngine.PlayMode.StopSameLayer);
    }
    // Switches to idle 0.15 seconds before the teleIn clip ends, or at once when there is no clip.
    this.StartCoroutine(this.IdleAfter(this.ANIMATION["teleIn"] ? this.ANIMATION["teleIn"].length - 0.15f : 0f));
    this.teleportEffect.Launch();
    float duration = 1f;
    this.Flash(1f, 1f, 1f, -1f);
    this.SetFlashDuration(duration);
    yield return new UnityEngine.WaitForSeconds(duration);
    this.holding = false;
    this.isUntargetable = false;
    if (this.hp > 0f && !this.ACTIVE) {
      this.ACTIVE = true;
    }
    this.director.SortRenderOrder();
  }
}
