/*
 * Drives a legacy Animation component by hand: every clip plays at speed 0, and its time and
 * weight are set and sampled explicitly, with LateUpdate advancing time only while the game is
 * unpaused. Attack starts the attack clip at a speed derived from the combat interval, can yaw the
 * parent ActorView's body, and can seed a crossfade from the current locomotion pose. When the
 * clip ends, or a capped attack gets no new hit in time, EndAttack restores the aim and returns to
 * the idle or walk loop, optionally fading from the attack pose. HeroAttackRelease reads
 * AttackSequence, StartedThisFrame and ClipTime to time its spawns.
 */
using UnityEngine;

namespace BrineTix
{
    public sealed class HeroAnimationVisual:MonoBehaviour
    {
        public Animation character;
        public string idleClip="Idle",walkClip="Walk",attackClip="Attack";
        public float attackYawOffset;
        [Tooltip("0: fit the whole animation into each attack. Positive: cap playback and continue the current cast across repeated hits.")][Min(0)]public float maxAttackPlaybackSpeed;
        [Tooltip("Fit one full attack cycle to the current combat interval, including slow attacks.")]public bool fitAttackInterval;
        [Tooltip("Seconds over which the attack blends in from idle/walk and back out (a hero whose attack stance differs from its idle, Skoll). 0: cut.")][Min(0)]public float stanceBlend;
        float attackAliveUntil;
        float speed=1,elapsed,locomotionTime;
        bool attacking,moving;int startFrame=-1;
        Transform aimPivot;Quaternion restAim;bool aimAdjusted;
        string fadeClip;float fadeTime,fade;
        bool mixed;
        public int AttackSequence{get;private set;}
        public float PlaybackSpeed=>speed;
        public bool IsAttacking=>attacking;
        public bool StartedThisFrame=>attacking&&startFrame==Time.frameCount;
        public float ClipTime=>elapsed;
        /// <summary>
        /// Zero when there is no Animation or no attack clip, which makes Attack a no-op.
        /// </summary>
        public float Duration=>character&&character[attackClip]!=null?character[attackClip].length:0;
        public void InitializePose()
        {
            ResetAim();attacking=moving=false;elapsed=locomotionTime=0;fade=0;fadeClip=null;
            Sample(idleClip,0);
        }
        /// <summary>
        /// Changing state restarts the locomotion cycle; with a playback cap, starting to move
        /// cancels a running attack.
        /// </summary>
        public void SetMoving(bool value){if(moving!=value)locomotionTime=0;moving=value;if(value&&attacking&&maxAttackPlaybackSpeed>0)EndAttack();}

