// Stand-in for uGUI's Selectable and Button: interactable state, colour transitions and click events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    [Serializable]
    public struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f), colorMultiplier = 1f
        };
    }

    [Serializable]
    public struct SpriteState {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    [Serializable]
    public struct Navigation {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] Graphic m_TargetGraphic;
        bool m_Interactable = true, m_Hovered, m_Pressed;

        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; ApplyState(); } }
        public Image image { get => m_TargetGraphic as Image; set => targetGraphic = value; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; }

        public bool interactable {
            get => m_Interactable;
            set { if (m_Interactable == value) return; m_Interactable = value; ApplyState(); }
        }

        /// <summary>Interactable, and no CanvasGroup above it says otherwise.</summary>
        public virtual bool IsInteractable() {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent) {
                var group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        protected bool IsPressed() => m_Pressed && m_Hovered;

        protected override void Awake() {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable() => ApplyState();

        protected override void OnDisable() { m_Hovered = m_Pressed = false; ApplyState(); }

        public virtual void Select() {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Selection ignores the navigation mode here, unlike Unity, which does not select on
            // press when the mode is None.
            if (IsInteractable()) Select();
            m_Pressed = true;
            ApplyState();
        }

        public virtual void OnPointerUp(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Pressed = false;
            ApplyState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { m_Hovered = true; ApplyState(); }

        public virtual void OnPointerExit(PointerEventData eventData) { m_Hovered = false; ApplyState(); }

        /// <summary>Tints the target graphic's renderer, or swaps the image's sprite, for the current state.</summary>
        void ApplyState() {
            if (m_TargetGraphic == null) return;
            var disabled = !IsInteractable();
            var pressed = !disabled && IsPressed();
            var hovered = !disabled && !pressed && m_Hovered;
            // There is no selected state and the Animation transition does nothing here, unlike
            // Unity, which tints or swaps for selection and fires the animator's triggers.
            if (transition == Transition.ColorTint) {
                var block = colors;
                var tint = disabled ? block.disabledColor : pressed ? block.pressedColor : hovered ? block.highlightedColor : block.normalColor;
                // The tint is applied at once, unlike Unity, which fades over the colour block's
                // fade duration.
                m_TargetGraphic.CrossFadeColor(tint * block.colorMultiplier, 0f, true, true);
            } else if (transition == Transition.SpriteSwap && image != null) {
                var state = spriteState;
                image.overrideSprite = disabled ? state.disabledSprite : pressed ? state.pressedSprite : hovered ? state.highlightedSprite : null;
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }
}
