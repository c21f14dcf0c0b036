/*
 * Holds, as a project asset made from the BrineTix/Arena fire menu entry, the tuning for the live
 * fire over the basket: template materials, the graphics levels at which the full and the lighter
 * fire begin, flame size, colour and motion, the response to wind and gusts, sparks, smoke and the
 * warm ground and halo glow. The class has no methods and only carries serialized fields with
 * defaults. Range attributes limit what the Inspector accepts, not values assigned from code.
 */
using UnityEngine;

namespace BrineTix
{
    // Настройки живого огня над корзиной, вынесенные в ассет «Arena fire»:
    // редактируется в Project.
    [CreateAssetMenu(menuName = "BrineTix/Arena fire", fileName = "Arena fire")]
    public sealed class ArenaFireSettings : ScriptableObject
    {
        [Header("Материалы (шаблоны)")]
        public Material flameMaterial;
        public Material glowMaterial;
        public Material sparkMaterial;
        public Material smokeMaterial;

        /// <summary>
        /// Levels run 0 Low, 1 Medium, 2 High, 3 Ultra, so 4 is above every level and turns a tier
        /// off. With the defaults 2 and 1, the full fire starts on High, the one-card flame on
        /// Medium, and Low keeps the old picture flame.
        /// </summary>
        [Header("Уровни графики")]
        [Tooltip("С какого уровня полный живой огонь: два слоя пламени, искры, дым, отсвет. " +
                 "0 «Низкое», 1 «Среднее», 2 «Высокое», 3 «Ультра»; 4 — выключить полный огонь.")]
        [Range(0, 4)] public int fullLevel = 2;

        [Tooltip("С какого уровня облегчённое живое пламя (одна карточка, без искр, дыма и отсвета). " +
                 "Ниже — прежнее пламя-картинка. 4 — выключить облегчённое.")]
        [Range(0, 4)] public int liteLevel = 1;

        /// <summary>
        /// Width and height multiply ArenaFlame's width and height. With that component's defaults
        /// of 0.46 m and 0.74 m, the card comes to about 0.62 m by 0.96 m.
        /// </summary>
        [Header("Пламя: размер")]
        [Tooltip("Ширина карточки пламени в долях ширины прежнего пламени (ArenaFlame.width).")]
        [Range(0.5f, 3f)] public float width = 1.35f;
        [Tooltip("Высота карточки пламени в долях высоты прежнего пламени (ArenaFlame.height).")]
        [Range(0.5f, 3f)] public float height = 1.30f;
        /// <summary>
        /// The inner tongue is scaled against the first card, so the default 0.72 gives about 0.69
        /// m of height.
        /// </summary>
        [Tooltip("Второй (внутренний) язык пламени на «Высоком»/«Ультра»: размер в долях первой карточки (0 — не нужен).")]
        [Range(0f, 1f)] public float innerSize = 0.72f;
        [Tooltip("Яркость пламени на «Среднем» (одна карточка) относительно «Высокого».")]
        [Range(0.5f, 2f)] public float liteBrightness = 1.15f;

        /// <summary>
        /// ColorUsage(false, true) hides alpha and allows HDR components above 1, which is why core
        /// starts at 1.35 in red. The three colours run from the hot centre through the body to the
        /// tips.
        /// </summary>
        [Header("Пламя: цвет")]
        [ColorUsage(false, true)] public Color core = new Color(1.35f, 1.00f, 0.50f);
        [ColorUsageAttribute(false, true)] public Color body = new Color(1.00f, 0.36f, 0.05f);
        [ColorUsageAttribute(false, true)] public Color tips = new Color(0.55f, 0.07f, 0.015f);
        [Tooltip("Общая яркость пламени.")]
        [Range(0f, 4f)] public float intensity = 1f;
        [Tooltip("0 — чисто аддитивное (светится, но бледнеет на светлом небе), 1 — обычная прозрачность (плотное, без свечения).")]
        [Range(0f, 1f)] public float opacity = 0.85f;
        [Tooltip("Порог белой сердцевины: больше — сердцевина меньше.")]
        [Range(0.2f, 1f)] public float coreLevel = 0.62f;

        [Header("Пламя: движение")]
        [Tooltip("Скорость, с которой языки бегут вверх.")]
        [Range(0f, 4f)] public float speed = 1.1f;
        [Tooltip("Насколько шум рвёт и изгибает языки.")]
        [Range(0f, 0.6f)] public float distortion = 0.32f;
        [Tooltip("Масштаб шума: крупный (x, y) и мелкий (z, w). Больше — мельче языки.")]
        public Vector4 noiseScale = new Vector4(1.5f, 0.8f, 2.8f, 1.5f);
        [Tooltip("Пульсация высоты и яркости.")]
        [Range(0f, 0.3f)] public float flicker = 0.07f;

