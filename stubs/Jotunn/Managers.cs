// Replacement of Jotunn.Managers: registers custom prefabs, pieces, items, status effects and fermenter conversions in the game.
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private static GameObject root;

        // Postfix on ZNetScene.Awake, installed by Jotunn.Main.
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Custom prefabs live under an inactive root so they never wake, like the game's own prefabs.
        internal static Transform Root
        {
            get
            {
                if (root == null)
                {
                    root = new GameObject("_JotunnPrefabs");
                    root.SetActive(false);
                }
                return root.transform;
            }
        }

        // A vanilla or registered prefab by name: the scene's prefabs first, then the item database.
        internal static GameObject Find(string name) =>
            ZNetScene.instance?.m_prefabs.FirstOrDefault(prefab => prefab != null && prefab.name == name)
            ?? ObjectDB.instance?.m_items.FirstOrDefault(prefab => prefab != null && prefab.name == name);

        internal static CraftingStation FindStation(string name) =>
            Find(name)?.GetComponent<CraftingStation>() ?? throw new InvalidOperationException("No crafting station " + name);

        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = Find(baseName) ?? throw new InvalidOperationException("No vanilla prefab " + baseName);
            var clone = UnityEngine.Object.Instantiate(original, Root);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Root, false);
            prefab.AddComponent<ZNetView>();
            if (addMesh)
            {
                prefab.AddComponent<MeshFilter>();
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent<BoxCollider>();
            }
            return prefab;
        }

        /// <summary>
        /// Adds the prefab only if a ZNetScene exists now, and the result is dropped; Jotunn keeps
        /// the prefab and adds it to each ZNetScene as that wakes.
        /// </summary>
        public void AddPrefab(GameObject prefab) => Register(prefab);

        // Adds the prefab to the scene's prefab list and name lookup; false when that name is taken.
        internal static bool Register(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs.Any(other => other != null && other.name == prefab.name)) return false;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            var table = ObjectDB.instance?.m_items
                .Select(item => item == null ? null : item.GetComponent<ItemDrop>())
                .Where(drop => drop != null && drop.m_itemData.m_shared.m_buildPieces != null)
                .Select(drop => (drop.name, table: drop.m_itemData.m_shared.m_buildPieces))
                .Where(pair => pair.name == customPiece.PieceTable || pair.table.name == customPiece.PieceTable || pair.table.name == "_" + customPiece.PieceTable + "PieceTable")
                .Select(pair => pair.table).FirstOrDefault();
            // Returns false and keeps nothing when no loaded ObjectDB has the table, while Jotunn
            // keeps added pieces and puts them into their tables as the game loads.
            if (table == null || table.m_pieces.Contains(customPiece.PiecePrefab) || !PrefabManager.Register(customPiece.PiecePrefab)) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        public bool AddItem(CustomItem customItem)
        {
            var db = ObjectDB.instance;
            // Likewise, an item is only added to an ObjectDB already present and is not kept for
            // later ones, as it is in Jotunn.
            if (db == null || db.m_items.Any(item => item != null && item.name == customItem.ItemPrefab.name) || !PrefabManager.Register(customItem.ItemPrefab)) return false;
            db.m_items.Add(customItem.ItemPrefab);
            db.m_itemByHash[customItem.ItemPrefab.name.GetStableHashCode()] = customItem.ItemPrefab;
            if (customItem.Recipe != null) db.m_recipes.Add(customItem.Recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects.Any(effect => effect.name == customStatusEffect.StatusEffect.name)) return false;
            db.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion customItemConversion)
        {
            var config = customItemConversion.Config;
            var fermenter = PrefabManager.Find("fermenter")?.GetComponent<Fermenter>();
            var from = PrefabManager.Find(config.FromItem)?.GetComponent<ItemDrop>();
            var to = PrefabManager.Find(config.ToItem)?.GetComponent<ItemDrop>();
            // The conversion goes onto the fermenter prefab only if that prefab and both items can
            // be found now, where Jotunn waits for them.
            if (fermenter == null || from == null || to == null) return false;
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = config.ProducedItems });
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public Color ValheimOrange { get; } = new(1f, 0.631f, 0.235f, 1f);

        public Sprite GetSprite(string spriteName) =>
            Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(sprite => sprite.name == spriteName);
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new();

        public SoftReferenceableAssets.SoftReference<T> GetSoftReference<T>(string name) where T : UnityEngine.Object
        {
            var asset = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(found => found.name == name);
            return asset == null ? default : new SoftReferenceableAssets.SoftReference<T>(asset);
        }
    }
}
