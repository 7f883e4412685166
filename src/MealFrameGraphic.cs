/*
 * Builds the frame of one food slot as a procedural mesh. The outline polygon is chosen by gauge
 * model, and by mount for Midgard. It is filled from the centre, then given a rim band and an
 * inner track with a progress arc over a share of its edges; the Default bar uses a straight line
 * for progress instead. After that come decorations for each model and a corner badge for ready or
 * cooldown. Configure caches its inputs, with the fraction rounded to whole percent, and marks the
 * vertices dirty only when something changed. All colours derive from the theme metal picked by
 * model, motif and mount.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    internal sealed class MealFrameGraphic : HudStyleGraphic
    {
        private GaugeModel _model;
        private HudMotif _motif;
        private GlobeMount _mount;
        /// <summary>
        /// Starting at -1 means the first Configure with a fraction in 0..1 differs and builds the
        /// mesh.
        /// </summary>
        private int _steps = -1;
        private bool _occupied, _ready, _cooldown;
        /// <summary>
        /// Outline points run clockwise from the top around the slot centre with y up; edges are
        /// drawn from each point to the next.
        /// </summary>
        private static readonly Vector2[] Bar =
        {
            new Vector2(0, 20), new Vector2(18, 20), new Vector2(23, 15), new Vector2(23, -15),
            new Vector2(18, -20), new Vector2(-18, -20), new Vector2(-23, -15), new Vector2(-23, 15),
            new Vector2(-18, 20)
        };
        private static readonly Vector2[] Talisman =
        {
            new Vector2(0, 24), new Vector2(16, 16), new Vector2(22, 0), new Vector2(14, -16),
            new Vector2(0, -23), new Vector2(-14, -16), new Vector2(-22, 0), new Vector2(-16, 16)
        };
        private static readonly Vector2[] Flask =
        {
            new Vector2(0, 21), new Vector2(10, 21), new Vector2(10, 14), new Vector2(19, 5),
            new Vector2(18, -12), new Vector2(11, -19), new Vector2(-11, -19), new Vector2(-18, -12),
            new Vector2(-19, 5), new Vector2(-10, 14), new Vector2(-10, 21)
        };
        private static readonly Vector2[] Shield =
        {
            new Vector2(0, 22), new Vector2(20, 18), new Vector2(19, 0), new Vector2(13, -11),
            new Vector2(0, -23), new Vector2(-13, -11), new Vector2(-19, 0), new Vector2(-20, 18)
        };
        private static readonly Vector2[] Circle = Dial();
        private static readonly Color Gold = new Color32(255, 215, 112, 255);
        private static readonly Color Back = new Color32(27, 30, 31, 255);
        private static readonly int[] Sides = {-1, 1};

        private static Vector2[] Dial()
        {
            // 48 points on a radius of 21, with Sin for x and Cos for y so the ring starts at the
            // top and runs clockwise: i = 0 gives (0, 21) and i = 12 gives (21, 0).
            Vector2[] points = new Vector2[48];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = Mathf.PI * 2f * i / points.Length;
                points[i] = new Vector2(Mathf.Sin(angle) * 21f, Mathf.Cos(angle) * 21f);
            }
            return points;
        }

        internal void Configure(GaugeModel model, HudMotif motif, GlobeMount mount, float fraction,
            bool occupied, bool ready, bool cooldown)
        {
            // Comparing whole percents avoids rebuilds for tiny changes; a fraction of 0.734
            // becomes 73.
            int steps = Mathf.RoundToInt(fraction * 100f);
            if (_model == model && _motif == motif && _mount == mount && _steps == steps &&
                _occupied == occupied && _ready == ready && _cooldown == cooldown) return;
            _model = model;
            _motif = motif;
            _mount = mount;
            _occupied = occupied;
            _ready = ready;
            _cooldown = cooldown;
            _steps = steps;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Midgard draws a fin-decorated circle with the Odin mount, a shield outline with
            // Olaf, and the plain circle with any other mount.
            bool globe = _model == GaugeModel.Midgard && _mount == GlobeMount.Odin;
            bool crystal = _model == GaugeModel.Midgard && _mount == GlobeMount.Olaf;
            Vector2[] points = _model == GaugeModel.Default ? Bar : _model == GaugeModel.Talismans ? Talisman :
                _model == GaugeModel.Flasks ? Flask : crystal ? Shield : Circle;
            Color metal = HudThemeSet.All[HudThemeSet.Index(_model, _motif, _mount)].Metal;
            // Unoccupied slots stay nearer the background: rest is 30% of the way to the metal
            // when occupied and 14% otherwise.
            Color rest = Color.Lerp(Back, metal, _occupied ? 0.30f : 0.14f);
            Color lit = _occupied ? metal : Color.Lerp(Back, metal, 0.48f);
            Color marker = _ready ? Gold : Color.Lerp(lit, Color.white, 0.25f);
            float fraction = _steps / 100f;
            for (int i = 0; i < points.Length; i++)
            {
                // The modulo wraps the last point back to the first so the outline closes.
                Vector2 a = points[i], b = points[(i + 1) % points.Length];
                // A quad with two corners at the origin acts as a triangle from the centre,
                // filling the shape edge by edge.
                Quad(v, Vector2.zero, Vector2.zero, b, a, Color.Lerp(Back, rest, 0.5f), Back);
                // Rim band between the outline and 89% of it; edges whose start point lies in the
                // upper half use the lit colour.
                Quad(v, a, b, b * 0.89f, a * 0.89f, a.y > 0 ? lit : rest, rest);
                if (points != Bar)
                {
                    Quad(v, a * 0.89f, b * 0.89f, b * 0.79f, a * 0.79f, rest, Back);
                    // Edge i is full once fraction times the edge count reaches i + 1 and partial
                    // before that; with 8 Talisman edges at 0.3, 2.4 lights edges 0 and 1 fully
                    // and edge 2 at 40%.
                    float active = Mathf.Clamp01(fraction * points.Length - i);
                    if (active > 0)
                    {
                        Vector2 end = Vector2.Lerp(a, b, active);
                        Quad(v, a * 0.88f, end * 0.88f, end * 0.80f, a * 0.80f, marker, lit);
                    }
                }
            }
            if (points == Bar)
            {
                Line(v, new Vector2(-18, -15), new Vector2(18, -15), 3.4f, rest);
                if (_steps > 0) Line(v, new Vector2(-18, -15), new Vector2(-18 + 36 * fraction, -15), 2.6f, marker);
            }
            if (globe)
                foreach (int side in Sides)
                    for (int fin = 0; fin < 3; fin++)
                    {
                        // Each side gets three fins, each root and tip set lower than the previous
                        // one.
                        Vector2 root = new Vector2(side * (17f + fin * 0.8f), 9 - fin * 5);
                        Vector2 tip = new Vector2(side * (26f - fin * 0.5f), 18 - fin * 7);
                        Quad(v, root, root + Vector2.down * 5f, tip, tip, rest, lit);
                    }
            if (_model == GaugeModel.Astrolabes)
                for (int i = 0; i < 4; i++)
                {
                    // Circle indices 0, 12, 24 and 36 are top, right, bottom and left; ticks run
                    // from 94% to 112% of the radius.
                    Vector2 point = Circle[i * 12];
                    Line(v, point * 0.94f, point * 1.12f, 1.8f, lit);
                }
            // Because && binds tighter, this is crystal or non-globe Midgard; the gems sit at
            // height 13 for the shield and 11 otherwise.
            if (crystal || _model == GaugeModel.Midgard && !globe)
                foreach (int side in Sides)
                    Gem(v, new Vector2(side * 16, crystal ? 13 : 11), Vector2.right, Vector2.up, 1.9f, 1.9f, marker);
            if (_model == GaugeModel.Flasks)
            {
                Line(v, new Vector2(-10, 19), new Vector2(10, 19), 2.2f, lit);
            }
            // Ready takes precedence; its gold badge carries two dark strokes forming a check
            // mark.
            if (_ready)
            {
                Vector2 mark = new Vector2(17, 15);
                Gem(v, mark, Vector2.right, Vector2.up, 7f, 7f, Gold);
                Line(v, mark + new Vector2(-3, 0), mark + new Vector2(-0.8f, -2.5f), 1.7f, Back);
                Line(v, mark + new Vector2(-0.8f, -2.5f), mark + new Vector2(3.2f, 2.6f), 1.7f, Back);
            }
            else if (_cooldown)
            {
                Vector2 mark = new Vector2(17, 15);
                Gem(v, mark, Vector2.right, Vector2.up, 7f, 7f, lit);
                // Two dark triangles meeting at the badge centre form an hourglass for cooldown.
                Quad(v, mark + new Vector2(-2, 3), mark + new Vector2(2, 3), mark, mark, Back, Back);
                Quad(v, mark, mark, mark + new Vector2(2, -3), mark + new Vector2(-2, -3), Back, Back);
            }
        }
    }
}
