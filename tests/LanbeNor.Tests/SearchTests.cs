/*
 * Tests the crafting and build search against the running game host. A text box is added to the
 * inventory screen and filters its recipe list as the text changes. The box holds keyboard focus
 * only while none of the dialogs, panels or fields listed in one test is open, and Escape closes
 * the screen and empties it. The tests set the text through Box and Type and read the recipe names
 * back from Gui.m_availableRecipes, so filtering must happen as soon as the text is set. RecipeSet
 * adds three known recipes for the length of a using block, and each finally hides the screen and
 * empties the box so later tests in the shared Host collection start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

/// <summary>
/// Tests in the same xUnit collection share one HostFixture and never run in parallel, which the
/// shared game singletons need.
/// </summary>
[Collection("Host")]
public sealed class SearchTests
{
    private readonly HostFixture host;
    public SearchTests(HostFixture host) => this.host = host;

    private static InventoryGui Gui => InventoryGui.instance;
    /// <summary>
    /// The null-forgiving ! means every test that uses Box relies on the inventory screen having
    /// already created the field.
    /// </summary>
    private static TMP_InputField Box => CraftingSearch.Input!;
    /// <summary>
    /// Reads the "visible" bool of the screen's Animator, the flag these tests take as open or
    /// closed.
    /// </summary>
    private static bool Visible => Gui.GetComponent<Animator>().GetBool("visible");
    private static CraftingStation Workbench => ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
    /// <summary>
    /// Setting TMP_InputField.text raises its value-changed handling at once, so the names returned
    /// already reflect the query.
    /// </summary>
    private static string[] Type(string query) { Box.text = query; return Listed(); }
    /// <summary>
    /// Keeps display order, because the tests compare whole arrays in order.
    /// </summary>
    private static string[] Listed() => Gui.m_availableRecipes.Select(p => p.Recipe.m_item.m_itemData.m_shared.m_name).ToArray();

    [Fact]
    public void InventoryWakeHangsTheSearchBoxAboveTheRecipeList()
    {
        // The recipe list root's parent is the scroll area, and that area's parent is the panel
        // that should hold the search box as a sibling.
        var area = (RectTransform)Gui.m_recipeListRoot.parent;
        var root = area.parent;
        var box = (RectTransform)root.Find("SysaroCraftingSearch");
        Assert.Same(Box, root.Find("SysaroCraftingSearch/SysaroRecipeSearch").GetComponent<TMP_InputField>());
        // Anchored at the top-left corner, offsets (10,-38) to (260,-10) make a box 250 wide and
        // 28 tall, 10 in from the left and 10 below the top; the list area and the scroll view
        // start at -42, which leaves a 4-unit gap under the box.
        Assert.Equal((new Vector2(0, 1), new Vector2(10, -38), new Vector2(260, -10)), (box.anchorMin, box.offsetMin, box.offsetMax));
        Assert.Equal(-42, area.offsetMax.y);
        Assert.Equal(-42, ((RectTransform)Gui.m_recipeListScroll.transform).offsetMax.y);
        Assert.Equal("Search...", ((TMP_Text)Box.placeholder).text);
        // A character limit of 0 means no limit for TMP_InputField.
        Assert.Equal((TMP_InputField.LineType.SingleLine, 0), (Box.lineType, Box.characterLimit));
        Assert.Same(Gui.m_recipeName.font, Box.textComponent.font);
        Assert.Equal(new Color(0, 0, 0, .65f), Box.GetComponent<Image>().color);

        // Waking the screen again must neither add a second box nor push the list down by another
        // 42.
        Gui.Awake();
        Assert.Single(Enumerable.Range(0, root.childCount), i => root.GetChild(i).name == "SysaroCraftingSearch");
        Assert.Same(box, Box.transform.parent);
        Assert.Equal(-42, area.offsetMax.y);
    }

    [Fact]
    public void TypingFiltersTheKnownRecipes()
    {
        // The using block removes the three added recipes when the test ends, even if an assertion
        // fails.
        using var set = new RecipeSet();
        var player = Player.m_localPlayer;
        Gui.Show();
        try
        {
            // The order matches the order in which RecipeSet adds the recipes.
            Assert.Equal(["Bronze sword", "Bronze axe", "Club"], Listed());
            // Letters only need to appear in order inside one field: s, w, d fit 'Bronze sword'
            // but not 'Bronze axe' or 'Club'.
            Assert.Equal(["Bronze sword"], Type("swd"));
            Assert.Equal(["Bronze sword", "Bronze axe"], Type("bronze wood"));
            // 'wb1' matches only the sword and the axe, the two recipes that RecipeSet places at
            // the workbench; the club has no station.
            Assert.Equal(["Bronze sword", "Bronze axe"], Type("wb1"));
            // 'blunt' matches the club's description and '3' its output amount, two different
            // fields, each term met on its own.
            Assert.Equal(["Club"], Type("blunt 3"));
            // One term cannot span two fields, so 'club3' fails even though both parts are
            // present.
            Assert.Empty(Type("club3"));
            // The club's Resin requirement only matches once the player knows the material.
            Assert.Empty(Type("resin"));
            player.m_knownMaterial.Add("Resin");
            Assert.Equal(["Club"], Type("resin 1"));
            // A blank query lists every recipe.
            Assert.Equal(3, Type(" ").Length);
            Gui.Hide();
            // While the screen is hidden, new text does not refilter, so the list keeps all three
            // entries.
            Assert.Equal(3, Type("club").Length);
        }
        finally { player.m_knownMaterial.Remove("Resin"); Gui.Hide(); Box.text = ""; }
    }

    [Fact]
    public void FocusedBoxHoldsTypedKeysAndEscapeClosesAndClears()
    {
        using var set = new RecipeSet();
        Gui.Show();
        try
        {
            // One frame lets the screen's update focus the box, and Chat.instance.HasFocus() is
            // expected to report true while it does.
            EngineLoop.Frame();
            Assert.True(Box.isFocused && Chat.instance.HasFocus());
            Assert.Equal(["Bronze sword"], Type("swd"));
            // The Inventory binding, pressed while the box has focus, must leave the screen open.
            ZInput.Press("Inventory");
            EngineLoop.Frame();
            Assert.True(Visible);
            // Escape closes the screen, takes focus from both the box and the chat, and empties
            // the text; the list still holds the single 'swd' match because a hidden screen is not
            // refiltered.
            ZInput.Press(KeyCode.Escape);
            EngineLoop.Frame();
            Assert.Equal((false, false, false), (Visible, Box.isFocused, Chat.instance.HasFocus()));
            Assert.Equal(("", 1), (Box.text, Listed().Length));
            Gui.Show();
            EngineLoop.Frame();
            // The gamepad B binding also closes the screen.
            ZInput.Press("JoyButtonB");
            EngineLoop.Frame();
            Assert.False(Visible);
        }
        finally { Gui.Hide(); Box.text = ""; }
    }

    [Fact]
    public void BoxYieldsFocusToDialogsPanelsAndOtherFields()
    {
        var chat = Chat.instance;
        // An extra input field represents any other text field the player selects, and finally
        // destroys it.
        var field = new GameObject("field").AddComponent<TMP_InputField>();
        // Each delegate opens (true) or closes (false) one thing that must take focus from the
        // box; the last two also move keyboard focus into their own field.
        var blockers = new Action<bool>[]
        {
            on => Menu.instance.m_root.SetActive(on), on => Console.instance.m_chatWindow.SetActive(on),
            on => Gui.m_splitDialog.gameObject.SetActive(on), on => Gui.IsSkillsPanelOpen = on,
            on => Gui.m_variantDialog.gameObject.SetActive(on), on => TextInput.instance.m_panel.SetActive(on),
            on => UnifiedPopup.instance.popupUIParent.SetActive(on), on => TextViewer.instance.m_root.SetActive(on),
            on => { chat.m_chatWindow.SetActive(on); if (on) chat.m_input.ActivateInputField(); },
            on => { field.gameObject.SetActive(on); if (on) field.Select(); },
        };
        Gui.Show();
        try
        {
            // For each blocker, a frame with nothing open must leave the box focused and a frame
            // with the blocker open must not. The index in each message names the blocker that
            // failed.
            for (var i = 0; i < blockers.Length; i++)
            {
                EngineLoop.Frame();
                Assert.True(Box.isFocused, "before " + i);
                blockers[i](true);
                EngineLoop.Frame();
                Assert.False(Box.isFocused, "blocker " + i);
                blockers[i](false);
            }
            // Once the last blocker closes, a single frame gives the focus back.
            EngineLoop.Frame();
            Assert.True(Box.isFocused);
        }
        finally { Gui.Hide(); Object.DestroyImmediate(field.gameObject); EngineLoop.Frame(); }
    }

    [Fact]
    public void BuildSearchMatchesWordsAgainstThePieceDocument()
    {
        var build = BuildUi.instance;
        var panel = build.transform.Find("Panel");
        // Inactive children are included in the search because the favorites list starts hidden.
        var favorites = panel.GetComponentInChildren<BuildUiFavoritesDropdown>(true).m_list;
        var made = new List<Object>();
        // Builds a workbench piece with one requirement, plus a button under the build panel;
        // RefreshSearchTerm rebuilds the button's search document from that piece.
        BuildUiPieceButton Button(string name, string material, int amount)
        {
            var piece = New<Piece>(made, name);
            piece.m_name = name;
            piece.m_craftingStation = Workbench;
            piece.m_resources = [new Piece.Requirement { m_resItem = Item(made, material), m_amount = amount }];
            var button = New<BuildUiPieceButton>(made, "button");
            button.transform.SetParent(panel, false);
            button.Piece = piece;
            button.RefreshSearchTerm();
            return button;
        }
        var wall = Button("Wood wall", "Wood", 2);
        var floor = Button("Stone floor", "Stone", 4);
        try
        {
            // The document keeps the name, an empty line, the station and 'material amount' on
            // separate lines, and each line is one field.
            Assert.Equal("Wood wall\n\nWorkbench\nWood 2", wall.LocalizedSearchTerms.Single());
            // 'wd wll' fits only 'Wood wall', and each button's GameObject is shown or hidden
            // according to its own match.
            build.m_searchField.text = "wd wll";
            Assert.Equal((true, false), (wall.gameObject.activeSelf, floor.gameObject.activeSelf));
            // 'floor' and '4' match the floor's name line and its 'Stone 4' line; the wall's 'Wood
            // 2' has no 4.
            build.m_searchField.text = "floor 4";
            Assert.Equal((false, true), (wall.gameObject.activeSelf, floor.gameObject.activeSelf));
            build.m_searchField.text = " ";
            Assert.Equal((true, true), (wall.gameObject.activeSelf, floor.gameObject.activeSelf));

            // With the panel shown, the build search field takes focus on the next frame and gives
            // it up once the favorites list opens.
            panel.gameObject.SetActive(true);
            EngineLoop.Frame();
            Assert.True(build.m_searchField.isFocused);
            favorites.SetActive(true);
            EngineLoop.Frame();
            Assert.False(build.m_searchField.isFocused);
        }
        finally
        {
            favorites.SetActive(false);
            panel.gameObject.SetActive(false);
            build.m_searchField.text = "";
            // Destroys every GameObject made by Button and Item, which also removes the test
            // buttons from the panel.
            made.ForEach(Object.DestroyImmediate);
        }
    }

    [Fact]
    public void MatchesNeedsEveryTermInOrderWithinOneField()
    {
        static bool Matches(string document, string query) => CraftingSearchRules.Matches(document, query);
        // Rich-text tags surround the name so that the 'color' query can show that tags are not
        // searched.
        const string doc = "<color=orange>Bronze sword</color>\nBronze 8\nWood 2";
        Assert.True(Matches(doc, "swd"));
        Assert.False(Matches(doc, "dws"));
        // Case and extra spaces are ignored.
        Assert.True(Matches(doc, "  bronze   WOOD "));
        // Every term has to match.
        Assert.False(Matches(doc, "bronze iron"));
        // Fails because the '2' lies on the 'Wood 2' line, not inside 'Bronze sword'.
        Assert.False(Matches(doc, "swd2"));
        Assert.False(Matches(doc, "color"));
        // Accents are folded, so 'épée' matches 'EPEE'.
        Assert.True(Matches("EPEE", "épée"));
        // A blank query matches even an empty document.
        Assert.True(Matches("", " "));
    }

    /// <summary>
    /// The GameObject goes into made before the component is added, and made[^1] is that object, so
    /// the caller's cleanup list covers it.
    /// </summary>
    private static T New<T>(List<Object> made, string name) where T : Component
    {
        made.Add(new GameObject(name));
        return ((GameObject)made[^1]).AddComponent<T>();
    }

    private static ItemDrop Item(List<Object> made, string name)
    {
        // Listed and RecipeSet.Dispose read an item's name from this shared name.
        var item = New<ItemDrop>(made, name);
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    // Sword (Bronze 8, Wood 2), axe (Bronze 8, Wood 4), club (one of Wood 6 / Resin 1) at the workbench.
    private sealed class RecipeSet : IDisposable
    {
        /// <summary>
        /// Holds the items and recipe assets created here so that Dispose can destroy them.
        /// </summary>
        private readonly List<Object> made = new();

        public RecipeSet()
        {
            var (bronze, wood) = (Item(made, "Bronze"), Item(made, "Wood"));
            Add("Bronze sword", false, (bronze, 8), (wood, 2));
            Add("Bronze axe", false, (bronze, 8), (wood, 4));
            // The club's Resin item is created inline and tracked in made like the others.
            Add("Club", true, (wood, 6), (Item(made, "Resin"), 1));
        }

        private void Add(string name, bool onlyOne, params (ItemDrop item, int amount)[] needs)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Item(made, name);
            // Only the sword and the axe get the workbench; the club also makes 3 with the
            // description 'blunt', which the 'blunt 3' query needs, while the others make 1 with
            // an empty description.
            recipe.m_craftingStation = onlyOne ? null : Workbench;
            recipe.m_requireOnlyOneIngredient = onlyOne;
            (recipe.m_amount, recipe.m_item.m_itemData.m_shared.m_description) = onlyOne ? (3, "blunt") : (1, "");
            recipe.m_resources = needs.Select(n => new Piece.Requirement { m_resItem = n.item, m_amount = n.amount }).ToArray();
            // Both registrations are undone in Dispose.
            ObjectDB.instance.m_recipes.Add(recipe);
            Player.m_localPlayer.m_knownRecipes.Add(name);
            made.Add(recipe);
        }

        public void Dispose()
        {
            // Only Recipe objects are unregistered, and each known-recipe entry is removed by the
            // item name that Add stored.
            foreach (var recipe in made.OfType<Recipe>())
            {
                ObjectDB.instance.m_recipes.Remove(recipe);
                Player.m_localPlayer.m_knownRecipes.Remove(recipe.m_item.m_itemData.m_shared.m_name);
            }
            // After that, every item GameObject and recipe asset is destroyed.
            made.ForEach(Object.DestroyImmediate);
        }
    }
}
