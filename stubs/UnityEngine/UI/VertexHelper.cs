// Stand-in for uGUI's VertexHelper, UIVertex and the mesh effects (BaseMeshEffect, Shadow, Outline) that rework a graphic's mesh.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public struct UIVertex {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public class VertexHelper {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];

        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            m_Verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }

        /// <summary>The mesh as a triangle list: three vertices per triangle.</summary>
        public void GetUIVertexStream(List<UIVertex> stream) {
            stream.Clear();
            foreach (var i in m_Indices) stream.Add(m_Verts[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts) {
            var start = m_Verts.Count;
            m_Verts.AddRange(verts);
            for (var i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }

        internal UIVertex[] Vertices => m_Verts.ToArray();
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier {
        Graphic m_Graphic;

        protected Graphic graphic => m_Graphic ??= GetComponent<Graphic>();

        protected override void OnEnable() { if (graphic != null) graphic.SetVerticesDirty(); }

        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect {
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);
        bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; graphic?.SetVerticesDirty(); } }
        /// <summary>
        /// The distance is stored as given, unlike Unity, which clamps each axis to ±600 and skips
        /// an unchanged value.
        /// </summary>
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; graphic?.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; graphic?.SetVerticesDirty(); } }

        /// <summary>Puts a tinted copy of the first <paramref name="count"/> vertices, shifted by (x, y), before the mesh.</summary>
        protected void ApplyShadow(List<UIVertex> verts, int count, float x, float y) {
            for (var i = 0; i < count; i++) {
                var v = verts[i];
                v.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                Color32 c = effectColor;
                if (useGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
                v.color = c;
                verts.Add(v);
            }
        }

        public override void ModifyMesh(VertexHelper vh) {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            var count = verts.Count;
            ApplyShadow(verts, count, effectDistance.x, effectDistance.y);
            Finish(vh, verts, count);
        }

        /// <summary>The copies (after the first count vertices) are drawn first, under the original.</summary>
        protected static void Finish(VertexHelper vh, List<UIVertex> verts, int count) {
            var ordered = verts.GetRange(count, verts.Count - count);
            ordered.AddRange(verts.GetRange(0, count));
            vh.Clear();
            vh.AddUIVertexTriangleStream(ordered);
        }
    }

    public class Outline : Shadow {
        public override void ModifyMesh(VertexHelper vh) {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            var count = verts.Count;
            var d = effectDistance;
            ApplyShadow(verts, count, d.x, d.y);
            ApplyShadow(verts, count, d.x, -d.y);
            ApplyShadow(verts, count, -d.x, d.y);
            ApplyShadow(verts, count, -d.x, -d.y);
            Finish(vh, verts, count);
        }
    }
}
