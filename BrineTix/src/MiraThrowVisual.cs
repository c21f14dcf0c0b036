using System.Collections.Generic;
using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
/// <summary>
/// Samples Mira's throw, idle and walking clips by hand, crossfading between them, and launches
/// a flask at the release moment of each throw.
/// </summary>
public sealed class MiraThrowVisual : MonoBehaviour
{
    public Animation character;
    public Transform releaseSocket;
    public Transform handGripControl;
    public SkinnedMeshRenderer body;            // the hand-grip blendshape lives here
    public GameObject projectilePrefab;
    // Optional target prediction, by seconds ahead; when null the throw uses the target it was
    // given.
    public System.Func<float, Vector3?> PredictTarget;
    public float releaseTime = 1.4583334f;
    public float flightTime = 0.45f;

    float elapsed, locomotionTime;
    bool throwing, released, moving, nextGroundFire, groundFire;
    float groundReleaseFraction, groundFlightTime, activeFlightTime, activeReleaseTime;
    Vector3 destination;
    readonly List<MiraFlaskFlight> flights = new List<MiraFlaskFlight>();

    public bool IsThrowing => throwing;

    /// <summary>True while the current attack was started during this frame.</summary>
    public bool StartedThisFrame => throwing && startFrame == Time.frameCount;
    public float ClipTime => elapsed;
    public float Duration => character != null && character["Attack"] != null
        ? character["Attack"].length : 0f;
    public int ReleasedCount { get; private set; }
    public MiraFlaskFlight LastFlight { get; private set; }

    /// <summary>Clear a stale attack pose before the idle pose is first observed.</summary>
    public void InitializePose()
    {
        throwing = released = moving = nextGroundFire = groundFire = false;
        elapsed = locomotionTime = 0f;
        PredictTarget = null;   // a previous battle leaves theirs behind
        fade = 0f;
        fadeFrom = null;
        Sample("Idle", 0f);
    }

    /// <summary>Select locomotion while the script also owns root placement.</summary>
    public void SetMoving(bool value)
    {
        if (moving != value) locomotionTime = 0f;
        moving = value;
    }

    /// <summary>Select the targeted ground throw for the next single attack.</summary>
    public void ConfigureGroundFire(float releaseFraction, float flightSeconds)
    {
        nextGroundFire = true;
        groundReleaseFraction = Mathf.Clamp01(releaseFraction);
        // The fraction is clamped so the release falls inside the clip. The flight floor keeps
        // later divisions by flight time finite.
        groundFlightTime = Mathf.Max(0.001f, flightSeconds);
    }

    public void Attack(Vector3 target, float interval)
    {
        // A second attack in the same frame is ignored. Without an Attack clip nothing starts.
        if (StartedThisFrame || Duration <= 0f) return;
        groundFire = nextGroundFire;
        nextGroundFire = false;
        activeFlightTime = groundFire ? groundFlightTime : flightTime;
        // elapsed runs in clip seconds, so this is a point in the clip. Duration 2 with fraction
        // 0.5 releases at elapsed 1.0.
        activeReleaseTime = groundFire ? Duration * groundReleaseFraction : releaseTime;
        if (groundFire) PredictTarget = null;   // the tile does not move; keep the solved arc
        destination = target;
        elapsed = 0f;
        released = false;
        throwing = true;
        startFrame = Time.frameCount;
        // Retime the whole shot to fit the attack interval.
        speed = interval > 0f ? Duration / Mathf.Max(0.08f, interval) : 1f;
        Sample("Attack", 0f);
    }

    // How long the previous clip's pose is still shown after a clip change, hiding the hard pose
    // switch between clips.
    [Tooltip("Blend from the pose the previous clip was showing when the throw starts or ends; 0 switches clips instantly.")]
    public float fadeSeconds = 0.1f;
    string fadeFrom;
    // The displaced clip's own playhead, captured when the change happened.
    float fadeFromTime, fade;

