/*
 * Replaces the static artwork of every ArenaFlame beneath this object, in Play mode only, with
 * generated fire: flame card meshes, a ground and halo glow mesh per flame, and one shared pair of
 * spark and smoke particle systems. LateUpdate picks a mode each frame from the graphics quality
 * level, gathers the flames once, rebuilds meshes when the shape settings change and calls Apply
 * whenever the mode differs from appliedMode. Push then copies the settings into the runtime
 * materials, and in the full mode Emit spawns particles. Setting appliedMode to -1 is the shared
 * signal that forces the next LateUpdate to re-apply. Gust and Boost read the wind state that
 * ArenaWind publishes through global shader vectors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    /// <summary>
    /// Only one of these may sit on an object, and it takes over every ArenaFlame among its
    /// children, including inactive ones.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaFire : MonoBehaviour
    {
        [Tooltip("Настройки огня (Bastion/Arena 1 fire.asset). Правки видны сразу в Play.")]
        public ArenaFireSettings settings;
        [Tooltip("Настроение на волне босса (ArenaBossMood, арена 2): живое пламя ярче на эту долю и выше на её половину, пока босс жив («Высокое»/«Ультра»). 0 — не реагирует (арены 1 и 3)."), Range(0f, 1f)]
        public float bossFlare;

        /// <summary>
        /// Mode0 shows the original artwork, Mode1 shows one lite flame card per fire, and Mode2
        /// adds the inner card, the glow mesh, sparks and smoke.
        /// </summary>
        const int Mode0 = 0, Mode1 = 1, Mode2 = 2;

        /// <summary>
        /// The flare last written into the live scales, kept so that localScale is only touched
        /// when the flare moves by more than 0.002 or returns to zero.
        /// </summary>
        float appliedFlare;
        ArenaEnvironment environment;
        List<Site> sites;
        Material flameMat, liteMat, glowMat, sparkMat, smokeMat;
        ParticleSystem sparks, smoke;
        /// <summary>
        /// -1 means no mode is applied yet, so the next LateUpdate calls Apply even if the chosen
        /// mode is unchanged; Mode reports Mode0 in that state.
        /// </summary>
        int appliedMode = -1;
        /// <summary>
        /// The settings vector the current meshes were built from; zero means they have not been
        /// built, which Collect sets on purpose.
        /// </summary>
        Vector4 builtShape;
        /// <summary>
        /// Cached spark colours, so the spark and smoke gradients are rebuilt only when the
        /// settings colours change.
        /// </summary>
        Color sparkHot, sparkCool;
        /// <summary>
        /// The seed is fixed, so the random spawn values follow the same sequence on every run when
        /// calls come in the same order.
        /// </summary>
        readonly System.Random rng = new System.Random(2510);

        /// <summary>
        /// Reports Mode0 until Apply has recorded a real mode.
        /// </summary>
        public int Mode => appliedMode >= 0 ? appliedMode : Mode0;
        public int FireCount => sites != null ? sites.Count : 0;
        public ParticleSystem Sparks => sparks;
        public ParticleSystem Smoke => smoke;

        /// <summary>
        /// Property IDs are looked up once. Wind0 to Wind2 are global vectors that are only read
        /// here, and FireBoost is a global that this class writes.
        /// </summary>
        static readonly int NoiseScale = Shader.PropertyToID("_NoiseScale");
        static readonly int Core = Shader.PropertyToID("_CoreColor");
        static readonly int Body = Shader.PropertyToID("_BodyColor");
        static readonly int Tips = Shader.PropertyToID("_TipColor");
        static readonly int Intensity = Shader.PropertyToID("_Intensity");
        static readonly int Opacity = Shader.PropertyToID("_Opacity");
        static readonly int Speed = Shader.PropertyToID("_Speed");
        static readonly int Distortion = Shader.PropertyToID("_Distortion");
        static readonly int CoreLevel = Shader.PropertyToID("_CoreLevel");
        static readonly int Flicker = Shader.PropertyToID("_Flicker");
        static readonly int Lean = Shader.PropertyToID("_Lean");
        static readonly int GustLean = Shader.PropertyToID("_GustLean");
        static readonly int MaxLean = Shader.PropertyToID("_MaxLean");
        static readonly int FireBoost = Shader.PropertyToID("_RgFireBoost");
        static readonly int GustFlare = Shader.PropertyToID("_GustFlare");
        static readonly int GustBright = Shader.PropertyToID("_GustBright");
        static readonly int CalmDir = Shader.PropertyToID("_CalmDir");
        static readonly int GroundColor = Shader.PropertyToID("_GroundColor");
        static readonly int HaloColor = Shader.PropertyToID("_HaloColor");
        static readonly int Wind0 = Shader.PropertyToID("_RgWind0");
        static readonly int Wind1 = Shader.PropertyToID("_RgWind1");
        static readonly int Wind2 = Shader.PropertyToID("_RgWind2");

        /// <summary>
        /// Per-flame state: the references needed to restore the original art and the generated
        /// objects and meshes this component owns.
        /// </summary>
        sealed class Site
        {
            public ArenaFlame flame;
            public Renderer oldArt;
            /// <summary>
            /// True only if this component disabled oldArt, so switching back to Mode0 re-enables
            /// only what was turned off here.
            /// </summary>
            public bool oldArtWasEnabled;
            /// <summary>
            /// Each particle renderer under the flame's holder, paired with its enabled state at
            /// collection time; that state is restored outside Mode2.
            /// </summary>
            public readonly List<(Renderer r, bool on)> oldEmbers = new List<(Renderer, bool)>();
            public GameObject live, glow;
            public MeshFilter flameFilter;
            public MeshRenderer flameRenderer;
            /// <summary>
            /// Owned meshes, destroyed and replaced on every rebuild and in OnDestroy.
            /// </summary>
            public Mesh full, lite, glowMesh;
            /// <summary>
            /// World height of the holder at collection time; the ground glow quad is laid just
            /// above it.
            /// </summary>
            public float groundY;
            /// <summary>
            /// Fractional particle counts carried between frames, and the seconds left until the
            /// next spark burst.
            /// </summary>
            public float sparkDebt, smokeDebt, nextBurst;
            /// <summary>
            /// The last visibility written to live, so LateUpdate only calls SetActive when it
            /// changes.
            /// </summary>
            public bool visible;
        }

        void OnEnable()
        {
            // Edit mode is left alone; resetting appliedMode makes the first LateUpdate after
            // enabling apply the mode again.
            if (!Application.isPlaying) return;
            environment = GetComponentInParent<ArenaEnvironment>(true);
            appliedMode = -1;
        }

        void OnDisable()
        {
            // Switching to Mode0 brings back the original art and embers and hides the generated
            // objects before the component stops updating.
            if (Application.isPlaying && sites != null) Apply(Mode0);
            appliedMode = -1;
            // The global boost is zeroed so that shaders reading it are not left boosted while
            // this is off.
            Shader.SetGlobalFloat(FireBoost, 0);
        }

        void OnDestroy()
        {
            // Everything created in Collect and BuildMeshes is destroyed here: per-site meshes and
            // objects, the five material copies and both particle objects.
            if (sites != null)
                foreach (var s in sites) { Kill(s.full); Kill(s.lite); Kill(s.glowMesh); Kill(s.live); Kill(s.glow); }
            Kill(flameMat); Kill(liteMat); Kill(glowMat); Kill(sparkMat); Kill(smokeMat);
            if (sparks) Kill(sparks.gameObject);
            if (smoke) Kill(smoke.gameObject);
        }

        /// <summary>
        /// Unity's boolean check also rejects objects that are already destroyed; Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        static void Kill(UnityEngine.Object o) { if (o) Destroy(o); }

        void LateUpdate()
        {
            // Without settings or a flame material nothing runs, not even the collection of sites.
            if (!Application.isPlaying || !settings || !settings.flameMaterial) return;
            int level = environment ? environment.quality : GraphicsQuality.Level;
            // Example: with fullLevel 2 and liteLevel 1, quality 3 gives Mode2, quality 1 gives
            // Mode1 and quality 0 gives Mode0.
            int mode = level >= settings.fullLevel ? Mode2 : level >= settings.liteLevel ? Mode1 : Mode0;
            // Sites are gathered once, on the first frame with usable settings; an empty list
            // stays empty and every later frame returns at the next line.
            if (sites == null) Collect();
            if (sites.Count == 0) return;
            // The ground radius and the halo size share the fourth component: for example radius
            // 0.3 and halo 1.2 give 4.2.
            var shape = new Vector4(settings.width, settings.height, settings.innerSize,
                                    settings.groundRadius * 10f + settings.haloSize);
            // On the first pass builtShape is zero, so the meshes are built here before Apply
            // first needs them.
            if (shape != builtShape)
            {
                BuildMeshes();
                builtShape = shape;
                // Свежие меши: собрать заново даже при том же режиме.
                if (appliedMode > Mode0) appliedMode = -1;
            }
            // This also runs after OnEnable or a mesh rebuild has set appliedMode to -1.
            if (mode != appliedMode) Apply(mode);
            // Shaders receive the wind boost only while the generated fire is showing.
            Shader.SetGlobalFloat(FireBoost, mode == Mode0 ? 0f : Boost());
            if (mode == Mode0) return;
            // Settings are pushed every frame, so edits to the asset take effect while playing.
            Push();

            // The flare applies only in Mode2. Example: flare 0.4 scales each live flame to 1.2.
            // The second test snaps the scale back to 1 when a flare of 0.001 drops to 0, a change
            // too small for the first test.
            float flare = mode == Mode2 ? BossFlare : 0f;
            if (Mathf.Abs(flare - appliedFlare) > 0.002f || (flare == 0f && appliedFlare != 0f))
            {
                appliedFlare = flare;
                var k = Vector3.one * (1f + flare * 0.5f);
                foreach (var s in sites)
                    if (s.live) s.live.transform.localScale = k;
            }

            // Each frame a site is shown only while its flame is active and enabled and its
            // original art has not been forced off by other code.
            foreach (var s in sites)
            {
                bool on = s.flame && s.flame.isActiveAndEnabled && (!s.oldArt || !s.oldArt.forceRenderingOff);
                if (on == s.visible) continue;
                s.visible = on;
                s.live.SetActive(on);
                // The glow follows the flame, but only in Mode2 and only if a glow material
                // exists.
                s.glow.SetActive(on && mode == Mode2 && glowMat);
            }
            // Sparks and smoke are spawned only in the full mode.
            if (mode == Mode2) Emit(Time.deltaTime);
        }

        void Collect()
        {
            sites = new List<Site>();
            // Inactive flames are included, so a flame that is switched on later is already
            // tracked.
            foreach (var flame in GetComponentsInChildren<ArenaFlame>(true))
            {
                var s = new Site
                {
                    flame = flame,
                    oldArt = flame.artwork ? flame.artwork.GetComponent<Renderer>() : null,
                };
                // The holder is the flame's parent, or the flame itself when it has none; embers
                // are searched for under the holder, so sibling particle systems count too.
                var holder = flame.transform.parent ? flame.transform.parent : flame.transform;
                s.groundY = holder.position.y;
                foreach (var r in holder.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    s.oldEmbers.Add((r, r.enabled));

                // The live and glow objects are children of the flame so they follow it. DontSave
                // keeps them out of the scene file, and they stay inactive until Apply decides
                // what to show.
                s.live = new GameObject("Live fire") { hideFlags = HideFlags.DontSave };
                s.live.transform.SetParent(flame.transform, false);
                s.flameFilter = s.live.AddComponent<MeshFilter>();
                s.flameRenderer = s.live.AddComponent<MeshRenderer>();
                Quiet(s.flameRenderer);

                s.glow = new GameObject("Live fire light") { hideFlags = HideFlags.DontSave };
                s.glow.transform.SetParent(flame.transform, false);
                s.glow.AddComponent<MeshFilter>();
                Quiet(s.glow.AddComponent<MeshRenderer>());

                s.live.SetActive(false);
                s.glow.SetActive(false);
                // Each site starts with its own random delay before its first burst.
                s.nextBurst = Rand(settings.burstEvery.x, settings.burstEvery.y);
                sites.Add(s);
            }

            // Both flame materials are copies of the asset, so Push never writes into it; the lite
            // copy differs only by the _FIRE_LITE keyword.
            flameMat = new Material(settings.flameMaterial) { name = "Arena 1 fire (runtime)", hideFlags = HideFlags.DontSave };
            liteMat = new Material(settings.flameMaterial) { name = "Arena 1 fire lite (runtime)", hideFlags = HideFlags.DontSave };
            liteMat.EnableKeyword("_FIRE_LITE");
            // The glow, spark and smoke materials are optional; when one is missing its field
            // stays null and the matching renderer gets no material.
            if (settings.glowMaterial) glowMat = new Material(settings.glowMaterial) { name = "Arena 1 fire light (runtime)", hideFlags = HideFlags.DontSave };
            if (settings.sparkMaterial) sparkMat = new Material(settings.sparkMaterial) { name = "Arena 1 sparks (runtime)", hideFlags = HideFlags.DontSave };
            if (settings.smokeMaterial) smokeMat = new Material(settings.smokeMaterial) { name = "Arena 1 smoke (runtime)", hideFlags = HideFlags.DontSave };
            foreach (var s in sites) s.glow.GetComponent<MeshRenderer>().sharedMaterial = glowMat;

            // Искры и дым — один общий набор частиц на все огни.
            sparks = MakeSystem("Live fire sparks", sparkMat, 128, spark: true);
            smoke = MakeSystem("Live fire smoke", smokeMat, 40, spark: false);

            // A zero builtShape forces BuildMeshes on the next shape check.
            builtShape = Vector4.zero;
        }

        static void Quiet(Renderer r)
        {
            // These renderers cast and receive no shadows, use no probes, write no motion vectors
            // and are not occlusion culled as dynamic objects.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            r.allowOcclusionWhenDynamic = false;
        }

        void BuildMeshes()
        {
            foreach (var s in sites)
            {
                // Size is the flame's own width and height multiplied by the global settings, e.g.
                // flame width 1 × settings width 0.8 = 0.8.
                float w = s.flame.width * settings.width;
                float h = s.flame.height * settings.height;
                Kill(s.full); Kill(s.lite); Kill(s.glowMesh);
                // The full mesh adds an inner card innerSize times as large, e.g. 0.8 × 0.5 = 0.4
                // wide, set slightly deeper; at innerSize 0.01 or below the default tuple has
                // width 0, so Cards skips it.
                s.full = Cards(h, (w, h, 0f, 0f, 1f),
                               settings.innerSize <= 0.01f ? default : (w * settings.innerSize, h * settings.innerSize, 0.04f, 3.71f, 0.85f));
                // The lite mesh is the outer card alone.
                s.lite = Cards(h, (w, h, 0f, 0f, 1f), default);
                s.glowMesh = Light(s, h);
                s.glow.GetComponent<MeshFilter>().sharedMesh = s.glowMesh;
            }
        }

        // Карточки пламени: (ширина, высота, сдвиг в глубину, колонка текстуры, скорость колонки).
        static Mesh Cards(float size, params (float width, float height, float depth, float column, float rate)[] cards)
        {
            // Each card is a quad in the local XY plane at its depth, starting 5% of its height
            // below the origin. UV1 carries (column, height, 1, rate) on all four vertices, and
            // cards of zero or negative width are skipped, so the mesh can end up empty.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var parts = new List<Vector4>(); var tri = new List<int>();
            foreach (var card in cards)
            {
                if (card.width <= 0) continue;
                int b = v.Count;
                float y = -0.05f * card.height;
                v.Add(new Vector3(-card.width * 0.5f, y, card.depth));
                v.Add(new Vector3(-card.width * 0.5f, y + card.height, card.depth));
                v.Add(new Vector3(card.width * 0.5f, y + card.height, card.depth));
                v.Add(new Vector3(card.width * 0.5f, y, card.depth));
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                for (int k = 0; k < 4; k++) parts.Add(new Vector4(card.column, card.height, 1f, card.rate));
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var m = new Mesh { name = "Live fire cards", hideFlags = HideFlags.DontSave };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetUVs(1, parts); m.SetTriangles(tri, 0);
            // Bounds are set by hand rather than taken from the vertices: a cube 2.4 times the
            // flame height centred halfway up it, e.g. h = 1 gives centre y 0.5 and size 2.4.
            m.bounds = new Bounds(new Vector3(0, size * 0.5f, 0f), Vector3.one * size * 2.4f);
            // Uploading with true drops the CPU copy, so the mesh can no longer be edited; every
            // rebuild creates new meshes instead.
            m.UploadMeshData(true);
            return m;
        }

        Mesh Light(Site s, float h)
        {
            var tr = s.glow.transform;
            var p = tr.position;
            // The ground radius scales with flame height relative to 0.70, clamped between 0.7 and
            // 1.4: a height of 0.35 gives 0.5, which is clamped to 0.7 × groundRadius.
            float r = settings.groundRadius * Mathf.Clamp(s.flame.height / 0.70f, 0.7f, 1.4f);
            float y = s.groundY + 0.025f;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var glow = new List<Vector4>(); var tri = new List<int>();
            if (r > 0.01f)
            {
                // The ground quad is laid out flat in world space at groundY + 0.025 and then
                // converted into the glow's local space, using the glow transform's pose at build
                // time.
                v.Add(tr.InverseTransformPoint(new Vector3(p.x - r, y, p.z - r)));
                v.Add(tr.InverseTransformPoint(new Vector3(p.x - r, y, p.z + r)));
                v.Add(tr.InverseTransformPoint(new Vector3(p.x + r, y, p.z + r)));
                v.Add(tr.InverseTransformPoint(new Vector3(p.x + r, y, p.z - r)));
                uv.Add(new Vector2(-1, -1)); uv.Add(new Vector2(-1, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, -1));
                // A zero UV1 marks the ground quad; halo vertices carry 1 in x.
                for (int k = 0; k < 4; k++) glow.Add(Vector4.zero);
                tri.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            }
            // Halo size is haloSize times the flame height; at 0.01 or below, no halo is added.
            float z = settings.haloSize * h;
            if (z > 0.01f)
            {
                int b = v.Count;
                // All four halo vertices sit at the local origin, so the quad's visible size comes
                // only from the shader reading the size and other values in UV1.
                for (int k = 0; k < 4; k++) v.Add(Vector3.zero);
                uv.Add(new Vector2(-1, -1)); uv.Add(new Vector2(-1, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, -1));
                for (int k = 0; k < 4; k++) glow.Add(new Vector4(1f, z, h * 0.35f, 0.30f));
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var m = new Mesh { name = "Live fire light", hideFlags = HideFlags.DontSave };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetUVs(1, glow); m.SetTriangles(tri, 0);
            // Example: r 0.3, z 0.5, h 1 and a flame 0.5 above the ground give 0.5 × 2.2 + 1 + 0.5
            // × 2 = 3.1.
            float extent = Mathf.Max(r, z) * 2.2f + h + Mathf.Abs(p.y - y) * 2f;
            m.bounds = new Bounds(Vector3.zero, Vector3.one * extent);
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>
        /// Builds one emitter that emits nothing by itself: emission and shape are off, and all
        /// particles come from explicit Emit calls, in world space, parented here.
        /// </summary>
        ParticleSystem MakeSystem(string name, Material material, int max, bool spark)
        {
            var go = new GameObject(name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its modules are configured, then started at
            // the end so that emitted particles are simulated.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // maxParticles caps the shared pool for all fires: 128 sparks and 40 smoke puffs.
            main.loop = true; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f; main.startLifetime = 1f; main.startSize = 0.05f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            // Sparks shrink from full size to 35% over their life, while smoke grows from 55% to
            // 140%.
            sz.size = new ParticleSystem.MinMaxCurve(1f, spark
                ? AnimationCurve.Linear(0f, 1f, 1f, 0.35f)
                : new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(1f, 1.4f)));
            var noise = ps.noise; noise.enabled = true; noise.quality = ParticleSystemNoiseQuality.Low;
            noise.octaveCount = 1;
            noise.strength = spark ? 0.45f : 0.12f;
            noise.frequency = spark ? 1.6f : 0.6f;
            noise.scrollSpeed = spark ? 0.7f : 0.25f;
            var limit = ps.limitVelocityOverLifetime; limit.enabled = true;
            limit.limit = 20f; limit.drag = spark ? 0.9f : 0.35f;
            // Force over lifetime is enabled here, but Emit sets its values every frame from the
            // wind.
            var force = ps.forceOverLifetime; force.enabled = true; force.space = ParticleSystemSimulationSpace.World;
            if (!spark)
            {
                var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            Quiet(r);
            r.sharedMaterial = material;
            if (spark)
            {
                // Sparks are drawn stretched along their velocity; smoke is drawn as billboards
                // with the slow random spin set above.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.07f;
                r.lengthScale = 1.6f;
                r.cameraVelocityScale = 0f;
            }
            else r.renderMode = ParticleSystemRenderMode.Billboard;
            r.maxParticleSize = 1f;
            ps.Play();
            return ps;
        }

        void Apply(int mode)
        {
            // The mode is recorded first, so it counts as applied even when no sites exist yet.
            appliedMode = mode;
            if (sites == null) return;
            // Covers being asked for a visible mode before any meshes exist, using the same shape
            // packing as LateUpdate.
            if (builtShape == Vector4.zero && mode > Mode0) { BuildMeshes(); builtShape = new Vector4(settings.width, settings.height, settings.innerSize, settings.groundRadius * 10f + settings.haloSize); }
            foreach (var s in sites)
            {
                if (s.oldArt)
                {
                    // The original art is disabled in both generated modes and re-enabled in Mode0
                    // only if this code disabled it.
                    if (mode > Mode0 && s.oldArt.enabled) { s.oldArtWasEnabled = true; s.oldArt.enabled = false; }
                    else if (mode == Mode0 && s.oldArtWasEnabled) { s.oldArt.enabled = true; s.oldArtWasEnabled = false; }
                }
                foreach (var (r, on) in s.oldEmbers)
                    if (r) r.enabled = mode == Mode2 ? false : on;

                // In Mode0 the lite mesh is still assigned, but the live object stays inactive.
                s.flameFilter.sharedMesh = mode == Mode2 ? s.full : s.lite;
                s.flameRenderer.sharedMaterial = mode == Mode2 ? flameMat : liteMat;
                // This uses the same visibility rule as LateUpdate, plus the requirement that a
                // generated mode is on.
                s.visible = mode > Mode0 && s.flame && s.flame.isActiveAndEnabled && (!s.oldArt || !s.oldArt.forceRenderingOff);
                s.live.SetActive(s.visible);
                s.glow.SetActive(s.visible && mode == Mode2 && glowMat);
            }
            foreach (var ps in new[] { sparks, smoke })
            {
                if (!ps) continue;
                // Outside Mode2 both particle systems are cleared and their renderers disabled, so
                // no stray sparks remain after a downgrade.
                if (mode == Mode2) { if (!ps.isPlaying) ps.Play(); ps.GetComponent<Renderer>().enabled = true; }
                else { ps.Clear(); ps.GetComponent<Renderer>().enabled = false; }
            }
        }

        /// <summary>
        /// The slider is scaled by the current boss mood amount. Example: 0.3 with an amount of 1
        /// brightens full flames by a factor of 1.3 and scales them by 1.15.
        /// </summary>
        public float BossFlare => bossFlare > 0f ? bossFlare * ArenaBossMood.Amount : 0f;

        void Push()
        {
            var s = settings;
            // Only the full material takes the boss factor; the lite material uses liteBrightness
            // instead.
            float k = 1f + BossFlare;
            foreach (var mat in new[] { flameMat, liteMat })
            {
                mat.SetColor(Core, s.core);
                mat.SetColor(Body, s.body);
                mat.SetColor(Tips, s.tips);
                mat.SetFloat(Intensity, s.intensity * (mat == liteMat ? s.liteBrightness : k));
                mat.SetFloat(Opacity, s.opacity);
                mat.SetFloat(Speed, s.speed);
                mat.SetFloat(Distortion, s.distortion);
                mat.SetVector(NoiseScale, s.noiseScale);
                mat.SetFloat(CoreLevel, s.coreLevel);
                mat.SetFloat(Flicker, s.flicker);
                mat.SetFloat(Lean, s.lean);
                mat.SetFloat(GustLean, s.gustLean);
                mat.SetFloat(MaxLean, s.maxLean);
                mat.SetFloat(GustFlare, s.gustFlare);
                mat.SetFloat(GustBright, s.gustBright);
                mat.SetVector(CalmDir, s.calmWind);
            }
            if (glowMat)
            {
                glowMat.SetColor(GroundColor, s.groundGlow);
                glowMat.SetColor(HaloColor, s.halo);
                glowMat.SetFloat(Flicker, s.glowFlicker);
                // The glow reacts to gusts more strongly than the flames, at 1.6 times gustBright.
                glowMat.SetFloat(GustBright, s.gustBright * 1.6f);
                glowMat.SetVector(CalmDir, s.calmWind);
            }
            if (sparkMat) sparkMat.SetFloat(Intensity, s.sparkIntensity);
            // Gradients are rebuilt only when a spark colour changes. Sparks fade from hot through
            // a 60% blend at 35% of life to cool, and hold full alpha until 55% of life. Smoke
            // uses a fixed gradient that fades in by 20% of life and out by the end.
            if (sparks && (s.sparkHot != sparkHot || s.sparkCool != sparkCool))
            {
                sparkHot = s.sparkHot; sparkCool = s.sparkCool;
                var o = new Gradient();
                o.SetKeys(new[] { new GradientColorKey(sparkHot, 0f), new GradientColorKey(Color.Lerp(sparkHot, sparkCool, 0.6f), 0.35f), new GradientColorKey(sparkCool, 1f) },
                          new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
                var co = sparks.colorOverLifetime; co.enabled = true; co.color = o;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.85f, 0.88f), 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.20f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
                var cs = smoke.colorOverLifetime; cs.enabled = true; cs.color = g;
            }
        }

        /// <summary>
        /// Uniform value between a and b from the seeded generator; all sites share it, so the
        /// values each one gets depend on the order of the sites.
        /// </summary>
        float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        void Emit(float dt)
        {
            // A paused frame with zero delta time emits nothing and leaves the particle debts
            // unchanged.
            if (dt <= 0 || !sparks || !smoke) return;
            var s = settings;
            Wind(out var wind, out var speed);
            var vel = wind * speed;
            var fs = sparks.forceOverLifetime;
            // Wind pushes sparks more strongly than smoke, and both get a small constant upward
            // force.
            fs.x = vel.x * s.sparkWind * 0.8f; fs.y = 0.15f; fs.z = vel.z * s.sparkWind * 0.8f;
            var fm = smoke.forceOverLifetime;
            fm.x = vel.x * s.smokeWind * 0.35f; fm.y = 0.04f; fm.z = vel.z * s.smokeWind * 0.35f;

            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            foreach (var site in sites)
            {
                if (!site.visible) continue;
                var pos = site.flame.transform.position;
                float h = site.flame.height * s.height;
                float w = site.flame.width * s.width;
                float gust = Gust(pos);

                // Example: sparkRate 30 at dt 0.016 with no gust adds 0.48 per frame; after three
                // frames the debt is 1.44, one spark is emitted and 0.44 carries over.
                site.sparkDebt += dt * s.sparkRate * (1f + gust * s.gustSparks);
                int bursts = 0;
                site.nextBurst -= dt;
                // When the timer runs out, a random burst count is added on top of the regular
                // sparks and a new delay is drawn.
                if (site.nextBurst <= 0f)
                {
                    bursts = Mathf.RoundToInt(Rand(s.burstCount.x, s.burstCount.y));
                    site.nextBurst = Rand(s.burstEvery.x, s.burstEvery.y);
                }
                int n = Mathf.FloorToInt(site.sparkDebt);
                site.sparkDebt -= n;
                for (int i = 0; i < n + bursts; i++)
                {
                    // Indices at or above n are burst sparks, which get 1.5 times the speed and
                    // twice the sideways jitter.
                    bool burst = i >= n;
                    float a = Rand(0f, Mathf.PI * 2f);
                    float rr = Rand(0f, w * 0.22f);
                    // Sparks start within 22% of the flame width from its centre, between 5% and
                    // 45% of its height.
                    ep.position = pos + new Vector3(Mathf.Cos(a) * rr, Rand(0.05f, 0.45f) * h, Mathf.Sin(a) * rr);
                    float sp = s.sparkSpeed * Rand(0.6f, 1.25f) * (burst ? 1.5f : 1f);
                    ep.velocity = Vector3.up * sp + vel * s.sparkWind * Rand(0.4f, 1f) + wind * (gust * s.sparkWind * 1.5f)
                                  + new Vector3(Rand(-0.25f, 0.25f), 0f, Rand(-0.25f, 0.25f)) * (burst ? 2f : 1f);
                    ep.startLifetime = s.sparkLife * Rand(0.6f, 1.15f);
                    ep.startSize = s.sparkSize * Rand(0.55f, 1.15f);
                    ep.startColor = Color.white;
                    sparks.Emit(ep, 1);
                }

                // With smoke switched off, the smoke debt does not build up either.
                if (s.smokeRate <= 0f || s.smokeOpacity <= 0f) continue;
                site.smokeDebt += dt * s.smokeRate;
                int m = Mathf.FloorToInt(site.smokeDebt);
                site.smokeDebt -= m;
                for (int i = 0; i < m; i++)
                {
                    // Smoke starts near the flame top, between 75% and 95% of its height.
                    ep.position = pos + new Vector3(Rand(-0.06f, 0.06f), h * Rand(0.75f, 0.95f), Rand(-0.06f, 0.06f));
                    ep.velocity = Vector3.up * s.smokeRise * Rand(0.8f, 1.2f) + vel * s.smokeWind * Rand(0.6f, 1f) + wind * gust * s.smokeWind;
                    ep.startLifetime = s.smokeLife * Rand(0.8f, 1.15f);
                    ep.startSize = s.smokeSize * Rand(0.8f, 1.2f);
                    ep.rotation = Rand(0f, 360f);
                    var col = s.smokeColor; col.a = s.smokeOpacity * Rand(0.7f, 1f);
                    ep.startColor = col;
                    smoke.Emit(ep, 1);
                }
                // The shared EmitParams keeps its last rotation, so it is reset to keep the next
                // site's sparks from inheriting smoke rotation.
                ep.rotation = 0f;
            }
        }

        void Wind(out Vector3 dir, out float strength)
        {
            // While ArenaWind's keyword is on, direction comes from xy of the first wind vector
            // and strength from z.
            if (ArenaWind.KeywordOn)
            {
                var q = Shader.GetGlobalVector(Wind0);
                dir = new Vector3(q.x, 0f, q.y); strength = q.z;
                return;
            }
            var c = settings.calmWind;
            var d = new Vector2(c.x, c.y);
            // Calm wind falls back to +X when its direction is near zero. Example: calmWind (0, 0,
            // 0.5) gives direction (1, 0, 0) and strength 0.5.
            d = d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.right;
            dir = new Vector3(d.x, 0f, d.y); strength = c.z;
        }

        // Сила порыва под точкой w; 0 без управляемого ветра.
        public static float Gust(Vector3 w)
        {
            if (!ArenaWind.KeywordOn) return 0f;
            var D = Shader.GetGlobalVector(Wind0);
            var P = Shader.GetGlobalVector(Wind1);
            var I = Shader.GetGlobalVector(Wind2);
            float dx = D.x, dz = D.y;
            float gz = -dz, gx = dx;
            // s is the position along the wind direction and t the position across it.
            float s = w.x * dx + w.z * dz;
            float t = w.x * gz + w.z * gx;
            // Two sine waves of the cross position bend the gust fronts, and P.x shifts them along
            // the wind.
            float m = s + (Mathf.Sin(t * 0.31f + 1.7f) * 1.6f + Mathf.Sin(t * 0.83f + 0.4f) * 0.55f) - P.x;
            // Multiplying by P.y divides the along-wind axis into bands, one per integer value of
            // f.
            float f = m * P.y;
            float kk = Mathf.Floor(f);
            float v = I.z;
            // Hash gives each band fixed random values, so a band keeps its offset and strength
            // while it passes.
            float u = Hash(kk), q = Hash(kk + 17.31f);
            // The band centre sits at 0.5 within the band, shifted by up to ±0.15 scaled by I.z.
            float a = 0.5f + (u - 0.5f) * 0.3f * v;
            float u2 = (f - kk - a) / Mathf.Max(P.y, 1e-6f);
            // A parabolic falloff from the band centre, narrowed by P.z and clamped to zero
            // outside it.
            float bb = Mathf.Clamp01(1f - u2 * u2 * P.z * P.z);
            float e = Mathf.Lerp(1f, 0.15f + 1.1f * q * q, v);
            float big = e * (0.7f + 0.3f * Mathf.Sin(t * 0.45f + kk * 2.1f));
            // The gust is scaled by P.w, raised by 0.6 of the wind boost, and capped at 2.5.
            return Mathf.Min((bb * bb * Mathf.Clamp01(big)) * P.w * 0.55f + Boost() * 0.6f, 2.5f);
        }

        public static float Boost()
        {
            var w = ArenaWind.Active;
            // Returns 0 when no wind is active, it has no settings, its strength is near zero or
            // the keyword is off.
            if (!w || !w.settings || w.settings.strength <= 1e-4f || !ArenaWind.KeywordOn) return 0f;
            // How far the current strength exceeds the configured one: with strength 2, a current
            // 3 gives 0.5, while 1.5 gives 0.
            return Mathf.Max(0f, Shader.GetGlobalVector(Wind0).z / w.settings.strength - 1f);
        }

        /// <summary>
        /// Returns a repeatable fraction in [0, 1) for n, so the same band always gets the same
        /// value.
        /// </summary>
        static float Hash(float n) { float s = Mathf.Sin(n * 127.1f + 311.7f) * 43758.5453f; return s - Mathf.Floor(s); }
    }
}
