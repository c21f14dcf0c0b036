/*
 * Holds the loaded quest document and decides which quests apply in a period and how events move
 * them. Configure runs Validate and stores the document in shared static state only when no errors
 * are found. Until then, Current throws. Daily and weekly quests rotate out of their pools by day
 * or week index through Pick, while season quests are filtered by their date window. Progress rows
 * are keyed by a period string with a "d:", "w:" or "s:" prefix plus the quest id. Advance mutates
 * one row from an event, and View, State and Summary turn the document and rows into client
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>Задания (§7.3): какие активны сегодня, какие цифры в них, прибавка от очередного события.
    /// Движок смотрит на загруженный документ, дату и строки прогресса извне, ничего не читает сам.</summary>
    public static class QuestRules
    {
        /// <summary>
        /// These kind names are also the section labels in Validate error text. Validate relies on
        /// the season label being a prefix there.
        /// </summary>
        public const string Daily = "daily";
        public const string Weekly = "weekly";
        public const string Season = "season";

        /// <summary>Версия загруженного документа заданий. Пуста, пока документ ещё не загружен.</summary>
        public static string Version { get; private set; } = "";

        /// <summary>Типы, чей прогресс — достигнутый порог <c>value</c>, а не число событий.</summary>
        private static readonly string[] Thresholds = {"wave", "alliance", "stars", "win_races", "treasurers_match"};

        /// <summary>
        /// Null until the first successful Configure and replaced whole on each later one. Every
        /// reader goes through Current or Loaded.
        /// </summary>
        private static QuestDocument current;

        public static bool Loaded => current != null;

        /// <summary>Загруженный документ; без него задания не устроены (Resources/Quests.json).</summary>
        public static QuestDocument Current =>
            current ?? throw new InvalidOperationException("Задания не загружены (Resources/Quests.json)");

        /// <summary>Проверяет документ и только потом принимает его (§7.12).</summary>
        public static void Configure(QuestDocument document, string version = "custom")
        {
            // Validation comes before assignment, so a rejected document throws and leaves the
            // previous document and version in place.
            var errors = Validate(document);
            if (errors.Count > 0) throw new InvalidOperationException("Задания: " + string.Join("; ", errors));
            current = document;
            Version = version;
        }

        /// <summary>
        /// Null and unknown types are not in the list, so they are not thresholds.
        /// </summary>
        public static bool Threshold(string type) => Array.IndexOf(Thresholds, type) >= 0;

        /// <summary>
        /// Maps a quest type to the event kind that can advance it. Every type not listed,
        /// including unknown ones, is driven by match events.
        /// </summary>
        private static string EventOf(string type)
        {
            switch (type)
            {
                case "chests": return QuestEvent.Chest;
                case "login_days": return QuestEvent.Login;
                case "weekly_norms": return QuestEvent.Norm;
                default: return QuestEvent.Match;
            }
        }

        // Номер дня — сколько календарных дней прошло от DateTime.MinValue; нужен для выбора заданий из пула.
        public static int DayIndex(string day) =>
            (DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture) - DateTime.MinValue).Days;

        /// <summary>Активные задания на период: <c>count</c> подряд из пула, начиная с позиции по номеру.</summary>
        public static List<QuestDef> Pick(QuestSection section, int index)
        {
            // Consecutive indices walk the pool in blocks of count. With a pool of 5 and count 2,
            // index 3 gives 6 % 5 = 1, which picks pool[1] and pool[2]. Index 4 gives 8 % 5 = 3,
            // which picks pool[3] and pool[4].
            var pool = section.pool;
            var chosen = new List<QuestDef>();
            // An empty pool returns before the modulo, which would otherwise divide by zero.
            if (pool.Count == 0) return chosen;
            // The product is taken as long so a large day index times count cannot overflow int.
            // Adding pool.Count and reducing again keeps a negative index in range: index -1 with
            // count 2 and pool 5 gives -2 + 5 = 3.
            var start = (int)(((long)index * section.count % pool.Count + pool.Count) % pool.Count);
            // Indices wrap past the end of the pool. A count of 0 or less yields an empty list.
            for (var i = 0; i < section.count; i++) chosen.Add(pool[(start + i) % pool.Count]);
            return chosen;
        }

        /// <summary>Идёт ли сезонное задание в <paramref name="utc"/>: оба края включены.</summary>
        public static bool Active(QuestDef q, DateTime utc)
        {
            // DailyClock.Day returns yyyy-MM-dd, the format DayIndex parses. Ordinal comparison of
            // these zero-padded strings follows date order, and a missing bound is treated as
            // open.
            var day = DailyClock.Day(utc);
            return (string.IsNullOrEmpty(q.fromDay) || string.CompareOrdinal(day, q.fromDay) >= 0)
                && (string.IsNullOrEmpty(q.toDay) || string.CompareOrdinal(day, q.toDay) <= 0);
        }

        /// <summary>Сезонные задания, идущие в <paramref name="utc"/>.</summary>
        public static List<QuestDef> SeasonQuests(QuestDocument d, DateTime utc) =>
            d.season.quests.Where(q => Active(q, utc)).ToList();

        /// <summary>
        /// A quest expires only after its toDay. A quest with no toDay never expires.
        /// </summary>
        public static bool Expired(QuestDef q, DateTime utc) =>
            !string.IsNullOrEmpty(q.toDay) && string.CompareOrdinal(DailyClock.Day(utc), q.toDay) > 0;

        public static List<QuestDef> ExpiredSeasonQuests(QuestDocument d, DateTime utc) =>
            d.season.quests.Where(q => Expired(q, utc)).ToList();

        /// <summary>Разбирает день ГГГГ-ММ-ДД как UTC.</summary>
        private static bool Day(string value, out DateTime date) => DateTime.TryParseExact(
            value ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);

        /// <summary>Период строки прогресса суточного задания: <c>d:ГГГГ-ММ-ДД</c> (§7.3.1).</summary>
        public static string DailyPeriod(DateTime utc) => "d:" + DailyClock.Day(utc);

        /// <summary>
        /// The week key comes from ShopRules, so the quest week and the shop week share boundaries.
        /// </summary>
        public static string WeeklyPeriod(ShopDocument shop, DateTime utc) => "w:" + ShopRules.WeekKey(shop, utc);

        /// <summary>Период строки прогресса сезонного задания — номер сезона.</summary>
        public static string SeasonPeriod(BattlePassDocument pass) => "s:" + pass.season.number;

        /// <summary>Суточные задания на <paramref name="utc"/> — по номеру дня.</summary>
        public static List<QuestDef> DailyQuests(QuestDocument d, DateTime utc) =>
            Pick(d.daily, DayIndex(DailyClock.Day(utc)));

        /// <summary>Недельные задания на <paramref name="utc"/> — по номеру недели.</summary>
        public static List<QuestDef> WeeklyQuests(QuestDocument d, ShopDocument shop, DateTime utc) =>
            Pick(d.weekly, ShopRules.WeekIndex(shop, utc));

        /// <summary>
        /// Any period without a "d:" or "w:" prefix, including an empty string, is treated as
        /// season.
        /// </summary>
        public static string KindOf(string period)
        {
            if (period.StartsWith("d:", StringComparison.Ordinal)) return Daily;
            if (period.StartsWith("w:", StringComparison.Ordinal)) return Weekly;
            return Season;
        }

        /// <summary>
        /// Returns null when no quest in the chosen list has that id. Any kind other than daily or
        /// weekly searches the season list.
        /// </summary>
        public static QuestDef Find(QuestDocument d, string kind, string id)
        {
            var pool = kind == Daily ? d.daily.pool : kind == Weekly ? d.weekly.pool : d.season.quests;
            return pool.FirstOrDefault(q => q.id == id);
        }

        /// <summary>
        /// XP is set per section, so every quest of a kind is worth the same.
        /// </summary>
        public static int Xp(QuestDocument d, string kind) => kind == Daily ? d.daily.xp
            : kind == Weekly ? d.weekly.xp : d.season.xp;

        /// <summary>Продвигает задание событием (§7.3.2). Возвращает, изменился ли прогресс.</summary>
        public static bool Advance(QuestDef q, QuestEvent e, QuestProgress p)
        {
            // A finished quest, or an event of another kind, changes nothing and reports false.
            if (p.done || EventOf(q.type) != e.kind) return false;
            // Snapshots taken for the change check in the return value.
            var beforeCount = p.progress;
            var beforeBest = p.best;
            var add = false;
            // Treasurer types add their caught count directly instead of the single step that add
            // gives.
            long crystals = 0;
            switch (q.type)
            {
                case "matches":
                case "chests":
                case "login_days":
                case "weekly_norms":
                    // Counter types advance by one on every event of their kind.
                    add = true;
                    break;
                case "wins":
                case "top_half":
                    // Wins and top_half share one rule: a top-half placement for the number of
                    // players.
                    add = MatchWins.TopHalf(e.placement, e.players);
                    break;
                case "wave":
                    // The best value is recorded even when the threshold is missed, so Shown can
                    // display how close the player got.
                    p.best = Math.Max(p.best, e.wave);
                    add = e.wave >= q.value;
                    break;
                case "alliance":
                    p.best = Math.Max(p.best, e.maxAlliance);
                    add = e.maxAlliance >= q.value;
                    break;
                case "stars":
                    p.best = Math.Max(p.best, e.maxStars);
                    add = e.maxStars >= q.value;
                    break;
                case "win_races":
                    // Outside the top half, neither best nor progress changes for win_races.
                    if (!MatchWins.TopHalf(e.placement, e.players)) break;
                    p.best = Math.Max(p.best, e.fieldRaces);
                    add = e.fieldRaces >= q.value;
                    break;
                case "treasurers":
                    // For example, with progress 4 and target 10, catching 3 sets progress to 7.
                    crystals = Math.Max(0, e.treasurers);
                    break;
                case "golden_treasurers":
                    crystals = Math.Max(0, e.goldenTreasurers);
                    break;
                case "treasurers_match":
                    p.best = Math.Max(p.best, e.treasurers);
                    add = e.treasurers >= q.value;
                    break;
                case "formats":
                    // 2 → бит 0, 4 → бит 1, 8 → бит 2.
                    var bit = e.players == 2 ? 1 : e.players == 4 ? 2 : e.players == 8 ? 4 : 0;
                    // Other player counts set no bit, so they add nothing.
                    p.best |= bit;
                    // Progress is recomputed as the number of set bits. For example, best 0b101 (2
                    // and 8 players) gives progress 2, and replaying a format does not raise it.
                    p.progress = (p.best & 1) + ((p.best >> 1) & 1) + ((p.best >> 2) & 1);
                    break;
            }
            if (add) p.progress++;
            // Progress is capped at the target. For example, progress 8 plus 3 crystals with
            // target 10 gives 10.
            p.progress = (int)Math.Min(p.progress + crystals, q.target);
            if (p.progress >= q.target) p.done = true;
            // done was false on entry, so a true done here means the quest was completed by this
            // event.
            return p.progress != beforeCount || p.best != beforeBest || p.done;
        }

        /// <summary>Цифры для показа: у порогового задания с целью 1 — лучшее значение против порога.</summary>
        public static (int shown, int shownTarget) Shown(QuestDef q, QuestProgress p)
        {
            // A finished quest always shows full progress.
            if (p.done) return (q.target, q.target);
            // For a single-step threshold quest, the best value is shown against the threshold.
            // With a wave threshold of 10 and a best of 7, it shows 7/10, and the Min keeps the
            // figure from exceeding the threshold.
            if (q.target == 1 && Threshold(q.type)) return (Math.Min(p.best, q.value), q.value);
            return (p.progress, q.target);
        }

        /// <summary>Одно задание в форме, которую видит клиент (§7.3.3). <paramref name="p"/> бывает пуст —
        /// по заданию ещё не было события. У задания с датой окончания есть <c>endsAt</c>.</summary>
        public static QuestView View(QuestDocument d, string kind, string period, QuestDef q, QuestProgress p)
        {
            // A missing row is treated as fresh progress. The new object is only used for display
            // and is not stored.
            p ??= new QuestProgress();
            var (shown, shownTarget) = Shown(q, p);
            return new QuestView
            {
                id = q.id,
                kind = kind,
                period = period,
                type = q.type,
                title = q.title,
                icon = q.icon,
                fromDay = q.fromDay ?? "",
                toDay = q.toDay ?? "",
                endsAt = Day(q.toDay, out var toDay)
                    ? (toDay.AddDays(1) + DailyClock.Reset).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                    : "",
                value = q.value,
                target = q.target,
                progress = p.progress,
                shown = shown,
                shownTarget = shownTarget,
                xp = Xp(d, kind),
                done = p.done,
                claimed = p.claimed
            };
        }

        /// <summary>Снимок экрана заданий: сроки и три готовых списка. <paramref name="rows"/> — строки
        /// прогресса по ключу (период, id).</summary>
        public static QuestState State(QuestDocument d, ShopDocument shop, BattlePassDocument pass,
            string version, DateTime utc, IReadOnlyDictionary<(string period, string id), QuestProgress> rows,
            bool normClaimed)
        {
            // A null rows dictionary or a missing key both give null, which View treats as no
            // progress yet.
            QuestProgress Row(string period, string id) =>
                rows != null && rows.TryGetValue((period, id), out var p) ? p : null;
            // The periods are computed once, so every view and every row lookup in this snapshot
            // uses the same keys.
            var dailyPeriod = DailyPeriod(utc);
            var weeklyPeriod = WeeklyPeriod(shop, utc);
            var seasonPeriod = SeasonPeriod(pass);
            var s = new QuestState
            {
                version = version,
                status = BattlePassRules.Status(pass, utc),
                serverDay = DailyClock.Day(utc),
                dailyPeriod = dailyPeriod,
                weeklyPeriod = weeklyPeriod,
                seasonPeriod = seasonPeriod,
                nextDayResetAt = DailyClock.NextReset(utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                nextWeekResetAt = ShopRules.NextWeekReset(shop, utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                seasonEndsAt = BattlePassRules.EndsAt(pass).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
            foreach (var q in DailyQuests(d, utc)) s.daily.Add(View(d, Daily, dailyPeriod, q, Row(dailyPeriod, q.id)));
            foreach (var q in WeeklyQuests(d, shop, utc)) s.weekly.Add(View(d, Weekly, weeklyPeriod, q, Row(weeklyPeriod, q.id)));
            foreach (var q in SeasonQuests(d, utc)) s.season.Add(View(d, Season, seasonPeriod, q, Row(seasonPeriod, q.id)));
            // Only the weekly quests active this week count toward the norm.
            var completed = s.weekly.Count(v => v.done);
            s.norm = new QuestNormView
            {
                required = d.weekly.norm.completed, total = s.weekly.Count, completed = completed,
                crystals = d.weekly.norm.crystals, reached = completed >= d.weekly.norm.completed, claimed = normClaimed,
            };
            // Nothing is claimable outside an active pass status. For example, 2 finished
            // unclaimed daily quests, 1 weekly quest and an unclaimed reached norm give 4.
            var active = s.status == "active";
            s.claimable = !active ? 0
                : s.daily.Concat(s.weekly).Concat(s.season).Count(v => v.done && !v.claimed)
                + (s.norm.reached && !normClaimed ? 1 : 0);
            return s;
        }

        /// <summary>Счётчики для кнопки экрана заданий (§7.3.3).</summary>
        public static QuestSummary Summary(QuestState s)
        {
            // The three section claimables add up to s.claimable, with the norm counted under
            // weekly.
            var r = new QuestSummary { status = s.status };
            r.dailyDone = s.daily.Count(v => v.done);
            r.dailyTotal = s.daily.Count;
            r.dailyClaimable = s.status == "active" ? s.daily.Count(v => v.done && !v.claimed) : 0;
            r.weeklyDone = s.weekly.Count(v => v.done);
            r.weeklyTotal = s.weekly.Count;
            r.weeklyClaimable = s.status == "active"
                ? s.weekly.Count(v => v.done && !v.claimed) + (s.norm.reached && !s.norm.claimed ? 1 : 0) : 0;
            r.seasonDone = s.season.Count(v => v.done);
            r.seasonTotal = s.season.Count;
            r.seasonClaimable = s.status == "active" ? s.season.Count(v => v.done && !v.claimed) : 0;
            r.claimable = s.claimable;
            r.normReached = s.norm.reached;
            r.normClaimed = s.norm.claimed;
            return r;
        }

        /// <summary>Проверка документа при загрузке (§7.12). Список пуст, когда документ годен.</summary>
        public static List<string> Validate(QuestDocument d)
        {
            // Errors are collected rather than thrown, so one load reports every problem. Only a
            // null document stops at once.
            var errors = new List<string>();
            if (d == null) { errors.Add("файл пуст"); return errors; }
            if (d.version < 1) errors.Add("version должна быть не меньше 1");
            // The id set is shared by all sections, so ids must be unique across the whole
            // document.
            var ids = new HashSet<string>();
            void Quest(QuestDef q, string where)
            {
                if (q == null) { errors.Add($"{where}: пустое задание"); return; }
                where += " " + q.id;
                // An empty id and a repeated id produce the same message.
                if (string.IsNullOrEmpty(q.id) || !ids.Add(q.id)) errors.Add($"{where}: id пуст или повторяется");
                if (string.IsNullOrWhiteSpace(q.title)) errors.Add($"{where}: нет названия");
                if (string.IsNullOrWhiteSpace(q.icon)) errors.Add($"{where}: нет значка");
                // An unknown type ends this quest's checks, because the remaining checks depend on
                // the type.
                if (Array.IndexOf(Types, q.type) < 0) { errors.Add($"{where}: неизвестный тип {q.type}"); return; }
                if (q.target < 1 || q.target > 100000) errors.Add($"{where}: target вне 1…100000");
                if (Threshold(q.type))
                {
                    if (q.value < 1 || q.value > 1000) errors.Add($"{where}: value (порог) вне 1…1000");
                }
                else if (q.value != 0) errors.Add($"{where}: у типа {q.type} нет порога (value 0)");
                // Only three formats exist, since Advance sets just three bits.
                if (q.type == "formats" && q.target > 3) errors.Add($"{where}: форматов всего 3 (2, 4, 8 игроков)");
                var hasFrom = !string.IsNullOrEmpty(q.fromDay);
                var hasTo = !string.IsNullOrEmpty(q.toDay);
                if (hasFrom || hasTo)
                {
                    // The where label starts with the section name, so only quests checked under
                    // the season section may carry dates.
                    if (!where.StartsWith(Season, StringComparison.Ordinal))
                        errors.Add($"{where}: даты действия (fromDay, toDay) бывают только у сезонных заданий");
                    DateTime f = default, t = default;
                    if (hasFrom && !Day(q.fromDay, out f)) errors.Add($"{where}: fromDay — ожидается день ГГГГ-ММ-ДД");
                    if (hasTo && !Day(q.toDay, out t)) errors.Add($"{where}: toDay — ожидается день ГГГГ-ММ-ДД");
                    // The days are parsed again here because the earlier parses only run when each
                    // field is present.
                    if (hasFrom && hasTo && Day(q.fromDay, out f) && Day(q.toDay, out t) && t < f)
                        errors.Add($"{where}: toDay раньше fromDay");
                }
            }
            void Section(QuestSection s, string name, bool weekly)
            {
                if (s == null) { errors.Add($"нет раздела {name}"); return; }
                // Returns early because the count check and the quest loop need a non-empty pool.
                if (s.pool == null || s.pool.Count == 0) { errors.Add($"{name}: пустой список заданий"); return; }
                if (s.count < 1 || s.count > s.pool.Count) errors.Add($"{name}: count вне 1…число заданий");
                if (s.xp < 1 || s.xp > 100000) errors.Add($"{name}: xp вне 1…100000");
                foreach (var q in s.pool)
                {
                    Quest(q, name);
                    // The q != null check is needed because Quest has already reported a null
                    // entry but the loop continues.
                    if (q != null && q.type == "weekly_norms") errors.Add($"{name}: weekly_norms бывает только у сезонных");
                }
                if (weekly)
                {
                    if (s.norm == null) { errors.Add($"{name}: нет недельной нормы (norm)"); return; }
                    // The norm cannot ask for more completions than there are weekly quests in a
                    // week.
                    if (s.norm.completed < 1 || s.norm.completed > s.count) errors.Add($"{name}: norm.completed вне 1…count");
                    if (s.norm.crystals < 1 || s.norm.crystals > 1000000) errors.Add($"{name}: norm.crystals вне 1…1000000");
                }
                else if (s.norm != null) errors.Add($"{name}: норма бывает только у еженедельных");
            }
            Section(d.daily, Daily, false);
            Section(d.weekly, Weekly, true);
            if (d.season == null) errors.Add("нет раздела season");
            else
            {
                if (d.season.quests == null || d.season.quests.Count == 0) errors.Add("season: пустой список заданий");
                if (d.season.xp < 1 || d.season.xp > 100000) errors.Add("season: xp вне 1…100000");
                // A null season list has already been reported above, so an empty list is used to
                // skip the loop without failing.
                foreach (var q in d.season.quests ?? new List<QuestDef>()) Quest(q, Season);
            }
            return errors;
        }

        /// <summary>Все знакомые движку типы заданий.</summary>
        public static readonly string[] Types =
        {
            "matches", "wins", "top_half", "wave", "alliance", "stars", "formats", "win_races",
            "chests", "login_days", "weekly_norms", "treasurers", "golden_treasurers", "treasurers_match",
        };
    }
}
