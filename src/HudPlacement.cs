/*
 * Keeps the player's HUD layout in three string config entries of the form "id=x,y;id=x,y": screen
 * positions, appearance (scale, opacity) and gauge centres. Each entry is parsed into a dictionary
 * on Bind and again whenever it changes. Writers rewrite the whole string, replacing the pair for
 * one id, and setting the value fires the reload. Gauges are stored by their centre as a fraction
 * of the screen; other elements use a normalized anchor from NavigationMath. Lookups give a gauge
 * centre priority over a saved position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PlayerMapLayers
{
    static class HudPlacement
    {
        internal const string Compass = "compass";
        internal const string Clock = "clock";
        internal const string Altimeter = "altimeter";
        /// <summary>
        /// Positions and GaugeCenters hold fractions in 0..1; SizesAndOpacity holds scale in x
        /// (0.5..2.5) and opacity in y (0..1).
        /// </summary>
        static ConfigEntry<string> _positions, _appearance, _centers;
        internal static ConfigEntry<float> StaminaWidth;

        internal static bool Gauge(string id) => id is "health" or "eitr" or "rage" or "stamina" or "midgard.health" or "viking.stamina" or "midgard.eitr" or "midgard.stamina" or "viking.health" or "viking.eitr";
        internal static bool Stamina(string id) => id is "stamina" or "midgard.stamina" or "viking.stamina";
        internal static bool Stretchable(string id) => id == Compass || Stamina(id);
        static readonly Dictionary<string, Vector2> Positions = new(StringComparer.Ordinal), SizesAndOpacity = new(StringComparer.Ordinal), GaugeCenters = new(StringComparer.Ordinal);

        /// <summary>
        /// Unsubscribing first keeps a repeated Bind from attaching Reload twice to the old
        /// entries.
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            if (_positions != null) _positions.SettingChanged -= Reload;
            if (_appearance != null) _appearance.SettingChanged -= Reload;
            if (_centers != null) _centers.SettingChanged -= Reload;
            _positions = file.Bind("HUD layout", "Positions", "", L10n.Pick("Personal positions as fractions of the available screen.", "Positions personnelles exprimées en fractions de l’espace disponible."));
            _appearance = file.Bind("HUD layout", "ElementAppearance", "", L10n.Pick("Personal scale and opacity multipliers for HUD elements.", "Échelle et opacité personnelles des éléments du HUD."));
            _positions.SettingChanged += Reload;
            _appearance.SettingChanged += Reload;
            _centers = file.Bind("HUD layout", "GaugeCenters", "", L10n.Pick("Gauge centres on the screen.", "Centres des jauges à l’écran."));
            // Stamina width is limited to the range 0.35 to 4.
            StaminaWidth = file.Bind("HUD layout", "StaminaWidth", 1f, new ConfigDescription(L10n.Pick("Stamina width", "Largeur de l’endurance"), new AcceptableValueRange<float>(.35f, 4f)));
            _centers.SettingChanged += Reload;
            Reload(null, EventArgs.Empty);
        }

        static void Reload(object sender, EventArgs args)
        { Read(_positions, Positions, 0f, 1f); Read(_appearance, SizesAndOpacity, .5f, 2.5f); Read(_centers, GaugeCenters, 0f, 1f); }
        /// <summary>
        /// Items with no '=' or with it first are skipped, as is the empty item from an empty
        /// string. Example: "compass=0.5,0.9;bad;clock=3,0" keeps only compass, since 3 is outside
        /// 0..1. A repeated id keeps its last value.
        /// </summary>
        static void Read(ConfigEntry<string> entry, Dictionary<string, Vector2> values, float min, float max)
        {
            values.Clear();
            foreach (string item in entry.Value.Split(';'))
            {
                int separator = item.IndexOf('=');
                if (separator <= 0) continue;
                var pair = item.Substring(separator + 1).Split(',');
                if (pair.Length == 2 && Number(pair[0], min, max, out float x) && Number(pair[1], 0f, 1f, out float y))
                    values[item.Substring(0, separator)] = new Vector2(x, y);
            }
        }
        /// <summary>
        /// The invariant culture makes "0.5" parse the same on every locale; both bounds are
        /// inclusive.
        /// </summary>
        static bool Number(string text, float min, float max, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        /// <summary>
        /// An id with no entry defaults to (1,1). Potions take their scale from the meals entry,
        /// and the result then goes through the editor's ScaleFor.
        /// </summary>
        internal static Vector2 Appearance(string id)
        {
            if (!SizesAndOpacity.TryGetValue(id, out Vector2 appearance)) appearance = Vector2.one;
            if (id == "potions")
                appearance.x = SizesAndOpacity.TryGetValue("meals", out Vector2 meals) ? meals.x : 1f;
            appearance.x = HudLayoutEditor.ScaleFor(id, appearance.x);
            return appearance;
        }
        /// <summary>
        /// Example: SetAppearance("potions", (1.4, 0.6)) writes (1.4, meals opacity) to meals and
        /// (1, 0.6) to potions. Writing (1,1) deletes the id.
        /// </summary>
        internal static void SetAppearance(string id, Vector2 value)
        {
            if (id == "potions")
            {
                Vector2 meals = SizesAndOpacity.TryGetValue("meals", out Vector2 current) ? current : Vector2.one;
                if (meals.x != value.x) SetAppearance("meals", new Vector2(value.x, meals.y));
                value.x = 1f;
            }
            Write(_appearance, id, value == Vector2.one ? null : value);
        }
        internal static bool TryGet(string id, out Vector2 position) => GaugeCenters.TryGetValue(id, out position) || Positions.TryGetValue(id, out position);
        internal static bool UsesCenter(string id) => GaugeCenters.ContainsKey(id);
        /// <summary>
        /// Example: a gauge rect centred at (960,540) on a 1920x1080 screen gives (0.5,0.5),
        /// clamped to 0..1.
        /// </summary>
        internal static Vector2 EditedAnchor(string id, Rect rect)
            => Gauge(id) ? new(Mathf.Clamp01(rect.center.x / Screen.width), Mathf.Clamp01(rect.center.y / Screen.height)) : Anchor(rect);
        /// <summary>
        /// Example: point (0.5,0.5), size 200x40 on 1920x1080 gives a rect whose corner is at
        /// (860,520).
        /// </summary>
        internal static Rect Centered(Vector2 point, Vector2 size) => new(new Vector2(point.x * Screen.width, point.y * Screen.height) - size / 2f, size);
        internal static void SaveEdited(string id, Vector2 point)
        { if (Gauge(id)) Write(_centers, id, point); else Save(id, point); }

        // Suspends saving while the writes run, then saves the file once.
        internal static void Together(Action write)
        {
            // The earlier flag is restored even if the writes throw, and the file is saved only if
            // saving was on before.
            var file = LocalClientStorage.PreferencesFile;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { write(); } finally { file.SaveOnConfigSet = save; if (save) file.Save(); }
        }

        internal static void Save(string id, Vector2? point)
        {
            // Any gauge centre is cleared first, because TryGet would otherwise keep returning it
            // over the new position.
            if (GaugeCenters.ContainsKey(id))
                Write(_centers, id, null);
            if (id == Clock)
            {
                // The clock goes to navigation settings instead of the positions string; null puts
                // it back at (0.87, 0.25).
                var value = point ?? new Vector2(.87f, .25f);
                NavigationSettings.ClockX.Value = value.x;
                NavigationSettings.ClockY.Value = value.y;
                return;
            }
            Write(_positions, id, point);
        }
        static void Write(ConfigEntry<string> entry, string id, Vector2? point)
        {
            // Items are matched by the "id=" prefix, so "stamina" does not remove
            // "midgard.stamina". A null point only removes the item.
            var parts = entry.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(s => !s.StartsWith(id + "=", StringComparison.Ordinal)).ToList();
            // The "R" format writes floats that parse back to the same value.
            if (point.HasValue) parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1:R},{2:R}", id, point.Value.x, point.Value.y));
            entry.Value = string.Join(";", parts);
        }
        internal static Vector2 Anchor(Rect rect) => new(NavigationMath.Normalized(rect.x, Screen.width, rect.width), NavigationMath.Normalized(rect.y, Screen.height, rect.height));
        internal static Rect At(Vector2 anchor, Vector2 size) => new(
            new(NavigationMath.Anchored(anchor.x, Screen.width, size.x), NavigationMath.Anchored(anchor.y, Screen.height, size.y)), size);
    }
}
