/*
 * Draws a guardian's seal effects: a dark ground disc, a sigil ring with orbiting glyphs, glowing
 * eyes at the head, a wavy thread from the owner, and bone dust when it is dismissed. Attach adds
 * the component to the guardian, places a separate effects root where the guardian stands, and
 * builds one FxMesh per effect under it. Each LateUpdate advances the timers, sinks or raises the
 * body through Place, rebuilds every mesh and applies it. Dismiss starts the dissolve timer; once
 * it passes DissolveSeconds the guardian's object is destroyed and OnDestroy releases the meshes
 * and the root.
 */
using UnityEngine;

namespace BrineTix {
/// <summary>
/// Azar's guardian seal. A dark disc lies on the ground, its sigil ring and
/// glyphs wheel round it, and a fresh guardian rises out of it.
///   Rise. RiseSeconds; the body climbs out of the disc while the sigil ring
///         flares. Fresh guardians only.
///   Rest. Glowing eyes; a thread runs from the owner to the guardian.
///   Unbind. The body sinks back, the thread fades, and the disc breaks into
///         bone dust; the guardian is destroyed after DissolveSeconds.
/// A passive guardian has no owner and so no thread.
/// </summary>
public sealed class AzarGuardianView : MonoBehaviour {
    public const float SigilSeconds = 0.75f;
    public const float RiseSeconds = 0.30f;
    public const float DissolveSeconds = 0.45f;
    public const float ThreadIn = 0.20f;
    static public readonly Color DustColor = new Color(0.50f, 0.47f, 0.42f);
    const int ThreadPairs = 17, Dust = 10, GlyphCount = 5;
    ActorView guardian, owner;
    Color tint;
    Transform head, headEnd;
    Vector3 bodyRest, spot;
    /// <summary>
    /// dissolve stays at -1 until Dismiss is called, then counts seconds from 0; thread is the
    /// thread's alpha, from 0 to 1.
    /// </summary>
    float age, clock, dissolve = -1f, thread;
    bool fresh, passive;
    GameObject root;
    FxMesh murk, sigil, glyphs, eyes, link, dust;

    public Color Tint => tint;
    public bool Passive => passive;
    public float Sink { get; private set; }
    public float EyeLevel { get; private set; }
    public float Age => age;
    public bool Rising => fresh && age < RiseSeconds;
    public bool Dissolving => dissolve >= 0f;
    public float DissolveAge => dissolve;
    public float ThreadAlpha => thread;
    public ActorView Owner => owner;

    static public AzarGuardianView Attach(ActorView guardian, ActorView owner,
            Color tint, bool fresh, bool passive = false) {
        var view = guardian.gameObject.AddComponent<AzarGuardianView>();
        view.guardian = guardian;
        // A passive guardian keeps no owner, so every thread branch below skips it.
        view.owner = passive ? null : owner;
        view.tint = tint;
        view.fresh = fresh;
        view.passive = passive;
        view.bodyRest = guardian.body.localPosition;
        foreach (var node in guardian.body.GetComponentsInChildren<Transform>())
            if (node.name == "Head") view.head = node;
            else if (node.name == "Head_end") view.headEnd = node;
        view.spot = guardian.transform.position;
        view.root = UltFx.Object("Guardian of oblivion", null);
        // The seal stays where the guardian stood, so it never has to follow a
        // guardian that may already have been destroyed when the seal dissolves.
        view.root.transform.position = view.spot;
        view.murk = FxMesh.Quads(UltFx.Object("Sigil murk", view.root.transform), 1, 1.00f).Over();
        view.sigil = FxMesh.Strip(UltFx.Object("Sigil ring", view.root.transform), 49, 10.0f);
        view.glyphs = FxMesh.Quads(UltFx.Object("Sigil glyphs", view.root.transform), GlyphCount, 9.0f);
        view.eyes = FxMesh.Quads(UltFx.Object("Guardian eyes", view.root.transform), 4, 1.00f);
        view.link = FxMesh.Strip(UltFx.Object("Ghost thread", view.root.transform), ThreadPairs, 3f);
        view.dust = FxMesh.Quads(UltFx.Object("Bone dust", view.root.transform), Dust, 11f).Over();
        // A fresh guardian starts fully sunk so its first frame does not show the body at rest.
        // Any other guardian starts past RiseSeconds, so it never counts as rising.
        if (fresh) view.Place(1f); else view.age = SigilSeconds;
        return view;
    }

    /// <summary>
    /// Only the first call starts the timer and hides the health bar; later calls leave the running
    /// dissolve alone. It always returns true.
    /// </summary>
    public bool Dismiss() {
        if (dissolve < 0f) {
            dissolve = 0f;
            if (guardian && guardian.health) guardian.health.gameObject.SetActive(false);
        }
        return true;
    }

