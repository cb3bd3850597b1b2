// Stand-in for the game's creatures: Character (health in its ZDO, faction, level, taming, boss order, status
// effects), Humanoid (inventory, blocking, consuming), Tameable, BaseAI/MonsterAI, Heightmap biomes, MessageHud
// and Switch.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    // The bosses in the game's order; BossOrder is the place of this prefab (1 = Eikthyr).
    private static readonly string[] s_bossOrder = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public ZNetView m_nViewOverride;
    protected ZNetView m_nview;
    protected Tameable m_tameable;
    protected SEMan m_seman;
    protected float m_lastHealth;
    protected bool m_dead;
    private int m_level = 1;
    private bool m_tamed;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        m_seman = new SEMan(this);
        if (m_nview != null && m_nview.IsValid()) m_lastHealth = GetHealth();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // The owner runs the status effects.
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_seman.Update(Time.deltaTime);
    }

    public bool IsBoss() => m_boss;
    public int BossOrder() => m_boss ? Array.IndexOf(s_bossOrder, Utils.GetPrefabName(gameObject)) + 1 : 0;

    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, GetMaxHealthBase());
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));

    // A hit first meets the status effects (shields), then takes health; at 0 the character dies.
    public void Damage(HitData hit)
    {
        if (IsDead() || !m_nview.IsValid()) return;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        m_lastHealth = Mathf.Max(0f, health);
        if (health <= 0f) OnDeath();
    }

    public virtual void OnDeath() => m_dead = true;
    public bool IsDead() => m_dead;

    public Faction GetFaction() => m_faction;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview.IsValid() && m_nview.IsOwner();
    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public virtual Skills GetSkills() => null;
    public SEMan GetSEMan() => m_seman;

    // A tamed creature levels the skill its Tameable names on the player it follows.
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (!IsTamed() || m_tameable == null) return;
        var ai = GetComponent<MonsterAI>();
        var follow = ai != null ? ai.GetFollowTarget() : null;
        var owner = follow != null ? follow.GetComponent<Character>() : null;
        if (owner != null) owner.RaiseSkill(m_tameable.m_levelUpOwnerSkill, value);
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    // A block that holds: the hit does no damage and blocking is trained.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // Every block succeeds here, with no check of stamina, shield or facing, unlike the game,
        // where a block can fail.
        hit.m_damage = 0f;
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }

    /// <summary>
    /// This always succeeds and ignores checkWorldLevel. The game first checks whether the item can
    /// be consumed and can refuse it.
    /// </summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }
}

public partial class Tameable : MonoBehaviour
{
    public Skills.SkillType m_levelUpOwnerSkill;
}

public partial class BaseAI : MonoBehaviour
{
    // Different factions fight; a tamed creature sides with the players; training dummies fight nobody.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        var fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb && fa != Character.Faction.TrainingDummy && fb != Character.Faction.TrainingDummy;
    }
}

public partial class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // The last message shown, for the host to read.
    public MessageType m_lastType;
    public string m_lastText;

    private void Awake() => instance = this;

    /// <summary>
    /// This only records the type and text and ignores amount and icon. Nothing is displayed,
    /// unlike the game's HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_lastType = type;
        m_lastText = text;
    }
}

public partial class Switch : MonoBehaviour
{
}
