using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    /// <summary>The mark Aelira's tide leaves on an ally. It is a ring at the feet,
    /// with sparkles turning round it. One pip shows for each stack, up to two.
    /// The mark eases in and fades out with the time left on the buff.</summary>
    public sealed class AeliraStarBuffView : MonoBehaviour
    {
        public const int MaxPips = 2;
        public const int Sparkles = 6;
        public const float FadeSeconds = 0.3f;
        const int RingPairs = 49;

        static readonly Color Deep = new Color(0.28f, 0.2f, 0.85f);

        ActorView actor;
        Color tint;
        GameObject root;
        FxMesh ring, sparkles, pips, pipGlow;

        // Stacks and time left as last sampled; level is the mark's strength, 0 to 1.
        int stacks;
        float remaining, sampledRemaining;
        float level;
        readonly float[] pipLevel = new float[MaxPips];
        float clock, pulse;

        public int Stacks => stacks;
        public float Level => level;
        public float Remaining => remaining;
        public float Clock => clock;

        /// <summary>
        /// Counts pips past half-way, and none while the mark is fully faded.
        /// </summary>
        public int ShownPips
        {
            get
            {
                int count = 0;
                foreach (float shown in pipLevel)
                    if (shown > 0.5f) count++;
                return level > 0f ? count : 0;
            }
        }

        public static AeliraStarBuffView On(ActorView actor, Color tint)
        {
            // One mark per actor. A second call reuses it and only takes the new tint.
            var view = actor.GetComponent<AeliraStarBuffView>();
            if (!view)
            {
                view = actor.gameObject.AddComponent<AeliraStarBuffView>();
                view.Init(actor);
            }
            view.tint = tint;
            return view;
        }

        void Init(ActorView actor)
        {
            this.actor = actor;
            root = UltFx.Object("Star tide buff", actor.transform);
            ring = FxMesh.Strip(UltFx.Object("Starry ring", root.transform), RingPairs, 0f).Over();
            sparkles = FxMesh.Quads(UltFx.Object("Ring stars", root.transform), Sparkles, 5f);
            pips = FxMesh.Quads(UltFx.Object("Stack pips", root.transform), MaxPips, 5f).Over();
            pipGlow = FxMesh.Quads(UltFx.Object("Stack pip glow", root.transform), MaxPips, 1f);
        }

        /// <summary>Flares the mark, as when the sparks reach the ally.</summary>
        public void Pulse() { pulse = 1f; }

        /// <summary>Takes the current stack count and time left. A rise in the count
        /// flares the mark. A large jump in the time left is taken as it is; otherwise
        /// the local countdown is kept within 0.1s of it.</summary>
        public void Sample(int count, float left)
        {
            // Only a rise flares the mark. Counts above MaxPips are stored as MaxPips.
            if (count > stacks) pulse = 1f;
            stacks = Mathf.Clamp(count, 0, MaxPips);
            sampledRemaining = left;
            // Remaining 3.7 with left 3.9 gives 3.8, and remaining 4.2 gives 3.9. A refresh to 8
            // snaps straight to 8.
            if (left <= 0f || Mathf.Abs(remaining - left) > 0.25f)
                remaining = left;
            else remaining = Mathf.Clamp(remaining, left - 0.1f, left);
        }

        void LateUpdate()
        {
            if (!actor || Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            clock += delta;
            // A full pulse dies out in a third of a second.
            pulse = Mathf.Max(0f, pulse - delta * 3f);

            // Between samples the countdown never drops more than 0.1s below the last sampled
            // time, so a slow sampler holds the mark rather than letting it run out.
            remaining = Mathf.Max(0f, Mathf.Max(sampledRemaining - 0.1f,
                remaining - delta));
            if (sampledRemaining <= 0f || stacks == 0) remaining = 0f;
            // Full strength while 0.3s or more remain, then down linearly to 0. level climbs at
            // 6/s (about 0.17s) and falls over 0.3s.
            float target = remaining > 0f ? Mathf.Clamp01(remaining / FadeSeconds) : 0f;

            // Quick to show, slower to let go.
            level = Mathf.MoveTowards(level, target,
                delta * (target > level ? 6f : 1f / FadeSeconds));
            for (int i = 0; i < MaxPips; i++)
            {
                // Each pip eases in while its stack lasts and out once it is gone.
                pipLevel[i] = Mathf.MoveTowards(pipLevel[i],
                    i < stacks && remaining > 0f ? 1f : 0f, delta * 8f);
            }
            // Removes only this component, once it is fully faded with no stacks or time left. A
            // later On adds a fresh one.
            if (level <= 0f && stacks == 0 && sampledRemaining <= 0f)
            {
                Destroy(this);
                return;
            }

            var at = actor.transform.position;
            // The wider horizontal half-extent × 0.9, kept within 0.36 to 0.55.
            float radius = Mathf.Clamp(Mathf.Max(actor.visualBounds.extents.x,
                actor.visualBounds.extents.z) * 0.9f, 0.36f, 0.55f);

            // A second stack should count at a glance, so the band is plainly
            // brighter, not only the pip beside it.
            float bright = (0.55f + 0.15f * (stacks - 1)) * level + 0.35f * pulse * level;
            var deep = Color.Lerp(tint, Deep, 0.4f);
            // bright is 0.55 for one stack and 0.7 for two, plus up to 0.35 while pulsing. The
            // ring alpha is × 1.25 and capped at 1, so two stacks at full pulse saturate (1.31).
            ring.Ring(at + Vector3.up * 0.05f, radius, 0.075f + 0.03f * pulse,
                RingPairs, u =>
                {
                    // Five bright waves round the ring, ±20%, drifting with clock.
                    float shimmer = 0.8f + 0.2f * Mathf.Sin(u * Mathf.PI * 2f * 5f
                        + clock * 1.6f);
                    return UltFx.A(deep, Mathf.Min(1f, bright * 1.25f) * shimmer);
                }, 0f);
            ring.Apply();

            UltFx.Facing(out var right, out var up);
            for (int i = 0; i < Sparkles; i++)
            {
                if (level <= 0f) { sparkles.Hide(i); continue; }
                // Six sparkles spaced evenly, circling once about every 14s.
                float a = clock * 0.45f + i * Mathf.PI * 2f / Sparkles;
                var spot = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius
                    + Vector3.up * 0.07f;
                float twinkle = 0.5f + 0.5f * Mathf.Sin(clock * 4.3f + i * 2.1f);
                float size = 0.035f + 0.02f * twinkle;
                float spin = clock * 1.2f + i;
                var r = right * Mathf.Cos(spin) + up * Mathf.Sin(spin);
                var u = -right * Mathf.Sin(spin) + up * Mathf.Cos(spin);
                sparkles.Quad(i, spot, r * size, u * size,
                    UltFx.A(Color.Lerp(tint, Color.white, 0.25f),
                        level * (0.45f + 0.55f * twinkle)));
            }
            sparkles.Apply();

            // The pips sit side by side just outside the ring, on the side toward the
            // camera.
            var view = UltFx.View;
            var toward = view ? -view.transform.forward : Vector3.back;
            toward.y = 0f;
            // With no camera, or a straight-down view, there is no horizontal facing, so -Z is
            // used and the pips still get a side.
            if (toward.sqrMagnitude < 0.0001f) toward = Vector3.back;
            toward.Normalize();
            var across = Vector3.Cross(Vector3.up, toward);
            for (int i = 0; i < MaxPips; i++)
            {
                float shown = pipLevel[i] * level;
                if (shown <= 0f) { pips.Hide(i); pipGlow.Hide(i); continue; }
                // (i - 0.5) × 0.17 puts the two pips 0.085 either side of the camera-side point.
                var spot = at + toward * (radius + 0.06f) + across * (i - 0.5f) * 0.17f
                    + Vector3.up * (0.16f + 0.015f * Mathf.Sin(clock * 3f + i * 1.7f));
                float size = 0.075f * (0.6f + 0.4f * shown) * (1f + 0.25f * pulse);
                pips.Quad(i, spot, right * size, up * size, UltFx.A(deep, shown));
                pipGlow.Quad(i, spot, right * size * 2.2f, up * size * 2.2f,
                    UltFx.A(tint, 0.4f * shown));
            }
            pips.Apply();
            pipGlow.Apply();
        }

        void OnDestroy()
        {
            ring?.Release(); sparkles?.Release(); pips?.Release(); pipGlow?.Release();
            // root was made under the actor, and removing only this component would leave it, so
            // it is destroyed here.
            if (root) Destroy(root);
        }
    }
}
