/*
 * Draws a firefly swarm baked once into a single mesh, whose vertex data (quad corner, random
 * value with list position, waiting point at the forest edge) lets the material's shader place and
 * animate every firefly. Each frame the component only eases two values and passes them to the
 * shader. Combat and boss state arrive through the static Tick. Update moves gather and fade
 * toward their targets, publishes them through the static Gather and Fade, and writes them, with a
 * running clock and a visible-count threshold, into a MaterialPropertyBlock on a child renderer
 * that Start creates. Outside Play mode, or without a material, the component switches itself off
 * in Start.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    // Светлячки: по умолчанию 36 штук на «Высоком» и 60 на «Ультра», одним мешем. В перерыве
    // слетаются к полю, на волне разлетаются к краю леса; на волне босса меркнут.
    public sealed class ArenaFireflies : MonoBehaviour
    {
        // Состояние боя передаётся снаружи через Tick.
        public static float Gather { get; private set; } = 1f;
        public static float Fade { get; private set; } = 1f;
        public Material material;
        [Tooltip("Светлячков на «Высоком» и на «Ультра».")]
        public int highCount = 36;
        [Tooltip("Светлячков на «Высоком» и на «Ультра».")]
        public int ultraCount = 60;
        [Tooltip("Где кружат в перерыве: прямоугольник над полем и ручьём (мир: x0, z0, x1, z1) и высота над землёй, м.")]
        public Vector4 fieldArea = new Vector4(-6f, -3.6f, 6.1f, 3.3f);
        public Vector2 fieldHeight = new Vector2(0.7f, 1.6f);
        [Tooltip("Где ждут во время волны: полосы края леса (x0, z0, x1, z1), доля светлячков в каждой — w; левый край под панелью игроков не берётся.")]
        public Vector4[] edgeAreas = new Vector4[]
        {
            new Vector4(-6f, 3.95f, 6.4f, 4.7f),
            new Vector4(-7.9f, -3.3f, -6.75f, 3.5f),
            new Vector4(6.9f, -3.2f, 9f, 3.3f),
        };
        public float[] edgeShare = new float[] { 0.45f, 0.3f, 0.25f };
        public Vector2 edgeHeight = new Vector2(0.5f, 1.3f);
        [Tooltip("Секунды: слететься в перерыве, разлететься на старте волны, погаснуть/загореться на волне босса.")]
        public float gatherSeconds = 5f;
        [Tooltip("Секунды: слететься в перерыве, разлететься на старте волны, погаснуть/загореться на волне босса.")]
        public float scatterSeconds = 1.5f;
        [Tooltip("Секунды: слететься в перерыве, разлететься на старте волны, погаснуть/загореться на волне босса.")]
        public float fadeSeconds = 1.5f;
        public int seed = 20261027;

        static readonly int GatherId = Shader.PropertyToID("_Gather");
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int CountId = Shader.PropertyToID("_Count");
        static readonly int ClockId = Shader.PropertyToID("_Clock");

        /// <summary>
        /// Targets shared by all instances. reported stays false until the first Tick, so nothing
        /// snaps before the real state is known.
        /// </summary>
        static bool combat, boss, reported;

        /// <summary>
        /// Runs at SubsystemRegistration so the flags start clean in Play mode even when domain
        /// reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            combat = boss = reported = false;
        }

        /// <summary>
        /// Only stores the targets; the easing toward them happens in Update, so callers may call
        /// this every frame or only on change.
        /// </summary>
        public static void Tick(bool combatNow, bool bossNow)
        {
            combat = combatNow;
            boss = bossNow;
            reported = true;
        }

        ArenaEnvironment environment;
        MeshRenderer view;
        Mesh mesh;
        MaterialPropertyBlock block;
        float gather = 1f, fade = 1f, clock;
        bool snapped;

        void Start()
        {
            // Bailing out here leaves view null, which is also what the guard at the top of Update
            // checks.
            if (!Application.isPlaying || !material) { enabled = false; return; }
            environment = GetComponentInParent<ArenaEnvironment>();
            // Built once for the larger count, so switching between High and Ultra needs no
            // rebuild; _Count limits how many are drawn.
            mesh = Build(Mathf.Max(highCount, ultraCount));
            var child = new GameObject("Firefly swarm mesh");
            child.transform.SetParent(transform, false);
            // The child sits at the world origin with no rotation because the baked vertex
            // positions are world coordinates.
            child.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            view = child.AddComponent<MeshRenderer>();
            view.sharedMaterial = material;
            view.shadowCastingMode = ShadowCastingMode.Off;
            view.receiveShadows = false;
            view.lightProbeUsage = LightProbeUsage.Off;
            view.reflectionProbeUsage = ReflectionProbeUsage.Off;
            block = new MaterialPropertyBlock();
        }

        void OnDestroy()
        {
            // The mesh is created at runtime and owned here, so it is destroyed with the
            // component.
            if (mesh) Destroy(mesh);
        }

        void Update()
        {
            if (!view) return;
            // A parent ArenaEnvironment's quality wins; without one, the global
            // GraphicsQuality.Level is used.
            int level = environment ? environment.quality : GraphicsQuality.Level;
            bool shown = GraphicsQuality.FirefliesAvailable(level) && GraphicsQuality.FirefliesSetting;
            if (view.enabled != shown) view.enabled = shown;

            // Under a fixed capture framerate, recorded frames advance by exactly
            // captureDeltaTime; otherwise unscaled time keeps the swarm moving when timeScale is
            // 0.
            float dt = Time.captureFramerate > 0 ? Time.captureDeltaTime : Time.unscaledDeltaTime;
            float g = combat ? 0f : 1f, f = boss ? 0f : 1f;
            // The first frame after a Tick jumps straight to the reported state, so a scene that
            // opens mid-wave doesn't show a scatter.
            if (!snapped && reported) { gather = g; fade = f; snapped = true; }
            // The rate depends on direction: gathering (target above current) uses gatherSeconds,
            // scattering uses scatterSeconds. At dt 0.02, gathering over 5 s moves 0.004 per
            // frame, while scattering over 1.5 s moves about 0.013.
            gather = Mathf.MoveTowards(gather, g, dt / (g > gather ? gatherSeconds : scatterSeconds));
            fade = Mathf.MoveTowards(fade, f, dt / fadeSeconds);
            clock += dt;
            // Published before the visibility check, so the statics stay current even when the
            // swarm is hidden.
            Gather = gather;
            Fade = fade;
            if (!shown) return;

            int maxCount = Mathf.Max(highCount, ultraCount);
            int count = level >= 3 ? ultraCount : highCount;
            block.SetFloat(GatherId, gather);
            block.SetFloat(FadeId, fade);
            block.SetFloat(ClockId, clock);
            // The threshold is on the same scale as the (i + 0.5) / maxCount list positions baked
            // into uv1.y. On High with 36 of 60 it is 35.5 / 60 ≈ 0.592.
            block.SetFloat(CountId, (count - 0.5f) / maxCount);
            view.SetPropertyBlock(block);
        }

        // Четыре вершины на светлячка; uv0: угол квада, uv1: случайное число и положение
        // в списке, uv2: точка в зоне ожидания.
        Mesh Build(int count)
        {
            var random = new System.Random(seed);
            // Uniform value in [a, b) from a seeded generator, so every run bakes the same layout.
            float R(float a, float b) => a + (float)random.NextDouble() * (b - a);
            float total = 0;
            // Shares are normalised by their total, so they need not sum to 1.
            foreach (float s in edgeShare) total += s;
            var verts = new System.Collections.Generic.List<Vector3>();
            var uv0 = new System.Collections.Generic.List<Vector2>();
            var uv1 = new System.Collections.Generic.List<Vector2>();
            var uv2 = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i < count; i++)
            {
                Vector3 field = new Vector3(R(fieldArea.x, fieldArea.z), R(fieldHeight.x, fieldHeight.y), R(fieldArea.y, fieldArea.w));
                // Multiples of the golden ratio modulo 1 spread evenly, so every band gets close
                // to its share. With shares summing to 1: i = 1 gives 0.618 → band 1, i = 2 gives
                // 0.236 → band 0, i = 3 gives 0.854 → band 2.
                float pick = (float)((i * 0.618034) % 1.0) * total; // золотое сечение: доли по полоскам ровно
                int edge = 0;
                float acc = edgeShare[0];
                while (edge < edgeAreas.Length - 1 && pick > acc) acc += edgeShare[++edge];
                Vector4 a = edgeAreas[edge];
                // The rectangle packs x0, z0, x1, z1, so x and w bound Z while the height goes
                // into Y.
                Vector3 edge3 = new Vector3(R(a.x, a.z), R(edgeHeight.x, edgeHeight.y), R(a.y, a.w));
                Vector2 rest = new Vector2((float)random.NextDouble(), (i + 0.5f) / count);
                int start = verts.Count;
                // All four vertices share the field point; the shader spreads them by corner, and
                // indices 0-1-2 and 0-2-3 form the quad.
                foreach (Vector2 corner in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
                {
                    verts.Add(field);
                    uv0.Add(corner);
                    uv1.Add(rest);
                    uv2.Add(edge3);
                }
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var result = new Mesh
            {
                name = "Firefly swarm",
            };
            result.SetVertices(verts);
            result.SetUVs(0, uv0);
            result.SetUVs(1, uv1);
            result.SetUVs(2, uv2);
            result.SetTriangles(tris, 0);
            // Set by hand because the vertices collapse onto points the shader moves. The box
            // spans x −19..21, y −2.5..5.5 and z −11.5..12.5, which covers every field and edge
            // area.
            result.bounds = new Bounds(new Vector3(1, 1.5f, 0.5f), new Vector3(40, 8, 24));
            return result;
        }
    }
}
