/*
 * Checks the cook's and brewer's task finders and the cooking station against config switches and
 * banner limits. Each test builds a World with a viking, two chests and a banner. Put and Tick
 * stock the chests and refresh counts, Station places stations at given distances, and Limit sends
 * a resource limit to the banner. The usual flow is FindRecipeTask or FindBrewTask returning a
 * fetch or craft task, PerformTask carrying it out, then counting the backpack; the pure rules for
 * outputs, stations, yields and gates are checked directly.
 */
using System.Linq;
using UnityEngine;
using ValheimNpc;
using Xunit;
using static BrireNo.Tests.World;

namespace BrireNo.Tests
{
    /// <summary>Jobs 9-12 and 18: the cook, the brewer and the cooking station, from the stand-ins' own calls.</summary>
    public class CookTests
    {
        public CookTests() { Host.Ensure(); }

        /// <summary>
        /// Sets a banner limit by invoking VNPC_ResourceLimit on the banner's ZNetView with the
        /// prefab name and value.
        /// </summary>
        static void Limit(World w, string prefab, int value) => w.Banner.GetComponent<ZNetView>().InvokeRPC("VNPC_ResourceLimit", prefab, value);

        [Fact]
        public void CookKeepGivesWayToTheCategoryMax()
        {
            using var w = new World();
            // With extra stations and fish processing off, the cauldron and the chosen soup are
            // the only work available.
            using var extra = Host.Set(Cfg.CookUsesExtraStations, false);
            using var fish = Host.Set(Cfg.CookProcessesFish, false);
            w.Station<CraftingStation>("piece_cauldron", 5f);
            w.Viking.m_cookChosen.Add("CarrotSoup");
            // With 12 CarrotSoup already stored, a task is still found and turns the three carrots
            // into one soup; with OverrideCookKeep off, no task is found.
            Put(w.Chest1.GetInventory(), "CarrotSoup", 12);
            Put(w.Viking.m_backpack, "Carrot", 3);
            Tick();
            var task = w.Viking.FindRecipeTask();
            Assert.True(w.Viking.PerformTask(task));
            Assert.Equal(1, Count(w.Viking.m_backpack, "CarrotSoup"));
            Put(w.Viking.m_backpack, "Carrot", 3);
            using (Host.Set(Cfg.OverrideCookKeep, false))
                Assert.Null(w.Viking.FindRecipeTask());
        }

        [Fact]
        public void CookFetchesThenCraftsAChosenDishAtTheNearestExtraStation()
        {
            using var w = new World();
            // CauldronRecipes includes Salad but not Club.
            Assert.Contains(w.Viking.CauldronRecipes(), r => r.m_item.name == "Salad");
            Assert.DoesNotContain(w.Viking.CauldronRecipes(), r => r.m_item.name == "Club");
            // Prep tables stand at 30 and 6; the craft task targets the one at 6.
            w.Station<CraftingStation>("piece_preptable", 30f);
            var near = w.Station<CraftingStation>("piece_preptable", 6f);
            w.Viking.m_cookChosen.Add("Salad");
            Put(w.Chest1.GetInventory(), "Carrot", 20);
            Tick();
            var fetch = w.Viking.FindRecipeTask();
            // The fetch asks for 2 carrots, and the following craft yields one Salad.
            Assert.Equal(("$item_carrot", 2), (fetch.Item, fetch.Count));
            Assert.True(w.Viking.PerformTask(fetch));
            var craft = w.Viking.FindRecipeTask();
            Assert.Same(near, craft.Target);
            Assert.True(w.Viking.PerformTask(craft));
            Assert.Equal(1, Count(w.Viking.m_backpack, "Salad"));

            Put(w.Chest2.GetInventory(), "Salad", 10);
            Put(w.Viking.m_backpack, "Carrot", 2);
            Tick();
            Assert.NotNull(w.Viking.FindRecipeTask());                // CookKeep 10 gives way to Max 50
            using (Host.Set(Cfg.OverrideCookKeep, false))
                Assert.Null(w.Viking.FindRecipeTask());
            // A Salad limit of 10, with 10 stored in Chest2, stops the cook even with the override
            // on.
            Limit(w, "Salad", 10);
            Assert.Null(w.Viking.FindRecipeTask());
        }

        [Fact]
        public void CookFilletsWholeFishBelowTheirMinUpToFishRawsLimit()
        {
            using var w = new World();
            w.Station<CraftingStation>("piece_preptable", 6f);
            Put(w.Chest1.GetInventory(), "Perch", 3);
            Tick();
            var fetch = w.Viking.FindRecipeTask();
            // The fetch asks for 5 perch while only 3 are stored, and all 3 reach the backpack.
            Assert.Equal(("$item_perch", 5), (fetch.Item, fetch.Count));
            Assert.True(w.Viking.PerformTask(fetch));
            Assert.Equal(3, Count(w.Viking.m_backpack, "Perch"));
            // Wood added at q 2 through 32 fills the backpack, so filleting makes nothing and
            // keeps all three perch.
            for (int q = 2; q <= 32; q++) w.Viking.m_backpack.AddItem("Wood", 1, q, 0, 0L, "");
            Assert.True(w.Viking.PerformTask(w.Viking.FindRecipeTask()));
            Assert.Equal((3, 0), (Count(w.Viking.m_backpack, "Perch"), Count(w.Viking.m_backpack, "FishRaw")));  // full: nothing lost
            // Removing one Wood frees room, so one perch becomes one FishRaw.
            w.Viking.m_backpack.RemoveItem(w.Viking.m_backpack.GetAllItems().Last(), 1);
            Assert.True(w.Viking.PerformTask(w.Viking.FindRecipeTask()));
            Assert.Equal((2, 1), (Count(w.Viking.m_backpack, "Perch"), Count(w.Viking.m_backpack, "FishRaw")));

            // A FishRaw limit of 1, with 1 already stored, stops filleting.
            Limit(w, "FishRaw", 1);
            Put(w.Chest2.GetInventory(), "FishRaw", 1);
            Tick();
            Assert.Null(w.Viking.FindRecipeTask());
        }

