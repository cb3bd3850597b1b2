/*
 * Changes how blood-magic shields grant skill experience. The first player to set a shield's
 * attacker is kept as its caster; each enemy hit on the shield then sends that caster experience
 * in proportion to the capacity used, and the usual on-break skill raise is suppressed. Experience
 * travels by routed RPC to the caster's peer, where ReceiveExperience checks the values, wraps the
 * raise in an ExperienceScope and sets awardingExperience so that the Skill.Raise patch applies
 * its overflow and multiplier rules. Recasting keeps the shield's capacity and replenishes it by
 * configured percentages, and the status icon shows the percent left.
 */
using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using HarmonyLib;

namespace LanbeNor;

internal static class BloodMagicShield
{
    private const string ExperienceRpc = "evtetia.sysaro.tweaks.shield-experience";
    /// <summary>
    /// Set only during ReceiveExperience's raise, so PreserveShieldExperienceOverflow leaves every
    /// other Skill.Raise alone.
    /// </summary>
    [ThreadStatic] private static bool awardingExperience;
    private sealed class Caster
    {
        internal long Peer, Player;
    }
    /// <summary>
    /// Caster record for each shield; the weak table lets an entry go away with its shield.
    /// </summary>
    private static readonly ConditionalWeakTable<SE_Shield, Caster> Casters = new();
    private static readonly AccessTools.FieldRef<SE_Shield, float> Capacity = AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
    private static readonly AccessTools.FieldRef<SE_Shield, float> Damage = AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");

