// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: the drawing API that
// generateVisualContent callbacks use. There is no renderer: paths and meshes are accepted and
// kept nowhere, so every call succeeds and nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }
    public enum AddressMode { Wrap, Clamp, Mirror }
    public enum GradientType { Linear, Radial }

    public partial class VectorImage : ScriptableObject { }

    public partial struct Vertex
    {
        public static readonly float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public partial struct FillGradient
    {
        public GradientType gradientType { get; set; }
        public Gradient gradient { get; set; }
        public Vector2 start { get; set; }
        public Vector2 end { get; set; }
        public Vector2 focus { get; set; }
        public float radius { get; set; }
        public AddressMode addressMode { get; set; }

        public static FillGradient MakeLinearGradient(Gradient gradient, Vector2 start, Vector2 end, AddressMode addressMode = AddressMode.Wrap)
            => new FillGradient { gradientType = GradientType.Linear, gradient = gradient, start = start, end = end, addressMode = addressMode };

        public static FillGradient MakeRadialGradient(Gradient gradient, Vector2 center, float radius, Vector2 focus, AddressMode addressMode = AddressMode.Wrap)
            => new FillGradient { gradientType = GradientType.Radial, gradient = gradient, start = center, focus = focus, radius = radius, addressMode = addressMode };
    }

    public partial class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public FillGradient fillGradient { get; set; }
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }

    public partial class MeshWriteData
    {
        int nextVertex, nextIndex;
        internal MeshWriteData(int vertexCount, int indexCount) { this.vertexCount = vertexCount; this.indexCount = indexCount; }
        public int vertexCount { get; }
        public int indexCount { get; }
        /// <summary>
        /// Only a counter moves here: the vertex is dropped, and the call throws once more than
        /// vertexCount vertices are written. Unity instead stores each vertex in the allocated
        /// mesh.
        /// </summary>
        public void SetNextVertex(Vertex vertex) { if (nextVertex++ >= vertexCount) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices than allocated"); }
        public void SetNextIndex(ushort index) { if (nextIndex++ >= indexCount) throw new ArgumentOutOfRangeException(nameof(index), "More indices than allocated"); }
    }

    public partial class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
        /// <summary>
        /// The texture argument is ignored in this stub, whereas Unity draws the allocated mesh
        /// with that texture.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }
}
