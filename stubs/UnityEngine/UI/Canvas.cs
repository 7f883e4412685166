// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility: a root overlay canvas covers the screen, so UI positions are screen pixels.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine {
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases preWillRenderCanvases;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The screen area the canvas draws to: the whole screen for an overlay canvas.</summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public bool isRootCanvas {
            get {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas {
            get {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>The order this canvas draws in: its own when it is a root or overrides sorting, else its parent canvas's.</summary>
        internal int EffectiveOrder {
            get {
                if (overrideSorting || isRootCanvas) return sortingOrder;
                var parent = transform.parent.GetComponentInParent<Canvas>(true);
                return parent != null ? parent.EffectiveOrder : sortingOrder;
            }
        }

        internal static void RaiseWillRender() => preWillRenderCanvases?.Invoke();
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component {
        Color m_Color = Color.white;
        UIVertex[] m_Vertices = new UIVertex[0];

        public bool cull { get; set; }

        /// <summary>The vertices of the mesh the graphic built last (a stand-in read-out; Unity keeps it on the GPU side).</summary>
        public IReadOnlyList<UIVertex> vertices => m_Vertices;

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;

        internal void SetBuiltMesh(VertexHelper vh) => m_Vertices = vh.Vertices;
    }

    public static class RectTransformUtility {
        /// <summary>A screen point in the rect's local space (overlay: screen pixels are world positions).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
