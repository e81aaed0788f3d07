// Stand-in for BepInEx's plugin attributes: a plugin's identity and the plugins it depends on.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    /// <summary>
    /// Both arguments are dropped here; BepInEx keeps them as DependencyGUID and Flags.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
}
