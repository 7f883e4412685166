// Stand-in for uGUI's Slider, Scrollbar and ScrollRect: values with their events, the scrollbar handle and drag, wheel and drag scrolling.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public class Slider : Selectable {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float m_Value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value {
            get => m_Value;
            // Setting the value only clamps it and notifies here, unlike Unity, which also moves
            // the fill and handle rects and clamps the value again when minValue or maxValue
            // change.
            set { var v = Mathf.Clamp(value, minValue, maxValue); if (m_Value == v) return; m_Value = v; onValueChanged.Invoke(v); }
        }
    }

    public class Scrollbar : Selectable, IDragHandler {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        float m_Value, m_Size = 0.2f;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); Place(); } }
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify) {
            var v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            Place();
            if (notify) onValueChanged.Invoke(v);
        }

        /// <summary>The handle spans [value x (1 - size), that + size] along the bar.</summary>
        void Place() {
            if (handleRect == null) return;
            int axis = direction >= Direction.BottomToTop ? 1 : 0;
            var start = m_Value * (1f - m_Size);
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) start = 1f - start - m_Size;
            Vector2 min = handleRect.anchorMin, max = handleRect.anchorMax;
            min[axis] = start; max[axis] = start + m_Size;
            handleRect.anchorMin = min; handleRect.anchorMax = max;
        }

        public virtual void OnDrag(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable() || handleRect == null) return;
            if (!(handleRect.parent is RectTransform area)) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out var local);
            var r = area.rect;
            int axis = direction >= Direction.BottomToTop ? 1 : 0;
            // The pointer's fraction along the bar becomes the value directly, unlike Unity, which
            // measures the handle's corner from where it was grabbed and divides by the bar length
            // minus the handle.
            var f = r.size[axis] <= 0f ? 0f : (local[axis] - r.min[axis]) / r.size[axis];
            value = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - f : f;
        }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        Scrollbar m_VerticalScrollbar;
        Vector2 m_DragStart, m_ContentStart;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set { Listen(false); m_VerticalScrollbar = value; Listen(isActiveAndEnabled); } }

        /// <summary>While enabled, moving the scrollbar scrolls the content.</summary>
        void Listen(bool on) {
            if (m_VerticalScrollbar == null) return;
            m_VerticalScrollbar.onValueChanged.RemoveListener(SetVertical);
            if (on) m_VerticalScrollbar.onValueChanged.AddListener(SetVertical);
        }

        protected override void OnEnable() => Listen(true);

        protected override void OnDisable() => Listen(false);

        void SetVertical(float v) => SetNormalizedPosition(v, 1);

        RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>The content's and the view's extents along an axis, in the view's space.</summary>
        (float contentMin, float contentSize, float viewMin, float viewSize) Extents(int axis) {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var view = ViewRect;
            var a = view.InverseTransformPoint(corners[0]);
            var b = view.InverseTransformPoint(corners[2]);
            var r = view.rect;
            return (Mathf.Min(a[axis], b[axis]), Mathf.Abs(b[axis] - a[axis]), r.min[axis], r.size[axis]);
        }

        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        float GetNormalizedPosition(int axis) {
            if (content == null) return 0f;
            var (cMin, cSize, vMin, vSize) = Extents(axis);
            return NormalizedPosition(cMin, cSize, vMin, vSize);
        }

        /// <summary>How far the view is along the content: 0 at its start, 1 at its end (a short content: 1 when the view starts past it).</summary>
        static float NormalizedPosition(float cMin, float cSize, float vMin, float vSize) {
            if (cSize <= vSize) return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / (cSize - vSize);
        }

        void SetNormalizedPosition(float value, int axis) {
            if (content == null) return;
            var (cMin, cSize, vMin, vSize) = Extents(axis);
            var target = vMin - value * (cSize - vSize);
            Move(axis, target - cMin);
        }

        void Move(int axis, float delta) {
            if (Mathf.Abs(delta) < 0.0001f) return;
            var p = content.anchoredPosition;
            p[axis] += delta;
            content.anchoredPosition = p;
        }

        /// <summary>With Clamped movement the content cannot leave the view (a short content stays at its start).</summary>
        void Clamp() {
            // Elastic is treated like Clamped here, unlike Unity, which lets the content overshoot
            // and spring back.
            if (content == null || movementType == MovementType.Unrestricted) return;
            for (var axis = 0; axis < 2; axis++) {
                var (cMin, cSize, vMin, vSize) = Extents(axis);
                float offset;
                if (cSize <= vSize) offset = axis == 1 ? (vMin + vSize) - (cMin + cSize) : vMin - cMin;
                else offset = cMin > vMin ? vMin - cMin : cMin + cSize < vMin + vSize ? vMin + vSize - (cMin + cSize) : 0f;
                Move(axis, offset);
            }
        }

        public virtual void OnScroll(PointerEventData data) {
            if (!IsActive() || content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Move(0, -delta.x * scrollSensitivity);
            Move(1, delta.y * scrollSensitivity);
            Clamp();
        }

        public virtual void OnBeginDrag(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            m_DragStart = eventData.position;
            m_ContentStart = content.anchoredPosition;
        }

        public virtual void OnDrag(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            // The content follows the raw screen-space pointer delta, unlike Unity, which first
            // converts the pointer into the view's local space.
            var target = m_ContentStart + (eventData.position - m_DragStart);
            var p = content.anchoredPosition;
            if (horizontal) Move(0, target.x - p.x);
            if (vertical) Move(1, target.y - p.y);
            Clamp();
        }

        /// <summary>Keeps the content in bounds and the scrollbar's value, size and visibility in step with it.</summary>
        protected virtual void LateUpdate() {
            if (content == null) return;
            Clamp();
            var bar = m_VerticalScrollbar;
            if (bar == null) return;
            var (cMin, cSize, vMin, vSize) = Extents(1);
            bar.size = cSize <= 0f ? 1f : Mathf.Clamp01(vSize / cSize);
            bar.SetValueWithoutNotify(NormalizedPosition(cMin, cSize, vMin, vSize));
            // AutoHideAndExpandViewport only hides the bar here, unlike Unity, which also widens
            // the viewport into the freed space.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent) {
                var show = cSize > vSize + 0.01f;
                if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
            }
        }
    }
}
