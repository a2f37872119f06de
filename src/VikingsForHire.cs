/*
 * Binds through reflection to the helper types of another assembly, found by name in the
 * ValheimNpc namespace, and wraps them in typed helpers for the rest of the add-on. Init must run
 * first: every lookup goes through Need, and Ready is true only when nothing ended up in Missing.
 * Each wrapper checks its own binding and returns a neutral value (0, null or an empty string)
 * when it is unbound. That is why partial bindings still work while Ready is false. The wrappers
 * give settlement stock and limits, item prefab names, the banner for a helper, and the items
 * residents carry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    internal enum ScopeKind { None, Work, Eat, Build }

    internal struct ScopeState
    {
        public Component Viking;
        public ScopeKind Kind;
        public bool FishExempt;
    }

    internal enum Category
    {
        None, CookedBaked, UnbakedBases, MeadsPotions,
        RawMeats, Seeds, CropsForage, NonFood
    }

    internal enum SortCategory
    {
        FoodKitchen = 1, Seeds = 2, WoodFuel = 3, StoneBuilding = 4,
        OresMetals = 5, PartsCores = 6, Trophies = 7, Valuables = 8,
        GearAmmo = 9, HidesDrops = 10
    }

    internal static class VikingsForHire
    {
        /// <summary>
        /// Null when the lookup in Init failed.
        /// </summary>
        public static Type VikingNpc, Limits, Banner, Settlements, WorkTask, TaskKind;
        public static MethodInfo StockMethod, LimitMethod;
        /// <summary>
        /// Descriptions of every type or member that could not be found in the last Init attempt.
        /// </summary>
        public static readonly List<string> Missing = new List<string>();
        public static bool Ready;

        /// <summary>
        /// Static members are bound once as typed delegates, so each call is a direct delegate call
        /// and not a MethodInfo.Invoke.
        /// </summary>
        private static Func<ZDO, string, int> s_stock;
        private static Func<ZDO, string, int> s_limit;
        private static Func<ItemDrop.ItemData, string> s_itemPrefab;
        private static Func<Container, bool> s_isStorageChest;
        private static Func<ZDO, Vector3> s_standPoint;

        /// <summary>
        /// Instance members, and statics read as properties, stay as reflection handles and are
        /// invoked per call.
        /// </summary>
        private static MethodInfo s_getSettlementId, s_isResidentOf, s_findNear;
        private static PropertyInfo s_backpack, s_all, s_searchRadius;
        private static FieldInfo s_stockCacheField;
        /// <summary>
        /// Read lazily from s_stockCacheField the first time a clear is needed.
        /// </summary>
        private static IDictionary s_stockCache;

        public static bool Init()
        {
            // A failed attempt leaves Ready false, so a later call clears Missing and runs every
            // lookup again.
            if (Ready)
                return true;

            Missing.Clear();
            VikingNpc = Need(AccessTools.TypeByName("ValheimNpc.VikingNpc"), "type VikingNpc");
            Limits = Need(AccessTools.TypeByName("ValheimNpc.SettlementResourceLimits"), "type SettlementResourceLimits");
            Banner = Need(AccessTools.TypeByName("ValheimNpc.SettlementBanner"), "type SettlementBanner");
            Settlements = Need(AccessTools.TypeByName("ValheimNpc.Settlements"), "type Settlements");

            // Inner types are only looked up when the outer type was found; otherwise its absence
            // is already recorded.
            if (VikingNpc != null)
            {
                WorkTask = Need(AccessTools.Inner(VikingNpc, "WorkTask"), "type VikingNpc.WorkTask");
                TaskKind = Need(AccessTools.Inner(VikingNpc, "TaskKind"), "type VikingNpc.TaskKind");
            }

            if (Limits != null)
            {
                StockMethod = Need(AccessTools.Method(Limits, "Stock", new Type[] { typeof(ZDO), typeof(string) }), "SettlementResourceLimits.Stock(ZDO,string)");
                LimitMethod = Need(AccessTools.Method(Limits, "Limit", new Type[] { typeof(ZDO), typeof(string) }), "SettlementResourceLimits.Limit(ZDO,string)");
                MethodInfo itemPrefabM = Need(AccessTools.Method(Limits, "ItemPrefab", new Type[] { typeof(ItemDrop.ItemData) }), "SettlementResourceLimits.ItemPrefab");

                if (StockMethod != null)
                    s_stock = (Func<ZDO, string, int>)Delegate.CreateDelegate(typeof(Func<ZDO, string, int>), StockMethod);
                if (LimitMethod != null)
                    s_limit = (Func<ZDO, string, int>)Delegate.CreateDelegate(typeof(Func<ZDO, string, int>), LimitMethod);
                if (itemPrefabM != null)
                    s_itemPrefab = (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), itemPrefabM);

                s_stockCacheField = Need(AccessTools.Field(Limits, "s_stockCache"), "SettlementResourceLimits.s_stockCache");
            }

            if (VikingNpc != null)
            {
                MethodInfo isStorage = Need(AccessTools.Method(VikingNpc, "IsStorageChest", new Type[] { typeof(Container) }), "VikingNpc.IsStorageChest");
                if (isStorage != null)
                    s_isStorageChest = (Func<Container, bool>)Delegate.CreateDelegate(typeof(Func<Container, bool>), isStorage);

                s_getSettlementId = Need(AccessTools.Method(VikingNpc, "GetSettlementId", Type.EmptyTypes), "VikingNpc.GetSettlementId");
                s_isResidentOf = Need(AccessTools.Method(VikingNpc, "IsResidentOf", new Type[] { typeof(Vector3) }), "VikingNpc.IsResidentOf");
                s_backpack = Need(AccessTools.Property(VikingNpc, "BackpackInventory"), "VikingNpc.BackpackInventory");
                s_all = Need(AccessTools.Property(VikingNpc, "All"), "VikingNpc.All");
            }

            if (Settlements != null)
            {
                MethodInfo standPoint = Need(AccessTools.Method(Settlements, "StandPoint", new Type[] { typeof(ZDO) }), "Settlements.StandPoint");
                if (standPoint != null)
                    s_standPoint = (Func<ZDO, Vector3>)Delegate.CreateDelegate(typeof(Func<ZDO, Vector3>), standPoint);
                s_searchRadius = Need(AccessTools.Property(Settlements, "SearchRadius"), "Settlements.SearchRadius");
            }

            if (Banner != null)
                s_findNear = Need(AccessTools.Method(Banner, "FindNear", new Type[] { typeof(Vector3), typeof(float) }), "SettlementBanner.FindNear");

            // Ready requires every lookup to succeed, but delegates bound before a failure stay
            // set.
            Ready = Missing.Count == 0;
            return Ready;
        }

        /// <summary>
        /// Passes the value through unchanged and only records the description when it is null.
        /// </summary>
        private static T Need<T>(T value, string what) where T : class
        {
            if (value == null)
                Missing.Add(what);
            return value;
        }

        public static int Stock(ZDO banner, string prefab)
        {
            return s_stock == null ? 0 : s_stock(banner, prefab);
        }

        /// <summary>
        /// Patches.RawDepth is raised for the length of the call. The finally restores it even if
        /// the call throws.
        /// </summary>
        public static int RawLimit(ZDO banner, string prefab)
        {
            if (s_limit == null)
                return 0;
            Patches.RawDepth++;
            try { return s_limit(banner, prefab); }
            finally { Patches.RawDepth--; }
        }

        /// <summary>
        /// Uses the bound method when present. Otherwise it falls back to the drop prefab's name,
        /// then the shared item name, then an empty string.
        /// </summary>
        public static string ItemPrefab(ItemDrop.ItemData item)
        {
            if (item == null)
                return "";
            if (s_itemPrefab != null)
                return s_itemPrefab(item);
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : (item.m_shared?.m_name ?? "");
        }

        public static bool IsStorageChest(Container c)
        {
            return c != null && s_isStorageChest != null && s_isStorageChest(c);
        }

        /// <summary>
        /// Any reflection or clearing failure is swallowed, so a failed clear never breaks the
        /// caller.
        /// </summary>
        public static void InvalidateStock()
        {
            try
            {
                if (s_stockCache == null && s_stockCacheField != null)
                    s_stockCache = s_stockCacheField.GetValue(null) as IDictionary;
                if (s_stockCache != null)
                    s_stockCache.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// First tries the helper's own settlement id through ZDOMan. If that is none or unknown,
        /// it looks for a banner near the helper within SearchRadius and returns the ZDO of its
        /// valid ZNetView. Any exception is logged at debug level, and the method then returns
        /// null.
        /// </summary>
        public static ZDO BannerFor(Component viking)
        {
            if (viking == null)
                return null;
            try
            {
                if (s_getSettlementId != null && ZDOMan.instance != null)
                {
                    ZDOID id = (ZDOID)s_getSettlementId.Invoke(viking, null);
                    if (!id.IsNone())
                    {
                        ZDO z = ZDOMan.instance.GetZDO(id);
                        if (z != null)
                            return z;
                    }
                }

                if (s_findNear != null && s_searchRadius != null)
                {
                    // Convert.ToSingle accepts whatever numeric type the property returns.
                    float radius = Convert.ToSingle(s_searchRadius.GetValue(null, null));
                    var b = s_findNear.Invoke(null, new object[] { viking.transform.position, radius }) as Component;
                    if (b != null)
                    {
                        var nv = b.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid())
                            return nv.GetZDO();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug("bannerfor", () => "BannerFor failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Adds up the stack sizes of the item in the backpack of every helper that counts as a
        /// resident of the settlement at the banner's stand point. It returns 0 when the banner or
        /// any needed binding is missing. Items are matched by exact, case-sensitive prefab name
        /// through ItemPrefab.
        /// </summary>
        public static int ResidentBagCount(ZDO banner, string prefab)
        {
            if (banner == null || s_all == null || s_isResidentOf == null || s_backpack == null || s_standPoint == null)
                return 0;

            int total = 0;
            Vector3 sp = s_standPoint(banner);
            // One argument array is reused for every IsResidentOf call, since the stand point is
            // the same for all helpers.
            var args = new object[] { sp };

            IEnumerable all = s_all.GetValue(null, null) as IEnumerable;
            if (all == null)
                return 0;

            foreach (object vo in all)
            {
                var c = vo as Component;
                // Entries that are not Components are skipped before the instance method is
                // invoked on them.
                if (c == null || !(bool)s_isResidentOf.Invoke(vo, args))
                    continue;

                var backpack = s_backpack.GetValue(vo, null) as Inventory;
                if (backpack == null)
                    continue;

                foreach (ItemDrop.ItemData it in backpack.GetAllItems())
                    if (ItemPrefab(it) == prefab)
                        total += it.m_stack;
            }
            return total;
        }
    }
}
