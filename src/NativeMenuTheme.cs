/*
 * Recolours the game's wooden menu artwork and some text into the selected window palette, and
 * undoes this when the palette returns to zero. On each call, Tick reads the wanted palette and
 * calls Change on a switch. Change reverts every sprite and colour it recorded, destroys its
 * generated sprites, builds a 256-step tone ramp and repaints whatever is currently active.
 * Harmony patches on Image and TextMeshProUGUI extend the theme to objects enabled or given
 * sprites later, and stay idle while _refreshing is set. Headings and Controls remember original
 * and applied colours, and a colour is reverted only if it still equals the applied one.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PlayerMapLayers
{
    internal static class NativeMenuTheme
    {
        private static int _palette;
        private static bool _refreshing;
        /// <summary>
        /// Maps a pixel's 0–255 luminance to its replacement colour; Change rebuilds it for each
        /// non-zero palette.
        /// </summary>
        private static Color32[] _tones;

        /// <summary>
        /// Maps each source sprite to its recoloured copy. A sprite that cannot be painted maps to
        /// itself, so Artwork does not retest it.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> Painted = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Maps each recoloured copy back to its source; its keys are the generated sprites Change
        /// destroys.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> Originals = new Dictionary<Sprite, Sprite>();
        private static readonly Dictionary<TMP_Text, (Color Original, Color Applied)> Headings =
            new Dictionary<TMP_Text, (Color Original, Color Applied)>();
        private static readonly Dictionary<Image, (Color Original, Color Applied)> Controls =
            new Dictionary<Image, (Color Original, Color Applied)>();
        /// <summary>
        /// Reads Image's private m_OverrideSprite field directly instead of going through the
        /// overrideSprite property.
        /// </summary>
        private static readonly AccessTools.FieldRef<Image, Sprite> Override =
            AccessTools.FieldRefAccess<Image, Sprite>("m_OverrideSprite");

        internal static bool Active => _palette != 0;
        /// <summary>
        /// Traces a generated sprite back to its source; any other sprite, or null, is returned
        /// unchanged.
        /// </summary>
        internal static Sprite OriginalSprite(Sprite sprite)
        {
            return sprite && Originals.TryGetValue(sprite, out Sprite original)
                ? original : sprite;
        }

        internal static void Tick()
        {
            // The palette counts as 0 while the plugin is disabled, so disabling it reverts the
            // theme through Change.
            int palette = Plugin.IsEnabled ? WindowAppearance.Palette : 0;
            if (_palette != palette) Change(palette);
            RecycleAppearance.Apply(palette);
            RelatedMenuThemes.Tick(palette);
            HammerMenuControls.UpdateEnabled();
        }

        internal static void Stop()
        {
            if (Active) Change(0);
            RecycleAppearance.Stop();
            RelatedMenuThemes.Apply(0);
            HammerMenuControls.Restore();
        }

        [HarmonyPatch(typeof(Image), "OnEnable")]
        private static class EnabledImage
        {
            private static void Postfix(Image __instance)
            {
                if (Active && !_refreshing) ApplyImage(__instance);
            }
        }

        [HarmonyPatch(typeof(Image), "OnDisable")]
        private static class DisabledControl
        {
            private static void Prefix(Image __instance)
            {
                // Forgets a tinted image on disable and restores its colour only if nothing
                // changed it since; ApplyImage tints it again on the next OnEnable.
                if (Active && Controls.Remove(__instance, out var tint) && __instance.color == tint.Applied)
                    __instance.color = tint.Original;
            }
        }

        [HarmonyPatch]
        private static class UpdatedArtwork
        {
            /// <summary>
            /// Both setters are patched so any sprite the game assigns is replaced by its painted
            /// copy before it is stored.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.PropertySetter(typeof(Image), nameof(Image.sprite));
                yield return AccessTools.PropertySetter(typeof(Image), nameof(Image.overrideSprite));
            }
            private static void Prefix(Image __instance, ref Sprite value)
            {
                if (Active && !_refreshing) value = Artwork(__instance, value);
            }
        }

        [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
        private static class EnabledHeading
        {
            private static void Postfix(TextMeshProUGUI __instance)
            {
                if (Active && !_refreshing) ApplyHeading(__instance);
            }
        }

        [HarmonyPatch(typeof(TextMeshProUGUI), "OnDestroy")]
        private static class RemovedHeading
        {
            private static void Prefix(TextMeshProUGUI __instance)
            {
                if (Active) Headings.Remove(__instance);
            }
        }

        private static void Change(int next)
        {
            // Keeps the Harmony hooks idle while sprites are swapped back and forth; the finally
            // block clears the flag even if repainting throws.
            _refreshing = true;
            try
            {
                var images = Object.FindObjectsByType<Image>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
                _palette = 0; // restore vanilla artwork before replacing palettes
                // Both the regular sprite and the raw override are swapped back to their sources,
                // including on inactive objects.
                foreach (Image image in images)
                {
                    if (image.sprite && Originals.TryGetValue(image.sprite, out Sprite original))
                        image.sprite = original;
                    Sprite artwork = Override(image);
                    if (artwork && Originals.TryGetValue(artwork, out original))
                        image.overrideSprite = original;
                }
                // Colours the game has changed since theming are left alone; only those still
                // equal to the applied value are reverted.
                foreach (var pair in Headings)
                    if (pair.Key && pair.Key.color == pair.Value.Applied)
                        pair.Key.color = pair.Value.Original;
                Headings.Clear();
                foreach (var pair in Controls)
                    if (pair.Key && pair.Key.color == pair.Value.Applied)
                        pair.Key.color = pair.Value.Original;
                Controls.Clear();
                HammerMenuTheme.RestoreTabs();
                // Only the generated copies and their textures are destroyed; source sprites are
                // untouched.
                foreach (Sprite sprite in Originals.Keys)
                    if (sprite)
                    {
                        Object.Destroy(sprite.texture);
                        Object.Destroy(sprite);
                    }
                Painted.Clear();
                Originals.Clear();
                _palette = next;
                HammerMenuTheme.RefreshReason(next);
                if (next == 0) RecycleAppearance.Apply(0);
                if (next == 0) return;
                Color body = WindowAppearance.Body(next);
                Color ink = WindowAppearance.Ink(next);
                // The ramp goes from 24% of body at index 0 up to body at 52, then from body to
                // ink across 52–202, then from ink toward white. At 255 the white blend is
                // (255-203)/106 ≈ 0.49, so the brightest pixels stay roughly halfway between ink
                // and white. Multiplying body by 0.24 also scales its alpha, but Artwork replaces
                // each pixel's alpha with the source alpha.
                _tones = new Color32[256];
                for (int i = 0; i < 256; i++)
                    _tones[i] = i < 52
                        ? Color.Lerp(body * 0.24f, body, i / 52f)
                        : i < 203
                            ? Color.Lerp(body, ink, (i - 52) / 151f)
                            : Color.Lerp(ink, Color.white, (i - 203) / 106f);
                // Only images that are active now are repainted; inactive ones are themed by the
                // OnEnable hook. Labels are searched among active objects only.
                foreach (Image image in images)
                    if (image.isActiveAndEnabled) ApplyImage(image);
                foreach (var label in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
                    ApplyHeading(label);
                if (Hud.instance && Hud.instance.m_buildUi &&
                    Hud.instance.m_buildUi.gameObject.activeInHierarchy)
                    HammerMenuTheme.Refresh(Hud.instance.m_buildUi);
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the first clause selects woodpanel_ sprites
        /// other than _mask ones; every other condition is an exact name or a Braid prefix.
        /// </summary>
        internal static bool Decoration(string name)
        {
            return name.StartsWith("woodpanel_", StringComparison.Ordinal) &&
                   !name.EndsWith("_mask", StringComparison.Ordinal) ||
                   name.StartsWith("Braid", StringComparison.Ordinal) ||
                   name == "plank" || name == "button" || name == "button_small" ||
                   name == "ac_bkg_large" || name == "texts_button" || name == "button_glow" ||
                   name == "button_tab" || name == "text_field" || name == "item_background" ||
                   name == "panel_separator" || name == "selection_frame" ||
                   name == "checkbox_marker" || name == "panel_bkg" || name == "skill_bkg" ||
                   name == "panel_bkg_128" || name == "panel_bkg_128_transparent" ||
                   name == "crafting_panel_bkg" || name == "InputFieldBackground" ||
                   name == "checkbox" || name == "checkbox_marker_filtered";
        }

        /// <summary>
        /// Theming is limited to objects whose top-level root has one of these names.
        /// </summary>
        private static bool OnGameScreen(Component item)
        {
            string root = item.transform.root.name;
            return root == "GuiRoot" || root == "_GameMain" || root == "_Console(Clone)" ||
                root.StartsWith("StartGui_", StringComparison.Ordinal) ||
                root == "VikingCompanions • companion inventory";
        }

        private static Sprite Artwork(Image img, Sprite source)
        {
            // Only recycled artwork, decoration sprites and state sprites of decorated buttons go
            // further.
            if (!source) return source;
            string recycled = RecycleAppearance.Artwork(source);
            if (recycled == null && !Decoration(source.name) && !IsButtonArtwork(img, source))
                return source;
            if (!OnGameScreen(img) || HammerMenuTheme.IsContentIcon(img)) return source;
            if (Painted.TryGetValue(source, out Sprite painted)) return painted;
            // Tightly packed or rotated atlas entries cannot be copied as a plain rectangle, so
            // they are cached as mapping to themselves.
            if (source.packed && (source.packingMode == SpritePackingMode.Tight ||
                                  source.packingRotation != SpritePackingRotation.None))
            {
                Painted[source] = source;
                return source;
            }
            // Recycled artwork that is not packed is read from its rect, and everything else from
            // its texture rect. A region differing from the sprite size by more than a pixel, as
            // with a trimmed sprite, is cached as unpaintable.
            Rect patch = recycled != null && !source.packed ? source.rect : source.textureRect;
            Vector2 size = source.rect.size;
            if (Mathf.Abs(patch.width - size.x) > 1f || Mathf.Abs(patch.height - size.y) > 1f)
            {
                Painted[source] = source;
                return source;
            }

            var result = UiTexture.Read(source.texture, patch,
                Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
            var pixels = result.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var color = pixels[i];
                // The integer weights 54, 183 and 19 sum to 256, so white gives (256·255)>>8 = 255
                // and the index always falls inside the ramp.
                var mapped = _tones[(54 * color.r + 183 * color.g + 19 * color.b) >> 8];
                mapped.a = color.a;
                pixels[i] = mapped;
            }
            result.SetPixels32(pixels);
            // Uploads the pixels and marks the texture no longer readable, which frees its CPU
            // copy.
            result.Apply(false, true);
            result.name = "PML " + WindowAppearance.Key(_palette) + " " + (recycled ?? source.name);
            // Sprite.pivot is in pixels, but Sprite.Create expects a normalised pivot: (32, 16) on
            // a 64×32 sprite becomes (0.5, 0.5). The copied border keeps nine-slice edges intact.
            Vector2 pivot = new Vector2(source.pivot.x / size.x, source.pivot.y / size.y);
            var replacement = Sprite.Create(result, new Rect(Vector2.zero, size), pivot,
                source.pixelsPerUnit, 0u, SpriteMeshType.FullRect, source.border);
            replacement.name = result.name;
            replacement.hideFlags = HideFlags.HideAndDontSave;
            Painted.Add(source, replacement);
            Originals.Add(replacement, source);
            return replacement;
        }

        /// <summary>
        /// Lets a button's highlighted, pressed, selected or disabled sprite be themed when this
        /// image is the button's target graphic and its base sprite, traced back through
        /// OriginalSprite, is a decoration.
        /// </summary>
        private static bool IsButtonArtwork(Image image, Sprite source)
        {
            Sprite original = OriginalSprite(image.sprite);
            if (!original || !Decoration(original.name) ||
                !image.TryGetComponent<Button>(out var button) ||
                button.targetGraphic != image) return false;
            var state = button.spriteState;
            return source == state.highlightedSprite || source == state.pressedSprite ||
                source == state.selectedSprite || source == state.disabledSprite;
        }

        internal static void ApplyImage(Image img)
        {
            // sprite keeps the unpainted value, so the name test below sees the game's name rather
            // than the "PML" name of a copy.
            Sprite sprite = img.sprite;
            Sprite art = Artwork(img, sprite);
            if (art != sprite) img.sprite = art;
            Sprite over = Override(img);
            art = Artwork(img, over);
            if (art != over) img.overrideSprite = art;
            // A colour from HammerMenuTheme takes precedence and skips the scrollbar and slider
            // handling.
            if (HammerMenuTheme.ImageColor(img, _palette) is Color owned)
            {
                Tint(img, owned);
                return;
            }
            // Otherwise only "UISprite" or "Background" images inside a Scrollbar or Slider are
            // tinted: handles and slider fills take ink, and tracks take body.
            if (!sprite || sprite.name != "UISprite" && sprite.name != "Background" ||
                !OnGameScreen(img)) return;
            var scroll = img.GetComponentInParent<Scrollbar>(true);
            var slider = scroll ? null : img.GetComponentInParent<Slider>(true);
            if (!scroll && !slider) return;
            bool fill = scroll ? scroll.handleRect == img.rectTransform
                : slider.handleRect == img.rectTransform ||
                  slider.fillRect == img.rectTransform;
            Tint(img, fill ? WindowAppearance.Ink(_palette) : WindowAppearance.Body(_palette));
        }

        /// <summary>
        /// If the image still shows an earlier applied colour, the earlier original is kept, so
        /// repeated tints never record the theme's own colour. Alpha comes from the original, and
        /// nothing is stored when the colour already matches.
        /// </summary>
        private static void Tint(Image img, Color tint)
        {
            var original = img.color;
            if (Controls.TryGetValue(img, out var memory) && original == memory.Applied)
                original = memory.Original;
            tint.a = original.a;
            if (tint != img.color)
            {
                Controls[img] = (original, tint);
                img.color = tint;
            }
        }

        internal static void ApplyHeading(TMP_Text label)
        {
            if (!label || !OnGameScreen(label)) return;
            Color color = label.color;
            // Inside the hammer menu only captions are recoloured, to the palette's foreground
            // colour.
            if (HammerMenuTheme.Contains(label))
            {
                if (HammerMenuTheme.IsCaption(label))
                {
                    Color picked = WindowAppearance.Foreground(_palette);
                    picked.a = color.a;
                    if (color != picked)
                    {
                        Headings[label] = (color, picked);
                        label.color = picked;
                    }
                }
                return;
            }

            // Labels already carrying the applied ink are skipped so their recorded original is
            // not overwritten.
            if (Headings.TryGetValue(label, out var state) && color == state.Applied) return;
            // Only warm orange or gold text passes: (1, 0.63, 0.2) meets every bound, while grey
            // (0.8, 0.8, 0.8) fails r ≥ 1.08·g.
            if (color.r < 0.58f || color.g < 0.30f || color.r < color.g * 1.08f ||
                color.g < color.b * 1.25f) return;
            if (CraftingWindow.OwnsFilterText(label)) return;
            string name = label.name;
            // The name must also contain title, topic or header in any case, or the label must sit
            // under a Button.
            if (name.IndexOf("title", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("topic", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("header", StringComparison.OrdinalIgnoreCase) < 0 &&
                !label.GetComponentInParent<Button>(true)) return;
            Color ink = WindowAppearance.Ink(_palette);
            ink.a = color.a;
            Headings[label] = (color, ink);
            label.color = ink;
        }
    }
}
