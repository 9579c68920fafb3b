/*
 * Draws an in-game settings window with Unity's IMGUI for every loaded BepInEx plugin that the
 * Plugin filter accepts, and edits their ConfigEntryBase values in place. Toggle opens the window
 * and queues a mod refresh. OnGUI applies queued selection and search changes only on the Layout
 * event, then DrawWindow renders the mod list on the left and one mod, search hits or update
 * findings on the right, with DrawEntry picking a widget for each setting type. Static state
 * (IsOpen, the entry being captured, a suppress frame) is shared with Harmony patches that free
 * the cursor and stop player, controller and game-menu input while the window is open. Closing
 * saves any config file that does not save on each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ModMenu
{
    /// <summary>
    /// One window listing the settings of every Brilezos mod that is loaded.
    /// </summary>
    internal class ConfigMenu : MonoBehaviour
    {
        /// <summary>
        /// Fixed id for GUILayout.Window; it must stay the same from frame to frame so IMGUI keeps
        /// treating the window as one window.
        /// </summary>
        private const int WindowId = 1397574990;

        // ---- shared state ----------------------------------------------------

        internal static bool IsOpen { get; private set; }

        private static ConfigEntryBase _capturing;   // entry currently listening for a key press
        /// <summary>
        /// Set when the menu opens, so the next Layout pass rebuilds the mod list and picks up
        /// plugins loaded since the last refresh.
        /// </summary>
        private static bool _refreshRequested;
        /// <summary>
        /// Starts at -1 so that neither blocking property is true before anything has closed,
        /// because frameCount is never negative.
        /// </summary>
        private static int _suppressFrame = -1;

        // ---- input blocking ----------------------------------------------------

        // The frame in which the menu closed or a key capture ended is remembered, so the key that
        // did it is not also seen by the game in that same frame.
        internal static bool IsCapturingKey
        {
            // Stays true through the whole frame in which a capture ended, so the key that
            // finished the capture is still reported as being captured during that frame.
            get { return _capturing != null || Time.frameCount <= _suppressFrame; }
        }

        internal static bool BlockGameMenu
        {
            // The game menu is blocked while the window is open and also during its closing frame,
            // so an Escape that closes this window does not also open the game's own menu.
            get { return IsOpen || Time.frameCount <= _suppressFrame; }
        }

        internal void Toggle()
        {
            // Close runs before SaveUnsaved, so IsOpen is already false and the suppress frame is
            // stamped even if a save fails.
            if (IsOpen)
            {
                Close();
                SaveUnsaved();
                return;
            }

            IsOpen = true;
            // Opening forces a mod-list rebuild on the next Layout event and asks the update
            // checker for a fresh scan.
            _refreshRequested = true;
            UpdateChecker.RequestScan();
        }

        /// <summary>
        /// Closing also drops any key capture in progress and records the current frame, which
        /// keeps BlockGameMenu and IsCapturingKey true until that frame ends.
        /// </summary>
        private static void Close()
        {
            IsOpen = false;
            _capturing = null;
            _suppressFrame = Time.frameCount;
        }

        // Keeps the cursor free while the menu is open.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapturePatch
        {
            /// <summary>
            /// Runs after the camera's own cursor handling, so each frame this unlocks and shows
            /// the cursor again whenever the camera has locked it.
            /// </summary>
            private static void Postfix()
            {
                if (!IsOpen) return;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerTakeInputPatch
        {
            private static void Postfix(ref bool __result)
            {
                // Forcing a false result stops the player from taking movement or action input
                // while the window is open.
                if (IsOpen) __result = false;
            }
        }

        // The controller's TakeInput is gated too, where it exists and returns bool.
        [HarmonyPatch]
        private static class ControllerTakeInputPatch
        {
            private static MethodBase TargetMethod()
            {
                // AccessTools.Method returns null when PlayerController has no TakeInput, and
                // Prepare checks for that.
                return AccessTools.Method(typeof(PlayerController), "TakeInput");
            }

            private static bool Prepare()
            {
                var m = TargetMethod() as MethodInfo;
                // When Prepare returns false, Harmony skips this patch, so a missing method or a
                // method that does not return bool never gets a bool postfix.
                return m != null && m.ReturnType == typeof(bool);
            }

            private static void Postfix(ref bool __result)
            {
                if (IsOpen) __result = false;
            }
        }

        // The game's menu does not react while this menu is open or a key capture just ended.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class MenuPatch
        {
            private static bool Prefix()
            {
                // A Harmony prefix that returns false skips the original Menu.Update for that
                // frame.
                return !BlockGameMenu;
            }
        }

        private void Update()
        {
            // Does nothing while closed or before the game's input system exists.
            if (!IsOpen || ZInput.instance == null) return;

            // While a key is being captured, Escape cancels the capture inside UpdateKeyCapture;
            // returning here keeps that same Escape press from also closing the window.
            if (_capturing != null)
            {
                UpdateKeyCapture();
                return;
            }

            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                Close();
                SaveUnsaved();
            }
        }

        private void OnGUI()
        {
            // Only the toast is drawn while the window is closed.
            if (!IsOpen)
            {
                DrawToast();
                return;
            }

            // Every state change that alters which controls exist is applied only on Layout, so
            // the Layout and Repaint passes of one frame draw the same controls. Otherwise
            // GUILayout reports a mismatch between the two passes.
            if (Event.current.type == EventType.Layout)
            {
                // _pendingSelect is a queued action: -1 means none, -2 means rebuild the list, -3
                // means show updates, and 0 or more selects that mod index. The list is also
                // rebuilt when it is empty or when the window has just opened.
                if (_mods.Count == 0 || _pendingSelect == -2 || _refreshRequested)
                    RefreshMods();

                _refreshRequested = false;
                if (_pendingSelect >= 0)
                {
                    _selected = _pendingSelect;
                    _showUpdates = false;
                    _entryScroll = Vector2.zero;
                }
                if (_pendingSelect == -3)
                {
                    _showUpdates = true;
                    _entryScroll = Vector2.zero;
                }
                // The queued action is consumed, and the search text typed since the last Layout
                // becomes the active filter.
                _pendingSelect = -1;
                _search = _searchInput.Trim();
            }

            BuildStyles();

            float scale = Plugin.UiScale.Value;
            // Scales all GUI drawing, so w and h below are in scaled units. With a scale of 2 on a
            // 1920-wide screen, w is 960 and the window width is min(860, 940) = 860.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            float w = Screen.width / scale;
            float h = Screen.height / scale;

            // The window is limited to 860 by 640 and shrinks so that it keeps a 10-unit margin on
            // each side of smaller screens.
            _rect.width = Mathf.Min(860f, w - 20f);
            _rect.height = Mathf.Min(640f, h - 20f);
            // The window is centered only once, on first display; after that the dragged position
            // is kept and only clamped.
            if (!_centered)
            {
                _rect.x = (w - _rect.width) / 2f;
                _rect.y = (h - _rect.height) / 2f;
                _centered = true;
            }

            _rect = GUILayout.Window(WindowId, _rect, DrawWindow, "IxdaZo  (" + Plugin.MenuKey.Value + " to close)", _window);
            // After a drag, the window is clamped so it stays fully inside the scaled screen.
            _rect.x = Mathf.Clamp(_rect.x, 0f, w - _rect.width);
            _rect.y = Mathf.Clamp(_rect.y, 0f, h - _rect.height);
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();

            // Left: mod list, search box and updates entry.
            GUILayout.BeginVertical(GUILayout.Width(210));
            GUILayout.Label("Search all mods", _label);
            _searchInput = GUILayout.TextField(_searchInput);
            GUILayout.Space(6);

            int updates = UpdateChecker.Findings.Count;
            string updatesLabel = updates > 0 ? "<b><color=#7ad1ff>Updates (" + updates + ")</color></b>" : "Updates <size=11><color=#a89a86>(up to date)</color></size>";
            // The Updates button is highlighted only while it is the active view and no search is
            // running.
            if (GUILayout.Button(updatesLabel, _showUpdates && _search.Length == 0 ? _modButtonSelected : _modButton))
            {
                // Clicks only queue a change for the next Layout event. Clearing the search box
                // makes the chosen view appear in place of search results.
                _pendingSelect = -3;
                _searchInput = "";
            }
            GUILayout.Space(4);

            _listScroll = GUILayout.BeginScrollView(_listScroll);
            for (int i = 0; i < _mods.Count; i++)
            {
                // A mod button is highlighted only when it is selected and neither the updates
                // view nor a search is showing.
                var style = i == _selected && !_showUpdates && _search.Length == 0 ? _modButtonSelected : _modButton;
                var finding = UpdateChecker.For(_mods[i].Guid);
                // A mod with an update finding gets a "restart" or "update" tag, depending on
                // NeedsRestart.
                string tag = finding == null ? "" : finding.NeedsRestart ? "  <color=#7ad1ff>restart</color>" : "  <color=#7ad1ff>update</color>";
                if (GUILayout.Button(_mods[i].Title + "\n<size=11><color=#a89a86>v" + _mods[i].Version + "</color>" + tag + "</size>", style))
                {
                    _pendingSelect = i;
                    _searchInput = "";
                }
            }
            // The label appears only when the list is empty.
            if (_mods.Count == 0)
                GUILayout.Label("No Brilezos mods found.", _label);
            GUILayout.EndScrollView();

            if (GUILayout.Button("Refresh list"))
                _pendingSelect = -2;
            GUILayout.EndVertical();

            GUILayout.Space(8);

            // Right: settings of the selected mod, or search results across all of them.
            GUILayout.BeginVertical();
            _entryScroll = GUILayout.BeginScrollView(_entryScroll);
            // Search results take priority over the updates view, which takes priority over the
            // selected mod. The bounds check covers a selection that is out of range after a
            // refresh.
            if (_search.Length > 0)
                DrawSearchResults();
            else if (_showUpdates)
                DrawUpdates();
            else if (_selected < _mods.Count)
                DrawMod(_mods[_selected]);
            GUILayout.EndScrollView();

            // Tooltip line.
            GUILayout.Label(_tooltip, _tip, GUILayout.Height(44));

            // Footer: reset + close.
            GUILayout.BeginHorizontal();
            // The footer's reset control is shown only while a single mod's settings are on
            // screen.
            if (_search.Length == 0 && !_showUpdates && _selected < _mods.Count)
            {
                var mod = _mods[_selected];
                // Reset needs two clicks: the first opens a 3-second window of real time, and a
                // second click inside that window resets the mod.
                bool confirming = Time.realtimeSinceStartup < _confirmResetUntil;
                if (GUILayout.Button(confirming ? "Click again to reset " + mod.Title : "Reset this mod to defaults", GUILayout.Width(280)))
                {
                    if (confirming)
                    {
                        // Every listed entry of the mod is set back to its default, including
                        // entries in sections that are not on screen.
                        foreach (var section in mod.Sections)
                            foreach (var entry in section.Value)
                                entry.BoxedValue = entry.DefaultValue;
                        // Cached text for number and generic fields is dropped so those fields
                        // show the reset values.
                        _textBuffers.Clear();
                        _confirmResetUntil = 0f;
                    }
                    else
                        _confirmResetUntil = Time.realtimeSinceStartup + 3f;
                }
                GUILayout.Label("<size=11><color=#a89a86>Saved to BepInEx/config/" + mod.Guid + ".cfg</color></size>", _label);
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(90)))
            {
                Close();
                SaveUnsaved();
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // GUI.tooltip holds the hovered control's tooltip only during Repaint, so it is stored
            // here and shown in the tooltip line on the next frame.
            if (Event.current.type == EventType.Repaint)
                _tooltip = GUI.tooltip;

            // The drag area is a 24-unit strip across the top of the window, with a width large
            // enough to cover any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        // ---- drawing ------------------------------------------------------------

        private void DrawMod(ModInfo mod)
        {
            GUILayout.Label(mod.Title, _modHeader);
            // Each section gets a header without its numeric prefix, followed by its entries in
            // their stored order.
            foreach (var section in mod.Sections)
            {
                GUILayout.Label(PrettySection(section.Key), _header);
                foreach (var entry in section.Value)
                    DrawEntry(entry);
                GUILayout.Space(6);
            }
        }

        private void DrawUpdates()
        {
            GUILayout.Label("Updates", _modHeader);
            if (UpdateChecker.Findings.Count == 0)
                GUILayout.Label("All your Brilezos mods are up to date.", _label);

            // Each finding is shown as a title and a wrapped message.
            foreach (var finding in UpdateChecker.Findings)
            {
                GUILayout.Label(finding.Title, _header);
                GUILayout.Label(finding.Message, _wrap);
                GUILayout.Space(4);
            }

            GUILayout.Space(10);
            // The note names the configured mods folder, or says there is none when the setting is
            // blank. The interval is printed with no decimals.
            GUILayout.Label("<size=11><color=#a89a86>Checks your Gale profile and " +
                (string.IsNullOrWhiteSpace(Plugin.ModsFolder.Value) ? "no mods folder" : Plugin.ModsFolder.Value) +
                " every " + Plugin.CheckMinutes.Value.ToString("0") +
                " min. New Brilezos mods are added to this menu automatically once Valheim loads them.</color></size>", _wrap);

            // The button asks the update checker for a scan; its results show through Findings on
            // later frames.
            if (GUILayout.Button("Check now", GUILayout.Width(120)))
                UpdateChecker.RequestScan();
        }

        // A brief message shown while the menu is closed, until the update checker's toast expires.
        private void DrawToast()
        {
            // Nothing is drawn when there is no toast text or its end time has passed.
            if (string.IsNullOrEmpty(UpdateChecker.ToastText) || Time.realtimeSinceStartup > UpdateChecker.ToastUntil)
                return;

            // Styles may not exist yet if the window has never been opened.
            BuildStyles();
            float scale = Plugin.UiScale.Value;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            float w = Screen.width / scale;

            float width = 520f;
            // The toast is a 520-wide box centered horizontally, 40 units below the top edge in
            // scaled coordinates.
            GUI.Box(new Rect((w - width) / 2f, 40f, width, 34f), UpdateChecker.ToastText, _toast);
        }

        private void DrawSearchResults()
        {
            bool any = false;
            foreach (var mod in _mods)
            {
                // Entries from every section of a mod that pass Matches are collected, and a mod
                // with no hits is skipped without a header.
                var hits = mod.Sections.SelectMany(s => s.Value).Where(Matches).ToList();
                if (hits.Count == 0) continue;
                any = true;
                GUILayout.Label(mod.Title, _modHeader);
                foreach (var entry in hits)
                    DrawEntry(entry);
                GUILayout.Space(6);
            }
            // any stays false only when no mod had a hit.
            if (!any)
                GUILayout.Label("Nothing matches \"" + _search + "\".", _label);
        }

        private bool Matches(ConfigEntryBase entry)
        {
            // The search checks the raw key, the spaced-out key, the section name and the
            // description, so "max hp" finds the key MaxHP through its spaced form "Max HP".
            return Contains(entry.Definition.Key) || Contains(PrettyKey(entry.Definition.Key)) ||
                   Contains(entry.Definition.Section) || Contains(entry.Description?.Description);
        }

        private bool Contains(string text)
        {
            // The search is a case-insensitive substring test. Null text never matches.
            return text != null && text.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- setting widgets ------------------------------------------------------

        private void DrawEntry(ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            GUILayout.BeginHorizontal();

            // The description becomes the label's tooltip, which feeds the tooltip line at the
            // bottom of the window.
            GUILayout.Label(new GUIContent(PrettyKey(entry.Definition.Key), entry.Description?.Description ?? ""), _label, GUILayout.Width(220));

            // The order of these checks decides the widget. An acceptable-values list wins over
            // the plain enum cycle. Flags enums fall through to the generic text field, because
            // they are neither numeric nor string.
            Array acceptable = GetAcceptableList(entry);
            if (type == typeof(bool))
                DrawBool(entry);
            else if (type == typeof(KeyCode) || type == typeof(KeyboardShortcut))
                DrawKey(entry);
            else if (acceptable != null)
                DrawCycle(entry, acceptable);
            else if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), false))
                DrawCycle(entry, Enum.GetValues(type));
            else if (IsNumeric(type))
                DrawNumber(entry);
            else if (type == typeof(string))
                DrawString(entry);
            else
                DrawGeneric(entry);

            bool wasEnabled = GUI.enabled;
            // Reset is greyed out while the value equals its default; static Equals compares the
            // boxed values. GUI.enabled is restored afterwards so the following controls are not
            // affected.
            GUI.enabled = !Equals(entry.BoxedValue, entry.DefaultValue);
            if (GUILayout.Button(new GUIContent("Reset", "Default: " + entry.DefaultValue), GUILayout.Width(52)))
            {
                entry.BoxedValue = entry.DefaultValue;
                // The cached text is removed so a number or generic field shows the default value
                // again.
                _textBuffers.Remove(entry);
            }
            GUI.enabled = wasEnabled;

            GUILayout.EndHorizontal();
        }

        private static void DrawBool(ConfigEntryBase entry)
        {
            bool value = (bool)entry.BoxedValue;
            bool newValue = GUILayout.Toggle(value, value ? " On" : " Off");
            GUILayout.FlexibleSpace();
            // The value is written only on a change, because each BoxedValue write counts as a
            // setting change.
            if (newValue != value)
                entry.BoxedValue = newValue;
        }

        private static void DrawCycle(ConfigEntryBase entry, Array values)
        {
            // IndexOf returns -1 when the current value is not in the list. Then "<" jumps to the
            // last item and ">" to the first, since (-1 + 1) % n is 0. With 3 items at index 0,
            // "<" gives index 2 and ">" gives index 1.
            int index = Array.IndexOf(values, entry.BoxedValue);
            if (GUILayout.Button("<", GUILayout.Width(28)) && values.Length > 0)
                entry.BoxedValue = values.GetValue(index <= 0 ? values.Length - 1 : index - 1);
            GUILayout.Box(entry.BoxedValue?.ToString() ?? "", GUILayout.ExpandWidth(true));
            if (GUILayout.Button(">", GUILayout.Width(28)) && values.Length > 0)
                entry.BoxedValue = values.GetValue((index + 1) % values.Length);
        }

        private void DrawKey(ConfigEntryBase entry)
        {
            string label = _capturing == entry ? "<color=#ffd27a>Press a key...  (Esc cancels)</color>" : entry.BoxedValue.ToString();
            if (GUILayout.Button(label, GUILayout.ExpandWidth(true)))
            {
                // Clicking starts capture for this entry. Keyboard focus is cleared so the next
                // key press is not typed into a text field.
                _capturing = entry;
                GUIUtility.keyboardControl = 0;
            }
            if (GUILayout.Button("Clear", GUILayout.Width(52)))
            {
                // Clear writes the empty value that matches the setting type and ends any capture
                // in progress.
                entry.BoxedValue = entry.SettingType == typeof(KeyCode) ? (object)KeyCode.None : KeyboardShortcut.Empty;
                _capturing = null;
            }
        }

        private void DrawNumber(ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            // Every numeric type except float, double and decimal is treated as an integer.
            bool integer = type != typeof(float) && type != typeof(double) && type != typeof(decimal);
            double value = Convert.ToDouble(entry.BoxedValue, CultureInfo.InvariantCulture);

            if (TryGetRange(entry, out double min, out double max))
            {
                // The slider works in float. A change counts only when it goes beyond float
                // tolerance, so the slider does not rewrite the value on every frame.
                float slider = GUILayout.HorizontalSlider((float)value, (float)min, (float)max, GUILayout.ExpandWidth(true));
                if (!Mathf.Approximately(slider, (float)value))
                {
                    // Floating values are rounded to the precision that Decimals picks for the
                    // range. For example, a 0 to 10 range rounds to 2 decimals.
                    double rounded = integer ? Math.Round(slider) : Math.Round(slider, Decimals(max - min));
                    SetNumber(entry, rounded);
                    // The cached text is dropped so the text field shows the value set by the
                    // slider.
                    _textBuffers.Remove(entry);
                }
            }
            else
            {
                GUILayout.FlexibleSpace();
            }

            // Each entry gets its own control name, so focus can be tracked for each field.
            string controlName = "num" + entry.GetHashCode();
            // While the field has focus, the cached text is kept, so partial input such as "1." or
            // "-" survives until it parses. When the field loses focus, the text is rebuilt from
            // the stored value.
            if (GUI.GetNameOfFocusedControl() != controlName || !_textBuffers.ContainsKey(entry))
                _textBuffers[entry] = FormatNumber(entry.BoxedValue);
            GUI.SetNextControlName(controlName);
            string text = GUILayout.TextField(_textBuffers[entry], GUILayout.Width(80));
            if (text != _textBuffers[entry])
            {
                _textBuffers[entry] = text;
                // A comma is read as a decimal point, so "0,5" parses as 0.5. Text that does not
                // parse stays in the field and leaves the value unchanged.
                if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    SetNumber(entry, parsed);
            }
        }

        private static void DrawString(ConfigEntryBase entry)
        {
            // A null string is shown as empty, and the value is written only when the text
            // changes.
            string current = (string)entry.BoxedValue ?? "";
            string text = GUILayout.TextField(current, GUILayout.ExpandWidth(true));
            if (text != current)
                entry.BoxedValue = text;
        }

        private void DrawGeneric(ConfigEntryBase entry)
        {
            string controlName = "gen" + entry.GetHashCode();
            // This uses the same focus rule as the number field, but the text is the value's
            // serialized config form.
            if (GUI.GetNameOfFocusedControl() != controlName || !_textBuffers.ContainsKey(entry))
                _textBuffers[entry] = entry.GetSerializedValue();
            GUI.SetNextControlName(controlName);

            string text = GUILayout.TextField(_textBuffers[entry], GUILayout.ExpandWidth(true));
            if (text == _textBuffers[entry]) return;
            _textBuffers[entry] = text;

            try
            {
                // Types that TomlTypeConverter cannot convert are never assigned. Text that fails
                // to convert is ignored, and the field keeps the typed text while the old value
                // stays.
                if (TomlTypeConverter.CanConvert(entry.SettingType))
                    entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
            }
            catch { }
        }

        // ---- key capture ------------------------------------------------------------

        private static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        /// <summary>
        /// Built lazily on the first capture and then reused.
        /// </summary>
        private static KeyCode[] _bindableKeys;

        private static void UpdateKeyCapture()
        {
            if (_bindableKeys == null)
                _bindableKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
                    .Where(k => k != KeyCode.None && k != KeyCode.Mouse0 && k != KeyCode.Mouse1 && k < KeyCode.JoystickButton0).Distinct().ToArray();

            // Escape always cancels and never binds. The frame is stamped so the same Escape does
            // not reach the game menu.
            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                _capturing = null;
                _suppressFrame = Time.frameCount;
                return;
            }

            bool shortcut = _capturing.SettingType == typeof(KeyboardShortcut);
            foreach (var key in _bindableKeys)
            {
                if (!ZInput.GetKeyDown(key, false)) continue;
                // For shortcuts, pressing a modifier alone does not finish the capture, so the
                // user can hold Ctrl and then press the main key. A plain KeyCode setting can bind
                // a modifier itself.
                if (shortcut && Modifiers.Contains(key)) continue;

                if (shortcut)
                {
                    // Every modifier held at the moment the main key goes down becomes part of the
                    // shortcut.
                    KeyCode[] held = Modifiers.Where(m => ZInput.GetKey(m, false)).ToArray();
                    _capturing.BoxedValue = new KeyboardShortcut(key, held);
                }
                else
                    _capturing.BoxedValue = key;

                // Capture ends after the first key that qualifies, and the frame is stamped so
                // that key press does not act in the game.
                _capturing = null;
                _suppressFrame = Time.frameCount;
                return;
            }
        }

        // ---- mod discovery ------------------------------------------------------------

        private class ModInfo
        {
            /// <summary>
            /// Plugin GUID; it is also used to restore the selection across refreshes and to name
            /// the config file shown in the footer.
            /// </summary>
            public string Guid;
            public string Title;
            public string Version;
            public ConfigFile Config;
            /// <summary>
            /// Sections are kept as an ordered list of name and entries instead of a dictionary, so
            /// they can be sorted.
            /// </summary>
            public List<KeyValuePair<string, List<ConfigEntryBase>>> Sections;
        }

        /// <summary>
        /// Rebuilt only by RefreshMods, which runs during a Layout event.
        /// </summary>
        private List<ModInfo> _mods = new List<ModInfo>();
        /// <summary>
        /// A queued change that OnGUI applies on the next Layout event; see the values read there.
        /// </summary>
        private int _pendingSelect = -1;
        private string _searchInput = "";
        /// <summary>
        /// _searchInput tracks the text box on every event, while _search only picks up that text
        /// on Layout and drives what is drawn.
        /// </summary>
        private string _search = "";
        private Rect _rect = new Rect(0, 0, 860, 640);
        private string _tooltip = "";
        /// <summary>
        /// Text being edited in number and generic fields, keyed by entry. Removing an entry's text
        /// makes its field reformat from the stored value.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _textBuffers = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Index into _mods; it can be out of range after a refresh, which is why drawing code
        /// checks it against the count.
        /// </summary>
        private int _selected;
        private bool _showUpdates;
        private Vector2 _listScroll;
        private Vector2 _entryScroll;
        private bool _centered;
        /// <summary>
        /// Real time until which the next reset click is accepted as a confirmation; 0 means there
        /// is no pending confirmation.
        /// </summary>
        private float _confirmResetUntil;

        private void RefreshMods()
        {
            // The selected mod is remembered by GUID, because its index may change after the list
            // is rebuilt and sorted.
            string selectedGuid = _selected < _mods.Count ? _mods[_selected].Guid : null;
            _mods = new List<ModInfo>();
            _textBuffers.Clear();

            foreach (var info in Chainloader.PluginInfos.Values)
            {
                // Only plugins with a live instance that pass the Plugin filter are listed.
                if (info?.Instance == null || !Plugin.IsBrilezoMod(info)) continue;

                string guid = info.Metadata.GUID;
                string title = info.Metadata.Name ?? guid;

                var sections = new List<KeyValuePair<string, List<ConfigEntryBase>>>();
                // A ConfigFile enumerates definition and entry pairs. Entries are grouped by
                // section name, and a new group is created on the first entry of each section.
                foreach (var pair in info.Instance.Config)
                {
                    if (!IsBrowsable(pair.Value)) continue;
                    var list = sections.FirstOrDefault(s => s.Key == pair.Key.Section).Value;
                    if (list == null)
                    {
                        list = new List<ConfigEntryBase>();
                        sections.Add(new KeyValuePair<string, List<ConfigEntryBase>>(pair.Key.Section, list));
                    }
                    list.Add(pair.Value);
                }
                // A mod with no browsable settings is left out of the list.
                if (sections.Count == 0) continue;

                // Sections are sorted by name, so numbered ones ("1 - General", ...) come in order.
                sections.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                _mods.Add(new ModInfo
                {
                    Guid = guid,
                    Title = Regex.Replace(title, @"^Brilezos?\s*", "", RegexOptions.IgnoreCase),
                    Version = info.Metadata.Version.ToString(),
                    Config = info.Instance.Config,
                    Sections = sections
                });
            }

            // OrderBy on a bool puts false first, so "brilezos.configs" always sorts last. The rest
            // sort by title, ignoring case.
            _mods = _mods.OrderBy(m => m.Guid == "brilezos.configs").ThenBy(m => m.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // When the old mod is gone or nothing was selected, FindIndex returns -1 and the
            // selection falls back to the first mod.
            _selected = Math.Max(0, _mods.FindIndex(m => m.Guid == selectedGuid));
        }

        // Settings whose ConfigurationManagerAttributes set Browsable to false stay hidden.
        private static bool IsBrowsable(ConfigEntryBase entry)
        {
            var tags = entry.Description?.Tags;
            if (tags == null) return true;
            foreach (var tag in tags)
            {
                // The tag is matched by type name, not by type, so any class with that name
                // counts. Its Browsable field is read through reflection, and only a bool false
                // hides the entry.
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;
                var field = tag.GetType().GetField("Browsable");
                if (field != null && field.GetValue(tag) is bool browsable && !browsable)
                    return false;
            }
            return true;
        }

        private void SaveUnsaved()
        {
            // A config that saves on each set is already written. The others are written here when
            // the window closes.
            foreach (var mod in _mods)
                if (!mod.Config.SaveOnConfigSet)
                    mod.Config.Save();
        }

        // ---- helpers ----------------------------------------------------------------

        private static bool IsNumeric(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) ||
                   t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) ||
                   t == typeof(ushort) || t == typeof(sbyte) || t == typeof(decimal);
        }

        private static void SetNumber(ConfigEntryBase entry, double value)
        {
            try
            {
                // ChangeType converts to the exact setting type. An out-of-range value, such as
                // 300 for a byte, throws OverflowException, which is swallowed, so the stored
                // value stays unchanged.
                entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            }
            catch (OverflowException) { }
        }

        private static string FormatNumber(object value)
        {
            // Floats and doubles show at most three decimals without trailing zeros: 1.23456
            // becomes "1.235" and 2.0 becomes "2". Other types use invariant formatting.
            if (value is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("0.###", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int Decimals(double span)
        {
            // The slider is treated as having about 200 steps. For a span of 10, the step is 0.05,
            // -log10 of that is 1.30, and the ceiling gives 2 decimals. A span of 1000 gives 0
            // decimals, and very small spans are capped at 4.
            double step = span / 200.0;
            if (step <= 0) return 2;
            return Mathf.Clamp(Mathf.CeilToInt(-(float)Math.Log10(step)), 0, 4);
        }

        private static bool TryGetRange(ConfigEntryBase entry, out double min, out double max)
        {
            min = max = 0;
            object acceptable = entry.Description?.AcceptableValues;
            // Only AcceptableValueRange of any T is accepted. Its bounds are read through
            // reflection because T is not known here.
            if (acceptable == null || !acceptable.GetType().IsGenericType ||
                acceptable.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueRange<>))
                return false;

            min = Convert.ToDouble(acceptable.GetType().GetProperty("MinValue").GetValue(acceptable, null), CultureInfo.InvariantCulture);
            max = Convert.ToDouble(acceptable.GetType().GetProperty("MaxValue").GetValue(acceptable, null), CultureInfo.InvariantCulture);
            // A range whose maximum is not above its minimum is reported as no range, and no
            // slider is drawn for it.
            return max > min;
        }

        private static Array GetAcceptableList(ConfigEntryBase entry)
        {
            object acceptable = entry.Description?.AcceptableValues;
            // Only AcceptableValueList of any T is accepted. Its AcceptableValues array comes back
            // as an untyped Array.
            if (acceptable == null || !acceptable.GetType().IsGenericType ||
                acceptable.GetType().GetGenericTypeDefinition() != typeof(AcceptableValueList<>))
                return null;
            var property = acceptable.GetType().GetProperty("AcceptableValues", BindingFlags.Public | BindingFlags.Instance);
            return property?.GetValue(acceptable, null) as Array;
        }

        private static string PrettySection(string section)
        {
            // A leading number and dash is removed from the section name, so "1 - General" becomes
            // "General".
            return Regex.Replace(section, @"^\s*\d+\s*-\s*", "");
        }

        private static string PrettyKey(string key)
        {
            // Spaces are inserted at case changes: "MaxHPRegen" becomes "Max HP Regen". The first
            // rule splits a lowercase letter or digit from a capital, and the second splits the
            // last capital of an acronym from a capitalized word.
            return Regex.Replace(key, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        private void BuildStyles()
        {
            // Styles are built once, on the first OnGUI call, because GUI.skin is only available
            // inside OnGUI. _window being null means nothing has been built yet.
            if (_window != null) return;

            _window = new GUIStyle(GUI.skin.window) { richText = true, fontSize = 15, padding = new RectOffset(12, 12, 28, 10) };
            var backdrop = SolidTexture(new Color(0.11f, 0.09f, 0.07f, 0.97f));
            _window.normal.background = backdrop;
            _window.onNormal.background = backdrop;
            _window.normal.textColor = _window.onNormal.textColor = new Color(1f, 0.82f, 0.48f);

            _label = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = false };
            _wrap = new GUIStyle(_label) { wordWrap = true };
            _toast = new GUIStyle(GUI.skin.box) { richText = true, alignment = TextAnchor.MiddleCenter, fontSize = 14 };
            _toast.normal.background = SolidTexture(new Color(0.11f, 0.09f, 0.07f, 0.92f));
            _toast.normal.textColor = new Color(1f, 0.82f, 0.48f);
            _header = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, fontSize = 14 };
            _header.normal.textColor = new Color(1f, 0.82f, 0.48f);
            _modHeader = new GUIStyle(_header) { fontSize = 18 };
            _modHeader.normal.textColor = Color.white;
            _tip = new GUIStyle(GUI.skin.box) { wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft, fontSize = 12 };
            _tip.normal.textColor = new Color(0.85f, 0.8f, 0.72f);

            // The selected mod button copies the normal style and replaces its normal and hover
            // backgrounds with a solid highlight.
            _modButton = new GUIStyle(GUI.skin.button) { richText = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 6, 6, 6) };
            _modButtonSelected = new GUIStyle(_modButton);
            var selectedTexture = SolidTexture(new Color(0.55f, 0.38f, 0.12f, 1f));
            _modButtonSelected.normal.background = selectedTexture;
            _modButtonSelected.hover.background = selectedTexture;
            _modButtonSelected.normal.textColor = _modButtonSelected.hover.textColor = Color.white;
        }

        private static Texture2D SolidTexture(Color color)
        {
            // HideAndDontSave keeps Unity from unloading or saving the texture, so the styles keep
            // their backgrounds.
            var texture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private GUIStyle _window, _header, _modHeader, _label, _wrap, _tip, _toast, _modButton, _modButtonSelected;
    }
}
