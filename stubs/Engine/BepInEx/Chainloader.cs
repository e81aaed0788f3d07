// Stand-in for BepInEx's chainloader: the table of loaded plugins, and a loader the stand-in game calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Stand-in loader: other GUIDs count as loaded (no instance); every [BepInPlugin] type of the
        // assembly is registered first, then added to a "BepInEx_Manager" object so its Awake runs.
        public static void Start(string pluginAssemblyPath, IEnumerable<string> otherLoadedGuids)
        {
            var log = new ManualLogSource("BepInEx");
            foreach (var guid in otherLoadedGuids ?? Enumerable.Empty<string>())
                PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            if (string.IsNullOrEmpty(pluginAssemblyPath)) return;

            var assembly = Load(pluginAssemblyPath);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var plugins = types
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => (Type: t, Metadata: t.GetCustomAttribute<BepInPlugin>()))
                .Where(p => p.Metadata != null)
                .ToList();
            foreach (var (_, metadata) in plugins)
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };

            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            foreach (var (type, metadata) in plugins)
            {
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                try { manager.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}"); }
            }
        }

        // Binds by name first, so a plugin the game (or a test) also references is loaded once, not twice.
        private static Assembly Load(string path)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }
    }
}
