using System.Collections.Generic;
using BrineTix.Core;
using static BrineTix.Core.Balance;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BrineTix
{
    /// <summary>
    /// Descriptive geometry and lighting shared by the arena. Illusion here is composition:
    /// durable matte materials, a soft sun, one subtle atmosphere and simply broken planes.
    /// </summary>
    public static class WorldArt
    {
        /// <summary>
        /// Cached materials are keyed on exact colour and float values, so colours that differ only
        /// slightly each get their own material.
        /// </summary>
        static readonly Dictionary<(Color, float, float), Material> materials = new Dictionary<(Color, float, float), Material>();
        static readonly Dictionary<(float, float, int), Mesh> rings = new Dictionary<(float, float, int), Mesh>();

        /// <summary>The four race colours.</summary>
        public static readonly Color[] Race = { Hex("7ce6b2"), Hex("be91ed"), Hex("f4c96e"), Hex("83d8fa") };
        /// <summary>
        /// race is used directly as an index into Data.races, with no range check here.
        /// </summary>
        public static Color RaceColor(int race) => Hex(Data.races[race].color);
        /// <summary>
        /// Callers pass hex digits without the leading '#'; it is added here.
        /// </summary>
        public static Color Hex(string s) { ColorUtility.TryParseHtmlString("#" + s, out var c); return c; }

        static readonly int EnvShadeId = Shader.PropertyToID("_RgEnvShade");
        static readonly int EnvLitId = Shader.PropertyToID("_RgEnvLit");
        static readonly int EnvPaintId = Shader.PropertyToID("_RgEnvPaint");
        static readonly int FieldTintId = Shader.PropertyToID("_RgFieldTint");
        static readonly int RimTintId = Shader.PropertyToID("_RgRimTint");

        /// <summary>A matte urp/lit material, shared per colour/finish, instanced for batching.</summary>
        public static Material Mat(Color c, float metallic = 0f, float emission = 0f)
        {
            var key = (c, metallic, emission);
            // The bool cast treats a destroyed material as missing, so it is rebuilt rather than
            // returned.
            if (materials.TryGetValue(key, out var m) && (bool)m) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = c };
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", 0.28f);
            m.enableInstancing = true;
            // Emission scales the base colour. For example, c = (0.5, 0.2, 0.1) with emission 2
            // gives (1, 0.4, 0.2).
            if (emission > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * emission); }
            materials[key] = m;
            return m;
        }

        /// <summary>A primitive with its collider removed — these pieces are scenery.</summary>
        public static GameObject Shape(string name, PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material material, bool collider = false)
        {
            var g = GameObject.CreatePrimitive(type);
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = material;
            // Object.Destroy takes effect at the end of the frame, so the collider still exists
            // for the rest of this frame.
            if (!collider) Object.Destroy(g.GetComponent<Collider>());
            return g;
        }

        /// <summary>A flat ring lying in the field — rune glyph and portal marker.</summary>
        public static GameObject Ring(Transform parent, Vector3 pos, float radius, float tube, Material mat, int segments = 48)
        {
            var g = new GameObject("Runic ring", typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            // The same ring geometry is reused by every ring of that size, so one mesh is
            // cached per (radius, tube, segments) and shared.
            if (rings.TryGetValue((radius, tube, segments), out var sharedRing)) {
                g.GetComponent<MeshFilter>().sharedMesh = sharedRing;
                g.GetComponent<MeshRenderer>().sharedMaterial = mat;
                return g;
            }
            // Each segment holds 8 vertices around the tube, with 6 indices per quad. The default
            // of 48 segments gives 384 vertices and 2304 indices. The vertex count must stay
            // within the 16-bit index limit of 65535, so segments can be at most 8191.
            var verts = new Vector3[segments * 8];
            var normals = new Vector3[verts.Length];
            var uvs = new Vector2[verts.Length];
            var tris = new int[segments * 8 * 6];
            int t = 0;
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < 8; j++)
                {
                    // a runs around the ring and b around the tube cross-section, in 45-degree
                    // steps.
                    float a = i * Mathf.PI * 2f / segments, b = j * Mathf.PI / 4f;
                    var n = new Vector3(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Sin(b), Mathf.Sin(a) * Mathf.Cos(b));
                    int v = i * 8 + j;
                    verts[v] = new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius) + n * tube;
                    normals[v] = n;
                    uvs[v] = new Vector2((float)i / segments, j / 8f);
                    // Base index of the next segment. The modulo joins the last segment back to
                    // the first, and (j + 1) % 8 closes the tube.
                    int i2 = (i + 1) % segments * 8;
                    tris[t++] = v; tris[t++] = i2 + j; tris[t++] = i * 8 + (j + 1) % 8;
                    tris[t++] = i2 + j; tris[t++] = i2 + (j + 1) % 8; tris[t++] = i * 8 + (j + 1) % 8;
                }
            var mesh = new Mesh { vertices = verts, normals = normals, uv = uvs, triangles = tris };
            mesh.RecalculateBounds();
            rings[(radius, tube, segments)] = mesh;
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }

        /// <summary>
        /// One crystal mesh, built at unit size, is shared by every crystal; each crystal's size
        /// comes only from its transform scale.
        /// </summary>
        static Mesh crystalMesh;
        /// <summary>The team's crystal guardian — an octahedron, shared mesh.</summary>
        public static GameObject Crystal(Transform parent, Vector3 pos, float size, Material mat)
        {
            var g = new GameObject("Crystal", typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = Vector3.one * size;
            // A destroyed mesh tests false here and is rebuilt.
            if (crystalMesh)
            {
                // The cached mesh avoids per-spawn work.
                g.GetComponent<MeshFilter>().sharedMesh = crystalMesh;
                g.GetComponent<Renderer>().sharedMaterial = mat;
                return g;
            }
            // Apex at 1, lower tip at -0.7, equator half-width 0.42, so the octahedron is taller
            // above its equator than below.
            var v = new[] {
            new Vector3(0,1,0), new Vector3(-.42f,0,0), new Vector3(0,0,.42f),
            new Vector3(.42f,0,0), new Vector3(0,0,-.42f), new Vector3(0,-.7f,0) };
            var tri = new[] { 0,2,1, 0,3,2, 0,4,3, 0,1,4, 5,1,2, 5,2,3, 5,3,4, 5,4,1 };
            // Every triangle gets its own three vertices (24 in all), so RecalculateNormals
            // produces flat, faceted shading instead of smoothing across shared corners.
            var verts = new Vector3[tri.Length]; var idx = new int[tri.Length];
            for (int i = 0; i < tri.Length; i++) { verts[i] = v[tri[i]]; idx[i] = i; }
            var mesh = new Mesh { vertices = verts, triangles = idx };
            mesh.RecalculateNormals();
            crystalMesh = mesh;
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            g.GetComponent<Renderer>().sharedMaterial = mat;
            return g;
        }

        /// <summary>Simulation (x, z) to world space — the single conversion point.</summary>
        public static Vector3 V(Vec p, float y = 0.15f) => new Vector3(p.x, y, p.z);

        internal static Light Sun => sun;
        static Light sun;
        static Volume atmosphere;
        static ArenaLighting defaults;

        /// <summary>Light and atmosphere: one soft-shadowed directional sun and a global volume
        /// that bloom, saturation and contrast read from, so it must exist.</summary>
        public static void Lighting()
        {
            // The sun and volume must be assigned before ApplyLighting and ApplyQuality, since
            // both return early while either is missing.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;

            // A single directional sun with soft shadows; the quality level may turn them off.
            var sunGo = new GameObject("Afternoon sun", typeof(Light));
            sun = sunGo.GetComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.shadowBias = 0.035f;

            var atmosphereGo = new GameObject("Atmosphere", typeof(Volume));
            atmosphere = atmosphereGo.GetComponent<Volume>();
            atmosphere.isGlobal = true;
            atmosphere.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            atmosphere.profile.Add<Bloom>();
            // Tonemapping is set only here; ApplyLighting never changes it.
            atmosphere.profile.Add<Tonemapping>().mode.Override(TonemappingMode.ACES);
            atmosphere.profile.Add<ColorAdjustments>();
            atmosphere.profile.Add<Vignette>();
            atmosphere.profile.Add<SplitToning>();
            atmosphere.profile.Add<WhiteBalance>();
            ApplyLighting(null);
            // Applies the level stored by any ApplyQuality call made before the sun and volume
            // existed.
            ApplyQuality(quality, shadows);
        }

        /// <summary>
        /// The shadow flag for this level comes from GraphicsQuality.ShadowsEnabled.
        /// </summary>
        public static void ApplyQuality(int level) => ApplyQuality(level, GraphicsQuality.ShadowsEnabled(level));

        /// <summary>Sun shadows and bloom cost for a quality level.</summary>
        public static void ApplyQuality(int level, bool castShadows)
        {
            // The values are stored before the early return, so a level set before Lighting()
            // still takes effect when Lighting() runs. Level 0 forces shadows off even when
            // castShadows is true.
            quality = level; shadows = castShadows && level != 0;
            if (!(bool)sun || !(bool)atmosphere) return;
            sun.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            if (atmosphere.profile.TryGet(out Bloom bloom))
            {
                bloom.active = level != 0;
                // Level 2 and above uses half-resolution bloom with 6 iterations. Level 1 uses
                // quarter resolution with 4 iterations. At level 0 bloom is inactive.
                bloom.downscale.Override(level >= 2 ? BloomDownscaleMode.Half : BloomDownscaleMode.Quarter);
                bloom.maxIterations.Override(level >= 2 ? 6 : 4);
            }
        }

        static int quality = 2;
        static bool shadows = true;

        /// <summary>The default recipe. Used when an arena has no lighting asset.</summary>
        public static ArenaLighting DefaultLighting()
        {
            // Built once. HideAndDontSave keeps it out of the hierarchy and scene saving, and
            // stops it from being unloaded as an unused asset.
            if ((bool)defaults) return defaults;
            defaults = ScriptableObject.CreateInstance<ArenaLighting>();
            defaults.name = "Afternoon (default)";
            defaults.hideFlags = HideFlags.HideAndDontSave;
            defaults.sunRotation = new Vector3(48f, -35f, 0f);
            defaults.sunColor = Hex("ffe6ba");
            defaults.sunIntensity = 1.7f;
            defaults.shadowStrength = 0.65f;

            defaults.ambientSky = Hex("a7c4da");
            defaults.ambientEquator = Hex("879890");
            defaults.ambientGround = Hex("414c57");

            defaults.fogColor = Hex("294758");
            defaults.fogDensity = 0.011f;

            defaults.bloomIntensity = 0.3f;
            defaults.bloomThreshold = 1f;
            // ColorAdjustments saturation and contrast run from -100 to 100, so 7 and 10 are mild
            // boosts.
            defaults.saturation = 7f;
            defaults.contrast = 10f;
            defaults.colorGrade = false;
            defaults.vignette = 0.16f;
            return defaults;
        }

        /// <summary>The lighting currently in effect — the theme's or the setting asset; null means the default recipe.</summary>
        public static ArenaLighting CurrentLighting { get; private set; }

        /// <summary>The asset most recently asked for: the arena setting or preview control,
        /// before any theme override. Tweaks or level changes re-resolve from this rather than
        /// from CurrentLighting, so a re-build can neither drop nor wrongly apply that override.</summary>
        public static ArenaLighting RequestedLighting { get; private set; }
        public static ArenaTheme CurrentTheme { get; private set; }

        /// <summary>Drives every lighting control from one optional asset, writing to the volume
        /// components that exist. `null` restores the default recipe.</summary>
        public static void ApplyLighting(ArenaLighting l)
        {
            // Stores the colour as an offset from white, so a white tint becomes zero. For
            // example, (1, 0.9, 0.8) becomes (0, -0.1, -0.2, w).
            Vector4 Off(Color g, float w) => new Vector4(g.r - 1f, g.g - 1f, g.b - 1f, w);
            // Before Lighting() has run, nothing is recorded, not even RequestedLighting.
            if (!(bool)sun || !(bool)atmosphere) return;

            // Recorded before the theme override, so re-resolving from it goes through the theme
            // again.
            RequestedLighting = l;
            CurrentTheme = ArenaThemes.Resolve(l);
            // A theme that carries its own lighting replaces the requested asset.
            if ((bool)CurrentTheme && (bool)CurrentTheme.lighting) l = CurrentTheme.lighting;
            // Set before the default substitution below, so it stays null under the default
            // recipe. ApplyBossMood therefore does nothing on the default recipe. The two calls
            // that follow run after CurrentLighting is updated.
            CurrentLighting = l;
            GraphicsQuality.ApplyPostProcessing();
            HeroReadability.ApplyGlobals();
            if (!l) l = DefaultLighting();

            // Each environmental bucket gets its own linear tint through a scene-wide shader
            // property. `xyz` offsets from white and `w` supplies the saturation deviation.
            Shader.SetGlobalVector(FieldTintId, Off(l.fieldTint, 0f));
            Shader.SetGlobalVector(RimTintId, Off(l.fieldRimTint, 0f));
            Shader.SetGlobalVector(EnvShadeId, Off(l.envShadeTint, 0f));
            Shader.SetGlobalVector(EnvLitId, Off(l.envLitTint, 0f));
            // w uses the same neutral-at-zero convention: an envSaturation of 1 gives 0.
            Shader.SetGlobalVector(EnvPaintId, Off(l.envPaintTint, l.envSaturation - 1f));

            RenderSettings.ambientSkyColor = l.ambientSky;
            RenderSettings.ambientEquatorColor = l.ambientEquator;
            RenderSettings.ambientGroundColor = l.ambientGround;
            RenderSettings.fogColor = l.fogColor;
            RenderSettings.fogDensity = l.fogDensity;

            sun.transform.rotation = Quaternion.Euler(l.sunRotation);
            sun.color = l.sunColor;
            sun.intensity = l.sunIntensity;
            sun.shadowStrength = l.shadowStrength;

            var p = atmosphere.profile;
            if (p.TryGet(out Bloom bloom))
            {
                bloom.intensity.Override(l.bloomIntensity);
                bloom.threshold.Override(l.bloomThreshold);
            }
            if (p.TryGet(out ColorAdjustments ca))
            {
                ca.saturation.Override(l.saturation);
                ca.contrast.Override(l.contrast);
                // These two are off unless the asset grades.
                ca.postExposure.overrideState = l.colorGrade;
                ca.postExposure.value = l.colorGrade ? l.postExposure : 0f;
                ca.colorFilter.overrideState = l.colorGrade;
                ca.colorFilter.value = l.colorGrade ? l.colorFilter : Color.white;
            }
            if (p.TryGet(out Vignette v)) v.intensity.Override(l.vignette);
            if (p.TryGet(out SplitToning st))
            {
                // The single toning flag switches split toning and white balance together.
                st.active = l.toning;
                st.shadows.Override(l.toningShadows);
                st.highlights.Override(l.toningHighlights);
                st.balance.Override(l.toningBalance);
            }
            if (p.TryGet(out WhiteBalance wb))
            {
                wb.active = l.toning;
                wb.temperature.Override(l.temperature);
                wb.tint.Override(l.tint);
            }

            // An active boss mood is laid over the arena that was just applied.
            if (ArenaBossMood.Amount > 0f) ApplyBossMood(ArenaBossMood.Amount);
        }

        /// <summary>Pulls the sun, ambient, fog and filter of the live lighting toward the boss's
        /// own palette — k=1 full strength, k=0 the arena's as it stands.</summary>
        public static void ApplyBossMood(float k)
        {
            ArenaLighting l = CurrentLighting;
            // Always works from the CurrentLighting asset values, not the live settings, so
            // repeated calls never compound.
            if (!(bool)sun || !(bool)atmosphere || !(bool)l || !l.bossMood) return;
            // k is clamped to 0..1 by Lerp. For example, d = (0.8, 0.8, 0.8), tint = (1, 0.5, 0.5)
            // and k = 0.5 give a multiplier of (1, 0.75, 0.75) and a result of (0.8, 0.6, 0.6).
            Color T(Color d, Color tint) => d * Color.Lerp(Color.white, tint, k);

            RenderSettings.ambientSkyColor = T(l.ambientSky, l.bossAmbientTint);
            RenderSettings.ambientEquatorColor = T(l.ambientEquator, l.bossAmbientTint);
            RenderSettings.ambientGroundColor = T(l.ambientGround, l.bossAmbientTint);
            RenderSettings.fogColor = T(l.fogColor, l.bossFogTint);

            sun.color = T(l.sunColor, l.bossSunTint);
            // For example, intensity 1.7, bossSunIntensity 0.6 and k = 0.5 give 1.7 × 0.8 = 1.36.
            sun.intensity = l.sunIntensity * Mathf.Lerp(1f, l.bossSunIntensity, k);

            // Only when the asset grades; otherwise the colour filter override is off and is left
            // alone.
            if (l.colorGrade && atmosphere.profile.TryGet(out ColorAdjustments ca))
                ca.colorFilter.value = T(l.colorFilter, l.bossFilterTint);
        }
    }
}
