using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// A melee weapon's path through a hero's attack clip, in the space of the hero animation's
    /// transform: point 0 is the grip (the hand bone), point 1 the blade's point (the hand's end
    /// bone, else the farthest bone under the hand). It is recorded once per animation and hand by
    /// scrubbing the clip at fixed steps; At and Pace read between the samples.
    /// </summary>
    public sealed class MeleeTrack
    {
        private const int Steps = 40;
        private static readonly Dictionary<(HeroAnimationVisual, bool), MeleeTrack> tracks =
            new Dictionary<(HeroAnimationVisual, bool), MeleeTrack>();

        private readonly Vector3[,] points = new Vector3[2, Steps + 1];
        /// <summary>Each point's speed at each sample, as a share of its fastest over the clip.</summary>
        private readonly float[,] pace = new float[2, Steps + 1];
        private float duration;

        /// <summary>The track of the weapon in the right (or left) hand; null without an attack clip, a hand bone or a point.</summary>
        public static MeleeTrack For(HeroAnimationVisual anim, bool right)
        {
            if (!anim || anim.Duration <= 0f) return null;
            if (tracks.TryGetValue((anim, right), out MeleeTrack known)) return known;
            // Animations destroyed since the last recording leave the cache first.
            var gone = new List<(HeroAnimationVisual, bool)>();
            foreach (var key in tracks.Keys) if (!key.Item1) gone.Add(key);
            foreach (var key in gone) tracks.Remove(key);
            MeleeTrack track = Record(anim, right ? "RightHand" : "LeftHand");
            tracks[(anim, right)] = track;
            return track;
        }

        private static MeleeTrack Record(HeroAnimationVisual anim, string side)
        {
            AnimationState clip = anim.character ? anim.character[anim.attackClip] : null;
            Transform hand = null, tip = null;
            foreach (Transform t in anim.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == side) hand = t;
                else if (t.name == side + "_End") tip = t;
            }
            if (clip == null || !hand) return null;
            if (!tip)
            {
                float farthest = 0f;
                foreach (Transform t in hand.GetComponentsInChildren<Transform>(true))
                {
                    float reach = (t.position - hand.position).sqrMagnitude;
                    if (reach > farthest) { farthest = reach; tip = t; }
                }
            }
            if (!tip) return null;
            var track = new MeleeTrack { duration = anim.Duration };
            // Scrubbing moves the pose for a moment; the animation samples its own clip again in
            // its LateUpdate, and the clip's state is put back here.
            bool enabled = clip.enabled;
            float time = clip.time, weight = clip.weight;
            clip.enabled = true;
            clip.weight = 1f;
            for (int i = 0; i <= Steps; i++)
            {
                clip.time = track.duration * i / Steps;
                anim.character.Sample();
                track.points[0, i] = anim.transform.InverseTransformPoint(hand.position);
                track.points[1, i] = anim.transform.InverseTransformPoint(tip.position);
            }
            clip.time = time;
            clip.enabled = enabled;
            clip.weight = weight;
            anim.character.Sample();
            for (int p = 0; p < 2; p++)
            {
                float peak = 0f;
                for (int i = 0; i <= Steps; i++)
                {
                    int a = Mathf.Max(0, i - 1), b = Mathf.Min(Steps, i + 1);
                    track.pace[p, i] = Vector3.Distance(track.points[p, a], track.points[p, b]) / (b - a);
                    peak = Mathf.Max(peak, track.pace[p, i]);
                }
                // A weapon that never moves has no pace at all.
                for (int i = 0; i <= Steps; i++) track.pace[p, i] = peak > 0f ? track.pace[p, i] / peak : 0f;
            }
            return track;
        }

        /// <summary>Where the point (0 grip, 1 blade point) is at this clip time.</summary>
        public Vector3 At(int point, float clip)
        {
            int i = Sample(clip, out float f);
            return Vector3.Lerp(points[point, i], points[point, i + 1], f);
        }

        /// <summary>How fast the point moves at this clip time, from 0 (still) to 1 (its fastest).</summary>
        public float Pace(int point, float clip)
        {
            int i = Sample(clip, out float f);
            return Mathf.Lerp(pace[point, i], pace[point, i + 1], f);
        }

        private int Sample(float clip, out float between)
        {
            float step = Mathf.Clamp01(clip / duration) * Steps;
            int i = Mathf.Min(Steps - 1, (int)step);
            between = step - i;
            return i;
        }
    }

    /// <summary>
    /// The head of a melee trail on its attack clip: it follows the clip time of one attack up to
    /// the swing's end, then holds there while the trail fades out.
    /// </summary>
    public struct SwingClock
    {
        /// <summary>The clip time the trail's head has reached.</summary>
        public float head;
        /// <summary>0 while the swing runs, rising to 1 as the trail fades out after it.</summary>
        public float fade;
        private bool ended;

        public void Reset()
        {
            head = 0f;
            fade = 0f;
            ended = false;
        }

        /// <summary>
        /// Advances one frame; true while the trail is drawn, through the swing and its fade. The
        /// swing ends when the clip passes <paramref name="to"/>, or when this attack's clip stops
        /// or is replaced.
        /// </summary>
        public bool Step(HeroAnimationVisual anim, int sequence, float to, float fadeSeconds, float dt)
        {
            if (!ended)
            {
                bool same = anim && anim.AttackSequence == sequence && anim.IsAttacking;
                if (same) head = Mathf.Min(anim.ClipTime, to);
                if (same && anim.ClipTime < to) return true;
                ended = true;
            }
            fade = Mathf.Min(1f, fade + dt / Mathf.Max(0.001f, fadeSeconds));
            return fade < 1f;
        }
    }
}
