// Replacement of Jotunn.Configs and Jotunn.Extensions: the configs LanbeNor fills and its BindConfig helper.
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = [];
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = [];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>
        /// All four arguments are required here, while in Jotunn amount, amountPerLevel and recover
        /// have default values.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs) => configs.Select(config => new Piece.Requirement
        {
            m_resItem = Managers.PrefabManager.Find(config.Item)?.GetComponent<ItemDrop>() ?? throw new System.InvalidOperationException("No item prefab " + config.Item),
            m_amount = config.Amount,
            m_amountPerLevel = config.AmountPerLevel,
            m_recover = config.Recover
        }).ToArray();
    }

    public class FermenterConversionConfig
    {
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public int ProducedItems { get; set; }
    }

    public static class CraftingStations
    {
        public const string MeadKetill = "piece_MeadCauldron";
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // Jotunn marks synced entries admin-only and sorts by order for its config manager; neither exists here.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}
