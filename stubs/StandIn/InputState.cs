// Stand-in for the devices: the keys, mouse and text the host injects, read by Input, the Input System, ZInput and IMGUI.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn {
    public static class InputState {
        /// <summary>Keys and mouse buttons (KeyCode.Mouse0..) held now, pressed this frame, released this frame.</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        /// <summary>Screen pixels, origin bottom-left, as Input.mousePosition.</summary>
        public static Vector2 MousePosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        /// <summary>Where the mouse was at the end of the last frame.</summary>
        public static Vector2 PreviousMousePosition = MousePosition;
        public static Vector2 Scroll;
        /// <summary>Characters typed this frame.</summary>
        public static string Typed = "";

        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }

        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }

        /// <summary>Moves the mouse to a point given in GUI coordinates (origin top-left).</summary>
        public static void MoveTo(float x, float y) => MousePosition = new Vector2(x, Screen.height - y);

        internal static void EndFrame() {
            Down.Clear();
            Up.Clear();
            Scroll = Vector2.zero;
            Typed = "";
            PreviousMousePosition = MousePosition;
        }

        internal static void Clear() {
            Held.Clear();
            EndFrame();
        }
    }
}
