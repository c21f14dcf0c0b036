/*
 * Serves localized text from the Unity Localization table "RiftUI": key lookups with format
 * arguments, content lookups with fallbacks, Roman numerals, and translation of fixed Russian
 * error strings. Initialize loads a JSON resource of source texts and error patterns once and
 * subscribes to the table's TableChanged event, which supplies the table later. Until that table's
 * locale matches the selected locale, lookups return bracketed missing-key markers. A hold set
 * before Initialize defers loading; reads during it return empty text and are counted, and
 * ReleaseHold initializes and then raises HoldReleased and Changed in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace BrineTix.Localization
{
    public static class RiftText
    {
        /// <summary>
        /// Subscribing to TableChanged in Initialize is what delivers the table, and later ones
        /// after each locale switch.
        /// </summary>
        static readonly LocalizedStringTable reference = new LocalizedStringTable { TableReference = "RiftUI" };
        /// <summary>
        /// Exact source text to key, compared ordinally; for duplicate sources the first entry
        /// wins.
        /// </summary>
        static readonly Dictionary<string, string> sources = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly List<ErrorPattern> patterns = new List<ErrorPattern>();
        /// <summary>
        /// Markers already logged for the current table, so each missing key warns once per table.
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>();
        static StringTable table;
        static bool started;
        static bool held;
        public static event Action Changed;
        /// <summary>
        /// Falls back to "en" when no locale is selected.
        /// </summary>
        public static string LocaleCode => LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
        public static bool IsReady => !held && table != null && table.LocaleIdentifier.Code == LocaleCode;
        public const float SwitchingPatience = 5f;
        static float switchingSeen = -1f;
        public static bool Switching
        {
            get
            {
                // The table lags the selected locale; Switching stays true for at most
                // SwitchingPatience real seconds from when the lag was first seen: first seen at
                // 10 s, true at 14 s, false after 15 s.
                if (!held && table != null && table.LocaleIdentifier.Code != LocaleCode)
                {
                    if (switchingSeen < 0) switchingSeen = Time.realtimeSinceStartup;
                    return Time.realtimeSinceStartup - switchingSeen < SwitchingPatience;
                }
                // Catching up, holding or having no table resets the timer for the next switch.
                switchingSeen = -1;
                return false;
            }
        }

        /// <summary>
        /// Falls back to en-US when no locale is selected.
        /// </summary>
        public static CultureInfo Culture => LocalizationSettings.SelectedLocale?.Identifier.CultureInfo ?? CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// While set, reads return the empty string (or the given fallback) and are counted in
        /// <see cref="HeldRequests"/>; <see cref="Initialize"/> waits until the hold is released.
        /// </summary>
        public static bool Held => held;
        public static int HeldRequests { get; private set; }

        /// <summary>
        /// Ignored once Initialize has started, so a hold works only before the first lookup.
        /// </summary>
        public static void Hold()
        {
            if (!started) held = true;
        }

        /// <summary>Fires once the hold is released and before <see cref="Changed"/>, so holders can invalidate their caches first.</summary>
        public static event Action HoldReleased;

        /// <summary>
        /// Returns immediately when not held, so repeat calls do not raise events again.
        /// </summary>
        public static void ReleaseHold()
        {
            if (!held) return;
            held = false;
            Initialize();
            HoldReleased?.Invoke();
            Changed?.Invoke();
        }

        /// <summary>Raises <see cref="Changed"/> without a locale change, when only how values are rendered has changed.</summary>
        internal static void NotifyAppearanceChanged() => Changed?.Invoke();

        public static void Initialize()
        {
            // Runs only once; while held it returns without setting started, so ReleaseHold can
            // run it later.
            if (started || held) return;
            started = true;
            var asset = Resources.Load<TextAsset>("Localization/SourceStrings");
            if (asset != null)
            {
                foreach (var entry in JsonUtility.FromJson<SourceDocument>(asset.text).entries)
                {
                    // Empty sources are skipped, and a repeated source keeps its first key.
                    if (!string.IsNullOrEmpty(entry.source) && !sources.ContainsKey(entry.source)) sources.Add(entry.source, entry.key);
                    // Only error entries with a {0} placeholder become regex patterns.
                    if (entry.errorPattern && entry.source.Contains("{0}")) patterns.Add(new ErrorPattern(entry));
                }
            }
            reference.TableChanged += TableChanged;
        }

        static void TableChanged(StringTable value)
        {
            table = value;
            missing.Clear();
            Changed?.Invoke();
        }

        public static string Get(string key, params object[] arguments)
        {
            // During a hold no table is touched and the request is only counted.
            if (held) { HeldRequests++; return ""; }
            Initialize();
            // A table still in the previous locale is treated as missing.
            var entry = table != null && table.LocaleIdentifier.Code == LocaleCode ? table.GetEntry(key) : null;
            if (entry == null) return Missing(key);
            // The entry formats the arguments, then the result is typeset for CJK locales.
            return Typeset(entry.GetLocalizedString(arguments));
        }

        /// <summary>Glues CJK text for line breaking when the locale is a CJK one; other locales get the value as is.</summary>
        public static string Typeset(string value) => RiftCjkText.IsCjkLocale(LocaleCode) ? RiftCjkText.Glue(value, true, true) : value;

        public static string Roman(int n)
        {
            // Zero and negative numbers are returned as plain digits.
            if (n <= 0) return n.ToString(CultureInfo.InvariantCulture);
            var value = new StringBuilder();
            // Greedy subtraction down the descending table: 1994 takes M, CM, XC, IV to give
            // "MCMXCIV".
            foreach (var (digit, letters) in romanDigits)
                for (; n >= digit; n -= digit) value.Append(letters);
            return value.ToString();
        }

        public static string Content(string stableId, string field, string russianFallback, params object[] arguments)
        {
            if (held) { HeldRequests++; return ""; }
            Initialize();
            var key = $"content.{stableId}.{field}";
            var entry = table != null && table.LocaleIdentifier.Code == LocaleCode ? table.GetEntry(key) : null;
            // Arguments are passed to the entry only when some are given.
            if (entry is { }) return Typeset(arguments is { Length: > 0 } ? entry.GetLocalizedString(arguments) : entry.GetLocalizedString());
            // The Russian fallback is used only in the "ru" locale; other locales get the
            // missing-key marker.
            return LocaleCode == "ru" ? russianFallback ?? "" : Missing(key);
        }

        public static string ContentOr(string stableId, string field, string fallback)
        {
            // Unlike Content, returns the fallback in every locale, including during a hold.
            if (held) { HeldRequests++; return fallback ?? ""; }
            Initialize();
            var key = $"content.{stableId}.{field}";
            var entry = table != null && table.LocaleIdentifier.Code == LocaleCode ? table.GetEntry(key) : null;
            return entry == null ? fallback ?? "" : Typeset(entry.GetLocalizedString());
        }

        /// <summary>Translates a frozen Russian error. Unknown exception text remains unchanged.</summary>
        public static string Error(string source)
        {
            // Null becomes "" and an empty string is returned as is.
            if (string.IsNullOrEmpty(source)) return source ?? "";
            // During a hold the source is returned untranslated and is not counted.
            if (held) return source;
            Initialize();
            if (sources.TryGetValue(source, out var key)) return Get(key);
            // Exact matches win; otherwise patterns are tried in file order and the first match is
            // used.
            foreach (var candidate in patterns)
            {
                var match = candidate.Regex.Match(source);
                if (!match.Success) continue;
                var arguments = new object[candidate.Count];
                for (var i = 0; i < arguments.Length; i++)
                {
                    var value = match.Groups["p" + i].Value;
                    // Captured arguments listed in translateArguments are themselves passed
                    // through Error, so nested error text is translated too.
                    arguments[i] = candidate.TranslateArguments.Contains(i) ? Error(value) : value;
                }
                return Get(candidate.Key, arguments);
            }
            return source;
        }

        static string Missing(string key)
        {
            // The marker has the form [RiftUI/key/locale]; nothing is logged before any table has
            // arrived.
            var value = $"[RiftUI/{key}/{LocaleCode}]";
            if (table != null && missing.Add(value)) Debug.LogWarning("Missing translation: " + value);
            return value;
        }

        /// <summary>
        /// Listed in descending order with the subtractive pairs, as the greedy loop in Roman
        /// requires.
        /// </summary>
        static readonly (int Value, string Letters)[] romanDigits = {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        };

        /// <summary>
        /// Shape of the SourceStrings JSON as read by JsonUtility.
        /// </summary>
        [Serializable]
        sealed class SourceDocument { public SourceEntry[] entries = Array.Empty<SourceEntry>(); }

        [Serializable]
        sealed class SourceEntry
        {
            public bool errorPattern;
            public string source = "";
            public string key = "";
            public int[] translateArguments = Array.Empty<int>();
        }

        /// <summary>A source text with {n} placeholders turned into an anchored regex that captures the arguments.</summary>
        sealed class ErrorPattern
        {
            public readonly Regex Regex;
            public readonly string Key;
            public readonly int Count;
            public readonly HashSet<int> TranslateArguments;

            public ErrorPattern(SourceEntry entry)
            {
                Key = entry.key;
                TranslateArguments = new HashSet<int>(entry.translateArguments ?? Array.Empty<int>());
                // Count is the highest placeholder index plus one: "{0} and {2}" gives 3, and the
                // uncaptured p1 reads as an empty string in Error.
                var max = 0;
                var escaped = new StringBuilder("^");
                var previous = 0;
                // Literal text between placeholders is escaped, and each placeholder becomes a
                // lazy named group anchored between ^ and $.
                foreach (Match m in Regex.Matches(entry.source, @"\{(\d+)\}"))
                {
                    escaped.Append(Regex.Escape(entry.source.Substring(previous, m.Index - previous)));
                    var number = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    max = Math.Max(max, number + 1);
                    escaped.Append("(?<p").Append(number).Append(">.+?)");
                    previous = m.Index + m.Length;
                }
                escaped.Append(Regex.Escape(entry.source.Substring(previous))).Append("$");
                Count = max;
                // Matching gives up after 25 ms by throwing RegexMatchTimeoutException out of
                // Match.
                Regex = new Regex(escaped.ToString(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25));
            }
        }
    }
}
