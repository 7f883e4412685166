// Stand-in for Unity's canvas update: fires Canvas.preWillRenderCanvases and rebuilds dirty graphics each frame; the host's press and show.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn {
    internal static class UiDriver {
        /// <summary>Called once a frame by the Engine after LateUpdate.</summary>
        internal static void Frame() {
            Canvas.RaiseWillRender();
            Rebuild();
        }

        /// <summary>Rebuilds the mesh of each active graphic that is dirty or whose rect changed.</summary>
        static void Rebuild() {
            foreach (var g in Graphic.Enabled.ToArray())
                if (g != null && g.IsActive() && g.NeedsRebuild) {
                    try { g.Rebuild(); }
                    catch (System.Exception e) { Engine.Report(e); }
                }
        }

        /// <summary>Clicks the active uGUI object at this path (a Button or pointer handler); false when none is.</summary>
        internal static bool Press(string path) {
            var target = Find(path.Trim().Trim('/'));
            if (target == null) return false;
            var system = EventSystem.current;
            var data = new PointerEventData(system) { pointerId = -1, button = PointerEventData.InputButton.Left, position = Centre(target) };
            data.pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = data.position };
            ExecuteEvents.PressDown(system, data, target);
            ExecuteEvents.Release(data, target);
            return true;
        }

        static GameObject Find(string path) {
            var active = Engine.SceneObjects(activeOnly: true).ToList();
            return active.FirstOrDefault(go => PathOf(go.transform) == path)
                ?? active.FirstOrDefault(go => PathOf(go.transform).EndsWith("/" + path));
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        static Vector2 Centre(GameObject go) {
            if (!(go.transform is RectTransform rt)) return InputState.MousePosition;
            var r = rt.ScreenRect();
            return new Vector2(r.center.x, Screen.height - r.center.y);
        }

        /// <summary>The active uGUI texts: path, text, screen rect (origin top-left).</summary>
        internal static IEnumerable<string> Describe() {
            var lines = new List<string>();
            foreach (var go in Engine.SceneObjects(activeOnly: true)) {
                foreach (var text in go.GetComponents<TMPro.TMP_Text>()) {
                    if (!text.enabled || string.IsNullOrWhiteSpace(text.text)) continue;
                    var line = string.Join(" ", text.text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)).Trim();
                    if (line.Length > 60) line = line.Substring(0, 57) + "...";
                    var r = text.rectTransform.ScreenRect();
                    lines.Add($"{PathOf(go.transform)} \"{line}\" (x {Mathf.RoundToInt(r.x)}, y {Mathf.RoundToInt(r.y)}, w {Mathf.RoundToInt(r.width)}, h {Mathf.RoundToInt(r.height)})");
                }
            }
            return lines;
        }
    }
}
