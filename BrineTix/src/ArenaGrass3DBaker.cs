/*
 * Serializes the clump list to bytes and reads it back, and turns one chunk of clumps into a
 * packed mesh. Source.From puts each model through its matrix once; Prepare then places every
 * clump's copy of its model with its own position, yaw, scale and colour, packing positions
 * relative to a rounded origin. Prepare touches no Unity objects and can run on a worker, but it
 * needs Init to have built the gamma table first; Create then uploads the packed buffers. Bake
 * runs these steps in a row on the calling thread.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    // Построитель травы арены 1: запись и чтение списка пучков и сборка из него мешей с 16-байтными вершинами.
    public static class ArenaGrass3DBaker
    {
        const int MAGIC = 826754898;
        public const int Version = 1;

        // Группы кусков
        public const int HybridWheat = 0;
        public const int Only3DWheat = 1;
        public const int Grass = 2;
        public const int UltraGrass = 3;

        /// <summary>
        /// Layout: header ints, matrix count and 16 floats per matrix, chunk count, then per chunk
        /// a length-prefixed name, group as one byte and clump count, then 45 bytes per clump (one
        /// source byte and eleven floats); Read mirrors this order exactly.
        /// </summary>
        public static byte[] Write(IList<Matrix4x4> sourceMatrices, IList<Chunk> chunks)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                w.Write(MAGIC); w.Write(Version);
                w.Write(sourceMatrices.Count);
                foreach (var m in sourceMatrices)
                    for (int i = 0; i < 16; i++) w.Write(m[i]);
                w.Write(chunks.Count);
                foreach (var c in chunks)
                {
                    w.Write(c.name);
                    w.Write((byte)c.group);
                    w.Write(c.clumps.Length);
                    foreach (var t in c.clumps)
                    {
                        w.Write(t.source);
                        w.Write(t.p.x); w.Write(t.p.y); w.Write(t.p.z);
                        w.Write(t.yaw); w.Write(t.scale); w.Write(t.scaleY);
                        w.Write(t.random); w.Write(t.lift);
                        w.Write(t.tint.r); w.Write(t.tint.g); w.Write(t.tint.b); // альфа не пишется — при чтении она всегда 1
                    }
                }
                return stream.ToArray();
            }
        }

        public static List<Chunk> Read(byte[] data, out Matrix4x4[] sourceMatrices)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                // Both header values must match, otherwise the data is rejected with
                // InvalidDataException.
                if (r.ReadInt32() != MAGIC || r.ReadInt32() != Version)
                    throw new System.IO.InvalidDataException("Arena grass clumps: unknown format");
                sourceMatrices = new Matrix4x4[r.ReadInt32()];
                for (int i = 0; i < sourceMatrices.Length; i++)
                {
                    var m = new Matrix4x4();
                    for (int k = 0; k < 16; k++) m[k] = r.ReadSingle();
                    sourceMatrices[i] = m;
                }
                var chunks = new List<Chunk>(r.ReadInt32());
                // The list was created with capacity equal to the stored chunk count, and Capacity
                // is read once before any Add, so it serves as the loop count.
                for (int g = chunks.Capacity; g > 0; g--)
                {
                    var c = new Chunk { name = r.ReadString(), group = r.ReadByte() };
                    c.clumps = new Clump[r.ReadInt32()];
                    for (int i = 0; i < c.clumps.Length; i++)
                    {
                        var t = new Clump();
                        t.source = r.ReadByte();
                        t.p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        t.yaw = r.ReadSingle(); t.scale = r.ReadSingle(); t.scaleY = r.ReadSingle();
                        t.random = r.ReadSingle(); t.lift = r.ReadSingle();
                        t.tint = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f);
                        c.clumps[i] = t;
                    }
                    chunks.Add(c);
                }
                return chunks;
            }
        }

        /// <summary>
        /// Scales an sRGB byte by a linear factor in linear space and converts back, rounded and
        /// clamped; 255 with factor 0.5 gives about 188. Needs Init to have run.
        /// </summary>
        static byte Mul(byte srgb, float linear)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(255f * Mathf.LinearToGammaSpace(gammaToLinear[srgb] * linear)), 0, 255);
        }

        static float[] gammaToLinear;

        /// <summary>
        /// Builds the 256-entry sRGB-to-linear table once; later calls return at once.
        /// </summary>
        public static void Init()
        {
            if (gammaToLinear != null) return;
            var g = new float[256];
            for (int i = 0; i < 256; i++) g[i] = Mathf.GammaToLinearSpace(i / 255f);
            gammaToLinear = g;
        }

        /// <summary>
        /// Hands back the origin the caller must place the mesh at, since vertices are relative to
        /// it.
        /// </summary>
        public static Mesh Bake(Chunk chunk, Source[] sources, out Vector3 origin)
        {
            Init();
            var baked = Prepare(chunk, sources);
            origin = baked.origin;
            return Create(baked);
        }

        // 16-байтная вершина: положение и UV в half, нормаль в SNorm8, цвет в UNorm8
        internal struct PackedVertex
        {
            /// <summary>
            /// Field order and sizes must match Layout: four half positions with w set to 1, four
            /// signed-byte normals, four byte colours and two half UVs.
            /// </summary>
            public ushort px, py, pz, pw;
            public sbyte nx, ny, nz, nw;
            public byte r, g, b, a;
            public ushort u, v;
        }

        /// <summary>
        /// Output of Prepare: exactly one of wide (32-bit) or narrow (16-bit) indices is set, and
        /// vertices and bounds are relative to origin.
        /// </summary>
        public sealed class Prepared
        {
            internal PackedVertex[] vertices;
            internal int[] wide;
            internal ushort[] narrow;
            internal int indexCount;
            public Bounds bounds;
            public Vector3 origin;
            public string name;
        }

        public sealed class Chunk
        {
            public string name;
            public int group;
            public Clump[] clumps;
        }

        /// <summary>
        /// source indexes the Source array; yaw is in degrees about y; scale applies to x and z and
        /// scaleY to y; random and the scaled model height end up in the UV; lift raises colours
        /// where vertex alpha is low.
        /// </summary>
        public struct Clump
        {
            public byte source;
            public Vector3 p;
            public float yaw, scale, scaleY, random, lift;
            public Color tint;
        }

        // Модель пучка, уже приведённая своей матрицей
        public sealed class Source
        {
            /// <summary>
            /// v and n are already transformed by the model's matrix, t holds triangle indices into
            /// them, and height is the y span of v.
            /// </summary>
            public Vector3[] v;
            public Vector3[] n;
            public Color32[] c;
            public int[] t;
            public float height;

            /// <summary>
            /// Normals go through MultiplyVector and are renormalized; colours and triangles are
            /// taken as the mesh returns them.
            /// </summary>
            public static Source From(Mesh mesh, Matrix4x4 m)
            {
                var source = new Source();
                var vertices = mesh.vertices;
                var normals = mesh.normals;
                source.v = new Vector3[vertices.Length];
                source.n = new Vector3[normals.Length];
                for (int i = 0; i < vertices.Length; i++)
                    source.v[i] = m.MultiplyPoint3x4(vertices[i]);
                for (int i = 0; i < normals.Length; i++)
                    source.n[i] = m.MultiplyVector(normals[i]).normalized;
                source.c = mesh.colors32;
                source.t = mesh.triangles;
                float min = float.MaxValue, max = float.MinValue;
                foreach (var p in source.v)
                {
                    if (p.y < min) min = p.y;
                    if (p.y > max) max = p.y;
                }
                source.height = max - min;
                return source;
            }
        }

        /// <summary>
        /// All attributes share stream 0 in this order, matching PackedVertex.
        /// </summary>
        static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float16, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.SNorm8, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 0),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2, 0),
        };

        /// <summary>
        /// Picks the index format by which array Prepare filled and sets one submesh with the
        /// precomputed bounds without recalculating them; UploadMeshData(true) drops the CPU copy,
        /// so the mesh is not readable afterwards.
        /// </summary>
        public static Mesh Create(Prepared p)
        {
            var mesh = new Mesh
            {
                name = "Arena1 " + p.name,
                hideFlags = HideFlags.DontSave,
            };
            mesh.SetVertexBufferParams(p.vertices.Length, Layout);
            mesh.SetVertexBufferData(p.vertices, 0, 0, p.vertices.Length);
            if (p.wide != null)
            {
                mesh.SetIndexBufferParams(p.indexCount, IndexFormat.UInt32);
                mesh.SetIndexBufferData(p.wide, 0, 0, p.indexCount);
            }
            else
            {
                mesh.SetIndexBufferParams(p.indexCount, IndexFormat.UInt16);
                mesh.SetIndexBufferData(p.narrow, 0, 0, p.indexCount);
            }
            mesh.subMeshCount = 1;
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, p.indexCount) { bounds = p.bounds, vertexCount = p.vertices.Length },
                MeshUpdateFlags.DontRecalculateBounds);
            mesh.bounds = p.bounds;
            mesh.UploadMeshData(true);
            return mesh;
        }

        // Тяжёлая часть сборки без вызовов Unity-объектов — её можно гонять в фоновом потоке
        public static Prepared Prepare(Chunk chunk, Source[] sources)
        {
            // First pass sizes every array: each clump adds its model's full vertex and index
            // counts.
            int vertexCount = 0, indexCount = 0;
            foreach (var t in chunk.clumps)
            {
                vertexCount += sources[t.source].v.Length;
                indexCount += sources[t.source].t.Length;
            }
            var v = new Vector3[vertexCount];
            var n = new Vector3[vertexCount];
            var col = new Color32[vertexCount];
            var uv = new Vector2[vertexCount];
            var idx = new int[indexCount];
            int vertex = 0;
            int triangle = 0;
            foreach (var clump in chunk.clumps)
            {
                var t = clump;
                var source = sources[t.source];
                int first = vertex;
                var rotation = Quaternion.Euler(0f, t.yaw, 0f);
                var scale = new Vector3(t.scale, t.scaleY, t.scale);
                float height = source.height * t.scaleY;
                for (int i = 0; i < source.v.Length; i++)
                {
                    // The model is scaled per axis, turned by yaw, then moved to the clump
                    // position.
                    v[vertex] = t.p + rotation * Vector3.Scale(source.v[i], scale);
                    // Normals are divided by the scale rather than multiplied, the
                    // inverse-transpose of a scaling, so they stay perpendicular under uneven
                    // scale.
                    n[vertex] = (rotation * new Vector3(source.n[i].x / scale.x, source.n[i].y / scale.y, source.n[i].z / scale.z)).normalized;

                    var color = source.c[i];
                    // Lift is full where vertex alpha is 0 and gone at 255; with lift 0.5 and
                    // alpha 0, a channel of 100 becomes 100 + 155 × 0.5 = 177.5, rounded to 178,
                    // before Mul applies the tint.
                    float lift = t.lift * (1f - color.a / 255f);
                    byte Lift(byte x) { return (byte)Mathf.RoundToInt(x + (255 - x) * lift); }
                    col[vertex] = new Color32(Mul(Lift(color.r), t.tint.r), Mul(Lift(color.g), t.tint.g), Mul(Lift(color.b), t.tint.b), color.a);

                    // Every vertex of a clump shares one UV: the clump's random value and its
                    // scaled model height.
                    uv[vertex++] = new Vector2(t.random, height);
                }
                foreach (int index in source.t)
                    idx[triangle++] = first + index;
            }

            // Bounds start from the first vertex, so a chunk needs at least one vertex.
            var bounds = new Bounds(v[0], Vector3.zero);
            foreach (var point in v) bounds.Encapsulate(point);
            // Origin is the bounds centre on x and z rounded to 0.1, with y 0; centre (12.34, 1.2,
            // -5.67) gives (12.3, 0, -5.7). Storing positions relative to it keeps the half floats
            // small, where their precision is finer.
            var origin = new Vector3(
                Mathf.Round(bounds.center.x * 10f) / 10f,
                0f,
                Mathf.Round(bounds.center.z * 10f) / 10f);

            var packed = new PackedVertex[vertexCount];
            for (int i = 0; i < packed.Length; i++)
            {
                var position = v[i] - origin;
                var normal = n[i];
                var color = col[i];
                // Normals map -1..1 onto -127..127 with w left 0; alpha keeps the model's own
                // value.
                packed[i] = new PackedVertex
                {
                    px = Mathf.FloatToHalf(position.x), py = Mathf.FloatToHalf(position.y), pz = Mathf.FloatToHalf(position.z), pw = Mathf.FloatToHalf(1f),
                    nx = (sbyte)Mathf.RoundToInt(normal.x * 127f), ny = (sbyte)Mathf.RoundToInt(normal.y * 127f), nz = (sbyte)Mathf.RoundToInt(normal.z * 127f),
                    r = color.r, g = color.g, b = color.b, a = color.a,
                    u = Mathf.FloatToHalf(uv[i].x), v = Mathf.FloatToHalf(uv[i].y)
                };
            }

            var prepared = new Prepared { vertices = packed, indexCount = idx.Length, origin = origin, name = chunk.name };

            // Above 65000 vertices the 32-bit indices are kept; otherwise every index is below
            // 65000 and fits in 16 bits.
            if (packed.Length > 65000)
                prepared.wide = idx;
            else
            {
                prepared.narrow = new ushort[idx.Length];
                for (int i = 0; i < idx.Length; i++)
                    prepared.narrow[i] = (ushort)idx[i];
            }

            // Bounds are shifted into the same origin-relative space as the packed positions
            // before padding.
            prepared.bounds = new Bounds(bounds.center - origin, bounds.size);
            prepared.bounds.Expand(new Vector3(0.4f, 0.1f, 0.4f));

            return prepared;
        }
    }
}
