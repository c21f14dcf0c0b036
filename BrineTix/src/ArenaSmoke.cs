/*
 * Drives the arena's smoke columns each frame from the graphics level, the boss mood amount and
 * the wind. LateUpdate turns the level into a mode and calls Apply only when that mode changes. It
 * calls Rates only when the boss share moves, so emitters are not rewritten every frame. Drift
 * comes from the global wind vector when the wind keyword is on, otherwise from calmDrift, plus a
 * per-column gust. It is eased toward its target before being written into velocity over lifetime.
 */
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Столбы дыма арены. Частота частиц зависит от уровня графики: на «Среднем» — доля liteRate,
    /// на «Низком» столбы выключены. На волне босса дыма больше (bossRate).
    /// Снос задают постоянный ветер и порыв, сглаженный по времени.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaSmoke : MonoBehaviour
    {
        [Tooltip("Столбы дыма и их частота частиц на «Высоком» (записываются построителем).")]
        public ParticleSystem[] columns;
        /// <summary>
        /// Matched to columns by index. Where an entry is missing, the emitter's constant rate
        /// as first read is taken as the base.
        /// </summary>
        public float[] rates;
        /// <summary>
        /// With defaults 2 and 1, level 2 or 3 gives mode 2, level 1 gives mode 1, and level 0
        /// gives mode 0.
        /// </summary>
        [Range(0, 4)] public int fullLevel = 2;
        [Range(0, 4)] public int liteLevel = 1;
        [Tooltip("Доля частиц дыма на «Среднем».")]
        [Range(0f, 1f)] public float liteRate = 0.3f;
        [Tooltip("Снос без ветра (м/с, мир x, z).")]
        public Vector2 calmDrift = new Vector2(0.04f, 0.015f);
        [Tooltip("Скорость сноса постоянным ветром (м/с на единицу силы ветра).")]
        [Range(0f, 3f)] public float windPush = 0.04f;
        [Tooltip("Скорость сноса порывом (м/с на единицу порыва; сглаживается).")]
        [Range(0f, 4f)] public float gustPush = 0.04f;
        [Tooltip("Время сглаживания сноса, с (порыв без рывков).")]
        [Range(0f, 5f)] public float driftSmoothing = 1.5f;
        [Tooltip("На волне босса (ArenaBossMood) дыма больше на эту долю («Высокое»+; клуб живёт ≈ 30 с, так что столб густеет постепенно).")]
        [Range(0f, 1f)] public float bossRate = 0.35f;

        /// <summary>
        /// -1 matches no mode, so the first LateUpdate after enable always calls Apply.
        /// </summary>
        int applied = -1;
        float appliedBoss;
        ArenaEnvironment environment;
        Vector3[] drift;
        /// <summary>
        /// NaN marks a base rate not yet read. Once read, the rate is kept, because Rates
        /// overwrites the emitter's rate and later reads would compound the scaling.
        /// </summary>
        float[] fallbackRates;
        static readonly int Wind0 = Shader.PropertyToID("_RgWind0");

        /// <summary>Сколько дыма сейчас: 0 — нет, 1 — облегчённо, 2 — полностью.</summary>
        public int Mode => applied >= 0 ? applied : 0;

        void OnEnable()
        {
            environment = GetComponentInParent<ArenaEnvironment>(true);
            applied = -1;
        }

        void LateUpdate()
        {
            if (!Application.isPlaying || columns == null) return;
            int level = environment ? environment.quality : GraphicsQuality.Level;
            int mode = level >= fullLevel ? 2 : level >= liteLevel ? 1 : 0;
            if (mode != applied) Apply(mode);
            if (mode == 0) return;

            float bossNow = mode == 2 ? bossRate * ArenaBossMood.Amount : 0f;
            // The 0.01 threshold skips tiny changes, and the second test makes a small final drop
            // still reach exactly zero.
            if (Mathf.Abs(bossNow - appliedBoss) > 0.01f || (bossNow == 0f && appliedBoss != 0f))
            {
                appliedBoss = bossNow;
                Rates(mode);
            }

            // Вектор сноса (мир) и сила: постоянный ветер — записанный вектор, порыв — ArenaFire.Gust, сглаженный по времени.
            Vector3 dir; float force; float smooth;
            if (ArenaWind.KeywordOn)
            {
                // The x and y of the global vector give the direction in world x and z, and z
                // gives the force.
                Vector4 w = Shader.GetGlobalVector(Wind0);
                dir = new Vector3(w.x, 0f, w.y);
                force = w.z;
            }
            else
            {
                dir = new Vector3(calmDrift.x, 0f, calmDrift.y);
                float f = dir.magnitude;
                dir = f > 1e-5f ? dir / f : Vector3.right;
                // Force is chosen so that force × windPush equals the calm speed. With the
                // defaults, |(0.04, 0.015)| ≈ 0.0427 m/s, so force ≈ 1.07.
                force = f / Mathf.Max(windPush, 0.001f);
            }
            if (drift == null || drift.Length != columns.Length) drift = new Vector3[columns.Length];
            // This easing does not depend on frame rate. At 60 fps with 1.5 s, each frame moves
            // about 1.1 % of the way; at 0 s it snaps.
            smooth = driftSmoothing > 0.001f ? 1f - Mathf.Exp(-Time.deltaTime / driftSmoothing) : 1f;
            for (int i = 0; i < columns.Length; i++)
            {
                ParticleSystem p = columns[i];
                if (!p) continue;
                float push = force * windPush + ArenaFire.Gust(p.transform.position) * gustPush;
                drift[i] = Vector3.Lerp(drift[i], dir * push, smooth);
                ParticleSystem.VelocityOverLifetimeModule vel = p.velocityOverLifetime;
                // Only x and z are written, so the vertical speed set on the emitter is left
                // alone.
                vel.x = drift[i].x;
                vel.z = drift[i].z;
            }
        }

        /// <summary>Включает столбы по режиму (0 — выключены, 1 — облегчённо, 2 — полностью) и задаёт частоту частиц.</summary>
        public void Apply(int mode)
        {
            applied = mode;
            // Outside full mode the boss share is cleared, so the next Rates call adds no boss
            // boost.
            if (mode != 2) appliedBoss = 0f;
            Rates(mode);
            for (int i = 0; i < columns.Length; i++)
            {
                ParticleSystem p = columns[i];
                if (!p) continue;
                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                if (mode == 0)
                {
                    // This also clears live particles and hides the renderer, so the smoke
                    // vanishes at once instead of fading.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (r) r.enabled = false;
                }
                else
                {
                    if (r) r.enabled = true;
                    if (!p.isPlaying) p.Play(true);
                }
            }
        }

        public float BossNow => appliedBoss;

        void Rates(int mode)
        {
            if (mode == 0) return;
            if (fallbackRates == null || fallbackRates.Length != columns.Length)
            {
                fallbackRates = new float[columns.Length];
                for (int j = 0; j < fallbackRates.Length; j++) fallbackRates[j] = float.NaN;
            }
            for (int i = 0; i < columns.Length; i++)
            {
                ParticleSystem p = columns[i];
                if (!p) continue;
                var em = p.emission;
                if (float.IsNaN(fallbackRates[i])) fallbackRates[i] = em.rateOverTime.constant;
                float baseRate = rates != null && i < rates.Length ? rates[i] : fallbackRates[i];
                // For example, a base of 10 per second gives 10 × 1.35 = 13.5 in full mode with
                // the boss share at 0.35, and 10 × 0.3 = 3 in lite mode.
                em.rateOverTime = baseRate * (mode == 2 ? 1f + appliedBoss : liteRate);
            }
        }
    }
}
