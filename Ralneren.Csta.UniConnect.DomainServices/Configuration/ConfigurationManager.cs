/*
 * Keeps user settings as string key/value pairs in a JSON file under the user's application data
 * folder and exposes each one as a typed property with a fallback default. The dictionary is
 * loaded once in the constructor, and every property set writes the whole dictionary back to disk
 * at once. When the file does not exist yet, values from the legacy migrations are merged in order
 * and written out, so later starts read the file instead. Read and write errors are swallowed, so
 * a bad or unwritable file yields defaults rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Ralneren.Csta.UniConnect.DomainServices.Configuration;

public sealed class ConfigurationManager : IConfigurationManager
{
    private readonly string _filePath;
    private readonly ConfigurationDefaults _defaults;
    private readonly IReadOnlyList<ILegacySettingsMigration> _migrations;
    /// <summary>
    /// Holds only keys that were loaded or set. Missing keys fall through to the per-property
    /// default in Get, and that default is never written back.
    /// </summary>
    private readonly Dictionary<string, string> _values;

    public string Integration
    {
        get => Get("Integration", "custom");
        set => Set("Integration", value);
    }
    public string ShortKey
    {
        get => Get("ShortKey", "F2");
        set => Set("ShortKey", value);
    }

    public string ApiServer
    {
        get => Get("ApiServer", _defaults.ApiServer);
        set => Set("ApiServer", value);
    }

    public string AuthenticationServer
    {
        get => Get("AuthenticationServer", _defaults.AuthenticationServer);
        set => Set("AuthenticationServer", value);
    }

    public string DomainSuffix
    {
        get => Get("DomainSuffix", ".pbx.telephony.example");
        set => Set("DomainSuffix", value);
    }

    public string Extension
    {
        get => Get("Extension", string.Empty);
        set => Set("Extension", value);
    }

    public string PopUp
    {
        get => Get("PopUp", string.Empty);
        set => Set("PopUp", value);
    }

    public string PopUpInt
    {
        get => Get("PopUpInt", string.Empty);
        set => Set("PopUpInt", value);
    }

    public string PopUpSup
    {
        get => Get("PopUpSup", string.Empty);
        set => Set("PopUpSup", value);
    }

    public bool AutoMonitor
    {
        // bool.Parse throws FormatException unless the stored text is 'True' or 'False'
        // (case-insensitive), so a hand-edited 'yes' breaks this getter. The setter always writes
        // one of those two forms.
        get => bool.Parse(Get("AutoMonitor", "false"));
        set => Set("AutoMonitor", value.ToString());
    }

    public bool PopUpOnAnswer
    {
        get => bool.Parse(Get("PopUpOnAnswer", "false"));
        set => Set("PopUpOnAnswer", value.ToString());
    }

    public bool RemoveLeadingZero
    {
        get => bool.Parse(Get("RemoveLeadingZero", "true"));
        set => Set("RemoveLeadingZero", value.ToString());
    }

    public bool Convert002Plus
    {
        get => bool.Parse(Get("Convert002Plus", "false"));
        set => Set("Convert002Plus", value.ToString());
    }

    public string CountryCode
    {
        get => Get("CountryCode", "+45");
        set => Set("CountryCode", value);
    }

    public string Theme
    {
        get => Get("Theme", "System");
        set => Set("Theme", value);
    }

    public string Language
    {
        get => Get("Language", "System");
        set => Set("Language", value);
    }

    public ConfigurationManager(ConfigurationDefaults defaults, IEnumerable<ILegacySettingsMigration> migrations)
        : this(DefaultFilePath(), defaults, migrations) { }

    /// <summary>
    /// Null defaults or migrations fall back to a new ConfigurationDefaults and an empty list.
    /// _migrations must be assigned before Load runs, because Load reads it.
    /// </summary>
    internal ConfigurationManager(string filePath, ConfigurationDefaults defaults = null,
        IEnumerable<ILegacySettingsMigration> migrations = null)
    {
        _filePath = filePath;
        _defaults = defaults ?? new ConfigurationDefaults();
        _migrations = migrations?.ToArray() ?? Array.Empty<ILegacySettingsMigration>();
        _values = Load();
    }

    private static string DefaultFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Uni-Connect", "settings.json");

    private string Get(string key, string defaultValue)
    {
        return _values.TryGetValue(key, out var value) ? value : defaultValue;
    }

    private void Set(string key, string value)
    {
        _values[key] = value;
        Save();
    }

    private Dictionary<string, string> Load()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                // A file holding the JSON literal null gives null, which ?? replaces. A non-string
                // value such as a number or true makes deserialization throw and lands in the
                // empty result.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? new();
            }
            catch (Exception)
            {
            }

            // A file that exists but cannot be read yields empty values and is neither migrated
            // nor rewritten here. The next Set replaces its content with only the keys set in this
            // run.
            return new();
        }

        // First run with the new store: pull values from the legacy store, then
        // persist so the migration only happens once.
        var values = new Dictionary<string, string>();
        foreach (var migration in _migrations)
        {
            foreach (var (key, value) in migration.Load())
            {
                // When two migrations return the same key, the later one in the list wins.
                values[key] = value;
            }
        }

        // Saved even when the migrations yield nothing, so an empty '{}' file marks migration as
        // done. If this save fails, migration runs again on the next start.
        Save(values);
        return values;
    }

    private void Save() => Save(_values);

    private void Save(Dictionary<string, string> values)
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            // GetDirectoryName gives null or empty for a bare file name, and the file is then
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch (Exception)
        {
        }
    }
}
