/*
 * Picks each round's battle pairs for the living players from a round-robin cycle built by the
 * circle method, so every pair meets once per cycle. Preview returns the current round without
 * advancing. Commit re-runs Preview with the same players, records each player's last two
 * opponents and advances. When the set of players changes or a cycle runs out, Build makes a new
 * cycle and picks its first two rounds to avoid rematches with that history. An odd lobby is
 * padded with a dead player's id as a bot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    public sealed class RoundRobinSchedule
    {
        /// <summary>
        /// Seeded state for Randomness.Range, advanced by every shuffle, so the same seed and call
        /// order give the same schedule.
        /// </summary>
        private uint rng;
        private string[] pool = Array.Empty<string>();
        private List<BattlePair[]> rounds = new List<BattlePair[]>();
        private int next;
        /// <summary>
        /// Per player, the last two opponents, newest first.
        /// </summary>
        private readonly Dictionary<string, List<string>> history = new Dictionary<string, List<string>>();

        public RoundRobinSchedule(uint seed) => rng = seed ^ 0xA57C19E3u;

        public BattlePair[] Preview(IReadOnlyList<Player> players)
        {
            var live = players.Where(p => p.hp > 0).Select(p => p.id).ToArray();
            if (live.Length < 2) return Array.Empty<BattlePair>();
            // Rounds up to even: 5 live players give size 6.
            int size = (live.Length + 1) / 2 * 2;
            // A player who dies while the even size stays the same remains in the pool and keeps
            // being scheduled as filler. A rebuild happens only on a size change or a live id
            // missing from the pool.
            if (pool.Length != size || live.Any(id => !pool.Contains(id)))
            {
                var poolList = live.ToList();
                if (poolList.Count < size)
                {
                    // Prefers a pool member who is no longer alive, then the first dead player.
                    var bot = pool.FirstOrDefault(id => !live.Contains(id)) ?? players.FirstOrDefault(p => p.hp <= 0)?.id;
                    if (bot == null) throw new InvalidOperationException("Нечётному лобби нужен бот до начала матча");
                    poolList.Add(bot);
                }
                pool = poolList.ToArray();
                // Four seats avoid only last-round rematches; larger pools also weigh the opponent
                // before that.
                Build(size == 4 ? 1 : 2);
            }
            else if (next >= rounds.Count)
            {
                // Two or four seats replay the same cycle; six or more get a fresh cycle weighed
                // against history.
                if (size >= 6) Build(2); else next = 0;
            }
            // Builds new pairs from the stored round for the caller.
            return rounds[next].Select(pair => new BattlePair { a = pair.a, b = pair.b }).ToArray();
        }

        public void Commit(IReadOnlyList<Player> players)
        {
            foreach (var pair in Preview(players)) { Remember(pair.a, pair.b); Remember(pair.b, pair.a); }
            next++;
        }

        private void Remember(string id, string opponent)
        {
            if (!history.TryGetValue(id, out var h)) history[id] = h = new List<string>();
            // Newest first, trimmed to two entries.
            h.Insert(0, opponent);
            if (h.Count > 2) h.RemoveAt(2);
        }

        private int Penalty(string id, string opponent, int depth, bool second)
        {
            if (!history.TryGetValue(id, out var h)) return 0;
            // For the candidate second round, only a rematch with the latest recorded opponent
            // counts, with weight 1 and only at depth 2.
            if (second) return depth > 1 && h.Count > 0 && h[0] == opponent ? 1 : 0;
            // For the first round, rematching the latest opponent costs 10000, and at depth 2
            // rematching the one before costs 100.
            return (h.Count > 0 && h[0] == opponent ? 10000 : 0) + (depth > 1 && h.Count > 1 && h[1] == opponent ? 100 : 0);
        }

        /// <summary>
        /// Sums penalties from both sides, so one repeated pair counts twice, e.g. 20000 for a
        /// last-opponent rematch in the first round.
        /// </summary>
        private int Score(BattlePair[] round, int depth, bool second)
            => round.Sum(p => Penalty(p.a, p.b, depth, second) + Penalty(p.b, p.a, depth, second));

        private void Build(int depth)
        {
            var seats = pool.ToArray();
            // Fisher–Yates shuffle of the seats before the search, so ties among equal scores are
            // broken randomly.
            for (int i = seats.Length - 1; i > 0; i--) { int j = Randomness.Range(ref rng, i + 1); (seats[i], seats[j]) = (seats[j], seats[i]); }
            List<BattlePair[]> best = null; int bestScore = int.MaxValue;
            // Enumerates permutations of seats[1..] with seats[0] fixed and builds the circle
            // cycle for each. For every ordered choice of first and second round it keeps the
            // strictly lowest score and stops at the first 0, appending the remaining rounds in
            // shuffled order. For eight seats that is up to 5040 permutations.
            bool Search(int index)
            {
                if (index == seats.Length)
                {
                    var circle = Circle(seats);
                    for (int a = 0; a < circle.Count; a++)
                        for (int b = 0; b < circle.Count; b++)
                        {
                            // With one round (two seats), that round is taken as the first and
                            // there is no second.
                            if (circle.Count > 1 && a == b) continue;
                            int score = Score(circle[a], depth, false) + (circle.Count > 1 ? Score(circle[b], depth, true) : 0);
                            if (score >= bestScore) continue;
                            bestScore = score;
                            best = new List<BattlePair[]> { circle[a] };
                            if (circle.Count > 1) best.Add(circle[b]);
                            var tail = circle.Where((_, i) => i != a && i != b).ToList();
                            for (int i = tail.Count - 1; i > 0; i--) { int j = Randomness.Range(ref rng, i + 1); (tail[i], tail[j]) = (tail[j], tail[i]); }
                            best.AddRange(tail);
                            if (score == 0) return true;
                        }
                    return false;
                }
                for (int i = index; i < seats.Length; i++)
                {
                    (seats[index], seats[i]) = (seats[i], seats[index]);
                    bool stop = Search(index + 1);
                    (seats[index], seats[i]) = (seats[i], seats[index]);
                    if (stop) return true;
                }
                return false;
            }
            Search(1);
            rounds = best; next = 0;
        }

        private static List<BattlePair[]> Circle(string[] original)
        {
            var seats = original.ToArray(); var result = new List<BattlePair[]>();
            for (int round = 0; round < seats.Length - 1; round++)
            {
                var fixture = new BattlePair[seats.Length / 2];
                // Pairs seat i with its mirror seat, then keeps seat 0 in place and moves the last
                // seat to position 1. With A,B,C,D: A-D B-C, then A-C D-B, then A-B C-D.
                for (int i = 0; i < fixture.Length; i++) fixture[i] = new BattlePair { a = seats[i], b = seats[seats.Length - i - 1] };
                result.Add(fixture);
                var moving = seats[seats.Length - 1];
                for (int i = seats.Length - 1; i > 1; i--) seats[i] = seats[i - 1];
                seats[1] = moving;
            }
            return result;
        }
    }
}
