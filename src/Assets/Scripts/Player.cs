/*
 * Drives the hero's character: it flags itself as the hero, builds thirty-slot ability tables for
 * its occupation from gameData, and hands walking to the base class. Experience is won in two
 * steps: FillBarRoutine animates the level bar and stores the amount, then FinishFill adds that
 * amount to the occupation and levels it up.
 */
using UnityEngine;
using System.Collections;
using App.Effects;

public class Player : CharBaseWithAbility {

  private const int EXP_PER_LEVEL = 100;

  public static UvGrid WeaponGrid = new UvGrid(4, 4);

  public int slotIndex;
  public bool isFillingBar;
  private int gainedExp;

  public int level { get { return characterInformation.Level; } }
  public int moveState { get { return state; } }
  public float width { get { return factorRadius; } }

  public override void Initialize() {
    isHero = true;
    base.Initialize();
  }

  public override void Initialize(CharacterConfig config) {
    base.Initialize(config);
    Occupation occupation = config as Occupation;
    all = new Ability[30];
    abilityDefs = new AbilityDef[30];
    ApplyAbilityList(gameData.AbilityOrder[occupation.OccupationId], gameData.ShopRows[occupation.OccupationId], occupation.Learned, occupation.Equipped, occupation.OccupationTitle);
  }

  public void WalkTo(ref Vector3 destination, bool special) {
    MoveToPosition(ref destination, special);
  }

  public void StartWalk() {
    UseWalk();
  }

  /// <summary>
  /// The experience needed to leave a level grows with the level: from level 2 it takes (2 + 1) *
  /// 100 = 300.
  /// </summary>
  private static int ExpToLevelUp(int fromLevel) {
    return (fromLevel + 1) * EXP_PER_LEVEL;
  }

  // Fills the level bar with the experience won, wrapping at each level-up.
  public IEnumerator FillBarRoutine(int exp, float duration, Renderer[] renderers, Transform bar) {
    isFillingBar = true;
    gainedExp = exp;
    Occupation occupation = characterInformation as Occupation;
    for (int i = 0; i < renderers.Length; i++) {
      renderers[i].enabled = true;
    }
    Vector3 scale = bar.localScale;
    float elapsed = 0f;
    // The bar only shows the gain, and the occupation stays unchanged until FinishFill. Example:
    // 250 experience at level 2 plus 100 won gives 350, which passes 300, so the bar wraps to
    // level 3 at 50 of 400, a scale of 0.125.
    do {
      elapsed += Time.deltaTime;
      int value = occupation.Experience + (int)(exp * Mathf.Clamp01(elapsed / duration));
      int barLevel = occupation.Level;
      while (value >= ExpToLevelUp(barLevel)) {
        value -= ExpToLevelUp(barLevel);
        barLevel++;
      }
      scale.x = (float)value / ExpToLevelUp(barLevel);
      bar.localScale = scale;
      yield return null;
    } while (elapsed < duration);
    isFillingBar = false;
  }

  // Keeps the experience won in the character's occupation, levelling it up.
  public void FinishFill() {
    Occupation occupation = characterInformation as Occupation;
    occupation.Experience += gainedExp;
    gainedExp = 0;
    // Several levels can be gained at once, and the remainder stays as experience toward the next.
    while (occupation.Experience >= ExpToLevelUp(occupation.Level)) {
      occupation.Experience -= ExpToLevelUp(occupation.Level);
      occupation.Level++;
    }
    occupation.Recalculate();
  }
}
