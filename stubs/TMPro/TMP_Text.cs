// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI, TMP_FontAsset): text state, sizes measured from the text.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
    public enum TextAlignmentOptions { TopLeft = 0x101, Center = 0x202, MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic {
        static readonly Regex Tags = new Regex("</?[a-zA-Z][^<>]*>");
        static readonly Regex Argument = new Regex(@"\{0(?::(\d+))?\}");

        [SerializeField] string m_text = "";

        public virtual string text {
            get => m_text;
            set {
                if (m_text == (value ?? "")) return;
                m_text = value ?? "";
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public int maxVisibleCharacters { get => m_maxVisible; set { m_maxVisible = value; SetVerticesDirty(); } }
        int m_maxVisible = 99999;
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        /// <summary>The text with {0} (or {0:N}, N decimals) replaced by the number.</summary>
        public void SetText(string sourceText, float arg0) =>
            text = Argument.Replace(sourceText, m => arg0.ToString(m.Groups[1].Success ? "F" + m.Groups[1].Value : "0.#####", CultureInfo.InvariantCulture));

        float CharWidth => fontSize * (fontStyle.HasFlag(FontStyles.Bold) ? 0.6f : 0.55f);
        float LineHeight => fontSize * 1.25f;

        string Visible(string source) => richText ? Tags.Replace(source ?? "", "") : source ?? "";

        /// <summary>The width of the longest line at the font size (about 0.55 x size per character).</summary>
        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;

        /// <summary>The size of the text laid out in this width: lines wrap at it unless wrapping is off.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) {
            var perLine = textWrappingMode == TextWrappingModes.NoWrap || float.IsInfinity(width) ? int.MaxValue : Math.Max(1, (int)(width / CharWidth));
            var (lines, widest) = StandIn.TextWrap.Wrap(Visible(text).Split('\n'), perLine);
            return new Vector2(widest * CharWidth, text.Length == 0 ? 0f : lines * LineHeight);
        }

        /// <summary>One quad per visible character, left to right on one line, up to maxVisibleCharacters.</summary>
        protected override void OnPopulateMesh(VertexHelper vh) {
            // TextMeshPro builds glyph geometry from the font; here each visible non-space
            // character is one plain quad on a single line.
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var shown = Visible(m_text).Where(c => !char.IsWhiteSpace(c)).Take(Math.Max(0, m_maxVisible)).Count();
            for (var i = 0; i < shown; i++)
                AddQuad(vh, new Rect(r.xMin + i * CharWidth, r.center.y - fontSize / 2f, CharWidth, fontSize), color, new Rect(0f, 0f, 1f, 1f));
        }
    }

    public class TextMeshProUGUI : TMP_Text {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy() => base.OnDestroy();
    }
}
