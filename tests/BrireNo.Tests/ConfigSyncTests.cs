/*
 * Drives both ends of the config sync through ZRoutedRpc. The Server helper builds a ZNet with two
 * peers and uses reflection to put only the first peer's host on the admin list. On the server
 * side, a new peer receives a snapshot; an admin's updates are applied, written to the cfg file
 * and broadcast after a delay; a non-admin's update is denied and answered with a fresh snapshot.
 * On the client side, the test takes a snapshot captured from a server world, then checks the
 * request sent on connect, which snapshots are accepted, the delayed upload of local edits, and
 * the return of local values when ZNet is destroyed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BrireNo.Tests
{
    /// <summary>Job 19: the server and client sides of the config sync, from the game's own calls.</summary>
    public class ConfigSyncTests
    {
        public ConfigSyncTests() { Host.Ensure(); }

        /// <summary>
        /// Gives each ZNetPeer a host name, which the server compares with the admin list.
        /// </summary>
        sealed class Socket : ISocket
        {
            private readonly string m_host;
            public Socket(string host) { m_host = host; }
            public string GetHostName() => m_host;
        }

        /// <summary>
        /// The ZRoutedRpc is returned through the one-element array so the test can read the
        /// messages it records; peer 7 is the admin and peer 8 is not.
        /// </summary>
        static ZNet Server(World w, ZRoutedRpc[] rpc)
        {
            var znet = w.Make<ZNet>("ZNet", 0f);
            rpc[0] = new ZRoutedRpc(true);
            znet.m_peers.Add(new ZNetPeer { m_uid = 7, m_socket = new Socket("admin-host"), m_playerName = "Ragnar" });
            znet.m_peers.Add(new ZNetPeer { m_uid = 8, m_socket = new Socket("other-host"), m_playerName = "Loki" });
            ((List<string>)AccessTools.Field(typeof(ZNet), "m_adminList").GetValue(znet)).Add("admin-host");
            return znet;
        }

        /// <summary>
        /// The layout read here is an int that must be 1, then an entry count, then section, key
        /// and value strings for each entry, keyed as "Section/Key". SetPos(0) rewinds the package
        /// first.
        /// </summary>
        static Dictionary<string, string> Read(ZPackage pkg)
        {
            pkg.SetPos(0);
            Assert.Equal(1, pkg.ReadInt());
            return Enumerable.Range(0, pkg.ReadInt()).ToDictionary(_ => pkg.ReadString() + "/" + pkg.ReadString(), _ => pkg.ReadString());
        }

        /// <summary>
        /// Reads the saved cfg file, named by the plugin Guid, from Host.ConfigDir.
        /// </summary>
        static string File() => System.IO.File.ReadAllText(Path.Combine(Host.ConfigDir, BrireNoPlugin.Guid + ".cfg"));

        [Fact]
        public void ServerSendsSnapshotsAppliesAdminChangesAndRefusesOthers()
        {
            using var burn = Host.Set(Cfg.PreventBurnedFood, true);
            using var meads = Host.Set(Cfg.Categories[Category.MeadsPotions].Max, 50);
            using var w = new World();
            var rpc = new ZRoutedRpc[1];
            Server(w, rpc);
            // Peer 7 connecting produces exactly one send: a snapshot addressed to 7.
            rpc[0].m_onNewPeer(7);
            var sent = rpc[0].Sent.Single();
            Assert.Equal((7L, "RalnenexRL_Snapshot"), (sent.Target, sent.Method));
            var snapshot = Read((ZPackage)sent.Args[0]);
            // The snapshot keys are exactly Cfg.Synced, in order; DebugLogging and
            // ChestTagModifier are not sent.
            Assert.Equal(Cfg.Synced.Select(e => e.Definition.Section + "/" + e.Definition.Key), snapshot.Keys);
            Assert.DoesNotContain("0 - General/DebugLogging", snapshot.Keys);
            Assert.DoesNotContain("0 - General/ChestTagModifier", snapshot.Keys);

            rpc[0].Sent.Clear();
            // Peer 7 is an admin, so both values are applied and PreventBurnedFood is saved to the
            // file at once.
            rpc[0].Receive(7, "RalnenexRL_Update", "0 - General", "PreventBurnedFood", "false");
            rpc[0].Receive(7, "RalnenexRL_Update", "3 - Meads & Potions", "Max", "70");
            Assert.Equal((false, 70), (Cfg.PreventBurnedFood.Value, Cfg.Categories[Category.MeadsPotions].Max.Value));
            Assert.Contains("\nPreventBurnedFood = false\n", File());
            // Two 0.1 s frames send nothing; after two more 0.2 s frames (0.6 s in total) exactly
            // one snapshot goes out, to target 0.
            Frame.Run(0.1f);
            Frame.Run(0.1f);
            Assert.Empty(rpc[0].Sent);
            Frame.Run(0.2f);
            Frame.Run(0.2f);
            Assert.Single(rpc[0].Sent, s => s.Target == 0L && s.Method == "RalnenexRL_Snapshot");

            rpc[0].Sent.Clear();
            // Peer 8 is not an admin: Enabled stays true, and 8 receives Denied followed by a
            // snapshot.
            rpc[0].Receive(8, "RalnenexRL_Update", "0 - General", "Enabled", "false");
            Assert.True(Cfg.Enabled.Value);
            Assert.Equal(new[] { (8L, "RalnenexRL_Denied"), (8L, "RalnenexRL_Snapshot") }, rpc[0].Sent.Select(s => (s.Target, s.Method)));
        }

        [Fact]
        public void ClientTakesTheServersValuesSendsItsEditsAndGetsItsOwnBackOnDisconnect()
        {
            // The snapshot is captured from a server world with PreventBurnedFood false; the using
            // block removes that setting and world before the client world is made.
            ZPackage snapshot;
            using (Host.Set(Cfg.PreventBurnedFood, false))
            using (var server = new World())
            {
                var srpc = new ZRoutedRpc[1];
                Server(server, srpc);
                srpc[0].m_onNewPeer(7);
                snapshot = (ZPackage)srpc[0].Sent[0].Args[0];
            }
            var seedsMax = Cfg.Categories[Category.Seeds].Max;
            using var w = new World();
            var znet = w.Make<ZNet>("ZNet", 0f);
            // m_isServer false makes this world a client.
            znet.m_isServer = false;
            znet.m_peers.Add(new ZNetPeer { m_uid = 1 });
            var rpc = new ZRoutedRpc(false);
            // Connecting to peer 1 sends a Request to ZRoutedRpc.Server.
            rpc.m_onNewPeer(1);
            Assert.Equal((ZRoutedRpc.Server, "RalnenexRL_Request"), (rpc.Sent[0].Target, rpc.Sent[0].Method));

            // Neither a snapshot that starts with 2 and has no entries nor a direct Update changes
            // PreventBurnedFood.
            var other = new ZPackage();
            other.Write(2);
            other.Write(0);
            rpc.Receive(1, "RalnenexRL_Snapshot", other);
            rpc.Receive(1, "RalnenexRL_Update", "0 - General", "PreventBurnedFood", "false");
            Assert.True(Cfg.PreventBurnedFood.Value);
            rpc.Receive(8, "RalnenexRL_Snapshot", snapshot);               // routed by another client, not the server
            Assert.True(Cfg.PreventBurnedFood.Value);
            // The server's snapshot sets the value to false, but the cfg file keeps the local
            // true.
            rpc.Receive(1, "RalnenexRL_Snapshot", snapshot);
            Assert.False(Cfg.PreventBurnedFood.Value);
            Assert.Contains("\nPreventBurnedFood = true\n", File());

            rpc.Sent.Clear();
            // The edits come 0.3 s apart and nothing is sent 0.3 s after the second; 0.2 s later
            // one Update carries only the latest value, 70.
            seedsMax.Value = 60;
            Frame.Run(0.3f);
            seedsMax.Value = 70;
            Frame.Run(0.3f);
            Assert.Empty(rpc.Sent);
            Frame.Run(0.2f);
            var update = rpc.Sent.Single();
            Assert.Equal(("RalnenexRL_Update", "5 - Seeds", "Max", "70"), (update.Method, update.Args[0], update.Args[1], update.Args[2]));

            // Destroying ZNet and running one frame restores the local values: PreventBurnedFood
            // true and Seeds Max 100.
            UnityEngine.Object.Destroy(znet);
            Frame.Run();
            Assert.Equal((true, 100), (Cfg.PreventBurnedFood.Value, seedsMax.Value));
        }
    }
}
