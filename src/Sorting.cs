/*
 * Smart storekeeper sorting and the chest-tag rules of deposits. Items fall into the ten storage
 * categories of SortCategory by rules over the game's own item data (item type, ItemClassifier's
 * categories, WoodGuard's wood test, smelter conversions, trade value and name words). The ChestFor
 * prefixes drop Dump chests and rank the rest: signed > single-item > empty > same-category > the
 * add-on's own choice (ByCategory mode: signed > same-category > empty). The SortDestination and
 * ChestSuits postfixes keep tagged chests to their category, the FindSortTask prefix empties Dump
 * chests first, and the FindSortTask postfix splits mixed chests one whole pile at a time when the
 * add-on finds nothing to do. A chest counts as signed when the add-on's sign is on it or it is
 * tagged with a category. Sorting never uses Min reserves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    internal static class Sorting
    {
        public static bool Smart => Cfg.IsActive && Cfg.SmartStorekeeperSorting != null && Cfg.SmartStorekeeperSorting.Value;
        public static bool ByCategory => Cfg.StorekeeperSortMode == null || Cfg.StorekeeperSortMode.Value != "SingleItem";

        static readonly string[] StoneWords = { "stone", "flint", "obsidian", "marble", "grausten", "clay", "sand", "tar" };
        static readonly string[] PartWords = { "core", "nail", "chain", "cog", "gear", "part", "mechanism" };

        /// <summary>Ores and metals: what smelters take and make (coal kilns aside), per scene.</summary>
        private static HashSet<string> s_metals;
        private static ZNetScene s_metalScene;
        private static int s_metalCount = -1;

        private static MethodInfo s_chestFor, s_chests, s_signOf, s_suits;

        // ------------------------------------------------------------- categories

        public static SortCategory CategoryOf(ItemDrop.ItemData item)
        {
            var sh = item.m_shared;
            string prefab = VikingsForHire.ItemPrefab(item), all = prefab + " " + sh.m_name;
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Trophy: return SortCategory.Trophies;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Fish:
                case ItemDrop.ItemData.ItemType.Misc: break;
                default: return SortCategory.GearAmmo;      // weapons, armour, ammo, tools, shields
            }
            Category food = ItemClassifier.Classify(prefab);
            if (food == Category.Seeds) return SortCategory.Seeds;
            if (food != Category.None && food != Category.NonFood) return SortCategory.FoodKitchen;
            if (WoodGuard.IsRegularWood(prefab) || WoodGuard.IsProtected(prefab) || WoodGuard.LooksLikeWood(prefab)
                || ItemClassifier.Has(all, new[] { "coal", "resin" })) return SortCategory.WoodFuel;
            if (Metals().Contains(prefab)) return SortCategory.OresMetals;
            if (sh.m_value > 0 || prefab == "Coins") return SortCategory.Valuables;
            if (ItemClassifier.Has(all, StoneWords)) return SortCategory.StoneBuilding;
            if (ItemClassifier.Has(all, PartWords)) return SortCategory.PartsCores;
            return SortCategory.HidesDrops;
        }

        private static HashSet<string> Metals()
        {
            var scene = ZNetScene.instance;
            int count = scene?.m_prefabs?.Count ?? 0;
            if (s_metals != null && s_metalScene == scene && s_metalCount == count) return s_metals;
            s_metals = new HashSet<string>(StringComparer.Ordinal);
            s_metalScene = scene; s_metalCount = count;
            if (scene?.m_prefabs != null)
                foreach (var go in scene.m_prefabs)
                    foreach (var s in go != null ? go.GetComponentsInChildren<Smelter>(true) : new Smelter[0])
                        foreach (var c in s.m_conversion ?? new List<Smelter.ItemConversion>())
                            if (c?.m_from != null && c.m_to != null && c.m_to.gameObject.name != "Coal")
                            { s_metals.Add(c.m_from.gameObject.name); s_metals.Add(c.m_to.gameObject.name); }
            return s_metals;
        }

        // ------------------------------------------------------------- chests

        static Inventory Inv(Container c) => c.GetInventory();
        static string PrefabOf(ItemDrop.ItemData i) => VikingsForHire.ItemPrefab(i);
        static bool IsDump(Container c) => ChestTagging.Active && ChestTagging.TagOf(c) == ChestTagging.Dump;
        static SortCategory? TagCategory(Container c) => ChestTagging.Active ? ChestTagging.CategoryOf(c) : null;

        static bool IsSigned(Container c)
        {
            Bind();
            return TagCategory(c) != null || (s_signOf != null && ((string)s_signOf.Invoke(null, new object[] { c })).Length > 0);
        }

        static bool Holds(Container c, Func<ItemDrop.ItemData, bool> what)
        {
            var items = Inv(c).GetAllItems();
            return items.Count > 0 && items.All(what);
        }

        static void Bind()
        {
            if (s_chests != null || VikingsForHire.VikingNpc == null) return;
            s_chestFor = AccessTools.Method(VikingsForHire.VikingNpc, "ChestFor");
            s_chests = AccessTools.Method(VikingsForHire.VikingNpc, "SettlementChests");
            s_signOf = AccessTools.Method(VikingsForHire.VikingNpc, "SignOf");
            s_suits = AccessTools.Method(VikingsForHire.VikingNpc, "ChestSuits");
        }

        static List<Container> Chests(object viking)
        {
            Bind();
            return s_chests?.Invoke(viking, null) as List<Container> ?? new List<Container>();
        }

        /// <summary>
        /// The smart choice for an item among candidates, or null to leave it to the add-on. A
        /// signed chest must accept the item through the add-on's ChestSuits (tagged chests by
        /// category); the later steps take unsigned chests only. A split never picks a chest the
        /// pile would make mixed, so no pile moves back.
        /// </summary>
        static Container Best(object viking, ItemDrop.ItemData item, IEnumerable<Container> candidates, bool split = false)
        {
            Bind();
            var list = candidates.Where(c => c != null && !IsDump(c)).ToList();
            string prefab = PrefabOf(item);
            SortCategory cat = CategoryOf(item);
            var signed = list.FirstOrDefault(c => IsSigned(c) && (bool)s_suits.Invoke(viking, new object[] { c, item }));
            if (signed != null) return signed;
            var unsigned = list.Where(c => !IsSigned(c) && VikingsForHire.IsStorageChest(c)).ToList();
            Vector3 me = (viking as Component).transform.position;
            var empty = unsigned.Where(c => Inv(c).GetAllItems().Count == 0)
                .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
            var single = unsigned.FirstOrDefault(c => Holds(c, i => PrefabOf(i) == prefab));
            var sameCat = unsigned.Where(c => Holds(c, i => CategoryOf(i) == cat))
                .OrderByDescending(c => Inv(c).GetAllItems().Any(i => PrefabOf(i) == prefab)).FirstOrDefault();
            return ByCategory ? sameCat ?? empty : single ?? empty ?? (split ? null : sameCat);
        }

        // ------------------------------------------------------------- deposits

        /// <summary>Runs first: no worker deposits into a Dump chest.</summary>
        internal static void ChestForDump_Prefix(ref List<Container> candidates)
        {
            if (candidates == null || !ChestTagging.Active) return;
            try { candidates = candidates.Where(c => !IsDump(c)).ToList(); }
            catch (Exception e) { Log.Debug("sort-dump-err", () => "ChestFor dump prefix: " + e.Message); }
        }

        internal static bool ChestFor_Prefix(object __instance, ItemDrop.ItemData item, List<Container> candidates, ref Container __result)
        {
            if (!Smart || item == null || candidates == null) return true;
            try
            {
                var best = Best(__instance, item, candidates);
                if (best == null) return true;
                __result = best;
                Log.Debug("sort-chest|" + PrefabOf(item), () => "Sorting: " + PrefabOf(item) + " -> " + best.name);
                return false;
            }
            catch (Exception e) { Log.Debug("sort-chest-err", () => "ChestFor prefix: " + e.Message); return true; }
        }

        internal static void SortDestination_Postfix(ItemDrop.ItemData item, ref Container __result)
        {
            if (__result == null || item == null || !ChestTagging.Active) return;
            var tag = TagCategory(__result);
            if (IsDump(__result) || (tag != null && tag != CategoryOf(item))) __result = null;
        }

        internal static void ChestSuits_Postfix(Container chest, ItemDrop.ItemData item, ref bool __result)
        {
            if (chest == null || item == null || !ChestTagging.Active) return;
            var tag = TagCategory(chest);
            if (IsDump(chest)) __result = false;
            else if (tag != null) __result = tag == CategoryOf(item);
        }

        // ------------------------------------------------------------- the storekeeper

        static object SortTask(Container from, Container to, ItemDrop.ItemData pile)
        {
            var task = Activator.CreateInstance(VikingsForHire.WorkTask, nonPublic: true);
            AccessTools.Field(VikingsForHire.WorkTask, "Kind").SetValue(task, Enum.Parse(VikingsForHire.TaskKind, "Sort"));
            AccessTools.Field(VikingsForHire.WorkTask, "Target").SetValue(task, from);
            AccessTools.Field(VikingsForHire.WorkTask, "Destination").SetValue(task, to);
            AccessTools.Field(VikingsForHire.WorkTask, "Item").SetValue(task, PrefabOf(pile));
            AccessTools.Field(VikingsForHire.WorkTask, "Count").SetValue(task, pile.m_stack);
            Log.Debug("sort-move|" + PrefabOf(pile), () => "Storekeeper: " + pile.m_stack + " " + PrefabOf(pile) + " " + from.name + " -> " + to.name);
            return task;
        }

        /// <summary>A Dump chest is emptied completely, into the chest the add-on's ChestFor picks, before other sorting.</summary>
        internal static bool FindSortTaskDump_Prefix(object __instance, ref object __result)
        {
            if (!ChestTagging.Active) return true;
            try
            {
                Bind();
                var chests = Chests(__instance);
                var targets = chests.Where(c => !IsDump(c)).ToList();
                foreach (var dump in chests.Where(c => IsDump(c) && VikingsForHire.IsStorageChest(c)))
                    foreach (var pile in Inv(dump).GetAllItems())
                    {
                        var to = s_chestFor.Invoke(__instance, new object[] { pile, targets }) as Container;
                        if (to == null) continue;
                        __result = SortTask(dump, to, pile);
                        return false;
                    }
            }
            catch (Exception e) { Log.Debug("sort-dump-err", () => "FindSortTask dump prefix: " + e.Message); }
            return true;
        }

        /// <summary>
        /// When the add-on finds nothing, splits a mixed chest: the most plentiful item (ByCategory:
        /// category) stays and another pile moves to a cleaner chest; a tagged chest loses only its
        /// wrong-category piles. A pile only moves where it would be clean, so nothing moves back.
        /// </summary>
        internal static void FindSortTask_Postfix(object __instance, ref object __result)
        {
            if (__result != null || !Smart) return;
            try
            {
                var chests = Chests(__instance);
                foreach (var from in chests.Where(c => !IsDump(c) && (TagCategory(c) != null || !IsSigned(c))))
                {
                    var items = Inv(from).GetAllItems();
                    var tag = TagCategory(from);
                    Func<ItemDrop.ItemData, object> key = ByCategory || tag != null ? (i => CategoryOf(i)) : (Func<ItemDrop.ItemData, object>)(i => PrefabOf(i));
                    object keep = tag != null ? (object)tag.Value
                        : items.GroupBy(key).OrderByDescending(g => g.Sum(i => i.m_stack)).Select(g => g.Key).FirstOrDefault();
                    var pile = items.FirstOrDefault(i => !key(i).Equals(keep));
                    if (pile == null) continue;
                    var to = Best(__instance, pile, chests.Where(c => c != from), split: true);
                    if (to == null) continue;
                    __result = SortTask(from, to, pile);
                    return;
                }
            }
            catch (Exception e) { Log.Debug("sort-split-err", () => "FindSortTask postfix: " + e.Message); }
        }
    }
}
