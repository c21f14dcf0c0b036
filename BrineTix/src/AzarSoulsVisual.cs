/*
 * Draws two pooled hero-cast effects and the timing helper they share. AzarSoulsVisual.Begin takes
 * or builds an instance, resets it and keeps up to four chained targets; each LateUpdate it waits
 * until UltCast.Reached reports the hero's clip release, then starts its age, draws the blade
 * trail, slash and souls, and returns itself to the pool once its life is over and the swing has
 * ended. AzarVerdictVisual.Begin freezes an enemy and lists itself in a static per-enemy table; an
 * optional Cue ties it to a hero's clip and removes that entry. Its LateUpdate then waits for
 * release or for MaxWait, animates the skull, murk, ring, dust and sinking body, and finally
 * destroys the enemy object. UltCast supplies the release clip time and the test both effects use
 * to decide when to strike.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    /// <summary>Azar releases the Verdict: his blade tears up to four transparent souls out of his next foes, and each arcs home to him.</summary>
    [DefaultExecutionOrder(120)]
    public sealed class AzarSoulsVisual : MonoBehaviour
    {
        /// <summary>
        /// Longest time, in seconds, spent waiting for the clip release before UltCast.Reached
        /// forces the strike.
        /// </summary>
        public const float MaxWait = 2.4f;

        /// <summary>
        /// The blade trail only shows once the swing head passes this clip time, and its tail never
        /// reaches back before it.
        /// </summary>
        public const float SwingFrom = 0.5f;
        public const float SwingTo = 1.5416666f;
        /// <summary>
        /// Clip-time length of the trail behind the head; the same value is also reused as a plain
        /// distance or scale in the slash, the edge and the soul drawing.
        /// </summary>
        public const float TrailClip = 0.3f;
        public const float TrailFade = 0.16f;

        /// <summary>
        /// Soul timeline after the strike: soul i starts i * Stagger later, tears for TearSeconds,
        /// flies its own flight time, then bursts for BurstSeconds; for example soul 3 starts at
        /// 0.12 s.
        /// </summary>
        public const float SlashSeconds = 0.22f;
        public const float TearSeconds = 0.09f;
        public const float Stagger = 0.04f;
        public const float SoulSpeed = 6.5f;
        public const float BurstSeconds = 0.22f;
        public const int Pairs = 20;
        public const int MaxSouls = 4;
        public const int Tail = 6;

        // Quad 0 is the slash, 1 is its glow. Each soul then holds a block of PerSoul quads:
        // core, bright centre, tear hairline, arrival burst, then the tail specks.
        private const int QSlash = 0;
        private const int QSlashGlow = 1;
        private const int QSoul = 2;
        /// <summary>
        /// Ten quads per soul, so Count is 2 + 4 * 10 = 42; for example soul 1 starts at quad 12,
        /// its tear is 14, its burst 15 and its specks 16 to 21.
        /// </summary>
        private const int PerSoul = 2 + Tail + 2;
        private const int Count = QSoul + MaxSouls * PerSoul;

        /// <summary>
        /// Rises on every Begin, so a pooled instance that is reused can be told apart from its
        /// earlier use.
        /// </summary>
        public int Serial { get; private set; }
        public ActorView Hero { get { return hero; } }

        // Until the clip crosses its release, the visual has not struck.
        public bool Struck { get { return age >= 0f; } }
        public float Age { get { return age; } }
        public float ReleaseClipTime { get { return release; } }
        public float StruckAtClipTime { get; private set; }
        public ActorView Target { get { return target; } }
        public Vector3 ImpactPoint { get { return impact; } }
        public int Souls { get { return souls.Count; } }
        public float TrailHead { get { return swing.head; } }

        // How many of the blade pairs carry visible colour this frame.
        public int TrailPairs { get; private set; }

        public IEnumerable<ActorView> SoulTargets { get { foreach (Soul s in souls) yield return s.actor; } }
        public int Arrived { get { int n = 0; foreach (Soul s in souls) if (s.arrived) n++; return n; } }

        // Where each soul head was last drawn.
        public Vector3 SoulHead(int i) { return i < heads.Length ? heads[i] : Vector3.zero; }

        // When a soul's burst is over, measured from the strike.
        private float SoulEnd(int i) { return i * Stagger + TearSeconds + souls[i].flight + BurstSeconds; }
        /// <summary>
        /// The latest end among the souls, never less than BurstSeconds, plus a 0.02 s pad; for
        /// example four souls that each fly 0.38 s end at 0.12 + 0.09 + 0.38 + 0.22 = 0.81, giving
        /// 0.83.
        /// </summary>
        public float LifeSeconds
        {
            get
            {
                float end = BurstSeconds;
                for (int i = 0; i < souls.Count; i++) end = Mathf.Max(end, SoulEnd(i));
                return end + 0.02f;
            }
        }

        /// <summary>
        /// -1 marks the time before the strike; from the strike onward it counts seconds.
        /// </summary>
        private float age = -1f;
        private float release;
        /// <summary>
        /// Seconds spent waiting for release, compared against MaxWait.
        /// </summary>
        private float wait;
        private ActorView hero, target;
        /// <summary>
        /// aim is passed by ref to UltDraw.Body on every lookup, and impact is recomputed from it
        /// each frame while the target lives.
        /// </summary>
        private Vector3 aim, impact;
        private Color tint;
        private HeroAnimationVisual anim;
        private MeleeTrack track;
        private FxMesh ghost, edge, fx;      // blade trail, blade edge, slash + burst + souls
        private SwingClock swing;            // one head on both blade meshes — ghost and bright edge
        private readonly List<Soul> souls = new List<Soul>();
        /// <summary>
        /// Indexed by soul slot and written in DrawSouls; slots past the soul count keep whatever
        /// they held before.
        /// </summary>
        private readonly Vector3[] heads = new Vector3[MaxSouls];
        /// <summary>
        /// The hero's attack sequence at Begin; UltCast.Reached treats any change in it as release.
        /// </summary>
        private int sequence;

        /// <summary>
        /// Per-target state; from and flight are only set at the strike.
        /// </summary>
        private sealed class Soul
        {
            public ActorView actor;
            /// <summary>
            /// Handed by ref to UltDraw.Body each time the soul's chest is looked up.
            /// </summary>
            public Vector3 last;
            public Vector3 from;     // where the tear ends, just above the impact
            public float flight;
            /// <summary>
            /// Once set it stays true for the rest of the run, which switches the soul from its
            /// flying quads to its burst.
            /// </summary>
            public bool arrived;
        }

        /// <summary>
        /// Shared by every instance of this class.
        /// </summary>
        private static int serials;

        /// <summary>
        /// Meshes are built only when the pool yields no instance; a reused instance keeps its
        /// meshes and only has its state reset. A null chained list gives no souls, entries past
        /// the fourth are dropped, and duplicates are kept.
        /// </summary>
        public static AzarSoulsVisual Begin(ActorView hero, ActorView target, Vector3 point, IList<(ActorView actor, Vector3 last)> chained, Color tint)
        {
            AzarSoulsVisual v = ShotPool<AzarSoulsVisual>.Take();
            if (!v)
            {
                v = UltFx.Object("Azar souls").AddComponent<AzarSoulsVisual>();
                v.ghost = FxMesh.Strip(UltFx.Object("Blade ghost", v.transform), Pairs, 3f);
                v.edge = FxMesh.Strip(UltFx.Object("Blade edge", v.transform), Pairs, 0f);
                v.fx = FxMesh.Quads(UltFx.Object("Souls", v.transform), Count, 1f);
                // These Shape settings are set once, when the meshes are built: the slash and each
                // tear hairline take 0, and the tail specks take 11.
                v.fx.Shape(QSlash, 0f);
                for (int i = 0; i < MaxSouls; i++)
                {
                    int block = QSoul + i * PerSoul;
                    v.fx.Shape(block + 2, 0f);
                    for (int t = 0; t < Tail; t++) v.fx.Shape(block + 4 + t, 11f);
                }
            }
            v.Serial = ++serials;
            v.hero = hero;
            v.target = target;
            v.aim = point;
            v.impact = point;
            v.tint = tint;
            // Without a hero or animation, anim is null and sequence is 0, so Reached reports
            // release on the first frame.
            v.anim = hero ? hero.heroAnimation : null;
            v.sequence = v.anim ? v.anim.AttackSequence : 0;
            v.track = MeleeTrack.For(v.anim, true);
            v.release = UltCast.Release(v.anim, 0.25f);
            v.wait = 0f;
            // Set back to -1 so a reused instance waits for release again instead of carrying on
            // from its old age.
            v.age = -1f;
            v.swing.Reset();
            v.TrailPairs = 0;
            v.souls.Clear();
            if (chained != null)
                foreach ((ActorView actor, Vector3 last) in chained)
                {
                    if (v.souls.Count >= MaxSouls) break;
                    v.souls.Add(new Soul { actor = actor, last = last });
                }
            // Hides whatever the previous use left drawn before the first LateUpdate.
            v.Clear();
            return v;
        }

        private void Clear()
        {
            // The blade trail is a strip, not a quad: zero-length pairs alpha to nothing.
            ghost.Ring(Vector3.zero, 0f, 0f, Pairs, delegate { return Color.clear; });
            edge.Ring(Vector3.zero, 0f, 0f, Pairs, delegate { return Color.clear; });
            // Every quad is hidden, whether it belongs to the slash or to a soul slot.
            for (int q = 0; q < Count; q++) fx.Hide(q);
            // Each mesh is applied once after its edits, as LateUpdate also does.
            ghost.Apply(); edge.Apply(); fx.Apply();
        }

        private void LateUpdate()
        {
            // While the game is paused nothing advances, not even the wait.
            if (Time.timeScale == 0f) return;
            float dt = Time.deltaTime;
            // A hero that has gone ends the visual at once.
            if (!hero) { Finish(); return; }

            // Stepped every frame, also before the strike, so the trail can draw during the
            // wind-up; the result says whether the swing is still going.
            bool swinging = swing.Step(anim, sequence, SwingTo, TrailFade, dt);

            if (age < 0f)
            {
                wait += dt;
                if (UltCast.Reached(anim, sequence, release, wait, MaxWait))
                {
                    age = 0f;
                    // Records where the clip was at the strike, or 0 without an animation.
                    StruckAtClipTime = anim ? anim.ClipTime : 0f;
                    impact = UltDraw.Body(target, ref aim, 0.5f);
                    foreach (Soul s in souls)
                    {
                        s.from = impact + Vector3.up * 0.28f;
                        Vector3 chest = UltDraw.Body(s.actor, ref s.last, 0.5f);
                        // Flight is distance * 1.25 / 6.5, clamped to 0.16 to 0.38 s; for example
                        // 1.3 m gives 0.25 s, 3 m gives 0.38 s and 0.5 m gives 0.16 s.
                        s.flight = Mathf.Clamp(Vector3.Distance(s.from, chest) * 1.25f / SoulSpeed, TrailFade, 0.38f);
                    }
                }
            }
            else
            {
                age += dt;
            }

            // Fades the blade with the swing while it lasts; afterwards a fade of 0 hides it.
            DrawBlade(swinging ? 1f - swing.fade : 0f);
            if (age >= 0f) { DrawSlash(); DrawSouls(); }
            ghost.Apply(); edge.Apply(); fx.Apply();

            // Both the life span and the swing must be over, so a long swing keeps the instance
            // alive past LifeSeconds.
            if (age >= LifeSeconds && !swinging) Finish();
        }

        private void DrawBlade(float fade)
        {
            bool live = track != null && anim && fade > 0f && swing.head > SwingFrom;
            float head = swing.head;
            // The trail covers at most TrailClip of clip time; for example head 1.0 gives tail
            // 0.7, and head 0.6 gives tail 0.5.
            float tail = Mathf.Max(SwingFrom, head - TrailClip);
            int weight = 0;

            // The trail follows the live swing head every frame.
            ghost.Phase(age >= 0f ? age * 2f : swing.head * 3f);
            for (int i = 0; i < Pairs; i++)
            {
                // When not live, every pair collapses to zero with a clear colour.
                if (!live) { ghost.Pair(i, Vector3.zero, Vector3.zero, Color.clear); edge.Pair(i, Vector3.zero, Vector3.zero, Color.clear); continue; }
                // t runs from 0 at the tail pair to 1 at the head, in steps of 1/19.
                float t = i / (float)(Pairs - 1);
                float clip = Mathf.Lerp(tail, head, t);
                Vector3 root = anim.transform.TransformPoint(track.At(0, clip));
                Vector3 point = anim.transform.TransformPoint(track.At(1, clip));
                // Maps the track's pace from 0.2 to 0.55 onto 0 to 1, so a slow part of the swing
                // draws faint or not at all.
                float sweeping = Mathf.Clamp01((track.Pace(0, clip) - 0.2f) / 0.35f);
                // Because t is 0 at the tail, the tail end always fades out.
                float f = fade * t * sweeping;
                // Only pairs above 0.01 count toward TrailPairs.
                if (f > 0.01f) weight++;
                Color core = Color.Lerp(tint * 0.35f, tint * 0.7f, t);
                ghost.Pair(i, point, root, UltFx.A(core, 0.85f * f));
                // The bright edge is a thin cut around the blade root.
                Vector3 offset = (root - point) * 0.16f;
                // The edge runs from 0.16 of the blade length past the root to 0.048 short of it,
                // so it stays a short cut near the root.
                edge.Pair(i, root - offset, root + offset * TrailClip, UltFx.A(tint * 0.75f, 0.75f * f * t));
            }
            TrailPairs = weight;
        }

        private void DrawSlash()
        {
            UltFx.Facing(out Vector3 right, out Vector3 up);
            // Re-resolved every frame while the target lives, so the slash follows a moving
            // target.
            if (target) impact = UltDraw.Body(target, ref aim, 0.5f);
            Vector3 at = ShotDraw.Front(impact, 0.35f);
            // p runs from 0 to 1 over the 0.22 s slash; from p = 1 both slash quads stay hidden.
            float p = age / SlashSeconds;
            if (p < 1f)
            {
                // One long diagonal stroke that thins as it fades, over a soft glow.
                float span = target ? Mathf.Clamp(target.visualHeight, 0.45f, 1.2f) : 0.7f;
                Vector3 along = (right * 0.9f - up * 0.45f).normalized;
                // The argument p / 0.3 reaches 1 at p = 0.3, about 0.066 s in.
                float halfLen = span * 0.6f * UltDraw.EaseOut(p / TrailClip);
                // The width axis lies in the facing plane, square to the stroke, and thins from
                // 0.05 to 0.
                fx.Quad(QSlash, at, along * halfLen, Vector3.Cross(along, Vector3.Cross(right, up)).normalized * (0.05f * (1f - p)),
                    UltFx.A(Color.Lerp(tint, Color.white, 0.4f), 1f - p));
                // The glow grows to 1.5 times its size while its alpha falls from 0.5 to 0.
                fx.Quad(QSlashGlow, at, right * (span * 0.35f) * (1f + p * 0.5f), up * (span * 0.35f) * (1f + p * 0.5f), UltFx.A(tint, 0.5f * (1f - p)));
            }
            else { fx.Hide(QSlash); fx.Hide(QSlashGlow); }
        }

        /// <summary>
        /// Quadratic Bézier: k = 0 gives a, k = 1 gives c, and k = 0.5 gives 0.25a + 0.5b + 0.25c.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float k)
        {
            float u = 1f - k;
            return u * u * a + 2f * u * k * b + k * k * c;
        }

        private void DrawSouls()
        {
            UltFx.Facing(out Vector3 right, out Vector3 up);
            for (int i = 0; i < MaxSouls; i++)
            {
                int q = QSoul + i * PerSoul;
                // Slots with no soul have their whole block hidden.
                if (i >= souls.Count) { for (int x = 0; x < PerSoul; x++) fx.Hide(q + x); continue; }
                Soul s = souls[i];
                float local = age - i * Stagger;
                // Looked up before the start check, so last keeps updating even while the soul
                // waits its turn.
                Vector3 chest = UltDraw.Body(s.actor, ref s.last, 0.5f);
                // Before its turn, a soul hides its block and its head is reported at the impact.
                if (local < 0f) { for (int x = 0; x < PerSoul; x++) fx.Hide(q + x); heads[i] = impact; continue; }

                Vector3 from = impact, to = s.from;
                Vector3 dir = chest - to;
                // Horizontal sideways axis; when dir is vertical or zero the cross product
                // vanishes and the camera right is used.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                side = side.sqrMagnitude < 1e-6f ? right : side.normalized;
                // The control point rises 0.45 + 0.12 * length and shifts sideways 0.3 + 0.1 *
                // length, with even and odd souls going to opposite sides; a 2 m flight rises 0.69
                // and shifts 0.5.
                Vector3 mid = (to + chest) * 0.5f + Vector3.up * (0.45f + 0.12f * dir.magnitude)
                    + side * (i % 2 == 0 ? 1f : -1f) * (TrailClip + 0.1f * dir.magnitude);

                // Leaving the body: a hairline of colour from the impact up to the soul.
                float t = 0f;
                // During the tear, t stays 0 and the head runs from the impact to the spot just
                // above it.
                if (local < TearSeconds)
                {
                    float k = UltDraw.EaseOut(local / TearSeconds);
                    Vector3 head = Vector3.Lerp(from, to, k);
                    UltDraw.Segment(fx, q + 2, ShotDraw.Front(from, TrailClip), ShotDraw.Front(head, TrailClip), 0.05f * (1f - k * 0.5f), UltFx.A(tint, 0.6f));
                    to = head;
                }
                else
                {
                    fx.Hide(q + 2);
                    t = s.flight > 0f ? Mathf.Clamp01((local - TearSeconds) / s.flight) : 1f;
                    to = Bezier(to, mid, chest, t);
                }
                // Arrival needs the full flight; after that it is never undone.
                if (t >= 1f) s.arrived = true;
                heads[i] = s.arrived ? chest : to;

                // Seconds since the planned arrival, so it is at least 0 whenever arrived is set.
                float burst = local - TearSeconds - s.flight;
                if (!s.arrived)
                {
                    Vector3 held = ShotDraw.Front(to, TrailClip);
                    // A wobble of up to 12 percent, offset by soul index so that the souls pulse
                    // out of step.
                    float wobble = 1f + 0.12f * Mathf.Sin(local * 40f + i);
                    fx.Quad(q, held, right * (0.18f * wobble), up * (0.2f * wobble), UltFx.A(tint * 0.8f, 0.9f));
                    fx.Quad(q + 1, held, right * 0.07f, up * 0.08f, UltFx.A(Color.Lerp(tint, Color.white, 0.4f), 1f));
                    // A short toned tail of specks behind the soul as it comes home.
                    for (int j = 0; j < Tail; j++)
                    {
                        // Speck j lags the head by (j + 1) * 0.07 in t; at t = 0.3, specks 0 to 3
                        // show and specks 4 and 5 stay hidden.
                        float ago = t - (j + 1) * 0.07f;
                        if (local < TearSeconds || ago <= 0f) { fx.Hide(q + 4 + j); continue; }
                        // Speck strength falls from 6/7 for the nearest speck to 1/7 for the last.
                        float f = 1f - (j + 1) / (float)(Tail + 1);
                        // The specks follow the same curve as the head, starting from s.from.
                        Vector3 p = ShotDraw.Front(Bezier(s.from, mid, chest, ago), TrailClip) + up * (0.03f * Mathf.Sin(ago * 12f + i * 2));
                        fx.Quad(q + 4 + j, p, right * (0.13f * (0.4f + 0.6f * f)), up * (0.13f * (0.4f + 0.6f * f)), UltFx.A(tint * 0.7f, 0.7f * f));
                    }
                    fx.Hide(q + 3);
                }
                else
                {
                    fx.Hide(q); fx.Hide(q + 1);
                    for (int j = 0; j < Tail; j++) fx.Hide(q + 4 + j);
                    // The burst half-size grows from 0.14 to 0.38 while its alpha falls from 0.85
                    // to 0.
                    float b = burst / BurstSeconds;
                    if (b < 1f) fx.Quad(q + 3, ShotDraw.Front(chest, 0.35f), right * (0.14f + 0.24f * b), up * (0.14f + 0.24f * b), UltFx.A(tint, (1f - b) * 0.85f));
                    else fx.Hide(q + 3);
                }
            }
        }

        /// <summary>
        /// Clears the meshes, drops the references and hands the instance back, so a later Begin
        /// may reuse it.
        /// </summary>
        private void Finish()
        {
            Clear();
            hero = target = null; anim = null; track = null;
            age = -1f;
            souls.Clear();
            ShotPool<AzarSoulsVisual>.Give(this);
        }

        private void OnDestroy()
        {
            // Fields that were never set are skipped.
            ghost?.Release(); edge?.Release(); fx?.Release();
        }
    }

    /// <summary>Azar's verdict on a bound enemy: a skull rises over it, a dark sigil spreads at its feet, and its body sinks and crumbles to dust.</summary>
    [DefaultExecutionOrder(120)]
    public sealed class AzarVerdictVisual : MonoBehaviour
    {
        /// <summary>
        /// Used both as the wait for a cued clip and as the fixed delay when no Cue comes.
        /// </summary>
        public const float MaxWait = 1.6f;

        /// <summary>
        /// The skull fades in over 0.08 s, holds for 0.2 s, then fades out over 0.25 s, and is gone
        /// by 0.53 s.
        /// </summary>
        public const float SkullIn = 0.08f;
        public const float SkullHold = 0.2f;
        public const float SkullFade = 0.25f;
        public const float CrumbleSeconds = 0.42f;
        /// <summary>
        /// Mixed 25 percent toward the tint (at 0.6 of its strength) when the dust is drawn.
        /// </summary>
        public static readonly Color DustColor = new Color(0.5f, 0.5f, 0.47f);
        public const int Dust = 10;
        private const int RingPairs = 41;

        // Recycled meshes: one quad for the murk, a strip for the ring, a 3-quad skull and ten
        // quads for the drifting dust.
        private static int serials;
        /// <summary>
        /// Maps an enemy id to a verdict that has not been cued yet; a second Begin for the same id
        /// replaces the entry.
        /// </summary>
        private static readonly Dictionary<int, AzarVerdictVisual> waiting = new Dictionary<int, AzarVerdictVisual>();

        public int Serial { get; private set; }
        public int Enemy { get; private set; }
        public bool Struck { get { return age >= 0f; } }
        public float Age { get { return age; } }
        public ActorView Held { get { return held; } }
        public Vector3 Spot { get { return spot; } }
        public bool Cued { get { return cued; } }
        public float StruckAtClipTime { get; private set; }
        public float ReleaseClipTime { get { return release; } }

        // How far the body has sunk and narrowed, 0..1.
        public float Crumble { get; private set; }
        public float SkullLevel { get; private set; }
        /// <summary>
        /// max(0.53, 0.67) + 0.02, which always comes to 0.69 s.
        /// </summary>
        public float LifeSeconds { get { return Mathf.Max(SkullIn + SkullHold + SkullFade, 0.62f + 0.05f) + 0.02f; } }

        private float age = -1f;
        private float release;
        private float wait;
        private bool cued;
        private ActorView held;
        /// <summary>
        /// rest and restScale are captured at Begin, and the crumble is applied relative to them.
        /// </summary>
        private Transform body;
        private Vector3 rest, restScale;
        private Vector3 spot;
        private Color tint;
        private HeroAnimationVisual anim;
        private FxMesh murk, ring, skull, dust;
        private int sequence;

        /// <summary>The verdict, if it is waiting on its enemy and has not been cued yet.</summary>
        public static AzarVerdictVisual Waiting(int enemy)
        {
            // Returns the instance only if it is still alive, still bound to this enemy and not
            // yet cued.
            return waiting.TryGetValue(enemy, out AzarVerdictVisual v) && v && v.Enemy == enemy && !v.cued ? v : null;
        }

        /// <summary>Arrest the bound enemy's own body: it stops where it stands, its health bar hides and its colliders turn off.</summary>
        public static AzarVerdictVisual Begin(int enemy, ActorView enemyActor, Vector3 point, Color tint)
        {
            AzarVerdictVisual v = ShotPool<AzarVerdictVisual>.Take();
            if (!v)
            {
                v = UltFx.Object("Azar verdict").AddComponent<AzarVerdictVisual>();
                // Built once per pooled instance, just as in the souls visual.
                v.murk = FxMesh.Quads(UltFx.Object("Verdict murk", v.transform), 1, 1f).Over();
                v.ring = FxMesh.Strip(UltFx.Object("Verdict ring", v.transform), RingPairs, 10f);
                v.skull = FxMesh.Quads(UltFx.Object("Verdict skull", v.transform), 3, 1f);
                v.skull.Shape(1, 6f);
                v.dust = FxMesh.Quads(UltFx.Object("Verdict dust", v.transform), Dust, 11f).Over();
            }
            v.Serial = ++serials;
            v.Enemy = enemy;
            v.tint = tint;
            // Falls back to the given point when there is no actor.
            v.spot = enemyActor ? enemyActor.transform.position : point;
            v.age = -1f;
            v.wait = 0f;
            v.cued = false;
            v.anim = null;
            v.Crumble = 0f;
            v.SkullLevel = 0f;
            v.held = enemyActor;
            v.body = enemyActor ? enemyActor.body : null;
            if (v.body) { v.rest = v.body.localPosition; v.restScale = v.body.localScale; }
            if (enemyActor)
            {
                // Freezes the enemy: it stops moving, its health bar parent is deactivated and
                // each of its colliders is turned off.
                enemyActor.moving = false;
                if (enemyActor.health && enemyActor.health.parent) enemyActor.health.parent.gameObject.SetActive(false);
                foreach (Collider c in enemyActor.GetComponents<Collider>()) c.enabled = false;
            }
            v.Clear();
            // Registered only after the reset, so Waiting never returns a half-prepared instance.
            waiting[enemy] = v;
            return v;
        }

        /// <summary>Azar's draw: the verdict waits for his animation to reach its release.</summary>
        public void Cue(ActorView hero)
        {
            // Resetting wait means MaxWait counts from the cue, not from Begin.
            cued = true;
            anim = hero ? hero.heroAnimation : null;
            sequence = anim ? anim.AttackSequence : 0;
            release = UltCast.Release(anim, 0.25f);
            wait = 0f;
            // Only removes the entry if it still points at this instance.
            if (waiting.TryGetValue(Enemy, out AzarVerdictVisual w) && w == this) waiting.Remove(Enemy);
        }

        private void Clear()
        {
            murk.Hide(0);
            ring.Ring(Vector3.zero, 0f, 0f, RingPairs, delegate { return Color.clear; });
            for (int h = 0; h < 3; h++) skull.Hide(h);
            for (int d = 0; d < Dust; d++) dust.Hide(d);
            murk.Apply(); ring.Apply(); skull.Apply(); dust.Apply();
        }

        private void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            float dt = Time.deltaTime;

            if (age < 0f)
            {
                wait += dt;
                // Before the strike nothing is drawn; uncued, the strike comes after a flat 1.6 s.
                if (!(cued ? UltCast.Reached(anim, sequence, release, wait, MaxWait) : wait >= MaxWait)) return;
                age = 0f;
                StruckAtClipTime = anim ? anim.ClipTime : 0f;
                // Takes the enemy's position again at the strike.
                if (held) spot = held.transform.position;
            }
            else
            {
                age += dt;
            }

            Draw();
            if (age >= LifeSeconds) Finish();
        }

        private void Draw()
        {
            UltFx.Facing(out Vector3 right, out Vector3 up);
            // The held actor's height, clamped to 0.45 to 1.4, or 0.7 without one.
            float chest = held ? Mathf.Clamp(held.visualHeight, 0.45f, 1.4f) : 0.7f;

            // For example, at age 0.4 the fade is (0.4 - 0.28) / 0.25 = 0.48, leaving an alpha of
            // 0.52.
            float skullAlpha = age < SkullIn ? age / SkullIn : 1f - Mathf.Clamp01((age - SkullIn - SkullHold) / SkullFade);
            SkullLevel = skullAlpha;
            // The skull grows from 0.65 to full size over the fade-in.
            float scale = 0.65f + 0.35f * UltDraw.EaseOut(age / SkullIn);
            Vector3 headAt = ShotDraw.Front(spot + Vector3.up * (chest * 0.7f + 0.1f + 0.08f * UltDraw.EaseOut(age / 0.4f)), 0.4f);
            // For a chest of 0.7 this gives 0.182 before the scale is applied.
            float editionOf = Mathf.Clamp(chest * 0.26f, 0.15f, 0.28f) * scale;

            // Three quads: a wide dim backing, the lit core, and a bright eye that fades quickly.
            if (skullAlpha > 0f)
            {
                skull.Quad(0, headAt, right * (editionOf * 1.8f), up * (editionOf * 1.8f), UltFx.A(tint * 0.45f, 0.5f * skullAlpha));
                skull.Quad(1, headAt, right * editionOf, up * editionOf, UltFx.A(tint * 0.75f, 0.95f * skullAlpha));
                // The eye decays by exp(-8 * age), to about 0.45 of its start at 0.1 s.
                skull.Quad(2, headAt - up * (editionOf * 0.05f), right * (editionOf * 0.3f), up * (editionOf * 0.3f), UltFx.A(Color.Lerp(tint, Color.white, 0.4f), 0.5f * skullAlpha * Mathf.Exp(-age * 8f)));
            }
            else for (int h = 0; h < 3; h++) skull.Hide(h);

            // A murky cloud over the foot and a ring of the same colour around it.
            float cloudAlpha = Mathf.Clamp01(age / 0.06f) * (1f - Mathf.Clamp01((age - SkullFade) / 0.35f));
            // The cloud rises over 0.06 s and falls over 0.35 s from age 0.25, reaching zero at
            // 0.6 s.
            if (cloudAlpha > 0f)
            {
                // A flat quad in the ground plane, half-size 0.5, sitting 0.045 above the spot.
                murk.Quad(0, spot + Vector3.up * 0.045f, new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0f, 0.5f), UltFx.A(new Color(0.01f, 0.06f, 0.06f), 0.8f * cloudAlpha));
                ring.Ring(spot + Vector3.up * 0.055f, 0.34f, 0.08f, RingPairs,
                    delegate (float u) { return UltFx.A(tint * 0.7f, 0.85f * cloudAlpha); }, -age * 1.6f);
            }
            else
            {
                murk.Hide(0);
                // Collapses the ring once the cloud is gone.
                ring.Ring(spot, 0f, 0f, RingPairs, delegate { return Color.clear; });
            }

            // The body sinks and narrows; once it is fully down it is hidden.
            float crumble = Mathf.Clamp01(age / CrumbleSeconds);
            Crumble = crumble;
            if (body)
            {
                // The sink and the shrink follow crumble squared; at crumble 0.5 a 1 m body drops
                // 0.0875 and scales to 0.7875.
                body.localPosition = rest - Vector3.up * (held ? held.visualHeight : 0.7f) * 0.35f * crumble * crumble;
                body.localScale = restScale * Mathf.Lerp(1f, 0.15f, crumble * crumble);
                // Deactivated once fully down; Release later destroys it.
                if (crumble >= 1f && held) held.gameObject.SetActive(false);
            }

            for (int d = 0; d < Dust; d++)
            {
                // Evenly spaced 36° apart, with a jitter that depends on Serial so that successive
                // verdicts scatter differently.
                float angle = d * Mathf.PI * 2f / Dust + 0.5f * Mathf.Sin(d * 2.3f + Serial);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // d * 7 % 5 cycles through 0, 2, 4, 1, 3, which gives the five start heights 0,
                // 0.5, 1, 0.25 and 0.75 of the range.
                float heightOf = chest * (0.15f + 0.65f * (d * 7 % 5) / 4f);
                float p = Mathf.Clamp01(age / 0.62f);
                // Drifts outward from 0.06 to 0.46 while falling, never dropping below 0.04.
                Vector3 at = spot + outward * (0.06f + 0.4f * UltDraw.EaseOut(p)) + Vector3.up * Mathf.Max(0.04f, heightOf * (1f - p) - 0.08f * p * p);
                // d * 3 % 4 cycles through 0, 3, 2, 1 for the base sizes, and every size grows up
                // to 2.2 times.
                float size = (0.09f + 0.07f * (d * 3 % 4) / 3f) * (1f + 1.2f * p);
                // Fades in over 0.05 s and out as 1 - p²; at p = 1 the quad is hidden.
                float alpha = (1f - p * p) * Mathf.Clamp01(age / 0.05f);
                if (alpha <= 0f) dust.Hide(d);
                else dust.Quad(d, at, right * size, up * size, UltFx.A(Color.Lerp(DustColor, tint * 0.6f, 0.25f), 0.9f * alpha));
            }
            dust.Phase(age * 3f);

            murk.Apply(); ring.Apply(); skull.Apply(); dust.Apply();
        }

        private void Release()
        {
            // The enemy's GameObject is destroyed here, not returned anywhere.
            if (held) Destroy(held.gameObject);
            held = null;
            body = null;
        }

        private void Finish()
        {
            Release();
            Clear();
            anim = null;
            age = -1f;
            // Same guard as in Cue, so a newer verdict for this enemy stays registered.
            if (waiting.TryGetValue(Enemy, out AzarVerdictVisual w) && w == this) waiting.Remove(Enemy);
            ShotPool<AzarVerdictVisual>.Give(this);
        }

        private void OnDestroy()
        {
            Release();
            murk?.Release(); ring?.Release(); skull?.Release(); dust?.Release();
            // Keeps the table from holding a destroyed instance.
            if (waiting.TryGetValue(Enemy, out AzarVerdictVisual w) && w == this) waiting.Remove(Enemy);
        }
    }

    internal static class UltCast
    {
        /// <summary>The clip time a caster has to reach before the cast is drawn, or zero if there is no animation.</summary>
        public static float Release(HeroAnimationVisual anim, float share)
        {
            if (!anim) return 0f;
            HeroAttackRelease release = anim.GetComponent<HeroAttackRelease>();
            // A negative or missing releaseTime falls back to a share of the clip; a 1.2 s clip
            // with share 0.25 gives 0.3.
            return release && release.releaseTime >= 0f ? release.releaseTime : anim.Duration * share;
        }

        /// <summary>True once the caster reached release, lost the clip, gave up waiting, or can no longer be queried.</summary>
        public static bool Reached(HeroAnimationVisual anim, int sequence, float release, float waited, float maxWait)
        {
            // Any one condition is enough, so a missing animation counts as reached at once.
            return !anim || anim.AttackSequence != sequence || !anim.IsAttacking || anim.ClipTime >= release || waited >= maxWait;
        }
    }
}
