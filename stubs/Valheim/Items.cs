// Stand-in for the game's items: ItemDrop (+ItemData, SharedData, tooltip), Inventory, CharacterDrop (drop
// rolls), Fermenter conversions and ObjectDB, the item and status effect database.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, TwoHandedWeapon = 14, Misc = 16, Tool = 19 }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        // Plain text: description, quality, stack and the consume effect's tooltip.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1)
        {
            // In this stub the crafting and worldLevel arguments are ignored, and only the
            // description, quality, stack and consume effect appear. The game's tooltip also lists
            // weight, durability and damage.
            var shared = item.m_shared;
            var text = new StringBuilder(shared.m_description);
            if (shared.m_maxQuality > 1) text.Append("\n$item_quality: ").Append(qualityLevel);
            if (shared.m_maxStackSize > 1) text.Append("\n$item_stack: ").Append(stackOverride >= 0 ? stackOverride : item.m_stack);
            if (shared.m_consumeStatusEffect != null) text.Append('\n').Append(shared.m_consumeStatusEffect.m_tooltip);
            return text.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        // This stub always appends a new entry and returns true. The game stacks onto matching
        // items and returns false when the inventory has no room.
        m_inventory.Add(item);
        return true;
    }

    // A new stack of the prefab's item.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        AddItem(item);
        return item;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // Rolls each drop: chance and amount double per star when level-scaled; one per player gives the player count.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int levelFactor = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier) chance *= levelFactor;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= levelFactor;
            if (drop.m_onePerPlayer) amount = Player.GetAllPlayers().Count;
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Mathf.Min(amount, 100)));
        }
        return drops;
    }
}

public partial class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public partial class ObjectDB : MonoBehaviour
{
    // Set when made: the host boot fills the database while its holder is still inactive.
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private ObjectDB() => instance = this;

    private void Awake()
    {
        instance = this;
        foreach (var item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
}
