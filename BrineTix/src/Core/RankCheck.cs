using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>§4.2.3.1 — состояние отложенной проверки рейтинга игрока.</summary>
    [Serializable]
    public sealed class RankCheckState
    {
        public bool unconfirmed;
        public string firstCountedAt = "";
        public string checkedAt = "";
        public string unconfirmedAt = "";
        public int unconfirmedRating;
        public int played;
        public int anchor;

        /// <summary>
        /// All fields are value types or strings, so the copy shares nothing mutable with the
        /// original.
        /// </summary>
        public RankCheckState Copy() => (RankCheckState)MemberwiseClone();
    }

    /// <summary>Сводка проверки для профиля; <see cref="warn"/> — срок подтверждения скоро истечёт.</summary>
    [Serializable]
    public sealed class RankCheckSummary
    {
        public string status = RankCheck.None;
        public int activity;
        public int need;
        public int days;
        public int played;
        public int matches;
        public int anchor;
        public int cap;
        public int limit;
        public string losesAt = "";
        public string graceUntil = "";
        public bool warn;
    }

    public static class RankCheck
    {
        public const string None = "none";
        public const string Confirmed = "confirmed";
        public const string Unconfirmed = "unconfirmed";
        public const string Checking = "checking";

        /// <summary>Формат отметок времени в состоянии проверки (UTC).</summary>
        const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Local and unspecified times are converted from local time before formatting.
        /// </summary>
        public static string Stamp(DateTime utc) =>
            utc.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);

        public static DateTime? Parse(string value)
        {
            // An empty or unparsable stamp gives null, and callers treat that as never having
            // happened.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                return null;
            return date;
        }

        /// <summary>Учитываются партии без причины завершения или с естественным завершением
        /// (<c>natural</c>).</summary>
        public static bool Counts(string reason) => string.IsNullOrEmpty(reason) || reason == "natural";

        public static bool Counts(ProfileMatch match)
        {
            // A null match has a null mode and does not count.
            if (match?.mode != "ranked") return false;
            return Counts(match.breakdown?.reason);
        }

        /// <summary>Подтверждён ли рейтинг игрока: нет состояния или проверка не открыта.</summary>
        public static bool RankConfirmed(RankCheckState s) => s == null || !s.unconfirmed;

        /// <summary>Сколько учтённых партий у игрока за последние <paramref name="d"/>.activityDays дней.
        /// Нижняя граница исключена: <c>t &gt; now − activityDays</c>.</summary>
        public static int Activity(RankedDocument d, IEnumerable<DateTime> dates, DateTime now)
        {
            // The window is (now − activityDays, now], so matches dated after now are ignored.
            var from = now.AddDays(-d.activityDays);
            return dates == null ? 0 : dates.Count(t => t > from && t <= now);
        }

        /// <summary>Конец льготного срока: позднейшее из первой учтённой партии плюс graceDays и последней
        /// пройденной проверки плюс checkRestDays.</summary>
        public static DateTime? GraceUntil(RankedDocument d, RankCheckState s)
        {
            DateTime? result = null;
            // Returns the later of the two ends, or null when neither stamp parses.
            if (Parse(s?.firstCountedAt) is { } first) result = first.AddDays(d.graceDays);
            if (Parse(s?.checkedAt) is { } checkedAt)
            {
                var rest = checkedAt.AddDays(d.checkRestDays);
                if (result is not { } r || rest > r) result = rest;
            }
            return result;
        }

        /// <summary>Снимает подтверждение, если льготный срок вышел, а учтённых партий за период
        /// не хватает. Возвращает, открылась ли проверка.</summary>
        public static bool Refresh(RankedDocument d, RankCheckState s, DateTime now,
            IEnumerable<DateTime> dates, int rating)
        {
            if (s == null || s.unconfirmed) return false;
            // A player with no counted ranked match never loses confirmation here.
            if (Parse(s.firstCountedAt) is not { }) return false;
            if (GraceUntil(d, s) is { } grace && now < grace) return false;
            if (Activity(d, dates, now) >= d.activityMatches) return false;
            s.unconfirmed = true;
            s.unconfirmedAt = Stamp(now);
            // A negative rating is stored as 0.
            s.unconfirmedRating = Math.Max(0, rating);
            // The counters are cleared so the new check starts from its first match.
            s.played = 0;
            s.anchor = 0;
            return true;
        }

        /// <summary>Что пишется в <c>breakdown</c> партии. Пока проверки нет — <c>(-1, -1)</c>.</summary>
        public static (int played, int anchor) ForMatch(RankCheckState s) =>
            s is { unconfirmed: true } ? (s.played, s.played > 0 ? s.anchor : -1) : (-1, -1);

        /// <summary>Рейтинг для сундуков (§4.2.3.1): во время проверки берётся якорь проверки.</summary>
        public static int ChestRating(RankCheckState s, RankedBreakdown b, int ratingBefore) =>
            b is { check: > 0 } ? b.checkAnchor
            : s is { unconfirmed: true } ? s.played <= 0 ? s.unconfirmedRating : s.anchor
            : ratingBefore;

        /// <summary>Учёт завершённой партии. Возвращает <c>true</c>, когда проверка пройдена.
        /// <paramref name="p"/> — прогресс игрока; состояние проверки создаётся при необходимости.</summary>
        public static bool Apply(RankedDocument d, ProfileProgress p, ProfileMatch match, DateTime now)
        {
            // The state is created even for a match that does not count.
            var s = p.rankCheck ??= new RankCheckState();
            if (!Counts(match)) return false;
            // Set only once. This starts the grace period measured by GraceUntil.
            if (string.IsNullOrEmpty(s.firstCountedAt)) s.firstCountedAt = Stamp(now);
            var b = match.breakdown;
            // A counted match without a check number only starts the grace period and never opens
            // a check.
            if (b == null || b.check <= 0) return false;
            if (!s.unconfirmed)
            {
                s.unconfirmed = true;
                s.unconfirmedAt = Stamp(now);
                // A check number in the breakdown opens the check even if Refresh has not.
                s.unconfirmedRating = b.ratingBefore;
            }
            if (s.played == 0)
            {
                s.anchor = b.checkAnchor;
                // Первая партия проверки сбрасывает серии.
                p.rankedStreaks = new RankedState();
            }
            // A breakdown ahead of the local count takes over. For example, played 1 with check 3
            // gives 3.
            s.played = Math.Max(s.played + 1, b.check);
            if (s.played < d.checkMatches) return false;
            s.unconfirmed = false;
            s.played = 0;
            // checkedAt pushes the grace end to checkRestDays after passing, so Refresh waits at
            // least that long.
            s.checkedAt = Stamp(now);
            return true;
        }

        /// <summary>Сводка проверки для профиля.</summary>
        public static RankCheckSummary Summarize(RankedDocument d, RankCheckState s, DateTime now,
            IEnumerable<DateTime> dates)
        {
            // This uses the same window as Activity, sorted newest first.
            var list = (dates ?? Enumerable.Empty<DateTime>()).Where(t => t > now.AddDays(-d.activityDays) && t <= now)
                .OrderByDescending(t => t).ToList();
            var result = new RankCheckSummary
            {
                activity = list.Count, need = d.activityMatches, days = d.activityDays,
                matches = d.checkMatches, cap = d.checkCap,
            };
            if (s is { unconfirmed: true })
            {
                result.status = s.played > 0 ? Checking : Unconfirmed;
                result.played = s.played;
                if (s.played > 0)
                {
                    result.anchor = s.anchor;
                    result.limit = s.anchor + d.checkCap;
                }
                return result;
            }
            // Without any counted ranked match the status stays none.
            if (Parse(s?.firstCountedAt) is null) return result;
            result.status = Confirmed;
            var grace = GraceUntil(d, s);
            if (grace is { } g && g > now) result.graceUntil = Stamp(g);
            // Подтверждение держится, пока в окне activityDays есть activityMatches учтённых партий.
            var losesAt = list.Count >= d.activityMatches ? list[d.activityMatches - 1].AddDays(d.activityDays) : now;
            // The grace end, if later, delays the loss.
            if (grace is { } until && until > losesAt) losesAt = until;
            result.losesAt = Stamp(losesAt);
            result.warn = losesAt - now <= TimeSpan.FromDays(d.activityWarnDays);
            return result;
        }
    }
}
