// Stand-in for BepInEx's ConfigEntry<T>: one bound setting; setting Value clamps it and saves the file.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

// What the config file writes for an entry of any type.
public abstract class ConfigEntryBase
{
    internal ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    internal string Section { get; }
    internal string Key { get; }
    public ConfigDescription Description { get; }
    internal abstract Type SettingType { get; }
    internal abstract object BoxedDefault { get; }
    internal abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile file;
    private T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(section, key, description)
    {
        this.file = file;
        DefaultValue = defaultValue;
        value = Clamped(defaultValue);
    }

    public T DefaultValue { get; }

    public T Value
    {
        get => value;
        set
        {
            var clamped = Clamped(value);
            if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
            this.value = clamped;
            file.Save();
        }
    }

    internal override Type SettingType => typeof(T);
    internal override object BoxedDefault => DefaultValue;
    internal override object BoxedValue => value;

    // A value read from the file: clamped, not saved.
    internal void Load(T read) => value = Clamped(read);

    private T Clamped(T candidate) =>
        Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(candidate) : candidate;
}
