// Stand-in for the game's map scene: the Minimap with its small and large roots, panels, markers and hints,
// and the cartography table prefab.
using TMPro;
using UnityEngine;

public static partial class HostBoot
{
    static partial void BootMap()
    {
        // Built inactive so Awake runs once the fields are set, as with the game's serialized scene.
        var holder = UiNode("Minimap", null, false);
        var map = holder.AddComponent<Minimap>();
        map.m_smallRoot = UiNode("small", holder.transform);
        map.m_largeRoot = UiNode("large", holder.transform, false);
        var large = map.m_largeRoot.transform;
        foreach (var name in new[] { "IconPanel", "IconPanel2", "KeyHints", "SharedPanel", "PublicPanel" }) UiNode(name, large);
        map.m_pinRootLarge = (RectTransform)UiNode("pins", large).transform;
        map.m_pinNameRootLarge = (RectTransform)UiNode("pinNames", large).transform;
        map.m_largeMarker = (RectTransform)UiNode("player_marker", large).transform;
        map.m_largeShipMarker = (RectTransform)UiNode("ship_marker", large, false).transform;
        map.m_biomeNameLarge = UiNode("biome", large).AddComponent<TextMeshProUGUI>();
        var hints = large.Find("KeyHints");
        map.m_hints.Add(UiNode("PanHint", hints));
        map.m_hints.Add(UiNode("PinHint", hints));
        holder.SetActive(true);

        var table = new GameObject("piece_cartographytable");
        AddPrefab(table);
        table.AddComponent<ZNetView>().m_persistent = true;
        table.AddComponent<MapTable>();
    }
}
