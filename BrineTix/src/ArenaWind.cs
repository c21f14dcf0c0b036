/*
 * Drives shader wind from one active component. In play mode OnEnable makes an instance Active,
 * and its Update reads the quality level, toggles the global wind keyword and, when the level
 * reaches the settings' minimum, advances the sway phase and gust travel and writes them through
 * Apply into three global vectors. Gust stores a timed boost on the active instance that speeds
 * both clocks and scales the strengths while it lasts. ArenaWindSettings is the asset holding the
 * tunable values.
 */
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Ветер арены: параметры из <see cref="ArenaWindSettings"/> кладутся в общие векторы шейдеров,
    /// а порывы (<see cref="Gust"/>) временно усиливают качание. Ниже минимального уровня графики
    /// ключевое слово ветра выключено.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaWind : MonoBehaviour
    {
        [Tooltip("Настройки ветра (Bastion/Arena 1 wind.asset). Правки видны сразу в Play.")]
        public ArenaWindSettings settings;

        /// <summary>Глобальное ключевое слово шейдеров, включающее ветровое движение.</summary>
        public const string KeywordName = "RG_ARENA_WIND";
        /// <summary>
        /// Grass height at which GrassWeight's height factor is exactly 1.
        /// </summary>
        public const float GrassReferenceHeight = 0.15f;

        /// <summary>
        /// Last instance enabled in play mode; only it updates the shader globals.
        /// </summary>
        public static ArenaWind Active { get; private set; }

        /// <summary>Ветровое движение включено на текущем уровне графики.</summary>
        public static bool KeywordOn => Shader.IsKeywordEnabled(KeywordName);

        /// <summary>
        /// Created lazily on the first SetKeyword and shared by every instance.
        /// </summary>
        private static UnityEngine.Rendering.GlobalKeyword keyword;
        private static bool keywordReady;

        /// <summary>
        /// Вес качания травы: квадрат доли высоты, умноженный на
        /// clamp(высота / <see cref="GrassReferenceHeight"/>, 0.5, 1.6).
        /// </summary>
        public static float GrassWeight(float heightFraction, float heightMetres)
        {
            // Example: fraction 1 on 0.3 m grass gives 1 × 1.6 (2 clamped); fraction 0.5 on 0.15 m
            // gives 0.25 × 1.
            return Mathf.Clamp01(heightFraction) * Mathf.Clamp01(heightFraction)
                 * Mathf.Clamp(heightMetres / GrassReferenceHeight, 0.5f, 1.6f);
        }

        /// <summary>
        /// Запустить порыв силы <paramref name="strength"/> длительностью <paramref name="duration"/> с,
        /// если ветер активен и включён в настройках графики.
        /// </summary>
        public static void Gust(float strength, float duration)
        {
            if (!Active || !GraphicsQuality.WindSetting) return;
            // A new gust replaces any running one; the 0.1 s minimum keeps the progress division
            // in Update away from zero.
            Active.gustAmount = Mathf.Max(0f, strength);
            Active.gustLength = Mathf.Max(0.1f, duration);
            Active.gustStart = Time.time;
        }

        private ArenaEnvironment environment;
        private float phase;
        private float travel;
        /// <summary>
        /// Start time of the current gust; negative means none.
        /// </summary>
        private float gustStart = -1f;
        private float gustLength;
        private float gustAmount;

        private static readonly int Wind0 = Shader.PropertyToID("_RgWind0");
        private static readonly int Wind1 = Shader.PropertyToID("_RgWind1");
        private static readonly int Wind2 = Shader.PropertyToID("_RgWind2");

        private void OnEnable()
        {
            // Only play mode registers, so in edit mode no instance becomes Active.
            if (!Application.isPlaying) return;
            environment = GetComponent<ArenaEnvironment>();
            // Prefers an environment on the same object, then any in the scene; with none, Update
            // falls back to GraphicsQuality.Level.
            if (!environment) environment = FindAnyObjectByType<ArenaEnvironment>();
            Active = this;
        }

        private void OnDisable()
        {
            // Only the active instance clears Active and turns the keyword off, so disabling
            // another instance leaves wind running.
            if (Active != this) return;
            Active = null;
            SetKeyword(false);
        }

        private void Update()
        {
            if (Active != this) return;
            var level = environment ? environment.quality : GraphicsQuality.Level;
            // Without settings or below the minimum level the keyword goes off and the wind
            // vectors keep their last values.
            var motion = settings && level >= settings.minimumLevel;
            SetKeyword(motion);
            if (!motion) return;
            float boost = 0f;
            if (gustStart >= 0f)
            {
                // Envelope over progress t: rises over the first 20%, holds, fades over the last
                // 45%. Strength 2 at t 0.1 gives 2 × 0.5 × 1 = 1; at t 0.8, 2 × 1 × 0.444 ≈ 0.89.
                float t = (Time.time - gustStart) / gustLength;
                if (t >= 1f) gustStart = -1f;
                else boost = gustAmount * Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((1f - t) / 0.45f);
            }
            float delta = Time.deltaTime;
            // Phase wraps at 1000 × 2π to stay small; a boost speeds it by half of itself.
            phase = Mathf.Repeat(phase + delta * settings.speed * (1f + boost * 0.5f), 6283.1855f);
            // Travel wraps every 1000 gust spacings; a boost speeds the waves by 0.4 of itself.
            travel = Mathf.Repeat(travel + delta * settings.gustSpeed * (1f + boost * 0.4f),
                settings.gustSpacing * 1000f);
            // With the wind setting off, amount 0 zeroes strength, gust strength and sheen while
            // the keyword stays on.
            Apply(settings, phase, travel, boost, GraphicsQuality.WindSetting ? 1f : 0f);
        }

        /// <summary>
        /// Положить параметры ветра в глобальные векторы шейдеров.
        /// </summary>
        public static void Apply(ArenaWindSettings s, float phase, float travel, float boost = 0f, float amount = 1f)
        {
            // A near-zero direction falls back to +X; otherwise only the direction matters.
            var dir = s.direction.sqrMagnitude > 1e-6f ? s.direction.normalized : Vector2.right;
            // At least 1 m, so its reciprocal stays bounded.
            float spacing = Mathf.Max(1f, s.gustSpacing);
            // Полоса порыва не шире трети расстояния между волнами.
            float width = Mathf.Clamp(s.gustWidth, 0.25f, spacing * 0.34f);
            // Wind0 holds direction XZ, boosted strength and phase; Wind1 travel, 1/spacing,
            // 1/width and boosted gust strength; Wind2 sheen, grass sway, irregularity and pile
            // grass sway, of which only sheen is scaled by amount.
            Shader.SetGlobalVector(Wind0, new Vector4(dir.x, dir.y, s.strength * (1f + boost) * amount, phase));
            Shader.SetGlobalVector(Wind1, new Vector4(travel, 1f / spacing, 1f / width, s.gustStrength * (1f + boost) * amount));
            Shader.SetGlobalVector(Wind2, new Vector4(s.wheatSheen * amount, s.grassSway, s.gustIrregularity, s.pileGrassSway));
        }

        public static void SetKeyword(bool on)
        {
            if (!keywordReady)
            {
                keyword = UnityEngine.Rendering.GlobalKeyword.Create(KeywordName);
                keywordReady = true;
            }
            // Written only on change, so per-frame calls with the same state do nothing.
            if (Shader.IsKeywordEnabled(ref keyword) != on) Shader.SetKeyword(ref keyword, on);
        }
    }

    /// <summary>Параметры ветра арены.</summary>
    [CreateAssetMenu(menuName = "BrineTix/Arena wind", fileName = "Arena wind")]
    public sealed class ArenaWindSettings : ScriptableObject
    {
        /// <summary>
        /// Compared in Update with the environment quality or GraphicsQuality.Level; below it no
        /// wind vectors are written.
        /// </summary>
        [Tooltip("С какого уровня графики работает ветер: 0 «Низкое», 1 «Среднее», 2 «Высокое», 3 «Ультра». Ниже — прежнее покачивание без порывов (как до 25.10.2026).")]
        [Range(0, 3)]
        public int minimumLevel = 2;

        [Tooltip("Куда дует ветер (мировые X, Z; длина не важна). По умолчанию с запада, от разлома, на восток к замку и чуть к камере: на экране — слева направо.")]
        public Vector2 direction = new(1f, -0.2f);

        [Tooltip("Сила постоянного ветра: множитель качания пшеницы, знамён и травы (1 — как раньше по амплитуде, 0 — штиль между порывами).")]
        [Range(0f, 3f)]
        public float strength = 1f;

        [Tooltip("Скорость мелкого покачивания (как прежняя скорость ветра пшеницы, 1,5).")]
        [Range(0f, 6f)]
        public float speed = 1.5f;

        [Header("Порывы (волны по полю)")]
        [Tooltip("Насколько сильнее гнётся пшеница, трава и знамёна в полосе порыва (в долях их обычного качания; 0 — без волн).")]
        [Range(0f, 5f)]
        public float gustStrength = 1.8f;

        [Tooltip("Скорость, с которой волна бежит по полю, м/с (поле и экран — около 20 м).")]
        [Range(0.5f, 12f)]
        public float gustSpeed = 3.2f;

        /// <summary>
        /// Apply treats values below 1 as 1, and Update wraps travel at 1000 times this value.
        /// </summary>
        [Tooltip("Среднее расстояние между волнами, м.")]
        [Range(4f, 40f)]
        public float gustSpacing = 12f;

        /// <summary>
        /// Apply clamps this again to between 0.25 m and 0.34 of the spacing.
        /// </summary>
        [Tooltip("Полуширина полосы порыва, м (не больше трети расстояния между волнами).")]
        [Range(0.5f, 10f)]
        public float gustWidth = 2.8f;

        [Tooltip("Неравномерность: 0 — одинаковые волны через равные промежутки, 1 — разные по силе и по расстоянию, часть почти пропадает.")]
        [Range(0f, 1f)]
        public float gustIrregularity = 0.8f;

        [Tooltip("Светлый отлив колосьев 3D-пшеницы (Bastion Crop) в полосе порыва (0 — нет). Нарисованные поля не качаются и не светлеют.")]
        [Range(0f, 0.5f)]
        public float wheatSheen = 0.14f;

        [Header("Трава")]
        [Tooltip("Качание травы набора доски и сухой травы у разлома: смещение кончика, м (порыв добавляет ещё «Gust Strength» раз).")]
        [Range(0f, 0.15f)]
        public float grassSway = 0.025f;

        [Tooltip("Качание травы, нарисованной на кучах обломков с картой volume (сдвиг текстуры в долях её ширины, умножается на sway кучи).")]
        [Range(0f, 0.03f)]
        public float pileGrassSway = 0.006f;
    }
}
