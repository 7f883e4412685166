// Stand-in for Unity's Time, Screen, Application, Input, Cursor, Debug and KeyCode, fed by StandIn.Engine and StandIn.InputState.
using System;
using StandIn;

namespace UnityEngine {
    public static class Time {
        public static float time => Engine.Now;
        public static float deltaTime => Engine.FrameSeconds * Engine.TimeScale;
        public static float unscaledTime => Engine.UnscaledNow;
        public static float unscaledDeltaTime => Engine.FrameSeconds;
        public static float realtimeSinceStartup => Engine.UnscaledNow;
        public static double timeAsDouble => Engine.Now;
        public static int frameCount => Engine.FrameCount;
        public static float timeScale { get => Engine.TimeScale; set => Engine.TimeScale = value; }
        /// <summary>
        /// A fixed value with no setter; in Unity, fixedDeltaTime defaults to 0.02 but scripts can
        /// set it.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Screen {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the real size of the game window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application {
        public static bool isBatchMode => Engine.BatchMode;
        public static string persistentDataPath => Engine.PersistentDataPath;
        /// <summary>
        /// Always true here; Unity reports false while the player window is in the background.
        /// </summary>
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "0.221.4";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
    }

    public enum SystemLanguage { English = 10, French = 14, German = 15, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41 }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input {
        public static bool GetKey(KeyCode key) => InputState.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputState.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => InputState.Up.Contains(key);
        public static bool GetMouseButton(int button) => InputState.Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => InputState.Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => InputState.Up.Contains(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => InputState.Scroll;
        public static string inputString => InputState.Typed;
        public static bool anyKey => InputState.Held.Count > 0;
        public static bool anyKeyDown => InputState.Down.Count > 0;
    }

    public static class Debug {
        public static void Log(object message) => System.Console.WriteLine($"[Info   : Unity Log] {message}");
        public static void LogWarning(object message) => System.Console.WriteLine($"[Warning: Unity Log] {message}");
        public static void LogError(object message) => System.Console.WriteLine($"[Error  : Unity Log] {message}");
        public static void LogException(Exception exception) => Engine.Report(exception);
    }

    public enum KeyCode {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, LeftCommand = 310, LeftWindows = 311, RightCommand = 309,
        RightWindows = 312, AltGr = 313, Print = 316, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }
}
