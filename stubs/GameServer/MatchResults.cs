// Stand-in for the game's server (the real one can't be had): a human's result in an online match, recorded on the
// account with the game's own rules — rating (RankedRules.Settle, RankCheck), match coins (MatchRewards), statistics,
// the day's series, and the progress the HTTP side grants for any match (pass XP, quests, guardian XP) — and written
// as the client reads it: the ProfileMatch with the progress block's fields beside its own. Called under Store.Gate.
using System;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix.Server
{
    static class MatchResults
    {
        public static string Record(Room room, Seat seat, Placement place)
        {
            var now = DateTime.UtcNow;
            var state = room.Sim.State;
            var p = seat.Player;
            var a = seat.Account;
            var humans = room.Seats.Count;
            var match = Describe(state, p, room.Mode, room.Capacity, place.sharedFrom, humans, now);
            match.id = room.Id;
            if (room.Ranked)
            {
                var rules = RankedRules.Current;
                var (played, anchor) = RankCheck.ForMatch(a.progress.rankCheck);
                var places = RankedPlacements.Compute(state);
                var me = new RankedEntry { id = p.id, rating = seat.Rating, streak = seat.Streak, sharedFrom = place.sharedFrom, sharedTo = place.sharedTo,
                    reason = string.IsNullOrEmpty(p.eliminationReason) ? RankedRules.Natural : p.eliminationReason, checkPlayed = played, checkAnchor = anchor };
                var others = state.players.Where(o => o != p).Select(o => new RankedEntry
                {
                    id = o.id, bot = o.bot, rating = o.bot ? RankedRules.BotRating(rules, room.Tier) : room.Seats.First(s => s.PlayerId == o.id).Rating,
                });
                var result = RankedRules.Settle(rules, room.Capacity, me, others);
                match.breakdown = result.breakdown;
                match.ratingDelta = result.ratingAfter - seat.Rating;
                a.profile.rating = result.ratingAfter;
                RankCheck.Apply(rules, a.progress, match, now);
            }
            var coins = MatchRewards.Claim(MatchRewards.Current, a.progress, DailyClock.Day(now), state.map + 1, room.Capacity, match.placement, humans);
            match.coins = coins.granted;
            match.coinsLimited = coins.Limited;
            a.profile.coins += coins.granted;
            var block = Http.MatchProgress(a, match, now);
            a.progress.RecordBattle(match, a.profile.rating);
            a.progress.RecordDaily(DailyClock.Day(now), MatchWins.TopHalf(match.placement, match.players), state.map + 1);
            return Http.Join(match, block);
        }

        /// <summary>What a finished player's board says about their match, as ProfileMatch and the quests read it.</summary>
        public static ProfileMatch Describe(Match state, Player p, string mode, int players, int placement, int humans, DateTime now)
        {
            var races = Enumerable.Range(0, Balance.Data.races.Length).Select(r => p.RaceShown(r, out _)).ToArray();
            return new ProfileMatch
            {
                mode = mode, placement = placement, players = players, humans = humans,
                wave = p.eliminatedWave > 0 ? p.eliminatedWave : state.wave, waveReached = state.wave,
                endedAt = Http.Stamp(now), map = Catalog.Maps[state.map].id, season = SeasonRules.Open(SeasonRules.Current, now).number,
                treasurerQuarters = p.treasurerQuarters, goldenTreasurerQuarters = p.goldenTreasurerQuarters, treasurerKills = p.treasurerKills,
                treasurerLoot = p.treasurerLoot, goldenTreasurerLoot = p.goldenTreasurerLoot, treasurerSacks = p.treasurerSacks, goldenTreasurerSacks = p.goldenTreasurerSacks,
                maxStars = p.heroes.Select(h => h.stars).DefaultIfEmpty(0).Max(), maxAlliance = races.DefaultIfEmpty(0).Max(),
                fieldRaces = races.Count(r => r > 0), raceAlliances = races,
            };
        }
    }
}
