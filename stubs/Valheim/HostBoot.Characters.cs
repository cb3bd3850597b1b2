// Stand-in for the game's character and item content: MessageHud, the Player prefab (ZNetView, Skills with every
// skill, Player), the meads MeadEitrMinor and MeadBaseEitrMinor, the materials src's recipes ask for, the
// "fermenter" piece, and the local player.
using System;
using UnityEngine;

public static partial class HostBoot
{
    private static GameObject s_playerPrefab;

    static partial void BootCharacters()
    {
        new GameObject("_MessageHud").AddComponent<MessageHud>();

        s_playerPrefab = CharacterPrefab("Player", typeof(ZNetView), typeof(Skills), typeof(Player));
        s_playerPrefab.GetComponent<Player>().m_faction = Character.Faction.Players;
        var skills = s_playerPrefab.GetComponent<Skills>();
        foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
            if (type != Skills.SkillType.None && type != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
        AddPrefab(s_playerPrefab);

        var icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        var mead = ItemPrefab("MeadEitrMinor", "$item_mead_eitr_minor", icon, ItemDrop.ItemData.ItemType.Consumable);
        var meadBase = ItemPrefab("MeadBaseEitrMinor", "$item_meadbase_eitr_minor", icon, ItemDrop.ItemData.ItemType.Consumable);
        foreach (var name in new[] { "Stone", "FineWood", "SurtlingCore", "GreydwarfEye", "IronNails", "Honey", "Feathers", "FishRaw" })
            ItemPrefab(name, "$item_" + name.ToLowerInvariant(), icon, ItemDrop.ItemData.ItemType.Material);
        var fermenter = CharacterPrefab("fermenter", typeof(ZNetView), typeof(Fermenter));
        fermenter.GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase, m_to = mead, m_producedItems = 6 });
        AddPrefab(fermenter);
    }

    // The local player, spawned from the Player prefab with its owned ZNetView, takes the profile's id and data.
    static partial void SpawnLocalPlayer()
    {
        var player = UnityEngine.Object.Instantiate(s_playerPrefab).GetComponent<Player>();
        Player.m_localPlayer = player;
        var profile = Game.instance.GetPlayerProfile();
        player.m_playerID = profile.GetPlayerID();
        profile.LoadPlayerData(player);
    }

    // A prefab made under the inactive root, so its components do not wake.
    private static GameObject CharacterPrefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(PrefabRoot.transform, false);
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    private static ItemDrop ItemPrefab(string name, string itemName, Sprite icon, ItemDrop.ItemData.ItemType type)
    {
        var drop = CharacterPrefab(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = itemName;
        shared.m_icons = new[] { icon };
        shared.m_itemType = type;
        shared.m_maxStackSize = 50;
        AddPrefab(drop.gameObject);
        return drop;
    }
}
