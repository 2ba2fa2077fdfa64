/*
 * Builds a character's runtime abilities from definitions in two passes. The first pass registers
 * the enabled passive definitions in abilityDefs, and the second creates an Ability for each
 * enabled active definition. CreateAbility lets every registered passive whose key matches edit
 * the new ability, using a combine mode that the passive's own Mode entries set. That is why
 * passives must be collected before any active ability is built. The abilityDefs and all arrays
 * must be allocated by the caller beforehand; Enemy.Initialize allocates 30 slots each.
 */
using UnityEngine;
using App.Effects;

public class CharBaseWithAbility : CharBase {
  public CharBaseWithAbility() { }
  /// <summary>
  /// Each entry of abilityIds indexes both the definition table and the two flag arrays, and -1
  /// marks an empty entry. Enemy passes the same flag array for both roles, so one flag enables an
  /// id and IsPassive decides which pass uses it.
  /// </summary>
  protected void ApplyAbilityList(int[] abilityIds, AbilityDef[] abilities, bool[] passiveFlags, bool[] activeFlags, string iconName) {
    int index, abilityIndex;
    int count = abilityIds.Length;
   	
    index = 0;
      for (; index < count; index++) {
        abilityIndex = abilityIds[index];
        if (abilityIndex == -1) {
          continue;
        }
        if (passiveFlags[abilityIndex]) {
          AbilityDef passive = abilities[abilityIndex];

          if (passive.IsPassive) {
            this.abilityDefs[this.abilityDefCount++] = passive;
          }
        }
      }
      this.addAbility(abilities);
      index = 0;
      for (; index < count; index++) {
        abilityIndex = abilityIds[index];
        if (abilityIndex == -1) {
          continue;
        }
        if (activeFlags[abilityIndex]) {
          AbilityDef active = abilities[abilityIndex];

          if (!active.IsPassive) {
            Ability ability = this.CreateAbility(active);
            // Records the slot index in all that this ability is about to occupy.
            ability.stepCount = this.abilityNum;
            this.all[this.abilityNum++] = ability;
            if (iconName != null) {
              ability.LoadIcon(iconName);
            }
            // Values up to 0.005 count as no fixed cooldown, which absorbs float noise around
            // zero, and the two cooldown calls are chosen by that test.
            if (ability.fixedCoolDown > 0.005f) {
              ability.ResetCoolDown(false);
            }
            else {
              ability.StartCoolDown(false);
            }
          }
        }
      }
  }
  /// <summary>
  /// Applies registered passives in registration order. A global passive matches when its
  /// TriggerKey equals def.SourceKey or is "_ALL". A conditional passive matches when its
  /// ConditionKey equals def.ConditionTag. The global test comes first, so a passive with both
  /// flags set is never checked as conditional.
  /// </summary>
  private Ability CreateAbility(AbilityDef def) {
    Ability ability = new Ability();
    ability.Initialize(this, def);
    for (int i = 0; i < this.abilityDefCount; i++) {
      AbilityDef passive = this.abilityDefs[i];
      // Mode restarts at 0 for each passive, and a Mode entry affects only the later entries of
      // that same passive. For example, entries [Mode "Add", Range 1.5] turn a range of 3 into
      // 4.5.
      int mode = 0;
      if (passive.IsGlobalTrigger) {
        if (passive.TriggerKey == def.SourceKey || "_ALL" == passive.TriggerKey) {
          for (int e = 0; e < passive.EffectCount; e++) {
            int effectKey = passive.EffectKeys[e];
            string effectName = passive.EffectNames[e];
            float effectValue = passive.EffectValues[e];
            // A global passive's Ref entry carries no edit, so it is skipped.
            if (effectKey == AbilityDef.EffectRef) {
              continue;
            }
            if (this.ReadMode(ref mode, effectKey, effectName)) {
              continue;
            }
            this.ApplyEffect(ability, effectKey, effectName, effectValue, mode);
          }
        }
      }
      else if (passive.IsConditional) {
        // A conditional passive's TagRef entry is skipped in the same way.
        if (passive.ConditionKey == def.ConditionTag) {
          for (int e = 0; e < passive.EffectCount; e++) {
            int effectKey = passive.EffectKeys[e];
            string effectName = passive.EffectNames[e];
            float effectValue = passive.EffectValues[e];
            if (effectKey == AbilityDef.EffectTagRef) {
              continue;
            }
            if (this.ReadMode(ref mode, effectKey, effectName)) {
              continue;
            }
            this.ApplyEffect(ability, effectKey, effectName, effectValue, mode);
          }
        }
      }
    }
    return ability;
  }

