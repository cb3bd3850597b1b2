// Stand-in for the game's inventory GUI: shown/hidden through its Animator's "visible" bool, a crafting panel listing the local player's known recipes, and the dialogs and side panels that tell what is open.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public readonly partial record struct RecipeDataPair(Recipe Recipe, ItemDrop.ItemData ItemData, bool CanCraft);

public partial class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

public partial class VariantDialog : MonoBehaviour
{
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public TMP_Text m_recipeName;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    // The recipes the crafting panel lists, in order.
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public bool IsSkillsPanelOpen { get; set; }
    public bool IsTextPanelOpen { get; set; }
    public bool IsTrophisPanelOpen { get; set; }
    public bool IsAchievementsPanelOpen { get; set; }
    private Animator m_animator;

    public void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
    }

    // The close keys hide a shown inventory, unless the chat has focus (the keys are typed letters then).
    public void Update()
    {
        if (m_animator.GetBool("visible") && (Chat.instance == null || !Chat.instance.HasFocus()) && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") ||
            ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("Inventory")))
            Hide();
    }

    public void Show()
    {
        m_animator.SetBool("visible", true);
        UpdateCraftingPanel(true);
    }

    public void Hide() => m_animator.SetBool("visible", false);

    // focusView only scrolls the view in the game; the list is rebuilt from the player's known recipes either way.
    private void UpdateCraftingPanel(bool focusView = false)
    {
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_item == null || !player.m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            var canCraft = true;
            foreach (var resource in recipe.m_resources)
                if (resource.m_resItem != null &&
                    player.GetInventory().CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.GetAmount(1))
                    canCraft = false;
            AddRecipeToList(player, recipe, null, canCraft);
        }
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) =>
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
}
