/*
 * Holds one validated music catalog in static state and answers ownership and playback questions
 * against it. Configure must succeed before Current, Find, Owned, Owns or the profile overload of
 * ResolveSlot are used, because Current throws while nothing is installed. Configure runs Validate
 * and installs the document only when no problems are found. Ownership combines catalog default
 * tracks with ids in the profile's music list, and ResolveSlot turns a chosen track into the one
 * that plays in a slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    [Serializable] public sealed class MusicCatalogDocument
    {
        public List<MusicTrackInfo> tracks;
    }

    [Serializable] public sealed class MusicTrackInfo
    {
        public string id, title, author, display, section, theme, themeTitle, themeCaption;
        public string defaultSlot, source, clip, achievement;
        public string passTrack;
        public bool obtainable, remote;
        public int tier, rarity, passLevel;
        public long price;
        public double duration;
    }

    /// <summary>
    /// Каталог музыки и правило, по которому трек становится играющим. Без зависимостей Unity: и клиент,
    /// и серверные тесты проверяют одни документы. Содержимое — только из документа конфигурации
    /// (Resources/Audio/music-catalog.json).
    /// </summary>
    public static class MusicCatalog
    {
        public const string Default = "default", Achievement = "achievement", Shop = "shop", BattlePass = "battle_pass", None = "none";
        public const string MenuSlot = "menu", BattleSlot = "battle";

        /// <summary>
        /// Null until Configure succeeds; a rejected document leaves any earlier one in place.
        /// </summary>
        static MusicCatalogDocument current;

        public static bool Loaded => current != null;

        public static MusicCatalogDocument Current =>
            current ?? throw new InvalidOperationException("Каталог музыки не загружен (Resources/Audio/music-catalog.json)");

        public static void Configure(MusicCatalogDocument document)
        {
            var problems = Validate(document);
            if (problems.Count > 0) throw new InvalidOperationException("Каталог музыки: " + string.Join("; ", problems));
            current = document;
        }

        /// <summary>
        /// Null or empty ids return null without touching Current; otherwise the result is the
        /// first track with that id, and Validate keeps ids unique.
        /// </summary>
        public static MusicTrackInfo Find(string id) => string.IsNullOrEmpty(id) ? null : Current.tracks.FirstOrDefault(t => t.id == id);
        public static bool IsDefault(string id) => Find(id)?.source == Default;

        /// <summary>
        /// Default tracks come first in catalog order, then profile ids that exist in the catalog
        /// and are not already listed; a null profile or a null music list yields only the
        /// defaults.
        /// </summary>
        public static List<string> Owned(ProfileProgress p)
        {
            var ids = Current.tracks.Where(t => t.source == Default).Select(t => t.id).ToList();
            foreach (var id in p?.music ?? new List<string>())
                if (Find(id) != null && !ids.Contains(id)) ids.Add(id);
            return ids;
        }

        /// <summary>
        /// An id missing from the catalog is never owned, even if the profile lists it.
        /// </summary>
        public static bool Owns(ProfileProgress p, string id) => Find(id) != null && (IsDefault(id) || p?.music?.Contains(id) == true);
        /// <summary>
        /// Unlike Owns, this does not check the catalog; p must not be null, and an id already
        /// present is not added twice.
        /// </summary>
        public static void Grant(ProfileProgress p, string id) { if (p.music == null) p.music = new List<string>(); if (!p.music.Contains(id)) p.music.Add(id); }

        /// <summary>Какой трек играет в слоте: выбранный и разрешённый, иначе встроенный трек слота.</summary>
        public static string ResolveSlot<T>(IEnumerable<T> tracks, Func<T, string> id, Func<T, string> section, Func<T, string> defaultSlot,
                                            string slot, string chosen, Func<string, bool> owns)
        {
            // After null entries are dropped, the fallback order is: the chosen id if it is in the
            // list and owned, then the first owned track whose section is the slot, then the first
            // track whose defaultSlot is the slot even if it is not owned, then the first track,
            // and finally an empty string. Example: if chosen is not owned and no owned track has
            // section menu, the menu default is returned.
            var list = (tracks ?? Enumerable.Empty<T>()).Where(t => t != null).ToList();
            if (!string.IsNullOrEmpty(chosen) && list.Any(t => id(t) == chosen) && owns(chosen))
                return chosen;
            foreach (var t in list) if (section(t) == slot && owns(id(t))) return id(t);
            foreach (var t in list) if (defaultSlot(t) == slot) return id(t);
            return list.Count > 0 ? id(list[0]) : "";
        }

        public static string ResolveSlot(ProfileProgress p, string slot, string chosen) => ResolveSlot(Current.tracks,
            t => t.id, t => t.section, t => t.defaultSlot, slot, chosen, id => Owns(p, id));

        /// <summary>
        /// Collects every problem instead of stopping at the first, except that a null or empty
        /// track list returns one issue at once. Each source has its own required fields, and
        /// fields that belong to other sources must keep neutral values: empty achievement and tier
        /// 0, price 0 and rarity -1, empty passTrack and passLevel 0.
        /// </summary>
        public static List<string> Validate(MusicCatalogDocument d)
        {
            var issues = new List<string>();
            if (d?.tracks == null || d.tracks.Count == 0) { issues.Add("нет треков"); return issues; }
            var ids = new HashSet<string>();
            foreach (var t in d.tracks)
            {
                if (t == null) { issues.Add("пустой трек"); continue; }
                var name = "трек " + t.id;
                if (string.IsNullOrEmpty(t.id) || !ids.Add(t.id)) issues.Add(name + ": id пуст или повторяется");
                if (string.IsNullOrWhiteSpace(t.display)) issues.Add(name + ": нет названия");
                if (t.source == Default)
                {
                    if (!t.obtainable || (t.defaultSlot != MenuSlot && t.defaultSlot != BattleSlot)) issues.Add(name + ": трек по умолчанию — obtainable и слот menu/battle");
                }
                else if (t.source == Achievement)
                {
                    // Tracks without a slot need defaultSlot to equal the empty string exactly; a
                    // null defaultSlot fails this check.
                    if (!t.obtainable || string.IsNullOrEmpty(t.achievement) || t.tier < 1 || t.defaultSlot != "")
                        issues.Add(name + ": трек за достижение — obtainable, achievement, tier ≥ 1, без слота");
                }
                else if (t.source == Shop)
                {
                    if (!t.obtainable || t.price < 1 || t.rarity < 0 || t.rarity > 4 || t.defaultSlot != "")
                        issues.Add(name + ": трек из магазина — obtainable, цена ≥ 1, редкость 0…4, без слота");
                }
                else if (t.source == BattlePass)
                {
                    if (!t.obtainable || (t.passTrack != "free" && t.passTrack != "paid") || t.passLevel < 1 || t.defaultSlot != "")
                        issues.Add(name + ": трек из боевого пропуска — obtainable, дорожка free/paid, уровень ≥ 1, без слота");
                }
                else if (t.source == None)
                {
                    if (t.obtainable || t.defaultSlot != "") issues.Add(name + ": недоступный трек — obtainable false, без слота");
                }
                else
                    issues.Add(name + ": неизвестный источник " + t.source);
                if (t.source != Achievement && (!string.IsNullOrEmpty(t.achievement) || t.tier != 0))
                    issues.Add(name + ": achievement и tier только у треков за достижение");
                if (t.source != Shop && (t.price != 0 || t.rarity != -1))
                    issues.Add(name + ": цена и редкость только у треков из магазина");
                if (t.source != BattlePass && (!string.IsNullOrEmpty(t.passTrack) || t.passLevel != 0))
                    issues.Add(name + ": passTrack и passLevel только у треков из боевого пропуска");
                if (t.source == Default && t.remote) issues.Add(name + ": трек по умолчанию должен быть встроен в сборку (remote false)");
                // Written as a negation so that NaN fails along with zero and negative durations.
                if (!(t.duration > 0)) issues.Add(name + ": нет длительности duration");
            }
            foreach (var slot in new[] { MenuSlot, BattleSlot })
            {
                // Null entries are skipped; having zero or two default tracks for menu or battle
                // both fail.
                if (d.tracks.Count(t => t != null && t.source == Default && t.defaultSlot == slot) != 1)
                    issues.Add("нужен ровно один трек по умолчанию для слота " + slot);
            }
            return issues;
        }
    }
}
