// Stand-in for Unity's automatic IMGUI layout (GUILayout, GUILayoutUtility): the Layout pass measures, the other passes place.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine {
    public sealed class GUILayoutOption {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind m_kind;
        internal readonly float m_value;
        internal GUILayoutOption(Kind kind, float value) { m_kind = kind; m_value = value; }
    }

    /// <summary>One rect of a layout: measured from its style and content (or given sizes), then placed by its group.</summary>
    internal class LayoutEntry {
        static readonly RectOffset NoMargin = new RectOffset();
        internal readonly GUIStyle Style;
        internal readonly GUIContent Content;
        internal float BaseWidth, BaseHeight, MinWidth, MinHeight;
        internal float? Width, Height;
        internal bool? ExpandWidth, ExpandHeight;
        internal bool StretchWidth, StretchHeight;
        internal Rect Rect = new Rect(0f, 0f, 1f, 1f);
        /// <summary>The size CalcWidth measured; CalcHeight keeps its height unless the style wraps words.</summary>
        Vector2 _measured;

        internal LayoutEntry(GUIStyle style, GUIContent content, GUILayoutOption[] options) {
            Style = style;
            Content = content;
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
                switch (o.m_kind) {
                    case GUILayoutOption.Kind.Width: Width = o.m_value; break;
                    case GUILayoutOption.Kind.Height: Height = o.m_value; break;
                    case GUILayoutOption.Kind.ExpandWidth: ExpandWidth = o.m_value != 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: ExpandHeight = o.m_value != 0f; break;
                }
        }

        internal RectOffset Margin => Style?.margin ?? NoMargin;
        internal RectOffset Padding => Style?.padding ?? NoMargin;

        internal virtual void CalcWidth() {
            _measured = Content != null ? Style.CalcSize(Content) : new Vector2(BaseWidth, BaseHeight);
            MinWidth = Width ?? (Style != null && Style.wordWrap ? Mathf.Min(_measured.x, 80f) : _measured.x);
            StretchWidth = ExpandWidth ?? (Width == null && Style != null && Style.stretchWidth && Style.fixedWidth <= 0f);
        }

        internal virtual void CalcHeight() {
            MinHeight = Height ?? (Content != null && Style.wordWrap ? Style.CalcHeight(Content, Rect.width) : _measured.y);
            StretchHeight = ExpandHeight ?? (Height == null && Style != null && Style.stretchHeight);
        }

        internal virtual void SetHorizontal(float x, float width) { Rect.x = x; Rect.width = width; }

        internal virtual void SetVertical(float y, float height) { Rect.y = y; Rect.height = height; }
    }

    /// <summary>A vertical or horizontal run of entries (BeginVertical/BeginHorizontal, windows, areas, scroll view content).</summary>
    internal class LayoutGroup : LayoutEntry {
        internal readonly bool Vertical;
        internal readonly List<LayoutEntry> Entries = new List<LayoutEntry>();
        internal int Cursor;
        internal Vector2 Next;

        internal LayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) : base(style, null, options) { Vertical = vertical; }

        internal void Start() {
            Cursor = 0;
            Next = new Vector2(Rect.x + Padding.left, Rect.y + Padding.top);
        }

        internal override void CalcWidth() {
            foreach (var e in Entries) e.CalcWidth();
            var inner = Entries.Count == 0 ? 0f : Vertical ? Entries.Max(e => e.MinWidth + e.Margin.horizontal) : Entries.Sum(e => e.MinWidth + e.Margin.horizontal);
            MinWidth = Width ?? inner + Padding.horizontal;
            StretchWidth = ExpandWidth ?? (Width == null && Entries.Any(e => e.StretchWidth));
        }

        internal override void CalcHeight() {
            foreach (var e in Entries) e.CalcHeight();
            var inner = Entries.Count == 0 ? 0f : Vertical ? Entries.Sum(e => e.MinHeight + e.Margin.vertical) : Entries.Max(e => e.MinHeight + e.Margin.vertical);
            MinHeight = Height ?? inner + Padding.vertical;
            StretchHeight = ExpandHeight ?? (Height == null && Entries.Any(e => e.StretchHeight));
        }

        internal override void SetHorizontal(float x, float width) {
            base.SetHorizontal(x, width);
            float start = x + Padding.left, room = width - Padding.horizontal;
            if (Vertical) {
                foreach (var e in Entries) {
                    var available = room - e.Margin.horizontal;
                    e.SetHorizontal(start + e.Margin.left, Mathf.Max(0f, e.StretchWidth ? available : e.Width ?? Mathf.Min(e.MinWidth, available)));
                }
                return;
            }
            Distribute(Entries.Select(e => (e.MinWidth, e.StretchWidth, e.Width.HasValue, e.Margin.horizontal)).ToList(), room, out var sizes);
            for (var i = 0; i < Entries.Count; i++) {
                var e = Entries[i];
                e.SetHorizontal(start + e.Margin.left, sizes[i]);
                start += sizes[i] + e.Margin.horizontal;
            }
        }

        internal override void SetVertical(float y, float height) {
            base.SetVertical(y, height);
            float start = y + Padding.top, room = height - Padding.vertical;
            if (!Vertical) {
                foreach (var e in Entries) e.SetVertical(start + e.Margin.top, Mathf.Max(0f, e.StretchHeight ? room - e.Margin.vertical : e.MinHeight));
                return;
            }
            Distribute(Entries.Select(e => (e.MinHeight, e.StretchHeight, e.Height.HasValue, e.Margin.vertical)).ToList(), room, out var sizes);
            for (var i = 0; i < Entries.Count; i++) {
                var e = Entries[i];
                e.SetVertical(start + e.Margin.top, sizes[i]);
                start += sizes[i] + e.Margin.vertical;
            }
        }

        /// <summary>Sizes along the group: room left over goes to the stretching entries in equal parts; missing room is taken from the entries without a fixed size.</summary>
        static void Distribute(List<(float Min, bool Stretch, bool Fixed, int Margin)> entries, float room, out float[] sizes) {
            sizes = entries.Select(e => e.Min).ToArray();
            var extra = room - entries.Sum(e => e.Min + e.Margin);
            var stretching = entries.Count(e => e.Stretch);
            var shrinkable = entries.Where(e => !e.Fixed).Sum(e => e.Min);
            for (var i = 0; i < sizes.Length; i++) {
                if (extra > 0f && entries[i].Stretch) sizes[i] += extra / stretching;
                else if (extra < 0f && !entries[i].Fixed && shrinkable > 0f) sizes[i] = Mathf.Max(0f, sizes[i] + extra * entries[i].Min / shrinkable);
            }
        }

        /// <summary>Places an entry the Layout pass did not see (the GUI changed between passes) after the last one.</summary>
        internal void PlaceLate(LayoutEntry e) {
            e.CalcWidth();
            var width = !Vertical || !e.StretchWidth ? e.MinWidth : Rect.width - Padding.horizontal - e.Margin.horizontal;
            e.SetHorizontal(Next.x + e.Margin.left, width);
            e.CalcHeight();
            e.SetVertical(Next.y + e.Margin.top, e.MinHeight);
        }

        internal void Advance(LayoutEntry e) {
            if (Vertical) Next.y = e.Rect.yMax + e.Margin.bottom;
            else Next.x = e.Rect.xMax + e.Margin.right;
        }
    }

    /// <summary>A scroll view: the outer rect in its group, and a vertical content group laid out in the view's own coordinates.</summary>
    internal sealed class ScrollGroup : LayoutEntry {
        /// <summary>
        /// This stub always keeps room for a vertical bar beside the content, in both the measured
        /// width and the placed content width. Unity keeps that room only when the content is
        /// taller than the view, or when the vertical bar is forced to show.
        /// </summary>
        internal const float Bar = 16f;
        internal readonly LayoutGroup Inner = new LayoutGroup(true, null, null);

        internal ScrollGroup(GUIStyle style, GUILayoutOption[] options) : base(style, null, options) { }

        internal Rect View => new Rect(Rect.x + Padding.left, Rect.y + Padding.top, Rect.width - Padding.horizontal, Rect.height - Padding.vertical);

        internal override void CalcWidth() {
            Inner.CalcWidth();
            MinWidth = Width ?? Inner.MinWidth + Bar + Padding.horizontal;
            StretchWidth = ExpandWidth ?? Width == null;
        }

        internal override void CalcHeight() {
            Inner.CalcHeight();
            MinHeight = Height ?? Mathf.Min(Inner.MinHeight, 40f) + Padding.vertical;
            StretchHeight = ExpandHeight ?? Height == null;
        }

        internal override void SetHorizontal(float x, float width) {
            base.SetHorizontal(x, width);
            Inner.SetHorizontal(0f, Mathf.Max(Inner.MinWidth, width - Padding.horizontal - Bar));
        }

        internal override void SetVertical(float y, float height) {
            base.SetVertical(y, height);
            Inner.SetVertical(0f, Mathf.Max(Inner.MinHeight, height - Padding.vertical));
        }
    }

    public static class GUILayoutUtility {
        static readonly Dictionary<MonoBehaviour, List<(Rect Area, LayoutGroup Group)>> Layouts = new Dictionary<MonoBehaviour, List<(Rect, LayoutGroup)>>();
        static readonly List<LayoutGroup> Stack = new List<LayoutGroup>();
        static readonly List<int> RootDepths = new List<int>();
        internal static readonly List<(ScrollGroup Group, int Id)> Scrolls = new List<(ScrollGroup, int)>();
        static List<(Rect Area, LayoutGroup Group)> _roots;
        static int _rootIndex;
        static bool _measuring;

        internal static bool Measuring => _measuring;
        internal static LayoutGroup Top => Stack[Stack.Count - 1];

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Take(new LayoutEntry(null, null, options) { BaseWidth = width, BaseHeight = height }).Rect;

        internal static Rect GetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options) => Take(new LayoutEntry(style, content, options)).Rect;

        internal static void Prune() {
            foreach (var gone in Layouts.Keys.Where(o => !o).ToList()) Layouts.Remove(gone);
        }

        /// <summary>Starts a behaviour's OnGUI: the Layout pass records a new layout, the others replay the last one.</summary>
        internal static void BeginOwner(MonoBehaviour owner, bool measuring) {
            _measuring = measuring;
            Stack.Clear();
            Scrolls.Clear();
            RootDepths.Clear();
            if (measuring || !Layouts.TryGetValue(owner, out _roots)) Layouts[owner] = _roots = new List<(Rect, LayoutGroup)>();
            _rootIndex = 0;
            BeginRoot(new Rect(0f, 0f, Screen.width, Screen.height), null);
        }

        /// <summary>Ends a behaviour's OnGUI; after the Layout pass every root (screen, windows, areas) is measured and placed.</summary>
        internal static void EndOwner() {
            if (_measuring)
                foreach (var (area, group) in _roots) {
                    group.CalcWidth();
                    group.SetHorizontal(area.x, area.width);
                    group.CalcHeight();
                    group.SetVertical(area.y, area.height);
                }
            Stack.Clear();
            RootDepths.Clear();
        }

        internal static void BeginRoot(Rect area, GUIStyle style) {
            LayoutGroup group;
            if (!_measuring && _rootIndex < _roots.Count) group = _roots[_rootIndex].Group;
            else {
                group = new LayoutGroup(true, style, null) { Rect = area };
                _roots.Add((area, group));
            }
            _rootIndex++;
            group.Start();
            RootDepths.Add(Stack.Count);
            Stack.Add(group);
        }

        internal static void EndRoot() {
            if (RootDepths.Count == 0) return;
            var depth = RootDepths[RootDepths.Count - 1];
            RootDepths.RemoveAt(RootDepths.Count - 1);
            Stack.RemoveRange(depth, Stack.Count - depth);
        }

        /// <summary>The next entry of the current group: added when measuring, else the one measured (or placed late when the GUI changed).</summary>
        internal static T Take<T>(T made) where T : LayoutEntry {
            var group = Top;
            if (_measuring) {
                group.Entries.Add(made);
                return made;
            }
            // When the Layout pass recorded fewer entries than this pass asks for, this stub
            // builds the entry now and places it after the last one. Unity throws an
            // ArgumentException instead, because the group holds fewer controls than the current
            // pass requests.
            var entry = group.Cursor < group.Entries.Count ? group.Entries[group.Cursor] as T : null;
            if (entry == null || entry.GetType() != made.GetType() || entry is LayoutGroup g && g.Vertical != ((LayoutGroup)(object)made).Vertical) {
                entry = made;
                group.PlaceLate(entry);
            }
            group.Cursor++;
            group.Advance(entry);
            return entry;
        }

        internal static void Push(LayoutGroup group) {
            group.Start();
            Stack.Add(group);
        }

        internal static void Pop() {
            var floor = RootDepths.Count == 0 ? 1 : RootDepths[RootDepths.Count - 1] + 1;
            // An End call with no group left above the current screen or area root is ignored here
            // without any message. Unity logs an error when there is no layout group left to end.
            if (Stack.Count > floor) Stack.RemoveAt(Stack.Count - 1);
        }
    }

    public static class GUILayout {
        const int ScrollHint = 0x5356;
        static readonly Dictionary<int, Vector2> Wheel = new Dictionary<int, Vector2>();

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), GUI.skin.label, options);

        static void Label(GUIContent content, GUIStyle style, GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) {
            var content = new GUIContent(text);
            return GUI.DoButton(GUILayoutUtility.GetRect(content, GUI.skin.button, options), content, GUI.skin.button);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) {
            var content = new GUIContent(text);
            return GUI.DoToggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.horizontalSlider, options), value, leftValue, rightValue);

        public static void Space(float pixels) {
            var vertical = GUILayoutUtility.Top.Vertical;
            GUILayoutUtility.Take(new LayoutEntry(null, null, null) { BaseWidth = vertical ? 0f : pixels, BaseHeight = vertical ? pixels : 0f });
        }

        public static void FlexibleSpace() {
            var vertical = GUILayoutUtility.Top.Vertical;
            GUILayoutUtility.Take(new LayoutEntry(null, null, null) { ExpandWidth = !vertical, ExpandHeight = vertical });
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(false, null, options);

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);

        static void Begin(bool vertical, GUIStyle style, GUILayoutOption[] options) {
            GUILayoutUtility.Push(GUILayoutUtility.Take(new LayoutGroup(vertical, style, options)));
        }

        public static void EndHorizontal() => GUILayoutUtility.Pop();

        public static void EndVertical() => GUILayoutUtility.Pop();

        public static void BeginArea(Rect screenRect) {
            GuiDriver.PushClip(screenRect, Vector2.zero);
            GUILayoutUtility.BeginRoot(new Rect(0f, 0f, screenRect.width, screenRect.height), null);
        }

        public static void EndArea() {
            GUILayoutUtility.EndRoot();
            GuiDriver.PopClip();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, GUI.skin.scrollView, options);

        /// <summary>Content inside is offset by the scroll position (clamped to the content) and clipped to the view; the wheel over it scrolls.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) {
            var id = GUIUtility.GetControlID(ScrollHint, FocusType.Passive);
            var scroll = GUILayoutUtility.Take(new ScrollGroup(style, options));
            if (Wheel.TryGetValue(id, out var wheel)) { scrollPosition += wheel; Wheel.Remove(id); }
            var view = scroll.View;
            if (!GUILayoutUtility.Measuring) {
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, scroll.Inner.Rect.width + ScrollGroup.Bar - view.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, scroll.Inner.Rect.height - view.height));
            }
            GuiDriver.PushClip(view, scrollPosition);
            GUILayoutUtility.Push(scroll.Inner);
            GUILayoutUtility.Scrolls.Add((scroll, id));
            return scrollPosition;
        }

        public static void EndScrollView() {
            var scrolls = GUILayoutUtility.Scrolls;
            if (scrolls.Count == 0) return;
            var (scroll, id) = scrolls[scrolls.Count - 1];
            scrolls.RemoveAt(scrolls.Count - 1);
            GUILayoutUtility.Pop();
            GuiDriver.PopClip();
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && GuiDriver.Hit(scroll.View)) {
                Wheel[id] = e.delta * 20f;
                e.Use();
            }
        }
    }
}
