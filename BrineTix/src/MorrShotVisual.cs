using System.Collections.Generic;
using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
/// <summary>
/// Samples the character and weapon clips by hand so the shot, the walk and the idle pose stay
/// in step, and launches bolts at the fire moment. It creates no transform constraint, so the
/// hand gripping the weapon keeps exactly the modeled contact between the two animated objects.
/// </summary>
public sealed class MorrShotVisual : MonoBehaviour
{
    public Animation character, weapon;
    public Transform muzzle;
    public GameObject boltPrefab;

    public float fireTime = 0.30f;
    public string characterClip = "Morr_Shoot", weaponClip = "Crossbow_Fire";
    public string walkClip = "Morr_Walk";
    [Tooltip("Distance travelled during one full walk cycle, in the prefab's unscaled units.")]
    [Min(0.01f)]
    public float walkCycleDistance = 1.04f;

    readonly List<Vector3> targets = new List<Vector3>();
    Renderer loadedBolt;
    float elapsed, locomotionTime, speed = 1;
    bool shooting, fired, launchProjectile, moving;
    int startFrame = -1;

    public bool IsShooting => shooting;

    /// <summary>Playback rate chosen for the last shot; 1 means the clip's authored duration.</summary>
    public float Speed => speed;

    /// <summary>Playhead of the shot clips being displayed.</summary>
    public float ClipTime => elapsed;

    /// <summary>Playhead of the walk clip.</summary>
    public float LocomotionTime => locomotionTime;

    /// <summary>World distance travelled during one full walk cycle.</summary>
    public float WorldWalkCycleDistance => walkCycleDistance * Mathf.Abs(transform.lossyScale.z);

    public bool IsMoving => moving;

    public float Duration =>
        character != null && character[characterClip] != null ? character[characterClip].length : 0f;

    /// <summary>Clear any stale shot pose before the idle pose is first observed.</summary>
    public void InitializePose()
    {
        moving = false;
        locomotionTime = 0;
        FinishShot();
    }
    void FinishShot()
    {
        shooting = fired = false;
        elapsed = 0;
        targets.Clear();
        SampleLocomotion();
    }

    /// <summary>The caster drives whether the body uses the idle or walk clip.</summary>
    public void SetMoving(bool value)
    {
        if (moving == value) return;
        moving = value;
        // Entering or leaving the walking pose begins the clip from its authored start.
        locomotionTime = 0;
        // While shooting, FinishShot restores the locomotion pose when the shot ends.
        if (!shooting) SampleLocomotion();
    }

    /// <summary>Advance the walk cycle by the world distance travelled.</summary>
    public void AdvanceWalk(float distance)
    {
        // The shot clips own the body while shooting, so walking distance is not counted then.
        if (!moving || shooting || distance <= 0) return;
        var walk = character ? character[walkClip] : null;
        if (walk == null) return;
        // Example: WorldWalkCycleDistance 1.04 and a 1 s walk clip; moving 0.26 advances the
        // playhead 0.25 s.
        locomotionTime = (locomotionTime + distance / Mathf.Max(0.001f, WorldWalkCycleDistance) * walk.length)
            % Mathf.Max(0.001f, walk.length);
        SampleLocomotion();
    }

