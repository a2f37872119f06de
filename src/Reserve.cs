/*
 * Works out how many units of one item a settlement helper may take without cutting into the
 * configured reserve. Available finds the item's minimum through Rules and the helper's banner
 * through VikingsForHire, then asks ChestStock for the usable stock. ChestStock is the chest count minus what
 * resident helpers already carry. It caches that figure per banner and item for half a second.
 * OnConsumed clears this cache and Vikings for Hire's stock cache, so the next query after items are taken
 * counts again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    internal static class Reserve
    {
        /// <summary>
        /// The key is the banner's id plus the normalized prefab name. The value is the stock and
        /// the Time.time at which that entry expires.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<ZDOID, string>, KeyValuePair<int, float>> s_cache
            = new Dictionary<KeyValuePair<ZDOID, string>, KeyValuePair<int, float>>();
        private const float CacheSeconds = 0.5f;

        public static void InvalidateCache()
        {
            s_cache.Clear();
        }

        /// <summary>
        /// Clearing both caches here means the next Available call after items are removed recounts
        /// instead of reusing a figure up to 0.5 s old.
        /// </summary>
        public static void OnConsumed()
        {
            s_cache.Clear();
            VikingsForHire.InvalidateStock();
        }

        /// <summary>
        /// int.MaxValue means no cap: the feature is off, the input is missing, no positive minimum
        /// is set, or no banner is found. Otherwise the result is stock minus the minimum, never
        /// below zero. With 30 in stock and a minimum of 20, 10 may be taken; with 15 in stock, 0.
        /// </summary>
        public static int Available(Component viking, string prefabOrToken)
        {
            if (!Cfg.IsActive || viking == null || string.IsNullOrEmpty(prefabOrToken))
                return int.MaxValue;

            string prefab = ItemClassifier.Normalize(prefabOrToken) ?? prefabOrToken;
            int min = Rules.Min(prefab);
            if (min <= 0)
                return int.MaxValue;

            ZDO banner = VikingsForHire.BannerFor(viking);
            if (banner == null)
                return int.MaxValue;

            int chest = ChestStock(banner, prefab);
            return System.Math.Max(0, chest - min);
        }

        private static int ChestStock(ZDO banner, string prefab)
        {
            var key = new KeyValuePair<ZDOID, string>(banner.m_uid, prefab);
            float now = Time.time;
            KeyValuePair<int, float> hit;
            // Expiry is stored as an absolute time, so an entry only counts as a hit while
            // Time.time is still before it.
            if (s_cache.TryGetValue(key, out hit) && hit.Value > now)
                return hit.Key;

            int inChests = VikingsForHire.Stock(banner, prefab);
            int inResidentBags = VikingsForHire.ResidentBagCount(banner, prefab);
            // Items already in residents' bags are subtracted. If bags hold more than the chests
            // report, the result is clamped to zero.
            int stock = inChests - inResidentBags;
            if (stock < 0)
                stock = 0;

            // Past 2048 entries the whole cache is dropped, which keeps its size bounded without
            // evicting entries one by one.
            if (s_cache.Count > 2048)
                s_cache.Clear();
            s_cache[key] = new KeyValuePair<int, float>(stock, now + CacheSeconds);
            return stock;
        }
    }
}
