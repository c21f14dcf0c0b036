/*
 * Draws one quad across the content rect with a two-colour gradient, running downward by default
 * or left to right when horizontal is set. Each setter calls MarkDirtyRepaint, so the mesh is
 * rebuilt only when a colour or the direction changes.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // Clear up top, ink at the bottom, a fade rather than a panel edge. Cached mesh, nothing to
    // run between frames.
    [UxmlElement]
    public partial class CollectionShade : VisualElement
    {
        Color first = Color.clear;
        Color last = new Color(0.02f, 0.09f, 0.14f);
        bool sideways;

        [UxmlAttribute]
        public Color startColor { get => first; set { first = value; MarkDirtyRepaint(); } }

        [UxmlAttribute]
        public Color endColor { get => last; set { last = value; MarkDirtyRepaint(); } }

        // Sideways instead of down.
        [UxmlAttribute]
        public bool horizontal { get => sideways; set { sideways = value; MarkDirtyRepaint(); } }

        public CollectionShade()
        {
            // Clicks pass through the shade to elements beneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            float width = contentRect.width, height = contentRect.height;
            // Nothing is drawn until layout gives at least a pixel each way.
            if (width < 1 || height < 1) return;
            var data = context.Allocate(4, 6);
            // Corners run top-left, top-right, bottom-right, bottom-left with y down. Vertically
            // the top pair takes the first colour; sideways the left pair does.
            data.SetNextVertex(new Vertex { position = new Vector3(0, 0, Vertex.nearZ), tint = first });
            data.SetNextVertex(new Vertex { position = new Vector3(width, 0, Vertex.nearZ), tint = sideways ? last : first });
            data.SetNextVertex(new Vertex { position = new Vector3(width, height, Vertex.nearZ), tint = last });
            data.SetNextVertex(new Vertex { position = new Vector3(0, height, Vertex.nearZ), tint = sideways ? first : last });
            // Triangles 0-1-2 and 2-3-0 cover the quad.
            data.SetNextIndex(0); data.SetNextIndex(1); data.SetNextIndex(2);
            data.SetNextIndex(2); data.SetNextIndex(3); data.SetNextIndex(0);
        }
    }
}
