/*
 * Holds the sixteen fixed HUD themes and picks the active one from the health gauge's model, bar
 * motif and globe mount. Each theme pairs a frame motif, metal and body colors and an instrument
 * style. Static config entries decide whether navigation instruments use the player's own choice,
 * the current theme's style or the compact vanilla style. Bind must run before the IMGUI helpers,
 * which read and write those entries directly, while Vanilla, MatchMenus and Matched treat unbound
 * entries as off. The class also draws the overall-appearance picker and a horizontal/vertical
 * switch.
 */
using BepInEx.Configuration;
using System;

namespace PlayerMapLayers
{
    internal sealed class HudThemeSet
    {
        internal readonly string Key;
        internal readonly HudMotif Frame;
        internal readonly UnityEngine.Color32 Metal;
        internal readonly UnityEngine.Color32 Body;
        internal readonly InstrumentStyle Instruments;
        /// <summary>
        /// Bind creates one entry per theme under the theme's Key, so meal orientation is stored
        /// separately for each theme.
        /// </summary>
        internal ConfigEntry<bool> VerticalMeals;

        internal static ConfigEntry<bool> Linked;
        internal static ConfigEntry<bool> Horizon;
        internal static ConfigEntry<bool> Potions;
        internal static ConfigEntry<bool> VerticalPotions;
        internal static ConfigEntry<InterfaceLook> Interface;

        internal static bool Vanilla => Interface?.Value == InterfaceLook.Vanilla;
        internal static bool MatchMenus => Interface?.Value == InterfaceLook.MatchGauges;
        /// <summary>
        /// True when the look is MatchGauges, or when the look is not Vanilla and the
        /// MatchHudToGauges switch is on; Vanilla always overrides the switch.
        /// </summary>
        internal static bool Matched => MatchMenus || (!Vanilla && (Linked?.Value ?? false));

        private HudThemeSet(string key, HudMotif frame, NavigationTheme dial,
            UnityEngine.Color32 metal, UnityEngine.Color32 body)
        {
            Key = key;
            Frame = frame;
            Metal = metal;
            Body = body;
            // Dials ordered at or after Odin keep their own style unchanged. Earlier dials are
            // rebuilt from their base style together with this theme's metal color, so Runes and
            // BronzeBars pass different metals for the same Nordic dial.
            Instruments = dial >= NavigationTheme.Odin
                ? InstrumentStyle.For(dial)
                : new InstrumentStyle(InstrumentStyle.For(dial), metal);
        }

        static UnityEngine.Color32 C(byte r, byte g, byte b) => new UnityEngine.Color32(r, g, b, 255);

        /// <summary>
        /// Index returns positions into this array, so order matters: 0 to 5 are the plain bar
        /// motifs, 6 to 8 are the Astrolabes, Talismans and Flasks models, and 9 to 15 are the
        /// Midgard mounts.
        /// </summary>
        internal static readonly HudThemeSet[] All =
        {
            new HudThemeSet("Bars", HudMotif.Runes, NavigationTheme.Solar, C(191,176,145), C(37,34,32)),
            new HudThemeSet("Runes", HudMotif.Runes, NavigationTheme.Nordic, C(226,201,146), C(46,45,36)),
            new HudThemeSet("BronzeBars", HudMotif.Bronze, NavigationTheme.Nordic, C(224,160,91), C(54,39,30)),
            new HudThemeSet("Fjord", HudMotif.Fjord, NavigationTheme.Marine, C(122,221,210), C(18,46,49)),
            new HudThemeSet("Crystal", HudMotif.Crystal, NavigationTheme.Frost, C(178,188,255), C(37,39,65)),
            new HudThemeSet("Ash", HudMotif.Ash, NavigationTheme.Ember, C(255,132,81), C(56,35,34)),
            new HudThemeSet("Astrolabes", HudMotif.Bronze, NavigationTheme.Solar, C(216,184,111), C(38,40,47)),
            new HudThemeSet("Talismans", HudMotif.Crystal, NavigationTheme.Frost, C(176,164,218), C(42,33,56)),
            new HudThemeSet("Flasks", HudMotif.Fjord, NavigationTheme.Marine, C(110,195,181), C(23,43,43)),
            new HudThemeSet("MidgardBronze", HudMotif.Bronze, NavigationTheme.MidgardBronze, C(215,152,86), C(55,40,32)),
            new HudThemeSet("Odin", HudMotif.Runes, NavigationTheme.Odin, C(193,205,216), C(36,43,51)),
            new HudThemeSet("Olaf", HudMotif.Bronze, NavigationTheme.Olaf, C(218,163,99), C(54,41,33)),
            new HudThemeSet("Freyja", HudMotif.Bronze, NavigationTheme.Freyja, C(238,174,88), C(57,32,45)),
            new HudThemeSet("Jormungandr", HudMotif.Fjord, NavigationTheme.Jormungandr, C(104,201,173), C(15,43,44)),
            new HudThemeSet("Yggdrasil", HudMotif.Runes, NavigationTheme.Yggdrasil, C(165,188,109), C(35,47,30)),
            new HudThemeSet("Thor", HudMotif.Crystal, NavigationTheme.Thor, C(191,154,236), C(39,30,51)),
        };

        internal static int Index(GaugeModel model, HudMotif motif, GlobeMount mount)
        {
            switch (model)
            {
                case GaugeModel.Midgard:
                    // The mount is clamped to 0..6 (All.Length - 10), giving indices 9..15; mount
                    // 3 gives 12 (Freyja), and any mount above 6 gives 15.
                    return 9 + UnityEngine.Mathf.Clamp((int)mount, 0, All.Length - 10);
                case GaugeModel.Astrolabes:
                    return 6;
                case GaugeModel.Talismans:
                    return 7;
                case GaugeModel.Flasks:
                    return 8;
                default:
                    // Other models fall back to the bar motif, clamped to the first six entries,
                    // so a motif cast to 7 selects 5 (Ash) and a negative one selects 0.
                    return UnityEngine.Mathf.Clamp((int)motif, 0, 5);
            }
        }

