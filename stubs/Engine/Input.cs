// Stand-in for the game engine's input system: a keyboard that is always present; a key the host presses counts as pressed during the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, Backspace,
    LeftArrow, RightArrow, UpArrow, DownArrow, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

public sealed class KeyControl
{
    internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;
    public bool wasPressedThisFrame { get; }
}

public sealed class Keyboard
{
    HashSet<Key> pressed = new(), pending = new();

    public static Keyboard current { get; } = new();

    /// <summary>
    /// Each lookup builds a new KeyControl that knows only wasPressedThisFrame. The Input System
    /// instead returns the same control for a key, and that control also reports state such as
    /// isPressed.
    /// </summary>
    public KeyControl this[Key key] => new(pressed.Contains(key));

    public void Press(Key key) => pending.Add(key);

    internal void NextFrame()
    {
        (pressed, pending) = (pending, pressed);
        pending.Clear();
    }
}
