// Stand-in for Unity's EventSystem, input module and ExecuteEvents: the host's pointer goes to the IPointer*/IDrag* handlers under it, by screen rects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine.UI;

namespace UnityEngine.EventSystems {
    public class EventSystem : UIBehaviour {
        static readonly List<EventSystem> Systems = new List<EventSystem>();

        readonly PointerEventData[] m_Pointers = new PointerEventData[3];
        GameObject m_Selected;
        bool m_HasPosition;

        /// <summary>The event system enabled last.</summary>
        public static EventSystem current => Systems.Count > 0 ? Systems[Systems.Count - 1] : null;

        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject => m_Selected;

        /// <summary>
        /// This stub only stores the object, unlike Unity, which also sends OnDeselect to the
        /// previously selected object and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => m_Selected = selected;

        /// <summary>Whether the pointer was over a raycast target when the pointer was last processed.</summary>
        public bool IsPointerOverGameObject() => m_Pointers[0] != null && m_Pointers[0].pointerEnter != null;

        /// <summary>
        /// Removing and then re-adding moves this system to the end of the list, so the system
        /// enabled last becomes current. In Unity, the first enabled system stays current.
        /// </summary>
        protected override void OnEnable() { Systems.Remove(this); Systems.Add(this); }

        protected override void OnDisable() => Systems.Remove(this);

        /// <summary>Processes the pointer: hover, presses, releases, clicks, drags and the wheel, for the three mouse buttons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Update() {
            if (current != this) return;
            var position = InputState.MousePosition;
            // Hits come only from the UiRaycast scan of canvas graphics. Unlike Unity, this stub
            // asks no physics raycasters, so scene objects never receive pointer events.
            var hit = new RaycastResult { gameObject = UiRaycast.Top(position), screenPosition = position };
            for (var i = 0; i < 3; i++) {
                var data = m_Pointers[i] ??= new PointerEventData(this) { pointerId = -1 - i, button = (PointerEventData.InputButton)i };
                data.Reset();
                data.delta = m_HasPosition ? position - data.position : Vector2.zero;
                data.position = position;
                data.scrollDelta = i == 0 ? InputState.Scroll : Vector2.zero;
                data.pointerCurrentRaycast = hit;
            }
            m_HasPosition = true;
            var over = hit.gameObject;
            var left = m_Pointers[0];
            Press(left, over, KeyCode.Mouse0);
            ExecuteEvents.HandleEnterExit(left, over);
            Drag(left);
            for (var i = 1; i < 3; i++) {
                Press(m_Pointers[i], over, KeyCode.Mouse0 + i);
                Drag(m_Pointers[i]);
            }
            if (left.scrollDelta.sqrMagnitude > 0f && over != null)
                ExecuteEvents.SendUp<IScrollHandler>(over, left, (h, d) => h.OnScroll(d));
        }

        void Press(PointerEventData data, GameObject over, KeyCode key) {
            if (InputState.Down.Contains(key)) ExecuteEvents.PressDown(this, data, over);
            if (InputState.Up.Contains(key)) {
                ExecuteEvents.Release(data, over);
                if (over != data.pointerEnter && data.button == PointerEventData.InputButton.Left) {
                    ExecuteEvents.HandleEnterExit(data, null);
                    ExecuteEvents.HandleEnterExit(data, over);
                }
            }
        }