    void Sample(string name, float time)
    {
        if (character == null || character[name] == null) return;
        // Switching clips starts a crossfade from whichever other clip was showing.
        if (!character.IsPlaying(name))
        {
            string previous = null; float previousTime = 0f;
            // The clip already fading out is skipped, so the pose shown as main becomes the new
            // fade source.
            foreach (AnimationState state in character)
                if (state.enabled && state.name != name && state.name != fadeFrom)
                { previous = state.name; previousTime = state.time; break; }
            // Stop disables every state, which is why the fade source is re-enabled and
            // re-weighted on each sample below.
            character.Stop();
            character.Play(name);
            if (previous != null && fadeSeconds > 0f)
            {
                fadeFrom = previous; fadeFromTime = previousTime; fade = 1f;
            }
            else { fade = 0f; fadeFrom = null; }
        }
        var state2 = character[name];
        state2.wrapMode = WrapMode.ClampForever;
        state2.speed = 0f;       // sample the authored playhead instead of advancing on Unity's clock
        state2.time = time;
        if (fade > 0f && fadeFrom != null && fadeFrom != name && character[fadeFrom] != null)
        {
            // Hold the displaced clip at its own playhead while it fades out.
            var from = character[fadeFrom];
            from.enabled = true; from.wrapMode = WrapMode.ClampForever; from.speed = 0f;
            from.time = fadeFromTime; from.weight = fade;
            state2.weight = 1f - fade;
        }
        else
        {
            state2.weight = 1f;
            if (fadeFrom != null && fadeFrom != name && character[fadeFrom] != null)
                character[fadeFrom].enabled = false;
            fade = 0f; fadeFrom = null;
        }
        character.Sample();
        // The hand-grip blendshape follows the grip control's scale: 0 open, 1 fully gripping.
        if (body != null && handGripControl != null)
        {
            // -1 means not looked up yet. A mesh without the shape keeps -1, and the lookup runs
            // again on the next sample.
            if (gripIndex < 0) gripIndex = body.sharedMesh.GetBlendShapeIndex("Flask_Grip");
            if (gripIndex >= 0)
                body.SetBlendShapeWeight(gripIndex, 100f * Mathf.Clamp01(handGripControl.localScale.x));
        }
    }

    int gripIndex = -1;

    int startFrame = -1;
    float speed = 1f;

    void LateUpdate()
    {
        if (Time.timeScale == 0) return;
        if (fade > 0f)
            fade = Mathf.Max(0f, fade - Time.deltaTime / Mathf.Max(0.001f, fadeSeconds));
        if (throwing)
        {
            // Track a live prediction each frame so a flask closes on a moving enemy; keep the
            // destination captured at throw time when nothing is predicted.
            Vector3? predicted = groundFire ? null : PredictTarget?.Invoke(0f);
            if (predicted.HasValue) destination = predicted.Value;
            // Clamped to Duration so the last frame samples the exact end of the clip.
            elapsed = Mathf.Min(Duration, elapsed + Time.deltaTime * speed);
            if (!released && elapsed >= activeReleaseTime)
            {
                // The pose is sampled at the authored release point even if the frame stepped past
                // it, so releaseSocket is where the clip puts the hand.
                Sample("Attack", releaseTime);   // its flask and body pose at the exact release
                Release();
            }
            // Ground strikes remap the clip so its authored release pose lands at the configured
            // release moment.
            float sampled = elapsed;
            // Example: releaseTime 1.4583, activeReleaseTime 1.0, Duration 2. Elapsed 0.5 samples
            // 0.729, elapsed 1.0 samples 1.4583, and elapsed 1.5 samples 1.729, so the authored
            // release pose lands on the configured moment.
            if (groundFire)
                sampled = elapsed <= activeReleaseTime
                    ? Mathf.Lerp(0f, releaseTime, activeReleaseTime > 0f ? elapsed / activeReleaseTime : 1f)
                    : Mathf.Lerp(releaseTime, Duration,
                        (elapsed - activeReleaseTime) / Mathf.Max(0.001f, Duration - activeReleaseTime));
            Sample("Attack", sampled);
            if (elapsed >= Duration)
            {
                throwing = false;
                locomotionTime = 0f;
                PredictTarget = null;
                Sample(moving ? "Walking" : "Idle", 0f);
            }
        }
        else
        {
            string clip = moving ? "Walking" : "Idle";
            locomotionTime += Time.deltaTime;
            // The modulo loops locomotion by hand. The clip is held at ClampForever and never
            // wraps by itself.
            float length = character != null && character[clip] != null ? character[clip].length : 0f;
            Sample(clip, locomotionTime % Mathf.Max(0.001f, length));
        }
    }

