// Stand-in for the Unity engine's plain types: only the members that the plug-in, the other
// stand-ins and the example call. Nothing here renders; see Engine.cs for the frame loop.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            return (T)AddComponent(typeof(T));
        }

        // The component goes live at once and its Awake runs before this returns, as in Unity.
        public MonoBehaviour AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Engine.Live.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    // Unity's numeric values: the plug-in compares them (k < KeyCode.JoystickButton0).
    public enum KeyCode
    {
        None = 0, Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, JoystickButton0 = 330
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum EventType { MouseDown, KeyDown, Repaint, Layout }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    // The host sets these: the frame loop counts frames, and real time moves only when it says.
    public static class Time
    {
        public static int frameCount;
        public static float realtimeSinceStartup;
    }

    public static class Screen
    {
        /// <summary>
        /// These are plain fields that the host and tests assign, unlike Unity, where Screen.width
        /// and height are read-only and come from the display.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Layout;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public static readonly Vector2 zero = new Vector2();
        public float x, y;
    }

    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3();
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    // Only the scale counts: it is what the window's line shows.
    public struct Matrix4x4
    {
        internal Vector3 Scale;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return new Matrix4x4 { Scale = scale };
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-44f);
        }
    }

    public struct Color
    {
        public static readonly Color white = new Color(1f, 1f, 1f);
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Texture2D
    {
        public HideFlags hideFlags;

        public Texture2D(int width, int height)
        {
        }

        /// <summary>
        /// Pixels are dropped here and Apply does nothing, unlike Unity, where the texture keeps
        /// the pixels and Apply uploads them.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    // Styles are kept but not drawn.
    public class GUIStyle
    {
        public bool richText, wordWrap;
        public int fontSize;
        public RectOffset padding;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle()
        {
        }

        /// <summary>
        /// Nothing is copied from other here, unlike Unity, whose copy constructor takes over the
        /// other style's settings.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle();
    }

    public class GUIContent
    {
        public string text, tooltip;

        public GUIContent(string text, string tooltip = null)
        {
            this.text = text;
            this.tooltip = tooltip;
        }
    }

    // Layout options are taken and ignored: the screen is text.
    public class GUILayoutOption
    {
    }

    public static class GUIUtility
    {
        // Setting it to 0 takes keyboard focus from every text field.
        public static int keyboardControl
        {
            // Reads only 0 or 1 here, unlike Unity, which gives the id of the focused control.
            get { return Engine.Focus == null ? 0 : 1; }
            set { if (value == 0) Engine.Focus = null; }
        }
    }
}
