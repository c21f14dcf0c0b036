/*
 * Picks the water and jet materials and the splash emission for the current graphics level, and
 * sets a global shader clock every frame. It runs in the editor as well (ExecuteAlways).
 * LateUpdate sets the clock, resolves the level and calls Apply only when that level differs from
 * the last one applied. OnEnable clears the applied level, so re-enabling always reapplies.
 */
using UnityEngine;

namespace BrineTix
{
    // Фонтан: материалы воды и струй меняются по уровню графики, на «Ультра» брызг у падения
    // струй больше. Уровень берётся из ближайшего ArenaEnvironment.
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class ArenaFountain : MonoBehaviour
    {
        public MeshRenderer water, jets;
        [Tooltip("Брызги у падения струй (с «Высокого»).")]
        public ParticleSystem splash;
        [Tooltip("Брызг в секунду на «Высоком»; на «Ультра» — ×ultraDensity.")]
        public float splashRate = 26f;
        public int splashMax = 24;
        public float ultraDensity = 2f;

        [Tooltip("Материалы воды по уровням: 0 «Низкое», 1 «Среднее», 2 «Высокое» и «Ультра».")]
        public Material[] waterLevels = new Material[3];
        [Tooltip("Материалы струй по уровням: 0 «Низкое», 1 «Среднее», 2 «Высокое» и «Ультра».")]
        public Material[] jetLevels = new Material[3];

        // Время шейдера: Time.time не ходит в режиме редактора (Application.isPlaying ложен),
        // поэтому там передаём realtimeSinceStartup.
        public static readonly int ClockId = Shader.PropertyToID("_RgFountainTime");
        // Принудительный уровень (−1 — не задан).
        public static int LevelOverride = -1;
        // Если задано — время шейдера берётся отсюда.
        public static float? ClockOverride;

        ArenaEnvironment environment;
        /// <summary>
        /// A value of −1 matches no level, so the first LateUpdate always applies.
        /// </summary>
        int applied = -1;

        /// <summary>
        /// Resolution order: the static override, then a parent environment, then any environment
        /// in the scene. The search repeats on each read until one is found; after that, the global
        /// level is used in Play mode and 2 in the editor.
        /// </summary>
        public int Level
        {
            get
            {
                if (LevelOverride >= 0) return LevelOverride;
                if (!environment) environment = GetComponentInParent<ArenaEnvironment>();
                if (!environment) environment = FindAnyObjectByType<ArenaEnvironment>();
                if (!environment) return Application.isPlaying ? GraphicsQuality.Level : 2;
                return environment.quality;
            }
        }

        void OnEnable()
        {
            applied = -1;
        }

        void LateUpdate()
        {
            Shader.SetGlobalFloat(ClockId, ClockOverride ?? (Application.isPlaying
                ? Time.time : Time.realtimeSinceStartup));
            int level = Level;
            if (level != applied) Apply(level);
        }

        public void Apply(int level)
        {
            applied = level;
            Swap(water, waterLevels, level);
            Swap(jets, jetLevels, level);
            if (splash)
            {
                var main = splash.main;
                var emission = splash.emission;
                // On Ultra the defaults double, giving 52 splashes per second and at most 48
                // particles. Below level 2, emission is switched off.
                bool ultra = level >= 3;
                emission.enabled = level >= 2;
                emission.rateOverTime = splashRate * (ultra ? ultraDensity : 1f);
                main.maxParticles = Mathf.RoundToInt(splashMax * (ultra ? ultraDensity : 1f));
            }
        }

        static void Swap(MeshRenderer r, Material[] levels, int level)
        {
            // A missing renderer or an empty array is skipped. A null entry leaves the current
            // material in place, and an unchanged one isn't reassigned.
            if (!r || levels == null || levels.Length == 0) return;
            var m = levels[Mathf.Clamp(level, 0, levels.Length - 1)];
            if (m && r.sharedMaterial != m) r.sharedMaterial = m;
        }
    }
}
