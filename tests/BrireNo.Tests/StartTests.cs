/*
 * These tests check the add-on's startup and shutdown. They check the logged ready line, that no
 * hook failed and that every config key reaches the .cfg file. They also check that destroying the
 * manager removes every Harmony patch, and that starting without the dependency leaves the add-on
 * idle. The add-on is started once per process by Host and tests do not run in parallel, so the
 * finally block restores the dependency and starts it again for the tests that follow.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimNpc;
using Xunit;

namespace BrireNo.Tests
{
    public class StartTests
    {
        public StartTests() { Host.Ensure(); }

        [Fact]
        public void AwakeAttachesEveryHookAndWritesEveryKey()
        {
            // Startup holds the console output captured when Host first started the add-on.
            Assert.Contains("BrireNo 1.6.0 ready: 52 hooks attached to Vikings for Hire / Valheim.", Host.Startup);
            Assert.DoesNotContain("could not be attached", Host.Startup);
            string cfg = File.ReadAllText(Path.Combine(Host.ConfigDir, BrireNoPlugin.Guid + ".cfg"));
            // Every synced entry plus the two local ones must appear with their section header and
            // a "key = " line.
            foreach (var e in Cfg.Synced.Append(Cfg.ChestTagModifier).Append(Cfg.DebugLogging))
            {
                Assert.Contains("[" + e.Definition.Section + "]", cfg);
                Assert.Contains("\n" + e.Definition.Key + " = ", cfg);
            }
        }

        [Fact]
        public void OnDestroyUnpatchesAndWithoutTheAddOnNothingIsPatched()
        {
            using var w = new World();
            // Baseline limit before shutdown, so the later assertions can show the limit disappear
            // and come back.
            Assert.Equal(50, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
            try
            {
                // Destroying the manager object shuts the add-on down. After that the limit reads
                // 0 and no patch is left under its Guid.
                UnityEngine.Object.Destroy(Host.Manager);
                Assert.Equal(0, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
                Assert.False(Harmony.HasAnyPatches(BrireNoPlugin.Guid));

                // Removes the dependency from BepInEx's plugin list and clears Cfg.Synced before
                // starting the add-on again.
                Chainloader.PluginInfos.Remove(BrireNoPlugin.VikingsForHireGuid);
                Cfg.Synced.Clear();
                string idle = Host.Capture(Host.Start);
                Assert.Contains("is not installed - nothing to patch. BrireNo is idle.", idle);
                Assert.False(Harmony.HasAnyPatches(BrireNoPlugin.Guid));
                UnityEngine.Object.Destroy(Host.Manager);
            }
            finally
            {
                // Puts the dependency back and starts the add-on again, so the tests that follow
                // see it running.
                Chainloader.PluginInfos[BrireNoPlugin.VikingsForHireGuid] = new BepInEx.PluginInfo();
                Cfg.Synced.Clear();
                Host.Capture(Host.Start);
            }
            // The restarted add-on serves the category limit of 50 again.
            Assert.Equal(50, SettlementResourceLimits.Limit(w.BannerZdo, "CookedMeat"));
        }
    }
}
