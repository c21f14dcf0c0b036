// Stand-in for Unity's UGUI package (com.unity.ugui), UnityEngine.UI: graphics and their meshes. There is no
// renderer: a dirty graphic rebuilds its mesh (OnPopulateMesh, then the mesh effects) once a frame before the
// canvases render, and nothing draws it.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface IClippable
    {
        GameObject gameObject { get; }
        RectTransform rectTransform { get; }
        void Cull(Rect clipRect, bool validRect);
        void SetClipRect(Rect value, bool validRect);
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    /// <summary>The graphics waiting for a rebuild; run once a frame and by Canvas.ForceUpdateCanvases.</summary>
    internal static class CanvasUpdateRegistry
    {
        static readonly List<ICanvasElement> layout = new List<ICanvasElement>();
        static readonly List<ICanvasElement> graphics = new List<ICanvasElement>();

        internal static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element) { if (!layout.Contains(element)) layout.Add(element); }
        internal static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) { if (!graphics.Contains(element)) graphics.Add(element); }
        internal static void UnRegisterCanvasElementForRebuild(ICanvasElement element) { layout.Remove(element); graphics.Remove(element); }

        /// <summary>Layout first (every enabled layout controller, then the registered elements through pre-layout, layout and post-layout), then the graphics.</summary>
        internal static void PerformUpdate()
        {
            // Unlike Unity, which sorts the layout queue by hierarchy depth and culls the clippers
            // between the layout and graphic passes, this stub runs the queued elements in
            // registration order and culls nothing. Graphics get only the PreRender pass, where
            // Unity runs both PreRender and LatePreRender.
            LayoutRebuilder.RebuildAll();
            var batch = layout.ToArray();
            layout.Clear();
            foreach (var phase in new[] { CanvasUpdate.Prelayout, CanvasUpdate.Layout, CanvasUpdate.PostLayout })
            {
                foreach (var e in batch) Run(e, x => x.Rebuild(phase));
            }
            foreach (var e in batch) Run(e, x => x.LayoutComplete());
            batch = graphics.ToArray();
            graphics.Clear();
            foreach (var e in batch) Run(e, x => { x.Rebuild(CanvasUpdate.PreRender); x.GraphicUpdateComplete(); });
        }

        static void Run(ICanvasElement e, Action<ICanvasElement> action)
        {
            if (e == null || e.IsDestroyed()) return;
            try { action(e); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture;
        static readonly VertexHelper s_VertexHelper = new VertexHelper();

        internal static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        private Vector4 m_RaycastPadding;
        private RectTransform m_RectTransform;
        private CanvasRenderer m_CanvasRenderer;
        private bool m_VertsDirty, m_MaterialDirty;
        protected bool useLegacyMeshGeneration { get; set; } = true;

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        public RectTransform rectTransform => m_RectTransform ? m_RectTransform : (m_RectTransform = GetComponent<RectTransform>());
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (!m_CanvasRenderer) m_CanvasRenderer = GetComponent<CanvasRenderer>();
                if (!m_CanvasRenderer) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Material material { get => m_Material ? m_Material : defaultGraphicMaterial; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        public virtual Texture mainTexture => s_WhiteTexture ??= Texture2D.whiteTexture;

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { if (!IsActive()) return; m_VertsDirty = true; CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }
        public virtual void SetMaterialDirty() { if (!IsActive()) return; m_MaterialDirty = true; CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }

        public virtual void Rebuild(CanvasUpdate update)
        {
            // Unity also returns early when the canvas renderer is missing or culled; this stub
            // rebuilds a culled graphic all the same.
            if (update != CanvasUpdate.PreRender || !this || !IsActive()) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
        }

        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            // Unity sets the material from materialForRendering, after any material modifiers, and
            // also passes mainTexture to the canvas renderer. This stub sets only the raw
            // material, so modifiers and the texture never reach the renderer.
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(material, 0);
        }

        protected virtual void UpdateGeometry()
        {
            // Every graphic fills the one shared VertexHelper. Unlike Unity, which copies the
            // result into a mesh and hands it to CanvasRenderer.SetMesh, this stub leaves the
            // built vertices in that helper and never passes them on.
            var vh = s_VertexHelper;
            var r = rectTransform.rect;
            vh.Clear();
            if (r.width >= 0 && r.height >= 0) OnPopulateMesh(vh);
            foreach (var c in GetComponents<Component>())
            {
                if (c is IMeshModifier m) m.ModifyMesh(vh);
            }
        }

        /// <summary>One quad over the pixel-adjusted rect in the graphic's color.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            var v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(v.x, v.y), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(v.x, v.w), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(v.z, v.w), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(v.z, v.y), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            if (m_CanvasRenderer) m_CanvasRenderer.Clear();
            base.OnDisable();
        }


        /// <summary>Unity's test: the graphic and every ICanvasRaycastFilter above it (canvas groups, masks) accept the point.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false, continueTraversal = true;
            for (var t = transform; t != null; t = continueTraversal ? t.parent : null)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Canvas cv && cv.overrideSorting) continueTraversal = false;
                    if (!(c is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (c is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups) { ignoreParentGroups = true; valid = filter.IsRaycastLocationValid(sp, eventCamera); }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
            }
            return true;
        }

        public Vector2 PixelAdjustPoint(Vector2 point)
        {
            var c = canvas;
            if (!c || c.renderMode == RenderMode.WorldSpace || c.scaleFactor == 0f || !c.pixelPerfect) return point;
            return RectTransformUtility.PixelAdjustPoint(point, transform, c);
        }

        public Rect GetPixelAdjustedRect()
        {
            var c = canvas;
            if (!c || c.renderMode == RenderMode.WorldSpace || c.scaleFactor == 0f || !c.pixelPerfect) return rectTransform.rect;
            return RectTransformUtility.PixelAdjustRect(rectTransform, c);
        }

        /// <summary>Tweens the canvas renderer's colour (not the graphic's) to the target, keeping its alpha unless useAlpha.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            var from = canvasRenderer.GetColor();
            var to = targetColor;
            if (!useAlpha) to.a = from.a;
            canvasRenderer.Fade(from, to, duration, ignoreTimeScale);
        }

    }

    public abstract partial class MaskableGraphic : Graphic, IClippable
    {

        /// <summary>Culled when the clip rect is valid and the graphic's canvas rect lies wholly outside it.</summary>
        public virtual void Cull(Rect clipRect, bool validRect)
        {
            var c = canvas;
            bool cull = false;
            if (validRect && c)
            {
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                var inverse = c.transform.worldToLocalMatrix;
                var min = new Vector2(float.MaxValue, float.MaxValue);
                var max = -min;
                foreach (var w in corners)
                {
                    Vector2 p = inverse.MultiplyPoint(w);
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
                cull = !clipRect.Overlaps(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
            }
            else cull = !validRect;
            if (canvasRenderer.cull == cull) return;
            canvasRenderer.cull = cull;
            if (!cull) SetVerticesDirty();
        }

        public virtual void SetClipRect(Rect clipRect, bool validRect)
        {
            if (validRect) canvasRenderer.EnableRectClipping(clipRect);
            else canvasRenderer.DisableRectClipping();
        }
    }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    /// <summary>The mesh a graphic builds: vertex streams and a triangle list.</summary>
    public partial class VertexHelper
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0 = new List<Vector4>(), m_Uv1 = new List<Vector4>(), m_Uv2 = new List<Vector4>(), m_Uv3 = new List<Vector4>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<Vector4> m_Tangents = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Uv1.Clear(); m_Uv2.Clear(); m_Uv3.Clear();
            m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i]; vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0[i]; vertex.uv1 = m_Uv1[i]; vertex.uv2 = m_Uv2[i]; vertex.uv3 = m_Uv3[i];
            vertex.normal = m_Normals[i]; vertex.tangent = m_Tangents[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Positions[i] = vertex.position; m_Colors[i] = vertex.color;
            m_Uv0[i] = vertex.uv0; m_Uv1[i] = vertex.uv1; m_Uv2[i] = vertex.uv2; m_Uv3[i] = vertex.uv3;
            m_Normals[i] = vertex.normal; m_Tangents[i] = vertex.tangent;
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            AddVert(v);
        }

        public void AddVert(UIVertex v)
        {
            m_Positions.Add(v.position); m_Colors.Add(v.color);
            m_Uv0.Add(v.uv0); m_Uv1.Add(v.uv1); m_Uv2.Add(v.uv2); m_Uv3.Add(v.uv3);
            m_Normals.Add(v.normal); m_Tangents.Add(v.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            foreach (var v in verts) AddVert(v);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }

        /// <summary>The mesh as a triangle stream: three vertices a triangle.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            var v = new UIVertex();
            foreach (var i in m_Indices) { PopulateUIVertex(ref v, i); stream.Add(v); }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        private Graphic m_Graphic;
        protected Graphic graphic => m_Graphic ? m_Graphic : (m_Graphic = GetComponent<Graphic>());

        protected override void OnEnable() { base.OnEnable(); if (graphic) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic) graphic.SetVerticesDirty(); base.OnDisable(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    /// <summary>Draws the graphic's mesh again behind it, offset and in the effect color.</summary>
    public partial class Shadow : BaseMeshEffect
    {
        private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        private bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic) graphic.SetVerticesDirty(); } }
        /// <summary>
        /// Unlike Unity, which clamps each axis of the distance to ±600 and skips an unchanged
        /// value, this setter stores any value and always marks the graphic dirty.
        /// </summary>
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic) graphic.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic) graphic.SetVerticesDirty(); } }

        protected void ApplyShadowZeroAlloc(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; ++i)
            {
                var vt = verts[i];
                verts.Add(vt);
                var v = vt.position;
                v.x += x;
                v.y += y;
                vt.position = v;
                var newColor = color;
                if (m_UseGraphicAlpha) newColor.a = (byte)(newColor.a * verts[i].color.a / 255);
                vt.color = newColor;
                verts[i] = vt;
            }
        }

        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y) => ApplyShadowZeroAlloc(verts, color, start, end, x, y);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var output = new List<UIVertex>();
            vh.GetUIVertexStream(output);
            ApplyShadow(output, effectColor, 0, output.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }

    /// <summary>Four shadows, one at each diagonal offset.</summary>
    public partial class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int count = verts.Count;
            int start = 0, end = count;
            ApplyShadowZeroAlloc(verts, effectColor, start, end, effectDistance.x, effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, end, effectDistance.x, -effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, end, -effectDistance.x, effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, end, -effectDistance.x, -effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
