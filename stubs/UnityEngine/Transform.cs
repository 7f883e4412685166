// Stand-in for Unity's Transform and RectTransform: a real hierarchy with local and world positions and rect maths.
using System;
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// No move, turn or scale here sets this flag, so it only changes when a caller writes it;
        /// Unity sets it to true whenever the transform changes.
        /// </summary>
        public bool hasChanged { get; set; }

        public Matrix4x4 localToWorldMatrix {
            get {
                var local = Matrix4x4.TRS(localPosition, m_localRotation, m_localScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position {
            get => m_parent is null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        /// <summary>
        /// Unlike Unity, which turns the shortest way from the x axis to the value, this looks
        /// along the value crossed with world up. So a value with a vertical part, such as (1, 1,
        /// 0), leaves right at (1, 0, 0) instead of pointing along the value.
        /// </summary>
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, Vector3.up)); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float x, float y, float z) => m_localRotation = m_localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays) {
            if (ReferenceEquals(p, m_parent)) return;
            if (p is not null && p.IsChildOf(this)) return;
            var wasActive = m_go.activeInHierarchy;
            var worldPosition = position; var worldRotation = rotation; var worldScale = lossyScale;
            m_parent?.m_children.Remove(this);
            if (m_parent is null) Engine.Roots.Remove(this);
            m_parent = p;
            if (p is null) Engine.Roots.Add(this); else p.m_children.Add(this);
            if (worldPositionStays) {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = p is null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            Engine.HierarchyChanged(m_go, wasActive);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n) {
            var t = this;
            foreach (var part in n.Split('/')) {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in t.m_children) if (child.name == part && !child.m_destroyed) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p) {
            for (var t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public int GetSiblingIndex() => m_parent is null ? Engine.Roots.IndexOf(this) : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index) {
            var list = m_parent is null ? Engine.Roots : m_parent.m_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren() { foreach (var child in m_children.ToArray()) child.SetParent(null); }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        /// <summary>Copies the local placement of another transform (used by Instantiate).</summary>
        internal virtual void CopyFrom(Transform source) {
            m_localPosition = source.m_localPosition;
            m_localRotation = source.m_localRotation;
            m_localScale = source.m_localScale;
        }
    }

    public sealed class RectTransform : Transform {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);
        float _z;

        /// <summary>A root Canvas in screen-space overlay on this object drives the rect to cover the screen.</summary>
        internal bool ScreenDriven {
            get {
                var canvas = m_go?.GetComponent<Canvas>();
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.isRootCanvas;
            }
        }

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, _z); set { _anchoredPosition = value; _z = value.z; } }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        public Vector2 offsetMin {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set {
                var offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set {
                var offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        Rect ParentRect() {
            if (m_parent is RectTransform p) return p.rect;
            return new Rect(0f, 0f, 0f, 0f);
        }

        Vector2 Size {
            get {
                if (ScreenDriven) return new Vector2(Screen.width, Screen.height) / Math.Max(1E-05f, m_localScale.x);
                var parentSize = ParentRect().size;
                return Vector2.Scale(parentSize, _anchorMax - _anchorMin) + _sizeDelta;
            }
        }

        public Rect rect {
            get {
                var size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference {
            get {
                var p = ParentRect();
                var min = p.min + Vector2.Scale(p.size, _anchorMin);
                var max = p.min + Vector2.Scale(p.size, _anchorMax);
                return min + Vector2.Scale(max - min, _pivot);
            }
        }

        public override Vector3 localPosition {
            get {
                if (ScreenDriven) return new Vector3(Screen.width * _pivot.x, Screen.height * _pivot.y, 0f);
                var reference = AnchorReference;
                return new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, _z);
            }
            set {
                if (ScreenDriven) return;
                _anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray) {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right; for an overlay canvas these are screen pixels.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray) {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (var i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        /// <summary>The rect on screen in GUI coordinates (origin top-left, y down), from the world corners of an overlay canvas.</summary>
        internal Rect ScreenRect() {
            var corners = new Vector3[4];
            GetWorldCorners(corners);
            float x = Mathf.Min(corners[0].x, corners[2].x), top = Mathf.Max(corners[0].y, corners[2].y);
            float w = Mathf.Abs(corners[2].x - corners[0].x), h = Mathf.Abs(corners[2].y - corners[0].y);
            return new Rect(x, Screen.height - top, w, h);
        }

        /// <summary>
        /// Empty because rect, localPosition and the corners are worked out from the anchor fields
        /// on every read, so there is no cached layout to refresh as there is in Unity.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        internal override void CopyFrom(Transform source) {
            base.CopyFrom(source);
            if (source is RectTransform r) {
                _anchorMin = r._anchorMin; _anchorMax = r._anchorMax; _anchoredPosition = r._anchoredPosition;
                _sizeDelta = r._sizeDelta; _pivot = r._pivot; _z = r._z;
            }
        }
    }
}
