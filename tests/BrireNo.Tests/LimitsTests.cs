/*
 * These tests check the settlement stock rules. Each item has a Max cap, and per-item overrides
 * can set a Min reserve that jobs must leave in the chests. The tests also cover how withdrawing,
 * seeding, builder supply and meals respect that reserve. Some tests build a World, change a
 * config value inside a using block so it reverts, and call Tick after each inventory change so
 * the stock counts are read again. The others call the parsing, planning and classifying helpers
 * directly with fixed inputs.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimNpc;
using Xunit;
using static BrireNo.Tests.World;

namespace BrireNo.Tests
{
    /// <summary>Jobs 2-7: the global Max cap, per-item overrides and Min reserves, from the add-on's own calls.</summary>
    public class LimitsTests
    {
        /// <summary>
        /// Calling the empty Host.Ensure triggers Host's static constructor, so the game data and
        /// the started add-on exist before any test body runs.
        /// </summary>
        public LimitsTests() { Host.Ensure(); }

        [Fact]
        public void LimitGivesCategoryMaxUnlessTheBannerSetsOne()
        {
            using var w = new World();
            // With no banner setting, CookedMeat gets its category's Max of 50.
            Assert.Equal(50, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
            // With the plainer banner menu, the first dialog option's label names the item and its
            // current limit.
            using (Host.Set(Cfg.CleanerBannerMenu, false))
            {
                SettlementResourceLimits.Open(w.Banner, null, 0, "CookedMeat");
                Assert.Equal("CookedMeat: Unlimited", VikingDialog.Options[0].Label);
            }
            // When the add-on is disabled, Limit reports 0 even though the category Max still
            // exists.
            using (Host.Set(Cfg.Enabled, false))
                Assert.Equal(0, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
            // A limit set on the banner through the RPC replaces the category value: 30 instead of
            // 50.
            w.Banner.GetComponent<ZNetView>().InvokeRPC("VNPC_ResourceLimit", "CookedMeat", 30);
            Assert.Equal(30, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
        }

        [Fact]
        public void OverridesResolveByPrefabNameAndTokenAndWarnOnceOnBadEntries()
        {
            // An override line may name the item by prefab, by display name or by token. "Core
            // wood" works because Host registers it as RoundLog's display name, so all three
            // spellings give RoundLog a Min of 20.
            foreach (var name in new[] { "RoundLog", "Core wood", "$item_roundlog" })
                using (Host.Set(Cfg.PerItemOverrides, name + ":20:0"))
                    Assert.Equal(20, Rules.Min("RoundLog"));
            // Out-of-range numbers are clamped, not rejected: Min -5 becomes 0 and Max 99999
            // becomes 50000.
            using (Host.Set(Cfg.PerItemOverrides, "Wood:-5:99999"))
            {
                Assert.True(Rules.TryGet("Wood", out int min, out int max));
                Assert.Equal((0, 50000), (min, max));
            }
            // Capture collects everything written to the console while the lambda runs, so the
            // warnings below can be counted.
            string log = Host.Capture(() =>
            {
                using (Host.Set(Cfg.PerItemOverrides, "Wood:abc:5, Unobtainium:1:2"))
                {
                    // The malformed Wood entry is dropped, so Wood keeps its default Min of 30.
                    Assert.Equal(30, Rules.Min("Wood"));
                    // Invalidate forces the override text to be parsed again, which gives a second
                    // chance to log the same warnings.
                    Rules.Invalidate();
                    Assert.Equal(30, Rules.Min("Wood"));
                }
            });
            // Exactly one matching line even after the reparse, so each bad entry is warned about
            // only once.
            Assert.Single(log.Split('\n'), l => l.Contains("'Wood:abc:5' (expected Item:Min:Max)"));
            Assert.Single(log.Split('\n'), l => l.Contains("unknown item 'Unobtainium'"));
        }

        [Fact]
        public void WithdrawIsDeclinedAtMinAndClampedAboveIt()
        {
            // Wood has a Min of 20 from here to the end of the test.
            using var w = new World();
            using var _ = Host.Set(Cfg.PerItemOverrides, "Wood:20:0");
            Put(w.Chest1.GetInventory(), "Wood", 30);
            Tick();
            var task = w.Viking.FindWithdrawTask("Wood", 15);
            // 30 in the chest minus the Min of 20 leaves 10 to plan, although 15 were asked for.
            Assert.Equal(10, task.Count);

            // The chest drops to 22 after planning. Performing the task must then clamp to 22 - 20
            // = 2 rather than take the planned 10.
            w.Chest1.GetInventory().RemoveItem(Pile(w.Chest1.GetInventory(), "Wood"), 8);
            Tick();
            Assert.True(w.Viking.PerformTask(task));
            Assert.Equal(2, Count(w.Viking.m_backpack, "Wood"));
            Assert.Equal(20, Count(w.Chest1.GetInventory(), "Wood"));
            Tick();
            // At exactly the Min nothing is available, so no withdraw task is offered.
            Assert.Null(w.Viking.FindWithdrawTask("Wood", 15));

            var other = w.Make<VikingNpc>("resident", 3f);
            other.m_settlement = w.BannerZdo.m_uid;
            Put(other.m_backpack, "Wood", 5);
            Put(w.Chest2.GetInventory(), "Wood", 10);
            Tick();
            // The chests now hold 20 + 10 = 30, and residents carry 5 + 2 = 7. So 30 - 20 - 7 = 3,
            // which shows that wood already carried counts toward the reserve.
            Assert.Equal(3, w.Viking.FindWithdrawTask("Wood", 15).Count);
        }

        [Fact]
        public void FarmerSeedsAboveMinOnly()
        {
            using var w = new World();
            Put(w.Chest1.GetInventory(), "CarrotSeeds", 25);
            Tick();
            // 15 of the 25 seeds are offered and 10 are held back.
            Assert.Equal((0, 15), w.Viking.AvailableCropSeeds()["CarrotSeeds"]);
            w.Chest1.GetInventory().RemoveItem(Pile(w.Chest1.GetInventory(), "CarrotSeeds"), 15);
            Tick();
            // With 10 left, none are above the reserve, so the seed drops out of the result
            // entirely.
            Assert.False(w.Viking.AvailableCropSeeds().ContainsKey("CarrotSeeds"));
        }

        [Fact]
        public void BuildersCountOnlyWhatLiesAboveMinInSettlementChests()
        {
            using var w = new World();
            Put(w.Chest1.GetInventory(), "Wood", 60);
            Put(w.Viking.m_backpack, "Wood", 20);
            w.Viking.m_blueprint["$item_wood"] = 28;
            Tick();
            // A need of 28 against 20 already carried leaves 8 to fetch. The bag's contents are
            // not reduced by any Min.
            Assert.Equal(8, w.Viking.FindBlueprintSupplyTask().Count);     // own bag counts all 20
            w.Viking.m_blueprint["$item_wood"] = 100;
            Assert.Equal(10, w.Viking.FindBlueprintSupplyTask().Count);    // 60 - 20 carried - Min 30
            // Planning the supply task does not move any items out of the chest.
            Assert.Equal(60, w.Chest1.GetInventory().CountItems("$item_wood"));
            using (Host.Set(Cfg.BuildersRespectMin, false))
                Assert.Equal(60, w.Viking.FindBlueprintSupplyTask().Count);
        }

        [Fact]
        public void MealsLeaveTheMinUnlessVillagersIgnoreIt()
        {
            using var w = new World();
            Put(w.Chest1.GetInventory(), "CookedMeat", 12);
            Tick();
            // 12 in the chest with 10 held back leaves 2 to eat.
            Assert.Equal(2, w.Viking.EatMeal());
            Tick();
            // After the chest reaches 10, starting a meal yields nothing and the chest stays at
            // 10.
            Assert.Equal(0, w.Viking.StartEating());
            Assert.Equal(10, Count(w.Chest1.GetInventory(), "CookedMeat"));
            using (Host.Set(Cfg.VillagersIgnoreFoodMin, true))
                Assert.Equal(5, w.Viking.EatMeal());
        }

        [Fact]
        public void ParseSplitsJoinsAndClamps()
        {
            // Entries may be split by ';', ',' or newline. The last two colon fields are Min and
            // Max and everything before them is the name, so "A:B:5:6" gives the name "A:B".
            var list = Rules.Parse("Wood:50:2000; A:B:5:6\nHoney:-1:60000, bad, Stone:x:1", out var errors);
            Assert.Equal(new[] { ("Wood", 50, 2000), ("A:B", 5, 6), ("Honey", 0, 50000) }, list.Select(e => (e.Name, e.Min, e.Max)));
            // An entry with no numbers and one with a non-numeric Min are returned as errors
            // instead of entries.
            Assert.Equal(new[] { "bad", "Stone:x:1" }, errors);
        }

        [Theory]
        [InlineData(5, 8, false, 5)]
        [InlineData(0, 8, false, -1)]
        [InlineData(int.MaxValue, 8, false, 8)]
        [InlineData(0, 8, true, 8)]
        public void PlanCountClampsDeclinesOrPasses(int avail, int count, bool fish, int expected)
            => Assert.Equal(expected, Patches.PlanCount(avail, count, fish));

        [Fact]
        public void ReserveIsUncappedWithoutABanner()
        {
            using var w = new World();
            // This viking is never given m_settlement, so it belongs to no banner and has no
            // reserve to respect.
            var stray = w.Make<VikingNpc>("stray", 500f);
            Assert.Equal(int.MaxValue, Reserve.Available(stray, "Wood"));
        }

        static readonly HashSet<string> None = new HashSet<string>();
        /// <summary>
        /// Returns a set holding the prefab only when the row's fact column names this set, so each
        /// row lands its item in at most one of the fact sets. None is shared by every call and
        /// must stay empty.
        /// </summary>
        static HashSet<string> Has(string p, string who, string which) => who == which ? new HashSet<string> { p } : None;

        [Theory]
        [InlineData("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, false, "", "None")]
        [InlineData("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, false, "", "NonFood")]
        [InlineData("Perch", "$item_perch", ItemDrop.ItemData.ItemType.Fish, false, "", "RawMeats")]
        [InlineData("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, false, "", "None")]
        [InlineData("MeadTasty", "$item_meadtasty", ItemDrop.ItemData.ItemType.Consumable, false, "fermTo", "MeadsPotions")]
        [InlineData("MeadBaseTasty", "$item_meadbasetasty", ItemDrop.ItemData.ItemType.Material, false, "fermFrom", "UnbakedBases")]
        [InlineData("BreadDough", "$item_breaddough", ItemDrop.ItemData.ItemType.Material, false, "", "UnbakedBases")]
        [InlineData("RawMeat", "$item_boar_meat", ItemDrop.ItemData.ItemType.Material, false, "cookFrom", "RawMeats")]
        [InlineData("CookedMeat", "$item_cooked", ItemDrop.ItemData.ItemType.Consumable, true, "cookTo", "CookedBaked")]
        [InlineData("CarrotSeeds", "$item_carrotseeds", ItemDrop.ItemData.ItemType.Material, false, "plantables", "Seeds")]
        [InlineData("Honey", "$item_honey", ItemDrop.ItemData.ItemType.Consumable, true, "hive", "CropsForage")]
        [InlineData("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, false, "", "NonFood")]
        public void ClassifyOneFollowsTheRuleOrder(string prefab, string token, ItemDrop.ItemData.ItemType type, bool edible, string fact, string expected)
            => Assert.Equal(expected, ItemClassifier.ClassifyOne(prefab, token, type, edible, false, None,
                Has(prefab, fact, "cookFrom"), Has(prefab, fact, "cookTo"), Has(prefab, fact, "fermFrom"), Has(prefab, fact, "fermTo"),
                Has(prefab, fact, "plantables"), None, Has(prefab, fact, "hive")).ToString());
    }
}
