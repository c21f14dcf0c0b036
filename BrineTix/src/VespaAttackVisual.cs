using UnityEngine;
using UnityEngine.Events;

namespace BrineTix
{
    /// <summary>
    /// Drives Vespa's authored legacy clips: idle, walk and attack.
    /// The effect is released at the source clip's 28/32 action point, before the
    /// recovery.
    /// </summary>
    public sealed class VespaAttackVisual : MonoBehaviour
    {
        public Animation character;
        public Transform staff;
        [Range(0.25f, 2f)] public float staffScale = 1f;
        /// <summary>
        /// This is clip time in seconds, compared against elapsed. 0.875 equals 28/32.
        /// </summary>
        public float releaseTime = 0.875f;
        public UnityEvent onRelease = new UnityEvent();

        public string idleClip = "Vespa_Idle";
        public string attackClip = "Vespa_Attack_PlagueBurst";
        public string walkClip = "Vespa_Walk";

        float elapsed, locomotionTime, speed = 1;
        bool attacking, released, moving;
        int startFrame = -1;

        /// <summary>True while Vespa's authored action pose is owning the clip.</summary>
        public bool IsAttacking => attacking;

        /// <summary>
        /// The arena may advance its tick timer before Unity's LateUpdate runs.
        /// This frame edge distinguishes that already-authored shot from a new one.
        /// </summary>
        public bool StartedThisFrame => attacking && startFrame == Time.frameCount;

        /// <summary>Elapsed clip time inside the current authored attack.</summary>
        public float ClipTime => elapsed;

        /// <summary>Full duration of the authored attack animation.</summary>
        public float Duration
        {
            get
            {
                return character && character[attackClip] != null ? character[attackClip].length : 0;
            }
        }

        /// <summary>Reset Vespa to the first frame of the idle clip.</summary>
        public void InitializePose()
        {
            attacking = false; released = false; elapsed = 0; locomotionTime = 0;
            ApplyStaffScale();
            Sample(idleClip, 0);
        }

        /// <summary>Keep the staff authored against the neutral scene scale.</summary>
        public void ApplyStaffScale()
        {
            if (staff) staff.localScale = Vector3.one * staffScale;
        }

        /// <summary>
        /// This makes staffScale edits in the inspector show at once.
        /// </summary>
        void OnValidate()
        {
            ApplyStaffScale();
        }

        /// <summary>Start or hold the moving locomotion pose; attacks always win.</summary>
        public void SetMoving(bool value)
        {
            moving = value;
        }

        /// <summary>
        /// Start one authored attack. The clip is sped up when the gameplay interval
        /// is shorter than the clip, so it still reaches its release in time.
        /// </summary>
        public void Attack(float interval)
        {
            // A second call in the same frame would restart a shot that the arena has already
            // counted.
            if (StartedThisFrame) return;
            elapsed = 0; released = false; attacking = true; startFrame = Time.frameCount;
            // For example, Duration 1.2 with interval 0.6 gives speed 2. The clip is never slowed
            // below 1, the interval is floored at 0.08, and a zero or negative interval plays at
            // normal speed.
            speed = interval > 0 ? Mathf.Max(1, Duration / Mathf.Max(0.08f, interval)) : 1;
            Sample(attackClip, 0);
        }

        void Sample(string clip, float time)
        {
            // A missing clip is ignored, so the pose simply does not change.
            if (!character || character[clip] == null) return;
            // A dash can cut locomotion from an earlier LateUpdate into a new attack;
            // drive the exact owned clip, never the legacy component's active pointer.
            if (!character.IsPlaying(clip))
            {
                character.Stop();
                character.Play(clip);
            }
            var state = character[clip];
            // Speed 0 stops the Animation component from advancing by itself, so time is set by
            // hand. ClampForever holds the last pose past the end.
            state.wrapMode = WrapMode.ClampForever;
            state.speed = 0; state.time = time;
            character.Sample();
        }

        void LateUpdate()
        {
            if (Time.timeScale == 0) return;
            if (attacking)
            {
                elapsed = Mathf.Min(Duration, elapsed + Time.deltaTime * speed);
                if (!released && elapsed >= releaseTime)
                {
                    // This samples the exact release pose before listeners run, even when a long
                    // frame jumped past it. It fires once per attack.
                    Sample(attackClip, releaseTime);
                    released = true;
                    onRelease.Invoke();
                }
                Sample(attackClip, elapsed);
                if (elapsed >= Duration)
                {
                    // When the attack ends, locomotion restarts from frame 0 of idle.
                    attacking = false; locomotionTime = 0; Sample(idleClip, 0);
                }
            }
            else
            {
                // both locomotion clips free-run and loop over their own length
                string clip = moving ? walkClip : idleClip;
                if (character && character[clip] != null)
                {
                    locomotionTime += Time.deltaTime;
                    // The time wraps over the clip length, and the floor guards against a
                    // zero-length clip.
                    Sample(clip, locomotionTime % Mathf.Max(0.001f, character[clip].length));
                }
            }
        }

        /// <summary>
        /// Disabling returns Vespa to the idle first frame and drops any attack in progress.
        /// </summary>
        void OnDisable()
        {
            InitializePose();
        }
    }
}
