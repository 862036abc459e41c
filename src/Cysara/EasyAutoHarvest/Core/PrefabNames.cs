/*
 * Normalizes Unity instance names and parses user-entered lists of exact prefab names.
 */
using System;
using System.Collections.Generic;
namespace Cysara.EasyAutoHarvest.Core
{
    internal static class PrefabNames
    {
        /// <summary>
        /// Strips one trailing "(Clone)", which is 7 characters, so "Rock(Clone)" gives "Rock".
        /// </summary>
        public static string Canonical(string name)
        {
            // Unity instances use "(Clone)".
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
        }

        public static HashSet<string> ParseExclusions(string value)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Commas, semicolons and line breaks all act as separators. Entries are trimmed,
            // blanks are dropped and duplicates collapse, while matching stays case-sensitive.
            foreach (string part in value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = part.Trim();
                if (trimmed.Length != 0) names.Add(trimmed);
            }
            return names;
        }
    }
}