        /// <summary>
        /// Reads live config on every call and looks only at the health reserve, so settings for
        /// other reserves never change the theme.
        /// </summary>
        internal static int CurrentIndex =>
            Index(HudStyleSettings.ModelFor(GaugeReserve.Health), HudStyleSettings.Bars[GaugeReserve.Health].Value,
                HudStyleSettings.Mount.Value);

        internal static HudThemeSet Current => All[CurrentIndex];

        /// <summary>
        /// Precedence is vanilla first, then matching, then the caller's own choice.
        /// </summary>
        internal static InstrumentStyle For(NavigationTheme choice) =>
            Vanilla ? InstrumentStyle.For(NavigationTheme.Compact)
                : Matched ? Current.Instruments : InstrumentStyle.For(choice);

        internal static bool FollowsGauges(ConfigEntry<NavigationTheme> choice)
        {
            var source = NavigationSettings.SourceFor(choice).Value;
            // Gauges always follows the gauges. Automatic only does so while matched.
            return source == InstrumentLook.Gauges
                || (source == InstrumentLook.Automatic && Matched);
        }

        /// <summary>
        /// Uses the same precedence as the other overload, except that matching is decided per
        /// entry by its source setting instead of by Matched alone.
        /// </summary>
        internal static InstrumentStyle For(ConfigEntry<NavigationTheme> choice) =>
            Vanilla ? InstrumentStyle.For(NavigationTheme.Compact)
                : FollowsGauges(choice) ? Current.Instruments : InstrumentStyle.For(choice.Value);

        /// <summary>
        /// Returns whether per-instrument theme pickers should be drawn. While linked, it draws a
        /// checkbox that can unlink in the same frame, so the pickers appear right after it is
        /// unchecked.
        /// </summary>
        internal static bool ShowIndividualThemes()
        {
            if (MatchMenus || Vanilla)
                return false;
            if (Linked.Value)
            {
                Linked.Value = UnityEngine.GUILayout.Toggle(true,
                    L10n.Pick("Match the HUD to the gauges", "Assortir le HUD aux jauges"));
                return !Linked.Value;
            }
            return true;
        }

        internal static void Bind(ConfigFile file)
        {
            Interface = file.Bind("Interface", "GameInterfaceLook", InterfaceLook.Personal,
                L10n.Pick("Overall appearance", "Apparence générale"));
            Linked = file.Bind("Resource bars", "MatchHudToGauges", false,
                L10n.Pick("Match the HUD to the gauges", "Assortir le HUD aux jauges"));
            // The default is on only if the config file is absent at bind time.
            Horizon = file.Bind("Navigation", "HorizonCompass",
                !System.IO.File.Exists(file.ConfigFilePath),
                L10n.Pick("Horizon compass band", "Bandeau Horizon"));
            // The default is on only when no saved placement exists for the effects element and
            // its appearance value is still Vector2.one.
            Potions = file.Bind("Consumables", "PotionDisplay",
                !HudPlacement.TryGet("effects", out _)
                    && HudPlacement.Appearance("effects") == UnityEngine.Vector2.one,
                L10n.Pick("Potion display", "Bloc des potions"));
            VerticalPotions = file.Bind("Consumables", "VerticalPotions", false,
                L10n.Pick("Vertical potions", "Potions verticales"));
            // Each theme's VerticalMeals entry is keyed by the theme Key in the Meal orientation
            // section, so theme keys must stay unique.
            foreach (var t in All)
                t.VerticalMeals = file.Bind("Meal orientation", t.Key, false,
                    L10n.Pick("Vertical meals", "Repas verticaux"));
        }

        internal static void ChooseInterface()
        {
            UnityEngine.GUILayout.Label(L10n.Pick("Overall appearance", "Apparence générale"));
            UnityEngine.GUILayout.BeginHorizontal();
            Choice(InterfaceLook.Personal, L10n.Pick("My settings", "Mes réglages"));
            Choice(InterfaceLook.MatchGauges, L10n.Pick("Match gauges", "Assortir aux jauges"));
            Choice(InterfaceLook.Vanilla, L10n.Pick("Vanilla", "Vanilla"));
            UnityEngine.GUILayout.EndHorizontal();
        }
        static void Choice(InterfaceLook look, string label)
        {
            // Writes only when the toggle is on for a look other than the current one. Clicking
            // the active button leaves the value unchanged, so the three buttons act as a radio
            // group.
            if (UnityEngine.GUILayout.Toggle(Interface.Value == look, label,
                    UnityEngine.GUI.skin.button) && Interface.Value != look)
                Interface.Value = look;
        }

        internal static void Orientation(ConfigEntry<bool> vertical)
        {
            UnityEngine.GUILayout.BeginHorizontal();
            // These two buttons form a radio pair: pressing either one sets the entry, and
            // pressing the already lit one changes nothing.
            if (UnityEngine.GUILayout.Toggle(!vertical.Value, L10n.Pick("Horizontal", "Horizontal"),
                    UnityEngine.GUI.skin.button))
                vertical.Value = false;
            if (UnityEngine.GUILayout.Toggle(vertical.Value, L10n.Pick("Vertical", "Vertical"),
                    UnityEngine.GUI.skin.button))
                vertical.Value = true;
            UnityEngine.GUILayout.EndHorizontal();
        }
    }

    internal enum InterfaceLook { Personal, MatchGauges, Vanilla }
}
