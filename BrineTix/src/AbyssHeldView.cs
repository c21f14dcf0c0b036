/*
 * Drags a held actor's body down into the abyss while it is held. The body shakes and takes the
 * abyss tint in proportion to a strength value that eases in and out. Apply adds the component
 * when a hold begins and starts a short upward toss when it ends. The component restores the body
 * and removes itself once the hold, the easing and the toss are all over.
 */
using UnityEngine;

namespace BrineTix
{
    // Viscous field distortion, not a paralysis effect. Movement authority and animation
    // remain untouched; the body only sinks, jitters, and takes the abyss material tint.
    public sealed class AbyssHeldView : MonoBehaviour
    {
        public static readonly Color Tint = new Color(0.42f, 0.30f, 0.68f);
        private const float Sink = 0.13f;
        private const float TossSeconds = 0.32f;
        private const float TossHeight = 0.2f;

        private ActorView actor;
        private Vector3 rest;
        /// <summary>
        /// Set to -1 so the first LateUpdate always pushes a tint; Retint uses the same trick to
        /// force a refresh.
        /// </summary>
        private float applied = -1f;
        private MobTint tint;
        private bool held;
        private float strength;
        private float toss = -1f;
        private float seed;

        public bool Held { get { return held; } }
        public float Strength { get { return strength; } }

        public void Retint() { applied = -1f; }

        public static void Apply(ActorView actor, bool held)
        {
            if (actor == null || actor.body == null) { return; }
            var existing = actor.GetComponent<AbyssHeldView>();
            // A release for an actor that was never held needs no component.
            if (!held && existing == null) { return; }
            if (existing == null)
            {
                existing = actor.gameObject.AddComponent<AbyssHeldView>();
                existing.Init(actor);
            }
            // A release after a hold starts the toss parabola at time zero.
            if (existing.held && !held) { existing.toss = 0f; }
            existing.held = held;
        }

        private void Init(ActorView owner)
        {
            actor = owner;
            // The resting position is captured once, because LateUpdate overwrites localPosition
            // every frame.
            rest = actor.body.localPosition;
            seed = Random.value * 10f;
            tint = MobTint.Of(actor);
        }

        private void LateUpdate()
        {
            if (actor == null || actor.body == null || Time.timeScale == 0f) { return; }
            var delta = Time.deltaTime;
            // Rises at 7 per second and falls at 3.5, so full strength is reached in about 0.14 s
            // and fades in about 0.29 s.
            strength = Mathf.MoveTowards(strength, held ? 1f : 0f, delta * (held ? 7f : 3.5f));
            var t = Time.time + seed;
            var jitter = new Vector3(Mathf.Sin(t * 41f) * 0.022f + Mathf.Sin(t * 17f) * 0.012f, 0f,
                Mathf.Cos(t * 33f) * 0.018f) * strength;
            // The sink is 13% of the actor's visual height at full strength.
            jitter.y = -actor.visualHeight * Sink * strength;
            if (toss >= 0f)
            {
                toss += delta;
                var u = toss / TossSeconds;
                if (u >= 1f) { toss = -1f; }
                else { jitter.y += TossHeight * 4f * u * (1f - u); }
            }
            actor.body.localPosition = rest + jitter;
            actor.struggling = strength > 0.35f;
            // The tint is only resent when strength has moved more than 0.03 since the last send,
            // plus once more on reaching exactly zero so it fully clears.
            if (Mathf.Abs(strength - applied) > 0.03f || (strength == 0f && applied != 0f)) { Tinted(strength); }
            if (!held && strength <= 0f && toss < 0f)
            {
                actor.body.localPosition = rest;
                actor.struggling = false;
                Destroy(this);
            }
        }

        private void Tinted(float amount)
        {
            applied = amount;
            if (tint != null) { tint.SetAbyss(amount); }
        }

        /// <summary>
        /// Restores the body and clears the tint even when the component is destroyed from outside.
        /// </summary>
        private void OnDestroy()
        {
            if (actor != null && actor.body != null)
            {
                actor.body.localPosition = rest;
                actor.struggling = false;
            }
            Tinted(0f);
        }
    }
}
