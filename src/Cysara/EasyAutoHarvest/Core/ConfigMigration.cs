/*
 * Reads the raw text of an INI-style config file and turns legacy keys from the Server section
 * into seeds for their new locations. GetSeeds first parses every "key = value" line into a map
 * keyed by section and key. The local Bind function then emits a seed only when the new key is
 * absent and the old Server key is present. Settings applies the returned seeds after binding its
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Cysara.EasyAutoHarvest.Core
{
    internal readonly struct ConfigSeed
    {
        public readonly string Section, Key, SerializedValue;

        public ConfigSeed(string section, string key, string value)
        {
            Section = section;
            Key = key;
            SerializedValue = value;
        }
    }

    internal static class ConfigMigration
    {
        public static List<ConfigSeed> GetSeeds(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var reader = new StringReader(text))
            {
                string section = "";
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // A bracketed line switches the current section. Lines that come before any
                    // header fall under the empty section.
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) section = line.Substring(1, line.Length - 2);
                    else
                    {
                        int equals = line.IndexOf('=');
                        // Lines without '=' are ignored, and a later duplicate key overwrites the
                        // earlier one. ReadLine never returns a newline, so the newline separator
                        // cannot merge two different section and key pairs.
                        if (equals >= 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            var seeds = new List<ConfigSeed>();
            // The old Server/ExcludedPrefabs value seeds both the new server blacklist and the
            // local exclusions.
            Bind("ExcludedPrefabs", "Server", "BlacklistedPrefabs");
            Bind("ExcludedPrefabs", "Local", "ExcludedPrefabs");
            Bind("RespectAutoPickupToggle", "Local", "RespectAutoPickupToggle");
            Bind("SkipWhenInventoryFull", "Local", "SkipWhenInventoryFull");
            return seeds;

            void Bind(string oldKey, string section, string key)
            {
                string value;
                if (!values.ContainsKey(section + "\n" + key) && values.TryGetValue("Server\n" + oldKey, out value) && value != null)
                    seeds.Add(new ConfigSeed(section, key, value));
            }
        }
    }
}
