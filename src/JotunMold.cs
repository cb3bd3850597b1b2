/*
 * Raises mold drop chances from Jotun Warriors and Witches by rewriting drop-list generation. The
 * transpiler inserts a call right after the single read of a drop's chance field. That call passes
 * the drop entry, the chance it read and the CharacterDrop to ScaleChance. ScaleChance adds the
 * configured multiplier and defers to a pure rule that changes only mold items from the three
 * Jotun prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace LanbeNor {
    /// <summary>Shared configuration so Plugin.cs can retain explicit initialization ownership.</summary>
    internal sealed class JotunMoldConfig {
        internal JotunMoldConfig(ConfigFile config) {
            // The range has no practical upper limit because the rule clamps the scaled chance to
            // 1.
            DropChanceMultiplier = config.BindConfig("Jotun molds", nameof(DropChanceMultiplier), 5f, "Multiply mold drop chances from Jotun Warriors and Witches, capped at 100%. Native star scaling, quantities and other loot remain unchanged. 1 restores native chances; 5 gives Warriors 15% per mold before stars and Witches 25% per mold.",
                synced: true, acceptableValues: new AcceptableValueRange<float>(1, float.MaxValue));
        }
        internal ConfigEntry<float> DropChanceMultiplier { get; }
    }

    /// <summary>Scales the native drop chance read inside drop list generation.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class JotunMoldDrops {
        // Wrap the single native drop-chance read with the configured scaling.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            var chance = AccessTools.Field(typeof(CharacterDrop.Drop), nameof(CharacterDrop.Drop.m_chance));
            // Patching fails if the method has zero or several chance reads, rather than scaling
            // some other value.
            if (code.Count(instruction => instruction.LoadsField(chance)) != 1) throw new InvalidOperationException("Unsupported CharacterDrop.GenerateDropList: expected exactly one drop-chance read.");
            foreach (var instruction in code)
                if (instruction.LoadsField(chance)) {
                    // Before the field load the stack holds the Drop, and Dup keeps a copy of it.
                    // After ldfld and Ldarg_0 the stack is Drop, chance, CharacterDrop, which
                    // matches ScaleChance's parameters, and the float it returns takes the
                    // chance's place. Labels move to Dup so branches still land before the whole
                    // sequence.
                    yield return new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(instruction);
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(JotunMoldDrops), nameof(ScaleChance)));
                } else yield return instruction;
        }

        private static float ScaleChance(CharacterDrop.Drop drop, float chance, CharacterDrop source) {
            return JotunMoldRules.Chance(Utils.GetPrefabName(source.gameObject), drop.m_prefab.name, chance, Plugin.JotunMoldConfig.DropChanceMultiplier.Value);
        }
    }

    /// <summary>Pure rule that scales mold chances from Jotun enemies, capped at 100%.</summary>
    internal static class JotunMoldRules {
        internal static float Chance(string enemy, string item, float chance, float multiplier) {
            // A chance of 0.05 with multiplier 5 gives 0.25, while 0.3 times 5 would be 1.5 and is
            // capped at 1. Any other enemy or item returns the chance unchanged.
            return enemy is "JotunWarrior" or "JotunWarriorDualWield" or "JotunWitch" && item.StartsWith("Mold", StringComparison.Ordinal)
                ? (float)Math.Max(0, Math.Min(1, chance * multiplier))
                : chance;
        }
    }
}
