/*
 * Exercises the chest tag picker and the banner resource-limit menu through the calls the game
 * makes: a chest's hover text and Interact, simulated frames, recorded GUI draws and button
 * presses, and dialog option clicks. Every test except the last two builds a fresh World. Small
 * helpers read the tag stored on a chest's ZDO, fetch the last HUD message, register a local
 * player, and open the picker by holding LeftAlt around Interact. The last two tests check the
 * pure rules directly, with no world: tag names, hover lines, junk labels, cap text and limit
 * steps.
 */
using System.Linq;
using UnityEngine;
using ValheimNpc;
using Xunit;
using static BrireNo.Tests.World;

namespace BrireNo.Tests
{
    /// <summary>Jobs 14 and 17: the Chest Tag Picker and the banner menu, from the game's own calls.</summary>
    public class ChestTagBannerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so Host.Ensure runs before every test.
        /// </summary>
        public ChestTagBannerTests() { Host.Ensure(); }

        /// <summary>
        /// The tag is read from the chest's ZDO under ChestTagging.Key, with "" as the default, so
        /// an untagged chest and a cleared tag both compare as "".
        /// </summary>
        static string Tag(Container c) => c.GetComponent<ZNetView>().GetZDO().GetString(ChestTagging.Key, "");
        /// <summary>
        /// Last() throws on an empty list, so call this only after a test step is known to have
        /// shown a message.
        /// </summary>
        static string LastMessage() => MessageHud.instance.m_shown.Last();

        /// <summary>
        /// Makes a player and stores it in Player.m_localPlayer, so any code that reads the local
        /// player sees this one.
        /// </summary>
        static Player Local(World w)
        {
            var player = w.Make<Player>("player", 3f);
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// LeftAlt is held only for the one Interact call, so a later plain Interact in the same
        /// test opens the chest instead of the picker; the call must return true.
        /// </summary>
        static void OpenPicker(Container chest, Player player)
        {
            Input.Held.Add(KeyCode.LeftAlt);
            Assert.True(chest.Interact(player, false, false));
            Input.Held.Remove(KeyCode.LeftAlt);
        }

        [Fact]
        public void ModifierAndUseOpensThePickerAndAClickTagsTheChest()
        {
            using var w = new World();
            var player = Local(w);
            var controller = w.Make<PlayerController>("controller", 0f);
            w.Make<GameCamera>("camera", 0f);
            // The hover text of an untagged chest ends with the LeftAlt + E prompt that matches
            // the key held in OpenPicker.
            Assert.EndsWith("\n[<color=yellow><b>LeftAlt + E</b></color>] Tag Chest", w.Chest1.GetHoverText());

            OpenPicker(w.Chest1, player);
            // Opening the picker does not put the chest in use.
            Assert.False(w.Chest1.IsInUse());
            // The window is drawn during a frame, so GUI.Drawn stays empty until Frame.Run.
            Frame.Run();
            var buttons = GUI.Drawn.Where(d => d.StartsWith("Button:")).ToList();
            Assert.Equal("Window:Tag Chest", GUI.Drawn[0]);
            // The picker draws twelve buttons, with Clear (Auto) first and Dump Chest second.
            Assert.Equal((12, "Button:Clear (Auto)", "Button:Dump Chest"), (buttons.Count, buttons[0], buttons[1]));
            // While the picker is open, neither the player nor the controller takes input, and the
            // cursor is unlocked and visible.
            Assert.False(player.TakeInput() || controller.TakeInput());
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

            // The press takes effect on the next frame: the label "Wood & Fuel" is stored as the
            // tag "WoodFuel", a message is shown and the picker closes.
            GUI.Press("Wood & Fuel");
            Frame.Run();
            Assert.Equal("WoodFuel", Tag(w.Chest1));
            Assert.Equal("Chest tagged: Wood & Fuel", LastMessage());
            Assert.False(ChestTagUI.IsOpen);
            Assert.Contains("\n<color=#ffd070>[Wood & Fuel]</color>\n", w.Chest1.GetHoverText());

            OpenPicker(w.Chest1, player);
            GUI.Press("Clear (Auto)");
            Frame.Run();
            Assert.Equal("", Tag(w.Chest1));

            // A plain Interact opens the chest itself, so it is in use; a tag picked after that is
            // refused with a message and the stored tag stays "".
            Assert.True(w.Chest1.Interact(player, false, false));
            Assert.True(w.Chest1.IsInUse());
            OpenPicker(w.Chest1, player);
            GUI.Press("Seeds");
            Frame.Run();
            Assert.Equal(("", "Someone is using this chest - close it first."), (Tag(w.Chest1), LastMessage()));
        }

        [Fact]
        public void EscapeRightClickOrWalkingAwayClosesThePicker()
        {
            using var w = new World();
            var player = Local(w);
            OpenPicker(w.Chest2, player);
            // Escape arrives as a KeyDown event during a 0.1 s frame.
            Frame.Run(0.1f, new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape });
            Assert.False(ChestTagUI.IsOpen);
            OpenPicker(w.Chest2, player);
            // Mouse button 1 (right click) is the second way to close the picker.
            Input.MousePressed.Add(1);
            Frame.Run();
            Assert.False(ChestTagUI.IsOpen);
            OpenPicker(w.Chest2, player);
            // Moving the player 11 units along x from w.At closes the picker on the next frame.
            player.transform.position = new Vector3(w.At.x + 11f, 0f, 0f);
            Frame.Run();
            Assert.False(ChestTagUI.IsOpen);
        }

