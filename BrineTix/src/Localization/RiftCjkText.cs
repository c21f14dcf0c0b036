using System.Collections.Generic;
using System.Text;

namespace BrineTix.Localization
{
    /// <summary>
    /// Line-break formatting for Japanese / Chinese text. It works only with no-break and
    /// zero-width characters:
    ///   • keeps a number together with its unit ("射程 3" stays whole),
    ///   • keeps long katakana words whole,
    ///   • stops closing brackets, small kana and sentence enders starting a new line,
    ///     and opening brackets ending one,
    ///   • keeps short quotations whole,
    ///   • marks where a long un-spaced run of CJK text may wrap.
    /// </summary>
    public static class RiftCjkText
    {
        /// <summary>The invisible "keep the next part together" character (U+2060).</summary>
        public const char WordJoiner = '\u2060';

        /// <summary>The no-break space (U+00A0).</summary>
        public const char NoBreakSpace = '\u00A0';

        /// <summary>The black square used as a placeholder in text.</summary>
        const char Placeholder = '■';

        /// <summary>A small sized space marking a position where the line may wrap.</summary>
        public const string Opportunity = "<size=1> </size>";

        /// <summary>Characters that must not start a line (closers and sentence enders, plus small
        /// kana, prolonged sound marks and iteration marks).</summary>
        const string NoStart = "、。，．,.：；:;！？!?）)」』】〕〉》］]｝}〙〗’”%％‰℃°′″ー〜～…‥・" +
                              "·ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ" +
                              "ㇰㇱㇲㇳㇴㇵㇶㇷㇸㇹㇺㇻㇼㇽㇾㇿ々ゝゞヽヾ";

        /// <summary>Characters that must not end a line (openers plus the placeholder square).</summary>
        const string NoEnd = "（(「『【〔〈《［[｛{〘〖‘“■";

        /// <summary>The boss marker tag; a space after it is kept on the same line.</summary>
        const string BossToken = "[boss]";

        /// <summary>Most non-space characters allowed between an opening quotation mark and its
        /// closing mark for the pair to be kept whole.</summary>
        const int QuoteKeep = 10;

        static readonly string[] Units =
        {
            "秒", "マス", "格", "HP", "回", "体", "次", "个", "名", "倍", "波",
            "人", "分", "★", "星", "級", "级", "点", "層", "层", "件", "ポイント",
        };

        /// <summary>Whether <paramref name="b"/> currently ends with <paramref name="value"/>.</summary>
        static bool EndsWith(StringBuilder b, string value)
        {
            // An empty value always matches.
            if (b.Length < value.Length) return false;
            for (int i = 0; i < value.Length; i++)
                if (b[b.Length - value.Length + i] != value[i]) return false;
            return true;
        }

        /// <summary>Whether <paramref name="code"/> is a locale this module formats ("ja" or any
        /// "zh" code).</summary>
        public static bool IsCjkLocale(string code) => code == "ja" || (code is not null && code.StartsWith("zh"));

        /// <summary>Whether the active locale is one of these.</summary>
        public static bool Active => IsCjkLocale(RiftText.LocaleCode);

        /// <summary>Characters the line-break rules treat as CJK: Han, kana, CJK punctuation,
        /// half/full-width forms and a few typographic symbols.</summary>
        public static bool IsCjk(char c) => c is (>= '\u2E80' and <= '\u9FFF') or
                                                (>= '\uF900' and <= '\uFAFF') or
                                                (>= '\uFE30' and <= '\uFE4F') or
                                                (>= '\uFF00' and <= '\uFFEF') or
                                                '■' or '“' or '”' or '‘' or '’' or '…' or '·';

        /// <summary>
        /// The range stops before U+30FB, so the katakana middle dot splits a run, while the
        /// prolonged sound mark U+30FC continues it.
        /// </summary>
        static bool IsKatakana(char c) => c is (>= '\u30A1' and <= '\u30FA') or '\u30FC'
                                           or (>= '\u31F0' and <= '\u31FF') or (>= '\uFF66' and <= '\uFF9F');

        /// <summary>Half-width or full-width digits.</summary>
        static bool IsDigit(char c) => c is (>= '0' and <= '9') or (>= '０' and <= '９');

        static bool IsGap(char c) => c is ' ' or '\t' or '\n' or '\r' or '\u2060' or '\u00A0' or '\u200B' or '\u3000';

