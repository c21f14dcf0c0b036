using System;

namespace BrineTix.Core
{
    /// <summary>
    /// Правила скачивания контента: ответ сервера и прогресс считаются по отдельности.
    /// </summary>
    public static class ContentDownloadPolicy
    {
        public const double AnswerSeconds = 10;
        public const double StallSeconds = 20;
        /// <summary>Порт локального сервера контента.</summary>
        public const int LocalContentPort = 8790;
        /// <summary>
        /// Before the first answer only the time since start counts, against AnswerSeconds. After
        /// it only the time since the last progress counts, against StallSeconds. Both comparisons
        /// are strict, so exactly 10 s without an answer still continues.
        /// </summary>
        public static ContentRequestVerdict Check(double sinceStart, double sinceProgress, bool answered)
        {
            if (!answered)
                return sinceStart > AnswerSeconds ? ContentRequestVerdict.NoAnswer : ContentRequestVerdict.Continue;
            return sinceProgress > StallSeconds ? ContentRequestVerdict.Stalled : ContentRequestVerdict.Continue;
        }

        public static string Host(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                ? uri.Scheme + "://" + uri.Authority
                : url;
        }

        /// <summary>
        /// Адрес сервера контента на том же хосте, что и введённый сервер.
        /// Не-HTTP адрес не подменяется.
        /// </summary>
        public static string ContentForServer(string server)
        {
            // Only plain "http" is accepted. "https" and anything unparseable give "". The input
            // is trimmed before parsing.
            if (string.IsNullOrWhiteSpace(server)
                || !Uri.TryCreate(server.Trim(), UriKind.Absolute, out var uri)
                || uri.Scheme != "http"
                || string.IsNullOrEmpty(uri.Host))
                return "";
            // Brackets are stripped and re-added, so an IPv6 host always ends up inside exactly
            // one pair of brackets before the port.
            var host = uri.HostNameType == UriHostNameType.IPv6
                ? "[" + uri.Host.Trim('[', ']') + "]"
                : uri.Host;
            return "http://" + host + ":" + LocalContentPort;
        }

        /// <summary>Идёт ли сейчас загрузка моделей: каталог есть, а модели ещё не загружены.</summary>
        public static bool ModelsPending(bool catalogReady, bool previewsComplete, long previewTotalBytes)
        {
            return catalogReady && !previewsComplete && previewTotalBytes > 0;
        }

        /// <summary>Идёт ли сейчас загрузка музыки: каталог есть, а музыка ещё не загружена.</summary>
        public static bool MusicPending(bool catalogReady, bool musicComplete, long musicTotalBytes)
        {
            return catalogReady && !musicComplete && musicTotalBytes > 0;
        }

        /// <summary>Видна ли стрелка входа: есть загрузка, ожидание языка или окно настроек открыто.</summary>
        public static bool ArrowVisible(bool modelsPending, bool musicPending, bool languageWaiting, bool windowOpen)
        {
            return modelsPending || musicPending || languageWaiting || windowOpen;
        }

        /// <summary>
        /// Музыка нужна фоном, если игрок попросил её подключить
        /// или слот разрешает трек уровня.
        /// </summary>
        public static bool MusicWanted(bool askedByPlayer, bool slotTrack)
        {
            return askedByPlayer || slotTrack;
        }

        /// <summary>На мобильном музыка грузится, если она нужна или игрок это разрешил.</summary>
        public static bool MusicAllowsMobile(bool wanted, bool mobileAnswerAllow)
        {
            return wanted || mobileAnswerAllow;
        }

        /// <summary>Стартует ли подтянувшаяся музыка на паузе: только если она не нужна и пауза включена.</summary>
        public static bool MusicStartsPaused(bool wanted, bool musicPaused)
        {
            return !wanted && musicPaused;
        }

        /// <summary>«NN%» — доля байтов; «!» — выбранный язык не скачался; «✓» — скачивать нечего.</summary>
        public static string Badge(long totalBytes, long doneBytes, bool languageFailed)
        {
            // A failed language download outranks both the check mark and the percentage.
            if (languageFailed)
                return "!";
            if (totalBytes <= 0)
                return "✓";
            // done is clamped into 0..totalBytes, so bad counters never show below 0% or above the
            // total.
            var done = Math.Max(0L, Math.Min(doneBytes, totalBytes));
            // Capped at 99, so the badge never reads 100%. Example: 999 of 1000 and 1000 of 1000
            // both give "99%".
            return Math.Min(99, (int)Math.Floor(100.0 * done / totalBytes)) + "%";
        }
    }
}
