/*
 * Two pooled combat shot effects, each a MonoBehaviour that builds its meshes once and reuses
 * them. Begin takes a pooled instance or builds a new one and resets its per-shot state.
 * LateUpdate then waits for the caster's release, ages the shot and redraws every mesh slot.
 * Finish hides everything and hands the instance back to its ShotPool. The plague shot draws its
 * own arc, puddle and splashes from elapsed time alone; the frost arrow follows a separately
 * spawned arrow object and then plays a shared frost hit.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Vespa's plague shot. The caustic drop waits at the staff until the cast releases it, arcs
    /// to the target with a shrinking trail, and lands as a puddle that opens, holds and soaks
    /// away while splashes fly out. A burst also swells a bubble above the target that pops into
    /// a wider ring of splashes and an expanding ring.
    /// </summary>
    public sealed class VespaPlagueShotVisual : MonoBehaviour
    {
        /// <summary>
        /// Time budgets in seconds (Speed in units per second); the puddle phases run back to back
        /// after landing: open 0.10, hold 0.14, soak 0.50.
        /// </summary>
        public const float MaxWait = 1.4f;
        public const float Speed = 7.5f;
        public const float SplashSeconds = 0.34f;
        public const float PuddleIn = 0.10f;
        public const float PuddleHold = 0.14f;
        public const float PuddleSoak = 0.50f;
        public const float BubbleSwell = 0.16f;
        public const float BurstSeconds = 0.32f;

        /// <summary>
        /// Slot layout of the over mesh: drop 0, core 1, trail 2–4, puddle 5–11, splashes 12–21
        /// (room for the ten burst splashes), bubble 22, so OCount is 23.
        /// </summary>
        private const int ODrop = 0, OCore = 1, OTrail = 2, OPuddle = 5, OSplash = 12, OBubble = 22;
        private const int OCount = 23, AHigh = 0, AImpact = 1, ABubble = 2, AShine = 3, ACount = 4;
        public const int Drops = 3, Splashes = 6, BurstSplashes = 10, RimPairs = 41;
        private const int PuddleQuads = 7;

        // The caustic's greenish-gold.
        private static readonly Color Pus = new Color(0.82f, 0.86f, 0.28f, 1f);

        /// <summary>
        /// Shared by every instance, so each Begin hands out a new serial; Draw uses it to rotate
        /// puddle and splash angles so consecutive shots differ.
        /// </summary>
        private static int serials;
        private FxMesh over, add, rim, ring;
        private VespaAttackVisual cast;
        private ActorView hero, target;
        private Vector3 aim, from, ground;
        private float radius, wait, flight, height;
        private bool burst, landed;
        private Color tint;
        // -1 while waiting for release or once finished; time since launch otherwise.
        private float age = -1f;

        public int Serial { get; private set; }
        public bool Released => age >= 0f;
        public float Age => age;
        public float FlightSeconds => flight;
        public bool Impacted => landed;
        public bool Burst => burst;
        public float PuddleRadius => radius;

        /// <summary>
        /// The puddle radius currently drawn.
        /// </summary>
        public float PuddleShown { get; private set; }
        public Vector3 From => from;
        public Vector3 Head { get; private set; }
        public Vector3 ImpactPoint => ground;
        public float ReleasedAtClipTime { get; private set; }
        public ActorView Target => target;

        /// <summary>
        /// The flying drop is larger for a burst.
        /// </summary>
        public float DropSize => burst ? 0.17f : 0.12f;

        /// <summary>
        /// Worked out, the middle term is 0.74 either way: normal max(0.74, 0.34) = 0.74, burst
        /// max(0.74, 0.16 + 0.34 = 0.50) = 0.74. That equals PuddleIn + PuddleHold + PuddleSoak,
        /// when the puddle alpha reaches zero, so a shot lives its flight plus 0.76 seconds.
        /// </summary>
        public float LifeSeconds => flight + Mathf.Max(0.74f, burst ? BubbleSwell + Mathf.Max(SplashSeconds, BurstSeconds) : SplashSeconds) + 0.02f;

        /// <summary>
        /// Creates the four meshes only when the pool is empty; a pooled instance keeps them and
        /// only its per-shot fields are reset here.
        /// </summary>
        public static VespaPlagueShotVisual Begin(ActorView hero, ActorView target, Vector3 groundPoint, float radius, bool burst, Color tint)
        {
            VespaPlagueShotVisual shot = ShotPool<VespaPlagueShotVisual>.Take();
            if (!shot)
            {
                shot = UltFx.Object("Vespa plague shot", null).AddComponent<VespaPlagueShotVisual>();
                shot.rim = FxMesh.Strip(UltFx.Object("Puddle rim", shot.transform), RimPairs, 0f).Over();
                shot.over = FxMesh.Quads(UltFx.Object("Plague drops", shot.transform), OCount, 11f).Over();
                shot.add = FxMesh.Quads(UltFx.Object("Plague glow", shot.transform), 4, 1f);
                shot.ring = FxMesh.Strip(UltFx.Object("Burst ring", shot.transform), RimPairs, 0f);
            }
            // Assigns the static counter and the serial together, so every shot gets a value one
            // higher than the last.
            shot.Serial = serials = serials + 1;
            shot.hero = hero;
            shot.cast = hero ? hero.plagueVisual : null;
            shot.target = target;
            shot.radius = radius;
            shot.burst = burst;
            shot.tint = tint;
            shot.ground = groundPoint + Vector3.up * 0.03f;
            // Aims at 35% of the target's visual height above the ground point, or 0.3 up with no
            // target; Launch and Body recompute this from the target later.
            shot.aim = shot.ground + Vector3.up * (target ? target.visualHeight * 0.35f : 0.3f);
            shot.Head = shot.aim;
            shot.wait = 0f;
            shot.age = -1f;
            shot.flight = 0f;
            shot.landed = false;
            shot.PuddleShown = 0f;
            // Hides leftovers from the instance's previous use before anything can be drawn.
            shot.Clear();
            // Outside an attack there is no release frame to wait for, so the shot leaves at once.
            if (!shot.cast || !shot.cast.IsAttacking) shot.Launch();
            return shot;
        }

        /// <summary>
        /// Hides every quad slot and collapses both rings to zero radius with clear colour, then
        /// uploads all four meshes.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < OCount; i++) over.Hide(i);
            for (int i = 0; i < 4; i++) add.Hide(i);
            rim.Ring(ground, 0f, 0f, RimPairs, _ => Color.clear, 0f);
            ring.Ring(ground, 0f, 0f, RimPairs, _ => Color.clear, 0f);
            over.Apply();
            add.Apply();
            rim.Apply();
            ring.Apply();
        }

        // Follows the target while there is one: body height for the aim, its feet for the ground.
        private Vector3 Body()
        {
            // Without a target the aim and ground keep their last values, so the shot still lands
            // where Begin placed it.
            if (target)
            {
                aim = target.transform.position + Vector3.up * target.visualHeight * 0.35f;
                ground = target.transform.position + Vector3.up * 0.03f;
            }
            return aim;
        }

        // Leaves from the staff tip, or from the shoulder when there is no staff to read.
        private void Launch()
        {
            // A non-negative age marks the shot as released; the release clip time is recorded for
            // callers reading ReleasedAtClipTime.
            age = 0f;
            ReleasedAtClipTime = cast ? cast.ClipTime : 0f;
            Vector3 shoulder = hero ? hero.transform.position + Vector3.up * hero.visualHeight * 0.8f : aim;
            from = hero && cast ? ShotOrigins.Of(hero).StaffTip(cast.staff, shoulder) : shoulder;
            Body();
            float span = Vector3.Distance(from, aim);
            // Flight is distance over Speed clamped to 0.14–0.30 s: a 1.5-unit span gives 0.2 s,
            // and anything beyond 2.25 units still takes 0.30 s.
            flight = Mathf.Clamp(span / Speed, PuddleHold, 0.30f);
            // Arc height is 15% of the span, kept between 0.22 and 0.55.
            height = Mathf.Clamp(span * 0.15f, 0.22f, 0.55f);
            Head = from;
        }

        /// <summary>
        /// A parabola over the straight line: the lift 4·h·k·(1−k) is zero at both ends and exactly
        /// height at k = 0.5. k is clamped, so trail lookups ahead or behind stay on the arc.
        /// </summary>
        private Vector3 Path(float k)
        {
            k = Mathf.Clamp01(k);
            return Vector3.Lerp(from, aim, k) + Vector3.up * (4f * height * k * (1f - k));
        }

        private void LateUpdate()
        {
            // While the game is paused the shot neither ages nor redraws.
            if (Time.timeScale == 0f) return;
            if (age < 0f)
            {
                wait += Time.deltaTime;
                // Hold until the cast reaches its release time, for MaxWait at most.
                if (cast && cast.IsAttacking && cast.ClipTime < cast.releaseTime && wait < MaxWait) return;
                // A shot whose caster is gone is dropped without ever drawing.
                if (!hero)
                {
                    Finish();
                    return;
                }
                // Launch sets age to zero, so the drop is drawn at the staff tip in this same
                // frame.
                Launch();
            }
            else age += Time.deltaTime;
            Draw();
            // Checked after drawing so the final frame is shown before the meshes are cleared.
            if (age >= LifeSeconds) Finish();
        }

        private void Draw()
        {
            UltFx.Facing(out Vector3 right, out Vector3 view);
            // The dark core colour: burst shots start from 16% of the tint pushed 60% toward
            // black, normal shots from 34% pushed 42%. All three colours are converted to linear
            // space with alpha forced to 1.
            Color blob = (burst ? Color.Lerp(tint * 0.16f, Color.black, 0.6f) : Color.Lerp(tint * 0.34f, Color.black, 0.42f)).linear; blob.a = 1f;
            Color shade = Color.Lerp(tint * 0.55f, Color.black, 0.3f).linear; shade.a = 1f;
            Color gold = (Pus * 0.85f).linear; gold.a = 1f;
            // Landing happens once, on the first frame age reaches flight; Body runs again so the
            // puddle settles at the target's feet as they are at that moment.
            if (!landed && age >= flight)
            {
                landed = true;
                Body();
            }
            if (!landed)
            {
                // In flight along the arc toward the body-high aim point.
                Body();
                // Progress 0–1 along the arc; a zero flight counts as already arrived.
                float k = flight > 0f ? age / flight : 1f;
                Vector3 point = Path(k);
                Head = point;
                float dropSize = DropSize;
                Vector3 front = ShotDraw.Front(point, 0.25f * k);
                // A short look-ahead along the arc gives the drop's travel direction for orienting
                // its quads.
                Vector3 step = Path(k + 0.03f) - Path(k);
                Vector3 cross = Vector3.Cross(right, view);
                Vector3 side = Vector3.ProjectOnPlane(step, cross);
                // When the step projects to almost nothing, such as a drop heading straight at the
                // camera, the screen right vector is used instead to avoid normalising zero.
                side = side.sqrMagnitude > 1e-8f ? side.normalized : right;
                Vector3 up = Vector3.Cross(side, cross).normalized;
                over.Quad(ODrop, front, side * dropSize * 1.35f, up * dropSize * 0.85f, UltFx.A(shade, 1f));
                over.Quad(OCore, front - side * dropSize * 0.15f, side * dropSize * 0.85f, up * dropSize * 0.5f, UltFx.A(blob, 1f));
                for (int i = 0; i < Drops; i++)
                {
                    // Each trail drop lags 0.09 further behind the head, so drop i only appears
                    // once k exceeds 0.09·(i+1).
                    float past = k - (i + 1) * 0.09f;
                    if (past <= 0f) over.Hide(OTrail + i);
                    else
                    {
                        // Trail drops shrink to 0.55, 0.43 and 0.31 of the drop size, with alpha
                        // 0.85, 0.65 and 0.45.
                        float taper = dropSize * (0.55f - 0.12f * i);
                        over.Quad(OTrail + i, ShotDraw.Front(Path(past), 0.25f * past), side * taper * 1.3f, up * taper * 0.8f,
                            UltFx.A(shade, 0.85f - 0.2f * i));
                    }
                }
                // A glow on the drop's upper edge.
                add.Quad(0, front + (view - right) * dropSize * 0.3f, right * dropSize * 0.5f, view * dropSize * 0.5f,
                    UltFx.A(Color.Lerp(tint, burst ? Pus : Color.white, 0.2f), 0.9f));
            }
            else
            {
                over.Hide(ODrop);
                over.Hide(OCore);
                for (int i = 0; i < Drops; i++) over.Hide(OTrail + i);
                add.Hide(0);
                // Time since landing; every landed phase below is measured from it.
                float lp = age - flight;
                Head = ground;
                // The impact flash lasts 0.20 s, growing from 0.18 to 0.43 in half-size as it
                // fades.
                float flash = lp / 0.20f;
                if (flash < 1f)
                {
                    add.Quad(1, ShotDraw.Front(aim, 0.3f), right * (0.18f + 0.25f * flash), view * (0.18f + 0.25f * flash),
                        UltFx.A(Color.Lerp(tint, burst ? Pus : tint, 0.5f), (1f - flash) * 0.8f));
                }
                else add.Hide(1);
                // The puddle opens, holds, then soaks away.
                float grow = UltDraw.EaseOut(lp / PuddleIn);
                // Soaking starts once the puddle has opened and held (0.24 s after landing) and is
                // complete at 0.74 s.
                float soak = Mathf.Clamp01((lp - PuddleIn - PuddleHold) / PuddleSoak);
                float size = radius * grow * (1f - 0.15f * soak);
                // The puddle fades in from 30% alpha, reaching full after about 0.035 s, and
                // reaches zero alpha exactly when soak reaches 1, which hides it.
                float puddle = (1f - Mathf.Pow(soak, 1.5f)) * Mathf.Clamp01(lp / 0.05f + 0.3f);
                PuddleShown = size;
                if (puddle > 0f)
                {
                    Color shine = burst ? Color.Lerp(shade, Color.black, 0.25f) : shade;
                    // A centre quad and six around it fill the puddle.
                    for (int i = 0; i < PuddleQuads; i++)
                    {
                        // Angle steps are 60°, since the centre quad (i = 0) is left out of the
                        // ring of six.
                        float a = Serial * 0.7f + i * Mathf.PI * 2f / (PuddleQuads - 1);
                        // Each quad sits slightly higher than the last, so overlapping quads never
                        // share one plane.
                        Vector3 c = ground + Vector3.up * (0.002f + 0.0005f * i)
                            + (i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * size * 0.52f);
                        float w = i == 0 ? size * 0.95f : size * 0.55f;
                        over.Quad(OPuddle + i, c, new Vector3(w, 0f, 0f), new Vector3(0f, 0f, w),
                            UltFx.A(shine, 0.9f * puddle));
                    }
                    rim.Ring(ground + Vector3.up * 0.004f, size, 0.06f, RimPairs,
                        u => UltFx.A(Color.Lerp(tint * 0.6f, Color.black, 0.2f).linear, 0.7f * puddle * (0.8f + 0.2f * Mathf.Sin(u * Mathf.PI * 14f + Serial))), 0f);
                }
                else
                {
                    for (int i = 0; i < PuddleQuads; i++) over.Hide(OPuddle + i);
                    rim.Ring(ground, 0f, 0f, RimPairs, _ => Color.clear, 0f);
                }
                over.Phase(lp * 2f);
                rim.Apply();
                // A normal throws six splashes out across the puddle.
                if (!burst)
                {
                    float sp = lp / SplashSeconds;
                    for (int i = 0; i < BurstSplashes; i++)
                    {
                        // All ten splash slots are visited so slots 6–9, which only a burst uses,
                        // are hidden on a reused instance.
                        if (i >= Splashes || sp >= 1f) { over.Hide(OSplash + i); continue; }
                        float a = Serial * 1.3f + i * Mathf.PI * 2f / Splashes + 0.35f * Mathf.Sin(i * 2.1f + Serial);
                        // The ((i·7) mod 3) term cycles 0, 1, 2, so splashes reach 0.55, 0.75 or
                        // 0.95 of the puddle radius.
                        SplashArc x; x.d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)); x.reach = radius * (0.55f + 0.4f * ((i * 7) % 3) / 2f);
                        Vector3 at = SplashAt(sp, ref x);
                        // Splashes shrink to 60% size over their 0.34 s and fade out over the last
                        // 40% of it.
                        float e = 0.05f * (1f - 0.4f * sp);
                        Vector3 tangent = (SplashAt(sp + 0.05f, ref x) - at).normalized;
                        over.Quad(OSplash + i, at, tangent * e * 1.5f, Vector3.Cross(tangent, Vector3.Cross(right, view)).normalized * e * 0.75f,
                            UltFx.A(blob, 0.95f * (1f - Mathf.Clamp01((sp - 0.6f) / 0.4f))));
                    }
                    over.Hide(OBubble);
                    add.Hide(2);
                    add.Hide(3);
                    ring.Ring(ground, 0f, 0f, RimPairs, _ => Color.clear, 0f);
                }
                else
                {
                    // A burst swells a bubble above the target, then pops it into ten splashes
                    // and an expanding ring.
                    float tall = target ? target.visualHeight : 0.7f;
                    Vector3 bubble = ShotDraw.Front(aim + Vector3.up * tall * 0.1f, 0.35f);
                    if (lp < BubbleSwell)
                    {
                        float scale = UltDraw.EaseOut(lp / BubbleSwell);
                        // Grows from 0.06 to 38% of target height (kept within 0.2–0.34) with a
                        // small fast wobble.
                        float bubbleSize = Mathf.Lerp(0.06f, Mathf.Clamp(tall * 0.38f, 0.2f, 0.34f), scale) * (1f + 0.06f * Mathf.Sin(lp * 60f));
                        over.Quad(OBubble, bubble, right * bubbleSize, view * bubbleSize, UltFx.A(gold, 0.9f));
                        add.Quad(2, bubble, right * bubbleSize * 1.35f, view * bubbleSize * 1.35f, UltFx.A(Color.Lerp(tint, Pus, 0.5f), 0.35f));
                        add.Quad(3, bubble + (view - right) * bubbleSize * 0.35f, right * bubbleSize * 0.22f, view * bubbleSize * 0.22f, UltFx.A(new Color(1f, 1f, 0.8f), 0.7f));
                    }
                    else
                    {
                        over.Hide(OBubble);
                        add.Hide(3);
                        // The pop flash grows and fades over the hold.
                        float held = (lp - BubbleSwell) / PuddleHold;
                        if (held < 1f) add.Quad(2, bubble, right * (0.3f + 0.3f * held), view * (0.3f + 0.3f * held),
                            UltFx.A(Pus, (1f - held) * 0.85f));
                        else add.Hide(2);
                    }
                    // Burst splashes and ring wait until the bubble has swelled; before that bp is
                    // negative and they stay hidden.
                    float bp = lp - BubbleSwell;
                    float bt = bp / SplashSeconds;
                    for (int i = 0; i < BurstSplashes; i++)
                    {
                        if (bp < 0f || bt >= 1f) { over.Hide(OSplash + i); continue; }
                        float a = Serial * 0.9f + i * Mathf.PI * 2f / BurstSplashes;
                        Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // The ((i·5) mod 3) term cycles 0, 2, 1, so splashes land at 0.75, 1.05 or
                        // 0.9 of the puddle radius.
                        BurstArc y; y.start = bubble; y.end = ground + d * radius * (0.75f + 0.3f * ((i * 5) % 3) / 2f);
                        Vector3 at = BurstSplashAt(bt, ref y);
                        float e = 0.06f * (1f - 0.35f * bt);
                        Vector3 tangent = (BurstSplashAt(bt + 0.05f, ref y) - at).normalized;
                        over.Quad(OSplash + i, at, tangent * e * 1.5f, Vector3.Cross(tangent, Vector3.Cross(right, view)).normalized * e * 0.75f,
                            UltFx.A(i % 2 == 0 ? blob : Color.Lerp(gold, Color.black, 0.4f), 0.95f * (1f - Mathf.Clamp01((bt - 0.65f) / 0.35f))));
                    }
                    float rp = bp / BurstSeconds;
                    if (bp >= 0f && rp < 1f)
                    {
                        // The ring widens from 0.12 to the puddle radius over 0.32 s while its
                        // thickness narrows from 0.10 to 0.05.
                        ring.Ring(ground + Vector3.up * 0.03f, Mathf.Lerp(0.12f, radius, UltDraw.EaseOut(rp)), PuddleIn * (1f - 0.5f * rp),
                            RimPairs, _ => UltFx.A(Color.Lerp(tint, Pus, 0.4f), (1f - rp) * 0.85f), 0f);
                    }
                    else ring.Ring(ground, 0f, 0f, RimPairs, _ => Color.clear, 0f);
                }
                ring.Apply();
                add.Apply();
            }
            over.Apply();
            add.Apply();
        }

        /// <summary>
        /// Returns the instance to the pool with its GameObject and meshes kept; references are
        /// dropped so nothing holds the actors alive.
        /// </summary>
        private void Finish()
        {
            Clear();
            hero = target = null;
            cast = null;
            age = -1f;
            ShotPool<VespaPlagueShotVisual>.Give(this);
        }

        private void OnDestroy()
        {
            over?.Release();
            add?.Release();
            rim?.Release();
            ring?.Release();
        }

        // A splash hopping out across the puddle in its own direction.
        private Vector3 SplashAt(float x, ref SplashArc s)
        {
            // Out along its own direction with ease-out, hopping up to 0.30 high at mid-flight and
            // 0.04 at both ends.
            return ground + s.d * s.reach * UltDraw.EaseOut(x) + Vector3.up * (0.04f + 0.26f * Mathf.Sin(x * Mathf.PI));
        }

        // A splash thrown from the bubble down to the ground.
        private static Vector3 BurstSplashAt(float x, ref BurstArc s)
        {
            // Eases from the bubble to its landing spot with an extra 0.22 of lift at mid-flight.
            return Vector3.Lerp(s.start, s.end, UltDraw.EaseOut(x)) + Vector3.up * 0.22f * Mathf.Sin(x * Mathf.PI);
        }

        private struct SplashArc
        {
            public Vector3 d;
            public float reach;
        }

        private struct BurstArc
        {
            public Vector3 start;
            public Vector3 end;
        }
    }
    /// <summary>
    /// Taire's frost arrow. Once the shot launches its arrow, the tip glow and a trail ride along
    /// the arrow's flight; when the flight ends the frost hit plays at the aim point.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class TaireFrostArrowVisual : MonoBehaviour
    {
        /// <summary>
        /// The frost arrow waits up to 3.6 s for its shot to launch. Slots: tip 0, glow 1, trail
        /// 2–7, frost hit 8–14.
        /// </summary>
        public const float MaxWait = 3.6f;
        /// <summary>
        /// The execution order of 120 makes this LateUpdate run after scripts at the default order
        /// each frame, so the arrow's renderers are read where they are for this frame.
        /// </summary>
        private const int QTip = 0, QGlow = 1, QTrail = 2, QHit = 8, Count = 15;
        public const float Trail = 6f;
        public const float Spacing = 0.09f;

        private TaireShotVisual shot;
        private int launches;
        private TaireArrowFlight arrow;
        private ActorView target;
        private Renderer[] arrowRenderers = new Renderer[0];
        private Vector3 aim, from, impact, dir;
        private float length = 0.3f, age = -1f, wait;
        private bool landed;
        private Color tint;

        public int Serial { get; private set; }
        public bool Released => age >= 0f;
        public float Age => age;
        public bool Impacted => landed;
        public Vector3 From => from;
        public Vector3 Tip { get; private set; }
        public Vector3 ImpactPoint => impact;
        public TaireArrowFlight Arrow => arrow;
        public ActorView Target => target;
        private FxMesh fx;
        private static int serials;

        /// <summary>
        /// The flight is always drawn for a fixed 0.18 s, then the frost hit runs its full life.
        /// </summary>
        public float LifeSeconds => 0.18f + FrostHit.Life + 0.02f;

        /// <summary>
        /// A new instance fixes quad shapes once: the tip takes shape 9, the six trail slots shape
        /// 0, and the frost hit sets its own from slot 8.
        /// </summary>
        public static TaireFrostArrowVisual Begin(ActorView hero, ActorView target, Vector3 point, Color tint)
        {
            TaireFrostArrowVisual shot = ShotPool<TaireFrostArrowVisual>.Take();
            if (!shot)
            {
                shot = UltFx.Object("Taire frost arrow", null).AddComponent<TaireFrostArrowVisual>();
                shot.fx = FxMesh.Quads(UltFx.Object("Frost tip", shot.transform), Count, 1f);
                shot.fx.Shape(0, 9f);
                for (int i = 0; i < 6; i++) shot.fx.Shape(2 + i, 0f);
                FrostHit.Shapes(shot.fx, 8);
            }
            shot.Serial = serials = serials + 1;
            shot.shot = hero ? hero.taireShot : null;
            // Records how many launches the shot had already made, so only an arrow launched after
            // Begin is followed.
            shot.launches = shot.shot ? shot.shot.Launches : 0;
            shot.arrow = null;
            shot.target = target;
            shot.aim = point;
            shot.impact = point;
            shot.tint = tint;
            shot.wait = 0f;
            shot.age = -1f;
            shot.landed = false;
            shot.Tip = point;
            for (int i = 0; i < Count; i++) shot.fx.Hide(i);
            shot.fx.Apply();
            return shot;
        }

        private void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            if (age < 0f)
            {
                wait += Time.deltaTime;
                // Waiting ends only when the launch count has risen and the last flight object
                // still exists.
                if (shot && shot.Launches > launches && shot.LastFlight)
                {
                    // The shot has left and travels its own straight flight; the mesh rides along it.
                    arrow = shot.LastFlight;
                    age = 0f;
                    from = arrow.Origin;
                    aim = arrow.Destination;
                    dir = (aim - from).normalized;
                    // Captured once rather than looked up every frame.
                    arrowRenderers = arrow.GetComponentsInChildren<Renderer>();
                    Bounds b = Bounds();
                    // Length is the arrow bounds measured along the flight direction, clamped to
                    // 0.15–0.6.
                    length = Mathf.Clamp(Mathf.Abs(Vector3.Dot(b.size, new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z)))), 0.15f, 0.6f);
                }
                else
                {
                    // While waiting, nothing is drawn; the effect is dropped if the shot is gone,
                    // stopped shooting, or waited 3.6 s.
                    if (!shot || !shot.IsShooting || wait >= MaxWait) Finish();
                    return;
                }
            }
            else age += Time.deltaTime;
            Draw();
            if (age >= LifeSeconds) Finish();
        }

        private Bounds Bounds()
        {
            // Starts as a zero-size box at the arrow (or the aim point once it is gone), then
            // grows to cover each renderer still alive.
            Bounds b = new Bounds(arrow ? arrow.transform.position : aim, Vector3.zero);
            foreach (Renderer r in arrowRenderers) if (r) b.Encapsulate(r.bounds);
            return b;
        }

        private void Draw()
        {
            UltFx.Facing(out Vector3 right, out Vector3 view);
            // Landing is forced either by the fixed 0.18 s flight or by the arrow object
            // disappearing, and the hit always plays at the arrow's destination.
            if (!landed) { if (age >= 0.18f || !arrow) { landed = true; impact = aim; } }
            if (!landed)
            {
                // In flight: the tip at the arrow's front, the trail segments spaced behind it.
                Vector3 tip = Bounds().center + dir * length * 0.45f;
                Tip = tip;
                Vector3 side = Vector3.Cross(dir, Vector3.Cross(right, view)).normalized;
                fx.Quad(QTip, tip, dir * 0.11f, side * 0.04f, UltFx.A(Color.Lerp(tint, Color.white, 0.55f), 1f));
                fx.Quad(QGlow, tip, right * 0.15f, view * 0.15f, UltFx.A(tint, 0.6f));
                // Distance flown so far along the flight direction, used to keep the trail from
                // reaching back past the origin.
                float fly = Vector3.Dot(tip - from, dir);
                // Six segments, each hidden until the arrow has flown past its start.
                for (int k = 0; k < 6; k++)
                {
                    // Segment k starts k·0.09 plus 30% of the arrow length behind the tip; with
                    // length 0.3, segment 0 covers 0.09–0.18 and segment 1 covers 0.18–0.27.
                    float age = k * Spacing + length * 0.3f;
                    float end = age + Spacing;
                    if (age >= fly) fx.Hide(QTrail + k);
                    else
                    {
                        // Later segments thin and fade: width 0.04 down to about 0.015, alpha 0.8
                        // down to about 0.13.
                        float granule = 1f - k / 6f;
                        UltDraw.Segment(fx, QTrail + k, tip - dir * Mathf.Min(end, fly), tip - dir * age,
                            0.01f + 0.03f * granule, UltFx.A(Color.Lerp(tint, Color.white, 0.2f), 0.8f * granule));
                    }
                }
            }
            else
            {
                // The tip and trail end and the frost hit plays at the impact point.
                Tip = impact;
                fx.Hide(QTip);
                fx.Hide(QGlow);
                for (int k = 0; k < 6; k++) fx.Hide(QTrail + k);
                // The hit's clock starts from zero at the landing time.
                FrostHit.Draw(fx, QHit, impact, age - 0.18f, tint, Serial * 0.9f);
            }
            fx.Apply();
        }

        /// <summary>
        /// Empties the renderer list so a pooled instance keeps no references to a spent arrow.
        /// </summary>
        private void Finish()
        {
            for (int i = 0; i < Count; i++) fx.Hide(i);
            fx.Apply();
            shot = null;
            arrow = null;
            target = null;
            arrowRenderers = new Renderer[0];
            age = -1f;
            ShotPool<TaireFrostArrowVisual>.Give(this);
        }

        private void OnDestroy() { fx?.Release(); }
    }
}
