/*
 * Reaches into two optional plugins by reflection to make their menus follow the current window
 * palette. For the companion plugin it postfixes the palette getter to return a stored themed
 * palette and resets that plugin's cached styles. For the container plugin it transpiles the
 * header drawing to hide the scale controls and overwrites its static palette array. Apply derives
 * one set of body, ink, hover and disabled colors and pushes it to whichever plugins bound
 * successfully. A value of 0 restores the plugins' own colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PlayerMapLayers {
    static class RelatedMenuThemes {
        internal const string Vikings = "com.ellavex.sagacompanions";
        internal const string Containers = "ellavex.containercustomizer";
        /// <summary>
        /// Last palette applied; it starts at 0, so an early Apply(0) is a no-op while the
        /// container palettes still hold their originals.
        /// </summary>
        static int _palette;

        static object _companionColors;
        static ConstructorInfo _companionPalette, _containerPalette;
        static FieldInfo _speakerStyle, _tradeView, _appliedTheme, _slotsDirty;
        static Array _containerColors, _originalColors;
        static Action _clearContainerSkins;
        static Func<bool> _companionMenuOpen;
        internal static bool CompanionMenuOpen => _companionMenuOpen?.Invoke() == true;

        internal static void Bind(Harmony harmony) {
            // Every lookup is guarded; a missing type, member or plugin leaves the matching fields
            // null, and Apply skips that plugin's work.
            if (Chainloader.PluginInfos.TryGetValue(Vikings, out var companions) && companions.Instance) {
                var assembly = companions.Instance.GetType().Assembly;
                var palette = assembly.GetType("Ellavex.SagaCompanions.CompanionTheme");
                var dialogue = assembly.GetType("Ellavex.SagaCompanions.Dialogue");
                var menuOpen = dialogue?.GetProperty("MenuOpen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetGetMethod(true);
                if (menuOpen?.ReturnType == typeof(bool)) _companionMenuOpen = AccessTools.MethodDelegate<Func<bool>>(menuOpen);
                var view = assembly.GetType("Ellavex.SagaCompanions.CompanionTradeView");
                if (palette != null && dialogue != null && view != null) {
                    // Expects four Color32 parameters, passed by Apply in the order body, hover,
                    // disabled, ink.
                    _companionPalette = AccessTools.Constructor(palette, Enumerable.Repeat(typeof(Color32), 4).ToArray());
                    _speakerStyle = AccessTools.Field(dialogue, "speakerStyle");
                    _tradeView = AccessTools.Field(dialogue, "tradePanel");
                    _appliedTheme = AccessTools.Field(view, "appliedTheme");
                    _slotsDirty = AccessTools.Field(view, "slotsDirty");
                    var getter = AccessTools.Method(palette, "For");
                    if (_companionPalette != null && getter?.ReturnType == palette) {
                        // The postfix is closed over the found palette type so its ref __result
                        // matches the getter's struct return type.
                        var post = AccessTools.Method(typeof(RelatedMenuThemes), nameof(CompanionColors)).MakeGenericMethod(palette);
                        harmony.Patch(getter, postfix: new HarmonyMethod(post));
                    }
                }
            }
            if (Chainloader.PluginInfos.TryGetValue(Containers, out var customizer) && customizer.Instance) {
                var assembly = customizer.Instance.GetType().Assembly;
                var panels = assembly.GetType("ContainerCustomizer.Panels");
                var header = panels == null ? null : AccessTools.Method(panels, "DrawHeader");
                if (header != null) harmony.Patch(header, transpiler: new HarmonyMethod(typeof(RelatedMenuThemes), nameof(ChestHeader)));
                var skin = assembly.GetType("ContainerCustomizer.VikingSkin");
                if (skin == null) return;
                _containerColors = AccessTools.Field(skin, "Palettes")?.GetValue(null) as Array;
                // Each early return leaves _originalColors null, which makes Apply stop before any
                // container work.
                if (_containerColors == null || _containerColors.Length == 0) return;
                _containerPalette = AccessTools.Constructor(_containerColors.GetType().GetElementType(), Enumerable.Repeat(typeof(uint), 9).ToArray());
                var clear = AccessTools.Method(skin, "Dispose");
                if (_containerPalette == null || clear == null) return;
                // Copy of the palettes taken before anything is overwritten; Apply(0) copies it
                // back to restore the originals.
                _originalColors = (Array)_containerColors.Clone();
                _clearContainerSkins = AccessTools.MethodDelegate<Action>(clear);
            }
        }

        // The container panel's menu-scale label and slider are only drawn while its settings are open.
        static IEnumerable<CodeInstruction> ChestHeader(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            // Finds the menu_scale string, then the first GUI.Label and first GUI.HorizontalSlider
            // after it. The code is returned unchanged if the bool SettingsOpen field, the string,
            // or a label-before-slider order is missing.
            var code = instructions.ToList();
            // The field is read from the type of the original's first declared parameter, and the
            // inserted Ldarg_0 loads argument zero.
            var settings = AccessTools.Field(original.GetParameters()[0].ParameterType, "SettingsOpen");
            var scale = code.FindIndex(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "menu_scale"));
            if (settings?.FieldType != typeof(bool) || scale < 0) return code;
            var nativeLabel = AccessTools.Method(typeof(GUI), nameof(GUI.Label), new[] { typeof(Rect), typeof(string) });
            var nativeSlider = AccessTools.Method(typeof(GUI), nameof(GUI.HorizontalSlider), new[] { typeof(Rect), typeof(float), typeof(float), typeof(float) });
            var label = code.FindIndex(scale, i => i.Calls(nativeLabel));
            var slider = code.FindIndex(scale, i => i.Calls(nativeSlider));
            if (label < 0 || slider <= label) return code;
            // Push the settings flag, then call a helper that takes it as its last argument.
            void Replace(int at, string replacement) {
                var call = code[at];
                // Labels on the original call move to the inserted load so jumps still reach the whole sequence.
                call.operand = AccessTools.Method(typeof(RelatedMenuThemes), replacement);
                // The original arguments are already on the stack, so pushing the flag just before
                // the call makes it the helper's last argument.
                code.InsertRange(at, new[] { new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(call), new CodeInstruction(OpCodes.Ldfld, settings) });
            }
            // The slider is replaced first: inserting at its later index leaves the label's
            // earlier index still valid.
            Replace(slider, nameof(ChestScaleSlider));
            Replace(label, nameof(ChestScaleLabel));
            return code;
        }

        static void ChestScaleLabel(Rect rect, string text, bool gearOpen) { if (gearOpen || !Plugin.IsEnabled) GUI.Label(rect, text); }
        /// <summary>
        /// With settings closed and the plugin enabled, nothing is drawn and the scale comes back
        /// unchanged; otherwise the native control runs.
        /// </summary>
        static float ChestScaleSlider(Rect rect, float scale, float min, float max, bool gearOpen) => !gearOpen && Plugin.IsEnabled ? scale : GUI.HorizontalSlider(rect, scale, min, max);

        /// <summary>
        /// While no themed palette is stored, the companion plugin's own result is kept.
        /// </summary>
        static void CompanionColors<T>(ref T __result) where T : struct { if (_companionColors is T colors) __result = colors; }

        internal static void Tick(int palette) {
            // With the vanilla HUD theme, -1 is used: the companion gets the default colors and
            // every container slot gets the first original palette.
            if (Plugin.IsEnabled && HudThemeSet.Vanilla) {
                Apply(-1);
                return;
            }
            Apply(palette);
        }

        internal static void Apply(int next) {
            if (_palette == next) return;
            _palette = next;
            // Packs red, green and blue into 0xRRGGBB and drops alpha: (255, 209, 127) gives
            // 0xFFD17F.
            static uint Rgb(Color32 value) => (uint)value.r << 16 | (uint)value.g << 8 | value.b;
            // One change recolors every consumer at once; each native skin writes its own palette.
            var body = next > 0 ? WindowAppearance.Body(next) : new Color32(64, 39, 23, 255);
            var ink = next > 0 ? WindowAppearance.Ink(next) : new Color32(255, 209, 127, 255);
            // Hover sits 19% and disabled 12% of the way from body to ink; with the defaults,
            // hover red is 64 + 0.19 × 191 ≈ 100.
            var hover = (Color32)Color.Lerp(body, ink, .19f);
            var disabled = (Color32)Color.Lerp(body, ink, .12f);
            if (_companionPalette != null) {
                // With 0, the stored palette is cleared so the postfix passes the original
                // through; the cached speaker style and the trade panel's applied theme are
                // nulled, and slotsDirty is set.
                _companionColors = next == 0 ? null : _companionPalette.Invoke(new object[] { body, hover, disabled, ink });
                _speakerStyle?.SetValue(null, null);
                if (_tradeView?.GetValue(null) is Component trade && trade) { _appliedTheme?.SetValue(trade, null); _slotsDirty?.SetValue(trade, true); }
            }
            if (_originalColors == null) return;
            if (next == 0) Array.Copy(_originalColors, _containerColors, _originalColors.Length);
            else {
                // Negative values reuse the first original palette; positive values build a
                // nine-entry palette from darkened body, ink, body, hover, disabled and lightened
                // ink tones.
                var themed = next < 0 ? _originalColors.GetValue(0) : _containerPalette.Invoke(new object[] {
                    Rgb(Color.Lerp(body, Color.black, .4f)), Rgb(ink), Rgb(body), Rgb(hover), Rgb(disabled),
                    Rgb(ink), Rgb(hover), Rgb(Color.Lerp(ink, Color.white, .72f)), Rgb(Color.Lerp(ink, Color.white, .26f))
                });
                for (var i = 0; i < _containerColors.Length; i++) _containerColors.SetValue(themed, i);
            }
            // The container plugin's Dispose is called after every palette change that reaches
            // this point.
            _clearContainerSkins();
        }
    }
}
