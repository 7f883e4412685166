/*
 * Moves the game's Walk toggle off the c key when the character sheet is set to open on c. Harmony
 * postfixes on the game's input load, rebind and reset request a new check, and Update runs one
 * check per request once input is ready. The check collects every key already used by other game
 * actions, enabled Input System actions and other plugins' configuration entries. It then rebinds
 * Walk to the stored earlier choice or the first free candidate and saves that path. A manual
 * rebind of Walk sets a setting that stops this until Walk is reset to defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PlayerMapLayers
{
    // In Valheim, c is the Walk toggle. When the character sheet opens on c, Walk moves to
    // a key no other binding or plugin option uses; a manual rebind of Walk is respected.
    internal static class WalkBinding
    {
        private const string Action = "ToggleWalk";
        private const string Default = "<Keyboard>/c";
        private const string KeyboardPath = "<Keyboard>/";
        /// <summary>
        /// Tried in this order when the stored choice is not free; each name is appended to
        /// "&lt;Keyboard&gt;/" and must name a control on the current keyboard.
        /// </summary>
        private static readonly string[] Candidates =
        [
            "j", "u", "y", "p", "i", "o", "h", "n", "insert", "home", "end", "numpad1",
            "numpad2", "numpad3", "numpad4", "numpad5", "numpad6", "numpad7", "numpad8",
            "numpad9", "numpad0", "leftBracket", "rightBracket", "backslash",
            "semicolon", "quote", "minus", "equals", "slash", "numpadPlus",
            "numpadMinus", "numpadMultiply", "numpadDivide"
        ];
        /// <summary>
        /// Field accessor for ZInput's private m_buttons dictionary, used to read every button
        /// definition the game holds.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons =
            AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");
        /// <summary>
        /// Starts true so the first Update after input is ready runs a check without waiting for a
        /// load or rebind.
        /// </summary>
        private static bool _pending = true;

        internal static void Refresh() => _pending = true;
        private static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for the literal default path or any other path the Input System matches to the
        /// physical c key; false for null or empty paths.
        /// </summary>
        private static bool PhysicalC(string path) =>
            Same(path, Default) || (!string.IsNullOrEmpty(path) && Keyboard.current != null &&
                InputControlPath.Matches(path, Keyboard.current.cKey));

        /// <summary>
        /// False while the game's input or the Walk definition is missing, because a null path is
        /// not c.
        /// </summary>
        internal static bool WalkKeepsC
        {
            get
            {
                string path = ZInput.instance?.GetButtonDef(Action)?.GetActionPath(true);
                return PhysicalC(path);
            }
        }

        /// <summary>
        /// Walk's bound key as the game shows it, run through localization; empty when either
        /// singleton is missing.
        /// </summary>
        internal static string DisplayName
        {
            get
            {
                string path = ZInput.instance?.GetBoundKeyString(Action, true) ?? "";
                return Localization.instance?.Localize(path) ?? "";
            }
        }

        internal static void Update()
        {
            // These returns leave _pending set, so the check is retried on a later call once
            // input, the keyboard and the settings exist and no rebind is in progress.
            if (!_pending || ZInput.instance == null || Keyboard.current == null ||
                NavigationSettings.SheetKey == null || ZInput.s_IsRebindActive)
            {
                return;
            }
            ZInput input = ZInput.instance;
            ZInput.ButtonDef walk = input.GetButtonDef(Action);
            if (walk == null)
            {
                return;
            }
            // Cleared before the settings test, so a disabled or manual setup is checked once per
            // Refresh rather than on every call.
            _pending = false;
            // Nothing moves unless the plugin and the character sheet are on, the sheet key is C
            // and Walk has not been rebound by hand.
            if (!Plugin.IsEnabled || !NavigationSettings.CharacterSheet.Value ||
                NavigationSettings.SheetKey.Value != KeyCode.C ||
                NavigationSettings.KeepManualWalk.Value)
            {
                return;
            }
            string walkPath = walk.GetActionPath(true);
            string chosen = NavigationSettings.AutoWalkPath.Value;
            // Walk moves only while it sits on c or on the path stored by an earlier run; any
            // other binding is left alone.
            if (!PhysicalC(walkPath) && (string.IsNullOrEmpty(chosen) || !Same(walkPath, chosen)))
            {
                return;
            }

            // Compared without case, so "<Keyboard>/J" built from a KeyCode matches
            // "<Keyboard>/j".
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Reserve(InputAction action)
            {
                // Walk's own action is skipped so that its current key, which may be the stored
                // choice, does not block reusing that key.
                if (action == null || action == walk.ButtonAction)
                {
                    return;
                }
                foreach (InputBinding binding in action.bindings)
                {
                    if (!string.IsNullOrEmpty(binding.effectivePath))
                    {
                        reserved.Add(binding.effectivePath);
                    }
                }
            }

            // Stops one ConfigFile from being scanned twice when a plugin's Config is also held in
            // one of its fields.
            var visited = new HashSet<ConfigFile>();
            void ReserveConfig(ConfigFile config)
            {
                if (config == null || !visited.Add(config))
                {
                    return;
                }
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
                {
                    // Only a shortcut's main key is reserved and its modifiers are not; entries of
                    // any other value type are skipped.
                    switch (entry.Value.BoxedValue)
                    {
                        case KeyboardShortcut shortcut:
                            ReserveKey(reserved, shortcut.MainKey);
                            break;
                        case KeyCode key:
                            ReserveKey(reserved, key);
                            break;
                        // An Input System Key becomes a path by finding the keyboard control with
                        // that key code and using the control's name.
                        case Key inputKey when inputKey != Key.None:
                            foreach (KeyControl control in Keyboard.current.allKeys)
                            {
                                if (control.keyCode == inputKey)
                                {
                                    reserved.Add(KeyboardPath + control.name);
                                    break;
                                }
                            }
                            break;
                    }
                }
            }

            // Reservations come from the game's button definitions, every enabled Input System
            // action and the configuration of every other loaded plugin.
            foreach (ZInput.ButtonDef button in Buttons(input).Values)
            {
                Reserve(button.ButtonAction);
            }
            foreach (InputAction action in InputSystem.ListEnabledActions())
            {
                Reserve(action);
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Plugins without a live instance, and this plugin itself, are skipped.
                if (!info.Instance || info.Instance == Plugin.Instance)
                {
                    continue;
                }
                ReserveConfig(info.Instance.Config);
                // ConfigFile fields declared on the plugin's own class, static or instance and
                // public or not, are scanned as well.
                foreach (FieldInfo field in info.Instance.GetType().GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                    BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(ConfigFile))
                    {
                        ReserveConfig((ConfigFile)field.GetValue(info.Instance));
                    }
                }
            }

            // A path is free when it is a keyboard path other than the default c and names a
            // control on the current keyboard. It must also match no reserved path, either exactly
            // or when each reserved path is matched as an Input System pattern against that
            // control.
            bool Free(string path)
            {
                if (string.IsNullOrEmpty(path) || Same(path, Default) ||
                    !path.StartsWith(KeyboardPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                InputControl control = Keyboard.current.TryGetChildControl(
                    path.Substring(KeyboardPath.Length));
                if (control == null || reserved.Contains(path))
                {
                    return false;
                }
                foreach (string id in reserved)
                {
                    if (InputControlPath.Matches(id, control))
                    {
                        return false;
                    }
                }
                return true;
            }

            // The saved preference is reused first; the standard list is only the
            // first-use source.
            string safe = Free(chosen) ? chosen : null;
            // Example: with nothing stored and j taken by another plugin's shortcut, j is skipped
            // and "<Keyboard>/u" is taken if it is free.
            if (safe == null)
            {
                foreach (string name in Candidates)
                {
                    string path = KeyboardPath + name;
                    if (Free(path))
                    {
                        safe = path;
                        break;
                    }
                }
            }
            // When no candidate is free, Walk keeps its current key.
            if (safe == null)
            {
                return;
            }

            // Walk is rebound only when the target differs, and the setting is written only when
            // it changed, so a repeated check leaves both untouched.
            if (!Same(walkPath, safe))
            {
                walk.Rebind(safe);
            }
            if (!Same(chosen, safe))
            {
                NavigationSettings.AutoWalkPath.Value = safe;
            }
        }

        // The Input System names keypad keys "numpad..." where KeyCode says "Keypad...".
        private static void ReserveKey(HashSet<string> reserved, KeyCode key)
        {
            // KeyCode.None means no key is set and reserves nothing.
            if (key == KeyCode.None)
            {
                return;
            }
            string name = key.ToString();
            if (name.StartsWith("Keypad", StringComparison.Ordinal))
            {
                // Example: KeyCode.Keypad7 gives "Keypad7"; dropping its six-letter prefix gives
                // "numpad7", so "<Keyboard>/numpad7" is reserved.
                name = "numpad" + name.Substring(6);
            }
            reserved.Add(KeyboardPath + name);
        }

        /// <summary>
        /// A rebind of Walk marks it as the player's own so Update leaves it alone. Every rebind
        /// requests a new check, because the key it took or freed can change which keys are free.
        /// </summary>
        internal static void Manual(InputAction action)
        {
            if (NavigationSettings.KeepManualWalk == null)
            {
                return;
            }
            if (action?.name == Action)
            {
                NavigationSettings.KeepManualWalk.Value = true;
            }
            Refresh();
        }

        /// <summary>
        /// A reset of all bindings or of Walk alone lifts the manual mark so Walk may be moved
        /// again; any reset requests a new check.
        /// </summary>
        internal static void Defaults(string name)
        {
            if (NavigationSettings.KeepManualWalk != null &&
                (name == "all" || name == Action))
            {
                NavigationSettings.KeepManualWalk.Value = false;
            }
            Refresh();
        }
    }

    // Loading, rebinding or resetting the game's bindings asks for a new check.
    [HarmonyPatch(typeof(ZInput), "Load")]
    internal static class LoadedWalkBinding
    {
        /// <summary>
        /// After the game loads its bindings, Walk is checked again.
        /// </summary>
        private static void Postfix() => WalkBinding.Refresh();
    }

    [HarmonyPatch(typeof(ZInput), "ApplyRebind")]
    internal static class ChosenWalkBinding
    {
        /// <summary>
        /// Passes the rebound action so that a rebind of Walk can be recognised.
        /// </summary>
        private static void Postfix(InputActionRebindingExtensions.RebindingOperation rebinding) =>
            WalkBinding.Manual(rebinding.action);
    }

    [HarmonyPatch(typeof(ZInput), "ResetToDefault")]
    internal static class DefaultWalkBinding
    {
        /// <summary>
        /// name is the reset target, either "all" or an action name.
        /// </summary>
        private static void Postfix(string name) => WalkBinding.Defaults(name);
    }
}
