/*
 * Keeps one aura component per actor that shows how much Bloom time remains. Callers fetch it with
 * On and feed Sample the remaining seconds, and LateUpdate counts that value down between samples.
 * The countdown sets a target level that the drawn level eases toward, and that level scales a
 * tapered drum of light around the actor, two glow pairs on hands found by name, and six rising
 * motes. Once the level and the last sample both reach zero, the component destroys itself, and
 * OnDestroy frees its meshes and child object.
 */
using UnityEngine;

namespace BrineTix {
    /// Hero-attached Bloom charge: one living glow per character, fed by Sample()
    /// with the remaining Bloom time and counted down between samples.
    [DefaultExecutionOrder(150)]
    public sealed class ElionBloomVisual : MonoBehaviour {
        public const float FadeSeconds = 0.5f;
        /// <summary>
        /// Pair 40 repeats pair 0's angle, which closes the ring.
        /// </summary>
        private const int AuraPairs = 4 * 10 + 1;   // aura ring: 40 segments, closed
        private const int Motes = 6;

        public float Level { get { return level; } }
        /// Remaining seconds, counted down between samples.
        public float Remaining { get { return remaining; } }

        /// The single per-character instance; repeat calls only refresh the tint.
        public static ElionBloomVisual On(ActorView actor, Color tint) {
            ElionBloomVisual visual = actor.GetComponent<ElionBloomVisual>();
            // The hands and meshes are built only the first time; later calls keep them.
            if (!visual) { visual = actor.gameObject.AddComponent<ElionBloomVisual>(); visual.Init(actor); }
            visual.tint = tint;
            return visual;
        }

        private ActorView actor;
        private Transform left, right;
        private Color tint;
        private FxMesh aura, glow;
        private GameObject root;
        private float remaining;
        /// <summary>
        /// Last value passed to Sample; zero until the first Sample call, so a component that has
        /// not been sampled removes itself on its next LateUpdate.
        /// </summary>
        private float sampled;
        private float level;
        private float clock;

        private void Init(ActorView a) {
            actor = a;
            // Searches inactive children too; if several transforms share a hand name, the last
            // one found is kept.
            foreach (Transform t in a.body.GetComponentsInChildren<Transform>(true))
                if (t.name == "LeftHand") left = t; else if (t.name == "RightHand") right = t;
            root = UltFx.Object("Elion bloom", a.transform);
            aura = FxMesh.Strip(UltFx.Object("Bloom aura", root.transform), AuraPairs, 4f);
            glow = FxMesh.Quads(UltFx.Object("Bloom hands", root.transform), 2 * 2 + Motes, 1f);
            for (int i = 0; i < Motes; i++) glow.Shape(2 * 2 + i, 2f);
        }

        /// Takes the remaining Bloom time: a large disagreement snaps, otherwise the
        /// local countdown is clamped into [left - 0.1, left].
        public void Sample(float left) {
            sampled = left;
            // The snap threshold is 0.5 s. Example: remaining 2.0 and left 3.0 differ by 1.0, so
            // remaining becomes 3.0; remaining 3.2 and left 3.0 differ by 0.2, so it is clamped
            // into [2.9, 3.0] and becomes 3.0.
            if (left <= 0f || Mathf.Abs(remaining - left) > 2f * (1f / 4f)) remaining = left;
            else remaining = Mathf.Clamp(remaining, left - 0.1f, left);
        }

        private void LateUpdate() {
            if (!(bool)actor || Time.timeScale == 0f) return;
            float dt = Time.deltaTime;
            clock += dt;
            remaining = Mathf.Max(0f, remaining - dt);
            if (sampled <= 0f) remaining = 0f;  // the sample is authoritative once Bloom ends
            // The target level is full with 0.5 s or more left and ramps down over the last half
            // second.
            float target = remaining > 0f ? Mathf.Clamp01(remaining / FadeSeconds) : 0f;
            // Rises at 6 per second (about 0.17 s from 0 to 1) and falls at 2.4 per second (about
            // 0.42 s).
            level = Mathf.MoveTowards(level, target, dt * (target > level ? 6f : 2.4f));
            // Destroying the component triggers OnDestroy, which releases the meshes and removes
            // the child object.
            if (level <= 0f && sampled <= 0f) { Destroy(this); return; }
            Vector3 pos = actor.transform.position;
            // The drum's bottom ring has radius 0.36 at 3 cm; its top is drawn at 75% of that, 95%
            // up the actor's visual height.
            float height = actor.visualHeight * 0.95f, radius = 0.36f;
            // Flicker factor that stays between 0.7 and 1.0.
            float life = 0.85f + 0.15f * Mathf.Sin(clock * 17f) * Mathf.Sin(clock * 5.3f);
            Color gold = Color.Lerp(tint, new Color(0.75f, 1f, 0.55f), 0.2f);
            for (int i = 0; i < AuraPairs; i++) {  // 0.36 m drum from feet to top
                float angle = i / 40f * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                aura.Pair(i, pos + outward + Vector3.up * 0.03f,
                          pos + outward * 0.75f + Vector3.up * height,
                          UltFx.A(Color.Lerp(tint, gold, 0.5f + 0.5f * Mathf.Sin(angle * 3f + clock * 3f)),
                                  0.62f * level * life));
            }
            aura.Phase(clock * 0.8f);
            aura.Apply();
            Vector3 cr, cu;
            UltFx.Facing(out cr, out cu);
            Transform[] hands = { left, right };
            for (int i = 0; i < 2; i++) {
                Transform h = hands[i];
                // A missing hand or zero level hides both quads of that hand.
                if (!(bool)h || level <= 0f) { glow.Hide(2 * i); glow.Hide(2 * i + 1); continue; }
                Vector3 c = ShotDraw.Front(h.position, 0.12f);
                // A halo that pulses ±15% around 0.1, plus a brighter core at 40% of its size.
                float radius2 = 0.1f * (1f + 0.15f * Mathf.Sin(clock * 9f + i));
                glow.Quad(2 * i, c, cr * radius2, cu * radius2, UltFx.A(tint, 0.75f * level));
                glow.Quad(2 * i + 1, c, cr * radius2 * 0.4f, cu * radius2 * 0.4f,
                          UltFx.A(Color.Lerp(tint, Color.white, 0.6f), level));
            }
            for (int i = 0; i < Motes; i++) {
                // Each mote's phase is offset by a sixth so the six rise evenly staggered.
                float local = Mathf.Repeat(clock * 0.55f + i / (float)Motes, 1f);  // rise 0 -> 1
                float angle = i * 2.4f + clock * 0.7f;
                // Motes drift inward from 0.7 to 0.45 of the drum radius as they rise from 0.1 m
                // to the top, fading in and out with sin(local × π).
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * (0.7f - 0.25f * local);
                float alpha = level * Mathf.Sin(local * Mathf.PI);
                glow.Quad(2 * 2 + i, pos + radial + Vector3.up * (0.1f + height * local),
                          cr * 0.05f, cu * 0.03f, UltFx.A(gold, alpha * 0.9f));
            }
            glow.Apply();
        }

        private void OnDestroy() {
            if (aura != null) aura.Release(); if (glow != null) glow.Release(); if ((bool)root) Destroy(root);
        }
    }
}
