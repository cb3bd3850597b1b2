/*
 * Confirms that the BepInEx chainloader loads the plugin with its Harmony patches applied. Also
 * checks that an owned smelter runs at the configured processing speed while an unowned one does
 * not.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class PluginTests
{
    private readonly HostFixture host;
    public PluginTests(HostFixture host) => this.host = host;

    [Fact]
    public void HostLoadsThePluginAndAppliesEveryPatchClass()
    {
        var plugin = Chainloader.PluginInfos[Plugin.Guid].Instance;
        Assert.IsType<Plugin>(plugin);
        Assert.NotNull(Plugin.Atlas);
        // Collects the declaring types of every prefix, postfix, transpiler and finalizer
        // registered under the plugin's GUID.
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.Guid).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        // Every type carrying a HarmonyPatch attribute must own at least one applied patch or
        // declare a reverse patch.
        var classes = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        Assert.NotEmpty(classes);
        foreach (var type in classes)
        {
            // SailingWave and LegacyBellows carry only their reverse patches at class level.
            var reverse = type.GetMethods(AccessTools.all).FirstOrDefault(m => m.GetCustomAttribute<HarmonyReversePatch>() != null);
            Assert.True(patched.Contains(type) || reverse != null, type.FullName + " has no patch applied");
        }
        // A reverse patch that was not installed throws NotSupportedException.
        AccessTools.Method(typeof(LegacyBellows), "SendDestroyed").Invoke(null, [ZDOMan.instance]);
        AccessTools.Method(typeof(SailingWave), "OriginalSurface").Invoke(null, [WaterVolume.Instances[0], Vector3.zero, 1f]);
    }

    [Fact]
    public void OwnedSmelterProcessesAtTheConfiguredSpeed()
    {
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 1000);
        try
        {
            // NewSmelter stamps each start 10 s before now. An unowned smelter therefore gets a
            // delta of 10, and an owned one at multiplier 25 gets 250.
            Assert.Equal(250, NewSmelter(owned: true).GetDeltaTime(), 3);
            Assert.Equal(10, NewSmelter(owned: false).GetDeltaTime(), 3);
            Plugin.ProcessingConfig.SpeedMultiplier.Value = 1;
            Assert.Equal(10, NewSmelter(owned: true).GetDeltaTime(), 3);
        }
        finally
        {
            // Puts back 25, the multiplier the first assertion relies on.
            Plugin.ProcessingConfig.SpeedMultiplier.Value = 25;
            foreach (var smelter in made) UnityEngine.Object.DestroyImmediate(smelter);
        }
    }

    private readonly System.Collections.Generic.List<GameObject> made = new();

    private Smelter NewSmelter(bool owned)
    {
        var holder = new GameObject("smelter", typeof(ZNetView), typeof(Smelter));
        made.Add(holder);
        var zdo = holder.GetComponent<ZNetView>().GetZDO();
        // Giving the ZDO another session's ID makes this smelter not owned here.
        if (!owned) zdo.SetOwner(ZDOMan.GetSessionID() + 1);
        zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-10).Ticks);
        return holder.GetComponent<Smelter>();
    }
}
