// Stand-in for BepInEx's ConfigFile: a .cfg file of [Section]s and `Key = value` lines with comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly object sync = new();
    private readonly BepInPlugin owner;
    private readonly List<ConfigEntryBase> entries = new();
    // Values read from the file, by section and key; kept for entries bound later (and written back).
    private readonly Dictionary<(string Section, string Key), string> read = new();

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Read();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Section and key are not checked here, unlike BepInEx, whose ConfigDefinition throws on
    /// characters such as '=', '[' or ']'.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        lock (sync)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}.");

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (read.TryGetValue((section, key), out var text) && TryParse(text, out T value)) entry.Load(value);
            entries.Add(entry);
            Save();
            return entry;
        }
    }

    // Writes every section with its entries' descriptions, defaults, ranges and values.
    public void Save()
    {
        lock (sync)
        {
            var text = new StringBuilder();
            if (owner != null)
                text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append($"[{section}]\n\n");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    var description = entry.Description.Description;
                    if (description.Length > 0)
                        foreach (var line in description.Split('\n')) text.Append($"## {line.TrimEnd('\r')}\n");
                    text.Append($"# Setting type: {entry.SettingType.Name}\n");
                    text.Append($"# Default value: {ToText(entry.BoxedDefault)}\n");
                    if (entry.Description.AcceptableValues is { } acceptable) text.Append(acceptable.ToDescriptionString()).Append('\n');
                    text.Append($"{entry.Key} = {ToText(entry.BoxedValue)}\n\n");
                }
                // Values in the file that nothing has bound (yet) stay in it.
                foreach (var ((_, key), value) in read.Where(r => r.Key.Section == section && !entries.Any(e => e.Section == section && e.Key == r.Key.Key)))
                    text.Append($"{key} = {value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    private void Read()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
            var equals = line.IndexOf('=');
            if (equals <= 0) continue;
            read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }

    internal static string ToText(object value) => value switch
    {
        bool b => b ? "true" : "false",
        null => "",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    // bool, numbers (invariant culture), enums and strings; false when the text does not parse.
    private static bool TryParse<T>(string text, out T value)
    {
        value = default;
        try
        {
            object parsed = typeof(T) == typeof(string) ? text
                : typeof(T) == typeof(bool) ? bool.Parse(text)
                : typeof(T) == typeof(int) ? int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)
                : typeof(T) == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            value = (T)parsed;
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            return false;
        }
    }
}
