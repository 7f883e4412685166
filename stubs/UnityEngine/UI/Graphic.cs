// Stand-in for uGUI's Graphic and MaskableGraphic: colour, material and raycast state; a dirty graphic rebuilds its mesh each frame.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour {
        /// <summary>Every enabled graphic, checked for rebuilds by StandIn.UiDriver.</summary>
        internal static readonly List<Graphic> Enabled = new List<Graphic>();
        static Material s_DefaultUI;

        [SerializeField] Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        internal bool m_VertsDirty = true, m_MaterialDirty = true;
        internal Rect m_BuiltRect;

        public virtual Color color {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        /// <summary>The material set, or the shared default UI material.</summary>
        public virtual Material material {
            get => m_Material != null ? m_Material : s_DefaultUI ??= new Material(Shader.Find("UI/Default"));
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        public Canvas canvas => GetComponentInParent<Canvas>();

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }

        public virtual void SetVerticesDirty() => m_VertsDirty = true;

        public virtual void SetMaterialDirty() => m_MaterialDirty = true;

        /// <summary>
        /// Sets the colour at once; duration and ignoreTimeScale are ignored, whereas Unity tweens
        /// the CanvasRenderer colour over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            canvasRenderer.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, canvasRenderer.GetAlpha()));

        /// <summary>
        /// Returns the rect unchanged; Unity snaps it to whole screen pixels when the canvas is
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        protected override void OnEnable() {
            if (!Enabled.Contains(this)) Enabled.Add(this);
            SetAllDirty();
        }

        protected override void OnDisable() => Enabled.Remove(this);

        /// <summary>The stock mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            AddQuad(vh, r, color, new Rect(0f, 0f, 1f, 1f));
        }

        internal static void AddQuad(VertexHelper vh, Rect r, Color32 c, Rect uv) {
            var i = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i + 2, i + 3, i);
        }

        /// <summary>Builds the mesh: OnPopulateMesh, then each mesh effect on the object, kept on the CanvasRenderer.</summary>
        internal void Rebuild() {
            m_VertsDirty = m_MaterialDirty = false;
            m_BuiltRect = rectTransform.rect;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var effect in GetComponents<IMeshModifier>())
                if (!(effect is Behaviour b) || b.isActiveAndEnabled) effect.ModifyMesh(vh);
            canvasRenderer.SetBuiltMesh(vh);
        }

        /// <summary>Whether the frame must rebuild this graphic: dirty, or its rect changed size.</summary>
        internal bool NeedsRebuild => m_VertsDirty || m_MaterialDirty || rectTransform.rect != m_BuiltRect;
    }

    public abstract class MaskableGraphic : Graphic {
        public bool maskable { get; set; } = true;
    }

    public interface IMeshModifier {
        void ModifyMesh(VertexHelper verts);
    }
}
