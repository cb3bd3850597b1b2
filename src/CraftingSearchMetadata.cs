/*
 * Builds the searchable text for a recipe or build piece, with one field per line: name, tooltip,
 * quality, amount, station and ingredient amounts. The lines are joined with newlines and
 * localized as a whole, so every $ token on any line is translated.
 */
using System.Globalization;
using System.Linq;

namespace LanbeNor;

internal static class CraftingSearchMetadata
{
    internal static string Recipe(Recipe recipe, ItemDrop.ItemData? upgradeItem)
    {
        // This is the quality being crafted: 1 for a new item, or one above the given item's
        // quality, so upgrading a quality-2 item searches quality-3 data.
        var quality = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;
        var player = Player.m_localPlayer;
        var station = player.GetCurrentCraftingStation();
        var upgrader = station != null && station.m_upgrader;
        var item = recipe.m_item.m_itemData;
        var requiredStation = recipe.GetRequiredStation(quality);
        var fields = new[] { item.m_shared.m_name,
            ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel, recipe.m_amount), quality.ToString(),
            recipe.m_amount.ToString(),
            requiredStation == null ? "" : requiredStation.m_name + " " +
                                           (upgrader ? 1 : recipe.GetRequiredStationLevel(quality)).ToString(),
            recipe.m_requireOnlyOneIngredient ? "$inventory_onlyoneingredient" : "" };
        // Keeps only resources whose upgrader flag matches the current station kind. For pick-one
        // recipes, it also keeps only materials the player already knows.
        var requirements = recipe.m_resources.Where(requirement => requirement.m_upgraderResource == upgrader &&
            requirement.m_resItem != null &&
            (!recipe.m_requireOnlyOneIngredient || player.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)));
        return Localization.instance.Localize(string.Join("\n", fields.Concat(Requirements(requirements, quality))));
    }

    internal static string Piece(Piece piece)
    {
        var fields = new[] { piece.m_name, piece.m_description,
            piece.m_craftingStation == null ? "" : piece.m_craftingStation.m_name };
        return Localization.instance.Localize(string.Join("\n", fields.Concat(Requirements(piece.m_resources, 0))));
    }

    private static System.Collections.Generic.IEnumerable<string> Requirements(
        System.Collections.Generic.IEnumerable<Piece.Requirement> requirements, int quality) =>
        from requirement in requirements
        where requirement.m_resItem != null && requirement.GetAmount(quality) > 0
        select requirement.m_resItem.m_itemData.m_shared.m_name + " " +
               requirement.GetAmount(quality).ToString(CultureInfo.CurrentCulture);
}
