using UnityEngine;

namespace BrineTix
{
    /// <summary>Sequential Archery_Shot playback for the soldier attack. It samples the already-bound humanoid pose rather than
    /// starting a Mixer layer, so Taire's existing idle, locomotion, death and skill clips retain their previous behavior.</summary>
    public sealed class TaireShotVisual : MonoBehaviour
    {
        public Animation character;
        public Transform arrow;
        public Vector3 arrowForward = Vector3.forward;
        /// <summary>The share of the head's aim that the neck takes; the head takes the rest.</summary>
        [Range(0f, 1f)] public float neckAimShare = 0.35f;
        /// <summary>
        /// 77 / 24 ≈ 3.21 s, that is, frame 77 of a 24 fps clip.
        /// </summary>
        public float releaseTime = 77f / 24f;
        public string idleClip = "Idle", walkClip = "Walking", attackClip = "Archery_Shot";
        private float elapsed, locomotionTime, speed = 1f;
        private bool shooting, released, moving, launchProjectile;
        private int startFrame = -1;
        private Vector3 target;
        private Vector3 localTarget;
        private Renderer[] arrowRenderers;
        private Transform head, neck, face;
        private Transform aimPivot;
        private Quaternion restAim;
        private bool aimAdjusted;
        private LiraHeadPoseCorrection headPose;
        private bool headPoseResolved;

        /// <summary>Designer-only target-space pose; never set by gameplay.</summary>
        public Transform PreviewAimSpace { get; set; }

        /// <summary>Makes the eye line horizontal in target space without changing the torso.</summary>
        public bool PreviewLevelGaze { get; set; }

        private Vector3 AimTarget => PreviewAimSpace ? PreviewAimSpace.TransformPoint(localTarget) : target;

        /// <summary>The point the eyes follow while the whole body turns to shoot.</summary>
        public Vector3 GazeTarget => AimTarget;
        /// <summary>True while Archery_Shot owns the body pose.</summary>
        public bool IsShooting => shooting;
        /// <summary>The most recent release-time arrow, exposed for contract tests and scene inspection.</summary>
        public TaireArrowFlight LastFlight { get; private set; }
        /// <summary>Total release-time arrows launched since the initial idle pose was placed.</summary>
        public int Launches { get; private set; }
        /// <summary>True only on the frame a new shot was accepted. A condition calling Attack every frame therefore starts one
        /// 24FPS shot; later calls retarget nothing while the animation owns the hand.</summary>
        public bool StartedThisFrame => shooting && startFrame == Time.frameCount;
        /// <summary>Current local clip time, exposed for deterministic EditMode tests.</summary>
        public float ClipTime => elapsed;
        /// <summary>Duration of the authored clip.</summary>
        public float Duration =>
            character && character[attackClip] != null ? character[attackClip].length : 0f;

        /// <summary>Places Taire in the library idle before an inactive start; a shot clip must never be his resting pose.</summary>
        public void InitializePose()
        {
            ResetAim();
            shooting = released = moving = false;
            elapsed = locomotionTime = 0f;
            Sample(idleClip, 0f);
            ShowArrow(false);
        }

        void ShowArrow(bool value)
        {
            // Renderers are gathered once; an arrow assigned later is not picked up.
            if (arrowRenderers == null)
                arrowRenderers = arrow ? arrow.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            foreach (var renderer in arrowRenderers)
                renderer.enabled = value;
        }

        public void SetMoving(bool value)
        {
            // Locomotion restarts its clip from 0 only when the moving state actually changes.
            if (moving != value)
                locomotionTime = 0f;
            moving = value;
        }

