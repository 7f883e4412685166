// Stand-in for Unity's IMGUI controls (GUI, GUIUtility, Event, GL): controls answer the driver's events and record what they draw.
using System.Runtime.CompilerServices;
using StandIn;

namespace UnityEngine {
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event {
        internal EventType m_type;
        /// <summary>The mouse in GUI screen coordinates (origin top-left), before GUI.matrix and clips.</summary>
        internal Vector2 m_mouse;
        /// <summary>The pass that delivers a click queued by text.</summary>
        internal bool m_queuedClick;

        public static Event current => GuiDriver.CurrentEvent;

        public EventType type => m_type;
        /// <summary>The mouse in the current GUI space: GUI.matrix undone, window, area and scroll offsets removed.</summary>
        public Vector2 mousePosition => GuiDriver.ToLocal(m_mouse);
        public Vector2 delta { get; internal set; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shift { get; internal set; }
        public bool control { get; internal set; }
        public bool alt { get; internal set; }

        public void Use() {
            if (m_type != EventType.Repaint && m_type != EventType.Layout) m_type = EventType.Used;
        }

        /// <summary>Mouse events belong to the hot control while one is set; the others see Ignore.</summary>
        public EventType GetTypeForControl(int controlID) {
            var mouse = m_type == EventType.MouseDown || m_type == EventType.MouseUp || m_type == EventType.MouseDrag || m_type == EventType.MouseMove;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : m_type;
        }
    }

    public static class GUIUtility {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static bool hasModalWindow => false;

        public static int GetControlID(int hint, FocusType focus) => GuiDriver.NextId(hint);

        /// <summary>Puts a rotation by the angle (degrees) in front of GUI.matrix, around a point of GUI clip space unclipped to the screen (GUI.matrix not applied).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) {
            Vector3 pivot = pivotPoint + GuiDriver.Offset;
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }
    }

    public static class GUI {
        public delegate void WindowFunction(int id);

        const int ButtonHint = 0x4255, ToggleHint = 0x544F, SliderHint = 0x534C, TextHint = 0x5446, DragHint = 0x4457;
        static GUISkin _skin;

