/*
 * Harmony patches that scale combat experience by what was hit. Each attack entry point (melee and
 * area attacks, projectile and area hits, blocks, archery targets) pushes an ExperienceScope for
 * the acting character and skill in a prefix and pops it in a finalizer. While a scope is current,
 * the Character.Damage prefix records each struck target's multiplier and biome index, and the
 * RaiseSkill prefixes multiply the factor by the best recorded value. Inside Aoe.CheckHits, the
 * award in Aoe.OnHit is rerouted so the first one is held until the whole pass has been observed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace LanbeNor;

internal static class ExperiencePatches
{
    /// <summary>
    /// Replaces the Character.RaiseSkill call in Aoe.OnHit, with area pushed by the transpiler.
    /// TryDefer accepts only inside the CheckHits batch of this same Aoe, for the scope's actor,
    /// while nothing is held yet. The first such award therefore waits for AreaBatchScope's
    /// postfix, and later awards in the pass, or any award outside a batch, are raised at once;
    /// comparing with true also treats a missing scope as not deferred.
    /// </summary>
    private static void AwardAreaExperience(Character actor, Skills.SkillType skill, float factor, Aoe area)
    {
        if (ExperienceScope.Current?.TryDefer(actor, (int)skill, factor, area) != true)
        {
            actor.RaiseSkill(skill, factor);
        }
    }

    [HarmonyPatch]
    private static class AttackScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return new[]
            {
                AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                AccessTools.Method(typeof(Attack), "DoAreaAttack")
            };
        }

        private static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out ExperienceScope __state)
        {
            var skill = ___m_weapon != null ? ___m_weapon.m_shared.m_skillType : Skills.SkillType.None;
            __state = ExperienceScope.Enter(___m_character, (int)skill);
        }

        /// <summary>
        /// Harmony runs finalizers even when the original throws, so the scope is popped in that
        /// case too.
        /// </summary>
        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class ProjectileScope
    {
        private static void Prefix(Character ___m_owner, Skills.SkillType ___m_skill, out ExperienceScope __state)
        {
            __state = ExperienceScope.Enter(___m_owner, (int)___m_skill);
        }

        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class AreaScope
    {
        private static void Prefix(Aoe __instance, Character ___m_owner, Skills.SkillType ___m_skill, out ExperienceScope __state)
        {
            // Within a CheckHits pass of this same Aoe no scope is pushed, so the batch scope
            // stays current for AwardAreaExperience; the null state makes the finalizer do
            // nothing.
            __state = ExperienceScope.Current?.IsBatch(__instance) == true
                ? null
                : ExperienceScope.Enter(___m_owner, (int)___m_skill);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var nativeAward = AccessTools.Method(typeof(Character), "RaiseSkill");
            // The rewrite assumes a single award site; any other count stops the patch with an
            // exception instead of rerouting the wrong call or none.
            if (code.Count(instruction => instruction.Calls(nativeAward)) != 1)
            {
                throw new InvalidOperationException("Unsupported Valheim Aoe.OnHit: expected exactly one Character.RaiseSkill call.");
            }

            foreach (var instruction in code)
            {
                if (instruction.Calls(nativeAward))
                {
                    // Pushes the Aoe after the call's arguments (character, skill, factor) to
                    // match AwardAreaExperience's parameters; moving the labels keeps branches
                    // that targeted the call landing on the new load.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ExperiencePatches), nameof(AwardAreaExperience));
                }
                yield return instruction;
            }
        }

        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(Aoe), "CheckHits")]
    private static class AreaBatchScope
    {
        private static void Prefix(Aoe __instance, Character ___m_owner, Skills.SkillType ___m_skill, out ExperienceScope __state)
        {
            __state = ExperienceScope.Enter(___m_owner, (int)___m_skill, __instance);
        }

        /// <summary>
        /// The held award is raised while the batch scope is still current, so the RaiseSkill
        /// prefixes scale it with every multiplier observed in the pass. Harmony skips postfixes
        /// when the original throws, so then nothing held is raised.
        /// </summary>
        private static void Postfix(ExperienceScope __state)
        {
            var deferred = __state?.TakeDeferred();
            if (deferred != null)
            {
                ((Character)deferred.Actor).RaiseSkill((Skills.SkillType)deferred.Skill, deferred.Factor);
            }
        }

        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class BlockScope
    {
        private static void Prefix(Humanoid __instance, Character attacker, out ExperienceScope __state)
        {
            __state = ExperienceScope.Enter(__instance, (int)Skills.SkillType.Blocking);
            if (attacker != null)
            {
                var target = Plugin.ExperienceConfig.GetTarget(attacker);
                __state.Observe(__instance, target.Multiplier, target.BiomeIndex);
            }
        }

        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(ArcheryTarget), "OnProjectileHit")]
    private static class ArcheryTargetScope
    {
        private static void Prefix(Character owner, Projectile projectile, out ExperienceScope __state)
        {
            __state = ExperienceScope.Enter(owner, (int)projectile.m_skill);
            __state.Observe(owner, Plugin.ExperienceConfig.GetDummyMultiplier(), 0);
        }

        private static void Finalizer(ExperienceScope __state)
        {
            __state?.Restore();
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class ObserveHit
    {
        private static void Prefix(Character __instance, HitData hit, ZNetView ___m_nview)
        {
            var scope = ExperienceScope.Current;
            // Targets that cannot take the hit (invalid network view, dead, no health,
            // teleporting, in a cutscene) record nothing.
            if (scope == null || ___m_nview == null || !___m_nview.IsValid() || __instance.IsDead() || __instance.GetHealth() <= 0f || __instance.IsTeleporting() || __instance.InCutscene())
            {
                return;
            }

            var skill = hit.m_skill == Skills.SkillType.None ? (Skills.SkillType)scope.Skill : hit.m_skill;
            var attacker = hit.GetAttacker();
            // Only hits by the scope's own actor are recorded; other damage during the scope is
            // ignored.
            if (!scope.Matches(attacker))
            {
                return;
            }

            // A tamed non-player attacker counts under the owner skill its Tameable names, so a
            // companion's hits are recorded when that is a combat skill.
            if (attacker != null && !(attacker is Player) && attacker.IsTamed())
            {
                var tameable = attacker.GetComponent<Tameable>();
                if (tameable != null)
                {
                    skill = tameable.m_levelUpOwnerSkill;
                }
            }

            if (ExperienceRules.IsCombatSkill(skill))
            {
                var target = Plugin.ExperienceConfig.GetTarget(__instance);
                scope.Observe(attacker, target.Multiplier, target.BiomeIndex);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RaiseSkill")]
    private static class ScaleSummonedExperience
    {
        /// <summary>
        /// __1 is RaiseSkill's second argument, the factor, by reference. Only a tamed scope actor
        /// is scaled, using the skill position of the character it follows in the Tameable's owner
        /// skill; without a follow target or owner the factor is kept.
        /// </summary>
        private static void Prefix(Character __instance, Tameable ___m_tameable, ref float __1)
        {
            var scope = ExperienceScope.Current;
            if (scope == null || !scope.Matches(__instance) || !__instance.IsTamed())
            {
                return;
            }

            var tameable = ___m_tameable != null ? ___m_tameable : __instance.GetComponent<Tameable>();
            if (tameable != null && ExperienceRules.IsCombatSkill(tameable.m_levelUpOwnerSkill))
            {
                var monsterAI = __instance.GetComponent<MonsterAI>();
                var followTarget = monsterAI == null ? null : monsterAI.GetFollowTarget();
                if (followTarget == null)
                {
                    return;
                }

                var owner = followTarget.GetComponent<Character>();
                if (owner != null)
                {
                    __1 = scope.Scale(__instance, __1, ExperienceRules.SkillPosition(owner.GetSkills(), tameable.m_levelUpOwnerSkill));
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    private static class ScaleExperience
    {
        /// <summary>
        /// Non-combat skills and awards outside a scope keep their factor; Scale also returns it
        /// unchanged when the player is not the scope actor or nothing was observed.
        /// </summary>
        private static void Prefix(Player __instance, Skills.SkillType skill, ref float __1)
        {
            if (ExperienceRules.IsCombatSkill(skill))
            {
                var scope = ExperienceScope.Current;
                if (scope != null)
                {
                    __1 = scope.Scale(__instance, __1, ExperienceRules.SkillPosition(__instance.GetSkills(), skill));
                }
            }
        }
    }
}
