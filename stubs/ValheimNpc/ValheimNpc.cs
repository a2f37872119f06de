/*
 * Stand-in for the Vikings for Hire add-on (namespace ValheimNpc, GUID com.valheimnpc.vikings),
 * which BrireNo extends and which cannot be had here. Each method BrireNo hooks or calls has the
 * plainest body that does what its name says, so that a hook's effect shows: a settlement is the
 * storage chests and stations within SearchRadius of its banner, a viking plans and performs work
 * tasks from them, the banner keeps per-item limits in its ZDO, and VikingDialog records the dialog
 * it shows and lets the host click an option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNpc
{
    [BepInPlugin("com.valheimnpc.vikings", "Vikings for Hire", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> CookKeep;

        private void Awake()
        {
            CookKeep = Config.Bind("Cook", "CookKeep", 10, new ConfigDescription("The cook stops making a dish once the settlement holds this many."));
        }
    }

    public static class Settlements
    {
        public static float SearchRadius => 40f;
        public static Vector3 StandPoint(ZDO banner) => banner.GetPosition();

        internal static List<T> Near<T>(ZDO banner) where T : Component
            => banner == null ? new List<T>()
                : UnityEngine.Object.FindObjectsOfType<T>().Where(t => Vector3.Distance(t.transform.position, StandPoint(banner)) <= SearchRadius).ToList();
    }

    public class SettlementBanner : MonoBehaviour
    {
        public const string LimitKey = "vnpc_limit_";

        private void Awake()
        {
            var nview = GetComponent<ZNetView>();
            nview.Register<string, int>("VNPC_ResourceLimit", (sender, prefab, value) => nview.GetZDO().Set(LimitKey + prefab, value));
        }

        public static SettlementBanner FindNear(Vector3 point, float radius)
            => FindObjectsOfType<SettlementBanner>().Where(b => Vector3.Distance(b.transform.position, point) <= radius)
                .OrderBy(b => Vector3.Distance(b.transform.position, point)).FirstOrDefault();
    }

    public static class SettlementResourceLimits
    {
        /// <summary>Stock counts of the current moment; cleared when the game time moves on.</summary>
        private static readonly Dictionary<string, int> s_stockCache = new Dictionary<string, int>();
        private static float s_cacheTime = -1f;

        /// <summary>The banner's own limit for the item; 0 = none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Limit(ZDO banner, string prefab) => banner == null ? 0 : banner.GetInt(SettlementBanner.LimitKey + prefab, 0);

        /// <summary>How many of the item lie in the storage chests of the banner's settlement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Stock(ZDO banner, string prefab)
        {
            if (banner == null) return 0;
            if (s_cacheTime != Time.time) { s_stockCache.Clear(); s_cacheTime = Time.time; }
            string key = banner.m_uid + "|" + prefab;
            if (!s_stockCache.TryGetValue(key, out int n))
                s_stockCache[key] = n = Settlements.Near<Container>(banner).Where(VikingNpc.IsStorageChest)
                    .Sum(c => c.GetInventory().GetAllItems().Where(i => ItemPrefab(i) == prefab).Sum(i => i.m_stack));
            return n;
        }

        public static string ItemPrefab(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        public static bool IsAtLimit(VikingNpc viking, ItemDrop item, out string prefab)
        {
            prefab = item.name;
            var banner = viking.Settlement();
            int limit = Limit(banner, prefab);
            return limit > 0 && Stock(banner, prefab) >= limit;
        }

        /// <summary>Every item the limits menu lists.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GameObject> Resources() => ObjectDB.instance.m_items.Where(i => i.GetComponent<ItemDrop>() != null).ToList();

        /// <summary>The list dialog: 8 items a page, each with its limit; a click opens Edit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(SettlementBanner banner, Player player, int page, string query)
        {
            var loc = Localization.instance;
            var zdo = banner.GetComponent<ZNetView>().GetZDO();
            var rows = Resources().Where(go => string.IsNullOrEmpty(query)
                || loc.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                || go.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var options = rows.Skip(page * 8).Take(8).Select(go =>
            {
                string token = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                int limit = Limit(zdo, go.name);
                return new VikingDialog.Option(loc.Localize(token) + ": " + (limit > 0 ? limit.ToString() : loc.Localize("$vnpc_resource_unlimited")),
                    true, () => Edit(banner, player, go.name, token, page, query));
            }).ToList();
            if ((page + 1) * 8 < rows.Count) options.Add(new VikingDialog.Option("Next", true, () => Open(banner, player, page + 1, query)));
            VikingDialog.Open(banner.transform, "Resource limits", "Page " + (page + 1), options, new VikingDialog.Extras());
        }

        /// <summary>The edit dialog of one item: a slider, Save (sends the banner's RPC) and Back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Edit(SettlementBanner banner, Player player, string prefab, string token, int page, string query)
        {
            var nview = banner.GetComponent<ZNetView>();
            var slider = new VikingDialog.SliderSpec { Value = Limit(nview.GetZDO(), prefab) };
            var options = new List<VikingDialog.Option>
            {
                new VikingDialog.Option("Save", true, () => nview.InvokeRPC("VNPC_ResourceLimit", prefab, (int)slider.Value)),
                new VikingDialog.Option("Back", true, () => Open(banner, player, page, query)),
            };
            VikingDialog.Open(banner.transform, Localization.instance.Localize(token), "Limit for " + Localization.instance.Localize(token), options,
                new VikingDialog.Extras { Slider = slider });
        }
    }

    public static class VikingDialog
    {
        public class Option
        {
            public string Label;
            public object Icon;
            public bool Enabled;
            public Action OnClick;
            public Option(string label, bool enabled, Action onClick) { Label = label; Enabled = enabled; OnClick = onClick; }
        }

        public class SliderSpec
        {
            public float Value;
            public Func<float, string> Describe;
            public bool Enabled = true;
        }

        public class Extras
        {
            public SliderSpec Slider;
        }

        /// <summary>The dialog on screen.</summary>
        public static string Title, Body;
        public static List<Option> Options = new List<Option>();
        public static Extras Shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(Transform at, string title, string body, List<Option> options, Extras extras)
        {
            Title = title; Body = body; Options = options; Shown = extras;
        }

        /// <summary>Clicks the enabled option with this label.</summary>
        public static void Click(string label) { Options.First(o => o.Label == label && o.Enabled).OnClick(); }
    }

    public class VikingNpc : MonoBehaviour
    {
        public enum TaskKind { Custom, Withdraw, Supply, Feed, Cull, Sort }

        public class WorkTask
        {
            public TaskKind Kind;
            public Component Target;
            public Vector3 Point;
            public float Reach = 2f;
            public float Cooldown;
            public Func<bool> Valid;
            public Func<WorkTask, bool> Act;
            public string Item, PrefabName;
            public bool IsFuel;
            public int Count;
            public Container Destination;
        }

        public const string SignKey = "vnpc_sign";
        private static readonly List<VikingNpc> s_all = new List<VikingNpc>();

        public ZDOID m_settlement;
        public Inventory m_backpack = new Inventory("Backpack");
        public HashSet<string> m_cookChosen = new HashSet<string>();
        public HashSet<string> m_supplies = new HashSet<string>();
        public ZSyncAnimation m_zanim;
        public string m_workProblem;
        /// <summary>What the builder's blueprint needs: item token -> amount.</summary>
        public Dictionary<string, int> m_blueprint = new Dictionary<string, int>();
        public int m_mealSize = 5;

        public static IEnumerable<VikingNpc> All => s_all;
        public Inventory BackpackInventory => m_backpack;

        private void Awake() { s_all.Add(this); m_zanim = GetComponent<ZSyncAnimation>(); }
        private void OnDestroy() { s_all.Remove(this); }

        public ZDOID GetSettlementId() => m_settlement;
        internal ZDO Settlement() => ZDOMan.instance?.GetZDO(m_settlement);
        public bool IsResidentOf(Vector3 standPoint) => Settlement() != null && Vector3.Distance(Settlements.StandPoint(Settlement()), standPoint) < 0.01f;
        public List<T> StationsInZone<T>() where T : Component => Settlements.Near<T>(Settlement());
        public List<Container> SettlementChests() => StationsInZone<Container>().Where(IsStorageChest).ToList();
        public HashSet<string> CookChosen() => m_cookChosen;

        public static bool IsStorageChest(Container c)
            => c != null && c.GetInventory() != null && c.GetComponent<Piece>() != null && c.GetComponent<TombStone>() == null;

        /// <summary>The sign on a chest ("" = unsigned): the item it is meant for.</summary>
        public static string SignOf(Container c) => c.GetComponent<ZNetView>()?.GetZDO()?.GetString(SignKey, "") ?? "";

        private static bool Is(ItemDrop.ItemData i, string item) => i.m_shared.m_name == item || SettlementResourceLimits.ItemPrefab(i) == item;
        private static bool Holds(Container c, ItemDrop.ItemData item) => c.GetInventory().GetAllItems().Any(i => Is(i, SettlementResourceLimits.ItemPrefab(item)));

        private static bool SignedFor(Container c, ItemDrop.ItemData item)
        {
            string sign = SignOf(c);
            return sign.Length > 0 && (sign == SettlementResourceLimits.ItemPrefab(item)
                || string.Equals(sign, Localization.instance.Localize(item.m_shared.m_name), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Moves up to count of the item (token or prefab name) from one inventory to another.</summary>
        private static int Move(Inventory from, Inventory to, string item, int count)
        {
            int moved = 0;
            foreach (var i in from.GetAllItems().Where(i => Is(i, item)).ToList())
            {
                int n = Math.Min(count - moved, i.m_stack);
                if (n <= 0) break;
                var taken = i.Clone();
                taken.m_stack = n;
                if (!to.AddItem(taken) || !from.RemoveItem(i, n)) break;
                moved += n;
            }
            return moved;
        }

        // ------------------------------------------------------------ work tasks

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int BackpackCount(string item) => m_backpack.GetAllItems().Where(i => Is(i, item)).Sum(i => i.m_stack);

        /// <summary>A task to fetch the item when a settlement chest holds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindWithdrawTask(string item, int count)
            => SettlementChests().Any(c => c.GetInventory().GetAllItems().Any(i => Is(i, item)))
                ? new WorkTask { Kind = TaskKind.Withdraw, Item = item, Count = count } : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PerformTask(WorkTask task)
        {
            if (task == null || (task.Valid != null && !task.Valid())) return false;
            switch (task.Kind)
            {
                case TaskKind.Withdraw:
                case TaskKind.Supply: return TakeFromChest(task.Item, task.Count) > 0;
                case TaskKind.Sort: return Move(((Container)task.Target).GetInventory(), task.Destination.GetInventory(), task.Item, task.Count) > 0;
                default: return task.Act != null && task.Act(task);
            }
        }

        /// <summary>Moves up to count of the item from the settlement chests into the backpack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TakeFromChest(string item, int count)
        {
            int moved = 0;
            foreach (var c in SettlementChests()) moved += Move(c.GetInventory(), m_backpack, item, count - moved);
            return moved;
        }

        /// <summary>Crafts a recipe from the backpack when it holds every ingredient.</summary>
        public void CookRecipe(Recipe recipe)
        {
            if (recipe.m_resources.Any(r => m_backpack.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(1))) return;
            foreach (var r in recipe.m_resources) m_backpack.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1));
            m_backpack.AddItem(recipe.m_item.name, recipe.m_amount, 1, 0, 0L, "");
        }

        /// <summary>Cauldron recipes whose dish is food.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Recipe> CauldronRecipes()
            => ObjectDB.instance.m_recipes.Where(r => r.m_craftingStation != null && r.m_craftingStation.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0
                && r.m_item.m_itemData.m_shared.m_food > 0f).ToList();

        /// <summary>The cook's cauldron planner: a chosen dish below CookKeep and its limit is cooked, its ingredients fetched first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindRecipeTask()
        {
            var banner = Settlement();
            var cauldron = StationsInZone<CraftingStation>().FirstOrDefault(s => s.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0);
            if (banner == null || cauldron == null) return null;
            foreach (var recipe in CauldronRecipes())
            {
                if (!m_cookChosen.Contains(recipe.m_item.name)) continue;
                if (SettlementResourceLimits.Stock(banner, recipe.m_item.name) >= Plugin.CookKeep.Value) continue;
                if (SettlementResourceLimits.IsAtLimit(this, recipe.m_item, out _)) continue;
                var missing = recipe.m_resources.FirstOrDefault(r => BackpackCount(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(1));
                if (missing != null)
                {
                    string token = missing.m_resItem.m_itemData.m_shared.m_name;
                    var fetch = FindWithdrawTask(token, missing.GetAmount(1) - BackpackCount(token));
                    if (fetch != null) return fetch;
                    continue;
                }
                var r0 = recipe;
                return new WorkTask { Target = cauldron, Point = cauldron.transform.position, Act = t => { CookRecipe(r0); return true; } };
            }
            return null;
        }

        /// <summary>The brewer taps and loads fermenters; here there is nothing to tap or load.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindBrewTask()
        {
            m_workProblem = StationsInZone<Fermenter>().Count == 0 ? "$vnpc_problem_no_fermenter" : null;
            return null;
        }

        /// <summary>Seed prefab -> (seeds in the backpack, seeds in the settlement chests), for every plantable seed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<string, (int allowance, int availability)> AvailableCropSeeds()
        {
            var seeds = new Dictionary<string, (int allowance, int availability)>();
            foreach (var plant in ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<Plant>() != null))
                foreach (var r in plant.GetComponent<Piece>().m_resources)
                    seeds[r.m_resItem.name] = (BackpackCount(r.m_resItem.name), SettlementResourceLimits.Stock(Settlement(), r.m_resItem.name));
            return seeds;
        }

        /// <summary>Plans a supply run for the first blueprint material the builder lacks and the chests hold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindBlueprintSupplyTask()
        {
            foreach (var need in m_blueprint)
            {
                int missing = need.Value - m_backpack.CountItems(need.Key);
                if (missing <= 0) continue;
                int inChests = SettlementChests().Sum(c => c.GetInventory().CountItems(need.Key));
                if (inChests > 0) return new WorkTask { Kind = TaskKind.Supply, Item = need.Key, Count = Math.Min(missing, inChests) };
            }
            return null;
        }

        // ------------------------------------------------------------ meals

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsFoodItem(ItemDrop.ItemData item) => item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsHoney(ItemDrop.ItemData item) => item.m_shared.m_name == "$item_honey";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int StartEating() => EatMeal();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int StartDrinking() => TakeFromChests(i => i.m_shared.m_consumeStatusEffect != null, 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int EatMeal() => TakeFromChests(IsFoodItem, m_mealSize);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int HoneyAtSupper() => EatHoney();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CatchUpAwayMeals(int missed) => Enumerable.Range(0, missed).Sum(_ => EatMeal());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int EatHoney() => TakeFromChests(IsHoney, 1);

        /// <summary>Eats up to amount of what is wanted from the settlement chests; returns how many.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TakeFromChests(Func<ItemDrop.ItemData, bool> wanted, int amount)
        {
            int eaten = 0;
            foreach (var c in SettlementChests())
                foreach (var i in c.GetInventory().GetAllItems().ToList())
                {
                    if (eaten >= amount || !wanted(i)) continue;
                    int before = i.m_stack;
                    if (c.GetInventory().RemoveItem(i, amount - eaten)) eaten += before - i.m_stack;
                }
            return eaten;
        }

        // ------------------------------------------------------------ miner and keeper

        /// <summary>Whether the target's first drop is at its settlement limit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OutputAtResourceLimit(MonoBehaviour target)
        {
            var table = target.GetComponent<MineRock>()?.m_dropItems ?? target.GetComponent<MineRock5>()?.m_dropItems
                ?? target.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed ?? target.GetComponent<TreeBase>()?.m_dropWhenDestroyed
                ?? target.GetComponent<TreeLog>()?.m_dropWhenDestroyed;
            var first = table?.m_drops.Select(d => d.m_item?.GetComponent<ItemDrop>()).FirstOrDefault(d => d != null);
            return first != null && SettlementResourceLimits.IsAtLimit(this, first, out _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindKeeperTask()
        {
            var animal = StationsInZone<Tameable>().FirstOrDefault(t => t.IsHungry());
            return animal == null ? null : new WorkTask { Kind = TaskKind.Feed, Target = animal };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindCullTask()
        {
            var animal = StationsInZone<Character>().FirstOrDefault(IsCullable);
            return animal == null ? null : new WorkTask { Kind = TaskKind.Cull, Target = animal };
        }

        /// <summary>A tame animal may be culled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCullable(Character animal) => animal.GetComponent<Tameable>() != null;

        // ------------------------------------------------------------ fuel and kilns

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindStokerTask()
        {
            var wanted = new List<(ItemDrop, Component, bool)>();
            foreach (var f in StationsInZone<Fireplace>()) wanted.Add((f.m_fuelItem, f, true));
            foreach (var s in StationsInZone<Smelter>())
            {
                if (s.m_fuelItem != null) wanted.Add((s.m_fuelItem, s, true));
                foreach (var c in s.m_conversion) wanted.Add((c.m_from, s, false));
            }
            return Feed(wanted);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindCookTask()
            => Feed(StationsInZone<CookingStation>().SelectMany(s => s.m_conversion.Select(c => (c.m_from, (Component)s, false))).ToList());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask WatchCookTask()
            => Feed(StationsInZone<CookingStation>().Where(s => s.m_fuelItem != null).Select(s => (s.m_fuelItem, (Component)s, true)).ToList());

        /// <summary>Feeds the first wanted item the backpack holds, else fetches the first one the chests hold.</summary>
        private WorkTask Feed(List<(ItemDrop item, Component station, bool fuel)> wanted)
        {
            foreach (var (item, station, fuel) in wanted.Where(w => w.item != null))
            {
                string token = item.m_itemData.m_shared.m_name;
                int have = BackpackCount(token);
                if (have <= 0) continue;
                var task = new WorkTask { Kind = TaskKind.Feed, Item = token, PrefabName = item.name, IsFuel = fuel, Count = have, Target = station };
                FeedStation(task);
                return task;
            }
            foreach (var (item, _, _) in wanted.Where(w => w.item != null))
            {
                var fetch = FindWithdrawTask(item.m_itemData.m_shared.m_name, 10);
                if (fetch != null) return fetch;
            }
            return null;
        }

        /// <summary>Puts the task's items from the backpack into its station.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FeedStation(WorkTask task)
        {
            if (task.Count > 0) m_backpack.RemoveItem(task.Item, task.Count);
        }

        // ------------------------------------------------------------ storage

        /// <summary>Where an item is deposited: the first storage chest that holds it, else one with room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Container ChestFor(ItemDrop.ItemData item, List<Container> candidates)
            => candidates.FirstOrDefault(c => IsStorageChest(c) && Holds(c, item))
               ?? candidates.FirstOrDefault(c => IsStorageChest(c) && c.GetInventory().HaveEmptySlot());

        /// <summary>Where the storekeeper moves an item out of a chest: a chest signed for it, else one that holds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Container SortDestination(ItemDrop.ItemData item, Container from)
        {
            var others = SettlementChests().Where(c => c != from).ToList();
            return others.FirstOrDefault(c => SignedFor(c, item)) ?? others.FirstOrDefault(c => Holds(c, item));
        }

        /// <summary>A signed chest suits the item of its sign; an unsigned one suits what it holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ChestSuits(Container chest, ItemDrop.ItemData item)
            => SignOf(chest).Length > 0 ? SignedFor(chest, item) : Holds(chest, item);

        /// <summary>Moves a pile out of a chest that does not suit it, to its sort destination.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkTask FindSortTask()
        {
            foreach (var from in SettlementChests())
                foreach (var item in from.GetInventory().GetAllItems())
                {
                    if (ChestSuits(from, item)) continue;
                    var to = SortDestination(item, from);
                    if (to != null)
                        return new WorkTask { Kind = TaskKind.Sort, Target = from, Destination = to, Item = SettlementResourceLimits.ItemPrefab(item), Count = item.m_stack };
                }
            return null;
        }
    }
}
