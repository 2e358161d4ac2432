// Stand-in for Unity's legacy Input class and KeyCode; key state is set by the host (Airmen build without Unity).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        // Keys (mouse buttons as Mouse0..2) held now, and the last frame each going down counts for.
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> pressedFor = new Dictionary<KeyCode, int>();

        // A change made between frames belongs to the next frame (and is visible at once); one made in a frame, to that frame.
        internal static int ChangeFrame => EngineHost.InFrame ? Time.frameCount : Time.frameCount + 1;
        internal static bool ThisFrame(int frame) => frame == ChangeFrame;

        public static bool GetKey(KeyCode key) => held.Contains(key);

        internal static bool PressedThisFrame(KeyCode key) => pressedFor.TryGetValue(key, out int f) && ThisFrame(f);

        // Host side (not Unity API).
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pressedFor[key] = ChangeFrame;
            else if (!down) held.Remove(key);
        }

        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        // Releases everything (for EngineHost.Reset).
        internal static void Clear() { held.Clear(); pressedFor.Clear(); }
    }
}
