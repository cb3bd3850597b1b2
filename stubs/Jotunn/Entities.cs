// Replacement of Jotunn.Entities: custom pieces and items cloned from vanilla prefabs, with their config applied.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            PieceTable = config.PieceTable;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = config.Name ?? Piece.m_name;
            Piece.m_description = config.Description ?? Piece.m_description;
            Piece.m_icon = config.Icon ?? Piece.m_icon;
            // A category name outside the game's enum leaves the clone's category as it was, where
            // Jotunn makes a new custom category for it.
            if (Enum.TryParse(config.Category, out Piece.PieceCategory category)) Piece.m_category = category;
            if (config.CraftingStation != null) Piece.m_craftingStation = PrefabManager.FindStation(config.CraftingStation);
            Piece.m_resources = RequirementConfig.Resolve(config.Requirements);
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        public CustomItem(string name, string baseName, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name ?? shared.m_name;
            shared.m_description = config.Description ?? shared.m_description;
            if (config.CraftingStation == null && config.Requirements.Length == 0) return;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_craftingStation = config.CraftingStation == null ? null : PrefabManager.FindStation(config.CraftingStation);
            Recipe.m_resources = RequirementConfig.Resolve(config.Requirements);
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        // fixReference resolves Jotunn's mock references, which this replacement does not make.
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }

    public class CustomItemConversion
    {
        public FermenterConversionConfig Config { get; }
        public CustomItemConversion(FermenterConversionConfig config) { Config = config; }
    }
}
