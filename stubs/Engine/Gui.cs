// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle,
// GUISkin, GUILayoutOption). Nothing is drawn: each call made during an OnGUI
// pass is recorded with its text, so a host can print the screen, and a button or toggle reports
// a click that the host queued for its label.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle { }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    /// <summary>One recorded control: its kind (Label, Box, Button, Toggle) and text.</summary>
    public struct GuiItem
    {
        public string Kind;
        public string Text;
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

        internal static void BeginFrame() => _current = new List<GuiItem>();
        internal static void EndFrame() => LastFrame = _current;

        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static void Record(string kind, string text) =>
            _current.Add(new GuiItem { Kind = kind, Text = text ?? "" });

        internal static bool Clicked(string kind, string text)
        {
            Record(kind, text);
            if (!enabled || _clicks.Count == 0 || string.IsNullOrEmpty(text) || text.IndexOf(_clicks.Peek(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            _clicks.Dequeue();
            return true;
        }

        public static void Label(Rect position, string text) => Record("Label", text);
        public static void Box(Rect position, string text) => Record("Box", text);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("Label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked("Button", text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked("Toggle", (value ? "[x] " : "[ ] ") + text) ? !value : value;
    }
}
