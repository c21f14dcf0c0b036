using UnityEngine;

namespace BrineTix
{
    // Skoll's eclipse strike: once his attack clip reaches its release, a dark disc covers the
    // struck body inside a bright corona, wider and with a ring on the ground when the execute
    // doubled the hit. When his passive cycles on, a crescent then arcs from the first impact to
    // the passive's target and a second eclipse closes there, full-sized when it is an execute
    // reset. The visuals are pooled.
    [DefaultExecutionOrder(120)]
    public sealed class SkollEclipseVisual : MonoBehaviour
    {
        public const float MaxWait = 2.4f;
        public const float EclipseSeconds = 0.32f;
        public const float CycleDelay = 0.1f;
        public const float Speed = 9f;           // the crescent, world units/second
        public const float Lift = 0.3f;          // the crescent's arc height
        public const int RingPairs = 33;

        private const int QShadow = 0;           // dark discs (over-blended): 0 first, 1 second
        private const int QCorona = 0;           // bright quads: corona, core flare, crescent, second corona
        private const int QFlare = 1;
        private const int QCrescent = 2;
        private const int QSecond = 3;
        private const int Count = 4;

        private static int serials;

        private FxMesh shade, fx, ring;
        private HeroAnimationVisual anim;
        private int sequence;
        private float release, wait, age = -1f, flight;
        private ActorView hero, target, resetTarget;
        private Vector3 aim, impact, resetTo;
        private bool doubled, cycled, reset;
        private Color tint;

        public int Serial { get; private set; }
        public bool Struck => age >= 0f;
        public float Age => age;
        public bool Doubled => doubled;
        public bool Cycled => cycled;
        public Vector3 ImpactPoint => impact;
        public ActorView Target => target;
        /// <summary>
        /// The first eclipse alone lasts 0.34 s. A cycle adds the delay, the crescent's flight and
        /// the second eclipse: with a 0.2 s flight, 0.1 + 0.2 + 0.32 + 0.02 = 0.64 s.
        /// </summary>
        public float LifeSeconds => (cycled ? Mathf.Max(EclipseSeconds, CycleDelay + flight + EclipseSeconds) : EclipseSeconds) + 0.02f;

        public static SkollEclipseVisual Begin(ActorView hero, ActorView target, Vector3 point, bool doubled, bool cycled,
            ActorView resetTarget, Vector3 resetTo, bool reset, Color tint)
        {
            var visual = ShotPool<SkollEclipseVisual>.Take();
            if (!visual)
            {
                visual = UltFx.Object("Skoll eclipse").AddComponent<SkollEclipseVisual>();
                visual.shade = FxMesh.Quads(UltFx.Object("Eclipse shadow", visual.transform), 2, UltFx.Disc).Over();
                visual.fx = FxMesh.Quads(UltFx.Object("Eclipse corona", visual.transform), Count, UltFx.Disc);
                visual.fx.Shape(QCrescent, UltFx.Crescent);
                visual.ring = FxMesh.Strip(UltFx.Object("Eclipse ring", visual.transform), RingPairs);
            }
            visual.Serial = ++serials;
            (visual.hero, visual.target, visual.aim, visual.impact, visual.tint) = (hero, target, point, point, tint);
            (visual.doubled, visual.cycled, visual.reset) = (doubled, cycled, reset);
            (visual.resetTarget, visual.resetTo) = (resetTarget, resetTo);
            visual.anim = hero ? hero.heroAnimation : null;
            visual.sequence = visual.anim ? visual.anim.AttackSequence : 0;
            visual.release = UltCast.Release(visual.anim, 0.5f);
            (visual.wait, visual.age, visual.flight) = (0f, -1f, 0f);
            visual.Clear();
            return visual;
        }

        private void Clear()
        {
            for (var q = 0; q < 2; q++) shade.Hide(q);
            for (var q = 0; q < Count; q++) fx.Hide(q);
            ring.Ring(Vector3.zero, 0f, 0f, RingPairs, _ => Color.clear);
            shade.Apply(); fx.Apply(); ring.Apply();
        }

