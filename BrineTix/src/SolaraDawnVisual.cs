using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrineTix
{
    /// <summary>Solara's ultimate. A sun rises over her once the cast reaches its
    /// release point. A ray strikes each foe that was hit, one shortly after another,
    /// and each foe flashes as its ray lands. A wave then spreads across the ground
    /// out to the ability's radius.</summary>
    public sealed class SolaraDawnVisual : MonoBehaviour
    {
        /// <summary>
        /// Times below are in seconds from the release point, where age becomes 0.
        /// </summary>
        public const float ReleaseShare = 0.45f;
        public const float MaxWait = 0.45f;
        public const float RiseSeconds = 0.22f;
        /// <summary>
        /// Beam i starts at StrikeAt + min(i, 8) × Stagger. The third foe (i = 2) starts at 0.19s,
        /// and every foe from the ninth on starts with the ninth at 0.34s.
        /// </summary>
        public const float StrikeAt = 0.14f;
        public const float Stagger = 0.025f;
        public const float RayGrow = 0.07f;
        public const float RayHold = 0.16f;
        public const float RayFade = 0.24f;
        public const float WaveSeconds = 0.5f;
        public const float WaveHold = 0.12f;
        public const float WaveFade = 0.3f;
        public const float FlashSeconds = 0.12f;
        public const float SunRise = 0.85f;
        const int SunRays = 8;
        const int WavePairs = 81;

        // Gold for the sun's core and the ray cores.
        public static readonly Color Gold = new Color(1f, 0.84f, 0.42f);

        HeroAnimationVisual anim;
        int sequence;
        float release;
        float age = -1f, wait;
        ActorView hero;
        /// <summary>
        /// Each foe with the body point last used for it. The point goes to UltDraw.Body by ref and
        /// is written back every frame.
        /// </summary>
        readonly List<(ActorView Target, Vector3 Point)> targets = new List<(ActorView, Vector3)>();
        // Foes that have already flashed, so each one flashes only once.
        readonly HashSet<int> flashed = new HashSet<int>();
        Vector3 feet, sunAt;
        float radius, height;
        Color tint;
        FxMesh sun, glows, rays, pools, wave, edge;

        public ActorView Hero => hero;
        public int Rays => targets.Count;
        public int Flashed => flashed.Count;
        public bool Started => age >= 0f;
        public float Age => age;
        public float Radius => radius;
        public float WaveRadius { get; private set; }
        public float SunHeight { get; private set; }

        /// <summary>
        /// Life is the last beam's start plus grow, hold and fade, but never under 1.06s. With
        /// these constants the floor always wins: eight or more foes give 0.14 + 0.2 + 0.07 + 0.16
        /// + 0.24 = 0.81s.
        /// </summary>
        public static float LifeSeconds(int rays)
        {
            return Mathf.Max(StrikeAt + Mathf.Min(rays, 8) * Stagger + RayGrow + RayHold + RayFade,
                             1.06f);
        }

        public static SolaraDawnVisual Begin(ActorView hero, float radius, Color tint,
            IEnumerable<ActorView> hit)
        {
            var visual = UltFx.Object("Solara dawn").AddComponent<SolaraDawnVisual>();
            visual.hero = hero;
            visual.anim = hero.heroAnimation;
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            visual.release = UltCast.Release(visual.anim, ReleaseShare);
            visual.radius = radius;
            visual.tint = tint;
            visual.feet = hero.transform.position;
            visual.height = hero.visualHeight;
            foreach (var target in hit)
            {
                // Destroyed or null foes get no beam and take no slot in the meshes.
                if (!target) continue;
                visual.targets.Add((target,
                    target.transform.position + Vector3.up * target.visualHeight * 0.5f));
            }
            // The meshes are sized for every foe that was hit.
            visual.sun = FxMesh.Quads(UltFx.Object("Dawn sun", visual.transform), 11, 1f);
            // At least one quad, so the meshes still build when nothing was hit. Beam i owns glow
            // quad i, ray quads 2i (wide tint) and 2i + 1 (gold core), and pool quads 2i and 2i +
            // 1.
            visual.glows = FxMesh.Quads(UltFx.Object("Dawn ray glow", visual.transform),
                Mathf.Max(1, visual.targets.Count), 0f).Over();
            visual.rays = FxMesh.Quads(UltFx.Object("Dawn rays", visual.transform),
                Mathf.Max(1, visual.targets.Count * 2), 0f);
            visual.pools = FxMesh.Quads(UltFx.Object("Dawn light pools", visual.transform),
                Mathf.Max(1, visual.targets.Count * 2), 1f);
            visual.wave = FxMesh.Strip(UltFx.Object("Dawn wave", visual.transform),
                81, 0f).Over();
            visual.edge = FxMesh.Strip(UltFx.Object("Dawn wave edge", visual.transform),
                81, 0f).Over();
            return visual;
        }

        void LateUpdate()
        {
            // While paused nothing ages or redraws, so the effect resumes where it stopped.
            if (Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            // Until UltCast.Reached reports the release point, age stays -1, Started is false and
            // nothing is drawn.
            if (age < 0f)
            {
                wait += delta;
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
                age = 0f;
            }
            else age += delta;
            if (age >= LifeSeconds(targets.Count))
            {
                Destroy(gameObject);
                return;
            }

            UltFx.Facing(out var right, out var up);
            float rise = UltDraw.EaseOut(age / RiseSeconds);
            // gone falls from 1 to 0 over the final WaveFade seconds. With a 1.06s life that runs
            // from 0.76s on.
            float gone = 1f - Mathf.Clamp01((age - (LifeSeconds(targets.Count) - WaveFade)) / WaveFade);
            // The sun starts just above the hero's head and eases up by SunRise over RiseSeconds.
            SunHeight = height * 1.02f + SunRise * rise;
            sunAt = feet + Vector3.up * SunHeight;

            // The sun: three camera-facing discs, from a wide tinted glow to a bright
            // core, with eight rays turning slowly round them.
            float shine = Mathf.Clamp01(age / 0.08f) * gone;
            float wink = 1f + 0.08f * Mathf.Sin(age * 18f);
            sun.Quad(0, sunAt, right * 0.6f * wink, up * 0.6f * wink,
                UltFx.A(tint, 0.42f * shine));
            sun.Quad(1, sunAt, right * 0.26f, up * 0.26f,
                UltFx.A(Gold, 0.9f * shine));
            sun.Quad(2, sunAt, right * 0.11f, up * 0.11f,
                UltFx.A(Color.Lerp(Gold, Color.white, 0.4f), 0.9f * shine));
            for (int i = 0; i < SunRays; i++)
            {
                float a = age * 0.9f + i * Mathf.PI * 2f / SunRays;
                Vector3 outward = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                Vector3 side = -right * Mathf.Sin(a) + up * Mathf.Cos(a);
                float reach = RayHold + 0.05f * (i % 2);
                sun.Quad(3 + i, sunAt + outward * (WaveFade + reach), outward * reach,
                    side * 0.035f, UltFx.A(Color.Lerp(tint, Gold, 0.4f), 0.6f * shine * rise));
            }
            sun.Apply();

            // One beam per foe, each starting a little after the one before; until
            // its turn comes, a foe's beam stays hidden.
            for (int i = 0; i < targets.Count; i++)
            {
                var (actor, last) = targets[i];
                Vector3 at = UltDraw.Body(actor, ref last, 0.5f);
                targets[i] = (actor, last);

                // t is this beam's own clock. It grows from 0 to 0.07, holds to 0.23 and has faded
                // out by 0.47.
                float t = age - StrikeAt - Mathf.Min(i, 8) * Stagger;
                if (t < 0f)
                {
                    glows.Hide(i);
                    rays.Hide(i * 2);
                    rays.Hide(i * 2 + 1);
                    pools.Hide(i * 2);
                    pools.Hide(i * 2 + 1);
                    continue;
                }
                float grow = Mathf.Clamp01(t / RayGrow);
                float fade = 1f - Mathf.Clamp01((t - RayGrow - RayHold) / RayFade);
                // The beam runs from the sun and grows toward the foe.
                Vector3 src = sunAt;
                Vector3 tip = Vector3.Lerp(src, at, grow);
                if (fade > 0f)
                {
                    UltDraw.Segment(glows, i, src, tip, 0.11f, UltFx.A(tint, 0.7f * fade));
                    UltDraw.Segment(rays, i * 2, src, tip, 0.05f, UltFx.A(tint, 0.25f * fade));
                    UltDraw.Segment(rays, i * 2 + 1, src, tip, 0.02f, UltFx.A(Gold, 0.7f * fade));
                }
                else
                {
                    glows.Hide(i);
                    rays.Hide(i * 2);
                    rays.Hide(i * 2 + 1);
                }
                // The wound states itself once, on the moment the beam lands.
                if (grow >= 1f && flashed.Add(i) && actor) UltHitFlash.Flash(actor, FlashSeconds);
                // While the beam holds, a pool of light lies on the ground under the
                // foe and a glow on its body spreads and fades.
                if (grow >= 1f && fade > 0f)
                {
                    // spread runs 0 to 1 from landing to the end of the fade. It widens the pool
                    // from 0.32 to 0.52 and fades the body glow.
                    float spread = Mathf.Clamp01((t - RayGrow) / (RayHold + RayFade));
                    var under = UltDraw.Ground(at, 0.05f);
                    float r = 0.32f + 0.2f * spread;
                    pools.Quad(i * 2, under, new Vector3(r, 0, 0), new Vector3(0, 0, r),
                        UltFx.A(Color.Lerp(tint, Gold, WaveFade), 0.5f * fade));
                    UltDraw.Bill(pools, i * 2 + 1, at, 0.2f + 0.12f * spread,
                        UltFx.A(Color.Lerp(tint, Gold, 0.6f), (1f - spread) * 0.8f));
                }
                else
                {
                    pools.Hide(i * 2);
                    pools.Hide(i * 2 + 1);
                }
            }
            glows.Apply();
            rays.Apply();
            pools.Apply();

            // The wave spreads over the ground from the moment the first beam starts.
            float ripple = age - StrikeAt;
            if (ripple >= 0f)
            {
                float swell = UltDraw.EaseOut(ripple / WaveSeconds);
                float reach = Mathf.Lerp(WaveFade, radius, swell);
                WaveRadius = reach;
                // ebb starts falling at ripple 0.62 and reaches 0 at 0.92, that is age 1.06, the
                // same moment life ends.
                float ebb = 1f - Mathf.Clamp01((ripple - WaveSeconds - WaveHold) / WaveFade);
                // The band is at most 1.3 wide and never crosses the centre, since its inner edge
                // clamps at 0.
                float depth = Mathf.Min(reach, 1.3f);
                Vector3 floor = feet + Vector3.up * 0.055f;
                Color crest = Color.Lerp(tint, Gold, 0.25f);
                // Each pair sets the inner and outer point at one angle. The alpha term adds eight
                // slowly drifting lobes round the ring, ±10%.
                for (int i = 0; i < WavePairs; i++)
                {
                    // u runs 0 to 1 inclusive, so the last pair lands on the first and the strip
                    // closes the circle.
                    float u = i / (float)(WavePairs - 1);
                    float a = u * Mathf.PI * 2f;
                    var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    wave.Pair(i, floor + outward * Mathf.Max(0f, reach - depth),
                        floor + outward * reach,
                        UltFx.A(crest, (0.8f - WaveFade * swell) * ebb
                            * (0.9f + 0.1f * Mathf.Sin(u * Mathf.PI * 16f + ripple * 3f))));
                    // A bright lip on the leading edge keeps the outline readable at
                    // any height, since a ground strip alone vanishes against a floor.
                    edge.Pair(i, floor + Vector3.up * 0.004f + outward * (reach - 0.035f),
                        floor + Vector3.up * 0.004f + outward * (reach + 0.035f),
                        UltFx.A(Color.Lerp(tint, Gold, 0.55f), 0.8f * ebb * Mathf.Clamp01(swell * 1.4f)));
                }
                wave.Apply();
                edge.Apply();
            }
        }

        void OnDestroy()
        {
            // ?. skips any mesh not yet made.
            sun?.Release(); glows?.Release(); rays?.Release();
            pools?.Release(); wave?.Release(); edge?.Release();
        }
    }
}
