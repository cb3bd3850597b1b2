/*
 * Adds a search field to the crafting panel and filters the recipe list with it. Typing redraws
 * the panel while it is shown, and each recipe is tested before it is added. Hiding the inventory
 * clears the text. Close keys drop focus, and a focused field on a visible panel counts as chat
 * focus.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace LanbeNor;

[HarmonyPatch]
internal static class CraftingSearch
{
    internal static TMP_InputField? Input { get; private set; }
    private static Animator? animator;
    /// <summary>
    /// Delegate to the non-public UpdateCraftingPanel, bound once when the type initializes.
    /// </summary>
    private static readonly Action<InventoryGui, bool> UpdatePanel =
        AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    [HarmonyPostfix]
    private static void CreateInput(InventoryGui __instance)
    {
        animator = __instance.GetComponent<Animator>();
        Input = CraftingSearchInput.Create(__instance);
        SearchFocus.Attach(Input);
        Input.onValueChanged.AddListener(new UnityAction<string>(_ =>
        {
            if (animator != null && animator.GetBool("visible")) UpdatePanel(__instance, false);
        }));
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList))]
    [HarmonyPrefix]
    private static bool Filter(Recipe recipe, ItemDrop.ItemData? item)
    {
        var query = Input != null ? Input.text : "";
        // When this prefix returns false, AddRecipeToList is skipped, so a recipe that does not
        // match is never listed. A blank query keeps every recipe.
        return string.IsNullOrWhiteSpace(query) ||
               CraftingSearchRules.Matches(CraftingSearchMetadata.Recipe(recipe, item), query);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    private static void Clear()
    {
        if (Input == null) return;
        // Clears the text without raising onValueChanged, so hiding does not trigger a panel
        // refresh.
        Input.SetTextWithoutNotify("");
        Input.GetComponent<SearchFocus>()?.Release();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    [HarmonyPrefix]
    private static void ReleaseForClose()
    {
        if (Input == null ||
            !(ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyButtonY")))
            return;
        Input.GetComponent<SearchFocus>()?.Release();
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    [HarmonyPostfix]
    private static void WhileTyping(ref bool __result) =>
        __result |= Input != null && Input.isActiveAndEnabled && Input.isFocused &&
                    animator != null && animator.GetBool("visible");
}
