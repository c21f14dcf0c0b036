/*
 * Builds UI geometry directly in OnPopulateMesh instead of using sprites. The button plate stacks
 * five octagonal rings from the outside in, with Band joining two chamfered outlines at different
 * insets for each ring. It then fans a filled octagon out from the rect's centre and lays a thin
 * highlight strip near the top. Plate colours come from the finish and are multiplied per vertex
 * by the Graphic's color. The chevron graphic draws two fixed-size shapes from the rect's
 * bottom-left corner with colours of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>
    /// Chamfered button plate drawn as a mesh: a dark ground ring, metal bevel bands and a
    /// filled face whose tint follows the finish.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TavernButtonSurface : MaskableGraphic
    {
        /// <summary>
        /// Only Gold, Blue, Red and Sold are tested below, so Bronze and Locked fall through every
        /// branch and draw with the same amber metal, brown ditch and generic face.
        /// </summary>
        public enum Finish { Gold, Blue, Bronze, Red, Locked, Sold }
        public Finish finish;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            bool gold = finish == Finish.Gold;
            bool sold = finish == Finish.Sold;
            bool powder = finish == Finish.Blue;
            bool red = finish == Finish.Red;
            // Sold gives grey metal and Blue light blue; every other finish, Red and Gold
            // included, uses amber.
            var metal = sold ? new Color(0.55f, 0.59f, 0.61f)
                : powder ? new Color(0.22f, 0.72f, 1.0f) : new Color(1.0f, 0.69f, 0.25f);
            var dark = sold ? new Color(0.07f, 0.08f, 0.09f)
                : powder ? new Color(0.015f, 0.04f, 0.095f) : red ? new Color(0.065f, 0.01f, 0.012f) : new Color(0.04f, 0.025f, 0.013f);
            var light = Color.Lerp(metal, Color.white, 0.68f);

            // Insets are measured inward from the rect edge, and each band's inner inset is the
            // next band's outer one, so the rings meet without gaps and the face begins where the
            // last ring ends, at 7.8.
            Band(0, 2, new Color(0, 0, 0, 0.95f), false);                 // the ground
            // Multiplying a Color by a float scales alpha too, so this shadow is 45% opaque and
            // the lip catch below is 85% opaque.
            Band(2, 3.2f, metal * 0.45f, false);                          // shadow under the lip
            Band(3.2f, 5.6f, metal, true);                                // metal, shaded bottom to top
            Band(5.6f, 6.7f, dark, false);                                // ditch
            Band(6.7f, 7.8f, light * 0.85f, false);                       // inner lip catch
            var ds = Outline(7.8f);
            int c = mesh.currentVertCount;
            mesh.AddVert(rect.center, (Color32)(Fill(rect.center.y) * color), Vector4.zero);
            foreach (var p in ds) mesh.AddVert(p, (Color32)(Fill(p.y) * color), Vector4.zero);
            for (int i = 0; i < 8; i++) mesh.AddTriangle(c, c + 1 + i, c + 1 + (i + 1) % 8);

            // The strip runs 19 units in from each side and 9 below the top, one unit thick; gold
            // draws it at 85% alpha, every other finish at 25%.
            if (gold) // brighter highlight along the top lip
                Segment(new Vector2(rect.xMin + 19, rect.yMax - 9), new Vector2(rect.xMax - 19, rect.yMax - 9),
                    1, new Color(light.r, light.g, light.b, 0.85f));
            else Segment(new Vector2(rect.xMin + 19, rect.yMax - 9), new Vector2(rect.xMax - 19, rect.yMax - 9),
                1, new Color(light.r, light.g, light.b, 0.25f));

            // Corners run counter-clockwise from the left end of the bottom edge. The chamfer uses
            // the height left after the inset, so a 60-high rect at inset 7.8 has h = 44.4 and k =
            // 8.88, while taller rects cap k at 9.
            Vector2[] Outline(float inset)
            {
                float x0 = rect.xMin + inset, y0 = rect.yMin + inset;
                float w = rect.width - 2 * inset, h = rect.height - 2 * inset;
                float k = Mathf.Min(9f, h * 0.2f); // chamfer
                return new[]
                {
                    new Vector2(x0 + k, y0), new Vector2(x0 + w - k, y0), new Vector2(x0 + w, y0 + k),
                    new Vector2(x0 + w, y0 + h - k), new Vector2(x0 + w - k, y0 + h), new Vector2(x0 + k, y0 + h),
                    new Vector2(x0, y0 + h - k), new Vector2(x0, y0 + k),
                };
            }
            Color Shade(float y) // the metal band's gradient, dark at the bottom, light at the top
            {
                // t runs from 0 at the rect's bottom to 1 at its top; below 0.7 the colour rises
                // from 35% metal (alpha included) to full metal, and above it moves toward light,
                // so at 85% height it is halfway between metal and light.
                float t = Mathf.InverseLerp(rect.yMin, rect.yMax, y);
                return t <= 0.7f ? Color.Lerp(metal * 0.35f, metal, t / 0.7f) : Color.Lerp(metal, light, (t - 0.7f) / 0.3f);
            }
            Color Fill(float y) // the face inside the bevel
            {
                float t = Mathf.InverseLerp(rect.yMin + 8f, rect.yMax - 8f, y);
                if (gold)
                    return t < 0.35f
                        ? Color.Lerp(new Color(0.55f, 0.28f, 0.055f), new Color(0.89f, 0.58f, 0.16f), t / 0.35f)
                        : Color.Lerp(new Color(0.89f, 0.58f, 0.16f), new Color(1f, 0.86f, 0.47f), (t - 0.35f) / 0.65f);
                if (red) return Color.Lerp(new Color(0.23f, 0.025f, 0.033f), dark, t);
                // The squared falloff puts the lift at the bottom: at t = 0 the colour is 19% of
                // the way to metal, at t = 0.5 a quarter of that, and at the top plain dark.
                return Color.Lerp(dark, Color.Lerp(dark, metal, 0.19f), Mathf.Pow(1f - t, 2f));
            }
            // Each of the eight edges becomes a quad with four fresh vertices, so a band adds 32
            // vertices and 16 triangles, and shaded vertices each take their own height's colour.
            void Band(float outer, float inner, Color tint, bool shade = false)
            {
                var o = Outline(outer);
                var idn = Outline(inner);
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8, b = mesh.currentVertCount;
                    mesh.AddVert(o[i], (Color32)((shade ? Shade(o[i].y) : tint) * color), Vector4.zero);
                    mesh.AddVert(o[j], (Color32)((shade ? Shade(o[j].y) : tint) * color), Vector4.zero);
                    mesh.AddVert(idn[j], (Color32)((shade ? Shade(idn[j].y) : tint) * color), Vector4.zero);
                    mesh.AddVert(idn[i], (Color32)((shade ? Shade(idn[i].y) : tint) * color), Vector4.zero);
                    mesh.AddTriangle(b, b + 1, b + 2);
                    mesh.AddTriangle(b, b + 2, b + 3);
                }
            }
            void Segment(Vector2 a, Vector2 b, float width, Color tint)
            {
                var n = (b - a).normalized;
                var o = new Vector2(-n.y, n.x) * width * 0.5f;
                int i = mesh.currentVertCount;
                mesh.AddVert(a + o, (Color32)(tint * color), Vector4.zero);
                mesh.AddVert(b + o, (Color32)(tint * color), Vector4.zero);
                mesh.AddVert(b - o, (Color32)(tint * color), Vector4.zero);
                mesh.AddVert(a - o, (Color32)(tint * color), Vector4.zero);
                mesh.AddTriangle(i, i + 1, i + 2);
                mesh.AddTriangle(i, i + 2, i + 3);
            }
        }
    }

    /// <summary>Two stacked chevrons with an ember gradient.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TavernChevrons : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            // Two V shapes, 38 wide and 23 tall, each shaded from its bottom to its top.
            foreach (float y in new[] { 0f, 21f })
            {
                // The lower outline runs from the left tip up to a notch at 15 and down to the
                // right tip, and the upper one rises from 8 at the sides to the apex at 23; the
                // second shape starts at 21 and overlaps the first's apex by 2.
                var ps = new[] { new Vector2(0, y), new Vector2(19, y + 15), new Vector2(38, y), new Vector2(38, y + 8), new Vector2(19, y + 23), new Vector2(0, y + 8) };
                int c = mesh.currentVertCount;
                foreach (var p in ps)
                    mesh.AddVert(new Vector3(rect.xMin + p.x, rect.yMin + p.y), (Color32)Color.Lerp(new Color(0.58f, 0.3f, 0.05f), new Color(1f, 0.86f, 0.46f), (p.y - y) / 23f), Vector4.zero);
                mesh.AddTriangle(c, c + 1, c + 4);
                mesh.AddTriangle(c, c + 4, c + 5);
                mesh.AddTriangle(c + 1, c + 2, c + 3);
                mesh.AddTriangle(c + 1, c + 3, c + 4);
            }
        }
    }
}
