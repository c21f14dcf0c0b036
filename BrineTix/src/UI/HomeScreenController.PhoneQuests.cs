/*
 * Adds the phone-only layout to the home screen: the achievements summary and list, claimable
 * achievement rows, restyled cosmetic option rows, and a rebuilt quests tab with a summary card
 * and a weekly-goal diamond ladder. BindPhoneQuests first nulls the phone quest fields and builds
 * them only when PhoneLayout.Active is set and the quests markup is found. The later refresh
 * helpers (PhoneQuestsNorm, PhoneQuestRow, PhoneQuestOrder, PhoneQuestsTimer) check
 * phoneQuestsSummary and do nothing, or return the input or null, while it is null.
 * BuildPhoneQuestsNorm creates the diamond container and claim elements that PhoneQuestsNorm later
 * toggles, so it has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // Profile card (phone only).
        VisualElement phoneProfile;
        /// <summary>
        /// Achievement summary parts filled by PhoneRefreshAchievements: bar fill, counts, ready
        /// badge, percent, a status line for loading or errors, and a retry button.
        /// </summary>
        VisualElement phoneAchievementsList;
        VisualElement phoneAchievementsFill;
        Label phoneAchievementsCount;
        Label phoneAchievementsReady;
        Label phoneAchievementsPercent;
        Label phoneAchievementsStatus;
        Button phoneAchievementsRetry;

        // Quests phone layout: the summary card under the tabs and the weekly goal
        // ladder. They stay null on desktop, where the wide layout is untouched.
        VisualElement phoneQuestsSummary;
        /// <summary>
        /// Holds one child per weekly-goal step. PhoneQuestsDiamondCount rebuilds it and
        /// PhoneQuestsNorm marks completed steps on it.
        /// </summary>
        VisualElement phoneQuestsDiamonds;
        VisualElement phoneQuestsNormClaim;
        Label phoneQuestsNormCrystals;
        PassDoneMark phoneQuestsNormDone;

        /// <summary>
        /// Rebuilds the achievement summary and list from account.Achievements. With no state
        /// loaded it shows only a status message and clears everything else.
        /// </summary>
        void PhoneRefreshAchievements()
        {
            AchievementState state = account.Achievements;
            VisualElement list = phoneAchievementsList;
            phoneAchievementsRetry.text = RiftText.Get("common.retry");
            // Retry stays hidden while data exists or is still loading, so it appears only when
            // loading has failed.
            phoneAchievementsRetry.EnableInClassList("is-hidden", state != null || account.AchievementsLoading);
            phoneAchievementsStatus.EnableInClassList("is-hidden", state != null);
            if (state == null)
            {
                phoneAchievementsStatus.text = account.AchievementsLoading
                    ? RiftText.Get("menu.achievements.s351fa65aef")
                    : RiftText.Error(account.AchievementsError);
                phoneAchievementsCount.text = "—";
                phoneAchievementsPercent.text = "";
                phoneAchievementsReady.AddToClassList("is-hidden");
                phoneAchievementsFill.style.width = Length.Percent(0);
                list.Clear();
                return;
            }
            // A total of zero gives a ratio of 0 instead of dividing by zero. For example, 2 of 3
            // claimed gives 0.667, so the bar is 66.7% wide and the label reads "66%" because of
            // the floor.
            float ratio = state.total > 0 ? (float)state.claimed / state.total : 0f;
            phoneAchievementsCount.text = state.claimed + " / " + state.total;
            phoneAchievementsFill.style.width = Length.Percent(ratio * 100f);
            phoneAchievementsPercent.text = Mathf.FloorToInt(ratio * 100f) + "%";
            phoneAchievementsReady.text = RiftText.Get("menu.achievements.ready_count", state.claimable);
            // The ready badge shows only when at least one achievement can be claimed.
            phoneAchievementsReady.EnableInClassList("is-hidden", state.claimable == 0);

            // The offset is read before the list is cleared, so the restore at the end gets the
            // place the reader had before the rebuild.
            ScrollView scroll = root.Q<ScrollView>("phoneAchievementsScroll");
            Vector2 offset = scroll.scrollOffset;
            list.Clear();
            // Materialized once because the list is walked twice, once for the notes and once for
            // the rows.
            List<AchievementView> inTab = AchievementList(state, phoneAchievementsCategory).ToList();
            // On any tab other than AllAchievements, notes go in the header above the list, so
            // rows are built with showNote false to avoid repeating them.
            bool notesTab = phoneAchievementsCategory != AllAchievements;
            if (notesTab)
            {
                // Outside the "all" tab, each distinct note of an unfinished goal
                // shows once at the top of the list instead of on every row.
                foreach (string line in inTab
                    .Where(v => !v.completed && !string.IsNullOrEmpty(v.note))
                    .Select(v => RiftText.Content("achievement." + v.id, "note", v.note))
                    .Distinct())
                {
                    // Note labels ignore picking so taps fall through to the scroll view.
                    Label note = new Label(line) { pickingMode = PickingMode.Ignore };
                    note.AddToClassList("achievement-tab-note");
                    list.Add(note);
                }
            }
            foreach (AchievementView view in inTab)
            {
                list.Add(PhoneAchievementRow(view, !notesTab));
            }
            // The summary refreshes on every state change; hold the reader's place
            // in one long list instead of snapping to the top.
            scroll.scrollOffset = offset;
        }

        /// <summary>
        /// Wraps the shared AchievementRow with phone styling. Only rows that are ready and not
        /// completed get the claim decoration and tap handler.
        /// </summary>
        VisualElement PhoneAchievementRow(AchievementView v, bool showNote)
        {
            VisualElement row = AchievementRow(v, showNote);
            // Fit the reward label so long text does not overlap the row.
            PhoneCjkFit(row.Q<Label>(className: "achievement-reward-text"), 13f);
            if (!v.ready || v.completed)
            {
                return row;
            }
            // A claimable row gets a warm wash, a glow and an attention mark,
            // and claims on tap.
            row.AddToClassList("phone-ach-tappable");
            // Same amber at both ends, going from fully transparent to 0.18 alpha, so the wash
            // fades in from left to right. It is inserted at index 0 so it draws behind the row's
            // content.
            RiftGradient warm = new RiftGradient
            {
                horizontal = true,
                startColor = new Color(0.85f, 0.62f, 0.22f, 0f),
                endColor = new Color(0.85f, 0.62f, 0.22f, 0.18f),
            };
            warm.AddToClassList("phone-ach-warm");
            row.Insert(0, warm);
            VisualElement glow = new VisualElement { pickingMode = PickingMode.Ignore };
            glow.AddToClassList("phone-ach-glow");
            row.Add(glow);
            // The achievement id makes the mark's name unique per row.
            AttentionMark mark = new AttentionMark { name = "achievementReadyMark_" + v.id };
            mark.AddToClassList("phone-ach-mark");
            row.Add(mark);
            // Dims the row if the account is not ready or busy at build time. The click handler
            // checks again, because that state can change before the tap.
            row.EnableInClassList("is-wait", !account.Ready || account.Busy);
            row.AddManipulator(new Clickable(() =>
            {
                if (account.Ready && !account.Busy)
                {
                    ClaimAchievementRow(v);
                }
            }));
            return row;
        }

        /// <summary>
        /// Restyles cosmetic option rows after they are built. It runs only when the phone profile
        /// card exists.
        /// </summary>
        void PhoneCosmeticOptionsBuilt(VisualElement host)
        {
            if (phoneProfile == null)
            {
                return;
            }
            host.EnableInClassList("phone-options-title", cosmeticCategory == "title");
            // The worn option is found by comparing each row's status text with this localized
            // string.
            string worn = RiftText.Get("menu.profile.s9cf249e2a8");
            foreach (VisualElement option in host.Children().ToList())
            {
                Label name = option.Q<Label>(className: "cosmetic-option-name");
                Label status = option.Q<Label>(className: "cosmetic-option-status");
                // Rows without a name, a status or any children are left in their plain layout.
                if (name == null || status == null || option.childCount == 0)
                {
                    continue;
                }
                // The swatch leads the row; name and state stack in their own column.
                option.ElementAt(0).AddToClassList("phone-option-thumb");
                VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-option-copy");
                option.Add(copy);
                // Adding the existing name label to the new column moves it out of its old place
                // in the row.
                copy.Add(name);
                VisualElement stack = new VisualElement { pickingMode = PickingMode.Ignore };
                stack.AddToClassList("phone-option-state");
                copy.Add(stack);
                if (option.ClassListContains("is-locked"))
                {
                    // Locked options show the lock icon before their status text.
                    RiftIcon lockIcon = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                    lockIcon.AddToClassList("phone-option-lock");
                    stack.Add(lockIcon);
                }
                stack.Add(status);
                if (status.text == worn)
                {
                    RiftIcon check = new RiftIcon { icon = "check", pickingMode = PickingMode.Ignore };
                    check.AddToClassList("phone-option-check");
                    option.Add(check);
                }
            }
        }

        /// <summary>
        /// Moves the quests tab into the phone arrangement: tab sheens, a summary card after the
        /// tabs, and the info bar moved after the quest panel.
        /// </summary>
        void BindPhoneQuests()
        {
            // These stay null unless the phone layout is live and the summary is
            // built; the refreshes check them.
            phoneQuestsSummary = phoneQuestsDiamonds = null;
            phoneQuestsNormCrystals = null;
            phoneQuestsNormDone = null;
            phoneQuestsNormClaim = null;
            if (!PhoneLayout.Active)
            {
                return;
            }
            VisualElement content = root.Q<VisualElement>(className: "quests-content");
            VisualElement tabs = content != null ? content.Q<VisualElement>(className: "quests-tabs") : null;
            // If a summary card already exists, no second card is inserted into the same tree.
            if (content == null || tabs == null || content.Q("phoneQuestsSummary") != null)
            {
                return;
            }
            // Marks the season tab as the last tab for styling.
            Find<Button>("questsTab_season").AddToClassList("phone-quests-tab--last");
            // Each tab gets a faint sheen behind its label.
            foreach (Button tab in tabs.Query<Button>(className: "quests-tab").ToList())
            {
                // Without horizontal set, this is a vertical fade from 0.16 alpha to transparent,
                // placed at index 0 behind the tab label.
                RiftGradient sheen = new RiftGradient
                {
                    startColor = new Color(1f, 0.9f, 0.62f, 0.16f),
                    endColor = new Color(1f, 0.9f, 0.62f, 0f),
                };
                sheen.AddToClassList("phone-quests-tab-sheen");
                tab.Insert(0, sheen);
            }
            // One card under the tabs holds the timer, the weekly goal and the pass
            // bar, split by dividers.
            phoneQuestsSummary = new VisualElement { name = "phoneQuestsSummary" };
            phoneQuestsSummary.AddToClassList("phone-quests-summary");
            // Inserted right after the tabs so the card sits under them.
            content.Insert(content.IndexOf(tabs) + 1, phoneQuestsSummary);
            VisualElement timer = content.Q<VisualElement>(className: "quests-timer");
            if (timer != null)
            {
                phoneQuestsSummary.Add(timer);
            }
            phoneQuestsSummary.Add(PhoneQuestsDivider());
            // The existing norm button is moved into the card and then rebuilt by
            // BuildPhoneQuestsNorm, which sets the diamond and claim fields.
            Button norm = Find<Button>("questsNorm");
            phoneQuestsSummary.Add(norm);
            BuildPhoneQuestsNorm(norm);
            phoneQuestsSummary.Add(PhoneQuestsDivider());
            phoneQuestsSummary.Add(Find<Button>("questsPass"));

            ScrollView scroll = Find<ScrollView>("questsScroll");
            scroll.AddToClassList("phone-scroll");
            // Hides the scroll bar; ScrollHint is attached below.
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            // The info bar moves right after the quest panel.
            VisualElement panel = content.Q<VisualElement>(className: "quests-panel");
            VisualElement info = content.Q<VisualElement>(className: "quests-info");
            if (panel != null && info != null)
            {
                info.AddToClassList("phone-quests-info");
                // Placed directly after the quest panel in content's child order.
                content.Insert(content.IndexOf(panel) + 1, info);
            }
            ScrollHint.Attach(scroll);
            PhoneFitContent(scroll);
        }

        // On phones the weekly goal shows one diamond per step, filled as steps
        // complete, with the crystal reward and the claim or done mark beside it.
        void BuildPhoneQuestsNorm(Button norm)
        {
            // Inserts three new children at indices 0, 1 and 2, ahead of the button's existing
            // children: the head row, the reward slot and the trailing claim/done area.
            norm.AddToClassList("phone-quests-norm");
            // Title and diamond ladder share the head row.
            VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("phone-quests-norm-head");
            Label title = new Label { name = "phoneQuestsNormTitle", pickingMode = PickingMode.Ignore };
            title.AddToClassList("phone-quests-norm-title");
            head.Add(title);
            phoneQuestsDiamonds = new VisualElement { name = "phoneQuestsNormDiamonds", pickingMode = PickingMode.Ignore };
            phoneQuestsDiamonds.AddToClassList("phone-quests-norm-diamonds");
            head.Add(phoneQuestsDiamonds);
            norm.Insert(0, head);
            // The crystal reward sits in its own slot beside the claim plate.
            VisualElement rewardSlot = new VisualElement { pickingMode = PickingMode.Ignore };
            rewardSlot.AddToClassList("phone-quests-norm-reward");
            VisualElement glyph = norm.Q<VisualElement>(className: "quests-norm-glyph");
            if (glyph != null)
            {
                glyph.pickingMode = PickingMode.Ignore;
                rewardSlot.Add(glyph);
            }
            // "3" is only starting text. PhoneQuestsNorm overwrites it with the formatted crystal
            // count.
            phoneQuestsNormCrystals = new Label("3") { name = "phoneQuestsNormCrystals", pickingMode = PickingMode.Ignore };
            phoneQuestsNormCrystals.AddToClassList("phone-quests-norm-crystals");
            rewardSlot.Add(phoneQuestsNormCrystals);
            norm.Insert(1, rewardSlot);
            VisualElement trail = new VisualElement { pickingMode = PickingMode.Ignore };
            trail.AddToClassList("phone-quests-norm-end");
            phoneQuestsNormClaim = PhoneQuestsClaimPlate("phoneQuestsNormClaimText");
            phoneQuestsNormClaim.name = "phoneQuestsNormClaim";
            phoneQuestsNormClaim.AddToClassList("phone-quests-norm-claim");
            // The claim plate and done mark both start hidden. PhoneQuestsNorm decides which one,
            // if either, to show.
            phoneQuestsNormClaim.AddToClassList("is-hidden");
            // An attention mark shows the reward is ready.
            AttentionMark mark = new AttentionMark();
            mark.AddToClassList("phone-quests-norm-attention");
            phoneQuestsNormClaim.Add(mark);
            trail.Add(phoneQuestsNormClaim);
            phoneQuestsNormDone = new PassDoneMark();
            phoneQuestsNormDone.AddToClassList("phone-quests-norm-done");
            phoneQuestsNormDone.AddToClassList("is-hidden");
            trail.Add(phoneQuestsNormDone);
            norm.Insert(2, trail);
            // Placeholder diamonds keep the row's height until the first refresh.
            PhoneQuestsDiamondCount(7);
            // Uses the element names set above, so those names must match these keys' targets.
            LocalizeValue("phoneQuestsNormTitle", "quests.weekly_goal");
            LocalizeValue("phoneQuestsNormClaimText", "common.claim");
        }

        /// <summary>
        /// Rebuilds the ladder only when the step count changes. For example, going from 7 to 7
        /// keeps the existing diamonds and their classes, while going from 7 to 10 clears them and
        /// adds 10 new ones.
        /// </summary>
        void PhoneQuestsDiamondCount(int count)
        {
            if (phoneQuestsDiamonds.childCount == count)
            {
                return;
            }
            phoneQuestsDiamonds.Clear();
            for (int i = 0; i < count; i++)
            {
                VisualElement diamond = new VisualElement { pickingMode = PickingMode.Ignore };
                diamond.AddToClassList("phone-quests-diamond");
                phoneQuestsDiamonds.Add(diamond);
            }
        }

        static VisualElement PhoneQuestsDivider()
        {
            VisualElement divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("phone-quests-divider");
            return divider;
        }

        /// <summary>
        /// Picking is ignored on the plate and label so taps reach the button or row underneath.
        /// Quest rows pass null for the label name, and only the norm plate gets a named label.
        /// </summary>
        static VisualElement PhoneQuestsClaimPlate(string labelName)
        {
            VisualElement plate = new VisualElement { pickingMode = PickingMode.Ignore };
            plate.AddToClassList("phone-quests-claim");
            Label label = new Label(RiftText.Get("common.claim")) { pickingMode = PickingMode.Ignore };
            if (labelName != null)
            {
                label.name = labelName;
            }
            label.AddToClassList("phone-quests-claim-label");
            plate.Add(label);
            return plate;
        }

        /// <summary>
        /// Syncs the weekly-goal ladder with the quest state. It does nothing until BindPhoneQuests
        /// has built the card.
        /// </summary>
        void PhoneQuestsNorm(QuestState s, bool active)
        {
            if (phoneQuestsSummary == null || phoneQuestsDiamonds == null)
            {
                return;
            }
            QuestNormView norm = s.norm;
            // The ladder holds at most PhoneCjkLongestJa diamonds.
            int total = Mathf.Clamp(norm.total, 1, 12);
            int completed = Mathf.Clamp(norm.completed, 0, total);
            PhoneQuestsDiamondCount(total);
            for (int i = 0; i < total; i++)
            {
                // The first `completed` diamonds are filled. With 5 of 7, indices 0–4 get is-done.
                phoneQuestsDiamonds[i].EnableInClassList("is-done", i < completed);
            }
            phoneQuestsNormCrystals.text = norm.crystals.ToString("N0", RiftText.Culture);
            // Claim shows only when the tab is active, the goal is reached and the reward is still
            // unclaimed. Done shows whenever it has been claimed, even on an inactive tab.
            phoneQuestsNormClaim.EnableInClassList("is-hidden", !active || !norm.reached || norm.claimed);
            phoneQuestsNormDone.EnableInClassList("is-hidden", !norm.claimed);
        }

        /// <summary>
        /// Decorates a quest row on phones. A ready row gets a glow and a claim plate, and a
        /// claimed row gets a done mark. The early return in the ready branch means a row never
        /// gets both.
        /// </summary>
        void PhoneQuestRow(VisualElement row, QuestView q, bool ready, Label xp, Button button)
        {
            if (phoneQuestsSummary == null)
            {
                return;
            }
            // The XP text gets a plus sign and group separators from RiftText.Culture.
            xp.text = "+" + q.xp.ToString("N0", RiftText.Culture);
            if (ready)
            {
                // A claimable row gets a horizontal glow wash and a claim plate in
                // place of the button text.
                RiftGradient glow = new RiftGradient
                {
                    horizontal = true,
                    startColor = PhoneQuestsGlowLeft,
                    endColor = PhoneQuestsGlowRight,
                };
                glow.AddToClassList("phone-quests-glow");
                // Index 0 keeps the glow behind the row's content.
                row.Insert(0, glow);
                button.text = "";
                button.Add(PhoneQuestsClaimPlate(null));
                return;
            }
            if (q.claimed)
            {
                button.text = "";
                PassDoneMark mark = new PassDoneMark();
                mark.AddToClassList("phone-quests-done");
                button.Add(mark);
            }
        }

        /// <summary>
        /// Where keeps the original order inside each group. For example, [A claimed, B, C claimed,
        /// D] becomes B, D, A, C. Off phone, the list is returned unchanged.
        /// </summary>
        IEnumerable<QuestView> PhoneQuestOrder(List<QuestView> list)
        {
            // On phones unclaimed quests come first, claimed ones after.
            return phoneQuestsSummary == null ? list
                : list.Where(q => !q.claimed).Concat(list.Where(q => q.claimed));
        }

        /// <summary>
        /// Returns null when the phone summary is not built. Otherwise it returns the phone timer
        /// text.
        /// </summary>
        string PhoneQuestsTimer(TimeSpan left)
        {
            if (phoneQuestsSummary == null)
            {
                return null;
            }
            // "1d 9h": keep the two units on one line on the narrow phone label.
            string phrase = PassLeft(left).Replace(' ', '\u00A0');
            // The season tab adds the phrase after a fixed prefix, and other tabs pass it to the
            // refresh_in format key.
            return questsTab == "season"
                ? RiftText.Get("menu.quests.s926fb2160e") + phrase
                : RiftText.Get("menu.quests.refresh_in", phrase);
        }

        // On phones, duration units go through RiftCjkText.KeepUnits.
        static string PhoneUnits(string duration)
        {
            // Off phone, the duration passes through unchanged.
            return PhoneLayout.Active ? RiftCjkText.KeepUnits(duration) : duration;
        }
    }
}
