/*
 * Extends a host NPC add-on's cook and brewer planning through Harmony patches and reflection. Get
 * builds a cached Catalog from the ObjectDB recipes and from the fermenter conversions on scene
 * prefabs, sorting recipes into dishes, fillets, fermentable bases and extra menu entries.
 * FindRecipeTask_Prefix and FindBrewTask_Postfix each pass an ordered recipe list and a gate
 * delegate to PlanRecipes, which returns either a withdraw task or a crafting task built by
 * MakeTask. Init must succeed first, because every reflected member it resolves is later invoked
 * without a null check. The catalog is rebuilt whenever the ObjectDB instance, its recipe count or
 * one of the three toggles changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace BrireNo
{
    /// <summary>
    /// Extends Vikings for Hire's cook beyond its cauldron-only planner: culinary recipes on other cooking
    /// stations, fish filleting, and mead bases for the brewer. Never cooks past CookKeep and never
    /// fills a product past its settlement limit.
    /// </summary>
    internal static class Cook
    {
        /// <summary>
        /// Prefab name that marks a fillet recipe's output; Get, Plan and PlanRecipes compare
        /// against it with ordinal string equality.
        /// </summary>
        public const string FishRaw = "FishRaw";

        /// <summary>Depth &gt; 0 while the cook withdraws fish for filleting, which the fish limit
        /// must allow.</summary>
        public static int FishExemptDepth;

        /// <summary>
        /// Snapshot of the classified recipes. Db, Count, Extra, Fish and Brew record the state it
        /// was built under, and Get compares them to decide whether to reuse it.
        /// </summary>
        private sealed class Catalog
        {
            public ObjectDB Db;
            public int Count;
            public bool Extra, Fish, Brew;
            // item -> the items a fermenter turns it into (ItemConversion links).
            public Dictionary<string, List<ItemDrop>> FermentTo =
                new Dictionary<string, List<ItemDrop>>(StringComparer.Ordinal);
            // Recipes whose output is a fermenter input.
            public List<Recipe> Bases = new List<Recipe>();
            /// <summary>
            /// Station display names (m_name) where culinary recipes make up at least half of all
            /// recipes.
            /// </summary>
            public HashSet<string> CookStations = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Recipes the cook may pick: cauldron food recipes and, with extra stations on,
            /// culinary recipes on cook stations. Fermentable outputs are left out while the brewer
            /// crafts bases.
            /// </summary>
            public List<Recipe> Dishes = new List<Recipe>();
            /// <summary>
            /// Recipes whose output is FishRaw; this list is filled only when the fish toggle was
            /// on at build time.
            /// </summary>
            public List<Recipe> Fillets = new List<Recipe>();
            public List<Recipe> ExtraMenu = new List<Recipe>(); // culinary recipes on non-cauldron stations
        }
        /// <summary>
        /// Get replaces this with a fresh Catalog on each rebuild instead of editing the old one.
        /// </summary>
        private static Catalog s_cat;

        /// <summary>
        /// Host members resolved once by Init. Only the members listed in Init's readiness check
        /// must be non-null for the extension to run.
        /// </summary>
        private static MethodInfo s_cookChosen, s_backpackCount, s_findWithdraw, s_cookRecipe, s_stationsInZone, s_isAtLimitDrop;
        private static MethodInfo s_getSettlementId;
        private static FieldInfo s_supplies, s_zanim;
        private static FieldInfo s_cookKeep;
        private static PropertyInfo s_backpackInv;
        /// <summary>
        /// Fields of the host work task type, set by MakeTask on a newly created instance.
        /// </summary>
        private static FieldInfo s_wKind, s_wTarget, s_wPoint, s_wReach, s_wCooldown, s_wValid, s_wAct;
        /// <summary>
        /// Boxed Custom value of the host task-kind enum, so it can be assigned through
        /// FieldInfo.SetValue.
        /// </summary>
        private static object s_custom;
        /// <summary>
        /// s_tried makes Init do its lookups only once; s_ready keeps the result until Resolve
        /// clears s_tried.
        /// </summary>
        private static bool s_ready, s_tried;

        /// <summary>
        /// Each toggle reads false while Cfg.IsActive is false or its config entry was never bound.
        /// </summary>
        public static bool ExtraStations
        { get { return Cfg.IsActive && Cfg.CookUsesExtraStations != null && Cfg.CookUsesExtraStations.Value; } }
        public static bool Fish   { get { return Cfg.IsActive && Cfg.CookProcessesFish != null && Cfg.CookProcessesFish.Value; } }
        public static bool Brew   { get { return Cfg.IsActive && Cfg.BrewerCraftsMeadBases != null && Cfg.BrewerCraftsMeadBases.Value; } }

        // --- pure, unit-tested -------------------------------------------------------------
        /// <summary>A cook recipe output is culinary if it is fish, has food stats, or is a cook-
        /// only category (Cooked Baked / unbaked bases / raw meats).</summary>
        public static bool IsCulinaryOutput(string prefab, bool hasFoodStats, Category cat)
        {
            // A null or empty prefab is never culinary, even when it has food stats.
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab == FishRaw || hasFoodStats) return true;
            return cat == Category.CookedBaked || cat == Category.UnbakedBases || cat == Category.RawMeats;
        }

        /// <summary>
        /// A station is culinary when it has at least one culinary recipe and these make up half or
        /// more of its recipes: 3 of 6 qualifies, 2 of 5 does not, 0 of 0 never does.
        /// </summary>
        public static bool IsCulinaryStation(int culinaryRecipes, int totalRecipes)
            => culinaryRecipes > 0 && culinaryRecipes * 2 >= totalRecipes;

        /// <summary>Item yield of a one-ingredient (require_one) recipe: the amount plus
        /// ceil((quality-1) * amount * multiplier).</summary>
        public static int OneIngredientYield(int amount, int quality, float multiplier)
        {
            // An amount below 1 is raised to 1, and a quality below 1 counts as 1, which makes the
            // bonus term zero.
            amount = Math.Max(1, amount);
            // Example: amount 2, quality 3, multiplier 0.5 gives 2 + ceil(2*2*0.5) = 4; multiplier
            // 0.3 gives a bonus of ceil(1.2) = 2, so the yield is also 4.
            return amount + (int)Math.Ceiling((Math.Max(1, quality) - 1) * amount * multiplier);
        }

        // --- catalog -----------------------------------------------------------------------
        private static bool HasFood(ItemDrop d)
        {
            // Any positive health, stamina or eitr value counts as food; missing item data counts
            // as no food.
            var s = d?.m_itemData?.m_shared;
            return s != null && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        /// <summary>Cook recipes a cook may make + fetch. Refuses a fermentable when the Brewer
        /// crafting bases is on: the brewer does that line.</summary>
        public static bool CookMayMake(bool isFermenterInput, bool brewerCraftsBases)
            => !(isFermenterInput && brewerCraftsBases);

        /// <summary>
        /// A product at its limit always blocks. Otherwise a fillet always passes, and any other
        /// recipe passes only while its kept stock is below cookKeep: 9 against 10 passes, 10
        /// against 10 does not.
        /// </summary>
        public static bool RecipeGate(bool outputAtLimit, int keepStock, int cookKeep, bool fillet)
        {
            if (outputAtLimit) return false;
            return fillet || keepStock < cookKeep;
        }

        /// <summary>
        /// A base passes only when it is under its own limit, ferments into at least one mead, not
        /// every such mead is at its limit, and kept stock is below cookKeep. A null or empty mead
        /// list blocks, so a base with no known conversion is never crafted here.
        /// </summary>
        public static bool BrewGate(bool baseAtLimit, IList<bool> meadAtLimit, int keepStock, int cookKeep)
        {
            if (baseAtLimit || meadAtLimit == null || meadAtLimit.Count == 0) return false;
            if (meadAtLimit.All(x => x)) return false;
            return keepStock < cookKeep;
        }

        /// <summary>A cauldron recipe whose output has food stats.</summary>
        private static bool VikingsForHireCauldronRule(Recipe r) =>
            r.m_craftingStation.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0 &&
            (r.m_item.m_itemData.m_shared.m_food > 0f || r.m_item.m_itemData.m_shared.m_foodStamina > 0f);

        /// <summary>
        /// Returns the cached catalog unless the database, its recipe count or a toggle has
        /// changed; in that case every recipe is classified again. Returns null until ObjectDB has
        /// a recipe list.
        /// </summary>
        private static Catalog Get()
        {
            var db = ObjectDB.instance;
            if (db?.m_recipes == null) return null;
            // The toggles are read once, so the classification and the cache key agree.
            bool extra = ExtraStations, fish = Fish, brew = Brew;
            if (s_cat != null && s_cat.Db == db && s_cat.Count == db.m_recipes.Count &&
                s_cat.Extra == extra && s_cat.Fish == fish && s_cat.Brew == brew)
                return s_cat;
            var c = new Catalog { Db = db, Count = db.m_recipes.Count, Extra = extra, Fish = fish, Brew = brew };

            // Fermenters live on their own pieces, never in the recipe list.
            var scene = ZNetScene.instance;
            // Conversions come from every scene prefab, inactive children included. Outputs are
            // merged and deduplicated per input item name, even across several fermenters.
            if (scene?.m_prefabs != null)
                foreach (var prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;
                    foreach (var fer in prefab.GetComponentsInChildren<Fermenter>(true))
                    {
                        if (fer?.m_conversion == null) continue;
                        foreach (var conv in fer.m_conversion)
                        {
                            if (conv?.m_from == null || conv.m_to == null) continue;
                            string from = conv.m_from.gameObject.name;
                            if (!c.FermentTo.TryGetValue(from, out var to)) c.FermentTo[from] = to = new List<ItemDrop>();
                            if (!to.Contains(conv.m_to)) to.Add(conv.m_to);
                        }
                    }
                }

            // Only enabled recipes that have an output, a station and at least one requirement
            // reach any later step.
            var recipes = db.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null
                && r.m_craftingStation != null && r.m_resources != null && r.m_resources.Length > 0).ToList();
            var culinary = new HashSet<Recipe>(recipes.Where(r => IsCulinaryOutput(r.m_item.gameObject.name,
                HasFood(r.m_item), ItemClassifier.Classify(r.m_item.gameObject.name))));
            // Grouping is by station display name, so different station prefabs that share a name
            // are judged as one station type.
            foreach (var byStation in recipes.GroupBy(r => r.m_craftingStation.m_name))
            {
                int total = byStation.Count();
                if (IsCulinaryStation(byStation.Count(r => culinary.Contains(r)), total))
                    c.CookStations.Add(byStation.Key);
            }
            foreach (var r in recipes)
            {
                string item = r.m_item.gameObject.name;
                // FishRaw outputs never become dishes or bases. They go to Fillets when fish is on
                // and are dropped otherwise.
                if (item == FishRaw) { if (fish) c.Fillets.Add(r); continue; }
                bool isFermentableInput = c.FermentTo.ContainsKey(item);
                // Bases is filled before the CookMayMake check, so every fermentable output is
                // recorded whether or not the cook may also make it.
                if (isFermentableInput) c.Bases.Add(r);
                if (!CookMayMake(isFermentableInput, brew)) continue;
                bool cauldronRule = VikingsForHireCauldronRule(r);
                // A dish from a non-cauldron station needs the extra-stations toggle, a culinary
                // output, and a station that passed the half-culinary test.
                bool station = extra && culinary.Contains(r) && c.CookStations.Contains(r.m_craftingStation.m_name);
                if (cauldronRule || station) c.Dishes.Add(r);
                // Only recipes that the cauldron rule does not already cover go to ExtraMenu.
                if (station && !cauldronRule) c.ExtraMenu.Add(r); // the menu must also OFFER it (CauldronRecipes)
            }
            // The catalog is stored before logging, so the summary is written once per rebuild.
            s_cat = c;
            Log.Info("Cook: " + c.CookStations.Count + " cooking crafting station type(s) [" +
                string.Join(", ", c.CookStations.ToArray()) + "], " +
                c.Dishes.Select(r => r.m_item.gameObject.name).Distinct().Count() + " dish(es), " +
                c.Fillets.Count + " fish fillet recipe(s), " +
                c.Bases.Select(r => r.m_item.gameObject.name).Distinct().Count() + " mead base(s) for the " +
                (brew ? "brewer" : "cook") + ".");
            return c;
        }

        // --- cauldron menu -------------------------------------------------------------------
        // Adds the culinary recipes of the extra cooking stations to the cauldron menu, sorted by
        // station level and localized name.
        internal static void CauldronRecipes_Postfix(ref List<Recipe> __result)
        {
            // Postfix on the host's cauldron menu; with the toggle off the returned list is left
            // as it is.
            if (!ExtraStations || __result == null) return;
            try
            {
                var c = Get();
                if (c == null || c.ExtraMenu.Count == 0) return;
                // Existing entries are matched by output prefab name. An extra recipe whose
                // product is already on the menu is skipped, and of several extra recipes with the
                // same product only the first is added.
                var have = new HashSet<string>(__result.Where(r => r?.m_item != null)
                    .Select(r => r.m_item.gameObject.name));
                var add = c.ExtraMenu.Where(r => !have.Contains(r.m_item.gameObject.name))
                    .GroupBy(r => r.m_item.gameObject.name).Select(g => g.First()).ToList();
                if (add.Count == 0) return;
                // A new list is built and assigned, so the list the host returned is not changed.
                var menu = new List<Recipe>(__result);
                menu.AddRange(add);
                // The whole menu, original entries included, is sorted again. The prefab name
                // replaces the localized name when no Localization instance exists.
                __result = menu.OrderBy(r => r.m_minStationLevel).ThenBy(r =>
                    Localization.instance != null ? Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)
                                                  : r.m_item.name).ToList();
            }
            catch (Exception e)
            {
                // __result is assigned only as the last step, so on any error the menu keeps the
                // host's list.
                Log.Debug("cook-menu-err", () => "CauldronRecipes postfix: " + e.Message);
            }
        }

        /// <summary>
        /// Looks up every host member once; a failure stays in place until Resolve is called.
        /// </summary>
        private static bool Init()
        {
            if (s_tried) return s_ready;
            s_tried = true;
            var viking = VikingsForHire.VikingNpc;
            var work = VikingsForHire.WorkTask;
            if (viking == null || work == null || VikingsForHire.TaskKind == null) return false;
            s_cookChosen = AccessTools.Method(viking, "CookChosen");
            s_backpackCount = AccessTools.Method(viking, "BackpackCount", new[] { typeof(string) });
            s_findWithdraw = AccessTools.Method(viking, "FindWithdrawTask");
            s_cookRecipe = AccessTools.Method(viking, "CookRecipe", new[] { typeof(Recipe) });
            var sz = AccessTools.Method(viking, "StationsInZone");
            // StationsInZone is generic. It is closed over CraftingStation here so PlanRecipes can
            // invoke it without type arguments.
            s_stationsInZone = sz?.MakeGenericMethod(typeof(CraftingStation));
            s_getSettlementId = AccessTools.Method(viking, "GetSettlementId", Type.EmptyTypes);
            s_supplies = AccessTools.Field(viking, "m_supplies");
            s_zanim = AccessTools.Field(viking, "m_zanim");
            s_backpackInv = AccessTools.Property(viking, "BackpackInventory");
            // Picks the three-parameter IsAtLimit overload whose second parameter is an ItemDrop;
            // AtLimit passes the viking, the item and null.
            s_isAtLimitDrop = VikingsForHire.Limits?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "IsAtLimit" && m.GetParameters().Length == 3 &&
                    m.GetParameters()[1].ParameterType == typeof(ItemDrop));
            var plugin = AccessTools.TypeByName("ValheimNpc.Plugin");
            // If the plugin type or its field is missing, CookKeep falls back to 10.
            s_cookKeep = plugin != null ? AccessTools.Field(plugin, "CookKeep") : null;
            s_wKind = AccessTools.Field(work, "Kind");
            s_wTarget = AccessTools.Field(work, "Target");
            s_wPoint = AccessTools.Field(work, "Point");
            s_wReach = AccessTools.Field(work, "Reach");
            s_wCooldown = AccessTools.Field(work, "Cooldown");
            s_wValid = AccessTools.Field(work, "Valid");
            s_wAct = AccessTools.Field(work, "Act");
            // If the Custom enum value is missing, s_custom stays null and the readiness check
            // below fails.
            try { s_custom = Enum.Parse(VikingsForHire.TaskKind, "Custom"); } catch { s_custom = null; }
            // s_zanim and s_cookKeep are not part of this check; the code that uses them guards
            // against null.
            s_ready = new object[] { s_cookChosen, s_backpackCount, s_findWithdraw, s_cookRecipe, s_stationsInZone,
                s_getSettlementId, s_supplies, s_backpackInv, s_isAtLimitDrop, s_wKind, s_wTarget, s_wPoint, s_wReach,
                s_wCooldown, s_wValid, s_wAct, s_custom }.All(x => x != null);
            if (!s_ready)
                Log.Warn("Cook extension: some Vikings for Hire internals were not found - " +
                         "the cook keeps Vikings for Hire's own cauldron behaviour.");
            return s_ready;
        }

        /// <summary>
        /// Clears the one-shot flag so every lookup runs again.
        /// </summary>
        internal static bool Resolve() { s_tried = false; return Init(); }
        /// <summary>
        /// Returning false skips the host planner and uses Plan's result, where null means no task.
        /// Returning true lets the host run its own planner.
        /// </summary>
        internal static bool FindRecipeTask_Prefix(object __instance, ref object __result)
        {
            if ((!ExtraStations && !Fish) || !Init()) return true; // run Vikings for Hire's cauldron-only planner
            try
            {
                __result = Plan(__instance as UnityEngine.Component);
                return false;
            }
            catch (Exception e)
            {
                // If planning throws, this call falls back to the host planner.
                Log.Debug("cook-plan-err", () => "Cook planner failed, using Vikings for Hire's: " + e.Message);
                return true;
            }
        }

        /// <summary>When Vikings for Hire's FindBrewTask finds nothing to do, the brewer crafts a mead base or
        /// fetches its ingredients. Postfix-only, so Vikings for Hire's own plan stands whenever it has one.</summary>
        internal static void FindBrewTask_Postfix(object __instance, ref object __result)
        {
            // Adds a plan only when the host found no brew task.
            if (__result != null || !Brew || !Init()) return; // Vikings for Hire's plan stands
            try
            {
                var viking = __instance as UnityEngine.Component;
                // The m_workProblem field is looked up lazily here, outside Init, and kept for
                // later calls.
                if (s_workProblem == null) s_workProblem = AccessTools.Field(VikingsForHire.VikingNpc, "m_workProblem");
                // Bails out when the host's problem string is the no-fermenter token.
                if (s_workProblem?.GetValue(__instance) as string == "$vnpc_problem_no_fermenter") return;
                var c = Get();
                if (c == null || c.Bases.Count == 0) return;
                var banner = SettlementZdo(viking);
                int cookKeep = CookKeep();
                // Fewest-owned base first
                var bases = c.Bases.OrderBy(r => banner != null ? VikingsForHire.Stock(banner, r.m_item.gameObject.name) : 0)
                    .ThenBy(r => r.m_item.gameObject.name, StringComparer.Ordinal).ToList();
                var task = PlanRecipes(viking, bases, (recipe, bz) =>
                {
                    string prefab = recipe.m_item.gameObject.name;
                    var mead = c.FermentTo.TryGetValue(prefab, out var ms)
                        ? ms.Select(m => AtLimit(viking, m)).ToList() : new List<bool>();
                    // Without a settlement ZDO the kept stock is 0, which passes the keep check
                    // whenever cookKeep is positive.
                    int keep = bz != null ? Patches.CookKeepStock(bz, prefab) : 0;
                    return BrewGate(AtLimit(viking, recipe.m_item), mead, keep, cookKeep);
                });
                if (task != null)
                {
                    __result = task;
                    // The host's problem string is cleared once a task is found.
                    s_workProblem?.SetValue(__instance, null);
                    Log.Debug("brew-craft", () => "Brewer " + viking.name + ": crafting/fetching for a mead base");
                }
            }
            catch (Exception e)
            {
                Log.Debug("brew-err", () => "FindBrewTask postfix: " + e.Message);
            }
        }

        private static FieldInfo s_workProblem;

        /// <summary>
        /// Backpack count for an item's shared-name token, read through the host method.
        /// </summary>
        private static int Bag(UnityEngine.Component viking, string token)
            => (int)s_backpackCount.Invoke(viking, new object[] { token });

        /// <summary>
        /// FishExemptDepth is raised only while the host withdraw call runs, and finally restores
        /// it even if the call throws. Using a counter keeps nested exempt calls balanced.
        /// </summary>
        private static object Withdraw(UnityEngine.Component viking, string token, int count,
            bool fishExempt)
        {
            if (fishExempt) FishExemptDepth++;
            try { return s_findWithdraw.Invoke(viking, new object[] { token, count }); }
            finally { if (fishExempt) FishExemptDepth--; }
        }

        private static bool AtLimit(UnityEngine.Component viking, ItemDrop item)
            => (bool)s_isAtLimitDrop.Invoke(null, new object[] { viking, item, null });

        /// <summary>
        /// Builds the cook's candidate list: chosen dishes sorted by station level and then by
        /// name, with fillets last. A fillet is planned only when no chosen dish yields a task.
        /// </summary>
        private static object Plan(UnityEngine.Component viking)
        {
            var c = Get();
            if (c == null || viking == null) return null;
            // A null chosen set is treated as empty, which leaves only the fillets.
            var chosen = s_cookChosen.Invoke(viking, null) as HashSet<string> ?? new HashSet<string>();
            var recipes = new List<Recipe>();
            if (chosen.Count > 0)
                recipes.AddRange(c.Dishes.Where(r => chosen.Contains(r.m_item.gameObject.name))
                    .OrderBy(r => r.m_minStationLevel)
                    .ThenBy(r => r.m_item.gameObject.name, StringComparer.Ordinal));
            if (Fish) recipes.AddRange(c.Fillets); // lowest priority
            if (recipes.Count == 0) return null;
            int cookKeep = CookKeep();
            return PlanRecipes(viking, recipes, (recipe, banner) =>
            {
                string prefab = recipe.m_item.gameObject.name;
                bool fillet = prefab == Cook.FishRaw;
                // Fillets skip the keep-stock lookup; RecipeGate lets them through unless FishRaw
                // is at its limit.
                int keep = !fillet && banner != null ? Patches.CookKeepStock(banner, prefab) : 0;
                return RecipeGate(AtLimit(viking, recipe.m_item), keep, cookKeep, fillet);
            });
        }

        private static int CookKeep()
            => (s_cookKeep?.GetValue(null) as ConfigEntry<int>)?.Value ?? 10;

        /// <summary>The ZDO of the viking's settlement, or null when it has none.</summary>
        private static ZDO SettlementZdo(UnityEngine.Component viking)
        {
            try
            {
                // Any reflection or cast error gives null, and callers then treat the viking as
                // having no settlement.
                var id = (ZDOID)s_getSettlementId.Invoke(viking, null);
                return id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            }
            catch { return null; }
        }

        /// <summary>The recipe loop shared by dishes and mead bases: the first recipe that passes
        /// its gate and has a station of its type and level in the zone is cooked when the backpack
        /// holds its ingredients; otherwise the missing ingredients are withdrawn.</summary>
        private static object PlanRecipes(UnityEngine.Component viking, List<Recipe> recipes,
            Func<Recipe, ZDO, bool> gate)
        {
            // Stations are fetched once per plan, and null or destroyed entries are dropped.
            var zones = ((System.Collections.IEnumerable)s_stationsInZone.Invoke(viking, null))
                .Cast<CraftingStation>().Where(s => s != null).ToList();
            if (zones.Count == 0) return null;
            // The ingredient names of every recipe that passes its gate and has a station are
            // added to the host's supplies set, even when the loop later moves on to another
            // recipe.
            var neededTokens = s_supplies.GetValue(viking) as HashSet<string>;
            var banner = SettlementZdo(viking);
            UnityEngine.Vector3 me = viking.transform.position;
            // Recipe-centric: each recipe looks ONLY at stations of its own type, so the first
            // station's first recipe cannot starve every other bench.
            foreach (var recipe in recipes)
            {
                bool fillet = recipe.m_item.gameObject.name == Cook.FishRaw;
                if (!gate(recipe, banner)) continue;
                string stationName = recipe.m_craftingStation.m_name;
                // Levels below 1 count as 1. The nearest station with the same name at or above
                // that level is chosen.
                int level = Math.Max(1, recipe.m_minStationLevel);
                var station = zones.Where(s => s.m_name == stationName && s.GetLevel(true) >= level)
                    .OrderBy(s => UnityEngine.Vector3.Distance(s.transform.position, me)).FirstOrDefault();
                if (station == null) continue; // station present, level met
                var needs = recipe.m_resources.Where(r => r != null && r.m_resItem != null).ToList();
                if (needs.Count == 0) continue;
                foreach (var r in needs) neededTokens?.Add(r.m_resItem.m_itemData.m_shared.m_name);
                if (recipe.m_requireOnlyOneIngredient)
                {
                    // A require-one recipe is ready when any one ingredient has at least its
                    // amount (minimum 1) in the backpack.
                    bool any = needs.Any(r => Bag(viking, r.m_resItem.m_itemData.m_shared.m_name) >=
                                              Math.Max(1, r.GetAmount(1)));
                    if (!any)
                    {
                        // Filleting withdraws five passes' worth of fish at once, exempt from the fish limit.
                        foreach (var r in needs)
                        {
                            // Example: a fillet needing 1 fish withdraws 5, while other
                            // require-one recipes withdraw one batch. Ingredients are tried in
                            // order and the first non-null withdraw task is returned; if none is
                            // found, the next recipe is tried.
                            object stock = Withdraw(viking, r.m_resItem.m_itemData.m_shared.m_name,
                                Math.Max(1, r.GetAmount(1)) * (fillet ? 5 : 1), fillet);
                            if (stock != null) return stock;
                        }
                        continue;
                    }
                }
                else
                {
                    // Withdraw only the MISSING amount of the first ingredient the backpack lacks.
                    bool full = true; object stock = null;
                    foreach (var r in needs)
                    {
                        string token = r.m_resItem.m_itemData.m_shared.m_name;
                        // Example: the recipe needs 3 and the backpack holds 1, so 2 are
                        // withdrawn.
                        int amount = r.GetAmount(1);
                        int have = Bag(viking, token);
                        // Only the first short ingredient is handled. If its withdraw finds
                        // nothing, the recipe is given up without checking the remaining
                        // ingredients.
                        if (have < amount) { stock = Withdraw(viking, token, amount - have, false); full = false; break; }
                    }
                    if (stock != null) return stock;
                    if (!full) continue; // nothing to withdraw - next recipe
                }
                // Reached only when the backpack already holds what the recipe needs.
                return MakeTask(viking, recipe, station);
            }
            return null;
        }

        /// <summary>
        /// Repeats the readiness test from PlanRecipes for the task's Valid callback. The
        /// all-ingredients branch uses the raw amount without the minimum of 1.
        /// </summary>
        private static bool HasIngredients(UnityEngine.Component viking, Recipe recipe)
        {
            var needs = recipe.m_resources.Where(r => r != null && r.m_resItem != null).ToList();
            return recipe.m_requireOnlyOneIngredient
                ? needs.Any(r => Bag(viking, r.m_resItem.m_itemData.m_shared.m_name) >= Math.Max(1, r.GetAmount(1)))
                : needs.All(r => Bag(viking, r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
        }

        private static object MakeTask(UnityEngine.Component viking, Recipe recipe, CraftingStation at)
        {
            // Created through the work task type's non-public constructor.
            var task = Activator.CreateInstance(VikingsForHire.WorkTask, nonPublic: true);
            s_wKind.SetValue(task, s_custom);
            s_wTarget.SetValue(task, at);
            s_wPoint.SetValue(task, at.transform.position);
            s_wReach.SetValue(task, 2.2f);
            s_wCooldown.SetValue(task, 2f);
            // The task stays valid only while the station exists and HasIngredients still holds.
            s_wValid.SetValue(task, (Func<bool>)(() =>
                at != null && HasIngredients(viking, recipe)));
            s_wAct.SetValue(task, MakeAct(s_wAct.FieldType, viking, recipe));
            return task;
        }

        /// <summary>
        /// Binds ActThunk as a delegate closed over an ActState. ActThunk's other parameters and
        /// its return type must match the Act field's delegate type, or CreateDelegate throws.
        /// </summary>
        internal static System.Delegate MakeAct(Type actType, UnityEngine.Component viking, Recipe recipe)
        {
            var thunk = typeof(Cook).GetMethod(nameof(ActThunk),
                BindingFlags.Static | BindingFlags.NonPublic);
            return System.Delegate.CreateDelegate(actType, new ActState { Viking = viking, Recipe = recipe }, thunk);
        }

        /// <summary>
        /// Per-task state captured by the Act delegate; Calls goes up on every act.
        /// </summary>
        private sealed class ActState { public UnityEngine.Component Viking; public Recipe Recipe; public int Calls; }
        private static bool ActThunk(ActState s, object task)
        {
            // Reports true after trying to craft, whether or not anything was made.
            s.Calls++;
            Craft(s.Viking, s.Recipe);
            return true;
        }

        private static void Craft(UnityEngine.Component viking, Recipe recipe)
        {
            if (viking == null || recipe == null) return;
            // Recipes that need all their ingredients are passed to the host's CookRecipe
            // unchanged.
            if (!recipe.m_requireOnlyOneIngredient) { s_cookRecipe.Invoke(viking, new object[] { recipe }); return; }
            // Vanilla CookRecipe checks ALL ingredients, so a require_one dish is crafted here
            // from the first ingredient the backpack holds enough of.
            var stock = s_backpackInv.GetValue(viking, null) as Inventory;
            if (stock == null) return;
            foreach (var r in recipe.m_resources.Where(x => x != null && x.m_resItem != null))
            {
                string tok = r.m_resItem.m_itemData.m_shared.m_name;
                int need = Math.Max(1, r.GetAmount(1));
                // Takes the lowest-quality single stack that holds the needed amount by itself;
                // smaller stacks that only reach the amount together are not used.
                var drop = stock.GetAllItems().Where(i => i.m_shared.m_name == tok && i.m_stack >= need)
                    .OrderBy(i => i.m_quality).FirstOrDefault();
                if (drop == null) continue;
                int q = drop.m_quality;
                // The yield follows the quality of the consumed stack: amount 1, quality 2,
                // multiplier 1 gives 2.
                int yield = OneIngredientYield(recipe.m_amount, q, recipe.m_qualityResultAmountMultiplier);
                // Nothing is consumed when the product has no room (a stack used up frees its slot).
                if (drop.m_stack > need && !stock.CanAddItem(recipe.m_item.gameObject, yield)) return;
                // If removal fails, the method returns before any output is added.
                if (!stock.RemoveItem(drop, need)) return; // nothing consumed -> nothing minted
                string prefab = recipe.m_item.gameObject.name;
                stock.AddItem(prefab, yield, 1, 0, 0L, "", false, false);
                try { (s_zanim?.GetValue(viking) as ZSyncAnimation)?.SetTrigger("interact"); }
                catch { /* animation flourish only */ }
                // The debug key includes the ingredient token, so each ingredient type is logged
                // under its own key.
                Log.Debug("fillet|" + tok, () => "Cook: " + tok + " (q" + q + ") -> " + yield + "x " +
                    recipe.m_item.gameObject.name);
                // Only one ingredient is consumed per act.
                return;
            }
        }
    }
}
