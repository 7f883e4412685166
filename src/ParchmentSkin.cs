/*
 * Builds one parchment-style copy of a source GUISkin, using generated framed textures, and tears
 * it down again. Get clones the source and paints windows, boxes, buttons, labels, toggles and
 * text fields, then caches the result. Later calls return the cache whatever skin they pass.
 * Framed draws each texture pixel by pixel and records it in Textures, so Dispose can destroy the
 * skin and every texture together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlayerMapLayers
{
    internal static class ParchmentSkin
    {
        /// <summary>
        /// Cached clone; Dispose sets it back to null so the next Get rebuilds it.
        /// </summary>
        private static GUISkin _skin;
        /// <summary>
        /// Every texture Framed creates. They are HideAndDontSave, so scene changes do not free
        /// them and only Dispose does.
        /// </summary>
        private static readonly List<Texture2D> Textures = new List<Texture2D>();

        internal static GUISkin Get(GUISkin source)
        {
            if (_skin != null) return _skin;
            // A null source gives null without caching, so a later call with a real skin still
            // builds it.
            if (source == null) return null;
            _skin = UnityEngine.Object.Instantiate(source);
            _skin.name = "PlayerMapLayers_NordicParchment";

            // Arguments are name, size, outer edge colour, rim colour, centre colour, then how far
            // from the edge the rim band ends.
            Texture2D windowTexture = Framed("PML_Window", 64, 64, new Color32(62, 42, 26, 248), new Color32(127, 91, 51, 246), new Color32(198, 169, 112, 242), 7);
            Texture2D panelTexture = Framed("PML_Panel", 40, 40, new Color32(78, 53, 31, 238), new Color32(145, 104, 59, 232), new Color32(213, 186, 133, 224), 4);
            Texture2D button = Framed("PML_Button", 40, 24, new Color32(48, 31, 21, 252), new Color32(91, 57, 31, 250), new Color32(115, 72, 38, 246), 3);
            Texture2D hover = Framed("PML_ButtonHover", 40, 24, new Color32(65, 42, 24, 252), new Color32(142, 91, 42, 250), new Color32(162, 108, 55, 246), 3);
            Texture2D active = Framed("PML_ButtonActive", 40, 24, new Color32(73, 44, 19, 252), new Color32(172, 115, 43, 250), new Color32(188, 133, 62, 248), 3);
            Texture2D selected = Framed("PML_Selected", 40, 24, new Color32(73, 44, 19, 252), new Color32(184, 128, 48, 250), new Color32(204, 151, 70, 248), 3);

            Color ink = new Color(0.16f, 0.10f, 0.06f, 1f);
            Color mutedInk = new Color(0.28f, 0.20f, 0.13f, 1f);
            Color parchmentText = WindowAppearance.Foreground(WindowAppearance.ParchmentPalette);
            ApplyAllStates(_skin.window, windowTexture, ink);
            // The top border and padding are much larger than the sides, leaving room for the
            // window title.
            _skin.window.border = new RectOffset(9, 9, 24, 9);
            _skin.window.padding = new RectOffset(9, 9, 25, 10);
            _skin.box.normal.background = panelTexture;
            _skin.box.normal.textColor = ink;
            _skin.box.border = new RectOffset(6, 6, 6, 6);
            _skin.box.padding = new RectOffset(6, 6, 5, 5);
            ApplyButtonState(_skin.button.normal, button, parchmentText);
            ApplyButtonState(_skin.button.hover, hover, parchmentText);
            ApplyButtonState(_skin.button.active, active, parchmentText);
            ApplyButtonState(_skin.button.focused, hover, parchmentText);
            // On-states mark selected buttons with a lighter texture and dark ink text, while
            // normal buttons use light text on dark wood.
            ApplyButtonState(_skin.button.onNormal, selected, ink);
            ApplyButtonState(_skin.button.onHover, selected, ink);
            ApplyButtonState(_skin.button.onActive, active, ink);
            ApplyButtonState(_skin.button.onFocused, selected, ink);
            _skin.button.border = new RectOffset(5, 5, 5, 5);
            _skin.button.padding = new RectOffset(7, 7, 4, 4);
            _skin.label.normal.textColor = ink;
            _skin.label.onNormal.textColor = ink;
            _skin.toggle.normal.textColor = ink;
            _skin.toggle.hover.textColor = mutedInk;
            _skin.toggle.onNormal.textColor = ink;
            _skin.toggle.onHover.textColor = mutedInk;
            _skin.toggle.active.textColor = ink;
            _skin.toggle.onActive.textColor = ink;
            _skin.toggle.focused.textColor = ink;
            _skin.toggle.onFocused.textColor = ink;
            // Toggles keep the source skin's check graphics and only take ink-coloured text.
            _skin.toggle.normal.background = source.toggle.normal.background;
            _skin.toggle.hover.background = source.toggle.hover.background;
            _skin.toggle.active.background = source.toggle.active.background;
            _skin.toggle.onNormal.background = source.toggle.onNormal.background;
            _skin.toggle.onHover.background = source.toggle.onHover.background;
            _skin.toggle.onActive.background = source.toggle.onActive.background;
            _skin.toggle.onFocused.background = source.toggle.onFocused.background;
            if (_skin.textField != null) { _skin.textField.normal.textColor = ink; _skin.textField.focused.textColor = ink; }
            WindowAppearance.Controls(_skin, button, selected, parchmentText, parchmentText);
            // Set after WindowAppearance.Controls so these focused text colours are the final
            // values.
            _skin.textField.focused.textColor = _skin.textArea.focused.textColor = ink;
            return _skin;
        }

        internal static void Dispose()
        {
            if (_skin != null) UnityEngine.Object.Destroy(_skin);
            _skin = null;
            // Destroys every texture created since the last Dispose and empties the list, so a
            // rebuilt skin starts a fresh one.
            foreach (var texture in Textures) if (texture != null) UnityEngine.Object.Destroy(texture);
            Textures.Clear();
        }

        internal static void ApplyButtonState(GUIStyleState state, Texture2D texture, Color text)
        {
            state.background = texture;
            state.textColor = text;
        }

        internal static void ApplyAllStates(GUIStyle style, Texture2D texture, Color text)
        {
            ApplyButtonState(style.normal, texture, text);
            ApplyButtonState(style.hover, texture, text);
            ApplyButtonState(style.active, texture, text);
            ApplyButtonState(style.focused, texture, text);
            ApplyButtonState(style.onNormal, texture, text);
            ApplyButtonState(style.onHover, texture, text);
            ApplyButtonState(style.onActive, texture, text);
            ApplyButtonState(style.onFocused, texture, text);
        }

        internal static Texture2D Framed(string name, int width, int height, Color32 outer, Color32 rim, Color32 center, int border)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Distance to the nearest edge picks the band. In a 40x24 texture with border
                    // 3, columns 0 and 1 are outer, column 2 is rim, and column 3 onward in the
                    // middle is grained centre.
                    int distance = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                    pixels[y * width + x] = distance < 2 ? outer : distance < border ? rim : Grain(center, x, y);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU-side pixel copy is released because the pixels are never
            // read back.
            texture.Apply(false, true);
            Textures.Add(texture);
            return texture;
        }

        private static Color32 Grain(Color32 source, int x, int y)
        {
            // amount runs from -6 to +6. At x=1, y=1: 37+19+3=59, and 59 % 13 = 7, so each colour
            // channel shifts by +1. Alpha is left unchanged.
            int amount = ((x * 37) + (y * 19) + (x * y * 3)) % 13 - 6;
            return new Color32(Shift(source.r, amount), Shift(source.g, amount), Shift(source.b, amount), source.a);
        }

        private static byte Shift(byte value, int amount)
        {
            // Clamps to 0..255 so very dark or very light base colours do not wrap around.
            int result = value + amount;
            return (byte)(result < 0 ? 0 : result > 255 ? 255 : result);
        }
    }
}
