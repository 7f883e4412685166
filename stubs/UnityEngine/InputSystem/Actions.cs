// Stand-in for Unity's Input System actions: InputAction with its bindings and overrides, an always empty enabled-action list and interactive rebinding.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem {
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding {
        internal InputBinding(string path) {
            this.path = path;
            overridePath = null;
        }

        public string path { get; }
        public string overridePath { get; internal set; }
        /// <summary>The override when there is one, else the path.</summary>
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction {
        readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null) {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        internal void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        internal void SetOverride(int index, string path) {
            var binding = _bindings[index];
            binding.overridePath = path;
            _bindings[index] = binding;
        }

        public override string ToString() => name;
    }

    public static class InputSystem {
        /// <summary>None: no action is ever enabled here (ZInput reads its buttons from StandIn.InputState).</summary>
        public static List<InputAction> ListEnabledActions() => new List<InputAction>();
    }

    public static class InputActionRebindingExtensions {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) => action.SetOverride(bindingIndex, path);

        /// <summary>Overrides every binding of the action.</summary>
        public static void ApplyBindingOverride(this InputAction action, string newPath) {
            for (var i = 0; i < action.bindings.Count; i++) action.SetOverride(i, newPath);
        }

        public static void RemoveAllBindingOverrides(this InputAction action) => action.ApplyBindingOverride(null);

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, bindingIndex);

        /// <summary>
        /// Once started, waits for the next key or mouse button pressed in StandIn.InputState: a canceling one cancels,
        /// any other overrides the target binding with the control's layout path ("&lt;Keyboard&gt;/j") and completes.
        /// </summary>
        public sealed class RebindingOperation : IDisposable {
            readonly List<string> _canceling = new List<string>();
            readonly int _bindingIndex;
            Action<RebindingOperation> _onComplete, _onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex) {
                this.action = action;
                _bindingIndex = bindingIndex;
            }

            public InputAction action { get; }

            public RebindingOperation WithCancelingThrough(string binding) { _canceling.Add(binding); return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }

            public RebindingOperation Start() {
                RebindingPoller.Add(this);
                return this;
            }

            public void Dispose() => RebindingPoller.Remove(this);

            internal void Poll() {
                var pressed = Keyboard.current.allKeys.Cast<ButtonControl>()
                    .Concat(new[] { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton })
                    .FirstOrDefault(c => c.wasPressedThisFrame);
                if (pressed == null) return;
                RebindingPoller.Remove(this);
                if (_canceling.Any(p => InputControlPath.Matches(p, pressed))) { _onCancel?.Invoke(this); return; }
                if (action.bindings.Count == 0) action.AddBinding(null);
                action.ApplyBindingOverride(Math.Max(0, _bindingIndex), $"<{pressed.device.name}>/{pressed.name}");
                _onComplete?.Invoke(this);
            }
        }
    }

    /// <summary>Runs first in each frame's Update and lets the running rebinding operations see the keys pressed.</summary>
    [DefaultExecutionOrder(-32000)]
    sealed class RebindingPoller : MonoBehaviour {
        static RebindingPoller _instance;
        readonly List<InputActionRebindingExtensions.RebindingOperation> _running = new List<InputActionRebindingExtensions.RebindingOperation>();

        internal static void Add(InputActionRebindingExtensions.RebindingOperation operation) {
            if (!_instance) {
                var host = new GameObject("InputSystem rebinding");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<RebindingPoller>();
            }
            if (!_instance._running.Contains(operation)) _instance._running.Add(operation);
        }

        internal static void Remove(InputActionRebindingExtensions.RebindingOperation operation) {
            if (_instance) _instance._running.Remove(operation);
        }

        void Update() {
            foreach (var operation in _running.ToArray()) operation.Poll();
        }
    }
}

namespace UnityEngine.InputSystem.UI {
    /// <summary>The UI input module of an EventSystem; the EventSystem stand-in reads StandIn.InputState itself.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
