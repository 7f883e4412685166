// Stand-in for TextMeshPro's input field: focused by a click or ActivateInputField, it takes the host's typed text.
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro {
    public class TMP_InputField : Selectable, IPointerClickHandler {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        bool m_Focused;
        int m_PressFrame = -1;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused => m_Focused;

        /// <summary>Setting the text shows it in the text component and tells onValueChanged.</summary>
        public string text {
            get => m_Text;
            set {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (m_Text == value) return;
                m_Text = value;
                Show();
                onValueChanged.Invoke(value);
            }
        }

        void Show() {
            if (textComponent != null) textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// Focus starts at once here when the field is active and interactable, whereas
        /// TextMeshPro's ActivateInputField only marks the field to be activated on its next
        /// update.
        /// </summary>
        public void ActivateInputField() {
            if (IsActive() && IsInteractable()) m_Focused = true;
        }

        public void DeactivateInputField() => m_Focused = false;

        public override void OnPointerDown(PointerEventData eventData) {
            base.OnPointerDown(eventData);
            m_PressFrame = Time.frameCount;
        }

        public virtual void OnPointerClick(PointerEventData eventData) {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        protected override void OnEnable() {
            base.OnEnable();
            Show();
        }

        protected override void OnDisable() {
            m_Focused = false;
            base.OnDisable();
        }

        /// <summary>While focused: typed characters are added, Backspace removes the last one, Escape or Return end the edit.</summary>
        protected virtual void Update() {
            if (!m_Focused) return;
            if (!IsInteractable()) { m_Focused = false; return; }
            var value = m_Text;
            foreach (var c in InputState.Typed)
                if (c == '\b') { if (value.Length > 0) value = value.Substring(0, value.Length - 1); }
                else if (c >= ' ' || c == '\n' && lineType == LineType.MultiLineNewline) value += c;
            if (InputState.Down.Contains(KeyCode.Backspace) && value.Length > 0) value = value.Substring(0, value.Length - 1);
            text = value;
            if (InputState.Down.Contains(KeyCode.Escape) || InputState.Down.Contains(KeyCode.Return) && lineType != LineType.MultiLineNewline)
                m_Focused = false;
        }

        /// <summary>A press elsewhere ends the edit.</summary>
        protected virtual void LateUpdate() {
            if (m_Focused && InputState.Down.Contains(KeyCode.Mouse0) && m_PressFrame != Time.frameCount) m_Focused = false;
        }
    }
}
