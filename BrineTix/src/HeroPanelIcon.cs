/*
 * Draws one of a fixed set of flat-coloured UI icons as procedural mesh geometry. The symbol field
 * picks a case in OnPopulateMesh, which clears the VertexHelper and builds the icon from four
 * local helpers. Polygon fans triangles out from the average of its points. Line turns a segment
 * into a four-corner Polygon of a given width. Ring lays 48 Lines around the centre, and Disc
 * fills one 48-point Polygon. Coordinates are fractions of the pixel-adjusted rect, so a
 * non-square rect stretches the icon, and shapes are appended in call order into one mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>
    /// Unity's UI graphics render through a CanvasRenderer on the same object, so the attribute
    /// adds one if it is missing.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HeroPanelIcon : MaskableGraphic
    {
        /// <summary>
        /// Every member has a case in OnPopulateMesh; a value matching no case leaves the mesh
        /// empty after Clear.
        /// </summary>
        public enum Symbol
        {
            Heart, Sword, Speed, Range, Trash, Coin, Star, Lock, TooltipPointer,
            Diamond, EmptyItem, Unlock, PauseCircle, PlayCircle, BookOutline,
            Close, Refresh, ChevronLeft, ChevronRight, SortBoth, SortUp, SortDown,
            ArrowIn, ArrowOut, Hourglass, DashedRing, Shield, Plus, StopRing,
        }

        /// <summary>
        /// Only read in OnPopulateMesh, so a runtime change shows only after the graphic's vertices
        /// are marked dirty and the mesh is rebuilt.
        /// </summary>
        public Symbol symbol;

        // Every vertex lives in a 0-1 space, top-left origin, scaled to the pixel rect.

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            static Vector2 P(float x, float y) => new Vector2(x, y);
            // Clearing first matters because every helper appends to whatever the VertexHelper
            // already holds.
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            // Fan triangulation from the averaged centre fills a shape correctly only when every
            // edge is visible from that centre, as with convex or star-like outlines; points must
            // be in order around the outline.
            void Polygon(Color tint, Vector2[] points)
            {
                void Vertex(Vector2 corner)
                {
                    // Y is flipped here: y = 0 maps to rect.yMax, so for a 100 px tall rect
                    // starting at yMin 0, y = 0.1 lands 90 px up. UVs are all zero, so the tint
                    // comes from vertex colour.
                    mesh.AddVert(
                        new Vector3(rect.xMin + corner.x * rect.width, rect.yMax - corner.y * rect.height),
                        tint, Vector2.zero);
                }
                var center = Vector2.zero;
                foreach (var p in points) center += p;
                center /= points.Length;
                // Indices are taken relative to the current vertex count, so several Polygons can
                // share one mesh without renumbering.
                var i0 = mesh.currentVertCount;
                Vertex(center);
                foreach (var p in points) Vertex(p);
                // Each call adds points.Length + 1 vertices and points.Length triangles; the
                // modulo closes the fan by joining the last point back to the first.
                for (var i = 0; i < points.Length; i++) mesh.AddTriangle(i0, i0 + 1 + i, i0 + 1 + (i + 1) % points.Length);
            }
            void Line(Vector2 a, Vector2 b, float width, Color tint)
            {
                // If a equals b the normalised direction is zero, the four corners coincide and
                // the quad has no area.
                var direction = (b - a).normalized;
                // The perpendicular is scaled to half the width on each side. For (0.5,0.1) to
                // (0.5,0.56) with width 0.17, direction is (0,1), normal is (-0.085,0), and the
                // corners sit at x 0.415 and 0.585.
                var normal = new Vector2(-direction.y, direction.x) * width * 0.5f;
                Polygon(tint, new[] { a + normal, b + normal, b - normal, a - normal });
            }
            // Each step is a separate quad, so neighbouring segments overlap slightly at their
            // joins rather than forming one continuous band.
            void Ring(float radius, float stroke, Color tint)
            {
                const int segments = 48;
                // 48 steps of PI/24 make exactly one full turn; the inner radius parameter shadows
                // Ring's own.
                static Vector2 point(int index, float radius) =>
                    new Vector2(0.5f + Mathf.Cos(index * Mathf.PI / 24f) * radius,
                                0.5f + Mathf.Sin(index * Mathf.PI / 24f) * radius);
                for (var i = 0; i < segments; i++)
                    Line(point(i, radius), point(i + 1, radius), stroke, tint);
            }
            // Unlike Ring, the disc is a single Polygon whose fan centre is the middle of the
            // rect.
            void Disc(float radius, Color tint)
            {
                const int segments = 48;
                var points = new Vector2[segments];
                for (var i = 0; i < segments; i++)
                    points[i] = new Vector2(0.5f + Mathf.Cos(i * Mathf.PI / 24f) * radius,
                                            0.5f + Mathf.Sin(i * Mathf.PI / 24f) * radius);
                Polygon(tint, points);
            }

            switch (symbol)
            {
                // Diamond: filled body, dark inset, small filled core.
                case Symbol.Diamond:
                    // Three nested diamonds drawn in order: the dark middle covers the body, then
                    // the small core covers the middle.
                    Polygon(color, new[] { P(0.5f,0f), P(1f,0.5f), P(0.5f,1f), P(0f,0.5f) });
                    Polygon(new Color(0.035f,0.12f,0.16f), new[] { P(0.5f,0.16f), P(0.82f,0.5f), P(0.5f,0.84f), P(0.18f,0.5f) });
                    Polygon(color, new[] { P(0.5f,0.34f), P(0.66f,0.5f), P(0.5f,0.66f), P(0.34f,0.5f) });
                    break;

                // Empty slot: a dark disc framed by two thin rings.
                case Symbol.EmptyItem:
                    // The dark fill takes the caller's alpha, so it fades together with the rings.
                    Disc(0.45f, new Color(0.018f,0.055f,0.075f,color.a));
                    Ring(0.45f, 0.045f, color);
                    Ring(0.40f, 0.012f, new Color(color.r,color.g,color.b,color.a*0.22f));
                    break;

                // The shaft ends at y 0.56, inside the head starting at 0.48, so the two overlap
                // instead of leaving a gap.
                case Symbol.ArrowIn:
                    Line(P(0.5f,0.1f), P(0.5f,0.56f), 0.17f, color);
                    Polygon(color, new[] { P(0.16f,0.48f), P(0.84f,0.48f), P(0.5f,0.9f) });
                    break;
                case Symbol.ArrowOut:
                    Line(P(0.16f,0.84f), P(0.62f,0.38f), 0.17f, color);
                    Polygon(color, new[] { P(0.36f,0.16f), P(0.88f,0.12f), P(0.84f,0.64f) });
                    break;

                // Hourglass: two trapezoids joined at their necks, standing between
                // thick top/bottom bars.
                case Symbol.Hourglass:
                    // The bars are stretched past the trapezoid tops (0.24 to 0.76) so they
                    // overhang both sides.
                    Line(P(0.16f,0.07f), P(0.84f,0.07f), 0.10f, color);
                    Line(P(0.16f,0.93f), P(0.84f,0.93f), 0.10f, color);
                    Polygon(color, new[] { P(0.24f,0.12f), P(0.76f,0.12f), P(0.54f,0.50f), P(0.46f,0.50f) });
                    Polygon(color, new[] { P(0.46f,0.50f), P(0.54f,0.50f), P(0.76f,0.88f), P(0.24f,0.88f) });
                    break;

                // Sixteen dashes of three segments each around a 0.46 ring.
                case Symbol.DashedRing:
                {
                    // One index unit is PI/8, so 16 units make a full turn.
                    const int segments = 16;
                    static Vector2 point(float index, float radius)
                    {
                        var a = index * Mathf.PI / 8f;
                        return new Vector2(0.5f + Mathf.Cos(a) * radius, 0.5f + Mathf.Sin(a) * radius);
                    }
                    for (var i = 0; i < segments; i++)
                    for (var j = 0; j < 3; j++)
                    {
                        // Each dash runs from index i to i + 0.6 in three 0.2 steps, leaving 0.4
                        // empty. Dash 0 covers 0° to 13.5°, and the next starts at 22.5°.
                        var a = point(i + j * 0.2f, 0.46f);
                        var b = point(i + (j + 1) * 0.2f, 0.46f);
                        Line(a, b, 0.06f, color);
                    }
                    break;
                }
                case Symbol.ChevronRight:
                    Polygon(color, new[] { P(0.18f,0.06f), P(0.48f,0.06f), P(0.86f,0.50f), P(0.56f,0.50f) });
                    Polygon(color, new[] { P(0.56f,0.50f), P(0.86f,0.50f), P(0.48f,0.94f), P(0.18f,0.94f) });
                    break;
                case Symbol.ChevronLeft:
                    Polygon(color, new[] { P(0.82f,0.06f), P(0.52f,0.06f), P(0.14f,0.50f), P(0.44f,0.50f) });
                    Polygon(color, new[] { P(0.44f,0.50f), P(0.14f,0.50f), P(0.52f,0.94f), P(0.82f,0.94f) });
                    break;

                // Sort glyphs: two faint triangles stacked (both), a single triangle (up/down).
                case Symbol.SortBoth:
                {
                    // Both triangles are faded to 35% alpha so neither direction reads as active.
                    var faint = new Color(color.r,color.g,color.b,color.a*0.35f);
                    Polygon(faint, new[] { P(0.5f,0.04f), P(0.9f,0.44f), P(0.1f,0.44f) });
                    Polygon(faint, new[] { P(0.1f,0.56f), P(0.9f,0.56f), P(0.5f,0.96f) });
                    break;
                }
                case Symbol.SortUp: Polygon(color, new[] { P(0.5f,0.2f), P(1f,0.78f), P(0f,0.78f) }); break;
                case Symbol.SortDown: Polygon(color, new[] { P(0f,0.22f), P(1f,0.22f), P(0.5f,0.8f) }); break;

                case Symbol.Close:
                    Line(P(0.14f,0.14f), P(0.86f,0.86f), 0.09f, color);
                    Line(P(0.86f,0.14f), P(0.14f,0.86f), 0.09f, color);
                    break;

                case Symbol.Refresh:
                {
                    const int segments = 40;
                    Vector2 point(int index, float radius)
                    {
                        // The arc runs from 45° to 315°. Because y points down, angles grow
                        // clockwise on screen, leaving the gap on the right side.
                        var a = (45f + index * 270f / segments) * Mathf.Deg2Rad;
                        return new Vector2(0.5f + Mathf.Cos(a) * radius, 0.5f + Mathf.Sin(a) * radius);
                    }
                    for (var clockwise = 0; clockwise < segments; clockwise++)
                        Line(point(clockwise, 0.38f), point(clockwise + 1, 0.38f), 0.085f, color);
                    // The arrowhead sits at the arc's end, near (0.77,0.23), which is the point at
                    // 315° on radius 0.38.
                    Polygon(color, new[] { P(0.94f,0.35f), P(0.70f,0.08f), P(0.62f,0.39f) });
                    break;
                }

                case Symbol.BookOutline:
                {
                    // The spine joins the shared start and end points of both page outlines.
                    Line(P(0.5f,0.21f), P(0.5f,0.89f), 0.065f, color);
                    var left = new[] { P(0.5f,0.21f), P(0.29f,0.13f), P(0.07f,0.17f), P(0.07f,0.85f), P(0.29f,0.81f), P(0.5f,0.89f) };
                    var right = new[] { P(0.5f,0.21f), P(0.71f,0.13f), P(0.93f,0.17f), P(0.93f,0.85f), P(0.71f,0.81f), P(0.5f,0.89f) };
                    // Each page is an open polyline of five segments; the spine closes it.
                    foreach (var page in new[] { left, right })
                        for (var point = 0; point < page.Length - 1; point++)
                            Line(page[point], page[point + 1], 0.065f, color);
                    Line(P(0.18f,0.30f), P(0.37f,0.32f), 0.055f, color);
                    Line(P(0.63f,0.32f), P(0.82f,0.30f), 0.055f, color);
                    break;
                }

                case Symbol.Heart:
                {
                    // 64 samples of the classic parametric heart curve. Dividing by 36 keeps the
                    // half-width at 16/36 ≈ 0.44 of the rect.
                    var points = new Vector2[64];
                    for (var i = 0; i < points.Length; i++)
                    {
                        var a = i * Mathf.PI * 2 / points.Length;
                        var x = 16 * Mathf.Pow(Mathf.Sin(a), 3) / 36f;
                        var y = (13 * Mathf.Cos(a) - 5 * Mathf.Cos(2 * a) - 2 * Mathf.Cos(3 * a) - Mathf.Cos(4 * a)) / 36f;
                        // Subtracting y turns the curve upright in top-left space. At a = 0, y =
                        // 5/36 gives the top notch near 0.34. At a = PI, y = -17/36 gives the tip
                        // near 0.95.
                        points[i] = P(0.5f + x, 0.48f - y);
                    }
                    Polygon(color, points);
                    break;
                }
                case Symbol.Sword:
                    Polygon(color, new[] { P(0.26f,0.69f), P(0.76f,0.14f), P(0.95f,0.04f), P(0.87f,0.28f), P(0.36f,0.8f) });
                    Line(P(0.12f,0.91f), P(0.38f,0.64f), 0.09f, color);
                    Line(P(0.15f,0.59f), P(0.47f,0.9f), 0.08f, color);
                    Line(P(0.37f,0.68f), P(0.88f,0.13f), 0.023f, new Color(1,1,1,color.a*0.5f));
                    break;
                case Symbol.Speed:
                    Polygon(color, new[] { P(0.40f,0.15f), P(0.92f,0.10f), P(0.87f,0.62f), P(0.70f,0.46f), P(0.56f,0.31f) });
                    Polygon(color, new[] { P(0.70f,0.46f), P(0.35f,0.83f), P(0.18f,0.66f), P(0.56f,0.31f) });
                    Line(P(0.04f,0.76f), P(0.24f,0.96f), 0.06f, color);
                    Line(P(0.15f,0.53f), P(0.36f,0.75f), 0.05f, color);
                    break;
                case Symbol.Range:
                    Ring(0.44f, 0.065f, color); Ring(0.29f, 0.055f, color); Ring(0.14f, 0.05f, color);
                    Line(P(0.5f,0.5f), P(0.15f,0.93f), 0.065f, color);
                    break;
                case Symbol.Trash:
                    Line(P(0.23f,0.28f), P(0.28f,0.91f), 0.075f, color); Line(P(0.77f,0.28f), P(0.72f,0.91f), 0.075f, color);
                    Line(P(0.27f,0.91f), P(0.73f,0.91f), 0.075f, color);
                    Line(P(0.13f,0.23f), P(0.87f,0.23f), 0.08f, color);
                    Line(P(0.37f,0.1f), P(0.63f,0.1f), 0.075f, color);
                    Line(P(0.37f,0.1f), P(0.37f,0.23f), 0.065f, color); Line(P(0.63f,0.1f), P(0.63f,0.23f), 0.065f, color);
                    Line(P(0.4f,0.4f), P(0.42f,0.76f), 0.055f, color); Line(P(0.6f,0.4f), P(0.58f,0.76f), 0.055f, color);
                    break;
                case Symbol.Coin:
                    Disc(0.46f, color);
                    Ring(0.43f, 0.08f, new Color(1,0.88f,0.56f,color.a));
                    Ring(0.32f, 0.025f, new Color(0.68f,0.47f,0.14f,color.a));
                    break;
                case Symbol.PauseCircle:
                case Symbol.PlayCircle:
                    // The disc colour is fixed, including alpha 0.96, so it does not follow the
                    // caller's alpha.
                    Disc(0.47f, new Color(0.015f,0.07f,0.095f,0.96f));
                    Ring(0.46f, 0.035f, color);
                    if (symbol == Symbol.PauseCircle)
                    {
                        Polygon(color, new[] { P(0.34f,0.28f), P(0.44f,0.28f), P(0.44f,0.72f), P(0.34f,0.72f) });
                        Polygon(color, new[] { P(0.56f,0.28f), P(0.66f,0.28f), P(0.66f,0.72f), P(0.56f,0.72f) });
                    }
                    else Polygon(color, new[] { P(0.40f,0.27f), P(0.72f,0.50f), P(0.40f,0.73f) });
                    break;
                case Symbol.Lock:
                case Symbol.Unlock:
                    // Angles PI to 2PI give negative sines, so the shackle arches upward above its
                    // centre at (0.5, 0.36). It ends at x 0.26 and 0.74, where the legs start.
                    for (var i = 0; i < 20; i++)
                    {
                        var a = Mathf.PI + i * Mathf.PI / 20;
                        var b = Mathf.PI + (i + 1) * Mathf.PI / 20;
                        Line(new Vector2(0.5f+Mathf.Cos(a)*0.24f, 0.36f+Mathf.Sin(a)*0.24f), new Vector2(0.5f+Mathf.Cos(b)*0.24f, 0.36f+Mathf.Sin(b)*0.24f), 0.085f, color);
                    }
                    Line(P(0.26f,0.34f), P(0.26f,0.53f), 0.085f, color);
                    // Unlock omits only the right leg, leaving the shackle open on that side.
                    if (symbol == Symbol.Lock) Line(P(0.74f,0.34f), P(0.74f,0.53f), 0.085f, color);
                    Polygon(color, new[] { P(0.12f,0.46f), P(0.88f,0.46f), P(0.88f,0.94f), P(0.12f,0.94f) });
                    // The keyhole is drawn last, so it lies over the body.
                    Line(P(0.5f,0.62f), P(0.5f,0.79f), 0.085f, new Color(0.04f,0.08f,0.09f,color.a));
                    break;
                case Symbol.Star:
                {
                    var points = new Vector2[10];
                    for (var i = 0; i < 10; i++)
                    {
                        // Starting at -90° places point 0 at the top (y 0.01), because y points
                        // down. Even indices use the outer radius and odd ones the inner radius,
                        // giving five tips.
                        var a = -Mathf.PI*0.5f + i*Mathf.PI/5;
                        var radius = i % 2 == 0 ? 0.49f : 0.22f;
                        points[i] = P(0.5f + Mathf.Cos(a)*radius, 0.5f + Mathf.Sin(a)*radius);
                    }
                    Polygon(color, points);
                    break;
                }
                // Shield: a pointed heater shield with a dark inset and a bright core.
                case Symbol.Shield:
                    Polygon(color, new[] { P(0.12f,0.1f), P(0.88f,0.1f), P(0.86f,0.5f), P(0.5f,0.95f), P(0.14f,0.5f) });
                    Polygon(new Color(0.035f,0.12f,0.16f,color.a), new[] { P(0.24f,0.2f), P(0.76f,0.2f), P(0.75f,0.48f), P(0.5f,0.8f), P(0.25f,0.48f) });
                    Polygon(color, new[] { P(0.5f,0.3f), P(0.62f,0.45f), P(0.5f,0.66f), P(0.38f,0.45f) });
                    break;
                case Symbol.Plus:
                    Line(P(0.5f,0.12f), P(0.5f,0.88f), 0.2f, color);
                    Line(P(0.12f,0.5f), P(0.88f,0.5f), 0.2f, color);
                    break;
                // A ring struck through: the order that stops an item being worn.
                case Symbol.StopRing:
                    // The line's ends lie inside the ring's band, so the strike joins the ring on
                    // both sides.
                    Ring(0.4f, 0.12f, color);
                    Line(P(0.22f,0.22f), P(0.78f,0.78f), 0.12f, color);
                    break;
                case Symbol.TooltipPointer:
                    // A triangle pointing left. Only its two slanted edges get an outline; the
                    // right edge is left open.
                    Polygon(color, new[] { P(1,0), P(0,0.5f), P(1,1) });
                    var edge = new Color(0.43f,0.63f,0.7f,0.9f);
                    Line(P(1,0), P(0,0.5f), 0.09f, edge);
                    Line(P(0,0.5f), P(1,1), 0.09f, edge);
                    break;
            }
        }
    }
}
