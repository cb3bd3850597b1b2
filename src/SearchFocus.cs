/*
 * Keeps a search field focused every frame while its panel is usable. It drops focus whenever
 * something else needs keyboard input, such as the console, menus, popups, dialogs, another text
 * field, the favorites dropdown or a hidden panel. Awake finds the enclosing inventory, its
 * animator and the build menu's favorites dropdown once, and any that are absent just skip their
 * checks.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanbeNor;

internal sealed class SearchFocus : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<BuildUi, BuildUiFavoritesDropdown?> BuildFavorites =
        AccessTools.FieldRefAccess<BuildUi, BuildUiFavoritesDropdown?>("m_favoritesDropdown");

    private TMP_InputField? input;
    private InventoryGui? inventory;
    private Animator? animator;
    private BuildUiFavoritesDropdown? favorites;

    /// <summary>
    /// Calling this again on the same field adds no second component. A characterLimit of 0 means
    /// no length limit.
    /// </summary>
    internal static void Attach(TMP_InputField input)
    {
        input.characterLimit = 0;
        if (input.GetComponent<SearchFocus>() == null) input.gameObject.AddComponent<SearchFocus>();
    }

    private void Awake()
    {
        input = GetComponent<TMP_InputField>();
        // includeInactive lets the lookup succeed while the parent panel is still hidden.
        inventory = GetComponentInParent<InventoryGui>(true);
        animator = inventory != null ? inventory.GetComponent<Animator>() : null;
        var build = GetComponentInParent<BuildUi>(true);
        favorites = build != null ? BuildFavorites(build) : null;
    }

    private void LateUpdate()
    {
        // Keeps the field's font in step with the recipe-name font whenever that font changes.
        if (inventory != null && inventory.m_recipeName.font != null && input!.fontAsset != inventory.m_recipeName.font)
            input.fontAsset = inventory.m_recipeName.font;

        if (!input!.isActiveAndEnabled || !input.IsInteractable() ||
            (inventory != null && (animator == null || !animator.GetBool("visible"))) ||
            Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() ||
            UnifiedPopup.IsVisible() || (TextViewer.instance != null && TextViewer.instance.IsVisible()) ||
            (favorites != null && favorites.IsOpen()) ||
            (inventory != null && (inventory.m_splitDialog.IsActive || inventory.m_variantDialog.gameObject.activeInHierarchy ||
                inventory.IsSkillsPanelOpen || inventory.IsTextPanelOpen || inventory.IsTrophisPanelOpen || inventory.IsAchievementsPanelOpen)))
        {
            Release();
            return;
        }

        var eventSystem = EventSystem.current;
        var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        // If another input field holds the selection, this field releases focus rather than
        // stealing it back.
        if (selected != null && selected.activeInHierarchy)
        {
            var field = selected.GetComponentInParent<TMP_InputField>();
            if ((field != null && field != input) || selected.GetComponentInParent<InputField>() != null)
            {
                Release();
                return;
            }
        }

        // Refocusing is skipped if the field is already focused, Escape was pressed this frame,
        // chat has focus, or there is no EventSystem. Otherwise the field is selected and
        // activated again.
        if (input.isFocused || eventSystem == null || ZInput.GetKeyDown(KeyCode.Escape) ||
            (Chat.instance != null && Chat.instance.HasFocus())) return;
        input.Select();
        input.ActivateInputField();
    }

    internal void Release()
    {
        if (input != null && input.isFocused) input.DeactivateInputField();
        var eventSystem = EventSystem.current;
        // Clears the selection only if it is this object, so another control's selection is left
        // untouched.
        if (eventSystem != null && eventSystem.currentSelectedGameObject == gameObject) eventSystem.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Drops focus when the field is disabled, so a hidden object does not keep keyboard input.
    /// </summary>
    private void OnDisable() => Release();
}
