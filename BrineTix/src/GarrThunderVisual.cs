/*
 * Plays one lightning strike per struck actor. Begin makes a Bolt for each live actor, with its
 * own glow, core and ring strips, plus one shared spark buffer holding SparkPer quads per bolt.
 * Each bolt's strike time comes from ThunderRoll.Offset, and k shortens the flash timings when the
 * crowd is large. LateUpdate advances age, which stays frozen while the game is paused. It tracks
 * each actor, grows the bolt downward, then holds and fades it, and runs the ring and sparks from
 * the strike moment. The object destroys itself at Lifetime, and OnDestroy releases every mesh.
 */
using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix {
/// <summary>Garr's thunder: one bolt per struck target at its own size, each striking at the engine's roll offset for it,
/// then leaving a short afterglow, a small ground ring and a few sparks.</summary>
public sealed class GarrThunderVisual : MonoBehaviour {
    /// <summary>
    /// last keeps the actor's latest position so a bolt can finish after its actor is gone; skipped
    /// marks a bolt dropped because its actor vanished before it lit.
    /// </summary>
    sealed class Bolt {
        public ActorView actor; public Vector3 last;
        public FxMesh glow, core, ring; public float seed, at;
        public bool on, done, skipped; public int strikes;
    }
    public int Bolts => bolts.Count;
    public float Age => age;
    public float Lifetime { get; private set; }
    public int Visible { get; private set; }
    public int MaxVisible { get; private set; }
    public float StrikeAt(int b) => bolts[b].at;
    public int StrikesOf(int b) => bolts[b].strikes;
    public bool Skipped(int b) => bolts[b].skipped;
    /// <summary>
    /// Counts every bolt whose strike time has passed, including skipped ones.
    /// </summary>
    public int Struck { get { int n = 0; foreach (var x in bolts) if (age >= x.at) n++; return n; } }
    /// <summary>
    /// An actor with no bolt reports true.
    /// </summary>
    public bool HasStruck(ActorView a) { foreach (var x in bolts) if (x.actor == a) return age >= x.at; return true; }
    const int Pairs = 13, RingPairs = 25;
    public static GarrThunderVisual Begin(IEnumerable<(ActorView struck, int seed, int member)> strikes, Color tint) {
        var v = UltFx.Object("Garr thunder").AddComponent<GarrThunderVisual>();
        v.tint = tint;
        // Null actors are dropped here, so they get no bolt and no spark slots; crowd is the
        // largest member index among the rest.
        int crowd = 0; foreach (var (actor, seed, member) in strikes) if (actor) { crowd = Mathf.Max(crowd, member); var g = UltFx.Object("Bolt", v.transform);
            // Random.value is added, so two bolts with equal seeds still get different jitter.
            v.bolts.Add(new Bolt { actor = actor, last = actor.transform.position, seed = seed * 1.618f + Random.value,
                at = ThunderRoll.Offset(seed, member), glow = FxMesh.Strip(UltFx.Object("Bolt glow", g.transform), Pairs), core = FxMesh.Strip(UltFx.Object("Bolt core", g.transform), Pairs), ring = FxMesh.Strip(UltFx.Object("Strike ring", g.transform), RingPairs) }); }
        // If StepFor returns 0.03, then 0.03 / 0.045 ≈ 0.67, and the flash timings shrink to two
        // thirds. The clamp keeps k within 0.6 to 1.
        v.k = crowd > 1 ? Mathf.Clamp(ThunderRoll.StepFor(crowd) / 0.045f, 0.6f, 1f) : 1f;
        v.sparks = FxMesh.Quads(UltFx.Object("Strike sparks", v.transform), Mathf.Max(1, v.bolts.Count * SparkPer), shape: 1);
        float last = 0.08f; foreach (var x in v.bolts) last = Mathf.Max(last, x.at);
        // For a last strike at 0.5 with k = 1: 0.5 + max(0.16, 0.3) + 0.02 = 0.82 s.
        v.Lifetime = last + Mathf.Max(0.16f * v.k, Mathf.Max(SparkSeconds, RingSeconds)) + 0.02f;
        return v;
    }
    const int SparkPer = 4;
    public const float Appear = 0.03f, Hold = 0.06f, Fade = 0.1f, SparkSeconds = 0.28f, RingSeconds = 0.3f;
    FxMesh sparks;
    Color tint;
    float k = 1f, age;
    readonly List<Bolt> bolts = new();
    static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    Vector3 Point(Bolt b, int j, Vector3 top, Vector3 bottom) {
        // j runs from 0 to 12, giving the 13 strip pairs. The endpoints stay fixed, and interior
        // points sway, with the sideways sway shrinking toward the bottom.
        float t = j / 12f; var p = Vector3.Lerp(top, bottom, t);
        if (j > 0 && j < 12) p += new Vector3(Mathf.Sin(b.seed * 13.1f + j * 7.7f) * 0.26f * (1 - t * 0.5f), 0, Mathf.Cos(b.seed * 7.3f + j * 5.1f) * 0.16f);
        return p;
    }
    void LateUpdate() {
        if (Time.timeScale == 0f) return;
        age += Time.deltaTime; if (age >= Lifetime) { Destroy(gameObject); return; }
        UltFx.Facing(out var side, out var up);
        float appear = Appear * k, hold = Hold * k, fade = Fade * k;
        var core = Color.Lerp(tint, Color.white, 0.25f);
        int lit = 0;
        for (int i = 0; i < bolts.Count; i++) {
            var b = bolts[i]; if (b.done) continue;
            // e counts from when the bolt starts growing, appear seconds before the strike; after
            // counts from the strike itself.
            float e = age - (b.at - appear), after = age - b.at;
            // Only a bolt whose actor vanished before it lit is skipped; a bolt already lit keeps
            // playing at last.
            if (!b.actor && !b.on && after < 0f) { b.done = b.skipped = true; continue; }
            if (b.actor) b.last = b.actor.transform.position;
            if (e < 0f) continue;
            float height = b.actor ? b.actor.visualHeight : 0.8f;
            var bottom = b.last + Vector3.up * height * 0.7f;
            var top = b.last + new Vector3(Mathf.Sin(b.seed * 3f) * 0.8f, 6.5f, Mathf.Cos(b.seed * 5f) * 0.5f);
            // With k = 1, the bolt stays drawn for 0.03 + 0.06 + 0.1 = 0.19 s.
            if (e < appear + hold + fade) {
                if (!b.on) { b.on = true; b.strikes++; } lit++;
                float a = 1f - Smooth((e - appear - hold) / fade);
                // reach sweeps from 0 to 12 during appear. fl is capped at 11 so fl + 1 is still a
                // valid point, and points past reach collapse onto front, the growing tip.
                float reach = Mathf.Clamp01(e / appear) * 12f; int fl = Mathf.Min(Mathf.FloorToInt(reach), 11);
                var front = Vector3.Lerp(Point(b, fl, top, bottom), Point(b, fl + 1, top, bottom), reach - fl);
                for (int j = 0; j < Pairs; j++) {
                    float t = j / 12f; var p = j <= reach ? Point(b, j, top, bottom) : front;
                    float gw = 0.08f * (1f - 0.4f * t), cw = 0.022f;
                    b.glow.Pair(j, p - side * gw, p + side * gw, UltFx.A(tint, 0.26f * a));
                    b.core.Pair(j, p - side * cw, p + side * cw, UltFx.A(core, 0.8f * a));
                }
                b.glow.Apply(); b.core.Apply();
            } else if (b.on) { b.on = false; for (int j = 0; j < Pairs; j++) { b.glow.Pair(j, bottom, bottom, Color.clear); b.core.Pair(j, bottom, bottom, Color.clear); } b.glow.Apply(); b.core.Apply(); }
            if (after >= 0f && after < RingSeconds) {
                float q = after / RingSeconds;
                b.ring.Ring(UltDraw.Ground(b.last, b.last.y + 0.05f), 0.16f + 0.4f * UltDraw.EaseOut(q), 0.07f, RingPairs, u => UltFx.A(tint, (1f - q) * 0.55f));
                b.ring.Apply();
            }
            for (int s = 0; s < SparkPer; s++) {
                int slot = i * SparkPer + s;
                if (after >= 0f && after < SparkSeconds) {
                    float q = after / SparkSeconds, phase = b.seed * 2.3f + s * Mathf.PI * 2f / SparkPer;
                    // Sparks spread outward at 1.2 units per second while rising on a parabola.
                    var at = b.last + Vector3.up * height * 0.45f + new Vector3(Mathf.Cos(phase), 0f, Mathf.Sin(phase)) * (1.2f * after) + Vector3.up * (1.6f * after - 4.5f * after * after);
                    float size = 0.05f * (1f - 0.5f * q);
                    sparks.Quad(slot, at, side * size, up * size, UltFx.A(core, (1f - q) * 0.85f));
                } else if (after >= SparkSeconds) sparks.Hide(slot);
            }
            // The ring is cleared once, and done bolts are skipped thereafter.
            if (after >= Mathf.Max(SparkSeconds, RingSeconds) && !b.on) { b.ring.Ring(b.last, 0.1f, 0.01f, RingPairs, u => Color.clear); b.ring.Apply(); b.done = true; }
        }
        sparks.Apply();
        Visible = lit; MaxVisible = Mathf.Max(MaxVisible, lit);
    }
    void OnDestroy() { sparks?.Release(); foreach (var x in bolts) { x.glow?.Release(); x.core?.Release(); x.ring?.Release(); } }
}}