        /// <summary>Length of the rich-text tag starting at <paramref name="i"/> (closing tags too),
        /// or 0 if it is not a supported tag or not closed within 40 characters.</summary>
        static int TagLength(string text, int i)
        {
            if (text[i] != '<') return 0;
            var close = text.IndexOf('>', i + 1);
            if (close < 0 || close - i > 40) return 0;
            var n0 = i + 1;
            if (n0 < close && text[n0] == '/') n0++;
            var n1 = n0;
            while (n1 < close && char.IsLetter(text[n1])) n1++;
            // An empty name, as in "<>" or "< b>", fails the check below.
            var name = text.Substring(n0, n1 - n0).ToLowerInvariant();
            if (name is not ("b" or "i" or "color" or "size" or "material" or "quad")) return 0;
            // The name must be followed by '>', '=' or a space, so "<bold>" and "<b2>" are not
            // tags.
            return n1 >= close || text[n1] == '=' || text[n1] == ' ' ? close - i + 1 : 0;
        }

        static bool UnitAt(string text, int i)
        {
            foreach (var u in Units)
                if (string.CompareOrdinal(text, i, u, 0, u.Length) == 0) return true;
            return false;
        }

        /// <summary>Whether a line break is allowed between the adjacent characters <paramref name="a"/>
        /// and <paramref name="b"/> at <paramref name="bIndex"/> of <paramref name="text"/>.</summary>
        static bool BreakAllowed(char a, char b, string text, int bIndex, bool katakanaWord)
        {
            if (!IsCjk(a) && !IsCjk(b)) return false;                // Latin text breaks at its spaces
            if (NoStart.IndexOf(b) >= 0 || NoEnd.IndexOf(a) >= 0) return false;
            // A digit is kept on the line with a following CJK character or listed unit, so "3"
            // stays with "秒".
            if (IsDigit(a) && (IsCjk(b) || UnitAt(text, bIndex))) return false;
            // The caller sets the threshold: BreakOpportunities treats any run of two or more as a
            // word, while Glue requires five or more.
            if (IsKatakana(a) && IsKatakana(b) && katakanaWord) return false;
            return true;
        }

        /// <summary>For each index, the length of the katakana run that contains it (0 elsewhere).
        /// Tags and word joiners inside a run are skipped.</summary>
        static int[] KatakanaRuns(string text, bool rich)
        {
            var len = new int[text.Length];
            int i = 0;
            while (i < text.Length)
            {
                var tag = rich ? TagLength(text, i) : 0;
                if (tag > 0) { i += tag; continue; }
                if (!IsKatakana(text[i])) { i++; continue; }
                var run = new List<int>();
                int j = i;
                while (j < text.Length)
                {
                    var t = rich ? TagLength(text, j) : 0;
                    if (t > 0) { j += t; continue; }
                    if (text[j] == '\u2060') { j++; continue; }
                    if (!IsKatakana(text[j])) break;
                    run.Add(j);
                    j++;
                }
                // Every katakana index of a run gets the same count; skipped tags and joiners stay
                // 0. For ア, イ, joiner, ウ the result is 3, 3, 0, 3.
                foreach (var k in run) len[k] = run.Count;
                i = j;
            }
            return len;
        }

        /// <summary>For each index, whether it is part of a line's tail that must stay together:
        /// the last visible character of each line and, while they may not start a line, the
        /// characters before it. Each new-line starts a new group.</summary>
        static bool[] LastSigns(string text, bool rich)
        {
            var last = new bool[text.Length];
            var signs = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                var tag = rich ? TagLength(text, i) : 0;
                if (tag > 0) { i += tag - 1; continue; }
                var c = text[i];
                if (c == '\n') { BreakGroupLast(); continue; }
                if (IsGap(c)) continue;
                signs.Add(i);
            }
            BreakGroupLast();
            return last;

            void BreakGroupLast()
            {
                // The last visible character is marked, and marking goes on backwards only while
                // the character just marked may not start a line. For "です。」" the marks cover "」",
                // "。" and "す". Because k stops at 1, the first visible character of a line is
                // never marked, so a one-character line gets no tail.
                for (int k = signs.Count - 1; k >= 1; k--)
                {
                    last[signs[k]] = true;
                    if (NoStart.IndexOf(text[signs[k]]) < 0) break;
                }
                signs.Clear();
            }
        }

