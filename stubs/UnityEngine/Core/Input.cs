// Stand-in for Unity's engine (not Unity): Input, KeyCode and Touch, fed by the headless player's key, tap and drag
// commands. The pointer is the mouse, as on the Windows player, so there are no touches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>(), s_Pressed = new HashSet<KeyCode>();
        static readonly bool[] s_Mouse = new bool[3], s_MouseDown = new bool[3], s_MouseUp = new bool[3];
        static readonly List<Touch> s_Touches = new List<Touch>();
        static Vector3 s_MousePosition;

        public static Vector3 mousePosition => s_MousePosition;
        public static int touchCount => s_Touches.Count;
        public static Touch GetTouch(int index) => s_Touches[index];
        public static bool anyKeyDown => s_Down.Count > 0 || s_MouseDown.Any(b => b);

        /// <summary>
        /// Only key commands fill s_Held, so a pointer step never makes GetKey(KeyCode.Mouse0) true
        /// here. Unity, by contrast, reports Mouse0 through GetKey while the left button is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && s_Mouse[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && s_MouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && s_MouseUp[button];

        /// <summary>The key command: down (and held) for the next frame, up on the frame after.</summary>
        internal static void PressKey(KeyCode key) { lock (s_Pressed) s_Pressed.Add(key); }

        internal static void BeginFrame(PointerStep? step)
        {
            s_Up.Clear(); s_Up.UnionWith(s_Held); s_Held.Clear(); s_Down.Clear();
            lock (s_Pressed) { s_Down.UnionWith(s_Pressed); s_Pressed.Clear(); }
            s_Held.UnionWith(s_Down); s_Up.ExceptWith(s_Held);
            Array.Clear(s_MouseDown); Array.Clear(s_MouseUp);
            if (step is PointerStep p)
            {
                s_MousePosition = new Vector3(p.position.x, p.position.y, 0);
                // Only button 0 ever changes, so GetMouseButton(1) and GetMouseButton(2) always
                // stay false here. Unity reports the right and middle buttons as well.
                if (p.phase == 0) { s_Mouse[0] = true; s_MouseDown[0] = true; }
                else if (p.phase == 2) { s_Mouse[0] = false; s_MouseUp[0] = true; }
                foreach (var h in PlayerHooks.Pointer.ToArray()) { try { h(p); } catch (Exception e) { Debug.LogException(e); } }
            }
        }
    }


    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        LeftMeta = 310, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightMeta = 309, RightCommand = 309, RightApple = 309, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}

namespace UnityEngine
{
    /// <summary>The mouse cursor (the game names it; a headless player shows none).</summary>
    public static partial class Cursor { }

    /// <summary>The on-screen keyboard of touch platforms; the Windows player has none.</summary>
    public partial class TouchScreenKeyboard
    {
        public static bool isSupported => false;
        public static bool visible => false;
        public static Rect area => Rect.zero;
    }

    public partial class GUIUtility
    {
        /// <summary>
        /// Unity's systemCopyBuffer reads and writes the operating system's clipboard. Here it is a
        /// plain field that starts empty and turns a null assignment into an empty string.
        /// </summary>
        static string s_CopyBuffer = "";
        /// <summary>The clipboard, kept by the player.</summary>
        public static string systemCopyBuffer { get => s_CopyBuffer; set => s_CopyBuffer = value ?? ""; }
    }
}

namespace UnityEngine.SocialPlatforms
{
    // The game imports this namespace; the player has no social platform.
    public enum TimeScope { Today, Week, AllTime }
}
