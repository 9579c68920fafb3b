/*
 * Drives the menu end to end through the World base class. Each test presses keys or clicks,
 * hovers, types or slides on controls found by their shown text. It then checks the last frame's
 * screen text, the game's status line, the bound config values or the written .cfg files. Every
 * test starts from a fresh game folder with TestMod, ZetaMod, HiddenMod and OtherMod loaded.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ModMenu.Tests
{
    public class MenuTests : World
    {
        private const string Open = "cursor free, player input off, controller input off, game menu closed";
        private const string Closed = "cursor locked, player input on, controller input on, game menu closed";

        // ---- start, open and close ---------------------------------------------------

        [Fact]
        public void StartWritesTheSettingsAndF1OpensTheMenu()
        {
            // The start in the World constructor has already written brilezos.configs.cfg with
            // these defaults, before any key is pressed.
            foreach (string line in new[] { "MenuKey = F1", "UiScale = 1", "ModsFolder = ", "CheckMinutes = 10" })
                Assert.Contains(line, ConfigText("brilezos.configs"));
            Assert.DoesNotContain("(F1 to close)", Shown);
            Key(KeyCode.F1);
            Assert.Contains("(F1 to close)", Shown);
        }

        [Fact]
        public void EachWayOfClosingWritesUnsavedConfigs()
        {
            var ways = new Action[] { () => Key(KeyCode.F1), () => Key(KeyCode.Escape), () => Act("click", "(Close)") };
            for (int i = 0; i < ways.Length; i++)
            {
                Key(KeyCode.F1);
                // TestMod turns SaveOnConfigSet off, so this set stays in memory. Giving Level a
                // distinct value on each pass (10, 11, 12) shows that this way of closing, and not
                // an earlier pass, wrote the file.
                Entry("Level").BoxedValue = (byte)(10 + i);
                Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "brilezos.testmod.cfg")) && ConfigText("brilezos.testmod").Contains("Level = " + (10 + i)));
                ways[i]();
                Assert.DoesNotContain("to close)", Shown);
                Assert.Contains("Level = " + (10 + i), ConfigText("brilezos.testmod"));
                Assert.False(Menu.Open);
            }
        }

        [Fact]
        public void OpenMenuFreesTheCursorAndHoldsThePlayersInput()
        {
            Assert.Equal(Closed, GameHost.Status());
            Key(KeyCode.F1);
            Assert.Equal(Open, GameHost.Status());
            Key(KeyCode.F1);
            Assert.Equal(Closed, GameHost.Status());
        }

        // ---- the mod list ---------------------------------------------------------------

        [Fact]
        public void ListsBrowsableBrilezosModsByTitleWithTheirOwnLast()
        {
            Key(KeyCode.F1);
            // Titles are expected without their Brilezos or Brilezo prefix and with the version,
            // and the menu's own entry, Configs, after the others.
            int test = Shown.IndexOf("(Test Mod  v2.1.0)"), zeta = Shown.IndexOf("(Zeta  v0.3.0)"), own = Shown.IndexOf("(Configs  v1.0.0)");
            Assert.True(test > 0 && test < zeta && zeta < own, Shown);
            // HiddenMod binds only a non-browsable setting and OtherMod's GUID lacks the brilezos
            // prefix; neither may appear.
            Assert.DoesNotContain("Hidden", Shown);
            Assert.DoesNotContain("Other", Shown);

            // Loaded after the open: shown after Refresh list, or the next open.
            WriteMod(Paths.PluginPath, "brilezos.alpha", "Brilezos Alpha", "1.0.0");
            Chainloader.Load();
            Frame();
            Assert.DoesNotContain("Alpha", Shown);
            Act("click", "(Refresh list)");
            Assert.True(Shown.IndexOf("(Alpha  v1.0.0)") is int alpha && alpha > 0 && alpha < Shown.IndexOf("(Test Mod"), Shown);
            WriteMod(Paths.PluginPath, "brilezos.beta", "Brilezos Beta", "1.0.0");
            Chainloader.Load();
            Key(KeyCode.F1);
            Key(KeyCode.F1);
            Assert.Contains("(Beta  v1.0.0)", Shown);

            // With no plug-ins loaded at all, not even the menu's own, the rebuilt list shows its
            // empty message.
            Chainloader.PluginInfos.Clear();
            Act("click", "(Refresh list)");
            Assert.Contains("No Brilezos mods found.", Shown);
        }

        [Fact]
        public void ModShowsSectionsInOrderWithSpacedKeysAndTooltips()
        {
            Key(KeyCode.F1);
            // The sections are bound in the order Combat, General, Keys, but they are expected in
            // the order of their number prefixes, which the screen leaves out.
            int general = Shown.IndexOf(" General\n"), combat = Shown.IndexOf(" Combat\n"), keys = Shown.IndexOf(" Keys\n");
            Assert.True(general > 0 && general < combat && combat < keys, Shown);
            Assert.DoesNotContain("1 - General", Shown);
            // Secret is bound with Browsable = false, and MaxHPRegen's description must appear
            // only once its label is hovered.
            Assert.DoesNotContain("Secret", Shown);
            Assert.DoesNotContain("Health regained", Shown);
            Act("hover", "Max HP Regen");
            Assert.Contains("Health regained per second.", Shown);
        }

        // ---- editing settings -------------------------------------------------------------

        [Fact]
        public void BoolToggles()
        {
            Key(KeyCode.F1);
            // Offset 1 is the control just after the label, here the check box; Enabled starts
            // true.
            Act("click", "Enabled", 1);
            Assert.Equal(false, Entry("Enabled").BoxedValue);
            Assert.Contains("[ ] Off", Shown);
        }

        [Fact]
        public void EnumsAndListedValuesCycleBothWaysAndFlagsTakeText()
        {
            Key(KeyCode.F1);
            // Worked trace: offset 3 steps forward and offset 1 steps back, both wrapping. Mode
            // goes Mid, High, Low, then back to High; Size goes M, S, L, then forward to S.
            Act("click", "Mode", 3);
            Act("click", "Mode", 3);
            Assert.Equal(Mode.Low, Entry("Mode").BoxedValue);
            Act("click", "Mode", 1);
            Assert.Equal(Mode.High, Entry("Mode").BoxedValue);
            Act("click", "Size", 1);
            Act("click", "Size", 1);
            Assert.Equal("L", Entry("Size").BoxedValue);
            Act("click", "Size", 3);
            Assert.Equal("S", Entry("Size").BoxedValue);
            Act("type", "Parts", 1, "Head, Legs");
            Assert.Equal(Parts.Head | Parts.Legs, Entry("Parts").BoxedValue);
        }

        [Fact]
        public void NumbersTakeTheSliderAndTheTextBox()
        {
            Key(KeyCode.F1);
            // Expected: the slider gives 0.12 for 0.12345 and 43 for 42.6 on an int. The text box
            // reads 0,5 as 0.5 and keeps 0.5 on abc while still showing the text. It leaves byte
            // Level at 3 for 300, which a byte can't hold, and the 0 to 100 range turns 500 into
            // 100.
            Act("slide", "Speed", 1, "0.12345");
            Assert.Equal(0.12f, Entry("Speed").BoxedValue);
            Act("slide", "Max HP Regen", 1, "42.6");
            Assert.Equal(43, Entry("MaxHPRegen").BoxedValue);
            Act("type", "Speed", 2, "0,5");
            Assert.Equal(0.5f, Entry("Speed").BoxedValue);
            Act("type", "Speed", 2, "abc");
            Assert.Equal(0.5f, Entry("Speed").BoxedValue);
            Assert.Contains("[abc]", Shown);
            Act("type", "Level", 1, "300");
            Assert.Equal((byte)3, Entry("Level").BoxedValue);
            Act("type", "Max HP Regen", 2, "500");
            Assert.Equal(100, Entry("MaxHPRegen").BoxedValue);
        }

        [Fact]
        public void StringsAndTimeSpansTakeText()
        {
            Key(KeyCode.F1);
            Act("type", "Name", 1, "Alice");
            Assert.Equal("Alice", Entry("Name").BoxedValue);
            Act("type", "Delay", 1, "00:05:00");
            Assert.Equal(TimeSpan.FromMinutes(5), Entry("Delay").BoxedValue);
            // Text that doesn't parse as a TimeSpan leaves the five minutes in place.
            Act("type", "Delay", 1, "abc");
            Assert.Equal(TimeSpan.FromMinutes(5), Entry("Delay").BoxedValue);
        }

        [Fact]
        public void KeyCaptureBindsCancelsAndClears()
        {
            Key(KeyCode.F1);
            // The menu key itself is bound, not acted on.
            Act("click", "Hotkey", 1);
            Assert.Contains("Press a key", Shown);
            Key(KeyCode.F1);
            Assert.Equal(KeyCode.F1, Entry("Hotkey").BoxedValue);
            Act("click", "Combo", 1);
            // LeftControl held with F5 becomes a shortcut whose text puts the modifier first.
            Key(KeyCode.F5, KeyCode.LeftControl);
            Assert.Equal(new KeyboardShortcut(KeyCode.F5, KeyCode.LeftControl), Entry("Combo").BoxedValue);
            Assert.Contains("(LeftControl + F5)", Shown);

            Act("click", "Hotkey", 1);
            // Escape during a capture cancels it: Hotkey keeps F1 and the menu stays open.
            Key(KeyCode.Escape);
            Assert.Equal(KeyCode.F1, Entry("Hotkey").BoxedValue);
            Assert.Equal(Open, GameHost.Status());
            Act("click", "Combo", 2);
            Assert.Equal(KeyboardShortcut.Empty, Entry("Combo").BoxedValue);
        }

        [Fact]
        public void ResetIsGreyedAtTheDefaultAndResetsOneSetting()
        {
            Key(KeyCode.F1);
            // A leading ~ on (Reset) is how the screen shows it while Level is still at its
            // default of 3.
            Assert.StartsWith("~(Reset)", Shown.Substring(Shown.IndexOf("#" + Find("Level", 2) + " ") + 4));
            Act("type", "Level", 1, "7");
            Act("click", "Level", 2);
            Assert.Equal((byte)3, Entry("Level").BoxedValue);
            Assert.Contains("[3]", Shown);
        }

        [Fact]
        public void ResettingAModTakesASecondClickWithinThreeSeconds()
        {
            Key(KeyCode.F1);
            // The control number is found once and reused, so the second click reaches the same
            // control after the button's text changes to ask for confirmation.
            string reset = "click " + Find("(Reset this mod");
            Entry("Level").BoxedValue = (byte)7;
            Frame(reset);
            Assert.Equal((byte)7, Entry("Level").BoxedValue);
            Assert.Contains("(Click again to reset Test Mod)", Shown);
            Frame(reset);
            Assert.Equal((byte)3, Entry("Level").BoxedValue);

            Entry("Level").BoxedValue = (byte)7;
            Frame(reset);
            // 3.5 seconds is past the three-second window, so the later click counts as a first
            // click again and only asks for confirmation.
            Time.realtimeSinceStartup += 3.5f;
            Frame(reset);
            Assert.Equal((byte)7, Entry("Level").BoxedValue);
            Assert.Contains("(Click again", Shown);
        }

        // ---- search -------------------------------------------------------------------------

        [Fact]
        public void SearchMatchesKeySpacedKeySectionAndDescription()
        {
            Key(KeyCode.F1);
            // Each search must match Max HP Regen case-insensitively, through its key, spaced
            // label, section or description, and must leave out Enabled.
            foreach (string search in new[] { "MAXHP", "max hp", "comBAT", "regained per" })
            {
                Act("type", "Search all mods", 1, search);
                Assert.Contains("Max HP Regen", Shown);
                Assert.DoesNotContain("Enabled", Shown);
            }
            // The only settings carrying the word hidden are non-browsable, so the empty message
            // is expected.
            Act("type", "Search all mods", 1, "hidden");
            Assert.Contains("Nothing matches \"hidden\".", Shown);
        }

        // ---- updates -------------------------------------------------------------------------

        [Fact]
        public void UpdatesViewListsFindingsAndCheckNowFindsMore()
        {
            string mods = Path.Combine(Folder, "mods");
            // The menu's own ModsFolder setting points the scan at a second folder, apart from the
            // plug-in folder.
            Entry("ModsFolder", "brilezos.configs").BoxedValue = mods;
            // A newer Test Mod in the plug-in folder (the Gale profile, in the messages) calls for
            // a restart. A newer Zeta found only in the mods folder calls for an update.
            WriteMod(Paths.PluginPath, "brilezos.testmod", "Brilezos Test Mod", "2.2.0");
            WriteMod(mods, "brilezos.zeta", "Brilezo Zeta", "0.4.0");
            Key(KeyCode.F1);
            Assert.Contains("(Test Mod  v2.1.0  restart)", Shown);
            Assert.Contains("(Zeta  v0.3.0  update)", Shown);
            Act("click", "(Updates (2))");
            Assert.Contains("v2.2.0 is in your Gale profile; v2.1.0 is running. Restart Valheim to load it.", Shown);
            Assert.Contains("v0.4.0 is in " + mods + "; v0.3.0 is running. Add it to your Gale profile.", Shown);

            WriteMod(Paths.PluginPath, "brilezos.new", "Brilezos New", "1.0.0");
            Act("click", "(Check now)");
            Assert.Contains("(Updates (3))", Shown);
            Assert.Contains("v1.0.0 is in your Gale profile; none is running.", Shown);
        }

        [Fact]
        public void ScanPassesOverUnreadableDllsAndAMissingModsFolder()
        {
            Entry("ModsFolder", "brilezos.configs").BoxedValue = Path.Combine(Folder, "missing");
            Directory.CreateDirectory(Paths.PluginPath);
            // Neither a DLL that isn't an assembly nor a missing mods folder may stop the scan.
            // Zeta at 0.3.0 equals the running version, so no update is found.
            File.WriteAllText(Path.Combine(Paths.PluginPath, "broken.dll"), "not an assembly");
            WriteMod(Paths.PluginPath, "brilezos.zeta", "Brilezo Zeta", "0.3.0");
            Key(KeyCode.F1);
            Act("click", "(Updates");
            Assert.Contains("All your Brilezos mods are up to date.", Shown);
        }

        [Fact]
        public void ToastShowsWhileClosedUntilItsTime()
        {
            WriteMod(Paths.PluginPath, "brilezos.testmod", "Brilezos Test Mod", "2.2.0");
            Key(KeyCode.F1);
            // While the menu is open the toast stays hidden; it is expected once the menu closes,
            // and gone nine seconds later.
            Assert.DoesNotContain("update found", Shown);
            Key(KeyCode.F1);
            Assert.Contains("|1 Brilezos mod update found. Press F1 to see.|", Shown);
            Time.realtimeSinceStartup += 9f;
            Assert.Equal("", Frame());
        }

        [Fact]
        public void ScanComesAgainAfterCheckMinutes()
        {
            WriteMod(Paths.PluginPath, "brilezos.testmod", "Brilezos Test Mod", "2.2.0");
            // CheckMinutes defaults to 10, so 599 seconds after the start is still before the next
            // scan and 601 seconds is past it.
            Time.realtimeSinceStartup += 599f;
            Assert.Equal("", Frame());
            Time.realtimeSinceStartup += 2f;
            Assert.Contains("update found", Frame());
        }

        // ---- scale and the menu's own settings --------------------------------------------------

        [Fact]
        public void ScaledWindowStaysWithinTheScreenWhenDragged()
        {
            Entry("UiScale", "brilezos.configs").BoxedValue = 1.5f;
            UnityEngine.Screen.width = 800;
            UnityEngine.Screen.height = 600;
            Key(KeyCode.F1);
            // Worked numbers: multiplied by 1.5, the size 513.3333 x 380 covers 770 x 570 of the
            // 800 x 600 screen, and the position 10, 10 covers 15, 15.
            Assert.Contains("at 10, 10  size 513.3333 x 380  scale 1.5", Shown);
            Frame("drag 5 -3");
            Assert.Contains("at 15, 7  size", Shown);
            // A far drag stops at 20, 20. Times 1.5 that is 30, and 30 plus 770 or 570 meets the
            // screen's right and bottom edges exactly.
            Frame("drag 1000 1000");
            Assert.Contains("at 20, 20  size", Shown);
        }

        [Fact]
        public void OwnSettingsComeLastAndANewMenuKeyTakesEffect()
        {
            Key(KeyCode.F1);
            Assert.True(Shown.IndexOf("(Configs  v1.0.0)") > Shown.IndexOf("(Zeta"), Shown);
            Act("click", "(Configs");
            Act("click", "Menu Key", 1);
            // The captured F2 becomes the menu key at once: F1 no longer closes the menu, F2 does,
            // and the file keeps F2.
            Key(KeyCode.F2);
            Assert.Contains("(F2 to close)", Shown);
            Key(KeyCode.F1);
            Assert.Contains("(F2 to close)", Shown);
            Key(KeyCode.F2);
            Assert.Equal(Closed, GameHost.Status());
            Assert.Contains("MenuKey = F2", ConfigText("brilezos.configs"));
        }
    }
}
