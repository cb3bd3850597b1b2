// Replacement of Jotunn's plugin class and its Jotunn.Utils attributes: patches the game so PrefabManager reports vanilla prefabs.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.30.2")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private Harmony harmony;

        /// <summary>
        /// Installs only the patch that PrefabManager needs, while Jotunn's own Awake also starts
        /// its managers.
        /// </summary>
        private void Awake()
        {
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabManager.VanillaPrefabsAvailable)));
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