    /// <summary>Show the walk or idle pose, with the weapon at rest.</summary>
    void SampleLocomotion()
    {
        var walk = character ? character[walkClip] : null;
        bool walking = moving && walk != null;
        Sample(character, walking ? walkClip : "Morr_Idle",
            walking ? locomotionTime % Mathf.Max(0.001f, walk.length) : 0f);
        Sample(weapon, "Crossbow_Idle", 0);
    }
    static void Sample(Animation player, string clip, float time)
    {
        if (player == null || player[clip] == null) return;
        // Only restart a clip when it is not already the one playing.
        if (!player.IsPlaying(clip)) { player.Stop(); player.Play(clip); }
        var state = player[clip];
        state.wrapMode = WrapMode.ClampForever;
        state.speed = 0;       // sample instead of advancing on Unity's clock
        state.time = time;
        player.Sample();
    }
    /// <summary>Start the character and weapon shot together. The shot is sped up to fit the
    /// actor's attack interval, never slowed; bolts leave at fireTime into the shot.</summary>
    public void Attack(Vector3 target, float interval, bool projectile = true)
    {
        // Attacks in the frame that started a shot join it instead of restarting the clips.
        if (shooting && startFrame == Time.frameCount)
        {
            // Further attacks in the same frame add their targets to the shot already started.
            if (projectile && launchProjectile) targets.Add(target);
            return;
        }
        // Bolts still owed to the previous targets leave before those targets are cleared.
        if (shooting && !fired) Release();   // a new shot before the last one fired
        targets.Clear();
        targets.Add(target);
        launchProjectile = projectile;
        startFrame = Time.frameCount;
        // Never slowed: Duration 0.9 with interval 0.45 gives 2, and interval 2 gives 1.
        speed = interval > 0 ? Mathf.Max(1, Duration / Mathf.Max(0.08f, interval)) : 1;
        elapsed = 0; fired = false; shooting = true;
        Sample(character, characterClip, 0f);
        Sample(weapon, weaponClip, 0f);
    }
    void LateUpdate()
    {
        // Paused means frozen: a shot already started holds its pose rather than sample time
        // that has stopped.
        if (Time.timeScale == 0) return;
        if (!shooting) return;
        elapsed = Mathf.Min(Duration, elapsed + Time.deltaTime * speed);
        if (!fired && elapsed >= fireTime)
        {
            // Both objects are sampled at exactly fireTime, so the muzzle is at its authored spot
            // when the bolts leave.
            Sample(character, characterClip, fireTime);
            Sample(weapon, weaponClip, fireTime);
            Release();
        }
        Sample(character, characterClip, elapsed);
        Sample(weapon, weaponClip, elapsed);
        // FinishShot clears targets and returns the body and weapon to their locomotion poses.
        if (elapsed >= Duration) FinishShot();
    }
    void Release()
    {
        fired = true;
        if (!launchProjectile || muzzle == null || boltPrefab == null) return;
        foreach (Vector3 target in targets) LaunchBolt(target);
        targets.Clear();
    }

    /// <summary>Launch a bolt from the muzzle, matched to the weapon's loaded bolt. The scale
    /// multiplies the actor's own scale.</summary>
    public GameObject LaunchBolt(Vector3 target, float scale = 1)
    {
        if (muzzle == null || boltPrefab == null) return null;
        var bolt = Instantiate(boltPrefab, muzzle.position, Quaternion.identity);
        bolt.name = "Morr projectile";
        // Example: caster lossyScale 0.5 and scale 2 give the bolt a localScale of 1.
        bolt.transform.localScale = transform.lossyScale * scale;   // caster's own mesh scale multiplies in
        MatchLoadedBolt(bolt);
        bolt.AddComponent<MorrBoltFlight>().Launch(muzzle.position, target);
        return bolt;
    }

    /// <summary>Give the bolt the weapon's loaded-bolt materials.</summary>
    void MatchLoadedBolt(GameObject bolt)
    {
        // The loaded bolt is looked up once. If several children share the name, the last one
        // found wins.
        if (!loadedBolt && weapon)
            foreach (var renderer in weapon.GetComponentsInChildren<Renderer>(true))
                if (renderer.name == "Crossbow_LoadedBolt") loadedBolt = renderer;
        if (loadedBolt == null) return;
        var materials = loadedBolt.sharedMaterials;
        foreach (var renderer in bolt.GetComponentsInChildren<Renderer>())
            if (renderer.sharedMaterials.Length == materials.Length)
                renderer.sharedMaterials = materials;
    }

    void OnDisable() { InitializePose(); }
}

/// <summary>Short straight bolt flight that destroys itself on arrival.</summary>
public sealed class MorrBoltFlight : MonoBehaviour
{
    Vector3 from, to;
    float age;

    public void Launch(Vector3 origin, Vector3 target)
    {
        from = origin; to = target;
        // A zero-length shot keeps its spawn rotation; LookRotation needs a nonzero direction.
        if ((to - from).sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(to - from);
    }

    void Update()
    {
        age += Time.deltaTime;
        // Every bolt takes 0.18 s whatever the distance. Lerp clamps t above 1 to the target.
        transform.position = Vector3.Lerp(from, to, age / 0.18f);
        if (age >= 0.18f) Destroy(gameObject);
    }
}
}