        /// <summary>Which indexes lie inside a short quotation in 「」, 『』 or «». A pair counts only
        /// when the closing mark comes before any new-line and at most <see cref="QuoteKeep"/>
        /// characters are in between, so an unmatched mark or a long quotation keeps the ordinary
        /// CJK breaking.</summary>
        static bool[] Quoted(string text, bool rich)
        {
            var q = new bool[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c is not ('「' or '『' or '«')) continue;
                var close = c == '『' ? '』' : c == '「' ? '」' : '»';
                int kept = 0, end = -1;
                for (int j = i + 1; j < text.Length; j++)
                {
                    var tag = rich ? TagLength(text, j) : 0;
                    if (tag > 0) { j += tag - 1; continue; }
                    var d = text[j];
                    if (d == '\n' || d == c) break;          // paragraph end — or another opener
                    if (d == close) { end = j; break; }
                    // Spaces and joiners inside the quotation do not count toward QuoteKeep.
                    if (!IsGap(d) && ++kept > QuoteKeep) break;
                }
                // A pair with no closer, or with only gaps inside, leaves no marks.
                if (end < 0 || kept == 0) continue;
                // Marks run from the first inner character through the closing mark, so the closer
                // is glued to the last quoted character. The openers 「 and 『 are already held by
                // the no-end rule.
                for (int j = i + 1; j <= end; j++) q[j] = true;
                // Resuming after the closer means marked quotations never overlap.
                i = end;
            }
            return q;
        }

        /// <summary>Inserts <see cref="Opportunity"/> wherever a line may break between two
        /// characters of rich text that contains CJK. A space after the placeholder square becomes
        /// a no-break space. Plain text and text without CJK are returned unchanged.</summary>
        public static string BreakOpportunities(string text, bool rich)
        {
            // Opportunity is a rich-text tag, so plain text is never changed.
            if (string.IsNullOrEmpty(text) || !rich) return text;
            var hasCjk = false;
            for (int i = 0; i < text.Length; i++)
                if (IsCjk(text[i])) { hasCjk = true; break; }
            if (!hasCjk) return text;

            var katakana = KatakanaRuns(text, rich);
            var b = new StringBuilder(text.Length * 3);
            char prev = '\0';
            bool lineStart = true;
            for (int i = 0; i < text.Length; i++)
            {
                var tag = TagLength(text, i);
                if (tag > 0) { b.Append(text, i, tag); i += tag - 1; continue; }
                var c = text[i];
                // Setting lineStart keeps an opportunity from being placed right after the
                // no-break space.
                if (c == ' ' && prev == '■' && !lineStart) { b.Append('\u00A0'); lineStart = true; continue; }
                if (IsGap(c)) { b.Append(c); lineStart = true; continue; }
                // prev survives gaps here, but lineStart stops it from being used across one.
                if (!lineStart && prev != '\0' && BreakAllowed(prev, c, text, i, katakana[i] > 1))
                    b.Append(Opportunity);
                b.Append(c);
                prev = c;
                lineStart = false;
            }
            return b.ToString();
        }

        /// <summary>Removes existing word joiners and glues the text again without the quotation
        /// and katakana-word rules.</summary>
        public static string Loosen(string text, bool rich = true)
        {
            // words: false turns off both quotation and katakana-word gluing; the digit, unit,
            // punctuation and line-tail rules still apply.
            if (string.IsNullOrEmpty(text) || text.IndexOf(WordJoiner) < 0) return Glue(text, rich, words: false);
            return Glue(text.Replace(WordJoiner.ToString(), ""), rich, words: false);
        }

        /// <summary>Whether a line may break between <paramref name="a"/> and <paramref name="b"/>:
        /// one of them is CJK, <paramref name="b"/> may start a line and <paramref name="a"/> may
        /// end one.</summary>
        public static bool MayBreak(char a, char b) => (IsCjk(a) || IsCjk(b)) && NoStart.IndexOf(b) < 0 && NoEnd.IndexOf(a) < 0;

        /// <summary>Removes existing word joiners, then joins every CJK character to the character
        /// before it when that is a digit or CJK, and turns a space between a digit and a following
        /// non-digit into a no-break space.</summary>
        public static string KeepUnits(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Old joiners are removed first so none is doubled.
            if (text.IndexOf(WordJoiner) >= 0) text = text.Replace(WordJoiner.ToString(), "");
            var b = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // For example, "3 マス" becomes "3", no-break space, "マ", joiner, "ス". A space
                // followed by a digit or another gap is kept as it is.
                if (c == ' ' && i > 0 && IsDigit(text[i - 1]) && i + 1 < text.Length && !IsDigit(text[i + 1]) && !IsGap(text[i + 1]))
                    b.Append('\u00A0');
                else
                {
                    b.Append(c);
                    // Every CJK character is joined to a preceding digit or CJK character, so a
                    // whole CJK run can no longer wrap inside.
                    if (i + 1 < text.Length && (IsDigit(c) || IsCjk(c)) && IsCjk(text[i + 1]))
                        b.Append('\u2060');
                }
            }
            return b.ToString();
        }

        /// <summary>Keeps each number together with the unit from <paramref name="units"/> that
        /// follows it. When several units match, the longest one wins. A space between number and
        /// unit becomes a no-break space, and the characters of the unit are joined so the group
        /// cannot wrap inside.</summary>
        public static string KeepAmounts(string text, IReadOnlyList<string> units)
        {
            if (string.IsNullOrEmpty(text) || units is null || units.Count == 0) return text;
            var hasDigit = false;
            for (int i = 0; i < text.Length; i++) if (IsDigit(text[i])) { hasDigit = true; break; }
            if (!hasDigit) return text;

            var b = new StringBuilder(text.Length + 16);
            int p = 0;
            while (p < text.Length)
            {
                var ch = text[p];
                // A digit right after a digit, ',' or '.' never opens an amount, so in ".5秒" the 5
                // is copied as it is and nothing is glued to the unit.
                if (!IsDigit(ch) || !(p == 0 || !IsDigit(text[p - 1]) && text[p - 1] is not (',' or '.'))) { b.Append(ch); p++; continue; }
                int runEnd = p;
                while (runEnd < text.Length)
                {
                    var c = text[runEnd];
                    if (IsDigit(c) || (c == '\u2060' && runEnd + 1 < text.Length && IsDigit(text[runEnd + 1]))) runEnd++;
                    else if (c is ',' or '.' or '\u00A0' or '\u202F' && runEnd + 1 < text.Length && IsDigit(text[runEnd + 1])) runEnd++;
                    else break;
                }
                // Joiners between the number and its unit are skipped and never copied; the
                // appends below put back only what is needed.
                int sep = runEnd;
                while (sep < text.Length && text[sep] == '\u2060') sep++;
                // 'is' binds tighter than &&, so this reads as sep in range and text[sep] being a
                // space or no-break space. Only one space may sit between number and unit.
                bool spaced = sep < text.Length && text[sep] is ' ' or '\u00A0';     // "射程 3 マス"
                int ustart = spaced ? sep + 1 : sep;
                while (ustart < text.Length && text[ustart] == '\u2060') ustart++;
                int best = -1;
                string bestUnit = null;
                foreach (var unit in units)
                {
                    if (string.IsNullOrEmpty(unit)) continue;
                    var u = MatchSkippingJoiners(text, ustart, unit);
                    if (u < 0) continue;
                    // A unit ending in a Latin character matches only when no letter follows it,
                    // so "HP" is not found in "5 HPX". A unit ending in CJK matches regardless.
                    if (IsCjk(unit[unit.Length - 1]) || u >= text.Length || !char.IsLetter(text[u]))
                        if (bestUnit is null || unit.Length > bestUnit.Length) { bestUnit = unit; best = u; }
                }
                b.Append(text, p, runEnd - p);
                if (bestUnit is null) { p = runEnd; continue; }
                if (spaced) b.Append('\u00A0');
                // With a space and a Latin unit, the no-break space alone holds them together. A
                // unit starting with CJK, or one written flush to the number, also gets a joiner.
                if (IsCjk(bestUnit[0]) || !spaced) b.Append(WordJoiner);
                char bp = '\0';
                for (int q = ustart; q < best; q++)
                {
                    var c = text[q];
                    if (c == '\u2060') continue;                                    // old joiners are replaced
                    if (c == ' ') { b.Append('\u00A0'); bp = '\0'; continue; }      // a space inside the unit
                    // Inside the unit, only pairs with a CJK side are joined, so the letters of
                    // "HP" get no joiners. bp is reset after a space, so no joiner follows it.
                    if (bp != '\0' && (IsCjk(c) || IsCjk(bp))) b.Append(WordJoiner);
                    b.Append(c);
                    bp = c;
                }
                // Everything from the end of the number to the end of the unit is consumed here,
                // old joiners and the space included.
                p = best;
            }
            return b.ToString();
        }

        /// <summary>End position of <paramref name="value"/> in <paramref name="text"/> from
        /// <paramref name="start"/> on, letter for letter (case-insensitive), skipping word joiners
        /// and reading a no-break space as a space — or -1.</summary>
        static int MatchSkippingJoiners(string text, int start, string value)
        {
            int k = start;
            foreach (var ch in value)
            {
                while (k < text.Length && text[k] == '\u2060') k++;
                if (k >= text.Length) return -1;
                // A no-break space in the text matches a space in the unit, so units are still
                // found in text that was already processed.
                var c = text[k] == '\u00A0' ? ' ' : text[k];
                if (c != ch && char.ToLowerInvariant(c) != char.ToLowerInvariant(ch)) return -1;
                k++;
            }
            return k;
        }

        /// <summary>Returns <paramref name="text"/> with joiners inserted wherever a line break must
        /// not be possible, leaving every existing tag and wrappable space untouched.</summary>
        public static string Glue(string text, bool rich = true, bool words = true)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var hasCjk = false;
            for (int i = 0; i < text.Length; i++)
                if (IsCjk(text[i])) { hasCjk = true; break; }
            if (!hasCjk) return text;                                // plain-Latin text: untouched

            var katakana = KatakanaRuns(text, rich);
            var cjkLast = LastSigns(text, rich);
            var quoted = words ? Quoted(text, rich) : null;
            var b = new StringBuilder(text.Length + 16);
            char prev = '\0';
            int prevIx = -1;
            bool lineStart = true;                                   // never open a line with a joiner

            for (int i = 0; i < text.Length; i++)
            {
                var tag = rich ? TagLength(text, i) : 0;
                if (tag > 0) { b.Append(text, i, tag); i += tag - 1; continue; }
                var c = text[i];

                // A space after the placeholder square or the boss marker stays on the same line.
                if (c == ' ' && !lineStart && (prev == '■' || EndsWith(b, BossToken)))
                { b.Append('\u00A0'); lineStart = true; continue; }
                // A space before a character that may not start a line must not split the pair,
                // so it becomes a no-break space.
                if (c is ' ' or '\u00A0' && i + 1 < text.Length && NoStart.IndexOf(text[i + 1]) >= 0
                    && (IsCjk(text[i + 1]) || IsCjk(prev)))
                {
                    // When prev may not start a line either, it is also joined to the no-break
                    // space, holding a chain like "。 」" together.
                    if (!lineStart && prev != '\0' && NoStart.IndexOf(prev) >= 0) b.Append(WordJoiner);
                    b.Append('\u00A0'); lineStart = true;
                    continue;
                }

                // Only joiners and no-break spaces keep prev, so the rules below still see the
                // character before them; other gaps reset it. lineStart is set either way, so no
                // second joiner follows one already there.
                if (IsGap(c))                                        // existing joiners keep prev
                { b.Append(c); lineStart = true; if (c is not '\u2060' and not '\u00A0') prev = '\0'; continue; }

                // The rules are tried in order and the first match decides. None of them adds a
                // break; each can only add a joiner.
                if (!lineStart && prev != '\0')
                {
                    bool glue;
                    if (IsDigit(prev) && (c is '%' or '％' || UnitAt(text, i))) glue = true;   // 15% must not wrap to "1" / "5%"
                    else if (NoStart.IndexOf(c) >= 0 && (IsCjk(c) || IsCjk(prev))) glue = true;
                    else if (NoEnd.IndexOf(prev) >= 0 && (IsCjk(c) || IsCjk(prev))) glue = true;
                    else if (words && IsKatakana(prev) && IsKatakana(c) && katakana[i] >= 5 && katakana[prevIx] >= 5) glue = true;
                    else glue = cjkLast[i] && (IsCjk(c) || IsCjk(prev))                  // a line's tail stays together
                             || quoted is not null && quoted[i] && (IsCjk(c) || IsCjk(prev));
                    if (glue) b.Append(WordJoiner);
                }
                b.Append(c);
                prev = c; prevIx = i; lineStart = false;
            }
            return b.ToString();
        }
    }
}