        private void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            if (age < 0f)
            {
                wait += Time.deltaTime;
                if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
                age = 0f;
                // The first impact is fixed at the strike; the crescent's flight follows from it.
                impact = UltDraw.Body(target, ref aim, 0.5f);
                if (cycled) flight = Mathf.Clamp(Vector3.Distance(impact, UltDraw.Body(resetTarget, ref resetTo, 0.5f)) / Speed, 0.08f, 0.3f);
            }
            else age += Time.deltaTime;
            Draw();
            if (age >= LifeSeconds) Finish();
        }

        private void Draw()
        {
            UltFx.Facing(out var right, out var up);
            // The first eclipse: the disc swells over the body while the corona opens past it.
            var k = age / EclipseSeconds;
            var size = doubled ? 1.3f : 1f;
            if (k < 1f)
            {
                var at = ShotDraw.Front(impact, 0.35f);
                var open = UltDraw.EaseOut(k);
                fx.Quad(QCorona, at, right * (0.3f + 0.2f * open) * size, up * (0.3f + 0.2f * open) * size, UltFx.A(tint, 0.9f * (1f - k)));
                shade.Quad(QShadow, ShotDraw.Front(impact, 0.37f), right * (0.22f + 0.12f * open) * size,
                    up * (0.22f + 0.12f * open) * size, UltFx.A(new Color(0.02f, 0.01f, 0.05f), 0.9f * (1f - k * k)));
                // A doubled hit flashes white at the core and rings the ground.
                if (doubled) fx.Quad(QFlare, at, right * 0.12f, up * 0.12f, UltFx.A(Color.Lerp(tint, Color.white, 0.7f), 1f - k));
                else fx.Hide(QFlare);
                if (doubled) ring.Ring(UltDraw.Ground(impact), 0.25f + 0.35f * open, 0.06f, RingPairs, _ => UltFx.A(tint, 0.8f * (1f - k)), -age * 2f);
                else ring.Ring(Vector3.zero, 0f, 0f, RingPairs, _ => Color.clear);
            }
            else
            {
                fx.Hide(QCorona); fx.Hide(QFlare); shade.Hide(QShadow);
                ring.Ring(Vector3.zero, 0f, 0f, RingPairs, _ => Color.clear);
            }
            // The cycle: the crescent arcs to the passive's target, then the second eclipse.
            var to = UltDraw.Body(resetTarget, ref resetTo, 0.5f);
            var since = age - CycleDelay;
            if (cycled && since >= 0f && since < flight)
            {
                var e = since / flight;
                var head = Vector3.Lerp(impact, to, e) + Vector3.up * (Mathf.Sin(e * Mathf.PI) * Lift);
                fx.Quad(QCrescent, ShotDraw.Front(head, 0.3f), right * 0.2f, up * 0.2f, UltFx.A(Color.Lerp(tint, Color.white, 0.3f), 0.95f));
            }
            else fx.Hide(QCrescent);
            var s = cycled ? (since - flight) / EclipseSeconds : 1f;
            if (s >= 0f && s < 1f)
            {
                // A reset closes a full eclipse; a plain cycle a smaller one.
                var scale = (reset ? 1f : 0.6f) * (0.3f + 0.2f * UltDraw.EaseOut(s));
                fx.Quad(QSecond, ShotDraw.Front(to, 0.35f), right * scale, up * scale, UltFx.A(tint, 0.9f * (1f - s)));
                shade.Quad(QShadow + 1, ShotDraw.Front(to, 0.37f), right * scale * 0.7f, up * scale * 0.7f,
                    UltFx.A(new Color(0.02f, 0.01f, 0.05f), 0.9f * (1f - s * s)));
            }
            else { fx.Hide(QSecond); shade.Hide(QShadow + 1); }
            shade.Apply(); fx.Apply(); ring.Apply();
        }

        private void Finish()
        {
            Clear();
            hero = target = resetTarget = null;
            anim = null;
            age = -1f;
            ShotPool<SkollEclipseVisual>.Give(this);
        }

        private void OnDestroy()
        {
            shade?.Release(); fx?.Release(); ring?.Release();
        }
    }
}
