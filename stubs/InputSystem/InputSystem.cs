// Stand-in for Unity's Input System keyboard (Key, Keyboard.current, KeyControl), written for this
// plugin's tests; not the Input System. The host presses a key with Keyboard.Press(key), which reads
// as pressed during the next frame only (by UnityEngine.Time.frameCount).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        // Host hook: the key reads wasPressedThisFrame during the next frame (Time.frameCount + 1) only.
        public void Press(Key key) { this[key].pressedFrame = Time.frameCount + 1; }

        // On engine reset: a press is tied to a frame number, which starts again from zero.
        internal void ReleaseAll() { foreach (var control in keys.Values) control.pressedFrame = int.MinValue; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = int.MinValue;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
