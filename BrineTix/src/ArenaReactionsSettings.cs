/*
 * Holds arena reaction tuning as a Unity asset made from the Create menu. The class has no
 * methods, so every value here is read by other components. The fields are grouped under their
 * Headers: the rift pulse on boss-wave beats, the gust at wave start, the build-up of beats toward
 * the boss exit, how much each lit part brightens per beat, painted-decor targets, and the push
 * ring that bends grass. Range attributes only clamp Inspector sliders, so values set from script
 * are not held to them.
 */
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Настройки реакции арены на разлом.
    /// Здесь задаются пульс разлома на ударах волны босса и порыв ветра на старте волны.
    /// Здесь же — кольцо толчка, от которого клонятся пшеница и трава.
    /// </summary>
    [CreateAssetMenu(menuName = "BrineTix/Arena reactions", fileName = "Arena reactions")]
    public sealed class ArenaReactionsSettings : ScriptableObject
    {
        [Header("Пульс разлома на волне босса (все уровни)")]
        [Tooltip("С какого уровня графики пульсирует разлом: 0 «Низкое» … 3 «Ультра» (4 — нигде: только порыв). Пульс — только яркость портала, пятна света, дымки и света на нарисованных кучах, без новых отрисовок.")]
        [Range(0, 4)] public int pulseMinimumLevel;
        /// <summary>
        /// Like tintDecorBoost below, this field has no initializer and starts at 0 in a new asset,
        /// unlike most fields here that carry tuned defaults.
        /// </summary>
        [Tooltip("Насколько ярче свечение кристаллов декора при ударе силы 1 (1 — вдвое).")]
        [Range(0f, 4f)] public float glowDecorBoost;
        [Tooltip("Насколько ярче трещины при ударе силы 1 (1 — вдвое).")]
        [Range(0f, 3f)] public float tintDecorBoost;
        /// <summary>
        /// Both bools below start false in a new asset.
        /// </summary>
        [Tooltip("Трещины и фиолетовый отсвет на нарисованных кучах — только при «Портал и окружение» (при «Только портал» бьются портал и кристаллы). Выкл. — как на арене 1: всё, кроме кольца, и при «Только портал».")]
        public bool surroundingsNeedFull;
        [Tooltip("Настроение на волне босса (ArenaBossMood) на этой арене, даже если у света темы оно выключено (арена 2: огонь и дым чуть сильнее; свет не меняется). На аренах 1 и 3 выкл.")]
        public bool bossMood;
        [Header("Порыв на старте волны («Высокое», «Ультра» — где есть ветер)")]
        [Tooltip("Сила порыва ArenaWind.Gust на старте каждой волны (0 — без порыва; 1 — вдвое сильнее обычного ветра; выше ~1 огонь упирается в предел наклона).")]
        [Range(0f, 2f)] public float waveGust = 0.7f;
        /// <summary>
        /// With the default 2.6 s and the tooltip's split, the rise takes 0.52 s and the fall takes
        /// the last 1.17 s, leaving 0.91 s at full strength between them.
        /// </summary>
        [Tooltip("Длительность порыва, с (нарастание 20 %, спад последние 45 %).")]
        [Range(0.5f, 6f)] public float waveGustDuration = 2.6f;
        [Tooltip("Сила порыва на старте волны босса (вместо обычного; 0 — только пульс разлома).")]
        [Range(0f, 2f)] public float bossWaveGust = 0.45f;
        /// <summary>
        /// The 4, 8 and 12 s times quoted on the step fields below match this default of 4 s.
        /// </summary>
        [Tooltip("Удар на старте волны босса, затем каждые столько секунд, пока босс не вышел (0 — только на старте и перед выходом).")]
        [Range(0f, 10f)] public float beatInterval = 4f;
        /// <summary>
        /// Step strengths default to 1, 1.15, 1.15 and 1.30, so each beat is at least as strong as
        /// the one before.
        /// </summary>
        [Tooltip("Нарастание к выходу босса. Удар 1 (на старте волны): одиночный медленный, сила.")]
        [Range(0f, 2f)] public float step1Strength = 1f;
        [Tooltip("Удар 2 (через 4 с): одиночный медленный, чуть больше.")]
        [Range(0f, 2f)] public float step2Strength = 1.15f;
        [Tooltip("Удар 3 (через 8 с): двойной быстрый, по размеру как второй.")]
        [Range(0f, 2f)] public float step3Strength = 1.15f;
        [Tooltip("Удар 4 и дальше (12 с, 16 с…, если босс ещё не вышел): двойной быстрый, чуть больше.")]
        [Range(0f, 2f)] public float step4Strength = 1.30f;
        /// <summary>
        /// The default 1.30 equals step4Strength, so with defaults the final beat is the same size
        /// as the later steady ones.
        /// </summary>
        [Tooltip("Последний удар — прямо перед выходом босса: двойной быстрый, не меньше текущей ступени (0 — без него). После него разлом спокоен до конца волны.")]
        [Range(0f, 2f)] public float emergeStrength = 1.30f;
        [Tooltip("Последний удар заканчивается за столько секунд до выхода босса (по таймеру выхода в снимке матча).")]
        [Range(0f, 1f)] public float exitMargin = 0.1f;
        [Tooltip("Если до выхода босса после предыдущего удара меньше места, чем длится последний, он играется быстрее — но не быстрее этой доли обычной скорости (иначе пропускается).")]
        [Range(0.3f, 1f)] public float minClimaxSpeed = 0.6f;
        [Tooltip("Когда босс вышел, всё, что ещё пульсирует, гаснет за столько секунд; дальше в этой волне ударов нет.")]
        [Range(0.05f, 1f)] public float exitFade = 0.2f;
        /// <summary>
        /// With the defaults a slow beat lasts 0.45 + 0.95 = 1.4 s, well inside the 4 s
        /// beatInterval.
        /// </summary>
        [Tooltip("Медленный удар (1-й и 2-й): нарастание, с (плавно).")]
        [Range(0.05f, 1.5f)] public float beatAttack = 0.45f;
        [Tooltip("Медленный удар: спад, с (плавно). Весь удар — нарастание + спад.")]
        [Range(0.1f, 2.5f)] public float beatFall = 0.95f;
        /// <summary>
        /// With the defaults one fast double beat lasts 0.32 + 0.6 + 0.3 + 0.32 + 0.6 = 2.14 s,
        /// with doubleGap between the two pushes.
        /// </summary>
        [Tooltip("Быстрый двойной удар (3-й и дальше, последний): нарастание каждого толчка, с.")]
        [Range(0.05f, 1f)] public float fastAttack = 0.32f;
        [Tooltip("Быстрый двойной удар: спад каждого толчка, с.")]
        [Range(0.1f, 1.5f)] public float fastFall = 0.6f;
        [Tooltip("Пауза между толчками двойного удара, с.")]
        [Range(0f, 1f)] public float doubleGap = 0.3f;
        [Header("Что светлеет в ударе (в долях: 1 — вдвое ярче при ударе силы 1)")]
        [Tooltip("Обод и вихрь портала.")]
        [Range(0f, 3f)] public float portalGlow = 1.1f;
        /// <summary>
        /// The default 0.07 means the portal grows by 7 % of its size on a strength-1 beat.
        /// </summary>
        [Tooltip("Портал на миг чуть увеличивается (доля размера при ударе силы 1; основание овала остаётся на дороге).")]
        [Range(0f, 0.15f)] public float portalSwell = 0.07f;
        [Tooltip("Фиолетовый свет разлома на нарисованных кучах и предметах вокруг (кристаллы, обломки, порча у разлома — PaintedPileLights; на тех уровнях, где у куч есть объём): добавка к его обычной силе.")]
        [Range(0f, 4f)] public float paintedLight = 1.8f;
        [Tooltip("Свечение 3D-кристаллов разлома (в игре на арене 1 их заменяют нарисованные кристаллы — тогда действует Painted Light).")]
        [Range(0f, 3f)] public float crystalGlow = 0.7f;
        [Tooltip("Свечение 3D-трещин разлома (материал доски, только фиолетовое свечение; в игре их заменяет нарисованная порча — тогда действует Painted Light).")]
        [Range(0f, 3f)] public float crackGlow = 1.1f;
        [Tooltip("Фиолетовое пятно света на земле у разлома (Rift light).")]
        [Range(0f, 5f)] public float groundGlow = 2.5f;
        [Tooltip("Фиолетовая дымка у разлома.")]
        [Range(0f, 2f)] public float hazeGlow = 0.5f;
        [Tooltip("Сколько фиолетовых искр выбрасывает разлом при ударе силы 1 (0 — нет).")]
        [Range(0, 40)] public int moteBurst = 16;

        /// <summary>
        /// These three fields start at neutral values: mediumPulse 1 keeps full strength below
        /// High, and both decor ids start as empty strings.
        /// </summary>
        [Header("Нарисованный разлом и уровни (арена 2; значения по умолчанию ничего не меняют)")]
        [Tooltip("Доля силы удара ниже «Высокого» (на уровнях от Pulse Minimum Level до «Среднего»): 1 — как на «Высоком», 0,5 — облегчённо.")]
        [Range(0f, 1f)] public float mediumPulse = 1f;
        [Tooltip("Нарисованный декор доски (ArenaBoardStyle.paintedDecor, id), чьё свечение по маске (_GlowStrength) пульсирует в ударе: на арене 2 — кристаллы пролома «landmark_breach». Пусто — нет.")]
        public string glowDecor = "";
        [Tooltip("Нарисованный декор доски, чей цвет (_Tint) светлеет в ударе: на арене 2 — фиолетовые трещины на дороге «rift_cracks». Пусто — нет.")]
        public string tintDecor = "";

        [Header("Пшеница и трава клонятся от разлома («Высокое», «Ультра»)")]
        [Tooltip("Насколько гнётся трава в кольце толчка (в тех же долях, что наклон в полосе порыва ветра Gust Strength; 0 — нет).")]
        [Range(0f, 6f)] public float radialBend = 3.6f;
        [Tooltip("Скорость, с которой кольцо толчка расходится от разлома, м/с.")]
        [Range(1f, 20f)] public float ringSpeed = 5.5f;
        [Tooltip("Полуширина кольца, м.")]
        [Range(0.3f, 4f)] public float ringWidth = 1.8f;
        /// <summary>
        /// With the defaults the ring is 2 × 1.8 = 3.6 m wide and reaches 9 m after about 9 / 5.5 ≈
        /// 1.64 s.
        /// </summary>
        [Tooltip("Дальность: на этом расстоянии от разлома толчок сходит на нет, м.")]
        [Range(2f, 20f)] public float ringReach = 9f;
    }
}
