// Stand-in for uGUI's Image and RawImage: sprite, texture and uv state and the quads they build.
using System.Runtime.CompilerServices;
using UnityEngine.Sprites;

namespace UnityEngine.UI {
    public class Image : MaskableGraphic {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        [System.NonSerialized] Sprite m_OverrideSprite;
        Type m_Type;
        bool m_PreserveAspect;

        public Sprite sprite {
            get => m_Sprite;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { if (ReferenceEquals(m_Sprite, value)) return; m_Sprite = value; SetAllDirty(); }
        }

        public Sprite overrideSprite {
            get => activeSprite;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { if (ReferenceEquals(m_OverrideSprite, value)) return; m_OverrideSprite = value; SetAllDirty(); }
        }

        public Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : sprite;

        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }

        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }

        public override Texture mainTexture => activeSprite != null && activeSprite.texture != null ? activeSprite.texture : base.mainTexture;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDisable() => base.OnDisable();

        /// <summary>A quad over the rect (fitted to the sprite's aspect when asked), or nine quads for a sliced sprite with a border.</summary>
        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            var s = activeSprite;
            var r = GetPixelAdjustedRect();
            if (s == null) { AddQuad(vh, r, color, new Rect(0f, 0f, 1f, 1f)); return; }
            var outer = DataUtility.GetOuterUV(s);
            // Borders are used as given, in rect units, unlike Unity, which divides them by the
            // sprite's pixels per unit and shrinks them when the rect is narrower than the two
            // borders.
            if (m_Type == Type.Sliced && s.border != Vector4.zero) { Sliced(vh, r, s, outer); return; }
            if (m_PreserveAspect && s.rect.height > 0f && r.height > 0f) {
                var aspect = s.rect.width / s.rect.height;
                if (r.width / r.height > aspect) {
                    var w = r.height * aspect;
                    r = new Rect(r.x + (r.width - w) * rectTransform.pivot.x, r.y, w, r.height);
                } else {
                    var h = r.width / aspect;
                    r = new Rect(r.x, r.y + (r.height - h) * rectTransform.pivot.y, r.width, h);
                }
            }
            // Tiled and Filled types also end here as one stretched quad, unlike Unity, which
            // repeats the sprite or cuts it by the fill amount.
            AddQuad(vh, r, color, Rect.MinMaxRect(outer.x, outer.y, outer.z, outer.w));
        }

        void Sliced(VertexHelper vh, Rect r, Sprite s, Vector4 outer) {
            var inner = DataUtility.GetInnerUV(s);
            var b = s.border;
            float[] xs = { r.xMin, r.xMin + b.x, r.xMax - b.z, r.xMax };
            float[] ys = { r.yMin, r.yMin + b.y, r.yMax - b.w, r.yMax };
            float[] us = { outer.x, inner.x, inner.z, outer.z };
            float[] vs = { outer.y, inner.y, inner.w, outer.w };
            for (var x = 0; x < 3; x++)
                for (var y = 0; y < 3; y++)
                    AddQuad(vh, Rect.MinMaxRect(xs[x], ys[y], xs[x + 1], ys[y + 1]), color, Rect.MinMaxRect(us[x], vs[y], us[x + 1], vs[y + 1]));
        }
    }

    public class RawImage : MaskableGraphic {
        [SerializeField] Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture {
            get => m_Texture;
            set { if (ReferenceEquals(m_Texture, value)) return; m_Texture = value; SetMaterialDirty(); }
        }

        public Rect uvRect { get => m_UVRect; set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }

        public override Texture mainTexture => m_Texture != null ? m_Texture : base.mainTexture;

        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            AddQuad(vh, GetPixelAdjustedRect(), color, m_UVRect);
        }
    }
}
