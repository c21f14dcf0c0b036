/*
 * Draws one of five named icons with the vector painter in the element's resolved text colour.
 * Setting symbol stores the name and requests a repaint. Draw then picks a branch by exact string
 * match, and any other name draws nothing. Shapes are authored on a 24-unit grid and mapped by V
 * into the largest centred square of the content rect.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>A small vector icon for the chat controls, drawn in the element's text colour
    /// on a 24-unit grid: "send", "smile", "more", "chat" or "clock".</summary>
    [UxmlElement]
    public partial class ChatGlyph : VisualElement
    {
        /// <summary>
        /// No validation: an unknown name is stored and simply renders blank.
        /// </summary>
        [UxmlAttribute]
        public string symbol
        {
            get => selected;
            set { selected = value; MarkDirtyRepaint(); }
        }

        string selected = "send";

        public ChatGlyph()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            // Below one pixel nothing is drawn.
            float size = Mathf.Min(contentRect.width, contentRect.height);
            if (size < 1f) return;
            var p = ctx.painter2D;
            float s = size / 24f;

            // Maps grid units into the centred square; a 48×32 rect gives size 32 and s ≈ 1.33,
            // and V adds 8 to every x.
            Vector2 V(float x, float y) => new Vector2(
                (contentRect.width - size) * 0.5f + x * s,
                (contentRect.height - size) * 0.5f + y * s);

            // Fills a circle with the current fillColor; the radius is in grid units.
            void Dot(float x, float y, float r)
            {
                p.BeginPath();
                p.Arc(V(x, y), r * s, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Fill(FillRule.NonZero);
            }

            p.strokeColor = resolvedStyle.color;
            p.fillColor = resolvedStyle.color;
            // Line width is in grid units, so strokes thicken with the icon.
            p.lineWidth = 1.7f * s;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            switch (selected)
            {
                case "send":
                    p.BeginPath();
                    p.MoveTo(V(2.5f, 3.5f));
                    p.LineTo(V(22f, 12f));
                    p.LineTo(V(2.5f, 20.5f));
                    // The fourth point at (6, 12) cuts a notch into the back of the arrow.
                    p.LineTo(V(6f, 12f));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                    break;
                case "smile":
                    p.BeginPath();
                    p.Arc(V(12f, 12f), 9.5f * s, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                    Dot(8.7f, 9.5f, 1.3f);
                    Dot(15.3f, 9.5f, 1.3f);
                    p.BeginPath();
                    // With y downward, 20 to 160 degrees clockwise runs through the bottom,
                    // forming the smile.
                    p.Arc(V(12f, 12.5f), 5f * s, Angle.Degrees(20f), Angle.Degrees(160f), ArcDirection.Clockwise);
                    p.Stroke();
                    break;
                case "more":
                    Dot(5f, 12f, 2f);
                    Dot(12f, 12f, 2f);
                    Dot(19f, 12f, 2f);
                    break;
                case "chat":
                    p.BeginPath();
                    p.MoveTo(V(3f, 4f));
                    p.LineTo(V(21f, 4f));
                    p.LineTo(V(21f, 16f));
                    p.LineTo(V(10f, 16f));
                    p.LineTo(V(5f, 21f));
                    p.LineTo(V(6f, 16f));
                    p.LineTo(V(3f, 16f));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                    // The bubble's dots use a fixed dark colour instead of the text colour, after
                    // which the text colour is restored.
                    p.fillColor = new Color(0.03f, 0.06f, 0.11f, 1f);
                    Dot(8f, 10f, 1.3f);
                    Dot(12f, 10f, 1.3f);
                    Dot(16f, 10f, 1.3f);
                    p.fillColor = resolvedStyle.color;
                    break;
                case "clock":
                    // Not reset afterwards; the next Draw sets lineWidth again before any branch.
                    p.lineWidth = 2f * s;
                    p.BeginPath();
                    p.Arc(V(12f, 12f), 9f * s, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(V(12f, 6.5f));
                    p.LineTo(V(12f, 12f));
                    p.LineTo(V(16f, 14.5f));
                    p.Stroke();
                    break;
            }
        }
    }
}