        [Fact]
        public void BrewerCraftsAMeadBaseWhenItHasNothingToTapOrLoad()
        {
            using var w = new World();
            w.Station<CraftingStation>("piece_MeadCauldron", 5f);
            Put(w.Chest1.GetInventory(), "Honey", 20);
            Tick();
            // Honey and a mead cauldron are not enough: there is no brew task without a fermenter.
            Assert.Null(w.Viking.FindBrewTask());                     // no fermenter
            w.Station<Fermenter>("fermenter", 7f);
            var fetch = w.Viking.FindBrewTask();
            // The brewer fetches 2 honey, and the next task crafts one MeadBaseTasty.
            Assert.Equal(("$item_honey", 2), (fetch.Item, fetch.Count));
            Assert.True(w.Viking.PerformTask(fetch));
            Assert.True(w.Viking.PerformTask(w.Viking.FindBrewTask()));
            Assert.Equal(1, Count(w.Viking.m_backpack, "MeadBaseTasty"));

            // A MeadTasty limit of 1, with 1 stored, stops the brewer.
            Limit(w, "MeadTasty", 1);
            Put(w.Chest2.GetInventory(), "MeadTasty", 1);
            Tick();
            Assert.Null(w.Viking.FindBrewTask());

            // With BrewerCraftsMeadBases off, MeadBaseTasty shows up among the cook's cauldron
            // recipes.
            using var brew = Host.Set(Cfg.BrewerCraftsMeadBases, false);
            Assert.Contains(w.Viking.CauldronRecipes(), r => r.m_item.name == "MeadBaseTasty");
        }

        [Fact]
        public void CookedFoodNeverBurnsWhilePreventBurnedFoodIsOn()
        {
            using var w = new World();
            var station = w.Station<CookingStation>("piece_cookingstation", 5f);
            // Each pass resets the slot to RawMeat starting now and runs 25 one-second frames:
            // with prevention on it ends as CookedMeat, with it off as Coal.
            foreach (bool prevent in new[] { true, false })
                using (Host.Set(Cfg.PreventBurnedFood, prevent))
                {
                    station.m_slot = "RawMeat";
                    station.m_slotStart = Time.time;
                    for (int i = 0; i < 25; i++) Frame.Run(1f);
                    Assert.Equal(prevent ? "CookedMeat" : "Coal", station.m_slot);
                }
        }

        [Fact]
        public void CulinaryRules()
        {
            // FishRaw, Jam with the flag true, and an UnbakedBases item all count as culinary
            // output; a NonFood item does not, and neither does an empty name even with the flag
            // true.
            Assert.True(Cook.IsCulinaryOutput("FishRaw", false, Category.None));
            Assert.True(Cook.IsCulinaryOutput("Jam", true, Category.None));
            Assert.True(Cook.IsCulinaryOutput("BreadDough", false, Category.UnbakedBases));
            Assert.False(Cook.IsCulinaryOutput("Club", false, Category.NonFood));
            Assert.False(Cook.IsCulinaryOutput("", true, Category.CookedBaked));
            // IsCulinaryStation is true for (3, 6) and false for (2, 5) and (0, 0).
            Assert.True(Cook.IsCulinaryStation(3, 6));
            Assert.False(Cook.IsCulinaryStation(2, 5));
            Assert.False(Cook.IsCulinaryStation(0, 0));
            // OneIngredientYield gives 4 for (2, 3, 0.5) and 1 for (0, 0, 1).
            Assert.Equal(4, Cook.OneIngredientYield(2, 3, 0.5f));
            Assert.Equal(1, Cook.OneIngredientYield(0, 0, 1f));
            // CookMayMake is false for (true, true) and true for (true, false).
            Assert.False(Cook.CookMayMake(true, true));
            Assert.True(Cook.CookMayMake(true, false));
        }

        [Fact]
        public void GatesStopAtLimitsAndCookKeep()
        {
            // A true first argument blocks RecipeGate; otherwise 50 against 10 passes with the
            // last flag true, while with it false 9 passes and 10 does not.
            Assert.False(Cook.RecipeGate(true, 0, 10, true));
            Assert.True(Cook.RecipeGate(false, 50, 10, true));
            Assert.True(Cook.RecipeGate(false, 9, 10, false));
            Assert.False(Cook.RecipeGate(false, 10, 10, false));
            // BrewGate is blocked by a true first argument, by an empty array and by an array of
            // all true; with one false entry it passes at 9 of 10 and stops at 10 of 10.
            Assert.False(Cook.BrewGate(true, new[] { false }, 0, 10));
            Assert.False(Cook.BrewGate(false, new bool[0], 0, 10));
            Assert.False(Cook.BrewGate(false, new[] { true, true }, 0, 10));
            Assert.True(Cook.BrewGate(false, new[] { true, false }, 9, 10));
            Assert.False(Cook.BrewGate(false, new[] { false }, 10, 10));
        }
    }
}
