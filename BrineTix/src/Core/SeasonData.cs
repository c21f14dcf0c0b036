/*
 * Serializable data shapes for seasons: the season list with dates and rating recalculation,
 * reward tables by range and by league row, league standings, and a reply carrying granted
 * rewards, coins and crystals, a season summary and profile progress. These types hold data only.
 */
using System;
using System.Collections.Generic;

namespace BrineTix.Core
{
    [Serializable] public sealed class SeasonDocument { public int version; public List<SeasonDef> seasons; public SeasonRewards rewards; }
    [Serializable] public sealed class SeasonDef { public int number; public string name, start, end; public SeasonRecalculation recalculation; }
    [Serializable] public sealed class SeasonRecalculation { public int keepPercent, startCap; }
    [Serializable] public sealed class SeasonRewards { public int minMatches, unconfirmedRating; public List<SeasonRewardRange> ranges; public SeasonLeague league; }
    [Serializable] public sealed class SeasonLeague { public SeasonTitle title; public List<SeasonLeagueRow> rows; }
    [Serializable] public sealed class SeasonLeagueRow { public int top, percent, minLeague; public List<SeasonRewardItem> items; public SeasonTitle title; }
    [Serializable] public sealed class SeasonTitle { public string id, name; public int rarity; }
    /// <summary>
    /// Not marked Serializable, unlike the other types here. reachedAt may be null.
    /// </summary>
    public sealed class LeagueEntry { public string account = ""; public int rating, place; public DateTime? reachedAt; }
    [Serializable] public sealed class SeasonRewardRange { public int from; public List<SeasonRewardItem> items; }
    [Serializable] public sealed class SeasonRewardItem { public string type, id; public long amount; }
    /// <summary>
    /// Strings start empty rather than null, as in SeasonSummary and LeagueEntry.
    /// </summary>
    [Serializable] public sealed class SeasonRewardGrant { public string type = "", id = ""; public long amount; public int arena; }
    [Serializable] public sealed class SeasonSummary
    {
        public int number, nextNumber, unclaimed, show, leaguePlace, leagueSize;
        public string name = "", status = "", startsAt = "", endsAt = "", nextName = "", nextStartsAt = "";
    }
    [Serializable] public sealed class SeasonReply
    {
        public bool repeated;
        public long coins, crystals;
        public SeasonSummary season;
        /// <summary>
        /// Starts empty, so a new reply never has a null grant list. The lists in SeasonDocument
        /// and SeasonRewards have no such default.
        /// </summary>
        public List<SeasonRewardGrant> granted = new List<SeasonRewardGrant>();
        public ProfileProgress progress;
    }
}
