// Stand-in for the game's ZInput: named buttons bound to Input System paths, read from the injected keys and mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class ZInput {
    public static ZInput instance { get; private set; }
    public static bool s_IsRebindActive;
    const string SavedKey = "ZInput.bindings";

    static readonly (string name, string path)[] Defaults = {
        ("Map", "<Keyboard>/m"), ("Inventory", "<Keyboard>/tab"), ("Use", "<Keyboard>/e"), ("ToggleWalk", "<Keyboard>/c"),
        ("Jump", "<Keyboard>/space"), ("Attack", "<Mouse>/leftButton"), ("Block", "<Mouse>/rightButton"),
        ("BuildMenu", "<Mouse>/rightButton"), ("Sit", "<Keyboard>/x"), ("Forward", "<Keyboard>/w"),
        ("Backward", "<Keyboard>/s"), ("Left", "<Keyboard>/a"), ("Right", "<Keyboard>/d"), ("Run", "<Keyboard>/leftShift"),
        ("Crouch", "<Keyboard>/leftCtrl"), ("AltPlace", "<Keyboard>/leftShift"), ("Hide", "<Keyboard>/r"),
        ("Chat", "<Keyboard>/enter"), ("JoyMap", "<Gamepad>/select"), ("JoyLStick", "<Gamepad>/leftStickPress"),
        ("JoyDPadUp", "<Gamepad>/dpad/up"), ("JoyDPadDown", "<Gamepad>/dpad/down")
    };

    Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef {
        public readonly string Name;
        public InputAction ButtonAction { get; }
        internal readonly string m_defaultPath;

        internal ButtonDef(string name, string path) {
            Name = name;
            m_defaultPath = path;
            ButtonAction = new InputAction(name, InputActionType.Button, path);
        }

        /// <summary>The binding in effect (the override when rebound).</summary>
        public string GetActionPath(bool effective) =>
            ButtonAction.bindings.Count == 0 ? null : effective ? ButtonAction.bindings[0].effectivePath : ButtonAction.bindings[0].path;

        public void Rebind(string newPath) {
            if (newPath == m_defaultPath) ButtonAction.RemoveAllBindingOverrides();
            else ButtonAction.ApplyBindingOverride(newPath);
        }

        string _keyPath;
        KeyCode _key;

        /// <summary>The key of the binding in effect, resolved again only when the binding changed.</summary>
        internal KeyCode Key {
            get {
                var path = GetActionPath(true);
                if (path != _keyPath) { _keyPath = path; _key = KeyOf(path); }
                return _key;
            }
        }
    }

    /// <summary>Creates the game's input with its default buttons, then loads the saved bindings.</summary>
    public static void Initialize() {
        instance = new ZInput();
        foreach (var (name, path) in Defaults) instance.m_buttons[name] = new ButtonDef(name, path);
        instance.Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load() {
        foreach (var pair in PlatformPrefs.GetString(SavedKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
            var parts = pair.Split('=');
            if (parts.Length == 2 && m_buttons.TryGetValue(parts[0], out var button)) button.Rebind(parts[1]);
        }
    }

    void Save() => PlatformPrefs.SetString(SavedKey, string.Join(";", m_buttons.Values
        .Where(b => b.GetActionPath(true) != b.m_defaultPath).Select(b => b.Name + "=" + b.GetActionPath(true))));

    /// <summary>Keeps a binding the player chose in the settings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRebind(InputActionRebindingExtensions.RebindingOperation rebinding) {
        s_IsRebindActive = false;
        Save();
    }

    /// <summary>Resets one button, or every button with "all".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetToDefault(string name) {
        foreach (var button in m_buttons.Values)
            if (name == "all" || button.Name == name) button.ButtonAction.RemoveAllBindingOverrides();
        Save();
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var button) ? button : null;

    public string GetBoundKeyString(string name, bool emptyNoneKey = false) {
        var path = GetButtonDef(name)?.GetActionPath(true);
        if (string.IsNullOrEmpty(path)) return emptyNoneKey ? "" : "None";
        var key = path.Substring(path.IndexOf('/') + 1);
        return key.Length == 1 ? key.ToUpperInvariant() : char.ToUpperInvariant(key[0]) + key.Substring(1);
    }

    static KeyCode Key(string name) => instance != null && instance.m_buttons.TryGetValue(name, out var b) ? b.Key : KeyCode.None;

    public static bool GetButton(string name) { var key = Key(name); return key != KeyCode.None && InputState.Held.Contains(key); }

    public static bool GetButtonDown(string name) { var key = Key(name); return key != KeyCode.None && InputState.Down.Contains(key); }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => InputState.Scroll.y;

    public static Vector3 pointerPosition => InputState.MousePosition;

    /// <summary>
    /// Always false here, while the game reports whether a gamepad is the input in use.
    /// </summary>
    public static bool IsGamepadActive() => false;

    /// <summary>
    /// Touch input likewise always counts as inactive here, unlike the game, which reports whether
    /// touch is in use.
    /// </summary>
    public static bool IsTouchActive() => false;

    /// <summary>The key a binding or control path names ("&lt;Keyboard&gt;/c", "/Keyboard/j", "&lt;Mouse&gt;/leftButton"): its Keyboard or Mouse control's; None for other devices.</summary>
    internal static KeyCode KeyOf(string path) {
        if (string.IsNullOrEmpty(path)) return KeyCode.None;
        path = path.TrimStart('/');
        var slash = path.IndexOf('/');
        if (slash < 0) return KeyCode.None;
        var device = path.Substring(0, slash).Trim('<', '>');
        InputDevice keyboardOrMouse = device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
            : device.Equals("Mouse", StringComparison.OrdinalIgnoreCase) ? Mouse.current : null;
        return (keyboardOrMouse?.TryGetChildControl(path.Substring(slash + 1)) as ButtonControl)?.Code ?? KeyCode.None;
    }
}