    /// <summary>
    /// A sink of 1 lowers the body 1.05 times its visual height, fully below the disc; 0 restores
    /// the rest position.
    /// </summary>
    void Place(float sink) {
        Sink = sink;
        if (guardian && guardian.body)
            guardian.body.localPosition = bodyRest
                    - Vector3.up * guardian.visualHeight * 1.05f * sink;
    }

    void LateUpdate() {
        // Nothing advances while the game is paused or once the guardian is gone.
        if (!guardian || Time.timeScale == 0f) return;
        float dt = Time.deltaTime;
        age += dt; clock += dt;
        if (dissolve >= 0f) dissolve += dt;
        if (dissolve >= DissolveSeconds) {
            // This component lives on the guardian's object, so this destroys it too and runs
            // OnDestroy.
            Destroy(guardian.gameObject);
            return;
        }
        if (dissolve >= 0f) {
            float p = dissolve / DissolveSeconds;
            // The larger sink wins, so a guardian dismissed mid-rise never pops up. With p = 0.5
            // the dissolve sink is 0.25 × 0.9 = 0.225.
            Place(Mathf.Max(fresh && age < RiseSeconds ? 1f - UltDraw.EaseOut(age / RiseSeconds) : 0f,
                    p * p * 0.9f));
        } else if (fresh && age < RiseSeconds)
            Place(1f - UltDraw.EaseOut(age / RiseSeconds));
        else if (Sink != 0f) Place(0f);

        UltFx.Facing(out var right, out var up);
        // For a fresh guardian the seal fades in over 0.08 s, holds until RiseSeconds, then fades
        // over DissolveSeconds. At age 0.5, (0.5 − 0.3) / 0.45 ≈ 0.44, so k ≈ 0.56.
        float k = fresh ? Mathf.Clamp01(age / 0.08f) * (1f - Mathf.Clamp01((age - RiseSeconds) / DissolveSeconds)) : 0f;
        // During the dissolve the seal flares again, peaking at 0.55 halfway through.
        if (dissolve >= 0f) k = Mathf.Max(k, 0.55f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(dissolve / DissolveSeconds)));
        bool playVisual = passive ? BattlePreferences.AttackEffects : BattlePreferences.UltimateEffects;
        if (!playVisual) k = 0f;
        // Brightens the ring at birth: 1.7 at age 0 and about 1.26 at age 0.1.
        float boost = 1f + 0.7f * Mathf.Exp(-age * 10f);

        if (k > 0f) {
            // The dark disc the body sinks into.
            murk.Quad(0, spot + Vector3.up * 0.045f, new Vector3(0.62f, 0, 0),
                    new Vector3(0, 0, 0.62f), UltFx.A(passive
                    ? new Color(0.16f, 0.09f, 0.02f) : new Color(0.05f, 0.01f, 0.08f),
                    (passive ? 0.7f : 0.95f) * k));
            sigil.Ring(spot + Vector3.up * 0.055f, 0.3f, 0.09f, 49, u =>
                    UltFx.A(Color.Lerp(tint, Color.white, 0.10f * boost), k * Mathf.Min(1f, 0.65f * boost)),
                    -clock * 0.9f);
            for (var i = 0; i < GlyphCount; i++) {
                // The glyphs sit 72° apart and orbit with the clock.
                float a = clock * 0.9f + i * Mathf.PI * 2f / GlyphCount;
                var p = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var t = new Vector3(-p.z, 0, p.x);
                glyphs.Quad(i, spot + Vector3.up * 0.06f + p * 0.18f, t * 0.08f, p * 0.03f,
                        UltFx.A(tint, 0.85f * k));
            }
        } else {
            murk.Hide(0);
            // The ring is cleared with zero radius and clear colours rather than hidden.
            sigil.Ring(spot, 0, 0, 49, u => Color.clear, 0);
            for (var i = 0; i < GlyphCount; i++) glyphs.Hide(i);
        }
        murk.Apply(); sigil.Apply(); glyphs.Apply();

