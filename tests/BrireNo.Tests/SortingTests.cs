/*
 * These tests check how the storekeeper chooses chests. They cover ranking chests for a deposit,
 * whether a chest suits an item, where a pile should move, emptying chests tagged Dump and
 * splitting mixed chests when idle. Chests are marked either with a sign in their ZDO or with a
 * tag written through ChestTagging, and several tests switch between the SingleItem and ByCategory
 * sort modes. The last test pins the storage category of a set of items taken from Host's game
 * data.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimNpc;
using Xunit;
using static BrireNo.Tests.World;

namespace BrireNo.Tests
{
    /// <summary>Job 13: smart storekeeper sorting, from the add-on's own calls.</summary>
    public class SortingTests
    {
        public SortingTests() { Host.Ensure(); }

        static ItemDrop.ItemData Item(string prefab)
        {
            // Item gives loose item data with m_dropPrefab set, so helpers that match by prefab
            // name can recognise it.
            var item = Host.Drop(prefab).m_itemData.Clone();
            item.m_dropPrefab = Host.Items[prefab];
            return item;
        }

        static ZDO Zdo(Container c) => c.GetComponent<ZNetView>().GetZDO();
        static void Sign(Container c, string sign) => Zdo(c).Set(VikingNpc.SignKey, sign);
        static void TagAs(Container c, string tag) => ChestTagging.Write(Zdo(c), tag);

        static Container Filled(World w, float dx, params (string prefab, int n)[] items)
        {
            var c = w.Chest(dx);
            foreach (var (prefab, n) in items) Put(c.GetInventory(), prefab, n);
            return c;
        }

        [Fact]
        public void DepositRanksSignedSingleItemEmptySameCategoryThenTheAddOn()
        {
            using var w = new World();
            using var mode = Host.Set(Cfg.StorekeeperSortMode, "SingleItem");
            var mixed = Filled(w, 5f, ("Stone", 5), ("Wood", 5));
            var single = Filled(w, 6f, ("Wood", 5));
            var empty = w.Chest1;
            var sameCategory = Filled(w, 7f, ("Resin", 5));
            var signed = w.Chest(8f);
            Sign(signed, "Wood");
            var tagged = w.Chest(9f);
            // A StoneBuilding tag makes the chest unfit for Wood whatever it holds.
            TagAs(tagged, "StoneBuilding");
            var wood = Item("Wood");
            var all = new List<Container> { mixed, tagged, sameCategory, empty, single, signed };
            Container Pick() => w.Viking.ChestFor(wood, all);

            // Ranking in SingleItem mode: a sign naming the item wins, then a chest holding only
            // that item, then an empty chest, then a chest of the same category, then a mixed
            // chest.
            Assert.Same(signed, Pick());
            all.Remove(signed);
            Assert.Same(single, Pick());
            all.Remove(single);
            Assert.Same(empty, Pick());
            all.Remove(empty);
            // Resin is in Wood's category here.
            Assert.Same(sameCategory, Pick());
            all.Remove(sameCategory);
            Assert.Same(mixed, Pick());
            TagAs(tagged, "WoodFuel");
            // Once tagged WoodFuel, the tagged chest ranks above the mixed one.
            Assert.Same(tagged, Pick());

            all = new List<Container> { mixed, empty, sameCategory, single };
            using (Host.Set(Cfg.StorekeeperSortMode, "ByCategory"))
            {
                // ByCategory ranks the same-category chest above the empty one, the reverse of
                // SingleItem.
                Assert.Same(single, Pick());
                all.Remove(single);
                Assert.Same(sameCategory, Pick());
                all.Remove(sameCategory);
                Assert.Same(empty, Pick());
            }
        }

        [Fact]
        public void NobodyDepositsIntoADumpChestEvenWithSmartSortingOff()
        {
            using var w = new World();
            using var off = Host.Set(Cfg.SmartStorekeeperSorting, false);
            Put(w.Chest1.GetInventory(), "Wood", 5);
            TagAs(w.Chest1, "Dump");
            // Chest1 already holds wood, but its Dump tag rules it out, so the empty Chest2 is
            // used even with smart sorting off.
            Assert.Same(w.Chest2, w.Viking.ChestFor(Item("Wood"), new List<Container> { w.Chest1, w.Chest2 }));
        }

        [Fact]
        public void TaggedChestsKeepTheirCategoryAndDumpChestsSuitNothing()
        {
            using var w = new World();
            Put(w.Chest1.GetInventory(), "Wood", 5);
            Put(w.Chest2.GetInventory(), "Wood", 5);
            TagAs(w.Chest1, "WoodFuel");
            // The WoodFuel tag keeps the chest suiting Resin.
            Assert.True(w.Viking.ChestSuits(w.Chest1, Item("Resin")));
            Put(w.Chest1.GetInventory(), "Stone", 5);
            // Putting Stone into the tagged chest does not make it suit Stone.
            Assert.False(w.Viking.ChestSuits(w.Chest1, Item("Stone")));
            // Wood in the WoodFuel chest goes to Chest2, which also holds Wood.
            Assert.Same(w.Chest2, w.Viking.SortDestination(Item("Wood"), w.Chest1));
            foreach (var tag in new[] { "Dump", "StoneBuilding" })
            {
                TagAs(w.Chest2, tag);
                // When the only other chest is tagged Dump or StoneBuilding, the wood has nowhere
                // to go.
                Assert.Null(w.Viking.SortDestination(Item("Wood"), w.Chest1));
            }
            TagAs(w.Chest2, "Dump");
            Assert.False(w.Viking.ChestSuits(w.Chest2, Item("Wood")));
        }

        [Fact]
        public void StorekeeperEmptiesDumpChestsFirst()
        {
            using var w = new World();
            var dump = Filled(w, 5f, ("Wood", 10), ("Stone", 5));
            TagAs(dump, "Dump");
            Put(w.Chest1.GetInventory(), "Wood", 1);
            Put(w.Chest1.GetInventory(), "Resin", 1);
            // Each sort task moves one pile, so two tasks empty the dump chest.
            for (int i = 0; i < 2; i++)
                Assert.True(w.Viking.PerformTask(w.Viking.FindSortTask()));
            Assert.Empty(dump.GetInventory().GetAllItems());
            // The wood joins Chest1's wood (1 + 10), and the stone goes to the empty Chest2.
            Assert.Equal((11, 5), (Count(w.Chest1.GetInventory(), "Wood"), Count(w.Chest2.GetInventory(), "Stone")));
        }

        [Fact]
        public void IdleStorekeeperSplitsMixedChestsOnePileAtATime()
        {
            using var w = new World();
            Put(w.Chest1.GetInventory(), "Wood", 30);
            Put(w.Chest1.GetInventory(), "Resin", 5);
            // In the default ByCategory mode, Wood and Resin share a category and stay together.
            Assert.Null(w.Viking.FindSortTask());                       // ByCategory: one category stays together
            using (Host.Set(Cfg.StorekeeperSortMode, "SingleItem"))
            {
                Assert.True(w.Viking.PerformTask(w.Viking.FindSortTask()));
                // Resin moves to the empty Chest2 and the 30 Wood stays.
                Assert.Equal((30, 5), (Count(w.Chest1.GetInventory(), "Wood"), Count(w.Chest2.GetInventory(), "Resin")));
                Assert.Null(w.Viking.FindSortTask());                   // nothing moves back
            }

            // The sort mode is ByCategory again. Amber does not fit the StoneBuilding tag, so it
            // has to leave this chest.
            var tagged = Filled(w, 6f, ("Amber", 30), ("Stone", 5));
            TagAs(tagged, "StoneBuilding");
            var empty = w.Chest(7f);
            using (Host.Set(Cfg.SmartStorekeeperSorting, false))
                Assert.Null(w.Viking.FindSortTask());
            Assert.True(w.Viking.PerformTask(w.Viking.FindSortTask()));
            // Stone stays in the chest its tag names, and the Amber goes to the new empty chest.
            Assert.Equal((5, 30), (Count(tagged.GetInventory(), "Stone"), Count(empty.GetInventory(), "Amber")));
            Assert.Null(w.Viking.FindSortTask());
        }

        [Fact]
        public void ItemsFallIntoStorageCategoriesByTheirGameData()
        {
            var expected = new Dictionary<string, string>
            {
                ["Wood"] = "WoodFuel", ["Coal"] = "WoodFuel", ["Stone"] = "StoneBuilding", ["CopperOre"] = "OresMetals",
                ["Copper"] = "OresMetals", ["Amber"] = "Valuables", ["SurtlingCore"] = "PartsCores", ["LeatherScraps"] = "HidesDrops",
                ["TrophyBoar"] = "Trophies", ["Club"] = "GearAmmo", ["CarrotSeeds"] = "Seeds", ["CookedMeat"] = "FoodKitchen",
                ["Perch"] = "FoodKitchen",
            };
            // Comparing whole dictionaries reports every wrong item at once.
            Assert.Equal(expected, expected.ToDictionary(e => e.Key, e => Sorting.CategoryOf(Item(e.Key)).ToString()));
        }
    }
}
