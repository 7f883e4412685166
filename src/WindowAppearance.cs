/*
 * Builds and caches the IMGUI skins for the plugin's windows and draws the settings controls that
 * choose them. Palette folds the menu theme setting and the gauge theme state into one id: 0 for
 * the game's look, 1 to 5 for the plain tinted themes, and 100 upward for a gauge set. ThemedSkin
 * maps that id to a copy of the game's art, the parchment skin or a generated skin cached by id.
 * Skin may then fork a copy carrying the language font, cached per skin and font. Dispose destroys
 * the cached skins and copied textures, and later calls build them again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    internal static class WindowAppearance
    {
        /// <summary>
        /// Numeric value of the first gauge-backed member (Bars); lower members are the plain
        /// themes.
        /// </summary>
        private const int FirstGauge = 6;
        // The parchment palette id.
        internal const int ParchmentPalette = (int)PanelTheme.Parchment;

        // 0 = vanilla; themes until FirstGauge; then one palette per gauge motif. Palettes
        // above 99 carry a gauge's own colours - metal bezel, sheet, readouts - that a
        // single tint cannot convey.
        internal static int Palette
        {
            get
            {
                if (HudThemeSet.Vanilla)
                {
                    return 0;
                }
                PanelTheme theme = NavigationSettings.MenuTheme.Value;
                // Following the menus, or the first theme while matched, takes the current
                // gauge palette.
                if (HudThemeSet.MatchMenus || ((int)theme == 0 && HudThemeSet.Matched))
                {
                    return 100 + HudThemeSet.CurrentIndex;
                }
                // Example: Pine (2) gives palette 2, while Runes (7) gives 100 + 7 - 6 = 101,
                // which Key, Ink and Body read as HudThemeSet.All[1].
                return theme < (PanelTheme)FirstGauge
                    ? (int)theme
                    : 100 + (int)theme - FirstGauge;
            }
        }

        /// <summary>
        /// Key, Ink and Body share one split: ids below 100 are PanelTheme values and the rest
        /// index HudThemeSet.All at id - 100. Key also names the generated skin and its textures.
        /// </summary>
        internal static string Key(int id) =>
            id < 100 ? ((PanelTheme)id).ToString() : HudThemeSet.All[id - 100].Key;

        /// <summary>
        /// Plain themes use their accent colour as ink; Parchment and Original fall through to the
        /// default gold accent.
        /// </summary>
        internal static Color32 Ink(int id) =>
            id < 100 ? Accent((PanelTheme)id) : HudThemeSet.All[id - 100].Metal;

        // Palette 1 puts cream letters on its buttons; all others use white.
        internal static Color Foreground(int id) =>
            id == ParchmentPalette ? new Color(0.96f, 0.88f, 0.68f) : Color.white;

        /// <summary>
        /// Original, Forge and any other id below 100 not listed share the last, dark body colour.
        /// </summary>
        internal static Color32 Body(int id) => id < 100 ? id switch
        {
            (int)PanelTheme.Parchment => new Color32(107, 76, 43, 255),
            (int)PanelTheme.Pine => new Color32(23, 46, 34, 255),
            (int)PanelTheme.Fjord => new Color32(16, 43, 53, 255),
            (int)PanelTheme.Frost => new Color32(39, 53, 79, 255),
            _ => new Color32(52, 36, 35, 255)
        } : HudThemeSet.All[id - 100].Body;

        /// <summary>
        /// Each name comes in English and French through L10n.Pick; several gauge themes reuse the
        /// names HudStyleSettings gives their motifs.
        /// </summary>
        internal static string Name(PanelTheme theme) => theme switch
        {
            PanelTheme.Parchment => L10n.Pick("Parchment", "Parchemin"),
            PanelTheme.Pine => L10n.Pick("Pine", "Forêt"),
            PanelTheme.Fjord => L10n.Pick("Fjord", "Fjord"),
            PanelTheme.Frost => L10n.Pick("Frost", "Givre"),
            PanelTheme.Forge => L10n.Pick("Forge", "Forge"),
            PanelTheme.Bars => L10n.Pick("Classic gauges", "Jauges classiques"),
            PanelTheme.Runes => HudStyleSettings.Name(HudMotif.Runes),
            PanelTheme.BronzeBars => HudStyleSettings.Name(HudMotif.Bronze),
            PanelTheme.FjordBars => L10n.Pick("Fjord gauges", "Jauges Fjord"),
            PanelTheme.Crystal => HudStyleSettings.Name(HudMotif.Crystal),
            PanelTheme.Ash => HudStyleSettings.Name(HudMotif.Ash),
            PanelTheme.Astrolabes => L10n.Pick("Astrolabes", "Astrolabes"),
            PanelTheme.Talismans => L10n.Pick("Talismans", "Talismans"),
            PanelTheme.Flasks => L10n.Pick("Flasks", "Fioles"),
            PanelTheme.MidgardBronze => L10n.Pick("Midgard bronze", "Bronze de Midgard"),
            PanelTheme.Odin => L10n.Pick("Odin", "Odin"),
            PanelTheme.Olaf => L10n.Pick("Olaf", "Olaf"),
            PanelTheme.Freyja => L10n.Pick("Freyja", "Freyja"),
            PanelTheme.Thor => L10n.Pick("Thor", "Thor"),
            PanelTheme.Jormungandr => L10n.Pick("Jörmungandr", "Jörmungandr"),
            PanelTheme.Yggdrasil => L10n.Pick("Yggdrasil", "Yggdrasil"),
            _ => L10n.Pick("Classic", "Classique")
        };

        internal static Color32 Accent(PanelTheme theme) => theme switch
        {
            PanelTheme.Pine => new Color32(147, 201, 140, 255),
            PanelTheme.Fjord => new Color32(96, 210, 207, 255),
            PanelTheme.Frost => new Color32(172, 208, 255, 255),
            PanelTheme.Forge => new Color32(250, 156, 98, 255),
            _ => new Color32(244, 198, 122, 255)
        };

        // The themed skin, copied once more per font when the language needs its own font.
        internal static GUISkin Skin(GUISkin original, bool map = false)
        {
            GUISkin themed = ThemedSkin(original, map);
            Font font = L10n.TextFont;
            // Without a language font, the themed skin is used directly.
            if (!font)
            {
                return themed;
            }
            // Vanilla styles are shared and mutable, so localization forks a per-skin copy
            // rather than assigning a script-specific font to the game's own skin.
            if (LocalSkins.TryGetValue((themed, font), out GUISkin local))
            {
                return local;
            }
            // The fork is made once per pair of themed skin and font and is kept out of scene
            // saving. The seven listed styles get the font too, so that styles carrying their own
            // font also switch.
            local = Object.Instantiate(themed);
            local.hideFlags = HideFlags.HideAndDontSave;
            local.font = font;
            foreach (GUIStyle style in new[]
            {
                local.window, local.box, local.label, local.button, local.toggle,
                local.textField, local.textArea
            })
            {
                style.font = font;
            }
            LocalSkins.Add((themed, font), local);
            return local;
        }

        private static GUISkin ThemedSkin(GUISkin original, bool map)
        {
            // The vanilla look copies the game's own panel and button art.
            if (HudThemeSet.Vanilla)
            {
                return GameSkin(original);
            }
            // Order matters: Parchment, or palette 0 on the map window with the parchment setting
            // on, must be tested before palette 0 falls to the game skin.
            int id = Palette;
            if (id == ParchmentPalette || (map && id == 0 && Plugin.UseParchmentTheme.Value))
            {
                return ParchmentSkin.Get(original);
            }
            // Palette 0 keeps the game's own look.
            if (id == 0)
            {
                return GameSkin(original);
            }
            // Generated skins are built once per palette id and reused until Dispose.
            if (Skins.TryGetValue(id, out GUISkin cached))
            {
                return cached;
            }

            // The copy keeps every style of the original; only the styles set below change.
            var skin = Object.Instantiate(original);
            skin.name = "PlayerMapLayers_" + Key(id);
            skin.hideFlags = HideFlags.HideAndDontSave;
            Color32 ink = Ink(id);
            Color32 body = Body(id);
            string name = Key(id);
            // The colour arguments mix ink into the body colour: 40% and 12% for the control
            // frame, full ink and 30% for the active frame. Example for Pine, with body (23,46,34)
            // and ink (147,201,140): the 40% mix is about (73,108,76).
            Texture2D windowTexture = ParchmentSkin.Framed(
                "PML_Window_" + name, 48, 48, body, ink, body, 3);
            Texture2D controlTexture = ParchmentSkin.Framed(
                "PML_Button_" + name, 32, 24, body, Color.Lerp(body, ink, 0.4f),
                Color.Lerp(body, ink, 0.12f), 3);
            Texture2D activeTexture = ParchmentSkin.Framed(
                "PML_Active_" + name, 32, 24, body, ink, Color.Lerp(body, ink, 0.3f), 3);

            // Buttons take the highlighted texture on hover and in their on states, so a selected
            // toggle drawn in button style stands out.
            ParchmentSkin.ApplyAllStates(skin.window, windowTexture, ink);
            ParchmentSkin.ApplyAllStates(skin.box, controlTexture, Color.white);
            ParchmentSkin.ApplyAllStates(skin.button, controlTexture, Foreground(id));
            ParchmentSkin.ApplyButtonState(skin.button.hover, activeTexture, Color.white);
            ParchmentSkin.ApplyButtonState(skin.button.onNormal, activeTexture, Color.white);
            ParchmentSkin.ApplyButtonState(skin.button.onHover, activeTexture, Color.white);
            // The 4-pixel borders keep the frame edges from stretching; the larger top padding
            // keeps the title row clear of content.
            skin.window.border = new RectOffset(4, 4, 4, 4);
            skin.window.padding = new RectOffset(10, 10, 26, 10);
            skin.box.border = skin.button.border = new RectOffset(4, 4, 4, 4);
            // Text fields and sliders use the control texture as their track and the active
            // texture as their handle.
            Controls(skin, controlTexture, activeTexture, Color.white, ink);
            Skins.Add(id, skin);
            return skin;
        }

        private static GUISkin GameSkin(GUISkin original)
        {
            // Copies a sprite's region into a new texture of the given size and records it so
            // Dispose can destroy it.
            Texture2D Copy(Sprite sprite, int width, int height)
            {
                var texture = UiTexture.Read(sprite.texture, sprite.textureRect, width, height);
                texture.name = "PML vanilla " + sprite.name;
                VanillaTextures.Add(texture);
                return texture;
            }

            // The game-look skin is cached in Skins under the fixed id 200.
            if (Skins.TryGetValue(200, out GUISkin cached))
            {
                return cached;
            }
            Sprite craftingSprite = null;
            Sprite buttonSprite = null;
            InventoryGui inventory = InventoryGui.instance;
            // The first source is the inventory's crafting panel background and craft button, each
            // passed through NativeMenuTheme.OriginalSprite.
            if (inventory && inventory.m_crafting && inventory.m_craftButton)
            {
                Transform background = inventory.m_crafting.Find("Bkg");
                if (background && background.TryGetComponent(out Image frame))
                {
                    craftingSprite = NativeMenuTheme.OriginalSprite(frame.overrideSprite);
                }
                buttonSprite = NativeMenuTheme.OriginalSprite(inventory.m_craftButton.image.sprite);
            }
            if (!craftingSprite || !buttonSprite)
            {
                // Otherwise search the loaded images for the game's panel and button sprites.
                foreach (Image image in Object.FindObjectsByType<Image>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None))
                {
                    Sprite sprite = image.sprite;
                    if (!sprite)
                    {
                        continue;
                    }
                    if (!craftingSprite && sprite.name == "woodpanel_512x512")
                    {
                        craftingSprite = sprite;
                    }
                    if (!buttonSprite && sprite.name == "button")
                    {
                        buttonSprite = sprite;
                    }
                    if (craftingSprite && buttonSprite)
                    {
                        break;
                    }
                }
            }
            // If either sprite is still missing, the unchanged original is returned and nothing is
            // cached, so a later call searches again.
            if (!craftingSprite || !buttonSprite)
            {
                return original;
            }
            // Panel art is scaled to 192 by 192 and button art to 120 by 40. The 14-pixel window
            // border and the 8 by 7 button border keep the edges of that art from stretching.
            var window = Copy(craftingSprite, 192, 192);
            var button = Copy(buttonSprite, 120, 40);
            var skin = Object.Instantiate(original);
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.name = "PlayerMapLayers_Vanilla";
            ParchmentSkin.ApplyAllStates(skin.window, window, new Color32(255, 209, 127, 255));
            ParchmentSkin.ApplyAllStates(skin.box, button, Color.white);
            ParchmentSkin.ApplyAllStates(skin.button, button, new Color32(255, 222, 159, 255));
            ParchmentSkin.ApplyButtonState(skin.button.hover, button, Color.white);
            ParchmentSkin.ApplyButtonState(skin.button.onNormal, button, Color.white);
            skin.window.border = new RectOffset(14, 14, 14, 14);
            skin.window.padding = new RectOffset(10, 10, 26, 10);
            skin.button.border = skin.box.border = new RectOffset(8, 8, 7, 7);
            // The panel copy serves as the track and the button copy as the handle, with the
            // window's gold as the accent.
            Controls(skin, window, button, Color.white, new Color32(255, 209, 127, 255));
            Skins.Add(200, skin);
            return skin;
        }

        // Sliders, text fields, scrollbars and the text cursor are drawn by the skin too, so
        // a themed window needs them dressed as well or they keep the original look.
        internal static void Controls(
            GUISkin skin, Texture2D track, Texture2D handle, Color text, Color accent)
        {
            // Focused text fields switch to the handle texture.
            foreach (GUIStyle style in new[] { skin.textField, skin.textArea })
            {
                ParchmentSkin.ApplyAllStates(style, track, text);
                ParchmentSkin.ApplyButtonState(style.focused, handle, text);
            }
            foreach (GUIStyle style in new[]
            {
                skin.horizontalSlider, skin.verticalSlider,
                skin.horizontalScrollbar, skin.verticalScrollbar
            })
            {
                ParchmentSkin.ApplyAllStates(style, track, text);
            }
            foreach (GUIStyle style in new[]
            {
                skin.horizontalSliderThumb, skin.verticalSliderThumb,
                skin.horizontalScrollbarThumb, skin.verticalScrollbarThumb
            })
            {
                // Thumbs take the handle texture and the accent colour so they stand apart from
                // their tracks.
                ParchmentSkin.ApplyAllStates(style, handle, accent);
            }
            // Selected text is shown in the accent at 45% opacity, and the caret uses the text
            // colour.
            skin.settings.selectionColor = new Color(accent.r, accent.g, accent.b, 0.45f);
            skin.settings.cursorColor = text;
        }

        // One row whose arrow buttons step through every window theme.
        internal static void CompactChoice()
        {
            // The arrow row is hidden while the vanilla look is on or windows follow the menus,
            // because Palette then ignores the theme setting.
            HudThemeSet.ChooseInterface();
            if (HudThemeSet.Vanilla || HudThemeSet.MatchMenus)
            {
                return;
            }
            ConfigEntry<PanelTheme> entry = NavigationSettings.MenuTheme;
            // count is the number of PanelTheme members, 22.
            int count = System.Enum.GetValues(typeof(PanelTheme)).Length;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("‹", GUILayout.Width(28)))
            {
                // Adding count before subtracting keeps the sum non-negative: from Original (0),
                // (0 + 22 - 1) % 22 = 21, Thor. The right arrow wraps Thor to (21 + 1) % 22 = 0.
                entry.Value = (PanelTheme)(((int)entry.Value + count - 1) % count);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(Name(entry.Value));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("›", GUILayout.Width(28)))
            {
                entry.Value = (PanelTheme)(((int)entry.Value + 1) % count);
            }
            GUILayout.EndHorizontal();
        }

        // Window theme buttons, three per row, then the panel opacity.
        internal static void Draw()
        {
            ConfigEntry<PanelTheme> entry = NavigationSettings.MenuTheme;
            GUILayout.Label(L10n.Pick("Window theme", "Thème des fenêtres"));
            if (!HudThemeSet.Vanilla && !HudThemeSet.MatchMenus)
            {
                int count = System.Enum.GetValues(typeof(PanelTheme)).Length;
                // Rows step through every enum value, but columns stop at FirstGauge plus the
                // number of gauge sets. Themes with no gauge set behind them therefore get no
                // button.
                for (int start = 0; start < count; start += 3)
                {
                    GUILayout.BeginHorizontal();
                    for (int column = 0; column < 3 && start + column < HudThemeSet.All.Length + FirstGauge; column++)
                    {
                        PanelTheme theme = (PanelTheme)(start + column);
                        // A toggle in button style acts as a radio button: the selected theme is
                        // drawn pressed, and clicking any theme makes it the setting.
                        if (GUILayout.Toggle(entry.Value == theme, Name(theme), GUI.skin.button))
                        {
                            entry.Value = theme;
                        }
                    }
                    GUILayout.EndHorizontal();
                }
            }
            // Opacity is shown for every look, including the vanilla look and menus that follow
            // the gauges, and runs from 0 to 1.
            PlayerMapLayersUi.DrawScale(
                NavigationSettings.MenuOpacity, L10n.Pick("Panel opacity", "Opacité du fond"), 0f, 1f, null);
        }

        // Two toggles choose how the altimeter shows its readings.
        internal static void DrawAltimeterView()
        {
            ConfigEntry<AltitudeView> entry = NavigationSettings.AltimeterView;
            GUILayout.BeginHorizontal();
            // The two button-styled toggles act as a radio pair; the selected one keeps returning
            // true and reassigns its own value.
            if (GUILayout.Toggle(entry.Value == AltitudeView.List,
                L10n.Pick("Resource list", "Liste des minerais"), GUI.skin.button))
            {
                entry.Value = AltitudeView.List;
            }
            if (GUILayout.Toggle(entry.Value == AltitudeView.Tiers,
                L10n.Pick("Elevation tiers", "Paliers"), GUI.skin.button))
            {
                entry.Value = AltitudeView.Tiers;
            }
            GUILayout.EndHorizontal();
        }

        // An instrument's theme picker, or a note when the vanilla look is active.
        internal static void DrawInstrumentThemes(ConfigEntry<NavigationTheme> choice, int columns)
        {
            if (HudThemeSet.Vanilla)
            {
                GUILayout.Label(L10n.Pick(
                    "Vanilla appearance is active.",
                    "L’apparence Vanilla est active."));
            }
            else
            {
                // source records whether this instrument follows the gauge theme or keeps its own
                // choice.
                ConfigEntry<InstrumentLook> source = NavigationSettings.SourceFor(choice);
                bool followed = HudThemeSet.FollowsGauges(choice);
                // Flipping the checkbox sets source to the opposite state: Gauges when it was not
                // following, Personal when it was.
                if (GUILayout.Toggle(followed,
                    L10n.Pick("Use the gauge theme", "Suivre le thème des jauges")) != followed)
                {
                    source.Value = followed ? InstrumentLook.Personal
                        : InstrumentLook.Gauges;
                }
                // Styles are laid out columns to a row; columns must be at least 1 for the row
                // loop to advance.
                for (int start = 0; start < InstrumentStyle.All.Length; start += columns)
                {
                    GUILayout.BeginHorizontal();
                    for (int i = start; i < Mathf.Min(start + columns, InstrumentStyle.All.Length); i++)
                    {
                        InstrumentStyle style = InstrumentStyle.All[i];
                        // No style shows as selected while the gauge theme is followed.
                        bool current = !HudThemeSet.FollowsGauges(choice) && choice.Value == style.Theme;
                        // Picking another style stores it and stops following the gauges; clicking
                        // the current style changes nothing.
                        if (GUILayout.Toggle(current, style.Label, GUI.skin.button) && !current)
                        {
                            choice.Value = style.Theme;
                            source.Value = InstrumentLook.Personal;
                        }
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        // Disposal destroys only skins and textures this launch generated; imported or vanilla
        // assets never enter these collections.
        internal static void Dispose()
        {
            foreach (GUISkin skin in Skins.Values)
            {
                Object.Destroy(skin);
            }
            Skins.Clear();
            foreach (GUISkin localized in LocalSkins.Values)
            {
                Object.Destroy(localized);
            }
            LocalSkins.Clear();
            // The language font is released after the skins that were forked with it.
            L10n.DisposeFont();
            foreach (Texture2D texture in VanillaTextures)
            {
                Object.Destroy(texture);
            }
            VanillaTextures.Clear();
        }

        /// <summary>
        /// Generated skins by palette id, plus the game-look skin under 200.
        /// </summary>
        private static readonly Dictionary<int, GUISkin> Skins = new Dictionary<int, GUISkin>();
        /// <summary>
        /// Font-forked skins, keyed by the skin they copy and the font.
        /// </summary>
        private static readonly Dictionary<(GUISkin, Font), GUISkin> LocalSkins =
            new Dictionary<(GUISkin, Font), GUISkin>();
        /// <summary>
        /// Textures that GameSkin copies from the game's sprites.
        /// </summary>
        private static readonly List<Texture2D> VanillaTextures = new List<Texture2D>();
    }

    /// <summary>
    /// 0 to 5 are plain themes; from 6 each follows HudThemeSet.All in order.
    /// </summary>
    internal enum PanelTheme
    {
        /// <summary>
        /// Declaration order fixes the numbers that Palette turns into HudThemeSet.All indexes:
        /// Thor, the last of the 22 members, is 21 and maps to palette 115 and entry 15.
        /// </summary>
        Original, Parchment, Pine, Fjord, Frost, Forge, Bars, Runes, BronzeBars, FjordBars, Crystal, Ash,
        Astrolabes, Talismans, Flasks, MidgardBronze, Odin, Olaf, Freyja, Jormungandr, Yggdrasil, Thor
    }
}