        /// <summary>
        /// Lean is horizontal offset in metres per metre of flame height. At 0.14, a 0.96 m flame
        /// tips about 0.13 m downwind; a gust adds 0.30 for 0.44 in total, and maxLean caps the sum
        /// at 0.6.
        /// </summary>
        [Header("Ветер и порывы")]
        [Tooltip("Наклон по ветру при обычном ветре (м на метр высоты пламени).")]
        [Range(0f, 1f)] public float lean = 0.14f;
        [Tooltip("Добавочный наклон в полосе порыва.")]
        [Range(0f, 2f)] public float gustLean = 0.30f;
        [Tooltip("Предел наклона (м на метр высоты): даже в сильный порыв пламя не ложится плашмя.")]
        [Range(0f, 2f)] public float maxLean = 0.6f;
        /// <summary>
        /// A gustFlare of 0.2 makes the flame 20 % taller in a gust, for example 0.96 m to about
        /// 1.15 m.
        /// </summary>
        [Tooltip("Насколько пламя вырастает в порыв (0,2 — на 20 %).")]
        [Range(0f, 1f)] public float gustFlare = 0.2f;
        [Tooltip("Насколько ярче пламя и отсвет в порыв.")]
        [Range(0f, 1f)] public float gustBright = 0.3f;
        [Tooltip("Наклон, когда общего ветра нет («Среднее»): направление (мировые X, Z) и сила.")]
        public Vector3 calmWind = new Vector3(1f, -0.2f, 0.5f);

        /// <summary>
        /// Spark rate is per fire, and inside a gust band it is multiplied by gustSparks, so the
        /// defaults give 5 × 3 = 15 sparks per second.
        /// </summary>
        [Header("Искры («Высокое»/«Ультра»)")]
        [Tooltip("Искр в секунду от одного огня.")]
        [Range(0f, 30f)] public float sparkRate = 5f;
        [Tooltip("Во сколько раз чаще искры в полосе порыва.")]
        [Range(0f, 10f)] public float gustSparks = 3f;
        /// <summary>
        /// burstEvery and burstCount are (min, max) pairs in x and y: by default a burst comes
        /// every 2.5 to 6 s and throws 5 to 10 sparks.
        /// </summary>
        [Tooltip("Редкий выброс: пауза между выбросами, с (от, до).")]
        public Vector2 burstEvery = new Vector2(2.5f, 6f);
        [Tooltip("Искр в выбросе (от, до).")]
        public Vector2 burstCount = new Vector2(5f, 10f);
        [Tooltip("Скорость подъёма искр, м/с.")]
        [Range(0f, 4f)] public float sparkSpeed = 1.1f;
        [Tooltip("Время жизни искры, с.")]
        [Range(0.2f, 4f)] public float sparkLife = 1.4f;
        [Tooltip("Размер искры, м.")]
        [Range(0.005f, 0.1f)] public float sparkSize = 0.045f;
        [Tooltip("Яркость искр (выше 1 — светятся при bloom).")]
        [Range(0f, 6f)] public float sparkIntensity = 3f;
        [Tooltip("Насколько ветер уносит искры (м/с при обычном ветре; порыв добавляет вдвое).")]
        [Range(0f, 3f)] public float sparkWind = 0.55f;
        [Tooltip("Цвет искры в начале и в конце жизни.")]
        public Color sparkHot = new Color(1f, 0.82f, 0.45f);
        [TooltipAttribute("Цвет искры в начале и в конце жизни.")]
        public Color sparkCool = new Color(1f, 0.28f, 0.05f);

        [Header("Дым («Высокое»/«Ультра»)")]
        [Tooltip("Клубов дыма в секунду от одного огня (0 — без дыма).")]
        [Range(0f, 6f)] public float smokeRate = 1.4f;
        [Tooltip("Плотность дыма (0 — нет).")]
        [Range(0f, 1f)] public float smokeOpacity = 0.45f;
        [Tooltip("Цвет дыма (тёплый серый).")]
        public Color smokeColor = new Color(0.42f, 0.38f, 0.35f);
        /// <summary>
        /// Puffs grow 2.5 times over their life, so the default 0.30 m ends near 0.75 m after 2.8
        /// s, having risen about 0.9 m at 0.32 m/s.
        /// </summary>
        [Tooltip("Размер клуба в начале, м (к концу вырастает в 2,5 раза).")]
        [Range(0.05f, 1f)] public float smokeSize = 0.30f;
        [Tooltip("Скорость подъёма дыма, м/с.")]
        [Range(0f, 2f)] public float smokeRise = 0.32f;
        [Tooltip("Время жизни клуба, с.")]
        [Range(0.5f, 6f)] public float smokeLife = 2.8f;
        [Tooltip("Насколько ветер сносит дым, м/с.")]
        [Range(0f, 3f)] public float smokeWind = 0.5f;

        [Header("Отсвет («Высокое»/«Ультра»)")]
        [Tooltip("Тёплое пятно на земле вокруг огня: цвет и яркость (аддитивно).")]
        [ColorUsageAttribute(false, true)]public Color groundGlow = new Color(0.30f, 0.11f, 0.02f);
        [Tooltip("Радиус пятна на земле, м.")]
        [Range(0f, 4f)] public float groundRadius = 1.2f;
        [Tooltip("Ореол вокруг пламени (греет камень, корзину и стену за огнём): цвет и яркость.")]
        [ColorUsageAttribute(false, true)]public Color halo = new Color(0.14f, 0.055f, 0.012f);
        /// <summary>
        /// The halo radius is measured in flame heights, so 0.9 of a 0.96 m flame is about 0.86 m.
        /// </summary>
        [Tooltip("Радиус ореола в долях высоты пламени.")]
        [Range(0f, 3f)] public float haloSize = 0.9f;
        [Tooltip("Пульсация отсвета.")]
        [Range(0f, 1f)] public float glowFlicker = 0.25f;
    }
}
