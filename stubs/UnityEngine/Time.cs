// Stand-in for UnityEngine (engine core): Time, Input with KeyCode, PlayerPrefs, Debug and Screen;
// the clocks advance and the keys change only when the frame loop runs a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Time
    {
        private static float s_TimeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = Math.Max(0f, value);
        }

        internal static void BeginFrame()
        {
            float frame = EngineLoop.FrameTime;
            frameCount++;
            unscaledDeltaTime = frame;
            deltaTime = frame * s_TimeScale;
            time += deltaTime;
            unscaledTime += frame;
            realtimeSinceStartup += frame;
        }
    }

    public sealed class Input
    {
        private static readonly HashSet<KeyCode> s_Pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_HeldLastFrame = new HashSet<KeyCode>();

        // Stand-in only: the host or a test presses (true) or releases (false) a key; the change is seen
        // from the start of the next frame.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                s_Pending.Add(key);
            }
            else
            {
                s_Pending.Remove(key);
            }
        }

        internal static void BeginFrame()
        {
            s_HeldLastFrame = s_Held;
            s_Held = new HashSet<KeyCode>(s_Pending);
        }

        internal static void ReleaseAll()
        {
            s_Pending.Clear();
            s_Held.Clear();
            s_HeldLastFrame.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => s_Held.Contains(key) && !s_HeldLastFrame.Contains(key);

        /// <summary>
        /// Always false here, so no mouse click is ever reported, unlike Unity, which reports a
        /// button pressed during this frame.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => false;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory here and Save does nothing, whereas Unity keeps them on disk
        /// between runs.
        /// </summary>
        private static readonly Dictionary<string, int> s_Values = new Dictionary<string, int>();

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out int value) ? value : defaultValue;

        public static void SetInt(string key, int value) => s_Values[key] = value;

        public static void Save()
        {
        }
    }

    // Each line goes to the console the way the BepInEx console shows Unity's log.
    public static class Debug
    {
        public static void Log(object message) => Write("Info   ", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error  ", message);

        public static void LogException(Exception exception) => Write("Error  ", exception);

        private static void Write(string level, object message)
        {
            Console.Out.WriteLine("[" + level + ": Unity Log] " + (message != null ? message.ToString() : "Null"));
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, where Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }
}
