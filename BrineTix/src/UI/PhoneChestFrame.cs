/*
 * Draws the chest screen's decorative art inside UI Toolkit generateVisualContent callbacks. A
 * static helper class supplies colour conversion, gradient building, Painter2D outline shapes and
 * raw-mesh effects: colour bands, elliptical glows and tapered curved streaks built from vertices
 * and triangle indices. Three non-pickable elements use these helpers. ChestPlate fills stacked
 * inset outlines to get shadow, gold rim and navy body layers. ChestBackdrop paints a vertical
 * ramp with glows and streaks whose layout depends on a summary flag and a focus height. ChestRule
 * draws a fading gold line that ends in a diamond. Each element draws from its content rect and
 * skips drawing when that rect is too small.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // Shared drawing helpers for the chest screen's decor.
    internal static class PhoneChestPaint
    {
        /// <summary>
        /// Converts 0–255 channel values to Unity's 0–1 floats; for example 255 becomes 1 and 128
        /// about 0.502. Alpha is already 0–1 and is passed through unchanged.
        /// </summary>
        public static Color Rgb(int r, int g, int b, float a = 1f)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        /// <summary>
        /// Color is a struct, so this changes only the local copy; alpha is clamped to 0–1 before
        /// it is returned.
        /// </summary>
        public static Color Alpha(Color c, float a)
        {
            c.a = Mathf.Clamp01(a);
            return c;
        }

        /// <summary>
        /// Each stop becomes one colour key and one alpha key at the same position, with the alpha
        /// taken from the stop's colour. The colors array must have at least as many entries as at.
        /// Callers here pass two or three stops.
        /// </summary>
        public static Gradient Make(float[] at, Color[] colors)
        {
            var colorKeys = new GradientColorKey[at.Length];
            var alphaKeys = new GradientAlphaKey[at.Length];
            for (int i = 0; i < at.Length; i++)
            {
                colorKeys[i] = new GradientColorKey(colors[i], at[i]);
                alphaKeys[i] = new GradientAlphaKey(colors[i].a, at[i]);
            }
            var gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            return gradient;
        }

        /// <summary>
        /// The gradient line runs from (0, y0) to (0, y1), so colour varies only with height. Clamp
        /// keeps the end colours above y0 and below y1.
        /// </summary>
        public static FillGradient Vertical(float y0, float y1, float[] at, Color[] colors)
        {
            return FillGradient.MakeLinearGradient(Make(at, colors), new Vector2(0f, y0), new Vector2(0f, y1), AddressMode.Clamp);
        }

        /// <summary>
        /// The radius is clamped to between 0 and half the shorter side. For w=40, h=10, r=8 it
        /// becomes 5, so the short ends turn into semicircles. The path runs clockwise with an
        /// ArcTo at each corner and does not call BeginPath, so the caller must start the path.
        /// </summary>
        public static void RoundRect(Painter2D p, float x, float y, float w, float h, float r)
        {
            r = Mathf.Max(0f, Mathf.Min(r, Mathf.Min(w, h) * 0.5f));
            p.MoveTo(new Vector2(x + r, y));
            p.LineTo(new Vector2(x + w - r, y));
            p.ArcTo(new Vector2(x + w, y), new Vector2(x + w, y + r), r);
            p.LineTo(new Vector2(x + w, y + h - r));
            p.ArcTo(new Vector2(x + w, y + h), new Vector2(x + w - r, y + h), r);
            p.LineTo(new Vector2(x + r, y + h));
            p.ArcTo(new Vector2(x, y + h), new Vector2(x, y + h - r), r);
            p.LineTo(new Vector2(x, y + r));
            p.ArcTo(new Vector2(x, y), new Vector2(x + r, y), r);
            p.ClosePath();
        }

        // A bar with pointed ends, inset by d; tip is the horizontal length of each point.
        public static void Pointed(Painter2D p, float w, float h, float tip, float d)
        {
            // The point shortens by 0.4·d as the inset grows. For tip=10 and d=2.6, run is 8.96,
            // so the point's tip sits at x=2.6 and its base at x=11.56. Like RoundRect, this adds
            // to the caller's current path.
            float run = tip - d * 0.4f;
            p.MoveTo(new Vector2(d, h * 0.5f));
            p.LineTo(new Vector2(d + run, d));
            p.LineTo(new Vector2(w - d - run, d));
            p.LineTo(new Vector2(w - d, h * 0.5f));
            p.LineTo(new Vector2(w - d - run, h - d));
            p.LineTo(new Vector2(d + run, h - d));
            p.ClosePath();
        }

        public static void Diamond(Painter2D p, Vector2 c, float r, Color fill, Color edge, float edgeWidth)
        {
            // Clearing the gradient makes the solid fillColor apply. The painter's fill, stroke
            // colour, line width and join are left changed for whatever the caller draws next.
            p.fillGradient = default;
            p.fillColor = fill;
            p.BeginPath();
            p.MoveTo(c + new Vector2(0f, -r));
            p.LineTo(c + new Vector2(r, 0f));
            p.LineTo(c + new Vector2(0f, r));
            p.LineTo(c + new Vector2(-r, 0f));
            p.ClosePath();
            p.Fill();
            if (edgeWidth <= 0f) return;
            p.strokeColor = edge;
            p.lineWidth = edgeWidth;
            p.lineJoin = LineJoin.Miter;
            p.Stroke();
        }

        // Full-width horizontal bands, colours interpolated between the stops from top to bottom.
        public static void Bands(MeshGenerationContext ctx, float w, float h, float[] at, Color[] colors)
        {
            // Each stop gets a left and a right vertex, and each gap between neighbouring stops
            // gets two triangles. With 3 stops that is 6 vertices and 12 indices. Stop positions
            // are fractions of h.
            var mesh = ctx.Allocate(at.Length * 2, (at.Length - 1) * 6);
            for (int i = 0; i < at.Length; i++)
            {
                mesh.SetNextVertex(V(new Vector2(0f, h * at[i]), colors[i]));
                mesh.SetNextVertex(V(new Vector2(w, h * at[i]), colors[i]));
            }
            for (int i = 0; i < at.Length - 1; i++)
            {
                // row is the left vertex of stop i; row+1 is its right vertex, and row+2 and row+3
                // are the next stop's left and right vertices.
                ushort row = (ushort)(i * 2);
                mesh.SetNextIndex(row);
                mesh.SetNextIndex((ushort)(row + 1));
                mesh.SetNextIndex((ushort)(row + 3));
                mesh.SetNextIndex((ushort)(row + 3));
                mesh.SetNextIndex((ushort)(row + 2));
                mesh.SetNextIndex(row);
            }
        }

        public static void RadialDisc(Painter2D p, Vector2 c, float radius, Color color)
        {
            // Radii under one pixel and fully transparent colours are skipped. Otherwise the disc
            // is full colour at the centre, 55% of the alpha at 35% of the radius, and transparent
            // at the rim.
            if (radius < 1f || color.a <= 0f) return;
            p.fillGradient = FillGradient.MakeRadialGradient(
                Make(new[] { 0f, 0.35f, 1f }, new[] { color, Alpha(color, color.a * 0.55f), Alpha(color, 0f) }),
                c, radius, c, AddressMode.Clamp);
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
            // The gradient is reset so that later solid fills on the same painter are not tinted
            // by it.
            p.fillGradient = default;
        }

        // A soft elliptical glow: a solid core fading out over rings to transparent at the rim.
        public static void Glow(MeshGenerationContext ctx, Vector2 c, float rx, float ry, Color color, float core = 0.15f)
        {
            if (color.a <= 0f || rx < 1f || ry < 1f) return;
            const int rings = 8;
            const int segments = 48;
            // The mesh holds a centre vertex plus 9 rings of 48 vertices (433 vertices) and uses
            // 48·3 fan indices plus 8·48·6 ring indices (2448 indices). The ring vertex for
            // segment s sits at 1 + ring·48 + s.
            var mesh = ctx.Allocate(1 + (rings + 1) * segments, segments * 3 + rings * segments * 6);
            mesh.SetNextVertex(V(c, color));
            for (int ring = 0; ring <= rings; ring++)
            {
                float t = ring / (float)rings;
                // Ring 0 sits at core times the radii and ring 8 at the full radii. Because fade
                // is 1 at ring 0, that ring keeps the centre's colour and forms the solid core. At
                // ring 4, t=0.5 gives fade 0.5, so alpha is multiplied by 0.25; at ring 8 alpha
                // reaches 0.
                float scale = core + (1f - core) * t;
                float fade = 1f - Mathf.SmoothStep(0f, 1f, t);
                var tint = color;
                tint.a *= fade * fade;
                for (int s = 0; s < segments; s++)
                {
                    float angle = s * Mathf.PI * 2f / segments;
                    mesh.SetNextVertex(V(new Vector2(c.x + Mathf.Cos(angle) * rx * scale, c.y + Mathf.Sin(angle) * ry * scale), tint));
                }
            }
            // Fans the centre to ring 0. The modulo joins the last segment back to the first.
            for (int s = 0; s < segments; s++)
            {
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(1 + s));
                mesh.SetNextIndex((ushort)(1 + (s + 1) % segments));
            }
            // Adding segments to an index gives the vertex at the same angle on the next ring
            // outward, so each pair of triangles fills one quad between adjacent rings.
            for (int ring = 0; ring < rings; ring++)
            {
                for (int s = 0; s < segments; s++)
                {
                    ushort inner = (ushort)(1 + ring * segments + s);
                    ushort innerNext = (ushort)(1 + ring * segments + (s + 1) % segments);
                    ushort outer = (ushort)(inner + segments);
                    ushort outerNext = (ushort)(innerNext + segments);
                    mesh.SetNextIndex(inner);
                    mesh.SetNextIndex(outer);
                    mesh.SetNextIndex(outerNext);
                    mesh.SetNextIndex(outerNext);
                    mesh.SetNextIndex(innerNext);
                    mesh.SetNextIndex(inner);
                }
            }
        }

        // A light streak along the quadratic curve a-k-b, widest and brightest at peak, with a whitened core.
        public static void Streak(MeshGenerationContext ctx, Vector2 a, Vector2 k, Vector2 b, float width, Color color, float peak = 0.35f)
        {
            const int steps = 36;
            // There are 37 samples along the curve with 5 vertices across each (185 vertices), and
            // 36 gaps with 4 lanes of two triangles each (864 indices).
            var mesh = ctx.Allocate((steps + 1) * 5, steps * 4 * 6);
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float u = 1f - t;
                // Quadratic Bézier position at t; the next line takes its derivative, and rotating
                // that by 90° gives the normal used to spread the vertices sideways.
                Vector2 pos = u * u * a + 2f * u * t * k + t * t * b;
                Vector2 tangent = (2f * u * (k - a) + 2f * t * (b - k)).normalized;
                var normal = new Vector2(-tangent.y, tangent.x);
                // Strength rises 0→1 over [0, peak] and falls back to 0 by t=1. With peak 0.35 it
                // is 0 at both ends and 1 at t=0.35. Callers here pass peaks from 0.28 to 0.65.
                float strength = t < peak
                    ? Mathf.SmoothStep(0f, 1f, t / peak)
                    : 1f - Mathf.SmoothStep(0f, 1f, (t - peak) / (1f - peak));
                // For width 20 the half-width runs from 2.5 at zero strength to 10 at the peak.
                // The core half-width is 16% of that, and never less than 0.6 px.
                float half = width * 0.5f * (0.25f + 0.75f * strength);
                float coreHalf = Mathf.Max(0.6f, half * 0.16f);
                var edge = Alpha(color, 0f);
                var mid = Alpha(color, color.a * 0.45f * strength);
                var centre = Alpha(Color.Lerp(color, Color.white, 0.35f), color.a * strength);
                // The five vertices across a sample are: transparent edge, partial mid, whitened
                // centre, mid, edge. The vertex colours blend across the triangles between them.
                mesh.SetNextVertex(V(pos - normal * half, edge));
                mesh.SetNextVertex(V(pos - normal * coreHalf, mid));
                mesh.SetNextVertex(V(pos, centre));
                mesh.SetNextVertex(V(pos + normal * coreHalf, mid));
                mesh.SetNextVertex(V(pos + normal * half, edge));
            }
            for (int i = 0; i < steps; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // here is lane j at sample i and next is the same lane one sample further;
                    // adding 1 moves to the neighbouring lane, which closes the quad.
                    ushort here = (ushort)(i * 5 + j);
                    ushort next = (ushort)((i + 1) * 5 + j);
                    mesh.SetNextIndex(here);
                    mesh.SetNextIndex(next);
                    mesh.SetNextIndex((ushort)(next + 1));
                    mesh.SetNextIndex((ushort)(next + 1));
                    mesh.SetNextIndex((ushort)(here + 1));
                    mesh.SetNextIndex(here);
                }
            }
        }

        public static Vertex V(Vector2 p, Color c)
        {
            return new Vertex { position = new Vector3(p.x, p.y, Vertex.nearZ), tint = c };
        }
    }

    // The chest's plate ornament drawn with Painter2D: the large plate with horns, a sheathed blade and gems,
    // or the small pointed subplate.
    public sealed class ChestPlate : VisualElement
    {
        /// <summary>
        /// Chooses between the subplate outline (true) and the full plate with horns, blade and
        /// gems (false).
        /// </summary>
        readonly bool small;
        public ChestPlate(bool small)
        {
            this.small = small;
            // Ignoring picking lets pointer events reach the elements beneath the ornament.
            pickingMode = PickingMode.Ignore;
            AddToClassList(small ? "phone-chest-subplate-art" : "phone-chest-plate-art");
            generateVisualContent += Draw;
        }

        // A sheathed blade outline inset by d: straight top and bottom edges with curved ends meeting at a point.
        static void Blade(Painter2D p, float w, float h, float end, float d)
        {
            // m is the height where the curved ends meet, slightly above the middle. x0 and x1 are
            // where the straight edges stop. The end points sit 1.4·d in from each side, so deeper
            // insets pull them inward. This adds to the caller's path.
            var m = h * 0.46f;
            var x0 = end; var x1 = w - end;

            p.MoveTo(new Vector2(x0, d));
            p.LineTo(new Vector2(x1, d));
            p.QuadraticCurveTo(new Vector2(w - end * 0.3f, d), new Vector2(w - d * 1.4f, m));
            p.QuadraticCurveTo(new Vector2(w - end * 0.3f, h - d), new Vector2(x1, h - d));
            p.LineTo(new Vector2(x0, h - d));
            p.QuadraticCurveTo(new Vector2(end * 0.3f, h - d), new Vector2(d * 1.4f, m));
            p.QuadraticCurveTo(new Vector2(end * 0.3f, d), new Vector2(x0, d));
            p.ClosePath();
        }

        void Draw(MeshGenerationContext ctx)
        {
            float w = contentRect.width, h = contentRect.height;
            // Below 20×10 the insets and gems no longer fit, so nothing is drawn.
            if (w < 20f || h < 10f) return;
            var p = ctx.painter2D;
            var gold = PhoneChestPaint.Rgb(222, 186, 112, 1f);
            var gold2 = PhoneChestPaint.Rgb(120, 88, 40, 1f);
            var navyA = PhoneChestPaint.Rgb(22, 44, 78, 1f);
            var navyB = PhoneChestPaint.Rgb(12, 26, 50, 1f);
            var lowest = PhoneChestPaint.Rgb(7, 15, 32, 1f);

            if (small)
            {
                // Narrow-band variant: a pointed bar with a dark shadow, a gold rim, a navy body and two small gold gems.
                float t = Mathf.Min(h * 0.5f, w * 0.10f);
                // The three fills are drawn largest first at insets 0, 1 and 2.6. This leaves a 1
                // px dark outline and a 1.6 px gold band around the navy body.
                const float thickness = 2.6f;
                p.fillGradient = default;
                p.fillColor = PhoneChestPaint.Rgb(4, 9, 18, 0.95f);
                p.BeginPath();
                PhoneChestPaint.Pointed(p, w, h, t, 0f);
                p.Fill();
                p.fillGradient = PhoneChestPaint.Vertical(0f, h, new[] { 0f, 0.5f, 1f },
                    new[] { PhoneChestPaint.Rgb(242, 214, 150, 1f), gold, gold2 });
                p.BeginPath();
                PhoneChestPaint.Pointed(p, w, h, t, 1f);
                p.Fill();
                p.fillGradient = PhoneChestPaint.Vertical(0f, h, new[] { 0f, 0.55f, 1f }, new[] { navyA, navyB, lowest });
                p.BeginPath();
                PhoneChestPaint.Pointed(p, w, h, t, thickness);
                p.Fill();
                float gemR = 2f;
                // Gems sit on the centreline 0.55·t inside each tip. For w=200 and h=16, t=min(8,
                // 20)=8, so the left gem is at x=7.0.
                PhoneChestPaint.Diamond(p, new Vector2(thickness + t * 0.55f, h * 0.5f), gemR, gold, gold, 0f);
                PhoneChestPaint.Diamond(p, new Vector2(w - thickness - t * 0.55f, h * 0.5f), gemR, gold, gold, 0f);
                return;
            }
            {
                // End length: for h=40 and w=300, t=min(38, 36)=36.
                float t = Mathf.Min(h * 0.95f, w * 0.12f);
                // Gold horns rooted near each end, one curling up past the top edge and one down past the bottom.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Roots sit 0.85·t in from each end, and s flips the x offsets so both horns
                    // curve outward. The horns are filled before the blade, which is then drawn
                    // over their roots.
                    float root = side < 0 ? t * 0.85f : w - t * 0.85f;
                    int s = side;
                    Horn(p, new Vector2(root, 2f), new Vector2(root + s * t * 0.75f, -h * 0.02f), new Vector2(root + s * t * 1.15f, -h * 0.30f), 5.0f, gold);
                    Horn(p, new Vector2(root, h - 2f), new Vector2(root + s * t * 0.55f, h * 1.02f), new Vector2(root + s * t * 0.85f, h * 1.22f), 3.6f, gold);
                }

                // Sheathed blade: dark shadow, gold rim, navy body, then a faint inner gold outline.
                p.fillGradient = default;
                p.fillColor = PhoneChestPaint.Rgb(4, 9, 18, 0.95f);
                p.BeginPath();
                Blade(p, w, h, t, 0f);
                p.Fill();
                p.fillGradient = PhoneChestPaint.Vertical(0f, h, new[] { 0f, 0.5f, 1f },
                    new[] { PhoneChestPaint.Rgb(244, 218, 156, 1f), gold, gold2 });
                p.BeginPath();
                // The insets of 0, 1 and 3.2 leave a 1 px shadow edge and a 2.2 px gold rim; the
                // inner stroke at 6.5 traces a line inside the navy body.
                Blade(p, w, h, t, 1f);
                p.Fill();
                p.fillGradient = PhoneChestPaint.Vertical(0f, h, new[] { 0f, 0.55f, 1f }, new[] { navyA, navyB, lowest });
                p.BeginPath();
                Blade(p, w, h, t, 3.2f);
                p.Fill();
                p.fillGradient = default;
                p.strokeColor = PhoneChestPaint.Alpha(gold, 0.6f);
                p.lineWidth = 1f;
                p.lineJoin = LineJoin.Round;
                p.BeginPath();
                Blade(p, w, h, t, 6.5f);
                p.Stroke();
                var emblem = PhoneChestPaint.Rgb(70, 150, 235, 1f);
                // Blue gems with gold edges at both ends and at the top centre.
                PhoneChestPaint.Diamond(p, new Vector2(t * 0.42f, h * 0.46f), Mathf.Min(6f, h * 0.12f), emblem, gold, 1.4f);
                PhoneChestPaint.Diamond(p, new Vector2(w - t * 0.42f, h * 0.46f), Mathf.Min(6f, h * 0.12f), emblem, gold, 1.4f);
                PhoneChestPaint.Diamond(p, new Vector2(w * 0.5f, 1.5f), 6.5f, emblem, gold, 1.6f);
            }
        }

        // A horn from a through control point k to tip b, root wide at a and tapering to the tip.
        static void Horn(Painter2D p, Vector2 a, Vector2 k, Vector2 b, float root, Color gold)
        {
            // Rotating the a→k direction by 90° and scaling it to half the root width gives a root
            // base that is root px wide. The curve controls use half that offset and meet at the
            // single point b, so the horn tapers.
            var outward = (k - a).normalized;
            outward = new Vector2(-outward.y, outward.x) * root * 0.5f;
            p.fillGradient = default;
            p.fillColor = gold;
            p.BeginPath();
            p.MoveTo(a + outward);                                   // one side of the root
            p.QuadraticCurveTo(k + outward * 0.5f, b);               // out to the tip
            p.QuadraticCurveTo(k - outward * 0.5f, a - outward);     // back to the root's other side
            p.ClosePath();
            p.Fill();
        }
    }
    /// <summary>
    /// Paints the chest screen's background: a dark vertical ramp, then either the wide-view corner
    /// streaks (Summary) or glows and mirrored streaks centred on the focus height.
    /// </summary>
    public sealed class ChestBackdrop : VisualElement
    {
        bool summary;
        // Height the glows and streaks centre on; negative uses the default height.
        float focusY = -1f;

        public bool Summary
        {
            get => summary;
            // Repaints only when the value changes.
            set { if (summary == value) return; summary = value; MarkDirtyRepaint(); }
        }

        public void Focus(float y)
        {
            // Moves under 3 px are ignored so small changes don't cause repaints. From 200, a call
            // with 202 does nothing and a call with 204 repaints.
            if (Mathf.Abs(y - focusY) < 3f) return;
            focusY = y; MarkDirtyRepaint();
        }

        public ChestBackdrop()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-chest-backdrop");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            float w = contentRect.width, h = contentRect.height;
            // Surfaces under 2 px in either direction are not drawn.
            if (w < 2f || h < 2f) return;
            // One vertical ramp, darkest at the bottom.
            PhoneChestPaint.Bands(ctx, w, h, new[] { 0f, 0.42f, 1f },
                new[] { PhoneChestPaint.Rgb(9, 20, 40, 1f), PhoneChestPaint.Rgb(10, 23, 44, 1f),
                        PhoneChestPaint.Rgb(4, 10, 22, 1f) });
            var gold = PhoneChestPaint.Rgb(255, 196, 96, 1f);
            var frost = PhoneChestPaint.Rgb(92, 160, 255, 1f);
            if (summary)
            {
                // The wide-view backdrop: a centred glow with streaks along the top and bottom from each side.
                PhoneChestPaint.Glow(ctx, new Vector2(w * 0.5f, h * 0.5f), w * 0.5f, h * 0.56f,
                    PhoneChestPaint.Rgb(22, 46, 86, 0.55f), 0.15f);
                Corner(ctx, w, h, 1f, gold, frost);     // left side: gold along the top, frost along the bottom
                Corner(ctx, w, h, -1f, frost, gold);    // right side: colours swapped
                return;
            }
            // With no focus the centre is at 36% of the height; otherwise it is clamped to 22–62%.
            // For h=800 and focusY=600, dc becomes 496.
            var dc = focusY < 0f ? h * 0.36f : Mathf.Clamp(focusY, h * 0.22f, h * 0.62f);
            var c = new Vector2(w * 0.5f, dc);
            // A blue focus glow and a warm glow around the same centre.
            PhoneChestPaint.Glow(ctx, c, w * 0.42f, h * 0.62f, PhoneChestPaint.Rgb(26, 54, 98, 0.6f), 0.15f);
            // Both radii come from the height, so the warm glow keeps its shape however wide the
            // view is.
            PhoneChestPaint.Glow(ctx, c, h * 0.55f, h * 0.34f, PhoneChestPaint.Rgb(255, 190, 90, 0.2f), 0.15f);
            // All streak offsets and widths scale with g, half the height. Each streak starts near
            // the centre and runs outward, mirrored by s.
            float g = h * 0.5f;
            // Streaks mirrored about the vertical: gold on the left, frost blue on the right.
            for (int dir = -1; dir <= 1; dir += 2)
            {
                // The third streak uses gold on both sides, and the fourth picks its colour the
                // same way as glow.
                var glow = dir < 0 ? gold : frost;
                float s = dir;
                PhoneChestPaint.Streak(ctx, c + new Vector2(s * g * 0.20f, +g * 0.08f), c + new Vector2(s * g * 0.8f, 0f),
                    c + new Vector2(s * g * 1.6f, -g * 0.36f), g * 0.30f, PhoneChestPaint.Alpha(glow, 0.34f), 0.28f);
                PhoneChestPaint.Streak(ctx, c + new Vector2(s * g * 0.18f, +g * 0.14f), c + new Vector2(s * g * 0.85f, g * 0.20f),
                    c + new Vector2(s * g * 1.8f, -g * 0.04f), g * 0.07f, PhoneChestPaint.Alpha(glow, 0.7f), 0.3f);
                PhoneChestPaint.Streak(ctx, c + new Vector2(s * g * 0.16f, -g * 0.02f), c + new Vector2(s * g * 0.5f, -g * 0.12f),
                    c + new Vector2(s * g * 0.9f, -g * 0.4f), g * 0.12f, PhoneChestPaint.Alpha(gold, 0.6f), 0.3f);
                PhoneChestPaint.Streak(ctx, c + new Vector2(s * g * 0.20f, -g * 0.10f), c + new Vector2(s * g * 0.6f, -g * 0.4f),
                    c + new Vector2(s * g * 1.1f, -g * 0.84f), g * 0.10f, PhoneChestPaint.Alpha(dir < 0 ? gold : frost, 0.45f), 0.35f);
                PhoneChestPaint.Streak(ctx, c + new Vector2(s * g * 0.22f, +g * 0.3f), c + new Vector2(s * g * 0.95f, g * 0.46f),
                    c + new Vector2(s * g * 1.55f, g * 0.32f), g * 0.06f, PhoneChestPaint.Alpha(glow, 0.45f), 0.35f);
        }
        }

        // Wide-view streaks from one side: o=+1 from the left edge, o=-1 from the right edge. Three streaks along
        // the top in the top colour and below it, two along the bottom in the bottom colour.
        static void Corner(MeshGenerationContext ctx, float w, float h, float o, Color top, Color bottom)
        {
            // cx is the starting edge, and o turns every x offset inward from it. Each streak's
            // start point is nearer the edge, and peaks of 0.6–0.65 place the brightest part
            // further in.
            float cx = o > 0f ? 0f : w;
            PhoneChestPaint.Streak(ctx, new Vector2(cx + o * w * 0.10f, h * 0.03f), new Vector2(cx + o * w * 0.16f, h * 0.13f),
                new Vector2(cx + o * w * 0.26f, h * 0.17f), h * 0.05f, PhoneChestPaint.Alpha(top, 0.30f), 0.6f);
            PhoneChestPaint.Streak(ctx, new Vector2(cx + o * w * 0.12f, h * 0.02f), new Vector2(cx + o * w * 0.18f, h * 0.12f),
                new Vector2(cx + o * w * 0.27f, h * 0.15f), h * 0.018f, PhoneChestPaint.Alpha(top, 0.8f), 0.65f);
            PhoneChestPaint.Streak(ctx, new Vector2(cx + o * w * 0.04f, h * 0.16f), new Vector2(cx + o * w * 0.10f, h * 0.24f),
                new Vector2(cx + o * w * 0.20f, h * 0.26f), h * 0.014f, PhoneChestPaint.Alpha(bottom, 0.5f), 0.6f);
            PhoneChestPaint.Streak(ctx, new Vector2(cx + o * w * 0.10f, h * 0.98f), new Vector2(cx + o * w * 0.16f, h * 0.9f),
                new Vector2(cx + o * w * 0.26f, h * 0.86f), h * 0.04f, PhoneChestPaint.Alpha(bottom, 0.3f), 0.6f);
            PhoneChestPaint.Streak(ctx, new Vector2(cx + o * w * 0.12f, h * 0.99f), new Vector2(cx + o * w * 0.18f, h * 0.92f),
                new Vector2(cx + o * w * 0.27f, h * 0.89f), h * 0.016f, PhoneChestPaint.Alpha(bottom, 0.75f), 0.65f);
        }
    }
    // The letterbox rule: a gold line fading away from a diamond at one end.
    public sealed class ChestRule : VisualElement
    {
        /// <summary>
        /// True puts the diamond at the left end with the line fading toward the right; false
        /// mirrors that.
        /// </summary>
        readonly bool toRight;
        public ChestRule(bool toRight)
        {
            this.toRight = toRight;
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-chest-rule");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            float w = contentRect.width, h = contentRect.height;
            if (w < 8f || h < 2f) return;
            var p = ctx.painter2D;
            var gold = PhoneChestPaint.Rgb(226, 190, 116, 1f);
            float cy = h * 0.5f;
            // The diamond radius is at most 4 px and at most 45% of the height, so it fits inside
            // the element.
            float r = Mathf.Min(4f, h * 0.45f);
            // The fade starts just past the diamond and runs to the far end.
            var bar = r * 2.2f;
            // For w=100, h=10 and toRight: r=4 and bar=8.8, so the fade runs from 95% alpha at
            // x=8.8 to transparent at x=100.
            var fromX = toRight ? bar : w - bar;
            var toX = toRight ? w : 0f;
            p.fillGradient = FillGradient.MakeLinearGradient(
                PhoneChestPaint.Make(new[] { 0f, 1f }, new[] { PhoneChestPaint.Alpha(gold, 0.95f), PhoneChestPaint.Alpha(gold, 0f) }),
                new Vector2(fromX, cy), new Vector2(toX, cy), AddressMode.Clamp);
            // Ordering the ends keeps the rectangle's path going left to right in both directions.
            // The line is 1.4 px thick and centred on cy.
            float x0 = Mathf.Min(fromX, toX), x1 = Mathf.Max(fromX, toX);
            p.BeginPath();
            p.MoveTo(new Vector2(x0, cy - 0.7f));
            p.LineTo(new Vector2(x1, cy - 0.7f));
            p.LineTo(new Vector2(x1, cy + 0.7f));
            p.LineTo(new Vector2(x0, cy + 0.7f));
            p.ClosePath();
            p.Fill();
            // The diamond's centre is r+0.5 from its end, which puts the outer tip 0.5 px in from
            // the edge. It has a dark navy fill with a gold edge.
            PhoneChestPaint.Diamond(p, new Vector2(toRight ? r + 0.5f : w - r - 0.5f, cy), r,
                PhoneChestPaint.Rgb(10, 22, 44, 1f), gold, 1.3f);
        }
    }
}
