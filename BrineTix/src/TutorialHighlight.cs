/*
 * Draws the on-screen parts of a tutorial spotlight as UI graphics that build their own meshes.
 * TutorialShade dims its whole rectangle except for a set of holes, softening each hole's edge
 * over a feather band. For input it can swallow pointer events, let clicks through only inside
 * holes, or ignore input entirely; a click it does receive calls its clicked callback.
 * TutorialGlow traces an outline around an ellipse or a rounded rectangle, with a solid stroke
 * plus inner and outer glow. TutorialArrow draws a downward arrow with a dark border. Each graphic
 * rebuilds its mesh only when Unity asks it to repopulate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TutorialShade : MaskableGraphic, ICanvasRaycastFilter, IPointerClickHandler
    {
        /// <summary>
        /// Hole rectangles in this graphic's local coordinates; change them through SetHoles so the
        /// mesh is rebuilt.
        /// </summary>
        public readonly List<Rect> holes = new List<Rect>();
        public bool blocking = true;
        public bool passThrough;
        public float dim = 0.66f;
        public float feather = 18f;
        public Action clicked;

        public void SetHoles(IEnumerable<Rect> rects)
        {
            holes.Clear();
            // A null argument leaves no holes, so the shade covers the whole rectangle.
            if (rects != null)
            {
                holes.AddRange(rects);
            }
            // Without this the previous holes would stay drawn until something else dirtied the
            // graphic.
            SetVerticesDirty();
        }

        /// <summary>
        /// Decides whether this graphic catches a pointer at a screen point. When not blocking it
        /// catches nothing, so input reaches whatever lies beneath. When blocking without
        /// passThrough it catches every point. When blocking with passThrough it catches every
        /// point except those inside an unfeathered hole, so the control under a hole can still be
        /// clicked.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screen, Camera eventCamera)
        {
            if (!blocking)
            {
                return false;
            }
            if (!passThrough)
            {
                return true;
            }
            // Converts the screen point into the same local space as the hole rectangles before
            // testing.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screen, eventCamera, out var local);
            foreach (var hole in holes)
            {
                if (hole.Contains(local))
                {
                    return false;
                }
            }
            return true;
        }

        public void OnPointerClick(PointerEventData data)
        {
            clicked?.Invoke();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            // Takes the graphic's RGB but uses dim as the alpha, so the colour's own alpha is
            // ignored; a negative dim becomes 0.
            var col = new Color(color.r, color.g, color.b, Mathf.Max(0f, dim));
            var feathered = new List<Rect>();
            foreach (var h in holes)
            {
                // Each hole grows by feather on every side. The dim cells stop at this outer edge,
                // and the fade band later covers the gap to the real hole.
                feathered.Add(Rect.MinMaxRect(h.xMin - feather, h.yMin - feather, h.xMax + feather, h.yMax + feather));
            }

            // The rectangle is cut into a grid along every feathered hole edge, clamped into the
            // rectangle; the sorted sets drop duplicate edges and keep them in order. Example: a
            // width from 0 to 100 with one hole spanning x 40 to 60 and feather 18 gives columns
            // at 0, 22, 78 and 100.
            var xs = new SortedSet<float> {r.xMin, r.xMax};
            var ys = new SortedSet<float> {r.yMin, r.yMax};
            foreach (var h in feathered)
            {
                xs.Add(Mathf.Clamp(h.xMin, r.xMin, r.xMax));
                xs.Add(Mathf.Clamp(h.xMax, r.xMin, r.xMax));
                ys.Add(Mathf.Clamp(h.yMin, r.yMin, r.yMax));
                ys.Add(Mathf.Clamp(h.yMax, r.yMin, r.yMax));
            }
            var X = new List<float>(xs);
            var Y = new List<float>(ys);
            for (var i = 0; i + 1 < X.Count; i++)
            {
                for (var j = 0; j + 1 < Y.Count; j++)
                {
                    var cell = Rect.MinMaxRect(X[i], Y[j], X[i + 1], Y[j + 1]);
                    if (cell.width <= 0f || cell.height <= 0f)
                    {
                        continue;
                    }
                    var covered = false;
                    foreach (var h in feathered)
                    {
                        // Grid lines follow every feathered edge, so no cell straddles a hole
                        // boundary, and testing the cell's centre settles the whole cell. In the
                        // example above with a matching vertical split, only the middle cell is
                        // skipped and eight dim cells are drawn.
                        if (h.Contains(cell.center))
                        {
                            covered = true;
                            break;
                        }
                    }
                    if (!covered)
                    {
                        Quad(vh, cell.min, new Vector2(cell.xMax, cell.yMin), cell.max, new Vector2(cell.xMin, cell.yMax), col, col, col, col);
                    }
                }
            }

            var transparent = new Color(col.r, col.g, col.b, 0f);
            // Four trapezoids per hole fill the feather band: bottom, top, left and right.
            // Outer-edge vertices get the dim colour and inner-edge vertices get zero alpha, so
            // the dimming fades smoothly into the hole. feathered[i] matches holes[i] because both
            // lists are built in the same order.
            for (var i = 0; i < holes.Count; i++)
            {
                var inner = holes[i];
                var outer = feathered[i];
                Quad(vh, new Vector2(outer.xMin, outer.yMin), new Vector2(outer.xMax, outer.yMin),
                    new Vector2(inner.xMax, inner.yMin), new Vector2(inner.xMin, inner.yMin),
                    col, col, transparent, transparent);
                Quad(vh, new Vector2(inner.xMin, inner.yMax), new Vector2(inner.xMax, inner.yMax),
                    new Vector2(outer.xMax, outer.yMax), new Vector2(outer.xMin, outer.yMax),
                    transparent, transparent, col, col);
                Quad(vh, new Vector2(outer.xMin, outer.yMin), new Vector2(inner.xMin, inner.yMin),
                    new Vector2(inner.xMin, inner.yMax), new Vector2(outer.xMin, outer.yMax),
                    col, transparent, transparent, col);
                Quad(vh, new Vector2(inner.xMax, inner.yMin), new Vector2(outer.xMax, outer.yMin),
                    new Vector2(outer.xMax, outer.yMax), new Vector2(inner.xMax, inner.yMax),
                    transparent, col, col, transparent);
            }
        }

        /// <summary>
        /// Adds a quad from four corners given in order round its edge, each with its own colour,
        /// as triangles a-b-c and c-d-a. The current vertex count is read first so the indices stay
        /// correct after earlier quads.
        /// </summary>
        private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d,
            Color ca, Color cb, Color cc, Color cd)
        {
            var start = vh.currentVertCount;
            vh.AddVert(a, ca, Vector2.zero);
            vh.AddVert(b, cb, Vector2.zero);
            vh.AddVert(c, cc, Vector2.zero);
            vh.AddVert(d, cd, Vector2.zero);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }

    /// <summary>
    /// Outline for a highlighted control, built from sample points on its edge and an outward
    /// direction at each point.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TutorialGlow : MaskableGraphic
    {
        public bool circle;
        public float radius = 14f;
        public float stroke = 3f;
        public float glow = 16f;
        public Color glowColor = new Color(1f, 0.82f, 0.42f, 0.55f);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            var points = new List<Vector2>();
            var normals = new List<Vector2>();
            if (circle)
            {
                // Places 64 points round an ellipse that fills the rect; each point's normal is
                // the unit direction of its angle.
                const int steps = 64;
                var rx = r.width * 0.5f;
                var ry = r.height * 0.5f;
                for (var i = 0; i < steps; i++)
                {
                    var angle = i * Mathf.PI * 2f / steps;
                    var n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    points.Add(r.center + new Vector2(n.x * rx, n.y * ry));
                    normals.Add(n);
                }
            }
            else
            {
                // The corner radius is capped at half the width or height, so the four arcs never
                // overlap.
                var rr = Mathf.Min(new[] {radius, r.width * 0.5f, r.height * 0.5f});
                Vector2[] centres =
                {
                    new Vector2(r.xMax - rr, r.yMax - rr),
                    new Vector2(r.xMin + rr, r.yMax - rr),
                    new Vector2(r.xMin + rr, r.yMin + rr),
                    new Vector2(r.xMax - rr, r.yMin + rr)
                };
                // Builds nine points per quarter arc, 36 in all, going anticlockwise from the
                // top-right corner (0° to 90°) through top-left, bottom-left and bottom-right. The
                // last point of one arc and the first of the next share a direction but not a
                // centre, so joining them produces the straight sides.
                for (var quarter = 0; quarter < 4; quarter++)
                {
                    for (var step = 0; step <= 8; step++)
                    {
                        var angle = (quarter * 90f + step * 90f / 8f) * Mathf.Deg2Rad;
                        var n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        points.Add(centres[quarter] + n * rr);
                        normals.Add(n);
                    }
                }
            }

            var bright = color;
            // The glow uses glowColor but scales its alpha by the graphic's alpha, so fading the
            // graphic fades the glow too.
            var edge = new Color(glowColor.r, glowColor.g, glowColor.b, glowColor.a * color.a);
            var fade = new Color(edge.r, edge.g, edge.b, 0f);
            var count = points.Count;
            const int perPoint = 6;
            for (var i = 0; i < count; i++)
            {
                var p = points[i];
                var n = normals[i];
                // Six vertices per point. Vertices 0 and 1 span the solid stroke across p.
                // Vertices 2 and 3 run from the stroke's outer edge outward by glow, ending
                // transparent. Vertices 4 and 5 run from its inner edge inward by 45% of glow,
                // also ending transparent.
                vh.AddVert(p - n * stroke * 0.5f, bright, Vector2.zero);
                vh.AddVert(p + n * stroke * 0.5f, bright, Vector2.zero);
                vh.AddVert(p + n * (stroke * 0.5f), edge, Vector2.zero);
                vh.AddVert(p + n * (stroke * 0.5f + glow), fade, Vector2.zero);
                vh.AddVert(p - n * stroke * 0.5f, edge, Vector2.zero);
                vh.AddVert(p - n * (stroke * 0.5f + glow * 0.45f), fade, Vector2.zero);
            }
            for (var i = 0; i < count; i++)
            {
                var a = i * perPoint;
                // The modulo wraps the last point back to the first, closing the outline; each
                // triangle pair joins one band between point i and the next point.
                var b = (i + 1) % count * perPoint;
                vh.AddTriangle(a, b, b + 1);
                vh.AddTriangle(b + 1, a + 1, a);
                vh.AddTriangle(a + 2, b + 2, b + 3);
                vh.AddTriangle(b + 3, a + 3, a + 2);
                vh.AddTriangle(a + 4, b + 4, b + 5);
                vh.AddTriangle(b + 5, a + 5, a + 4);
            }
        }
    }

    /// <summary>
    /// Downward arrow filling its rect: a triangular head at the bottom reaching 52% of the height,
    /// with a stem 34% of the width running up to the top.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TutorialArrow : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            // Adds one arrow inset by the given margin. Vertex 0 is the tip at bottom centre,
            // vertices 1 and 2 are the head's outer corners, and vertices 3 to 6 form the stem.
            // Only the stem's top two corners take the upper colour, so the stem shades from lower
            // to upper.
            void Arrow(float inset, Color upper, Color lower)
            {
                var w = r.width - inset * 2f;
                var h = r.height - inset * 2f;
                var x = r.xMin + inset;
                var y = r.yMin + inset;
                var stem = w * 0.34f;
                var headTop = h * 0.52f;
                var start = vh.currentVertCount;
                vh.AddVert(new Vector2(x + w * 0.5f, y), lower, Vector2.zero);
                vh.AddVert(new Vector2(x + w, y + headTop), lower, Vector2.zero);
                vh.AddVert(new Vector2(x, y + headTop), lower, Vector2.zero);
                vh.AddVert(new Vector2(x + (w - stem) * 0.5f, y + headTop), lower, Vector2.zero);
                vh.AddVert(new Vector2(x + (w + stem) * 0.5f, y + headTop), lower, Vector2.zero);
                vh.AddVert(new Vector2(x + (w + stem) * 0.5f, y + h), upper, Vector2.zero);
                vh.AddVert(new Vector2(x + (w - stem) * 0.5f, y + h), upper, Vector2.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 3, start + 4, start + 5);
                vh.AddTriangle(start + 5, start + 6, start + 3);
            }

            var dark = new Color(0.04f, 0.07f, 0.1f, 0.9f);
            var gold = new Color(1f, 0.9f, 0.6f, color.a);
            var shade = new Color(0.85f, 0.62f, 0.25f, color.a);
            // Dark keeps its 0.9 alpha as a fraction of the graphic's alpha, while gold and shade
            // take that alpha directly.
            dark.a *= color.a;
            // The full-size dark arrow is added first and the gold one, inset by 3, afterwards, so
            // the gold draws on top and leaves a 3-unit dark border.
            Arrow(0f, dark, dark);
            Arrow(3f, gold, shade);
        }
    }
}
