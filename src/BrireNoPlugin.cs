/*
 * BepInEx entry point: binds the config and its multiplayer sync first, then hooks the settler
 * add-on only when it is loaded, and logs how many hooks attached or failed. Update drives the
 * config sync and the chest-tag picker every frame, OnGUI draws the picker, and OnDestroy removes
 * this plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BrireNo
{
    /// <summary>
    /// The soft dependency lets the plugin load without the add-on; Awake then decides whether to
    /// patch.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(VikingsForHireGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class BrireNoPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.jaltavio.ralnenex.resourcelimits";
        public const string Name = "BrireNo";
        public const string Version = "1.6.0";
        public const string VikingsForHireGuid = "com.valheimnpc.vikings";

        private Harmony _harmony;

        private void Awake()
        {
            // Set first so that everything logged during Bind and patching goes to the BepInEx log
            // instead of the console.
            Log.Source = Logger;
            Cfg.Bind(Config);
            ConfigSync.Attach(Config);

            // Without the add-on, nothing is patched and _harmony stays null.
            if (!Chainloader.PluginInfos.ContainsKey(VikingsForHireGuid))
            {
                Log.Warn("Vikings for Hire (" + VikingsForHireGuid + ") is not installed - nothing to patch. " + Name + " is idle.");
                return;
            }

            _harmony = new Harmony(Guid);
            var report = Patches.ApplyAll(_harmony);
            if (report.Failed.Count == 0)
                Log.Info(string.Format("{0} {1} ready: {2} hooks attached to Vikings for Hire / Valheim.",
                                       Name, Version, report.Applied.Count));
            else
                Log.Warn(string.Format("{0} {1}: {2} hooks attached, {3} could not be attached (that feature is disabled): {4}",
                                       Name, Version, report.Applied.Count, report.Failed.Count,
                                       string.Join("; ", report.Failed.ToArray())));
        }

        private void Update()
        {
            // Unscaled time keeps sync timing independent of the game's time scale.
            ConfigSync.Tick(UnityEngine.Time.unscaledTime);
            ChestTagUI.Tick();
        }

        private void OnGUI() { ChestTagUI.Draw(); }

        /// <summary>
        /// The null check covers the idle case where the add-on was missing and no Harmony instance
        /// exists.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchAll(Guid); }
    }
}
