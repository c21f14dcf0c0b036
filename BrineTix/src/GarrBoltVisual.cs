/*
 * Each strike is a pooled object. Begin reuses one from ShotPool, or builds one with a glow strip,
 * a core strip, a ring strip and ten quads (0 to 7 are ring sparks, 8 is the flat cross, 9 is the
 * contact spark), then resets all per-shot state. A strike tied to an animation waits in
 * LateUpdate until UltCast.Reached reports the hero's release point or MaxWait; a random strike
 * starts at once. After that, every frame follows the target, rebuilds the meshes in Draw, and
 * once Life is reached calls Finish to clear the meshes and return the object to the pool.
 */
using UnityEngine;

namespace BrineTix
{
/// <summary>Visual record of a resolved lightning strike: a flickering bolt from the sky with a
/// flat ring of the given radius, or a compact contact spark for random strikes.</summary>
public sealed class GarrBoltVisual : MonoBehaviour
{
    /// <summary>
    /// All durations are in seconds.
    /// </summary>
    public const float MaxWait = 2.4f, LifeSeconds = .3f, RingSeconds = .16f,
        RingFade = .2f, FlashSeconds = .2f;
    public const int Pairs = 11, Sparks = 8;
    const int RingPairs = 49;
    static int serials;
    HeroAnimationVisual anim; int sequence;
    float release, wait;
    public int Serial { get; private set; }
    public bool Struck => age >= 0;
    /// <summary>
    /// An age of -1 means the strike is waiting; Struck becomes true at the first frame that sets
    /// age to 0.
    /// </summary>
    public float Age => age; float age = -1;
    public bool RandomStrike => random; bool random;
    public float Radius => radius; float radius; float seed;
    public float RingShown { get; private set; }
    public float ReleaseClipTime => release;
    public float StruckAtClipTime { get; private set; }
    public ActorView Target => target; ActorView target;
    public Vector3 StrikePoint => last; Vector3 last;
    Color tint; FxMesh glow, core, ring, quads;
    public float BoltWidth => random ? 0.2f : 0.1f;
    /// <summary>
    /// For a random strike Life is max(0.3, 0.2) + 0.12 = 0.42; otherwise it is max(0.3, 0.16 +
    /// 0.2) + 0.02 = 0.38.
    /// </summary>
    float Life => random ? Mathf.Max(LifeSeconds, FlashSeconds) + 0.12f : Mathf.Max(LifeSeconds, RingSeconds + RingFade) + 0.02f;
    public static GarrBoltVisual Begin(ActorView hero, ActorView target, Vector3 point, float radius, bool randomStrike, Color tint)
    {
        var shot = ShotPool<GarrBoltVisual>.Take();
        if (!shot)
        {
            shot = UltFx.Object("Garr bolt", null).AddComponent<GarrBoltVisual>();
            shot.glow = FxMesh.Strip(UltFx.Object("Bolt glow", shot.transform), Pairs);
            shot.core = FxMesh.Strip(UltFx.Object("Bolt core", shot.transform), Pairs);
            shot.ring = FxMesh.Strip(UltFx.Object("Spark ring", shot.transform), RingPairs);
            shot.quads = FxMesh.Quads(UltFx.Object("Sparks", shot.transform), 8 + 2, 9f);
            shot.quads.Shape(8, 1); shot.quads.Shape(9, 1);
        }
        // The serial grows across all shots, and seed = serial * 1.618 gives each strike its own
        // sky offset, jitter and spark angles.
        shot.Serial = ++serials;
        (shot.target, shot.last, shot.radius, shot.random, shot.tint) = (target, point, radius, randomStrike, tint);
        shot.seed = shot.Serial * 1.618f;
        shot.RingShown = 0;
        // Only a non-random strike with a hero is tied to an animation; otherwise anim stays null.
        shot.anim = !randomStrike && hero ? hero.heroAnimation : null;
        shot.sequence = shot.anim ? shot.anim.AttackSequence : 0;
        shot.release = UltCast.Release(shot.anim, 0.26f);
        (shot.wait, shot.age) = (0, -1);
        shot.Clear(); return shot;
    }
    void Clear()
    {
        // A ring of zero radius with clear colours collapses each strip, which hides geometry left
        // from the previous use.
        glow.Ring(Vector3.zero, 0, 0, Pairs, _ => Color.clear);
        core.Ring(Vector3.zero, 0, 0, Pairs, _ => Color.clear);
        ring.Ring(Vector3.zero, 0, 0, RingPairs, _ => Color.clear);
        for (int i = 0; i < 10; i++) quads.Hide(i);
        glow.Apply(); core.Apply(); ring.Apply(); quads.Apply();
    }
    /// <summary>
    /// Brightness is full until 0.06 s, dips to 0.15 until 0.09 s as a flicker, returns to full
    /// until 0.16 s, then falls linearly to 0 at 0.3 s; at 0.23 s it is 1 - 0.07/0.14 = 0.5.
    /// </summary>
    float Strike(out int pass)
    { pass = age >= 0.06f ? 1 : 0; if (age < 0.06f) return 1;
        if (age < 0.09f) return 0.15f;
        if (age < RingSeconds) return 1;
        return 1 - Mathf.Clamp01((age - RingSeconds) / (LifeSeconds - RingSeconds)); }
    void LateUpdate()
    {
        if (Time.timeScale == 0) return;
        if (age < 0)
        {
            wait += Time.deltaTime;
            if (!random && !UltCast.Reached(anim, sequence, release, wait, MaxWait)) return;
            age = 0; StruckAtClipTime = anim ? anim.ClipTime : 0;
        }
        else age += Time.deltaTime;
        if (target) last = target.transform.position;
        Draw();
        if (age >= Life) Finish();
    }
    void Draw()
    {
        var cam = UltFx.View;
        var side = cam ? cam.transform.right : Vector3.right;
        UltFx.Facing(out var right, out var up);
        var f = age < LifeSeconds ? Strike(out int pass) : 0;
        // pass switches at 0.075 s, which changes the jitter phases so the bolt jumps to a new
        // shape once during the flash.
        pass = age >= 0.075f ? 1 : 0;
        var height = target ? target.visualHeight : 0.8f;
        var ground = last + Vector3.up * (height * 0.7f);
        // The bolt starts 6.5 above a random strike or 4.5 above a ring strike, offset sideways by
        // seed-based sine and cosine terms.
        var sky = last + new Vector3(Mathf.Sin(seed * 3) * 0.6f, random ? 6.5f : 4.5f, Mathf.Cos(seed * 5) * 0.4f);
        float thickness = random ? 1.8f : 1;
        for (int i = 0; i < Pairs; i++)
        {
            float k = i / (Pairs - 1f);
            var p = Vector3.Lerp(sky, ground, k);
            // The end points stay fixed; inner points jitter, with the sideways swing shrinking
            // toward the ground by the factor (1 - k*0.5).
            if (i > 0 && i < Pairs - 1)
                p += new Vector3(Mathf.Sin(seed * 13.1f + i * 7.7f + pass * 3.3f) * 0.24f * (1 - k * 0.5f),
                    0, Mathf.Cos(seed * 7.3f + i * 5.1f + pass * 2.1f) * 0.15f);
            // The glow half-width tapers from 0.1 to 0.06 times thickness toward the ground; the
            // core stays 0.025 times thickness.
            var a = 0.1f * thickness * (1 - 0.4f * k);
            var b = 0.025f * thickness;
            glow.Pair(i, p - side * a, p + side * a, UltFx.A(tint, (random ? 0.7f : 0.5f) * f));
            core.Pair(i, p - side * b, p + side * b, UltFx.A(Color.Lerp(tint, Color.white, random ? 0.85f : 0.6f), f));
        }
        glow.Apply(); core.Apply();
        var centre = last + Vector3.up * 0.05f;
        if (radius > 0f)
        {
            var g = age / RingSeconds;
            var fade = 1 - Mathf.Clamp01((age - RingSeconds) / RingFade);
            // The ring expands from 0.12 toward radius with easing over RingSeconds, and fades
            // from 1 to 0 between 0.16 s and 0.36 s.
            var r = Mathf.Lerp(0.12f, radius, UltDraw.EaseOut(g));
            RingShown = r;
            // The ring width shrinks from 0.105 to 0.07 as it fades; raising the sine to the sixth
            // power narrows the white flecks into sharp bands.
            if (fade > 0) ring.Ring(centre, r, 0.07f * (1 + 0.5f * fade), RingPairs,
                u => UltFx.A(Color.Lerp(tint, Color.white,
                    0.08f + 0.4f * Mathf.Pow(Mathf.Abs(Mathf.Sin(u * Mathf.PI * 9 + seed)), 6)), fade * 0.95f));
            else ring.Ring(centre, 0, 0, RingPairs, _ => Color.clear);
            for (int d = 0; d < 8; d++)
            {
                // Eight sparks sit 45 degrees apart from a seed-based start angle on the ring
                // edge, hopping up to 0.16 high while the ring grows.
                float a = seed + d * (Mathf.PI * 2f / 8);
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var p = centre + dir * r + Vector3.up * (0.04f + 0.12f * Mathf.Sin(Mathf.Clamp01(g) * Mathf.PI));
                if (fade > 0) quads.Quad(d, p, (dir + Vector3.up * 0.6f).normalized * 0.07f, new Vector3(-dir.z, 0, dir.x) * 0.02f,
                    UltFx.A(Color.Lerp(tint, Color.white, 0.5f), fade));
                else quads.Hide(d);
            }
        }
        else
        {
            ring.Ring(centre, 0, 0, RingPairs, _ => Color.clear);
            for (int d = 0; d < 8; d++) quads.Hide(d);
        }
        ring.Apply();
        // Wide flat cross at the impact.
        var flash = age / 0.22f;
        // The cross doubles in size over 0.22 s while its alpha drops from 0.7 to 0.
        if (flash < 1) quads.Quad(8, centre + Vector3.up * 0.01f, new Vector3(0.35f * thickness, 0, 0) * (1 + flash),
            new Vector3(0, 0, 0.35f * thickness) * (1 + flash), UltFx.A(tint, (1 - flash) * 0.7f));
        else quads.Hide(8);
        // One flat spark at the contact.
        var sparkFlash = age / FlashSeconds;
        // The contact spark appears only for random strikes; its size is clamped to 0.35 to 0.7,
        // grows by 40%, and its alpha falls with the square of remaining time.
        if (random && sparkFlash < 1)
        {
            var at = ShotDraw.Front(last + Vector3.up * height * 0.5f, 0.4f);
            float size = Mathf.Clamp(height * 0.6f, 0.35f, 0.7f) * (1 + 0.4f * sparkFlash);
            quads.Quad(9, at, right * size, up * size,
                UltFx.A(Color.Lerp(Color.white, tint, 0.15f + 0.5f * sparkFlash), (1 - sparkFlash) * (1 - sparkFlash)));
        }
        else quads.Hide(9);
        quads.Apply();
    }
    /// <summary>
    /// Resetting age to -1 and dropping references readies the instance for the next Begin before
    /// it goes back to the pool.
    /// </summary>
    void Finish() { Clear(); (target, anim, age) = (null, null, -1);
        ShotPool<GarrBoltVisual>.Give(this); }
    /// <summary>
    /// Releases the mesh resources of any parts that were built.
    /// </summary>
    void OnDestroy() { glow?.Release(); core?.Release(); ring?.Release(); quads?.Release(); }
}
}
