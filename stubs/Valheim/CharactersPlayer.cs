// Stand-in for the game's Player (main part): the local player, player ids, its skills, death, saving and
// loading custom data and skills, messages.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(player => player.GetPlayerID() == playerID);

    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill != Skills.SkillType.None) m_skills.RaiseSkill(skill, value);
    }

    // The owner's death: the player is dead and the game's death resets its skills.
    public override void OnDeath()
    {
        if (IsDead() || !IsOwner()) return;
        m_dead = true;
        m_skills.OnDeath();
    }

    /// <summary>
    /// This writes only the custom data and then the skills, in the order Load reads them back. The
    /// game's player save holds much more, such as the inventory.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_skills.Load(pkg);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
