using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    // Runa's frost shot: a spinning ice shard with a blue shell riding a low
    // arc from the casting hand to the target over a thinning frost trail,
    // landing in a radial burst of splinters (`FrostHit`). With echo targets,
    // a thin curved arc then reaches from the impact to each of them (up to
    // `MaxEchoes`), ending in a short flash. The shot waits for the attack
    // clip's release point before it fires, and the visuals are pooled.
    public sealed class RunaFrostShotVisual : MonoBehaviour
    {
        /// <summary>
        /// Passed to UltCast.Reached together with the accumulated wait.
        /// </summary>
        public const float MaxWait = 1.2f;
        public const float Speed = 10f;          // world units/second
        public const float Lift = 0.18f;         // low hunt arc: just enough to clear the target's silhouette
        public const float ArcSeconds = 0.2f;    // echo arc hurtling over
        public const float ArcFade = 0.24f;      // the cold curl lingers, thinning as it settles
        public const float EchoFlashSeconds = 0.22f;
        public const int Trail = 6;
        public const int MaxEchoes = 4;          // a small cap
        public const int ArcSegments = 8;        // echo path polyline segments

        private const int QShard = 0;            // the ice shard (spins in flight)
        private const int QGlow = 1;             // its blue shell
        private const int QTrail = 2;            // 6 trail quads = 2..7
        private const int QHit = 8;              // main-target frost burst (7: disc+heart+5 splinters) = 8..14
        private const int QArc = 15;             // up to 4 echo curls (15..46)
        private const int QEcho = 47;            // up to 4 echo impact flashes (47..50)
        /// <summary>
        /// Count = QEcho + MaxEchoes. The offsets are fixed numbers, so changing Trail, Splinters,
        /// MaxEchoes or ArcSegments means moving them by hand.
        /// </summary>
        private const int Count = 51;

        /// <summary>
        /// Feeds Serial, which seeds each shot's splinter fan.
        /// </summary>
        private static int serials;

        // The quad batch (Count slots) every part of the shot draws into.
        private FxMesh fx;

        private HeroAnimationVisual anim;
        private int sequence;
        private float release;
        private float wait;
        /// <summary>
        /// A negative value means the shot hasn't been released yet.
        /// </summary>
        private float age = -1f;
        private float flight;
        private ActorView hero;
        private ActorView target;
        private Vector3 from;
        private Vector3 aim;                     // (possibly-refreshed) target body point
        private Vector3 impact;                  // locked at arrival, so echoes know where to go
        private Color tint;
        private readonly List<(ActorView, Vector3)> echoes = new List<(ActorView, Vector3)>();
        private bool landed;

        public int Serial { get; private set; }
        public bool Released => age >= 0f;
        public float Age => age;
        public float FlightSeconds => flight;
        public bool Impacted => landed;
        public bool EchoesArrived => landed && age >= flight + ArcSeconds;
        public Vector3 From => from;
        public Vector3 Head { get; private set; }
        public Vector3 ImpactPoint => impact;
        public int Echoes => echoes.Count;
        // The clip time the shot waits for before it releases.
        public float ReleaseClipTime => release;
        // The clip time the shard actually fired at - the key it waited for, or
        // later when the cast ran the wait out.
        public float ReleasedAtClipTime { get; private set; }
        public ActorView Target => target;
        public IEnumerable<ActorView> EchoActors { get { foreach (var e in echoes) yield return e.Item1; } }
        /// <summary>
        /// With echoes and a 0.3 s flight: 0.3 + max(0.3, 0.2 + 0.24) + 0.02 = 0.76 s. Without
        /// echoes it is 0.62 s.
        /// </summary>
        public float LifeSeconds => flight + Mathf.Max(FrostHit.Life, echoes.Count > 0 ? ArcSeconds + Mathf.Max(ArcFade, EchoFlashSeconds) : 0f) + 0.02f;

        // Frost shot: main shot + per-target echo arcs. Without a hero the
        // shot ends without firing.
        public static RunaFrostShotVisual Begin(ActorView hero, ActorView target, Vector3 point,
            IEnumerable<ActorView> echoTargets, Color tint)
        {
            // A pooled instance keeps its mesh and slot shapes, so only a fresh object builds
            // them.
            var visual = ShotPool<RunaFrostShotVisual>.Take();
            if (!visual)
            {
                visual = UltFx.Object("Runa frost shot").AddComponent<RunaFrostShotVisual>();
                visual.fx = FxMesh.Quads(UltFx.Object("Frost shard", visual.transform), Count);
                visual.fx.Shape(QShard, 7f);
                for (var i = 0; i < Trail; i++) visual.fx.Shape(QTrail + i, 0f);
                FrostHit.Shapes(visual.fx, QHit);
                for (var i = 0; i < MaxEchoes * ArcSegments; i++) visual.fx.Shape(QArc + i, 0f);
            }
            visual.Serial = ++serials;
            visual.hero = hero;
            // The hero may be null. Then anim is null and the shot finishes at release.
            visual.anim = hero ? hero.heroAnimation : null;
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            var attack = Catalog.Hero("runa")?.attack;
            visual.release = UltCast.Release(visual.anim,
                attack != null && attack.releaseFraction > 0f ? attack.releaseFraction : 0.49f);
            // Every field is reset because a pooled instance still holds the previous shot's
            // values.
            visual.wait = 0f;
            visual.age = -1f;
            visual.flight = 0f;
            visual.landed = false;
            visual.target = target;
            visual.aim = point;
            visual.impact = point;
            visual.tint = tint;
            visual.echoes.Clear();
            visual.Head = point;
            if (echoTargets != null)
                foreach (var e in echoTargets)
                {
                    if (!e) continue;
                    if (visual.echoes.Count >= MaxEchoes) continue;
                    // Destroyed targets and any beyond MaxEchoes are skipped. Each echo aims at
                    // half its visual height.
                    visual.echoes.Add((e, e.transform.position + Vector3.up * e.visualHeight * 0.5f));
                }
            // Hides anything a pooled mesh still shows while the shot waits for release.
            for (var i = 0; i < Count; i++) visual.fx.Hide(i);
            visual.fx.Apply();
            return visual;
        }

        private Vector3 Path(float k, Vector3 to)
        {
            k = Mathf.Clamp01(k);
            // The lift is sin(kπ)·Lift: zero at both ends and 0.18 at the midpoint.
            return Vector3.Lerp(from, to, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * Lift);
        }

        private void LateUpdate()
        {
            // While paused, neither the wait nor the age advances.
            if (Time.timeScale == 0f) return;
            if (age < 0f)
            {
                wait += Time.deltaTime;
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
                if (!hero) { Finish(); return; }
                age = 0f;
                ReleasedAtClipTime = anim ? anim.ClipTime : 0f;
                // The origin is taken at release, so it follows where the hand is then.
                from = ShotOrigins.Of(hero).CastHand(hero, UltDraw.Body(target, ref aim, 0.5f));
                // Flight time is distance / 10 clamped to 0.12–0.3 s. For example, 2 units takes
                // 0.2 s and 5 units is capped at 0.3 s.
                flight = Mathf.Clamp(Vector3.Distance(from, aim) / Speed, 0.12f, 0.3f);
                Head = from;
            }
            else age += Time.deltaTime;
            Draw();
            if (age >= LifeSeconds) Finish();
        }

        private void Draw()
        {
            UltFx.Facing(out var right, out var up);

            // Landing happens once, and it locks the impact to the target's body on that frame.
            if (!landed && age >= flight)
            {
                landed = true;
                impact = UltDraw.Body(target, ref aim, 0.5f);
            }

            if (!landed)
            {
                var to = UltDraw.Body(target, ref aim, 0.5f);
                var k = flight > 0f ? age / flight : 1f;
                var head = Path(k, to);
                Head = head;
                var ice = ShotDraw.Cool(tint);
                // This offset grows with k from 0 to 0.3, matching the trail's own offsets so the
                // trail meets the head.
                var hue = ShotDraw.Front(head, 0.3f * k);
                var spin = age * 22f;
                var rx = right * Mathf.Cos(spin) + up * Mathf.Sin(spin);
                var ry = -right * Mathf.Sin(spin) + up * Mathf.Cos(spin);
                fx.Quad(QShard, hue, rx * 0.17f, ry * 0.17f,
                    UltFx.A(Color.Lerp(ice, Color.white, 0.3f), Mathf.Clamp01(age / 0.04f + 0.4f)));
                fx.Quad(QGlow, hue, right * 0.15f, up * 0.15f, UltFx.A(ice, 0.3f));

                for (var i = 0; i < Trail; i++)
                {
                    // Each trail quad covers 0.07 of the path behind the head. Its width and alpha
                    // fall off with i.
                    var hi = k - i * 0.07f;
                    var lo = k - (i + 1) * 0.07f;
                    // Parts of the trail not yet reached are hidden, and lo is clamped so the
                    // oldest piece starts at the origin.
                    if (hi <= 0f) { fx.Hide(QTrail + i); continue; }
                    var t = 1f - i / (float)Trail;
                    UltDraw.Segment(fx, QTrail + i, ShotDraw.Front(Path(Mathf.Max(0f, lo), to), 0.3f * Mathf.Max(0f, lo)),
                        ShotDraw.Front(Path(hi, to), 0.3f * hi), 0.008f + 0.026f * t, UltFx.A(ice, 0.8f * t));
                }
            }
            else
            {
                Head = impact;

                fx.Hide(QShard);
                fx.Hide(QGlow);
                for (var i = 0; i < Trail; i++) fx.Hide(QTrail + i);

                // Main impact: the frost burst.
                var hitT = age - flight;
                FrostHit.Draw(fx, QHit, impact, hitT, tint, Serial * 0.7f);

                // Each echo: a curved arc from the impact that grows toward the
                // echo target, then a short flash there.
                var curve = UltDraw.EaseOut(hitT / ArcSeconds);
                // Stays at 1 while the arc grows, then drops to 0 over ArcFade.
                var arcFade = 1f - Mathf.Clamp01((hitT - ArcSeconds) / ArcFade);
                for (var i = 0; i < MaxEchoes; i++)
                {
                    var segBase = QArc + i * ArcSegments;
                    // An unused echo slot, or a fully faded arc, hides its segments and flash.
                    if (i >= echoes.Count || arcFade <= 0f)
                    {
                        for (var j = 0; j < ArcSegments; j++) fx.Hide(segBase + j);
                        fx.Hide(QEcho + i);
                        continue;
                    }
                    var (echo, snap) = echoes[i];

                    var end = ShotDraw.Front(UltDraw.Body(echo, ref snap, 0.5f), 0.3f);
                    // snap is a copy taken from the tuple, so it is stored back for the next
                    // frame.
                    echoes[i] = (echo, snap);

                    var start = ShotDraw.Front(impact, 0.3f);

                    // A quadratic curve lifted and bowed to alternating sides.
                    var span = Vector3.Distance(start, end);
                    // The bow is 0.12 + 0.3·span, for example 0.72 for span 2. Even and odd echoes
                    // bow to opposite sides. A purely vertical span gives no sideways bow.
                    var side = Vector3.Cross(Vector3.up, end - start).normalized * (i % 2 == 0 ? 1f : -1f) * (0.12f + 0.3f * span);
                    var mid = (start + end) * 0.5f + Vector3.up * (0.12f + 0.06f * span) + side;
                    // The curve's midpoint only reaches halfway toward mid, so the visible bow is
                    // half the control offset.
                    Vector3 Bezier(float s) => (1f - s) * (1f - s) * start + 2f * (1f - s) * s * mid + s * s * end;
                    var ice = ShotDraw.Cool(tint);
                    for (var j = 0; j < ArcSegments; j++)
                    {
                        // The segments cover only 0..curve of the path, so the arc grows out from
                        // the impact.
                        var lo = j / (float)ArcSegments * curve;
                        var hi = (j + 1) / (float)ArcSegments * curve;
                        // Segments grow brighter and more opaque toward the echo target.
                        var w = (j + 1) / (float)ArcSegments;
                        UltDraw.Segment(fx, segBase + j, Bezier(lo), Bezier(hi), 0.024f,
                            UltFx.A(Color.Lerp(ice, Color.white, 0.1f + 0.3f * w), arcFade * (0.5f + 0.5f * w)));
                    }

                    // The flash starts as the arc arrives and lasts 0.22 s, with half-size growing
                    // from 0.14 to 0.36.
                    var flashT = (hitT - ArcSeconds) / EchoFlashSeconds;
                    if (flashT >= 0f && flashT < 1f)
                        fx.Quad(QEcho + i, end, right * (0.14f + 0.22f * flashT),
                            up * (0.14f + 0.22f * flashT), UltFx.A(ice, (1f - flashT) * 0.9f));
                    else
                        fx.Hide(QEcho + i);
                }
            }
            fx.Apply();
        }

        private void Finish()
        {
            for (var i = 0; i < Count; i++) fx.Hide(i);
            fx.Apply();
            // Actor references are dropped so the pooled object holds no actors.
            hero = target = null;
            anim = null;
            echoes.Clear();
            // Marks the instance unreleased so a later Begin starts it waiting again.
            age = -1f;
            ShotPool<RunaFrostShotVisual>.Give(this);
        }

        // Scene end: release the mesh.
        private void OnDestroy() { fx?.Release(); }
    }
}
