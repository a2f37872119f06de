/*
 * The host's part and no more, as BepInEx and Unity play it: the Vikings for Hire add-on loads
 * first and is registered in Chainloader.PluginInfos, BrireNo is created on a game object (so Awake
 * runs), a few frames of Update and OnGUI run with Time advancing, then the object is destroyed (so
 * OnDestroy runs). The log goes to the console; the config file lands in BepInEx/config under the
 * working folder. With --no-addon the add-on is not loaded, which shows the idle path.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

bool withAddon = !args.Contains("--no-addon");
if (withAddon)
{
    new GameObject("ValheimNpc").AddComponent<ValheimNpc.Plugin>();
    Chainloader.PluginInfos["com.valheimnpc.vikings"] = new BepInEx.PluginInfo();
}
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<BrireNo.BrireNoPlugin>();
for (int frame = 0; frame < 5; frame++) Frame.Run(0.1f);
UnityEngine.Object.Destroy(manager);
Console.WriteLine("Example done: " + (withAddon ? "with" : "without") + " Vikings for Hire.");
