// Stand-in for the Unity engine: Input (the keys and pad buttons the host holds and releases) and
// KeyCode with the engine's names and numbers.
using System.Collections.Generic;

namespace UnityEngine;

// The host drives input: Hold makes a key held, and "down" until the end of the next frame.
public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_heldButtons = new HashSet<string>(), s_downButtons = new HashSet<string>();

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    /// <summary>
    /// A button name that is not set up gives false in this stub, unlike Unity, which throws an
    /// ArgumentException for it.
    /// </summary>
    public static bool GetButton(string buttonName) => s_heldButtons.Contains(buttonName);
    public static bool GetButtonDown(string buttonName) => s_downButtons.Contains(buttonName);

    public static void Hold(KeyCode key)
    {
        s_held.Add(key);
        s_down.Add(key);
    }

    public static void HoldButton(string buttonName)
    {
        s_heldButtons.Add(buttonName);
        s_downButtons.Add(buttonName);
    }

    public static void Release(KeyCode key) => s_held.Remove(key);
    public static void ReleaseButton(string buttonName) => s_heldButtons.Remove(buttonName);

    internal static void EndFrame()
    {
        s_down.Clear();
        s_downButtons.Clear();
    }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma,
    Minus, Period, Slash, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon,
    Semicolon, Less, Equals, Greater, Question, At,
    LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod,
    KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr, Help = 315, Print, SysReq, Break, Menu,
    RightApple = RightCommand, LeftApple = LeftCommand,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
    JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
    JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
    JoystickButton18, JoystickButton19
}
