/*
 * Provides shared building blocks for world-space effect meshes. FxMesh owns one dynamic mesh on a
 * given object and keeps CPU copies of its positions, colours and four-component UVs. Callers
 * write vertices in world space through Pair, Quad, Ring or Hide, then call Apply to upload
 * positions and colours; Shape and Phase upload UVs immediately. UV z holds a shape id from
 * UltFx's constants and w holds a phase. UltFx supplies the lazily created materials,
 * camera-facing axes for billboards, colour helpers, a nearest-point search along a map's road,
 * and a child-object helper.
 */
using System;
using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    /// <summary>
    /// Vertex layout: strips use two vertices per pair (2i and 2i+1), and quads use four per quad
    /// (4q to 4q+3). Pair, Quad, Hide and Shape write into those slots.
    /// </summary>
    public sealed class FxMesh
    {
        public readonly Mesh mesh;
        public MeshRenderer Renderer { get; private set; }
        private readonly Vector3[] v;
        private readonly Color[] c;
        private readonly List<Vector4> uv;
        private readonly Transform owner;

        /// <summary>
        /// Arrays are sized once, and the vertex count never changes afterwards. UVs start at zero,
        /// so slots that are never set read as shape 0.
        /// </summary>
        private FxMesh(GameObject g, int vertices)
        {
            owner = g.transform;
            mesh = new Mesh { name = g.name };
            // Tells Unity the vertices will be rewritten often, as Apply does each frame.
            mesh.MarkDynamic();
            v = new Vector3[vertices];
            c = new Color[vertices];
            uv = new List<Vector4>(vertices);
            for (var i = 0; i < vertices; i++)
            {
                uv.Add(Vector4.zero);
            }
        }

        /// <summary>
        /// Builds a ribbon of pairs*2 vertices. uv.x runs from 0 to 1 along it (25 pairs step by
        /// 1/24), and uv.y is 0 on one side and 1 on the other. Each segment between pair i and
        /// pair i+1 becomes two triangles.
        /// </summary>
        public static FxMesh Strip(GameObject g, int pairs, float shape = UltFx.Band)
        {
            var m = new FxMesh(g, pairs * 2);
            var tris = new int[(pairs - 1) * 6];
            for (var i = 0; i < pairs; i++)
            {
                var t = (float)i / (pairs - 1);
                m.uv[i * 2] = new Vector4(t, 0f, shape, 0f);
                m.uv[i * 2 + 1] = new Vector4(t, 1f, shape, 0f);
            }
            var k = 0;
            for (var i = 0; i < pairs - 1; i++)
            {
                var a = i * 2;
                tris[k++] = a;
                tris[k++] = a + 1;
                tris[k++] = a + 2;
                tris[k++] = a + 1;
                tris[k++] = a + 3;
                tris[k++] = a + 2;
            }
            m.Finish(g, tris);
            return m;
        }

        /// <summary>
        /// Builds count separate quads with corner UVs of 0 or 1. The triangles (a, a+2, a+1) and
        /// (a+1, a+2, a+3) match the corner order Quad writes: bottom-left, bottom-right, top-left,
        /// top-right.
        /// </summary>
        public static FxMesh Quads(GameObject g, int count, float shape = UltFx.Disc)
        {
            var m = new FxMesh(g, count * 4);
            var tris = new int[count * 6];
            for (var i = 0; i < count; i++)
            {
                var a = i * 4;
                m.uv[a] = new Vector4(0f, 0f, shape, 0f);
                m.uv[a + 1] = new Vector4(1f, 0f, shape, 0f);
                m.uv[a + 2] = new Vector4(0f, 1f, shape, 0f);
                m.uv[a + 3] = new Vector4(1f, 1f, shape, 0f);
                var t = i * 6;
                tris[t] = a;
                tris[t + 1] = a + 2;
                tris[t + 2] = a + 1;
                tris[t + 3] = a + 1;
                tris[t + 4] = a + 2;
                tris[t + 5] = a + 3;
            }
            m.Finish(g, tris);
            return m;
        }

        /// <summary>
        /// Uploads the still-zero positions and colours with the fixed index list, then attaches a
        /// MeshFilter and MeshRenderer to g. Renderer stays unset until this runs, so Over can only
        /// follow Strip or Quads.
        /// </summary>
        private void Finish(GameObject g, int[] tris)
        {
            mesh.vertices = v;
            mesh.colors = c;
            mesh.SetUVs(0, uv);
            mesh.triangles = tris;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer = g.AddComponent<MeshRenderer>();
            // Every effect shares the one UltFx material, with shadows, light probes and
            // reflection probes switched off.
            Renderer.sharedMaterial = UltFx.Material;
            Renderer.shadowCastingMode = ShadowCastingMode.Off;
            Renderer.receiveShadows = false;
            Renderer.lightProbeUsage = LightProbeUsage.Off;
            Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Positions are stored relative to the owner, so callers pass world points and each vertex
        /// lands where intended for the owner's placement at the time of the call.
        /// </summary>
        private Vector3 L(Vector3 world) => owner.InverseTransformPoint(world);

        /// <summary>
        /// Writes both vertices of strip pair i with one colour; the change shows only after Apply.
        /// </summary>
        public void Pair(int i, Vector3 a, Vector3 b, Color col)
        {
            v[i * 2] = L(a);
            v[i * 2 + 1] = L(b);
            c[i * 2] = col;
            c[i * 2 + 1] = col;
        }

        /// <summary>
        /// Corners are centre ± right ± up, so right and up are half-extents: a size of 0.075 gives
        /// a coin 0.15 across.
        /// </summary>
        public void Quad(int q, Vector3 centre, Vector3 right, Vector3 up, Color col)
        {
            var a = q * 4;
            v[a] = L(centre - right - up);
            v[a + 1] = L(centre + right - up);
            v[a + 2] = L(centre - right + up);
            v[a + 3] = L(centre + right + up);
            for (var i = 0; i < 4; i++)
            {
                c[a + i] = col;
            }
        }

        /// <summary>
        /// Makes quad q invisible by clearing its colour while leaving its positions; this takes
        /// effect on the next Apply.
        /// </summary>
        public void Hide(int q)
        {
            var a = q * 4;
            for (var i = 0; i < 4; i++)
            {
                c[a + i] = Color.clear;
            }
        }

        /// <summary>
        /// Writes the same phase into every vertex's uv.w and uploads the UVs at once, without
        /// waiting for Apply.
        /// </summary>
        public void Phase(float phase)
        {
            for (var i = 0; i < uv.Count; i++)
            {
                var t = uv[i];
                t.w = phase;
                uv[i] = t;
            }
            mesh.SetUVs(0, uv);
        }

        /// <summary>
        /// Changes the shape id of one quad, then uploads the whole UV list.
        /// </summary>
        public void Shape(int q, float shape)
        {
            var a = q * 4;
            for (var i = 0; i < 4; i++)
            {
                var t = uv[a + i];
                t.z = shape;
                uv[a + i] = t;
            }
            mesh.SetUVs(0, uv);
        }

        /// <summary>
        /// Uploads positions and colours and refreshes the bounds, which Unity uses for culling,
        /// since the vertices move every frame.
        /// </summary>
        public void Apply()
        {
            mesh.vertices = v;
            mesh.colors = c;
            mesh.RecalculateBounds();
        }

        public void Ring(Vector3 centre, float radius, float width, int pairs, Func<float, Color> shade, float startAngle = 0f)
        {
            for (var i = 0; i < pairs; i++)
            {
                // Dividing by pairs - 1 puts the last pair at startAngle + 2π, on top of the
                // first, so the ring closes; with 25 pairs the step is 15°. The ring lies flat in
                // the XZ plane, and shade receives t from 0 to 1.
                var t = (float)i / (pairs - 1);
                var angle = startAngle + t * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The inner radius is clamped at zero, so a band wider than twice the radius
                // becomes a filled disc instead of folding over.
                var inner = Mathf.Max(0f, radius - width * 0.5f);
                var outer = radius + width * 0.5f;
                Pair(i, centre + dir * inner, centre + dir * outer, shade(t));
            }
        }

        /// <summary>
        /// Swaps to the overlay material and returns this, so the call can be chained onto Quads or
        /// Strip.
        /// </summary>
        public FxMesh Over()
        {
            Renderer.sharedMaterial = UltFx.OverMaterial;
            return this;
        }

        /// <summary>
        /// Destroys only the runtime Mesh, which Unity does not free along with its GameObject; the
        /// filter and renderer go with the object.
        /// </summary>
        public void Release()
        {
            if (mesh)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
    }

    public static class UltFx
    {
        /// <summary>
        /// Shape ids, stored as floats in uv.z by Quads, Strip and Shape.
        /// </summary>
        public const float Band = 0f;
        public const float Disc = 1f;
        public const float Leaf = 2f;
        public const float Fog = 3f;
        public const float Flame = 4f;
        public const float Star = 5f;
        public const float Skull = 6f;
        public const float Crescent = 7f;
        public const float Box = 8f;
        public const float Shard = 9f;
        public const float Rune = 10f;
        public const float Puff = 11f;

        public static readonly Color Gold = new Color(1f, 0.74f, 0.26f, 1f);
        public static readonly Color Rage = new Color(1f, 0.18f, 0.05f, 1f);
        public static readonly Color Swift = new Color(0.50f, 1f, 0.30f, 1f);
        public static readonly Color Grave = new Color(0.30f, 1f, 0.55f, 1f);
        public static readonly Color Ice = new Color(0.45f, 0.82f, 1f, 1f);
        public static readonly Color Moon = new Color(0.82f, 0.88f, 1f, 1f);
        public static readonly Color Plague = new Color(0.55f, 0.78f, 0.45f, 1f);
        public static readonly Color Sun = new Color(1f, 0.80f, 0.30f, 1f);
        public static readonly Color Root = new Color(0.42f, 1f, 0.36f, 1f);
        public static readonly Color Soul = new Color(0.72f, 0.32f, 1f, 1f);
        public static readonly Color Storm = new Color(0.55f, 0.84f, 1f, 1f);
        public static readonly Color Dawn = new Color(1f, 0.56f, 0.42f, 1f);
        public static readonly Color Starlight = new Color(0.60f, 0.55f, 1f, 1f);
        public static readonly Color Oblivion = new Color(0.42f, 1f, 0.86f, 1f);

        private static Material material;
        private static Material over;

        /// <summary>
        /// Created on first use from the Effects/UltimateFx resource, falling back to the URP Unlit
        /// shader when that can't be loaded. Unity's null check rebuilds it if it has been
        /// destroyed.
        /// </summary>
        public static Material Material
        {
            get
            {
                if (!material)
                {
                    var shader = Resources.Load<Shader>("Effects/UltimateFx");
                    material = new Material(shader ? shader : Shader.Find("Universal Render Pipeline/Unlit"))
                    {
                        name = "Ultimate fx"
                    };
                }
                return material;
            }
        }

        public static Material OverMaterial
        {
            get
            {
                if (!over)
                {
                    // Copies Material's shader and properties, then sets the blend to One /
                    // OneMinusSrcAlpha and the queue to 5 above Transparent (3005), so it draws
                    // after ordinary transparent objects.
                    over = new Material(Material) { name = "Ultimate fx over" };
                    over.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                    over.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    over.SetFloat("_Intensity", 1f);
                    over.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 5;
                }
                return over;
            }
        }

        public static Camera ViewOverride;
        /// <summary>
        /// ViewOverride, when set and still alive, takes precedence over Camera.main.
        /// </summary>
        public static Camera View => ViewOverride ? ViewOverride : Camera.main;

        /// <summary>
        /// Returns the camera's right and up vectors so quads face the viewer; with no camera it
        /// falls back to the world X and Y axes.
        /// </summary>
        public static void Facing(out Vector3 right, out Vector3 up)
        {
            var view = View;
            if (view)
            {
                right = view.transform.right;
                up = view.transform.up;
                return;
            }
            right = Vector3.right;
            up = Vector3.up;
        }

        /// <summary>
        /// Returns c with its alpha clamped to 0..1, so callers may pass fades that overshoot, such
        /// as negative values.
        /// </summary>
        public static Color A(Color c, float alpha)
        {
            c.a = Mathf.Clamp01(alpha);
            return c;
        }

        /// <summary>
        /// Scales a colour so its strongest channel is 1, sets alpha to 1, then blends 12% toward
        /// white: (0.5, 0.25, 0) becomes (1, 0.5, 0) and then (1, 0.56, 0.12). Near-black colours
        /// with a peak under 0.001 come back unchanged, which avoids dividing by almost zero.
        /// </summary>
        public static Color Bright(Color c)
        {
            var peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (peak < 1e-3f)
            {
                return c;
            }
            c = new Color(c.r / peak, c.g / peak, c.b / peak, 1f);
            return Color.Lerp(c, Color.white, 0.12f);
        }

        /// <summary>
        /// Finds the distance along the map's road, between lo and hi (capped at the road length),
        /// whose point is nearest to point horizontally. It samples every 0.05 and compares squared
        /// XZ distance, ignoring height; lo 0 to hi 2 takes 41 samples. If lo exceeds the capped
        /// hi, no sample runs and lo is returned.
        /// </summary>
        public static float RoadDistance(MapDef map, Vector3 point, float lo, float hi)
        {
            var best = lo;
            var bestDistance = float.MaxValue;
            hi = Mathf.Min(hi, map.length);
            for (float d = lo; d <= hi; d += 0.05f)
            {
                var s = map.At(d);
                var distance = (s.x - point.x) * (s.x - point.x) + (s.z - point.z) * (s.z - point.z);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Creates a named GameObject. With a parent, passing false keeps its local transform at
        /// the defaults, so it sits at the parent's origin rather than the world origin.
        /// </summary>
        public static GameObject Object(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent)
            {
                go.transform.SetParent(parent, false);
            }
            return go;
        }
    }
}
