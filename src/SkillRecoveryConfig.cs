/*
 * Binds the skill recovery settings: retention percentages for combat skills and for other skills,
 * plus three values that shape a recovery XP multiplier. RetentionPercent chooses the combat or
 * non-combat value using ExperienceRules.IsCombatSkill. Multiplier passes a skill's position, peak
 * and retention, along with the three curve settings, to SkillRecoveryRules.Multiplier.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class SkillRecoveryConfig {
  internal ConfigEntry<float> CombatRetentionPercent { get; }
  internal ConfigEntry<float> NonCombatRetentionPercent { get; }
  internal ConfigEntry<float> StartMultiplier { get; }
  internal ConfigEntry<float> KneeMultiplier { get; }
  internal ConfigEntry<float> KneePercent { get; }

  internal SkillRecoveryConfig(ConfigFile config) {
    var percent = new AcceptableValueRange<float>(0, 100);
    // Multipliers are bounded to 1–100, so no configured value goes below 1x.
    var xp = new AcceptableValueRange<float>(1, 100);
    CombatRetentionPercent = config.BindConfig("Skill recovery", nameof(CombatRetentionPercent), 35f,
      "On every death, restore this percentage of each combat weapon or blocking skill's highest trained level.", true, acceptableValues: percent);
    NonCombatRetentionPercent = config.BindConfig("Skill recovery", nameof(NonCombatRetentionPercent), 35f,
      "On every death, restore this percentage of each other skill's highest trained level.", true, acceptableValues: percent);
    StartMultiplier = config.BindConfig("Skill recovery", nameof(StartMultiplier), 10f,
      "Recovery XP multiplier at or below the retained skill level, shared by all skills.", true, acceptableValues: xp);
    KneeMultiplier = config.BindConfig("Skill recovery", nameof(KneeMultiplier), 3f,
      "Recovery XP multiplier at KneePercent of the skill's peak; taper linearly to 1x at the peak.", true, acceptableValues: xp);
    // KneePercent shares the 0–100 percentage range with both retention settings.
    KneePercent = config.BindConfig("Skill recovery", nameof(KneePercent), 90f,
      "Percentage of the peak where the second recovery segment begins. If retention reaches this boundary, taper directly from StartMultiplier to 1x.", true, acceptableValues: percent);
  }

  internal float RetentionPercent(Skills.SkillType skill) => ExperienceRules.IsCombatSkill(skill) ? CombatRetentionPercent.Value : NonCombatRetentionPercent.Value;
  /// <summary>
  /// Values are read at call time, so a configuration change applies to the next computation.
  /// </summary>
  internal float Multiplier(Skills.SkillType skill, float position, float peak) =>
    SkillRecoveryRules.Multiplier(position, peak, RetentionPercent(skill), StartMultiplier.Value, KneeMultiplier.Value, KneePercent.Value);
}
