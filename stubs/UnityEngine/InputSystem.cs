// Stand-in for the engine's Input System package (UnityEngine.InputSystem and .Controls): the
// keyboard and mouse devices with the members the client reads. Their state is written by the
// typed-command device (InputCommands.cs) at the start of each frame; "this frame" means the
// device's frame count.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>
    /// Keyboard and Mouse are process-wide singletons whose controls are plain fields set through
    /// internal setters. The keyboard indexer creates a control for a key on first use. A button
    /// counts as pressed this frame when the frame of its last up-to-down change equals
    /// InputCommands.Frame. The Key enum carries only part of the package's key list.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null in this stub, unlike the package, where Keyboard.current is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(); return k; } }
        /// <summary>Either shift key, as the engine's synthetic shift control.</summary>
        public ButtonControl shiftKey => rightShiftKey.isPressed ? rightShiftKey : leftShiftKey;
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl hKey => this[Key.H];
        public KeyControl mKey => this[Key.M];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
    }

    public sealed class Mouse
    {
        /// <summary>
        /// Never null in this stub, unlike the package, where Mouse.current is null when no mouse
        /// is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        /// <summary>Pixels from the bottom-left corner, as the engine reports them.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        /// <summary>120 per wheel notch; positive y is away from the user (up).</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        internal ButtonControl Button(int index) => index == 1 ? rightButton : index == 2 ? middleButton : leftButton;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int pressedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == InputCommands.Frame;
        internal void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) pressedFrame = InputCommands.Frame;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