        /// <summary>The skin of the running OnGUI; the built-in one when none was set (each OnGUI starts with it).</summary>
        public static GUISkin skin { get => _skin ? _skin : GUISkin.Default; set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>Lower depth is drawn later (on top) and gets events first, from the next frame.</summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style) {
            if (Event.current.type != EventType.Repaint) return;
            if (content.image != null && string.IsNullOrEmpty(content.text)) GuiDriver.Record("Texture", content.image.name, position);
            else GuiDriver.Record("Label", content.text, position);
        }

        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);

        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);

        static void Box(Rect position, GUIContent content, GUIStyle style) {
            if (Event.current.type == EventType.Repaint) GuiDriver.Record("Box", content.text, position);
        }

        public static bool Button(Rect position, string text) => DoButton(position, new GUIContent(text), skin.button);

        public static bool Button(Rect position, Texture image) => DoButton(position, new GUIContent(image), skin.button);

        internal static bool DoButton(Rect position, GUIContent content, GUIStyle style) =>
            Clickable(position, content, GUIUtility.GetControlID(ButtonHint, FocusType.Passive), "Button", null);

        internal static bool DoToggle(Rect position, bool value, GUIContent content, GUIStyle style) =>
            Clickable(position, content, GUIUtility.GetControlID(ToggleHint, FocusType.Passive), "Toggle", value) ? !value : value;

        /// <summary>A button's events: press over it takes hotControl, release over it clicks; a click queued by its text (or image name) clicks too.</summary>
        static bool Clickable(Rect position, GUIContent content, int id, string kind, bool? on) {
            var text = string.IsNullOrEmpty(content.text) && content.image != null ? content.image.name : content.text;
            if (GuiDriver.TakeQueuedClick(text)) {
                if (!enabled) return false;
                Event.current.Use();
                return true;
            }
            switch (MouseEventOf(id, position, enabled)) {
                case EventType.MouseUp:
                    return enabled && GuiDriver.Hit(position);
                case EventType.Repaint:
                    GuiDriver.Record(kind, text, position, on);
                    break;
            }
            return false;
        }

        /// <summary>
        /// The event as this control sees it, its mouse events already used: a press over the rect (when pressable) takes
        /// hotControl, drags go to the control holding it, a release frees it. Mouse events it does not own are Ignore.
        /// </summary>
        static EventType MouseEventOf(int id, Rect position, bool pressable) {
            var e = Event.current;
            var type = e.GetTypeForControl(id);
            switch (type) {
                case EventType.MouseDown:
                    if (!pressable || !GuiDriver.Hit(position)) return EventType.Ignore;
                    GUIUtility.hotControl = id;
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id) return EventType.Ignore;
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return EventType.Ignore;
                    GUIUtility.hotControl = 0;
                    break;
                default:
                    return type;
            }
            e.Use();
            return type;
        }

        public static void DrawTexture(Rect position, Texture image) {
            if (Event.current.type == EventType.Repaint && image != null) GuiDriver.Record("Texture", image == Texture2D.whiteTexture ? "" : image.name, position);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) =>
            DrawTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        /// <summary>A press on the slider or a drag of it sets the value from the mouse's x.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) {
            var id = GUIUtility.GetControlID(SliderHint, FocusType.Passive);
            switch (MouseEventOf(id, position, enabled)) {
                case EventType.MouseDown:
                case EventType.MouseDrag:
                    return SliderValue(position, leftValue, rightValue, Event.current);
                case EventType.Repaint:
                    GuiDriver.Record("Slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), position);
                    break;
            }
            return value;
        }

        static float SliderValue(Rect position, float left, float right, Event e) {
            var thumb = skin.horizontalSliderThumb.fixedWidth;
            return Mathf.Lerp(left, right, (e.mousePosition.x - position.x - thumb / 2f) / Mathf.Max(1f, position.width - thumb));
        }

        public static string TextField(Rect position, string text) {
            var content = new GUIContent(text);
            DoTextField(position, GUIUtility.GetControlID(TextHint, FocusType.Keyboard), content, false, -1, skin.textField, null, '\0');
            return content.text;
        }

        /// <summary>A press focuses the field (keyboardControl); while focused it takes typed characters, Backspace, and Escape/Return to leave.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DoTextField(Rect position, int id, GUIContent content, bool multiline, int maxLength, GUIStyle style, string secureText, char maskChar) {
            var e = Event.current;
            switch (e.GetTypeForControl(id)) {
                case EventType.MouseDown:
                    if (enabled && GuiDriver.Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                    else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    var text = content.text ?? "";
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return && !multiline) GUIUtility.keyboardControl = 0;
                    else if (e.keyCode == KeyCode.Return) text += "\n";
                    else if (e.character >= ' ' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                    else break;
                    content.text = text;
                    e.Use();
                    break;
                case EventType.Repaint:
                    var shown = secureText != null ? new string(maskChar, secureText.Length) : content.text;
                    GuiDriver.Record("TextField", shown, position, GUIUtility.keyboardControl == id ? true : (bool?)null);
                    break;
            }
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) =>
            DoWindow(id, clientRect, func, new GUIContent(text), style, skin);

        /// <summary>Draws the window and runs its function inside it (coordinates relative to the window); returns the rect, moved by DragWindow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style, GUISkin skin) {
            var e = Event.current;
            if (e.type == EventType.Repaint) GuiDriver.Record("Window", title.text, clientRect);
            GuiDriver.BeginWindow(clientRect, style);
            Rect rect;
            try {
                GUI.skin = skin;
                func?.Invoke(id);
            }
            finally { rect = GuiDriver.EndWindow(); }
            if (e.type == EventType.MouseDown && GuiDriver.Hit(clientRect)) e.Use();
            return rect;
        }

        /// <summary>A press inside this rect of the window, then mouse drags, move the window.</summary>
        public static void DragWindow(Rect position) {
            switch (MouseEventOf(GUIUtility.GetControlID(DragHint, FocusType.Passive), position, true)) {
                case EventType.MouseDown:
                    GuiDriver.StartWindowDrag();
                    break;
                case EventType.MouseDrag:
                    GuiDriver.DragWindow();
                    break;
            }
        }
    }

    /// <summary>Low-level drawing: nothing is drawn, the calls keep no state.</summary>
    public static class GL {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
