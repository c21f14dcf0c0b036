/*
 * Picks match maps and decides from ranked rating which maps a player may enter. Map m opens at m
 * times arenaStep rating; map 0 is always open, and the beta flag opens every map. Tiers at or
 * above the arena count are league and draw a map from a roll, while lower tiers get the map
 * matching their tier. CommonMaps intersects the open maps of several players.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    // Доступ к картам по рейтингу игрока.
    public static class ArenaAccess
    {
        /// <summary>
        /// Clamps the tier into 0..maps-1, so tier 7 with 4 maps gives map 3.
        /// </summary>
        public static int MapForTier(int tier, int maps) => maps > 0 ? Math.Clamp(tier, 0, maps - 1) : 0;

        public static bool League(int tier, int arenas) => tier >= arenas;

        public static int MatchMap(int tier, int arenas, int maps, int roll)
        {
            if (maps <= 0) return 0;
            // League tiers take the roll modulo the smaller of maps and arenas, at least 1;
            // Math.Abs keeps a negative roll in range, so roll -7 with 3 maps gives map 1.
            return League(tier, arenas)
                ? Math.Abs(roll % Math.Min(maps, Math.Max(1, arenas)))
                : MapForTier(tier, maps);
        }

        public static int Threshold(RankedDocument d, int map) => Math.Max(0, map) * d.arenaStep;
        public static int BestRating(ProfileProgress progress) => progress?.CurrentSeason()?.bestRating ?? 0;

        // Лучший рейтинг за все сезоны, а не только за текущий.
        public static int BestRatingEver(ProfileProgress progress) =>
            progress?.seasons == null
                ? 0
                : progress.seasons.Where(s => s != null).Select(s => s.bestRating).DefaultIfEmpty(0).Max();

        // Открытие определяется сохранённым лучшим рейтингом.
        public static bool Unlocked(RankedDocument d, int map, int bestRating) =>
            map == 0 || (map > 0 && bestRating >= Threshold(d, map));

        public static bool Open(RankedDocument d, int map, int bestRating) => map >= 0 && (d.betaAllArenas || Unlocked(d, map, bestRating));

        public static int RankedMap(RankedDocument d, int tier, int maps, int roll)
        {
            // В бета-режиме карта выбирается детерминированно, но без привязки к тиру или рейтингу.
            if (d.betaAllArenas && maps > 0)
                return Math.Abs(roll % Math.Min(maps, Math.Max(1, d.arenas)));
            return MatchMap(tier, d.arenas, maps, roll);
        }

        /// <summary>
        /// Keeps the maps open for every given rating, and an empty rating list keeps all maps.
        /// With arenaStep 100 and ratings 250 and 120, maps 0 and 1 are common. A list holding only
        /// 0 is the fallback, including when maps is 0 or less.
        /// </summary>
        public static int[] CommonMaps(RankedDocument d, int maps, IEnumerable<int> bestRatings)
        {
            var best = (bestRatings ?? Array.Empty<int>()).ToArray();
            var open = Enumerable.Range(0, Math.Max(1, maps)).Where(m => best.All(r => Open(d, m, r))).ToArray();
            return open.Length > 0 ? open : new[] { 0 };
        }

        public static int CommonMap(RankedDocument d, int maps, IEnumerable<int> bestRatings, int roll)
        {
            var open = CommonMaps(d, maps, bestRatings);
            return open[Math.Abs(roll % open.Length)];
        }
    }
}
