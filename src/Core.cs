/*
 * Shared state for the hooks. It holds a rate-limited logger and the static Scope that tells hooks
 * which viking is acting and in what role. It also keeps weak tables that tag planned tasks with
 * their scope kind and map inventories to their containers. ConditionalWeakTable keys keep no
 * object alive, so tags and map entries last only as long as their task or inventory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace BrireNo
{
    /// <summary>Routes messages to the BepInEx log source once Awake has run, and to
    /// the console before that.</summary>
    internal static class Log
    {
        /// <summary>
        /// Stays null until the plugin's Awake sets it; until then every message goes to the
        /// console.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Source;

        internal static void Info(string msg)
        {
            if (Source != null) Source.LogInfo(msg); else Console.WriteLine("[Info] " + msg);
        }

        internal static void Warn(string msg)
        {
            if (Source != null) Source.LogWarning(msg); else Console.WriteLine("[Warn] " + msg);
        }

        internal static void Error(string msg)
        {
            if (Source != null) Source.LogError(msg); else Console.WriteLine("[Error] " + msg);
        }

        // Per-key rate limit: the clamp paths fire every supply tick and would flood
        // the console; a repeated key only prints again after 10 s.
        private static readonly Dictionary<string, float> s_lastDebug = new Dictionary<string, float>();

        /// <summary>
        /// The message is built only when it will print. For example, key "take|Wood" logged at 100
        /// s is suppressed until 110 s. A null key is never throttled.
        /// </summary>
        internal static void Debug(string key, Func<string> msg)
        {
            if (Cfg.DebugLogging == null || !Cfg.DebugLogging.Value) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (key != null)
            {
                float last;
                if (s_lastDebug.TryGetValue(key, out last) && now - last < 10f) return;
                // The table is wiped once it passes 4096 keys, so it cannot grow without bound;
                // afterwards every key may print once more.
                if (s_lastDebug.Count > 4096) s_lastDebug.Clear();
                s_lastDebug[key] = now;
            }
            Log.Info("[debug] " + msg());
        }
    }

    // ---------------------------------------------------------------- context

    /// <summary>
    /// Static context for the worker half: which viking is acting and for what
    /// kind of task (Work, Build, Eat).
    /// </summary>
    internal static class Scope
    {
        /// <summary>
        /// Plain static fields with no locking hold a single scope at a time; nesting relies on
        /// callers saving Current and passing it to Restore.
        /// </summary>
        public static UnityEngine.Component Viking;
        public static ScopeKind Kind;
        public static bool FishExempt;

        /// <summary>
        /// A value snapshot that the scope prefixes store as Harmony __state.
        /// </summary>
        public static ScopeState Current
        {
            get { return new ScopeState { Viking = Viking, Kind = Kind, FishExempt = FishExempt }; }
        }

        public static void Enter(UnityEngine.Component viking, ScopeKind kind)
        {
            Viking = viking;
            Kind = kind;
            // A new scope never inherits the fish exemption; PerformTask sets it again from the
            // task tag.
            FishExempt = false;
        }

        public static void Restore(ScopeState s)
        {
            Viking = s.Viking;
            Kind = s.Kind;
            FishExempt = s.FishExempt;
        }
    }

    /// <summary>
    /// Task -> origin tags: FindWithdrawTask results are Work, FindBlueprintSupplyTask
    /// results are Build. Tags go away with the task.
    /// </summary>
    internal static class TaskTags
    {
        /// <summary>
        /// Tasks are weak keys, so a tag disappears when its task is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Tag> s_tags =
            new ConditionalWeakTable<object, Tag>();

        private sealed class Tag { public ScopeKind Kind; public bool FishExempt; }

        public static void Mark(object task, ScopeKind kind, bool fishExempt = false)
        {
            if (task == null) return;
            // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key;
            // marking a task again overwrites its tag.
            s_tags.Remove(task);
            s_tags.Add(task, new Tag { Kind = kind, FishExempt = fishExempt });
        }

        public static bool IsFishExempt(object task)
        {
            Tag t;
            return task != null && s_tags.TryGetValue(task, out t) && t.FishExempt;
        }

        public static bool TryGet(object task, out ScopeKind kind)
        {
            kind = ScopeKind.None;
            Tag t;
            if (task == null || !s_tags.TryGetValue(task, out t)) return false;
            kind = t.Kind;
            return true;
        }
    }

    // ---------------------------------------------------------------- chest map

    internal static class ChestMap
    {
        private static readonly ConditionalWeakTable<Inventory, Container> s_map =
            new ConditionalWeakTable<Inventory, Container>();

        public static void Register(Container c)
        {
            var inv = c != null ? c.GetInventory() : null;
            if (inv == null) return;
            // Same Remove-then-Add pattern: a container that wakes again replaces its earlier
            // entry instead of throwing.
            s_map.Remove(inv);
            s_map.Add(inv, c);
        }

        public static bool IsSettlementChest(Inventory inv)
        {
            if (inv == null) return false;
            Container c;
            // A chest counts only if it was registered, its Container still passes Unity's null
            // check, and the add-on classes it as storage.
            return s_map.TryGetValue(inv, out c) && c != null && VikingsForHire.IsStorageChest(c);
        }
    }
}
