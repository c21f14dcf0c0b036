/*
 * Drives a pooled one-shot effect for a hammer ultimate. Begin takes or builds an instance, resets
 * its per-cast state and blanks its three meshes. Before impact, LateUpdate samples the hammer
 * head into a short buffer while the cast animation nears its release clip time, and DrawTrail
 * turns those samples into a tapered strip. Once UltCast.Reached reports the release, the seal is
 * anchored at the target and age starts counting. The trail then fades while DrawSeal grows and
 * fades a ring, two discs and eight rays, and Finish hands the instance back to the pool once age
 * passes LifeSeconds. Zero time scale freezes all of it.
 */
using UnityEngine;
 
namespace BrineTix {
    /// Aldren ultimate: a heavy hammerhead trail sweeps down and seals a rune sigil on the target.
    [DefaultExecutionOrder(120)]
    public sealed class AldrenSealVisual : MonoBehaviour {
        public const float MaxWait = 2.2f;
        /// <summary>
        /// Head sampling starts this much clip time before the release time; with release 0.9
        /// samples are taken from clip time 0.38 onward.
        /// </summary>
        public const float SwingClip = 0.52f;
        public const float TrailSeconds = 0.13f;
        public const float TrailFade = 0.16f;
        public const float SealIn = 0.06f;
        public const float SealHold = 0.12f;
        public const float SealFade = 0.3f;
        /// <summary>
        /// Strip pairs: up to four sample segments of Steps points each plus the live head, so 4 ×
        /// 3 + 1 = 13 with Samples = 5.
        /// </summary>
        public const int Trail = 13;
        public const int Samples = 5;
        public const int Steps = 3;   // interpolated points per kept segment
        public const int Rays = 8;
        /// <summary>
        /// 49 pairs for the seal ring strip.
        /// </summary>
        private const int RingPairs = 6 * Rays + 1;
 
        /// <summary>
        /// Counter shared by every instance of this type, so each Begin gets a larger Serial than
        /// the one before.
        /// </summary>
        private static int serials;
 
        /// Creation sequence: increments globally; pooled visual in flight = Serial.
        public int Serial { get; private set; }
        /// True once the hammer lands and the seal is anchored.
        public bool Impacted { get { return age >= 0f; } }
        public float Age { get { return age; } }
        /// Cast-motion clip time the impact is expected at.
        public float ReleaseClipTime { get { return release; } }
        public float ImpactAtClipTime { get; private set; }
        public Vector3 SealPoint { get { return seal; } }
        public ActorView Target { get { return target; } }
        public int TrailPoints { get { return count; } }
        /// Head samples kept for the trail.
        public int TrailSamples { get { return count; } }
        public float SealRadius { get; private set; }
        /// Seconds after impact until the visual returns to the pool.
        public float LifeSeconds { get { return Mathf.Max(TrailFade, SealIn + SealHold + SealFade) + 0.02f; } }
 
