/*
 * Runs a pooled one-shot effect for a thorn ultimate. Begin takes or builds an instance with a
 * thorn-body mesh and a glow mesh and hides both. Each LateUpdate follows the target and the cast
 * hand, shows a growing palm spark during the last SparkLead of clip time before release, and
 * starts age once UltCast.Reached reports the release. Draw then plays a palm flash, nine thorns
 * that rise, hold and retract around the target, and a ground burst. Finish returns the instance
 * to the pool after LifeSeconds.
 */
using UnityEngine;

namespace BrineTix {
    /// Elion ultimate: a palm spark charges before release, then thorns rise
    /// around the target.
    [DefaultExecutionOrder(120)]
    public sealed class ElionThornVisual : MonoBehaviour {
        public const float MaxWait = 2.4f;
        public const float SparkLead = 0.3f;
        public const float SparkFlash = 0.14f;
        public const float Rise = 0.1f;
        public const float Hold = 0.18f;
        public const float Retract = 0.2f;
        public const int Thorns = 9;

        private const int OThorn = 0, OCount = 1 * Thorns;      // opaque: thorn bodies
        /// <summary>
        /// Glow quad slots: hand, core, flash and burst, then one tip per thorn from index 4, 13 in
        /// all.
        /// </summary>
        private const int AHand = 0, ACore = 1, AFlash = 2, ABurst = 3, ATip = 4, ACount = 4 + Thorns;

        private static int serials;

        /// Creation sequence: increments globally; pooled visual in flight = Serial.
        public int Serial { get; private set; }
        public bool Released { get { return age >= 0f; } }
        public float Age { get { return age; } }
        /// Cast-motion clip time the visual releases at.
        public float ReleaseClipTime { get { return release; } }
        public float ReleasedAtClipTime { get; private set; }
        public Vector3 Hand { get { return hand; } }
        public Vector3 RootsAt { get { return ground; } }
        public ActorView Target { get { return target; } }
        public float RootHeight { get; private set; }
        public float LifeSeconds { get { return 0.5f; } }

        /// <summary>
        /// The two meshes are created only when the pool is empty; every call rehides all quads so
        /// nothing from a previous cast shows.
        /// </summary>
        public static ElionThornVisual Begin(ActorView hero, ActorView target, Vector3 point, Color tint) {
            ElionThornVisual visual = ShotPool<ElionThornVisual>.Take();
            if (!visual) {
                visual = UltFx.Object("Elion thorns", null).AddComponent<ElionThornVisual>();
                visual.over = FxMesh.Quads(UltFx.Object("Thorns", visual.transform), Thorns, 9f).Over();
                visual.add = FxMesh.Quads(UltFx.Object("Thorn glow", visual.transform), ACount, 1f);
                for (int i = 0; i < Thorns; i++) visual.add.Shape(ATip + i, 9f);
                visual.add.Shape(AFlash, 5f);
            }
            visual.Serial = ++serials;
            visual.hero = hero;
            visual.target = target;
            visual.aim = point;
            visual.ground = point + Vector3.up * 0.03f;
            visual.tint = tint;
            visual.anim = hero ? hero.heroAnimation : null;
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            visual.release = UltCast.Release(visual.anim, 0.4f);
            visual.wait = 0f;
            visual.age = -1f;
            visual.RootHeight = 0f;
            visual.hand = hero ? hero.transform.position : point;
            for (int i = 0; i < Thorns; i++) visual.over.Hide(i);
            for (int i = 0; i < ACount; i++) visual.add.Hide(i);
            visual.over.Apply(); visual.add.Apply();
            return visual;
        }

        private float age = -1f;
        private HeroAnimationVisual anim;
        private int sequence;
        private float release;
        private float wait;
        private ActorView hero;
        private ActorView target;
        private Vector3 aim;
        private Vector3 ground;
        private Vector3 hand;
        private Color tint;
        private FxMesh over;
        private FxMesh add;

        private void LateUpdate() {
            if (Time.timeScale == 0f) return;  // Hit Stop: nothing ticks or draws
            if (!hero) { Finish(); return; }
            Vector3 cr, cu;
            UltFx.Facing(out cr, out cu);
            // Unlike the seal, the thorns keep following the target for their whole life.
            if (target) aim = target.transform.position;
            ground = aim + Vector3.up * 0.03f;
            hand = ShotOrigins.Of(hero).CastHand(hero, aim + Vector3.up * 0.4f);

            if (age < 0f) {
                wait += Time.deltaTime;
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) {
                    // lead is 0 when release is SparkLead or more of clip time away and 1 at
                    // release. Example: release 0.4 at clip time 0.25 gives 0.5, a 0.1 half size
                    // and 0.6 alpha.
                    float lead = anim && anim.AttackSequence == sequence
                        ? Mathf.Clamp01(1f - (release - anim.ClipTime) / SparkLead) : 0f;
                    if (lead > 0f) {
                        add.Quad(AHand, ShotDraw.Front(hand, 0.15f), cr * (0.05f + 0.1f * lead), cu * (0.05f + 0.1f * lead),
                                 UltFx.A(tint, 0.35f + 0.5f * lead));
                        add.Quad(ACore, ShotDraw.Front(hand, 0.16f), cr * 0.035f * (1f + lead), cu * 0.035f * (1f + lead),
                                 UltFx.A(Color.Lerp(tint, Color.white, 0.6f), 0.5f + 0.5f * lead));
                    }
                    add.Apply();
                    return;
                }
                // Release: age starts from zero and the clip time reached is recorded.
                age = 0f;
                ReleasedAtClipTime = anim ? anim.ClipTime : 0f;
            } else {
                age += Time.deltaTime;
            }
            Draw(cr, cu);
            if (age >= LifeSeconds) Finish();
        }

