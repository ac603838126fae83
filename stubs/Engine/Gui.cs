// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle,
// GUISkin, GUIContent, GUILayoutOption, Event). Nothing is drawn: each call made during an OnGUI
// pass is recorded with its text, so a host can print the screen, and a button or toggle reports
// a click that the host queued for its label.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * Math.Max(fontSize, 12) * 0.55f, Math.Max(fontSize, 12) * 1.4f);
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUILayoutOption { }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() => type = EventType.Used;
    }

    /// <summary>One recorded control: its kind (Label, Box, Button, Toggle), text and rectangle.</summary>
    public struct GuiItem
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public override string ToString() => Kind + ": " + Text;
    }

    public static class GUI
    {
        private static List<GuiItem> _current = new List<GuiItem>();
        private static readonly Queue<string> _clicks = new Queue<string>();

        /// <summary>What the last OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<GuiItem> LastFrame { get; private set; } = new List<GuiItem>();
        /// <summary>The next button or toggle whose text contains this reports a click.</summary>
        public static void QueueClick(string text) => _clicks.Enqueue(text);
        public static int PendingClicks => _clicks.Count;
        public static void ClearClicks() => _clicks.Clear();

        internal static void BeginFrame() { _current = new List<GuiItem>(); color = Color.white; }
        internal static void EndFrame() => LastFrame = _current;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static void Record(string kind, string text, Rect rect) =>
            _current.Add(new GuiItem { Kind = kind, Text = text ?? "", Rect = rect });

        internal static bool Clicked(string kind, string text, Rect rect)
        {
            Record(kind, text, rect);
            if (!enabled || _clicks.Count == 0 || string.IsNullOrEmpty(text) || text.IndexOf(_clicks.Peek(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            _clicks.Dequeue();
            return true;
        }

        public static void Label(Rect position, string text) => Record("Label", text, position);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
        public static void Box(Rect position, string text) => Record("Box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position);
        public static bool Button(Rect position, string text) => Clicked("Button", text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked("Button", text, position);
        public static bool Toggle(Rect position, bool value, string text) => Clicked("Toggle", (value ? "[x] " : "[ ] ") + text, position) ? !value : value;
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        private static readonly Rect Flow = new Rect(0, 0, 0, 0);
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("Label", text, Flow);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Label", text, Flow);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("Box", text, Flow);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked("Button", text, Flow);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked("Button", text, Flow);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Flow, value, text);
    }
}
