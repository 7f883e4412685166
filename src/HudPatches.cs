/*
 * Harmony patches that hold back game input while the HUD layout editor, or the character or
 * crafting window, holds the screen, and that add a HUD-arranging entry to the pause menu. The
 * TakeInput postfix forces false for every controller except the one AllowsSheetShortcut has put
 * in the shared probe field for the length of one query. The cursor, scroll-wheel, EventSystem and
 * Menu patches each read the same editor and window flags. The pause-menu patch clones the
 * settings button, places it just below it, and rewires keyboard navigation around it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerMapLayers
{
    [HarmonyPatch]
    static class HudEditorControls
    {
        /// <summary>
        /// Set only inside AllowsSheetShortcut and cleared in its finally block, so an exception
        /// cannot leave the exemption in place.
        /// </summary>
        static PlayerController _shortcutProbe;

        // Asks the controller whether it takes input, letting this one query through the editor's block.
        internal static bool AllowsSheetShortcut(PlayerController controller)
        {
            // A missing or destroyed controller fails Unity's bool check and counts as allowing
            // the shortcut.
            if (!controller) return true;
            try
            {
                _shortcutProbe = controller;
                return TakesInput(controller, false);
            }
            finally
            {
                _shortcutProbe = null;
            }
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            // DeclaredMethod only finds a TakeInput declared on Player itself.
            yield return AccessTools.Method(typeof(PlayerController), "TakeInput");
            yield return AccessTools.DeclaredMethod(typeof(Player), "TakeInput");
        }

        static void Postfix(object __instance, ref bool __result)
        {
            // This only ever turns true into false; a result the game already made false stays
            // false.
            if (HudLayoutEditor.BlocksInput && __instance != (object)_shortcutProbe)
                __result = false;
        }

        /// <summary>
        /// Built once; the final true asks for virtual dispatch, and the caller passes false as the
        /// bool argument.
        /// </summary>
        static readonly Func<PlayerController, bool, bool> TakesInput = AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(
            AccessTools.Method(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }), null, true);
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class HudEditorCursor
    {
        static bool Prefix()
        {
            // Outside the editor and character window the original runs; otherwise the cursor is
            // freed and shown, and the original is skipped so it cannot capture the mouse again.
            if (!HudLayoutEditor.Active && !CharacterWindow.Active) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    static class HudEditorZoom
    {
        static void Postfix(ref float __result)
        {
            // Every caller reading the wheel sees no movement while input is blocked.
            if (HudLayoutEditor.BlocksInput) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(EventSystem), "Update")]
    static class HudEditorClicks
    {
        /// <summary>
        /// Example: with the editor closed, no window capturing the pointer, BlocksInput true and
        /// the character window open, UI events still run.
        /// </summary>
        static bool Prefix()
            => !HudLayoutEditor.Active && !CharacterWindow.CapturesPointer && !CraftingWindow.CapturesPointer
               && (!HudLayoutEditor.BlocksInput || CharacterWindow.Active);
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    static class HudEditorMenu
    {
        /// <summary>
        /// While input is blocked, the pause menu skips its own update.
        /// </summary>
        static bool Prefix() => !HudLayoutEditor.BlocksInput;
    }

    // Adds an "arrange the HUD" entry right below the pause menu's settings button.
    [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    static class HudPauseMenu
    {
        /// <summary>
        /// Unity's null check also treats a destroyed button as absent.
        /// </summary>
        static Button _entry;
        static TMP_Text _label;

        internal static void RefreshLabel()
        {
            if (_label) _label.text = L10n.Pick("Arrange the HUD", "Organiser le HUD");
        }

        internal static void RefreshEnabled()
        {
            if (!Plugin.IsEnabled)
            {
                Remove();
                return;
            }
            // Only builds the entry while the menu is showing; otherwise the next UpdateNavigation
            // postfix creates it.
            if (!_entry && Menu.instance && Menu.IsActive())
                Postfix(Menu.instance);
        }

        internal static void Remove()
        {
            if (!_entry) return;
            var navigation = _entry.navigation;
            // Navigation is a struct, so each neighbour's value is copied, edited and assigned
            // back, and only neighbours still pointing at the entry are relinked.
            if (navigation.selectOnUp && navigation.selectOnUp.navigation.selectOnDown == _entry)
            {
                var above = navigation.selectOnUp.navigation;
                above.selectOnDown = navigation.selectOnDown;
                navigation.selectOnUp.navigation = above;
            }
            if (navigation.selectOnDown && navigation.selectOnDown.navigation.selectOnUp == _entry)
            {
                var below = navigation.selectOnDown.navigation;
                below.selectOnUp = navigation.selectOnUp;
                navigation.selectOnDown.navigation = below;
            }
            // Destroy finishes at the end of the frame, so the entry is hidden at once.
            _entry.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_entry.gameObject);
            _entry = null;
            _label = null;
        }

        static void Postfix(Menu __instance)
        {
            var settings = __instance.m_settingsButton;
            if (!settings || !Player.m_localPlayer) return;
            if (!Plugin.IsEnabled)
            {
                Remove();
                return;
            }
            // The entry is cloned again when it is missing or when the settings button now sits
            // under a different parent.
            if (!_entry || _entry.transform.parent != settings.transform.parent)
            {
                _entry = UnityEngine.Object.Instantiate(settings, settings.transform.parent, false);
                _entry.name = "PML HUD layout";
                _entry.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
                // Replacing the click event drops the listeners cloned from the settings button.
                _entry.onClick = new Button.ButtonClickedEvent();
                _entry.onClick.AddListener(() =>
                {
                    __instance.Hide();
                    HudLayoutEditor.Open(null);
                });
                _label = _entry.GetComponentInChildren<TMP_Text>(true);
            }
            // The entry shows and hides together with the settings button.
            _entry.gameObject.SetActive(settings.gameObject.activeSelf);
            RefreshLabel();
            // The entry takes the settings button's navigation, so its down link is the old next
            // button, then points up at settings; settings points down at the entry and the next
            // button points up at it.
            var settingsNavigation = settings.navigation;
            var next = settingsNavigation.selectOnDown;
            var entryNavigation = settingsNavigation;
            entryNavigation.selectOnUp = settings;
            _entry.navigation = entryNavigation;
            settingsNavigation.selectOnDown = _entry;
            settings.navigation = settingsNavigation;
            if (next)
            {
                var nextNavigation = next.navigation;
                nextNavigation.selectOnUp = _entry;
                next.navigation = nextNavigation;
            }
        }
    }
}