        [Fact]
        public void WardsAndAccessKeepThePickerShut()
        {
            using var w = new World();
            var player = Local(w);
            // A private chest whose creator is 99 makes the picker refuse with "You can't open
            // this".
            w.Chest1.m_private = true;
            w.Chest1.m_creator = 99;
            OpenPicker(w.Chest1, player);
            Assert.Equal((false, "You can't open this"), (ChestTagUI.IsOpen, LastMessage()));
            // With a ward in the world, Chest2 ends up neither picked nor opened.
            w.Make<PrivateArea>("ward", 0f);
            OpenPicker(w.Chest2, player);
            Assert.False(ChestTagUI.IsOpen || w.Chest2.IsInUse());
        }

        [Fact]
        public void BannerMenuHidesJunkLabelsRowsAndStepsTheLimit()
        {
            using var w = new World();
            // The Tick after stocking 30 Wood brings that count into the banner menu.
            Put(w.Chest1.GetInventory(), "Wood", 30);
            Tick();
            // A filter of "Nothing" gives no rows; "Wood" gives a row with the stored count, the
            // global max and a min equal to the 30 in storage.
            SettlementResourceLimits.Open(w.Banner, null, 0, "Nothing");
            Assert.Empty(VikingDialog.Options);
            SettlementResourceLimits.Open(w.Banner, null, 0, "Wood");
            Assert.Contains("Wood — 30 / Global max 1000 (min 30)", VikingDialog.Options.Select(o => o.Label));

            // The edit page lists six step buttons, a Use global option showing the global value,
            // then Save and Back.
            SettlementResourceLimits.Edit(w.Banner, null, "Wood", "$item_wood", 0, "Wood");
            Assert.EndsWith("\nIn force: Global max 1000 (min 30)   ·   Global: min 30, max 1000", VikingDialog.Body);
            Assert.Equal(new[] { "−100", "−50", "−10", "+10", "+50", "+100", "Use global (1000)", "Save", "Back" }, VikingDialog.Options.Select(o => o.Label));
            // Stepping +50 from the global 1000 stores a banner limit of 1050, and the body then
            // names the banner as the limit in force.
            VikingDialog.Click("+50");
            Assert.Equal(1050, SettlementResourceLimits.Limit(w.BannerZdo, "Wood"));
            Assert.Contains("\nIn force: Banner 1050 (min 30)", VikingDialog.Body);
            // Use global stores 0 under LimitKey + "Wood", and Limit then falls back to the global
            // 1000.
            VikingDialog.Click("Use global (1000)");
            Assert.Equal(1000, SettlementResourceLimits.Limit(w.BannerZdo, "Wood"));
            Assert.Equal(0, w.BannerZdo.GetInt(SettlementBanner.LimitKey + "Wood"));

            // With CleanerBannerMenu off, the same edit page offers only Save and Back.
            using var off = Host.Set(Cfg.CleanerBannerMenu, false);
            SettlementResourceLimits.Edit(w.Banner, null, "Wood", "$item_wood", 0, "Wood");
            Assert.Equal(new[] { "Save", "Back" }, VikingDialog.Options.Select(o => o.Label));
        }

        [Fact]
        public void TagNamesAndHoverLines()
        {
            // Normalize trims the input and ignores case for known tag names; "clear" and unknown
            // names such as "Seedz" both give "".
            Assert.Equal("Seeds", ChestTagging.Normalize(" seeds "));
            Assert.Equal("Dump", ChestTagging.Normalize("DUMP"));
            Assert.Equal("", ChestTagging.Normalize("clear"));
            Assert.Equal("", ChestTagging.Normalize("Seedz"));
            // FriendlyName maps a tag, in any case, to its label, and maps null to "Auto";
            // HoverLine returns null for Auto and a coloured bracketed label for other tags.
            Assert.Equal("Wood & Fuel", ChestTagging.FriendlyName("woodfuel"));
            Assert.Equal("Dump Chest", ChestTagging.FriendlyName("Dump"));
            Assert.Equal("Auto", ChestTagging.FriendlyName(null));
            Assert.Null(ChestTagging.HoverLine("Auto"));
            Assert.Equal("<color=#ff8844>[Dump Chest]</color>", ChestTagging.HoverLine("dump"));
        }

        [Fact]
        public void MenuRules()
        {
            // IsJunk is true when the first argument is empty, when the label equals the key, or
            // when the label is the key without "$" inside brackets.
            Assert.True(BannerMenu.IsJunk("$item_foo", "[item_foo]"));
            Assert.True(BannerMenu.IsJunk("", "Wood"));
            Assert.True(BannerMenu.IsJunk("$item_foo", "$item_foo"));
            Assert.False(BannerMenu.IsJunk("$item_wood", "Wood"));
            // FormatCap: a first argument of 30 gives "Banner 30"; with the first argument 0, a
            // third argument of 200 gives "Global max 200", and a third argument of 0 with a
            // second of 5 gives "Unlimited (min 5)".
            Assert.Equal("Unlimited (min 5)", BannerMenu.FormatCap(0, 5, 0, ""));
            Assert.Equal("Banner 30", BannerMenu.FormatCap(30, 0, 200, "x"));
            Assert.Equal("Global max 200", BannerMenu.FormatCap(0, 0, 200, "x"));
            // StepValue: a current value of 0 starts from the global 200, so -50 gives 150; 30 -
            // 50 stops at 0; 49990 + 100 is capped at 50000.
            Assert.Equal(150, BannerMenu.StepValue(0, 200, -50));
            Assert.Equal(0, BannerMenu.StepValue(30, 200, -50));
            Assert.Equal(50000, BannerMenu.StepValue(49990, 0, 100));
        }
    }
}
