/*
 * Builds the crafting search field as a strip above the recipe list and pushes the list down to
 * make room. A repeat call returns the field already under the list's grandparent instead of
 * adding another. The field is a TextMeshPro input with a sliced background and a clipped text
 * area. Its text and placeholder children use the recipe-name font.
 */
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanbeNor;

internal static class CraftingSearchInput
{
    internal static TMP_InputField Create(InventoryGui gui)
    {
        var area = (RectTransform)gui.m_recipeListRoot.parent;
        var root = area.parent;
        var existing = root.Find("SysaroCraftingSearch/SysaroRecipeSearch");
        if (existing != null) return existing.GetComponent<TMP_InputField>();

        var container = new GameObject("SysaroCraftingSearch", typeof(RectTransform));
        // The container stays inactive while it is built, so its components are only enabled once
        // they are fully configured at the end.
        container.SetActive(false);
        var c = (RectTransform)container.transform;
        c.SetParent(root, false);
        // Both vertical anchors sit on the list area's top anchor, and the offsets give a 28-unit
        // strip whose top edge matches the area's. For example, with area.offsetMax.y = -10 the
        // strip spans -38 to -10.
        c.anchorMin = new Vector2(area.anchorMin.x, area.anchorMax.y);
        c.anchorMax = area.anchorMax;
        c.pivot = new Vector2(.5f, 1);
        c.offsetMin = new Vector2(area.offsetMin.x, area.offsetMax.y - 28);
        c.offsetMax = area.offsetMax;

        var inputObject = new GameObject("SysaroRecipeSearch", typeof(RectTransform), typeof(Image));
        var input = (RectTransform)inputObject.transform;
        input.SetParent(c, false);
        input.anchorMin = Vector2.zero;
        input.anchorMax = Vector2.one;
        input.offsetMin = input.offsetMax = Vector2.zero;
        var background = inputObject.GetComponent<Image>();
        background.sprite = GUIManager.Instance.GetSprite("text_field");
        background.type = Image.Type.Sliced;
        // A white tint keeps the sprite's own colors. Without a sprite, a 65 percent opaque black
        // box is drawn instead.
        background.color = background.sprite != null ? Color.white : new Color(0, 0, 0, .65f);
        var textArea = (RectTransform)new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D)).transform;
        textArea.SetParent(input, false);
        textArea.anchorMin = Vector2.zero;
        textArea.anchorMax = Vector2.one;
        // Insets the text 8 units left and right and 2 units top and bottom. The RectMask2D clips
        // text that is longer than the field.
        textArea.offsetMin = new Vector2(8, 2);
        textArea.offsetMax = new Vector2(-8, -2);

        var text = Text(textArea, "Text", gui.m_recipeName.font);
        var placeholder = Text(textArea, "Placeholder", gui.m_recipeName.font);
        placeholder.text = "Search...";
        placeholder.color = Color.grey;

        var field = inputObject.AddComponent<TMP_InputField>();
        field.targetGraphic = background;
        field.textViewport = textArea;
        field.textComponent = text;
        field.placeholder = placeholder;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.characterLimit = 0;
        field.richText = false;
        field.pointSize = 16;
        field.caretColor = GUIManager.Instance.ValheimOrange;
        field.customCaretColor = true;

        // Lowering the list's top by 32 leaves a 4-unit gap below the 28-unit strip; in the
        // example, the area's top moves from -10 to -42. The scroll view is shifted the same way
        // only when it is a sibling under the same root.
        area.offsetMax -= new Vector2(0, 32);
        if (gui.m_recipeListScroll != null && gui.m_recipeListScroll.transform.parent == root)
            ((RectTransform)gui.m_recipeListScroll.transform).offsetMax -= new Vector2(0, 32);
        container.SetActive(true);
        return field;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, TMP_FontAsset? font)
    {
        var text = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.rectTransform.SetParent(parent, false);
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
        if (font != null) text.font = font;
        text.fontSize = 16;
        text.alignment = TextAlignmentOptions.Left;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.richText = false;
        // Raycasts are off so clicks on the label reach the input field underneath.
        text.raycastTarget = false;
        text.text = "";
        return text;
    }
}
