/*
 * Paints a decorative frame entirely with Painter2D, redrawn from contentRect on each repaint.
 * Draw strokes two nested outlines whose corners are cut at 45 degrees, then adds a crest centred
 * on the top line and a small diamond on the bottom line. Border, Crest and Diamond each build and
 * finish their own path, setting stroke or fill state just before use. Frames under 160 pixels in
 * either dimension get no drawing at all.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// The presentation window's inner frame: a gold beveled border with a small cut
    /// at each corner. Corners are painted by code. Ignores input, so clicks pass
    /// through to what lies beneath.
    /// </summary>
    [UxmlElement]
    public partial class SeasonFrame : VisualElement
    {
        static readonly Color Gold = new(0.89f, 0.74f, 0.44f, 0.95f);
        static readonly Color Deep = new(0.50f, 0.36f, 0.16f, 0.90f);
        static readonly Color Core = new(0.04f, 0.08f, 0.13f, 1.00f);

        public SeasonFrame()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            if (w < 160 || h < 160)
                return;

            var p = ctx.painter2D;
            p.lineJoin = LineJoin.Miter;

            // A gold outline at inset 2 and a darker one at inset 8 share the same 14 cut, so
            // their corner diagonals run parallel.
            Border(p, 2f, 14f, Gold, 1.6f, w, h);
            Border(p, 8f, 14f, Deep, 1.0f, w, h);

            // The top crest sits on the outer line's y of 2 with radius 14 and scroll arms. The
            // bottom one is a plain diamond of radius 6 at h minus 2.
            Crest(p, w / 2f, 2f, 14f, scrolls: true);
            Crest(p, w / 2f, h - 2f, 6f, scrolls: false);
        }

        static void Border(Painter2D p, float inset, float cut, Color color, float width, float w, float h)
        {
            // The path starts just past the top-left cut and goes clockwise. Each corner is
            // replaced by a diagonal spanning cut pixels on both axes, and ClosePath draws the
            // final top-left diagonal.
            float l = inset, t = inset, r = w - inset, b = h - inset;
            p.strokeColor = color;
            p.lineWidth = width;
            p.BeginPath();
            p.MoveTo(new Vector2(l + cut, t));
            p.LineTo(new Vector2(r - cut, t));
            p.LineTo(new Vector2(r, t + cut));
            p.LineTo(new Vector2(r, b - cut));
            p.LineTo(new Vector2(r - cut, b));
            p.LineTo(new Vector2(l + cut, b));
            p.LineTo(new Vector2(l, b - cut));
            p.LineTo(new Vector2(l, t + cut));
            p.ClosePath();
            p.Stroke();
        }

        /// <summary>
        /// The top device: two scroll arms and a diamond rune. The scrolls point
        /// outward from the diamond — the bottom border uses the rune alone.
        /// </summary>
        static void Crest(Painter2D p, float cx, float y, float size, bool scrolls)
        {
            if (scrolls)
            {
                p.strokeColor = Gold;
                p.lineWidth = 1.4f;
                p.BeginPath();
                // side takes the values -1 and 1, mirroring each arm to the left and right of
                // centre.
                for (int side = -1; side <= 1; side += 2)
                {
                    // The long arm starts 2 pixels outside the diamond's side tip and ends 66
                    // pixels from centre. The second curve is a short curl hanging below it,
                    // between 44 and 36 from centre.
                    p.MoveTo(new Vector2(cx + side * (size + 2f), y + 3f));
                    p.BezierCurveTo(
                        new Vector2(cx + side * 30f, y + 16f),
                        new Vector2(cx + side * 52f, y + 14f),
                        new Vector2(cx + side * 66f, y + 5f));
                    p.MoveTo(new Vector2(cx + side * 44f, y + 12f));
                    p.BezierCurveTo(
                        new Vector2(cx + side * 48f, y + 20f),
                        new Vector2(cx + side * 40f, y + 24f),
                        new Vector2(cx + side * 36f, y + 19f));
                }

                p.Stroke();
            }

            // The diamonds are drawn after the arms, so they sit on top. The outer one is filled
            // dark with a gold edge; the inner one, at 45% of the size (6.3 for size 14), is solid
            // gold.
            Diamond(p, new Vector2(cx, y), size, Core, Gold);
            Diamond(p, new Vector2(cx, y), size * 0.45f, Gold, Gold);
        }

        static void Diamond(Painter2D p, Vector2 c, float r, Color fill, Color stroke)
        {
            // r is the distance from the centre to each vertex. Filling before stroking keeps the
            // outline from being covered by the fill.
            p.fillColor = fill;
            p.strokeColor = stroke;
            p.lineWidth = 1.6f;
            p.BeginPath();
            p.MoveTo(c + new Vector2(0, -r));
            p.LineTo(c + new Vector2(r, 0));
            p.LineTo(c + new Vector2(0, r));
            p.LineTo(c + new Vector2(-r, 0));
            p.ClosePath();
            p.Fill();
            p.Stroke();
        }
    }
}
