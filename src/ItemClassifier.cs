/*
 * Builds a map from every item prefab to a Category, plus a map from each item's name token to its
 * prefab. It builds on first use and again whenever the item database, its recipe count or the
 * scene's prefab list changes. Build first gathers facts from recipes and from every loaded prefab
 * and build piece, then hands each item and those facts to ClassifyOne, whose fixed rule order
 * picks the category. Every public query goes through EnsureBuilt, so callers never build
 * explicitly and get None or null while the database is empty. Resolve adds a case-insensitive
 * lookup of localised display names that is rebuilt when the language changes.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Category assignment for every craftable item, derived from the live game data rather than
    /// a hand-maintained table, so it tracks updates. Pure functions are split out (see
    /// <see cref="ClassifyOne"/>) so they can be unit tested without Unity.
    /// </summary>
    internal static class ItemClassifier
    {
        /// <summary>
        /// Starts at zero and goes up by one on every rebuild; nothing in this class resets it.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Reading this can trigger a full rebuild, because it calls EnsureBuilt; it is false while
        /// the item database is missing or empty.
        /// </summary>
        public static bool Ready => EnsureBuilt();

        /// <summary>
        /// Keyed ordinally, so lookups are case-sensitive; null until the first successful build.
        /// </summary>
        private static Dictionary<string, Category> s_byPrefab;
        /// <summary>
        /// When two items share a token, the first one in the item database keeps it.
        /// </summary>
        private static Dictionary<string, string> s_prefabByToken;
        /// <summary>
        /// Case-insensitive lookup over tokens, localised names and prefab names; EnsureBuilt sets
        /// it to null on rebuild and EnsureLookup refills it on demand.
        /// </summary>
        private static Dictionary<string, string> s_lookup;
        /// <summary>
        /// The database, the scene and the three counts seen at the last build; EnsureBuilt
        /// compares all of them to decide whether to rebuild, and the starting counts of -1 never
        /// equal a real count, so the first call always builds.
        /// </summary>
        private static ObjectDB s_db;
        private static ZNetScene s_scene;
        private static string s_lang;
        private static int s_items = -1;
        private static int s_recipes = -1;
        private static int s_prefabs = -1;

        /// <summary>
        /// All word lists are matched as case-insensitive substrings of the prefab name and token
        /// joined together, so a fragment such as berr covers every name containing it.
        /// </summary>
        static readonly string[] SeedWords = { "seed", "cone", "acorn", "sapling", "kernel", "spore", "nut" };
        static readonly string[] PlantWords = { "berr", "mushroom", "shroom", "dandelion", "thistle", "flax",
            "barley", "carrot", "turnip", "onion", "puff", "fiddlehead", "honey", "flower", "herb", "leaf",
            "leaves", "grain", "wheat", "rice", "corn", "potato", "tomato", "pepper", "garlic", "cabbage",
            "pumpkin", "apple", "fruit", "magecap", "vineberr", "bloom", "petal", "lettuce", "bean", "pea",
            "melon", "squash", "hops" };
        static readonly string[] MeatWords = { "meat", "necktail", "fishraw", "rawfish", "steak", "flesh", "fillet" };
        static readonly string[] CookedWords = { "cooked", "grilled", "baked", "roast", "fried", "smoked" };
        static readonly string[] UnbakedWords = { "uncooked", "dough", "unbaked", "meadbase", "raw_pie", "batter" };

        /// <summary>
        /// Category for a prefab name or item token; <see cref="Category.None"/> if unrecognised
        /// or not yet resolvable (item DB not ready).
        /// </summary>
        public static Category Classify(string prefabOrToken)
        {
            if (string.IsNullOrEmpty(prefabOrToken) || !EnsureBuilt()) return Category.None;
            var prefab = Normalize(prefabOrToken);
            Category c;
            return prefab != null && s_byPrefab.TryGetValue(prefab, out c) ? c : Category.None;
        }

        /// <summary>
        /// Maps a prefab name OR an item token to the prefab name; null when unrecognised.
        /// </summary>
        public static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name) || !EnsureBuilt()) return null;
            if (s_byPrefab.ContainsKey(name)) return name;           // already a prefab name
            string prefab;
            // Tokens match here only exactly and case-sensitively; Resolve handles other
            // spellings.
            if (s_prefabByToken.TryGetValue(name, out prefab)) return prefab;
            return null;
        }

        static void EnsureLookup()
        {
            // The language is read on every call, so switching language rebuilds the lookup on the
            // next Resolve.
            var lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            if (s_lookup != null && s_lang == lang) return;
            s_lang = lang;
            s_lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in s_prefabByToken)
            {
                // Tokens go in first and the first writer wins, so a localised name equal to an
                // earlier key cannot displace it.
                if (!s_lookup.ContainsKey(kv.Key)) s_lookup[kv.Key] = kv.Value;
                if (Localization.instance != null)
                {
                    var loc = Localization.instance.Localize(kv.Key);            // "$item_mead" -> "Mead"
                    if (!string.IsNullOrEmpty(loc) && !s_lookup.ContainsKey(loc))
                        s_lookup[loc] = kv.Value;
                }
            }
            // Prefab names themselves always resolve, even un-localised edge cases.
            foreach (var p in s_byPrefab.Keys) s_lookup[p] = p;
        }

        /// <summary>Resolve a prefab name, item token, or localised display name to a prefab name.</summary>
        public static string Resolve(string userName)
        {
            if (string.IsNullOrEmpty(userName) || !EnsureBuilt()) return null;
            // Exact prefab or token matches are tried first and need no localisation; the fallback
            // trims the input and ignores case, so surrounding spaces and letter case in a typed
            // name do not matter.
            var direct = Normalize(userName);
            if (direct != null) return direct;
            EnsureLookup();
            string p;
            return s_lookup.TryGetValue(userName.Trim(), out p) ? p : null;
        }

        public static IEnumerable<KeyValuePair<string, Category>> All()
            => EnsureBuilt() ? s_byPrefab : Enumerable.Empty<KeyValuePair<string, Category>>();

        static bool EnsureBuilt()
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return false;  // blank scene: never throw
            var scene = ZNetScene.instance;
            var prefabs = scene != null && scene.m_prefabs != null ? scene.m_prefabs.Count : 0;
            // A rebuild happens only when the database instance, item or recipe count, scene
            // instance or scene prefab count differs; a change that keeps the same instances and
            // counts is not detected.
            if (s_byPrefab != null && s_db == db && s_items == db.m_items.Count
               && s_recipes == (db.m_recipes?.Count ?? 0) && s_scene == scene
               && s_prefabs == prefabs)
                return true;
            Build(db, scene);
            s_db = db; s_scene = scene; s_items = db.m_items.Count;
            // Nulling s_lookup makes the next Resolve rebuild display-name lookups against the new
            // maps.
            s_recipes = db.m_recipes?.Count ?? 0; s_prefabs = prefabs; s_lookup = null; Version++;
            // Cached per-item rules must pick up the new categories.
            Rules.Invalidate();
            return true;
        }

        /// <summary>
        /// Replaces both maps wholesale; it runs only from EnsureBuilt, which then records the
        /// state it was built from.
        /// </summary>
        static void Build(ObjectDB db, ZNetScene scene)
        {
            // Everything any recipe makes.
            var crafted = new HashSet<string>(StringComparer.Ordinal);
            // A prefab counts as crafted if any recipe produces it, whatever the station.
            if (db.m_recipes != null)
                foreach (var r in db.m_recipes)
                    if (r != null && r.m_item != null) crafted.Add(r.m_item.gameObject.name);

            // Facts harvested from every loaded prefab and build piece: cooking station
            // conversions, fermenter conversions, plantables, pickable drops and beehive honey.
            var cookFrom = new HashSet<string>(StringComparer.Ordinal);
            var cookTo = new HashSet<string>(StringComparer.Ordinal);
            var fermFrom = new HashSet<string>(StringComparer.Ordinal);
            var fermTo = new HashSet<string>(StringComparer.Ordinal);
            var plantables = new HashSet<string>(StringComparer.Ordinal);
            var pickDrops = new HashSet<string>(StringComparer.Ordinal);
            var hive = new HashSet<string>(StringComparer.Ordinal);

            var stations = new List<GameObject>();
            // Stations are searched among the scene prefabs and among every piece any item can
            // build, so a piece missing from the scene list is still seen; a duplicate only
            // re-adds the same names to the sets.
            if (scene != null && scene.m_prefabs != null) stations.AddRange(scene.m_prefabs);
            foreach (var item in db.m_items)
            {
                var pieces = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (pieces != null && pieces.m_pieces != null) stations.AddRange(pieces.m_pieces);
            }
            // Each prefab is read inside its own try, so one that throws is skipped and logged
            // while the rest are still scanned.
            foreach (var go in stations)
                if (go != null)
                    try
                    {
                        // The true argument includes inactive children, so components on disabled
                        // sub-objects are read too.
                        foreach (var cs in go.GetComponentsInChildren<CookingStation>(true))
                            if (cs?.m_conversion != null)
                                foreach (var cv in cs.m_conversion)
                                {
                                    if (cv?.m_from != null) cookFrom.Add(cv.m_from.gameObject.name);
                                    if (cv?.m_to != null) cookTo.Add(cv.m_to.gameObject.name);
                                }
                        foreach (var f in go.GetComponentsInChildren<Fermenter>(true))
                            if (f?.m_conversion != null)
                                foreach (var cv in f.m_conversion)
                                {
                                    if (cv?.m_from != null) fermFrom.Add(cv.m_from.gameObject.name);
                                    if (cv?.m_to != null) fermTo.Add(cv.m_to.gameObject.name);
                                }
                        // For a plant piece, the items it costs to place become its plantables.
                        if (go.GetComponent<Plant>() != null)
                        {
                            var piece = go.GetComponent<Piece>();
                            if (piece?.m_resources != null)
                                foreach (var r in piece.m_resources)
                                    if (r?.m_resItem != null) plantables.Add(r.m_resItem.gameObject.name);
                        }
                        var pk = go.GetComponent<Pickable>();
                        if (pk != null && pk.m_itemPrefab != null) pickDrops.Add(pk.m_itemPrefab.name);

                        var hv = go.GetComponent<Beehive>();
                        if (hv != null && hv.m_honeyItem != null) hive.Add(hv.m_honeyItem.gameObject.name);
                    }
                    catch (Exception e) { Log.Debug("classify-piece", () => "Skipped prefab while classifying: " + e.Message); }
            // Then each item.
            s_byPrefab = new Dictionary<string, Category>(StringComparer.Ordinal);
            s_prefabByToken = new Dictionary<string, string>(StringComparer.Ordinal);
            var tally = new Dictionary<Category, int>();
            foreach (var item in db.m_items)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                var sh = drop?.m_itemData?.m_shared;
                if (sh == null) continue;
                var prefab = item.name;
                if (!string.IsNullOrEmpty(sh.m_name) && !s_prefabByToken.ContainsKey(sh.m_name))
                    s_prefabByToken[sh.m_name] = prefab;                         // $item_mead -> Mead
                // Edible means at least one of the three food stats is positive; a consume effect
                // alone does not count.
                var edible = sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
                var effect = sh.m_consumeStatusEffect != null;
                // A missing token is passed as an empty string, because ClassifyOne calls
                // StartsWith and IndexOf on it and would throw on null.
                var category = ClassifyOne(prefab, sh.m_name ?? "", sh.m_itemType, edible, effect,
                    crafted, cookFrom, cookTo, fermFrom, fermTo, plantables, pickDrops, hive);
                s_byPrefab[prefab] = category;
                int n; tally[category] = tally.TryGetValue(category, out n) ? n + 1 : 1;
            }
            Log.Info("Classified " + s_byPrefab.Count + " items: " +
                     string.Join(", ", tally.OrderBy(k => (int)k.Key).Select(k => k.Key + "=" + k.Value).ToArray()));
            // With debug logging on, prints every category except None with its prefab names
            // sorted.
            if (Cfg.DebugLogging != null && Cfg.DebugLogging.Value)
                foreach (var g in s_byPrefab.Where(k => k.Value != Category.None).GroupBy(k => k.Value).OrderBy(g => (int)g.Key))
                    Log.Info("[debug] " + g.Key + ": " + string.Join(", ",
                        g.Select(k => k.Key).OrderBy(k => k).ToArray()));
        }

        // Pure decision - no Unity, no item DB. The ordering here is the spec:
        // coins and vnpc items are exempt, trophies and fish are fixed, then brewing...
        internal static Category ClassifyOne(string prefab, string token, ItemDrop.ItemData.ItemType type,
            bool edible, bool hasConsumeEffect,
            HashSet<string> crafted, HashSet<string> cookFrom, HashSet<string> cookTo,
            HashSet<string> fermFrom, HashSet<string> fermTo,
            HashSet<string> plantables, HashSet<string> pickDrops, HashSet<string> hive)
        {
            // Joining prefab and token lets one word search cover both names.
            var all = prefab + " " + token;
            if (prefab == "Coins" || token.StartsWith("$vnpc_", StringComparison.Ordinal))
                return Category.None;                                            // exempt (spec)

            // Trophies may only ever land in "Non-Food".
            if (type == ItemDrop.ItemData.ItemType.Trophy) return Category.NonFood;
            // Caught fish are raw meat.
            if (type == ItemDrop.ItemData.ItemType.Fish) return Category.RawMeats;
            // Only consumables and materials are sorted further; every other item type gets None.
            if (type != ItemDrop.ItemData.ItemType.Consumable && type != ItemDrop.ItemData.ItemType.Material)
                return Category.None;
            var isCrafted = crafted.Contains(prefab);
            // ...meads and potions (fermenter output, consumable effects, or by name)...
            if (fermTo.Contains(prefab)) return Category.MeadsPotions;

            // A consumable with a consume effect but no food stats counts as a drink or potion
            // even when no fermenter makes it.
            if (type == ItemDrop.ItemData.ItemType.Consumable && !edible && hasConsumeEffect) return Category.MeadsPotions;
            // Name fallback: a non-edible item whose prefab starts with Mead or Potion is a mead,
            // unless it is a fermenter input, has meadbase in its token, or has base in its prefab
            // name; those cases fall through to the base checks below.
            if (!edible && !fermFrom.Contains(prefab) && token.IndexOf("meadbase", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (prefab.StartsWith("Mead", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("Potion", StringComparison.OrdinalIgnoreCase))
                {
                    if (prefab.IndexOf("base", StringComparison.OrdinalIgnoreCase) < 0) return Category.MeadsPotions;
                }
            }
            // ...then the non-food inputs (fermentation/cooking bases, raw ingredients, farmables)...
            if (fermFrom.Contains(prefab)) return Category.UnbakedBases;
            // A cooking input that a recipe also makes is a prepared base, not a raw ingredient.
            if (cookFrom.Contains(prefab) && isCrafted) return Category.UnbakedBases;
            // Without station data, words such as dough or uncooked mark a base, unless a cooking
            // station produces the item.
            if (!cookTo.Contains(prefab) && Has(all, UnbakedWords)) return Category.UnbakedBases;

            // Farmable means planted, produced by a beehive, or picked from a pickable when the
            // name also contains a plant word.
            bool farmable = plantables.Contains(prefab) || hive.Contains(prefab)
                            || (pickDrops.Contains(prefab) && Has(all, PlantWords));
            // An item a cooking station accepts, that no recipe makes and that is not farmable, is
            // raw meat; a farmable station input skips this and lands in crops later.
            if (cookFrom.Contains(prefab) && !isCrafted && !farmable) return Category.RawMeats;
            // Name fallback for raw meat: a meat word with no cooked word, on an item that nothing
            // crafts or cooks and that is not farmable.
            if (!isCrafted && !cookTo.Contains(prefab) && !farmable && Has(all, MeatWords) && !Has(all, CookedWords))
                return Category.RawMeats;
            // ...then cooked food...
            if (edible && (isCrafted || cookTo.Contains(prefab) || Has(all, CookedWords)))
                return Category.CookedBaked;
            // ...then plants/forage.
            if (plantables.Contains(prefab) && Has(all, SeedWords)) return Category.Seeds;
            if (farmable) return Category.CropsForage;
            // Any other edible item that no recipe makes is treated as forage.
            if (edible && !isCrafted) return Category.CropsForage;
            // These two are matched on the token alone, whether or not the item is edible.
            if (token.IndexOf("dandelion", StringComparison.OrdinalIgnoreCase) >= 0
                || token.IndexOf("thistle", StringComparison.OrdinalIgnoreCase) >= 0)
                return Category.CropsForage;
            // ...otherwise whatever it is.
            return Category.NonFood;
        }

        /// <summary>
        /// Case-insensitive substring test that returns true at the first word found, and false for
        /// an empty list.
        /// </summary>
        internal static bool Has(string s, string[] words)
        {
            foreach (var w in words)
                if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
