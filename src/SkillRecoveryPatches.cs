/*
 * Keeps a peak position per skill for each player and uses it to scale experience and to set
 * levels after death. The RaiseSkill prefix multiplies the factor by the general skill multiplier
 * and by a recovery multiplier that compares position with peak, and the postfix observes the new
 * position. The death and save patches write peaks into the player's custom data. The load patch
 * drops the cached entry so it is rebuilt from that data.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace LanbeNor;

internal static class SkillRecoveryPatches
{
  /// <summary>
  /// Keyed by Player instance, so an entry goes away with its player; ReloadPeaks also removes it
  /// after a load.
  /// </summary>
  private static readonly ConditionalWeakTable<Player, SkillPeaks> Peaks = new();
  private const                            string                  DataKey = "evtetia.sysaro.tweaks.skill-peaks.v1";

  /// <summary>
  /// Whole level plus GetLevelPercentage, capped at 100: level 99 with 0.5 gives 99.5, and level
  /// 100 with any fraction gives 100.
  /// </summary>
  private static float Position(Skills.Skill skill)
  {
    return Math.Min(100f, skill.m_level + skill.GetLevelPercentage());
  }

  /// <summary>
  /// Feeds each listed skill's position to Observe, keyed by the skill type's integer value.
  /// </summary>
  private static void Capture(SkillPeaks peaks,
                              Skills     skills)
  {
    foreach (var skill in skills.GetSkillList())
      peaks.Observe((int)skill.m_info.m_skill,
                    Position(skill));
  }

  /// <summary>
  /// The factor runs only on the first call for a player. TryGetValue leaves saved null when the
  /// key is absent, and a JsonException from Read falls back to empty peaks with a warning. The
  /// current skills are then observed, so a new or unreadable entry still starts from present
  /// levels.
  /// </summary>
  private static SkillPeaks GetPeaks(Player player)
  {
    return Peaks.GetValue(player,
                          current =>
                          {
                            player.m_customData.TryGetValue(DataKey,
                                                            out var saved);

                            SkillPeaks peaks;

                            try
                            {
                              peaks = SkillPeaks.Read(saved);
                            }
                            catch (JsonException)
                            {
                              Plugin.Log.LogWarning("Could not read saved skill peaks; initializing from current skills.");
                              peaks = new SkillPeaks();
                            }

                            Capture(peaks,
                                    current.GetSkills());

                            return peaks;
                          });
  }

  /// <summary>
  /// Returns 1 when no peak is stored for the skill; unlike the RaiseSkill prefix, it does not
  /// observe the given position first.
  /// </summary>
  internal static float MultiplierAt(Player           player,
                                     Skills.SkillType skill,
                                     float            position)
  {
    return GetPeaks(player).Levels.TryGetValue((int)skill,
                                               out var peak)
             ? Plugin.SkillRecoveryConfig.Multiplier(skill,
                                                     position,
                                                     peak)
             : 1f;
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
  private static class SkillExperience
  {
    private static void Prefix(Skills                __instance,
                               Skills.SkillType      skillType,
                               ref float             factor,
                               out SkillPeaks        __state)
    {
      __state = null;

      var player = Player.m_localPlayer;

      // Only the local player's own skills count, and never while dead or for the None and All
      // types.
      if (player == null || __instance != player.GetSkills() ||
          player.IsDead() || skillType == Skills.SkillType.None ||
          skillType == Skills.SkillType.All)
        return;

      factor *= Plugin.ExperienceConfig.GetSkillMultiplier(skillType);

      var peaks = GetPeaks(player);

      var skill = __instance.GetSkillList()
                            .FirstOrDefault(value => value.m_info.m_skill == skillType);

      // A skill not yet in the list counts as position 0.
      var position = skill == null
                       ? 0f
                       : Position(skill);

      peaks.Observe((int)skillType,
                     position);

      // The peak looked up here is the one after observing the current position.
      if (peaks.Levels.TryGetValue((int)skillType,
                                   out var peak))
        factor *= Plugin.SkillRecoveryConfig.Multiplier(skillType,
                                                        position,
                                                        peak);

      __state = peaks;
    }

    /// <summary>
    /// Observes the position reached after the base raise; a null state means the prefix bailed
    /// out.
    /// </summary>
    private static void Postfix(Skills           __instance,
                                Skills.SkillType skillType,
                                SkillPeaks       __state)
    {
      if (__state == null)
        return;

      var skill = __instance.GetSkillList()
                            .FirstOrDefault(value => value.m_info.m_skill == skillType);

      if (skill != null)
        __state.Observe((int)skillType,
                        Position(skill));
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
  private static class RetainSkills
  {
    /// <summary>
    /// Runs only for the local player, not already dead, on a client that owns its network view.
    /// Peaks are captured and written to custom data before the base death code runs.
    /// </summary>
    private static void Prefix(Player     __instance,
                               out SkillPeaks __state)
    {
      __state = null;

      if (__instance != Player.m_localPlayer || __instance.IsDead())
        return;

      var view = __instance.GetComponent<ZNetView>();

      if (view == null || !view.IsValid() || !view.IsOwner())
        return;

      __state = GetPeaks(__instance);

      Capture(__state,
              __instance.GetSkills());

      __instance.m_customData[DataKey] = __state.Serialize();
    }

    /// <summary>
    /// Last priority, so this runs after other OnDeath postfixes and the levels set here are the
    /// ones that remain.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, SkillPeaks __state)
    {
      // Skips when the prefix bailed out or the player did not actually die.
      if (__state == null || !__instance.IsDead())
        return;

      var skills = __instance.GetSkills();

      foreach (var definition in skills.m_skills)
        if (__state.Levels.ContainsKey((int)definition.m_skill))
          skills.GetSkillLevel(definition.m_skill); // Instantiate skills the base reset never touches.

      // Each tracked skill gets its retained share of the peak and loses its partial progress:
      // peak 50 with 75 percent retention gives level 37.5.
      foreach (var skill in skills.GetSkillList())
      {
        var type = skill.m_info.m_skill;

        if (__state.Levels.TryGetValue((int)type,
                                       out var peak))
        {
          skill.m_level = SkillRecoveryRules.RetainedLevel(peak,
                                                           Plugin.SkillRecoveryConfig.RetentionPercent(type));

          skill.m_accumulator = 0f;
        }
      }
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Save))]
  private static class SavePeaks
  {
    /// <summary>
    /// Writes the current peaks into custom data before the base save runs, so the save includes
    /// them.
    /// </summary>
    private static void Prefix(Player __instance)
    {
      if (__instance != Player.m_localPlayer)
        return;

      var peaks = GetPeaks(__instance);

      Capture(peaks,
              __instance.GetSkills());

      __instance.m_customData[DataKey] = peaks.Serialize();
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Load))]
  private static class ReloadPeaks
  {
    /// <summary>
    /// Drops the cached peaks so the next GetPeaks call rebuilds them from the just-loaded custom
    /// data.
    /// </summary>
    private static void Postfix(Player __instance)
    {
      Peaks.Remove(__instance);
    }
  }
}
