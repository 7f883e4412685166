/*
 * Picks and normalises player identity colors and emblems. Colors come from a fixed palette first,
 * and from a hash-seeded generator once the palette is used up. DisplayColors uses the same
 * routine to separate profiles that share a color.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerMapLayers
{
    internal static class IdentityOptions
    {
        internal static readonly string[] Emblems = {
            "Compass", "Raven", "Wolf", "Bear", "Hammer", "Axe", "Shield", "Rune", "Tree",
            "Mountain", "Wave", "Star", "Skull", "Ship", "Flame"
        };
        static readonly string[] Palette = { "#56B4E9", "#E69F00", "#009E73", "#CC79A7",
            "#D55E00", "#0072B2", "#F0E442", "#8E5BD9", "#00B8A9", "#7CB342", "#E0E0E0" };

        /// <summary>
        /// Returns the first palette entry not in occupied, compared case-insensitively. Once all
        /// eleven are taken, hues step 137 degrees from a seed-derived start. Because 137 and 360
        /// share no factor, 360 attempts visit every whole degree before the base level rises by
        /// one. The loop ends at the first hex not yet used. Example: offset 10 at attempt 0 gives
        /// level 150 and channels 197, 119 and 134, so #C57786.
        /// </summary>
        internal static string AvailableColor(IEnumerable<string> occupied, string seed)
        {
            var used = new HashSet<string>(occupied, StringComparer.OrdinalIgnoreCase);
            foreach (var color in Palette)
                if (!used.Contains(color)) return color;
            int offset = Convert.ToInt32(BinaryProtocol.StableHash(seed ?? "").Substring(0, 6), 16) % 360;
            for (int attempt = 0; ; attempt++)
            {
                double angle = ((offset + 137L * attempt) % 360) * Math.PI / 180d;
                int level = 150 + (attempt / 360) % 50;
                // Phases of about 120 and 240 degrees spread the three channels apart; each stays
                // within level plus or minus 48, which is 102 to 247, always two hex digits.
                int Channel(double phase) => level + (int)Math.Round(48 * Math.Cos(angle + phase));
                var hex = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "#{0:X2}{1:X2}{2:X2}",
                    Channel(0), Channel(2.0944), Channel(4.1888));
                if (used.Add(hex)) return hex;
            }
        }

        internal static Dictionary<string, string> DisplayColors(
            IReadOnlyDictionary<string, string> profiles)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<string>(profiles.Values, StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys are visited in ordinal order, so the first key holding a color keeps it and
            // later duplicates get a new color seeded by their own key. Because used starts with
            // every requested color, a replacement never takes a color another profile asked for.
            foreach (var pair in profiles.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                var color = pair.Value;
                if (!visited.Add(color))
                    color = AvailableColor(used, pair.Key);
                used.Add(color);
                result[pair.Key] = color;
            }
            return result;
        }

        internal static string NormalizeColor(string requested, string existing, string seed)
        {
            var source = string.IsNullOrWhiteSpace(requested) ? existing : requested;
            var trimmed = source?.Trim();
            // Accepts #RRGGBB or #RRGGBBAA, drops the alpha pair and returns the result in
            // uppercase.
            if (trimmed != null && trimmed.StartsWith("#") && (trimmed.Length == 7 || trimmed.Length == 9)
                && uint.TryParse(trimmed.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                return trimmed.Substring(0, 7).ToUpperInvariant();
            // Other forms Unity can parse, such as named colors, are converted to #RRGGBB.
            if (trimmed != null && UnityEngine.ColorUtility.TryParseHtmlString(trimmed, out UnityEngine.Color c))
                return "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c);
            // With nothing marked occupied, this returns the first palette color.
            return AvailableColor(Array.Empty<string>(), seed);
        }

        /// <summary>
        /// Matching ignores case but returns the list's own casing; unknown or null input gives
        /// Compass.
        /// </summary>
        internal static string NormalizeEmblem(string requested) => Emblems
            .FirstOrDefault(x => string.Equals(x, requested, StringComparison.OrdinalIgnoreCase))
            ?? "Compass";

        internal static bool IsSafeUuid(string value) =>
            Guid.TryParse(value, out _);
    }

    internal sealed class ImportRecord
    {
        internal int Revision;
        internal string AccountUuid = "";
        internal string Fingerprint = "";
        internal long ImportedUtcTicks;
    }
}
