/*
 * Holds the coin reward table for shared matches and tracks coins earned per day. Configure
 * installs a document only when Validate finds no problems, and Current throws until that has
 * happened. PlaceReward picks the arena row and the places array for the player count, scales the
 * amount when bots fill seats, and rounds it. Award caps that amount by what is left under the
 * arena's daily limit. Claim moves the profile's day record to today before awarding, then adds
 * the granted coins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    // Награды за общие матчи. Таблица — Resources/MatchRewards.json.
    [Serializable]
    public sealed class MatchRewardDocument
    {
        public int version = 1;
        // Награда в матче с ботами множится на это число (с округлением до
        // целой монеты).
        public double botMatchFactor;
        public List<MatchRewardArena> arenas = new List<MatchRewardArena>();
    }

    [Serializable]
    public sealed class MatchRewardArena
    {
        public int arena;
        // Сколько монет за матчи в этой арене можно получить за день.
        public int dailyLimit;
        // Монеты по месту (1 = лучший).
        public int[] duel;
        public int[] four;
        public int[] eight;

        /// <summary>
        /// Only 2, 4 and 8 players have tables; any other count gives null, which PlaceReward turns
        /// into a reward of 0.
        /// </summary>
        public int[] Places(int players)
        {
            switch (players)
            {
                case 2: return duel;
                case 4: return four;
                case 8: return eight;
                default: return null;
            }
        }
    }

    // Дневной зачёт монет за матчи в ProfileProgress. For(today) начинает
    // новый зачёт, если день сменился.
    [Serializable]
    public sealed class MatchCoinsDay
    {
        public string day = "";
        public long earned;

        /// <summary>
        /// When the day changes, a fresh record with earned 0 is returned and the old object is
        /// left as it was.
        /// </summary>
        public MatchCoinsDay For(string today)
        {
            return day == today ? this : new MatchCoinsDay { day = today };
        }
    }

    public struct MatchCoins
    {
        public int reward;
        public int granted;                  // сколько фактически начислили
        /// <summary>
        /// True when the daily cap cut the payout, for example reward 50 with granted 30.
        /// </summary>
        public bool Limited { get { return granted < reward; } }
    }

    public static class MatchRewards
    {
        public static string Version { get; private set; } = "";
        /// <summary>
        /// Stays null until Configure succeeds.
        /// </summary>
        static MatchRewardDocument current;

        public static bool Loaded { get { return current != null; } }
        public static MatchRewardDocument Current
        {
            get { return current ?? throw new InvalidOperationException("Награды за матч не загружены (Resources/MatchRewards.json)"); }
        }

        /// <summary>
        /// When validation fails, this throws before assigning, so the current document and Version
        /// are unchanged.
        /// </summary>
        public static void Configure(MatchRewardDocument document, string version = "custom")
        {
            List<string> problems = Validate(document);
            if (problems.Count > 0) throw new InvalidOperationException("Награды за матч: " + string.Join("; ", problems));
            current = document; Version = version;
        }

        public static bool Rewarded(string mode) { return mode == "ranked" || mode == "casual"; }

        public static MatchRewardArena Arena(MatchRewardDocument document, int arena)
        {
            // Arena numbers outside the range clamp to the first or last row. This needs at least
            // one row, because Math.Clamp throws when its max is below its min.
            return document.arenas[Math.Clamp(arena, 1, document.arenas.Count) - 1];
        }

        /// <summary>
        /// For example, places [100,60,30,10], second place, 3 humans of 4 and factor 0.5 give 30.
        /// Any seat filled by a bot scales the reward, and 12.5 rounds away from zero to 13.
        /// </summary>
        public static int PlaceReward(MatchRewardDocument document, int arena, int players, int placement, int humans)
        {
            int[] places = Arena(document, arena).Places(players);
            if (places == null || placement < 1 || placement > places.Length) return 0;
            double reward = places[placement - 1];
            if (humans < players) reward *= document.botMatchFactor;
            return (int)Math.Round(reward, MidpointRounding.AwayFromZero);
        }

        // Начисление с учётом дневного лимита (earnedToday — уже зачисленное).
        public static MatchCoins Award(MatchRewardDocument document, int arena, int players,
            int placement, int humans, long earnedToday)
        {
            int reward = PlaceReward(document, arena, players, placement, humans);
            // Negative earnings count as 0. For example, limit 200, 180 already earned and reward
            // 50 leave room 20, so 20 is granted.
            long room = Math.Max(0, Arena(document, arena).dailyLimit - Math.Max(0, earnedToday));
            return new MatchCoins { reward = reward, granted = (int)Math.Min(reward, room) };
        }

        // Зачисление на профиль в дневной обёртке (день устанавливается здесь).
        public static MatchCoins Claim(MatchRewardDocument document, ProfileProgress progress,
            string today, int arena, int players, int placement, int humans)
        {
            // The record moves to today before Award reads earned, so coins from an earlier day do
            // not count against today's limit.
            progress.matchCoins = (progress.matchCoins ?? new MatchCoinsDay()).For(today);
            MatchCoins coins = Award(document, arena, players, placement, humans, progress.matchCoins.earned);
            progress.matchCoins.earned += coins.granted;
            return coins;
        }

        // Сводка проблем таблицы: число арен совпадает с таблицами сундуков,
        // значения в допустимых пределах, награда не растёт с местом.
        public static List<string> Validate(MatchRewardDocument document)
        {
            List<string> problems = new List<string>();
            // A null document stops the checks at once with a single problem.
            if (document == null) { problems.Add("файл пуст"); return problems; }
            // NaN is tested separately because every comparison with NaN is false and would pass
            // the range checks.
            if (double.IsNaN(document.botMatchFactor) || document.botMatchFactor <= 0 || document.botMatchFactor > 1)
                problems.Add("botMatchFactor должен быть больше 0 и не больше 1");
            List<MatchRewardArena> arenas = document.arenas ?? new List<MatchRewardArena>();
            if (arenas.Count != 4) problems.Add("число арен должно совпадать с таблицами сундуков (4)");
            for (int i = 0; i < arenas.Count; i++)
            {
                MatchRewardArena row = arenas[i];
                string name = "арена " + (i + 1);
                if (row == null) { problems.Add(name + ": пустая строка"); continue; }
                // Each row's arena field must equal its position, because Arena picks rows by
                // index.
                if (row.arena != i + 1)
                    problems.Add(name + ": поле arena должно быть " + (i + 1) + " (арены по порядку)");
                if (row.dailyLimit < 1 || row.dailyLimit > 1000000)
                    problems.Add(name + ": dailyLimit вне 1…1000000");
                foreach ((string mode, int players) in new[] { ("duel", 2), ("four", 4), ("eight", 8) })
                {
                    int[] places = row.Places(players);
                    // Each places array needs exactly one value per player.
                    if (places == null || places.Length != players) { problems.Add(name + ": " + mode + " — нужно " + players + " значений по местам"); continue; }
                    if (places.Any(v => v < 0 || v > row.dailyLimit)) problems.Add(name + ": " + mode + " — награда за место вне 0…dailyLimit");
                    // Reports only the first rise in each mode. For example, [100,60,70,10]
                    // reports that place 3 pays more than place 2.
                    for (int p = 1; p < places.Length; p++)
                        if (places[p] > places[p - 1]) { problems.Add(name + ": " + mode + " — место " + (p + 1) + " не может давать больше места " + p); break; }
                }
            }
            return problems;
        }
    }
}
