/*
 * Keeps synced settings in step between a server and its clients over four routed RPCs registered
 * when ZRoutedRpc is created. A new peer makes the server push a snapshot and a client ask for
 * one; OnSnapshot applies it with s_applying set so the resulting change events are not relayed
 * back, then marks the client remote. Later client edits collect in s_pending and Tick sends them
 * after 0.4 s without another edit, while server-side edits queue a broadcast that Tick sends 0.3
 * s later. Tick also notices the network instance disappearing, and OnZNetDestroyed then reloads
 * the local file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Server authority: connecting clients receive the server's value of every synced setting and apply it locally, so a
    /// client's own cfg file can't grant extra lifts. A client's change is forwarded to the server, which only accepts it from an
    /// admin in its adminlist.txt; accepted changes broadcast to everyone, rejected ones snap the client back to the current
    /// server values. The debug-logging toggle stays local, and the client's own settings are restored on disconnect.
    /// </summary>
    internal static class ConfigSync
    {
        const string RpcSnapshot = "RalnenexRL_Snapshot";   // server -> client(s): all synced values
        const string RpcUpdate   = "RalnenexRL_Update";     // client -> server: one changed value
        const string RpcRequest  = "RalnenexRL_Request";    // client -> server: please send the snapshot
        const string RpcDenied   = "RalnenexRL_Denied";     // server -> client: your change was rejected (message to log/show)
        /// <summary>
        /// Written first in every snapshot; a client that reads a different number ignores the
        /// snapshot and keeps its local settings.
        /// </summary>
        const int Protocol = 1;

        // ----- wiring ---------------------------------------------------------------------------------

        static ConfigFile s_cfg;
        /// <summary>
        /// Set while this code itself writes settings (snapshot apply, disconnect reload) so
        /// OnSettingChanged does not treat those writes as user edits.
        /// </summary>
        static bool s_applying;
        /// <summary>
        /// Set during an admin's accepted update so the change event from that write queues no
        /// broadcast; OnUpdate queues one itself afterwards.
        /// </summary>
        static bool s_suppressBroadcast;
        /// <summary>
        /// True once a server snapshot has been fully applied on this client; it gates sending
        /// edits and restoring the local file.
        /// </summary>
        static bool s_remote;
        /// <summary>
        /// Reset on every client edit, so Tick sends only once 0.4 s pass with no further edit.
        /// </summary>
        static float s_pendingSince;
        static bool s_broadcastPending;
        /// <summary>
        /// Each QueueBroadcast moves this to 0.3 s ahead, so a burst of server changes ends in a
        /// single snapshot.
        /// </summary>
        static float s_broadcastAt;
        /// <summary>
        /// Reflection handles into ZNet used by IsAdmin; either may be null when not found.
        /// </summary>
        static MethodInfo s_listContainsId;
        static FieldInfo s_adminList;

        public static void Attach(ConfigFile cfg)
        {
            // Must run before any sync: it stores the config used for save and reload and
            // subscribes to every entry's change event.
            s_cfg = cfg;
            foreach (var entry in AllEntries()) Hook(entry);
            s_listContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");
            s_adminList = AccessTools.Field(typeof(ZNet), "m_adminList");
        }

        static IEnumerable<ConfigEntryBase> AllEntries()
        {
            foreach (var e in Cfg.Synced) yield return e;
            // DebugLogging is hooked only so its changes still invalidate the rules;
            // OnSettingChanged never relays it.
            yield return Cfg.DebugLogging;
        }

        static void Hook(ConfigEntryBase entry)
        {
            // The event is looked up by reflection on the entry's runtime type; an entry type
            // without it is left unhooked.
            var ev = entry.GetType().GetEvent("SettingChanged");
            if (ev == null) return;
            // The lambda captures the entry so the handler knows which setting changed, whatever
            // sender it is passed.
            EventHandler handler = (s, a) => OnSettingChanged(entry);
            ev.AddEventHandler(entry, handler);
        }

        /// <summary>
        /// Tick splits this id back at the first slash to recover section and key.
        /// </summary>
        static string Id(ConfigEntryBase e) => e.Definition.Section + "/" + e.Definition.Key;

        static ConfigEntryBase Find(string section, string key)
        {
            // Only synced entries are searched, so updates or snapshot items naming DebugLogging
            // or unknown keys match nothing.
            foreach (var e in Cfg.Synced)
                if (e.Definition.Section == section && e.Definition.Key == key) return e;
            return null;
        }

        // ----- RPC registration (called when ZRoutedRpc is created) -----------------------------------

        public static void OnRoutedRpcCreated(ZRoutedRpc rpc)
        {
            if (rpc == null) return;
            // Handlers are registered on each new ZRoutedRpc instance, and the new-peer callback
            // is added to that same instance.
            rpc.Register<ZPackage>(RpcSnapshot, OnSnapshot);
            rpc.Register<string, string, string>(RpcUpdate, OnUpdate);
            rpc.Register(RpcRequest, OnRequest);
            rpc.Register<string>(RpcDenied, OnDenied);
            rpc.m_onNewPeer += OnNewPeer;
        }

        public static void OnZNetDestroyed()
        {
            // Queued edits and broadcasts belong to the session that ended, so they are dropped on
            // every shutdown.
            s_pending.Clear(); s_broadcastPending = false;
            if (!s_remote || s_cfg == null) return;       // never joined a remote server - nothing was overwritten
            s_remote = false;
            s_applying = true;
            // SaveOnConfigSet is turned back on here because OnSnapshot switched it off while
            // server values were in place.
            try { s_cfg.Reload(); s_cfg.SaveOnConfigSet = true; }   // restore the local file over the synced values
            catch (Exception e) { Log.Warn("Could not restore local config: " + e.Message); }
            finally { s_applying = false; }
            // Rules are rebuilt from the restored local values.
            Rules.Invalidate();
            Log.Info("Disconnected - restored local BrireNo settings.");
        }

        static void OnNewPeer(long uid)
        {
            var zn = ZNet.instance; var rpc = ZRoutedRpc.instance;
            if (zn == null || rpc == null) return;
            // The server answers a new peer with its snapshot; a client instead asks, and the
            // server replies from OnRequest.
            if (zn.IsServer()) SendSnapshot(uid); else rpc.InvokeRoutedRPC(RpcRequest);
        }

        /// <summary>Detects a lost connection by watching for ZNet.instance going null, sends coalesced client
        /// changes to the server, and runs a queued broadcast when it is due.</summary>
        public static void Tick(float now)
        {
            if (s_remote && ZNet.instance == null) OnZNetDestroyed();            // server went away (left / crashed)
            // E.g. edits at 10.0 and 10.3 go out together at the first tick after 10.7.
            if (s_pending.Count > 0 && now - s_pendingSince > 0.4f)
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc != null && s_remote)
                {
                    foreach (var kv in s_pending)
                    {
                        // Splits the id at its first slash back into section and key.
                        int slash = kv.Key.IndexOf('/');
                        rpc.InvokeRoutedRPC(RpcUpdate, kv.Key.Substring(0, slash), kv.Key.Substring(slash + 1), kv.Value);
                    }
                    Log.Info("Sent " + s_pending.Count + " setting change(s) to the server for admin approval.");
                }
                // Cleared even when nothing could be sent, so old edits never go out later.
                s_pending.Clear();
            }
            // The broadcast fires at the first tick at or after the due time set by
            // QueueBroadcast.
            if (s_broadcastPending && now >= s_broadcastAt)
            { s_broadcastPending = false; Broadcast(); }
        }

        // ----- local change observers -----------------------------------------------------------------

        static void OnSettingChanged(ConfigEntryBase entry)
        {
            // Runs for every change, including synced and restored ones, so the rules always match
            // the current values.
            Rules.Invalidate();
            if (s_applying || entry == Cfg.DebugLogging) return;        // synced values / per-client logging: nothing to relay
            var zn = ZNet.instance; var rpc = ZRoutedRpc.instance;
            if (zn == null || rpc == null) return;                       // not connected - a local change is just local
            if (zn.IsServer()) { if (!s_suppressBroadcast) QueueBroadcast(); }   // host/listen server: rules change, push to clients (coalesced)
            else if (s_remote)
            {   // coalesce: record the latest value; resend just this setting.
                // Keyed by id, so repeated edits of one setting send only the latest value.
                s_pending[Id(entry)] = entry.GetSerializedValue();
                s_pendingSince = Time.unscaledTime;
            }
            // else: not yet synced (still connecting) - the snapshot will reset us when it arrives.
        }

        // ----- message handlers -----------------------------------------------------------------------

        static void OnRequest(long sender)
        {
            var zn = ZNet.instance;
            if (zn != null && zn.IsServer()) SendSnapshot(sender);
        }

        static void OnUpdate(long sender, string section, string key, string value)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;          // shouldn't happen (routed to server only), be safe
            var entry = Find(section, key);
            string who = Describe(sender);
            if (entry == null) { Log.Warn("Ignored unknown setting '" + section + "/" + key + "' from " + who); return; }
            // A rejection sends a message plus a fresh snapshot, so the client's edited value
            // returns to the server's.
            if (!IsAdmin(sender))
            {
                Log.Warn("Rejected change of '" + section + "/" + key + "' from non-admin " + who + " (add their ID to adminlist.txt).");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDenied, "Only server admins can change BrireNo.");
                SendSnapshot(sender);
                return;
            }
            s_suppressBroadcast = true;
            // The save is skipped when no config is attached; a value that fails to parse leaves
            // the setting as it was.
            try { entry.SetSerializedValue(value); s_cfg?.Save(); }
            catch (Exception e) { Log.Warn("Bad value '" + value + "' for " + section + "/" + key + ": " + e.Message); }
            finally { s_suppressBroadcast = false; }
            // Logs the value actually held after the write, which stays the old one when the new
            // value was rejected.
            Log.Info("Admin " + who + " set " + section + " / " + key + " = " + entry.GetSerializedValue());
            Rules.Invalidate();
            QueueBroadcast();
        }

        static bool IsAdmin(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null) return false;
            if (sender == ZNet.GetUID()) return true;          // the host's own client is always admin
            string host = zn.GetPeer(sender)?.m_socket?.GetHostName();   // steam64 id (Steam IP) or "IP:port" - same as adminlist.txt
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                // The admin list and ListContainsId are read by reflection; without the helper, a
                // Contains(string) method on the list object is tried instead.
                var list = s_adminList?.GetValue(zn);
                if (list != null && s_listContainsId != null) return (bool)s_listContainsId.Invoke(zn, new[] { list, host });
                if (list != null)
                {
                    // fallback when there is no ListContainsId helper
                    var contains = AccessTools.Method(list.GetType(), "Contains", new[] { typeof(string) });
                    if (contains != null) return (bool)contains.Invoke(list, new object[] { host });
                }
            }
            catch (Exception e) { Log.Warn("Admin check failed: " + e.Message); }
            // No peer, no host name, no list, no usable method or any exception all count as not
            // admin.
            return false;
        }

        static string Describe(long sender)
        {
            var peer = ZNet.instance?.GetPeer(sender);
            // Gives "name (host)" for log lines, or just the numeric id when the peer is unknown.
            return peer == null ? sender.ToString() : (peer.m_playerName ?? "?") + " (" + (peer.m_socket?.GetHostName() ?? "?") + ")";
        }

        static void QueueBroadcast()
        {
            s_broadcastPending = true;
            s_broadcastAt = Time.unscaledTime + 0.3f;
        }

        static ZPackage Snapshot()
        {
            var pkg = new ZPackage();
            // Layout: protocol int, entry count, then section, key and serialized value for each
            // synced entry; OnSnapshot reads it back in this order.
            pkg.Write(Protocol);
            pkg.Write(Cfg.Synced.Count);
            foreach (var e in Cfg.Synced) { pkg.Write(e.Definition.Section); pkg.Write(e.Definition.Key); pkg.Write(e.GetSerializedValue()); }
            return pkg;
        }

        static void SendSnapshot(long target)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc != null) rpc.InvokeRoutedRPC(target, RpcSnapshot, Snapshot());
        }

        static void Broadcast()
        {
            var rpc = ZRoutedRpc.instance;
            var zn = ZNet.instance;
            if (rpc == null || zn == null || !zn.IsServer()) return;
            // Target 0 sends the snapshot to every peer.
            rpc.InvokeRoutedRPC(0L, RpcSnapshot, Snapshot());
        }

        static void OnSnapshot(long sender, ZPackage pkg)
        {
            var zn = ZNet.instance;
            if (zn == null || zn.IsServer() || s_cfg == null || sender != ZRoutedRpc.instance?.GetServerPeerID()) return;     // only remote clients apply this, and only from the server
            int changed = 0;
            s_applying = true;
            try
            {
                int proto = pkg.ReadInt();
                if (proto != Protocol) { Log.Warn("Server runs a different BrireNo sync protocol (" + proto + "); using local settings."); return; }
                s_cfg.SaveOnConfigSet = false;     // don't write each sync to disk; we restore the local file on disconnect
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string sec = pkg.ReadString(), key = pkg.ReadString(), val = pkg.ReadString();
                    var entry = Find(sec, key);
                    // Only differing values are written, so unchanged entries raise no change
                    // event; entries this client does not know are skipped.
                    if (entry != null && entry.GetSerializedValue() != val) { entry.SetSerializedValue(val); changed++; }
                }
                // Set only after every entry has been read, so a protocol mismatch returns before
                // the client is marked remote.
                s_remote = true;
            }
            catch (Exception e) { Log.Warn("Could not read server settings: " + e.Message); }
            finally { s_applying = false; }
            // Client edits made before the snapshot are dropped, since the server's values now
            // apply.
            s_pending.Clear();
            Rules.Invalidate();
            Log.Info("Using server BrireNo settings (" + changed + " value(s) differ from local).");
        }

        static void OnDenied(long sender, string message)
        {
            // Only clients show the denial; a host that receives it ignores it.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            Log.Warn(message);
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        // pending client changes; new ones overwrite by id (latest value wins)
        static readonly Dictionary<string, string> s_pending = new Dictionary<string, string>();
    }
}
