// Stand-in for the game's session and helpers: Game, PlayerProfile, Utils, FileHelpers, StringExtensionMethods.
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; internal set; }
    public static bool m_noMap;
    public static float m_skillGainRate = 1f;
    public static int m_worldLevel;
    public List<string> m_portalPrefabs = new List<string> { "portal_wood", "portal_stone", "portal" };
    public List<int> PortalPrefabHash = new List<int>();
    public PlayerProfile m_playerProfile = new PlayerProfile("player");
    private bool m_shuttingDown;

    public void Start()
    {
        PortalPrefabHash.Clear();
        foreach (var name in m_portalPrefabs) PortalPrefabHash.Add(name.GetStableHashCode());
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool IsShuttingDown() => m_shuttingDown;

    // Marks the shutdown first, then saves the profile (a second call does nothing).
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        SavePlayerProfile();
    }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

public partial class PlayerProfile
{
    public string m_filename;
    public string m_playerName = "Stranger";
    public long m_playerID;
    public byte[] m_playerData;

    // A new character gets an id of its own (here derived from the file name, so runs repeat).
    public PlayerProfile(string filename)
    {
        m_filename = filename;
        m_playerID = (filename.GetStableHashCode() & 0x7fffffffL) + 1;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    // Writes the character file; false when it could not be written.
    public bool Save()
    {
        try
        {
            var folder = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters");
            Directory.CreateDirectory(folder);
            var pkg = new ZPackage();
            pkg.Write(m_playerName);
            pkg.Write(m_playerID);
            pkg.Write(m_playerData ?? new byte[0]);
            File.WriteAllBytes(Path.Combine(folder, m_filename + ".fch"), pkg.GetArray());
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not save profile: " + exception.Message);
            return false;
        }
    }
}

public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static partial class Utils
{
    // The save folder, set by the host.
    public static string SaveDataPath;

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => SaveDataPath;

    // The prefab name of an instance: its name up to "(Clone)" or any other suffix.
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }
}

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value in every process and run.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}
