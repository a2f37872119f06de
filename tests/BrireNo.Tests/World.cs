// Test host: the game's data (items, recipes, station prefabs), BrireNo started once as the example
// starts it, and a World per test: a banner with two storage chests and a resident viking, far from
// every other world and from the prefabs at the origin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BrireNo;
using UnityEngine;
using ValheimNpc;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireNo.Tests
{
    /// <summary>
    /// A static constructor runs once per test process. It points BepInEx's config path at a fresh
    /// temp folder, builds the game data, registers a ValheimNpc plugin and its plugin-info entry,
    /// then starts BrireNo and keeps its console output.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// A new Guid per run, so config files from earlier runs are never read.
        /// </summary>
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "brireno-tests-" + Guid.NewGuid().ToString("N"));
        public static string Startup;
        /// <summary>
        /// The object that holds the running BrireNoPlugin. Start replaces it, so the old one must
        /// be destroyed first.
        /// </summary>
        public static GameObject Manager;
        public static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        /// <summary>
        /// Station and plant prefabs by name. World.Station copies its settings from these.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        static Host()
        {
            // Set before the add-on starts, so its .cfg is written into ConfigDir.
            BepInEx.Paths.ConfigPath = ConfigDir;
            BuildGame();
            new GameObject("ValheimNpc").AddComponent<ValheimNpc.Plugin>();
            // The dependency is registered before Start. StartTests shows that BrireNo stays idle
            // without it.
            Chainloader.PluginInfos["com.valheimnpc.vikings"] = new BepInEx.PluginInfo();
            Startup = Capture(Start);
        }

        /// <summary>
        /// Empty on purpose: calling it is enough to run the static constructor.
        /// </summary>
        public static void Ensure() { }

        public static void Start()
        {
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<BrireNoPlugin>();
        }

        /// <summary>
        /// The finally block restores the console writer even if the action throws, but the output
        /// is returned only when it does not throw.
        /// </summary>
        public static string Capture(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>Sets a config value for the length of a using block.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T was = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = was);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action m_undo;
            public Undo(Action undo) { m_undo = undo; }
            public void Dispose() { m_undo(); }
        }

        /// <summary>
        /// Gives each item the token "$item_" plus the lowercased prefab name, and makes the prefab
        /// name its display name.
        /// </summary>
        static GameObject Item(string prefab, Type type, float food = 0f, int value = 0, bool effect = false)
        {
            var go = new GameObject(prefab);
            var sh = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            sh.m_name = "$item_" + prefab.ToLowerInvariant();
            sh.m_itemType = type; sh.m_food = food; sh.m_value = value;
            if (effect) sh.m_consumeStatusEffect = new StatusEffect();
            Localization.instance.AddWord("item_" + prefab.ToLowerInvariant(), prefab);
            Items[prefab] = go;
            return go;
        }

        /// <summary>
        /// Throws for a name that was never registered.
        /// </summary>
        public static ItemDrop Drop(string prefab) => Items[prefab].GetComponent<ItemDrop>();

        static T Prefab<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            Prefabs[name] = go;
            return go.AddComponent<T>();
        }

        static Piece.Requirement Req(string item, int amount) => new Piece.Requirement { m_resItem = Drop(item), m_amount = amount };

        static void BuildGame()
        {
            new ZDOMan();
            var game = new GameObject("Game");
            game.AddComponent<Game>();
            game.AddComponent<MessageHud>();
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // These items are plain materials: no food value and no effect.
            foreach (var p in new[] { "Wood", "FineWood", "RoundLog", "Driftwood", "Stone", "Flint", "CopperOre", "Copper", "Coal",
                                      "Resin", "SurtlingCore", "LeatherScraps", "RawMeat", "CarrotSeeds", "FishRaw", "MeadBaseTasty" })
                Item(p, Type.Material);
            Item("Amber", Type.Material, value: 10);
            Item("TrophyBoar", Type.Trophy);
            Item("Club", Type.OneHandedWeapon);
            Item("Perch", Type.Fish);
            Item("Pike", Type.Fish);
            Item("CookedMeat", Type.Consumable, 30f);
            Item("Honey", Type.Consumable, 8f);
            Item("Carrot", Type.Consumable, 10f);
            Item("CarrotSoup", Type.Consumable, 40f);
            Item("Salad", Type.Consumable, 25f);
            Item("MeadTasty", Type.Consumable, effect: true);
            // This token has no localization entry.
            Item("Nothing", Type.Material).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_untranslated";
            // Added after every Item call, so the database holds the full set.
            db.m_items.AddRange(Items.Values);
            // Added after the items, which makes "Core wood" the display name LimitsTests uses to
            // find RoundLog.
            foreach (var w in new[] { ("KEY_Use", "E"), ("msg_cantopen", "You can't open this"), ("vnpc_resource_unlimited", "Unlimited"),
                                      ("piece_container_open", "Open"), ("item_roundlog", "Core wood") })
                Localization.instance.AddWord(w.Item1, w.Item2);

            // Station display names are "$" plus the prefab name.
            CraftingStation Station(string name) { var s = Prefab<CraftingStation>(name); s.m_name = "$" + name; return s; }
            var cauldron = Station("piece_cauldron");
            var prep = Station("piece_preptable");
            var ketill = Station("piece_MeadCauldron");
            var bench = Station("piece_workbench");
            Recipe R(string item, CraftingStation at, params Piece.Requirement[] needs)
                => new Recipe { m_item = Drop(item), m_craftingStation = at, m_resources = needs };
            db.m_recipes.Add(R("CarrotSoup", cauldron, Req("Carrot", 3)));
            db.m_recipes.Add(R("Salad", prep, Req("Carrot", 2)));
            var fillet = R("FishRaw", prep, Req("Perch", 1), Req("Pike", 1));
            // Either Perch or Pike alone is enough for this recipe.
            fillet.m_requireOnlyOneIngredient = true;
            db.m_recipes.Add(fillet);
            db.m_recipes.Add(R("MeadBaseTasty", ketill, Req("Honey", 2)));
            db.m_recipes.Add(R("Club", bench, Req("Wood", 6)));

            var cook = Prefab<CookingStation>("piece_cookingstation");
            cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") });
            // Coal is what overcooking produces.
            cook.m_overCookedItem = Drop("Coal");
            Prefab<Fireplace>("fire_pit").m_fuelItem = Drop("Wood");
            // A second fire pit that burns Driftwood, for fuel other than regular wood.
            Prefab<Fireplace>("fire_modded").m_fuelItem = Drop("Driftwood");
            var kiln = Prefab<Smelter>("charcoal_kiln");
            // The kiln accepts fine, round and regular wood, all converting to Coal.
            foreach (var wood in new[] { "FineWood", "RoundLog", "Wood" })
                kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(wood), m_to = Drop("Coal") });
            var smelter = Prefab<Smelter>("smelter");
            smelter.m_fuelItem = Drop("Coal");
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
            Prefab<Fermenter>("fermenter").m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseTasty"), m_to = Drop("MeadTasty") });
            Prefab<Beehive>("piece_beehive").m_honeyItem = Drop("Honey");
            Prefab<Plant>("sapling_carrot").gameObject.AddComponent<Piece>().m_resources = new[] { Req("CarrotSeeds", 1) };
            Prefab<Pickable>("Pickable_Carrot").m_itemPrefab = Items["Carrot"];
            // Registered last, so every prefab created above is in the scene.
            scene.m_prefabs.AddRange(Prefabs.Values);
        }
    }

    /// <summary>A settlement: a banner, two storage chests and a resident viking; destroyed on Dispose.</summary>
    internal sealed class World : IDisposable
    {
        /// <summary>
        /// Counts every World made in the process. Each one is placed 1000 units further along x.
        /// </summary>
        private static int s_slot;
        /// <summary>
        /// Every object this world made, destroyed on Dispose.
        /// </summary>
        private readonly List<GameObject> m_made = new List<GameObject>();
        public readonly Vector3 At;
        public readonly SettlementBanner Banner;
        public readonly ZDO BannerZdo;
        public readonly Container Chest1, Chest2;
        public readonly VikingNpc Viking;

        public World()
        {
            Host.Ensure();
            // The first world sits at x = 1000, the second at 2000. The prefabs remain at the
            // origin.
            At = new Vector3(1000f * ++s_slot, 0f, 0f);
            var nview = Make<ZNetView>("banner", 0f);
            Banner = nview.gameObject.AddComponent<SettlementBanner>();
            BannerZdo = nview.GetZDO();
            Chest1 = Chest(2f);
            Chest2 = Chest(4f);
            Viking = Make<VikingNpc>("viking", 1f);
            // Linking the viking to the banner's uid makes it a resident, so it is bound by the
            // settlement's limits.
            Viking.m_settlement = BannerZdo.m_uid;
            // A tick so the new world's counts are read fresh.
            Tick();
        }

        public T Make<T>(string name, float dx) where T : Component
        {
            var go = new GameObject(name);
            // Only x varies; y and z stay 0.
            go.transform.position = new Vector3(At.x + dx, 0f, 0f);
            m_made.Add(go);
            return go.AddComponent<T>();
        }

        public Container Chest(float dx)
        {
            var nview = Make<ZNetView>("chest", dx);
            nview.gameObject.AddComponent<Piece>();
            return nview.gameObject.AddComponent<Container>();
        }

        public T Station<T>(string prefab, float dx) where T : Component
        {
            var station = Make<T>(prefab, dx);
            var from = Host.Prefabs[prefab].GetComponent<T>();
            // Copies every public field of the registered prefab's component onto the new one. A
            // prefab name that was never registered throws.
            foreach (var f in typeof(T).GetFields()) f.SetValue(station, f.GetValue(from));
            return station;
        }

        public static void Put(Inventory inv, string prefab, int count) { inv.AddItem(prefab, count, 1, 0, 0L, ""); }
        /// <summary>
        /// Sums the stacks whose drop prefab has this name. It returns 0 when there are none.
        /// </summary>
        public static int Count(Inventory inv, string prefab) => inv.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        /// <summary>
        /// Throws if the inventory holds no stack of this prefab.
        /// </summary>
        public static ItemDrop.ItemData Pile(Inventory inv, string prefab) => inv.GetAllItems().First(i => i.m_dropPrefab.name == prefab);

        /// <summary>Moves game time past every stock cache.</summary>
        public static void Tick() { Time.time += 1f; }

        /// <summary>
        /// Destroys the world's objects, clears held input and ticks, so the next test does not
        /// read this world's counts.
        /// </summary>
        public void Dispose()
        {
            foreach (var go in m_made) UnityEngine.Object.Destroy(go);
            Input.Held.Clear();
            Tick();
        }
    }
}