    void Release()
    {
        released = true;
        if (releaseSocket == null || projectilePrefab == null) return;
        // A ground throw keeps its tile. Otherwise the prediction looks one flight time ahead.
        Vector3 at = groundFire ? destination
                : (PredictTarget?.Invoke(activeFlightTime) ?? destination);
        var projectile = Instantiate(projectilePrefab, releaseSocket.position, releaseSocket.rotation);
        projectile.name = "Mira flask projectile";
        projectile.transform.localScale = releaseSocket.lossyScale;
        var flight = projectile.AddComponent<MiraFlaskFlight>();
        flight.Launch(releaseSocket.position, at, activeFlightTime);
        LastFlight = flight;
        ReleasedCount++;
        // Landed flasks destroy themselves. Pruning them keeps only live ones for OnDisable to
        // remove.
        flights.RemoveAll(f => !f);
        flights.Add(flight);
    }

    /// <summary>Where an enemy will be a flask's flight from now — ahead along its lane, held
    /// back by the part of the flight it spends slowed.</summary>
    public static Vector3 PredictLanding(MapDef map, Enemy enemy, float now, float seconds)
    {
        // The slow is counted only within this flight. A slowUntil in the past clamps to 0.
        float slowed = Mathf.Clamp(enemy.slowUntil - now, 0f, seconds);
        // Example: speed 2, seconds 0.5, slowed 0.2, slowPower 0.5 gives travel 2 × (0.5 − 0.1) =
        // 0.8.
        float travel = enemy.speed * (seconds - slowed * Mathf.Clamp01(enemy.slowPower));
        return WorldArt.V(map.At(enemy.distance + travel), 0.06f);
    }

    void OnDisable()
    {
        InitializePose();
        foreach (var flight in flights) if (flight) Destroy(flight.gameObject);
        flights.Clear();
    }
}

/// <summary>
/// Deterministic arced flight from the release point to the landing; destroys itself on arrival.
/// </summary>
public sealed class MiraFlaskFlight : MonoBehaviour
{
    Vector3 from, to;
    float age, duration, height;
    Quaternion initialRotation;

    public Vector3 Destination => to;

    public void Launch(Vector3 origin, Vector3 destination, float seconds)
    {
        from = origin; to = destination; duration = Mathf.Max(0.001f, seconds);
        // Example: a 4 unit throw arcs 0.88 high. Under about 2.05 units it clamps to 0.45, and
        // over about 5.9 units to 1.3.
        height = Mathf.Clamp(Vector3.Distance(from, to) * 0.22f, 0.45f, 1.3f);
        initialRotation = transform.rotation;
    }

    void Update()
    {
        if (Time.timeScale == 0) return;
        age += Time.deltaTime;
        float t = Mathf.Clamp01(age / duration);
        // Quadratic arc: horizontal travel never depends on vertical ease.
        transform.position = Vector3.Lerp(from, to, t) + Vector3.up * (4f * height * t * (1f - t));
        transform.rotation = initialRotation * Quaternion.Euler(300f * t, 0f, 80f * t);
        if (t >= 1f) Destroy(gameObject);
    }
}
}
