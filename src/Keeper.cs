/*
 * Decides whether every capped raw meat an animal drops is already stocked to its cap at an NPC's
 * banner, and applies that answer only while the NPC is inside a feed or cull call. The feed and
 * cull prefixes record the acting NPC and raise a depth counter, and their finalizers undo both.
 * The IsHungry and IsCullable postfixes read that shared state and can turn a true result into
 * false. Outside those calls the postfixes leave results untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Keeps an NPC from feeding or culling an animal while the raw meat it drops is stocked to its cap.
    /// When every capped raw-meat item the animal drops is at or above its cap at the NPC's
    /// <see cref="VikingsForHire.BannerFor"/> banner, <c>Tameable.IsHungry()</c> reports false during the NPC's feed
    /// call and <c>Utils.IsCullable</c> reports false during its cull call.
    /// </summary>
    internal static class Keeper
    {
        /// <summary>
        /// Needs the mod active and the keeper setting present and enabled; a missing setting
        /// counts as off.
        /// </summary>
        public static bool Active => Cfg.IsActive && Cfg.KeeperRespectsMeatCap != null && Cfg.KeeperRespectsMeatCap.Value;

        /// <summary>
        /// Each pair is (cap, stock); a cap of zero or below means uncapped and is ignored. The
        /// result is true only if at least one capped pair remains and every capped pair has stock
        /// at or above its cap. For example, (50, 60) with (0, 5) gives true, (50, 60) with (20, 3)
        /// gives false, and an empty list gives false.
        /// </summary>
        public static bool MeatAtCap(IList<KeyValuePair<int, int>> rawMeatCapStock)
        {
            if (rawMeatCapStock == null || rawMeatCapStock.Count == 0) return false;
            var capped = rawMeatCapStock.Where(kv => kv.Key > 0).ToList();
            return capped.Count > 0 && capped.All(kv => kv.Value >= kv.Key);
        }

        /// <summary>
        /// A positive banner limit wins; otherwise the Rules maximum is used, with negatives
        /// clamped to zero so they read as uncapped. For example, (0, 80) gives 80, (30, 80) gives
        /// 30 and (0, -1) gives 0.
        /// </summary>
        public static int EffectiveCap(int bannerLimit, int modMax) => bannerLimit > 0 ? bannerLimit : Math.Max(0, modMax);

        /// <summary>
        /// Returns false, which allows feeding or culling, whenever the NPC, the animal, its drop
        /// table or the banner is missing.
        /// </summary>
        public static bool IsAnimalMeatAtCap(Component npc, Character animal)
        {
            if (ReferenceEquals(npc, null) || ReferenceEquals(animal, null)) return false;
            var drop = animal.GetComponent<CharacterDrop>();
            if (drop == null || drop.m_drops == null) return false;
            var banner = VikingsForHire.BannerFor(npc);
            if (banner == null) return false;
            var pairs = new List<KeyValuePair<int, int>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in drop.m_drops)
            {
                var prefab = d?.m_prefab;
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;   // skip drops that are not items
                var name = prefab.name;
                // A meat listed more than once in the drop table is checked only once.
                if (!seen.Add(name)) continue;
                if (ItemClassifier.Classify(name) != Category.RawMeats) continue;
                pairs.Add(new KeyValuePair<int, int>(EffectiveCap(VikingsForHire.RawLimit(banner, name), Rules.Max(name)), VikingsForHire.Stock(banner, name)));
            }
            return MeatAtCap(pairs);
        }

        /// <summary>
        /// The depth counters keep the gate open through nested calls until the outermost one
        /// returns; s_viking holds the NPC of the innermost call and is shared by feed and cull.
        /// </summary>
        static int s_feedDepth;
        static int s_cullDepth;
        static UnityEngine.Component s_viking;

        internal static void Feed_Prefix(object __instance, out UnityEngine.Component __state)
        {
            // The previous NPC travels in __state so the finalizer can restore it for an outer
            // call.
            __state = s_viking;
            s_viking = __instance as UnityEngine.Component;
            s_feedDepth++;
        }

        /// <summary>
        /// As a Harmony finalizer it runs even when the original method throws, so depth and NPC
        /// are restored either way; the counter never goes below zero.
        /// </summary>
        internal static void Feed_Finalizer(UnityEngine.Component __state)
        {
            if (s_feedDepth > 0) s_feedDepth--;
            s_viking = __state;
        }

        internal static void Cull_Prefix(object __instance, out UnityEngine.Component __state)
        {
            __state = s_viking;
            s_viking = __instance as UnityEngine.Component;
            s_cullDepth++;
        }

        internal static void Cull_Finalizer(UnityEngine.Component __state)
        {
            if (s_cullDepth > 0) s_cullDepth--;
            s_viking = __state;
        }

        internal static void IsHungry_Postfix(Tameable __instance, ref bool __result)
        {
            // Only a true result inside a feed call is examined, so this can withhold feeding but
            // never cause it.
            if (!__result || s_feedDepth <= 0 || !Active) return;
            // Any exception leaves the original result in place.
            try
            {
                var animal = __instance.GetComponent<Character>();
                if (IsAnimalMeatAtCap(s_viking, animal)) { __result = false; Log.Debug("keeper-feed|" + __instance.name, () => "Keeper: not feeding " + __instance.name + " - its raw meat is at the cap"); }
            }
            catch (Exception e) { Log.Debug("keeper-feed-err", () => "IsHungry postfix: " + e.Message); }
        }

        internal static void IsCullable_Postfix(Character animal, ref bool __result)
        {
            if (!__result || s_cullDepth <= 0 || !Active) return;
            try
            {
                if (IsAnimalMeatAtCap(s_viking, animal)) { __result = false; Log.Debug("keeper-cull|" + animal.name, () => "Keeper: not culling " + animal.name + " - its raw meat is at the cap"); }
            }
            catch (Exception e) { Log.Debug("keeper-cull-err", () => "IsCullable postfix: " + e.Message); }
        }
    }
}
