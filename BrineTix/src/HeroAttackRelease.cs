using UnityEngine;
using System.Collections.Generic;

namespace BrineTix
{
    /// <summary>Holds a release VFX/bolt spawn for its actor while the attack clip plays: the cast
    /// leaves the hands at release time, while the swing and its impact audio still start on the
    /// logic tick. After the release time passes the spawn runs inline, so catch-up still resolves.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class HeroAttackRelease:MonoBehaviour
    {
        public HeroAnimationVisual visual;
        [Tooltip("Attack clip time (s, unscaled) at which the cast leaves the hands; negative disables the delay.")]
        public float releaseTime=-1;
        int sequence=-1;
        readonly List<System.Action> queued=new List<System.Action>();
        public bool Pending=>sequence>=0;
        static HeroAttackRelease Of(ActorView actor)=>actor&&actor.heroAnimation?actor.heroAnimation.GetComponent<HeroAttackRelease>():null;
        /// <summary>Starts holding spawns for an attack clip that started this frame; a new attack
        /// first releases whatever the previous one still held.</summary>
        public static void Begin(ActorView actor)
        {
            var release=Of(actor);
            // Call right after the visual's Attack in the same frame; otherwise StartedThisFrame
            // is false and nothing is held.
            if(!release||release.releaseTime<0||!release.visual||!release.visual.IsAttacking||!release.visual.StartedThisFrame)return;
            // Repeated calls for the same attack keep the spawns already queued.
            if(release.sequence==release.visual.AttackSequence)return;
            release.Flush();
            // Hold only THIS attack's spawns: a presentation frame can apply whole ticks (multi-hit
            // chains), and binding its spawns to whatever clip reported playing afterwards would
            // park impact feedback that never releases.
            release.sequence=release.visual.AttackSequence;
        }
        /// <summary>Spawn now, or once the actor's release point is reached.</summary>
        public static void Show(ActorView actor,System.Action spawn)
        {
            var release=Of(actor);
            // A disabled component would never flush, so spawns run immediately.
            if(release&&release.Pending&&release.isActiveAndEnabled){release.queued.Add(spawn);return;}
            spawn();
        }
        void LateUpdate()
        {
            if(!Pending)return;
            // Spawn when the clip has been sampled past its release time, or when this attack's clip
            // is gone; a projectile that still launches for a dead target resolves as an expiry.
            if(!visual||visual.AttackSequence!=sequence||!visual.IsAttacking||visual.ClipTime>=releaseTime)Flush();
        }
        void Flush()
        {
            // Clearing the sequence first makes spawns that call Show during the flush run inline.
            sequence=-1;if(queued.Count==0)return;
            // Copying first keeps the list from changing while it is iterated.
            var drained=queued.ToArray();queued.Clear();
            foreach(var spawn in drained)spawn();
        }
        /// <summary>
        /// Held spawns are dropped without running.
        /// </summary>
        void OnDisable(){sequence=-1;queued.Clear();}
    }
}
