/*
 * A pooled wisp projectile waits for the hero's attack to reach its release point, flies on an arc
 * from the casting hand to the target's body, then shows an impact puff and, when doubled, a
 * sweeping scythe slash. Begin resets the state and records the hero's animation and attack
 * sequence. LateUpdate waits, then at release fixes the origin and flight time and advances age.
 * Draw fills the quad mesh (head, core, tail, puff, flash) and the slash strip, and Finish clears
 * both and returns the object to ShotPool after LifeSeconds.
 */
using UnityEngine;

namespace BrineTix
{
/// <summary>
/// Order 120 runs after components of lower order, including FangClawVisual at 100.
/// </summary>
[DefaultExecutionOrder(120)]
public sealed class NoxReapVisual : MonoBehaviour
{
    public const float MaxWait = 2.4f, Speed = 8.5f, Lift = .25f,
        PuffSeconds = .22f, SlashSeconds = .12f, SlashFade = .22f;
    public const int Tail = 7, SlashPairs = 15;
    /// <summary>
    /// The quad indices are: head 0, core 1, tail 2 to 8, puff 9, flash 10, for 11 quads in total.
    /// </summary>
    const int QHead = 0, QCore = QHead + 1, QTail = QHead + 2, QPuff = QTail + Tail,
        QFlash = QPuff + 1, Count = QFlash + 1;
    static int serials; HeroAnimationVisual anim; int sequence;
    float release, wait;
    public int Serial { get; private set; }
    public bool Released => age >= 0;
    public float Age => age; float age = -1;
    public float FlightSeconds => flight; float flight;
    public bool Impacted => landed; bool landed;
    public bool Doubled => doubled; bool doubled;
    public float ReleaseClipTime => release;
    public float ReleasedAtClipTime { get; private set; }
    public Vector3 From => from; Vector3 from, aim, impact;
    public Vector3 Head { get; private set; }
    public Vector3 ImpactPoint => impact;
    public ActorView Target => target;
    ActorView hero, target; Color tint; FxMesh fx, slash;
    public float WispSize => doubled ? .2f : 0.12f;
    /// <summary>
    /// For a doubled shot with a 0.2 s flight this gives 0.2 + 0.34 + 0.02 = 0.56; an undoubled
    /// shot gets 0.2 + 0.22 + 0.02 = 0.44.
    /// </summary>
    public float LifeSeconds => flight + Mathf.Max(.22f, doubled ? .34f : 0) + .02f;
    public static NoxReapVisual Begin(ActorView hero, ActorView target, Vector3 point, bool doubled, Color tint)
    {
        var shot = ShotPool<NoxReapVisual>.Take();
        if (!shot) { shot = UltFx.Object("Nox reap", null).AddComponent<NoxReapVisual>();
            shot.fx = FxMesh.Quads(UltFx.Object("Soul wisp", shot.transform), Count, 1f);
            shot.slash = FxMesh.Strip(UltFx.Object("Scythe slash", shot.transform), SlashPairs); }
        shot.Serial = ++serials;
        (shot.hero, shot.target, shot.aim, shot.impact, shot.Head, shot.doubled, shot.tint) =
            (hero, target, point, point, point, doubled, tint);
        shot.anim = hero ? hero.heroAnimation : null;
        shot.sequence = shot.anim ? shot.anim.AttackSequence : 0;
        shot.release = UltCast.Release(shot.anim, 0.56f);
        (shot.wait, shot.age, shot.flight, shot.landed) = (0, -1, 0, false);
        shot.Clear(); return shot;
    }
    void Clear()
    {
        for (int i = 0; i < Count; i++) fx.Hide(i);
        fx.Apply();
        slash.Ring(Vector3.zero, 0, 0, SlashPairs, _ => Color.clear);
        slash.Apply();
    }
    Vector3 Path(float k, Vector3 to)
    {
        k = Mathf.Clamp01(k);
        return Vector3.Lerp(from, to, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * Lift);
    }
    void LateUpdate()
    {
        if (Time.timeScale == 0) return;
        if (age < 0)
        {
            wait += Time.deltaTime;
            if (!UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
            // If the hero is gone at release, the shot ends without drawing.
            if (!hero) { Finish(); return; }
            age = 0; ReleasedAtClipTime = anim ? anim.ClipTime : 0;
            // The origin is the hero's casting hand at release time, not at Begin.
            from = ShotOrigins.Of(hero).CastHand(hero, UltDraw.Body(target, ref aim, 0.5f));
            // Flight time is distance / 8.5, clamped to 0.12 to 0.3 s; 1.7 m gives 0.2 s, and 0.5
            // m gives 0.059, raised to 0.12.
            flight = Mathf.Clamp(Vector3.Distance(from, aim) / Speed, SlashSeconds, 0.3f);
            Head = from;
        }
        else age += Time.deltaTime;
        Draw();
        if (age >= LifeSeconds) Finish();
    }
    void Draw()
    {
        UltFx.Facing(out var right, out var up);
        // Landing is latched once, and the impact point is fixed at the body position at that
        // moment.
        if (!landed && age >= flight) { landed = true; impact = UltDraw.Body(target, ref aim, 0.5f); }
        var size = WispSize;
        if (!landed)
        {
            // While flying, the end point follows the target each frame.
            var to = UltDraw.Body(target, ref aim, 0.5f);
            // A flight of zero counts as already finished, which avoids dividing by zero.
            float e = flight > 0 ? age / flight : 1;
            var flat = Path(e, to); Head = flat;
            var head = ShotDraw.Front(flat, 0.3f * e);
            fx.Quad(QHead, head, right * size, up * size, UltFx.A(tint, 0.85f));
            fx.Quad(QCore, head, right * size * 0.45f, up * size * 0.45f, UltFx.A(Color.Lerp(tint, Color.white, 0.6f), 1));
            for (int k = 0; k < Tail; k++)
            {
                // Each tail quad lags 0.075 of path progress behind the previous one and stays
                // hidden until the head has moved that far; its weight w falls from 7/8 to 1/8.
                var t = e - (k + 1) * 0.075f;
                if (t <= 0) { fx.Hide(QTail + k); continue; }
                var tailFlat = Path(t, to);
                var w = 1 - (k + 1) / (float)(Tail + 1);
                var p = ShotDraw.Front(tailFlat, 0.3f * t) + up * (0.025f * Mathf.Sin(t * 14 + Serial));
                fx.Quad(QTail + k, p, right * size * (0.25f + 0.6f * w), up * size * (0.25f + 0.6f * w), UltFx.A(tint, 0.75f * w));
            }
            fx.Hide(QPuff); fx.Hide(QFlash);
        }
        else
        {
            Head = impact;
            fx.Hide(QHead); fx.Hide(QCore);
            for (int k = 0; k < Tail; k++) fx.Hide(QTail + k);
            // The puff grows from 0.16 to 0.38 over 0.22 s (1.4 times larger when doubled), and
            // the flash fades with it.
            var since = age - flight; var f = since / PuffSeconds;
            var at = ShotDraw.Front(impact, 0.35f);
            if (f < 1)
            {
                fx.Quad(QPuff, at, right * (0.16f + 0.22f * f) * (doubled ? 1.4f : 1),
                    up * (0.16f + 0.22f * f) * (doubled ? 1.4f : 1),
                    UltFx.A(tint, (1 - f) * 0.85f));
                fx.Quad(QFlash, at, right * 0.08f, up * 0.08f,
                    UltFx.A(Color.Lerp(tint, Color.white, 0.7f), 1 - f));
            }
            else { fx.Hide(QPuff); fx.Hide(QFlash); }
            if (doubled)
            {
                // The slash sweeps on over 0.12 s, then fades over the next 0.22 s.
                var g = UltDraw.EaseOut(since / SlashSeconds);
                var fade = 1 - Mathf.Clamp01((since - SlashSeconds) / SlashFade);
                // The arc radius is 0.55 times the target's height, clamped to 0.3 to 0.55.
                float radius = Mathf.Clamp((target ? target.visualHeight : 0.7f) * 0.55f, 0.3f, 0.55f);
                var centre = ShotDraw.Front(impact, 0.45f) - (right - up) * (radius * 0.35f);
                for (int i = 0; i < SlashPairs; i++)
                {
                    float k = i / (SlashPairs - 1f);
                    // Angles run from 1.95 to -0.35 radians in the camera-facing plane, so the arc
                    // sweeps from upper left to just below the right.
                    float a = Mathf.Lerp(1.95f, -0.35f, k);
                    var dir = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                    // A pair lights once the sweep progress g reaches its position k along the
                    // arc.
                    bool lit = k <= g && fade > 0;
                    // Width peaks at about 0.081 mid-arc and narrows to 0.006 at both ends.
                    float width = 0.075f * Mathf.Sin(Mathf.PI * k) + 0.006f;
                    var p = centre + dir * radius;
                    // Whiteness is strongest where k is near g, so the leading edge glows; alpha
                    // rises along the arc from 0.4 to 1.
                    slash.Pair(i, p - dir * width, p + dir * width, lit
                        ? UltFx.A(Color.Lerp(tint, Color.white, 0.25f + 0.45f * Mathf.Exp(-(g - k) * 8)), fade * (0.4f + 0.6f * k))
                        : Color.clear);
                }
                slash.Apply();
            }
        }
        fx.Apply();
    }
    void Finish()
    { Clear(); (hero, target, anim, age, landed) = (null, null, null, -1, false);
        ShotPool<NoxReapVisual>.Give(this); }
    void OnDestroy() { fx?.Release(); slash?.Release(); }
}
}