        /// Begin at the cast: the trail follows the swing, the seal lands at impact.
        public static AldrenSealVisual Begin(ActorView hero, ActorView target,
                                              Vector3 point, Color tint) {
            // The meshes are built only when the pool has no instance, so a reused instance keeps
            // its meshes and only the fields below are reset.
            AldrenSealVisual visual = ShotPool<AldrenSealVisual>.Take();
            if (!visual) {
                visual = UltFx.Object("Aldren seal", null).AddComponent<AldrenSealVisual>();
                visual.trail = FxMesh.Strip(UltFx.Object("Hammer trail", visual.transform), Trail, 0f);
                visual.ring = FxMesh.Strip(UltFx.Object("Seal ring", visual.transform), RingPairs, 10f);
                visual.sun = FxMesh.Quads(UltFx.Object("Seal sun", visual.transform), 10, 1f);
                // Quads 0 and 1 are the two seal discs and 2 to 9 the rays; only the ray quads get
                // shape 0.
                for (int i = 0; i < Rays; i++) visual.sun.Shape(2 + i, 0f);
            }
            visual.Serial = ++serials;
            visual.hero = hero;
            visual.target = target;
            visual.aim = point;
            // Lifted 4 cm above the point; it is recomputed from the target's position at impact.
            visual.seal = point + Vector3.up * 0.04f;
            visual.tint = tint;
            visual.anim = hero ? hero.heroAnimation : null;
            // Kept so later frames can tell whether the animation is still playing this same
            // attack rather than a newer one.
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            visual.release = UltCast.Release(visual.anim, 0.9f);
            visual.wait = 0f;
            visual.age = -1f;  // -1 = pre-impact
            visual.count = 0;
            Vector3 box = target ? target.visualBounds.extents : Vector3.one * 0.3f;
            // Example: extents x 0.4, z 0.25 give 0.4 × 1.05 = 0.42; the fallback box gives 0.315,
            // and the result is held between 0.3 and 0.6.
            visual.SealRadius = Mathf.Clamp(Mathf.Max(box.x, box.z) * 1.05f, 0.3f, 0.6f);
            // Blanks geometry left from any earlier cast this pooled instance played.
            visual.Clear();
            return visual;
        }
 
        private void Clear() {
            // Every strip pair is written at zero size in clear colour and all ten sun quads are
            // hidden before the three meshes are uploaded.
            trail.Ring(Vector3.zero, 0f, 0f, Trail, _ => Color.clear, 0f);
            ring.Ring(Vector3.zero, 0f, 0f, RingPairs, _ => Color.clear, 0f);
            for (int i = 0; i < 10; i++) sun.Hide(i);
            trail.Apply(); ring.Apply(); sun.Apply();
        }
 
        private float age = -1f; // -1 before impact, then seconds since impact
        /// <summary>
        /// Head positions, oldest first; only the first count entries are valid.
        /// </summary>
        private readonly Vector3[] heads = new Vector3[Samples];
        // Clock time of each kept head sample.
        private readonly float[] stamps = new float[Samples];

        // Seconds this visual has ticked; stands still while time is paused.
        private float clock;
        private HeroAnimationVisual anim;
        private int sequence;
        private float release;
        private float wait;
        private ActorView hero;
        private ActorView target;
        private Vector3 aim;
        private Vector3 seal;
        private Color tint;
        private FxMesh trail;
        private FxMesh ring;
        private FxMesh sun;
        private int count;
 
        private void LateUpdate() {
            if (Time.timeScale == 0f) return;  // Hit Stop: nothing ticks or draws
            // A destroyed hero ends the effect at once and returns it to the pool.
            if (!hero) { Finish(); return; }
            clock += Time.deltaTime;
            if (age < 0f) {
                wait += Time.deltaTime;
                // Samples are taken only while the same attack is playing and its clip time is
                // inside the SwingClip window before release.
                if (anim && anim.AttackSequence == sequence && anim.IsAttacking
                    && anim.ClipTime >= release - SwingClip) {
                    Push(HammerHead.Of(hero).Head(hero));
                }
                // Before release only the trail is drawn, at full strength; the seal meshes stay
                // blank.
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) {
                    DrawTrail(1f); trail.Apply();
                    return;
                }
                // Impact: a last head sample makes the trail end at the contact point, and the
                // seal is re-anchored on the target's current position, or on the Begin point when
                // there is no target.
                age = 0f;  // impact: the seal is anchored here
                ImpactAtClipTime = anim ? anim.ClipTime : 0f;
                Push(HammerHead.Of(hero).Head(hero));
                if (target) aim = target.transform.position;
                seal = aim + Vector3.up * 0.04f;
            } else {
                age += Time.deltaTime;
            }
            // Trail strength is 1 at impact and reaches 0 at 0.16 s, after which DrawTrail writes
            // only clear pairs.
            DrawTrail(1f - Mathf.Clamp01(age / TrailFade));
            trail.Apply();
            DrawSeal();
            // LifeSeconds works out to max(0.16, 0.06 + 0.12 + 0.3) + 0.02 = 0.5 s after impact.
            if (age >= LifeSeconds) Finish();
        }
 
