/*
 * Changes a banner's resource-limit dialog whose types are reached only by reflection, through
 * patches that must cooperate. Open_Prefix and Edit_Prefix push a context naming the banner, page,
 * filter and item for the coming Dialog call. Ctx_Finalizer restores the previous context
 * afterwards. Resources_Postfix hides untranslated items and stores the result in a list context.
 * Dialog_Prefix uses the context once: it either relabels list rows or inserts step and reset
 * rows. Those rows send the banner's RPC and reopen Edit. Values just sent stay in a short pending
 * table, so the menu shows them before the ZDO catches up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Makes the per-item limit editable and cleaner from the banner's own dialog menu,
    /// without declaring a hard dependency on ValheimNpc.dll.
    ///
    /// The item list comes from the Resources postfix, which hides untranslated items. Open and Edit
    /// record which banner / page / filter / item the next Dialog call belongs to. Dialog then either
    /// tags each list row with its stock and the limit in force, or gives the Edit menu ±10/±50/±100
    /// rows and a reset row that reuse the banner's own RPC.
    /// </summary>
    internal static class BannerMenu
    {
        /// <summary>
        /// Upper bound for any limit set from this menu; 0 means no banner limit, so the global
        /// rule applies.
        /// </summary>
        public const int MaxLimit = 50000;

        public static bool Active =>
            Cfg.IsActive && Cfg.CleanerBannerMenu != null && Cfg.CleanerBannerMenu.Value;

        /// <summary>Rows the banner lacks a localized label for.</summary>
        public static bool IsJunk(string token, string localized)
        {
            // A null or empty token is hidden outright, so rows without an item name never reach
            // the menu.
            if (string.IsNullOrEmpty(token)) return true;
            string s = (localized ?? "").Trim();
            // an item without a translation localizes to bracketed text such as "[item_foo]".
            if (s.Length == 0 || (s.StartsWith("[") && s.EndsWith("]"))) return true;
            return s.StartsWith("$"); // defensive: still a key, not a label
        }

        /// <summary>
        /// A banner limit wins over the global max, which wins over the unlimited label, and any
        /// global min is appended to all three. For example, (0, 5, 0, "") gives "Unlimited (min
        /// 5)" and (30, 0, 200, x) gives "Banner 30".
        /// </summary>
        public static string FormatCap(int bannerRaw, int globalMin, int globalMax, string unlimited)
        {
            string floor = globalMin > 0 ? " (min " + globalMin + ")" : "";
            if (bannerRaw > 0) return "Banner " + bannerRaw + floor;
            if (globalMax > 0) return "Global max " + globalMax + floor;
            return (string.IsNullOrEmpty(unlimited) ? "Unlimited" : unlimited) + floor;
        }

        /// <summary>
        /// AddSteps inserts rows in this order, so the menu reads from −100 up to +100.
        /// </summary>
        public static readonly int[] Steps = { -100, -50, -10, 10, 50, 100 };

        /// <summary>The limit a step leads to. 0 = global; a global max counts as the start.</summary>
        public static int StepValue(int bannerRaw, int globalMax, int delta) =>
            Mathf.Clamp((bannerRaw > 0 ? bannerRaw : Math.Max(0, globalMax)) + delta, 0, MaxLimit);

        public static string StepLabel(int delta) => (delta < 0 ? "−" : "+") + Math.Abs(delta);

        // ---------------------------------------------------------------- ValheimNpc reflection

        private static bool InitReflection()
        {
            // Resolves only once the Option type is found. Until the dialog type is loaded this
            // returns false, and Dialog_Prefix does nothing.
            if (s_optionType != null) return true;
            var dialog = AccessTools.TypeByName("ValheimNpc.VikingDialog");
            if (dialog == null) return false;
            s_optionType = AccessTools.Inner(dialog, "Option");
            Type extras = AccessTools.Inner(dialog, "Extras");
            Type slider = AccessTools.Inner(dialog, "SliderSpec");
            s_optIcon = AccessTools.Field(s_optionType, "Icon");
            s_optEnabled = AccessTools.Field(s_optionType, "Enabled");
            s_optClick = AccessTools.Field(s_optionType, "OnClick");
            s_extSlider = AccessTools.Field(extras, "Slider");
            s_slValue = AccessTools.Field(slider, "Value");
            s_slDescribe = AccessTools.Field(slider, "Describe");
            s_slEnabled = AccessTools.Field(slider, "Enabled");
            s_edit = AccessTools.Method(VikingsForHire.Limits, "Edit");
            s_open = AccessTools.Method(VikingsForHire.Limits, "Open");
            return s_optionType != null;
        }

        // ---------------------------------------------------------------- item list relabel

        private sealed class Ctx
        {
            /// <summary>
            /// Set to None once a Dialog call has used this context, so later dialogs inside the
            /// same Open or Edit are left alone.
            /// </summary>
            public Kind Kind;
            public Component Banner;
            public object Player;
            public int Page;
            public string Query;
            public string Prefab, Token; // while editing
            /// <summary>
            /// Filled by Resources_Postfix for a list context; RelabelRows changes nothing while it
            /// is null.
            /// </summary>
            public List<GameObject> Resources;
        }

        private enum Kind { None, List, Edit }

        private static Ctx s_ctx;
        private static Type s_optionType;
        private static FieldInfo s_optIcon, s_optEnabled, s_optClick, s_extSlider, s_slValue, s_slDescribe, s_slEnabled;
        private static MethodInfo s_edit, s_open;

        // Values written after an RPC before the ZDO catches up (kept up to 5 s).
        private static readonly Dictionary<string, KeyValuePair<int, float>> s_pending =
            new Dictionary<string, KeyValuePair<int, float>>();

        /// <summary>
        /// The filter keeps only entries with an ItemDrop and a real translation. The list goes to
        /// a list context even when filtering is off or fails, so RelabelRows always pages from
        /// this result.
        /// </summary>
        internal static void Resources_Postfix(ref List<GameObject> __result)
        {
            if (__result == null) return;
            try
            {
                if (Active && Localization.instance != null)
                {
                    int before = __result.Count;
                    __result = __result.Where(go =>
                    {
                        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                        string token = drop?.m_itemData?.m_shared?.m_name;
                        return drop != null && !IsJunk(token, Localization.instance.Localize(token ?? ""));
                    }).ToList();
                    int removed = before - __result.Count;
                    Log.Debug("menu-junk", () => "Banner menu: hid " + removed + " unlocalized [item_...] entries");
                }
            }
            catch (Exception ex) { Log.Debug("menu-res-err", () => "Resources postfix: " + ex.Message); }
            if (s_ctx != null && s_ctx.Kind == Kind.List) s_ctx.Resources = __result; // filtered view, if applied
        }

        internal static void Open_Prefix(object banner, object player, int page, string query, out object __state)
        {
            // The outer context travels in __state and returns through Ctx_Finalizer, so a nested
            // Open or Edit leaves nothing behind; the query is trimmed here for RelabelRows.
            __state = s_ctx;
            s_ctx = new Ctx { Kind = Kind.List, Banner = banner as Component, Player = player, Page = page, Query = (query ?? "").Trim() };
        }

        internal static void Edit_Prefix(object banner, object player, string prefab, string token, int page, string query, out object __state)
        {
            __state = s_ctx;
            s_ctx = new Ctx { Kind = Kind.Edit, Banner = banner as Component, Player = player,
                              Prefab = prefab, Token = token, Page = page, Query = query };
        }

        /// <summary>
        /// As a finalizer this also runs when the patched method throws, so the context is always
        /// restored.
        /// </summary>
        internal static void Ctx_Finalizer(object __state) { s_ctx = __state as Ctx; }

        // ---------------------------------------------------------------- dialog rows

        private static ZDO BannerZdo(Component banner)
        {
            var nv = banner != null ? banner.GetComponent<ZNetView>() : null;
            // Null when the banner is gone or its view is invalid; Dialog_Prefix then leaves the
            // dialog unchanged.
            return (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        }

        private static string PendingKey(ZDO z, string prefab) => z.m_uid + "|" + prefab;

        /// <summary>
        /// A value sent by Apply is preferred until the stored limit equals it or five seconds
        /// pass. For example, after setting 100 while the ZDO still says 50, 100 is shown until the
        /// ZDO reads 100.
        /// </summary>
        private static int RawOrPending(ZDO z, string prefab)
        {
            int raw = VikingsForHire.RawLimit(z, prefab);
            string key = PendingKey(z, prefab);
            if (s_pending.TryGetValue(key, out var p))
            {
                if (p.Key == raw || Time.unscaledTime > p.Value) s_pending.Remove(key);
                else return p.Key; // the ZDO event has not landed yet
            }
            return raw;
        }

        internal static void Dialog_Prefix(ref string body, object options, object extras)
        {
            var ctx = s_ctx;
            // The finally below resets Kind whatever happens, so only the first Dialog call after
            // Open or Edit is changed.
            if (ctx == null || ctx.Kind == Kind.None || !Active || !InitReflection()) return;
            var list = options as System.Collections.IList;
            if (list == null) return;
            try
            {
                var z = BannerZdo(ctx.Banner);
                if (z == null) return;
                if (ctx.Kind == Kind.List) RelabelRows(ctx, z, list);
                else AddSteps(ctx, z, list, extras, ref body);
            }
            catch (Exception ex) { Log.Debug("menu-dlg-err", () => "Banner menu: " + ex.Message); }
            finally { ctx.Kind = Kind.None; }
        }

        private static object NewOption(string label, bool enabled, Action click, object copyIconFrom = null)
        {
            // Relies on an Option constructor taking (label, enabled, click); the icon is copied
            // from an existing row when one is given.
            object o = Activator.CreateInstance(s_optionType, label, enabled, click);
            if (copyIconFrom != null && s_optIcon != null) s_optIcon.SetValue(o, s_optIcon.GetValue(copyIconFrom));
            return o;
        }

        /// <summary>Current value under every visible item row; a click goes through the normal flow.</summary>
        private static void RelabelRows(Ctx ctx, ZDO z, System.Collections.IList options)
        {
            var resources = ctx.Resources;
            if (resources == null) return;
            var query = ctx.Query;
            // Rebuilds the page from the stored list, filtering by localized name or prefab name
            // with 8 rows a page; rows pair with options by index, starting at the first option.
            if (query.Length > 0)
                resources = resources.Where(go => Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                    .IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    go.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            const int pageSize = 8;
            // For example, 17 items give ceil(2.125) = 3 pages, so page 5 clamps to 2 and shows
            // only the 17th item; an empty list still counts as one page.
            int maxPage = Mathf.Max(1, Mathf.CeilToInt(resources.Count / (float)pageSize));
            int page = Mathf.Clamp(ctx.Page, 0, maxPage - 1);
            var slice = resources.Skip(page * pageSize).Take(pageSize).ToList();

            string unlimited = Localization.instance.Localize("$vnpc_resource_unlimited");
            for (int i = 0; i < slice.Count && i < options.Count; i++)
            {
                var data = slice[i].GetComponent<ItemDrop>().m_itemData;
                // The limit key is the drop prefab's name when set, otherwise the list object's
                // name.
                string prefab = data.m_dropPrefab != null ? data.m_dropPrefab.name : slice[i].name;
                int raw = RawOrPending(z, prefab);
                int stock = VikingsForHire.Stock(z, prefab);
                string label = Localization.instance.Localize(data.m_shared.m_name) + " — " + stock + " / "
                    + FormatCap(raw, Rules.Min(prefab), Rules.Max(prefab), unlimited);
                var old = options[i];
                options[i] = NewOption(label, (bool)s_optEnabled.GetValue(old), (Action)s_optClick.GetValue(old), old);
            }
        }

        /// <summary>Puts ±steps and a reset row at the top of the Edit menu and shows the limit in force.</summary>
        private static void AddSteps(Ctx ctx, ZDO z, System.Collections.IList options, object extras, ref string body)
        {
            string prefab = ctx.Prefab;
            int raw = RawOrPending(z, prefab);
            int min = Rules.Min(prefab), max = Rules.Max(prefab);
            string unlimited = Localization.instance.Localize("$vnpc_resource_unlimited");
            // For example, no banner limit with min 0 and max 200 gives "In force: Global max 200
            // ·   Global: min 0, max 200". The Global part is dropped when neither rule is set.
            body += "\nIn force: " + FormatCap(raw, min, max, unlimited)
                + (max > 0 || min > 0 ? "   ·   Global: min " + min + ", max " + (max > 0 ? (max + "") : unlimited) : "");

            var slider = extras != null ? s_extSlider?.GetValue(extras) : null;
            // With no slider, or no Enabled field on it, steps count as allowed; otherwise they
            // follow the slider.
            bool sliderEnabled = slider == null || s_slEnabled == null || (bool)s_slEnabled.GetValue(slider);
            if (slider != null)
            {
                s_slValue?.SetValue(slider, (float)raw); // 0 = global
                // The slider caption maps 0 or less to the global wording, and any other value to
                // a rounded banner limit.
                if (s_slDescribe != null)
                    s_slDescribe.SetValue(slider, new Func<float, string>(v =>
                        v <= 0f ? FormatCap(0, min, max, unlimited) : "Banner " + Mathf.RoundToInt(v)));
            }

            var steps = new List<object>();
            foreach (int delta in Steps)
            {
                int d = delta;
                // For example, with no banner limit and a global max of 200, −50 targets 150; with
                // a banner limit of 30, −50 clamps to 0, which means global.
                int target = StepValue(raw, max, d);
                // A step that would not change the limit is disabled, such as every minus step
                // when the limit is already 0 and there is no global max.
                bool enabled = sliderEnabled && target != raw;
                steps.Add(NewOption(StepLabel(d), enabled, () => Apply(ctx, target)));
            }
            // The reset row writes 0, handing the item back to the global rule; it is disabled
            // when no banner limit is set.
            steps.Add(NewOption(max > 0 ? "Use global (" + max + ")" : unlimited,
                sliderEnabled && raw != 0, () => Apply(ctx, 0)));
            int at = 0;
            // A rising index keeps the seven rows in list order, above the existing rows.
            foreach (object o in steps) options.Insert(at++, o);
        }

        private static void Apply(Ctx ctx, int value)
        {
            // The value is clamped again, then sent with the prefab through the banner's RPC and
            // held as pending for five seconds. Edit is then called by reflection with the saved
            // page and query, which also sets up a fresh Edit context.
            try
            {
                var nv = ctx.Banner != null ? ctx.Banner.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) return;
                value = Mathf.Clamp(value, 0, MaxLimit);
                nv.InvokeRPC("VNPC_ResourceLimit", ctx.Prefab, value);
                s_pending[PendingKey(nv.GetZDO(), ctx.Prefab)] = new KeyValuePair<int, float>(value, Time.unscaledTime + 5f);
                // Re-render this menu level; re-opening must not change the page or the filter.
                s_edit?.Invoke(null, new object[] { ctx.Banner, ctx.Player, ctx.Prefab, ctx.Token, ctx.Page, ctx.Query });
            }
            catch (Exception ex) { Log.Warn("Banner step failed: " + ex.Message); }
        }
    }
}
