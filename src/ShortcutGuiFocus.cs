using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers
{
    // Tells whether any GUI field or window owns the keyboard, so typing a path is not
    // also driven as a game shortcut.
    [HarmonyPatch]
    internal static class ShortcutGuiFocus
    {
        /// <summary>
        /// Starting at -2 keeps Busy false from frame 0 on, until a field or window has marked a
        /// frame.
        /// </summary>
        private static int _lastBusyFrame = -2;

        /// <summary>
        /// The previous frame counts too: repaint runs after Update, so last frame's mark still
        /// covers this frame's input.
        /// </summary>
        internal static bool Busy =>
            _lastBusyFrame >= Time.frameCount - 1 || GUIUtility.hotControl != 0 ||
            GUIUtility.hasModalWindow;

        // A focused text field keeps drawing every frame - mark it from its own repaint pass.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GUI), "DoTextField",
            [typeof(Rect), typeof(int), typeof(GUIContent), typeof(bool), typeof(int), 
             typeof(GUIStyle), typeof(string), typeof(char)])]
        private static void TextFieldDrawn(int id)
        {
            // Repaint runs once per frame, and only the field holding keyboard focus marks busy.
            if (Event.current.type == EventType.Repaint && GUI.enabled &&
                GUIUtility.keyboardControl == id)
            {
                _lastBusyFrame = Time.frameCount;
            }
        }

        // A window the pointer is over, at a time the cursor is visible.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GUI), "DoWindow")]
        private static void WindowDrawn(GUI.WindowFunction func, Rect __result)
        {
            if (Event.current.type == EventType.Repaint && GUI.enabled &&
                Cursor.lockState != CursorLockMode.Locked &&
                __result.Contains(Event.current.mousePosition))
            {
                // Only windows drawn by other code count here - compare the drawing code's
                // assembly with ours.
                if (func?.Method.DeclaringType?.Assembly != typeof(CharacterWindow).Assembly)
                {
                    _lastBusyFrame = Time.frameCount;
                }
            }
        }
    }
}
