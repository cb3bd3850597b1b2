// Stand-in for the game's UI scene and building content: event system, inventory GUI, chat, console, menu, prompts, build bar, and the vanilla pieces and Hammer.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class HostBoot
{
    static partial void BootUi()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        BootInventoryGui();

        // Each panel starts hidden; the host shows one by activating it.
        var chat = UiNode("Chat").AddComponent<Chat>();
        chat.m_chatWindow = UiNode("ChatWindow", chat.transform, false);
        chat.m_input = UiNode("Input", chat.m_chatWindow.transform).AddComponent<TMP_InputField>();
        var console = UiNode("Console").AddComponent<Console>();
        console.m_chatWindow = UiNode("ChatWindow", console.transform, false);
        var menu = UiNode("Menu").AddComponent<Menu>();
        menu.m_root = UiNode("Root", menu.transform, false);
        var popup = UiNode("UnifiedPopup").AddComponent<UnifiedPopup>();
        popup.popupUIParent = UiNode("Popup", popup.transform, false);
        var viewer = UiNode("TextViewer").AddComponent<TextViewer>();
        viewer.m_root = UiNode("Root", viewer.transform, false);
        var input = UiNode("TextInput").AddComponent<TextInput>();
        input.m_panel = UiNode("Panel", input.transform, false);
        input.m_inputField = UiNode("Input", input.m_panel.transform).AddComponent<TMP_InputField>();

        // The build bar's search field, favourites and piece buttons sit under its hidden child "Panel".
        var build = UiNode("BuildUi");
        var buildPanel = UiNode("Panel", build.transform, false).transform;
        var favorites = UiNode("Favorites", buildPanel).AddComponent<BuildUiFavoritesDropdown>();
        favorites.m_list = UiNode("List", favorites.transform, false);
        build.AddComponent<BuildUi>().m_searchField = UiNode("SearchField", buildPanel).AddComponent<TMP_InputField>();

        BootBuildingPrefabs();
    }

    private static void BootInventoryGui()
    {
        // Built inactive so Awake runs once the fields are set, as with the game's serialized scene.
        var gui = UiNode("InventoryGui", null, false);
        gui.AddComponent<Animator>();
        var inventory = gui.AddComponent<InventoryGui>();
        var root = UiNode("root", gui.transform).transform;
        var area = (RectTransform)UiNode("RecipeList", root).transform;
        area.anchorMin = new Vector2(0, 0);
        area.anchorMax = new Vector2(0, 1);
        area.offsetMin = new Vector2(10, 10);
        area.offsetMax = new Vector2(260, -10);
        inventory.m_recipeListRoot = (RectTransform)UiNode("Recipes", area).transform;
        var scroll = UiNode("RecipeListScroll", root);
        var scrollRect = (RectTransform)scroll.transform;
        scrollRect.anchorMin = new Vector2(0, 0);
        scrollRect.anchorMax = new Vector2(0, 1);
        scrollRect.offsetMin = new Vector2(262, 10);
        scrollRect.offsetMax = new Vector2(272, -10);
        inventory.m_recipeListScroll = scroll.AddComponent<Scrollbar>();
        var recipeName = UiNode("RecipeName", root).AddComponent<TextMeshProUGUI>();
        recipeName.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        recipeName.font.name = "AveriaSerifLibre-Bold";
        inventory.m_recipeName = recipeName;
        inventory.m_splitDialog = UiNode("SplitDialog", root, false).AddComponent<SplitDialog>();
        inventory.m_variantDialog = UiNode("VariantDialog", root, false).AddComponent<VariantDialog>();
        gui.SetActive(true);
    }

    private static void BootBuildingPrefabs()
    {
        var station = UiStation("piece_workbench");
        var workbench = station.gameObject;
        var cauldron = UiStation("piece_MeadCauldron").gameObject;
        var forge = UiPrefab("forge_ext1");
        UiPiece(forge, "$piece_forge_ext1", null);

        var guard = UiPrefab("guard_stone");
        UiPiece(guard, "$piece_guardstone", station);
        guard.AddComponent<PrivateArea>();
        guard.AddComponent<LODGroup>();
        guard.AddComponent<BoxCollider>();
        guard.AddComponent<SphereCollider>();
        var model = new GameObject("new");
        model.transform.SetParent(guard.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "guard_stone" };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Piece", "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_EmissionColor", "_Cull")) { name = "guard_stone" };
        var wear = guard.AddComponent<WearNTear>();
        wear.m_new = wear.m_worn = wear.m_broken = model;
        wear.m_fragmentRoots = new[] { model };

        var table = UiPrefab("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { workbench, forge, guard });
        var hammer = UiPrefab("Hammer");
        var drop = hammer.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_hammer";
        drop.m_itemData.m_shared.m_buildPieces = table;
        foreach (var prefab in new[] { workbench, cauldron, forge, guard, hammer }) AddPrefab(prefab);

        var words = Localization.instance;
        words.AddWord("piece_workbench", "Workbench");
        words.AddWord("piece_MeadCauldron", "Mead ketill");
        words.AddWord("piece_forge_ext1", "Forge bellows");
        words.AddWord("piece_guardstone", "Ward");
        words.AddWord("item_hammer", "Hammer");
    }

    private static GameObject UiNode(string name, Transform parent = null, bool active = true)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.SetActive(active);
        if (parent != null) gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    // Made under the inactive prefab root, so no component of a prefab wakes.
    private static GameObject UiPrefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(PrefabRoot.transform, false);
        return prefab;
    }

    private static CraftingStation UiStation(string name)
    {
        var prefab = UiPrefab(name);
        UiPiece(prefab, "$" + name, null);
        var station = prefab.AddComponent<CraftingStation>();
        station.m_name = "$" + name;
        return station;
    }

    private static void UiPiece(GameObject prefab, string name, CraftingStation station)
    {
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_craftingStation = station;
        prefab.AddComponent<ZNetView>().m_persistent = true;
    }
}
