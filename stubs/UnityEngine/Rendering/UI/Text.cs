// Stand-in for Unity's legacy text: UnityEngine.UI.Text (com.unity.ugui), and in UnityEngine the Font members,
// TextGenerator, TextGenerationSettings, CharacterInfo and TextMesh. No font is rasterised: a glyph's advance
// is estimated from the font size (wide for CJK, narrow for spaces), and each character has its own cell in
// a virtual atlas, so sizes, line breaks, best fit and glyph quads follow from the text and the settings.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public partial struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
        public int glyphWidth, glyphHeight, bearing, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopRight, uvTopLeft;
    }

    public partial class Font
    {
        private Material m_Material;
        public Material material { get => m_Material ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; set => m_Material = value; }
        /// <summary>
        /// Every font counts as dynamic, with a size of 16 and a line height of 18, whatever the
        /// asset; Unity reads these from the font itself.
        /// </summary>
        public bool dynamic => true;
        public int fontSize => 16;
        public int lineHeight => 18;

        /// <summary>
        /// Every character counts as present here; Unity gives false for characters the font lacks.
        /// </summary>
        public bool HasCharacter(char c) => true;

        /// <summary>A glyph of the estimate: its advance and its own cell in a virtual 256x256 atlas.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            // This always succeeds with estimated metrics, whereas Unity gives false for a
            // character not yet put into the font texture, for example through
            // RequestCharactersInTexture.
            if (size <= 0) size = fontSize;
            int adv = Mathf.RoundToInt(TextGenerator.Advance(ch, size));
            float cell = 1f / 256f, u = (ch % 256) * cell, v = (ch / 256 % 256) * cell;
            info = new CharacterInfo
            {
                index = ch, size = size, style = style, advance = adv, glyphWidth = adv, glyphHeight = size,
                minX = 0, maxX = adv, minY = -size / 5, maxY = size - size / 5,
                uvBottomLeft = new Vector2(u, v), uvBottomRight = new Vector2(u + cell, v),
                uvTopRight = new Vector2(u + cell, v + cell), uvTopLeft = new Vector2(u, v + cell),
            };
            return true;
        }
    }

    public partial struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    /// <summary>Lays text out in lines with the estimated advances and emits four vertices for each visible glyph.</summary>
    public sealed partial class TextGenerator
    {
        /// <summary>
        /// Matching tags are stripped, not applied: bold, italic, colour and size change nothing in
        /// the output, and a quad tag yields no image quad as it does in Unity.
        /// </summary>
        static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        public IList<UIVertex> verts => m_Verts;
        public Rect rectExtents { get; private set; }
        public int fontSizeUsedForBestFit { get; private set; }

        internal static float Advance(char c, float px)
        {
            if (c == ' ' || c == '\t') return px * 0.28f;
            if (c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60))) return px;
            return px * 0.55f;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            Populate(str, settings);
            return rectExtents.width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            Populate(str, settings);
            return rectExtents.height;
        }

        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context)
        {
            bool ok = Populate(str, settings);
            if (!ok) Debug.LogError("TextGenerator: no font to generate text with " + (context ? context.name : ""));
            return ok;
        }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            rectExtents = default;
            fontSizeUsedForBestFit = settings.fontSize;
            if (settings.font == null) return false;
            string plain = settings.richText ? RichTag.Replace(str ?? "", "") : (str ?? "");
            float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            int size = settings.fontSize;
            List<string> lines;
            if (settings.resizeTextForBestFit)
            {
                size = Mathf.Max(1, settings.resizeTextMinSize);
                for (int s = settings.resizeTextMaxSize; s >= settings.resizeTextMinSize && s >= 1; s--)
                {
                    var trial = Lines(plain, s * scale, settings);
                    if (Height(trial.Count, s * scale, settings.lineSpacing) <= settings.generationExtents.y * scale + 0.5f
                        && (settings.horizontalOverflow == HorizontalWrapMode.Wrap || Widest(trial, s * scale) <= settings.generationExtents.x * scale + 0.5f))
                    {
                        size = s;
                        break;
                    }
                }
                fontSizeUsedForBestFit = size;
            }
            float px = size * scale;
            lines = Lines(plain, px, settings);
            // The line height is estimated from the pixel size rather than read from the font:
            // size 14 at scale 1 with spacing 1 gives 14 × 1.15 = 16.1 per line.
            float lineHeight = px * 1.15f * settings.lineSpacing;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && settings.generationExtents.y > 0f)
            {
                int fit = Mathf.Max(0, Mathf.FloorToInt((settings.generationExtents.y * scale - px * 1.15f) / Mathf.Max(0.01f, lineHeight)) + 1);
                if (lines.Count > fit) lines.RemoveRange(fit, lines.Count - fit);
            }
            float width = Widest(lines, px), height = Height(lines.Count, px, settings.lineSpacing);
            float W = settings.generationExtents.x * scale, H = settings.generationExtents.y * scale;
            int anchor = (int)settings.textAnchor;
            float hAlign = (anchor % 3) * 0.5f, vAlign = (anchor / 3) * 0.5f;
            float left = -settings.pivot.x * W, top = (1f - settings.pivot.y) * H - (H - height) * vAlign;
            rectExtents = new Rect(left + (W - width) * hAlign, top - height, width, height);
            Color32 color = settings.color;
            for (int l = 0; l < lines.Count; l++)
            {
                float y = top - l * lineHeight;
                float x = left + (W - LineWidth(lines[l], px)) * hAlign;
                foreach (char c in lines[l])
                {
                    float adv = Advance(c, px);
                    if (!char.IsWhiteSpace(c))
                    {
                        settings.font.GetCharacterInfo(c, out var info, Mathf.RoundToInt(px), settings.fontStyle);
                        float bottom = y - px * 1.15f;
                        m_Verts.Add(Vertex(x, y, color, info.uvTopLeft));
                        m_Verts.Add(Vertex(x + adv, y, color, info.uvTopRight));
                        m_Verts.Add(Vertex(x + adv, bottom, color, info.uvBottomRight));
                        m_Verts.Add(Vertex(x, bottom, color, info.uvBottomLeft));
                    }
                    x += adv;
                }
            }
            return true;
        }

        static UIVertex Vertex(float x, float y, Color32 color, Vector2 uv)
        {
            var v = UIVertex.simpleVert;
            v.position = new Vector3(x, y, 0f);
            v.color = color;
            v.uv0 = new Vector4(uv.x, uv.y, 0f, 0f);
            return v;
        }

        static float LineWidth(string line, float px)
        {
            float w = 0f;
            foreach (char c in line) w += Advance(c, px);
            return w;
        }

        static float Widest(List<string> lines, float px)
        {
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, LineWidth(l.TrimEnd(), px));
            return w;
        }

        static float Height(int lines, float px, float spacing) => lines == 0 ? 0f : px * 1.15f * (1f + (lines - 1) * spacing);

        /// <summary>Splits at line feeds, then wraps at spaces (or anywhere in a word too long for a line) when wrapping.</summary>
        static List<string> Lines(string text, float px, TextGenerationSettings settings)
        {
            var result = new List<string>();
            float max = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * Mathf.Max(settings.scaleFactor, 0.0001f) : float.MaxValue;
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                if (max == float.MaxValue || LineWidth(paragraph, px) <= max) { result.Add(paragraph); continue; }
                var line = new StringBuilder();
                float width = 0f;
                int lastSpace = -1;
                foreach (char c in paragraph)
                {
                    float adv = Advance(c, px);
                    if (width + adv > max && line.Length > 0 && !char.IsWhiteSpace(c))
                    {
                        if (lastSpace >= 0)
                        {
                            result.Add(line.ToString(0, lastSpace));
                            line.Remove(0, lastSpace + 1);
                        }
                        else
                        {
                            result.Add(line.ToString());
                            line.Clear();
                        }
                        width = LineWidth(line.ToString(), px);
                        lastSpace = -1;
                    }
                    if (c == ' ') lastSpace = line.Length;
                    line.Append(c);
                    width += adv;
                }
                result.Add(line.ToString());
            }
            return result;
        }
    }

    /// <summary>3D text: kept values only. As in Unity, it comes with the MeshRenderer that draws it.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public partial class Text : MaskableGraphic, ILayoutElement
    {
        private Font m_Font;
        private int m_FontSize = 14, m_MinSize = 10, m_MaxSize = 40;
        private FontStyle m_FontStyle;
        private bool m_BestFit, m_RichText = true;
        private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        private float m_LineSpacing = 1f;
        [SerializeField] protected string m_Text = "";
        protected bool m_DisableFontTextureRebuiltCallback;
        private TextGenerator m_TextCache, m_TextCacheForLayout;

        public TextGenerator cachedTextGenerator => m_TextCache ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ??= new TextGenerator();
        public override Texture mainTexture => font && font.material && font.material.mainTexture ? font.material.mainTexture : base.mainTexture;

        /// <summary>
        /// Unity's Text marks its layout dirty as well as its vertices when these values change;
        /// here only the vertices are, so layout groups and content size fitters are not told of
        /// new text or sizes.
        /// </summary>
        private void Changed() => SetVerticesDirty();
        /// <summary>
        /// Unlike Unity, the text is not registered for font texture rebuilds, so nothing re-meshes
        /// it when the font atlas changes.
        /// </summary>
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public virtual string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; Changed(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; Changed(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { if (m_FontStyle == value) return; m_FontStyle = value; Changed(); } }
        public bool supportRichText { get => m_RichText; set { if (m_RichText == value) return; m_RichText = value; Changed(); } }
        public bool resizeTextForBestFit { get => m_BestFit; set { if (m_BestFit == value) return; m_BestFit = value; Changed(); } }
        public int resizeTextMinSize { get => m_MinSize; set { if (m_MinSize == value) return; m_MinSize = value; Changed(); } }
        public int resizeTextMaxSize { get => m_MaxSize; set { if (m_MaxSize == value) return; m_MaxSize = value; Changed(); } }
        public TextAnchor alignment { get => m_Alignment; set { if (m_Alignment == value) return; m_Alignment = value; Changed(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { if (m_HorizontalOverflow == value) return; m_HorizontalOverflow = value; Changed(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { if (m_VerticalOverflow == value) return; m_VerticalOverflow = value; Changed(); } }
        public float lineSpacing { get => m_LineSpacing; set { if (m_LineSpacing == value) return; m_LineSpacing = value; Changed(); } }

        /// <summary>Dynamic fonts render at the canvas scale factor.</summary>
        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                if (!c) return 1f;
                if (!font || font.dynamic) return c.scaleFactor;
                return m_FontSize <= 0 || font.fontSize <= 0 ? 1f : font.fontSize / (float)m_FontSize;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents,
                fontSize = m_FontSize,
                resizeTextMinSize = m_MinSize,
                resizeTextMaxSize = m_MaxSize,
                textAnchor = m_Alignment,
                scaleFactor = pixelsPerUnit,
                color = color,
                font = font,
                pivot = rectTransform.pivot,
                richText = m_RichText,
                lineSpacing = m_LineSpacing,
                fontStyle = m_FontStyle,
                resizeTextForBestFit = m_BestFit,
                horizontalOverflow = m_HorizontalOverflow,
                verticalOverflow = m_VerticalOverflow,
            };
        }

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            if (font == null) return;
            m_DisableFontTextureRebuiltCallback = true;
            var settings = GetGenerationSettings(rectTransform.rect.size);
            cachedTextGenerator.PopulateWithErrors(text, settings, gameObject);
            var verts = cachedTextGenerator.verts;
            float unitsPerPixel = 1f / pixelsPerUnit;
            toFill.Clear();
            if (verts.Count > 0)
            {
                var first = new Vector2(verts[0].position.x, verts[0].position.y) * unitsPerPixel;
                var offset = PixelAdjustPoint(first) - first;
                var quad = new UIVertex[4];
                for (int i = 0; i < verts.Count; i++)
                {
                    int q = i & 3;
                    quad[q] = verts[i];
                    quad[q].position *= unitsPerPixel;
                    quad[q].position.x += offset.x;
                    quad[q].position.y += offset.y;
                    if (q == 3) toFill.AddUIVertexQuad(quad);
                }
            }
            m_DisableFontTextureRebuiltCallback = false;
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0f))) / pixelsPerUnit;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }
}
