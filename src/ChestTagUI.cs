/*
 * Harmony hooks on the container's hover text and interact send a modifier-held use of a storage
 * chest into a small IMGUI picker, and other hooks stop the game from taking input or locking the
 * cursor while it is open. All state is static: Open stores the target and its current tag, and
 * Tick and Draw run each frame, closing the window on distance, right-click or Escape. A button
 * click calls Apply, which writes the tag through ChestTagging, shows the outcome on the HUD and
 * closes. Close adds a short input delay before the game reads input again.
 */
using UnityEngine;

namespace BrireNo
{
    /// <summary>
    /// Holding the configured modifier while using a chest opens a small "Tag Chest" picker instead of the chest.
    /// One click writes the chest's tag so the chest is sorted by the chosen category, or clears a manual tag back
    /// to automatic. The window stays open until a choice is made, the player walks away, or Escape/right-click is
    /// pressed.
    /// </summary>
    internal static class ChestTagUI
    {
        /// <summary>
        /// Distance in world units from the local player to the chest beyond which Tick closes the
        /// picker.
        /// </summary>
        public const float MaxDistance = 6f;

        /// <summary>
        /// Fixed window id passed to GUILayout.Window; it has to stay the same every frame so IMGUI
        /// keeps treating it as one window.
        /// </summary>
        private const int WindowId = 1598837332;
        /// <summary>
        /// The chest being tagged; non-null means the picker is open, which IsOpen and every hook
        /// rely on.
        /// </summary>
        private static Container s_target;
        /// <summary>
        /// Tag read when the picker opened; TagButton compares against it to highlight the active
        /// choice, and the header shows its friendly name.
        /// </summary>
        private static string s_current = "";
        /// <summary>
        /// Window rectangle kept across frames so a drag persists; only its position changes after
        /// creation.
        /// </summary>
        private static Rect s_rect = new Rect(0, 0, 420, 330);
        /// <summary>
        /// Reset by Open so each newly opened picker is centred once, then stays wherever the
        /// player drags it.
        /// </summary>
        private static bool s_centered;

        /// <summary>
        /// Reflection handles filled lazily by Init; either may stay null, and callers then skip
        /// that check.
        /// </summary>
        static System.Reflection.MethodInfo s_isStorage, s_checkAccess;
        static bool s_init;

        public static bool IsOpen => s_target != null;

        /// <summary>
        /// Falls back to the name of LeftAlt when the modifier setting does not exist, so the hover
        /// hint always names a key.
        /// </summary>
        public static string KeyName() => Cfg.ChestTagModifier == null ? KeyCode.LeftAlt.ToString() : Cfg.ChestTagModifier.Value.ToString();

        public static string HoverSuffix(string tag, string keyName, string useKey)
        {
            string tagLine = ChestTagging.HoverLine(tag);
            // Each part starts with a newline so it lands below the vanilla hover text, e.g. the
            // hint reads "[LeftAlt + E] Tag Chest"; the tag line is left out when ChestTagging
            // returns null for it.
            return (tagLine != null ? "\n" + tagLine : "") + "\n[<color=yellow><b>" + keyName + " + " + useKey + "</b></color>] Tag Chest";
        }

        static void Init()
        {
            // s_init is set before the lookups, so a method that is not found stays null and is
            // never searched for again.
            if (s_init) return;
            s_init = true;
            // IsStorageChest is only looked up when VikingsForHire.VikingNpc is available; otherwise the
            // component test in IsTaggable decides.
            s_isStorage = VikingsForHire.VikingNpc != null
                ? HarmonyLib.AccessTools.Method(VikingsForHire.VikingNpc, "IsStorageChest", new[] { typeof(Container) }) : null;
            s_checkAccess = HarmonyLib.AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        }

