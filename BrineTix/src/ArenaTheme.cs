using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// One colour theme of the arena — «Темы расцветки поля» в «Настройках» (решение владельца
    /// 25.10.2026): мягкая, дневная, тёмная, чёрно-белая. Темой задаётся свет арены
    /// и цвет наших героев; монстры и боссы в темы не входят. Хранится на устройстве игрока
    /// (<see cref="ArenaThemes"/> и его ключ PlayerPrefs).
    /// </summary>
    [CreateAssetMenu(menuName = "BrineTix/Arena theme")]
    public sealed class ArenaTheme : ScriptableObject
    {
        /// <summary>
        /// Matched by exact string against the saved value in ArenaThemes.Pick. If the id is
        /// renamed, a saved choice no longer matches and the arena falls back to its first theme.
        /// </summary>
        [Tooltip("Постоянный идентификатор темы: хранится на устройстве игрока (graphics.theme). Не менять после выпуска.")]
        public string id = "";
        [Tooltip("Ключ перевода названия темы (settings.graphics.theme.*).")]
        public string nameKey = "";
        [Tooltip("Маленькая картинка темы для настроек.")]
        public Texture2D preview;
        [Header("Свет")]
        [Tooltip("Свет и цвет арены в этой теме. Пусто — свет из префаба арены.")]
        public ArenaLighting lighting;
        [Tooltip("Без постобработки на любом уровне графики, даже если переключатель «Постобработка» включён.")]
        public bool noPostProcessing;
        [Tooltip("Сколько светлые верхушки куч сохраняют свой цвет: 0 — затемняется вся куча ровно.")]
        [Range(0f, 1f)] public float debrisKeepHighlights;
        [Header("Наши герои")]
        [Tooltip("Насколько наши герои теплее цветом (HeroReadability.heroWarmColour). 0 — как есть (решение владельца 25.10.2026 для всех тем).")]
        [Range(0f, 1f)] public float heroWarmth;
        [Header("Кучи обломков (белый, 1, 0 = как есть)")]
        [Tooltip("Множитель цвета нарисованных куч и россыпи вокруг них. Белый — без изменений; (0,82; 0,80; 0,78) — тише.")]
        public Color debrisTint = Color.white;
        [Tooltip("Насыщенность куч: 1 — как есть, 0,75 — спокойнее, 0 — серые.")]
        [Range(0f, 1.5f)] public float debrisSaturation = 1f;

        /// <summary>
        /// Edits to the theme currently applied in Play mode relight the arena and recolour heroes
        /// at once. Edits to any other theme show only after it is picked.
        /// </summary>
        void OnValidate()
        {
            if (Application.isPlaying && WorldArt.CurrentTheme == this)
            {
                ArenaThemes.Reapply();
            }
        }
    }
}
