// Stand-in for BepInEx's BaseUnityPlugin: a plugin component with its own logger, config file and info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Runs when AddComponent constructs the plugin, before its Awake.
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
        if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            info = new PluginInfo { Metadata = metadata };
        info.Instance = this;
        Info = info;
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
