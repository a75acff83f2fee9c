// Stand-in for UnityEngine.Input, Touch, TouchPhase and KeyCode (Unity is not here): input is state that the
// host (the start program or a test) sets with the Set* methods; the Down/Up queries compare it with the
// state at the end of the previous frame, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Keys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_PrevKeys = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static Vector3 s_MousePosition;
        static Vector2 s_MouseScrollDelta;
        static Touch[] s_Touches = new Touch[0];
        static string s_InputString = "";
        static bool s_TouchSupported;
        static bool s_MousePresent = true;

        // ---- what the host sets ----

        public static void SetMousePosition(Vector3 position) { s_MousePosition = position; }

        public static void SetMouseButton(int button, bool down)
        {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            SetKey(KeyCode.Mouse0 + button, down);
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) s_Keys.Add(key);
            else s_Keys.Remove(key);
        }

        public static void SetTouches(params Touch[] touches) { s_Touches = touches != null ? (Touch[])touches.Clone() : new Touch[0]; }

        public static void SetAxis(string axisName, float value) { s_Axes[axisName] = value; }

        // Characters typed during the next frame (cleared after it, as Unity's inputString is per frame).
        public static void SetInputString(string value) { s_InputString = value ?? ""; }

        // Wheel movement during the next frame (cleared after it).
        public static void SetMouseScrollDelta(Vector2 delta) { s_MouseScrollDelta = delta; }

        public static void SetTouchSupported(bool value) { s_TouchSupported = value; }

        public static void SetMousePresent(bool value) { s_MousePresent = value; }

        // Called by the host at the end of each frame.
        internal static void EndFrame()
        {
            s_PrevKeys.Clear();
            s_PrevKeys.UnionWith(s_Keys);
            s_InputString = "";
            s_MouseScrollDelta = Vector2.zero;
        }

        internal static void ResetState()
        {
            s_Keys.Clear();
            s_PrevKeys.Clear();
            s_Axes.Clear();
            s_MousePosition = Vector3.zero;
            s_MouseScrollDelta = Vector2.zero;
            s_Touches = new Touch[0];
            s_InputString = "";
            s_TouchSupported = false;
            s_MousePresent = true;
            multiTouchEnabled = true;
        }

        // ---- what scripts read ----

        public static Vector3 mousePosition => s_MousePosition;

        public static Vector2 mouseScrollDelta => s_MouseScrollDelta;

        public static bool mousePresent => s_MousePresent;

        public static bool touchSupported => s_TouchSupported;

        /// <summary>
        /// Setting this changes nothing here: every touch given to SetTouches is still reported,
        /// while Unity reports only one touch when it is false.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;

        public static int touchCount => s_Touches.Length;

        public static Touch[] touches => (Touch[])s_Touches.Clone();

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Length) throw new ArgumentException("Index out of bounds.");
            return s_Touches[index];
        }

        public static string inputString => s_InputString;

        public static bool GetKey(KeyCode key) { return s_Keys.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return s_Keys.Contains(key) && !s_PrevKeys.Contains(key); }

        public static bool GetKeyUp(KeyCode key) { return !s_Keys.Contains(key) && s_PrevKeys.Contains(key); }

        /// <summary>
        /// Unlike Unity, which throws for a button outside 0 to 6, this does no range check, so
        /// such an index turns into another KeyCode value and reads the state of that key.
        /// </summary>
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        public static bool anyKey => s_Keys.Count > 0;

        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode k in s_Keys)
                    if (!s_PrevKeys.Contains(k)) return true;
                return false;
            }
        }

        public static float GetAxis(string axisName)
        {
            float v;
            if (s_Axes.TryGetValue(axisName, out v)) return v;
            if (axisName == "Mouse ScrollWheel") return s_MouseScrollDelta.y * 0.1f;
            // Unity's default Input Manager axes, without their smoothing (as GetAxisRaw)
            if (axisName == "Horizontal") return Button(KeyCode.RightArrow, KeyCode.D) - Button(KeyCode.LeftArrow, KeyCode.A);
            if (axisName == "Vertical") return Button(KeyCode.UpArrow, KeyCode.W) - Button(KeyCode.DownArrow, KeyCode.S);
            // An axis that is neither set nor one of the names above reads 0 here, whereas Unity
            // throws an ArgumentException for an axis that is not set up.
            return 0f;
        }

        static float Button(KeyCode key, KeyCode altKey) { return GetKey(key) || GetKey(altKey) ? 1f : 0f; }
    }

    /// <summary>
    /// Unity's joystick button codes, which follow Mouse6 there, are not defined in this enum, so
    /// code naming them does not compile against this stub.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260,
        Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289,
        F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }
}
