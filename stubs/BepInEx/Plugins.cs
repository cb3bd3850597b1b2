// Stand-in for BepInEx's plugin model (BaseUnityPlugin, its attributes, PluginInfo) and HarmonyX's Harmony.UnpatchSelf.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // Info, Config and Logger look the plugin up in Chainloader.PluginInfos by its GUID, so they are ready in Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ConfigFile config;
        private ManualLogSource logger;

        public PluginInfo Info => info ??= Chainloader.PluginInfos.TryGetValue(GetType().GetCustomAttribute<BepInPlugin>().GUID, out var found)
            ? found
            : new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location, Instance = this };
        public ConfigFile Config => config ??= new ConfigFile();
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}

namespace HarmonyLib
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection.Emit;

    // HarmonyX's UnpatchSelf, handing on to Lib.Harmony's UnpatchAll.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }

    // HarmonyX lets a prefix take `ref bool __runOriginal` to skip the original; Lib.Harmony 2.4.3 passes that
    // flag by value, which gives an invalid program. The chainloader amends Harmony's emitter once, before any
    // plugin loads, so that such a prefix gets the flag's address, as under HarmonyX.
    internal static class HarmonyXRunOriginal
    {
        private static bool applied;

        internal static void Apply()
        {
            if (applied) return;
            applied = true;
            var tools = typeof(Harmony).Assembly.GetType("HarmonyLib.MethodCreatorTools", true);
            new Harmony("BepInEx.HarmonyX").Patch(AccessTools.Method(tools, "EmitCallParameter"),
                postfix: new HarmonyMethod(typeof(HarmonyXRunOriginal), nameof(Postfix)));
        }

        private static void Postfix(object creator, MethodInfo patch, List<CodeInstruction> __result)
        {
            if (!patch.GetParameters().Any(parameter => parameter.Name == "__runOriginal" && parameter.ParameterType.IsByRef)) return;
            var config = Traverse.Create(creator).Field("config").GetValue();
            var flag = Traverse.Create(config).Field("runOriginalVariable").GetValue();
            foreach (var instruction in __result)
                if (flag != null && instruction.opcode == OpCodes.Ldloc && instruction.operand == flag) instruction.opcode = OpCodes.Ldloca;
        }
    }
}