        private void Push(Vector3 p) {
            // A head that moved less than 1 mm since the last sample is dropped, so a still hammer
            // does not fill the buffer with duplicates.
            if (count > 0 && (heads[count - 1] - p).sqrMagnitude < 0.000001f) return;
            // When full, the oldest sample is shifted out so the newest Samples positions remain.
            if (count == Samples) {
                for (int i = 1; i < Samples; i++) { heads[i - 1] = heads[i]; stamps[i - 1] = stamps[i]; }
                count--;
            }
            heads[count] = p;
            stamps[count++] = clock;
        }
 
        /// Hammerhead trail: the recent head samples, curved around the swing pivot
        /// where the arc allows, widening and brightening toward the live head.
        private void DrawTrail(float fade) {
            Camera view = UltFx.View;
            Vector3 viewDir = view ? view.transform.forward : Vector3.forward;
            // start at the oldest sample that is still fresh
            int kept = count;
            for (int k = 0; k < count; k++) {
                // Samples older than about 0.13 s of clock are skipped; the newest sample always
                // qualifies so the search always stops.
                if (clock - stamps[k] <= 0.1301f || k == count - 1) { kept = k; break; }
            }
            // Backs up so at least the last two samples form one segment whenever two exist.
            kept = Mathf.Max(0, Mathf.Min(kept, count - 2));
            Vector3 pivot = hero ? HammerHead.Of(hero).Pivot(hero) : Vector3.zero;
            var draw = new System.Collections.Generic.List<Vector3>(Trail);
            // Trail - 1 leaves the final pair for the live head; four segments at three points
            // each fill exactly 12.
            for (int s = kept; s < count - 1 && draw.Count < Trail - 1; s++) {
                Vector3 from = heads[s] - pivot;
                Vector3 to = heads[s + 1] - pivot;
                // Points curve around the pivot when a segment turns less than 100° and both ends
                // are over 0.1 m from it; otherwise they follow a straight line.
                bool arc = Vector3.Angle(from, to) < 100f
                           && from.sqrMagnitude > 0.01f && to.sqrMagnitude > 0.01f;
                // A step over 1.5 m drops every point gathered so far, so only the part after the
                // jump is drawn.
                if ((heads[s + 1] - heads[s]).sqrMagnitude > 2.25f) {
                    draw.Clear();  // a jump too long for one swing restarts the strip
                    continue;
                }
                for (int n = 0; n < Steps && draw.Count < Trail - 1; n++) {
                    // u takes 0, 1/3 and 2/3; each segment's end point comes from the next segment
                    // or from the live head.
                    float u = (float)n / Steps;
                    draw.Add(arc ? pivot + Vector3.Slerp(from, to, u)
                                 : Vector3.Lerp(heads[s], heads[s + 1], u));
                }
            }
            // the live head closes the strip
            if (count >= 1) draw.Add(heads[count - 1]);
            for (int i = 0; i < Trail; i++) {
                // With fewer than two points or no strength left, every pair is written clear.
                if (draw.Count < 2 || fade <= 0f) {
                    trail.Pair(i, Vector3.zero, Vector3.zero, Color.clear); continue;
                }
                // When there are fewer points than pairs, the extra pairs all sit on the last
                // point and add no area.
                int o = Mathf.Min(i, draw.Count - 1);
                float param = (float)o / (draw.Count - 1);
                Vector3 p = draw[o];
                Vector3 prev = draw[Mathf.Max(0, o - 1)], next = draw[Mathf.Min(draw.Count - 1, o + 1)];
                // The width runs across both the path direction and the camera's view direction; a
                // path seen end-on falls back to up.
                Vector3 right = Vector3.Cross(next - prev, viewDir);
                right = right.sqrMagnitude < 0.00000001f ? Vector3.up : right.normalized;
                // Half width runs from 0.008 at the tail to 0.083 at the head, about 0.027
                // halfway; colour shifts up to 40% toward a pale yellow and alpha rises from 0 so
                // the tail vanishes.
                float half = 0.008f + 0.075f * param * param;
                trail.Pair(i, p - right * half, p + right * half,
                                UltFx.A(Color.Lerp(tint, new Color(1f, 0.95f, 0.75f), 0.4f * param),
                                        fade * param * 0.95f));
            }
        }
 
