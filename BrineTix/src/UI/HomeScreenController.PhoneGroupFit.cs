/*
 * Fits the home screen's phone group view to narrow widths: it shrinks label fonts between a
 * maximum and a minimum size, trims the mode summary line to the parts that fit, moves card names
 * to the top of the cards in the compact layout, switches the status block to two lines, and shows
 * a one-line chat preview. Font fitting goes through PhoneFitText, which measures the text at its
 * current size, scales that to the maximum size, and records width, text, bounds, locale and font
 * per element so that repeated calls with the same inputs do nothing. PhoneGroupRefreshed fills
 * phoneGroupModeParts before PhoneGroupFitMode joins them. When layout is not measured yet (NaN or
 * under 4 px), the fitting methods return and leave the current state as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // In the compact layout, when a card name no longer fits on one line, the names
        // move to the top of the cards.
        void PhoneGroupNamesPlace()
        {
            if (phoneGroup == null) return;
            var needed = false;
            if (groupCardsBox.ClassListContains("is-compact"))
                foreach (var name in groupCardsBox.Query<Label>("cardName").ToList())
                {
                    var card = name.parent;
                    var copy = card?.Q<VisualElement>("cardCopy");
                    // Cards without a copy block, and cards whose name is not displayed, are
                    // skipped.
                    if (copy == null || name.resolvedStyle.display != DisplayStyle.Flex) continue;
                    var available = copy.contentRect.width;
                    var nameSize = name.resolvedStyle.fontSize;
                    // the card layout isn't measured yet
                    if (float.IsNaN(available) || available < 4f || nameSize < 1f) return;
                    var width = name.MeasureTextSize(name.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    // The width is measured at the current font size, and the factor 15 / nameSize
                    // rescales it to 15 px. For example, 120 px measured at 20 px becomes 90 px,
                    // and with 85 px available that name does not fit. One card that overflows is
                    // enough to move all the names.
                    if (width * 15f / nameSize > available - 1f) { needed = true; break; }
                }
            // The class is only toggled when it differs, so an unchanged state causes no style
            // change.
            if (groupCardsBox.ClassListContains("phone-group-names-top") != needed)
                groupCardsBox.EnableInClassList("phone-group-names-top", needed);
        }

        void PhoneGroupRefreshed(GroupMode m, bool solo)
        {
            // Removes surrounding spaces and trailing middle dots, so a localized text does not
            // double the " · " separator added when the parts are joined.
            string Dot(string s) => s.Trim().TrimEnd('·').Trim();
            if (phoneGroup == null) return;
            // The parts are rebuilt on every refresh; with no mode and not solo, the list stays
            // empty and the mode line becomes empty.
            phoneGroupModeParts.Clear();
            if (solo && m == null)
            {
                if (mode == "training")
                {
                    phoneGroupModeParts.Add(Dot(withAI
                        ? levels[difficulty] + Loc.RiftText.Get("menu.group.s92047d3d78")
                        : Loc.RiftText.Get("menu.group.s524a0be7c8")));
                    // The index is clamped into the map catalog, so -1 shows the first map and a
                    // too-large index shows the last.
                    phoneGroupModeParts.Add(MapName(Mathf.Clamp(arenaIndex, 0, Catalog.Maps.Length - 1)));
                    phoneGroupModeParts.Add(Loc.RiftText.Get("menu.group.phone_no_rating"));
                }
                else
                    phoneGroupModeParts.Add(SoloOnlyText());
            }
            else if (m != null && m.kind == "private")
            {
                var limit = GroupRules.Limit(m);
                phoneGroupModeParts.Add(MapName(Mathf.Clamp(m.map, 0, Catalog.Maps.Length - 1)));
                phoneGroupModeParts.Add(Loc.RiftText.Get("menu.group.phone_no_rating"));
                // A limit of exactly 2 gets the no-bots text; any other limit gets the bots-fill
                // text.
                phoneGroupModeParts.Add(Loc.RiftText.Get(limit == 2 ? "menu.group.phone_no_bots" : "menu.group.phone_bots_fill"));
            }
            else if (m != null)
            {
                phoneGroupModeParts.Add(Loc.RiftText.Get("menu.group.phone_party_up_to", GroupRules.Limit(m)));
                phoneGroupModeParts.Add(Loc.RiftText.Get("menu.group.phone_search_fills"));
            }
            // Must run after the parts are filled, because it joins phoneGroupModeParts.
            PhoneGroupFitMode();
            // The hidden group code is shown with round dots.
            var code = this.Find<Label>("groupCodeText");
            // Only the exact six-asterisk mask is replaced; a visible code is left unchanged.
            if (code.text == "******") code.text = "••••••";
            // Solo play has no chat strip.
            phoneGroupChatStrip.style.visibility = solo ? Visibility.Hidden : Visibility.Visible;
        }

        void PhoneGroupFitMode()
        {
            if (phoneGroupModeLine == null) return;
            PhoneFitText(this.Find<Label>("groupModeTitle"), 22f, 15f);
            // the mode line keeps as many parts as fit, dropping them from the end
            var line = phoneGroupModeLine;
            var available = line.contentRect.width;
            var nodeSize = line.resolvedStyle.fontSize;
            var text = string.Join(" · ", phoneGroupModeParts);
            // When the line is unmeasured, the full joined text is used as it is.
            if (!float.IsNaN(available) && available > 4f && nodeSize >= 1f)
                for (var k = phoneGroupModeParts.Count; k >= 1; k--)
                {
                    text = string.Join(" · ", phoneGroupModeParts.Take(k));
                    if (line.MeasureTextSize(text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x
                        <= available - 1f) break;
                }
            // Assigning only on change avoids a relayout when the text is the same.
            if (line.text != text) line.text = text;
        }

        // Shorter labels for the main group button on the phone layout.
        string PhoneGroupButtonText(string name, string text)
        {
            // Only the main group button in the phone layout is shortened; any other button keeps
            // its text.
            if (phoneGroup == null || name != "groupMain") return text;
            // The comparison is against the current locale's full texts, so the label is only
            // shortened if it came from the same lookup.
            if (text == Loc.RiftText.Get("menu.group.sd2d39379ad")) return Loc.RiftText.Get("menu.group.phone_search");
            if (text == Loc.RiftText.Get("menu.group.s012d698763")
                || text == Loc.RiftText.Get("menu.group.s9571792240"))
                return Loc.RiftText.Get("menu.group.phone_start");
            return text;
        }

        void TickPhoneGroup()
        {
            // The pill is updated on every tick, even when the lobby is not shown.
            TickPhoneGroupPill();
            if (phoneGroup == null || !groupLobbyShown) return;
            // notice: the separator only where a notice is shown
            var noticeShown = !phoneGroupNote.ClassListContains("is-hidden")
                && !string.IsNullOrEmpty(phoneGroupNote.text);
            // The separator is shown only when the notice is visible and has text.
            if (phoneGroupStatusSep.ClassListContains("is-hidden") == noticeShown)
                phoneGroupStatusSep.EnableInClassList("is-hidden", !noticeShown);
            // The key joins the text and the width rounded to whole pixels, for example
            // "Start|312", so a refit happens only when the text or the rounded width changes.
            var mainKey = phoneGroupMain.text + "|" + phoneGroupMain.contentRect.width.ToString("0");
            if (mainKey != phoneGroupMainShown)
            {
                phoneGroupMainShown = mainKey;
                PhoneFitText(phoneGroupMain, PhoneGroupMainSize, 18f);
            }
        }

        // Marks the phone group view while the chat feed is open.
        void PhoneGroupChatShown()
        {
            if (phoneGroup != null)
                phoneGroup.EnableInClassList("phone-group-chat-open", groupFeedOpen);
        }

        // Shows one line: the author and text of the newest player message.
        void PhoneGroupChatStrip(List<GroupChatEntry> lines)
        {
            if (phoneGroup == null) return;
            // the newest message from another player; it counts as seen while the strip is expanded
            phoneGroupNewestLine = lines
                .Where(c => c.state == "" && !c.mine)
                .Select(c => c.line.id)
                .DefaultIfEmpty(0)
                .Max();
            // While the strip is collapsed, the seen id stays where it was and can fall behind the
            // newest id.
            if (!phoneGroupCollapsed) phoneGroupSeenLine = phoneGroupNewestLine;
            // notices don't count: the newest player message, or the empty text when there is none
            var last = lines.LastOrDefault(c => c.state == "" || c.mine)?.line;
            var has = last != null;
            phoneGroupChatName.EnableInClassList("is-hidden", !has);
            phoneGroupChatName.text = has ? last.nickname + ":" : "";
            phoneGroupChatText.text = !has ? Loc.RiftText.Get("menu.group.no_messages")
                : string.IsNullOrEmpty(last.emote) ? last.text : EmoteName(last.emote);
            phoneGroupChatText.EnableInClassList("is-empty", !has);
        }

        // Fits the status on one line; if it still doesn't fit at the smallest size, the
        // block switches to two lines, and back once the text fits on one line again.
        static void PhoneGroupFitStatus(Label status, bool compact)
        {
            if (status == null || string.IsNullOrEmpty(status.text)) return;
            var block = status.parent;
            // In two-line mode, the text recorded at the switch is compared first, so the same
            // text does no work at all.
            if (block != null && block.ClassListContains("phone-group-status-two"))
            {
                if (phoneGroupStatusTwo.TryGetValue(status, out var grown) && grown.Value == status.text) return;
                var width = status.MeasureTextSize(status.text, 0f, VisualElement.MeasureMode.Undefined,
                    0f, VisualElement.MeasureMode.Undefined).x * 15f / Mathf.Max(1f, status.resolvedStyle.fontSize);
                // Leaving needs the 15 px width to be at most the width minus 1, while entering
                // needs more than the width plus 1. With 200 px the block goes to two lines above
                // 201 and returns at 199 or below, so text in between does not flip back and
                // forth.
                if (width <= status.contentRect.width - 1f) block.RemoveFromClassList("phone-group-status-two");
                return;
            }
            PhoneFitText(status, compact ? 18f : 20f, 15f);
            var size = status.resolvedStyle.fontSize;
            var available = status.contentRect.width;
            // Two lines are only considered once the font is at the 15 px floor, with 0.25 px
            // allowed for rounding.
            if (float.IsNaN(available) || available < 4f || size > 15.25f) return;
            var needed = status.MeasureTextSize(status.text, 0f, VisualElement.MeasureMode.Undefined,
                0f, VisualElement.MeasureMode.Undefined).x * 15f / Mathf.Max(1f, size);
            if (needed > available + 1f && block != null)
            {
                status.style.fontSize = 15f;
                block.AddToClassList("phone-group-status-two");
                // Removing before adding replaces any earlier entry; the box records the text at
                // the moment of the switch.
                phoneGroupStatusTwo.Remove(status);
                phoneGroupStatusTwo.Add(status, new StrongBox<string>(status.text));
            }
        }

        /// <summary>
        /// Builds a geometry callback that merges bursts of events: the first event schedules fit,
        /// and further events are ignored until it runs. The fit runs only if the element is still
        /// attached to a panel.
        /// </summary>
        static EventCallback<GeometryChangedEvent> PhoneLater(VisualElement element, Action fit)
        {
            var pending = false;
            return _ =>
            {
                if (pending) return;
                pending = true;
                element.schedule.Execute(() => { pending = false; if (element.panel != null) fit(); });
            };
        }

        /// <summary>
        /// Picks the font identity stored in the memo: the font asset, then the font, then
        /// unityFont, else null. A change of font therefore forces a new fit.
        /// </summary>
        static object PhoneFitFont(VisualElement e)
        {
            var def = e.resolvedStyle.unityFontDefinition;
            if (def.fontAsset != null) return def.fontAsset;
            if (def.font != null) return def.font;
            return e.resolvedStyle.unityFont != null ? (object)e.resolvedStyle.unityFont : null;
        }
        static bool PhoneFitKept(VisualElement e, float width, string text, float max, float min)
        {
            // The width may differ by less than 0.5 px and still count as the same.
            return phoneFitMemo.TryGetValue(e, out var memo)
                && Mathf.Abs(memo.width - width) < 0.5f && memo.text == text
                && memo.max == max && memo.min == min
                && memo.locale == Loc.RiftText.LocaleCode && memo.font == PhoneFitFont(e);
        }
        static void PhoneFitKeep(VisualElement e, float width, string text, float max, float min)
        {
            // Creates the memo for the element on first use, then overwrites all its fields.
            var memo = phoneFitMemo.GetValue(e, _ => new PhoneFitMemo());
            memo.width = width; memo.text = text; memo.max = max; memo.min = min;
            memo.locale = Loc.RiftText.LocaleCode; memo.font = PhoneFitFont(e);
        }

        // Shrinks the font in 0.5 px steps between max and min until the text fits its
        // width; the result is cached per width, text, locale and font.
        static void PhoneFitText(TextElement text, float max, float min)
        {
            if (text == null || string.IsNullOrEmpty(text.text)) return;
            var available = text.contentRect.width;
            var size = text.resolvedStyle.fontSize;
            if (float.IsNaN(available) || available < 4f || float.IsNaN(size) || size < 1f) return;
            // Same width, text, bounds, locale and font as last time means nothing to do.
            if (PhoneFitKept(text, available, text.text, max, min)) return;
            var width = text.MeasureTextSize(text.text, 0f, VisualElement.MeasureMode.Undefined,
                0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(width) || width < 1f) return;
            // Scales the measured width to the maximum size. For example, 180 px at size 20 with
            // max 22 gives 198. With 190 px available, 198 > 189, so fitted = floor(22 × 188 / 198
            // × 2) / 2 = 20.5, which stays above the 15 minimum.
            var needed = width * max / size;
            var fitted = needed <= available - 1f
                ? max
                : Mathf.Max(min, Mathf.Floor(max * (available - 2f) / needed * 2f) / 2f);
            // The inputs are recorded before the font is written, so the next call with the same
            // width and text returns at the memo check.
            PhoneFitKeep(text, available, text.text, max, min);
            // Changes under 0.25 px are not written, which avoids restyling for rounding
            // differences.
            if (Mathf.Abs(fitted - size) > 0.25f) text.style.fontSize = fitted;
        }

        // Keeps the text on one line by refitting its font whenever its geometry changes.
        static void PhoneKeepOneLine(TextElement text, float max, float min)
        {
            // The class marks an element that already has the callback, so repeated calls never
            // register it twice.
            if (text == null || text.ClassListContains("phone-fit-line")) return;
            text.AddToClassList("phone-fit-line");
            // The callback runs on every geometry change, and the memo in PhoneFitText skips
            // unchanged cases.
            text.RegisterCallback<GeometryChangedEvent>(_ => PhoneFitText(text, max, min));
        }
    }
}
