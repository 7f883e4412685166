// Stand-in for Unity's IMGUI styles (GUISkin, GUIStyle, RectOffset, Font): style state and text measurement from the text, with the word wrapping TMP_Text shares.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine {
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class Font : Object {
        /// <summary>Code point ranges the font has glyphs for.</summary>
        internal readonly List<(int First, int Last)> m_ranges = new List<(int, int)> { (0x20, 0x24F), (0x370, 0x52F), (0x2000, 0x206F) };
        static readonly string[] CjkFamilies = { "CJK", "YaHei", "JhengHei", "PingFang", "DengXian", "SimSun", "MingLiU", "WenQuanYi", "Arial Unicode", "Noto Sans SC", "Noto Sans TC" };

        public Font() { }

        public Font(string name) {
            this.name = name;
            if (CjkFamilies.Any(f => name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                m_ranges.AddRange(new[] { (0x3000, 0x30FF), (0x3400, 0x4DBF), (0x4E00, 0x9FFF), (0xF900, 0xFAFF), (0xFF00, 0xFFEF) });
        }

        /// <summary>
        /// Answers only from the fixed code point ranges, plus the CJK ranges that a matching
        /// family name adds, so the real font file is never consulted. Unity checks the glyphs the
        /// font actually has.
        /// </summary>
        public bool HasCharacter(char c) => m_ranges.Any(r => c >= r.First && c <= r.Last);

        /// <summary>A dynamic font falling back through the named OS fonts: it has every glyph any of them has.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) {
            // The size argument is not used in this stub. Unity creates the dynamic font at that
            // size.
            var font = new Font(fontnames[0]);
            foreach (var other in fontnames.Skip(1)) font.m_ranges.AddRange(new Font(other).m_ranges);
            return font;
        }
    }

    public class GUIContent {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
    }

    public class GUIStyleState {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle {
        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other) {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        float Size => fontSize > 0 ? fontSize : 13f;
        float CharWidth => Size * (fontStyle == FontStyle.Normal ? 0.55f : 0.6f);
        float LineHeight => Mathf.Ceil(Size * 1.3f);

        string[] Lines(GUIContent content) {
            var text = content?.text ?? "";
            if (richText) text = Tags.Replace(text, "");
            return text.Split('\n');
        }

        /// <summary>Width: about 0.55 x font size per character; height: the lines; both plus padding. An image adds its size.</summary>
        public Vector2 CalcSize(GUIContent content) {
            var lines = Lines(content);
            // Widths here are estimated from the character count rather than measured from font
            // glyphs as Unity does. For example, "Hello" in the default label style is 5 × 13 ×
            // 0.55 = 35.75, ceiled to 36, plus 4 of padding, giving 40 wide. The height is one
            // line of Ceil(13 × 1.3) = 17 plus 3 of padding, giving 20.
            var width = lines.Max(l => l.Length) * CharWidth;
            var height = content?.text?.Length > 0 ? lines.Length * LineHeight : 0f;
            if (content?.image != null) { width += content.image.width; height = Mathf.Max(height, content.image.height); }
            else if (height == 0f) height = LineHeight;
            return new Vector2(fixedWidth > 0f ? fixedWidth : Mathf.Ceil(width) + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : height + padding.vertical);
        }

        /// <summary>The height of the content at this width, wrapping words when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width) {
            if (!wordWrap || fixedHeight > 0f || content?.image != null) return CalcSize(content).y;
            // Lines are wrapped by character count here, where Unity wraps by measured glyph
            // widths. For example, the default textArea at width 100 gives (100 − 6) / 7.15 ≈
            // 13.1, truncated to 13 characters per line. Each line then adds 17 to the height.
            var perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            return StandIn.TextWrap.Wrap(Lines(content), perLine).Lines * LineHeight + padding.vertical;
        }

        /// <summary>Draws the style in the Repaint pass: recorded like a box.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
            if (Event.current?.type == EventType.Repaint) StandIn.GuiDriver.Record("Box", content?.text, position);
        }
    }

    public sealed class GUISettings {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
        internal GUISettings Copy() => new GUISettings { cursorColor = cursorColor, selectionColor = selectionColor };
    }

    public sealed class GUISkin : ScriptableObject {
        static GUISkin _default;

        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalSlider { get; set; } = new GUIStyle();
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUISettings settings { get; set; } = new GUISettings();

        IEnumerable<GUIStyle> Styles => new[] {
            box, button, label, toggle, window, textField, textArea, horizontalSlider, horizontalSliderThumb, verticalSlider,
            verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, verticalScrollbar, verticalScrollbarThumb, scrollView
        };

        /// <summary>Instantiate gives the copy its own styles.</summary>
        internal override Object CopyAsset() {
            var copy = (GUISkin)base.CopyAsset();
            var styles = Styles.Select(s => new GUIStyle(s)).ToArray();
            copy.box = styles[0]; copy.button = styles[1]; copy.label = styles[2]; copy.toggle = styles[3]; copy.window = styles[4];
            copy.textField = styles[5]; copy.textArea = styles[6]; copy.horizontalSlider = styles[7]; copy.horizontalSliderThumb = styles[8];
            copy.verticalSlider = styles[9]; copy.verticalSliderThumb = styles[10]; copy.horizontalScrollbar = styles[11];
            copy.horizontalScrollbarThumb = styles[12]; copy.verticalScrollbar = styles[13]; copy.verticalScrollbarThumb = styles[14];
            copy.scrollView = styles[15];
            copy.settings = settings.Copy();
            return copy;
        }

        /// <summary>The built-in skin GUI.skin starts each OnGUI with: font size 13, Unity-like paddings and margins.</summary>
        internal static GUISkin Default {
            get {
                if (_default) return _default;
                _default = CreateInstance<GUISkin>();
                _default.name = "GameSkin";
                _default.hideFlags = HideFlags.HideAndDontSave;
                foreach (var style in _default.Styles) { style.fontSize = 13; style.normal.textColor = style.onNormal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f); }
                Set(_default.box, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter);
                Set(_default.button, new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.MiddleCenter);
                Set(_default.label, new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
                Set(_default.toggle, new RectOffset(16, 2, 3, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
                Set(_default.window, new RectOffset(8, 8, 20, 8), new RectOffset(), TextAnchor.UpperCenter);
                Set(_default.textField, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
                Set(_default.textArea, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft);
                _default.textArea.wordWrap = true;
                Set(_default.horizontalSlider, new RectOffset(), new RectOffset(4, 4, 4, 4), TextAnchor.MiddleLeft);
                _default.horizontalSlider.fixedHeight = _default.horizontalSliderThumb.fixedWidth = _default.horizontalSliderThumb.fixedHeight = 12f;
                _default.verticalSlider.fixedWidth = _default.verticalSliderThumb.fixedWidth = _default.verticalSliderThumb.fixedHeight = 12f;
                _default.horizontalScrollbar.fixedHeight = _default.verticalScrollbar.fixedWidth = 15f;
                _default.scrollView.stretchHeight = true;
                return _default;
            }
        }

        static void Set(GUIStyle style, RectOffset padding, RectOffset margin, TextAnchor alignment) {
            style.padding = padding;
            style.margin = margin;
            style.alignment = alignment;
        }
    }
}

namespace StandIn {
    /// <summary>Word wrapping in characters, shared by GUIStyle.CalcHeight and TMP_Text.GetPreferredValues.</summary>
    internal static class TextWrap {
        /// <summary>
        /// Lays the lines out at most perLine characters wide, breaking at spaces and cutting words longer than a line:
        /// how many lines that makes and how many characters the widest has.
        /// </summary>
        internal static (int Lines, int Widest) Wrap(IEnumerable<string> lines, int perLine) {
            int count = 0, widest = 0;
            foreach (var line in lines) {
                var used = 0;
                count++;
                foreach (var word in line.Split(' ')) {
                    if (used > 0 && used + 1 + word.Length > perLine) { widest = Math.Max(widest, used); count++; used = 0; }
                    else if (used > 0) used++;
                    used += word.Length;
                    while (used > perLine) { widest = perLine; count++; used -= perLine; }
                }
                widest = Math.Max(widest, used);
            }
            return (count, widest);
        }
    }
}