        private void DrawSeal() {
            if (age < 0f) return;
            // Alpha climbs from 0 to 1 over the first 0.06 s, holds until 0.18 s, then falls to 0
            // at 0.48 s.
            float alpha = age < SealIn ? age / SealIn
                : 1f - Mathf.Clamp01((age - SealIn - SealHold) / SealFade);
            // The radius starts at 70% of SealRadius and reaches full size once the eased value
            // reaches 1; boost starts at 1.8 and is about 1.19 by 0.1 s.
            float expand = UltDraw.EaseOut(age / SealHold);
            float boost = 1f + 0.8f * Mathf.Exp(-age * 14f);
            float radius = SealRadius * (0.7f + (1f - 0.7f) * expand);
            // Once alpha reaches 0 the ring and sun are blanked instead of drawn.
            if (alpha > 0f) {
                ring.Ring(seal + Vector3.up * 0.012f, radius, 0.13f, RingPairs,
                          u => UltFx.A(Color.Lerp(tint * 0.95f, Color.white, 0.05f * boost),
                                        alpha * Mathf.Min(1f, 0.8f * boost)), age * 1.4f);
                sun.Quad(0, seal + Vector3.up * 0.008f, new Vector3(radius * 1.25f, 0f, 0f),
                    new Vector3(0f, 0f, radius * 1.25f), UltFx.A(tint, alpha * 0.6f));
                // The inner disc's alpha is 0.8 × alpha at impact and drops as boost decays toward
                // 1.
                sun.Quad(1, seal + Vector3.up * 0.01f, new Vector3(radius * 0.42f, 0f, 0f),
                    new Vector3(0f, 0f, radius * 0.42f),
                    UltFx.A(Color.Lerp(tint, Color.white, 0.5f), alpha * 0.8f * boost / 1.8f));
                for (int i = 0; i < Rays; i++) {
                    // Eight rays evenly spaced with a 0.39 rad offset; odd rays get a half length
                    // of 0.30 of the radius and even rays 0.22, both scaled by the expansion.
                    float rotation = i * Mathf.PI * 2f / Rays + 0.39f;
                    Vector3 dir = new Vector3(Mathf.Cos(rotation), 0f, Mathf.Sin(rotation));
                    float half = radius * (0.22f + 0.08f * (i % 2)) * expand;
                    // Each ray's inner end sits 0.45 radius out from the centre, with a half width
                    // of 0.03 and colour 30% toward white.
                    sun.Quad(2 + i, seal + Vector3.up * 0.014f + dir * (radius * 0.45f + half),
                        dir * half, new Vector3(-dir.z, 0f, dir.x) * 0.03f,
                        UltFx.A(Color.Lerp(tint, Color.white, 1f - 0.7f), alpha * 0.9f));
                }
            } else { ring.Ring(seal, 0f, 0f, RingPairs, _ => Color.clear, 0f); for (int i = 0; i < 10; i++) sun.Hide(i); }
            ring.Apply(); sun.Apply();
        }
 
        private void Finish() {
            Clear();
            // Setting age back to -1 makes Impacted false before the instance waits in the pool.
            hero = target = null; anim = null; age = -1f; count = 0;
            ShotPool<AldrenSealVisual>.Give(this);
        }
 
        private void OnDestroy() {
            // The meshes are released only when the object itself is destroyed; pooling keeps
            // them.
            if (trail != null) trail.Release(); if (ring != null) ring.Release(); if (sun != null) sun.Release();
        }
    }
}
