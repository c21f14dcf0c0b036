/*
 * A UGUI Text that, for CJK locales, lays out and draws a copy of its text with line-break
 * opportunities inserted, while other locales use the text unchanged. DisplayText produces that
 * copy, and both the layout sizes and OnPopulateMesh read it. When best fit is on and the copy
 * differs from the text, FitSize picks the font size itself. Both steps cache their last inputs
 * and result in the fields at the end.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix.Localization
{
    /// <summary>Локализованный Text с разрывами переноса для CJK-языков.</summary>
    public class RiftUGUIText : Text
    {
        /// <summary>Реально показанная строка.</summary>
        public string DisplayText {
            // The string is rebuilt only when the text, locale or rich-text flag changed since the
            // last call, so layout and mesh passes reuse one result.
            get {
                string source = text;
                string locale = RiftText.LocaleCode;
                if (source == this.source && locale == shownLocale && supportRichText == shownRich)
                    return shown;
                this.source = source;
                shownLocale = locale;
                shownRich = supportRichText;
                shown = RiftCjkText.IsCjkLocale(locale)
                    ? RiftCjkText.BreakOpportunities(source, supportRichText)
                    : source;
                return shown;
            }
        }

        /// <summary>
        /// Measuring DisplayText rather than text makes layout account for the inserted breaks;
        /// dividing by pixelsPerUnit turns generator pixels into units.
        /// </summary>
        public override float preferredWidth => cachedTextGeneratorForLayout
            .GetPreferredWidth(DisplayText, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        public override float preferredHeight => cachedTextGeneratorForLayout
            .GetPreferredHeight(DisplayText,
                GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0))) / pixelsPerUnit;

        int FitSize(string value, Vector2 frame, TextGenerationSettings settings, out bool fitted)
        {
            float scale = pixelsPerUnit;
            fitted = fitFits;
            // On a cache hit, fitted keeps the previous outcome, since it was set from fitFits
            // above.
            if (value == fitShown && frame == fitFrame && resizeTextMinSize == fitMin
                && resizeTextMaxSize == fitMax && font == fitFont && scale == fitScale)
                return fitSize;

            fitShown = value;
            fitFrame = frame;
            fitMin = resizeTextMinSize;
            fitMax = resizeTextMaxSize;
            fitFont = font;
            fitScale = scale;
            if (fitGenerator == null)
                fitGenerator = new TextGenerator();

            // With built-in fitting off and vertical overflow allowed, the preferred height is the
            // full height at each candidate size, compared to the frame with half a unit of slack.
            settings.resizeTextForBestFit = false;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            int size = Mathf.Max(1, resizeTextMaxSize);
            bool fits = false;
            // Sizes are tried from max downward. For example, with max 40 and min 10, if 40 to 33
            // are too tall and 32 fits, 32 is returned. If none fits, the result falls back to the
            // minimum, but never below 1.
            for (; size >= resizeTextMinSize && size >= 1; size--)
            {
                settings.fontSize = size;
                fits = fitGenerator.GetPreferredHeight(value, settings) / scale <= frame.y + 0.5f
                    && (horizontalOverflow != HorizontalWrapMode.Overflow
                        || fitGenerator.GetPreferredWidth(value, settings) / scale <= frame.x + 0.5f);
                if (fits) break;
            }
            fitSize = Mathf.Max(1, fits ? size : resizeTextMinSize);
            fitFits = fitted = fits;
            return fitSize;
        }

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            if (font == null) return;
            m_DisableFontTextureRebuiltCallback = true;
            Vector2 extents = rectTransform.rect.size;
            var settings = GetGenerationSettings(extents);
            var shownText = DisplayText;
            // Own fitting runs only when the displayed string differs from text; otherwise the
            // generator's built-in best fit applies.
            if (resizeTextForBestFit && !ReferenceEquals(shownText, text) && shownText != text)
            {
                settings.fontSize = FitSize(shownText, extents, settings, out bool fitted);
                settings.resizeTextForBestFit = false;
                // When a size fits, overflow stops the generator from cutting off lines at that
                // size.
                if (fitted) settings.verticalOverflow = VerticalWrapMode.Overflow;
            }
            cachedTextGenerator.PopulateWithErrors(shownText, settings, gameObject);

            var verts = cachedTextGenerator.verts;
            float unitsPerPixel = 1 / pixelsPerUnit;
            int count = verts.Count;
            // Empty output clears the mesh and resets the callback flag before returning early.
            if (count <= 0) { toFill.Clear(); m_DisableFontTextureRebuiltCallback = false; return; }

            var first = new Vector2(verts[0].position.x, verts[0].position.y) * unitsPerPixel;
            // One offset snaps the first vertex to the pixel grid and shifts every vertex by it,
            // so glyphs keep their relative positions.
            var origin = PixelAdjustPoint(first) - first;
            toFill.Clear();
            for (int i = 0; i < count; i++)
            {
                // Vertices arrive in groups of four; a quad is added once its fourth vertex is
                // filled.
                int q = i & 3;
                quad[q] = verts[i];
                quad[q].position *= unitsPerPixel;
                quad[q].position.x += origin.x;
                quad[q].position.y += origin.y;
                if (q == 3) toFill.AddUIVertexQuad(quad);
            }
            m_DisableFontTextureRebuiltCallback = false;
        }

        string source, shown, shownLocale;
        bool shownRich;
        string fitShown;
        Vector2 fitFrame;
        int fitMin, fitMax, fitSize;
        Font fitFont;
        float fitScale;
        bool fitFits;
        TextGenerator fitGenerator;
        readonly UIVertex[] quad = new UIVertex[4];
    }
}
