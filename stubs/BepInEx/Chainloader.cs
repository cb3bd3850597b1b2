// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plugin folder and adds the plugins, in dependency order, to one object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        public static void Start(string pluginDirectory)
        {
            HarmonyLib.HarmonyXRunOriginal.Apply();
            // Plugins in file-name order; an assembly the process already has is used as it is, not loaded twice.
            var found = new List<(Type type, BepInPlugin meta, string path)>();
            // Only the .dll files directly in this folder are read; BepInEx also searches the
            // plugin folder's subfolders.
            foreach (var path in Directory.GetFiles(pluginDirectory, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    var name = AssemblyName.GetAssemblyName(path).Name;
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var type in types)
                    if (!type.IsAbstract && type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() is { } meta)
                        found.Add((type, meta, path));
            }

            // Each plugin comes after the plugins it depends on.
            var ordered = new List<(Type type, BepInPlugin meta, string path)>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                var plugin = found.FirstOrDefault(p => p.meta.GUID == guid);
                if (plugin.type == null || !visited.Add(guid)) return;
                // A dependency whose plugin is absent is passed over and the plugin still loads,
                // where BepInEx skips a plugin that lacks a hard dependency.
                foreach (var dependency in plugin.type.GetCustomAttributes<BepInDependency>()) Visit(dependency.DependencyGUID);
                ordered.Add(plugin);
            }
            foreach (var plugin in found) Visit(plugin.meta.GUID);

            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var (type, meta, path) in ordered)
            {
                var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(path) };
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}