    /// <summary>
    /// A shield counts as blood magic only through its on-break skill, which is why
    /// ReplaceBreakExperience must restore that field.
    /// </summary>
    private static bool IsBloodShield(StatusEffect effect)
        => effect is SE_Shield { m_levelUpSkillOnBreak: Skills.SkillType.BloodMagic };

    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.SetAttacker))]
    private static class RememberOriginalCaster
    {
        // Vanilla overwrites ownership whenever an enemy's AoE hits any ally's shield.
        private static void Postfix(StatusEffect __instance, Character attacker)
        {
            // Only player attackers are recorded, and only on the machine that owns the shielded
            // character.
            if (!IsBloodShield(__instance) || attacker is not Player owner ||
                __instance.m_character == null || !__instance.m_character.IsOwner()) return;
            var caster = Casters.GetValue((SE_Shield)__instance, _ => new());
            // A zero player id means no caster yet, so the first player is kept and later calls
            // leave it unchanged.
            if (caster.Player == 0L)
            {
                caster.Peer = owner.GetOwner();
                caster.Player = owner.GetPlayerID();
            }
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.SetLevel))]
    private static class ReplenishOnRecast
    {
        /// <summary>
        /// Captures the capacity before SetLevel for blood shields; zero for any other shield makes
        /// the postfix do nothing.
        /// </summary>
        private static void Prefix(SE_Shield __instance, out float __state)
            => __state = IsBloodShield(__instance) ? Capacity(__instance) : 0;

        private static void Postfix(SE_Shield __instance, float skillLevel, float __state)
        {
            if (__state <= 0) return;
            // The earlier capacity is put back, and the damage value is recomputed from it, the
            // current damage, the skill level and the two configured percentages.
            Capacity(__instance) = __state;
            var config = Plugin.BloodMagicShieldConfig;
            Damage(__instance) = BloodMagicShieldRules.ReplenishedDamage(__state, Damage(__instance), skillLevel,
                config.ReplenishPercentAtZero.Value, config.ReplenishPercentAtHundred.Value);
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
    private static class AwardDepletion
    {
        private static void Prefix(SE_Shield __instance, HitData hit, Character attacker, out float __state)
        {
            __state = 0;
            var holder = __instance.m_character;
            // Only hits on an owned holder count, and only from enemies of the holder that are
            // neither players nor tamed.
            if (!IsBloodShield(__instance) || holder == null || !holder.IsOwner() ||
                attacker == null || attacker.IsPlayer() || attacker.IsTamed() || !BaseAI.IsEnemy(attacker, holder)) return;
            __state = BloodMagicShieldRules.DepletedFraction(Capacity(__instance), Damage(__instance), hit.GetTotalDamage());
        }

        private static void Postfix(SE_Shield __instance, Character attacker, float __state)
        {
            // Needs a recorded caster with nonzero peer and player ids, and a routed RPC instance.
            if (__state <= 0 || !Casters.TryGetValue(__instance, out var caster) || caster.Player == 0L ||
                caster.Peer == 0L || ZRoutedRpc.instance is null) return;
            var config = Plugin.BloodMagicShieldConfig;
            // A fraction of 0.25 with 4 XP per full shield, on a non-player holder with a
            // multiplier of 0.5, gives 0.25 × 4 × 0.5 = 0.5.
            var experience = __state * config.XpPerFullShield.Value *
                (__instance.m_character.IsPlayer() ? 1 : config.NonPlayerXpMultiplier.Value);
            if (experience <= 0) return;
            var target = Plugin.ExperienceConfig.GetTarget(attacker);
            // Sent to the caster's peer with the biome index and multiplier that the experience
            // config gives for the attacker.
            ZRoutedRpc.instance.InvokeRoutedRPC(caster.Peer, ExperienceRpc,
                caster.Player, experience, target.BiomeIndex, target.Multiplier);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class RegisterExperience
    {
        /// <summary>
        /// Registered on each Game.Start so the handler exists in every session.
        /// </summary>
        private static void Postfix()
            => ZRoutedRpc.instance.Register<long, float, int, float>(ExperienceRpc, ReceiveExperience);
    }

    private static void ReceiveExperience(long sender, long playerId, float baseExperience, int biomeIndex, float starMultiplier)
    {
        var player = Player.m_localPlayer;
        // Drops the award unless it targets the living, owned local player and every value is
        // finite and in range.
        if (player == null || player.IsDead() || player.GetPlayerID() != playerId || !player.IsOwner() ||
            baseExperience <= 0 || float.IsNaN(baseExperience) || float.IsInfinity(baseExperience) ||
            starMultiplier < 0 || float.IsNaN(starMultiplier) || float.IsInfinity(starMultiplier) ||
            biomeIndex < 0 || biomeIndex > 8) return;
        // The scope is entered before the raise and restored in finally; the flag is restored to
        // its prior value rather than cleared.
        var scope = ExperienceScope.Enter(player, (int)Skills.SkillType.BloodMagic);
        var wasAwarding = awardingExperience;
        try
        {
            scope.Observe(player, starMultiplier, biomeIndex);
            awardingExperience = true;
            player.RaiseSkill(Skills.SkillType.BloodMagic, baseExperience);
        }
        finally
        {
            awardingExperience = wasAwarding;
            scope.Restore();
        }
    }

    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.IsDone))]
    private static class ReplaceBreakExperience
    {
        private static void Prefix(SE_Shield __instance, out Skills.SkillType __state)
        {
            // Blood shields carry None during IsDone, so IsDone finds no skill to level on break;
            // the finalizer puts the skill back even if IsDone throws, so IsBloodShield keeps
            // recognising the shield.
            __state = __instance.m_levelUpSkillOnBreak;
            if (__state == Skills.SkillType.BloodMagic)
                __instance.m_levelUpSkillOnBreak = Skills.SkillType.None;
        }

        private static void Finalizer(SE_Shield __instance, Skills.SkillType __state)
            => __instance.m_levelUpSkillOnBreak = __state;
    }

    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetIconText))]
    private static class RemainingShieldIcon
    {
        private static void Postfix(StatusEffect __instance, ref string __result)
        {
            if (!IsBloodShield(__instance)) return;
            var shield = (SE_Shield)__instance;
            // The percent left is placed before any existing icon text, joined by a middle dot.
            var text = BloodMagicShieldRules.RemainingPercent(Capacity(shield), Damage(shield)).ToString(CultureInfo.InvariantCulture) + "%";
            __result = string.IsNullOrEmpty(__result) ? text : text + " · " + __result;
        }
    }

    [HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.Raise))]
    private static class PreserveShieldExperienceOverflow
    {
        private static bool Prefix(Skills.Skill __instance, float factor, ref bool __result)
        {
            // Replaces Raise only for blood magic during an award. The gain is the skill's
            // increase step × factor × the global gain rate, scaled at each position by the scope
            // (1 when there is none) and by the recovery multiplier.
            if (!awardingExperience || __instance.m_info.m_skill != Skills.SkillType.BloodMagic) return true;
            __result = BloodMagicShieldRules.RaiseWithOverflow(__instance,
                __instance.m_info.m_increseStep * factor * Game.m_skillGainRate,
                position => (ExperienceScope.Current?.Scale(Player.m_localPlayer, 1, position) ?? 1) *
                    SkillRecoveryPatches.MultiplierAt(Player.m_localPlayer, Skills.SkillType.BloodMagic, position));
            return false;
        }
    }
}