        private void Draw(Vector3 cr, Vector3 cu) {
            // The flash grows from half size 0.12 to 0.22 and fades out over the first 0.14 s; the
            // hand glow fades with it.
            float sparkAge = age / SparkFlash;   // release flash at the palm
            if (sparkAge < 1f) {
                add.Quad(AFlash, ShotDraw.Front(hand, 0.16f), cr * (0.12f + 0.1f * sparkAge), cu * (0.12f + 0.1f * sparkAge),
                    UltFx.A(Color.Lerp(Color.white, tint, sparkAge), 1f - sparkAge));
                add.Quad(AHand, ShotDraw.Front(hand, 0.15f), cr * Hold, cu * Hold, UltFx.A(tint, (1f - sparkAge) * 0.6f));
            } else { add.Hide(AFlash); add.Hide(AHand); }
            add.Hide(ACore);
            // Thorns ease up over 0.1 s, hold until 0.28 s, and retract to nothing at 0.48 s, just
            // before LifeSeconds.
            float amounts = age < Rise ? UltDraw.EaseOut(age / Rise)
                : 1f - Mathf.Clamp01((age - Rise - Hold) / Retract);
            amounts = Mathf.Clamp01(amounts);
            // Thorn height follows the target's height within 0.42 to 0.85, or 0.55 with no
            // target.
            float thornHeight = target ? Mathf.Clamp(target.visualHeight * 1.05f, 0.42f, 0.85f) : 0.55f;
            RootHeight = amounts * thornHeight;
            Camera view = UltFx.View;
            Vector3 viewDir = view ? view.transform.forward : Vector3.forward;
            Vector3 bounds = target ? target.visualBounds.extents : Vector3.one * 0.25f;
            // Ring radius example: extents 0.25 give 0.25 × 1.1 + 0.06 = 0.335, held within 0.22
            // to 0.55.
            float radius = Mathf.Clamp(Mathf.Max(bounds.x, bounds.z) * 1.1f + 0.06f, 0.22f, 0.55f);
            Color thornContour = (Color.Lerp(new Color(0.3f, 0.48f, 0.12f), tint * 0.6f, 0.35f)).linear;
            thornContour.a = 1f;
            for (int i = 0; i < Thorns; i++) {
                // Nearly retracted thorns are hidden instead of drawn as slivers.
                if (amounts <= 0.01f) { over.Hide(i); add.Hide(ATip + i); continue; }
                // Serial rotates the whole pattern for each cast; the sine adds a fixed per-thorn
                // jitter to the even 40° spacing.
                float spot = Serial * 0.9f + i * Mathf.PI * 2f / Thorns + 0.25f * Mathf.Sin(i * 2.3f);
                Vector3 outward = new Vector3(Mathf.Cos(spot), 0f, Mathf.Sin(spot));
                // Lengths cycle through 0.6, 1.0 and 0.8 of the thorn height for i = 0, 1, 2 and
                // repeat.
                float length = thornHeight * (0.6f + 0.4f * ((i * 5) % 3) / 2f) * amounts;
                // Even thorns lean outward by 0.35 and odd thorns by 0.55 before normalising.
                Vector3 dir = (Vector3.up + outward * (0.35f + Retract * (i % 2)))
                                             .normalized;
                // Even thorns root at 75% of the radius and odd thorns at the full radius.
                Vector3 anchor = ground + outward * radius * (0.75f + 0.25f * ((i * 3) % 2));
                Vector3 right = Vector3.Cross(dir, viewDir);
                right = right.sqrMagnitude < 0.000001f ? cr : right.normalized;
                // Centred halfway along dir with that half extent, so each body spans from its
                // root to its tip.
                over.Quad(i, anchor + dir * length * 0.5f, dir * length * 0.5f,
                          right * (0.075f + 0.02f * (i % 2)), UltFx.A(thornContour, 0.95f));
                // The tip glow covers from 14% to 102% of the thorn's length.
                add.Quad(ATip + i, anchor + dir * length * 0.58f, dir * length * 0.44f,
                         right * 0.04f, UltFx.A(Color.Lerp(tint, Color.white, 0.15f), amounts));
            }
            float burstAge = age / 0.22f;
            if (burstAge < 1f) {
                // The ground disc grows from 0.7 to 1.2 times 1.9 radius and fades from 0.75 alpha
                // over 0.22 s.
                add.Quad(ABurst, ground + Vector3.up * 0.01f, new Vector3(radius * 1.9f, 0f, 0f) * (0.7f + 0.5f * burstAge),
                    new Vector3(0f, 0f, radius * 1.9f) * (0.7f + 0.5f * burstAge), UltFx.A(tint, (1f - burstAge) * 0.75f));
            } else add.Hide(ABurst);
            over.Apply(); add.Apply();
        }

        private void Finish() {
            for (int i = 0; i < Thorns; i++) over.Hide(i);
            for (int i = 0; i < ACount; i++) add.Hide(i);
            over.Apply(); add.Apply();
            hero = target = null; anim = null; age = -1f;
            // age is reset so Released reads false while the instance waits in the pool.
            ShotPool<ElionThornVisual>.Give(this);
        }

        private void OnDestroy() { if (over != null) over.Release(); if (add != null) add.Release(); }
    }
}