        public void Attack(float interval)
        {
            // A second call in the same frame is ignored, so multi-hit ticks start one cast.
            if(StartedThisFrame||Duration<=0)return;
            // Example: interval 0.8 gives 1.0 s of life. The window is only enforced when
            // maxAttackPlaybackSpeed is positive.
            attackAliveUntil=Time.time+(interval>0?Mathf.Max(.25f,interval*1.25f):Duration/Mathf.Max(.01f,maxAttackPlaybackSpeed));
            // With a cap, a repeated hit only extends the window and marks this frame, continuing
            // the current cast instead of restarting it.
            if(maxAttackPlaybackSpeed>0&&attacking){startFrame=Time.frameCount;return;}
            ResetAim();
            if(Mathf.Abs(attackYawOffset)>.001f)
            {
                var actor=GetComponentInParent<ActorView>();
                if(actor&&actor.body)
                {
                    aimPivot=actor.body;restAim=aimPivot.localRotation;aimAdjusted=true;
                    aimPivot.localRotation=Quaternion.Euler(0,attackYawOffset,0)*restAim;
                }
            }
            if(stanceBlend>0&&!attacking)
            {
                // Capture the current (idle or walk) pose from the clip itself, and carry a
                // crossfade already in flight with the weight it had reached: starting the next
                // attack must not snap the half-faded idle back to full weight for a frame.
                string from=moving?walkClip:idleClip;
                // If the attack-to-locomotion fade is still running, locomotion is at weight
                // 1-fade; e.g. fade 0.3 makes the new fade start at 0.7.
                float level=fade>0&&fadeClip==attackClip?1-fade:1f;
                fadeClip=from;fadeTime=character&&character[from]!=null?locomotionTime%Mathf.Max(.001f,character[from].length):0;fade=level;
            }
            elapsed=0;attacking=true;startFrame=Time.frameCount;AttackSequence++;
            // One full cast should occupy the playback interval: slow heroes naturally animate distinctly,
            // while junior heroes clamp down so their cadence survives the shipped high first-stage rate.
            speed=interval>0?(fitAttackInterval?Duration/Mathf.Max(.08f,interval):Mathf.Max(1,Duration/Mathf.Max(.08f,interval))):1;
            if(maxAttackPlaybackSpeed>0)speed=Mathf.Min(speed,maxAttackPlaybackSpeed);
            Sample(attackClip,0);
        }
        void EndAttack(){ResetAim();attacking=false;locomotionTime=0;if(stanceBlend>0){fadeClip=attackClip;fadeTime=elapsed;fade=1;}Sample(moving?walkClip:idleClip,0);}
        void ResetAim(){if(aimAdjusted&&aimPivot)aimPivot.localRotation=restAim;aimAdjusted=false;}
        /// <summary>Samples weights and time directly; frozen UI/simulation catch-up must not run clips.</summary>
        void Sample(string clip,float time)
        {
            if(!character||character[clip]==null)return;
            bool blending=fade>0&&fadeClip!=null&&fadeClip!=clip&&character[fadeClip]!=null;
            // Play restarts only for a new clip, or to disable a state left enabled by a finished
            // blend.
            if(!character.IsPlaying(clip)||(mixed&&!blending)){character.Stop();character.Play(clip);mixed=false;}
            // Speed 0 keeps the component from advancing clips itself; time is supplied
            // explicitly.
            var active=character[clip];active.wrapMode=WrapMode.Loop;active.speed=0;active.time=time;
            if(blending)
            {
                // The faded-from state shares the active layer so the two weights sum to 1.
                var from=character[fadeClip];from.enabled=true;from.layer=active.layer;from.wrapMode=WrapMode.Loop;from.speed=0;from.time=fadeTime;from.weight=fade;
                active.weight=1-fade;mixed=true;
            }else active.weight=1;
            character.Sample();
        }
        void LateUpdate()
        {
            // A paused game holds the current pose and fade.
            if(Time.timeScale==0)return;
            // Advance the stance crossfade in game time, independent of the attack playback speed,
            // so slow attacks do not leave an obsolete idle pose underneath.
            if(fade>0)fade=Mathf.Max(0,fade-Time.deltaTime/Mathf.Max(.001f,stanceBlend));
            // A capped attack ends once no hit has refreshed its window.
            if(attacking&&maxAttackPlaybackSpeed>0&&Time.time>attackAliveUntil){EndAttack();return;}
            if(attacking)
            {
                // Elapsed is clamped so the final sample is the clip's last frame.
                elapsed=Mathf.Min(Duration,elapsed+Time.deltaTime*speed);Sample(attackClip,elapsed);
                if(elapsed>=Duration){EndAttack();return;}
            }
            else
            {
                string locomotion=moving?walkClip:idleClip;
                if(character&&character[locomotion]!=null)
                {
                    // The accumulated time wraps by clip length, with a 0.001 floor against
                    // zero-length clips.
                    locomotionTime+=Time.deltaTime;Sample(locomotion,locomotionTime%Mathf.Max(.001f,character[locomotion].length));
                }
            }
        }
        /// <summary>
        /// Disabling restores the aim and leaves the idle clip's first frame.
        /// </summary>
        void OnDisable(){InitializePose();}
    }
}
