/*
 * Draws a ground zone as a ribbon laid along the map path at the zone's distance. Sample receives
 * each simulation snapshot and redraws. Update advances a presentation clock between snapshots,
 * never more than 0.1 s past the last one. Finish either removes the ribbon at once or plays a
 * blast and scorch before it destroys itself. The strip grows from its start length to its end
 * length over the zone's life, collapses in the last 0.15 s, and passes timing values to the
 * shader through a per-renderer property block.
 */
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    // One visual command per snapshot: add, collapse, blast. The cached ribbon rides the map
    // curve and the one shared material animates itself, so a busy lane creates no per-frame
    // GameObjects. Once blasted it holds for the scorch linger with no simulation underneath.
    public sealed class AbyssVisual : MonoBehaviour
    {
        public const float CollapseSeconds = 0.15f;
        public const float FlashSeconds = 0.35f;
        public const float ScorchSeconds = 1.2f;
        private const int Segments = 36;
        private const float Height = 0.17f;
        private const float Width = 1.15f;

        private static readonly int AgeId = Shader.PropertyToID("_Age");
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int PulseId = Shader.PropertyToID("_Pulse");
        private static readonly int PulsePosId = Shader.PropertyToID("_PulsePos");
        private static readonly int CollapseId = Shader.PropertyToID("_Collapse");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int ScorchId = Shader.PropertyToID("_Scorch");
        private static readonly int AspectId = Shader.PropertyToID("_Aspect");
        private static Material shared;

        /// <summary>
        /// 37 vertex pairs, one pair per cross-section, give 36 quads.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[(Segments + 1) * 2];
        private GroundZone zone;
        private MapDef map;
        private Mesh mesh;
        private MeshRenderer view;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Time of the last snapshot, or -1 before any.
        /// </summary>
        private float sampled = -1f;
        private float clock = -1f;
        /// <summary>
        /// -1 means no blast; otherwise seconds since Finish started the blast.
        /// </summary>
        private float blastAge = -1f;
        private bool started;

        public bool Visible { get { return view != null && view.enabled; } }
        public bool Blasting { get { return blastAge >= 0f; } }
        public float Clock { get { return clock; } }
        public System.Action Landed;
        public System.Action Blasted;

        private void Build()
        {
            mesh = new Mesh { name = "Abyss strip" };
            mesh.MarkDynamic();
            // Uv.x runs along the strip from 0 to 1; v runs across the width.
            var uv = new Vector2[vertices.Length];
            var triangles = new int[Segments * 6];
            for (var i = 0; i <= Segments; i++) { uv[i * 2] = new Vector2(i / (float)Segments, 0f); uv[i * 2 + 1] = new Vector2(i / (float)Segments, 1f); }
            var at = 0;
            for (var i = 0; i < Segments; i++)
            {
                var b = i * 2;
                // Each quad joins pair i to pair i+1 as two triangles, 216 indices in all.
                triangles[at++] = b; triangles[at++] = b + 1; triangles[at++] = b + 2;
                triangles[at++] = b + 1; triangles[at++] = b + 3; triangles[at++] = b + 2;
            }
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            view = gameObject.AddComponent<MeshRenderer>();
            // The material is static and built once for all instances; OnDestroy never destroys
            // it.
            if (shared == null)
            {
                var found = Resources.Load<Shader>("Effects/AbyssZone");
                shared = new Material(found != null ? found : Shader.Find("Universal Render Pipeline/Unlit"))
                { name = "Abyss zone" };
            }
            view.sharedMaterial = shared;
            view.shadowCastingMode = ShadowCastingMode.Off;
            view.receiveShadows = false;
            view.lightProbeUsage = LightProbeUsage.Off;
            view.reflectionProbeUsage = ReflectionProbeUsage.Off;
            block = new MaterialPropertyBlock();
            // Stays hidden until a snapshot at or after the zone start reaches Draw.
            view.enabled = false;
        }

        public void Sample(GroundZone source, MapDef road, float simulationTime)
        {
            if (mesh == null) { Build(); }
            // Copies the zone so later changes to the simulation object cannot alter what is
            // drawn.
            zone = Copy(source);
            map = road;
            sampled = simulationTime;
            // A battle restart behind the same object rewinds the shader clock with it; a small
            // forward step stays on the presentation clock so the ambient motion never jumps.
            if (clock < 0f || Mathf.Abs(clock - simulationTime) > 0.5f) { clock = simulationTime; }
            else { clock = Mathf.Max(clock, simulationTime); }
            if (!started && simulationTime >= zone.starts)
            {
                started = true;
                // Landed fires only when the start is seen within 0.35 s of happening, so a late
                // first snapshot does not replay the landing.
                if (simulationTime - zone.starts < FlashSeconds) { Landed?.Invoke(); }
            }
            Draw();
        }

        public void Finish()
        {
            if (zone == null || blastAge >= 0f) { return; }
            // A zone that ends more than 0.3 s before its expiry, or never started, is removed
            // without a blast.
            if (Mathf.Max(clock, sampled) < zone.expires - 0.3f || !started)
            {
                Destroy(gameObject); // removed before the scheduled end
                return;
            }
            blastAge = 0f;
            Blasted?.Invoke();
            Draw();
        }

        private static GroundZone Copy(GroundZone z)
        {
            return new GroundZone
            {
                uid = z.uid, owner = z.owner, position = z.position, starts = z.starts,
                expires = z.expires, abyss = z.abyss, distance = z.distance,
                startLength = z.startLength, endLength = z.endLength,
                interval = z.interval, tickCount = z.tickCount
            };
        }

        private void Update()
        {
            if (zone == null || Time.timeScale == 0f) { return; }
            var delta = Time.deltaTime;
            if (blastAge >= 0f)
            {
                blastAge += delta;
                if (blastAge >= ScorchSeconds + FlashSeconds) { Destroy(gameObject); return; }
            }
            else
            {
                // Lets the clock run at most 0.1 s ahead of the last snapshot and never past
                // expiry, so a stalled simulation freezes the strip.
                var ceiling = Mathf.Min(sampled + 0.1f, zone.expires);
                clock = Mathf.Min(clock + delta, ceiling);
            }
            Draw();
        }

        private void Draw()
        {
            if (zone == null || map == null) { return; }
            // The 0.001 floor keeps fraction finite when starts equals expires.
            var duration = Mathf.Max(0.001f, zone.expires - zone.starts);
            if (blastAge < 0f && sampled < zone.starts) { view.enabled = false; return; }
            view.enabled = true;
            var age = blastAge >= 0f ? duration : Mathf.Clamp(clock - zone.starts, 0f, duration);
            var fraction = age / duration;
            var length = zone.startLength + (zone.endLength - zone.startLength) * fraction;
            var width = Width * (0.72f + 0.28f * fraction);
            // Collapse climbs from 0 to 1 in the last 0.15 s and is then squared. With duration 3
            // and age 2.925 it is 0.5 and becomes 0.25, so length scales by 0.78 and width by
            // 0.825.
            var collapse = blastAge >= 0f ? 0f : Mathf.Clamp01((age - (duration - CollapseSeconds)) / CollapseSeconds);
            collapse *= collapse;
            if (collapse > 0f)
            {
                length *= 1f - 0.88f * collapse;
                width *= 1f - 0.7f * collapse;
            }
            // During the blast the strip holds its full end length and width.
            if (blastAge >= 0f) { length = zone.endLength; width = Width; }
            BuildStrip(length, width);
            // Age within the current tick interval; the 0.0001 nudge keeps an exact multiple from
            // flooring one interval short. A zero interval uses the whole age.
            var tick = zone.interval > 0f ? age - Mathf.Floor(age / zone.interval + 0.0001f) * zone.interval : age;
            if (tick < 0f) { tick = 0f; }
            view.GetPropertyBlock(block);
            block.SetFloat(AgeId, blastAge >= 0f ? duration + blastAge : age);
            block.SetFloat(AspectId, length / Mathf.Max(0.05f, width));
            // The pulse decays from 1 at each tick, to about 0.37 after 0.2 s.
            block.SetFloat(PulseId, blastAge >= 0f ? 0f : Mathf.Exp(-tick * 5f));
            block.SetFloat(PulsePosId, Mathf.Clamp01(tick / 0.3f));
            block.SetFloat(CollapseId, collapse);
            block.SetFloat(CoreId, blastAge >= 0f ? 0f : 1f);
            // -1 outside the 0.35 s flash, otherwise a 0 to 1 ramp.
            block.SetFloat(FlashId, blastAge >= 0f && blastAge < FlashSeconds ? blastAge / FlashSeconds : -1f);
            // Scorch starts at 0.75 and falls linearly to 0 between 0.1 s and 1.55 s of blast age.
            block.SetFloat(ScorchId, blastAge >= 0f ? 0.75f * (1f - Mathf.Clamp01((blastAge - 0.1f) / (ScorchSeconds + FlashSeconds - 0.1f))) : 0f);
            view.SetPropertyBlock(block);
        }

        private void BuildStrip(float length, float width)
        {
            // The half-distance for the tangent estimate is at least 0.35 and grows with width.
            var probe = Mathf.Max(FlashSeconds, width * 0.85f);
            for (var i = 0; i <= Segments; i++)
            {
                // Cross-sections are spread evenly over the length, centred on the zone distance
                // and clamped to the path, so near an end several sections can land on one point.
                var d = Mathf.Clamp(zone.distance + length * (i / (float)Segments - 0.5f), 0f, map.length);
                var point = map.At(d);
                var ahead = map.At(Mathf.Min(map.length, d + probe));
                var back = map.At(Mathf.Max(0f, d - probe));
                var along = new Vector2(ahead.x - back.x, ahead.z - back.z);
                // A degenerate tangent falls back to the x axis so Normalize has a direction.
                if (along.sqrMagnitude < 1e-6f) { along = Vector2.right; }
                along.Normalize();
                // Perpendicular in the ground plane; the ribbon faces up.
                var across = new Vector3(-along.y, 0f, along.x) * (width * 0.5f);
                var middle = WorldArt.V(point, Height);
                // World points are converted to local space, so the ribbon stays on the path
                // whatever this object's transform is.
                vertices[i * 2] = transform.InverseTransformPoint(middle - across);
                vertices[i * 2 + 1] = transform.InverseTransformPoint(middle + across);
            }
            mesh.vertices = vertices;
            // Bounds must follow the moved vertices, or the renderer can be culled wrongly.
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // The mesh belongs to this instance, unlike the shared material.
            if (mesh != null) { Destroy(mesh); }
        }
    }
}
