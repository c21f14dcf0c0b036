// Stand-in for Unity's UGUI package (com.unity.ugui), UnityEngine.UI: Image and RawImage with their meshes.

namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        private Sprite m_Sprite;
        private Type m_Type = Type.Simple;
        private bool m_PreserveAspect;
        private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }
        /// <summary>Sprite pixels per canvas unit: the sprite's over the canvas's reference, times the multiplier.</summary>
        public float pixelsPerUnit => (m_Sprite ? m_Sprite.pixelsPerUnit : 100f) / (canvas ? canvas.referencePixelsPerUnit : 100f) * m_PixelsPerUnitMultiplier;
        /// <summary>
        /// With no sprite, this falls back to the base texture alone. Unity's Image instead first
        /// returns the material's main texture when the material has one.
        /// </summary>
        public override Texture mainTexture => m_Sprite ? m_Sprite.texture : base.mainTexture;

        /// <summary>A sliced sprite with a border gives nine quads; otherwise one quad over the rect (fitted to the sprite's aspect when preserveAspect).</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            var s = m_Sprite;
            if (!s) { base.OnPopulateMesh(toFill); return; }
            if (m_Type == Type.Sliced && s.border.sqrMagnitude > 0f) { GenerateSliced(toFill, s); return; }
            // Tiled and Filled sprites fall through to this single stretched quad. Unity instead
            // repeats the sprite for Tiled and draws only the filled part for Filled.
            var r = GetPixelAdjustedRect();
            if (m_PreserveAspect) r = PreserveAspect(r, s.rect.size);
            var uv = s.OuterUV();
            toFill.Clear();
            Quad(toFill, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMax), color, new Vector2(uv.x, uv.y), new Vector2(uv.z, uv.w));
        }

        private Rect PreserveAspect(Rect r, Vector2 size)
        {
            if (size.y <= 0f || r.height <= 0f) return r;
            float spriteRatio = size.x / size.y, rectRatio = r.width / r.height;
            var pivot = rectTransform.pivot;
            if (spriteRatio > rectRatio)
            {
                float old = r.height;
                r.height = r.width / spriteRatio;
                r.y += (old - r.height) * pivot.y;
            }
            else
            {
                float old = r.width;
                r.width = r.height * spriteRatio;
                r.x += (old - r.width) * pivot.x;
            }
            return r;
        }

        /// <summary>Nine quads: the corners keep the sprite's border size, the edges and centre stretch.</summary>
        private void GenerateSliced(VertexHelper toFill, Sprite s)
        {
            var r = GetPixelAdjustedRect();
            var outer = s.OuterUV();
            var border = s.border / pixelsPerUnit;
            var tex = s.texture;
            float tw = tex ? tex.width : s.rect.width, th = tex ? tex.height : s.rect.height;
            var inner = new Vector4(outer.x + s.border.x / tw, outer.y + s.border.y / th, outer.z - s.border.z / tw, outer.w - s.border.w / th);
            float scaleX = border.x + border.z > r.width && border.x + border.z > 0 ? r.width / (border.x + border.z) : 1f;
            float scaleY = border.y + border.w > r.height && border.y + border.w > 0 ? r.height / (border.y + border.w) : 1f;
            float[] xs = { r.xMin, r.xMin + border.x * scaleX, r.xMax - border.z * scaleX, r.xMax };
            float[] ys = { r.yMin, r.yMin + border.y * scaleY, r.yMax - border.w * scaleY, r.yMax };
            float[] us = { outer.x, inner.x, inner.z, outer.z };
            float[] vs = { outer.y, inner.y, inner.w, outer.w };
            toFill.Clear();
            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    Quad(toFill, new Vector2(xs[x], ys[y]), new Vector2(xs[x + 1], ys[y + 1]), color, new Vector2(us[x], vs[y]), new Vector2(us[x + 1], vs[y + 1]));
                }
            }
        }

        internal static void Quad(VertexHelper vh, Vector2 min, Vector2 max, Color32 color, Vector2 uvMin, Vector2 uvMax)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(min.x, min.y, 0f), color, new Vector4(uvMin.x, uvMin.y));
            vh.AddVert(new Vector3(min.x, max.y, 0f), color, new Vector4(uvMin.x, uvMax.y));
            vh.AddVert(new Vector3(max.x, max.y, 0f), color, new Vector4(uvMax.x, uvMax.y));
            vh.AddVert(new Vector3(max.x, min.y, 0f), color, new Vector4(uvMax.x, uvMin.y));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }

    public partial class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture ? m_Texture : (material && material.mainTexture ? material.mainTexture : base.mainTexture);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            Image.Quad(vh, r.min, r.max, color, m_UVRect.min, m_UVRect.max);
        }
    }
}
