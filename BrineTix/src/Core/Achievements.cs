using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core
{
    /// <summary>Document of achievement definitions as loaded from data.</summary>
    [Serializable] public sealed class AchievementDocument { public int version; public List<AchievementDef> achievements; }
    /// <summary>One definition as used by the runtime and the client catalogue.</summary>
    [Serializable] public sealed class AchievementDef
    { public string id, category, type, title, icon, note; public string race;
      public int value; public List<AchievementTier> tiers; }
    /// <summary>One tier of an achievement definition.</summary>
    [Serializable] public sealed class AchievementTier
    { public int target; public int quality; public bool hidden; public string description; public List<AchievementReward> rewards; }
    /// <summary>Reward of an achievement tier as loaded from data.</summary>
    [Serializable] public sealed class AchievementReward { public string type; public string id; public long amount; }
    /// <summary>Concatenation of result profiles and economic actions.</summary>
    public sealed class AchievementFacts
    {
        public int chestsOpened;
        public int shopPurchases;
        public int passLevel;
        public int weeklyNorms;
        public int loginDays;
    }

    /// <summary>
    /// peaks[n] is the number of top-half finishes where this race's peak alliance was n. Index 0
    /// is never incremented.
    /// </summary>
    [Serializable] public sealed class RaceAllianceWins { public int race; public int[] peaks = new int[0]; }
    /// <summary>Event counters relevant for the progress of achievements.</summary>
    [Serializable] public sealed class AchievementCounters
    {
        /// <summary>
        /// Caps on the indices, so one match with an extreme value cannot grow the arrays without
        /// bound.
        /// </summary>
        const int MaxStars = 16, MaxAlliance = 16;
        // starMatches[n] = number of matches whose highest star level in the team was n
        public int[] starMatches = new int[0];
        public int dailyChests;
        // Per race, the peak group of its own heroes at the end of the match.
        public int[] raceAlliances = new int[0];
        // Per race, top-half finishes counted by the peak alliance size.
        public List<RaceAllianceWins> allianceWins = new List<RaceAllianceWins>();
        /// <summary>Applies the match outcome to the achievement counters.</summary>
        public void Record(ProfileMatch m)
        {
            if (m == null) return;
            // Stars are clamped to the range 0..16, so 99 is counted at index 16. Zero-star
            // matches are not recorded.
            int stars = Math.Min(Math.Max(0, m.maxStars), MaxStars);
            if (starMatches == null) starMatches = new int[0];
            if (raceAlliances == null) raceAlliances = new int[0];
            if (stars > 0)
            {
                if (starMatches.Length <= stars)
                {
                    var nextStars = new int[stars + 1];
                    Array.Copy(starMatches, nextStars, starMatches.Length);
                    starMatches = nextStars;
                }
                starMatches[stars]++;
            }
            // Without alliance data the star count above is still kept, but alliances and wins are
            // skipped.
            if (m.raceAlliances == null) return;
            // The array only grows. Races missing from a shorter match array keep their earlier
            // peak.
            if (raceAlliances.Length < m.raceAlliances.Length)
            {
                var grown = new int[m.raceAlliances.Length];
                Array.Copy(raceAlliances, grown, raceAlliances.Length);
                raceAlliances = grown;
            }
            // The all-time highest value per race is kept, unclamped, unlike the wins below.
            for (int race = 0; race < m.raceAlliances.Length; race++)
                raceAlliances[race] = Math.Max(raceAlliances[race],
                    m.raceAlliances[race]);
            // Alliance wins are counted only when MatchWins.TopHalf accepts this placement.
            if (!MatchWins.TopHalf(m.placement, m.players)) return;
            if (allianceWins == null) allianceWins = new List<RaceAllianceWins>();
            for (int race = 0; race < m.raceAlliances.Length; race++)
            {
                // The alliance is clamped to 0..16. Races whose peak is below 1 add no win.
                int clique = Math.Min(Math.Max(0, m.raceAlliances[race]), MaxAlliance);
                if (clique < 1) continue;
                // Each race has at most one entry, created on its first counted win. Null entries
                // are skipped.
                var peaks =
                    allianceWins.Find(x => x != null && x.race == race);
                if (peaks == null)
                {
                    peaks = new RaceAllianceWins { race = race };
                    allianceWins.Add(peaks);
                }
                if (peaks.peaks == null) peaks.peaks = new int[0];
                if (peaks.peaks.Length <= clique)
                {
                    var grown = new int[clique + 1];
                    Array.Copy(peaks.peaks, grown, peaks.peaks.Length);
                    peaks.peaks = grown;
                }
                peaks.peaks[clique]++;
            }
        }
        /// <summary>Number of matches with at least this number of stars in the team.</summary>
        public int MatchesWithStars(int stars)
        {
            int n = 0;
            // This is a suffix sum. With starMatches [0,5,3,2], a call with 2 returns 3+2=5. A
            // negative argument counts from 0.
            for (int s = Math.Max(0, stars); s < (starMatches?.Length ?? 0); s++) n += starMatches[s];
            return n;
        }
        /// <summary>Number of races with an alliance of at least this size.</summary>
        public int RacesWithAlliance(int size) => (raceAlliances ?? new int[0]).Count(a => a >= size);
        /// <summary>Wins of one race with a personal alliance of at least this size.</summary>
        public int WinsWithAlliance(int race, int size)
        {
            var peaks = allianceWins?.Find(x => x != null && x.race == race);
            int wins = 0;
            // A size below 1 is treated as 1, and an unknown race gives 0. With peaks [0,4,2,1], a
            // call with size 2 returns 2+1=3.
            for (int clique = Math.Max(1, size);
                clique < (peaks?.peaks?.Length ?? 0); clique++)
                wins += peaks.peaks[clique];
            return wins;
        }
    }
    /// <summary>One calculated or received achievement reward.</summary>
    [Serializable] public sealed class AchievementRewardView
    { public string type = "", id = ""; public long amount; public int arena; public bool owned; }
    /// <summary>Snapshot of an achievement for the client.</summary>
    [Serializable] public sealed class AchievementView
    {
        public string id = "", category = "", type = "", title = "", icon = "", note = "", description = "", qualityName = "";
        public int tier, tiers, quality, progress, target, claimedTiers, readyTiers;
        public bool ready, completed;
        public List<AchievementRewardView> rewards = new List<AchievementRewardView>();
    }
    /// <summary>Current state of the collection shown in lobby and on the campaign screen.</summary>
    [Serializable] public sealed class AchievementState
    {
        public string version = "";
        public int claimed, total, claimable;
        public List<AchievementView> achievements = new List<AchievementView>();
    }
    /// <summary>Achievement overview in the campaign-screen button format.</summary>
    [Serializable] public sealed class AchievementSummary { public int claimed, total, claimable; }
    /// <summary>Award that the atomic commit transferred to the wallet and inventory.</summary>
    [Serializable] public sealed class AchievementClaimed
    {
        public string achievement = "", type = "", id = "";
        public long amount; public int tier, arena; public bool owned;
    }
    /// <summary>Server response when an achievement is collected.</summary>
    [Serializable] public sealed class AchievementReply
    {
        public bool repeated;
        public long coins, crystals;
        public List<AchievementClaimed> granted = new List<AchievementClaimed>();
        public AchievementState achievements;
        public ProfileProgress progress;
    }
    /// <summary>Authoritatively merged result of the atomic grant.</summary>
    public sealed class AchievementGrant
    {
        public readonly List<KeyValuePair<string, long>> wallet =
            new List<KeyValuePair<string, long>>();
        public readonly List<AchievementClaimed> items = new List<AchievementClaimed>();
    }
}
