#nullable disable
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix.UI
{
    /// <summary>
    /// Phone layout of the game-mode panels: label fitting, CJK phrase keeping, and the
    /// seat, arena and bot rows of the mode card.
    /// </summary>
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Joins the characters of each CJK phrase with a word joiner so a line only breaks
        /// at spaces, after pauses, before openings, and where a kana run ends. Phrases no longer
        /// than the longest allowed run are kept whole; longer ones only keep their last
        /// characters together. Text with markup is returned as is.
        /// </summary>
        internal static string PhoneCjkPhrases(string text)
        {
            // Joiners placed inside tags would corrupt the markup, so such text is left alone.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') >= 0) return text;
            bool has = false;
            bool hasHiragana = false;
            foreach (char c in text)
            {
                if (c >= 0x2E80 && c != '\u2060') has = true;
                // This range covers hiragana and katakana alike. Any such character switches to
                // the Japanese run limit.
                if (c >= 0x3041 && c <= 0x30FA) hasHiragana = true;
            }
            if (!has) return text;
            // chars[i] is the original index, -1 for a space;
            // breaks[i] is whether a fresh line may BEGIN at chars[i];
            // ties[i] is whether a joiner already precedes chars[i].
            List<int> chars = new List<int>();
            List<bool> breaks = new List<bool>();
            List<bool> ties = new List<bool>();
            char prev = '\0';
            bool pending = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // An existing joiner is dropped from the index lists but remembered. This way the
                // next character is marked as already tied and no second joiner is added.
                if (c == '\u2060') { pending = true; continue; }
                if (c == ' ' || c == '\u3000' || c == '\n' || c == '\u00a0' || c == '\t')
                {
                    // Whitespace ends the phrase. Resetting prev lets the next character start a
                    // new one, and a joiner before the space ties nothing.
                    prev = '\0';
                    pending = false;
                    chars.Add(-1);
                    breaks.Add(true);
                    ties.Add(false);
                    continue;
                }
                bool atBreak;
                // Two non-CJK characters in a row may always break, so Latin runs never pick up
                // joiners. A Latin character right after a CJK one stays in that CJK phrase.
                if (prev == '\0' || (prev < 0x2E80 && c < 0x2E80)) atBreak = true;
                else if (PhoneCjkPause(prev) || PhoneCjkOpening(c)) atBreak = true;
                else if (hasHiragana && PhoneCjkHiragana(prev)
                    && !PhoneCjkHiragana(c) && !PhoneCjkPause(c) && c != 0x30FC)
                    // Small kana never start a phrase.
                    atBreak = c < 0x3041 || c > 0x30FA || "\u3041\u3043\u3045\u3047\u3049\u3063\u3083\u3085\u3087\u308e\u30a1\u30a3\u30a5\u30a7\u30a9\u30c3\u30e3\u30e5\u30e7\u30ee\u30f5\u30f6".IndexOf(c) < 0;
                else atBreak = false;
                chars.Add(i);
                breaks.Add(atBreak);
                ties.Add(pending);
                prev = c;
                pending = false;
            }
            bool[] joined = new bool[chars.Count];
            // Kana text uses PhoneCjkLongestJa as its limit; other CJK text is capped at 8
            // characters.
            int longest = hasHiragana ? PhoneCjkLongestJa : 8;
            int last = 0;
            // e runs up to chars.Count so the last phrase is also closed. Each e where a line may
            // begin ends the phrase [last, e).
            for (int e = 1; e <= chars.Count; e++)
            {
                if (e < chars.Count && !breaks[e]) continue;
                int fitted = 0;
                // A space can only open a phrase, since spaces always allow a break, so it is
                // never counted.
                for (int i = last; i < e; i++) if (chars[i] >= 0) fitted++;
                bool signs = false;
                for (int i = last; i < e; i++) if (chars[i] >= 0 && text[chars[i]] >= 0x2E80) signs = true;
                // Phrases with no CJK character, or with a single character, get no joiners.
                if (signs && fitted > 1)
                {
                    if (fitted <= longest)
                    {
                        // A phrase that fits is kept whole.
                        for (int i = last + 1; i < e; i++) joined[i] = true;
                    }
                    else
                    {
                        // A phrase longer than the limit gets joiners only before its last two
                        // characters, so just its last three stay together. Example: ten
                        // characters at 0..9 with a limit of 8 get joiners before 8 and 9, binding
                        // 7, 8 and 9.
                        for (int i = Mathf.Max(last + 1, e - 2); i < e; i++) joined[i] = true;
                    }
                }
                last = e;
            }
            var sb = new StringBuilder(text.Length + 16);
            int at = 0;
            for (int i = 0; i < chars.Count; i++)
            {
                if (chars[i] < 0) continue;
                int c = chars[i];
                // Everything between kept characters, such as whitespace and original joiners, is
                // copied verbatim. The output is the input plus added U+2060 only.
                sb.Append(text, at, c - at);
                // No joiner is added where the source already has one, or after a space.
                if (joined[i] && !ties[i] && i > 0 && chars[i - 1] >= 0) sb.Append('\u2060');
                sb.Append(text[c]);
                at = c + 1;
            }
            sb.Append(text, at, text.Length - at);
            return sb.ToString();
        }

        /// <summary>
        /// Shrinks a label's font to fit its room, clamped at floor, re-fitting after each
        /// layout change and each value change.
        /// </summary>
        static void PhoneCjkFit(TextElement label, float floor)
        {
            if (label == null) return;
            label.RegisterCallback<GeometryChangedEvent>(_ => PhoneCjkFitLater(label, floor));
            label.RegisterValueChangedCallback(_ => PhoneCjkFitLater(label, floor));
        }

        static void PhoneCjkFitLater(TextElement label, float floor)
        {
            // The set collapses every event of one batch into a single scheduled fit. The entry is
            // removed before fitting, so the fit itself can schedule the next one.
            if (label == null || !phoneCjkFitPending.Add(label)) return;
            label.schedule.Execute(() => { phoneCjkFitPending.Remove(label); PhoneCjkFitNow(label, floor); });
        }

        /// <summary>
        /// The width a label may use: its content width, or in a column parent the parent's
        /// content width minus the label's own margins, padding and borders, whichever is larger.
        /// </summary>
        static float PhoneCjkRoom(TextElement label)
        {
            VisualElement parent = label.hierarchy.parent;
            var rr = label.resolvedStyle;
            float own = label.contentRect.width;
            if (parent == null) return own;
            FlexDirection direction = parent.resolvedStyle.flexDirection;
            if (direction != FlexDirection.Column && direction != FlexDirection.ColumnReverse) return own;
            // This uses the parent's content box minus the label's own horizontal margins, padding
            // and borders.
            float room = parent.contentRect.width - rr.marginLeft - rr.marginRight - rr.paddingLeft
                - rr.paddingRight - rr.borderLeftWidth - rr.borderRightWidth;
            // In a column the parent's content box bounds the label. Whichever of that room and
            // the label's own width is larger is used, and a NaN room falls back to the label's
            // width.
            return float.IsNaN(room) ? own : Mathf.Max(own, room);
        }

        static void PhoneCjkFitNow(TextElement label, float floor)
        {
            if (label == null || label.panel == null) return;
            PhoneCjkFitState fit = phoneCjkFit.GetValue(label, _ => new PhoneCjkFitState());
            // Fitted for the SOURCE only: our own write can bounce back through the value-change
            // event, and the authored text must not be lost to it.
            string now = label.text ?? "";
            // Any text other than what we last wrote counts as a new source and forces a fresh fit
            // at any width.
            if (now != fit.shown) { fit.source = now; fit.width = -1f; }
            // The seed size is read only while no inline size of our own is set.
            if (!fit.sized) fit.baseSize = label.resolvedStyle.fontSize;
            float room = PhoneCjkRoom(label);
            float asked = label.resolvedStyle.fontSize;
            // A label out of layout reads zero; nothing to fit against.
            if (float.IsNaN(room) || room < 4f || float.IsNaN(asked) || asked < 1f || fit.baseSize < 1f) return;
            // Fitted once per width, seed, locale and font.
            object fitFont = PhoneFitFont(label);
            // The stored width starts at -1 after a new source, so this check cannot match until a
            // fit has run at the current room.
            if (Mathf.Abs(fit.width - room) < 0.5f && Mathf.Abs(fit.decidedBase - fit.baseSize) < 0.25f
                && fit.locale == RiftText.LocaleCode && fit.font == fitFont) return;
            fit.width = room;
            fit.decidedBase = fit.baseSize;
            fit.locale = RiftText.LocaleCode;
            fit.font = fitFont;
            float size = fit.baseSize;
            bool spilled = false; // The floored size could not hold the widest unit.
            string loose = null; // The source with its quoted names bound by non-breaking spaces.
            string shown;
            if (RiftCjkText.Active && fit.source.IndexOf('<') < 0 && PhoneCjkSigns(fit.source))
            {
                // Shrink until the widest unbreakable unit fits.
                float widest = 0f;
                foreach (string unit in PhoneCjkUnits(fit.source))
                {
                    float w = label.MeasureTextSize(unit, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    if (float.IsNaN(w)) continue;
                    // Widths are measured at the size in effect, which may be our own inline size,
                    // so they are scaled back to the seed. Example: 120 measured at 12 with a seed
                    // of 16 counts as 160.
                    widest = Mathf.Max(widest, w * fit.baseSize / asked);
                }
                if (widest > room - 1f)
                {
                    // The size is rounded down to half-point steps and keeps 1 unit of slack.
                    // Example: seed 16, room 81, widest 150 gives 16 * 80 / 150 = 8.53, floored to
                    // 8.5.
                    size = Mathf.Floor(fit.baseSize * (room - 1f) / widest * 2f) / 2f;
                    if (size < floor) { size = floor; spilled = true; }
                }
            }
            else if (PhoneQuoteLocale && fit.source.IndexOf('«') >= 0 && fit.source.IndexOf('<') < 0)
            {
                // Quoted names are kept on one line when they fit at the floor size;
                // the label shrinks to fit the widest of them.
                float wide = 0f;
                List<(int Start, int Length)> bound = new List<(int, int)>();
                foreach ((int Start, int Length) span in PhoneQuoteSpans(fit.source))
                {
                    float w = label.MeasureTextSize(PhoneQuoteJoin(fit.source.Substring(span.Start, span.Length)),
                        0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    if (float.IsNaN(w)) continue;
                    float fittedWidth = w * fit.baseSize / asked;
                    // A quote too wide even at the floor size is not bound and does not drive the
                    // shrink, so it still wraps at its spaces.
                    if (fittedWidth * floor / fit.baseSize > room - 1f) continue;
                    bound.Add(span);
                    wide = Mathf.Max(wide, fittedWidth);
                }
                if (wide > room - 1f)
                    size = Mathf.Max(floor, Mathf.Floor(fit.baseSize * (room - 1f) / wide * 2f) / 2f);
                if (bound.Count > 0)
                {
                    var text = new StringBuilder(fit.source);
                    foreach ((int Start, int Length) span in bound)
                        for (int k = span.Start; k < span.Start + span.Length; k++)
                            if (text[k] == ' ') text[k] = '\u00A0';
                    loose = text.ToString();
                }
            }
            // Bound quotes win. Otherwise a spilled CJK text is passed through RiftCjkText.Loosen,
            // and otherwise the source is shown unchanged.
            shown = loose ?? (spilled ? RiftCjkText.Loosen(fit.source, true) : fit.source);
            // Recording what was written lets the next pass tell its own text from a newly
            // authored one.
            fit.shown = shown;
            if (label.text != shown) ((INotifyValueChanged<string>)label).SetValueWithoutNotify(shown);
            // Back at the seed the inline size is REMOVED, not pinned.
            if (Mathf.Abs(size - fit.baseSize) < 0.25f)
            {
                if (fit.sized) { fit.sized = false; label.style.fontSize = StyleKeyword.Null; }
                return;
            }
            // When the resolved size already equals the target, nothing is written, so no extra
            // style change or geometry event is raised.
            if (fit.sized && Mathf.Abs(asked - size) <= 0.25f) return;
            fit.sized = true;
            label.style.fontSize = size;
        }

        /// <summary>Whether the text holds any CJK character.</summary>
        static bool PhoneCjkSigns(string text)
        {
            foreach (char c in text)
                if (c >= 0x2E80 && c != '\u2060') return true;
            return false;
        }

        /// <summary>Locales whose quoted names are kept on one line.</summary>
        static bool PhoneQuoteLocale => RiftText.LocaleCode == "vi";

        /// <summary>
        /// One span per «quote» that holds a space and no line break, running on past the
        /// closing mark to the next space, line break, opening mark or non-breaking space.
        /// </summary>
        static IEnumerable<(int Start, int Length)> PhoneQuoteSpans(string text)
        {
            for (int at = text.IndexOf('«'); at >= 0;)
            {
                // An opening mark with no closing mark ends the search.
                int close = text.IndexOf('»', at + 1);
                if (close < 0) yield break;
                // A quote whose closing mark lies past a line break is skipped, and the search
                // resumes just after its opening mark.
                int lineBreak = text.IndexOf('\n', at);
                if (lineBreak < 0 || lineBreak >= close)
                {
                    int end = close + 1;
                    while (end < text.Length && text[end] != ' ' && text[end] != '\n' && text[end] != '«' && text[end] != '\u00A0') end++;
                    // Only quotes holding a space are bound. The span runs past the closing mark,
                    // so trailing punctuation stays with the name.
                    if (text.IndexOf(' ', at, close - at) >= 0) yield return (at, end - at);
                    at = close;
                }
                at = text.IndexOf('«', at + 1);
            }
        }

        /// <summary>The span's spaces as non-breaking spaces.</summary>
        static string PhoneQuoteJoin(string span) => span.Replace(' ', '\u00A0');

        /// <summary>
        /// The unbreakable units of a text: split at spaces and wherever a line may break
        /// between two characters, but never right after a word joiner.
        /// </summary>
        static IEnumerable<string> PhoneCjkUnits(string text)
        {
            StringBuilder unit = new StringBuilder();
            char prev = '\0';
            bool pending = false;
            foreach (char c in text)
            {
                if (c == '\u2060') { pending = true; unit.Append(c); continue; }
                if (c == ' ' || c == '\u3000' || c == '\n')
                {
                    if (unit.Length > 0) yield return unit.ToString();
                    unit.Clear();
                    prev = '\0';
                }
                else
                {
                    // A character right after a joiner is never split from it, because the joiner
                    // stays inside the unit.
                    if (prev != '\0' && !pending && RiftCjkText.MayBreak(prev, c))
                    {
                        yield return unit.ToString();
                        unit.Clear();
                    }
                    unit.Append(c);
                    prev = c;
                }
                pending = false;
            }
            if (unit.Length > 0) yield return unit.ToString();
        }

        /// <summary>One line of the mode-card label column, re-fitted after each layout change.</summary>
        static void PhoneModesFitLine(Label line)
        {
            line.RegisterCallback<GeometryChangedEvent>(_ => PhoneModesFitLater(line));
        }

        static void PhoneModesFitLater(Label line)
        {
            if (line == null || !phoneModesFitPending.Add(line)) return;
            // One re-fit per dirty batch.
            line.schedule.Execute(() =>
            {
                phoneModesFitPending.Remove(line);
                if (line.panel != null) PhoneFitText(line, 16f, 15f);
            });
        }

        /// <summary>
        /// One cell of the mode card's status strip: a check mark and a lock sharing one icon
        /// box, plus a one-line reason.
        /// </summary>
        VisualElement PhoneModesState(string prefix)
        {
            var state = new VisualElement { pickingMode = PickingMode.Ignore }; state.AddToClassList("phone-modes-card-state");
            var iconBox = new VisualElement { pickingMode = PickingMode.Ignore }; iconBox.AddToClassList("phone-modes-card-iconbox");
            state.Add(iconBox);
            var check = new PassDoneMark(); check.AddToClassList("phone-modes-card-check"); iconBox.Add(check);
            var lockIcon = new RiftIcon { icon = "lock-painted" }; lockIcon.AddToClassList("phone-modes-card-lock"); iconBox.Add(lockIcon);
            var reason = new Label { name = prefix + "Reason", pickingMode = PickingMode.Ignore };
            // With rich text off, reason text is shown literally, including any '<'.
            reason.enableRichText = false;
            reason.AddToClassList("phone-modes-card-reason"); state.Add(reason);
            return state;
        }

        /// <summary>Marks the first chip of a row.</summary>
        static void PhoneModesMarkFirst(VisualElement chips)
        {
            for (int i = 0; i < chips.childCount; i++)
                chips[i].EnableInClassList("phone-modes-chip--first", i == 0);
        }

        /// <summary>
        /// Each chip carries a left and a right diamond plus a lock icon; the lock is always
        /// there so showing or hiding it never re-lays the row out.
        /// </summary>
        static void PhoneModesChipDecor(Button chip)
        {
            foreach (string side in new[] { "left", "right" })
            {
                var diamond = new VisualElement { pickingMode = PickingMode.Ignore };
                diamond.AddToClassList("phone-modes-chip-diamond");
                diamond.AddToClassList("phone-modes-chip-diamond--" + side);
                chip.Add(diamond);
            }
            var lockIcon = new RiftIcon { icon = "lock-painted" };
            lockIcon.AddToClassList("phone-modes-chip-lock");
            chip.Add(lockIcon);
        }

        /// <summary>
        /// An info line: an "i" mark followed by the text with a hanging indent.
        /// </summary>
        VisualElement PhoneModesInfoLine(Label text)
        {
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("phone-modes-infoline");
            var mark = new Label("i") { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("phone-modes-infoline-mark");
            line.Add(mark);
            text.AddToClassList("phone-modes-infoline-text");
            line.Add(text);
            PhoneCjkWrap(text);
            return line;
        }

        /// <summary>
        /// Rebuilds a private-match view for the phone: headings and notes become desktop-only,
        /// and seat, arena and bot rows are inserted on top, taking over the existing capacity
        /// chips, arena row and bot chips. Returns the arena thumb.
        /// </summary>
        VisualElement PhoneModesPrivate(VisualElement view, string p, string capacity, string prev, string name, string next, string bot, out Label seatsNote)
        {
            seatsNote = null;
            view.AddToClassList("phone-modes-private");
            foreach (VisualElement child in new List<VisualElement>(view.Children()))
            {
                if (child is Label heading && (heading.ClassListContains("group-mode-heading")
                    || heading.ClassListContains("selection-note") || heading.ClassListContains("group-format-note")))
                    heading.AddToClassList("phone-modes-pc-only");
            }
            // The rows are queried before the phone rows are inserted. Tree order makes [0] the
            // seat chips and [1] the bot chips, and both are moved into the new rows.
            List<VisualElement> capacityRows = view.Query<VisualElement>(className: "capacity-row").ToList();
            VisualElement seatsRow = PhoneModesRow(p + "Seats", "menu.modes.phone_seats", out VisualElement seatsBody);
            VisualElement arenaRow = PhoneModesRow(p + "Arena", "menu.authored.arena", out VisualElement arenaBody);
            VisualElement botsRow = PhoneModesRow(p + "Bots", "menu.modes.phone_bots", out VisualElement botsBody);
            view.Insert(0, seatsRow);
            view.Insert(1, arenaRow);
            view.Insert(2, botsRow);

            VisualElement seatChips = capacityRows[0];
            seatChips.AddToClassList("phone-modes-chips");
            seatsBody.Add(seatChips);
            foreach (int seats in new[] { 2, 4, 8 })
            {
                // The chips are named capacity plus the seat count, so capacity2, capacity4 and
                // capacity8 must exist.
                Button chip = Find<Button>(capacity + seats);
                chip.AddToClassList("phone-modes-chip");
                chip.AddToClassList("phone-modes-chip--number");
                PhoneModesChipDecor(chip);
                var chipText = new Label(seats.ToString()) { pickingMode = PickingMode.Ignore };
                chipText.AddToClassList("phone-modes-chip-text");
                chip.Add(chipText);
                var check = new PassDoneMark();
                check.AddToClassList("phone-modes-chip-check");
                chip.Add(check);
            }
            PhoneModesMarkFirst(seatChips);
            var note = new Label { name = p + "SeatsNote", pickingMode = PickingMode.Ignore };
            note.enableRichText = false;
            seatsNote = note;
            seatsNote.AddToClassList("phone-modes-chips-note");
            seatsNote.AddToClassList("is-hidden");
            seatsBody.Add(seatsNote);

            arenaBody.AddToClassList("phone-modes-arena");
            VisualElement arenaPicker = view.Q<VisualElement>(className: "group-arena-row");
            arenaPicker.AddToClassList("phone-modes-arena-row");
            arenaBody.Add(arenaPicker);
            var thumb = new VisualElement { name = p + "ArenaThumb", pickingMode = PickingMode.Ignore };
            thumb.AddToClassList("phone-modes-arena-plate");
            var shade = new VisualElement { pickingMode = PickingMode.Ignore };
            shade.AddToClassList("phone-modes-arena-shade");
            thumb.Add(shade);
            Label arenaName = Find<Label>(name);
            // The thumb takes the arena name's slot before the name moves into it. This keeps the
            // thumb between the arrows.
            arenaPicker.Insert(arenaPicker.IndexOf(arenaName), thumb);
            thumb.Add(arenaName);
            thumb.RegisterCallback<GeometryChangedEvent>(_ => PhoneModesArenaNameLater(thumb));
            foreach (string arrow in new[] { prev, next })
                Find<Button>(arrow).AddToClassList("phone-modes-arrow");

            VisualElement botChips = capacityRows[1];
            botChips.AddToClassList("phone-modes-chips");
            botsBody.Add(botChips);
            for (int i = 0; i < 3; i++)
            {
                Button chip = Find<Button>(bot + i);
                chip.AddToClassList("phone-modes-chip");
                PhoneModesChipDecor(chip);
            }
            PhoneModesMarkFirst(botChips);

            Label privateNote = PhoneModesLabel(p + "PrivateNote", "phone-modes-private-note", "menu.modes.phone_private_note");
            view.Add(PhoneModesInfoLine(privateNote));
            return thumb;
        }

        /// <summary>A labelled phone row; body receives the row's content.</summary>
        VisualElement PhoneModesRow(string name, string labelKey, out VisualElement body)
        {
            var row = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            row.AddToClassList("phone-modes-row");
            row.Add(PhoneModesLabel(name + "Label", "phone-modes-row-label", labelKey));
            body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("phone-modes-row-body");
            row.Add(body);
            return row;
        }

        /// <summary>On showing a mode panel, sets the phone title and refreshes the plate.</summary>
        void PhoneModesShown(string panel)
        {
            if (phoneModesPlate == null || (panel != "modePanel" && panel != "groupModePanel")) return;
            Find<Label>("dialogTitle").text = RiftText.Get("menu.modes.phone_title");
            PhoneModesPlateRefresh();
        }

        /// <summary>The plate shows "tier · rating" once the account is ready, and hides otherwise.</summary>
        void PhoneModesPlateRefresh()
        {
            if (phoneModesPlate == null) return;
            bool ready = account != null && account.Ready;
            phoneModesPlate.EnableInClassList("is-hidden", !ready);
            if (ready)
                phoneModesPlateText.text = LocalizedTier(account.Rating) + " · " + account.Rating.ToString("N0", RiftText.Culture);
        }

        /// <summary>The two caption lines of a format card.</summary>
        void PhoneModesCardLines(string p, int count, bool casual)
        {
            Label line1 = root.Q<Label>(p + "Format" + count + "Line1");
            Label line2 = root.Q<Label>(p + "Format" + count + "Line2");
            if (line1 == null || line2 == null) return;
            line1.text = count == 2 ? RiftText.Get("menu.authored.one_on_one")
                : casual ? RiftText.Get("menu.modes.s70e3109ca0")
                : RiftText.Get("menu.authored.free_for_all");
            if (count == 2)
            {
                line2.text = RiftText.Get("menu.modes.phone_solo_only");
                PhoneModesFitLater(line1);
                PhoneModesFitLater(line2);
                return;
            }
            int limit = GroupRules.Limit(new GroupMode { kind = casual ? "casual" : "ranked", players = count });
            line2.text = RiftText.Get("menu.group.phone_party_up_to", limit)
                + (count == 8 ? " · " + RiftText.Get("menu.group.phone_search_fills") : "");
            PhoneModesFitLater(line1);
            PhoneModesFitLater(line2);
        }

        /// <summary>Sets the arena thumb's picture and re-fits its name.</summary>
        void PhoneModesArena(VisualElement thumb, int index)
        {
            if (thumb == null) return;
            Texture2D art = ArenaArt(index, out _);
            thumb.style.backgroundImage = art != null
                ? new StyleBackground(art) : new StyleBackground(StyleKeyword.None);
            PhoneModesArenaNameLater(thumb);
        }

        void PhoneModesTrainingFitLater()
        {
            VisualElement training = phoneModesTraining;
            if (training == null || phoneModesTrainingFitPending) return;
            phoneModesTrainingFitPending = true;
            training.schedule.Execute(() =>
            {
                phoneModesTrainingFitPending = false;
                PhoneModesTrainingFit();
            });
        }

        /// <summary>
        /// Tightens the training view one level at a time while its content overflows the
        /// scroll view, and tightens the bot chips once their text is cut. Starts over when the
        /// width or the locale changes.
        /// </summary>
        void PhoneModesTrainingFit()
        {
            VisualElement training = phoneModesTraining;
            if (training == null || training.panel == null) return;
            if (phoneModesTrainingFitOff)
            {
                // While fitting is off, the view is reset once and then left alone.
                if (phoneModesTrainingFitLevel != 0 || phoneModesTrainingChipsTight) PhoneModesTrainingFitSet(0);
                return;
            }
            ScrollView scroll = training.GetFirstAncestorOfType<ScrollView>();
            if (scroll == null || training.resolvedStyle.display == DisplayStyle.None) return;
            float width = training.layout.width;
            float viewport = scroll.contentRect.height;
            float content = scroll.contentContainer.layout.height;
            if (float.IsNaN(width) || width < 10f || float.IsNaN(viewport) || viewport < 10f || float.IsNaN(content)) return;
            string key = Mathf.RoundToInt(width) + "|" + RiftText.LocaleCode;
            if (key != phoneModesTrainingFitKey)
            {
                phoneModesTrainingFitKey = key;
                if (phoneModesTrainingFitLevel != 0 || phoneModesTrainingChipsTight)
                {
                    PhoneModesTrainingFitSet(0);
                    return;
                }
            }
            if (!phoneModesTrainingChipsTight && PhoneModesBotChipCut())
            {
                phoneModesTrainingChipsTight = true;
                training.AddToClassList("phone-modes-fit-chips");
            }
            // At most one level is added per pass, up to 3, with a 0.25 tolerance before content
            // counts as overflowing.
            if (content > viewport + 0.25f && phoneModesTrainingFitLevel < 3)
                PhoneModesTrainingFitSet(phoneModesTrainingFitLevel + 1);
        }

        /// <summary>Whether any bot chip's text is wider than the room its chip leaves beside the lock.</summary>
        bool PhoneModesBotChipCut()
        {
            foreach (Button chip in phoneModesBotChips)
            {
                Label text = chip.Q<Label>(className: "phone-modes-chip-text");
                if (text == null || string.IsNullOrEmpty(text.text)) continue;
                float needed = text.MeasureTextSize(text.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                float room = chip.contentRect.width;
                VisualElement lockIcon = chip.Q<VisualElement>(className: "phone-modes-chip-lock");
                if (lockIcon != null && lockIcon.resolvedStyle.display != DisplayStyle.None)
                {
                    var ls = lockIcon.resolvedStyle;
                    // The lock's width and margins come off the chip's room only while the lock is
                    // displayed.
                    room -= lockIcon.layout.width + ls.marginLeft + ls.marginRight;
                }
                // Half a unit of slack keeps rounding from marking chips as cut.
                if (!float.IsNaN(needed) && !float.IsNaN(room) && room > 1f && needed > room + 0.5f) return true;
            }
            return false;
        }

        void PhoneModesTrainingFitSet(int level)
        {
            phoneModesTrainingFitLevel = level;
            // Tight chips are only released on a full reset, never while stepping between levels.
            if (level == 0) phoneModesTrainingChipsTight = false;
            if (phoneModesTraining == null) return;
            for (int i = 1; i <= 3; i++)
                phoneModesTraining.EnableInClassList("phone-modes-fit-" + i, level >= i);
            if (level == 0) phoneModesTraining.RemoveFromClassList("phone-modes-fit-chips");
        }
    }
}
