// Stand-in for Unity's engine: Mesh (vertex streams, sub-meshes, bounds and normals computed as Unity does, raw
// vertex and index buffers kept as given), MeshFilter, and the built-in primitive meshes. Nothing is uploaded:
// there is no GPU.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public partial struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public partial struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart; this.indexCount = indexCount;
            baseVertex = vertexCount = 0; bounds = default;
        }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public partial class Mesh
    {
        private Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private readonly Vector4[][] m_UVs = new Vector4[8][];
        private readonly List<(int[] indices, SubMeshDescriptor desc)> m_SubMeshes = new List<(int[], SubMeshDescriptor)> { (new int[0], new SubMeshDescriptor(0, 0)) };
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private VertexAttributeDescriptor[] m_Layout = { new VertexAttributeDescriptor() };
        private byte[] m_VertexBuffer = new byte[0], m_IndexBuffer = new byte[0];
        private int m_VertexCount;

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public int vertexCount => m_VertexCount;
        /// <summary>-1: the stand-in's meshes (built in script or blank placeholders) carry no blend shapes.</summary>
        public int GetBlendShapeIndex(string blendShapeName) => -1;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => SetVertices(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }
        public Color32[] colors32 { get => Array.ConvertAll(m_Colors, c => (Color32)c); set => m_Colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }

        /// <summary>The indices of every sub-mesh, in order.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in m_SubMeshes) all.AddRange(s.indices); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add((new int[0], new SubMeshDescriptor(0, 0)));
                if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        static T[] Copy<T>(List<T> a) => a == null ? new T[0] : a.ToArray();

        private Vector2[] UV2(int channel) => m_UVs[channel] == null ? new Vector2[0] : Array.ConvertAll(m_UVs[channel], v => (Vector2)v);

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = null;
            m_BoneWeights = new BoneWeight[0];
            m_VertexBuffer = new byte[0]; m_IndexBuffer = new byte[0];
            m_VertexCount = 0;
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = (new int[0], new SubMeshDescriptor(0, 0));
            bounds = default;
        }

        public void SetVertices(Vector3[] inVertices) { m_Vertices = Copy(inVertices); m_VertexCount = m_Vertices.Length; }
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());
        public void SetNormals(List<Vector3> inNormals) => m_Normals = Copy(inNormals);
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = Copy(inTangents);
        public void SetColors(List<Color> inColors) => m_Colors = Copy(inColors);
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();

        private void SetUVs(int channel, Vector2[] uvs) => m_UVs[channel] = uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => m_UVs[channel] = uvs?.ConvertAll(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => m_UVs[channel] = uvs?.ToArray();

        /// <summary>A triangle list for the sub-mesh, each index offset by baseVertex.</summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshCount) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            // Indices outside the vertex range are stored as given; Unity rejects such a triangle
            // list with an error and leaves the sub-mesh unchanged.
            var list = Copy(triangles);
            if (baseVertex != 0) for (int i = 0; i < list.Length; i++) list[i] += baseVertex;
            m_SubMeshes[submesh] = (list, new SubMeshDescriptor(0, list.Length) { baseVertex = baseVertex });
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].indices.Clone();

        /// <summary>A sub-mesh over a range of the index buffer set by SetIndexBufferData.</summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Unlike Unity, which checks the indices against the vertex count unless
            // DontValidateIndices is set, this stub checks nothing and cuts a range that runs past
            // the end of the index buffer short instead of rejecting it. Of the flags, only
            // DontRecalculateBounds has any effect. Bounds come only from vertices set through
            // SetVertices or the vertices property, never from the raw vertex buffer.
            var all = ReadIndexBuffer();
            var list = new int[Math.Max(0, Math.Min(desc.indexCount, all.Length - desc.indexStart))];
            for (int i = 0; i < list.Length; i++) list[i] = all[desc.indexStart + i] + desc.baseVertex;
            m_SubMeshes[index] = (list, desc);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && m_Vertices.Length > 0) RecalculateBounds();
        }

        /// <summary>
        /// Sets vertexCount and sizes a raw byte buffer, but the arrays behind vertices, normals
        /// and the rest keep their old contents, so here vertices and vertexCount can disagree. In
        /// Unity, vertices then reports vertexCount entries laid out by the new attributes.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_VertexCount = vertexCount;
            m_Layout = (VertexAttributeDescriptor[])attributes.Clone();
            m_VertexBuffer = new byte[vertexCount * VertexStride()];
        }

        private int VertexStride()
        {
            int stride = 0;
            foreach (var a in m_Layout)
            {
                int size = a.format == VertexAttributeFormat.Float32 || a.format == VertexAttributeFormat.UInt32 || a.format == VertexAttributeFormat.SInt32 ? 4
                    : a.format == VertexAttributeFormat.UNorm8 || a.format == VertexAttributeFormat.SNorm8 || a.format == VertexAttributeFormat.UInt8 || a.format == VertexAttributeFormat.SInt8 ? 1 : 2;
                if (a.stream == 0) stride += size * a.dimension;
            }
            return stride;
        }

        /// <summary>
        /// The stream argument and the flags are ignored: every stream is written into the one byte
        /// buffer at meshBufferStart times the size of T. The buffer grows to fit where Unity
        /// rejects data past the size set by SetVertexBufferParams. The bytes are never decoded, so
        /// vertices and bounds stay as they were.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int offset = meshBufferStart * Marshal.SizeOf<T>();
            if (m_VertexBuffer.Length < offset + bytes.Length) Array.Resize(ref m_VertexBuffer, offset + bytes.Length);
            bytes.CopyTo(new Span<byte>(m_VertexBuffer, offset, bytes.Length));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_IndexBuffer = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)];
        }

        /// <summary>
        /// The index buffer likewise grows instead of rejecting data past the size set by
        /// SetIndexBufferParams. No sub-mesh changes until SetSubMesh reads the buffer.
        /// </summary>
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int offset = meshBufferStart * Marshal.SizeOf<T>();
            if (m_IndexBuffer.Length < offset + bytes.Length) Array.Resize(ref m_IndexBuffer, offset + bytes.Length);
            bytes.CopyTo(new Span<byte>(m_IndexBuffer, offset, bytes.Length));
        }

        private int[] ReadIndexBuffer()
        {
            if (indexFormat == IndexFormat.UInt32) return MemoryMarshal.Cast<byte, int>(m_IndexBuffer).ToArray();
            return Array.ConvertAll(MemoryMarshal.Cast<byte, ushort>(m_IndexBuffer).ToArray(), i => (int)i);
        }

        /// <summary>The box around the vertices (zero when there are none), also each sub-mesh's own.</summary>
        public void RecalculateBounds(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            bounds = BoundsOf(m_Vertices, null);
            for (int i = 0; i < m_SubMeshes.Count; i++)
            {
                var (indices, desc) = m_SubMeshes[i];
                desc.bounds = BoundsOf(m_Vertices, indices);
                m_SubMeshes[i] = (indices, desc);
            }
        }

        private static Bounds BoundsOf(Vector3[] vertices, int[] indices)
        {
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            int n = indices?.Length ?? vertices.Length;
            for (int i = 0; i < n; i++)
            {
                int k = indices == null ? i : indices[i];
                if (k < 0 || k >= vertices.Length) continue;
                var v = vertices[k];
                if (!any) { min = max = v; any = true; }
                else { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            }
            return new Bounds((min + max) / 2f, max - min);
        }

        /// <summary>Each vertex normal is the normalized sum of its triangles' face normals, weighted by their area.</summary>
        public void RecalculateNormals(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            var normals = new Vector3[m_Vertices.Length];
            foreach (var (indices, desc) in m_SubMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    normals[a] += n; normals[b] += n; normals[c] += n;
                }
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_Normals = normals;
        }

        /// <summary>A hint for the GPU upload; there is none.</summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Only flips isReadable; the getters still return the data afterwards, whereas Unity
        /// refuses script access to a mesh that is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        /// <summary>A deep copy (MeshFilter.mesh and BakeMesh make one).</summary>
        internal void CopyTo(Mesh m)
        {
            m.m_Vertices = Copy(m_Vertices); m.m_Normals = Copy(m_Normals); m.m_Tangents = Copy(m_Tangents); m.m_Colors = Copy(m_Colors);
            for (int i = 0; i < m_UVs.Length; i++) m.m_UVs[i] = m_UVs[i] == null ? null : Copy(m_UVs[i]);
            m.m_SubMeshes.Clear();
            foreach (var (indices, desc) in m_SubMeshes) m.m_SubMeshes.Add((Copy(indices), desc));
            m.m_Bindposes = Copy(m_Bindposes); m.m_BoneWeights = Copy(m_BoneWeights);
            m.m_Layout = Copy(m_Layout); m.m_VertexBuffer = Copy(m_VertexBuffer); m.m_IndexBuffer = Copy(m_IndexBuffer);
            m.m_VertexCount = m_VertexCount; m.indexFormat = indexFormat; m.bounds = bounds;
        }

        /// <summary>The built-in primitive meshes (Cube, Sphere, Capsule, Cylinder, Plane, Quad) with Unity's sizes.</summary>
        internal static Mesh Builtin(string name)
        {
            var mesh = new Mesh { name = name };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            void Quad(Vector3 c, Vector3 right, Vector3 up)
            {
                int s = v.Count;
                v.Add(c - right - up); v.Add(c - right + up); v.Add(c + right + up); v.Add(c + right - up);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            // A surface of revolution around y: radius and height for each ring, bottom to top.
            void Lathe(List<(float r, float y)> rings, int segments)
            {
                int s = v.Count;
                for (int i = 0; i < rings.Count; i++)
                {
                    for (int j = 0; j <= segments; j++)
                    {
                        float a = j * Mathf.PI * 2f / segments;
                        v.Add(new Vector3(Mathf.Cos(a) * rings[i].r, rings[i].y, Mathf.Sin(a) * rings[i].r));
                        uv.Add(new Vector2(j / (float)segments, i / (float)(rings.Count - 1)));
                    }
                }
                for (int i = 0; i + 1 < rings.Count; i++)
                {
                    for (int j = 0; j < segments; j++)
                    {
                        int a = s + i * (segments + 1) + j, b = a + segments + 1;
                        t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    }
                }
            }
            var rings = new List<(float, float)>();
            string kind = System.IO.Path.GetFileNameWithoutExtension(name);
            switch (kind)
            {
                case "Cube":
                    foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up, Vector3.down })
                    {
                        var right = Vector3.Cross(n, Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up) * 0.5f;
                        Quad(n * 0.5f, right, Vector3.Cross(right, n));
                    }
                    break;
                case "Sphere":
                    for (int i = 0; i <= 12; i++) { float a = -Mathf.PI / 2f + i * Mathf.PI / 12f; rings.Add((Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f)); }
                    Lathe(rings, 24);
                    break;
                case "Capsule":
                    for (int i = 0; i <= 12; i++)
                    {
                        float a = -Mathf.PI / 2f + i * Mathf.PI / 12f, r = Mathf.Cos(a) * 0.5f, y = Mathf.Sin(a) * 0.5f;
                        if (i <= 6) rings.Add((r, y - 0.5f));
                        if (i >= 6) rings.Add((r, y + 0.5f));
                    }
                    Lathe(rings, 24);
                    break;
                case "Cylinder":
                    // The caps share their rim vertices with the side, so RecalculateNormals
                    // blends the normals across the rim edges, unlike Unity's cylinder with its
                    // hard-edged caps.
                    rings.AddRange(new[] { (0f, -1f), (0.5f, -1f), (0.5f, 1f), (0f, 1f) });
                    Lathe(rings, 24);
                    break;
                case "Plane":
                    Quad(Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f);
                    break;
                default:
                    Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
                    break;
            }
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
