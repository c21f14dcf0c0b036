/*
 * Holds the tunable ranked-mode settings and the arithmetic that turns one player's placement into
 * a rating change. RankedRules.Current serves the active settings, built lazily from the project
 * defaults. Configure lays a saved document over fresh defaults through Merge, runs Validate, and
 * swaps the result in only when Validate reports no problems. Settle takes one player's
 * RankedEntry plus the other lobby entries, averages the placement-table points over shared
 * places, and multiplies exact fractions for lobby strength, streak, bot share and rank check. It
 * rounds once, subtracts the penalty and applies the rank-check ceiling, returning a
 * RankedBreakdown with the intermediate figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrineTix.Core
{
    /// <summary>
    /// Правила рейтинга — все числа вынесены в этот объект.
    /// </summary>
    [Serializable]
    public sealed class RankedDocument
    {
        public int version = 1;                 // версия формата документа
        /// <summary>
        /// Validate accepts only exactly 4, whatever this default says.
        /// </summary>
        public int arenas = 4;                  // число обычных арен — должно совпадать с таблицами сундуков
        /// <summary>
        /// Tier divides the rating by this value, so with the defaults the League starts at 4 × 500
        /// = 2000.
        /// </summary>
        public int arenaStep = 500;             // очков рейтинга на одну арену
        public bool betaAllArenas;
        /// <summary>
        /// Validate requires each table to have one row per place, the upper half positive, the
        /// lower half negative, strictly decreasing, and each value within 10000.
        /// </summary>
        public int[] duelTable = { 10, -10 };   // очки за места: дуэль
        public int[] fourTable = { 25, 8, -8, -25 };
        public int[] eightTable = { 50, 36, 21, 7, -7, -21, -36, -50 };
        /// <summary>
        /// In Settle the factor is 1 ± (average opponent rating − own rating) / divisor; a gap of
        /// 200 with divisor 1000 moves it by 0.2.
        /// </summary>
        public float strengthDivisor = 1000f;   // делитель рейтингов в показателе силы
        public float strengthMin = 0.5f;        // пределы поправки на силу
        public float strengthMax = 1.5f;
        /// <summary>
        /// StreakFactor takes the last threshold reached, so with the defaults the third success
        /// gives 1.1, the fifth 1.25, and the seventh and later 1.5.
        /// </summary>
        public int[] streakFrom = { 3, 5, 7 };  // ступени серии побед: с какого номера успеха
        public float[] streakFactors = { 1.1f, 1.25f, 1.5f }; // каким множителем; выше порога не растёт
        /// <summary>
        /// The three arrays are read row by row; only an exact (players, humans) pair matches, and
        /// other mixes fall back to the human share.
        /// </summary>
        public int[] botFactorPlayers = { 4, 8, 8 }; // строки коэффициентов ботов: формат лобби
        public int[] botFactorHumans = { 3, 6, 7 };  // и сколько в нём людей
        public float[] botFactors = { 0.75f, 0.75f, 0.875f }; // множитель очков при таком составе
        /// <summary>
        /// Both penalty arrays are indexed by FormatIndex: duel, four, eight.
        /// </summary>
        public int[] penaltySurrender = { 5, 8, 12 }; // штраф за сдачу по форматам
        public int[] penaltyTimeout = { 5, 8, 12 };  // штраф за отключение; тоже вычитается из итога
        public int reconnectSeconds = 120;      // сколько ждать возвращения после разрыва
        public int[] botDifficultyByTier = { 0, 0, 1, 1, 2 }; // сложность бота по ступени: арены I–II — лёгкие (0), III–IV — нормальные (1), Лига — жёсткие (2)
        /// <summary>
        /// BotRating reads it with the tier clamped into the array, so tiers past the end reuse the
        /// League value.
        /// </summary>
        public int[] botRatingByTier = { 250, 750, 1250, 1750, 2250 }; // условная сила бота по ступени
        public int queueWindowStart = 100;      // учитывается не равенство ступеней, а разность рейтингов
        public int queueWindowStep = 100;       // на сколько расширяется окно
        public int queueWindowInterval = 15;    // секунд между ступенями
        public int queueWindowMax = 500;        // наибольшая ширина окна
        public int queueBotWaitSeconds = 60;    // через столько секунд ожидания — бот вместо человека
        public int queueHeartbeatSeconds = 5;
        public int queueDuelTimeoutSeconds;     // предел поиска дуэли; 0 — без предела
        /// <summary>
        /// BotWait spreads the wait between queueBotWaitSeconds and this value; the default 0 gives
        /// a fixed wait.
        /// </summary>
        public int queueBotWaitMaxSeconds;      // верхняя граница ожидания бота; не больше queueBotWaitSeconds — без разброса
        public int[] botDifficultyByArena = new int[0]; // сложность бота по арене: пустой список — по ступени, иначе ровно arenas значений
        /// <summary>
        /// Validate requires minimum humans plus maximum bots to reach the lobby size, e.g. 6 + 2 =
        /// 8 for the eight format.
        /// </summary>
        public int[] queueMinHumans = { 2, 3, 6 }; // минимум людей в составе по форматам
        public int[] queueMaxBots = { 0, 1, 2 };   // и максимум ботов
        public int activityDays = 30;            // окно активности, сутки
        public int activityMatches = 10;         // норма активности: столько рейтинговых боёв за окно
        public int graceDays = 30;               // льгота нового аккаунта, дней
        public int checkRestDays = 30;           // покой после проверки ранга, дней
        /// <summary>
        /// Settle copies this into the breakdown; the cap and factor below apply only to matches
        /// inside the check.
        /// </summary>
        public int checkMatches = 5;             // боёв в проверке ранга
        public int checkCap = 300;               // потолок прибавок в ней, в очках с якоря
        public float checkFactor = 5f;           // множитель формулы в ней
        /// <summary>
        /// Validate keeps this between 0 and activityDays.
        /// </summary>
        public int activityWarnDays = 7;         // до каких пор клиент предупреждает об активности
    }

    /// <summary>Расчёт одного игрока после боя в нескольких числах — журналу и истории.</summary>
    [Serializable]
    public sealed class RankedBreakdown
    {
        /// <summary>
        /// Average of the table points over the shared places, e.g. places 2–3 in a four lobby give
        /// (8 − 8) / 2 = 0.
        /// </summary>
        public float basePoints;
        /// <summary>
        /// A float view of the exact fraction; delta is computed from the fraction itself, not from
        /// this value.
        /// </summary>
        public float strengthFactor = 1f;  // поправка за силу лобби, в пределах границ
        /// <summary>
        /// Stays 1 when the base points are zero or negative.
        /// </summary>
        public float streakFactor = 1f;    // множитель серии, уже в итоге
        public float botFactor = 1f;       // множитель за состав лобби; в итоге уже включён
        public float checkFactor = 1f;     // множитель формулы в проверке ранга; включён в итог
        public string reason = "natural";  // причина: natural, surrender или timeout
        public int penalty;                // сколько вычли из итога, неотрицательное
        /// <summary>
        /// The rounded product minus the penalty; the rank-check ceiling cuts ratingAfter but
        /// leaves this value as computed.
        /// </summary>
        public int delta;
        public int ratingBefore;
        public int ratingAfter;
        public int streakBefore;
        public int streakAfter;            // серия уже после матча
        public int sharedFrom;
        public int sharedTo;               // делёж мест
        /// <summary>
        /// Counts the settled player plus every non-bot in the other entries.
        /// </summary>
        public int humans;                 // сколько людей в лобби
        public int players;                // формат лобби
        public bool inCheck;               // бой в проверке ранга
        /// <summary>
        /// Set only when the ceiling actually lowered ratingAfter.
        /// </summary>
        public bool capped;                // итог срезан потолком проверки
        public int check;                  // номер этого боя в проверке; 0 — не в проверке
        public int checkMatches;           // боёв в проверке
        public int checkAnchor;            // якорь: рейтинг, от которого считается потолок
        /// <summary>
        /// Filled only when the check ceiling is applied; otherwise it stays 0.
        /// </summary>
        public int checkLimit;             // потолок рейтинга в проверке: якорь плюс checkCap
    }

    /// <summary>
    /// Build returns a new instance on each call, so Merge and Current can modify their copies
    /// without affecting each other.
    /// </summary>
    public static class RankedDefaults
    {
        /// <summary>Значения проекта по умолчанию.</summary>
        public static RankedDocument Build()
        {
            return new RankedDocument();
        }
    }

    public static class RankedRules
    {
        public const string Natural = "natural";
        public const string Surrender = "surrender";
        public const string Timeout = "timeout";

        /// <summary>
        /// Stays null until Current is first read or Configure succeeds; Configure never stores a
        /// document that failed Validate.
        /// </summary>
        static RankedDocument current;
        /// <summary>Действующие правила; по умолчанию — значения проекта.</summary>
        public static RankedDocument Current => current ?? (current = RankedDefaults.Build());
        /// <summary>
        /// Remains "defaults" until a Configure call succeeds; reading Current never changes it.
        /// </summary>
        public static string Version { get; private set; } = "defaults";

        /// <summary>
        /// Merges the given document over fresh defaults, validates it, and only then replaces the
        /// active rules; a null document reinstates the defaults under the given version label.
        /// </summary>
        public static void Configure(RankedDocument document, string version = "custom")
        {
            var merged = Merge(RankedDefaults.Build(), document);
            var errors = Validate(merged);
            // The exception is thrown before anything is assigned, so after a failure both the
            // active rules and Version keep their previous values.
            if (errors.Count > 0) throw new InvalidOperationException("Настройки рейтинга: " + string.Join("; ", errors));
            current = merged;
            Version = version;
        }

        /// <summary>
        /// Fractional factors are multiplied as integers in millionths, so 1 is represented by
        /// Micro.
        /// </summary>
        const long Micro = 1000000;   // доли храним в миллионных
        /// <summary>Доля в миллионных — через decimal, без двоичной погрешности.</summary>
        static long Millionths(float value) => (long)Math.Round((decimal)value * Micro, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Decimal value of the same millionths, e.g. 0.875f gives 0.875.
        /// </summary>
        public static decimal Exact(float value) => (decimal)Millionths(value) / Micro;

        /// <summary>Индекс формата лобби: дуэль, четвёрка, восьмёрка.</summary>
        public static int FormatIndex(int players)
        {
            // The index selects the entry in the three-value per-format arrays; any other lobby
            // size gives -1, which Penalty turns into no penalty.
            switch (players) { case 2: return 0; case 4: return 1; case 8: return 2; default: return -1; }
        }

        /// <summary>Порог Лиги: рейтинг, с которого начинается Лига.</summary>
        public static int LeagueThreshold(RankedDocument d) => d.arenas * d.arenaStep;

        /// <summary>Ступени: 0..arenas-1 — арены, arenas — Лига.</summary>
        public static int Tier(RankedDocument d, int rating) =>
            Math.Clamp(Math.Max(0, rating) / d.arenaStep, 0, d.arenas);

        /// <summary>
        /// Ten numerals; TierName clamps the index, so more arenas than this reuse "X".
        /// </summary>
        static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
        /// <summary>
        /// Tiers below arenas get a numeral and the rest are the League; with four arenas, tier 3
        /// gives "IV" and tier 4 the League name.
        /// </summary>
        public static string TierName(RankedDocument d, int tier) =>
            tier < d.arenas ? "Арена " + Roman[Math.Clamp(tier, 0, Roman.Length - 1)] : "Лига Хранителей";
        /// <summary>
        /// Resolves against Current; e.g. rating 1250 with step 500 is tier 2, named with "III".
        /// </summary>
        public static string TierName(int rating) => TierName(Current, Tier(Current, rating));

        /// <summary>Таблица очков за места для формата.</summary>
        public static int[] Table(RankedDocument d, int players)
        {
            // Any size other than 2 or 4 falls through to the eight-player table.
            switch (players)
            {
                case 2: return d.duelTable;
                case 4: return d.fourTable;
                default: return d.eightTable;
            }
        }

        /// <summary>Сумма очков поделённых мест; границы зажимаются в пределы формата.</summary>
        static long BaseSum(RankedDocument d, int players, ref int from, ref int to)
        {
            int[] table = Table(d, players);
            // The clamped bounds are written back through ref, so the caller divides by the same
            // span; forcing to ≥ from keeps that span at least 1. E.g. a range 0–9 in a four lobby
            // becomes 1–4.
            from = Math.Clamp(from, 1, players);
            to = Math.Clamp(to, from, players);
            long sum = 0;
            // Places are 1-based; eight-player places 1–2 sum to 50 + 36 = 86.
            for (int rank = from; rank <= to; rank++) sum += table[rank - 1];
            return sum;
        }

        /// <summary>
        /// Averages over the clamped span, e.g. 86 / 2 = 43.
        /// </summary>
        public static float BasePoints(RankedDocument d, int players, int from, int to) =>
            (float)((double)BaseSum(d, players, ref from, ref to) / (to - from + 1));

        /// <summary>Множитель силы дробью: 1 ± (средний рейтинг соперников − свой) / делитель, в пределах границ.</summary>
        public static (BigInteger numerator, BigInteger denominator) StrengthFactor(RankedDocument d, long baseSum, int rating, long opponentSum, int opponents)
        {
            // Zero base points make the factor irrelevant, and with no opponents there is no
            // average, so both cases return exactly 1.
            if (baseSum == 0 || opponents == 0) return (1, 1);
            // Both parts are scaled by a million so a fractional divisor stays integer; opponents
            // is positive here and Validate keeps the divisor at least 1, so the denominator is
            // positive.
            var denominator = (BigInteger)opponents * Millionths(d.strengthDivisor);
            // The sign flips for a loss, so stronger opponents raise a win and soften a loss.
            // Rating 1000 against three opponents summing 3600 (average 1200) with divisor 1000
            // gives 1.2 for a win and 0.8 for a loss.
            var numerator = denominator + (baseSum > 0 ? 1 : -1) * ((BigInteger)opponentSum - (BigInteger)opponents * rating) * Micro;
            long minimum = Millionths(d.strengthMin), maximum = Millionths(d.strengthMax);
            // The bounds are checked by cross-multiplying rather than dividing; a clamped result
            // comes back over Micro, e.g. a raw 2.0 returns as 1500000 / 1000000 with the default
            // maximum.
            if (numerator * Micro < (BigInteger)minimum * denominator) return (minimum, Micro);
            if (numerator * Micro > (BigInteger)maximum * denominator) return (maximum, Micro);
            return (numerator, denominator);
        }

        /// <summary>Округление половины от нуля для дроби num / den.</summary>
        public static int Round(BigInteger num, BigInteger den)
        {
            // Requires a positive den. Adding den before dividing by 2·den gives floor(|num| / den
            // + 1/2); e.g. 5/2 gives 12 / 4 = 3, and −5/2 gives −3.
            var q = (2 * BigInteger.Abs(num) + den) / (2 * den);
            return (int)(num.Sign < 0 ? -q : q);
        }

        /// <summary>Множитель серии по номеру успеха.</summary>
        public static float StreakFactor(RankedDocument d, int streakBefore)
        {
            int success = streakBefore + 1;  // номер успеха в серии; серии поражений для множителя нет
            float factor = 1f;
            // Scanning in order and keeping the last threshold reached relies on the ascending
            // order Validate enforces; streakBefore 0 or 1 leaves 1 with the defaults.
            for (int i = 0; i < d.streakFrom.Length; i++) if (success >= d.streakFrom[i]) factor = d.streakFactors[i];
            return factor;
        }

        /// <summary>Множитель очков за состав лобби; состав вне таблицы — доля людей.</summary>
        public static float BotFactor(RankedDocument d, int players, int humans)
        {
            // A lobby with no bots is never scaled.
            if (humans >= players) return 1f;
            // With the defaults, three humans in four give 0.75 and seven humans in eight give
            // 0.875.
            for (int i = 0; i < d.botFactorPlayers.Length; i++)
                if (d.botFactorPlayers[i] == players && d.botFactorHumans[i] == humans) return d.botFactors[i];
            // Five humans in eight give 0.625; a duel against a bot gives 0.5 because Validate
            // allows no duel rows.
            return (float)humans / players;
        }

        /// <summary>
        /// Returns a non-negative amount to subtract, since Validate rejects negative entries;
        /// natural and unrecognised reasons cost nothing. E.g. a surrender in a four lobby costs 8
        /// with the defaults.
        /// </summary>
        public static int Penalty(RankedDocument d, int players, string reason)
        {
            int format = FormatIndex(players);
            if (format < 0) return 0;
            switch (reason) {
            case Surrender: return d.penaltySurrender[format];
            case Timeout: return d.penaltyTimeout[format];
            default: return 0;
            }
        }

        /// <summary>Сложность бота для ступени, в пределах 0…2.</summary>
        public static BotDifficulty BotDifficulty(RankedDocument d, int tier)
        {
            // Tiers outside the table reuse its nearest end, and the stored value is clamped to
            // 0–2 before the cast.
            int clamped = Math.Clamp(tier, 0, d.botDifficultyByTier.Length - 1);
            return (BotDifficulty)Math.Clamp(d.botDifficultyByTier[clamped], 0, 2);
        }
        public static BotDifficulty BotDifficulty(RankedDocument d, int tier, int map)
        {
            // A null or empty per-arena list defers to the tier table; otherwise the map index is
            // clamped into the list, so maps past the end reuse its last value.
            if (d.botDifficultyByArena == null || d.botDifficultyByArena.Length == 0) return BotDifficulty(d, tier);
            return (BotDifficulty)Math.Clamp(d.botDifficultyByArena[Math.Clamp(map, 0, d.botDifficultyByArena.Length - 1)], 0, 2);
        }

        /// <summary>
        /// unit picks a point in the spread after clamping to 0–1; a wait of 60, a maximum of 90
        /// and unit 0.5 give 75 seconds.
        /// </summary>
        public static double BotWait(RankedDocument d, double unit)
        {
            if (d.queueBotWaitMaxSeconds <= d.queueBotWaitSeconds) return d.queueBotWaitSeconds;   // разброс выключен
            return d.queueBotWaitSeconds + Math.Clamp(unit, 0, 1) * (d.queueBotWaitMaxSeconds - d.queueBotWaitSeconds);
        }

        /// <summary>Условная сила бота для ступени.</summary>
        public static int BotRating(RankedDocument d, int tier)
        {
            // With the defaults, tier 4 (the League) and any higher tier give 2250.
            int clamped = Math.Clamp(tier, 0, d.botRatingByTier.Length - 1);
            return d.botRatingByTier[clamped];
        }

        /// <summary>
        /// Converts through decimal so halves round away from zero like the decimal overload, 2.5
        /// to 3 and −2.5 to −3, instead of Math.Round's default round-half-to-even.
        /// </summary>
        public static int Round(float value) => Round((decimal)value);
        /// <summary>Округление половины от нуля — общее правило для расчёта боя и показа.</summary>
        public static int Round(decimal value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

        /// <summary>Расчёт одного игрока после боя.</summary>
        /// <param name="players">Формат лобби целиком: 2, 4 или 8.</param>
        /// <param name="me">Сам игрок.</param>
        /// <param name="others">Остальные игроки лобби, в том числе боты.</param>
        public static RankedResult Settle(RankedDocument d, int players, RankedEntry me, IEnumerable<RankedEntry> others)
        {
            // Copied once because the entries are counted and summed several times below.
            var list = new List<RankedEntry>(others);
            // The settled player counts as a human regardless of me.bot; a null reason is treated
            // as natural.
            var breakdown = new RankedBreakdown
            {
                players = players,
                humans = 1 + list.Count(o => !o.bot),
                ratingBefore = me.rating,
                sharedFrom = me.sharedFrom,
                sharedTo = me.sharedTo,
                reason = me.reason ?? Natural,
            };
            // checkPlayed −1 means outside the rank check; 0 or more means inside it.
            breakdown.inCheck = me.checkPlayed >= 0;
            // The check factor and the match counter apply only when RankCheck.Counts accepts this
            // reason inside the check.
            bool counts = breakdown.inCheck && RankCheck.Counts(breakdown.reason);
            // The ceiling applies when this match counts, and also once earlier check matches were
            // played, even if this one does not count.
            bool spends = counts || me.checkPlayed > 0;
            // The first counted check match starts from a zero streak, so no streak bonus carries
            // into the check.
            int streakBefore = counts && me.checkPlayed == 0 ? 0 : me.streak;
            breakdown.streakBefore = streakBefore;
            int from = me.sharedFrom, to = me.sharedTo;
            // from and to come back clamped, and every later division uses that span.
            long baseSum = BaseSum(d, players, ref from, ref to);
            var (strengthNumerator, strengthDenominator) = StrengthFactor(
                d, baseSum, me.rating,
                list.Sum(o => (long)o.rating), list.Count);
            // Only positive base points get the streak bonus, so a loss is never enlarged by the
            // streak.
            long streakFactor = baseSum > 0 ? Millionths(StreakFactor(d, streakBefore)) : Micro;
            long botFactor = Millionths(BotFactor(d, players, breakdown.humans));
            long checkFactor = counts ? Millionths(d.checkFactor) : Micro;

            // These float fields are for display; delta below uses only the exact integers.
            breakdown.basePoints = (float)((double)baseSum / (to - from + 1));
            breakdown.strengthFactor = (float)((double)strengthNumerator / (double)strengthDenominator);
            breakdown.streakFactor = (float)((decimal)streakFactor / Micro);
            breakdown.botFactor = (float)((decimal)botFactor / Micro);
            breakdown.penalty = Penalty(d, players, breakdown.reason);
            // One fraction, rounded once: base sum × strength numerator × three millionth factors
            // over span × strength denominator × Micro³. E.g. sole first of eight (50), strength
            // 1.2, streak 1.1, no bots, outside the check: 50 × 1.2 × 1.1 = 66; the penalty is
            // subtracted after rounding.
            breakdown.delta = Round((BigInteger)baseSum * strengthNumerator * streakFactor * botFactor * checkFactor,
                                    (BigInteger)(to - from + 1) * strengthDenominator * Micro * Micro * Micro) - breakdown.penalty;
            // The rating never goes below zero; delta is left as computed.
            breakdown.ratingAfter = Math.Max(0, me.rating + breakdown.delta);
            if (counts) { breakdown.check = me.checkPlayed + 1; breakdown.checkFactor = (float)((decimal)checkFactor / Micro); }

            if (spends)
            {
                // якорь — рейтинг до первого боя проверки
                var window = me.checkPlayed > 0 ? me.checkAnchor : me.rating;
                // After the first check match the stored anchor is reused, so the ceiling stays
                // fixed across the whole check rather than following the rating upward.
                breakdown.checkAnchor = window;
                breakdown.checkLimit = window + d.checkCap;
                breakdown.checkMatches = d.checkMatches;
                int cap = Math.Max(breakdown.checkLimit, me.rating);   // потолок не ниже текущего рейтинга
                // Anchor 1000 and cap 300 give 1300; at rating 1250 a delta of 100 would reach
                // 1350 and is cut to 1300 with capped set while delta stays 100. Losses are never
                // cut.
                if (breakdown.ratingAfter > cap) { breakdown.ratingAfter = cap; breakdown.capped = true; }
            }

            breakdown.streakAfter = baseSum > 0 ? streakBefore + 1 : (baseSum < 0 ? 0 : streakBefore);   // нулевые очки не сбрасывают серию
            // The totals repeat the breakdown for callers that need only them.
            return new RankedResult { delta = breakdown.delta, ratingAfter = breakdown.ratingAfter, breakdown = breakdown };
        }

        /// <summary>Проверка настроек; пустой список — всё в порядке.</summary>
        public static List<string> Validate(RankedDocument d)
        {
            // Every rule is checked and every message collected, so Configure reports all problems
            // at once.
            var problems = new List<string>();
            if (d.arenas != 4) problems.Add("число арен должно совпадать с таблицами сундуков (" + 4 + ")");
            if (d.arenaStep <= 0) problems.Add("шаг арены должен быть больше нуля");
            // верхняя половина мест — в плюс, нижняя — в минус, очки строго убывают
            foreach (var (name, table, slots) in new[] { ("дуэль", d.duelTable, 2), ("четвёрка", d.fourTable, 4), ("восьмёрка", d.eightTable, 8) })
            {
                // A missing or wrong-length table skips its per-place checks, which would
                // otherwise index past it.
                if (table == null || table.Length != slots) { problems.Add(name + ": в таблице должно быть " + slots + " строк"); continue; }
                for (int i = 0; i < slots; i++)
                {
                    // E.g. the four table needs places 1–2 above zero and 3–4 below zero.
                    if (i < slots / 2 && table[i] <= 0) problems.Add(name + ": место " + (i + 1) + " должно быть положительным");
                    if (i >= slots / 2 && table[i] >= 0) problems.Add(name + ": место " + (i + 1) + " должно быть отрицательным");
                    if (Math.Abs((long)table[i]) > 10000) problems.Add(name + ": очки места " + (i + 1) + " — не больше 10000 по модулю");
                    if (i > 0 && table[i] >= table[i - 1]) problems.Add(name + ": очки должны строго убывать с ухудшением места");
                }
            }
            // Written as a negated range so NaN, which fails every comparison, is rejected too;
            // the same form is used for the other float bounds.
            if (!(d.strengthDivisor >= 1 && d.strengthDivisor <= 100000)) problems.Add("делитель силы должен быть от 1 до 100000");
            if (!(d.strengthMin > 0 && d.strengthMin <= 1) || !(d.strengthMax >= 1 && d.strengthMax <= 10)) problems.Add("пределы поправки на силу: 0 < min ≤ 1 ≤ max ≤ 10");
            if (d.streakFrom == null || d.streakFactors == null || d.streakFrom.Length == 0 || d.streakFactors.Length == 0) problems.Add("ступени серии: список порогов и множителей не может быть пустым");
            else if (d.streakFrom.Length != d.streakFactors.Length) problems.Add("ступени серии: списки порогов и множителей разной длины");
            else for (int i = 0; i < d.streakFrom.Length; i++)
                {
                    if (!(d.streakFactors[i] >= 1 && d.streakFactors[i] <= 1.5f)) problems.Add("множитель серии " + (i + 1) + " должен быть в пределах 1–1,5");
                    // Thresholds must rise strictly and factors must not fall, which
                    // StreakFactor's last-match-wins scan depends on.
                    if (i > 0 && (d.streakFrom[i] <= d.streakFrom[i - 1] || d.streakFactors[i] < d.streakFactors[i - 1])) problems.Add("ступени серии должны возрастать");
                    if (d.streakFrom[i] < 3) problems.Add("бонус серии начинается не раньше третьего успеха");
                }
            if (d.botFactorPlayers == null || d.botFactorHumans == null || d.botFactors == null || d.botFactors.Length == 0) problems.Add("коэффициенты ботов: список не может быть пустым");
            else if (d.botFactorPlayers.Length != d.botFactors.Length || d.botFactorHumans.Length != d.botFactors.Length) problems.Add("коэффициенты ботов: списки разной длины");
            else for (int i = 0; i < d.botFactors.Length; i++)
                {
                    if (!(d.botFactors[i] > 0 && d.botFactors[i] <= 1)) problems.Add("коэффициент ботов " + (i + 1) + " должен быть в пределах (0; 1]");
                    // Rows must describe four or eight players with 1 to players − 1 humans; a
                    // lobby without bots never reaches the table.
                    if (d.botFactorPlayers[i] != 4 && d.botFactorPlayers[i] != 8) problems.Add("коэффициент ботов " + (i + 1) + ": мест в лобби 4 или 8");
                    else if (d.botFactorHumans[i] < 1 || d.botFactorHumans[i] >= d.botFactorPlayers[i]) problems.Add("коэффициент ботов " + (i + 1) + ": людей меньше, чем мест, и хотя бы один");
                }
            // Each per-format array needs one non-negative value for each of duel, four and eight.
            foreach (var (name, values) in new[] { ("штраф за сдачу", d.penaltySurrender), ("штраф за отключение", d.penaltyTimeout), ("минимум людей", d.queueMinHumans), ("максимум ботов", d.queueMaxBots) })
            {
                if (values == null || values.Length != 3) problems.Add(name + ": нужно три значения по форматам");
                else if (values.Any(v => v < 0)) problems.Add(name + ": значения не могут быть отрицательными");
            }
            // Each format keeps at least one seat for a human.
            if (d.queueMaxBots != null && d.queueMaxBots.Length == 3) { if (d.queueMaxBots[0] > 1) problems.Add("максимум ботов в дуэли — не больше 1"); if (d.queueMaxBots[1] > 3) problems.Add("максимум ботов в четвёрке — не больше 3"); if (d.queueMaxBots[2] > 7) problems.Add("максимум ботов в восьмёрке — не больше 7"); }
            if (d.queueMinHumans != null && d.queueMinHumans.Length == 3) { if (d.queueMinHumans.Any(v => v < 1)) problems.Add("минимум людей — не меньше 1"); }
            if (d.queueMinHumans != null && d.queueMinHumans.Length == 3 && d.queueMaxBots != null && d.queueMaxBots.Length == 3)
                for (int i = 0; i < 3; i++)
                {
                    // 2 << i gives 2, 4 and 8 for the three formats.
                    int size = 2 << i;
                    // Minimum humans plus maximum bots must reach the lobby size so a full lobby
                    // can form, e.g. 6 + 2 = 8.
                    if (d.queueMinHumans[i] > size || d.queueMinHumans[i] + d.queueMaxBots[i] < size) problems.Add("минимум людей (" + size + " игроков): от " + (size - d.queueMaxBots[i]) + " (мест минус максимум ботов) до " + size);
                }
            if (d.reconnectSeconds <= 0) problems.Add("время переподключения должно быть больше нуля");
            // One entry per arena plus one for the League, e.g. five with four arenas.
            if (d.botDifficultyByTier == null || d.botDifficultyByTier.Length != d.arenas + 1
                || d.botRatingByTier == null || d.botRatingByTier.Length != d.arenas + 1) problems.Add("сложность и сила ботов задаются для каждой ступени и Лиги");
            else { if (d.botDifficultyByTier.Any(v => v < 0 || v > 2)) problems.Add("сложность бота: 0, 1 или 2"); if (d.botRatingByTier.Any(v => v < 0)) problems.Add("условная сила бота не может быть отрицательной"); }
            // Null is rejected here, though after Merge this list is never null because a null
            // saved list takes the default.
            if (d.botDifficultyByArena == null || d.botDifficultyByArena.Length != 0 && d.botDifficultyByArena.Length != d.arenas) problems.Add("сложность ботов по арене: пустой список (по ступени) или значение для каждой арены");
            else if (d.botDifficultyByArena.Any(v => v < 0 || v > 2)) problems.Add("сложность бота по арене: 0, 1 или 2");
            if (d.queueBotWaitMaxSeconds < 0 || d.queueBotWaitMaxSeconds > 3600) problems.Add("наибольшее ожидание ботов: от 0 (без разброса) до 3600 секунд");
            if (d.queueWindowStart < 0 || d.queueWindowStep < 0 || d.queueWindowInterval <= 0 || d.queueWindowMax <= 0 || d.queueWindowMax < d.queueWindowStart || d.queueBotWaitSeconds < 0 || d.queueHeartbeatSeconds <= 0) problems.Add("параметры очереди вне допустимых пределов");
            if (d.queueDuelTimeoutSeconds < 0 || d.queueDuelTimeoutSeconds > 3600) problems.Add("предел поиска дуэли: от 0 (без предела) до 3600 секунд");
            if (d.activityDays < 1 || d.activityDays > 365) problems.Add("окно активности: от 1 до 365 дней");
            if (d.activityMatches < 1 || d.activityMatches > 1000) problems.Add("норма активности: от 1 до 1000 боёв");
            if (d.graceDays < 0 || d.graceDays > 365) problems.Add("льгота нового аккаунта: от 0 до 365 дней");
            if (d.checkRestDays < 0 || d.checkRestDays > 365) problems.Add("покой после проверки: от 0 до 365 дней");
            if (d.checkMatches < 1 || d.checkMatches > 50) problems.Add("боёв в проверке ранга: от 1 до 50");
            if (!(d.checkFactor >= 1 && d.checkFactor <= 10)) problems.Add("множитель проверки ранга: от 1 до 10");
            if (d.checkCap < 0 || d.checkCap > 100000) problems.Add("потолок проверки ранга: от 0 до 100000 очков");
            // The warning period cannot exceed the activity window itself.
            if (d.activityWarnDays < 0 || d.activityWarnDays > d.activityDays) problems.Add("предупреждение об активности: от 0 дней до окна активности");
            return problems;
        }

        /// <summary>Сохранённый документ — поверх значений проекта, пустые списки берут проектные.</summary>
        public static RankedDocument Merge(RankedDocument defaults, RankedDocument saved)
        {
            // Working on a clone leaves the passed defaults untouched.
            var result = Clone(defaults);
            // A null saved document yields a plain copy of the defaults.
            if (saved == null) return result;
            // Only a positive version replaces the default one.
            result.version = saved.version > 0 ? saved.version : result.version;
            // Scalars are taken from the saved document as they are, zero included, and left to
            // Validate to judge.
            result.arenas = saved.arenas;
            result.arenaStep = saved.arenaStep;
            result.betaAllArenas = saved.betaAllArenas;
            // Arrays fall back to the defaults only when null; an empty saved array is kept and
            // then judged by Validate.
            result.duelTable = saved.duelTable ?? result.duelTable;
            result.fourTable = saved.fourTable ?? result.fourTable;
            result.eightTable = saved.eightTable ?? result.eightTable;
            result.strengthDivisor = saved.strengthDivisor;
            result.strengthMin = saved.strengthMin;
            result.strengthMax = saved.strengthMax;
            result.streakFrom = saved.streakFrom ?? result.streakFrom;
            result.streakFactors = saved.streakFactors ?? result.streakFactors;
            result.botFactorPlayers = saved.botFactorPlayers ?? result.botFactorPlayers;
            result.botFactorHumans = saved.botFactorHumans ?? result.botFactorHumans;
            result.botFactors = saved.botFactors ?? result.botFactors;
            result.penaltySurrender = saved.penaltySurrender ?? result.penaltySurrender;
            result.penaltyTimeout = saved.penaltyTimeout ?? result.penaltyTimeout;
            result.reconnectSeconds = saved.reconnectSeconds;
            result.botDifficultyByTier = saved.botDifficultyByTier ?? result.botDifficultyByTier;
            result.botRatingByTier = saved.botRatingByTier ?? result.botRatingByTier;
            result.queueWindowStart = saved.queueWindowStart;
            result.queueWindowStep = saved.queueWindowStep;
            result.queueWindowInterval = saved.queueWindowInterval;
            result.queueWindowMax = saved.queueWindowMax;
            result.queueBotWaitSeconds = saved.queueBotWaitSeconds;
            result.queueHeartbeatSeconds = saved.queueHeartbeatSeconds;
            result.queueDuelTimeoutSeconds = saved.queueDuelTimeoutSeconds;
            result.queueBotWaitMaxSeconds = saved.queueBotWaitMaxSeconds;
            result.botDifficultyByArena = saved.botDifficultyByArena ?? result.botDifficultyByArena;
            result.queueMinHumans = saved.queueMinHumans ?? result.queueMinHumans;
            result.queueMaxBots = saved.queueMaxBots ?? result.queueMaxBots;
            result.activityDays = saved.activityDays;
            result.activityMatches = saved.activityMatches;
            result.graceDays = saved.graceDays;
            result.checkRestDays = saved.checkRestDays;
            result.checkMatches = saved.checkMatches;
            result.checkCap = saved.checkCap;
            result.activityWarnDays = saved.activityWarnDays;
            result.checkFactor = saved.checkFactor;
            // At this point the result still shares array instances with the saved document; the
            // final Clone gives the returned document its own arrays.
            return Clone(result);
        }

        /// <summary>
        /// Copies every field and gives each array a new instance, so edits to the copy never reach
        /// the source; a null botDifficultyByArena becomes an empty list, while the other arrays
        /// must be non-null.
        /// </summary>
        public static RankedDocument Clone(RankedDocument s) => new RankedDocument
        {
            version = s.version, arenas = s.arenas, arenaStep = s.arenaStep, betaAllArenas = s.betaAllArenas,
            duelTable = (int[])s.duelTable.Clone(), fourTable = (int[])s.fourTable.Clone(), eightTable = (int[])s.eightTable.Clone(),
            strengthDivisor = s.strengthDivisor, strengthMin = s.strengthMin, strengthMax = s.strengthMax,
            streakFrom = (int[])s.streakFrom.Clone(), streakFactors = (float[])s.streakFactors.Clone(),
            botFactorPlayers = (int[])s.botFactorPlayers.Clone(), botFactorHumans = (int[])s.botFactorHumans.Clone(), botFactors = (float[])s.botFactors.Clone(),
            penaltySurrender = (int[])s.penaltySurrender.Clone(), penaltyTimeout = (int[])s.penaltyTimeout.Clone(), reconnectSeconds = s.reconnectSeconds,
            botDifficultyByTier = (int[])s.botDifficultyByTier.Clone(), botRatingByTier = (int[])s.botRatingByTier.Clone(),
            botDifficultyByArena = (int[])(s.botDifficultyByArena ?? new int[0]).Clone(),
            queueWindowStart = s.queueWindowStart, queueWindowStep = s.queueWindowStep, queueWindowInterval = s.queueWindowInterval, queueWindowMax = s.queueWindowMax,
            queueBotWaitSeconds = s.queueBotWaitSeconds, queueHeartbeatSeconds = s.queueHeartbeatSeconds,
            queueMinHumans = (int[])s.queueMinHumans.Clone(), queueMaxBots = (int[])s.queueMaxBots.Clone(),
            queueDuelTimeoutSeconds = s.queueDuelTimeoutSeconds, queueBotWaitMaxSeconds = s.queueBotWaitMaxSeconds,
            activityDays = s.activityDays, activityMatches = s.activityMatches, graceDays = s.graceDays,
            checkRestDays = s.checkRestDays, checkMatches = s.checkMatches, checkCap = s.checkCap,
            activityWarnDays = s.activityWarnDays, checkFactor = s.checkFactor,
        };
    }

    /// <summary>Вход расчёта для одного участника боя — игрока или бота.</summary>
    public sealed class RankedEntry
    {
        public string id = "";
        public bool bot;            // бот не считается человеком в составе лобби
        public int rating;
        /// <summary>
        /// Settle reads this as the streak before the match, except on the first counted check
        /// match, where it starts from zero.
        /// </summary>
        public int streak;
        public int sharedFrom;      // поделённые места: с какого по какое
        public int sharedTo;
        public string reason = RankedRules.Natural;   // natural, surrender или timeout
        /// <summary>
        /// checkPlayed 0 means the first check match: the anchor then comes from the current rating
        /// and the streak starts from zero.
        /// </summary>
        public int checkPlayed = -1, checkAnchor = -1;   // боёв сыграно в проверке ранга; -1 — не в проверке; якорь берётся, когда сыграно больше нуля
    }

    /// <summary>
    /// Totals from Settle; ratingAfter already includes the zero floor and the check ceiling.
    /// </summary>
    public sealed class RankedResult
    {
        public int delta;
        public int ratingAfter;
        /// <summary>
        /// Starts as an empty breakdown, so the field is non-null even before Settle fills it.
        /// </summary>
        public RankedBreakdown breakdown = new RankedBreakdown();
    }
}
