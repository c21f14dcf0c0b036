using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
/// <summary>
/// Async minion attack: the minion starts the swing, turns to its target and keeps the animation
/// going; only when ReleaseFraction of the swing has passed (at most MaxRelease seconds) does it
/// shoot. A new strike while one is still pending fires the pending one first.
/// </summary>
public sealed class MinionStrikeView : MonoBehaviour
{
    /// <summary>
    /// About two fifths into the swing is the release. With the 0.2 s cap below, a 1 s swing
    /// releases after 0.2 s and a 0.3 s swing after 0.12 s.
    /// </summary>
    public const float ReleaseFraction = 0.4f;
    public const float MaxRelease = 0.2f;

    public int owner, minion;
    public float interval = 1f;

    ActorView actor;
    AzarGuardianView guardian;
    Transform parent;
    Quaternion? face;
    bool pending;
    float release;
    Vector3 to;
    Color color;

    /// <summary>Number of strikes started.</summary>
    public int Strikes { get; private set; }
    public bool LastSwung { get; private set; }
    /// <summary>Where the most recent bolt left from.</summary>
    public Vector3 LastFrom { get; private set; }
    /// <summary>The most recent bolt, so a test can follow its flight to the landing.</summary>
    public MagicEffect LastBolt { get; private set; }
    public ActorView Actor => actor;

    /// <summary>Is this guardian dissolving?</summary>
    public bool Dissolving => guardian && guardian.Dissolving;

    /// <summary>
    /// Each call adds a new component to the actor. The parent is optional; without it bolts stay
    /// at the scene root.
    /// </summary>
    public static MinionStrikeView On(ActorView a, int owner, int minion, float interval,
        Transform parent)
    {
        var m = a.gameObject.AddComponent<MinionStrikeView>();
        m.actor = a;
        m.owner = owner;
        m.minion = minion;
        m.interval = interval;
        m.parent = parent;
        return m;
    }

    public void Strike(Vector3 target, Color tint)
    {
        if (!actor) return;
        if (!guardian) guardian = GetComponent<AzarGuardianView>();
        // The pending bolt must fire before to and color are overwritten, so it still flies to the
        // earlier target with its own tint.
        if (pending) Fire();                 // slow target — the earlier swing still pays off
        to = target;
        color = tint;
        Strikes++;

        Vector3 d = to - transform.position; d.y = 0;
        // a dissolving guardian does not turn to face its target
        if (!Dissolving && d.sqrMagnitude > 0.0001f) face = Quaternion.LookRotation(d);

        // the visual swing, skipped entirely while dissolving
        float swung = Dissolving ? 0f : actor.Swing(interval);
        LastSwung = swung > 0;
        // Example: swung 1 s gives min(0.4, 0.2) = 0.2 s; swung 0.25 s gives 0.1 s.
        release = Mathf.Min(swung * ReleaseFraction, MaxRelease);   // a slow swing still releases early
        pending = true;
        // A zero swing, while dissolving or without a clip, fires in this same call, so pending
        // never waits on a zero countdown.
        if (release <= 0) Fire();            // model has no clip
    }

    /// <summary>The staff tip — where the bolt left from.</summary>
    Vector3 Origin()
    {
        Vector3 fwd = (face ?? transform.rotation) * Vector3.forward;
        // At Sink 0 the tip is at 0.55 of visualHeight. At Sink 0.5 it drops to 0.025 of it. It
        // sits 0.12 units ahead along the facing.
        return transform.position
            + Vector3.up * actor.visualHeight * (0.55f - 1.05f *
                (guardian ? guardian.Sink : 0))       // sagging into the net lowers the staff
            + fwd * 0.12f;
    }

    void Fire()
    {
        pending = false;
        // pending is cleared first, so a dead actor is not retried every frame.
        if (!actor) return;                  // killed between swing start and release
        var bolt = new GameObject("Magic • minion").AddComponent<MagicEffect>();
        if (parent) bolt.transform.SetParent(parent, true);
        Vector3 from = Origin();
        bolt.Init(from, to, color, "minion", default);
        LastFrom = from;
        LastBolt = bolt;
    }

    // Turn towards the target and count down the release wait. Playback time (0 = paused), so a
    // paused battle freezes it too.
    void Update()
    {
        if (Time.timeScale == 0) return;
        if (face != null)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, face.Value,
                Time.deltaTime * 900f);
            // Within half a degree the turn ends, and Origin uses the real rotation again.
            if (Quaternion.Angle(transform.rotation, face.Value) < 0.5f) face = null;
        }
        if (pending)
        {
            release -= Time.deltaTime;
            if (release <= 0) Fire();
        }
    }
}
}
