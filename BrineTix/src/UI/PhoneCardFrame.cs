using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// A card's frame drawn behind its contents: a notched line around the
    /// card, with an optional strip along the bottom. Repaints at whatever
    /// size the card has, so a size change needs nothing of its own.
    /// </summary>
    public sealed class PhoneCardFrame : VisualElement
    {
        /// <summary>
        /// Read from USS. Any property left unset keeps its default colour.
        /// </summary>
        private static readonly CustomStyleProperty<Color> LineProperty =
            new("--frame-line");
        private static readonly CustomStyleProperty<Color> StripProperty =
            new("--frame-strip");
        private static readonly CustomStyleProperty<Color> FillProperty =
            new("--frame-fill");

        /// <summary>
        /// Pixel sizes: Gap is the inset from the element's edge, and Cut is the length of each
        /// notch along both axes.
        /// </summary>
        private const float Gap = 2f;
        private const float LineWidth = 1.5f;
        private const float Cut = 5f;
        private const float StripHeight = 7f;
        private const float StripGap = 2.5f;
        private const float StripRadius = 3f;

        private bool withStrip;

        public bool strip
        {
            get { return withStrip; }
            set
            {
                // Setting the same value does not repaint.
                if (withStrip == value)
                {
                    return;
                }

                withStrip = value;
                MarkDirtyRepaint();
            }
        }
        private Color line = PhoneChestPaint.Rgb(150, 160, 170);
        private Color stripColor = PhoneChestPaint.Rgb(176, 184, 194);
        private Color fill = PhoneChestPaint.Rgb(8, 24, 38);

        public PhoneCardFrame()
        {
            // The frame never takes pointer input, so presses reach the card's contents.
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-card-frame");
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(evt =>
            {
                if (evt.customStyle.TryGetValue(LineProperty, out Color line))
                {
                    this.line = line;
                }

                if (evt.customStyle.TryGetValue(StripProperty, out Color strip))
                {
                    stripColor = strip;
                }

                if (evt.customStyle.TryGetValue(FillProperty, out Color fill))
                {
                    this.fill = fill;
                }

                MarkDirtyRepaint();
            });
        }

        /// <summary>
        /// Blends toward b but keeps a's alpha. For example, Mix(line, white, 0.3) is 30% lighter
        /// without changing its transparency.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            Color color = Color.Lerp(a, b, t);
            color.a = a.a;
            return color;
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            // Below 20 px in either direction nothing is drawn. The notches, and with the strip
            // its 9.5 px band, need room.
            if (w < 20f || h < 20f)
            {
                return;
            }

            Painter2D p = context.painter2D;
            // Cleared so the first fill uses fillColor, not a gradient.
            p.fillGradient = default;

            // Three quarters of a pixel in rather than on the edge, so the
            // line lands inside the element.
            float x0 = Gap + 0.75f;
            float x1 = w - Gap - 0.75f;
            float y0 = Gap + 0.75f;
            // For h = 100: u = 97.5, y1 = 90.5, and bottom is 90.5 with the strip or 97.25 without
            // it.
            float u = h - StripGap;
            // Where the card's line stops and the strip takes over. Only used
            // when the strip is asked for, because off it the card is one
            // shape and the line runs all the way down.
            float y1 = u - StripHeight;
            float bottom = withStrip ? y1 : h - Gap - 0.75f;

            // The fill, outside the card's shape.
            p.fillColor = fill;
            p.BeginPath();
            p.MoveTo(new Vector2(0f, 0f));
            p.LineTo(new Vector2(w, 0f));
            p.LineTo(new Vector2(w, h));
            p.LineTo(new Vector2(0f, h));
            p.ClosePath();
            Inner(p, x0, y0, x1, bottom);
            // With OddEven, the inner path cancels the rectangle inside it, so only the ring
            // between them is filled.
            p.Fill(FillRule.OddEven);

            p.strokeColor = line;
            p.lineWidth = LineWidth;
            // Miter joins keep the notch corners sharp. Butt caps stop the open ends exactly at
            // bottom.
            p.lineJoin = LineJoin.Miter;
            p.lineCap = LineCap.Butt;

            p.BeginPath();
            if (withStrip)
            {
                // Open at the bottom, so only the top corners are notched.
                p.MoveTo(new Vector2(x0, bottom));
                p.LineTo(new Vector2(x0, y0 + Cut));
                p.LineTo(new Vector2(x0 + Cut, y0));
                p.LineTo(new Vector2(x1 - Cut, y0));
                p.LineTo(new Vector2(x1, y0 + Cut));
                p.LineTo(new Vector2(x1, bottom));
            }
            else
            {
                Inner(p, x0, y0, x1, bottom);
            }

            p.Stroke();

            // The notches drawn again, lighter and thicker.
            p.strokeColor = Mix(line, Color.white, 0.30f);
            // 1.5 × 1.7 = 2.55 px.
            p.lineWidth = LineWidth * 1.7f;
            Notch(p, new Vector2(x0, y0 + Cut), new Vector2(x0 + Cut, y0));
            Notch(p, new Vector2(x1 - Cut, y0), new Vector2(x1, y0 + Cut));

            // Without the strip, all four corners are notched and nothing more is drawn.
            if (!withStrip)
            {
                Notch(p, new Vector2(x1, bottom - Cut), new Vector2(x1 - Cut, bottom));
                Notch(p, new Vector2(x0 + Cut, bottom), new Vector2(x0, bottom - Cut));
                return;
            }

            // The strip, with its own rounded bottom corners.
            float sy0 = u - StripHeight;
            // x0 - 0.75 equals Gap, so the strip spans from Gap to w - Gap, out to the outer edge
            // of the line.
            float sx0 = x0 - 0.75f;
            float sx1 = x1 + 0.75f;
            // The strip starts 0.75 px above where the side lines stop, so they meet without a
            // seam.
            float sy1 = sy0 - 0.75f;
            // Lightest at the top and darkest at the bottom, with the plain strip colour at 65%.
            p.fillGradient = PhoneChestPaint.Vertical(sy1, h - StripGap,
                new[] { 0f, 0.3f, 0.65f, 1f },
                new[]
                {
                    Mix(stripColor, Color.white, 0.50f),
                    Mix(stripColor, Color.white, 0.18f),
                    stripColor,
                    Mix(stripColor, Color.black, 0.38f),
                });

            p.BeginPath();
            StripPath(p, sx0, sy1, sx1, h - StripGap);
            p.Fill(FillRule.NonZero);

            // A highlight across the top of the strip, faded at both ends.
            Gradient glint = PhoneChestPaint.Make(new[] { 0f, 0.5f, 1f },
                new[]
                {
                    new Color(1f, 1f, 1f, 0f),
                    new Color(1f, 1f, 1f, 0.5f),
                    new Color(1f, 1f, 1f, 0f),
                });
            // Clamp holds the transparent end colours beyond sx0 and sx1.
            p.fillGradient = UnityEngine.UIElements.FillGradient.MakeLinearGradient(
                glint, new Vector2(sx0, 0f), new Vector2(sx1, 0f), AddressMode.Clamp);
            p.BeginPath();
            p.MoveTo(new Vector2(sx0, sy1));
            p.LineTo(new Vector2(sx1, sy1));
            p.LineTo(new Vector2(sx1, sy1 + 3.5f));
            p.LineTo(new Vector2(sx0, sy1 + 3.5f));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            // Cleared so the glint does not carry over into later drawing.
            p.fillGradient = default;

            p.strokeColor = Mix(stripColor, Color.white, 0.70f);
            p.lineWidth = 1f;
            p.BeginPath();
            // The 1 px line sits half a pixel down, so it fills one whole pixel row. It is inset 1
            // px at each end.
            p.MoveTo(new Vector2(sx0 + 1f, sy1 + 0.5f));
            p.LineTo(new Vector2(sx1 - 1f, sy1 + 0.5f));
            p.Stroke();
        }

        /// <summary>
        /// The card's own shape, notched at the corners. Used for the fill's
        /// path and for the card's stroke when there is no strip under it.
        /// </summary>
        private void Inner(Painter2D p, float x0, float y0, float x1, float y1)
        {
            p.MoveTo(new Vector2(x0, y0 + Cut));
            p.LineTo(new Vector2(x0 + Cut, y0));
            p.LineTo(new Vector2(x1 - Cut, y0));
            p.LineTo(new Vector2(x1, y0 + Cut));
            // With the strip there, the bottom corners stay square where the
            // card's shape meets it.
            if (withStrip)
            {
                p.LineTo(new Vector2(x1, y1));
                p.LineTo(new Vector2(x0, y1));
            }
            else
            {
                p.LineTo(new Vector2(x1, y1 - Cut));
                p.LineTo(new Vector2(x1 - Cut, y1));
                p.LineTo(new Vector2(x0 + Cut, y1));
                p.LineTo(new Vector2(x0, y1 - Cut));
            }
            p.ClosePath();
        }

        private static void Notch(Painter2D p, Vector2 a, Vector2 b)
        {
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        private static void StripPath(Painter2D p, float x0, float y0, float x1, float y1)
        {
            // The radius is capped at half the strip's height. The strip is normally 7.75 px tall,
            // so the cap is 3.875 and r stays 3.
            float r = Mathf.Min(StripRadius, (y1 - y0) * 0.5f);
            p.MoveTo(new Vector2(x0, y0));
            p.LineTo(new Vector2(x1, y0));
            p.LineTo(new Vector2(x1, y1 - r));
            p.ArcTo(new Vector2(x1, y1), new Vector2(x1 - r, y1), r);
            p.LineTo(new Vector2(x0 + r, y1));
            p.ArcTo(new Vector2(x0, y1), new Vector2(x0, y1 - r), r);
            p.ClosePath();
        }
    }
}
