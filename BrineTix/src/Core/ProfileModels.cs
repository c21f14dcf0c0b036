/*
 * Holds the serializable records of a player profile, with ProfileProgress as the root that the
 * rest hang from. RecordBattle checks a match, then feeds ProfileStatistics.Record twice (for
 * "all" and for the match's mode), finds or creates the match's season, updates the ranked rating
 * and streaks, and pushes the match onto a capped recent list. RecordDaily appends one W or L to
 * the current DailySeries, and when the series completes it grants a chest through
 * CollectionCatalog. DailyClock keeps one static reset offset that every Day and NextReset call
 * reads, so changing it moves the day boundary for all callers. ProfileCosmetic.Unlocked decides
 * ownership from availability, the starter list, grants and purchases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class ProfileAppearance
    {
        public string avatar = "avatar_1";
        public string frame = "";
        public string banner = "";
        public string title = "";

        /// <summary>
        /// Builds a new instance holding the same four strings; strings are immutable, so changing
        /// the copy later never alters the original.
        /// </summary>
        public ProfileAppearance Copy()
        {
            return new ProfileAppearance
            {
                avatar = avatar,
                frame = frame,
                banner = banner,
                title = title
            };
        }
    }

    /// <summary>
    /// Whether a placement ends in the top half of its match. Ties sit in the top half.
    /// </summary>
    public static class MatchWins
    {
        /// <summary>
        /// Example: placement 2 of 4 gives 4 &lt;= 4, a win, and placement 3 of 4 gives 6 &gt; 4,
        /// no win. With 3 players only placement 1 passes. A single player or a placement below 1
        /// is never a win.
        /// </summary>
        public static bool TopHalf(int placement, int players)
        {
            return players >= 2 && placement >= 1 && placement * 2 <= players;
        }
    }

    [Serializable]
    public sealed class ProfileStatistics
    {
        public int matches;
        public int firstPlaces;
        public int wins;

        // How they finished, counted only where the requirement could have been met.
        public int top2;
        public int top4;
        public int fourPlayerMatches;
        public int eightPlayerMatches;

        public int currentStreak;
        public int bestStreak;

        /// <summary>
        /// Placement is not range-checked here; RecordBattle rejects a bad placement before
        /// calling. A win extends currentStreak and any other result resets it to zero, so
        /// bestStreak holds the longest unbroken run of top-half finishes.
        /// </summary>
        public void Record(int placement, int players)
        {
            matches++;
            if (players == 4)
            {
                fourPlayerMatches++;
                // top2 is counted only in 4-player matches and top4 only in 8-player ones, so each
                // rate can be taken over its own match count.
                if (placement <= 2) top2++;
            }
            if (players == 8)
            {
                eightPlayerMatches++;
                if (placement <= 4) top4++;
            }
            if (placement == 1) firstPlaces++;
            if (MatchWins.TopHalf(placement, players))
            {
                wins++;
                currentStreak++;
                bestStreak = Math.Max(bestStreak, currentStreak);
            }
            else
            {
                currentStreak = 0;
            }
        }
    }

    /// <summary>
    /// One finished match as kept in recentMatches. RecordBattle reads mode, players, placement,
    /// season and breakdown, and DailySeries.Success reads breakdown.
    /// </summary>
    [Serializable]
    public sealed class ProfileMatch
    {
        public string id = "";
        public string mode = "";
        public int placement;
        public int players;
        public int wave;
        public string endedAt = "";
        public string map = "arena_1";
        public int season = 1;
        public int ratingDelta;
        public RankedBreakdown breakdown;
        public int humans;
        public int coins;
        public bool coinsLimited;
        public int passXp;
        public bool passXpLimited;
        public string treasurerEvent = "";
        public int treasurerQuarters;
        public int goldenTreasurerQuarters;
        public int treasurerKills;
        public int riftCoins;
        public int riftCoinsCut;
        public int[] treasurerLoot;
        public int[] goldenTreasurerLoot;
        public int[] treasurerSacks;
        public int[] goldenTreasurerSacks;

        public int waveReached;
        public int maxStars;

        public int maxAlliance;
        public int fieldRaces;
        public int[] raceAlliances;
    }

    /// <summary>
    /// The ranked result streak, one counter per mode.
    /// </summary>
    [Serializable]
    public sealed class RankedState
    {
        public int streak2;
        public int streak4;
        public int streak8;

        /// <summary>
        /// Any player count other than 2, 4 or 8 reads 0, and Set ignores it, so only those three
        /// modes keep a streak.
        /// </summary>
        public int Get(int players)
        {
            switch (players)
            {
                case 2: return streak2;
                case 4: return streak4;
                case 8: return streak8;
                default: return 0;
            }
        }

        public void Set(int players, int value)
        {
            if (players == 2) streak2 = value;
            else if (players == 4) streak4 = value;
            else if (players == 8) streak8 = value;
        }
    }

    /// <summary>
    /// One day's series of matches. Only today's results are kept; a series of another day is
    /// replaced by a new one.
    /// </summary>
    [Serializable]
    public sealed class DailySeries
    {
        /// <summary>
        /// A series is complete once it holds this many results.
        /// </summary>
        public const int Matches = 3;
        public const string Source = "daily";

        public string day = "";
        public string results = "";

        // The lowest arena any match of the series was played in.
        public int arena;

        public int Wins
        {
            get
            {
                // A null results string counts as empty. Example: "WLW" gives 2 wins.
                var value = results ?? "";
                return System.Linq.Enumerable.Count(value, static c => c == 'W');
            }
        }
        public bool Complete { get { return (results ?? "").Length >= Matches; } }

        // The chest this series earns. Clamped so a count beyond the table reads its last entry.
        public string Quality { get { return ChestLoot.DailyQualities[Math.Min(Wins, ChestLoot.DailyQualities.Length - 1)]; } }

        /// <summary>The series as today sees it: a series of another day answers a new one.</summary>
        public DailySeries For(string today) { return day == today ? this : new DailySeries { day = today }; }

        /// <summary>
        /// True only when the match has a breakdown with positive basePoints; a null match or
        /// breakdown gives false.
        /// </summary>
        public static bool Success(ProfileMatch match)
        {
            return match?.breakdown != null && match.breakdown.basePoints > 0f;
        }
    }

    /// <summary>
    /// The daily reset moment, as an offset from midnight UTC.
    /// </summary>
    public static class DailyClock
    {
        /// <summary>
        /// Shared static state: Day and NextReset both subtract it, so it must be set before the
        /// first day key is computed, or earlier keys stop matching later ones.
        /// </summary>
        public static TimeSpan Reset = TimeSpan.Zero;

        /// <summary>
        /// Accepts "6:30" or "06:30" after trimming, parsed with the invariant culture, and only
        /// inside a 24-hour day. Callers should ignore reset when this returns false.
        /// </summary>
        public static bool TryParseReset(string value, out TimeSpan reset)
        {
            reset = TimeSpan.Zero;
            return !string.IsNullOrWhiteSpace(value)
                && TimeSpan.TryParseExact(value.Trim(), new[] { "h\\:mm", "hh\\:mm" },
                    System.Globalization.CultureInfo.InvariantCulture, out reset)
                && reset >= TimeSpan.Zero && reset < TimeSpan.FromDays(1);
        }

        public static string Day(DateTime utc)
        {
            // Shifting back by Reset before taking the date moves the boundary. Example: with
            // Reset at 06:00, 05:59 UTC belongs to the previous calendar day's key and 06:00 UTC
            // to the current one.
            return ((utc - Reset).Date).ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public static DateTime NextReset(DateTime utc)
        {
            // Example with Reset 06:00: at 05:59 UTC the shifted time falls on the previous day,
            // so the result is 06:00 on the same calendar day; at 07:00 UTC it is 06:00 on the
            // next one.
            var local = utc - Reset;
            return local.Date.AddDays(1) + Reset;
        }
    }

    /// <summary>
    /// One ranked season's record for one player.
    /// </summary>
    [Serializable]
    public sealed class ProfileSeason
    {
        public int number = 1;
        public int rating;
        public int bestRating;
        public int matches;
        public int wins;
        public bool active = true;

        public string name = "";
        public int tier;
        public int startRating;
        public string closedAt = "";
        public int counted;
        public int rewardRating;
        public bool rewardClaimed;
        public int leaguePlace;
        public int leagueSize;
        public string leagueLabel = "";
        public string ratingAt = "";
        public int passRewards;
        public int questXp;
        public bool eligible;
        public bool confirmed = true;
        public bool seen;
        public List<SeasonRewardGrant> reward = new List<SeasonRewardGrant>();
        public List<SeasonRewardGrant> passAuto = new List<SeasonRewardGrant>();
    }

    /// <summary>
    /// One Rift event's running totals for one player.
    /// </summary>
    [Serializable]
    public sealed class RiftEventProgress
    {
        public string id = "";
        public long earned;
        public long kills;
        public long goldenKills;
    }

    /// <summary>
    /// Every field starts with a usable value, so a new profile can record matches without any
    /// further setup.
    /// </summary>
    [Serializable]
    public sealed class ProfileProgress
    {
        public int version = 1;
        public string tutorial = "";

        public ProfileAppearance appearance = new ProfileAppearance();
        public string[] emotes = ProfileCatalog.DefaultEmotes();

        public List<CollectionResourceStack> resources = new List<CollectionResourceStack>();

        public ShardBalance shards = new ShardBalance();

        public RiftEventProgress riftEvent = new RiftEventProgress();

        public List<string> cosmeticGrants = new List<string>();

        // Purchased cosmetics, kept apart from cosmeticGrants.
        public List<string> cosmeticPurchases = new List<string>();

        public List<string> music = new List<string>();
        public List<string> skins = new List<string>();
        public List<HeroSkinChoice> heroSkins = new List<HeroSkinChoice>();

        public DailySeries daily = new DailySeries();
        public MatchCoinsDay matchCoins = new MatchCoinsDay();
        public AchievementCounters achievementCounters = new AchievementCounters();

        public RankedState rankedStreaks = new RankedState();

        public RankCheckState rankCheck = new RankCheckState();

        public ProfileStatistics all = new ProfileStatistics();
        public ProfileStatistics casual = new ProfileStatistics();
        public ProfileStatistics ranked = new ProfileStatistics();

        public List<ProfileSeason> seasons = new List<ProfileSeason> { new ProfileSeason() };

        public int lowAiWins;
        public int mediumAiWins;
        public int highAiWins;
        public int endlessWave;
        public bool firstPurchase;
        public long riftCoins;

        public int Streak(int players)
        {
            // A null rankedStreaks reads as 0 rather than throwing.
            return rankedStreaks?.Get(players) ?? 0;
        }

        /// <summary>Records a finished casual or ranked match; false when it is not one that counts.</summary>
        public bool RecordBattle(ProfileMatch match, int rating)
        {
            // Only casual or ranked matches with 2, 4 or 8 players and a placement from 1 up to
            // the player count are recorded; anything else changes nothing.
            if (match == null || (match.mode != "casual" && match.mode != "ranked")
                || (match.players != 2 && match.players != 4 && match.players != 8)
                || match.placement < 1 || match.placement > match.players)
            {
                return false;
            }

            // The same result goes into the all-modes statistics and into the one for its mode.
            all.Record(match.placement, match.players);
            Statistics(match.mode).Record(match.placement, match.players);

            // A season with no record yet is appended; it is active by default and last in the
            // list, so CurrentSeason returns it from then on.
            var season = seasons.Find(s => s.number == match.season);
            if (season == null)
            {
                season = new ProfileSeason { number = match.season };
                seasons.Add(season);
            }
            if (match.mode == "ranked")
            {
                season.matches++;
                // Season wins count only first places, unlike ProfileStatistics.wins, which counts
                // every top-half finish.
                if (match.placement == 1) season.wins++;
            }

            if (match.mode == "ranked")
            {
                // The rating passed in replaces the season's rating outright; bestRating keeps the
                // highest rating ever passed in.
                season.rating = rating;
                season.bestRating = Math.Max(season.bestRating, rating);

                if (match.breakdown != null)
                {
                    // The streak comes from the match breakdown's streakAfter, so a ranked match
                    // without a breakdown leaves the streak as it was.
                    rankedStreaks ??= new RankedState();
                    rankedStreaks.Set(match.players, match.breakdown.streakAfter);
                }
                (achievementCounters ??= new AchievementCounters()).Record(match);
            }

            // Newest first; after the insert the list is cut back to RecentMatchesKept, dropping
            // the oldest.
            recentMatches.Insert(0, match);
            if (recentMatches.Count > RecentMatchesKept)
                recentMatches.RemoveRange(RecentMatchesKept, recentMatches.Count - RecentMatchesKept);
            return true;
        }

        /// <summary>Settles a match against today's series - true when it counted. A series of
        /// another day is replaced, and a complete series takes nothing more; completing one
        /// awards its chest.</summary>
        public bool RecordDaily(string today, bool success, int arena)
        {
            // A null series, or one from another day, is replaced before the result is added.
            if (daily == null || daily.day != today)
            {
                daily = new DailySeries { day = today };
            }
            // A complete series takes no further result and reports false, so its chest is granted
            // only once.
            if (daily.Complete) return false;
            daily.results += success ? "W" : "L";
            // The lowest arena of the series: the minimum of all its matches, never the last one.
            arena = ChestLoot.ClampArena(arena);
            // The first result sets the arena, and each later one can only lower it. Example:
            // arenas 3, 1 and 2 leave 1.
            daily.arena = daily.arena < 1 ? arena : Math.Min(daily.arena, arena);

            if (daily.Complete)
            {
                // The chest quality follows the number of wins in the completed series.
                CollectionCatalog.Add(this, ChestLoot.ChestId(daily.Quality), "daily", 1, daily.arena);
                var achievements = achievementCounters ??= new AchievementCounters();
                achievements.dailyChests++;
            }
            return true;
        }

        // Training results: every outcome updates the best endless wave, only a win against the AI counts.
        public void RecordTraining(bool withAi, BotDifficulty difficulty, bool won,
            int completedWaves)
        {
            // Only runs without the AI can raise endlessWave; AI runs never change it.
            if (!withAi && completedWaves > endlessWave) endlessWave = completedWaves;
            if (!withAi || !won) return;
            // Any difficulty at or above High counts as a high win.
            if (difficulty == BotDifficulty.Low) lowAiWins++;
            else if (difficulty == BotDifficulty.Medium) mediumAiWins++;
            else if (difficulty >= BotDifficulty.High) highAiWins++;
        }

        public ProfileStatistics Statistics(string mode)
        {
            // Any mode other than "ranked" or "casual" gets the all-modes statistics.
            if (mode == "ranked") return ranked;
            if (mode == "casual") return casual;
            return all;
        }

        public const int RecentMatchesKept = 10;

        // Most recent first.
        public List<ProfileMatch> recentMatches = new List<ProfileMatch>();

        /// <summary>
        /// The last active season in list order; if none is active, season number 1. Returns null
        /// when seasons is null or neither is found.
        /// </summary>
        public ProfileSeason CurrentSeason() =>
            seasons?.LastOrDefault(s => s.active) ?? seasons?.Find(s => s.number == 1);
    }

    public sealed class ProfileCosmetic
    {
        public readonly string id;
        public readonly string category;
        public readonly string name;
        public readonly string requirement;
        public readonly int rarity;
        public readonly string description;
        public readonly bool available;
        public readonly bool hiddenUntilOwned;

        public ProfileCosmetic(string id, string category, string name, string requirement, int rarity = 0,
            string description = "", bool available = true, bool hiddenUntilOwned = false)
        {
            this.id = id;
            this.category = category;
            this.name = name;
            this.requirement = requirement;
            this.description = description;
            this.rarity = rarity;
            this.available = available;
            this.hiddenUntilOwned = hiddenUntilOwned;
        }

        /// <summary>
        /// An unavailable cosmetic is never unlocked, even when it was granted or bought.
        /// </summary>
        public bool Unlocked(ProfileProgress p)
        {
            if (!available) return false;
            // An empty id or a starter id is owned by every profile.
            if (id == "" || Array.Exists(ProfileCatalog.Starter, s => s == id)) return true;

            // Granted or purchased: a past purchase stays owned whatever the grants say.
            if ((p.cosmeticGrants?.Contains(id) ?? false) || (p.cosmeticPurchases?.Contains(id) ?? false)) return true;

            return false;
        }
    }
}
