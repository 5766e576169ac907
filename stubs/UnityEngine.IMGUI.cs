// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, Event, GUIStyle, GUISkin).
// Nothing is drawn: each frame's single pass is recorded as text, every Button and Toggle gets a
// number in draw order, and the host can have control N clicked in the next pass (EngineLoop.Click).
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum EventType { Repaint, MouseDown, MouseUp, MouseDrag, Used }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type;
        /// <summary>GUI coordinates, origin top left; inside a window relative to it.</summary>
        public Vector2 mousePosition;
        public Vector2 delta;
        public int button;
        public bool shift, control;

        public void Use() { type = EventType.Used; }
    }

    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool richText, wordWrap;
        public float fixedWidth;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            richText = other.richText; wordWrap = other.wordWrap; fixedWidth = other.fixedWidth;
            padding = other.padding; margin = other.margin;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        internal static readonly StringBuilder record = new StringBuilder();
        internal static int pendingClick = -1, pendingButton;
        internal static Event pendingEvent;
        private static readonly StringBuilder row = new StringBuilder();
        private static bool inRow;
        private static int nextControl, clickControl = -1, draggingWindow = -1, windowId = -1;
        private static Rect windowRect;
        private static readonly Dictionary<int, Vector2> windowMoves = new Dictionary<int, Vector2>();
        private static readonly List<(int id, Rect rect, WindowFunction func, string title)> windows = new List<(int, Rect, WindowFunction, string)>();

        internal static void BeginPass(bool shift, bool control)
        {
            record.Clear(); row.Clear(); inRow = false; nextControl = 0;
            var e = pendingEvent ?? new Event { mousePosition = Event.current.mousePosition };
            clickControl = pendingClick;
            if (clickControl >= 0) { e.type = EventType.MouseUp; e.button = pendingButton; }
            e.shift = shift; e.control = control;
            Event.current = e;
            pendingEvent = null; pendingClick = -1;
        }

        internal static void Reset()
        {
            record.Clear(); row.Clear(); windows.Clear(); windowMoves.Clear();
            pendingClick = clickControl = draggingWindow = windowId = -1; pendingEvent = null;
            Event.current = new Event();
            color = backgroundColor = Color.white;
        }

        internal static void Put(string item)
        {
            if (row.Length > 0 && row[row.Length - 1] != ' ') row.Append(' ');
            row.Append(item);
            if (!inRow) EndRow();
        }

        internal static void Indent(float pixels) { if (inRow) row.Append(' ', (int)(pixels / 8)); }
        internal static void BeginRow() { EndRow(); inRow = true; }
        internal static void EndRow() { if (row.ToString().Trim().Length > 0) record.AppendLine(row.ToString()); row.Clear(); inRow = false; }

        internal static bool Control(string shown)
        {
            int n = nextControl++;
            Put($"[{n} {shown}]");
            return n == clickControl;
        }

        /// <summary>
        /// The position is ignored. The button returns true only in the pass where the host queued
        /// a click for its draw-order number, whereas Unity tests the mouse against the rect.
        /// </summary>
        public static bool Button(Rect position, string text) => Control(text);
        public static void Label(Rect position, string text, GUIStyle style) { EndRow(); Put(text); }

        /// <summary>Returns the rect, moved by a drag of the window; the function runs after the caller's OnGUI, as in the engine.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            if (windowMoves.TryGetValue(id, out Vector2 move)) { clientRect.x += move.x; clientRect.y += move.y; windowMoves.Remove(id); }
            windows.Add((id, clientRect, func, text));
            return clientRect;
        }

        internal static void DrawWindows()
        {
            foreach (var w in windows.ToList())
            {
                EndRow();
                record.AppendLine($"== {w.title} {w.rect} ==");
                var e = Event.current;
                var offset = new Vector2(w.rect.x, w.rect.y);
                e.mousePosition = e.mousePosition - offset;
                windowId = w.id; windowRect = w.rect;
                try { w.func(w.id); }
                finally { EndRow(); e.mousePosition = e.mousePosition + offset; windowId = -1; }
            }
            windows.Clear();
        }

        /// <summary>Moves the window by the drag when the mouse went down inside it and nothing used that press.</summary>
        public static void DragWindow()
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && new Rect(0, 0, windowRect.width, windowRect.height).Contains(e.mousePosition)) { draggingWindow = windowId; e.Use(); }
            else if (e.type == EventType.MouseDrag && draggingWindow == windowId)
            {
                windowMoves.TryGetValue(windowId, out Vector2 sum);
                windowMoves[windowId] = sum + e.delta;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && draggingWindow == windowId) draggingWindow = -1;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// These options carry no value and layout ignores them, unlike Unity, where Width, Height
        /// and ExpandWidth size the control.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Control(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(content.text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Control($"{(value ? "on" : "off")} {text}") ? !value : value;
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Put(text); }

        /// <summary>
        /// Space and FlexibleSpace only indent text inside a horizontal row; FlexibleSpace always
        /// adds one step, unlike Unity, which fills the remaining room.
        /// </summary>
        public static void Space(float pixels) { GUI.Indent(pixels); }
        public static void FlexibleSpace() { GUI.Indent(8); }
        public static void BeginHorizontal() { GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(); }
        public static void BeginVertical(GUIStyle style) { GUI.EndRow(); }
        public static void EndVertical() { GUI.EndRow(); }
        /// <summary>
        /// Nothing scrolls here: the position is handed back unchanged, while Unity returns the
        /// position as changed by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
    }
}
