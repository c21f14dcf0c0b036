/*
 * Holds the season calendar and turns it into season dates, statuses, start ratings and
 * end-of-season rewards. Configure runs Validate against the current ranked ladder and, when
 * battle pass rules are loaded, their coverage check. Only then does it store the document as the
 * shared static state, reset battle pass views and register per-season League titles in the
 * profile catalog. Current throws until a Configure call succeeds, so callers can test Loaded
 * first. Reward chooses either a rating range or a League row, using places from LeaguePlaces.
 * Aggregate folds claimed pass prizes into grants, and ShiftMatch replays a match's rating
 * breakdown from a given starting rating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>Правила сезонов — Resources/Seasons.json.</summary>
    public static class SeasonRules
    {
        public const string Upcoming = "upcoming";
        public const string Active = "active";
        public const string Ended = "ended";
        public const string Source = "season";
        /// <summary>
        /// The only item types ValidateItems accepts, and also the sort order for Aggregate's
        /// output; any type not in this array sorts after all of them.
        /// </summary>
        public static readonly string[] RewardTypes = { "coins", "crystals", "fragments", "chest" };

        /// <summary>
        /// Null until Configure succeeds; if a later document fails validation, Configure throws
        /// before this assignment, so the previous document stays in place.
        /// </summary>
        private static SeasonDocument current;
        public static string Version { get; private set; } = "";
        public static bool Loaded => current != null;

        public static SeasonDocument Current
        {
            get
            {
                if (current == null) throw new InvalidOperationException("Календарь сезонов не загружен (Resources/Seasons.json)");
                return current;
            }
        }

        /// <summary>
        /// Validation runs before anything is assigned, and the battle pass coverage check runs
        /// only on a document with no other errors. The document is stored before ResetViews and
        /// RegisterTitles run, so both see the new calendar.
        /// </summary>
        public static void Configure(SeasonDocument document, string version = "custom")
        {
            List<string> errors = Validate(document, RankedRules.Current);
            if (errors.Count == 0 && BattlePassRules.Loaded) errors.AddRange(BattlePassRules.Coverage(BattlePassRules.Current, document));
            if (errors.Count > 0) throw new InvalidOperationException("Календарь сезонов: " + string.Join("; ", errors));
            current = document;
            Version = version;
            BattlePassRules.ResetViews();
            RegisterTitles(document);
        }

        /// <summary>Титулы наград Лиги — каталоговая запись на каждый сезон.</summary>
        public static void RegisterTitles(SeasonDocument d)
        {
            // If the document has no League rewards, an empty list is passed on and any earlier
            // season titles are replaced with none. Otherwise each season adds the League title
            // and then each row title. For example, two seasons with a League title and three
            // titled rows give eight entries.
            List<ProfileCosmetic> list = new List<ProfileCosmetic>();
            SeasonLeague league = d?.rewards?.league;
            if (league != null)
            {
                foreach (SeasonDef s in d.seasons ?? new List<SeasonDef>())
                {
                    if (s == null) continue;
                    if (league.title != null) list.Add(Title(league.title, s.number, "Лига, сезон " + s.number + " · закончить сезон в Лиге с подтверждённым рангом"));
                    foreach (SeasonLeagueRow row in league.rows ?? new List<SeasonLeagueRow>())
                        if (row?.title != null) list.Add(Title(row.title, s.number, "Лига, сезон " + s.number + " · " + RowLabel(row)));
                }
            }
            ProfileCatalog.SetSeasonTitles(list);
        }

        private static ProfileCosmetic Title(SeasonTitle t, int season, string requirement)
        {
            return new ProfileCosmetic(TitleId(t, season), "title", TitleName(t, season), requirement, t.rarity, "", true, false);
        }

        public static string TitleId(SeasonTitle t, int season)
        {
            // Fills the {season} placeholder with the number in invariant culture, so a template
            // such as "league_{season}" becomes "league_3" for season 3; a null template gives an
            // empty string.
            return (t.id ?? "").Replace("{season}", season.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static string TitleName(SeasonTitle t, int season)
        {
            return (t.name ?? "").Replace("{season}", season.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Чем строка взята — для ленты и логов.</summary>
        public static string RowLabel(SeasonLeagueRow r)
        {
            // A positive top takes precedence over percent; percent 100 or more means the
            // catch-all row for everyone left.
            if (r.top == 1) return "лучший игрок Лиги";
            if (r.top > 0) return "топ " + r.top + " Лиги";
            if (r.percent >= 100) return "остальные игроки Лиги";
            return "топ " + r.percent + " % Лиги";
        }

        private static DateTime Date(string day)
        {
            // Reads the day as midnight UTC with a DateTime of UTC kind; ParseExact throws on
            // anything but yyyy-MM-dd, a format Validate checks for each season before Configure
            // accepts it.
            return DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>Начало сезона: дата плюс сдвиг учётного дня.</summary>
        public static DateTime StartsAt(SeasonDef s)
        {
            // Adds the accounting-day offset so a season begins when that calendar day's
            // accounting day begins, not at midnight UTC.
            return Date(s.start) + DailyClock.Reset;
        }

        public static DateTime EndsAt(SeasonDef s)
        {
            return Date(s.end) + DailyClock.Reset;
        }

        public static string Stamp(DateTime utc)
        {
            // Formats the value as given without converting it, so only a UTC value gives a
            // correct trailing Z.
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Сезон из прошлого, идущий сейчас или ещё только готовящийся — по дате (UTC).</summary>
        public static string Status(SeasonDef s, DateTime utc)
        {
            // Compares day strings ordinally, which orders yyyy-MM-dd days chronologically. The
            // start day already counts as active, and the end day counts as ended, so the end is
            // exclusive.
            string day = DailyClock.Day(utc);
            if (string.CompareOrdinal(day, s.start) < 0) return Upcoming;
            if (string.CompareOrdinal(day, s.end) >= 0) return Ended;
            return Active;
        }

        public static SeasonDef Find(SeasonDocument d, int number)
        {
            if (d == null || d.seasons == null) return null;
            // Returns null when the document or its season list is null, or when no season has
            // that number.
            return d.seasons.Find(s => s != null && s.number == number);
        }

        /// <summary>Сезон, в котором учитываются бои сейчас; до первого старта — первый, потом — последний начавшийся.</summary>
        public static SeasonDef Open(SeasonDocument d, DateTime utc)
        {
            // Needs at least one season, or indexing throws. Seasons are checked to be in start
            // order, so the loop keeps the last one whose start day has arrived. In a gap between
            // seasons it returns the one that just ended, and before any start it returns the
            // first.
            string day = DailyClock.Day(utc);
            SeasonDef at = d.seasons[0];
            foreach (SeasonDef s in d.seasons) if (string.CompareOrdinal(day, s.start) >= 0) at = s;
            return at;
        }

        /// <summary>Стартовый рейтинг сезона по рейтингу до первого боя.</summary>
        public static int StartRating(int rating, int threshold, SeasonRecalculation r)
        {
            // Negative ratings count as 0. Without a recalculation, or below the threshold, the
            // rating is kept unchanged. Above it, keepPercent of the excess is kept and rounded
            // half up, then startCap limits the total. Example: threshold 3000, rating 3005,
            // keepPercent 50 gives kept 250, div (500+100)/200 = 3, and a start of 3003 unless
            // startCap is lower.
            rating = Math.Max(0, rating);
            if (r == null || rating < threshold) return rating;
            long kept = (long)(rating - threshold) * r.keepPercent;
            // (2k+100)/200 equals floor(k/100 + 0.5); long arithmetic keeps a large excess times
            // percent from overflowing int.
            long div = (2L * kept + 100L) / 200L; // округление к ближайшему
            return (int)Math.Min(threshold + div, (long)r.startCap);
        }

        public static SeasonRewardRange Range(SeasonDocument d, int rating)
        {
            // Relies on ranges ascending from 0, as Validate requires, and picks the last range
            // whose from is at most the rating, with negative ratings clamped to 0.
            SeasonRewardRange at = d.rewards.ranges[0];
            foreach (SeasonRewardRange r in d.rewards.ranges) if (r.from <= Math.Max(0, rating)) at = r;
            return at;
        }

        public static bool Eligible(SeasonDocument d, int counted)
        {
            // With minMatches 0, every player is eligible, including one with no counted matches.
            return counted >= d.rewards.minMatches;
        }

        /// <summary>Рейтинг, по которому считается сезонная награда: подтверждённым рангам — свой, остальным — заданный в наградах.</summary>
        public static int RewardRating(SeasonDocument d, int rating, bool confirmed)
        {
            // Unconfirmed players all get the configured rating, which Validate keeps below the
            // League threshold, so they fall into an arena range and never into League rewards.
            return confirmed ? Math.Max(0, rating) : d.rewards.unconfirmedRating;
        }

        /// <summary>Места Лиги: по очкам ранга, потом кто набрал первым, потом по аккаунту — без случайности, чтобы у всех получалось одинаково.</summary>
        public static List<LeagueEntry> LeaguePlaces(IEnumerable<LeagueEntry> entries)
        {
            // Ties on rating go first to entries with a reachedAt time, then to the earlier time,
            // then to the account id in ordinal order. The place field is written onto the entries
            // themselves, numbered 1 to n.
            List<LeagueEntry> list = new List<LeagueEntry>(entries)
                .OrderByDescending(e => e.rating).ThenBy(e => e.reachedAt.HasValue ? 0 : 1).ThenBy(e => e.reachedAt.GetValueOrDefault(DateTime.MaxValue)).ThenBy(e => e.account, StringComparer.Ordinal).ToList();
            for (int i = 0; i < list.Count; i++) list[i].place = i + 1;
            return list;
        }

        /// <summary>Сколько мест занимает процент, округлённый вверх.</summary>
        public static int PercentPlaces(int size, int percent)
        {
            // Ceiling division in long: size 7 at 10 % gives (70+99)/100 = 1 place, and size 0
            // gives 0.
            return (int)(((long)size * percent + 99) / 100);
        }

        /// <summary>Строка награды Лиги по месту (1 — первое) и числу получивших.</summary>
        public static int LeagueRow(SeasonDocument d, int place, int size)
        {
            // Row limits are cumulative: a row matches any place from 1 up to its limit, and the
            // first matching row wins. Example: size 50 with rows top 1, percent 10 and percent
            // 100 puts place 4 in the second row, whose limit is 5. A row whose minLeague is above
            // the size is skipped, and a place below 1 or past every limit falls to the last row.
            List<SeasonLeagueRow> rows = d.rewards.league.rows;
            for (int i = 0; i < rows.Count; i++)
            {
                SeasonLeagueRow r = rows[i];
                if (r.minLeague > 0 && size < r.minLeague) continue;
                int limit = r.top > 0 ? r.top : PercentPlaces(size, r.percent);
                if (place >= 1 && place <= limit) return i;
            }
            return rows.Count - 1;
        }

        /// <summary>Рейтинг попадает в Лигу — по порогу текущей лестницы.</summary>
        public static bool InLeague(int rating)
        {
            return rating >= RankedRules.LeagueThreshold(RankedRules.Current);
        }

        /// <summary>Сезонная награда: диапазон по рейтингу, а для подтверждённых в Лиге — строка Лиги по месту и титулы.</summary>
        public static List<SeasonRewardGrant> Reward(SeasonDocument d, int season, int rating, bool confirmed, bool eligible, int place, int size)
        {
            // Ineligible players get an empty list. The League branch needs a confirmed rank, a
            // rating at or above the current League threshold and League rewards in the document;
            // otherwise the rating range decides the items. Grants come in this order: items, then
            // the row title, then the League title. Each title id uses the given season number.
            List<SeasonRewardGrant> grants = new List<SeasonRewardGrant>();
            if (!eligible) return grants;
            int for_rating = RewardRating(d, rating, confirmed);
            int arena = ChestLoot.ArenaForRating(for_rating);
            List<SeasonRewardItem> items;
            SeasonTitle feat = null;
            SeasonTitle rowTitle = null;
            if (confirmed && InLeague(for_rating) && d.rewards.league != null)
            {
                // Place and size are expected to come from LeaguePlaces and the number of ranked
                // entries, so place 1 is the top.
                SeasonLeagueRow row = d.rewards.league.rows[LeagueRow(d, place, size)];
                items = row.items;
                feat = d.rewards.league.title;
                rowTitle = row.title;
            }
            else items = Range(d, for_rating).items;
            foreach (SeasonRewardItem it in items)
                grants.Add(new SeasonRewardGrant { type = it.type, id = it.id ?? "", amount = it.amount, arena = it.type == "chest" ? arena : 0 });
            if (rowTitle != null) grants.Add(new SeasonRewardGrant { type = "title", id = TitleId(rowTitle, season), amount = 1 });
            if (feat != null) grants.Add(new SeasonRewardGrant { type = "title", id = TitleId(feat, season), amount = 1 });
            return grants;
        }

        /// <summary>Чем взята строка Лиги — для ленты и журнала выдачи.</summary>
        public static string LeagueLabel(SeasonDocument d, int place, int size)
        {
            // Returns an empty string for a place or size below 1, or when the document has no
            // League rewards.
            return place >= 1 && size >= 1 && d.rewards.league != null ? RowLabel(d.rewards.league.rows[LeagueRow(d, place, size)]) : "";
        }

        /// <summary>Собирает призы прогресса в одну выдачу за сезон.</summary>
        public static List<SeasonRewardGrant> Aggregate(IEnumerable<BattlePassClaimed> claimed)
        {
            List<SeasonRewardGrant> list = new List<SeasonRewardGrant>();
            // Merges grants that share type, id and arena by summing their amounts, and ignores
            // zero or negative amounts.
            void Add(string type, string id, long amount, int arena)
            {
                if (amount <= 0) return;
                SeasonRewardGrant existing = list.FirstOrDefault(l => l.type == type && l.id == id && l.arena == arena);
                if (existing != null) existing.amount += amount;
                else list.Add(new SeasonRewardGrant { type = type, id = id ?? "", amount = amount, arena = arena });
            }
            foreach (BattlePassClaimed c in claimed ?? System.Linq.Enumerable.Empty<BattlePassClaimed>())
            {
                if (c == null) continue;
                // Each claimed prize contributes its coins field first, whatever its type, so the
                // coins case adds nothing more. A type with no case of its own counts as one unit
                // unless it is marked as a duplicate.
                Add("coins", "", c.coins, 0);
                switch (c.type)
                {
                    case "coins": break;
                    case "crystals": Add("crystals", "", c.amount, 0); break;
                    case "fragments": Add("fragments", c.id, c.amount, 0); break;
                    case "chest": Add("chest", c.id, c.amount, c.arena); break;
                    default: if (!c.duplicate) Add(c.type, c.id, 1, 0); break;
                }
            }
            // OrderBy is stable, so grants of the same type, and unknown types at the end, keep
            // the order in which they were first added.
            return list.OrderBy(l => { int i = Array.IndexOf(RewardTypes, l.type); return i >= 0 ? i : RewardTypes.Length; }).ToList();
        }

        /// <summary>Завершённый сезон, в котором что-то было.</summary>
        public static bool Meaningful(ProfileSeason s)
        {
            // An active season never counts. An ended one counts if any activity field is set or
            // its rating moved from where it started.
            return s != null && !s.active && (s.matches > 0 || s.counted > 0 || s.eligible || s.passRewards > 0 || s.questXp > 0 || s.startRating != s.rating);
        }

        /// <summary>Пересчитывает разбивку матча от рейтинга до него; возвращает рейтинг после.</summary>
        public static int ShiftMatch(RankedDocument d, ProfileMatch m, int ratingNow, RankCheckState check)
        {
            // Replays one match from ratingNow and returns the rating after it, so a caller can
            // feed each result into the next match. A null breakdown leaves the rating unchanged
            // with a delta of 0. Ratings are floored at 0 before and after. During a rank check
            // the gain is capped at the anchor plus checkCap, but never below the rating before
            // the match. Example: before 1200, delta +300, anchor 1200, checkCap 200 gives after
            // 1400 with capped set.
            RankedBreakdown b = m.breakdown;
            if (b == null) { m.ratingDelta = 0; return ratingNow; }
            int before = Math.Max(0, ratingNow);
            int after = Math.Max(0, before + b.delta);
            b.capped = false;
            if ((b.check > 0 || (b.inCheck && check != null && check.unconfirmed && check.played > 0)))
            {
                // While a check is ongoing with games played, the check's own anchor is used;
                // otherwise this match starts the check and anchors at the rating before it.
                b.checkAnchor = check != null && check.unconfirmed && check.played > 0 ? check.anchor : before;
                b.checkLimit = b.checkAnchor + d.checkCap;
                int limit = Math.Max(b.checkLimit, before);
                if (after > limit) { after = limit; b.capped = true; }
            }
            b.ratingBefore = before;
            b.ratingAfter = after;
            // Streaks are reset here: before is always 0, and after is 1 only when the match
            // earned base points.
            b.streakBefore = 0;
            b.streakAfter = b.basePoints > 0 ? 1 : 0;
            m.ratingDelta = after - before;
            return after;
        }

        /// <summary>
        /// Collects every message rather than stopping at the first. It returns early only when
        /// seasons cannot be checked further because rewards, ranges, League rewards or rows are
        /// missing. The League threshold comes from the given ranked ladder.
        /// </summary>
        public static List<string> Validate(SeasonDocument d, RankedDocument ranked)
        {
            List<string> errors = new List<string>();
            if (d == null)
            {
                errors.Add("файл пуст");
                return errors;
            }
            if (d.version < 1) errors.Add("version должна быть не меньше 1");
            int threshold = RankedRules.LeagueThreshold(ranked);
            if (d.seasons == null || d.seasons.Count == 0)
            {
                errors.Add("нет ни одного сезона (seasons)");
            }
            else
            {
                DateTime? prevEnd = null;
                for (int i = 0; i < d.seasons.Count; i++)
                {
                    SeasonDef s = d.seasons[i];
                    string at = "сезон " + (i + 1);
                    if (s == null) { errors.Add(at + ": пустая запись"); continue; }
                    // Season numbers must be exactly 1, 2, 3 in list order, which is what Find and
                    // the title templates expect.
                    if (s.number != i + 1) errors.Add(at + ": номер должен быть " + (i + 1) + " (сезоны по порядку с 1, без пропусков)");
                    if (string.IsNullOrWhiteSpace(s.name)) errors.Add(at + ": нет названия");
                    bool startOk = DateTime.TryParseExact(s.start ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime start);
                    bool endOk = DateTime.TryParseExact(s.end ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime end);
                    if (!startOk) errors.Add(at + ": start — ожидается дата ГГГГ-ММ-ДД");
                    if (!endOk) errors.Add(at + ": end — ожидается дата ГГГГ-ММ-ДД");
                    if (startOk && endOk && end <= start) errors.Add(at + ": конец должен быть позже начала");
                    // A season may start on the day the previous one ends, because ends are
                    // exclusive; only a start before that day is rejected.
                    if (startOk && prevEnd.HasValue && start < prevEnd.Value) errors.Add(at + ": начинается раньше конца предыдущего сезона");
                    // A season whose end fails to parse leaves the earlier end as the comparison
                    // point for the next season.
                    if (endOk) prevEnd = end;
                    if (i == 0)
                    {
                        if (s.recalculation != null) errors.Add(at + ": у первого сезона нет пересчёта (recalculation)");
                    }
                    else if (s.recalculation == null)
                    {
                        errors.Add(at + ": нет пересчёта рейтинга (recalculation)");
                    }
                    else
                    {
                        if (s.recalculation.keepPercent < 0 || s.recalculation.keepPercent > 100) errors.Add(at + ": keepPercent вне 0…100");
                        // Keeping startCap at or above the threshold means the cap in StartRating
                        // never pulls a rating that was above the threshold below the League line.
                        if (s.recalculation.startCap < threshold) errors.Add(at + ": startCap (" + s.recalculation.startCap + ") меньше порога Лиги уходящего сезона (" + threshold + ")");
                        if (s.recalculation.startCap > 1000000) errors.Add(at + ": startCap больше 1000000");
                    }
                }
            }
            SeasonRewards rewards = d.rewards;
            if (rewards == null) { errors.Add("нет сезонных наград (rewards)"); return errors; }
            if (rewards.minMatches < 0 || rewards.minMatches > 1000) errors.Add("rewards.minMatches вне 0…1000");
            if (rewards.unconfirmedRating < 0 || rewards.unconfirmedRating >= threshold) errors.Add("rewards.unconfirmedRating: базовая награда — арена (0…" + (threshold - 1) + "), не Лига");
            if (rewards.ranges == null || rewards.ranges.Count == 0)
            {
                errors.Add("rewards.ranges: нет диапазонов");
                return errors;
            }
            for (int i = 0; i < rewards.ranges.Count; i++)
            {
                SeasonRewardRange r = rewards.ranges[i];
                string at = "награда от " + (r != null ? r.from : 0);
                if (r == null) { errors.Add("rewards.ranges: пустой диапазон"); continue; }
                if (i == 0 && r.from != 0) errors.Add("rewards.ranges: первый диапазон начинается с 0");
                if (i > 0 && rewards.ranges[i - 1] != null && r.from <= rewards.ranges[i - 1].from) errors.Add(at + ": диапазоны по возрастанию очков");
                // Below the League threshold, each range must start on an arena boundary; the loop
                // after this requires one range for every arena start.
                if (r.from < threshold && r.from % ranked.arenaStep != 0) errors.Add(at + ": на аренах диапазон — целая арена (шаг " + ranked.arenaStep + ")");
                if (r.from > 1000000) errors.Add(at + ": больше 1000000");
                ValidateItems(r.items, at, errors);
            }
            for (int i = 0; i < ranked.arenas; i++)
            {
                int from = i * ranked.arenaStep;
                if (!rewards.ranges.Any(r => r != null && r.from == from)) errors.Add("rewards.ranges: нет диапазона " + RankedRules.TierName(ranked, i) + " (от " + from + ")");
            }
            // Ranges at or above the threshold are rejected because League rewards are chosen by
            // place through League rows.
            if (rewards.ranges.Any(r => r != null && r.from >= threshold)) errors.Add("rewards.ranges: награды Лиги задаются в rewards.league (по месту), а не диапазоном очков");
            SeasonLeague league = rewards.league;
            if (league == null) { errors.Add("нет наград Лиги (rewards.league)"); return errors; }
            // One set covers the League title and all row titles, so a template id repeated
            // anywhere among them is reported.
            HashSet<string> titles = new HashSet<string>();
            if (league.title == null) errors.Add("rewards.league.title: нет титула Лиги");
            else ValidateTitle(league.title, "rewards.league.title", errors, titles);
            if (league.rows == null || league.rows.Count == 0) { errors.Add("rewards.league.rows: нет строк"); return errors; }
            for (int i = 0; i < league.rows.Count; i++)
            {
                SeasonLeagueRow r = league.rows[i];
                string at = "Лига, строка " + (i + 1);
                if (r == null) { errors.Add(at + ": пустая строка"); continue; }
                // Exactly one of top or percent must be positive; both set or both zero is an
                // error.
                if ((r.top > 0) == (r.percent > 0)) errors.Add(at + ": задаётся ровно одно — top (место) или percent (процент)");
                if (r.top < 0 || r.top > 100000) errors.Add(at + ": top вне 1…100000");
                if (r.percent < 0 || r.percent > 100) errors.Add(at + ": percent вне 1…100");
                if (r.minLeague < 0 || r.minLeague > 1000000) errors.Add(at + ": minLeague вне 0…1000000");
                ValidateItems(r.items, at, errors);
                ValidateTitle(r.title, at, errors, titles);
            }
            SeasonLeagueRow last = league.rows[league.rows.Count - 1];
            // The last row must be the unconditional percent 100 catch-all, which LeagueRow falls
            // back to.
            if (last == null || last.percent != 100 || last.minLeague != 0) errors.Add("Лига: последняя строка — все остальные (percent 100, без minLeague)");
            return errors;
        }

        private static void ValidateItems(List<SeasonRewardItem> items, string at, List<string> errors)
        {
            if (items == null || items.Count == 0) { errors.Add(at + ": нет наград"); return; }
            foreach (SeasonRewardItem it in items)
            {
                if (it == null) { errors.Add(at + ": пустая награда"); continue; }
                // An unknown type skips the remaining checks for that item, so only one message is
                // reported for it.
                if (Array.IndexOf(RewardTypes, it.type) < 0) { errors.Add(at + ": неизвестный тип " + it.type); continue; }
                if (it.amount < 1 || it.amount > 1000000) errors.Add(at + ": amount вне 1…1000000");
                switch (it.type)
                {
                    case "coins":
                    case "crystals":
                        if (it.id != null) errors.Add(at + ": у " + it.type + " нет id");
                        break;
                    case "fragments":
                        // Fragment ids must match one of SkinCatalog.Fragment(2), Fragment(3) or
                        // Fragment(4); chests must have a quality known to ChestLoot.
                        if (SkinCatalog.Fragment(2) != it.id && SkinCatalog.Fragment(3) != it.id && SkinCatalog.Fragment(4) != it.id) errors.Add(at + ": неизвестные фрагменты " + it.id);
                        break;
                    case "chest":
                        if (ChestLoot.QualityOf(it.id) == null) errors.Add(at + ": неизвестный сундук " + it.id);
                        break;
                }
            }
        }

        /// <summary>Шаблонный титул: плейсхолдер {season} обязателен, id не повторяется и не совпадает с предметом каталога.</summary>
        private static void ValidateTitle(SeasonTitle t, string at, List<string> errors, HashSet<string> titles)
        {
            // A null title is allowed, for a row without one. The catalog collision check expands
            // the template for season 1 only.
            if (t == null) return;
            if (string.IsNullOrWhiteSpace(t.id) || !t.id.Contains("{season}")) errors.Add(at + ": id титула — шаблон с {season}");
            if (string.IsNullOrWhiteSpace(t.name) || !t.name.Contains("{season}")) errors.Add(at + ": название титула — шаблон с {season}");
            if (t.rarity < 0 || t.rarity > 4) errors.Add(at + ": редкость титула вне 0…4");
            if (!string.IsNullOrEmpty(t.id) && !titles.Add(t.id)) errors.Add(at + ": id титула повторяется");
            if (!string.IsNullOrEmpty(t.id) && ProfileCatalog.Cosmetics.Any(c => c.id != "" && c.id == TitleId(t, 1))) errors.Add(at + ": id титула совпадает с предметом каталога");
        }
    }
}
