/*
 * Replaces Vikings for Hire's answer on whether a mining hit is at the resource limit with one based on the
 * target's full drop list. The postfix takes the target and gets its drop names, either from a
 * cache or by walking its drop tables and any chain of objects spawned when it is destroyed. It
 * then checks each drop through an IsAtLimit method found on VikingsForHire.Limits by reflection. Decide
 * combines the answers: the hit is blocked only when every drop is at its limit, and Vikings for Hire's own
 * answer is kept when no drops are known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Re-gates Vikings for Hire's resource-limit check for mining hits on rocks, veins and destructibles: the hit
    /// is blocked only when every item the target can actually drop (its MineRock/MineRock5/
    /// DropOnDestroyed drop tables, plus those of the prefab it spawns when destroyed) is at its limit.
    /// </summary>
    internal static class HitLimit
    {
        // Drop names of a hittable, memoised per prefab+type.
        static readonly Dictionary<string, string[]> s_cache = new Dictionary<string, string[]>();

        /// <summary>
        /// One node per object in the destruction chain: its item drops, plus the node for whatever
        /// it spawns when destroyed.
        /// </summary>
        internal sealed class DropSpec
        {
            public string Name;
            public readonly List<string> Drops = new List<string>();
            public DropSpec SpawnsOnDestroy;
        }

        /// <summary>
        /// Walks at most four nodes of the chain and keeps each non-empty name once, in first-seen
        /// order. For example, drops Stone, Stone, Copper with a spawned node of Stone, Flint give
        /// Stone, Copper, Flint.
        /// </summary>
        public static List<string> Collect(DropSpec spec)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<string>();
            int depth = 0;
            for (var node = spec; node != null && depth < 4; node = node.SpawnsOnDestroy, depth++)
                foreach (var name in node.Drops)
                    if (!string.IsNullOrEmpty(name) && seen.Add(name)) order.Add(name);
            return order;
        }

        // Block only when EVERY item the hit can spawn is at its limit. With no listed drops,
        // keep Vikings for Hire's decision untouched.
        public static bool Decide(IList<string> drops, Func<string, bool> atLimit, bool vikingsForHireResult)
        {
            // For example, with drops Stone and Copper where only Stone is at its limit, the hit
            // is allowed; if both are at their limit it is blocked, even when vikingsForHireResult was false.
            if (drops == null || drops.Count == 0) return vikingsForHireResult;
            foreach (var d in drops) if (!atLimit(d)) return false;
            return true;
        }

        static void AddTable(DropSpec spec, DropTable table)
        {
            // Entries whose item has no ItemDrop are skipped, so only real items count as drops.
            if (table?.m_drops == null) return;
            foreach (var e in table.m_drops)
                if (e.m_item != null && e.m_item.GetComponent<ItemDrop>() != null)
                    spec.Drops.Add(e.m_item.name);
        }

        static DropSpec Spec(GameObject go, int depth)
        {
            if (go == null) return null;
            var spec = new DropSpec { Name = Utils.GetPrefabName(go) };
            var mr = go.GetComponent<MineRock>();
            if (mr != null) AddTable(spec, mr.m_dropItems);
            var mr5 = go.GetComponent<MineRock5>();
            if (mr5 != null) AddTable(spec, mr5.m_dropItems);
            var dod = go.GetComponent<DropOnDestroyed>();
            if (dod != null) AddTable(spec, dod.m_dropWhenDestroyed);
            var d = go.GetComponent<Destructible>();
            // Recursion stops at depth 3, so a chain has at most four nodes, the same number
            // Collect walks; an object that spawns itself cannot recurse forever.
            if (d != null && d.m_spawnWhenDestroyed != null && depth < 3) spec.SpawnsOnDestroy = Spec(d.m_spawnWhenDestroyed, depth + 1);
            return spec;
        }

        static string[] DropsOf(MonoBehaviour target)
        {
            // Keyed by prefab name and component type, so hits on different components of one
            // prefab get separate entries; targets with no known drops are cached as empty arrays
            // too.
            var key = Utils.GetPrefabName(target.gameObject) + "|" + target.GetType().Name;
            string[] d;
            if (s_cache.TryGetValue(key, out d)) return d;
            var drops = Collect(Spec(target.gameObject, 0)).ToArray();
            // Once the cache exceeds 4096 entries it is emptied wholesale rather than trimmed.
            if (s_cache.Count > 4096) s_cache.Clear();
            s_cache[key] = drops;
            Log.Debug("hitdrops|" + key, () => "Miner target " + key + " drops: " + (drops.Length == 0 ? "(none known)" : string.Join(", ", drops)));
            return drops;
        }

        static MethodInfo s_isAtLimitDrop;   // SettlementResourceLimits.IsAtLimit(object, ItemDrop, out string)

        static bool AtLimit(object viking, string prefab)
        {
            // An item the database cannot resolve counts as not at limit, which lets the hit
            // proceed.
            if (ObjectDB.instance == null) return false;
            var itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            // The reflected method is looked up once and cached; if none is found, the answer is
            // false and the lookup is tried again on the next call.
            if (s_isAtLimitDrop == null)
            {
                s_isAtLimitDrop = VikingsForHire.Limits?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "IsAtLimit" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(ItemDrop));
                if (s_isAtLimitDrop == null) return false;
            }
            // The third argument fills the out string parameter and is passed as null.
            return (bool)s_isAtLimitDrop.Invoke(null, new object[] { viking, drop, null });
        }

        internal static void OutputAtResourceLimit_Postfix(object __instance, MonoBehaviour target, ref bool __result)
        {
            if (!Cfg.IsActive || target == null) return;
            if (target is TreeBase || target is TreeLog) return;   // trees keep Vikings for Hire's own decision
            // Only rocks, veins and destructibles are re-decided; every other target keeps the
            // incoming result.
            if (!(target is MineRock) && !(target is MineRock5) && !(target is Destructible)) return;
            // If reading the drops throws, __result stays as Vikings for Hire set it.
            try
            {
                var drops = DropsOf(target);
                bool before = __result;
                __result = Decide(drops, d => AtLimit(__instance, d), __result);
                if (before != __result)
                {
                    bool now = __result;
                    Log.Debug("hit|" + target.name, () => "Miner: " + target.name + " [" + string.Join(", ", drops) + "] " + (now ? "at limit - skipped" : "still has room - mining"));
                }
            }
            catch (Exception e) { Log.Debug("hit-err", () => "OutputAtResourceLimit postfix: " + e.Message); }
        }
    }
}
