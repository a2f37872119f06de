/*
 * Keeps villagers from burning special wood or turning it into coal. It checks names against a
 * case-insensitive set of protected prefab names and item tokens. The set starts from a fixed list
 * and is widened once, lazily, from the loaded scene's prefabs. The bag-count hook only acts while
 * FuelDepth is above zero, and only the scope prefix and finalizer change FuelDepth. The feeding
 * hook reads any task object by reflection and zeroes its count. Plain wood is refused at every
 * entry point, so it always stays burnable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Special wood is never burned as fuel and never converted into coal by a kiln.
    ///
    /// Besides the known names, the list is filled once from the prefabs of the loaded scene: wood-like
    /// fuel of a Smelter, Fireplace or CookingStation, and any input of a Smelter conversion whose
    /// output is named "Coal".
    /// Two hooks use it:
    ///   1. BackpackCount_Postfix - inside a fuel scope the item counts as absent from the bag, so no
    ///      fuel / kiln task is planned with it.
    ///   2. FeedStation_Prefix - a feeding task that would put the item into a fire or a kiln gets a
    ///      zero count, so nothing is carried.
    /// The set holds prefab names as well as item tokens ("$item_finewood").
    /// </summary>
    internal static class WoodGuard
    {
        /// <summary>
        /// The static constructor adds each name twice: as the prefab name, and as "$item_" plus
        /// its lower-case form. For example, "FineWood" also yields "$item_finewood".
        /// </summary>
        public static readonly string[] Known =
            { "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };

        /// <summary>
        /// Ignores case, so "finewood" and "FineWood" hit the same entry.
        /// </summary>
        private static readonly HashSet<string> s_set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Becomes true before the prefab walk starts, so the walk never runs twice, even if it
        /// throws part way.
        /// </summary>
        private static bool s_scanned;

        public static bool Active => Cfg.IsActive && Cfg.ProtectSpecialWood != null && Cfg.ProtectSpecialWood.Value;

        static WoodGuard()
        {
            foreach (string k in Known)
            {
                s_set.Add(k);
                s_set.Add("$item_" + k.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Matches plain wood by prefab name or by token; IsProtected, Add and TryAdd all check
        /// this first.
        /// </summary>
        public static bool IsRegularWood(string n) =>
            string.Equals(n, "Wood", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(n, "$item_wood", StringComparison.OrdinalIgnoreCase);

        public static bool IsProtected(string n)
        {
            // Empty names and plain wood answer false without scanning; any other lookup triggers
            // the one-time scan, so scene-derived names are included.
            if (string.IsNullOrEmpty(n) || IsRegularWood(n)) return false;
            EnsureScanned();
            return s_set.Contains(n);
        }

        public static IEnumerable<string> All()
        {
            EnsureScanned();
            // Hands out the live set itself, not a copy.
            return s_set;
        }

        internal static void Add(string prefab, string token)
        {
            if (!string.IsNullOrEmpty(prefab) && !IsRegularWood(prefab)) s_set.Add(prefab);
            if (!string.IsNullOrEmpty(token) && !IsRegularWood(token)) s_set.Add(token);
        }

        /// <summary>
        /// A plain substring test on the lower-cased name: "Blackwood" matches through "wood", and
        /// "RoundLog" through "log".
        /// </summary>
        internal static bool LooksLikeWood(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string n = prefab.ToLowerInvariant();
            return n.Contains("wood") || n.Contains("log") || n.Contains("bark") || n.Contains("timber") || n.Contains("plank");
        }

        private static void EnsureScanned()
        {
            // While there is no scene or it has no prefabs yet, this returns without marking
            // itself done, so a later lookup tries again.
            if (s_scanned) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            try { if (scene.m_prefabs == null || scene.m_prefabs.Count == 0) return; }
            catch { s_scanned = true; return; } // scene not loaded; don't propagate into callers
            s_scanned = true;

            int added = 0;
            try
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;

                    Smelter smelter = prefab.GetComponent<Smelter>();
                    if (smelter != null)
                    {
                        // Kiln inputs that yield "Coal" are protected whatever their name; fuel
                        // items below are only taken when LooksLikeWood agrees.
                        foreach (Smelter.ItemConversion c in smelter.m_conversion)
                        {
                            if (c?.m_from == null || c.m_to == null) continue;
                            if (c.m_to.gameObject.name != "Coal") continue;
                            if (TryAdd(c.m_from)) added++;
                        }
                        if (smelter.m_fuelItem != null && LooksLikeWood(smelter.m_fuelItem.gameObject.name) && TryAdd(smelter.m_fuelItem)) added++;
                    }

                    Fireplace fire = prefab.GetComponent<Fireplace>();
                    if (fire != null && fire.m_fuelItem != null && LooksLikeWood(fire.m_fuelItem.gameObject.name) && TryAdd(fire.m_fuelItem)) added++;

                    CookingStation cook = prefab.GetComponent<CookingStation>();
                    if (cook != null && cook.m_fuelItem != null && LooksLikeWood(cook.m_fuelItem.gameObject.name) && TryAdd(cook.m_fuelItem)) added++;
                }
            }
            catch (Exception ex) { Log.Warn("Special wood scan: " + ex.Message); }

            // Only prefab names are listed, since tokens start with "$".
            Log.Info("Protected special wood (never burned or turned into coal by villagers): " +
                string.Join(", ", s_set.Where(x => !x.StartsWith("$")).OrderBy(x => x).ToArray()));
        }

        /// <summary>
        /// Returns true only for a prefab name not yet in the set, which is what the added counter
        /// tallies; the item token is added with it.
        /// </summary>
        private static bool TryAdd(ItemDrop drop)
        {
            string prefab = drop.gameObject.name;
            if (IsRegularWood(prefab) || s_set.Contains(prefab)) return false;
            Add(prefab, drop.m_itemData?.m_shared?.m_name);
            return true;
        }

        // ---------------------------------------------------------------- scoping

        public static int FuelDepth;
        /// <summary>
        /// A counter rather than a flag, so nested fuel scopes keep the block on until the
        /// outermost one ends; the finalizer never takes it below zero.
        /// </summary>
        internal static void FuelScope_Prefix() { FuelDepth++; }
        internal static void FuelScope_Finalizer() { if (FuelDepth > 0) FuelDepth--; }

        public static bool BlockPlanning(string item) => FuelDepth > 0 && Active && IsProtected(item);

        internal static void BackpackCount_Postfix(string item, ref int __result)
        {
            // Zero or negative counts are left alone; otherwise a protected item inside a fuel
            // scope reads as 0, so the planner sees none in the bag.
            if (__result <= 0 || !BlockPlanning(item)) return;
            Log.Debug("wood-bag|" + item, () => "Special wood: ignoring " + item + " in bag for fuel/kiln");
            __result = 0;
        }

        // ---------------------------------------------------------------- feeding phase

        private static FieldInfo s_tItem, s_tPrefab, s_tFuel, s_tCount, s_tTarget;

        /// <summary>
        /// Both the item token and the prefab name are checked, since either may be the one in the
        /// set. Exceptions are caught and only logged at debug level, never rethrown.
        /// </summary>
        internal static void FeedStation_Prefix(object task)
        {
            if (task == null || !Active) return;
            try
            {
                Type t = task.GetType();
                // re-resolve whenever the task type changes.
                if (s_tItem == null || s_tItem.DeclaringType != t)
                {
                    // Fields are looked up by name on the runtime type; a missing IsFuel reads as
                    // not fuel, and a missing Count is never written.
                    s_tItem = AccessTools.Field(t, "Item");
                    s_tPrefab = AccessTools.Field(t, "PrefabName");
                    s_tFuel = AccessTools.Field(t, "IsFuel");
                    s_tCount = AccessTools.Field(t, "Count");
                    s_tTarget = AccessTools.Field(t, "Target");
                }

                string item = s_tItem?.GetValue(task) as string;
                string prefab = s_tPrefab?.GetValue(task) as string;
                if (!IsProtected(item) && !IsProtected(prefab)) return;

                bool fuel = s_tFuel != null && (bool)s_tFuel.GetValue(task);
                // Fuel tasks are stopped outright; other tasks are stopped only when the target is
                // a kiln that turns this prefab into coal.
                if (!fuel && !IsKilnInput(s_tTarget?.GetValue(task) as Component, prefab)) return;

                // The task object stays; only its Count changes.
                s_tCount?.SetValue(task, 0);
                Log.Debug("wood-feed|" + item, () => "Special wood: refused to feed " + (prefab ?? item) + " to " +
                    ((s_tTarget?.GetValue(task) as Component)?.name ?? "?"));
            }
            catch (Exception ex) { Log.Debug("wood-feed-err", () => "FeedStation prefix: " + ex.Message); }
        }

        private static bool IsKilnInput(Component target, string prefab)
        {
            // The prefab comparison below is exact and case-sensitive, unlike the set. The result
            // is false when the target has no Smelter or the prefab is empty.
            if (target == null || string.IsNullOrEmpty(prefab)) return false;
            Smelter s = target.GetComponent<Smelter>();
            if (s == null) return false;
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                if (c?.m_from == null) continue;
                if (c.m_from.gameObject.name == prefab && c.m_to != null && c.m_to.gameObject.name == "Coal")
                    return true;
            }
            return false;
        }
    }
}
