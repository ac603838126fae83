// Stand-in for the Unity engine's key codes (UnityEngine.KeyCode) and for the Input System
// package (UnityEngine.InputSystem: Key, Keyboard, Mouse, KeyControl). Written from the plug-in's
// calls. There is no device here: the example host presses, holds and releases keys and scrolls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputAction
    {
        public struct CallbackContext { }
    }

    /// <summary>One key's state. A press counts for the next frame the loop runs.</summary>
    public class KeyControl
    {
        internal bool held;
        internal int pressedFrame = -1;
        internal int releasedFrame = -1;
        public Key keyCode { get; internal set; }
        /// <summary>
        /// State comes from the host's Press, Hold and Release calls, each aimed at a coming frame
        /// of Time.frameCount, not from any device.
        /// </summary>
        public bool isPressed => held || Time.frameCount <= pressedFrame;
        public bool wasPressedThisFrame => Time.frameCount == pressedFrame;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys;
        /// <summary>
        /// Always a keyboard here, and the host can set it; in the Input System current is
        /// read-only and is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public Keyboard()
        {
            _keys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None)
                .ToDictionary(k => k, k => new KeyControl { keyCode = k });
        }

        public KeyControl this[Key key] => _keys[key];
        public IReadOnlyList<KeyControl> allKeys => _keys.Values.ToList();

        /// <summary>Presses and lets go: the key is down, and was pressed, during the next frame.</summary>
        public void Press(Key key) { KeyControl k = this[key]; k.pressedFrame = Time.frameCount + 1; k.releasedFrame = Time.frameCount + 2; }
        public void Hold(Key key) { KeyControl k = this[key]; if (!k.held) k.pressedFrame = Time.frameCount + 1; k.held = true; }
        public void Release(Key key) { KeyControl k = this[key]; k.held = false; k.releasedFrame = Time.frameCount + 1; }

        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl zKey => this[Key.Z];
        public KeyControl qKey => this[Key.Q];
        public KeyControl cKey => this[Key.C];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    public class Vector2Control
    {
        internal Vector2 value;
        internal int frame = -1;
        public Vector2 ReadValue() => Time.frameCount == frame ? value : default;
    }

    public class Mouse
    {
        /// <summary>
        /// Always a mouse here, and the host can set it; the Input System's current is read-only
        /// and null when no mouse is connected.
        /// </summary>
        public static Mouse current { get; set; } = new Mouse();
        public Vector2Control scroll { get; } = new Vector2Control();
        /// <summary>Scrolls by y during the next frame.</summary>
        public void Scroll(float y) { scroll.value = new Vector2(0, y); scroll.frame = Time.frameCount + 1; }
    }
}
