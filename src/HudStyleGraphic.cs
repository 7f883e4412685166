/*
 * Draws themed decorations as procedural UI meshes: a base class supplies motif accent colours
 * plus quad, line and diamond primitives, and a map frame builds a feathered haze band, an accent
 * line and repeated edge glyphs around its rect. Configure stores the settings and marks the
 * vertices dirty only when something changed, and OnPopulateMesh rebuilds the whole mesh from the
 * stored values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

abstract class HudStyleGraphic : MaskableGraphic
{
    /// <summary>
    /// Ash and any motif not listed here use the fallback colour.
    /// </summary>
    protected static Color Accent(HudMotif style) => style switch
    {
        HudMotif.Runes => new Color32(226, 201, 146, 255),
        HudMotif.Bronze => new Color32(224, 160, 91, 255),
        HudMotif.Fjord => new Color32(122, 221, 210, 255),
        HudMotif.Crystal => new Color32(178, 188, 255, 255),
        _ => new Color32(255, 132, 81, 255),
    };

    /// <summary>
    /// Scales the existing alpha rather than replacing it.
    /// </summary>
    protected static Color Alpha(Color c, float a) { c.a *= a; return c; }

    /// <summary>
    /// Builds two triangles (a,b,c) and (a,c,d); a and b take the first colour and c and d the
    /// second, so the colour blends across the quad.
    /// </summary>
    protected static void Quad(VertexHelper v, Vector2 a, Vector2 b, Vector2 c, Vector2 d,
        Color outer, Color inner)
    {
        int i = v.currentVertCount;
        v.AddVert(a, outer, Vector2.zero);
        v.AddVert(b, outer, Vector2.zero);
        v.AddVert(c, inner, Vector2.zero);
        v.AddVert(d, inner, Vector2.zero);
        v.AddTriangle(i, i + 1, i + 2);
        v.AddTriangle(i, i + 2, i + 3);
    }

    /// <summary>
    /// Offsets both ends by half the width along the perpendicular, giving a band centred on the
    /// segment.
    /// </summary>
    protected static void Line(VertexHelper v, Vector2 from, Vector2 to, float width, Color ink)
    {
        Vector2 along = (to - from).normalized;
        Vector2 normal = new(-along.y, along.x);
        Vector2 offset = normal * (width * .5f);
        Quad(v, from - offset, to - offset, to + offset, from + offset, ink, ink);
    }

    /// <summary>
    /// Makes a diamond whose tips lie x along and y across from the centre.
    /// </summary>
    protected static void Gem(VertexHelper v, Vector2 center, Vector2 along, Vector2 normal,
        float x, float y, Color ink)
    {
        Quad(v, center - along * x, center - normal * y,
            center + along * x, center + normal * y, ink, ink);
    }
}

sealed class MapFrameGraphic : HudStyleGraphic
{
    /// <summary>
    /// Corner positions, plus per-corner diagonal directions pointing into the rect, shared by Ring
    /// and the glyph placement.
    /// </summary>
    readonly Vector2[] _outer = new Vector2[4];
    readonly Vector2[] _delta = new Vector2[4];
    HudMotif _style;
    Color _accent;
    float _width, _opacity, _feather;

    internal void Configure(HudStyleSettings.Frame options)
    {
        HudMotif style = options.EffectiveTheme;
        // A matched theme set's metal colour overrides the motif accent.
        Color accent = HudThemeSet.Matched ? HudThemeSet.Current.Metal : Accent(style);
        if (_style == style && _accent == accent && _width == options.Thickness.Value &&
            _opacity == options.Opacity.Value && _feather == options.Feather.Value) return;
        _style = style; _accent = accent; _width = options.Thickness.Value;
        _opacity = options.Opacity.Value; _feather = options.Feather.Value;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper v)
    {
        v.Clear();
        Rect r = rectTransform.rect;
        if (_style == HudMotif.Original || _opacity <= 0 || r.width < 2 || r.height < 2) return;
        // The width is capped at 20% of the shorter side, so thickness 30 on a 100×80 rect gives
        // 16.
        float width = Mathf.Min(_width, Mathf.Min(r.width, r.height) * .20f);
        _outer[0] = new Vector2(r.xMin, r.yMin); _outer[1] = new Vector2(r.xMax, r.yMin);
        _outer[2] = new Vector2(r.xMax, r.yMax); _outer[3] = new Vector2(r.xMin, r.yMax);
        _delta[0] = new Vector2(1, 1); _delta[1] = new Vector2(-1, 1);
        _delta[2] = new Vector2(-1, -1); _delta[3] = new Vector2(1, -1);

        Color accent = _accent;
        Color ink = Alpha(accent, _opacity);
        Color haze = Alpha(Color.Lerp(new Color(.035f, .055f, .065f, 1), accent, .16f), _opacity);
        // The haze fades in, stays solid, then fades out; width 10 with feather 1 gives an inset
        // of 4.8, so the solid band spans 4.8 to 5.2, and larger feathers drop it entirely.
        float inset = width * .48f * _feather;
        Ring(v, 0, inset, Alpha(haze, 0), haze);
        Ring(v, inset, width - inset, haze, haze);
        Ring(v, width - inset, width, haze, Alpha(haze, 0));

        // The accent line is never thinner than 0.65 units.
        float margin = width * .34f, line = Mathf.Max(.65f, width * .13f);
        Ring(v, margin, margin + line, ink, ink);
        if (_style == HudMotif.Bronze || _style == HudMotif.Crystal)
            Ring(v, width * .66f, width * .66f + line * .6f,
                Alpha(ink, .65f), Alpha(ink, .65f));
        for (int i = 0; i < 4; i++)
        {
            int next = (i + 1) % 4;
            // Edge endpoints are pulled in diagonally by 0.54 × width, and each corner gets a
            // diamond.
            Vector2 a = _outer[i] + _delta[i] * width * .54f;
            Vector2 b = _outer[next] + _delta[next] * width * .54f;
            Vector2 along = (b - a).normalized, across = new(-along.y, along.x);
            Gem(v, a, along, across, line * 2.7f, line * 2.7f, ink);
            // One glyph per 22 + 2.2 × width units of edge, clamped to 1..64; an edge of 200 with
            // width 10 gives 200/44 ≈ 4.5, rounded to 5.
            int glyphs = Mathf.Clamp(Mathf.RoundToInt(Vector2.Distance(a, b) / (22 + width * 2.2f)), 1, 64);
            for (int g = 0; g < glyphs; g++)
            {
                Vector2 p = Vector2.Lerp(a, b, (g + .5f) / glyphs);
                if (_style == HudMotif.Bronze)
                    Gem(v, p, along, across, line * 1.25f, line * 1.25f, ink);
                else if (_style == HudMotif.Crystal)
                    Gem(v, p, along, across, width * .92f, width * .26f, ink);
                else if (_style == HudMotif.Runes)
                {
                    Line(v, p - across * width * .28f, p + across * width * .32f, line, ink);
                    Line(v, p + across * width * .12f, p + along * width * .65f - across * width * .24f, line, ink);
                }
                else
                {
                    // Fjord, Ash and any other motif draw a chevron; Fjord's arms are wider, and
                    // Ash adds an extra stroke.
                    float arm = _style == HudMotif.Fjord ? width * 1.5f : width * .68f;
                    Vector2 head = p + across * width * .30f;
                    Line(v, p - along * arm, head, line, ink);
                    Line(v, head, p + along * arm, line, ink);
                    if (_style == HudMotif.Ash)
                        Line(v, p + along * (arm * .5f), p + along * arm + across * width * .4f, line, ink);
                }
            }
        }
    }

    /// <summary>
    /// Draws four trapezoids between two inset distances; the deltas are unit per axis, so distance
    /// d moves each corner d in both x and y, with from at the inner distance and to at the outer.
    /// </summary>
    void Ring(VertexHelper v, float inner, float outer, Color from, Color to)
    {
        if (outer <= inner) return;
        for (int i = 0; i < 4; i++)
        {
            int next = (i + 1) % 4;
            Quad(v, _outer[i] + _delta[i] * inner, _outer[next] + _delta[next] * inner,
                _outer[next] + _delta[next] * outer, _outer[i] + _delta[i] * outer, from, to);
        }
    }
}
