// Stand-in for Unity's canvas update: fires Canvas.preWillRenderCanvases and rebuilds dirty graphics each frame.
namespace StandIn {
    internal static class UiDriver {
        /// <summary>Called once a frame by the Engine after LateUpdate.</summary>
        internal static void Frame() { }

        /// <summary>Clicks the active uGUI object at this path (a Button, Toggle or pointer handler); false when none is.</summary>
        internal static bool Press(string path) => false;

        /// <summary>The active uGUI texts: path, text, screen rect.</summary>
        internal static System.Collections.Generic.IEnumerable<string> Describe() => System.Array.Empty<string>();
    }
}
