/*
 * Keeps user settings as a flat string-to-string dictionary that is loaded once in the constructor
 * and rewritten to a JSON file after every property set. Each property reads through Get, which
 * falls back to a per-key default without storing it, and writes through Set, which updates the
 * dictionary and saves at once. When no file exists yet, the legacy migrations are merged into a
 * new dictionary and written out straight away, so later starts read the file instead of migrating
 * again. Boolean settings are stored as text and parsed on every read.
 */
using System.IO;
using System.Text.Json;

namespace Ralneren.Csta.UniConnect.DomainServices.Configuration
{
    /// <summary>
    /// JSON-backed settings store. Settings live at
    /// <c>%APPDATA%\Uni-Connect\settings.json</c>. If the file does not yet
    /// exist, the values of the legacy settings migrations are imported once
    /// and a new file is written.
    /// </summary>
    public sealed class ConfigurationManager : IConfigurationManager
    {
        private readonly string _filePath;
        private readonly ConfigurationDefaults _defaults;
        /// <summary>
        /// Snapshotted with ToArray so the supplied sequence is enumerated once; it is read only by
        /// Load during construction.
        /// </summary>
        private readonly IReadOnlyList<ILegacySettingsMigration> _migrations;
        /// <summary>
        /// Live copy of every stored setting, keyed by the property names that nameof produces, so
        /// renaming a property leaves its old stored value unread.
        /// </summary>
        private readonly Dictionary<string, string> _values;

        public ConfigurationManager(
            ConfigurationDefaults defaults,
            IEnumerable<ILegacySettingsMigration> migrations)
            : this(DefaultFilePath(), defaults, migrations)
        {
        }

        /// <summary>
        /// Takes the file path directly; omitted defaults become a fresh ConfigurationDefaults and
        /// omitted migrations an empty list.
        /// </summary>
        internal ConfigurationManager(
            string filePath,
            ConfigurationDefaults? defaults = null,
            IEnumerable<ILegacySettingsMigration>? migrations = null)
        {
            _filePath = filePath;
            _defaults = defaults ?? new ConfigurationDefaults();
            _migrations = migrations?.ToArray() ?? [];
            // Must come last, because Load reads _filePath and _migrations and may call Save,
            // which also needs _filePath.
            _values = Load();
        }

        private static string DefaultFilePath()
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Uni-Connect");
            // The folder is not created here; Save creates it before the first write.
            return Path.Combine(directory, "settings.json");
        }

        public string Integration
        {
            get => Get(nameof(Integration), "custom");
            set => Set(nameof(Integration), value);
        }

        public string ShortKey
        {
            get => Get(nameof(ShortKey), "F2");
            set => Set(nameof(ShortKey), value);
        }

        public string ApiServer
        {
            get => Get(nameof(ApiServer), _defaults.ApiServer);
            set => Set(nameof(ApiServer), value);
        }

        public string AuthenticationServer
        {
            get => Get(nameof(AuthenticationServer), _defaults.AuthenticationServer);
            set => Set(nameof(AuthenticationServer), value);
        }

        public string DomainSuffix
        {
            get => Get(nameof(DomainSuffix), ".pbx.telephony.example");
            set => Set(nameof(DomainSuffix), value);
        }

        public string Extension
        {
            get => Get(nameof(Extension), string.Empty);
            set => Set(nameof(Extension), value);
        }

        public string PopUp
        {
            get => Get(nameof(PopUp), string.Empty);
            set => Set(nameof(PopUp), value);
        }

        public string PopUpInt
        {
            get => Get(nameof(PopUpInt), string.Empty);
            set => Set(nameof(PopUpInt), value);
        }

        public string PopUpSup
        {
            get => Get(nameof(PopUpSup), string.Empty);
            set => Set(nameof(PopUpSup), value);
        }

        public bool AutoMonitor
        {
            // Set stores "True" or "False", which bool.Parse reads back case-insensitively; stored
            // text that is neither word makes this getter throw FormatException.
            get => bool.Parse(Get(nameof(AutoMonitor), "false"));
            set => Set(nameof(AutoMonitor), value.ToString());
        }

        public bool PopUpOnAnswer
        {
            get => bool.Parse(Get(nameof(PopUpOnAnswer), "false"));
            set => Set(nameof(PopUpOnAnswer), value.ToString());
        }

        public bool RemoveLeadingZero
        {
            get => bool.Parse(Get(nameof(RemoveLeadingZero), "true"));
            set => Set(nameof(RemoveLeadingZero), value.ToString());
        }

        public bool Convert002Plus
        {
            get => bool.Parse(Get(nameof(Convert002Plus), "false"));
            set => Set(nameof(Convert002Plus), value.ToString());
        }

        public string CountryCode
        {
            get => Get(nameof(CountryCode), "+45");
            set => Set(nameof(CountryCode), value);
        }

        public string Theme
        {
            get => Get(nameof(Theme), "System");
            set => Set(nameof(Theme), value);
        }

        public string Language
        {
            get => Get(nameof(Language), "System");
            set => Set(nameof(Language), value);
        }

        private string Get(string key, string defaultValue)
        {
            // A missing key returns defaultValue without adding it, so a default reaches the file
            // only once its property is set.
            return _values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        private void Set(string key, string value)
        {
            _values[key] = value;
            // Each assignment rewrites the whole file, so setting several properties in a row
            // performs one write per property.
            Save();
        }

        private Dictionary<string, string> Load()
        {
            // An existing file, even a malformed one, takes precedence; the migrations run only
            // when the file is absent.
            if (File.Exists(_filePath))
            {
                try
                {
                    var json = File.ReadAllText(_filePath);
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                           ?? [];
                }
                catch (Exception)
                {
                    // An unreadable or invalid file yields an empty store, so every getter returns
                    // its default, and the next Set overwrites the file with only the values set
                    // since.
                    return [];
                }
            }

            var values = new Dictionary<string, string>();
            foreach (var migration in _migrations)
            {
                foreach (var (key, value) in migration.Load())
                {
                    // Migrations apply in the given order, so a later one overwrites a key that an
                    // earlier one also returned.
                    values[key] = value;
                }
            }

            // Written even when the migrations return nothing, producing an empty JSON object, so
            // the migration step is skipped on the next start if the write succeeds.
            Save(values);
            return values;
        }

        private void Save()
        {
            Save(_values);
        }

        private void Save(Dictionary<string, string> values)
        {
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
                // Settings persistence failures must not crash the app.
            }
        }
    }
}
