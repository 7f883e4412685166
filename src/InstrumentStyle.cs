/*
 * Describes each instrument theme as a fixed record of two display names, sprite name strings and
 * two colours, kept in a table indexed by the NavigationTheme value. For turns a theme into its
 * entry and falls back to the first entry. The public constructor copies an entry with a new metal
 * colour. The private constructor derives altimeter and horizon band names for themes from
 * MidgardBronze on, so the enum order and the table order must stay in step.
 */
using UnityEngine;

namespace PlayerMapLayers;

internal sealed class InstrumentStyle
{
    internal readonly NavigationTheme Theme;
    internal readonly string Dial, Band;
    internal readonly string AltimeterBand, HorizonBand;
    /// <summary>
    /// True only for entries whose constructor derived the altimeter band, which happens for theme
    /// values 6 and above; Compact, with a null dial, stays false.
    /// </summary>
    internal bool Midgard => AltimeterBand != null;
    internal readonly Color Accent, Ink;
    private readonly string _english, _french;
    /// <summary>
    /// Returns whichever of the English or French names L10n.Pick selects, evaluated again on each
    /// read.
    /// </summary>
    internal string Label => L10n.Pick(_english, _french);

    internal static readonly InstrumentStyle[] All =
    {
        new InstrumentStyle(NavigationTheme.Solar, "Solar", "Solaire", "solar", null,
            new Color32(252, 209, 128, 255), Color.white),
        new InstrumentStyle(NavigationTheme.Nordic, "Nordic", "Nordique", "nordic", "band_nordic",
            new Color32(231, 189, 128, 255), new Color32(255, 241, 216, 255)),
        new InstrumentStyle(NavigationTheme.Compact, "Compact", "Discret", null, null,
             new Color32(252, 209, 128, 255), Color.white),
        new InstrumentStyle(NavigationTheme.Marine, "Maritime", "Marin", "marine", "band_marine",
                new Color32(128, 225, 211, 255), new Color32(232, 250, 246, 255)),
        new InstrumentStyle(NavigationTheme.Frost, "Frost", "Givre", "frost", "band_frost",
                new Color32(172, 226, 255, 255), new Color32(241, 250, 255, 255)),
        new InstrumentStyle(NavigationTheme.Ember, "Ember", "Braise", "ember", "band_ember",
                new Color32(255, 156, 99, 255), new Color32(255, 235, 210, 255)),
        new InstrumentStyle(NavigationTheme.MidgardBronze, "Midgard bronze", "Bronze de Midgard", "dial_bronze", "band_bronze",
                new Color32(215, 152, 86, 255), new Color32(255, 234, 203, 255)),
        new InstrumentStyle(NavigationTheme.Odin, "Odin", "Odin", "dial_odin", "band_odin",
                new Color32(177, 208, 235, 255), new Color32(238, 247, 255, 255)),
        new InstrumentStyle(NavigationTheme.Olaf, "Olaf", "Olaf", "dial_olaf", "band_olaf",
                new Color32(233, 162, 100, 255), new Color32(255, 233, 205, 255)),
        new InstrumentStyle(NavigationTheme.Freyja, "Freyja", "Freyja", "dial_freyja", "band_freyja",
                new Color32(243, 175, 89, 255), new Color32(255, 237, 204, 255)),
        new InstrumentStyle(NavigationTheme.Jormungandr, "Jörmungandr", "Jörmungandr", "dial_jormungandr", "band_jormungandr",
                new Color32(109, 211, 182, 255), new Color32(221, 255, 241, 255)),
        new InstrumentStyle(NavigationTheme.Yggdrasil, "Yggdrasil", "Yggdrasil", "dial_yggdrasil", "band_yggdrasil",
                new Color32(175, 200, 112, 255), new Color32(238, 249, 210, 255)),
        new InstrumentStyle(NavigationTheme.Thor, "Thor", "Thor", "dial_thor", "band_thor",
                new Color32(195, 153, 242, 255), new Color32(245, 231, 255, 255))
    };

    /// <summary>
    /// Casting to uint turns negative values into huge ones, so one comparison rejects both ends:
    /// (NavigationTheme)13 and (NavigationTheme)(-1) both return the Solar entry at index 0.
    /// </summary>
    internal static InstrumentStyle For(NavigationTheme theme) =>
        (uint)theme >= (uint)All.Length ? All[0] : All[(int)theme];

    /// <summary>
    /// Keeps the source's theme, names, dial and band but replaces both colours: the accent becomes
    /// the metal, and the ink is that metal moved 82% of the way to white, so metal (200, 100, 0)
    /// gives about (245, 227, 209).
    /// </summary>
    internal InstrumentStyle(InstrumentStyle source, Color32 metal) : this(source.Theme,
        source._english, source._french, source.Dial, source.Band, metal,
        Color.Lerp(metal, Color.white, .82f))
    {
    }

    private InstrumentStyle(NavigationTheme theme, string english, string french, string dial, string band, Color32 accent, Color32 ink)
    {
        Theme = theme; _english = english; _french = french; Dial = dial; Band = band;
        // These themes rely on a dial name of the form dial_x; cutting the five-character prefix
        // turns dial_odin into alt_odin and horizon_odin.
        if ((int)theme >= 6)
        {
            var suffix = dial.Substring("dial_".Length);
            AltimeterBand = "alt_" + suffix;
            HorizonBand = "horizon_" + suffix;
        }
        Accent = accent;
        Ink = ink;
    }
}

/// <summary>
/// In the order of InstrumentStyle.All.
/// </summary>
internal enum NavigationTheme { Solar, Nordic, Compact, Marine, Frost, Ember, MidgardBronze, Odin, Olaf, Freyja, Jormungandr, Yggdrasil, Thor }
