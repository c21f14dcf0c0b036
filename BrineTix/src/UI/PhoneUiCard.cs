using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // ----------------------------------------------------------------------------------
    //  Vector-drawn glyphs for the phone UI: the collapse glyph, the dashed frame,
    //  the back chevron, the mode badge and the pass/licence seal tick.
    // ----------------------------------------------------------------------------------

    /// <summary>Paints the stylised two-bar "collapse" glyph, sized to the element via vector strokes
    /// rather than a font glyph. Stroke colour is the element's text colour, so the tint is authored
    /// as an ordinary USS colour.</summary>
    public sealed class PhoneCollapseGlyph : VisualElement
    {
        public PhoneCollapseGlyph()
        {
            // The glyph is decoration only; pointer events pass through to the elements beneath.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            // Under 4px the stroke and its insets would not fit, so nothing is drawn.
            if (w < 4f || h < 4f)
            {
                return;
            }

            Painter2D p = context.painter2D;
            // The stroke scales with width but never drops below 2px. At 20px wide it is 2.8px,
            // with a 1.9px inset.
            float stroke = Mathf.Max(2f, w * 0.14f);
            float inset = stroke * 0.5f + 0.5f; // keep the round caps inside the element's own box
            p.strokeColor = resolvedStyle.color;
            p.lineWidth = stroke;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            // Chevron — the two diagonal bars meet at the apex of a downward-pointing V.
            p.BeginPath();
            p.MoveTo(new Vector2(inset, h * 0.18f));
            p.LineTo(new Vector2(w * 0.5f, h * 0.58f));
            p.LineTo(new Vector2(w - inset, h * 0.18f));
            p.Stroke();

            // Baseline above the footer.
            p.BeginPath();
            // The baseline is pulled up by the inset so its round caps stay within the bottom
            // edge.
            p.MoveTo(new Vector2(w * 0.2f, h - inset));
            p.LineTo(new Vector2(w * 0.8f, h - inset));
            p.Stroke();
        }
    }

    /// <summary>
    /// A faint dashed outline: a brass-ish dash line along each edge, with a quarter arc rounding
    /// each corner.
    /// </summary>
    public sealed class PhoneDashedFrame : VisualElement
    {
        public PhoneDashedFrame()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            // Below 20px the runs between the 6px corner arcs get very short, so nothing is drawn.
            if (w < 20f || h < 20f)
            {
                return;
            }

            Painter2D p = context.painter2D;
            void Dashes(Vector2 from, Vector2 to)
            {
                float run = Vector2.Distance(from, to);
                if (run < 1f)
                {
                    return;
                }

                Vector2 dir = (to - from) / run;
                // Dashes repeat on a 13px period, 8px drawn and 5px gap, so n dashes span n*13-5.
                // Adding the trailing 5 before dividing fits as many as the run allows, with at
                // least one. For a 100px run: floor(105/13) = 8 dashes spanning 99px.
                int count = Mathf.Max(1, Mathf.FloorToInt((run + 5f) / 13f));
                // Half the leftover length goes before the first dash, which centres the set on
                // the run. For the 100px run the offset is (100-99)/2 = 0.5px.
                float drift = (run - (count * 13f - 5f)) * 0.5f;
                for (int i = 0; i < count; i++)
                {
                    float start = drift + i * 13f;
                    p.BeginPath();
                    p.MoveTo(from + dir * start);
                    // The end is clamped to the run so the last dash never passes the target
                    // point.
                    p.LineTo(from + dir * Mathf.Min(run, start + 8f));
                    p.Stroke();
                }
            }

            p.strokeColor = new Color(0.84f, 0.68f, 0.38f, 0.85f);
            p.lineWidth = 1.5f;
            p.lineCap = LineCap.Butt;
            const float arc = 6f;
            // The inset is half the 1.5px line width, so strokes on the outer edges stay inside
            // the element.
            float left = 0.75f;
            float top = 0.75f;
            float right = w - 0.75f;
            float bottom = h - 0.75f;
            // Straight runs, each stopping short of the corners they curl into.
            Dashes(new Vector2(left + arc, top), new Vector2(right - arc, top));
            // Each run starts and stops one arc radius from its corners, where the quarter arcs
            // pick up the line.
            Dashes(new Vector2(right, top + arc), new Vector2(right, bottom - arc));
            Dashes(new Vector2(right - arc, bottom), new Vector2(left + arc, bottom));
            Dashes(new Vector2(left, bottom - arc), new Vector2(left, top + arc));

            // Each quarter arc rounds one corner, joining the two runs that meet there.
            (Vector2 centre, float startAngle)[] hooks =
            {
                (new Vector2(left + arc, top + arc), 180f),
                (new Vector2(right - arc, top + arc), 270f),
                (new Vector2(right - arc, bottom - arc), 0f),
                (new Vector2(left + arc, bottom - arc), 90f),
            };
            // Angles are in degrees in y-down space, so 180 to 270 sweeps from the left edge up to
            // the top edge. Each arc ends exactly on the endpoints of its two runs.
            foreach ((Vector2 centre, float startAngle) in hooks)
            {
                p.BeginPath();
                p.Arc(centre, arc, Angle.Degrees(startAngle), Angle.Degrees(startAngle + 90f));
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// Stylised "back" chevron: a single thick V with its apex on the left, stroked in the element's
    /// text colour with round caps and joins.
    /// </summary>
    public sealed class PhoneBackChevron : VisualElement
    {
        public PhoneBackChevron()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            if (w < 4f || h < 4f)
            {
                return;
            }

            Painter2D p = context.painter2D;
            // The back chevron uses a heavier 30% stroke. At 16px wide that is 4.8px, with a 2.9px
            // inset so the round caps and join stay inside the box.
            float stroke = Mathf.Max(2f, w * 0.30f);
            float inset = stroke * 0.5f + 0.5f;
            p.strokeColor = resolvedStyle.color;
            p.lineWidth = stroke;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            p.BeginPath();
            p.MoveTo(new Vector2(w - inset, inset));
            p.LineTo(new Vector2(inset, h * 0.5f));
            p.LineTo(new Vector2(w - inset, h - inset));
            p.Stroke();
        }
    }

    /// <summary>
    /// The mode badge: either a brass-rimmed blue shield carrying a gold key (<see cref="ShieldKey"/>)
    /// or a bronze-and-gold plug emblem with a ruby centre (<see cref="Dummy"/>), chosen via
    /// <see cref="kind"/>.
    /// </summary>
    /// <remarks>
    /// Authored at a 100pt layout and scaled to fit the element's square rect, so the marks are
    /// identical at any size.
    /// </remarks>
    public sealed class PhoneModeGlyph : VisualElement
    {
        public const int ShieldKey = 0;
        public const int Dummy = 1;

        private int shape = ShieldKey;
        public int kind
        {
            get => shape;
            set
            {
                shape = value;
                MarkDirtyRepaint();
            }
        }

        public PhoneModeGlyph()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private static Color C(int r, int g, int b, float a = 1f) => PhoneChestPaint.Rgb(r, g, b, a);

        private void Draw(MeshGenerationContext context)
        {
            const float S = 100f;
            float w = contentRect.width;
            float h = contentRect.height;
            // Under 8px the layered marks would not resolve, so nothing is drawn.
            if (w < 8f || h < 8f)
            {
                return;
            }

            Painter2D p = context.painter2D;
            // Everything is authored in a 100-unit square. s fits that square to the shorter side,
            // and offset centres it. For a 60x40 rect: s = 0.4, the square is 40px, and offset =
            // (10, 0).
            float s = Mathf.Min(w, h) / S;
            Vector2 offset = new Vector2((w - S * s) * 0.5f, (h - S * s) * 0.5f);
            // V maps authored units to pixels. Arc radii and line widths bypass V, so they are
            // multiplied by s by hand.
            Vector2 V(float x, float y) => offset + new Vector2(x * s, y * s);

            // One shield path (point at the top, flat shoulders, tapering walls into a low chest),
            // traced once per layer at native size then again at a uniform inset for the next.
            void Shield(float inset)
            {
                p.BeginPath();
                p.MoveTo(V(50, 6 + inset));
                p.LineTo(V(88 - inset, 18 + inset * 0.6f));
                p.LineTo(V(86 - inset, 52));
                p.BezierCurveTo(V(84 - inset, 74), V(70, 88 - inset * 0.6f), V(50, 96 - inset));
                p.BezierCurveTo(V(30, 88 - inset * 0.6f), V(16 + inset, 74), V(14 + inset, 52));
                p.LineTo(V(12 + inset, 18 + inset * 0.6f));
                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }

            void Ellipse(Vector2 at, float rx, float ry)
            {
                p.BeginPath();
                const int segments = 28;
                // The loop runs to i == segments, so the last point lands back on the first point
                // before ClosePath.
                for (int i = 0; i <= segments; i++)
                {
                    float t = i * Mathf.PI * 2f / segments;
                    Vector2 pt = V(at.x + Mathf.Cos(t) * rx, at.y + Mathf.Sin(t) * ry);
                    if (i == 0)
                    {
                        p.MoveTo(pt);
                    }
                    else
                    {
                        p.LineTo(pt);
                    }
                }

                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }

            // Any kind other than ShieldKey draws the plug emblem.
            if (shape == ShieldKey)
            {
                // ---- Shield with key: dark outline / brass rim / deep-blue field ----
                p.fillColor = C(46, 30, 8); Shield(0);
                // The gradient stops are given in pixel y through V, so they follow the shield's
                // top (6) and bottom (96) at any size.
                p.fillGradient = PhoneChestPaint.Vertical(V(0, 6).y, V(0, 96).y,
                    new[] { 0f, .5f, 1f }, new[] { C(255, 232, 160), C(214, 166, 72), C(140, 96, 30) });
                // Layers are painted back to front. Each smaller inset covers the one before,
                // leaving only the dark outline and then the brass rim showing.
                Shield(3.5f);
                // The gradient is cleared so the flat fillColor set next is used.
                p.fillGradient = default;
                p.fillGradient = PhoneChestPaint.Vertical(V(0, 14).y, V(0, 90).y,
                    new[] { 0f, 1f }, new[] { C(70, 128, 206), C(18, 44, 98) });
                Shield(9);
                p.fillGradient = default;
                p.fillColor = new Color(1f, 1f, 1f, .12f);          // soft glaze on the left half
                p.BeginPath();
                p.MoveTo(V(50, 15)); p.LineTo(V(50, 88));
                p.BezierCurveTo(V(34, 82), V(23, 72), V(22, 52));
                p.LineTo(V(21, 23)); p.ClosePath();
                p.Fill(FillRule.NonZero);

                // Key — bow ring, shaft and two teeth to the right, a dark-bronze outline stroke
                // under a gold stroke.
                p.strokeColor = C(52, 32, 6); p.lineWidth = 11 * s; p.lineCap = LineCap.Round;
                // The gold stroke at 6 units goes over this 11-unit dark stroke on the same paths,
                // leaving a 2.5-unit dark edge on each side. The order must stay dark first.
                p.BeginPath(); p.Arc(V(50, 36), 11 * s, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                p.BeginPath();
                p.MoveTo(V(50, 47)); p.LineTo(V(50, 80));
                p.MoveTo(V(50, 70)); p.LineTo(V(60, 70));
                p.MoveTo(V(50, 79)); p.LineTo(V(58, 79));
                p.Stroke();
                p.strokeColor = C(250, 214, 120); p.lineWidth = 6 * s;
                p.BeginPath(); p.Arc(V(50, 36), 11 * s, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                p.BeginPath();
                p.MoveTo(V(50, 47)); p.LineTo(V(50, 80));
                p.MoveTo(V(50, 70)); p.LineTo(V(60, 70));
                p.MoveTo(V(50, 79)); p.LineTo(V(58, 79));
                p.Stroke();
                p.fillColor = C(30, 18, 4);                          // dimple in the bow's eye
                p.BeginPath(); p.Arc(V(50, 36), 4.2f * s, Angle.Degrees(0), Angle.Degrees(360)); p.Fill(FillRule.NonZero);
            }
            else
            {
                // ---- Dummy / PLUG: dark-bronze bar and stem over satin-gold discs, ruby centre ----
                Color dk = C(58, 36, 10), hi = C(220, 170, 84), sh = C(160, 110, 44);
                p.lineCap = LineCap.Round;
                // As with the key, each dark stroke is wider than the lighter stroke drawn over it
                // (12 under 7, 15 under 10), and that difference forms the outline.
                p.strokeColor = dk; p.lineWidth = 12 * s;            // thick stem and foot
                p.BeginPath();
                p.MoveTo(V(50, 60)); p.LineTo(V(50, 92)); p.MoveTo(V(34, 94)); p.LineTo(V(66, 94));
                p.Stroke();
                p.strokeColor = C(126, 84, 40); p.lineWidth = 7 * s;
                p.BeginPath();
                p.MoveTo(V(50, 60)); p.LineTo(V(50, 92)); p.MoveTo(V(34, 94)); p.LineTo(V(66, 94));
                p.Stroke();
                p.strokeColor = dk; p.lineWidth = 15 * s;            // heavy outlined bar
                p.BeginPath(); p.MoveTo(V(12, 42)); p.LineTo(V(88, 42)); p.Stroke();
                p.strokeColor = hi; p.lineWidth = 10 * s;
                p.BeginPath(); p.MoveTo(V(12, 42)); p.LineTo(V(88, 42)); p.Stroke();
                p.fillColor = dk;                                    // dark outlines of the two discs
                // The dark discs are 3 and 2.5 units wider in radius than the gradient discs drawn
                // over them, leaving outline rings.
                Ellipse(new Vector2(50, 52), 22, 22);
                Ellipse(new Vector2(50, 20), 14, 14);
                p.fillGradient = PhoneChestPaint.Vertical(V(0, 30).y, V(0, 74).y, new[] { 0f, 1f }, new[] { hi, sh });
                Ellipse(new Vector2(50, 52), 19, 19);                // the satin-gold disc
                p.fillGradient = default;
                p.fillGradient = PhoneChestPaint.Vertical(V(0, 6).y, V(0, 34).y, new[] { 0f, 1f }, new[] { C(236, 190, 104), sh });
                Ellipse(new Vector2(50, 20), 11.5f, 11.5f);
                p.fillGradient = default;
                p.fillColor = C(196, 40, 36);                        // ruby medallion
                // Concentric fills at radii 11, 7 and 3.4 produce a ruby ring, a bezel ring and a
                // ruby dot. They must be drawn largest first.
                Ellipse(new Vector2(50, 54), 11, 11);
                p.fillColor = C(250, 236, 214);                      // parchment bezel
                Ellipse(new Vector2(50, 54), 7, 7);
                p.fillColor = C(196, 40, 36);
                Ellipse(new Vector2(50, 54), 3.4f, 3.4f);
                p.strokeColor = C(110, 70, 30); p.lineWidth = 2.5f * s;   // small accent marks
                p.BeginPath();
                p.MoveTo(V(30, 40)); p.LineTo(V(30, 45));
                p.MoveTo(V(70, 40)); p.LineTo(V(70, 45));
                p.MoveTo(V(43, 32)); p.LineTo(V(57, 32));
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// The pass/licence counter's round seal: a layered disc (gold and cream for a licence, green for
    /// a pass) with a heavy check tick overlaid — drawn vectorially off <c>contentRect</c> so it stays
    /// crisp at every pip size.
    /// </summary>
    public sealed class PassDoneMark : VisualElement
    {
        private bool goldDisc;
        public bool gold
        {
            get => goldDisc;
            set
            {
                // Repaint is requested only when the value actually changes.
                if (goldDisc == value)
                {
                    return;
                }
                goldDisc = value;
                MarkDirtyRepaint();
            }
        }

        public PassDoneMark()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private static Color C(int r, int g, int b, float a = 1f) => PhoneChestPaint.Rgb(r, g, b, a);

        private void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            if (w < 4f || h < 4f)
            {
                return;
            }

            // The seal is a circle fitted to the shorter side and centred in the rect.
            float r = Mathf.Min(w, h) * 0.5f;
            Vector2 c = new Vector2(w * 0.5f, h * 0.5f);
            Painter2D p = context.painter2D;

            // Inks: gold/cream for licences, forest/green for passes — same tick recipe, with a
            // tinted shadow ink under the tick.
            Color dark, face, rimHi, rimMid, rimLo, rimDk, tick, glow;
            if (goldDisc)
            {
                dark = C(58, 36, 8); face = C(255, 238, 176);
                rimHi = C(204, 148, 56); rimMid = C(184, 134, 52); rimLo = C(134, 92, 30); rimDk = C(86, 56, 16);
                tick = C(255, 247, 222); glow = C(48, 28, 4, .55f);
            }
            else
            {
                dark = C(6, 34, 14); face = C(170, 240, 130);
                rimHi = C(58, 158, 58); rimMid = C(76, 184, 76); rimLo = C(32, 128, 46); rimDk = C(12, 80, 28);
                tick = Color.white; glow = C(2, 46, 14, .6f);
            }

            p.fillGradient = default;
            Disc(p, c, r, dark);
            p.fillGradient = PhoneChestPaint.Vertical(c.y - r, c.y + r, new[] { 0f, 1f }, new[] { face, rimHi });
            // Leaving 8% of the radius uncovered lets the dark disc beneath show as an outline.
            Shape(p, c, r * 0.92f);                                      // rim ring on the disc
            Vector2 g1 = c + new Vector2(-r * 0.12f, -r * 0.42f);        // matte highlight off-centre
            // The radial centre sits up and left of the middle with a 1.25r reach, and Clamp holds
            // the last colour past it, so the shading is lighter toward the top left.
            p.fillGradient = UnityEngine.UIElements.FillGradient.MakeRadialGradient(
                PhoneChestPaint.Make(new[] { 0f, .5f, 1f }, new[] { rimMid, rimLo, rimDk }),
                g1, r * 1.25f, g1, UnityEngine.UIElements.AddressMode.Clamp);
            Shape(p, c, r * 0.78f);
            float plateR = r * 0.72f;                                    // gloss over the upper half
            p.fillGradient = PhoneChestPaint.Vertical(c.y - plateR, c.y, new[] { 0f, 1f },
                new[] { new Color(1f, 1f, 1f, .42f), new Color(1f, 1f, 1f, .02f) });
            p.BeginPath();
            // In y-down space, 195 to 345 degrees sweeps over the top of the disc. The curve
            // returns to the arc's start point, cos/sin of 15 mirrored, with its control just
            // above the centre, so the gloss ends near the horizontal midline.
            p.Arc(c, plateR, Angle.Degrees(195), Angle.Degrees(345));
            p.QuadraticCurveTo(c + new Vector2(0f, -r * 0.02f),
                c + new Vector2(-plateR * Mathf.Cos(15f * Mathf.Deg2Rad), -plateR * Mathf.Sin(15f * Mathf.Deg2Rad)));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            p.fillGradient = default;

            // Heavy check tick with drop shadow.
            float tw = goldDisc ? r * 0.2f : r * 0.23f;
            // The shadow tick is drawn first, 0.07r lower and 0.04r wider, so it peeks out below
            // and around the main tick. For a green seal with r = 10: the tick is 2.3px wide and
            // the shadow 2.7px, 0.7px down.
            Tick(p, c + new Vector2(0f, r * 0.07f), r, glow, tw + r * 0.04f);
            Tick(p, c, r, tick, tw);
        }

        private static void Tick(Painter2D p, Vector2 c, float r, Color color, float width)
        {
            p.strokeColor = color;
            // A 1.5px floor keeps very small pips from thinning the tick away.
            p.lineWidth = Mathf.Max(1.5f, width);
            p.lineCap = LineCap.Butt;
            p.lineJoin = LineJoin.Miter;
            p.BeginPath();
            p.MoveTo(c + new Vector2(-r * 0.42f, -r * 0.01f));
            p.LineTo(c + new Vector2(-r * 0.12f, r * 0.29f));
            p.LineTo(c + new Vector2(r * 0.43f, -r * 0.30f));
            p.Stroke();
        }

        private static void Shape(Painter2D p, Vector2 center, float radius)
        {
            p.BeginPath();
            p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        private static void Disc(Painter2D p, Vector2 center, float radius, Color color)
        {
            p.fillGradient = default;
            p.fillColor = color;
            p.BeginPath();
            p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }
    }
}
