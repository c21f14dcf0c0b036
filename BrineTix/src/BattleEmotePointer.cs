/*
 * Draws a solid triangular pointer as a UI graphic: a rim-coloured triangle with a darker fill
 * triangle on top, aimed by SetSide.
 */
using UnityEngine;
using UnityEngine.UI;
using UColor = UnityEngine.Color;

namespace BrineTix
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BattleEmotePointer : MaskableGraphic
    {
        int side;

        public void SetSide(int value)
        {
            // The mesh is rebuilt only when the side changes, so repeated calls with the same
            // value don't dirty the canvas.
            if (side == value) return;
            side = value;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            void Triangle(Vector2 a, Vector2 b, Vector2 c, UColor tint)
            {
                // Indices are taken from the vertex count before adding, so each triangle refers
                // to its own three vertices.
                int first = mesh.currentVertCount;
                mesh.AddVert(a, tint, Vector2.zero);
                mesh.AddVert(b, tint, Vector2.zero);
                mesh.AddVert(c, tint, Vector2.zero);
                mesh.AddTriangle(first, first + 1, first + 2);
            }

            mesh.Clear();
            var r = GetPixelAdjustedRect();
            var rim = new UColor(.91f, .78f, .51f, 1f);
            var fill = new UColor(.018f, .055f, .085f, 1f);
            // A negative side points up, a positive one down and zero points left. The fill is
            // inset by 2 units at the apex and the side corners but shares the base, so the rim
            // shows only along the two slanted edges.
            if (side < 0)
            {
                Triangle(new Vector2(r.xMin, r.yMin), new Vector2(r.center.x, r.yMax), new Vector2(r.xMax, r.yMin), rim);
                Triangle(new Vector2(r.xMin + 2, r.yMin), new Vector2(r.center.x, r.yMax - 2), new Vector2(r.xMax - 2, r.yMin), fill);
            }
            else if (side > 0)
            {
                Triangle(new Vector2(r.xMin, r.yMax), new Vector2(r.center.x, r.yMin), new Vector2(r.xMax, r.yMax), rim);
                Triangle(new Vector2(r.xMin + 2, r.yMax), new Vector2(r.center.x, r.yMin + 2), new Vector2(r.xMax - 2, r.yMax), fill);
            }
            else
            {
                Triangle(new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.center.y), new Vector2(r.xMax, r.yMin), rim);
                Triangle(new Vector2(r.xMax, r.yMax - 2), new Vector2(r.xMin + 2, r.center.y), new Vector2(r.xMax, r.yMin + 2), fill);
            }
        }
    }
}
