using System;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Темы расцветки по аренам (решение владельца 25.10.2026): у каждой арены свой список
    /// тем, свой ключ сохранения в PlayerPrefs и своя настройка «Цветовая тема». Запись
    /// арены находится по свету (<see cref="ArenaLighting"/>), который задаёт префаб арены.
    /// </summary>
    [CreateAssetMenuAttribute(menuName = "BrineTix/Arena theme library")]
    public sealed class ArenaThemeLibrary : ScriptableObject
    {
        /// <summary>
        /// Searched in order by ArenaThemes.EntryFor. The first entry with this lighting and a
        /// non-empty theme list wins.
        /// </summary>
        public Arena[] arenas = Array.Empty<Arena>();

        [Serializable]
        public sealed class Arena
        {
            [Tooltip("Свет, который задаёт префаб арены (ArenaEnvironment.lighting): по нему находится список тем.")]
            public ArenaLighting arenaLighting;
            [Tooltip("Темы арены в порядке показа; первая — тема по умолчанию.")]
            public ArenaTheme[] themes = Array.Empty<ArenaTheme>();
            [Tooltip("Ключ PlayerPrefs выбора темы этой арены (у каждой арены свой). Пусто — «graphics.theme» (ключ арены 1 с 25.10.2026). Не менять после выпуска.")]
            public string preferenceKey = "";
            [Tooltip("Ключ перевода подписи карточки «Цветовая тема» для этой арены. Пусто — settings.graphics.theme_note.")]
            public string noteKey = "";
        }
    }
}
