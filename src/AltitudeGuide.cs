using System.Collections.Generic;
using UnityEngine;

namespace PlayerMapLayers
{
    /// <summary>
    /// The altimeter's data: where the current biome's resources lie, in metres above the water.
    /// </summary>
    internal sealed class AltitudeGuide
    {
        internal struct Band
        {
            internal string Name, Range, Label;
            internal float Low, High;

            /// <summary>
            /// 0 inside the band, 1 when it lies higher than metres, -1 when lower.
            /// </summary>
            internal int Direction(float metres) => metres < Low ? 1 : metres > High ? -1 : 0;
        }

        internal struct Step
        {
            internal string Label;
            internal int Resource;
            internal Band Band;
        }

        internal struct Tiers
        {
            internal Step? Above, Current, Below;
        }

        /// <summary>
        /// Resource indices are positions in this array; Ink reads the same index.
        /// </summary>
        private static readonly (string English, string French, Color32 Ink)[] Resources =
        {
            ("Flint", "Silex", new Color32(205, 205, 196, 255)),
            ("Tin", "Étain", new Color32(190, 214, 222, 255)),
            ("Copper", "Cuivre", new Color32(232, 146, 92, 255)),
            ("Obsidian", "Obsidienne", new Color32(171, 136, 230, 255)),
            ("Silver", "Argent", new Color32(224, 232, 240, 255)),
            ("Dragon eggs", "Œufs de dragon", new Color32(238, 214, 150, 255))
        };

        private static readonly Dictionary<Heightmap.Biome, (int Resource, float Low, float High)[]> Elevations = new()
        {
            [Heightmap.Biome.Meadows] = new[] { (0, 0f, 4f) },
            [Heightmap.Biome.BlackForest] = new[] { (1, 0f, 5f), (2, 5f, 70f) },
            [Heightmap.Biome.Mountain] = new[] { (3, 50f, 110f), (4, 70f, 160f), (5, 150f, 260f) }
        };

        private readonly List<(int Resource, Band Band)> _bands = new();
        private Heightmap.Biome _biome;
        private UiLanguage _language;
        private float _next = float.NegativeInfinity;

        /// <summary>
        /// Each biome lists a resource once, so every band is a row.
        /// </summary>
        internal int Rows => _bands.Count;
        internal int ResourceCount => Resources.Length;

        /// <summary>
        /// Rebuilds the bands at most once a second, or at once when the biome or language changes.
        /// </summary>
        internal void Update(ZoneSystem zones, Heightmap.Biome biome, UiLanguage language, float time)
        {
            if (biome == _biome && language == _language && time < _next) return;
            _biome = biome;
            _language = language;
            _next = time + 1f;
            _bands.Clear();
            if (zones && Elevations.TryGetValue(biome, out var rows))
                foreach (var (resource, low, high) in rows)
                {
                    var band = new Band
                    {
                        Name = L10n.Pick(language, Resources[resource].English, Resources[resource].French),
                        Range = Metres(low, language) + "–" + Metres(high, language) + " " + L10n.Unit(language),
                        Low = low,
                        High = high
                    };
                    band.Label = band.Name + " " + band.Range;
                    _bands.Add((resource, band));
                }
        }

        /// <summary>
        /// The band of that resource nearest to metres; false when the biome has none.
        /// </summary>
        internal bool Closest(int type, float metres, out Band band)
        {
            band = default;
            float best = float.PositiveInfinity;
            foreach (var (resource, candidate) in _bands)
            {
                float distance = Mathf.Max(candidate.Low - metres, metres - candidate.High, 0f);
                if (resource != type || distance >= best) continue;
                best = distance;
                band = candidate;
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// The band holding metres, and the nearest bands wholly above and below it.
        /// </summary>
        internal Tiers At(float metres)
        {
            var tiers = new Tiers();
            foreach (var (resource, band) in _bands)
            {
                var step = new Step { Label = band.Label, Resource = resource, Band = band };
                int direction = band.Direction(metres);
                if (direction == 0) tiers.Current ??= step;
                else if (direction > 0 && (tiers.Above is not Step above || band.Low < above.Band.Low)) tiers.Above = step;
                else if (direction < 0 && (tiers.Below is not Step below || band.High > below.Band.High)) tiers.Below = step;
            }
            return tiers;
        }

        /// <summary>
        /// The number only, in the language's culture: 12.3 gives "12,3" in French.
        /// </summary>
        internal static string Metres(float metres, UiLanguage language) =>
            metres.ToString("0.#", L10n.Culture(language));

        internal static Color Ink(int resource) =>
            resource >= 0 && resource < Resources.Length ? Resources[resource].Ink : Color.white;
    }
}
