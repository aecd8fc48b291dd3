/*
 * Stand-in for the host (the Unity engine's immediate-mode GUI): windows, buttons, toggles,
 * labels, sliders and text fields that lay themselves out in rows and columns and answer the
 * current event, so a click that HostStandIn.Player feeds in at a screen point reaches the control
 * under it. Every control's screen rect of the last pass is kept in GUI.Controls. Nothing is drawn.
 * Nothing here is the engine's own code.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Used }
    public enum TextAnchor { UpperLeft }

    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public char character;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; alignment = other.alignment; }
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal float width = -1f, height = -1f;
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Label and screen rect (pixels from the top left) of each control drawn in the last repaint.
        public static readonly List<KeyValuePair<string, Rect>> Controls = new List<KeyValuePair<string, Rect>>();
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static bool enabled = true;
        public static string tooltip = "";
        internal static Vector2 offset;
        private static int controlId;

        internal static void BeginPass()
        {
            tooltip = "";
            controlId = 0;
            enabled = true;
            color = Color.white;
        }

        public static Rect Window(int id, Rect rect, WindowFunction func, string title)
        {
            Vector2 outer = offset;
            offset = new Vector2(rect.x, rect.y);
            Event e = Event.current;
            e.mousePosition = e.mousePosition - offset;
            try
            {
                // The window function runs at once, inside this call, with the mouse position
                // moved into the window's own space; Unity's GUI.Window instead queues it to run
                // after the OnGUI pass.
                func(id);
            }
            finally
            {
                e.mousePosition = e.mousePosition + offset;
                offset = outer;
            }
            // A click inside a window never reaches what lies behind it.
            if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
                e.Use();
            return rect;
        }

        /// <summary>
        /// Empty here, so no window can be dragged; in Unity this makes the given rect a handle
        /// that drags the window.
        /// </summary>
        public static void DragWindow(Rect rect) { }

        // A control takes a mouse press inside its rect, when the GUI is enabled.
        internal static bool Pressed(Rect rect, string label, string hint)
        {
            Event e = Event.current;
            Controls.Add(new KeyValuePair<string, Rect>(label, new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height)));
            bool inside = rect.Contains(e.mousePosition);
            if (inside && !string.IsNullOrEmpty(hint))
                tooltip = hint;
            if (!enabled || !inside || e.type != EventType.MouseDown || e.button != 0)
                return false;
            e.Use();
            return true;
        }

        /// <summary>
        /// Returns true on the mouse press itself, while Unity's GUI.Button returns true when the
        /// button is released over the control.
        /// </summary>
        public static bool Button(Rect rect, string text) { return Pressed(rect, text, null); }
        public static bool Button(Rect rect, GUIContent content) { return Pressed(rect, content.text + content.tooltip, content.tooltip); }
        public static void Label(Rect rect, string text) { Controls.Add(new KeyValuePair<string, Rect>(text, new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height))); }
        public static void DrawTexture(Rect rect, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect rect, Texture image, Rect texCoords) { }

        // A press focuses the field; typed characters then edit its text, Backspace removes one.
        public static string TextField(Rect rect, string text)
        {
            int id = ++controlId;
            Event e = Event.current;
            if (Pressed(rect, "field " + id, null))
                GUIUtility.keyboardControl = id;
            if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                text = e.character == '\b' ? text.Substring(0, System.Math.Max(0, text.Length - 1)) : text + e.character;
                e.Use();
            }
            return text;
        }
    }

    public static class GUILayout
    {
        // One open row or column: where its next control goes and how far it has grown.
        private sealed class Group
        {
            public bool horizontal;
            public float x, y, width, height;
        }

        private const float Spacing = 4f;
        private static readonly Stack<Group> Groups = new Stack<Group>();

        public static GUILayoutOption Width(float w) { return new GUILayoutOption { width = w }; }
        /// <summary>
        /// The width is ignored and the option changes nothing, unlike Unity, which keeps the
        /// control at least that wide.
        /// </summary>
        public static GUILayoutOption MinWidth(float w) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption { height = h }; }
        /// <summary>
        /// The argument is ignored and the option changes nothing; in Unity it lets the control
        /// stretch across the free width or stops it.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Groups.Clear();
            Group top = new Group { x = 6f, y = 22f, width = rect.width - 12f };
            Groups.Push(top);
            Rect result = GUI.Window(id, rect, func, text);
            result.height = top.height + 28f;
            Groups.Clear();
            return result;
        }

        internal static Rect Next(float width, float height, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.width >= 0f) width = o.width;
                if (o.height >= 0f) height = o.height;
            }
            Group g = Groups.Peek();
            Rect rect;
            if (g.horizontal)
            {
                rect = new Rect(g.x + g.width, g.y, width, height);
                g.width += width + Spacing;
                g.height = Mathf.Max(g.height, height);
            }
            else
            {
                rect = new Rect(g.x, g.y + g.height, width < 0f ? g.width : width, height);
                g.height += height + Spacing;
            }
            return rect;
        }

        private static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            // The options are ignored here, while Unity applies them to the group's size.
            Group parent = Groups.Peek();
            Rect at = Next(parent.horizontal ? 0f : -1f, 0f, new GUILayoutOption[0]);
            Groups.Push(new Group { horizontal = horizontal, x = at.x, y = at.y, width = horizontal ? 0f : (parent.horizontal ? 120f : at.width) });
        }

        // The closed group's size is taken into the one around it.
        private static void End()
        {
            Group g = Groups.Pop();
            Group parent = Groups.Peek();
            if (parent.horizontal)
            {
                parent.width += g.width;
                parent.height = Mathf.Max(parent.height, g.height);
            }
            else
                parent.height += g.height;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { Begin(true, options); }
        public static void EndHorizontal() { End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { Begin(false, options); }
        public static void EndVertical() { End(); }
        public static void Space(float pixels) { Next(Groups.Peek().horizontal ? pixels : 0f, Groups.Peek().horizontal ? 0f : pixels, new GUILayoutOption[0]); }
        /// <summary>
        /// Takes no room here; in Unity it soaks up the free space of the row or column.
        /// </summary>
        public static void FlexibleSpace() { }

        private static float DefaultWidth { get { return Groups.Peek().horizontal ? 60f : -1f; } }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style is ignored here; Unity draws and sizes the button with it.
            return GUI.Pressed(Next(DefaultWidth, 20f, options), text, null);
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return GUI.Pressed(Next(DefaultWidth, 20f, options), content.text + content.tooltip, content.tooltip);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Pressed(Next(DefaultWidth, 20f, options), text, null) ? !value : value;
        }

        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Pressed(Next(DefaultWidth, 20f, options), content.text + content.tooltip, content.tooltip) ? !value : value;
        }

        /// <summary>
        /// A label goes through GUI.Pressed, so a left press on it is used up as a button's would
        /// be, which a Unity label does not do.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Pressed(Next(DefaultWidth, 20f, options), text, null); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text, options); }

        // A press or drag on the bar sets the value where it lands.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect rect = Next(DefaultWidth, 12f, options);
            Event e = Event.current;
            bool drag = e.type == EventType.MouseDrag && rect.Contains(e.mousePosition);
            if (GUI.Pressed(rect, "slider", null) || drag)
                value = leftValue + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * (rightValue - leftValue);
            return value;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return GUILayout.Next(width, height, options);
        }
    }
}
