using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    /// <summary>
    /// Every MidGard layer except the one metal trim, drawn with the same
    /// high-resolution interpolation as the Krathos glass and then
    /// silhouetted by an exact, addon-owned copy of its IMPERATOR 4096px
    /// aperture. The unknown-stat flash uses the same supersampling rather
    /// than scaling a fixed cartouche texture.
    /// </summary>
    internal sealed class MidgardGraphic : HudStyleGraphic
    {
        private static readonly Color32 Blood = new Color32(222, 31, 43, 255);
        private static readonly Color32 Eitr = new Color32(30, 124, 246, 255);
        private static readonly Color32 Amber = new Color32(248, 178, 54, 255);
        private static readonly Color32 Ember = new Color32(255, 111, 34, 255);
        private static readonly Color32 Brass = new Color32(168, 128, 76, 255);
        private static readonly Color32 Iron = new Color32(41, 42, 46, 255);
        private static readonly int[] Directions = { -1, 1 };

        private MidgardLayer _layer;
        private int _resource = -1;
        private float _fraction = -1f;
        private Texture2D _aperture;
        private Rect _tile;
        private float _axis;

        internal const float GlassRadius = .365f;
        /// <summary>
        /// Equals 172/512 of the tile.
        /// </summary>
        internal const float GlassInTile = .3359375f;
        /// <summary>
        /// The socket centre as a share of a 512 tile: 297/512 is about .580 for life, 215/512
        /// about .420 otherwise.
        /// </summary>
        internal static float SocketAxis(bool life) { return (life ? 297f : 215f) / 512f; }

        public override Texture mainTexture
        {
            // The mesh samples the aperture when one is set, otherwise the base texture.
            get { return _aperture ? _aperture : base.mainTexture; }
        }

        internal float Fraction { get { return _fraction; } }

        internal void Configure(MidgardLayer layer, int resource, float fraction)
        {
            // Rebuilds only when layer or resource changes, or when the fraction moves by a whole
            // 1/512 step: .5 and .5009 both round to 256 and skip the rebuild. The new fraction is
            // still stored, so any later rebuild draws it.
            bool dirty = _layer != layer || _resource != resource ||
                Mathf.RoundToInt(_fraction * 512f) !=
                Mathf.RoundToInt(fraction * 512f);
            _layer = layer;
            _resource = resource;
            _fraction = fraction;
            if (dirty) SetVerticesDirty();
        }

        internal void SetAperture(
            Texture2D aperture, Rect tile, bool life)
        {
            _aperture = aperture;
            _tile = tile; _axis = SocketAxis(life);
            // The material must refresh for the new mainTexture, and the vertices because geometry
            // and UVs depend on the aperture.
            SetMaterialDirty(); SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // _resource starts at -1, so nothing is drawn until Configure passes a non-negative
            // resource.
            if (_resource < 0 || r.width <= 0f || r.height <= 0f) return;
            // Round shapes are sized to the smaller side so they fit the rect.
            float side = Mathf.Min(r.width, r.height);
            switch (_layer)
            {
                case MidgardLayer.Liquid:
                    Sphere(v, side * GlassRadius,
                        _resource == 0 ? Blood : Eitr);
                    break;
                case MidgardLayer.Rage:
                    RageBand(v, side * (_aperture ? .318f : .407f),
                        side * (_aperture ? .025f : .032f));
                    break;
                case MidgardLayer.Blade:
                    if (_aperture) StaminaChannel(v, r);
                    else Blade(v, r.width * .49f, r.height * .29f);
                    break;
                case MidgardLayer.Warning:
                    Halo(v, r);
                    break;
            }
            if (_aperture)
            {
                // Scales positions so the glass edge lands GlassInTile of a tile width from the
                // socket centre. With side 100, the radius is 36.5 and inner is about 108.65, so x
                // = 36.5 maps to hx + .336 tile widths.
                float inner = side * GlassRadius / GlassInTile;
                // Resource 1 maps the whole rect onto the tile, centred at .5. Other resources use
                // the sphere scale and the socket axis.
                float ax = _resource == 1 ? r.width : inner;
                float ay = _resource == 1 ? r.height : inner;
                float hx = _resource == 1 ? .5f : _axis;
                UIVertex vertex = new UIVertex();
                // Replaces every UV added above, including the zero UVs from SphereBand, so all
                // geometry samples the aperture tile.
                for (int i = 0; i < v.currentVertCount; i++)
                {
                    v.PopulateUIVertex(ref vertex, i);
                    vertex.uv0 = new Vector2(
                        _tile.x + (hx + vertex.position.x / ax) * _tile.width,
                        _tile.y + (.5f + vertex.position.y / ay) * _tile.height);
                    v.SetUIVertex(vertex, i);
                }
            }
        }

        private static Vector2 Polar(float angle)
        {
            return new Vector2(
                Mathf.Cos(angle * Mathf.Deg2Rad),
                Mathf.Sin(angle * Mathf.Deg2Rad));
        }
        private static void Arc(VertexHelper v, float radius, float width,
            float start, float end, int segments, Color inner, Color outer)
        {
            Vector2 a = Polar(start);
            for (int i = 1; i <= segments; i++)
            {
                // Angles are in degrees from +x. An end below start walks clockwise.
                Vector2 b = Polar(Mathf.Lerp(start, end, i / (float)segments));
                Quad(v, a * radius, b * radius,
                    b * (radius + width), a * (radius + width), inner, outer);
                a = b;
            }
        }

        private static float Chord(float y)
        {
            // The half-width of the unit circle at height y. The clamp keeps a rounded |y| just
            // over 1 from producing NaN.
            return Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
        }

        // A physical health sphere: a dense generated relief over a true
        // horizon, Fresnel rim and unmistakable first-surface cap.
        private void Sphere(VertexHelper v, float radius, Color ink)
        {
            // With an aperture the sphere grows by 1.19 and the level shrinks by the same factor,
            // so a partly filled surface stays at (2f - 1) of the unscaled radius. At .75 the
            // level is .5 / 1.19, about .42. At 0 and 1 it clamps to the enlarged rim.
            float scale = _aperture ? 1.19f : 1f;
            float level = _fraction <= 0f ? -1f :
                _fraction >= 1f ? 1f : (2f * _fraction - 1f) / scale;
            radius *= scale;
            // The dry band covers level to top and the wet band covers bottom to level. At exactly
            // 0 only the dry band is drawn, at exactly 1 only the wet one.
            if (_fraction < 1f) SphereBand(v, radius, level, 1f, ink, false);
            if (_fraction > 0f) SphereBand(v, radius, -1f, level, ink, true);
            // Leaves out the surface strip near empty and full.
            if (_fraction > .012f && _fraction < .988f)
            {
                float chord = Chord(level) * radius;
                float y = level * radius;
                Vector2 a = new Vector2(-chord, y);
                for (int i = 1; i <= 16; i++)
                {
                    // Runs x from -.875 to 1 in steps of 1/8, starting from a at -1. The surface
                    // sags by up to .052 of the chord at the centre and by zero at both ends.
                    float x = i / 8f - 1f;
                    Vector2 b = new Vector2(
                        x * chord, y - chord * .052f * (1f - x * x));
                    Quad(v, new Vector2(a.x, y), new Vector2(b.x, y), b, a,
                        Color.Lerp(ink, Color.white, .39f),
                        ink);
                    Line(v, a, b, radius * .018f,
                        Color.Lerp(ink, Color.white, .54f));
                    a = b;
                }
            }
            // Gloss, shoulder and low secondary lobe: the spherical air and
            // curved review glass are both part of the physical model.
            Arc(v, radius * .81f, radius * .028f, 113f, 151f, 15,
                Alpha(Color.white, .62f), Alpha(Color.white, .06f));
            Arc(v, radius * .81f, radius * .014f, 154f, 166f, 6,
                Alpha(Color.white, .48f), Alpha(Color.white, .06f));
            Arc(v, radius * .9f, radius * .018f, 280f, 318f, 12,
                Alpha(Color.white, .11f), Alpha(Color.white, .30f));
        }

        private static void SphereBand(
            VertexHelper v, float radius, float bottom, float top,
            Color ink, bool wet)
        {
            // Uses 18 rows per unit of height, so a full sphere of height 2 gets 36 rows. Never
            // fewer than 2.
            int rows = Mathf.Max(2, Mathf.CeilToInt((top - bottom) * 18f));
            // Indices must be offset by what earlier bands already added.
            int first = v.currentVertCount;
            for (int row = 0; row <= rows; row++)
            {
                float t = Mathf.Lerp(bottom, top, row / (float)rows);
                float chord = Chord(t);
                // Gives 23 vertices per row. The stride of 23 in the triangle indices must match
                // this bound.
                for (int i = 0; i <= 22; i++)
                {
                    float x = chord * (2f * i / 22f - 1f);
                    float z = Mathf.Sqrt(Mathf.Max(
                        0f, 1f - x * x - t * t));
                    float lit = Mathf.Clamp01(
                        .11f + .76f * z - .25f * x + .13f * t);
                    // The exponent 38 narrows this term to a small specular spot.
                    float core = Mathf.Pow(Mathf.Max(
                        0f, -.43f * x + .55f * t + .715f * z), 38f);
                    Color surface = wet ?
                        Color.Lerp(new Color(.068f, .022f, .038f), ink, lit) :
                        Color.Lerp(new Color(.025f, .030f, .043f),
                            new Color(.14f, .155f, .18f), lit);
                    if (wet)
                    {
                        // Irregular droplets/veins instead of one synthetic
                        // cross-hatch, graded so the sphere's three-
                        // dimensional liquid core remains dominant.
                        float veins = Mathf.Sin(6 * x + 5 * t +
                            2.2f * Mathf.Sin(3 * t - 2 * x) +
                            1.1f * Mathf.Sin(7 * t + 2 * x));
                        float density = .76f + .17f * Mathf.Sin(
                            5 * t - 3 * x + 1.6f * Mathf.Cos(4 * x + 2 * t));
                        surface = Color.Lerp(Color.black, surface, density);
                        // Blood has r > b and Eitr the reverse, so the vein tint follows the
                        // resource colour.
                        Color chemistry = ink.r > ink.b ?
                            new Color(1f, .31f, .16f) :
                            new Color(.22f, .77f, 1f);
                        surface = Color.Lerp(surface, chemistry,
                            .32f * z * Mathf.Pow(.5f + .5f * veins, 5f));
                    }
                    surface = Color.Lerp(surface, Color.white, core * .77f);
                    v.AddVert(new Vector2(x, t) * radius, surface,
                        Vector2.zero);
                    if (row > 0 && i > 0)
                    {
                        int vertex = first + row * 23 + i;
                        v.AddTriangle(vertex - 23 - 1, vertex - 23, vertex);
                        v.AddTriangle(vertex - 23 - 1, vertex, vertex - 1);
                    }
                }
            }
        }

        // The very slow IMPERATOR charge: a colored copy of the graduation,
        // then 28 divisions in the upper arc. The lit divisions are physical
        // embossed cells; the dark remainder keeps their full border.
        private void RageBand(VertexHelper v, float radius, float width)
        {
            // 28 cells at a 10.5° pitch span 294°, from 237° down to -57°, the same span as the
            // resource-3 flash. Each cell is drawn over 8.9° with a 1.6° gap.
            const float pitch = 10.5f, gap = 1.6f;
            for (int i = 0; i < 28; i++)
            {
                float a = 237f - i * pitch, b = a - pitch, g = b + gap;
                Arc(v, radius, width, a, g, 3,
                    new Color(.12f, .057f, .033f), new Color(.35f, .255f, .16f));
                // Each cell takes one 28th of the fraction. At .51 the product is 14.28, so cells
                // 0 to 13 are full and cell 14 is 28% lit.
                float lit = Mathf.Clamp01(_fraction * 28f - i);
                if (lit <= 0f) continue;
                float end = Mathf.Lerp(a, g, lit);
                // The lit part uses the inner 70% of the width and a rim over the outer 30%,
                // together filling the dark cell.
                Arc(v, radius, width * .7f, a, end, 3,
                    new Color(1f, .83f, .37f), Ember);
                Arc(v, radius + width * .7f, width * .3f, a, end, 3,
                    Ember, new Color(.6f, .18f, .035f));
            }
        }

        // Four leftward-butted steel wings with light reveals, a dark inner
        // lacing line and a tempered, upper-lit blade. The captured IMPERATOR
        // native sheet instead becomes a dark octagonal stamina well.
        private static void Wing(
            VertexHelper v, float sign, float length, float height,
            float fill, Color top, Color bottom)
        {
            // Starts 3.6% of the length from the centre. The tip moves out with fill while its
            // height shrinks to (1 - fill) of the base, so at fill 1 the wing ends in a point and
            // at fill 0 it has no width.
            float inner = length * .036f;
            float outer = Mathf.Lerp(inner, length, fill);
            float near = height, far = (1f - fill) * height;
            Quad(v, new Vector2(sign * inner, 0f), new Vector2(sign * outer, 0f),
                new Vector2(sign * outer, far), new Vector2(sign * inner, near),
                bottom, top);
            Quad(v, new Vector2(sign * inner, -near), new Vector2(sign * outer, -far),
                new Vector2(sign * outer, 0f), new Vector2(sign * inner, 0f),
                bottom, top);
        }

        // A MidGard ornament and chevron read as separate stamina objects:
        // dark wounded wells and four perfectly horizontal V channels at rest.
        // The unknown flash is that same MidGard geometry in amber, slightly
        // larger and lit; it is not the Krathos cartouche.
        private void Blade(VertexHelper v, float width, float height)
        {
            foreach (int side in Directions)
            {
                Wing(v, side, width, height, 1f, Brass, Iron);
                Wing(v, side, width * .94f, height * .73f, 1f,
                    new Color(.19f, .15f, .11f), new Color(.065f, .06f, .061f));
                Wing(v, side, width * .94f, height * .70f, _fraction,
                    new Color(1f, .86f, .47f), new Color(.87f, .40f, .055f));
                for (int i = 1; i < 5; i++)
                {
                    float along = width * i / 5f;
                    float y = height * .74f * (1f - i / 5f);
                    Line(v, new Vector2(side * (along - 2f), -y),
                        new Vector2(side * (along + 2f), y), 1.2f,
                        new Color(.19f, .125f, .087f, .78f));
                }
            }
            Gem(v, Vector2.zero, Vector2.right, Vector2.up, 9f,
                height * 1.14f, Brass);
            Gem(v, Vector2.zero, Vector2.right, Vector2.up, 5f,
                height * .75f, _fraction > 0f ? Amber : Iron);
        }

        // Champion opens one central fracture. The native IMPERATOR PNG,
        // including its molten cells, is the dark stamina well below.
        // Frostborne's peer layout is a measured, 2.9% wider seat for an
        // exceptionally long X-3 engraved sheet and therefore a narrower CD-3.
        private void StaminaChannel(VertexHelper v, Rect r)
        {
            void Band(float x0, float x1, float y0, float y1,
                Color lower, Color upper)
            {
                Quad(v, new Vector2(x0, y0), new Vector2(x1, y0),
                    new Vector2(x1, y1), new Vector2(x0, y1),
                    lower, upper);
            }

            Color clean = new Color(.065f, .052f, .047f);
            Band(r.xMin, r.xMax, r.yMin, r.yMax, clean,
                new Color(.18f, .15f, .12f));
            // At zero only the dark well is drawn.
            if (_fraction <= 0f) return;
            // The measured Splitnir data uses native_atlas.y > 0; Two-Handed
            // and the clean MidGard CD-3 are the negative bottom pair.
            bool narrower = _tile.y > 0f;
            // The fill half-width is 345/1024 (about .337) or 405/1024 (about .396) of the rect
            // width, chosen by the sign of the tile's y.
            float half = r.width * (narrower ? 345f : 405f) / 1024f;
            float cut = _fraction * half, y = r.height;
            // From mount value 3 upward the hot colour comes from the theme entry's Metal. Below
            // that it is a fixed orange per seat.
            Color hot = HudStyleSettings.Mount.Value >= GlobeMount.Freyja
                ? HudThemeSet.All[
                    HudThemeSet.Index(GaugeModel.Midgard, HudMotif.Original,
                        HudStyleSettings.Mount.Value)].Metal
                : narrower ? new Color(1f, .74f, .25f)
                : new Color(1f, .63f, .19f);
            // Splits the fill into three layers at -8.5% and +2.8% of the rect height around the
            // origin.
            Band(-cut, cut, r.yMin, -.085f * y,
                new Color(.52f, .22f, .035f),
                new Color(.83f, .39f, .055f));
            Band(-cut, cut, -.085f * y, .028f * y,
                new Color(.87f, .44f, .075f), hot);
            Band(-cut, cut, .028f * y, r.yMax,
                Color.Lerp(hot, Color.white, .4f), hot);
            // Quarter-step ticks on each side are drawn over the fill at every level.
            for (int i = 1; i < 4; i++)
                foreach (int side in Directions)
                {
                    float x = side *
                        half * i / 4f;
                    Line(v, new Vector2(x, -y * .23f),
                        new Vector2(x + side * 2.2f, y * .22f), .8f,
                        new Color(.19f, .12f, .06f, .47f));
                }
            // Leaves out the edge highlights when nearly full.
            if (_fraction < .99f)
                foreach (int side in Directions)
                    Line(v, new Vector2(side * cut, -y * .23f),
                        new Vector2(side * cut, y * .23f), 1.25f,
                        Color.Lerp(hot, Color.white, .72f));
        }

        // A screen-space collision flash rather than another gauge shell.
        private void Halo(VertexHelper v, Rect r)
        {
            // Resource 0 gets Blood, 1 Amber, 2 Eitr, and any other value Ember.
            Color a = _resource == 0 ? Blood : _resource == 1 ? Amber :
                _resource == 2 ? Eitr : Ember;
            if (_resource == 1)
            {
                if (_aperture)
                {
                    // Like every MidGard cell, the flash has one exactly
                    // diagonal boundary including the corner notches.
                    Quad(v, new Vector2(r.xMin, r.yMin),
                        new Vector2(r.xMax, r.yMin),
                        new Vector2(r.xMax, r.yMax),
                        new Vector2(r.xMin, r.yMax),
                        a, Color.Lerp(a, Color.white, .25f));
                    return;
                }
                // Diagonal pairs out of the guard gaps: a wider, brighter
                // chevron flash, not a cast Krathos asset and not a halo.
                float width = r.width * .49f, height = r.height * .31f;
                // The four sign pairs give one chevron quad per quadrant.
                foreach (int x in Directions)
                    foreach (int y in Directions)
                        Quad(v, new Vector2(0f, y * height),
                            new Vector2(x * width, 0f),
                            new Vector2(x * (width + 6f), y * 3f),
                            new Vector2(0f, y * (height + 9f)),
                            a, Alpha(a, 0f));
                return;
            }
            // Death and full rage get a crown instead. CD-2's cast 512px iris
            // ring measures 452/1180/355/1277 from its outside in, i.e. radius
            // .3838/.2955/.1602 of the glass-inclusive aperture. Our native
            // death and completed-rage cells use the measured native
            // atlas.y > 0 pair, while Two-Handed uses its opposite hand-art
            // offset. The exact aperture makes the state brighter;
            // it never replaces the native corners or RIGHT gauge.
            float side = Mathf.Min(r.width, r.height);
            // Resource 3 uses the -57° to 237° span of the rage cells. The others get a full ring.
            float outer = side * ((_resource == 3
                ? _aperture ? .336f : .445f
                : _aperture ? .306f : .354f));
            float start = _resource == 3 ? -57f : 0f;
            float end = _resource == 3 ? 237f : 360f;
            Arc(v, outer, side * .012f, start, end, 72,
                Color.Lerp(a, Color.white, .5f), a);
            // The wide ring starts exactly where the thin bright ring ends.
            Arc(v, outer + side * .012f, side * .049f, start, end, 72,
                a, Alpha(a, 0f));
        }
    }

    internal enum MidgardLayer { Liquid, Blade, Rage, Warning }
}