        /// <summary>Starts a shot whose release happens at clip time 77/24.</summary>
        public void Attack(Vector3 destination, float interval, bool projectile = true)
        {
            // Visual-only clips cannot consume a second move in the frame where the shared attack hook fires. Later callers in
            // the same frame retarget nothing while the bow clip owns the hands.
            if (StartedThisFrame || Duration <= 0f)
                return;
            ResetAim();
            launchProjectile = projectile;
            target = destination;
            if (PreviewAimSpace)
                localTarget = PreviewAimSpace.InverseTransformPoint(destination);
            AimBowAtTarget();
            // Intentionally start at the receipt frame's fixed idle. No time delta is applied before the following LateUpdate.
            elapsed = 0f;
            released = false;
            shooting = true;
            startFrame = Time.frameCount;
            // Playback only ever speeds up to fit the interval, never slows down. For example,
            // Duration 4 s and interval 2 s give speed 2. Intervals below 0.08 s count as 0.08.
            speed = interval > 0f ? Mathf.Max(1f, Duration / Mathf.Max(0.08f, interval)) : 1f;
            ShowArrow(true);
            Sample(attackClip, 0f);
        }

        private void AimBowAtTarget()
        {
            var view = GetComponentInParent<ActorView>();
            if (!view || !view.body || !arrow)
                return;
            aimPivot = view.body;
            // The rest rotation is kept so ResetAim can undo the yaw added below.
            restAim = aimPivot.localRotation;
            aimAdjusted = true;
            // The release pose is sampled first so the arrow's direction is measured where it will
            // be at release.
            Sample(attackClip, releaseTime);
            // Turning the body also moves the arrow's position, which changes the target
            // direction. Repeated yaw steps, up to 12, let the two converge.
            for (int iteration = 0; iteration < 12; iteration++)
            {
                var arrowDirection = Vector3.ProjectOnPlane(arrow.TransformDirection(arrowForward), Vector3.up);
                var targetDirection = Vector3.ProjectOnPlane(AimTarget - arrow.position, Vector3.up);
                // A near-vertical arrow or target has no usable horizontal direction, so the turn
                // stops.
                if (arrowDirection.sqrMagnitude < 1e-5f || targetDirection.sqrMagnitude < 1e-5f)
                    break;
                aimPivot.rotation = Quaternion.AngleAxis(
                        Vector3.SignedAngle(arrowDirection, targetDirection, Vector3.up), Vector3.up)
                    * aimPivot.rotation;
            }
        }

