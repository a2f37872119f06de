/*
 * Decides the minimum and maximum for an item. A per-item override read from the config text wins;
 * otherwise the settings of the item's category apply. Overrides are parsed lazily into a
 * dictionary keyed by resolved prefab name. That dictionary is rebuilt when ItemClassifier.Version
 * changes or after Invalidate. Until ItemClassifier reports Ready no overrides are built, so
 * lookups fall back to categories in the meantime.
 */
using System;
using System.Collections.Generic;

namespace BrireNo
{
    internal static class Rules
    {
        /// <summary>
        /// Null means the overrides must be rebuilt on the next lookup.
        /// </summary>
        private static Dictionary<string, KeyValuePair<int, int>> s_overrides;
        private static int s_builtForClassifier = -1;
        /// <summary>
        /// Holds every unknown name or malformed entry already logged, compared case-insensitively.
        /// Invalidate does not clear it, so each message is written only once.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Also clears the Reserve cache, because cached stock figures were worked out under the
        /// old rules.
        /// </summary>
        public static void Invalidate()
        {
            s_overrides = null;
            Reserve.InvalidateCache();
        }

        /// <summary>
        /// Returns false with min and max at zero when the feature is off, the name is empty, or
        /// neither an override nor a configured category matches. An override for the normalized
        /// name is checked before the category.
        /// </summary>
        public static bool TryGet(string prefabOrToken, out int min, out int max)
        {
            min = 0;
            max = 0;
            if (!Cfg.IsActive || string.IsNullOrEmpty(prefabOrToken))
                return false;

            string key = ItemClassifier.Normalize(prefabOrToken) ?? prefabOrToken;

            Dictionary<string, KeyValuePair<int, int>> overrides = Overrides();
            KeyValuePair<int, int> pair;
            if (overrides != null && overrides.TryGetValue(key, out pair))
            {
                min = pair.Key;
                max = pair.Value;
                return true;
            }

            Category category = ItemClassifier.Classify(key);
            CategoryConfig cat;
            if (category == Category.None || !Cfg.Categories.TryGetValue(category, out cat))
                return false;

            min = cat.Min.Value;
            max = cat.Max.Value;
            return true;
        }

        /// <summary>
        /// Without a rule both return 0, which Reserve.Available reads as no reserve.
        /// </summary>
        public static int Min(string prefab) { int min, max; return TryGet(prefab, out min, out max) ? min : 0; }
        public static int Max(string prefab) { int min, max; return TryGet(prefab, out min, out max) ? max : 0; }

        private static Dictionary<string, KeyValuePair<int, int>> Overrides()
        {
            if (s_overrides != null && s_builtForClassifier == ItemClassifier.Version)
                return s_overrides;
            // The cached dictionary may still be returned even if ItemClassifier is no longer
            // Ready, because the version check comes first.
            if (!ItemClassifier.Ready)
                return null;

            s_builtForClassifier = ItemClassifier.Version;
            s_overrides = new Dictionary<string, KeyValuePair<int, int>>(StringComparer.Ordinal);
            List<string> errors;
            foreach (OverrideEntry e in Parse(Cfg.PerItemOverrides != null ? Cfg.PerItemOverrides.Value : null, out errors))
            {
                string prefab = ItemClassifier.Resolve(e.Name);
                if (prefab == null)
                {
                    if (s_warned.Add(e.Name))
                        Log.Warn("Per-item override: unknown item '" + e.Name + "' (use the prefab name, e.g. Wood, or the in-game name).");
                    continue;
                }
                s_overrides[prefab] = new KeyValuePair<int, int>(e.Min, e.Max);
            }
            // Malformed entries are reported after the valid ones are stored and never stop the
            // build.
            foreach (string bad in errors)
                if (s_warned.Add(bad))
                    Log.Warn("Per-item override ignored: '" + bad + "' (expected Item:Min:Max).");
            return s_overrides;
        }

        /// <summary>
        /// Entries are separated by commas, semicolons or newlines, each as Item:Min:Max. Only the
        /// last two fields are numbers; the fields before them are joined back with colons, so
        /// "A:B:5:6" gives the name "A:B". Trim strips a trailing carriage return. "Wood:-5:99999"
        /// becomes Wood, 0, 50000 after clamping.
        /// </summary>
        internal static List<OverrideEntry> Parse(string text, out List<string> errors)
        {
            var list = new List<OverrideEntry>();
            errors = new List<string>();
            if (string.IsNullOrEmpty(text))
                return list;

            string[] parts = text.Split(new char[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in parts)
            {
                string part = raw.Trim();
                if (part.Length == 0)
                    continue;

                string[] f = part.Split(':');
                // An entry with fewer than three fields cannot hold a name and two numbers, so it
                // is recorded as an error.
                if (f.Length < 3) { errors.Add(part); continue; }
                string name = string.Join(":", f, 0, f.Length - 2).Trim();
                int min, max;
                if (name.Length == 0 || !int.TryParse(f[f.Length - 2].Trim(), out min) || !int.TryParse(f[f.Length - 1].Trim(), out max))
                { errors.Add(part); continue; }
                list.Add(new OverrideEntry { Name = name, Min = Clamp(min), Max = Clamp(max) });
            }
            return list;
        }

        internal struct OverrideEntry
        {
            public string Name;
            public int Min;
            public int Max;
        }

        /// <summary>
        /// Keeps both limits within 0 to 50000.
        /// </summary>
        private static int Clamp(int v) { return v < 0 ? 0 : (v > 50000 ? 50000 : v); }
    }
}
