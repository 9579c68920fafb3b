// Stand-in for the Unity engine's frame loop and IMGUI. It draws nothing: each frame's Repaint is
// written out as text, a line a control, the controls numbered in the order drawn, and the host
// acts on one control by its number. The example and the tests both drive the plug-in through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static string Focus;      // name of the text field that has keyboard focus
        internal static string NextName;   // set by GUI.SetNextControlName, taken by the next control

        private static string[] _action;   // verb, control number, rest
        private static int _hover;
        private static int _number;
        private static bool _dragged;
        private static readonly Stack<List<object>> _groups = new Stack<List<object>>();
        private static readonly HashSet<List<object>> _rows = new HashSet<List<object>>();

        // Drops every component, as a new scene would; the tests start each world with it.
        public static void Reset()
        {
            Live.Clear();
            Focus = null;
            _hover = 0;
        }

        // One frame: Update, then LateUpdate, on the live components, then OnGUI for Layout, for
        // the host's action ("click N", "type N TEXT", "slide N VALUE", "hover N", "drag DX DY")
        // when there is one, and for Repaint. Returns the Repaint as text.
        public static string Frame(string action = null)
        {
            Time.frameCount++;
            var live = Live.ToArray();
            foreach (var component in live)
                Call(component, "Update");
            foreach (var component in live)
                Call(component, "LateUpdate");

            Gui(live, EventType.Layout);
            if (!string.IsNullOrEmpty(action))
            {
                _action = action.Split(new[] { ' ' }, 3);
                _hover = _action[0] == "hover" ? int.Parse(_action[1]) : 0;
                Gui(live, _action[0] == "type" ? EventType.KeyDown : EventType.MouseDown);
                _action = null;
            }
            return string.Join("\n", Lines(Gui(live, EventType.Repaint)));
        }

        internal static void Call(MonoBehaviour component, string method)
        {
            var m = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(component, null);
        }

        private static List<object> Gui(MonoBehaviour[] live, EventType type)
        {
            Event.current = new Event { type = type };
            GUI.tooltip = "";
            _number = 0;
            _groups.Clear();
            _rows.Clear();
            var root = new List<object>();
            _groups.Push(root);
            foreach (var component in live)
            {
                GUI.enabled = true;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, 1));
                Call(component, "OnGUI");
            }
            return root;
        }

        // A vertical group gives a line for each of its controls, a horizontal one puts its
        // controls on one line; groups inside either follow as blocks of their own.
        private static List<string> Lines(List<object> group)
        {
            var lines = new List<string>();
            string row = null;
            foreach (var item in group)
            {
                var inner = item as List<object>;
                if (inner == null && _rows.Contains(group))
                {
                    row = row == null ? (string)item : row + "  " + item;
                    continue;
                }
                if (row != null)
                    lines.Add(row);
                row = null;
                if (inner == null)
                    lines.Add((string)item);
                else
                    lines.AddRange(Lines(inner));
            }
            if (row != null)
                lines.Add(row);
            return lines;
        }

        internal static void Begin(bool horizontal)
        {
            var group = new List<object>();
            _groups.Peek().Add(group);
            _groups.Push(group);
            if (horizontal)
                _rows.Add(group);
        }

        internal static void End()
        {
            _groups.Pop();
        }

        // Numbers the next control and writes it out in Repaint, rich-text tags removed. Returns
        // the host's action (verb, number, rest) when it acts on this control and it is enabled.
        internal static string[] Control(string shown, string tooltip = null)
        {
            int n = ++_number;
            string name = NextName;
            NextName = null;
            if (Event.current.type == EventType.Repaint)
            {
                if (n == _hover && tooltip != null)
                    GUI.tooltip = tooltip;
                shown = Regex.Replace(shown ?? "", "</?(b|i|size|color)(=[^>]*)?>", "").Replace("\n", "  ");
                _groups.Peek().Add("#" + n + " " + (GUI.enabled ? "" : "~") + shown);
                return null;
            }
            if (_action == null || _action[0] == "drag" || int.Parse(_action[1]) != n || !GUI.enabled)
                return null;
            // Acting on a control moves keyboard focus: to a typed-in field, else to none.
            Focus = _action[0] == "type" ? name : null;
            return _action;
        }

        internal static Rect Window(Rect rect, GUI.WindowFunction func, int id, string title)
        {
            _groups.Peek().Add(string.Format(CultureInfo.InvariantCulture, "== {0} ==  at {1}, {2}  size {3} x {4}  scale {5}",
                title, rect.x, rect.y, rect.width, rect.height, GUI.matrix.Scale.x));
            Begin(false);
            _dragged = false;
            func(id);
            End();
            if (_dragged)
            {
                rect.x += float.Parse(_action[1], CultureInfo.InvariantCulture);
                rect.y += float.Parse(_action[2], CultureInfo.InvariantCulture);
            }
            return rect;
        }

        internal static void DragWindow()
        {
            _dragged = _action != null && _action[0] == "drag";
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled = true;
        public static string tooltip = "";
        public static Matrix4x4 matrix;
        public static GUISkin skin = new GUISkin();

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Engine.Control("|" + text + "|");
        }

        public static void DragWindow(Rect position)
        {
            Engine.DragWindow();
        }

        public static string GetNameOfFocusedControl()
        {
            return Engine.Focus ?? "";
        }

        public static void SetNextControlName(string name)
        {
            Engine.NextName = name;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Engine.Window(screenRect, func, id, text);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Engine.Begin(true);
        }

        public static void EndHorizontal()
        {
            Engine.End();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            Engine.Begin(false);
        }

        public static void EndVertical()
        {
            Engine.End();
        }

        // Nothing scrolls: every control of the view is on the screen.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Engine.Begin(false);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Engine.End();
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Engine.Control(text);
        }

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Engine.Control(content.text, content.tooltip);
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            Engine.Control("|" + text + "|");
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), options);
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            var action = Engine.Control("(" + content.text + ")", content.tooltip);
            return action != null && action[0] == "click";
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            var action = Engine.Control((value ? "[x]" : "[ ]") + text);
            return action != null && action[0] == "click" ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            var action = Engine.Control("[" + text + "]");
            return action != null && action[0] == "type" ? (action.Length > 2 ? action[2] : "") : text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var action = Engine.Control(string.Format(CultureInfo.InvariantCulture, "<{0} .. {1} .. {2}>", leftValue, value, rightValue));
            return action != null && action[0] == "slide" ? float.Parse(action[2], CultureInfo.InvariantCulture) : value;
        }
    }
}
