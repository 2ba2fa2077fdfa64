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
  public override void Initialize(CharacterConfig config) {
    base.Initialize(config);
    CharacterPreset preset = config as CharacterPreset;
    this.EnemyKind = preset.PresetId;
    if (this.afw) {
      this.alx();
    }
    if (this.EnemyKind == 3) {
      this.aqm();
    }
    if (preset.PresetEffectName != null) {
      this.alw = SimpleEffect.Spawn(preset.PresetEffectName, null, null, null, null, 0, 0, 0);
    }
		all = new Ability[30];
		aln = new AbilityDef[30];
    ApplyAbilityList(preset.AbilityIds, aem.ItemStacks, preset.AbilityEnabled, preset.AbilityEnabled, null);
  }
  protected override void ResetStats() {
    base.ResetStats();
    this.ais *= this.SpeedScale;
      this.aiu *= this.SpeedScale;
  }
  private float RandomX() {
    return UnityEngine.Random.Range(-this.aen.PlayerSpacing + this.aid, this.aen.PlayerSpacing - this.aid);
  }
  private float SideRange() {
    return (this.aen.PlayerSpacing - this.aid) * 2f / 5f;
  }
  private float RandomLeftX() {
    float min = -this.aen.PlayerSpacing + this.aid;
    float max = min + this.SideRange();
    return UnityEngine.Random.Range(min, max);
  }
  private float RandomRightX() {
    float max = this.aen.PlayerSpacing - this.aid;
    float min = max - this.SideRange();
    return UnityEngine.Random.Range(min, max);
  }
  private float RandomZ() {
    return UnityEngine.Random.Range(this.aen.EnemySpacing + this.aid, this.aen.CameraHeight - this.aid);
  }
  private float FindFreeZ() {
    float z = this.RandomZ();
    for (int attempt = 0; attempt < 6; attempt++) {
      bool isFree = true;
      for (int i = 0; i < this.aen.DialogProgress; i++) {
        Enemy other = this.aen.Enemies[i];
        if (other.akc && other.afi) {
          float distance = Mathf.Abs(other.aep.position.z - z);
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
  public void Spawn() {
    this.afi = true;
    int kind = this.EnemyKind;
    if (this.EnemyKind == 2) {
      if (GameUtil.bxs()) {
        kind = 0;
      }
      else {
        kind = 1;
      }
    }
    bool faceRandom = false;
    switch (kind) {
      case 0:
        this.aep.localPosition = new UnityEngine.Vector3(-this.aen.PlayerSpacing - this.aid, 0f, this.FindFreeZ());
        this.aou();
        this.WalkIn();
        break;
      case 1:
        this.aep.localPosition = new UnityEngine.Vector3(this.aen.PlayerSpacing + this.aid, 0f, this.FindFreeZ());
        this.aot();
        this.WalkIn();
        break;
      case 4:
        faceRandom = true;
        base.StartCoroutine(this.DropInRoutine());
        break;
      case 3: {
        this.aka = true;
        this.ajs = true;
        base.StartCoroutine(this.DropAnimRoutine());
        break;
                     }
      case 5:
        this.aot();
        break;
      case 6: {
        faceRandom = true;
        this.ann();
        if (this.agk == null) {
          UnityEngine.Vector3 target = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
          this.apg(ref target, false);
        }
        break;
              }
      case 7: {
        this.aka = true;
        this.ajs = true;
        base.StartCoroutine(this.RandomMoveRoutine());
        break;
              }
    }
    if (faceRandom) {
      if (GameUtil.bxs()) {
        this.aot();
      }
      else {
        this.aou();
      }
    }
  }
  private void WalkIn() {
    float x;
    UnityEngine.Vector3 local;
    if (this.aep.position.x < 0f) {
      if (this.aiq) {
        x = -this.aen.PlayerSpacing + this.aid;
      }
      else {
        x = this.RandomLeftX();
      }
      local = new UnityEngine.Vector3(x, 0f, this.aep.localPosition.z);
    }
    else {
      if (this.aiq) {
        x = this.aen.PlayerSpacing - this.aid;
      }
      else {
        x = this.RandomRightX();
      }
      local = new UnityEngine.Vector3(x, 0f, this.aep.localPosition.z);
    }
    UnityEngine.Vector3 target = this.aen.ClampToField(local, this.ahz);
    this.apg(ref target, false);
  }
  private IEnumerator DropInRoutine() {
    this.aka = true;
    this.ajs = true;
    UnityEngine.Vector3 target = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
    UnityEngine.Transform drop = UnityEngine.Object.Instantiate(this.aen.Prefabs.characterDropTrans) as UnityEngine.Transform;
    UnityEngine.Transform actual = drop.Find("actual");
    UnityEngine.Animation dropAnimation = actual.animation;
    string clipName = dropAnimation.clip.name;
    float clipLength = dropAnimation[clipName].length;
    drop.localPosition = target;
    UnityEngine.Transform oldParent = this.aep.parent;
    this.aep.parent = actual;
    this.aep.localPosition = UnityEngine.Vector3.zero;
    dropAnimation.Play(clipName);
    yield return new UnityEngine.WaitForSeconds(clipLength);
    this.aep.parent = oldParent;
    this.aep.localPosition = target;
    UnityEngine.Object.Destroy(drop.gameObject);
    this.aka = false;
    this.ajs = false;
    this.aen.SortRenderOrder();
  }
  public IEnumerator DropAnimRoutine() {
    UnityEngine.Vector3 position = new UnityEngine.Vector3(this.RandomX(), 0f, this.RandomZ());
    this.aep.localPosition = position;
    yield return this.StartCoroutine(this.RandomMoveRoutine());
  }
  public IEnumerator RandomMoveRoutine() {
    this.aop(UnityEngine.Vector3.zero);
    this.aqs(3, false);
    if (this.aes["teleIn"]) {
      this.amy("teleIn", UnityEngine.PlayMode.StopSameLayer);
    }
    this.StartCoroutine(this.aqq(this.aes["teleIn"] ? this.aes["teleIn"].length - 0.15f : 0f));
    this.ahj.Launch();
    float duration = 1f;
    this.aoa(1f, 1f, 1f, -1f);
    this.aob(duration);
    yield return new UnityEngine.WaitForSeconds(duration);
    this.aka = false;
    this.ajs = false;
    if (this.aiv > 0f && !this.akc) {
      this.akc = true;
    }
    this.aen.SortRenderOrder();
  }
}
