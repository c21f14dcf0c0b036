using System;
using UnityEngine;

namespace BrineTix
{
    /// <summary>The Ult of Alys Ember (カゲの複製): her idle invoked as her own shadow — upright, shrouded from the knees
    /// down in drawn-back smoke, its eyes dark slits filling with purple flame, a purple rim standing on the floor around it.
    /// It is the real body with its real clip (no new geometry) whose every surface is turned through a muted
    /// purple→black ramp, as the shape made of her own trick and the colour it is built from. It owns no verdict of its own:
    /// fitted under the projection silhouette of whoever makes it — until moments ago, her seconds a human, now the enemy
    /// wearing her colour — and destroyed when that ends. Drawn procedurally every frame, each visual with a fixed budget
    /// of reused meshes. </summary>
    public sealed class ShadowCopyVisual : MonoBehaviour
    {
        const int Puffs = 8;
        /// <summary>
        /// PuffEvery is 0.9 / 8 = 0.1125 s. At that spawn rate each of the 8 slots is reused just
        /// as its previous puff expires, so the ring never overwrites a visible puff.
        /// </summary>
        const float PuffLife = 0.9f, PuffEvery = PuffLife / Puffs;
        static readonly Color Smoke = new Color(0.09f, 0.04f, 0.15f); // the rift — never cyan
        static readonly Color Eye = new Color(0.80f, 0.45f, 1f);
        static readonly Color Rim = new Color(0.62f, 0.26f, 1f); // alas lavender
        const float EyeGlow = 0.7f, GroundLift = 0.03f, RimAlpha = 0.75f, RimScale = 1.6f;
        const int RimPairs = 33;

        ActorView actor;
        FxMesh smoke, eyes, rim;
        float clock, height, footprint, soles;
        readonly Vector3[] puffAt = new Vector3[Puffs];
        readonly float[] puffBorn = new float[Puffs], puffSize = new float[Puffs];
        int nextPuff;
        float lastPuff = -1f;
        /// <summary>
        /// A fixed seed gives every instance the same puff sequence on every run.
        /// </summary>
        readonly System.Random random = new System.Random(7);

        /// <summary>Make her a shadow. Owned by the caller, who destroys it with the shadow; skins are enabled per
        /// category, so a character without one simply has no bound meshes here and the visual is inert.</summary>
        public static ShadowCopyVisual Begin(ActorView actor)
        {
            if (actor == null || actor.body == null)
                return null;
            var v = actor.gameObject.AddComponent<ShadowCopyVisual>();
            v.actor = actor;
            // The 0.4 floor keeps puff, eye and rim sizes visible when visualHeight is zero or
            // tiny.
            v.height = Mathf.Max(0.4f, actor.visualHeight);
            v.smoke = FxMesh.Quads(UltFx.Object("Shadow smoke", actor.transform), Puffs, 11f).Over();
            v.eyes = FxMesh.Quads(UltFx.Object("Shadow eyes", actor.transform), 2);
            var box = actor.visualBounds.extents;
            // For example, extents x 0.5 and z 0.3 give 0.5 * 0.85 = 0.425. RimRadius is then
            // 0.425 * 1.6 = 0.68. The clamp keeps the ring between 0.35 and 1.2 in radius.
            v.footprint = Mathf.Clamp(Mathf.Max(box.x, box.z) * 0.85f, 0.22f, 0.75f);
            v.soles = actor.visualBounds.min.y;
            v.rim = FxMesh.Strip(UltFx.Object("Shadow rim", actor.transform), RimPairs);
            // A birth time of -10 puts every slot past PuffLife, so slots stay hidden until the
            // first real spawn.
            for (int i = 0; i < Puffs; i++) { v.puffBorn[i] = -10f; v.smoke.Hide(i); }
            v.smoke.Apply();
            return v;
        }

        /// <summary>Ground height of her shadow, world space.</summary>
        public float GroundHeight => actor == null ? 0f
            : actor.transform.TransformPoint(new Vector3(0f, soles, 0f)).y + GroundLift;

        public int PuffCount => Puffs;
        public float RimRadius => footprint * RimScale;

        void LateUpdate()
        {
            if (actor == null || smoke == null)
                return;
            // While paused the clock stops, so puffs neither spawn nor age, and the rim and eye
            // pulses freeze.
            if (Time.timeScale > 0f) clock += Time.deltaTime;
            UltFx.Facing(out var right, out var up);
            var root = actor.transform.position;
            float ground = GroundHeight;

            // The rim: a purple belt flat on the floor, walking with her.
            rim.Ring(new Vector3(root.x, ground, root.z), RimRadius, 0.1f, RimPairs,
                u => UltFx.A(Rim, RimAlpha * (0.85f + 0.15f * Mathf.Sin(u * Mathf.PI * 10f + clock * 1.7f))));
            rim.Apply();

            // Smoke drawn back over the lower body: the body shows through from the chest up.
            if (Time.timeScale > 0f && clock - lastPuff >= PuffEvery)
            {
                lastPuff = clock;
                int i = nextPuff;
                nextPuff = (nextPuff + 1) % Puffs;
                float side = (float)random.NextDouble() * 2f - 1f;
                float rise = 0.15f + (float)random.NextDouble() * 0.55f;
                puffAt[i] = root + actor.transform.right * side * height * 0.14f
                    + Vector3.up * height * rise - actor.transform.forward * height * 0.08f;
                puffBorn[i] = clock;
                puffSize[i] = height * (0.34f + (float)random.NextDouble() * 0.18f);
            }
            for (int i = 0; i < Puffs; i++)
            {
                float age = clock - puffBorn[i];
                if (age < 0f || age >= PuffLife) { smoke.Hide(i); continue; }
                float e = age / PuffLife;
                // The alpha follows a sine over the lifetime. It is 0 at birth and expiry and
                // peaks at 0.9 halfway.
                float life = Mathf.Sin(e * Mathf.PI) * PuffLife;
                // A puff grows from 0.7x to 1.5x its rolled size over its life.
                float size = puffSize[i] * (EyeGlow + e * 0.8f);
                Vector3 at = puffAt[i] + Vector3.up * e * height * 0.18f;
                smoke.Quad(i, ShotDraw.Front(at, height * 0.1f), right * size, up * size * RimAlpha, UltFx.A(Smoke, life));
            }
            smoke.Phase(clock);
            smoke.Apply();

            // The eye slits at the natural face height, flaring with the rift.
            var box = actor.visualBounds;
            var face = actor.transform.TransformPoint(new Vector3(box.center.x,
                box.max.y - box.size.y * 0.12f, box.center.z + box.extents.z * 0.55f));
            float flare = EyeGlow * (0.93f + 0.07f * Mathf.Sin(clock * 5.3f));
            // The eye slit size is tied to the height. For example, a height of 1.8 gives 1.8 *
            // 0.03 = 0.054.
            float mark = height * GroundLift;
            face = ShotDraw.Front(face, height * 0.12f);
            for (int side = 0; side < 2; side++)
                eyes.Quad(side, face + right * (side == 0 ? -1 : 1) * height * 0.028f,
                    right * mark, up * mark, UltFx.A(Eye, flare));
            eyes.Apply();
        }

        /// <summary>
        /// Each mesh is released only if Begin got far enough to create it.
        /// </summary>
        void OnDestroy()
        {
            smoke?.Release();
            eyes?.Release();
            rim?.Release();
        }
    }
}
