using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ModMenu
{
    /// <summary>
    /// The plug-in that BepInEx loads: it binds the menu's own settings, patches the game and
    /// adds the menu.
    /// </summary>
    [BepInPlugin("brilezos.configs", "Brilezos Configs", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<string> ModsFolder;
        internal static ConfigEntry<float> CheckMinutes;

        private ConfigMenu _menu;

        private void Awake()
        {
            // Numbered sections, so the menu lists General before Updates.
            MenuKey = Config.Bind("1 - General", "MenuKey", KeyCode.F1, "Key that opens and closes this menu.");
            UiScale = Config.Bind("1 - General", "UiScale", 1f, new ConfigDescription("Size of the menu on screen.", new AcceptableValueRange<float>(0.5f, 2f)));
            ModsFolder = Config.Bind("2 - Updates", "ModsFolder", "", "A folder checked for newer Brilezos mods; empty for none.");
            CheckMinutes = Config.Bind("2 - Updates", "CheckMinutes", 10f, new ConfigDescription("Minutes between update checks.", new AcceptableValueRange<float>(1f, 60f)));

            new Harmony("brilezos.configs").PatchAll(typeof(Plugin).Assembly);
            _menu = gameObject.AddComponent<ConfigMenu>();
            // The first scan runs at start.
            UpdateChecker.RequestScan();
        }

        private void Update()
        {
            UpdateChecker.Update();
            // A key being bound, or the key that just ended a capture, is not the menu key.
            if (ZInput.instance == null || ConfigMenu.IsCapturingKey) return;
            if (ZInput.GetKeyDown(MenuKey.Value, false))
                _menu.Toggle();
        }

        internal static bool IsBrilezoMod(PluginInfo info)
        {
            return info.Metadata.GUID.StartsWith("brilezos.", StringComparison.OrdinalIgnoreCase);
        }
    }
}