        void Drag(PointerEventData data) {
            if (data.pointerDrag == null || !data.IsPointerMoving()) return;
            if (!data.dragging && (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)) {
                ExecuteEvents.Send<IBeginDragHandler>(data.pointerDrag, data, (h, d) => h.OnBeginDrag(d));
                data.dragging = true;
            }
            if (!data.dragging) return;
            if (data.pointerPress != data.pointerDrag) {
                ExecuteEvents.Send<IPointerUpHandler>(data.pointerPress, data, (h, d) => h.OnPointerUp(d));
                data.eligibleForClick = false;
                data.pointerPress = null;
            }
            ExecuteEvents.Send<IDragHandler>(data.pointerDrag, data, (h, d) => h.OnDrag(d));
        }
    }

    /// <summary>Sends events to handler components, as Unity's ExecuteEvents does, and runs the press/release sequence.</summary>
    static class ExecuteEvents {
        const float DoubleClickSeconds = 0.3f;

        static bool Eligible(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        /// <summary>Calls the handler on each eligible component of the object; true when one took it.</summary>
        internal static bool Send<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> call) where T : IEventSystemHandler {
            if (target == null) return false;
            var handled = false;
            foreach (var c in target.GetComponents<Component>())
                if (c is T handler && Eligible(c)) {
                    handled = true;
                    try { call(handler, data); }
                    catch (Exception e) { Engine.Report(e); }
                }
            return handled;
        }

        /// <summary>Sends the event to the object or the first of its parents that handles it; that object, or null.</summary>
        internal static GameObject SendUp<T>(GameObject root, PointerEventData data, Action<T, PointerEventData> call) where T : IEventSystemHandler {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Send(t.gameObject, data, call)) return t.gameObject;
            return null;
        }

        /// <summary>The object, or the first of its parents, that handles the event.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<Component>())
                    if (c is T && Eligible(c)) return t.gameObject;
            return null;
        }

        /// <summary>Sends exit to the objects the pointer left and enter to those it entered, up to their common parent.</summary>
        internal static void HandleEnterExit(PointerEventData data, GameObject target) {
            if (target == null || data.pointerEnter == null) {
                foreach (var h in data.hovered.ToArray()) Send<IPointerExitHandler>(h, data, (x, d) => x.OnPointerExit(d));
                data.hovered.Clear();
                if (target == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == target) return;
            Transform common = null;
            if (data.pointerEnter != null)
                for (var t = target.transform; t != null && common == null; t = t.parent)
                    if (data.pointerEnter.transform.IsChildOf(t)) common = t;
            if (data.pointerEnter != null)
                for (var t = data.pointerEnter.transform; t != null && t != common; t = t.parent) {
                    Send<IPointerExitHandler>(t.gameObject, data, (x, d) => x.OnPointerExit(d));
                    data.hovered.Remove(t.gameObject);
                }
            data.pointerEnter = target;
            for (var t = target.transform; t != null && t != common; t = t.parent) {
                Send<IPointerEnterHandler>(t.gameObject, data, (x, d) => x.OnPointerEnter(d));
                data.hovered.Add(t.gameObject);
            }
        }

        /// <summary>A press over an object: pointer down to its handler, click count, and the drag candidate.</summary>
        internal static void PressDown(EventSystem system, PointerEventData data, GameObject over) {
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            if (system != null) {
                var selectable = over != null ? over.GetComponentInParent<Selectable>() : null;
                if ((selectable != null ? selectable.gameObject : null) != system.currentSelectedGameObject) system.SetSelectedGameObject(null);
            }
            var pressed = SendUp<IPointerDownHandler>(over, data, (h, d) => h.OnPointerDown(d));
            if (pressed == null) pressed = GetEventHandler<IPointerClickHandler>(over);
            var now = Time.unscaledTime;
            if (pressed != null && pressed == data.lastPress && now - data.clickTime < DoubleClickSeconds) data.clickCount++;
            else data.clickCount = 1;
            data.clickTime = now;
            data.pointerPress = pressed;
            data.pointerDrag = GetEventHandler<IDragHandler>(over);
            if (data.pointerDrag != null) Send<IInitializePotentialDragHandler>(data.pointerDrag, data, (h, d) => h.OnInitializePotentialDrag(d));
        }

        /// <summary>A release: pointer up to the pressed object, a click when released over it, end of a drag.</summary>
        internal static void Release(PointerEventData data, GameObject over) {
            Send<IPointerUpHandler>(data.pointerPress, data, (h, d) => h.OnPointerUp(d));
            var clickHandler = GetEventHandler<IPointerClickHandler>(over);
            if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
                Send<IPointerClickHandler>(data.pointerPress, data, (h, d) => h.OnPointerClick(d));
            data.eligibleForClick = false;
            data.lastPress = data.pointerPress;
            data.pointerPress = null;
            if (data.pointerDrag != null && data.dragging) Send<IEndDragHandler>(data.pointerDrag, data, (h, d) => h.OnEndDrag(d));
            data.dragging = false;
            data.pointerDrag = null;
        }
    }

    /// <summary>Finds the top-most raycast-target graphic under a screen point (canvas sorting order, then hierarchy order).</summary>
    static class UiRaycast {
        internal static GameObject Top(Vector2 screen) {
            GameObject top = null;
            var topSorting = int.MinValue;
            foreach (var g in Graphic.Enabled.ToArray()) {
                if (g == null || !g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer.cull) continue;
                var canvas = g.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled) continue;
                // No camera is passed, so every canvas is tested as if it were screen-space
                // overlay. Unity tests camera-space and world-space canvases through the canvas's
                // camera.
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen, null) || !Valid(g, screen)) continue;
                var sorting = canvas.EffectiveOrder;
                if (sorting < topSorting || (sorting == topSorting && top != null && HierarchyOrder(g.transform, top.transform) < 0)) continue;
                top = g.gameObject; topSorting = sorting;
            }
            return top;
        }

        /// <summary>Compares two objects' places in the hierarchy, depth first: negative when a comes first (a parent before its children).</summary>
        static int HierarchyOrder(Transform a, Transform b) {
            List<int> pa = SiblingPath(a), pb = SiblingPath(b);
            for (var i = 0; i < pa.Count && i < pb.Count; i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return pa.Count.CompareTo(pb.Count);
        }

        /// <summary>The sibling indices from the root down to the object.</summary>
        static List<int> SiblingPath(Transform t) {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Add(t.GetSiblingIndex());
            path.Reverse();
            return path;
        }

        /// <summary>CanvasGroups that block raycasts (up to an override-sorting canvas) and masks that clip the point out.</summary>
        static bool Valid(Graphic g, Vector2 screen) {
            // This stub checks only CanvasGroup and RectMask2D. Unity's graphic raycast also asks
            // every ICanvasRaycastFilter on the way up, such as a Mask or an Image's alpha hit
            // threshold.
            var groups = true;
            for (var t = g.transform; t != null; t = t.parent) {
                var group = t.GetComponent<CanvasGroup>();
                if (groups && group != null && group.enabled) {
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) groups = false;
                }
                var rect = t as RectTransform;
                if (rect != null && IsOn(t.GetComponent<RectMask2D>())
                    && !RectTransformUtility.RectangleContainsScreenPoint(rect, screen, null)) return false;
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.overrideSorting) groups = false;
            }
            return true;
        }

        static bool IsOn(Behaviour b) => b != null && b.isActiveAndEnabled;
    }
}
