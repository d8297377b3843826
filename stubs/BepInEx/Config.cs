// Stand-in for the mod loader (BepInEx): config files of sections, described entries and `Key = Value` lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    public string Section { get; }
    public string Key { get; }
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public override string ToString() => Section + "." + Key;
}

public sealed class ConfigDescription
{
    public string Description { get; }
    public ConfigDescription(string description) => Description = description ?? "";
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
    }

    public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
    // Text that doesn't read as this entry's type gives the default, as a bad line in the file does.
    public void SetSerializedValue(string text) => BoxedValue = ConfigFile.Read(text, SettingType, out var v) ? v : DefaultValue;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) => _value = value;

    public T Value
    {
        get => _value;
        set
        {
            // Same value: no save and no event, so a handler never fires for nothing.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            // Every change saves the file at once, because this stub has no SaveOnConfigSet switch
            // to turn that off as BepInEx's ConfigFile has.
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile
{
    readonly List<ConfigEntryBase> _entries = new();
    // Lines read from the file, by section and key; those not bound yet are written back as they were.
    Dictionary<(string, string), string> _read = new();
    bool _reloading;

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        _read = ReadFile();
        if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        if (_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntryBase old)
            return (ConfigEntry<T>)old;
        // Only strings, enums, bool, int, float and double can be bound here, and anything else
        // throws ArgumentException, whereas BepInEx's own converters also accept types such as
        // long, byte and Color.
        if (!(typeof(T) == typeof(string) || typeof(T).IsEnum || typeof(T) == typeof(bool) || typeof(T) == typeof(int)
              || typeof(T) == typeof(float) || typeof(T) == typeof(double)))
            throw new ArgumentException("no config type " + typeof(T).Name);
        // The file's value when it reads as T, else the default.
        T value = _read.TryGetValue((section, key), out var text) && Read(text, typeof(T), out var v) ? (T)v : defaultValue;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value, new ConfigDescription(description));
        _entries.Add(entry);
        Save();
        return entry;
    }

    public void Save()
    {
        if (_reloading) return;
        var sb = new StringBuilder();
        var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Definition.Section, e.Definition.Key)));
        var sections = _entries.Select(e => e.Definition.Section).Concat(_read.Keys.Select(k => k.Item1)).Distinct();
        foreach (var section in sections)
        {
            sb.Append('[').Append(section).Append("]\n");
            foreach (var e in _entries.Where(e => e.Definition.Section == section))
            {
                sb.Append('\n');
                foreach (var line in e.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                    sb.Append("## ").Append(line.Trim()).Append('\n');
                if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                // BepInEx also writes a "# Setting type:" line above each entry, but this stub
                // writes only the description, the acceptable values for enums and the default.
                sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
            }
            foreach (var kv in _read.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                sb.Append('\n').Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
            sb.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }

    // Reads the file again: each entry whose line changed takes the new value (a line that doesn't read
    // gives the default) and raises SettingChanged; entries missing from the file keep theirs.
    public void Reload()
    {
        // Unlike BepInEx's ConfigFile, this stub has no ConfigReloaded event to raise once the new
        // values are in.
        _read = ReadFile();
        _reloading = true;
        try
        {
            foreach (var e in _entries)
                if (_read.TryGetValue((e.Definition.Section, e.Definition.Key), out var text))
                    e.SetSerializedValue(text);
        }
        finally { _reloading = false; }
    }

    Dictionary<(string, string), string> ReadFile()
    {
        var found = new Dictionary<(string, string), string>();
        if (!File.Exists(ConfigFilePath)) return found;
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) found[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
        return found;
    }

    // Invariant culture both ways, so "0.75" means the same in every locale.
    internal static string Write(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static bool Read(string text, Type type, out object value)
    {
        value = null;
        text = (text ?? "").Trim();
        try
        {
            if (type == typeof(string)) value = text;
            else if (type.IsEnum)
            {
                if (!Enum.GetNames(type).Contains(text, StringComparer.OrdinalIgnoreCase)) return false;
                value = Enum.Parse(type, text, true);
            }
            else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException || e is OverflowException) { return false; }
    }
}