        // A fresh guardian's eyes open between ages 0.15 and 0.33; a dismissed guardian's eyes
        // close within 0.18 s.
        float eyeAge = fresh ? Mathf.Clamp01((age - 0.15f) / 0.18f) : 1f;
        EyeLevel = eyeAge * (dissolve >= 0f ? 1f - Mathf.Clamp01(dissolve / 0.18f) : 1f);
        if (head && EyeLevel > 0f && playVisual) {
            var Head = headEnd ? headEnd.position : head.position + Vector3.up * 0.1f;
            // Eye size and spacing scale with the head's length, at least 0.04.
            float span = Mathf.Max(0.04f, (Head - head.position).magnitude);
            Vector3 forward = guardian.transform.forward, r = guardian.transform.right;
            // The eyes sit 42% of the way up the head and ahead of it; quads 0 and 1 are the wide
            // glows, and 2 and 3 are the bright cores.
            Vector3 mid = Vector3.Lerp(head.position, Head, 0.42f) + forward * span * 0.62f;
            float flicker = 0.85f + 0.15f * Mathf.Sin(clock * 11.0f) * Mathf.Sin(clock * 4.1f);
            for (var side = 0; side < 2; side++) {
                var c = mid + r * span * (side == 0 ? -0.30f : 0.30f);
                eyes.Quad(side, c, right * span * 0.34f, up * span * 0.34f, UltFx.A(tint, EyeLevel * flicker));
                eyes.Quad(side + 2, c, right * span * 0.12f, up * span * 0.12f,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.6f), EyeLevel));
            }
        } else
            for (var i = 0; i < 4; i++) eyes.Hide(i);
        eyes.Apply();

        // The thread eases in or out over 0.2 s. For a fresh guardian it waits until just after
        // ThreadIn.
        if (owner && dissolve < 0f && playVisual && !(fresh && age < ThreadIn + 0.01f))
            thread = Mathf.MoveTowards(thread, 1f, dt / 0.2f);
        else thread = Mathf.MoveTowards(thread, 0f, dt / 0.2f);
        if (!playVisual) thread = 0f;
        if (owner && thread > 0f) {
            var from = owner.transform.position + Vector3.up * owner.visualHeight * 0.60f;
            // The end point drops with the body: at Sink 1 it lies 0.28 of the height below the
            // guardian's origin.
            var to = guardian.transform.position + Vector3.up * guardian.visualHeight * (0.62f - 0.90f * Sink);
            var viewer = UltFx.View;
            var viewPlane = viewer ? viewer.transform.forward : Vector3.forward;
            // The thread's width runs across both the thread and the view direction, so it faces
            // the camera. It falls back to up when they are parallel.
            var bow = Vector3.Cross(to - from, viewPlane);
            bow = bow.sqrMagnitude < 1e-6f ? Vector3.up : bow.normalized;
            for (var i = 0; i < ThreadPairs; i++) {
                // u runs from 0 to 1 across the 17 pairs. The sag and wiggle are zero at both
                // ends, and the alpha rises from 0.25 at each end to full by u = 0.125.
                float u = i / (ThreadPairs - 1f);
                var centre = Vector3.Lerp(from, to, u)
                        - Vector3.up * 0.18f * Mathf.Sin(Mathf.PI * u)
                        + bow * 0.05f * Mathf.Sin(u * Mathf.PI * 3f + clock * 2.6f) * Mathf.Sin(Mathf.PI * u);
                float half = 0.032f + 0.012f * Mathf.Sin(u * Mathf.PI * 5f - clock * 3f);
                float fade = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 6f + 0.25f);
                link.Pair(i, centre - bow * half, centre + bow * half,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.20f), 0.75f * thread * fade));
            }
            link.Phase(clock * 1.4f);
        } else link.Ring(spot, 0, 0, ThreadPairs, u => Color.clear, 0);
        link.Apply();

        if (dissolve >= 0f && playVisual) {
            float p = dissolve / DissolveSeconds;
            // The dust follows the guardian's current position, not the seal's spot.
            Vector3 ground = guardian.transform.position;
            float height = guardian.visualHeight;
            for (var i = 0; i < Dust; i++) {
                float angle = i * Mathf.PI * 2f / Dust + 0.4f * Mathf.Sin(i * 2.7f);
                var outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // (i·7) % 5 cycles 0, 2, 4, 1, 3, so the starting heights spread from 0.15 to 0.75
                // of the body height.
                float rest = height * (0.15f + 0.60f * ((i * 7) % 5) / 4f);
                // The motes spread outward to 0.5 and fall, held at least 0.04 above the ground.
                var position = ground + outward * (0.08f + 0.42f * UltDraw.EaseOut(p))
                        + Vector3.up * Mathf.Max(0.04f, rest * (1f - p) - 0.10f * p * p);
                // Sizes vary by index and grow to 2.3 times by the end.
                float size = (0.10f + 0.08f * ((i * 3) % 4) / 3f) * (1f + 1.3f * p);
                dust.Quad(i, position, right * size, up * size,
                        UltFx.A(Color.Lerp(DustColor, tint * 0.6f, 0.15f), (1f - p * p) *
                        Mathf.Clamp01(dissolve / 0.05f)));
            }
            dust.Phase(dissolve * 3f);
        } else for (var i = 0; i < Dust; i++) dust.Hide(i);
        dust.Apply();
    }

    void OnDestroy() {
        murk?.Release(); sigil?.Release(); glyphs?.Release(); eyes?.Release();
        link?.Release(); dust?.Release();
        // The root is not parented to the guardian, so it must be destroyed here.
        if (root) Destroy(root);
    }
}
}
