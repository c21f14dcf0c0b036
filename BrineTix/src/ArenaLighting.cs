/*
 * Asset describing one arena's light and colour: sun, trilight ambient, fog, post-processing and
 * toning values. It also holds multipliers for painted surfaces that take no sun light, tints for
 * the arena 3 field, multipliers for the boss wave, and a flag allowing the post-processing pass.
 * Arena themes and theme library entries reference these assets, and library entries are looked up
 * by them. Values reach the scene through WorldArt.ApplyLighting. During play, editing an asset in
 * the inspector re-applies the requested lighting when the edited asset is the current or
 * requested one.
 */
using UnityEngine;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Arena lighting")]
    public sealed class ArenaLighting : ScriptableObject
    {
        [Header("Sun")]
        public Vector3 sunRotation = new Vector3(48f, -35f, 0f);
        public Color sunColor = new Color(1f, 0.902f, 0.729f);
        public float sunIntensity = 1.7f;
        [Range(0f, 1f)]
        public float shadowStrength = 0.65f;

        [Header("Ambient (trilight)")]
        public Color ambientSky = new Color(0.655f, 0.769f, 0.855f);
        public Color ambientEquator = new Color(0.529f, 0.596f, 0.565f);
        public Color ambientGround = new Color(0.255f, 0.298f, 0.341f);

        [Header("Fog")]
        public Color fogColor = new Color(0.161f, 0.278f, 0.345f);
        public float fogDensity = 0.011f;

        [Header("Post-processing")]
        [Tooltip("Включить экспозицию и цветовой фильтр ниже.")]
        public bool colorGrade;
        [Tooltip("Экспозиция в ступенях (при включённом colorGrade): +0,5 — светлее, −0,5 — темнее.")]
        public float postExposure;
        [Tooltip("Сила свечения ярких мест (огонь, портал, вспышки). 0 — без свечения.")]
        public float bloomIntensity = 0.3f;
        [Tooltip("С какой яркости начинается свечение: меньше — светится больше мест.")]
        public float bloomThreshold = 1f;
        [Tooltip("Насыщенность всей картинки, −100…100: меньше — спокойнее и менее жёлто-оранжево, 0 — без изменений.")]
        public float saturation = 7f;
        [Tooltip("Контраст всей картинки, −100…100: 0 — без изменений.")]
        public float contrast = 10f;
        [Tooltip("Цветовой фильтр (при включённом colorGrade): белый — без изменений; чуть голубоватый убирает желтизну.")]
        public Color colorFilter = Color.white;
        [Tooltip("Затемнение углов экрана, 0…1.")]
        public float vignette = 0.16f;

        [Header("Toning (baked into the colour-grading LUT: no per-pixel cost)")]
        [Tooltip("Включить раздельное тонирование и баланс белого ниже. Выключено — как прежде (арены без этого).")]
        public bool toning;
        public Color toningShadows = new Color(0.5f, 0.5f, 0.5f);
        public Color toningHighlights = new Color(0.5f, 0.5f, 0.5f);
        [Range(-100f, 100f)]
        public float toningBalance;
        [Tooltip("Баланс белого — температура (при включённом toning): меньше — холоднее и менее жёлто, больше — теплее. 0 — нейтрально.")]
        [Range(-100f, 100f)]
        public float temperature;
        [Tooltip("Баланс белого — оттенок (при включённом toning): меньше — зеленее, больше — пурпурнее.")]
        [Range(-100f, 100f)]
        public float tint;

        [Header("Окружение без постобработки (белый, 1 = как есть)")]
        [Tooltip("Множитель теневой стороны нарисованных поверхностей арены (плиты, камень, дерево, трава, стены). Их шейдеры берут свет из своих цветов, а не из солнца и Ambient, поэтому холодный или тёплый вид на «Среднем» задаётся здесь. Голубоватый — холодные тени.")]
        public Color envShadeTint = Color.white;
        [Tooltip("Множитель освещённой стороны тех же поверхностей. Чуть голубоватый или нейтральный — холоднее, желтоватый — теплее.")]
        public Color envLitTint = Color.white;
        [Tooltip("Множитель нарисованных куч обломков, наземных пятен и россыпи (они не освещаются солнцем).")]
        public Color envPaintTint = Color.white;
        [Tooltip("Насыщенность окружения без постобработки: 1 — как есть, 1,15 — сочнее, 0,85 — спокойнее. Герои и враги не меняются.")]
        [Range(0f, 2f)]
        public float envSaturation = 1f;
        [Header("Поле арены 3 (набор доски; только материалы с _ZoneTint 1)")]
        [Tooltip("Множитель цвета поля — плиты, тропа, швы, бордюр (Battlefield Board с _ZoneTint 1: материал поля арены 3). Белый — как есть. Даёт свою яркость и оттенок поля в каждой теме, независимо от окружения.")]
        public Color fieldTint = Color.white;
        [Tooltip("Множитель цвета камней бортика вокруг поля (вершины с зоной 1, GridWorldArt.BoardKit). Белый — как есть.")]
        public Color fieldRimTint = Color.white;

        [Header("Волна босса (ArenaBossMood; пока босс жив на показанном поле)")]
        [Tooltip("Арена реагирует на живого босса: свет ниже, кристаллы (ArenaBoardStyle.paintedPileBossMasks) фиолетовые. Выключено — как прежде. Управляется переключателем «Пульс разлома».")]
        public bool bossMood;
        [Tooltip("Множитель Ambient (небо, горизонт, земля) в полном настроении босса.")]
        public Color bossAmbientTint = Color.white;
        [Tooltip("Множитель цвета тумана.")]
        public Color bossFogTint = Color.white;
        [Tooltip("Множитель цвета солнца (луны).")]
        public Color bossSunTint = Color.white;
        /// <summary>
        /// Multiplies sunIntensity, so 0.6 on the default 1.7 gives a sun of 1.02 at full boss
        /// mood.
        /// </summary>
        [Tooltip("Множитель силы солнца (луны).")]
        public float bossSunIntensity = 1f;
        [Tooltip("Множитель цветового фильтра постобработки (при включённом colorGrade).")]
        public Color bossFilterTint = Color.white;
        [Tooltip("Сила фиолетового свечения кристаллов (0 — только перекраска).")]
        public float bossCrystalGlow = 1f;

        [Header("Постобработка")]
        [Tooltip("Цвета этого света подобраны под включённую постобработку: проход постобработки («Среднее», «Высокое», «Ультра» с включённым переключателем «Постобработка») включается только для таких арен (решение владельца 24.10.2026). Выключено — арена всегда без постобработки.")]
        public bool postProcessingReady;

        /// <summary>
        /// Unity calls this after inspector edits. In edit mode it does nothing, so assets can be
        /// edited without a running scene.
        /// </summary>
        void OnValidate()
        {
            // Только в игре и только для света, который арена использует или запросила.
            if (!Application.isPlaying)
            {
                return;
            }
            // Either match triggers a refresh, but the requested lighting is always the one
            // applied. Editing the current asset while another is requested therefore applies the
            // requested one.
            if (WorldArt.CurrentLighting == this || WorldArt.RequestedLighting == this)
            {
                WorldArt.ApplyLighting(WorldArt.RequestedLighting);
            }
        }
    }
}
