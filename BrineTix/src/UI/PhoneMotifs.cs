/*
 * Two decorative elements for the phone's series row, each drawn with the vector painter in a
 * generateVisualContent callback rather than from images. SeriesMark picks one of three drawings
 * from the Kind it was built with. SeriesArrow always draws the same arrow. Both size their
 * drawing from contentRect when they paint, and draw nothing while that rect is too small. Neither
 * takes pointer events, so touches reach whatever lies beneath them.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// A series cell's mark on the phone, drawn in a painter pass: a green check for a win, a red
    /// cross for a loss, a plain grey ring for a round still ahead.
    /// </summary>
    public sealed class SeriesMark : VisualElement
    {
        /// <summary>
        /// Draw's switch handles only Win and Loss by name, so Ahead and any other value cast to
        /// Kind get the grey ring.
        /// </summary>
        public enum Kind { Win, Loss, Ahead }

        /// <summary>
        /// This is readonly, so a cell whose result changes needs a new SeriesMark.
        /// </summary>
        readonly Kind kind;

        public SeriesMark(Kind kind)
        {
            this.kind = kind;
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-series-mark");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var size = Mathf.Min(contentRect.width, contentRect.height);
            // The mark sits in a centred square of the shorter side. For example, a 30x20 content
            // rect gives size 20 and origin (5, 0). Below 4 px nothing is drawn.
            if (size < 4f) return;
            var painter = ctx.painter2D;
            var origin = new Vector2((contentRect.width - size) * 0.5f, (contentRect.height - size) * 0.5f);
            // V maps unit coordinates inside that square to element space. With size 20 and origin
            // (5, 0), V(0.16, 0.52) gives (8.2, 10.4).
            Vector2 V(float x, float y) => origin + new Vector2(x * size, y * size);
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            switch (kind)
            {
                case Kind.Win:
                {
                    var green = PhoneChestPaint.Rgb(86, 214, 96);
                    PhoneChestPaint.RadialDisc(painter, V(0.5f, 0.52f), size * 0.5f, PhoneChestPaint.Alpha(green, 0.22f));
                    // The check path is stroked twice: first a dark stroke 20% of size wide, then
                    // a green one 14% wide over it. This leaves a dark edge 3% of size wide on
                    // each side of the green.
                    painter.strokeColor = PhoneChestPaint.Rgb(30, 90, 36);
                    painter.lineWidth = size * 0.20f;
                    painter.BeginPath();
                    painter.MoveTo(V(0.16f, 0.52f));
                    painter.LineTo(V(0.40f, 0.76f));
                    painter.LineTo(V(0.86f, 0.24f));
                    painter.Stroke();
                    painter.strokeColor = green;
                    painter.lineWidth = size * 0.14f;
                    painter.BeginPath();
                    painter.MoveTo(V(0.16f, 0.52f));
                    painter.LineTo(V(0.40f, 0.76f));
                    painter.LineTo(V(0.86f, 0.24f));
                    painter.Stroke();
                    break;
                }
                case Kind.Loss:
                {
                    var red = PhoneChestPaint.Rgb(236, 96, 82);
                    PhoneChestPaint.RadialDisc(painter, V(0.5f, 0.5f), size * 0.48f, PhoneChestPaint.Alpha(red, 0.18f));
                    painter.strokeColor = red;
                    painter.lineWidth = size * 0.13f;
                    // Each diagonal of the cross gets its own path and Stroke, so the two strokes
                    // are separate lines with no join where they cross.
                    painter.BeginPath();
                    painter.MoveTo(V(0.22f, 0.22f));
                    painter.LineTo(V(0.78f, 0.78f));
                    painter.Stroke();
                    painter.BeginPath();
                    painter.MoveTo(V(0.78f, 0.22f));
                    painter.LineTo(V(0.22f, 0.78f));
                    painter.Stroke();
                    break;
                }
                default:
                    painter.strokeColor = PhoneChestPaint.Rgb(150, 160, 172);
                    painter.lineWidth = size * 0.09f;
                    painter.BeginPath();
                    // The round still ahead is only an outline: a full-circle arc of radius 0.36
                    // of the square, stroked at 9% of size, with no fill.
                    painter.Arc(V(0.5f, 0.5f), size * 0.36f, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Stroke();
                    break;
            }
        }
    }

    /// <summary>
    /// The phone's gold arrow between two series cells, drawn as a painter pass: a shaft with an
    /// open head pointing right.
    /// </summary>
    public sealed class SeriesArrow : VisualElement
    {
        public SeriesArrow()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-series-arrow");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var width = contentRect.width;
            var height = contentRect.height;
            // Below 6 px on either side nothing is drawn.
            if (width < 6f || height < 6f) return;
            var painter = ctx.painter2D;
            var mid = height * 0.5f;
            // The head length is the smaller of 32% of the height and 30% of the width. A 40x20
            // rect gives min(6.4, 12) = 6.4.
            var head = Mathf.Min(height * 0.32f, width * 0.30f);
            painter.strokeColor = PhoneChestPaint.Rgb(236, 196, 112);
            // The line width is a fixed 3 px and does not scale with the element, unlike
            // SeriesMark's strokes.
            painter.lineWidth = 3f;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(new Vector2(width * 0.12f, mid));
            painter.LineTo(new Vector2(width * 0.88f, mid));
            painter.Stroke();
            painter.BeginPath();
            // Both head strokes end at the shaft tip at 88% of the width. They move back and out
            // by the same amount on each axis, so each stroke meets the shaft at 45 degrees.
            painter.MoveTo(new Vector2(width * 0.88f - head, mid - head));
            painter.LineTo(new Vector2(width * 0.88f, mid));
            painter.LineTo(new Vector2(width * 0.88f - head, mid + head));
            painter.Stroke();
        }
    }
}
