/*
 * These tests check that gathering work stops once its output is stocked to its limit. They cover
 * rocks, trees and objects that spawn others when destroyed, animals kept for meat, and a guard
 * that keeps special wood out of fuel and kilns. World-based tests use AtLimit to set a banner
 * limit and fill a chest to exactly that amount. The remaining tests call the HitLimit, Keeper and
 * WoodGuard helpers directly.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimNpc;
using Xunit;
using static BrireNo.Tests.World;

namespace BrireNo.Tests
{
    /// <summary>Jobs 8, 15 and 16: the miner, the keeper and special wood, from the stand-ins' own calls.</summary>
    public class MinerKeeperWoodTests
    {
        public MinerKeeperWoodTests() { Host.Ensure(); }

        /// <summary>
        /// Sets the item's limit on the banner through the RPC and stocks exactly that many, then
        /// ticks so the cached counts see the new stock.
        /// </summary>
        static void AtLimit(World w, Container chest, string prefab, int n)
        {
            w.Banner.GetComponent<ZNetView>().InvokeRPC("VNPC_ResourceLimit", prefab, n);
            Put(chest.GetInventory(), prefab, n);
            Tick();
        }

        /// <summary>
        /// Builds a drop table from registered item prefabs. An unregistered name throws from the
        /// Items lookup.
        /// </summary>
        static DropTable Drops(params string[] items)
        {
            var t = new DropTable();
            foreach (var i in items) t.m_drops.Add(new DropTable.DropData { m_item = Host.Items[i] });
            return t;
        }

        [Fact]
        public void MinerStopsOnlyWhenEveryDropIsAtItsLimit()
        {
            using var w = new World();
            var rock = w.Make<MineRock>("rock_copper", 8f);
            rock.m_dropItems = Drops("Stone", "CopperOre");
            var wreck = w.Make<Destructible>("wreck", 9f);
            // The wreck spawns the rock when destroyed, so its outputs are the rock's drops
            // reached through that chain.
            wreck.m_spawnWhenDestroyed = rock.gameObject;
            var tree = w.Make<TreeBase>("tree", 10f);
            tree.m_dropWhenDestroyed = Drops("Wood", "FineWood");
            AtLimit(w, w.Chest1, "Stone", 5);
            AtLimit(w, w.Chest1, "Wood", 5);
            // Stone is at its limit but CopperOre is not, so mining the rock is still useful.
            Assert.False(w.Viking.OutputAtResourceLimit(rock));
            // Once Wood is at its limit the tree counts as done, although no limit was set for its
            // FineWood drop.
            Assert.True(w.Viking.OutputAtResourceLimit(tree));
            // The wreck follows the rock: it is not at the limit while copper is still wanted.
            Assert.False(w.Viking.OutputAtResourceLimit(wreck));
            // A limit of 1 with 1 in stock puts CopperOre at its limit. Now every drop of the
            // rock, and so of the wreck, is capped.
            AtLimit(w, w.Chest2, "CopperOre", 1);
            Assert.True(w.Viking.OutputAtResourceLimit(rock));
            Assert.True(w.Viking.OutputAtResourceLimit(wreck));
        }

        [Fact]
        public void KeeperNeitherFeedsNorCullsAnAnimalWhoseMeatIsAtItsCap()
        {
            using var w = new World();
            var boar = w.Make<Character>("Boar", 12f);
            var tame = boar.gameObject.AddComponent<Tameable>();
            boar.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Host.Items["RawMeat"] });
            Put(w.Chest1.GetInventory(), "RawMeat", 3);
            Tick();
            // With 3 meat stocked and no limit set, the tame boar is both a feeding target and a
            // cull target.
            Assert.Same(tame, w.Viking.FindKeeperTask().Target);
            Assert.Same(boar, w.Viking.FindCullTask().Target);
            // Sets a meat limit of 4 and adds 4 more, so the stock of 7 is over the cap.
            AtLimit(w, w.Chest2, "RawMeat", 4);
            Assert.Null(w.Viking.FindKeeperTask());
            Assert.Null(w.Viking.FindCullTask());
            // The keeper skipped it, so the animal is still hungry.
            Assert.True(tame.IsHungry());
        }

        [Fact]
        public void SpecialWoodIsNeverPlannedCountedOrFedAsFuel()
        {
            using var w = new World();
            // Station copies the registered prefab's settings, so this kiln converts wood to coal
            // and this fire pit burns Wood.
            var kiln = w.Station<Smelter>("charcoal_kiln", 6f);
            var fire = w.Station<Fireplace>("fire_pit", 7f);
            Put(w.Viking.m_backpack, "FineWood", 5);
            Put(w.Viking.m_backpack, "Wood", 5);
            Put(w.Chest1.GetInventory(), "FineWood", 50);
            Put(w.Chest1.GetInventory(), "Wood", 50);
            Tick();
            Assert.Equal("$item_wood", w.Viking.FindStokerTask().Item);
            // Finding a stoker task does not take anything out of the backpack.
            Assert.Equal((5, 0), (Count(w.Viking.m_backpack, "FineWood"), Count(w.Viking.m_backpack, "Wood")));
            var fetch = w.Viking.FindStokerTask();
            // A second search plans a withdraw of regular wood, never fine wood, although the
            // chest holds 50 of each.
            Assert.Equal((VikingNpc.TaskKind.Withdraw, "$item_wood"), (fetch.Kind, fetch.Item));
            Assert.Equal(5, w.Viking.BackpackCount("$item_finewood"));

            // Hand-built tasks that try to burn fine wood, burn driftwood in a fire and feed round
            // log to the kiln. Each one must be dropped, leaving Count at 0 and the fine wood in
            // the bag.
            var fuel = new VikingNpc.WorkTask { Item = "$item_finewood", PrefabName = "FineWood", IsFuel = true, Count = 5, Target = fire };
            var modded = new VikingNpc.WorkTask { Item = "$item_driftwood", PrefabName = "Driftwood", IsFuel = true, Count = 5, Target = fire };
            var kilnLog = new VikingNpc.WorkTask { Item = "$item_roundlog", PrefabName = "RoundLog", Count = 3, Target = kiln };
            foreach (var t in new[] { fuel, modded, kilnLog })
            {
                w.Viking.FeedStation(t);
                Assert.Equal(0, t.Count);
            }
            Assert.Equal(5, Count(w.Viking.m_backpack, "FineWood"));

            using var off = Host.Set(Cfg.ProtectSpecialWood, false);
            // With protection off, fine wood becomes an ordinary fuel choice again.
            Assert.Equal("$item_finewood", w.Viking.FindStokerTask().Item);
        }

        [Fact]
        public void DropsAreCollectedOnceAlongTheDestructionChain()
        {
            var spec = new HitLimit.DropSpec();
            // The root lists Stone twice and includes an empty name.
            spec.Drops.AddRange(new[] { "Stone", "Stone", "CopperOre", "" });
            var node = spec;
            // Builds a chain of five spawned nodes, each dropping one named item.
            for (int i = 0; i < 5; i++) { node.SpawnsOnDestroy = new HitLimit.DropSpec(); node = node.SpawnsOnDestroy; node.Drops.Add("Drop" + i); }
            // Duplicates and empty names are dropped, and only three spawned levels are followed,
            // so Drop3 and Drop4 are not collected.
            Assert.Equal(new[] { "Stone", "CopperOre", "Drop0", "Drop1", "Drop2" }, HitLimit.Collect(spec));
        }

        [Fact]
        public void DecideBlocksOnlyWhenEveryDropIsAtLimit()
        {
            var stoneOnly = new HashSet<string> { "Stone" };
            // CopperOre fails the at-limit test, so the hit is not blocked.
            Assert.False(HitLimit.Decide(new[] { "Stone", "CopperOre" }, stoneOnly.Contains, true));
            Assert.True(HitLimit.Decide(new[] { "Stone" }, stoneOnly.Contains, false));
            // An empty drop list blocks, since no drop is left below its limit.
            Assert.True(HitLimit.Decide(new string[0], stoneOnly.Contains, true));
        }

        [Fact]
        public void MeatCapRules()
        {
            // Each pair reads as a cap and a stock. Cap 50 with 60 stocked is at cap, and the
            // zero-cap pair is ignored, so the result is true.
            Assert.True(Keeper.MeatAtCap(new[] { new KeyValuePair<int, int>(50, 60), new KeyValuePair<int, int>(0, 5) }));
            // Cap 20 with only 3 stocked is below cap, so the animal is not at cap.
            Assert.False(Keeper.MeatAtCap(new[] { new KeyValuePair<int, int>(50, 60), new KeyValuePair<int, int>(20, 3) }));
            // A zero cap alone gives no capped entry, so the result is false.
            Assert.False(Keeper.MeatAtCap(new[] { new KeyValuePair<int, int>(0, 60) }));
            // A non-zero first value wins. A zero falls back to the second value, and a negative
            // fallback gives 0.
            Assert.Equal(30, Keeper.EffectiveCap(30, 80));
            Assert.Equal(80, Keeper.EffectiveCap(0, 80));
            Assert.Equal(0, Keeper.EffectiveCap(0, -1));
        }

        [Fact]
        public void WoodNameRules()
        {
            // The token match ignores case.
            Assert.True(WoodGuard.IsRegularWood("$ITEM_WOOD"));
            // The prefab name "Wood" is regular wood, not protected.
            Assert.False(WoodGuard.IsProtected("Wood"));
            Assert.True(WoodGuard.IsProtected("$item_yggdrasilwood"));
            Assert.True(WoodGuard.LooksLikeWood("AshLog"));
            Assert.False(WoodGuard.LooksLikeWood("Coal"));
        }
    }
}
