/*
 * Intercepts the HUD status-effect update to pull potion effects out of the vanilla list and draw
 * them in a separate container of meal-style slots. An effect counts as a drink when some
 * consumable item's consume effect is named with a Potion_ prefix. One static instance is bound to
 * one Hud; it is rebuilt when the Hud changes and released when the feature is off or the HUD is
 * incomplete. DrawTip reads the same instance from IMGUI to show names under the cursor.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers {
    // Drink effects are drawn in their own container instead of the vanilla status list.
    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    sealed class PotionHud {
        internal const string RootName = "PML Potions";
        /// <summary>
        /// At most one live instance; Prefix replaces it whenever the Hud it was built for is no
        /// longer the one being updated.
        /// </summary>
        static PotionHud _current;

        readonly Hud _hud;
        readonly HudPart _nativeFoodIcon;
        readonly RectTransform _root;
        readonly List<MealHud.Slot> _slots = new List<MealHud.Slot>();
        readonly List<HudPart> _bounds = new List<HudPart>();
        readonly HashSet<int> _drinkEffects = new HashSet<int>();
        readonly List<StatusEffect> _ordinary = new List<StatusEffect>(), _drinks = new List<StatusEffect>();
        ObjectDB _database;
        int _itemCount = -1, _shown = -1;
        bool _vertical;

        PotionHud(Hud hud) {
            _hud = hud;
            // Wraps the first vanilla food icon only so its on-screen size can be measured against
            // this container's slots.
            _nativeFoodIcon = new HudPart("", "", "", hud.m_foodIcons[0].rectTransform);
            _root = MealHud.Rect(RootName, hud.m_rootObject.transform, new Vector2(58f, 68f), Vector2.zero);
            // Anchored and pivoted at the bottom-left of the HUD root, then offset 415 by 6 units
            // from that corner.
            _root.anchorMin = _root.anchorMax = Vector2.zero; _root.pivot = Vector2.zero;
            _root.anchoredPosition = new Vector2(415f, 6f);
        }

        static void Prefix(Hud __instance, ref List<StatusEffect> statusEffects) {
            if (!Plugin.IsEnabled || HudThemeSet.Vanilla || HudThemeSet.Potions?.Value != true || !Player.m_localPlayer
                || !__instance.m_rootObject || __instance.m_foodTime == null || __instance.m_foodTime.Length == 0 || !__instance.m_foodTime[0]
                || __instance.m_foodIcons == null || __instance.m_foodIcons.Length == 0 || !__instance.m_foodIcons[0]) { Release(); return; }
            if (_current == null || _current._hud != __instance) { Release(); _current = new PotionHud(__instance); }
            _current.Draw(ref statusEffects);
        }

        internal static void Release() {
            // The object is renamed and hidden first because Unity's Destroy only finishes at the
            // end of the frame; until then it no longer carries RootName or shows.
            if (_current?._root) { _current._root.name = "Retired potions"; _current._root.gameObject.SetActive(false); UnityEngine.Object.Destroy(_current._root.gameObject); }
            _current = null;
        }

        void IndexDrinks() {
            var database = ObjectDB.instance;
            // The index is cached per ObjectDB instance and item count, and is rebuilt only when
            // either of them changes.
            if (!database || (_database == database && _itemCount == database.m_items.Count)) return;
            _database = database; _itemCount = database.m_items.Count; _drinkEffects.Clear();
            foreach (var prefab in database.m_items) {
                if (prefab && prefab.TryGetComponent(out ItemDrop item)) {
                    var shared = item.m_itemData.m_shared;
                    if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_consumeStatusEffect
                        && shared.m_consumeStatusEffect.name.StartsWith("Potion_", StringComparison.OrdinalIgnoreCase))
                        _drinkEffects.Add(shared.m_consumeStatusEffect.NameHash());
                }
            }
        }

        void Draw(ref List<StatusEffect> native) {
            IndexDrinks(); _ordinary.Clear(); _drinks.Clear();
            foreach (var effect in native) {
                if (!effect || effect.m_hidden) continue;
                if (_drinkEffects.Contains(effect.NameHash())) _drinks.Add(effect); else _ordinary.Add(effect);
            }
            // Only with at least one drink does vanilla receive the filtered list; that list is
            // owned here and reused, and it also omits hidden effects.
            if (_drinks.Count > 0) native = _ordinary;
            // While the layout editor previews potions, one empty slot is kept visible even with
            // no active drinks.
            var shown = Mathf.Max(_drinks.Count, HudLayoutEditor.Previewing("potions") ? 1 : 0);
            var vertical = HudThemeSet.VerticalPotions.Value;
            // Slots are only created, never removed; extra slots are deactivated, and layout work
            // runs only when the count or orientation changes.
            if (_shown != shown || _vertical != vertical) {
                _shown = shown; _vertical = vertical; _root.sizeDelta = MealHud.Size(Mathf.Max(1, shown), vertical);
                while (_slots.Count < shown) { var slot = new MealHud.Slot(_root, 0f, _hud.m_foodTime[0]); _slots.Add(slot); _bounds.Add(new HudPart("", "", "", slot.Object.transform as RectTransform)); }
                for (var i = 0; i < _slots.Count; i++) { _slots[i].Object.SetActive(i < shown); if (i < shown) _slots[i].Place(i, shown, vertical); }
            }
            var model = HudStyleSettings.ModelFor(GaugeReserve.Health);
            var icon = new Vector2(30f, 30f);
            // With themed meals off, the icon follows the vanilla food icon's scale: a native
            // width of 40 against a measured slot width of 80 gives 54 * 40 / 80 = 27.
            if (!HudStyleSettings.ThemedMeals.Value && shown > 0) {
                var nativeIcon = _nativeFoodIcon.ScreenRect();
                var measured = _bounds[0].ScreenRect();
                if (measured.width > 0f && measured.height > 0f) icon = new Vector2(54f * nativeIcon.width / measured.width, 50f * nativeIcon.height / measured.height);
            }
            for (var i = 0; i < shown; i++) {
                var drink = i < _drinks.Count ? _drinks[i] : null;
                // Fill is the remaining time over the total, clamped to 0–1: 30 s left of 120
                // gives 0.25. Empty preview slots and effects without a duration show full.
                var fraction = drink && drink.m_ttl > 0f ? Mathf.Clamp01(drink.GetRemaningTime() / drink.m_ttl) : 1f;
                _slots[i].SetIconSize(icon);
                // The sine changes sign every π/10 ≈ 0.31 s, so a flashing effect alternates
                // between reddish and white.
                _slots[i].SetIconColor(drink && drink.m_flashIcon && Mathf.Sin(Time.time * 10f) > 0f ? new Color(1f, .5f, .5f) : Color.white);
                _slots[i].Paint(drink ? drink.m_icon : null, drink ? drink.GetIconText() : "", model, fraction, false, drink && drink.m_cooldownIcon);
            }
        }

        internal static void DrawTip() {
            // Runs only during Repaint with the cursor shown, so the box is drawn once per frame
            // and only while the pointer can be used.
            if (_current == null || !Cursor.visible || Event.current.type != UnityEngine.EventType.Repaint || !_current._root
                || !_current._root.gameObject.activeInHierarchy) return;
            var mouse = Event.current.mousePosition;
            for (var i = 0; i < _current._drinks.Count; i++) {
                if (!_current._bounds[i].ScreenRect().Contains(mouse)) continue;
                var text = new GUIContent(Localization.instance.Localize(_current._drinks[i].m_name));
                var size = GUI.skin.box.CalcSize(text) + new Vector2(12f, 6f);
                // Placed above and to the right of the cursor, clamped so the box stays within the
                // screen.
                GUI.Box(new Rect(Mathf.Clamp(mouse.x + 12f, 0f, Screen.width - size.x), Mathf.Clamp(mouse.y - size.y - 3f, 0f, Screen.height - size.y), size.x, size.y), text);
                break;
            }
        }
    }
}
