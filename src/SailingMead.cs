/*
 * Registers a Storm mead, its mead-base recipe and a fermentation conversion with Jotunn once
 * vanilla prefabs exist, and tracks the buff through an expiry time on the player's ZDO.
 * SailingMeadEffect, the consume effect, writes the absolute network time at which it runs out. It
 * refreshes that value about once a second and clears it to zero on stop or destroy, always from
 * the owning client only. CanSteer reads the value for the ship's current steerer, so any peer can
 * check the buff without the status effect itself.
 */
using System;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LanbeNor;

internal sealed class SailingMead : IDisposable
{
    internal const string ItemName = "Sysaro_StormMead";
    internal const string BaseName = "Sysaro_StormMeadBase";
    internal const string EffectName = "Sysaro_StormSailing";
    internal const float DurationSeconds = 600f;
    /// <summary>
    /// The expiry is a double kept in a long ZDO slot through its raw bits.
    /// </summary>
    internal static readonly int ExpiresKey = "evtetia.sysaro.tweaks.sailing-mead-expires".GetStableHashCode();

    private bool registered;

    internal SailingMead()
    {
        // Both items clone existing mead prefabs, so registration waits for vanilla prefabs. The
        // registered flag ignores repeat events.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private void Register()
    {
        if (registered) return;
        try
        {
            CustomItem mead = new(ItemName, "MeadEitrMinor", new ItemConfig
            {
                Name = "Storm mead",
                Description = "Ride Thor's lightning. Unlocks fourth and fifth forward gears and second reverse gear while steering a Longship or Drakkar for 10 minutes."
            });
            SailingMeadEffect effect = ScriptableObject.CreateInstance<SailingMeadEffect>();
            effect.name = EffectName;
            effect.m_name = "Storm sailing";
            effect.m_tooltip = "Fourth and fifth forward gears and second reverse gear available while steering a Longship or Drakkar.";
            effect.m_icon = mead.ItemDrop.m_itemData.m_shared.m_icons[0];
            effect.m_ttl = DurationSeconds;
            mead.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = effect;

            CustomItem @base = new(BaseName, "MeadBaseEitrMinor", new ItemConfig
            {
                Name = "Mead base: Storm",
                Description = "A storm waits within. Ferment into six Storm meads.",
                CraftingStation = CraftingStations.MeadKetill,
                Requirements = new[]
                {
                    new RequirementConfig("Honey", 10, 0, true),
                    new RequirementConfig("Feathers", 30, 0, true),
                    new RequirementConfig("Stone", 50, 0, true),
                    new RequirementConfig("FishRaw", 2, 0, true)
                }
            });
            @base.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = effect;
            FermenterConversionConfig conversion = new()
            {
                FromItem = BaseName,
                ToItem = ItemName,
                ProducedItems = 6
            };

            // Short-circuiting stops at the first failed add. The throw lands in the catch below,
            // leaving registered false and the handler subscribed, so a later event tries again.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false))
                || !ItemManager.Instance.AddItem(mead)
                || !ItemManager.Instance.AddItem(@base)
                || !ItemManager.Instance.AddItemConversion(new CustomItemConversion(conversion)))
            {
                throw new InvalidOperationException("Could not register Storm mead and its fermentation recipe.");
            }
            registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.Log.LogInfo("Storm mead registered: Mead ketill base, native fermentation, ten-minute sailing buff.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not register Storm mead: " + ex);
        }
    }

    internal static bool CanSteer(Ship ship)
    {
        long user = ship.m_shipControlls.GetUser();
        // A user of zero means nobody holds the controls, and the steerer must also be aboard this
        // ship.
        if (user == 0L || !ship.IsPlayerInBoat(user)) return false;
        Player player = Player.GetPlayer(user);
        if (player == null || player.IsDead()) return false;
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || ZNet.instance == null) return false;
        double expires = BitConverter.Int64BitsToDouble(view.GetZDO().GetLong(ExpiresKey, 0L));
        // The decoded bits could be any double, so NaN and infinity are rejected. Example: an
        // expiry of 1300.0 at network time 1000.0 passes, and from time 1300 on it fails.
        return !double.IsNaN(expires) && !double.IsInfinity(expires) && expires > ZNet.instance.GetTimeSeconds();
    }

    public void Dispose()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }
}

internal sealed class SailingMeadEffect : StatusEffect
{
    /// <summary>
    /// Effect time at which the next write is due; starting at 0 makes the first update publish at
    /// once.
    /// </summary>
    private float nextPublish;

    public override void Setup(Character character)
    {
        base.Setup(character);
        Publish();
    }

    public override void ResetTime()
    {
        base.ResetTime();
        nextPublish = 0f;
        Publish();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Limits ZDO writes to one per second of effect time. The stored value is absolute, so
        // readers stay accurate between writes.
        if (m_time >= nextPublish)
        {
            nextPublish = m_time + 1f;
            Publish();
        }
    }

    private void Publish()
    {
        if (m_character == null || !m_character.IsPlayer() || ZNet.instance == null) return;
        ZNetView view = m_character.GetComponent<ZNetView>();
        // Only the owner writes, so other peers never overwrite this player's value.
        if (view != null && view.IsValid() && view.IsOwner())
        {
            float remaining = Math.Max(0f, GetRemaningTime());
            // Example: 240 seconds left at network time 1000 stores the bits of 1240.0, and no
            // time left stores 0.
            view.GetZDO().Set(SailingMead.ExpiresKey, remaining > 0f
                ? BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds() + remaining)
                : 0L);
        }
    }

    private void Clear()
    {
        if (m_character == null) return;
        ZNetView view = m_character.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set(SailingMead.ExpiresKey, 0L);
        }
    }

    public override void Stop()
    {
        // Clearing before base.Stop ends the buff for CanSteer immediately rather than at the
        // stored expiry.
        Clear();
        base.Stop();
    }

    public override void OnDestroy()
    {
        Clear();
        base.OnDestroy();
    }
}