        public static bool IsTaggable(Container c)
        {
            // A null chest, or one whose network view is missing or invalid, is never taggable.
            if (c == null) return false;
            var nview = ChestTagging.NView(c);
            if (nview == null || !nview.IsValid()) return false;
            Init();
            if (s_isStorage != null)
            {
                // When the reflected check succeeds its answer is final; an exception from it
                // drops to the component test rather than failing the hover or interact.
                try { return (bool)s_isStorage.Invoke(null, new object[] { c }); }
                catch { /* fall back below */ }
            }
            // Fallback rule: a placed piece that has an inventory, excluding tombstones and
            // anything under a cart or ship.
            return c.GetComponent<Piece>() != null && c.GetInventory() != null
                && c.GetComponent<TombStone>() == null && c.GetComponentInParent<Vagon>() == null
                && c.GetComponentInParent<Ship>() == null;
        }

        internal static void GetHoverText_Postfix(Container __instance, ref string __result)
        {
            // Empty hover text is left empty, so a chest that shows nothing keeps showing nothing.
            if (!ChestTagging.Active || string.IsNullOrEmpty(__result)) return;
            try
            {
                if (!IsTaggable(__instance)) return;
                // Uses the localized Use key name when localization is loaded, otherwise "E".
                string use = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "E";
                __result += HoverSuffix(ChestTagging.TagOf(__instance), KeyName(), use);
            }
            catch (System.Exception e) { Log.Debug("tag-hover", () => "Chest hover: " + e.Message); }
        }

        /// <summary>Modifier+Use on a taggable chest opens the picker instead. Everything else (no modifier held,
        /// not the local player, not taggable, or the feature off) falls through to the original.</summary>
        internal static bool Interact_Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Harmony prefix convention: returning true runs the original Interact, returning
            // false skips it and __result becomes its return value.
            if (!ChestTagging.Active || hold || Cfg.ChestTagModifier == null) return true;
            // Any exception in here hands control back to vanilla, so the chest still opens
            // normally.
            try
            {
                var player = character as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                if (!Input.GetKey(Cfg.ChestTagModifier.Value)) return true;
                if (!IsTaggable(__instance)) return true;
                // Respect the vanilla container guards before tagging someone else's chest.
                if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                {
                    __result = true; // vanilla Interact returns true after the guard-stone message
                    return false;
                }
                Init();
                // The local profile's player id, or 0 without a game instance, is what the
                // container's access check is given.
                long uid = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
                // When CheckAccess could not be resolved this check is skipped and the picker
                // opens; a denial shows the vanilla can't-open message and still reports the
                // interaction as handled.
                if (s_checkAccess != null && !(bool)s_checkAccess.Invoke(__instance, new object[] { uid }))
                {
                    character.Message(MessageHud.MessageType.Center, "$msg_cantopen", 0, null);
                    __result = true;
                    return false;
                }
                Open(__instance);
                __result = true;
                return false;
            }
            catch (System.Exception e) { Log.Debug("tag-interact", () => "Chest tag interact: " + e.Message); return true; }
        }

        /// <summary>
        /// Calling this on another chest simply retargets the window; the tag is cached here and
        /// not re-read while the picker is open.
        /// </summary>
        public static void Open(Container c)
        {
            s_target = c;
            s_current = ChestTagging.TagOf(c);
            s_centered = false;
        }

        public static void Close()
        {
            // Returning early when already closed means the input delay is only applied on a real
            // close.
            if (!IsOpen) return;
            s_target = null;
            // Small pause so the close click/key can't feed straight back into the game.
            try { PlayerController.SetTakeInputDelay(0.25f); } catch { /* input delay is best effort */ }
        }

