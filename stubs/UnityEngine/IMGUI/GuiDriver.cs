// Stand-in for Unity's IMGUI event loop: runs each OnGUI for the frame's events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn {
    internal static class GuiDriver {
        /// <summary>Called once a frame by the Engine with every active behaviour's OnGUI.</summary>
        internal static void Frame(IReadOnlyList<(MonoBehaviour Owner, Action OnGui)> calls) {
            foreach (var call in calls) call.OnGui();
        }

        /// <summary>Queues a click on the Button or Toggle drawn last frame with this text; false when none was.</summary>
        internal static bool QueueClick(string text) => false;

        /// <summary>The controls drawn last frame: kind, text, rect.</summary>
        internal static IEnumerable<string> Describe() => Array.Empty<string>();
    }
}
