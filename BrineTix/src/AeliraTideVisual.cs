/*
 * Plays Aelira's one-shot ultimate on a standalone object. Begin records the caster, its attack
 * sequence and release point, and a point on each other ally, then sizes two quad meshes.
 * LateUpdate keeps the effect idle until UltCast.Reached lets it start, then advances age and
 * destroys the object once age reaches LifeSeconds. Each frame it draws the star over the caster,
 * then for each ally a spark trail along an arc and a glow on arrival. It pulses the caster's
 * AeliraStarBuffView on the first started frame and each ally's view when its sparks land;
 * OnDestroy releases both meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrineTix
{
    /// <summary>Aelira's ultimate. A star flashes over her head, and a trail of
    /// sparks flies along an arc from her to each of the other allies. When the
    /// sparks arrive, the ally's mark pulses and a glow rises on the ally.</summary>
    public sealed class AeliraTideVisual : MonoBehaviour
    {
        public const float ReleaseShare = 0.45f;
        public const float MaxWait = 0.45f;
        public const float FlashSeconds = 0.5f;

        public const float StreamStart = 0.1f;
        public const float StreamSeconds = 0.42f;
        public const float ArriveSeconds = 0.22f;
        /// <summary>
        /// Sparks per ally; each ally owns Trail + 1 quad slots in streams, and the extra slot
        /// holds the arrival glow.
        /// </summary>
        const int Trail = 6;

        HeroAnimationVisual anim;
        int sequence;
        float release;
        /// <summary>
        /// An age below zero means the effect has not started yet; wait counts the time spent
        /// waiting for the release.
        /// </summary>
        float age = -1f, wait;
        ActorView caster;
        Vector3 casterAt;
        Color tint;
        /// <summary>
        /// Last holds the ally's latest point, so a trail still has an end after the ally's view is
        /// destroyed.
        /// </summary>
        readonly List<(ActorView Target, Vector3 Last)> elves =
            new List<(ActorView, Vector3)>();
        /// <summary>
        /// Indices into elves that have already pulsed, so each ally pulses only once.
        /// </summary>
        readonly HashSet<int> arrived = new HashSet<int>();
        FxMesh flash, streams;
        bool pulsed;

        public int Streams => elves.Count;
        public bool Started => age >= 0f;
        public float Age => age;
        /// <summary>
        /// Evaluates to 0.74, which equals StreamStart + StreamSeconds + ArriveSeconds (0.1 + 0.42
        /// + 0.22), so the last arrival glow ends as the effect is destroyed.
        /// </summary>
        public static float LifeSeconds => Mathf.Max(FlashSeconds, 0.74f);

        public static AeliraTideVisual Begin(ActorView caster, IEnumerable<ActorView> others,
            Color tint)
        {
            var visual = UltFx.Object("Aelira tide").AddComponent<AeliraTideVisual>();
            visual.caster = caster;
            visual.anim = caster.heroAnimation;
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            visual.release = UltCast.Release(visual.anim, ReleaseShare);
            visual.tint = tint;
            visual.casterAt = caster.transform.position +
                Vector3.up * (caster.visualHeight + 0.28f);
            foreach (var actor in others)
            {
                // Null or destroyed entries and the caster itself get no trail.
                if (!actor || actor == caster) continue;
                visual.elves.Add((actor,
                    actor.transform.position + Vector3.up * actor.visualHeight * 0.55f));
            }
            visual.flash = FxMesh.Quads(UltFx.Object("Tide star", visual.transform), 3, 5f);
            // Max(1, ...) keeps at least one quad even when there are no allies.
            visual.streams = FxMesh.Quads(UltFx.Object("Star streams", visual.transform),
                Mathf.Max(1, visual.elves.Count * (Trail + 1)), 5f);
            return visual;
        }

        void LateUpdate()
        {
            // While time is paused, neither the wait nor the age advances.
            if (Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            if (age < 0f)
            {
                wait += delta;
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
                age = 0f;
            }
            else age += delta;
            if (age >= LifeSeconds)
            {
                Destroy(gameObject);
                return;
            }
            // The star follows the caster while it exists; otherwise it stays at the last point.
            if (caster)
                casterAt = caster.transform.position + Vector3.up * (caster.visualHeight + 0.28f);

            UltFx.Facing(out var right, out var up);
            float life = age / FlashSeconds;
            if (!pulsed)
            {
                pulsed = true;
                var view = caster ? caster.GetComponent<AeliraStarBuffView>() : null;
                if (view) view.Pulse();
            }

            // The star over the caster swells quickly and turns, then fades out over
            // FlashSeconds.
            if (life < 1f)
            {
                // The second factor reaches 0 at life 1, so the star is gone by FlashSeconds; the
                // third quad is always hidden.
                float burst = UltDraw.EaseOut(life * 4f) * (1f - life * life);
                float spin = age * 1.4f;
                Vector3 across = right * Mathf.Cos(spin) + up * Mathf.Sin(spin);
                Vector3 along = -right * Mathf.Sin(spin) + up * Mathf.Cos(spin);
                float size = 0.17f * (0.6f + 0.4f * burst);
                flash.Quad(0, casterAt, across * size, along * size,
                    UltFx.A(Color.Lerp(tint, Color.white, 0.3f), burst));
                flash.Quad(1, casterAt, right * size * 2.6f, up * size * 2.6f,
                    UltFx.A(tint, 0.35f * burst));
                flash.Hide(2);
            }
            else for (int i = 0; i < 3; i++) flash.Hide(i);
            flash.Apply();

            // The trail: six sparks, each a little behind the one before, fly along
            // an arc from the caster to each ally.
            float local = age - StreamStart;
            // Runs from 0 to 1 over StreamSeconds after StreamStart, and is negative before the
            // trail starts.
            float flight = local / StreamSeconds;
            for (int e = 0; e < elves.Count; e++)
            {
                var (actor, last) = elves[e];
                if (actor) last = actor.transform.position + Vector3.up * actor.visualHeight * 0.55f;
                elves[e] = (actor, last);

                // A lift in the middle bows the path into an arc.
                var mid = (casterAt + last) * 0.5f + Vector3.up *
                    (0.35f + 0.08f * Vector3.Distance(casterAt, last));
                Vector3 Arc(float u)
                {
                    u = Mathf.Clamp01(u);
                    // Smoothstep eases the spark's speed before the quadratic Bezier, with mid as
                    // its control point.
                    u = u * u * (3f - 2f * u);
                    return (1f - u) * (1f - u) * casterAt + 2f * (1f - u) * u * mid + u * u * last;
                }

                // For example, ally 2 uses slots 14 to 19 for sparks and 20 for its glow.
                int first = e * (Trail + 1);
                for (int s = 0; s < Trail; s++)
                {
                    // Each spark trails the one before by 0.055; at flight 0.5 the last spark is
                    // at 0.225. The flight <= 1 check hides the whole trail once the lead spark
                    // lands.
                    float t = flight - s * 0.055f;
                    bool shown = t >= 0f && t <= 1f && flight <= 1f;
                    // Sizes shrink from 0.075 to 0.035 down the trail, and alpha falls from 0.9 to
                    // 0.15.
                    float size = 0.075f - 0.008f * s;
                    if (shown)
                    {
                        float spin = age * 3f + s;
                        Vector3 across = right * Mathf.Cos(spin) + up * Mathf.Sin(spin);
                        Vector3 along = -right * Mathf.Sin(spin) + up * Mathf.Cos(spin);
                        streams.Quad(first + s, Arc(t), across * size, along * size,
                            UltFx.A(s == 0 ? Color.Lerp(tint, Color.white, 0.35f) : tint,
                                (1f - s / (float)Trail) * 0.9f));
                    }
                    else streams.Hide(first + s);
                }

                // On arrival the ally's mark pulses and a glow grows and fades on it.
                float arrivedBy = (local - StreamSeconds) / ArriveSeconds;
                // This first holds when local equals StreamSeconds, at age 0.52.
                if (arrivedBy >= 0f && !arrived.Contains(e))
                {
                    arrived.Add(e);
                    var view = actor ? actor.GetComponent<AeliraStarBuffView>() : null;
                    if (view) view.Pulse();
                }
                if (arrivedBy >= 0f && arrivedBy < 1f)
                {
                    // Over ArriveSeconds the glow widens from 0.12 to 0.26 while its alpha falls
                    // from 0.8 to 0.
                    float glowSize = 0.12f + 0.14f * arrivedBy;
                    streams.Quad(first + Trail, last, right * glowSize, up * glowSize,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.3f), (1f - arrivedBy) * 0.8f));
                }
                else streams.Hide(first + Trail);
            }
            streams.Apply();
        }

        void OnDestroy() { flash?.Release(); streams?.Release(); }
    }
}
