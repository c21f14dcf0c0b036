/*
 * Draws six claw trails, three per hand, that follow a hero's hands during an attack and emit only
 * inside fixed animation-frame windows. Start builds the trails as children. LateUpdate reads clip
 * time, attack sequence, attacking state and playback speed from animationVisual, places each
 * trail from its hand and the parent ActorView's axes, and switches emission on and off. Tint
 * shifts both the trail colour and the impact colour, and Hit spawns a FangClawImpact mark and
 * counts it.
 */
using UnityEngine;

namespace BrineTix
{
/// <summary>
/// Order 100 makes LateUpdate run after scripts with a lower execution order, including default
/// ones, so hand positions are final when they are read.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class FangClawVisual : MonoBehaviour
{
    public HeroAnimationVisual animationVisual;
    public Transform leftHand, rightHand;
    public Material clawMaterial;

    static readonly Color Silver = new(.66f, .75f, .78f, .65f);
    TrailRenderer[] trails;
    int sequence = -1;
    readonly Vector3[] previousPositions = new Vector3[6];
    float previousFrame;
    public int ImpactCount { get; private set; }
    Color tintColor; float tintAmount;

    public void Tint(Color color, float amount) { tintColor = color; tintAmount = Mathf.Clamp01(amount); }

    /// <summary>
    /// The tint colour's alpha is forced to 0.85 before blending; a tintAmount of 0 keeps plain
    /// silver.
    /// </summary>
    Color TrailColor => tintAmount > 0 ? Color.Lerp(Silver, new Color(tintColor.r, tintColor.g, tintColor.b, 0.85f), tintAmount) : Silver;

    public int EmittingCount
    {
        get { int n = 0; if (trails != null) foreach (var t in trails) if (t && t.emitting) n++; return n; }
    }

    void Start()
    {
        trails = new TrailRenderer[6]; // three per hand
        for (int t = 0; t < 6; t++)
        {
            var trail = new GameObject("Claw trail " + t).AddComponent<TrailRenderer>();
            trail.transform.SetParent(transform, false);
            trails[t] = trail;
            trail.sharedMaterial = clawMaterial;
            trail.time = 0.14f;
            trail.minVertexDistance = 0.012f;
            trail.startWidth = 0.024f;
            trail.endWidth = 0.003f;
            trail.startColor = Silver;
            trail.endColor = new Color(Silver.r, Silver.g, Silver.b, 0);
            trail.numCapVertices = 2;
            trail.alignment = LineAlignment.View;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = false;
        }
    }

    void LateUpdate()
    {
        if (trails == null || !animationVisual || Time.timeScale == 0) return;
        // Clip time is converted to frames at 24 per second, and the frame windows below are
        // expressed in those frames.
        float frame = animationVisual.ClipTime * 24f;
        ActorView actor = GetComponentInParent<ActorView>();
        if (!actor) return;
        // A changed AttackSequence means a new attack, so previousFrame resets to 0 and the window
        // test can pass again.
        bool restart = sequence != animationVisual.AttackSequence;
        if (restart) { sequence = animationVisual.AttackSequence; previousFrame = 0; }

        for (int t = 0; t < 6; t++)
        {
            // Each claw keeps its own row: three trails per hand, side by side.
            bool left = t < 3;
            int lastHand = left ? 18 : 33;
            Transform hand = left ? leftHand : rightHand;
            TrailRenderer trail = trails[t];
            float rakeEntry = left ? 14 : 29;
            // The left hand emits from frame 14 and the right from frame 29; because the test uses
            // previousFrame, emission lasts one frame past 18 or 33. For example, frame 19
            // following frame 18 still emits.
            bool entering = animationVisual.IsAttacking && hand && frame >= rakeEntry && previousFrame <= lastHand;
            var sideAxis = left ? actor.transform.up : actor.transform.right;
            // Trails sit 0.06 ahead of the hand and are spread along the side axis (up for the
            // left hand, right for the right hand) by -0.045, 0 and 0.045 for t%3 = 0, 1 and 2.
            if (hand) trail.transform.position = hand.position + actor.transform.forward * 0.06f + sideAxis * ((t % 3 - 1) * 0.045f);
            if (restart) { trail.Clear(); trail.emitting = false; }
            // Faster playback shortens the trail. Speed 2 gives 0.07 s; speeds at or below 1 keep
            // 0.14 s; above about 2.33 the 0.06 s floor applies.
            trail.time = Mathf.Clamp(0.14f / Mathf.Max(1f, animationVisual.PlaybackSpeed), 0.06f, 0.14f);
            var c = TrailColor; trail.startColor = c; trail.endColor = new Color(c.r, c.g, c.b, 0);
            if (entering && !trail.emitting)
            {
                // Start the fresh trail from the tip's position on the previous frame.
                trail.Clear();
                // Seeding from the tip's position on the previous frame makes the first segment
                // cover the movement between frames.
                trail.AddPosition(previousPositions[t]);
                trail.AddPosition(trail.transform.position);
            }
            trail.emitting = entering;
            previousPositions[t] = trail.transform.position;
            // Any trail left over once the attack ends is wiped.
            if (!animationVisual.IsAttacking) trail.Clear();
        }
        previousFrame = frame;
    }

    public void Hit(Vector3 point)
    {
        if (!clawMaterial || !isActiveAndEnabled) return;
        var owner = GetComponentInParent<ActorView>();
        Vector3 forward = owner ? owner.transform.forward : transform.forward;
        // When no tint is active, null lets FangClawImpact use its own silver.
        Color? tint = tintAmount > 0 ? TrailColor : null;
        FangClawImpact.Create(point, forward, clawMaterial, tint);
        ImpactCount++;
    }

    void OnDisable()
    {
        // Stops emission and clears all trails so nothing stale shows when the object is
        // re-enabled.
        if (trails != null) foreach (var t in trails) if (t) { t.emitting = false; t.Clear(); }
    }
}
}