        private void AimGaze(float time)
        {
            // Body-native circular attacks aim the whole torso, head, and forward-swept hair through FinalIK before the shared
            // rig's late rescue. Keep this duplicate cosmetic solve only for the legacy Solara Taire visual.
            if (headPose && headPose.SolvesAttackGaze)
                return;
            if (!head)
            {
                foreach (var candidate in GetComponentsInChildren<Transform>())
                {
                    if (candidate.name == "Head") head = candidate;
                    else if (candidate.name == "Neck") neck = candidate;
                    else if (candidate.name == "headfront") face = candidate;
                }
            }
            if (!head || !neck || !face)
                return;
            // Gaze eases in over frames 16–42 and out from frame 86 to the clip's end. The product
            // is 0 outside that window.
            float gazeIn = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(16f / 24f, 42f / 24f, time));
            float gazeOut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(86f / 24f, Duration, time));
            float gazeWeight = gazeIn * gazeOut;
            var current = Vector3.ProjectOnPlane(face.position - head.position, Vector3.up);
            var targetDirection = Vector3.ProjectOnPlane(AimTarget - head.position, Vector3.up);
            if (current.sqrMagnitude < 1e-5f || targetDirection.sqrMagnitude < 1e-5f)
                return;
            float angle = Mathf.Clamp(
                Vector3.SignedAngle(current, targetDirection, Vector3.up), -105f, 105f) * gazeWeight;
            float share = Mathf.Clamp01(neckAimShare);
            // This must run after Sample, because every Sample rewrites these bones. The neck
            // takes the share and the head takes the rest.
            neck.rotation = Quaternion.AngleAxis(angle * share, Vector3.up) * neck.rotation;
            head.rotation = Quaternion.AngleAxis(angle * (1f - share), Vector3.up) * head.rotation;
            if (PreviewLevelGaze && PreviewAimSpace && gazeWeight > 0f)
            {
                // Designer-only: the smoothed root target makes the ordinary move shot draw too high while it is sprinting.
                // Keeping the committed yaw above, level only the remaining vertical eye vector in target space.
                var aim = face.position - head.position;
                var horizontal = Vector3.ProjectOnPlane(aim, Vector3.up);
                if (horizontal.sqrMagnitude > 1e-5f)
                {
                    float elevation = Mathf.Atan2(aim.y, horizontal.magnitude) * Mathf.Rad2Deg;
                    var targetRight = Vector3.Cross(horizontal.normalized, Vector3.up);
                    float level = -elevation * gazeWeight;
                    // The vertical levelling is split 35 % neck and 65 % head regardless of
                    // neckAimShare.
                    neck.rotation = Quaternion.AngleAxis(level * 0.35f, targetRight) * neck.rotation;
                    head.rotation = Quaternion.AngleAxis(level * 0.65f, targetRight) * head.rotation;
                }
            }
        }

        private void ResetAim()
        {
            if (aimAdjusted && aimPivot)
                aimPivot.localRotation = restAim;
            aimAdjusted = false;
        }

        private void Sample(string name, float time)
        {
            if (!character || character[name] == null)
                return;
            // FinalIK's left hand approaches the same vector that the clip's fix wrist transform supplies. In EditMode the
            // solved pose can therefore become the next source-pose input and drift by a few centimetres over a shot.
            // Restore the Animation-written child-to-parent rotations immediately before sampling any clip.
            if (!headPoseResolved)
            {
                headPose = GetComponent<LiraHeadPoseCorrection>();
                headPoseResolved = true;
            }
            if (headPose)
                headPose.RestoreSampledPose();
            if (!character.IsPlaying(name))
            {
                // Stopping first makes the requested clip the only one that contributes to the
                // sampled pose.
                character.Stop();
                character.Play(name);
            }
            var state = character[name];
            state.wrapMode = WrapMode.ClampForever;
            // With speed 0 the Animation never advances on its own; time is set by hand on every
            // call.
            state.speed = 0f;
            state.time = time;
            character.Sample();
        }

        private void LateUpdate()
        {
            if (Time.timeScale == 0f)
                return; // Pause must not sample the authored release/end poses into adventure Taire.
            if (shooting)
            {
                elapsed = Mathf.Min(Duration, elapsed + Time.deltaTime * speed);
                // Even when a long frame jumps past release, the arrow is launched from the exact
                // release pose before the current time is sampled.
                if (!released && elapsed >= releaseTime)
                {
                    Sample(attackClip, releaseTime);
                    Release();
                }
                Sample(attackClip, elapsed);
                AimGaze(elapsed);
                if (released)
                    ShowArrow(false);
                if (elapsed >= Duration)
                {
                    ResetAim();
                    shooting = false;
                    locomotionTime = 0f;
                    Sample(moving ? walkClip : idleClip, 0f);
                    ShowArrow(false);
                }
            }
            else
            {
                string clip = moving ? walkClip : idleClip;
                locomotionTime += Time.deltaTime;
                // The 0.001 floor avoids a modulo by zero on an empty clip.
                float length = character && character[clip] != null ? character[clip].length : 0f;
                Sample(clip, locomotionTime % Mathf.Max(0.001f, length));
                ShowArrow(false);
            }
        }

        private void Release()
        {
            released = true;
            if (!launchProjectile || !arrow)
            {
                ShowArrow(false);
                return;
            }
            // The clone has no parent, so lossyScale is copied to keep its world size.
            var projectile = Object.Instantiate(arrow.gameObject, arrow.position, arrow.rotation);
            projectile.name = gameObject.name + " projectile";
            projectile.transform.localScale = arrow.lossyScale;
            foreach (var renderer in projectile.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;
            var flight = projectile.AddComponent<TaireArrowFlight>();
            flight.Launch(arrow.position, AimTarget, arrowForward);
            LastFlight = flight;
            Launches++;
            ShowArrow(false);
        }

        void OnDisable()
        {
            // Disabling always returns the rig to the idle pose, undoing any aim yaw.
            InitializePose();
        }
    }
}
