/*
 * Renders the quests screen, the quests card on the home screen and the season end dialog from the
 * state held in account, addressing each widget by its element name. RefreshQuests is the full
 * redraw: it updates the card, tabs, badges, weekly goal, pass bar and quest rows, then forces a
 * timer draw, and the claim handlers call it again after errors. TickQuests and TickSeasonEnd are
 * cheap checks that return early unless their screen or condition applies. They share the fields
 * questsTab, questsOpen, questsTimerSecond, seasonEndShown and the seasonAuto texts, so a tab
 * change must be followed by RefreshQuests to keep them in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        // Quests — render, timers, takes.
        private void RefreshQuests()
        {
            // The home card is refreshed first, so it stays current even when the quests screen is
            // closed or the root is missing.
            RefreshQuestsCard();
            if (!questsOpen || root == null)
            {
                return;
            }
            foreach (var name in QuestTabs)
            {
                Find<Button>("questsTab_" + name).EnableInClassList("is-selected", name == questsTab);
            }
            var quests = account.Quests;
            var status = Find<Label>("questsStatus");
            var list = Find<VisualElement>("questsList");
            // Retry is shown only when there is no quest data and no load in progress, that is,
            // after a failed load.
            Find<Button>("questsRetry").EnableInClassList("is-hidden", quests != null || account.QuestsLoading);
            if (quests == null)
            {
                // With no data, the status label carries the loading text or the load error, and
                // the list is emptied so no stale rows remain.
                QuestsDefaults();
                status.RemoveFromClassList("is-hidden");
                status.text = account.QuestsLoading ? RiftText.Get("menu.quests.s7109b671ef") : RiftText.Error(account.QuestsError);
                list.Clear();
                return;
            }
            // Only an active status counts as live; any other status keeps the status label
            // visible and zeroes every claimable badge below.
            var live = quests.status == "active";
            status.EnableInClassList("is-hidden", live);
            status.text = quests.status == "upcoming" ? RiftText.Get("menu.quests.s0c9b448ad5")
                : quests.status == "ended" ? RiftText.Get("menu.quests.seea9495cc6") : "";
            foreach (var name in QuestTabs)
            {
                // The badge counts quests done but not yet claimed; the weekly tab adds one more
                // when the weekly goal is reached and unclaimed. For example, 2 such weekly quests
                // plus a ready goal shows 3. Outside a live period the count is 0 and the badge
                // hides.
                var ready = live
                    ? QuestList(quests, name).Count(v => v.done && !v.claimed)
                      + (name == "weekly" && quests.norm.reached && !quests.norm.claimed ? 1 : 0)
                    : 0;
                var badge = Find<Label>("questsTabBadge_" + name);
                badge.EnableInClassList("is-hidden", ready == 0);
                badge.text = ready.ToString();
            }
            var normView = quests.norm;
            var normButton = Find<Button>("questsNorm");
            LocalizeValue("questsNormText", "quests.weekly.bonus", normView.required, normView.total, normView.crystals);
            // The completed count is capped at required, so progress never reads past the goal,
            // for example 9 completed of 7 shows 7 of 7.
            Find<Label>("questsNormState").text = normView.claimed ? RiftText.Get("collection.owned")
                : normView.reached ? (live ? RiftText.Get("menu.quests.saa37597d9e") : RiftText.Get("menu.quests.sc045c25ac4"))
                : RiftText.Get("menu.quests.s9e8fb0110c", Math.Min(normView.completed, normView.required), normView.required);
            normButton.EnableInClassList("is-ready", live && normView.reached && !normView.claimed);
            normButton.EnableInClassList("is-claimed", normView.claimed);
            PhoneQuestsNorm(quests, live);
            var pass = quests.pass;
            // The pass details are drawn only when a pass with a non-empty status is present;
            // otherwise only the hint text is replaced.
            if (pass != null && !string.IsNullOrEmpty(pass.status))
            {
                Find<Label>("questsPassLevel").text = pass.level.ToString();
                Find<Label>("questsPassXp").text = Number(pass.xpInLevel) + " / " + Number(pass.xpPerLevel);
                // Math.Max keeps a zero xpPerLevel from dividing by zero; 250 of 1000 XP gives a
                // 25% wide fill.
                Find<VisualElement>("questsPassFill").style.width =
                    Length.Percent(100f * pass.xpInLevel / Math.Max(1, pass.xpPerLevel));
                LocalizeValue("questsPassHint", "battlepass.xp.next", Number(pass.xpToNext));
            }
            else
            {
                LocalizeValue("questsPassHint", "quests.next_level");
            }
            // Forced, so the timer text is redrawn even when the whole second has not changed
            // since the last tick, for example after a tab switch.
            TickQuestsTimer(true);
            // The scroll offset is saved before the rows are rebuilt and restored afterwards, so a
            // redraw does not jump the list back to the top.
            var scroll = Find<ScrollView>("questsScroll").scrollOffset;
            list.Clear();
            foreach (var view in PhoneQuestOrder(QuestList(quests, questsTab)))
            {
                list.Add(QuestRow(view, live));
            }
            Find<ScrollView>("questsScroll").scrollOffset = scroll;
            QuestsCountedLine(QuestList(quests, questsTab));
        }

        // Which quests count: the event line when any shown quest has an end
        // time or the treasurer icon, the ranked line otherwise.
        private void QuestsCountedLine(List<QuestView> shown)
        {
            var line = Find<Label>("loc_questsscreen_quests_ranked_only");
            if (line == null)
            {
                return;
            }
            // A null list or null entries count as not an event, so the ranked line is the
            // fallback.
            var eventTab = shown != null && shown.Any(q => q != null && (!string.IsNullOrEmpty(q.endsAt)
                                                                        || q.icon == "treasurer"));
            line.text = RiftText.Get(eventTab ? "menu.quests.counted_event" : "menu.quests.counted");
        }

        // The timer redraws once per whole second while the quests screen is open.
        private void TickQuests()
        {
            if (!questsOpen) return;
            TickQuestsTimer(false);
        }

        private void TickQuestsTimer(bool force)
        {
            var quests = account.Quests;
            if (quests == null) return;
            DateTime target;
            // The tab decides which deadline is counted down: weekly reset, season end, or the
            // daily reset for any other tab.
            var at = questsTab == "weekly" ? quests.nextWeekResetAt
                : questsTab == "season" ? quests.seasonEndsAt : quests.nextDayResetAt;
            // The timestamp is read as UTC when it has no offset and converted to UTC when it has
            // one; if it cannot be parsed, the label keeps its previous text.
            if (!DateTime.TryParse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out target)) return;
            var left = target - MenuNow();
            // The cast truncates toward zero, so both 0.6 s and -0.6 s give 0; comparing with
            // questsTimerSecond limits unforced redraws to one per change of that whole-second
            // value.
            var second = (int)left.TotalSeconds;
            if (!force && second == questsTimerSecond) return;
            questsTimerSecond = second;
            var refresh = questsTab == "weekly" ? RiftText.Get("menu.quests.sec243a2509")
                : questsTab == "season" ? RiftText.Get("menu.quests.s926fb2160e") : RiftText.Get("menu.quests.s1e2cb56bf6");
            // A screen that is not active shows the status text instead of a countdown, whatever
            // the deadline.
            if (quests.status != "active")
            {
                Find<Label>("questsTimer").text = quests.status == "ended"
                    ? RiftText.Get("battlepass.season.ended") : RiftText.Get("menu.battlepass.s4c36aadbfc");
                return;
            }
            if (left <= TimeSpan.Zero)
            {
                Find<Label>("questsTimer").text = RiftText.Get("menu.battlepass.sd7e9afb28f");
                // After the deadline the quests are reloaded only on seconds that are multiples of
                // 30 (0, -30, -60 …), and only when no load is running and the account is ready
                // and not busy. Because equal seconds return early above, unforced ticks request
                // this at most once per such second.
                if (!account.QuestsLoading && account.Ready && !account.Busy && second % 30 == 0)
                {
                    account.LoadQuests();
                }
                return;
            }
            // PhoneQuestsTimer is used when it returns text; only a null result falls back to the
            // tab's refresh prefix plus PassLeft.
            Find<Label>("questsTimer").text = PhoneQuestsTimer(left) ?? refresh + PassLeft(left);
        }

        // Quest take. The server resolves the reward; balances update through
        // account.
        private void ClaimQuest(QuestView q)
        {
            account.ClaimQuest(q, (reply, error) =>
            {
                // On failure the screen is redrawn from account state, so the row goes back to
                // whatever the account still holds.
                if (error != null)
                {
                    ShowError(error);
                    RefreshQuests();
                    return;
                }
                RefreshAccount();
                // A reply marked repeated plays no sound and shows a different notice than a fresh
                // claim; the fresh notice names the quest title and the XP from the reply.
                if (!reply.repeated)
                {
                    GameAudio.Play("ui_claim");
                }
                ShowNotice(reply.repeated ? RiftText.Get("menu.achievements.s0e6b61e787")
                    : RiftText.Get("menu.quests.sb465a5044d", RiftText.Content("quest." + q.id, "title", q.title), reply.xp));
            });
        }

        // Weekly-goal click. When ready it takes it; otherwise it switches to the
        // weekly tab and shows the rules.
        private void NormClicked()
        {
            var quests = account.Quests;
            if (quests == null) return;
            // The goal view is captured here, so the success notice uses the crystal amount as it
            // was at click time.
            var view = quests.norm;
            // Claiming needs an active period and a reached, unclaimed goal, the same test that
            // sets the is-ready class in RefreshQuests.
            if (quests.status == "active" && view.reached && !view.claimed)
            {
                account.ClaimQuestNorm((reply, error) =>
                {
                    if (error != null)
                    {
                        ShowError(error);
                        RefreshQuests();
                        return;
                    }
                    RefreshAccount();
                    if (!reply.repeated)
                    {
                        GameAudio.Play("ui_claim");
                    }
                    ShowNotice(reply.repeated ? RiftText.Get("menu.quests.s338b92bda3")
                        : PhoneAmounts(RiftText.Get("menu.quests.norm_done", view.crystals)));
                });
            }
            else
            {
                // The tab is set before RefreshQuests, so the redraw and its timer use the weekly
                // tab.
                questsTab = "weekly";
                RefreshQuests();
                ShowMessage(
                    RiftText.Get("quests.weekly_goal"),
                    RiftText.Get("menu.quests.sd321215d80"),
                    PhoneAmounts(RiftText.Get("menu.quests.norm_rules", view.required, view.total, view.crystals, view.completed,
                        view.claimed ? RiftText.Get("menu.quests.se250a9d599") : RiftText.Get("menu.quests.s96a0767933"))));
            }
        }

        // Quests entry card on the home screen.
        private void RefreshQuestsCard()
        {
            if (root == null) return;
            var card = Find<Button>("weeklyCard");
            // An account that is not ready is treated like one with no summary, and the note then
            // shows the not-ready text.
            var summary = account.Ready ? account.QuestSummary : null;
            var any = summary != null && !string.IsNullOrEmpty(summary.status);
            var on = any && summary.status == "active";
            // The card is dimmed and the note shown for every status except active; the progress
            // bars are only updated when active.
            card.EnableInClassList("quests-card-off", !on);
            var note = Find<Label>("questsCardNote");
            note.EnableInClassList("is-hidden", on);
            note.text = !account.Ready ? RiftText.Get("menu.quests.s18e529b799")
                : !any ? RiftText.Get("menu.quests.s2ab5007225")
                : summary.status == "upcoming" ? RiftText.Get("menu.quests.s5e2cbf6a9b")
                : RiftText.Get("menu.quests.se00997da1c");
            if (!on) return;
            LocalizeValue("questsCardDay", "quests.progress.daily", summary.dailyDone, summary.dailyTotal);
            LocalizeValue("questsCardWeek", "quests.progress.weekly", summary.weeklyDone, summary.weeklyTotal);
            // Each fill is a percentage with the total floored at 1; 3 of 5 daily quests gives
            // 60%, and a zero total gives 0% instead of dividing by zero.
            Find<VisualElement>("questsCardDayFill").style.width =
                Length.Percent(100f * summary.dailyDone / Math.Max(1, summary.dailyTotal));
            Find<VisualElement>("questsCardWeekFill").style.width =
                Length.Percent(100f * summary.weeklyDone / Math.Max(1, summary.weeklyTotal));
            LocalizeValue("questsCardSeason", "quests.progress.season", summary.seasonDone, summary.seasonTotal);
            Find<VisualElement>("questsCardSeasonFill").style.width =
                Length.Percent(100f * summary.seasonDone / Math.Max(1, summary.seasonTotal));
            // The badge sums the claimable counts of all three groups and hides when the sum is
            // zero or below.
            var ready = summary.dailyClaimable + summary.weeklyClaimable + summary.seasonClaimable;
            Find<VisualElement>("questsCardBadge").EnableInClassList("is-hidden", ready <= 0);
            LocalizeValue("questsCardReady", "quests.rewards.ready", ready);
        }

        // Season end screen bindings.
        private void BindSeasons()
        {
            Click("seasonEndClaim", ClaimSeasonEnd);
            // A tap on the rewards box toggles between the short and the full
            // text, but only when they differ.
            Find<VisualElement>("seasonEndAutoBox").RegisterCallback<ClickEvent>(_ =>
            {
                // Equal short and full texts mean nothing was shortened, so the tap does nothing.
                if (seasonAutoFull == seasonAutoShort) return;
                seasonAutoExpanded = !seasonAutoExpanded;
                Find<Label>("seasonEndAuto").text = seasonAutoExpanded ? seasonAutoFull : seasonAutoShort;
            });
        }

        // Shows the end screen of a finished season once per profile and season,
        // when no dialog, chest opening or lobby is in the way.
        private void TickSeasonEnd()
        {
            var season = account.Ready ? account.Season : null;
            var show = season != null ? season.show : 0;
            // The key pairs the profile id with the season number; a missing profile leaves the id
            // part empty.
            var key = account.Snapshot?.profile?.id + ":" + show;
            // Nothing is shown while a dialog is open, a chest is opening or a lobby exists; the
            // check repeats on later ticks until the way is clear.
            if (show <= 0 || key == seasonEndShown || dialog != "" || chestOpening || HasLobby) return;
            var ended = account.Progress.seasons?.LastOrDefault(s => s.number == show && !s.active);
            // The key is recorded before the lookup, so a season missing from Progress is not
            // searched again on every tick for the same key.
            seasonEndShown = key;
            if (ended == null) return;
            ShowSeasonEnd(ended);
            // The season is marked seen only after the dialog has been opened.
            account.MarkSeasonSeen(show);
        }

        private void ShowSeasonEnd(ProfileSeason s)
        {
            seasonEndNumber = s.number;
            // An empty season name gives an empty subtitle; otherwise the localized name is framed
            // by middle dots.
            var name = string.IsNullOrEmpty(s.name) ? "" : "· " + RiftText.Content("season." + s.number, "name", s.name) + " ·";
            ShowDialog("seasonEndPanel", RiftText.Get("menu.seasons.sc363ae0fc5", s.number), name);
            FillSeasonEnd(s);
        }

        // League points in the current language.
        private static string Points(int n) => RiftText.Get("menu.seasons.points", n);

        private void FillSeasonEnd(ProfileSeason s)
        {
            var document = RankedRules.Current;
            // Reaching a tier at or above the rules' arena count picks which of two texts goes
            // into the unconfirmed note below.
            var reached = s.tier >= document.arenas;
            // Arena and league points reached in the season.
            Find<Label>("seasonEndTier").text = LocalizedTier(document, s.tier) + " · " + Points(s.rating);
            var place = Find<Label>("seasonEndPlace");
            // A league place of 0 or less hides the place line; the league label, when not empty,
            // is appended after a dot.
            place.text = s.leaguePlace > 0
                ? RiftText.Get("menu.seasons.s221a66c12b", s.leaguePlace, s.leagueSize,
                    s.leagueLabel != "" ? " · " + RiftText.Error(s.leagueLabel) : "") : "";
            place.EnableInClassList("is-hidden", place.text == "");
            // Titles earned in the season are named in one line.
            var titles = (s.reward ?? new List<SeasonRewardGrant>()).Where(r => r.type == "title")
                .Select(r => "«" + ProfileTitle(r.id) + "»").ToList();
            var earned = Find<Label>("seasonEndTitles");
            // One title uses the singular line and several use the plural line, with ListAnd
            // joining the names.
            earned.text = titles.Count > 0 ? RiftText.Get(titles.Count == 1 ? "menu.seasons.title_line" : "menu.seasons.titles_line", ListAnd(titles)) : "";
            earned.EnableInClassList("is-hidden", earned.text == "");
            // The note appears only for an eligible season that is not yet confirmed; every other
            // case leaves it empty and hidden.
            var note = !s.eligible ? ""
                : !s.confirmed ? RiftText.Get("menu.seasons.s14acd7ccca", reached ? RiftText.Get("menu.seasons.sedad13150d") : RiftText.Get("menu.seasons.sca46f32e15")) : "";
            var noteLabel = Find<Label>("seasonEndNote");
            noteLabel.text = note;
            noteLabel.EnableInClassList("is-hidden", note == "");
            // Every reward other than a title gets its own cell.
            var rewardsRow = Find<VisualElement>("seasonEndRewards");
            rewardsRow.Clear();
            foreach (var grant in (s.reward ?? new List<SeasonRewardGrant>()).Where(r => r.type != "title"))
            {
                // Cells are rebuilt on each fill; the claimed flag comes from the season, so all
                // cells share one claimed state.
                rewardsRow.Add(SeasonRewardCell(grant, s.rewardClaimed));
            }
            rewardsRow.EnableInClassList("is-hidden", rewardsRow.childCount == 0);
            // Unclaimed rewards are taken with the claim button.
            var unclaimed = s.reward != null && s.reward.Count > 0 && !s.rewardClaimed;
            Find<VisualElement>("seasonEndClaimRow").EnableInClassList("is-hidden", !unclaimed);
            // The button is enabled only for unclaimed rewards and a ready, idle account; the row
            // stays visible but greys out otherwise.
            SetSeasonClaimEnabled(unclaimed && account.Ready && !account.Busy);
            Find<Label>("seasonEndRewardNote").text = !s.eligible
                ? RiftText.Get("menu.seasons.s50677e300c")
                : s.rewardClaimed ? RiftText.Get("menu.seasons.s271165471a")
                : RiftText.Get("menu.seasons.sdbf01e3e73", s.reward?.FirstOrDefault(r => r.type == "chest")?.arena ?? 1);
            // Rating carried into the next season: from the final value to the
            // start value when they differ.
            var startArena = RankedRules.LeagueThreshold(document);
            // When the start rating equals the final rating, only one value is shown and both the
            // arrow and the target are hidden.
            var moved = s.startRating != s.rating;
            Find<Label>("seasonEndRatingFrom").text = Points(moved ? s.rating : s.startRating);
            Find<Label>("seasonEndRatingTo").text = Points(s.startRating);
            Find<Label>("seasonEndRatingArrow").EnableInClassList("is-hidden", !moved);
            Find<Label>("seasonEndRatingTo").EnableInClassList("is-hidden", !moved);
            Find<Label>("seasonEndRatingNote").text = s.startRating != s.rating
                ? RiftText.Get("menu.seasons.s27a43f9d3a", startArena.ToString("N0", RiftText.Culture))
                : RiftText.Get("menu.seasons.sab7536e4a0", startArena.ToString("N0", RiftText.Culture));
            // Rewards the pass granted automatically, then the quest XP line.
            var all = new List<string>();
            var shortLines = new List<string>();
            if (s.passRewards > 0)
            {
                // Two forms: shortened to the budget, and in full.
                var items = ((s.passAuto ?? new List<SeasonRewardGrant>())
                        .Select(SeasonAutoLine)).ToList();
                var label = RiftText.Get("menu.seasons.pass_rewards", s.passRewards);
                all.Add(label + " — " + string.Join(", ", items));
                // The short form gets the shared budget minus the label length, so longer labels
                // leave less room for item names.
                shortLines.Add(label + " — " + SeasonAutoShort(items, SeasonAutoBudget - label.Length));
            }
            if (s.questXp > 0)
            {
                var quest = RiftText.Get("menu.seasons.sb498130f80", s.questXp.ToString("N0", RiftText.Culture));
                shortLines.Add(quest);
                all.Add(quest);
            }
            seasonAutoShort = string.Join("\n", shortLines);
            seasonAutoFull = string.Join("\n", all);
            // A new fill always starts collapsed, showing the short text.
            seasonAutoExpanded = false;
            var auto = Find<Label>("seasonEndAuto");
            auto.text = seasonAutoShort;
            // The full text is also the tooltip of the line.
            auto.tooltip = seasonAutoFull;
            // The box hides when there are neither pass rewards nor quest XP.
            Find<VisualElement>("seasonEndAutoBox").EnableInClassList("is-hidden", shortLines.Count == 0);
            // The next season is looked up by number + 1 in Progress; when it is absent, the line
            // stays empty.
            var next = account.Progress.seasons?.LastOrDefault(x => x.number == s.number + 1);
            Find<Label>("seasonEndNext").text = next == null ? ""
                : RiftText.Get("menu.seasons.s1b6437885d", next.number, string.IsNullOrEmpty(next.name) ? "" : " «" + RiftText.Content("season." + next.number, "name", next.name) + "»");
            // Any error left from an earlier claim attempt is cleared when the screen is filled.
            Find<Label>("seasonEndError").text = "";
        }

        // Takes items while they fit the budget, keeping room for the suffix
        // that counts the rest.
        private static string SeasonAutoShort(List<string> items, int budget)
        {
            var shown = new List<string>();
            var length = 0;
            foreach (var item in items)
            {
                // left is how many items would still follow this one; only then is room kept for
                // the count suffix.
                var left = (items.Count - shown.Count) - 1;
                // The first item is always taken even when it alone exceeds the budget. With
                // budget 20 and three 8-character items: the first gives length 8; for the second,
                // 8 + 2 + 8 + 14 = 32 > 20, so it stops and two are counted as the rest.
                if (shown.Count > 0 && length + 2 + item.Length + (left > 0 ? 14 : 0) > budget) break;
                shown.Add(item);
                // Two characters are added for the ", " separator before every item after the
                // first.
                length += (shown.Count > 1 ? 2 : 0) + item.Length;
            }
            var rest = items.Count - shown.Count;
            // An empty item list returns an empty string with no suffix.
            return string.Join(", ", shown) + (rest > 0 ? RiftText.Get("menu.seasons.sdd8dbbc0b2", rest) : "");
        }

        private void SetSeasonClaimEnabled(bool enabled)
        {
            Find<Button>("seasonEndClaim").SetEnabled(enabled);
            // The row gets a disabled class too, so its style follows the button's enabled state.
            Find<VisualElement>("seasonEndClaimRow").EnableInClassList("is-disabled", !enabled);
        }

        // Caption of one season reward.
        private static string SeasonAutoLine(SeasonRewardGrant g) => g.type == "chest" ? PassRewardName("chest", g.id, g.amount, 0, g.arena)
            : g.type == "coins" ? PassRewardName("coins", "", 0, g.amount) : PassRewardName(g.type, g.id, g.amount);

        // One reward box in the end screen: what it is, how much, with the claimed
        // state; the hover hint names the caption in full.
        private VisualElement SeasonRewardCell(SeasonRewardGrant r, bool claimed)
        {
            // Only the cell takes pointer events so its tooltip shows; every child is set to
            // Ignore, so hovering any part of the cell reaches it.
            var cell = new VisualElement { pickingMode = PickingMode.Position, tooltip = SeasonAutoLine(r) };
            cell.AddToClassList("season-reward");
            cell.EnableInClassList("is-claimed", claimed);
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("season-reward-art");
            cell.Add(icon);
            // Crystals use a vector glyph; any other type gets a texture image only when
            // PassTexture returns one, otherwise the art box stays empty.
            if (r.type == "crystals")
            {
                var mark = new MenuGlyph { symbol = MenuSymbol.Crystal };
                mark.AddToClassList("season-reward-glyph");
                icon.Add(mark);
            }
            else
            {
                // Reward art, when there is a texture for it.
                var artTexture = PassTexture(PassArt(r.type, r.id));
                if (artTexture != null)
                {
                    var image = new Image { image = artTexture, scaleMode = ScaleMode.ScaleToFit,
                        pickingMode = PickingMode.Ignore };
                    image.AddToClassList("season-reward-image");
                    icon.Add(image);
                }
            }
            // The caption goes in the value label and the noun below it, stacked in a column
            // beside the art.
            var (caption, noun) = SeasonRewardCaption(r);
            var value = new Label(caption) { pickingMode = PickingMode.Ignore };
            value.AddToClassList("season-reward-value");
            var name = new Label(noun) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("season-reward-noun");
            var column = new VisualElement { pickingMode = PickingMode.Ignore };
            column.Add(value);
            column.Add(name);
            cell.Add(column);
            return cell;
        }
    }
}
