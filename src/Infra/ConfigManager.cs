using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace App_EngineSteer.Infra
{
    /// <summary>
    /// The numeric values 0 and 1 are part of the type, so keep them fixed.
    /// </summary>
    internal enum Endian
    {
        Little = 0,
        Big = 1
    }

    internal static class ConfigManager
    {
        /// <summary>
        /// Set only in the static constructor; everything else in this class depends on it.
        /// </summary>
        private static readonly string _dataDir;      // Same as Config.RootDir
        private static readonly string _configPath;   // data\config.txt
        private static bool _loaded;
        private static readonly object _ioLock = new();
        // Parsed key/value pairs from the config file
        private static readonly Dictionary<string, string> _map
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Resolved CAN endian for encode/decode paths.</summary>
        public static Endian CanEndian { get; private set; } = Endian.Little;

        /// <summary>
        /// Runs once, when the class is first used: it makes sure the directory and file exist,
        /// loads the file, then resolves the endian.
        /// </summary>
        static ConfigManager()
        {
            // Ensure folders exist and your existing path logic runs first.
            _ = Config.RootDir;
            // Reading Config.RootDir first triggers Config's own path setup before this value is
            // taken.
            _dataDir = Config.RootDir;

            // LOG: Confirm App_Resource folder path found.
            App.Log.Msg($"data_dir: [{_dataDir}]");

            Directory.CreateDirectory(_dataDir);

            // A null file name becomes an empty one, which would point the path at the directory
            // itself.
            _configPath = Path.Combine(_dataDir, Config.file_config_txt ?? string.Empty);
            if (!File.Exists(_configPath))
            {
                CreateDefaultConfigFile();
            }

            Load();

            // --- Resolve CanEndian from config, with safe fallback ---
            try
            {
                // Matching is trimmed and case-insensitive, so "BE", " Big " and "b" all mean Big.
                var raw = Get("can_endian", "little").Trim().ToLowerInvariant();
                switch (raw)
                {
                    case "big":
                    case "be":
                    case "b":
                        CanEndian = Endian.Big;
                        break;

                    case "little":
                    case "le":
                    case "l":
                        CanEndian = Endian.Little;
                        break;

                    default:
                        // Unknown values keep the safe default (Little)
                        CanEndian = Endian.Little;
                        break;
                }
                // Friendly log so you can verify your config is taking effect
                App.Log.Msg($"[Config] CAN endian = {CanEndian} (from 'can_endian = {raw}')");
            }
            catch (Exception ex)
            {
                CanEndian = Endian.Little;
                App.Log.Warn("[Config] Failed to parse can_endian, defaulting to Little. " + ex.Message);
            }

            // Set last, so IsLoaded is true only after a complete load.
            _loaded = true;
        }

        /// <summary>Host data directory from Config.RootDir.</summary>
        public static string DataDirectory => _dataDir;

        /// <summary>Full path to the config file.</summary>
        public static string ConfigFilePath => _configPath;


        /// <summary>
        /// Writes the whole file; called only when no config file exists, so user edits are never
        /// overwritten.
        /// </summary>
        private static void CreateDefaultConfigFile()
        {
            string[] defaultContent = new[] {
                "# App_EngineSteer configuration (created automatically)",
                "# Edit values and [restart app]. All times are in seconds unless stated.",
                "# [comment lines] starts as [#] and must be on a separate line.",
                "",
                "# EngineSteer START-UP #",
                "Data_directory = Apps\\App_EngineSteer_Group\\App_EngineSteer\\data",
                "",
                "EngineSteer_command_port = 50201",
                "EngineSteer_alt_command_port = 50202",
                "EngineSteer_squawk_port = 50203",
                "",
                "# EngineSteer CANBUS parameters #",
                "EngineSteer_usb_port = xxxxx",
                "EngineSteer_baudrate = xxxxx",
                "",
                "# EngineSteer CANBUS Endian-ness # little or big #",
                "can_endian = little",
                ""
            };

            File.WriteAllLines(_configPath, defaultContent);
        }

        /// <summary>
        /// Clears the map first, so a missing file leaves every key unset and Get returns
        /// fallbacks.
        /// </summary>
        private static void Load()
        {
            // Reset the configuration map and clear existing values
            _map.Clear();
            if (!File.Exists(_configPath))
                return;  // If the config file doesn't exist, skip loading

            foreach (var raw in File.ReadAllLines(_configPath))
            {
                var line = raw.Trim();
                // A '#' after a value is not treated as a comment and stays part of the value.
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    continue;  // Skip empty and comment lines

                // Split the key and value, trim whitespace
                var idx = line.IndexOf('=');
                // A line with no '=' gives -1 and one starting with '=' gives 0; both are skipped.
                if (idx <= 0)
                    continue;  // Invalid line, skip it

                var key = line.Substring(0, idx).Trim();
                // The split is at the first '=', so the value may contain more '='. Example: "a =
                // b=c" gives key "a", value "b=c".
                var val = line.Substring(idx + 1).Trim();

                // Covers a key made only of spaces before '=', which trims down to nothing.
                if (key.Length == 0)
                    continue;  // Skip empty keys

                // Store the key-value pair in the configuration map
                _map[key] = val;
            }
        }

        /// <summary>
        /// A missing key is treated as an empty string and gets the default.
        /// </summary>
        public static double GetDouble(string key, double defaultValue = 0.0)
        {
            return ParseDoubleFlexible(Get(key), defaultValue);
        }

        /// <summary>
        /// Tries, in order: invariant culture, then current culture, then commas swapped for dots.
        /// Example: "12,5 kts" gives 12.5 when neither culture reads "12,5".
        /// </summary>
        private static double ParseDoubleFlexible(string s, double def)
        {
            if (string.IsNullOrWhiteSpace(s)) return def;

            // remove common unit suffixes like "knots" or "kts"
            s = System.Text.RegularExpressions.Regex
                .Replace(s, @"\s*(knots?|kts?|kt)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Trim();

            // try invariant first (handles '.')
            if (double.TryParse(s,
                NumberStyles.Float, // allows leading/trailing ws, sign, decimal, exponent; no thousands, so "12,5" is not read as 125
                CultureInfo.InvariantCulture,
                out var v))
                return v;

            // try current locale
            if (double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out v))
                return v;

            // tolerate comma as decimal and parse invariant again
            s = s.Replace(',', '.');
            // After the swap, a thousands comma becomes a dot, so "1,234.5" no longer parses on
            // this last try.
            if (double.TryParse(s,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out v))
                return v;

            return def;
        }
        /// <summary>
        /// Only the word "true", in any letter case, turns this on; "1" or "yes" read as false.
        /// </summary>
        public static bool SimCaptureEnabled =>
    Get("sim_capture_enabled", "false").Trim()
        .Equals("true", StringComparison.OrdinalIgnoreCase);


        /// <summary>True after first load.</summary>
        public static bool IsLoaded => _loaded;

        /// <summary>Full path to the config file.</summary>
        public static string ConfigPath => _configPath;

        /// <summary>Read string value for key, or fallback.</summary>
        public static string Get(string key, string fallback = "")
            => _map.TryGetValue(key, out var v) ? v : fallback;

        /// <summary>Read int value for key, or fallback.</summary>
        public static int GetInt(string key, int fallback = 0)
            => int.TryParse(Get(key), out var v) ? v : fallback;


    }
}
