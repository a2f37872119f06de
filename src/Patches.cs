/*
 * Attaches every hook of the mod through Harmony and holds the hooks that apply the global Max cap
 * and enforce Min reserves. ApplyAll calls VikingsForHire.Init and then hooks each target through Patch,
 * which records every label as applied or failed in a PatchReport instead of throwing, so a
 * missing target disables only its own feature. Most reserve hooks work in two halves. Planner
 * prefixes decline or clamp a withdraw and tag the task they produce with a ScopeKind. Later,
 * PerformTask and the scope prefixes open a static Scope that the take, count and food-predicate
 * hooks read. Each scope prefix saves the outer Scope in __state, and a finalizer restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace BrireNo
{
    // Harmony patch targets:
    //   - SettlementResourceLimits.Limit / Open / Edit / Resources: global Max cap and banner menu.
    //   - VikingNpc.FindRecipeTask: CookKeep stock -> configured cap; extra cook stations.
    //   - VikingNpc.FindWithdrawTask / TakeFromChest: Min reserve at planning and when pulling.
    //   - VikingNpc.PerformTask, FindBlueprintSupplyTask and the meal methods: task scopes.
    //   - Inventory.CountItems / RemoveItem: builder chest counts and the eating clamp.
    //   - Chest tags, sorting, keeper, fuel and cooking-station patches owned by their classes.
    internal static class Patches
    {
        /// <summary>UI depth: >0 while a settlement's limits are being read/edited.</summary>
        public static int UiDepth;

        /// <summary>
        /// Like UiDepth, while this is above zero Limit_Postfix passes the game's limit through
        /// unchanged.
        /// </summary>
        public static int RawDepth;

        /// <summary>
        /// Used to look up handler methods by name on their owner type, so private static handlers
        /// are found as well.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>CookKeep stock rewrites applied; -1 = FindRecipeTask never processed.</summary>
        public static int CookKeepRewrites = -1;

        /// <summary>
        /// When set, Patch logs each label before it attaches that hook.
        /// </summary>
        internal static bool Trace;

        public static PatchReport ApplyAll(Harmony h)
        {
            // Missing internals are reported but patching goes on; each target that cannot be
            // resolved is then recorded as failed on its own line.
            var report = new PatchReport();
            if (!VikingsForHire.Init())
                report.Failed.Add("Vikings for Hire internals not found: " + string.Join(", ", VikingsForHire.Missing.ToArray()));

            // Either type may be null when Init failed; M then returns a null target, which Patch
            // reports as not found.
            Type npc = VikingsForHire.VikingNpc, lim = VikingsForHire.Limits;

            // (label, target, prefix, postfix, transpiler, finalizer, owner, prefix priority)
            Patch(h, report, "SettlementResourceLimits.Limit (global Max cap, banner override)",
                VikingsForHire.LimitMethod, postfix: nameof(Limit_Postfix));
            // Open and Edit are hooked again further down by BannerMenu, so two prefixes and two
            // finalizers stack on each of them.
            Patch(h, report, "SettlementResourceLimits.Open (banner menu shows banner limits)",
                M(lim, "Open"), prefix: nameof(Ui_Prefix), finalizer: nameof(Ui_Finalizer));
            Patch(h, report, "SettlementResourceLimits.Edit (banner slider edits banner limit)",
                M(lim, "Edit"), prefix: nameof(Ui_Prefix), finalizer: nameof(Ui_Finalizer));
            Patch(h, report, "VikingNpc.FindRecipeTask (CookKeep -> category Max)",
                M(npc, "FindRecipeTask"), transpiler: nameof(FindRecipeTask_Transpiler));
            // The transpiler runs inside h.Patch, so CookKeepRewrites is already set here; 0 means
            // it ran but found no CookKeep comparison to rewrite. In that case the label is moved
            // from Applied to Failed.
            if (CookKeepRewrites == 0)
            {
                // Only the CookKeep override is missing; the other patches still apply.
                report.Applied.Remove("VikingNpc.FindRecipeTask (CookKeep -> category Max)");
                report.Failed.Add("FindRecipeTask: CookKeep comparison not found (OverrideCookKeep inactive)");
            }
            Patch(h, report, "VikingNpc.FindWithdrawTask (Min reserve at planning)",
                M(npc, "FindWithdrawTask"), prefix: nameof(FindWithdrawTask_Prefix),
                postfix: nameof(FindWithdrawTask_Postfix));

            // The prefix reopens the scope that a planner tagged onto the task; the finalizer
            // restores the outer scope even when PerformTask throws.
            Patch(h, report, "VikingNpc.PerformTask (consumer task scope)",
                M(npc, "PerformTask"), prefix: nameof(PerformTask_Prefix),
                finalizer: nameof(Scope_Finalizer));
            Patch(h, report, "VikingNpc.TakeFromChest (Min reserve when pulling)",
                M(npc, "TakeFromChest"),
                prefix: nameof(TakeFromChest_Prefix));

            // Farmer planting reserve: seed allowances are clamped before any seed is chosen.
            Patch(h, report, "VikingNpc.AvailableCropSeeds (farmer seed planning)",
                M(npc, "AvailableCropSeeds"), postfix: nameof(AvailableCropSeeds_Postfix));
            // The builder planner gets its own scope for CountItems, and its result is tagged
            // Build so that PerformTask reopens that scope when the task runs.
            Patch(h, report, "VikingNpc.FindBlueprintSupplyTask (builder planning)",
                M(npc, "FindBlueprintSupplyTask"), prefix: nameof(BuildScope_Prefix),
                postfix: nameof(BlueprintSupply_Postfix), finalizer: nameof(Scope_Finalizer));

            // Eating: a scope over the worker's meal methods.
            foreach (var m in new[] { "StartEating", "StartDrinking", "EatMeal", "HoneyAtSupper",
                                      "CatchUpAwayMeals", "EatHoney", "TakeFromChests" })
                Patch(h, report, "VikingNpc." + m + " (eating scope)", M(npc, m),
                    prefix: nameof(EatScope_Prefix), finalizer: nameof(Scope_Finalizer));
            // IsFoodItem/IsHoney are predicates for many planners; they only decide
            // while an eating scope is open.
            Patch(h, report, "VikingNpc.IsFoodItem (hide food at Min while eating)",
                M(npc, "IsFoodItem"), postfix: nameof(FoodPredicate_Postfix));
            // IsHoney shares the food postfix, so honey at Min is hidden in the same way during
            // meals.
            Patch(h, report, "VikingNpc.IsHoney (hide honey at Min while eating)",
                M(npc, "IsHoney"), postfix: nameof(FoodPredicate_Postfix));
            // Only the (string, int, bool) overload is hooked; if it is absent, AccessTools
            // returns null and this hook is listed as failed.
            Patch(h, report, "Inventory.CountItems (builder chest counts)",
                AccessTools.Method(typeof(Inventory), "CountItems",
                    new[] { typeof(string), typeof(int), typeof(bool) }),
                postfix: nameof(CountItems_Postfix));

            // The take itself clamps while an eating scope is open.
            Patch(h, report, "Inventory.RemoveItem(ItemData,int) (eating clamp)",
                AccessTools.Method(typeof(Inventory), "RemoveItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(int) }),
                prefix: nameof(RemoveItemData_Prefix), postfix: nameof(RemoveItemData_Postfix));

            // Every container registers its inventory on Awake; the CountItems and RemoveItem
            // hooks depend on that map to tell settlement chests from other inventories.
            Patch(h, report, "Container.Awake (chest map)",
                AccessTools.Method(typeof(Container), "Awake"),
                postfix: nameof(ContainerAwake_Postfix));

            // The owner argument makes Patch look up the handler on HitLimit instead of Patches.
            Patch(h, report, "VikingNpc.OutputAtResourceLimit (rocks/boulders/veins: all drops at cap)",
                M(npc, "OutputAtResourceLimit"),
                postfix: nameof(HitLimit.OutputAtResourceLimit_Postfix), owner: typeof(HitLimit));

            Patch(h, report, "VikingNpc.CauldronRecipes (banner dish list incl. extra stations)",
                M(npc, "CauldronRecipes"), postfix: nameof(Cook.CauldronRecipes_Postfix), owner: typeof(Cook));
            Patch(h, report, "VikingNpc.FindBrewTask (brewer crafts mead bases)",
                M(npc, "FindBrewTask"), postfix: nameof(Cook.FindBrewTask_Postfix), owner: typeof(Cook));
            // FindRecipeTask now carries both the CookKeep transpiler above and this prefix.
            Patch(h, report, "VikingNpc.FindRecipeTask (extra cook stations + FishRaw planner)",
                M(npc, "FindRecipeTask"), prefix: nameof(Cook.FindRecipeTask_Prefix), owner: typeof(Cook));

            // Priority.First (800) is above Harmony's default, so this prefix runs before the
            // ChestFor_Prefix attached further down at the default priority.
            Patch(h, report, "VikingNpc.ChestFor (never deposit into Dump chests; runs first)",
                M(npc, "ChestFor"), prefix: nameof(Sorting.ChestForDump_Prefix),
                prefixPriority: Priority.First, owner: typeof(Sorting));
            Patch(h, report, "VikingNpc.SortDestination (ignore Dump chests and wrong-category tagged chests)",
                M(npc, "SortDestination"), postfix: nameof(Sorting.SortDestination_Postfix),
                owner: typeof(Sorting));
            Patch(h, report, "VikingNpc.ChestSuits (tagged chests keep their category)",
                M(npc, "ChestSuits"), postfix: nameof(Sorting.ChestSuits_Postfix), owner: typeof(Sorting));

            // ---------------- custom chest tags ----------------
            Patch(h, report, "Container.GetHoverText (chest tag + hint)",
                AccessTools.Method(typeof(Container), "GetHoverText"),
                postfix: nameof(ChestTagUI.GetHoverText_Postfix), owner: typeof(ChestTagUI));
            // Priority.Low (200) is below the default, so other Interact prefixes at the default
            // priority run before this one.
            Patch(h, report, "Container.Interact (modifier + Use opens the Tag Picker)",
                AccessTools.Method(typeof(Container), "Interact"),
                prefix: nameof(ChestTagUI.Interact_Prefix),
                prefixPriority: Priority.Low, owner: typeof(ChestTagUI));
            // Input is blocked on both PlayerController and Player while the picker is open.
            Patch(h, report, "PlayerController.TakeInput (blocked while the picker is open)",
                AccessTools.Method(typeof(PlayerController), "TakeInput"),
                postfix: nameof(ChestTagUI.TakeInput_Postfix), owner: typeof(ChestTagUI));
            Patch(h, report, "Player.TakeInput (blocked while the picker is open)",
                AccessTools.Method(typeof(Player), "TakeInput"),
                postfix: nameof(ChestTagUI.TakeInput_Postfix), owner: typeof(ChestTagUI));
            Patch(h, report, "Menu.Update (Escape closes the picker)",
                AccessTools.Method(typeof(Menu), "Update"),
                prefix: nameof(ChestTagUI.MenuUpdate_Prefix), owner: typeof(ChestTagUI));
            Patch(h, report, "GameCamera.UpdateMouseCapture (free cursor while the picker is open)",
                AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
                postfix: nameof(ChestTagUI.UpdateMouseCapture_Postfix), owner: typeof(ChestTagUI));
            // FindSortTask also gets a postfix further down; prefix and postfix stack on the same
            // target.
            Patch(h, report, "VikingNpc.FindSortTask (empty Dump chests first)",
                M(npc, "FindSortTask"), prefix: nameof(Sorting.FindSortTaskDump_Prefix),
                owner: typeof(Sorting));

            Patch(h, report, "VikingNpc.FindKeeperTask (feeding scope)", M(npc, "FindKeeperTask"),
                prefix: nameof(Keeper.Feed_Prefix), finalizer: nameof(Keeper.Feed_Finalizer), owner: typeof(Keeper));
            Patch(h, report, "VikingNpc.FindCullTask (culling scope)", M(npc, "FindCullTask"),
                prefix: nameof(Keeper.Cull_Prefix), finalizer: nameof(Keeper.Cull_Finalizer), owner: typeof(Keeper));
            Patch(h, report, "Tameable.IsHungry (species at meat cap not fed)",
                AccessTools.Method(typeof(Tameable), "IsHungry"),
                postfix: nameof(Keeper.IsHungry_Postfix), owner: typeof(Keeper));
            Patch(h, report, "VikingNpc.IsCullable (species at meat cap not culled)",
                M(npc, "IsCullable"), postfix: nameof(Keeper.IsCullable_Postfix), owner: typeof(Keeper));

            // This prefix keeps the default priority and so runs after the Dump-chest prefix on
            // the same method.
            Patch(h, report, "VikingNpc.ChestFor (signed > single-item > empty > same-category > Vikings for Hire)",
                M(npc, "ChestFor"), prefix: nameof(Sorting.ChestFor_Prefix), owner: typeof(Sorting));
            Patch(h, report, "VikingNpc.FindSortTask (smart split of mixed chests)",
                M(npc, "FindSortTask"), postfix: nameof(Sorting.FindSortTask_Postfix),
                owner: typeof(Sorting));

            // ---------------- stoking and kilning are fuel, not inputs ----------------
            foreach (var t in new[] { "FindStokerTask", "FindCookTask", "WatchCookTask" })
                Patch(h, report, "VikingNpc." + t + " (fuel/kiln planning scope)", M(npc, t),
                    prefix: nameof(WoodGuard.FuelScope_Prefix), finalizer: nameof(WoodGuard.FuelScope_Finalizer),
                    owner: typeof(WoodGuard));
            // Counts seen by the fuel planners exclude special wood while a fuel scope is open.
            Patch(h, report, "VikingNpc.BackpackCount (special wood not fuel)",
                M(npc, "BackpackCount"), postfix: nameof(WoodGuard.BackpackCount_Postfix),
                owner: typeof(WoodGuard));
            Patch(h, report, "VikingNpc.FeedStation (never feed special wood as fuel/kiln input)",
                M(npc, "FeedStation"), prefix: nameof(WoodGuard.FeedStation_Prefix), owner: typeof(WoodGuard));

            // Banner menu: hide the game's [item_...] junk rows, label and step the rows.
            Patch(h, report, "SettlementResourceLimits.Resources (hide [item_...] junk)",
                M(lim, "Resources"), postfix: nameof(BannerMenu.Resources_Postfix), owner: typeof(BannerMenu));
            Patch(h, report, "SettlementResourceLimits.Open (Global/Banner row labels)",
                M(lim, "Open"), prefix: nameof(BannerMenu.Open_Prefix), finalizer: nameof(BannerMenu.Ctx_Finalizer),
                owner: typeof(BannerMenu));
            Patch(h, report, "SettlementResourceLimits.Edit (finer step buttons)",
                M(lim, "Edit"), prefix: nameof(BannerMenu.Edit_Prefix), finalizer: nameof(BannerMenu.Ctx_Finalizer),
                owner: typeof(BannerMenu));

            // The dialog type is resolved by name, so when it is absent dlgOpen stays null and
            // Patch records the failure.
            var dlgType = AccessTools.TypeByName("ValheimNpc.VikingDialog");
            MethodInfo dlgOpen = null;
            if (dlgType != null)
            {
                // Both nested types are needed to build the exact Open signature, including List
                // of Option through MakeGenericType.
                var optType = AccessTools.Inner(dlgType, "Option");
                var extrasType = AccessTools.Inner(dlgType, "Extras");
                if (optType != null && extrasType != null)
                    dlgOpen = AccessTools.Method(dlgType, "Open",
                        new[] { typeof(UnityEngine.Transform), typeof(string), typeof(string),
                                typeof(List<>).MakeGenericType(optType), extrasType });
            }
            Patch(h, report, "VikingDialog.Open (banner menu rows/steps)", dlgOpen,
                prefix: nameof(BannerMenu.Dialog_Prefix), owner: typeof(BannerMenu));

            Patch(h, report, "CookingStation.UpdateCooking (no overcooking into coal)",
                AccessTools.Method(typeof(CookingStation), "UpdateCooking"),
                transpiler: nameof(NoBurn.UpdateCooking_Transpiler), owner: typeof(NoBurn));
            // Same pattern as CookKeep: if the NoBurn transpiler made no rewrites, the hook is
            // counted as failed rather than applied.
            if (NoBurn.Rewrites == 0)
            {
                report.Applied.Remove("CookingStation.UpdateCooking (no overcooking into coal)");
                report.Failed.Add("CookingStation.UpdateCooking: m_canOvercookItems not found (PreventBurnedFood inactive)");
            }

            // The postfix hands every newly built RPC router to ConfigSync so the sync RPCs get
            // registered on it.
            Patch(h, report, "ZRoutedRpc..ctor (register config sync RPCs)",
                AccessTools.Constructor(typeof(ZRoutedRpc), new[] { typeof(bool) }),
                postfix: nameof(ZRoutedRpcCtor_Postfix));

            return report;
        }

        /// <summary>
        /// A null type yields a null target. AccessTools.Method also finds non-public methods and
        /// returns null when the name is absent.
        /// </summary>
        private static MethodInfo M(Type t, string name)
        {
            return t == null ? null
                : AccessTools.Method(t, name);
        }

        /// <summary>
        /// Handler names are resolved by reflection on owner, which defaults to Patches. A
        /// prefixPriority of -1 is Harmony's default priority.
        /// </summary>
        private static void Patch(Harmony h, PatchReport rep, string label, MethodBase target,
            string prefix = null, string postfix = null,
            string transpiler = null, string finalizer = null, Type owner = null,
            int prefixPriority = -1)
        {
            // A missing target is only recorded, so one absent method never stops the rest of
            // ApplyAll.
            if (target == null) { rep.Failed.Add(label + ": target method not found"); return; }
            if (Trace) Log.Info("patching " + label);
            Type t = owner ?? typeof(Patches);
            try
            {
                // Transpilers run during this call, so a transpiler exception also lands in the
                // catch below.
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(t.GetMethod(prefix, Any)) { priority = prefixPriority },
                    postfix: postfix == null ? null : new HarmonyMethod(t.GetMethod(postfix, Any)),
                    transpiler: transpiler == null ? null : new HarmonyMethod(t.GetMethod(transpiler, Any)),
                    finalizer: finalizer == null ? null : new HarmonyMethod(t.GetMethod(finalizer, Any)));
                // The label is added only after Harmony accepted all of the handlers given.
                rep.Applied.Add(label);
            }
            catch (Exception ex)
            {
                // Inner exceptions carry far more signal than the wrapper.
                string reason = ex.GetType().Name + " " + ex.Message;
                // The whole inner-exception chain is appended, for example "HarmonyException msg
                // -> InvalidProgramException msg".
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    reason += " -> " + inner.GetType().Name + " " + inner.Message;
                rep.Failed.Add(label + ": " + reason);
            }
        }

        // ------------------------------------------------------------- global Max cap

        private static void Limit_Postfix(string prefab, ref int __result)
        {
            // Pass through nonzero results, the banner UI and raw reads of the cap.
            if (__result > 0 || UiDepth > 0 || RawDepth > 0 || !Cfg.IsActive) return;
            // A failure here is logged and leaves the game's result untouched.
            try
            {
                // Only a positive category Max replaces the game's zero result; a Max of 0 or
                // below leaves the result as it was.
                int max = Rules.Max(prefab);
                if (max > 0) __result = max;
            }
            catch (Exception ex) { Log.Debug("limit-err", () => "Limit postfix: " + ex.Message); }
        }

        /// <summary>
        /// Counts nested Open and Edit calls; the finalizer runs even when the method throws and
        /// never takes the count below zero.
        /// </summary>
        private static void Ui_Prefix() { UiDepth++; }
        private static void Ui_Finalizer() { if (UiDepth > 0) UiDepth--; }

        // ------------------------------------------------------------- CookKeep override

        private static IEnumerable<CodeInstruction> FindRecipeTask_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The list is materialised so the instructions can be scanned twice and edited in
            // place.
            var list = instructions.ToList();
            var ours = AccessTools.Method(typeof(Patches), "CookKeepStock");
            // The rewrite only happens when the method reads a static field named CookKeep
            // somewhere in its body.
            bool hasCook = list.Any(ci => ci.opcode == OpCodes.Ldsfld &&
                ci.operand is FieldInfo f && f.Name == "CookKeep");
            int count = 0;
            if (hasCook && VikingsForHire.StockMethod != null)
            {
                foreach (var ci in list)
                {
                    if (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                    {
                        var callee = ci.operand as MethodInfo;
                        if (callee != null && callee == VikingsForHire.StockMethod)
                        {
                            // Callvirt becomes Call because CookKeepStock is static. The stack
                            // stays balanced only if StockMethod takes a ZDO and a string and
                            // returns an int, as CookKeepStock does.
                            ci.opcode = OpCodes.Call;
                            ci.operand = ours;
                            count++;
                        }
                    }
                }
            }
            // Stays 0 when CookKeep is not referenced or StockMethod is unresolved; ApplyAll reads
            // this right after patching.
            CookKeepRewrites = count;
            return list;
        }

        // Replaces the stock read in FindRecipeTask. With OverrideCookKeep on, a
        // configured banner limit or category Max wins over the CookKeep stock.
        public static int CookKeepStock(ZDO banner, string prefab)
        {
            // The real stock is read first, so every early return and any error fall back to the
            // unmodified value.
            int stock = VikingsForHire.Stock(banner, prefab);
            if (!Cfg.IsActive || Cfg.OverrideCookKeep == null || !Cfg.OverrideCookKeep.Value)
                return stock;
            try
            {
                // Returning 0 instead of the stock makes the CookKeep comparison see no stock. For
                // example, with a stock of 20 and a banner limit of 50, the method returns 0.
                if (VikingsForHire.RawLimit(banner, prefab) > 0 || Rules.Max(prefab) > 0)
                {
                    Log.Debug("cookkeep|" + prefab, () => "Cook: CookKeep replaced by cap for " + prefab + " (stock " + stock + ")");
                    return 0;
                }
            }
            catch (Exception ex) { Log.Debug("cookkeep-err", () => "CookKeep: " + ex.Message); }
            return stock;
        }

        // ------------------------------------------------------------- Min reserve at planning

        // Planner half of the reserve: a withdraw is declined when nothing above Min
        // is left and clamped to what remains otherwise.
        private static bool FindWithdrawTask_Prefix(object __instance, string item, ref int count)
        {
            // Special wood is never a withdraw target.
            if (WoodGuard.BlockPlanning(item))
            {
                Log.Debug("wood-plan|" + item, () => "Special wood: not fetching " + item + " for fuel/kiln");
                // Returning false skips the original method, so no withdraw task is produced for
                // this item.
                return false;
            }
            if (!Cfg.IsActive) return true;
            // A FishRaw fillet may use whole fish down to 0.
            if (Cook.FishExemptDepth > 0)
            {
                Log.Debug("fishmin|" + item, () => "Reserve: whole fish " + item + " may go to 0 for a FishRaw fillet");
                // The fish exemption applies to the whole planning call, so every item planned
                // while it is set skips the reserve.
                return true;
            }
            try
            {
                var viking = __instance as UnityEngine.Component;
                int avail = Reserve.Available(viking, item);
                // For example, with avail 0 the result is -1 and the withdraw is declined; with
                // avail 3 and count 10, it goes on to the clamp below.
                if (PlanCount(avail, count, fishExempt: false) < 0)
                {
                    Log.Debug("plan|" + item, () => "Reserve: " + item + " is at/below Min - not withdrawing (" + Name(viking) + ")");
                    return false;
                }
                // int.MaxValue from Reserve.Available marks an item whose category has no reserve,
                // so the count is left alone.
                if (avail == int.MaxValue) return true;     // inactive category
                if (count > avail)
                {
                    int was = count;
                    // count is a ref argument, so the original FindWithdrawTask plans only the
                    // clamped amount.
                    count = avail;
                    Log.Debug("planclamp|" + item, () => "Reserve: " + item + " withdraw clamped " + was + " -> " + avail + " (" + Name(viking) + ")");
                }
            }
            catch (Exception ex) { Log.Debug("plan-err", () => "FindWithdrawTask prefix: " + ex.Message); }
            return true;
        }

        /// <summary>Planner count after the reserve: the original count, untouched, for
        /// fish cook intent; N clamped to what remains; -1 to decline outright.</summary>
        internal static int PlanCount(int avail, int count, bool fishExempt)
        {
            // For example, avail 5 and count 8 give 5; avail 0 gives -1; fishExempt or an inactive
            // category gives 8.
            if (fishExempt || avail == int.MaxValue) return count;
            if (avail <= 0) return -1;
            return Math.Min(count, avail);
        }

        private static void FindWithdrawTask_Postfix(object __result)
        {
            // A declined prefix leaves no task to tag.
            if (__result == null) return;
            // The tag lets PerformTask reopen the worker scope when this task runs, carrying the
            // fish exemption if a FishRaw fillet was being planned.
            TaskTags.Mark(__result, ScopeKind.Work,
                Cook.FishExemptDepth > 0);
        }

        private static void BlueprintSupply_Postfix(object __result)
        {
            // Tagged Build so that PerformTask reopens the builder scope for this task.
            if (__result != null) TaskTags.Mark(__result, ScopeKind.Build);
        }

        // ------------------------------------------------------------- scope carriers

        private static void PerformTask_Prefix(object __instance, object task, out ScopeState __state)
        {
            // The outer scope is saved first; untagged tasks run under whatever scope was already
            // current.
            __state = Scope.Current;
            if (task != null && TaskTags.TryGet(task, out var k))
            {
                Scope.Enter(__instance as UnityEngine.Component, k);
                // Enter clears FishExempt, so it is set again afterwards from the task's tag.
                Scope.FishExempt = TaskTags.IsFishExempt(task);
            }
        }

        /// <summary>
        /// Shared by PerformTask, FindBlueprintSupplyTask and the meal methods; restoring the saved
        /// state lets nested scopes unwind correctly.
        /// </summary>
        private static void Scope_Finalizer(ScopeState __state) { Scope.Restore(__state); }

        // ------------------------------------------------------------- Min reserve when pulling, seeds and builders

        private static bool TakeFromChest_Prefix(object __instance, string item, ref int count)
        {
            // Only the worker scope is clamped here; eating is clamped in RemoveItem and building
            // in CountItems.
            if (Scope.Kind != ScopeKind.Work || !Cfg.IsActive) return true;   // only the worker half
            if (Scope.FishExempt) return true;
            try
            {
                var viking = __instance as UnityEngine.Component;
                int avail = Reserve.Available(viking, item);
                // An inactive category leaves the pull untouched.
                if (avail == int.MaxValue) return true;
                if (avail <= 0)
                {
                    Log.Debug("take|" + item, () => "Reserve: skipped pulling " + item + " (at/below Min)");
                    // Returning false skips the original, so nothing is pulled from the chest.
                    return false;
                }
                // For example, count 10 with avail 4 pulls 4 and leaves the Min in the chest.
                if (count > avail) count = avail;
            }
            catch (Exception ex) { Log.Debug("take-err", () => "TakeFromChest prefix: " + ex.Message); }
            return true;
        }

        private static void AvailableCropSeeds_Postfix(object __instance,
                                                       Dictionary<string, (int allowance, int availability)> __result)
        {
            // The allowance passes through unchanged; only the availability figure is lowered to
            // what lies above the reserve.
            if (!Cfg.IsActive || __result == null || __result.Count == 0) return;
            try
            {
                var viking = __instance as UnityEngine.Component;
                // The keys are copied first because entries are replaced or removed inside the
                // loop.
                foreach (var key in __result.Keys.ToList())
                {
                    var e = __result[key];
                    if (e.availability <= 0) continue;
                    int avail = Reserve.Available(viking, key);
                    // Availability is only ever lowered. For example, availability 10 with 4 above
                    // Min becomes 4; availability 3 with 4 above Min is left as it is.
                    if (avail == int.MaxValue || avail >= e.availability) continue; // not a seed below reserve
                    // A seed with no allowance and nothing above Min is dropped, so the farmer
                    // never picks it.
                    if (e.allowance <= 0 && avail <= 0) { __result.Remove(key); continue; }
                    // A negative reserve figure is stored as 0.
                    __result[key] = (e.allowance, Math.Max(0, avail));
                }
            }
            catch (Exception ex) { Log.Debug("seeds-err", () => "AvailableCropSeeds postfix: " + ex.Message); }
        }

        private static void BuildScope_Prefix(object __instance, out ScopeState __state)
        {
            __state = Scope.Current;
            // When BuildersRespectMin is off, no Build scope opens, and CountItems returns early
            // in any case.
            if (Cfg.IsActive && Cfg.BuildersRespectMin != null && Cfg.BuildersRespectMin.Value)
                Scope.Enter(__instance as UnityEngine.Component, ScopeKind.Build);
        }

        // The builder's material picture, gated on the builder scope and on a
        // settlement chest.
        private static void CountItems_Postfix(Inventory __instance, string name, ref int __result)
        {
            // Zero or negative counts pass through; only positive counts inside a Build scope are
            // lowered.
            if (Scope.Kind != ScopeKind.Build || __result <= 0) return;
            if (!Cfg.IsActive || Cfg.BuildersRespectMin == null || !Cfg.BuildersRespectMin.Value) return;
            try
            {
                // Only inventories registered through Container.Awake and classed as storage by
                // the add-on are clamped; the builder's own inventory is left out.
                if (!ChestMap.IsSettlementChest(__instance)) return;
                int avail = Reserve.Available(Scope.Viking, name);
                // For example, a chest holding 30 wood with 12 above Min reports 12. An inactive
                // category, int.MaxValue, never lowers the count.
                if (avail < __result) __result = Math.Max(0, avail);    // max=0 also at/below min
            }
            catch (Exception ex) { Log.Debug("count-err", () => "CountItems postfix: " + ex.Message); }
        }

        // ------------------------------------------------------------- eating

        private static void EatScope_Prefix(object __instance, out ScopeState __state)
        {
            __state = Scope.Current;
            // The Eat scope opens only when villagers are not set to ignore the food Min.
            if (Cfg.IsActive && Cfg.VillagersIgnoreFoodMin != null && !Cfg.VillagersIgnoreFoodMin.Value)
                Scope.Enter(__instance as UnityEngine.Component, ScopeKind.Eat);
        }

        // While eating, food and honey at/below Min are not food.
        private static void FoodPredicate_Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only items already judged food are rechecked, and only during a meal.
            if (!__result || Scope.Kind != ScopeKind.Eat || item == null) return;
            try
            {
                // An inactive category reports int.MaxValue and stays food; 0 or less hides the
                // item from every meal method.
                if (Reserve.Available(Scope.Viking, VikingsForHire.ItemPrefab(item)) <= 0)
                    __result = false;
            }
            catch (Exception ex) { Log.Debug("food-err", () => "Food predicate: " + ex.Message); }
        }

        // Wherever a queued count becomes an actual removal from a settlement chest,
        // cap it to the unprotected part and refuse when there is none.
        private static bool RemoveItemData_Prefix(Inventory __instance, ItemDrop.ItemData item,
                                                  ref int amount, ref bool __result)
        {
            // Every removal outside a meal, every null item and every non-positive amount goes
            // through unchanged.
            if (Scope.Kind != ScopeKind.Eat || item == null || amount <= 0) return true;
            try
            {
                if (!ChestMap.IsSettlementChest(__instance)) return true;
                int avail = Reserve.Available(Scope.Viking, VikingsForHire.ItemPrefab(item));
                if (avail == int.MaxValue) return true;                     // inactive category
                // Skipping the original with __result false reports that nothing was removed.
                if (avail <= 0) { __result = false; return false; }
                // For example, a meal that takes 5 honey when only 2 lie above Min removes 2.
                if (amount > avail) amount = avail;
            }
            catch (Exception ex) { Log.Debug("eat-err", () => "RemoveItem prefix: " + ex.Message); }
            return true;
        }

        private static void RemoveItemData_Postfix(bool __result)
        {
            // Reserve.OnConsumed runs only after a successful removal inside a meal.
            if (__result && Scope.Kind == ScopeKind.Eat) Reserve.OnConsumed();
        }

        // ------------------------------------------------------------- chest map

        private static void ContainerAwake_Postfix(Container __instance) { ChestMap.Register(__instance); }

        // ------------------------------------------------------- multiplayer config sync RPCs

        private static void ZRoutedRpcCtor_Postfix(ZRoutedRpc __instance) { ConfigSync.OnRoutedRpcCreated(__instance); }

        /// <summary>
        /// Used only in log lines; a null viking prints as "?".
        /// </summary>
        private static string Name(UnityEngine.Component c) { return c == null ? "?" : c.name; }
    }
}
