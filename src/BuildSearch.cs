/*
 * Changes how the build-piece menu searches. Its search field gets the auto-focus component, and
 * each piece button's search terms become one metadata document. The menu's search method is
 * rewritten in IL so it keeps spaces, treats a whitespace-only query as empty, and matches through
 * CraftingSearchRules.Matches.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;

namespace LanbeNor;

[HarmonyPatch]
internal static class BuildSearch
{
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.Start))]
    [HarmonyPostfix]
    private static void AttachInput(TMP_InputField ___m_searchField) => SearchFocus.Attach(___m_searchField);

    [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.RefreshSearchTerm))]
    [HarmonyPostfix]
    private static void RefreshDocument(BuildUiPieceButton __instance)
    {
        // The terms list ends up holding only the newline-joined document, so Matches can test it
        // line by line.
        var terms = __instance.LocalizedSearchTerms;
        terms.Clear();
        terms.Add(CraftingSearchMetadata.Piece(__instance.Piece));
    }

    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdateSearch))]
    [HarmonyTranspiler]
    internal static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var replace = AccessTools.Method(typeof(string), nameof(string.Replace), [typeof(string), typeof(string)]);
        var contains = AccessTools.Method(typeof(string), nameof(string.Contains), [typeof(string)]);
        var empty = AccessTools.Method(typeof(string), nameof(string.IsNullOrEmpty));
        var code = instructions.ToList();
        // Each of the three calls must appear exactly once, so every rewrite below has one clear
        // target. Any other method shape throws, and the patch fails instead of rewriting the
        // wrong instruction.
        if (code.Count(instruction => instruction.Calls(replace)) != 1 ||
            code.Count(instruction => instruction.Calls(contains)) != 1 ||
            code.Count(instruction => instruction.Calls(empty)) != 1)
            throw new InvalidOperationException("Unsupported BuildUi.UpdateSearch: expected one query normalization, empty check and match.");

        var matcher = new CodeMatcher(code)
            .MatchStartForward(
                new CodeMatch(OpCodes.Ldstr, " "),
                new CodeMatch(OpCodes.Ldstr, string.Empty),
                new CodeMatch(instruction => instruction.Calls(replace)))
            .ThrowIfInvalid("Unsupported BuildUi.UpdateSearch space normalization");
        // Turning the two string loads and the Replace call into Nops leaves the query itself on
        // the stack. Its spaces survive and later separate the terms.
        matcher.SetAndAdvance(OpCodes.Nop, null).SetAndAdvance(OpCodes.Nop, null).SetAndAdvance(OpCodes.Nop, null);

        // Start() rewinds because each search only runs forward. Matches is static and takes two
        // strings, so the receiver of Contains becomes the document and its argument becomes the
        // query, and the stack stays balanced.
        matcher.Start().MatchStartForward(new CodeMatch(instruction => instruction.Calls(contains)))
            .ThrowIfInvalid("Unsupported BuildUi.UpdateSearch match")
            .Set(OpCodes.Call, AccessTools.Method(typeof(CraftingSearchRules), nameof(CraftingSearchRules.Matches)));

        matcher.Start().MatchStartForward(new CodeMatch(instruction => instruction.Calls(empty)))
            .ThrowIfInvalid("Unsupported BuildUi.UpdateSearch empty check")
            .Set(OpCodes.Call, AccessTools.Method(typeof(string), nameof(string.IsNullOrWhiteSpace)));
        return matcher.InstructionEnumeration();
    }
}
