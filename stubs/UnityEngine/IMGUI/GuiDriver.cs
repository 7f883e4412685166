// Stand-in for Unity's IMGUI event loop: runs each OnGUI for the frame's events, records the controls drawn, delivers clicks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIn {
    internal static class GuiDriver {
        sealed class Control {
            internal string Kind, Text;
            internal Rect Screen;
            internal bool? On;
            internal bool Disabled, Clipped;
            internal MonoBehaviour Owner;
            internal int Ordinal;
        }

        /// <summary>A window, area or scroll view: its offset from the root space and what of the root space it shows.</summary>
        struct Clip {
            internal Vector2 Offset;
            internal Rect? Visible;
        }

        sealed class WindowState {
            internal Rect Rect;
            internal Vector2 ParentMouse;
        }

        static List<Control> _last = new List<Control>(), _drawing;
        static readonly Dictionary<MonoBehaviour, int> Depths = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<int, int> Hints = new Dictionary<int, int>();
        /// <summary>Buttons and Toggles the running OnGUI has met in this pass, by text.</summary>
        static readonly Dictionary<string, int> Clickables = new Dictionary<string, int>();
        static readonly List<Clip> Clips = new List<Clip>();
        static readonly Stack<WindowState> Windows = new Stack<WindowState>();
        static (MonoBehaviour Owner, string Text, int Ordinal)? _queued;
        static MonoBehaviour _owner;
        static int? _ownerDepth;
        static Vector2 _dragMouse, _dragWindow;

        internal static Event CurrentEvent;

        /// <summary>Called once a frame by the Engine with every active behaviour's OnGUI.</summary>
        internal static void Frame(IReadOnlyList<(MonoBehaviour Owner, Action OnGui)> calls) {
            foreach (var gone in Depths.Keys.Where(o => !o).ToList()) Depths.Remove(gone);
            GUILayoutUtility.Prune();
            var draw = calls.Select((c, i) => (c, i)).OrderByDescending(x => Depths.TryGetValue(x.c.Owner, out var d) ? d : 0)
                .ThenBy(x => x.i).Select(x => x.c).ToList();
            var top = Enumerable.Reverse(draw).ToList();
            foreach (var e in Injected()) {
                Pass(NewEvent(EventType.Layout), draw);
                Pass(e, top);
                if (e.m_type == EventType.MouseUp && !e.m_queuedClick) GUIUtility.hotControl = 0;
            }
            _queued = null;
            Pass(NewEvent(EventType.Layout), draw);
            _drawing = new List<Control>();
            try { Pass(NewEvent(EventType.Repaint), draw); }
            finally { _last = _drawing; _drawing = null; }
        }

        static Event NewEvent(EventType type) => new Event {
            m_type = type,
            m_mouse = new Vector2(InputState.MousePosition.x, Screen.height - InputState.MousePosition.y),
            shift = InputState.Held.Contains(KeyCode.LeftShift) || InputState.Held.Contains(KeyCode.RightShift),
            control = InputState.Held.Contains(KeyCode.LeftControl) || InputState.Held.Contains(KeyCode.RightControl),
            alt = InputState.Held.Contains(KeyCode.LeftAlt) || InputState.Held.Contains(KeyCode.RightAlt) || InputState.Held.Contains(KeyCode.AltGr)
        };

        /// <summary>The frame's events from the host's input: a queued click, mouse down, drag, wheel, keys, typed characters, mouse up.</summary>
        static IEnumerable<Event> Injected() {
            var events = new List<Event>();
            if (_queued != null) { var click = NewEvent(EventType.MouseUp); click.m_queuedClick = true; events.Add(click); }
            for (var b = 0; b < 3; b++)
                if (InputState.Down.Contains(KeyCode.Mouse0 + b)) { var e = NewEvent(EventType.MouseDown); e.button = b; events.Add(e); }
            var held = Enumerable.Range(0, 3).Where(b => InputState.Held.Contains(KeyCode.Mouse0 + b)).ToList();
            if (InputState.MousePosition != InputState.PreviousMousePosition && held.Count > 0) {
                var e = NewEvent(EventType.MouseDrag);
                e.button = held[0];
                e.delta = new Vector2(InputState.MousePosition.x - InputState.PreviousMousePosition.x, InputState.PreviousMousePosition.y - InputState.MousePosition.y);
                events.Add(e);
            }
            if (InputState.Scroll != Vector2.zero) { var e = NewEvent(EventType.ScrollWheel); e.delta = new Vector2(InputState.Scroll.x, -InputState.Scroll.y); events.Add(e); }
            foreach (var key in InputState.Down.Where(k => k < KeyCode.Mouse0 || k > KeyCode.Mouse6)) { var e = NewEvent(EventType.KeyDown); e.keyCode = key; events.Add(e); }
            foreach (var c in InputState.Typed) { var e = NewEvent(EventType.KeyDown); e.character = c; events.Add(e); }
            for (var b = 0; b < 3; b++)
                if (InputState.Up.Contains(KeyCode.Mouse0 + b)) { var e = NewEvent(EventType.MouseUp); e.button = b; events.Add(e); }
            return events;
        }

        static void Pass(Event e, List<(MonoBehaviour Owner, Action OnGui)> calls) {
            foreach (var (owner, onGui) in calls) {
                if (!owner || !owner.isActiveAndEnabled || e.m_type == EventType.Layout && !owner.useGUILayout) continue;
                CurrentEvent = e;
                _owner = owner;
                _ownerDepth = null;
                Hints.Clear();
                Clickables.Clear();
                Clips.Clear();
                Windows.Clear();
                GUI.skin = null;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
                GUI.enabled = true;
                GUI.depth = 0;
                GUILayoutUtility.BeginOwner(owner, e.m_type == EventType.Layout);
                try { onGui(); }
                finally {
                    GUILayoutUtility.EndOwner();
                    if (_ownerDepth.HasValue) Depths[owner] = _ownerDepth.Value;
                }
            }
            CurrentEvent = null;
            _owner = null;
        }

        /// <summary>Control ids: stable per behaviour, hint and occurrence, so hotControl survives from one frame to the next.</summary>
        internal static int NextId(int hint) {
            Hints.TryGetValue(hint, out var n);
            Hints[hint] = n + 1;
            _ownerDepth ??= GUI.depth;
            unchecked {
                var id = (((_owner?.GetInstanceID() ?? 0) * 397 ^ hint) * 31 + n) & 0x7FFFFFFF;
                return id == 0 ? 1 : id;
            }
        }

        internal static Vector2 Offset => Clips.Count == 0 ? Vector2.zero : Clips[Clips.Count - 1].Offset;

        static Rect? Visible => Clips.Count == 0 ? null : Clips[Clips.Count - 1].Visible;

        /// <summary>A point of GUI screen coordinates in the current GUI space.</summary>
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)GUI.matrix.inverse.MultiplyPoint(screen) - Offset;

        /// <summary>Whether the event's mouse is over this rect of the current GUI space and not clipped away.</summary>
        internal static bool Hit(Rect rect) {
            var mouse = CurrentEvent.mousePosition;
            return rect.Contains(mouse) && (Visible == null || Visible.Value.Contains(mouse + Offset));
        }

        /// <summary>Enters a window, area or scroll view whose origin is at this rect's position (in the current GUI space).</summary>
        internal static void PushClip(Rect rect, Vector2 scroll) {
            var root = new Rect(rect.position + Offset, rect.size);
            if (Visible is { } v) {
                float xMin = Mathf.Max(root.xMin, v.xMin), yMin = Mathf.Max(root.yMin, v.yMin);
                root = Rect.MinMaxRect(xMin, yMin, Mathf.Max(xMin, Mathf.Min(root.xMax, v.xMax)), Mathf.Max(yMin, Mathf.Min(root.yMax, v.yMax)));
            }
            Clips.Add(new Clip { Offset = Offset + rect.position - scroll, Visible = root });
        }

        internal static void PopClip() { if (Clips.Count > 0) Clips.RemoveAt(Clips.Count - 1); }

        internal static void BeginWindow(Rect rect, GUIStyle style) {
            Windows.Push(new WindowState { Rect = rect, ParentMouse = CurrentEvent.mousePosition });
            PushClip(rect, Vector2.zero);
            GUILayoutUtility.BeginRoot(new Rect(0f, 0f, rect.width, rect.height), style);
        }

        internal static Rect EndWindow() {
            GUILayoutUtility.EndRoot();
            PopClip();
            return Windows.Count > 0 ? Windows.Pop().Rect : default;
        }

        internal static void StartWindowDrag() {
            if (Windows.Count == 0) return;
            _dragMouse = Windows.Peek().ParentMouse;
            _dragWindow = Windows.Peek().Rect.position;
        }

        internal static void DragWindow() {
            if (Windows.Count == 0) return;
            var window = Windows.Peek();
            window.Rect.position = _dragWindow + window.ParentMouse - _dragMouse;
        }

        /// <summary>Records a control drawn in the Repaint pass, with its rect in screen coordinates.</summary>
        internal static void Record(string kind, string text, Rect rect, bool? on = null) {
            _ownerDepth ??= GUI.depth;
            if (_drawing == null) return;
            var m = GUI.matrix;
            var corners = new[] { rect.position, new Vector2(rect.xMax, rect.y), new Vector2(rect.x, rect.yMax), rect.max }
                .Select(p => (Vector2)m.MultiplyPoint(p + Offset)).ToArray();
            var screen = Rect.MinMaxRect(corners.Min(p => p.x), corners.Min(p => p.y), corners.Max(p => p.x), corners.Max(p => p.y));
            var clickable = kind == "Button" || kind == "Toggle";
            _drawing.Add(new Control {
                Kind = kind, Text = text ?? "", Screen = screen, On = on, Disabled = !GUI.enabled, Owner = _owner,
                Clipped = Visible != null && !Visible.Value.Overlaps(new Rect(rect.position + Offset, rect.size)),
                Ordinal = clickable ? NextClickable(text ?? "") : 0
            });
        }

        /// <summary>Which Button or Toggle with this text of the running OnGUI this one is in the pass (0 for the first), counted once per control.</summary>
        static int NextClickable(string text) {
            Clickables.TryGetValue(text, out var n);
            Clickables[text] = n + 1;
            return n;
        }

        /// <summary>In the pass of a click queued by text: true for the Button or Toggle it was queued on (counted like the recording).</summary>
        internal static bool TakeQueuedClick(string text) {
            _ownerDepth ??= GUI.depth;
            if (CurrentEvent?.m_queuedClick != true || _queued is not { } q || q.Owner != _owner || q.Text != (text ?? "")) return false;
            if (NextClickable(q.Text) != q.Ordinal) return false;
            _queued = null;
            return true;
        }

        /// <summary>Queues a click on the Button or Toggle drawn last frame with this text; false when none was.</summary>
        internal static bool QueueClick(string text) {
            var clickable = _last.Where(c => (c.Kind == "Button" || c.Kind == "Toggle") && c.Owner).ToList();
            var match = clickable.FirstOrDefault(c => c.Text == text)
                ?? clickable.FirstOrDefault(c => string.Equals(c.Text, text, StringComparison.OrdinalIgnoreCase))
                ?? clickable.FirstOrDefault(c => c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match == null) return false;
            _queued = (match.Owner, match.Text, match.Ordinal);
            return true;
        }

        /// <summary>The controls drawn last frame: kind, text, state, screen rect; repeats of one line are counted, untitled shapes summed up.</summary>
        internal static IEnumerable<string> Describe() {
            var lines = new List<string>();
            string previous = null;
            int repeat = 0, untitled = 0;
            void Flush() {
                if (previous != null) lines.Add(repeat > 1 ? $"{previous} x{repeat}" : previous);
            }
            foreach (var c in _last) {
                if (c.Text.Length == 0 && c.Kind != "Window" && c.Kind != "TextField" && c.Kind != "Button") { untitled++; continue; }
                var line = c.Kind + (c.Text.Length > 0 ? $" \"{c.Text}\"" : "") + (c.Kind == "Window" ? $" of {c.Owner.GetType().Name}" : "")
                    + (c.On == true ? c.Kind == "TextField" ? " focused" : " on" : c.On == false ? " off" : "") + (c.Disabled ? " disabled" : "") + (c.Clipped ? " clipped" : "")
                    + string.Format(CultureInfo.InvariantCulture, " (x {0:0.#}, y {1:0.#}, w {2:0.#}, h {3:0.#})", c.Screen.x, c.Screen.y, c.Screen.width, c.Screen.height);
                var key = line.Substring(0, line.LastIndexOf(" (x ", StringComparison.Ordinal));
                if (previous != null && previous.StartsWith(key + " (x ", StringComparison.Ordinal)) { repeat++; continue; }
                Flush();
                previous = line;
                repeat = 1;
            }
            Flush();
            if (untitled > 0) lines.Add($"({untitled} shapes without text)");
            return lines;
        }
    }
}