  /// <summary>
  /// Reports true for any Mode entry so that the caller skips it, even when the name is not
  /// recognized; an unknown name leaves the mode unchanged. "Add" selects 1, "AddPn" selects 2 and
  /// "AppendEff" selects 3.
  /// </summary>
  private bool ReadMode(ref int mode, int effectKey, string effectName) {
    if (effectKey == AbilityDef.EffectMode) {
      if (effectName == "Add") {
        mode = 1;
      }
      else if (effectName == "AddPn") {
        mode = 2;
      }
      else if (effectName == "AppendEff") {
        mode = 3;
      }
      return true;
    }
    return false;
  }

  /// <summary>
  /// Mode 3 appends a new effect slot at effectCount. Every other mode edits inside a loop over the
  /// existing slots, so an ability with an effectCount of 0 receives none of those edits.
  /// </summary>
  private void ApplyEffect(Ability ability, int effectKey, string effectName, float value, int mode) {
    if (mode == 3) {
      ability.effectArgs[ability.effectCount] = effectName;
      ability.effectValues[ability.effectCount] = value;
      ability.effectCount++;
    }
    else {
      // The loop stops at the first slot where applied becomes true. Mode 0 replaces the name and
      // value of the first slot whose code matches.
      bool applied = false;
      for (int i = 0; i < ability.effectCount; i++) {
        switch (mode) {
          case 0:
            if (ability.effectCodes[i] == effectKey) {
              ability.effectArgs[i] = effectName;
              ability.effectValues[i] = value;
              applied = true;
            }
            break;
          // Range, CoolDown and LasingDur add to fields of the whole ability once, with LasingDur
          // going to power. A matching effect code adds to that slot's value.
          case 1:
            if (effectKey == AbilityDef.EffectRange) {
              Asserter.Assert(ability.range > 0f, null);
              ability.range += value;
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectCoolDown) {
              ability.coolDownBase += value;
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectLasingDur) {
              ability.power += value;
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectAllAttribute) {
              // This branch leaves applied false, so the loop continues and every slot's value is
              // increased.
              ability.effectValues[i] += value;
            }
            else if (ability.effectCodes[i] == effectKey) {
              ability.effectValues[i] += value;
              applied = true;
            }
            break;
          // Same targets as mode 1, but each changes by GameUtil.Percent(value) of its own current
          // value instead of by a flat amount.
          case 2:
            if (effectKey == AbilityDef.EffectRange) {
              Asserter.Assert(ability.range > 0f, null);
              ability.range += ability.range * GameUtil.Percent(value);
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectCoolDown) {
              ability.coolDownBase += ability.coolDownBase * GameUtil.Percent(value);
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectLasingDur) {
              ability.power += ability.power * GameUtil.Percent(value);
              applied = true;
            }
            else if (effectKey == AbilityDef.EffectAllAttribute) {
              ability.effectValues[i] += ability.effectValues[i] * GameUtil.Percent(value);
            }
            else if (ability.effectCodes[i] == effectKey) {
              ability.effectValues[i] += ability.effectValues[i] * GameUtil.Percent(value);
              applied = true;
            }
            break;
        }
        if (applied) {
          break;
        }
      }
    }
  }
}
