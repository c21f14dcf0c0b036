/*
 * Static access to per-arena colour themes. The library asset is loaded from Resources under
 * "ArenaThemes" on first use and cached. An arena's entry is found by its lighting asset, and each
 * entry stores the chosen theme id in PlayerPrefs under its own key or the shared default. Pick
 * turns a stored id into a theme, falling back to the first non-null one. SelectFor writes and
 * saves the choice, re-applies lighting and hero colours through Reapply, and raises Changed only
 * when the stored id actually changes.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Выбор темы арены. У каждой арены свой ассет со списком тем и своя настройка.
    /// </summary>
    public static class ArenaThemes
    {
        // Ключ PlayerPrefs по умолчанию. Не менять после выпуска.
        public const string Preference = "graphics.theme";

        /// <summary>
        /// Cache for Library. The getter reloads whenever this is null or destroyed, so a missing
        /// resource is searched for again on each access.
        /// </summary>
        static ArenaThemeLibrary library;
        /// <summary>
        /// Raised only by SelectFor after a changed id is saved, carrying the new id, which may be
        /// empty.
        /// </summary>
        public static event Action<string> Changed;

        public static ArenaThemeLibrary Library => library
            ? library
            : library = Resources.Load<ArenaThemeLibrary>("ArenaThemes");

        /// <summary>
        /// Returns the first entry that matches the lighting and has a non-empty themes array;
        /// entries with no themes are skipped. Null lighting, a missing library or a null arenas
        /// array return null.
        /// </summary>
        public static ArenaThemeLibrary.Arena EntryFor(ArenaLighting arenaLighting)
        {
            var libraryAsset = Library;
            if (!arenaLighting || !libraryAsset || libraryAsset.arenas == null)
            {
                return null;
            }
            foreach (var entry in libraryAsset.arenas)
            {
                if (entry != null && entry.arenaLighting == arenaLighting
                    && entry.themes != null && entry.themes.Length > 0)
                {
                    return entry;
                }
            }
            return null;
        }

        // Запись арены, к которой относится открытая настройка: арена сцены, иначе первая.
        public static ArenaThemeLibrary.Arena SettingsEntry
        {
            get
            {
                // Falls back to arenas[0] as it stands, even if that entry has no themes or is
                // null.
                var entry = EntryFor(WorldArt.RequestedLighting);
                if (entry != null)
                {
                    return entry;
                }
                var libraryAsset = Library;
                return libraryAsset && libraryAsset.arenas != null && libraryAsset.arenas.Length > 0
                    ? libraryAsset.arenas[0] : null;
            }
        }

        public static string KeyOf(ArenaThemeLibrary.Arena entry)
        {
            // Entries with an empty preferenceKey all share "graphics.theme", so their stored
            // choices are one and the same.
            return entry == null || string.IsNullOrEmpty(entry.preferenceKey)
                ? Preference : entry.preferenceKey;
        }

        public static string SelectedIdFor(ArenaThemeLibrary.Arena entry)
        {
            // Returns "" when nothing has been saved under the key yet.
            return entry == null ? "" : PlayerPrefs.GetString(KeyOf(entry), "");
        }

        public static string SelectedId => SelectedIdFor(SettingsEntry);

        public static ArenaTheme[] For(ArenaLighting arenaLighting) =>
            EntryFor(arenaLighting)?.themes ?? Array.Empty<ArenaTheme>();

        public static ArenaTheme[] SettingsThemes => SettingsEntry?.themes ?? Array.Empty<ArenaTheme>();

        // Ключ перевода подписи карточки «Цветовая тема».
        public static string SettingsNoteKey
        {
            get
            {
                var entry = SettingsEntry;
                return entry == null || string.IsNullOrEmpty(entry.noteKey)
                    ? "settings.graphics.theme_note" : entry.noteKey;
            }
        }

        /// <summary>
        /// Example: for themes [null, A "day", B "dark"], id "dark" returns B, while "night" or ""
        /// returns A, the first non-null theme. A null or empty array returns null.
        /// </summary>
        public static ArenaTheme Pick(ArenaTheme[] themes, string id)
        {
            if (themes == null || themes.Length == 0)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(id))
            {
                foreach (var theme in themes)
                {
                    if (theme && theme.id == id)
                    {
                        return theme;
                    }
                }
            }
            foreach (var theme in themes)
            {
                if (theme)
                {
                    return theme; // первая годная — тема по умолчанию
                }
            }
            return null;
        }

        public static ArenaTheme Resolve(ArenaLighting arenaLighting)
        {
            var entry = EntryFor(arenaLighting);
            // Null when the lighting has no entry with themes.
            return entry != null ? Pick(entry.themes, SelectedIdFor(entry)) : null;
        }

        /// <summary>
        /// Id выбранной темы, ровно как её предложит карточка настройки сегодня (пустая — тема
        /// не найдена).
        /// </summary>
        public static string EffectiveSettingsId
        {
            get
            {
                var theme = Pick(SettingsThemes, SelectedId);
                return theme ? theme.id : "";
            }
        }

        /// <summary>
        /// Тема активной арены для прохода постобработки; без арены — тема первой записи
        /// по значению PlayerPrefs.
        /// </summary>
        public static ArenaTheme PostProcessingTheme
        {
            get
            {
                // While a lighting is requested, this returns WorldArt.CurrentTheme rather than
                // resolving from PlayerPrefs. Otherwise it resolves against arenas[0].
                if (WorldArt.RequestedLighting)
                {
                    return WorldArt.CurrentTheme;
                }
                var libraryAsset = Library;
                var entry = libraryAsset && libraryAsset.arenas != null && libraryAsset.arenas.Length > 0
                    ? libraryAsset.arenas[0] : null;
                return entry != null ? Pick(entry.themes, SelectedIdFor(entry)) : null;
            }
        }

        public static string EffectiveIdFor(ArenaThemeLibrary.Arena entry)
        {
            var theme = entry == null ? null : Pick(entry.themes, SelectedIdFor(entry));
            return theme ? theme.id : "";
        }

        public static void Select(string id) => SelectFor(SettingsEntry, id);

        public static void SelectFor(ArenaThemeLibrary.Arena entry, string id)
        {
            // Normalising null to "" lets a request to clear match an empty stored value below.
            if (id == null)
            {
                id = "";
            }
            if (entry == null)
            {
                return;
            }
            var storedId = SelectedIdFor(entry);
            // Matching ids skip the write and the Changed event, but the light is still applied
            // again.
            if (id == storedId)
            {
                // Совпадение с памятью: свет всё равно применяется заново, без сохранения
                // и без события смены.
                Reapply();
                return;
            }
            // Saving at once keeps the choice if the app stops. Reapply runs before Changed, so
            // listeners see the new lighting already applied.
            PlayerPrefs.SetString(KeyOf(entry), id);
            PlayerPrefs.Save();
            Reapply();
            Changed?.Invoke(id);
        }

        public static void Reapply()
        {
            // Lighting is applied first, and then HeroReadability is told the theme changed.
            WorldArt.ApplyLighting(WorldArt.RequestedLighting);
            HeroReadability.ThemeChanged();
        }
    }
}
