// Stand-in for Unity's engine: renderers (materials shared and instanced, property blocks, world bounds from
// the mesh and transform), skinning by bones for BakeMesh, trails that record their path, lines, lights, LOD
// groups, reflection probes, render and quality settings, gradients and curves. There is no renderer: these
// keep their values for the game to read back.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public partial class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private bool m_Instanced;
        private readonly Dictionary<int, PropertySheet> m_Blocks = new Dictionary<int, PropertySheet>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; m_Instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); m_Instanced = false; } }

        /// <summary>Unity's instance: the first read copies the shared material, which this renderer then owns.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                if (!m_Instanced && m_Materials[0]) { m_Materials[0] = new Material(m_Materials[0]) { name = m_Materials[0].name + " (Instance)" }; m_Instanced = true; }
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>The block's values for all materials (index -1) or for one material; null removes them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_Blocks.Remove(materialIndex); return; }
            if (!m_Blocks.TryGetValue(materialIndex, out var sheet)) m_Blocks[materialIndex] = sheet = new PropertySheet();
            sheet.CopyFrom(properties.m_Properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out var sheet)) dest.m_Properties.CopyFrom(sheet);
        }

        /// <summary>The world-space box: the local bounds carried through the transform.</summary>
        public Bounds bounds => Collider.LocalBoundsToWorld(localBounds, BoundsSpace);
        private Bounds? m_LocalBounds;
        public Bounds localBounds { get => m_LocalBounds ?? DefaultLocalBounds; set => m_LocalBounds = value; }
        internal virtual Bounds DefaultLocalBounds => new Bounds();
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds DefaultLocalBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds(); } }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> m_BlendShapeWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds DefaultLocalBounds => sharedMesh ? sharedMesh.bounds : new Bounds();
        internal override Matrix4x4 BoundsSpace => (rootBone ? rootBone : transform).localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => m_BlendShapeWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_BlendShapeWeights[index] = value;

        /// <summary>The mesh skinned by the bones' current poses (linear blend of bone * bindpose), in this renderer's space; with the renderer's scale applied when useScale.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Blend shape weights set through SetBlendShapeWeight are not applied. The bake starts
            // from the shared mesh's own vertices and normals, whereas Unity's BakeMesh includes
            // the current blend shape deformation.
            mesh.Clear();
            if (!sharedMesh) return;
            sharedMesh.CopyTo(mesh);
            var weights = sharedMesh.boneWeights;
            var poses = sharedMesh.bindposes;
            var toLocal = useScale ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse : transform.worldToLocalMatrix;
            if (weights.Length == 0 || bones == null || bones.Length == 0)
            {
                if (useScale) { var v0 = mesh.vertices; var s = transform.lossyScale; for (int i = 0; i < v0.Length; i++) v0[i] = Vector3.Scale(v0[i], s); mesh.vertices = v0; }
                return;
            }
            var skin = new Matrix4x4[bones.Length];
            for (int b = 0; b < bones.Length; b++) skin[b] = bones[b] && b < poses.Length ? toLocal * bones[b].localToWorldMatrix * poses[b] : Matrix4x4.identity;
            var v = mesh.vertices;
            var n = mesh.normals;
            for (int i = 0; i < v.Length && i < weights.Length; i++)
            {
                var w = weights[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
                    if (i < n.Length) q += skin[bone].MultiplyVector(n[i]) * weight;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                v[i] = p;
                if (i < n.Length) n[i] = q.normalized;
            }
            mesh.vertices = v;
            mesh.normals = n;
        }
    }

    public partial class LineRenderer : Renderer
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        public int positionCount { get => m_Positions.Count; set { while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); if (value >= 0 && m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value); } }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        /// <summary>
        /// Unity's line bounds also grow by the line's width. Here the box spans only the points,
        /// so a line with one position, or with all positions equal, gives a box of zero size.
        /// TrailRenderer reuses PointBounds and behaves the same way.
        /// </summary>
        internal override Bounds DefaultLocalBounds => PointBounds(m_Positions, useWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity);

        internal static Bounds PointBounds(IList<Vector3> points, Matrix4x4 toLocal)
        {
            if (points.Count == 0) return new Bounds();
            var b = new Bounds(toLocal.MultiplyPoint3x4(points[0]), Vector3.zero);
            foreach (var p in points) b.Encapsulate(toLocal.MultiplyPoint3x4(p));
            return b;
        }
    }

    /// <summary>Records the object's path while emitting: a point when it has moved minVertexDistance, dropped after time seconds.</summary>
    public partial class TrailRenderer : Renderer
    {
        private readonly List<(Vector3 p, float t)> m_Points = new List<(Vector3, float)>();
        public TrailRenderer() { Registry<TrailRenderer>.Add(this); }
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => m_Points.Count;
        public void Clear() => m_Points.Clear();
        public void AddPosition(Vector3 position) => m_Points.Add((position, Time.time));
        public void SetPosition(int index, Vector3 position) => m_Points[index] = (position, m_Points[index].t);
        internal override Bounds DefaultLocalBounds => LineRenderer.PointBounds(m_Points.ConvertAll(x => x.p), transform.worldToLocalMatrix);

        private void Step()
        {
            float now = Time.time;
            m_Points.RemoveAll(x => now - x.t > time);
            if (!emitting || !enabled) return;
            var pos = transform.position;
            if (m_Points.Count == 0 || (m_Points[m_Points.Count - 1].p - pos).magnitude >= minVertexDistance) m_Points.Add((pos, now));
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFrame() => StandIn.PlayerHooks.Frame.Add(() => { foreach (var t in Registry<TrailRenderer>.Live()) t.Step(); });
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
    }

    public partial class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public Texture customBakedTexture { get; set; }
        public int importance { get; set; } = 1;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        /// <summary>Pins the level to draw (-1: by screen size); nothing is drawn here.</summary>
        public void ForceLOD(int index) { }
    }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Light sun { get; set; }
    }

    public static partial class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int vSyncCount { get; set; } = 1;

    }

    public partial struct GradientColorKey { public GradientColorKey(Color col, float time) { color = col; this.time = time; } public Color color; public float time; }
    public partial struct GradientAlphaKey { public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } public float alpha; public float time; }

    public partial class Gradient
    {
        /// <summary>
        /// The getters return the stored arrays and the setters keep the array passed in, so
        /// changing an element alters this gradient. Unity's colorKeys and alphaKeys hand out and
        /// take in copies.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = (GradientColorKey[])colorKeys.Clone(); this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); }
    }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time, value, inTangent, outTangent;
    }

    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        private Keyframe[] m_Keys;
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone(); }

        /// <summary>A straight line between the two points; both tangents are its slope.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }
}
