/*
 * Draws one of three instrument gauges (a dial, a row of five tokens or a flask) as a custom UI
 * mesh, and takes over the number text of an existing TMP label. Attach saves and hides the source
 * label's characters, then builds a child text that copies its font. Display is called repeatedly:
 * it rebuilds the layout only when the model changes, mirrors the source text, and marks the mesh
 * dirty only when the clamped amount or trail changes. OnPopulateMesh then sends drawing to Dial,
 * Tokens or Flask, which build everything from arcs, boxes, clipped glyph fans and vessel
 * profiles. The resource index chosen at Attach selects the colour, glyph, vessel and position, so
 * it must lie in 0..3.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

/// <summary>HUD-native gauges that replace the legacy icon/count pair.</summary>
internal sealed class InstrumentGaugeGraphic : HudStyleGraphic
{
    /// <summary>
    /// Shared palette used by every drawing method. Accent colours come from Ink instead, indexed
    /// by resource.
    /// </summary>
    private static readonly Color32 Brass = new(201, 169, 112, 255);
    private static readonly Color32 Silver = new(163, 186, 189, 255);
    private static readonly Color32 Face = new(26, 37, 43, 255);
    private static readonly Color32 Shadow = new(17, 25, 30, 255);
    /// <summary>
    /// One accent per resource, in the same order as Symbols and Vessels. Each of these tables has
    /// four entries, so any resource outside 0..3 throws when it is indexed.
    /// </summary>
    internal static readonly Color32[] Ink =
    {
        new(235, 92, 104, 255), new(246, 192, 74, 255), new(174, 132, 255, 255), new(251, 127, 59, 255),
    };
    // Normalized glyphs. The fill sweeps from the foot upward.
    private static readonly Vector2[][] Symbols =
    {
        new[]
        {
            new Vector2(0.00f, 0.27f), new Vector2(-0.14f, 0.46f), new Vector2(-0.33f, 0.49f),
            new Vector2(-0.48f, 0.36f), new Vector2(-0.50f, 0.15f), new Vector2(-0.39f, -0.09f),
            new Vector2(0.00f, -0.49f), new Vector2(0.39f, -0.09f), new Vector2(0.50f, 0.15f),
            new Vector2(0.48f, 0.36f), new Vector2(0.33f, 0.49f), new Vector2(0.14f, 0.46f),
        },
        new[]
        {
            new Vector2(0.45f, 0.50f), new Vector2(0.13f, 0.46f), new Vector2(-0.18f, 0.34f),
            new Vector2(-0.40f, 0.12f), new Vector2(-0.44f, -0.15f), new Vector2(-0.35f, -0.38f),
            new Vector2(-0.47f, -0.48f), new Vector2(-0.38f, -0.50f), new Vector2(-0.25f, -0.37f),
            new Vector2(0.02f, -0.36f), new Vector2(0.26f, -0.16f), new Vector2(0.40f, 0.14f),
        },
        new[]
        {
            new Vector2(0.00f, 0.50f), new Vector2(-0.37f, 0.14f), new Vector2(-0.32f, -0.19f),
            new Vector2(0.00f, -0.50f), new Vector2(0.32f, -0.19f), new Vector2(0.37f, 0.14f),
        },
        new[]
        {
            new Vector2(0.03f, 0.50f), new Vector2(-0.21f, 0.31f), new Vector2(-0.23f, 0.08f),
            new Vector2(-0.36f, 0.25f), new Vector2(-0.45f, 0.02f), new Vector2(-0.40f, -0.25f),
            new Vector2(-0.21f, -0.45f), new Vector2(0.02f, -0.50f), new Vector2(0.28f, -0.41f),
            new Vector2(0.44f, -0.18f), new Vector2(0.42f, 0.11f), new Vector2(0.29f, 0.30f),
            new Vector2(0.17f, 0.09f), new Vector2(0.10f, 0.26f),
        },
    };
    /// <summary>
    /// Each point is (height, half-width fraction). x rises from 0 at the foot to 1 at the top, and
    /// y scales the half width at that height. Glass relies on x increasing along the array.
    /// </summary>
    private static readonly Vector2[][] Vessels =
    {
        new[]
        {
            new Vector2(0f, 0.31f), new Vector2(0.07f, 0.62f), new Vector2(0.22f, 0.90f), new Vector2(0.43f, 1f),
            new Vector2(0.61f, 0.93f), new Vector2(0.76f, 0.73f), new Vector2(0.91f, 0.38f), new Vector2(1f, 0.27f),
        },
        new[]
        {
            new Vector2(0f, 0.64f), new Vector2(0.09f, 0.89f), new Vector2(0.30f, 0.93f), new Vector2(0.69f, 0.93f),
            new Vector2(0.82f, 0.83f), new Vector2(0.94f, 0.38f), new Vector2(1f, 0.29f),
        },
        new[]
        {
            new Vector2(0f, 0.15f), new Vector2(0.12f, 0.42f), new Vector2(0.48f, 0.91f), new Vector2(0.68f, 1f),
            new Vector2(0.80f, 0.76f), new Vector2(0.94f, 0.34f), new Vector2(1f, 0.25f),
        },
        new[]
        {
            new Vector2(0f, 0.67f), new Vector2(0.09f, 0.96f), new Vector2(0.20f, 1f), new Vector2(0.61f, 0.68f),
            new Vector2(0.88f, 0.34f), new Vector2(1f, 0.26f),
        },
    };
    /// <summary>
    /// Scratch buffer for Clip. Four slots are enough because a triangle cut by one horizontal line
    /// keeps at most four corners. It is reused for every triangle, so its contents are valid only
    /// inside one Silhouette step.
    /// </summary>
    private readonly Vector2[] _clipped = new Vector2[4];
    private TMP_Text _source;
    internal TMP_Text Number => _number;
    private TextMeshProUGUI _number;
    private int _resource;
    /// <summary>
    /// Holds the source label's visible character count from before Attach hid it. Detach restores
    /// this count, and it also decides whether the mirrored number is shown.
    /// </summary>
    private int _visibleCharacters;
    internal GaugeModel Model => _model;
    private GaugeModel _model;
    /// <summary>
    /// The last drawn amount and trail, already clamped to 0..1. Display compares new values
    /// against them to skip redundant mesh rebuilds.
    /// </summary>
    private float _value;
    private float _trail;

    /// <summary>
    /// Must run before any Display that changes the model, because Arrange dereferences _number.
    /// The new object stays inactive while its text component is configured and is activated only
    /// at the end.
    /// </summary>
    internal void Attach(int resource, TMP_Text source)
    {
        _resource = resource;
        _source = source;
        _visibleCharacters = source.maxVisibleCharacters;
        source.maxVisibleCharacters = 0;

        var go = new GameObject("Value", typeof(RectTransform), typeof(CanvasRenderer));
        go.SetActive(false);
        _number = go.AddComponent<TextMeshProUGUI>();
        _number.rectTransform.SetParent(rectTransform, false);
        _number.font = source.font;
        _number.fontSharedMaterial = source.fontSharedMaterial;
        _number.color = Color.white;
        _number.alignment = TextAlignmentOptions.Center;
        _number.textWrappingMode = TextWrappingModes.NoWrap;
        _number.enableAutoSizing = true;
        _number.fontSizeMin = 8;
        _number.overflowMode = TextOverflowModes.Overflow;
        _number.raycastTarget = false;
        _number.maxVisibleCharacters = _visibleCharacters;
        go.SetActive(true);
    }

    /// <summary>
    /// Restores the saved count only if the source is still hidden at 0, so a count set elsewhere
    /// in the meantime is left alone. Clearing _source makes later Display calls disable the
    /// mirrored number.
    /// </summary>
    internal void Detach()
    {
        if (_source && _source.maxVisibleCharacters == 0)
        {
            _source.maxVisibleCharacters = _visibleCharacters;
        }

        _source = null;
    }

    /// <summary>
    /// Detaches first so the source label gets its characters back before this graphic goes away.
    /// </summary>
    protected override void OnDestroy()
    {
        Detach();
        base.OnDestroy();
    }

    /// <summary>
    /// Changing the model repositions and resizes the graphic and forces a redraw, even when the
    /// amounts are unchanged.
    /// </summary>
    internal void Display(GaugeModel model, float amount, float trail)
    {
        if (_model != model)
        {
            _model = model;
            Arrange();
            SetVerticesDirty();
        }

        // The number is shown only while the source label is active and had a nonzero visible
        // count before Attach hid it.
        if (_source)
        {
            var show = _source.isActiveAndEnabled && _visibleCharacters > 0;
            if (_number.enabled != show)
            {
                _number.enabled = show;
            }

            if (_number.text != _source.text)
            {
                _number.text = _source.text;
            }
        }
        else if (_number)
        {
            _number.enabled = false;
        }

        var value = Normalize(amount);
        var rear = Normalize(trail);
        // Approximate equality avoids redrawing on float jitter. The text mirroring above still
        // runs on every call.
        if (Mathf.Approximately(value, _value) && Mathf.Approximately(rear, _trail))
        {
            return;
        }

        _value = value;
        _trail = rear;
        SetVerticesDirty();
    }

    /// <summary>
    /// NaN becomes 0 and other values are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private static float Normalize(float value) => float.IsNaN(value) ? 0f : Mathf.Clamp01(value);

    /// <summary>
    /// Resource 0 is anchored at the parent's left middle. With the default 62x62 size it is offset
    /// to (37, 31), which leaves a 6-unit gap and puts its bottom edge on the anchor. Other
    /// resources sit around the parent's centre at x = (resource - 2) * 140, so 1, 2 and 3 land at
    /// -140, 0 and 140, at y 54.
    /// </summary>
    private void Arrange()
    {
        var talismans = _model == GaugeModel.Talismans;
        var flask = _model == GaugeModel.Flasks;
        var size = talismans ? new Vector2(124f, 42f) : flask ? new Vector2(50f, 72f) : new Vector2(62f, 62f);
        var graphic = rectTransform;
        var parent = (RectTransform)graphic.parent;
        graphic.pivot = new Vector2(0.5f, 0.5f);
        graphic.anchorMin = graphic.anchorMax = new Vector2(_resource == 0 ? 0f : 0.5f, 0.5f);
        graphic.sizeDelta = size;
        // Using the inverse of the parent's rotation for both the rotation and the offset cancels
        // the parent's turn. In the grandparent's frame the gauge then looks upright and its
        // offset equals the unrotated position.
        graphic.localRotation = Quaternion.Inverse(parent.localRotation);
        var position = _resource == 0
            ? new Vector2(size.x * 0.5f + 6f, size.y * 0.5f)
            : new Vector2((_resource - 2) * 140, 54f);
        graphic.anchoredPosition = graphic.localRotation * position;

        var text = _number.rectTransform;
        text.anchorMin = text.anchorMax = new Vector2(0.5f, 0.5f);
        text.pivot = new Vector2(0.5f, 0.5f);
        // The text box and maximum font size depend on the model. For flasks the number sits low,
        // near the base box that Flask draws.
        text.sizeDelta = new Vector2(talismans ? 42 : flask ? 35 : 36, talismans ? 16 : flask ? 17 : 19);
        text.anchoredPosition = new Vector2(0, talismans ? -12 : flask ? -26 : -2);
        _number.fontSizeMax = talismans ? 14 : flask ? 15 : 17;
    }

    /// <summary>
    /// The mesh is cleared first, and there is no default case. Any other model value therefore
    /// renders as an empty mesh.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper v)
    {
        v.Clear();
        switch (_model)
        {
            case GaugeModel.Astrolabes: Dial(v); break;
            case GaugeModel.Talismans: Tokens(v); break;
            case GaugeModel.Flasks: Flask(v); break;
        }
    }

    /// <summary>
    /// Angles are in degrees, counterclockwise from +x. So 90 points up and 225 points to the lower
    /// left.
    /// </summary>
    private static Vector2 Compass(float degrees)
    {
        var radians = degrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    /// <summary>
    /// Inner vertices get the inside colour and outer vertices the outside colour. A negative sweep
    /// runs clockwise.
    /// </summary>
    private static void Arc(VertexHelper v, float inner, float outer, float start, float sweep, Color inside, Color outside)
    {
        if (Mathf.Abs(sweep) < 0.001f)
        {
            return;
        }

        // Each segment covers at most 6 degrees. A full 360 circle uses 60 quads and the -270
        // gauge track uses 45.
        var segments = Mathf.CeilToInt(Mathf.Abs(sweep) / 6f);
        var a = Compass(start);
        for (var step = 1; step <= segments; step++)
        {
            var b = Compass(start + sweep * step / segments);
            Quad(v, a * inner, b * inner, b * outer, a * outer, inside, outside);
            a = b;
        }
    }

    private static void Box(VertexHelper v, float x, float y, float width, float height, Color lower, Color upper)
    {
        Quad(v, new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height), lower, upper);
    }

    /// <summary>
    /// The track starts at 225 degrees and sweeps clockwise 270 degrees to -45. With a value of 0.5
    /// the pointer sits at 225 - 135 = 90, straight up.
    /// </summary>
    private void Dial(VertexHelper v)
    {
        var accent = Ink[_resource];
        var rim = Color.Lerp(Brass, Silver, 0.22f);
        Arc(v, 0f, 29f, 0f, 360f, Face, Shadow);
        Arc(v, 28f, 30f, 0f, 360f, Color.Lerp(Shadow, rim, 0.32f), rim);
        Arc(v, 17.4f, 18.1f, 0f, 360f, Shadow, Color.Lerp(Shadow, rim, 0.65f));
        Arc(v, 19.5f, 25f, 225f, -270f, Shadow, new Color32(68, 77, 80, 255));
        // The rear marker shows the trailing value while it stays above the current one.
        if (_trail > _value)
        {
            Arc(v, 19.5f, 25f, 225f, -270f * _trail, Color.Lerp(Shadow, accent, 0.24f), Color.Lerp(accent, Silver, 0.58f));
        }
        Arc(v, 19.5f, 25f, 225f, -270f * _value, Color.Lerp(accent, Shadow, 0.3f), accent);
        // Thirteen ticks are spaced 22.5 degrees apart across the track. Ticks 0, 3, 6, 9 and 12
        // start further in and are drawn thicker.
        for (var tick = 0; tick <= 12; tick++)
        {
            var direction = Compass(225f - 22.5f * tick);
            Line(v, direction * (tick % 3 == 0 ? 24.6f : 25.5f), direction * 27.3f, tick % 3 == 0 ? 1.15f : 0.65f, rim);
        }
        var pointer = Compass(225f - 270f * _value);
        Gem(v, pointer * 23.4f, pointer, new Vector2(-pointer.y, pointer.x), 3.7f, 1.35f, Color.white);
        Glyph(v, new Vector2(0, 11f), 8.5f, 1f, 1f);
        Gem(v, new Vector2(0, -24f), Vector2.right, Vector2.up, 2.4f, 3.8f, rim);
    }

    /// <summary>
    /// Five glyphs sit at x = -48, -24, 0, 24 and 48. Each one takes a fifth of the value.
    /// </summary>
    private void Tokens(VertexHelper v)
    {
        for (var slot = 0; slot < 5; slot++)
        {
            // The fill per slot is 5*value - slot, clamped. A value of 0.5 gives 2.5, so slots 0
            // and 1 are full, slot 2 is half full and slots 3 and 4 are empty.
            Glyph(v, new Vector2((slot - 2) * 24f, 8f), 22f, Mathf.Clamp01(5f * _value - slot), Mathf.Clamp01(5f * _trail - slot));
        }

        Box(v, -19f, -19f, 38f, 14f, Shadow, Face);
        Line(v, new Vector2(-26f, -12f), new Vector2(-21f, -12f), 1.2f, Brass);
        Line(v, new Vector2(21f, -12f), new Vector2(26f, -12f), 1.2f, Brass);
    }

    /// <summary>
    /// Draws four layers in order: the silver outline, a dark interior at 0.82 scale, the trail
    /// fill and then the value fill. Each fill is cut at its own height.
    /// </summary>
    private void Glyph(VertexHelper v, Vector2 center, float size, float value, float trail)
    {
        var accent = Ink[_resource];
        var shape = Symbols[_resource];
        Silhouette(v, shape, center, size, 1f, Silver, Color.Lerp(Shadow, Silver, 0.5f));
        Silhouette(v, shape, center, size * 0.82f, 1f, new Color32(39, 51, 60, 255), Shadow);
        if (trail > value)
        {
            Silhouette(v, shape, center, size * 0.82f, trail, Color.Lerp(Shadow, accent, 0.36f), Color.Lerp(Silver, accent, 0.32f));
        }
        Silhouette(v, shape, center, size * 0.82f, value, Color.Lerp(accent, Shadow, 0.2f), Color.Lerp(accent, Color.white, 0.3f));
        // The small dial glyph (size 8.5) stops here. Only the token glyphs (size 22) get the
        // accent stroke.
        if (size < 12f)
        {
            return;
        }

        var detail = Alpha(Silver, 0.72f);
        switch (_resource)
        {
            case 0:
                Line(v, center + new Vector2(-0.30f, 0.19f) * size, center + new Vector2(-0.17f, 0.29f) * size, 1f, detail);
                break;
            case 1:
                Line(v, center - new Vector2(0.23f, 0.23f) * size, center + new Vector2(0.24f, 0.27f) * size, 1f, detail);
                break;
            case 2:
                Line(v, center + Vector2.down * 0.34f * size, center + new Vector2(0.09f, 0.12f) * size, 1f, detail);
                break;
            default:
                Line(v, center + new Vector2(0.04f, -0.29f) * size, center + new Vector2(0.18f, -0.08f) * size, 1f, detail);
                break;
        }
    }

    /// <summary>
    /// Triangulates the glyph as a fan from the origin, one triangle per edge, and clips each
    /// triangle at the fill line. The shape draws correctly only when every edge is seen directly
    /// from the origin.
    /// </summary>
    private void Silhouette(VertexHelper v, Vector2[] shape, Vector2 center, float size, float fill, Color bottom, Color top)
    {
        if (fill <= 0f)
        {
            return;
        }

        // Clip the filled polygon at the normalized fill height.
        var bound = fill - 0.5f;
        // Glyphs span -0.5..0.5, so the fill line sits at fill - 0.5. A fill of 1 keeps the whole
        // shape, and a fill of 0.25 cuts at y = -0.25.
        for (var index = 0; index < shape.Length; index++)
        {
            var a = shape[index];
            var b = shape[(index + 1) % shape.Length];
            var count = 0;
            Clip(Vector2.zero, a, bound, ref count);
            Clip(a, b, bound, ref count);
            Clip(b, Vector2.zero, bound, ref count);
            // The part of the triangle below the line is empty, a triangle or a quad. A quad is
            // split into two triangles that share the first vertex.
            if (count < 3)
            {
                continue;
            }

            var start = v.currentVertCount;
            for (var point = 0; point < count; point++)
            {
                v.AddVert(center + size * _clipped[point], Color.Lerp(bottom, top, _clipped[point].y + 0.5f), Vector2.zero);
            }
            v.AddTriangle(start, start + 1, start + 2);
            if (count == 4)
            {
                v.AddTriangle(start, start + 2, start + 3);
            }
        }
    }

    /// <summary>
    /// Walks one edge of the triangle. If the edge crosses h, it emits the crossing point, then it
    /// keeps the end point if that point is at or below h. A point exactly on h counts as below,
    /// which avoids emitting duplicate crossings.
    /// </summary>
    private void Clip(Vector2 a, Vector2 b, float h, ref int count)
    {
        if ((a.y < h && b.y > h) || (a.y > h && b.y < h))
        {
            _clipped[count++] = Vector2.Lerp(a, b, (h - a.y) / (b.y - a.y));
        }

        if (b.y <= h)
        {
            _clipped[count++] = b;
        }
    }

    /// <summary>
    /// Stacks one trapezoid per profile section up to the fill height. The half width at the cut is
    /// interpolated inside the last section. It returns the half width at the top of the fill, or
    /// the foot width when fill is 0 and the loop never runs.
    /// </summary>
    private static float Glass(VertexHelper v, Vector2[] profile, float halfWidth, float y, float height, float fill, Color bottom, Color top)
    {
        var upper = profile[0].y * halfWidth;
        // Example for vessel 0 with fill 0.5: the loop stops in the section from 0.43 to 0.61. The
        // half width there is lerp(1, 0.93, 0.389) ≈ 0.973, about 17.9 units when the half width
        // is 18.4.
        for (var section = 1; section < profile.Length && fill > profile[section - 1].x; section++)
        {
            var lower = profile[section - 1];
            var next = profile[section];
            var limit = Mathf.Min(next.x, fill);
            var halfNext = halfWidth * Mathf.Lerp(lower.y, next.y, (limit - lower.x) / (next.x - lower.x));
            var ly = y + lower.x * height;
            var hy = y + limit * height;
            Quad(v, new Vector2(-upper, ly), new Vector2(upper, ly), new Vector2(halfNext, hy), new Vector2(-halfNext, hy),
                Color.Lerp(bottom, top, lower.x), Color.Lerp(bottom, top, limit));
            upper = halfNext;
        }

        return upper;
    }

    /// <summary>
    /// Draws four Glass layers sharing one profile: the outer shell, a dark interior, the trail and
    /// then the value. The neck and base fittings go on top.
    /// </summary>
    private void Flask(VertexHelper v)
    {
        var profile = Vessels[_resource];
        var accent = Ink[_resource];
        var fitting = _resource == 2 ? Silver : Brass;
        Glass(v, profile, 21f, -15f, 39f, 1f, Color.Lerp(Shadow, Silver, 0.53f), Silver);
        Glass(v, profile, 18.4f, -12.5f, 35.5f, 1f, Shadow, new Color32(53, 73, 81, 255));
        if (_trail > _value)
        {
            Glass(v, profile, 18.4f, -12.5f, 35.5f, _trail, Color.Lerp(Shadow, accent, 0.28f), Color.Lerp(accent, Silver, 0.48f));
        }
        var side = Glass(v, profile, 18.4f, -12.5f, 35.5f, _value, Color.Lerp(accent, Shadow, 0.4f), Color.Lerp(accent, Color.white, 0.18f));
        // The surface line spans the exact width that Glass returned for the value fill, at that
        // fill's height.
        if (_value > 0f)
        {
            var y = -12.5f + 35.5f * _value;
            Line(v, new Vector2(-side, y), new Vector2(side, y), 1.5f, Color.Lerp(accent, Color.white, 0.58f));
        }

        // Adds highlight strokes along the left wall, only for sections whose upper end lies
        // between heights 0.2 and 0.9. The wall is pulled slightly inward by scaling with 17
        // instead of 18.4.
        for (var section = 1; section < profile.Length; section++)
        {
            if (profile[section].x is < 0.2f or > 0.9f)
            {
                continue;
            }

            var a = profile[section - 1];
            var b = profile[section];
            Line(v, new Vector2(-a.y * 17f, -12f + 35f * a.x), new Vector2(-b.y * 17f, -12f + 35f * b.x),
                1.25f, Alpha(Color.white, 0.52f));
        }

        // These boxes draw the neck, the stopper, a collar in the fitting colour and the base
        // plate, each layer over the last.
        Box(v, -5.7f, 23f, 11.4f, 6f, Shadow, Silver);
        Box(v, -4.5f, 28f, 9f, 4f, new Color32(102, 71, 55, 255), new Color32(190, 148, 105, 255));
        Box(v, -7f, 26f, 14f, 2.4f, Color.Lerp(fitting, Shadow, 0.35f), fitting);
        Box(v, -16f, -33f, 32f, 14f, Shadow, Face);
        Line(v, new Vector2(-12f, -33f), new Vector2(12f, -33f), 0.8f, fitting);
    }
}