        static void Apply(string tag)
        {
            string message, error;
            // TryWrite gives success or an error text; on success the HUD shows ChestTagging's
            // toast for the tag, otherwise the error.
            message = ChestTagging.TryWrite(s_target, tag, out error)
                ? ChestTagging.Toast(tag) : error;
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message); } catch { /* HUD may be gone */ }
            // The window closes after a failed write as well, so a retry needs a fresh
            // modifier+use.
            Close();
        }

        static void FreeCursor()
        {
            // Reapplied from Tick, Draw and the mouse-capture postfix on every frame the window is
            // open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static void Tick()
        {
            if (!IsOpen) return;
            // Closes when tagging is switched off, the local player is gone, the player is more
            // than MaxDistance (6) away, or the right mouse button goes down.
            if (!ChestTagging.Active || s_target == null || Player.m_localPlayer == null
                || Vector3.Distance(Player.m_localPlayer.transform.position, s_target.transform.position) > MaxDistance
                || Input.GetMouseButtonDown(1)) // right-click closes, like vanilla containers
            {
                Close();
                return;
            }
            FreeCursor();
        }

        internal static void Draw()
        {
            if (!IsOpen) return;
            // Escape is caught as an IMGUI key event and consumed with Use so later OnGUI code
            // does not act on the same press.
            if (Event.current != null && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Close();
                Event.current.Use();
                return;
            }
            FreeCursor();
            // Centres from the current screen size, e.g. 1920x1080 puts the 420x330 window at
            // (750, 375).
            if (!s_centered)
            {
                s_rect.x = (Screen.width - s_rect.width) / 2f;
                s_rect.y = (Screen.height - s_rect.height) / 2f;
                s_centered = true;
            }
            // GUILayout.Window returns the rect after any drag, so storing it keeps the window
            // where the player moved it.
            s_rect = GUILayout.Window(WindowId, s_rect, DrawWindow, "Tag Chest");
        }

        static bool TagButton(string label, string tag)
        {
            // Highlight the button whose tag exactly matches the chest's current tag.
            var previous = GUI.backgroundColor;
            // The candidate tag is normalized first so it is compared in the same form as the
            // cached current tag.
            if (ChestTagging.Normalize(tag) == s_current) GUI.backgroundColor = new Color(1f, 0.82f, 0.3f);
            bool clicked = GUILayout.Button(label, GUILayout.Height(30f), GUILayout.MinWidth(190f));
            // Restoring the colour keeps the tint on this one button only.
            GUI.backgroundColor = previous;
            return clicked;
        }

        static void DrawWindow(int id)
        {
            GUILayout.Label("Current: " + ChestTagging.FriendlyName(s_current));

            GUILayout.BeginHorizontal();
            // An empty tag is the clear choice; Dump is written as a literal tag.
            if (TagButton("Clear (Auto)", "")) { Apply(""); return; }
            if (TagButton("Dump Chest", "Dump")) { Apply("Dump"); return; }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            var order = ChestTagging.PickerOrder;
            // Category buttons go two per row; with five categories the rows hold indices 0-1, 2-3
            // and 4, and the Min keeps the last row inside the array.
            for (int i = 0; i < order.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 2, order.Length); j++)
                {
                    // The entry's ToString is the tag text written to the chest, while Friendly
                    // supplies the button label.
                    string tag = order[j].ToString();
                    if (TagButton(ChestTagging.Friendly(order[j]), tag)) { Apply(tag); return; }
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(4f);
            GUILayout.Label("<size=11>Esc or right-click to close</size>");
            // DragWindow with no rect lets the whole window be dragged; it comes after the buttons
            // so they still receive their clicks.
            GUI.DragWindow();
        }

        internal static void TakeInput_Postfix(ref bool __result)
        {
            // Makes the game's take-input check report false while the picker is open.
            if (IsOpen) __result = false;
        }

        internal static bool MenuUpdate_Prefix()
        {
            // Escape is checked through both ZInput and raw Input; closing and returning false
            // skips the menu update so the menu does not also react to that press.
            if (IsOpen && (ZInput.GetKeyDown(KeyCode.Escape, true) || Input.GetKeyDown(KeyCode.Escape)))
            {
                Close();
                return false;
            }
            return true;
        }

        internal static void UpdateMouseCapture_Postfix()
        {
            // Runs after the game's cursor capture so the picker's free cursor has the last word.
            if (IsOpen) FreeCursor();
        }
    }
}
