/*
 * Loads and checks the achievement document, and turns a player profile into per-tier progress,
 * display views and reward grants. Configure runs Validate and stores the document only when no
 * problems are found; Current throws until that happens. For each achievement a Track reads the
 * condition value once through Value, then works out which tiers are reached, visible, claimed and
 * ready. View and State build the screen data from Tracks. A claim goes through Resolve, which
 * lists the tier's rewards with ownership and chest arena, and then Grant, which writes chests,
 * cosmetics and music into the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    public static class AchievementRules
    {
        public const string Combat = "combat";
        public const string Alliance = "alliance";
        public const string Cosmetic = "cosmetic";
        public const string Special = "special";

        /// <summary>
        /// Validate rejects any achievement whose category is not in this list.
        /// </summary>
        public static readonly string[] Categories = { Combat, Alliance, Cosmetic, Special };

        // Источник награды в истории сундуков и наград профиля.
        public const string Source = "achievement";

        // Названия ступеней качества, от первой к последней.
        public static readonly string[] Qualities = { "Бронза", "Серебро", "Золото", "Платина", "Алмаз" };

        /// <summary>
        /// Shared by all callers. It stays null until Configure succeeds, and a failed Configure
        /// leaves the previous document in place.
        /// </summary>
        private static AchievementDocument current;

        public static string Version { get; private set; } = "";

        public static bool Loaded => current != null;

        public static AchievementDocument Current
        {
            get => current ?? throw new InvalidOperationException("Достижения не загружены (Resources/Achievements.json)");
        }

        /// <summary>
        /// Validation runs before any assignment. On errors the exception lists every problem
        /// joined with "; ", and neither the document nor Version changes.
        /// </summary>
        public static void Configure(AchievementDocument document, string version = "custom")
        {
            var problems = Validate(document);
            if (problems.Count > 0) throw new InvalidOperationException("Достижения: " + string.Join("; ", problems));
            current = document;
            Version = version;
        }

        /// <summary>
        /// Returns null when no achievement has this id; ids are unique only in a document that
        /// passed Validate.
        /// </summary>
        public static AchievementDef Find(AchievementDocument d, string id) =>
            d.achievements.FirstOrDefault(a => a.id == id);

        // Ступень в дедупликации между устройствами: достижение с двумя ступенями — два решения.
        public static string Key(AchievementDef a, int tier) => a.id + ":" + tier;

        /// <summary>
        /// Quality is 1-based: 1 gives the first name and 5 the last. Zero, negatives and anything
        /// above the list length give an empty string.
        /// </summary>
        public static string QualityName(int quality) =>
            quality >= 1 && quality <= Qualities.Length ? Qualities[quality - 1] : "";

        // Типы, у которых есть свой один-единственный параметр; у прочих value обязан быть нулём.
        private static readonly string[] Valued = { "star_matches", "alliance_races", "alliance_wins" };
        /// <summary>
        /// Any condition type outside this list fails Validate, and Value returns 0 for it.
        /// </summary>
        public static readonly string[] Types =
        {
            "ai_low_wins", "ai_medium_wins", "ai_high_wins", "ranked_wins", "casual_wins", "training_wave",
            "star_matches", "alliance_races", "alliance_wins", "arena", "chests_opened", "skins",
            "cosmetics", "shop_purchases", "real_purchase", "pass_level", "weekly_norms", "login_days",
            "daily_chests",
        };

        /// <summary>
        /// These are the reward types Validate accepts. Resolve sends coins, crystals and fragments
        /// to the wallet and records the rest only as items.
        /// </summary>
        public static readonly string[] RewardTypes =
            { "coins", "crystals", "fragments", "chest", "title", "frame", "banner", "music" };

        /// <summary>
        /// Returns -1 for an empty race, when balance data or its race list is absent, or when no
        /// race has this id. Otherwise it returns the position in Balance.Data.races, which Value
        /// passes to the alliance-wins counter.
        /// </summary>
        public static int RaceIndex(string race) =>
            string.IsNullOrEmpty(race) || Balance.Data?.races == null
                ? -1
                : System.Array.FindIndex(Balance.Data.races, x => x != null && x.id == race);

        /// <summary>
        /// Counts unlocked avatar and banner cosmetics that have a non-empty id, plus every
        /// unlocked emotion; other categories are not counted.
        /// </summary>
        public static int OwnedCosmetics(ProfileProgress p)
        {
            int basics = ProfileCatalog.Cosmetics.Count(c => c.category is "avatar" or "banner" && c.id != "" && c.Unlocked(p));
            return basics + ProfileCatalog.Emotions.Count(e => e.Unlocked(p));
        }

        /// <summary>
        /// A missing skin list counts as zero. Ids the skin catalog does not know are ignored, and
        /// repeated ids count once.
        /// </summary>
        public static int OwnedSkins(ProfileProgress p) =>
            (p.skins ?? new List<string>()).Where(id => SkinCatalog.Find(id) != null).Distinct().Count();

        /// <summary>
        /// Arena targets are 1-based arena numbers. Arena n up to d.arenas needs the threshold of
        /// map n-1, and any higher number means the league threshold: with arenaStep 100 and 5
        /// arenas, arena 3 needs 200 and arena 6 needs RankedRules.LeagueThreshold.
        /// </summary>
        public static int ArenaRating(RankedDocument d, int arena) =>
            arena <= d.arenas ? ArenaAccess.Threshold(d, arena - 1) : RankedRules.LeagueThreshold(d);

        /// <summary>
        /// Only title, frame, banner and music rewards can be owned. Coins, crystals, fragments and
        /// chests always give false, and music gives false while its catalog is not loaded.
        /// </summary>
        public static bool Owned(ProfileProgress p, AchievementReward r) =>
            IsCosmetic(r.type)
                ? ProfileCatalog.Cosmetic(r.type, r.id)?.Unlocked(p) == true
                : r.type == "music" && MusicCatalog.Loaded && MusicCatalog.Owns(p, r.id);

        private static bool IsCosmetic(string type) => type == "title" || type == "frame" || type == "banner";

        // Текущее значение условия по результатам, которые уже пишет игра.
        public static int Value(AchievementDef a, ProfileProgress p, AchievementFacts f)
        {
            // Missing facts or counters are replaced with empty objects, so fact-based and
            // counter-based conditions read 0 instead of failing.
            f ??= new AchievementFacts();
            var c = p.achievementCounters ?? new AchievementCounters();
            switch (a.type)
            {
                case "ai_low_wins": return p.lowAiWins;
                case "ai_medium_wins": return p.mediumAiWins;
                case "ai_high_wins": return p.highAiWins;
                case "ranked_wins": return p.ranked?.wins ?? 0;
                case "casual_wins": return p.casual?.wins ?? 0;
                case "training_wave": return p.endlessWave;
                // The three parameterised types pass a.value to the counters; alliance_wins also
                // passes the race position from RaceIndex.
                case "star_matches": return c.MatchesWithStars(a.value);
                case "alliance_races": return c.RacesWithAlliance(a.value);
                case "alliance_wins": return c.WinsWithAlliance(RaceIndex(a.race), a.value);
                // Uses the best rating across all seasons, not the current one.
                case "arena": return ArenaAccess.BestRatingEver(p);
                case "chests_opened": return f.chestsOpened;
                case "skins": return OwnedSkins(p);
                case "cosmetics": return OwnedCosmetics(p);
                case "shop_purchases": return f.shopPurchases;
                case "real_purchase": return p.firstPurchase != false ? 1 : 0;
                case "pass_level": return f.passLevel;
                case "weekly_norms": return f.weeklyNorms;
                case "login_days": return f.loginDays;
                case "daily_chests": return c.dailyChests;
                // Unknown types count as zero, so their tiers, whose targets are at least 1 after
                // validation, are never reached.
                default: return 0;
            }
        }

        // Порог ступени в показе и проверке: отметка арены считается от текущих порогов.
        public static int Target(AchievementDef a, AchievementTier t) =>
            a.type == "arena" ? ArenaRating(RankedRules.Current, t.target) : t.target;

        // Одна ступень для показа: пункты и доля.
        public static AchievementView View(AchievementRules.Track t, ProfileProgress p, int arena)
        {
            var a = t.def;
            int current = t.Current;
            // Current is -1 once every visible tier is claimed. The view then shows the highest
            // visible tier: with three visible, claimed tiers it shows index 2, displayed as tier
            // 3.
            bool completed = current < 0;
            if (completed) current = Enumerable.Range(0, a.tiers.Count).Where(t.Visible).DefaultIfEmpty(0).Max();
            var tier = a.tiers[current];
            int target = Target(a, tier);
            // For a completed achievement, progress is raised to at least the target so the bar
            // shows full. Once completed, ready is false and no reward is marked owned.
            var v = new AchievementView
            {
                id = a.id, category = a.category, type = a.type, title = a.title, icon = a.icon,
                note = a.note ?? "", description = tier.description,
                tier = current + 1, tiers = t.VisibleCount, quality = tier.quality, qualityName = QualityName(tier.quality),
                progress = completed ? Math.Max(t.value, target) : t.value, target = target,
                // Все открытые ступени, а не одна текущая.
                claimedTiers = t.ClaimedCount, readyTiers = t.ReadyCount,
                ready = !completed && t.Ready(current), completed = completed,
            };
            // Chest rewards carry the player's arena clamped by ChestLoot.ClampArena; every other
            // reward gets arena 0.
            foreach (var r in tier.rewards)
                v.rewards.Add(new AchievementRewardView
                {
                    type = r.type, id = r.id ?? "", amount = r.amount,
                    arena = r.type == "chest" ? ChestLoot.ClampArena(arena) : 0, owned = !completed && Owned(p, r),
                });
            return v;
        }

        /// <summary>
        /// Builds one Track and one view per achievement, in document order. It sums claimed tiers,
        /// visible tiers and ready tiers; a hidden tier that is not yet visible adds to none of the
        /// totals.
        /// </summary>
        public static AchievementState State(AchievementDocument d, string version, ProfileProgress p,
            AchievementFacts f, System.Collections.Generic.ICollection<string> claimed, int arena)
        {
            var s = new AchievementState { version = version };
            foreach (var a in d.achievements)
            {
                var t = new AchievementRules.Track(a, p, f, claimed);
                s.claimed += t.ClaimedCount;
                s.total += t.VisibleCount;
                s.claimable += t.ReadyCount;
                s.achievements.Add(View(t, p, arena));
            }
            return s;
        }

        /// <summary>
        /// Copies only the three totals, without the per-achievement views.
        /// </summary>
        public static AchievementSummary Summary(AchievementState s)
        {
            return new AchievementSummary { claimed = s.claimed, total = s.total, claimable = s.claimable };
        }

        // Разрешение ступени: список выдаваемых сущностей как у заданий.
        public static AchievementGrant Resolve(AchievementDef a, int tier, ProfileProgress p, int arena)
        {
            var grant = new AchievementGrant();
            // The arena is clamped once and reused for every chest reward of the tier.
            arena = ChestLoot.ClampArena(arena);
            // tier is 1-based, matching Key, so tier 1 reads a.tiers[0]; a value outside
            // 1..tiers.Count throws on the list index.
            foreach (var r in a.tiers[tier - 1].rewards)
            {
                // Every reward becomes an item, including currency that also goes into the wallet.
                var c = new AchievementClaimed { achievement = a.id, tier = tier, type = r.type, id = r.id ?? "", amount = r.amount };
                switch (r.type)
                {
                    case "coins": grant.wallet.Add(new KeyValuePair<string, long>("coins", r.amount)); break;
                    case "crystals": grant.wallet.Add(new KeyValuePair<string, long>("crystals", r.amount)); break;
                    // Fragments use the reward id as the wallet key instead of a fixed currency
                    // name.
                    case "fragments": grant.wallet.Add(new KeyValuePair<string, long>(r.id, r.amount)); break;
                    case "chest": c.arena = arena; break;
                    // Ownership is captured here, before Grant changes the profile, and Grant
                    // skips cosmetics and music marked as owned.
                    default: c.owned = Owned(p, r); break;
                }
                grant.items.Add(c);
            }
            return grant;
        }

        /// <summary>
        /// Reads only g.items; wallet entries are not applied in this method. Chests go into the
        /// collection under the achievement source with the recorded arena. Cosmetics and music are
        /// appended only when they were not owned at resolve time and are not already in their
        /// list, so granting twice adds no duplicate.
        /// </summary>
        public static void Grant(ProfileProgress p, AchievementGrant g)
        {
            foreach (var c in g.items)
            {
                if (c.type == "chest") CollectionCatalog.Add(p, c.id, Source, c.amount, c.arena);
                else if (IsCosmetic(c.type) && !c.owned)
                {
                    p.cosmeticGrants ??= new List<string>();
                    if (!p.cosmeticGrants.Contains(c.id)) p.cosmeticGrants.Add(c.id);
                }
                else if (c.type == "music" && !c.owned)
                {
                    p.music ??= new List<string>();
                    if (!p.music.Contains(c.id)) p.music.Add(c.id);
                }
            }
        }

        /// <summary>
        /// Holds the tier state of one achievement for one profile. The condition value is read
        /// once at construction, so later profile changes are not seen; the only later change is
        /// MarkStored.
        /// </summary>
        public sealed class Track
        {
            public readonly AchievementDef def;
            public readonly int value;

            /// <summary>
            /// stored[i] is true when the claimed set holds the key for tier i+1.
            /// </summary>
            private readonly bool[] stored;
            /// <summary>
            /// owned[i] is true when the tier has at least one reward and every reward is already
            /// owned; any coin, crystal, fragment or chest reward makes it false.
            /// </summary>
            private readonly bool[] owned;

            public Track(AchievementDef def, ProfileProgress p, AchievementFacts f, ICollection<string> claimed)
            {
                this.def = def;
                value = Value(def, p, f);
                int n = def.tiers.Count;
                stored = new bool[n];
                owned = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    // A null claimed collection means no tier is stored.
                    stored[i] = claimed != null && claimed.Contains(Key(def, i + 1));
                    var rewards = def.tiers[i].rewards;
                    owned[i] = rewards.Count > 0 && rewards.All(x => Owned(p, x));
                }
            }

            /// <summary>
            /// Tier indexes in Track are 0-based, unlike Key and Resolve.
            /// </summary>
            public bool Reached(int i) => value >= Target(def, def.tiers[i]);
            public bool Stored(int i) => stored[i];
            /// <summary>
            /// A tier also counts as claimed without a stored key when its threshold is reached and
            /// all its rewards are already owned, so it is not offered again. A stored tier stays
            /// claimed even if the value later falls below the target.
            /// </summary>
            public bool Claimed(int i) => stored[i] || (owned[i] && Reached(i));

            // Первая ступень открыта всегда; скрытая — после полученной предыдущей.
            public bool Visible(int i) => !def.tiers[i].hidden || (i > 0 && Claimed(i - 1));
            /// <summary>
            /// Ready needs all three conditions, so a reached tier hidden behind an unclaimed
            /// previous tier is not counted.
            /// </summary>
            public bool Ready(int i) => Visible(i) && Reached(i) && !Claimed(i);
            /// <summary>
            /// Changes only this Track's copy; the claimed collection passed to the constructor is
            /// not updated.
            /// </summary>
            public void MarkStored(int i) => stored[i] = true;
            public int VisibleCount => Enumerable.Range(0, def.tiers.Count).Count(Visible);

            /// <summary>
            /// Claimed tiers that are not visible are left out, so this count never exceeds
            /// VisibleCount.
            /// </summary>
            public int ClaimedCount => Enumerable.Range(0, def.tiers.Count).Count(i => Visible(i) && Claimed(i));
            public int ReadyCount => Enumerable.Range(0, def.tiers.Count).Count(Ready);

            // Следующая к получению: первая открытая ступень, ещё не полученная.
            public int Current
            {
                get
                {
                    // Returns the lowest visible unclaimed index; -1 means every visible tier is
                    // claimed, which View treats as completed.
                    for (int i = 0; i < def.tiers.Count; i++)
                        if (Visible(i) && !Claimed(i)) return i;
                    return -1;
                }
            }
        }

        // ---------------------------------------------------------------
        // Валидация
        // ---------------------------------------------------------------

        public static List<string> Validate(AchievementDocument d)
        {
            // Collects problems as messages instead of stopping at the first one. Only a null
            // document or an empty achievement list ends the check early.
            var errors = new List<string>();
            if (d == null) { errors.Add("файл пуст"); return errors; }
            if (d.version < 1) errors.Add("version должна быть не меньше 1");
            if (d.achievements == null || d.achievements.Count == 0) { errors.Add("нет достижений"); return errors; }

            var ids = new HashSet<string>();
            foreach (var a in d.achievements)
            {
                // Null entries are reported and skipped; the music cross-check below skips them
                // too.
                if (a == null) { errors.Add("пустое достижение"); continue; }
                string where = "достижение " + a.id;
                // ids.Add fails on a repeat, so the second and later copies of an id are reported.
                if (string.IsNullOrEmpty(a.id) || !ids.Add(a.id)) errors.Add(where + ": id пуст или повторяется");
                if (Array.IndexOf(Categories, a.category) < 0) errors.Add(where + ": неизвестный раздел " + a.category);
                if (string.IsNullOrWhiteSpace(a.title)) errors.Add(where + ": нет названия");
                if (string.IsNullOrWhiteSpace(a.icon)) errors.Add(where + ": нет значка");
                // note must be present but may be empty. race must also be present and, outside
                // alliance_wins, must be the empty string.
                if (a.note == null) errors.Add(where + ": нет поля note");
                if (a.race == null) errors.Add(where + ": нет поля race");
                else if (a.type == "alliance_wins")
                {
                    // alliance_wins needs a race found in Balance.Data.races, so balance data must
                    // be loaded before validating.
                    if (RaceIndex(a.race) < 0) errors.Add(where + ": неизвестная раса " + a.race);
                }
                else if (a.race != "") errors.Add(where + ": раса только у условия alliance_wins");
                // An unknown type skips the value and tier checks for that achievement.
                if (Array.IndexOf(Types, a.type) < 0) errors.Add(where + ": неизвестное условие " + a.type);
                else
                {
                    // Parameterised types need value 1..1000; every other type must leave it at 0.
                    if (Array.IndexOf(Valued, a.type) >= 0)
                    {
                        if (a.value < 1 || a.value > 1000) errors.Add(where + ": value вне 1…1000");
                    }
                    else if (a.value != 0) errors.Add(where + ": у условия " + a.type + " нет параметра (value 0)");

                    // The tier count is limited to the number of quality names, so 1 to 5 tiers.
                    if (a.tiers == null || a.tiers.Count == 0 || a.tiers.Count > Qualities.Length)
                        errors.Add(where + ": нужно от 1 до " + Qualities.Length + " ступеней");
                    else
                    {
                        for (int i = 0; i < a.tiers.Count; i++)
                        {
                            var t = a.tiers[i];
                            string tw = where + ", ступень " + (i + 1);
                            if (t == null) { errors.Add(tw + ": пустая ступень"); continue; }
                            if (t.target < 1 || t.target > 1000000) errors.Add(tw + ": target вне 1…1000000");
                            // Targets must strictly rise, for example 10, 25, 50; equal neighbours
                            // fail, and a null previous tier is not compared.
                            if (i > 0 && a.tiers[i - 1] != null && t.target <= a.tiers[i - 1].target)
                                errors.Add(tw + ": порог должен быть больше предыдущего");
                            if (a.type == "real_purchase" && t.target != 1)
                                errors.Add(tw + ": покупка за деньги — только порог 1");
                            // Arena targets are arena numbers from 2 to arenas+1, where arenas+1
                            // is the league; with 5 arenas the range is 2..6. RankedRules.Current
                            // must be available here.
                            if (a.type == "arena" && (t.target < 2 || t.target > RankedRules.Current.arenas + 1))
                                errors.Add(tw + ": арена вне 2…" + (RankedRules.Current.arenas + 1) + " (Лига — " + (RankedRules.Current.arenas + 1) + ")");
                            if (t.quality < 1 || t.quality > Qualities.Length) errors.Add(tw + ": quality вне 1…" + Qualities.Length);
                            // Quality may repeat but must not fall from one tier to the next.
                            if (i > 0 && a.tiers[i - 1] != null && t.quality < a.tiers[i - 1].quality)
                                errors.Add(tw + ": качество не может быть ниже предыдущего");
                            if (t.hidden && i == 0) errors.Add(tw + ": первая ступень не может быть скрытой");
                            if (string.IsNullOrWhiteSpace(t.description)) errors.Add(tw + ": нет описания");
                            if (t.rewards == null || t.rewards.Count == 0) errors.Add(tw + ": нет наград");
                            else
                            {
                                foreach (var r in t.rewards)
                                {
                                    if (r == null) { errors.Add(tw + ": пустая награда"); continue; }
                                    // An unknown reward type skips the remaining checks for that
                                    // reward.
                                    if (Array.IndexOf(RewardTypes, r.type) < 0) { errors.Add(tw + ": неизвестный тип награды " + r.type); continue; }
                                    if (r.amount < 1 || r.amount > 1000000) errors.Add(tw + ": amount вне 1…1000000");
                                    switch (r.type)
                                    {
                                        case "coins": case "crystals":
                                            if (!string.IsNullOrEmpty(r.id)) errors.Add(tw + ": у " + r.type + " нет id");
                                            break;
                                        case "fragments":
                                            // Only the fragment ids SkinCatalog.Fragment returns
                                            // for 2, 3 and 4 are accepted.
                                            if (SkinCatalog.Fragment(2) == r.id || SkinCatalog.Fragment(3) == r.id || SkinCatalog.Fragment(4) == r.id) break;
                                            errors.Add(tw + ": неизвестные фрагменты " + r.id);
                                            break;
                                        case "chest":
                                            if (ChestLoot.QualityOf(r.id) == null) errors.Add(tw + ": неизвестный сундук " + r.id);
                                            break;
                                        case "music":
                                            if (r.amount != 1) errors.Add(tw + ": трек выдаётся один (amount 1)");
                                            // A music reward must name a catalog track whose
                                            // source, achievement and tier match this exact tier;
                                            // an unloaded catalog is itself an error.
                                            var m = MusicCatalog.Loaded ? MusicCatalog.Find(r.id) : null;
                                            if (!MusicCatalog.Loaded) errors.Add(tw + ": каталог музыки не загружен");
                                            else if (m == null) errors.Add(tw + ": нет в каталоге музыки " + r.id);
                                            else if (m.source != Source || m.achievement != a.id || m.tier != i + 1)
                                                errors.Add(tw + ": в каталоге музыки у " + r.id + " другой источник (нужно achievement " + a.id + ", ступень " + (i + 1) + ")");
                                            break;
                                        default:
                                            // Title, frame and banner rewards must come as one
                                            // item, exist in the profile catalog, and not be a
                                            // starter item that every profile already has.
                                            if (r.amount != 1) errors.Add(tw + ": предмет оформления выдаётся один (amount 1)");
                                            if (string.IsNullOrEmpty(r.id) || ProfileCatalog.Cosmetic(r.type, r.id) == null) errors.Add(tw + ": нет в каталоге (" + r.type + ") " + r.id);
                                            else if (ProfileCatalog.Starter.Contains(r.id))
                                                errors.Add(tw + ": " + r.id + " есть у всех с начала игры");
                                            break;
                                    }
                                }
                                // Two rewards with the same type and id in one tier are an error;
                                // null rewards are ignored here.
                                if (t.rewards.Where(r => r != null).GroupBy(r => r.type + ":" + r.id).Any(g => g.Count() > 1))
                                    errors.Add(tw + ": награда повторяется");
                            }
                        }
                    }
                }
            }

            // Каждый трек, обещанный каталогом музыки за достижение, должен быть в наградах этой ступени.
            if (MusicCatalog.Loaded)
                foreach (var track in MusicCatalog.Current.tracks.Where(t => t != null && t.source == Source))
                {
                    // A missing owner or a tier number outside 1..tiers.Count leaves tier null,
                    // and that track is then reported.
                    var owner = d.achievements.FirstOrDefault(x => x != null && x.id == track.achievement);
                    var tier = owner?.tiers != null && track.tier >= 1 && track.tier <= owner.tiers.Count
                        ? owner.tiers[track.tier - 1] : null;
                    if (tier?.rewards == null || !tier.rewards.Any(r => r != null && r.type == "music" && r.id == track.id))
                        errors.Add("каталог музыки: трек " + track.id + " обещан за достижение " + track.achievement + ", ступень " + track.tier + ", но такой награды нет");
                }
            return errors;
        }
    }
}
