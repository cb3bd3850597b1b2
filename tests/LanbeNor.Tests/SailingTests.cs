/*
 * Exercises the storm mead sailing feature against a running game host. It covers registration of
 * the mead, its base, recipe and fermenter conversion, and the expiry the mead publishes. It also
 * covers helm control rules, throttle gears, engaged driving speed, wave impact damage, the ways
 * engagement ends, and the pure rule helpers. The static helpers spawn a ship with the local
 * player aboard and at the helm, drink a mead through the inventory, set throttle by repeated RPCs
 * and step physics at a fixed 0.02 second tick; the wave tests reuse them through a static import.
 * Each test that spawns ships or drinks calls Cleanup in a finally block so the next test starts
 * without the effect or stray ships.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

/// <summary>
/// The shared Host collection keeps these tests from running in parallel, which matters because
/// they all change the local player, the network clock and global config.
/// </summary>
[Collection("Host")]
public sealed class SailingTests
{
    private readonly HostFixture host;
    public SailingTests(HostFixture host) => this.host = host;

    private static Player Me => Player.m_localPlayer;
    private static double Now => ZNet.instance.GetTimeSeconds();
    /// <summary>
    /// The expiry is stored on the player's ZDO as a long holding the raw bits of a double, so a
    /// missing value reads back as 0.0, which the tests treat as no published expiry.
    /// </summary>
    private static double Expiry => BitConverter.Int64BitsToDouble(Me.GetComponent<ZNetView>().GetZDO().GetLong(SailingMead.ExpiresKey, 0L));
    /// <summary>
    /// Null when the player has no storm sailing effect; the lookup is by the stable hash of the
    /// effect name.
    /// </summary>
    private static StatusEffect Effect => Me.GetSEMan().GetStatusEffect(SailingMead.EffectName.GetStableHashCode());
    /// <summary>
    /// Velocity component along the ship's heading, so it is negative when the ship moves backward.
    /// </summary>
    private static float Along(Ship ship) => Vector3.Dot(ship.GetComponent<Rigidbody>().linearVelocity, ship.transform.forward);
    /// <summary>
    /// Runs the ship's own fixed update directly, so 50 steps cover one simulated second without
    /// running the engine loop.
    /// </summary>
    private static void Steps(Ship ship, int count) { for (int i = 0; i < count; i++) ship.CustomFixedUpdate(0.02f); }

    /// <summary>
    /// Places the ship at height 30 and z 1500 with the local player on board and holding the helm,
    /// the conditions CanSteer checks; x lets two ships sit apart.
    /// </summary>
    internal static Ship NewShip(string prefab = "VikingShip", float x = 1500f)
    {
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<Ship>();
        ship.transform.position = new Vector3(x, 30f, 1500f);
        ship.m_players.Add(Me);
        ship.m_shipControlls.RPC_RequestControl(0L, Me.GetPlayerID());
        return ship;
    }

    /// <summary>
    /// Adds one mead and consumes it, so the effect arrives through the normal consume path;
    /// returns the resulting effect or null.
    /// </summary>
    internal static StatusEffect Drink()
    {
        var inventory = Me.GetInventory();
        Me.ConsumeItem(inventory, inventory.AddItem(ObjectDB.instance.GetItemPrefab(SailingMead.ItemName), 1));
        return Effect;
    }

    /// <summary>
    /// Removes the effect from the player's list and destroys it, destroys the given ships while
    /// skipping nulls, then runs one frame so the removal takes hold before the next test.
    /// </summary>
    internal static void Cleanup(params Ship[] ships)
    {
        var effect = Effect;
        if (effect != null) { Me.GetSEMan().GetStatusEffects().Remove(effect); Object.DestroyImmediate(effect); }
        foreach (var ship in ships) if (ship != null) Object.DestroyImmediate(ship.gameObject);
        EngineLoop.Frame();
    }

    /// <summary>
    /// Each RPC is one throttle notch; positive counts go forward, negative counts go backward, and
    /// zero sends nothing.
    /// </summary>
    internal static void Throttle(Ship ship, int forward)
    {
        for (; forward > 0; forward--) ship.RPC_Forward(0L);
        for (; forward < 0; forward++) ship.RPC_Backward(0L);
    }

    [Fact]
    public void StormMeadIsRegisteredAndRetriedAfterAFailure()
    {
        // LogSince(0) covers the whole host log, including the registration made at boot.
        Assert.Contains("Info: Storm mead registered: Mead ketill base, native fermentation, ten-minute sailing buff.", host.LogSince(0));
        var shared = ObjectDB.instance.GetItemPrefab(SailingMead.ItemName).GetComponent<ItemDrop>().m_itemData.m_shared;
        var effect = shared.m_consumeStatusEffect;
        // Checks item name, effect object name, display name, a 600 second duration and a
        // non-empty tooltip in one tuple.
        Assert.Equal(("Storm mead", SailingMead.EffectName, "Storm sailing", 600f, true), (shared.m_name, effect.name, effect.m_name, effect.m_ttl, effect.m_tooltip.Length > 0));
        Assert.Same(shared.m_icons[0], effect.m_icon);
        Assert.Contains(effect, ObjectDB.instance.m_StatusEffects);
        var meadBase = ObjectDB.instance.GetItemPrefab(SailingMead.BaseName).GetComponent<ItemDrop>();
        Assert.Equal(("Mead base: Storm", effect), (meadBase.m_itemData.m_shared.m_name, meadBase.m_itemData.m_shared.m_consumeStatusEffect));
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == meadBase);
        // Station name first, then each resource name immediately followed by its amount.
        Assert.Equal("piece_MeadCauldron Honey10 Feathers30 Stone50 FishRaw2", string.Join(" ", recipe.m_resources.Select(r => r.m_resItem.name + r.m_amount).Prepend(recipe.m_craftingStation.name)));
        var conversion = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().m_conversion.Single(c => c.m_from == meadBase);
        // One base ferments into six meads.
        Assert.Equal((SailingMead.ItemName, 6), (conversion.m_to.name, conversion.m_producedItems));

        // A second SailingMead is subscribed during two prefab events and expected to log exactly
        // two registration errors; the third event, after Dispose, must add none.
        var fire = AccessTools.Method(typeof(PrefabManager), "VanillaPrefabsAvailable");
        var mark = host.Mark();
        var again = new SailingMead();
        try { fire.Invoke(null, null); fire.Invoke(null, null); }
        finally { again.Dispose(); }
        fire.Invoke(null, null);
        Assert.Equal(2, host.LogSince(mark).Count(line => line.StartsWith("Error: Could not register Storm mead: ")));
        // Destroys Sysaro-prefixed item objects that are not in ObjectDB so they do not linger
        // into later tests.
        foreach (var clone in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.name.StartsWith("Sysaro") && !ObjectDB.instance.m_items.Contains(d.gameObject)))
            Object.DestroyImmediate(clone.gameObject);
    }

    [Fact]
    public void DrinkingPublishesTheExpiryAndUnlocksTheHelm()
    {
        var ship = NewShip();
        var dead = AccessTools.Field(typeof(Character), "m_dead");
        try
        {
            // Moving the clock ahead fixes a known drink time.
            double start = Now + 1;
            ZNet.instance.SetNetTime(start);
            var effect = Assert.IsType<SailingMeadEffect>(Drink());
            // Drinking publishes now plus the 600 second duration.
            Assert.Equal(start + 600, Expiry, 3);
            Assert.True(SailingMead.CanSteer(ship));
            // Half a second later, one frame moves the published value to start + 600.48; at five
            // seconds it has not moved again.
            ZNet.instance.SetNetTime(start + 0.5);
            EngineLoop.Frame();
            Assert.Equal(start + 600.48, Expiry, 3);
            ZNet.instance.SetNetTime(start + 5);
            EngineLoop.Frame();
            Assert.Equal(start + 600.48, Expiry, 3);
            // A second drink at start + 5 resets the expiry to start + 605.
            Drink();
            Assert.Equal(start + 605, Expiry, 3);
            // One second past the published expiry, steering is refused.
            ZNet.instance.SetNetTime(start + 606);
            Assert.False(SailingMead.CanSteer(ship));

            // With a fresh drink, steering also needs a living player, the player aboard and the
            // player at the helm; each condition is broken and checked in turn.
            Drink();
            dead.SetValue(Me, true);
            Assert.False(SailingMead.CanSteer(ship));
            dead.SetValue(Me, false);
            ship.m_players.Clear();
            Assert.False(SailingMead.CanSteer(ship));
            ship.m_players.Add(Me);
            Assert.True(SailingMead.CanSteer(ship));
            ship.m_shipControlls.RPC_ReleaseControl(0L, Me.GetPlayerID());
            Assert.False(SailingMead.CanSteer(ship));

            // Pushing the effect's elapsed time to its duration lets the status effect system end
            // it, and the published expiry drops to zero with it.
            effect.m_time = effect.m_ttl - 0.5f;
            EngineLoop.Frame();
            effect.m_time = effect.m_ttl;
            EngineLoop.Frame();
            Assert.Equal((0d, null), (Expiry, Effect));
            Drink();
            Assert.NotEqual(0, Expiry);
        }
        finally { dead.SetValue(Me, false); Cleanup(ship); }
        // Removing the effect in Cleanup must also clear the published expiry.
        Assert.Equal(0, Expiry);
    }

    [Fact]
    public void ThrottleShiftsThroughTheGears()
    {
        var ship = NewShip();
        // A ship built in code rather than from a prefab has no StormSailing component and serves
        // as the vanilla control.
        var karve = new GameObject("Karve", typeof(Rigidbody), typeof(ZNetView), typeof(Ship)).GetComponent<Ship>();
        var sailing = ship.GetComponent<StormSailing>();
        // Applies the notches, then checks the gear and the vanilla speed setting together.
        void Expect(int forward, SailingGear gear, Ship.Speed speed)
        {
            Throttle(ship, forward);
            Assert.Equal((gear, speed), (sailing.Gear, ship.GetSpeedSetting()));
        }
        try
        {
            // Without the mead, four notches reach Full and no gear.
            Expect(4, SailingGear.None, Ship.Speed.Full);
            ZNet.instance.SetNetTime(Now + 1);
            Drink();
            // With the mead, one notch past Full engages fourth gear.
            Expect(1, SailingGear.Fourth, Ship.Speed.Full);
            // Engagement holds the raw bits of the network time when the gear first engaged;
            // shifting up to fifth keeps that time.
            long engaged = BitConverter.DoubleToInt64Bits(Now);
            Assert.Equal(engaged, sailing.Engagement);
            ZNet.instance.SetNetTime(Now + 1);
            Expect(1, SailingGear.Fifth, Ship.Speed.Full);
            Assert.Equal(engaged, sailing.Engagement);
            // The gear number is also written to the ship's ZDO as an int, 5 for fifth.
            Assert.Equal(5, ship.GetComponent<ZNetView>().GetZDO().GetInt("evtetia.sysaro.tweaks.sailing-gear".GetStableHashCode()));
            // Downshifts go from fifth to fourth to none while speed stays Full. From Back, one
            // more backward notch engages Reverse, and a forward notch drops Reverse without
            // leaving Back.
            Expect(-1, SailingGear.Fourth, Ship.Speed.Full);
            Expect(-1, SailingGear.None, Ship.Speed.Full);
            Expect(-4, SailingGear.None, Ship.Speed.Back);
            Expect(-1, SailingGear.Reverse, Ship.Speed.Back);
            Expect(1, SailingGear.None, Ship.Speed.Back);
            Expect(-1, SailingGear.Reverse, Ship.Speed.Back);
            // Stop clears the gear as well as the speed.
            ship.RPC_Stop(0L);
            Assert.Equal((SailingGear.None, Ship.Speed.Stop), (sailing.Gear, ship.GetSpeedSetting()));

            // The plain ship keeps vanilla behaviour: two forward notches give Half.
            Assert.Null(karve.GetComponent<StormSailing>());
            Throttle(karve, 2);
            Assert.Equal(Ship.Speed.Half, karve.GetSpeedSetting());
        }
        finally { Cleanup(ship, karve); }
    }

    [Fact]
    public void EngagedShipsDriveToTheirGearSpeed()
    {
        var ship = NewShip();
        var ashlands = NewShip("VikingShip_Ashlands", 1600f);
        var body = ship.GetComponent<Rigidbody>();
        // Kept to prove the engaged drive leaves the backward force as it was.
        float rowing = ship.m_backwardForce;
        try
        {
            ZNet.instance.SetNetTime(Now + 1);
            Drink();
            Throttle(ship, 4);
            Throttle(ashlands, 4);
            // Ten simulated seconds into fourth gear, the ship moves at 14.45 along its heading
            // with continuous collision.
            Steps(ship, 500);
            Assert.Equal((14.45f, CollisionDetectionMode.ContinuousDynamic), ((float)Math.Round(Along(ship), 2), body.collisionDetectionMode));
            Steps(ship, 600);
            // By 22 seconds it settles at three times the VikingShip reference speed, matching the
            // fourth-gear multiplier of 3 checked in SailingRulesAndGearSettings.
            Assert.Equal(3 * 9.632072f, Along(ship), 2);
            // While engaged, the sail adds no force and the steering factor is 0.1.
            Assert.Equal(Vector3.zero, ship.GetSailForce(1f, 0.02f));
            Assert.Equal((0.1f, rowing), (ship.m_stearVelForceFactor, ship.m_backwardForce));
            // After Stop the ship coasts; collision stays continuous while it is faster than the
            // reference speed and turns discrete one step after that.
            ship.RPC_Stop(0L);
            while (Along(ship) > 9.632072f)
            {
                Assert.Equal(CollisionDetectionMode.ContinuousDynamic, body.collisionDetectionMode);
                Steps(ship, 1);
            }
            Steps(ship, 1);
            Assert.Equal(CollisionDetectionMode.Discrete, body.collisionDetectionMode);
            // The Ashlands hull settles at three times its own, lower reference speed.
            Steps(ashlands, 1000);
            Assert.Equal(3 * 8.891129f, Along(ashlands), 2);

            // From rest, two backward notches give Reverse. After 1000 steps the speed is -15.87,
            // which is 5 times the 3.1745 reverse reference speed, rounded.
            body.linearVelocity = Vector3.zero;
            Throttle(ship, -2);
            Steps(ship, 1000);
            Assert.Equal((-15.87f, rowing), ((float)Math.Round(Along(ship), 2), ship.m_backwardForce));
        }
        finally { Cleanup(ship, ashlands); }
    }

    [Fact]
    public void WaveImpactDamageIsScaledWhileEngaged()
    {
        var ship = NewShip();
        var zdo = ship.GetComponent<ZNetView>().GetZDO();
        // Lets the ship settle for two seconds, drops it 0.1 m and takes one step so the water
        // impact runs, then reads health from the ZDO.
        float Plunge() { Steps(ship, 100); ship.transform.position += Vector3.down * 0.1f; Steps(ship, 1); return zdo.GetFloat("health".GetStableHashCode()); }
        try
        {
            ZNet.instance.SetNetTime(Now + 1);
            Drink();
            Throttle(ship, 4);
            // While engaged, the plunge leaves health at 999, and the ship's impact damage field
            // still reads 10 afterwards.
            Assert.Equal((999f, 10f), (Plunge(), ship.m_waterImpactDamage));
            // A last-priority prefix makes UpdateWaterForce throw mid-step; the impact damage must
            // still read 10 after the exception.
            var harmony = new Harmony("tests.throwing-water-force");
            harmony.Patch(AccessTools.Method(typeof(Ship), "UpdateWaterForce"), new HarmonyMethod(typeof(SailingTests), nameof(Throw)) { priority = Priority.Last });
            try { Assert.Throws<InvalidOperationException>(() => Steps(ship, 1)); }
            finally { harmony.UnpatchAll(harmony.Id); }
            Assert.Equal(10f, ship.m_waterImpactDamage);
            ship.RPC_Stop(0L);
            // Once stopped, the same plunge costs the full 10 points, from 999 to 989.
            Assert.Equal(989f, Plunge());
        }
        finally { Cleanup(ship); }
    }

    /// <summary>
    /// Harmony prefix whose only job is to make the patched method throw.
    /// </summary>
    private static void Throw() => throw new InvalidOperationException();

    [Fact]
    public void EngagementEndsByItself()
    {
        var ship = NewShip();
        var sailing = ship.GetComponent<StormSailing>();
        var helm = ship.m_shipControlls;
        // Engages fourth gear, breaks one condition, takes a single physics step and expects
        // disengagement, then restores the condition.
        void Check(Action leave, Action back)
        {
            Throttle(ship, 4);
            Assert.True(sailing.Active);
            leave();
            Steps(ship, 1);
            Assert.False(sailing.Active);
            back();
        }
        try
        {
            ZNet.instance.SetNetTime(Now + 1);
            Drink();
            Check(() => helm.RPC_ReleaseControl(0L, Me.GetPlayerID()), () => helm.RPC_RequestControl(0L, Me.GetPlayerID()));
            Check(() => ship.m_players.Clear(), () => ship.m_players.Add(Me));
            // Running past the 600 second mead ends engagement; drinking again restores it.
            Check(() => ZNet.instance.SetNetTime(Now + 601), () => Drink());
            var zdo = ship.GetComponent<ZNetView>().GetZDO();
            var owner = zdo.GetOwner();
            // A backward notch sent while the ZDO names another owner still disengages. The owner
            // is put back before the step, and one forward notch re-engages.
            Check(() => { zdo.SetOwner(owner + 1); ship.RPC_Backward(0L); zdo.SetOwner(owner); }, () => Throttle(ship, 1));
            // Rolling the ship 180 degrees about its forward axis also ends engagement; this is
            // the last case, so nothing is restored.
            Check(() => ship.transform.rotation = Quaternion.AngleAxis(180f, Vector3.forward), () => { });
        }
        finally { Cleanup(ship); }
    }

    [Fact]
    public void SailingRulesAndGearSettings()
    {
        string[] ships = ["VikingShip", "VikingShip_Ashlands", "Karve"];
        // Reference speeds for the three hulls, then reverse reference speeds; the Karve has zero
        // for both.
        Assert.Equal([9.632072f, 8.891129f, 0f, 3.1745f, 2.5128f, 0f], ships.Select(SailingRules.ReferenceSpeed).Concat(ships.Select(SailingRules.ReverseReferenceSpeed)));
        // The last two arguments are fixed at 20 and 1 for every case below.
        float Next(float current, float initial, float target) => SailingRules.NextSpeed(current, initial, target, 20f, 1f);
        // From 0 toward 20 the speed gains 1, and 19.5 snaps to 20. From 20 toward 10 it loses 1,
        // and 10.2 snaps to 10. Equal current and target values come back unchanged.
        Assert.Equal([1f, 20f, 19f, 10f, 5.5f, -5f], [Next(0f, 0f, 20f), Next(19.5f, 0f, 20f), Next(20f, 30f, 10f), Next(10.2f, 30f, 10f), Next(5f, 10f, 10f), Next(-5f, -5f, -5f)]);
        var config = Plugin.SailingConfig;
        // An unengaged gear uses the fourth gear's settings.
        Assert.Equal([config.Fourth, config.Fourth, config.Fifth, config.Reverse], new[] { SailingGear.None, SailingGear.Fourth, SailingGear.Fifth, SailingGear.Reverse }.Select(config.For));
        // Default speed multipliers: fourth 3, fifth 15, reverse 5.
        Assert.Equal([3f, 15f, 5f], new[] { config.Fourth, config.Fifth, config.Reverse }.Select(gear => gear.SpeedMultiplier.Value));
    }
}
