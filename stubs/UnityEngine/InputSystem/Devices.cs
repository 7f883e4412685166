// Stand-in for Unity's Input System devices and controls (Keyboard, Mouse, keys, buttons, control paths), reading StandIn.InputState.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem {
    /// <summary>
    /// Stands in for the Input System's keyboard and mouse: each device is one static instance
    /// whose child button controls read key and mouse-button codes from StandIn.InputState, and
    /// InputControlPath matches two-level paths against those controls by name or layout.
    /// </summary>
    public enum Key {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputControl {
        private protected InputControl(string name, InputDevice device, params string[] layouts) {
            this.name = name;
            this.device = device ?? (InputDevice)this;
            Layouts = layouts;
        }

        /// <summary>The layouts a `&lt;Layout&gt;` path component matches, most derived first.</summary>
        internal readonly string[] Layouts;

        public string name { get; }
        public InputDevice device { get; }
    }

    public abstract class InputDevice : InputControl {
        private protected readonly List<InputControl> Children = new List<InputControl>();

        private protected InputDevice(string name) : base(name, null, name) { }

        /// <summary>A control of this device by its path relative to the device ("c", "numpad5"), or null.</summary>
        public InputControl TryGetChildControl(string path) =>
            Children.FirstOrDefault(c => string.Equals(c.name, path.Trim('/'), StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Keyboard : InputDevice {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        Keyboard() : base("Keyboard") {
            foreach (Key key in Enum.GetValues(typeof(Key))) {
                if (key == Key.None) continue;
                var name = key.ToString();
                name = name.StartsWith("Digit") ? name.Substring(5) : char.ToLowerInvariant(name[0]) + name.Substring(1);
                var control = new KeyControl(name, this, key, ToKeyCode(key));
                _keys[key] = control;
                Children.Add(control);
            }
            allKeys = _keys.Values.ToList();
            shiftKey = new ButtonControl("shift", this, KeyCode.LeftShift, KeyCode.RightShift);
            Children.Add(shiftKey);
        }

        /// <summary>
        /// Never null in this stub, because one Keyboard is built when the type is initialized; in
        /// Unity it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public IReadOnlyList<KeyControl> allKeys { get; }
        public KeyControl cKey => _keys[Key.C];
        public KeyControl leftCtrlKey => _keys[Key.LeftCtrl];
        /// <summary>Either shift key.</summary>
        public ButtonControl shiftKey { get; }

        /// <summary>The KeyCode of the same physical key: Digit1 is Alpha1, Numpad5 is Keypad5, LeftCtrl is LeftControl...</summary>
        static KeyCode ToKeyCode(Key key) {
            var name = key.ToString();
            if (name.StartsWith("Digit")) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad")) name = "Keypad" + name.Substring(6);
            name = name switch {
                "Enter" => "Return", "Backquote" => "BackQuote", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl",
                "LeftMeta" => "LeftCommand", "RightMeta" => "RightCommand", "ContextMenu" => "Menu", "NumLock" => "Numlock",
                "PrintScreen" => "Print", _ => name
            };
            return (KeyCode)Enum.Parse(typeof(KeyCode), name);
        }
    }

    public sealed class Mouse : InputDevice {
        Mouse() : base("Mouse") {
            Children.Add(leftButton = new ButtonControl("leftButton", this, KeyCode.Mouse0));
            Children.Add(rightButton = new ButtonControl("rightButton", this, KeyCode.Mouse1));
            Children.Add(middleButton = new ButtonControl("middleButton", this, KeyCode.Mouse2));
        }

        /// <summary>
        /// Never null here, unlike Unity, where it is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }

    public static class InputControlPath {
        /// <summary>
        /// Whether a path such as "&lt;Keyboard&gt;/c", "/Keyboard/c", "&lt;Keyboard&gt;/*" or "*/&lt;Button&gt;" names the control:
        /// one component per level (device, control), each a name, a &lt;layout&gt; or *, case-insensitive.
        /// </summary>
        public static bool Matches(string expected, InputControl control) {
            // Usage components such as {Submit} are compared as plain names here, so they do not
            // match, unlike Unity, which matches them against the control's usages.
            if (string.IsNullOrEmpty(expected) || control == null) return false;
            var parts = expected.Trim().TrimStart('/').Split('/');
            var chain = control.device == control ? new[] { control } : new[] { control.device, control };
            if (parts.Length != chain.Length) return false;
            for (var i = 0; i < parts.Length; i++) {
                var part = parts[i];
                var ok = part == "*" ||
                    (part.StartsWith("<") && part.EndsWith(">")
                        ? chain[i].Layouts.Contains(part.Substring(1, part.Length - 2), StringComparer.OrdinalIgnoreCase)
                        : string.Equals(part, chain[i].name, StringComparison.OrdinalIgnoreCase));
                if (!ok) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.Controls {
    /// <summary>A button held while any of its keys is held in StandIn.InputState.</summary>
    public class ButtonControl : InputControl {
        private protected readonly KeyCode[] Codes;

        internal ButtonControl(string name, InputDevice device, params KeyCode[] codes) : this(name, device, new[] { "Button" }, codes) { }

        private protected ButtonControl(string name, InputDevice device, string[] layouts, KeyCode[] codes) : base(name, device, layouts) {
            Codes = codes;
        }

        /// <summary>The key or mouse button the control reads (the first, for shift: LeftShift).</summary>
        internal KeyCode Code => Codes[0];

        public bool isPressed => Codes.Any(InputState.Held.Contains);
        public bool wasPressedThisFrame => Codes.Any(InputState.Down.Contains) && !Codes.Any(c => InputState.Held.Contains(c) && !InputState.Down.Contains(c));
        public bool wasReleasedThisFrame => Codes.Any(InputState.Up.Contains) && !isPressed;
    }

    public sealed class KeyControl : ButtonControl {
        internal KeyControl(string name, Keyboard keyboard, Key key, KeyCode code) : base(name, keyboard, new[] { "Key", "Button" }, new[] { code }) {
            keyCode = key;
        }

        public Key keyCode { get; }
    }
}
