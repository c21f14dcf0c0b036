/*
 * Builds the guardian column that sits to the right of the match result window, and measures its
 * height. GuardianColumn runs in one of two modes. When given a panel it creates the UI elements.
 * When the panel is null it only advances the y cursor, so a caller can get the column's height
 * without building anything. In the building mode it also schedules fades and bar fills on a
 * GuardianResultAnimator. The timeline clock is guardianAnimStart, which ResultSkip moves back so
 * the whole timeline plays out at once. ResultQuests and QuestRowIsTall choose which quest rows to
 * show and how tall each is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrineTix.Localization;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Returns at most three quests. It takes up to two weekly or season quests, then fills the
        /// remaining slots with daily ones, then tops up with any leftover priority quests. For
        /// example, with four weekly and no daily quests, two are picked first and the third comes
        /// from the top-up step.
        /// </summary>
        internal static QuestDeltaInfo[] ResultQuests(QuestDeltaInfo[] changed)
        {
            // Progress share used as the final tie-breaker; after 3 of target 4 gives 0.75, and a
            // target of zero counts as 0 instead of dividing.
            float Share(QuestDeltaInfo q) => q.target > 0 ? (float)q.after / q.target : 0;
            // Priority quests rank by completed first, then done, then share.
            var highlighted = changed.Where(IsPriorityQuest).OrderByDescending(q => q.completed)
                .ThenByDescending(q => q.done).ThenByDescending(Share).Take(2).ToList();
            // Daily quests fill the slots that the priority picks left free; Take gets zero when
            // two priority quests were already chosen.
            var shown = highlighted.Concat(changed.Where(q => !IsPriorityQuest(q)).OrderByDescending(q => q.completed)
                .ThenByDescending(q => q.done).Take(3 - highlighted.Count)).ToList();
            // Fewer than three rows means there were not enough daily quests, so priority quests
            // beyond the first two are reused.
            if (shown.Count < 3)
            {
                shown.AddRange(changed.Where(IsPriorityQuest).Except(shown).OrderByDescending(q => q.completed)
                    .ThenByDescending(Share).Take(3 - shown.Count));
            }
            // Completed quests are listed first, and among equals the priority quests come before
            // the daily ones.
            return shown.OrderByDescending(q => q.completed).ThenByDescending(IsPriorityQuest).ToArray();
        }
        /// <summary>Weekly and season quests are the priority ones: they run longer than the daily ones.</summary>
        static bool IsPriorityQuest(QuestDeltaInfo q)
            => q.kind == BrineTix.Core.QuestRules.Weekly || q.kind == BrineTix.Core.QuestRules.Season;

        /// <summary>
        /// A row is tall, with room for two lines, when the title would not fit its 288-wide column
        /// on one line at size 16: past about 32 characters.
        /// </summary>
        static bool QuestRowIsTall(QuestDeltaInfo q)
            => RiftText.Content("quest." + q.id, "title", q.title).Length > 32;

        /// <summary>A click on the result's empty space plays the guardian column to its end at once.</summary>
        private void ResultSkip()
        {
            // With no column built there is no timeline to skip.
            if (!guardianAnimator) return;
            // Moves the start back by the animator's full length, so the elapsed time reads as the
            // end of every step.
            guardianAnimStart = Time.unscaledTime - guardianAnimator.Length;
            guardianAnimator.Apply();
        }

        /// <summary>
        /// Picks the line shown under the guardian bar. An empty string means the xp breakdown is
        /// shown instead.
        /// </summary>
        private string GuardianReasonText(GuardianXpResult g)
        {
            switch (g.reason)
            {
                case "early_exit":
                case "few_waves":
                    // Early exits report a wave of at least 1, even when earlyExitWave is 0.
                    return RiftText.Get("battle.guardian.early_exit", Math.Max(1, g.earlyExitWave));
                case "training_level":
                    return RiftText.Get("battle.guardian.training_level");
                case "not_counted":
                    return RiftText.Get("battle.guardian.not_counted");
            }
            // For a reason not listed above, the text is empty when xp or parts exist, and
            // otherwise falls back to the not-counted message.
            return g.xp > 0 || g.parts != null && g.parts.Length != 0 ? "" : RiftText.Get("battle.guardian.not_counted");
        }

        /// <summary>
        /// Lays out the column top to bottom and returns its bottom y plus a 20 margin. Each
        /// section adds its height to y and pushes the timeline cursor t, so later sections fade in
        /// after earlier ones finish.
        /// </summary>
        private float GuardianColumn(RectTransform panel, ProgressColumn kind, MatchProgressBlock block,
            (string, string, Color)? coins, float height)
        {
            // A null panel makes this a measuring pass: every height still adds to y, but no UI
            // element or animation step is created.
            bool live = panel != null;
            // Content starts 30 to the right of the result window and is 444 wide; the plate
            // behind it starts 20 further left.
            float windowWidth = ResultWindowWidth, x = windowWidth + 30, width = 444, y = 36;
            GuardianResultAnimator anim = null;
            if (live)
            {
                // A clear box spanning the panel catches clicks on empty space and skips the
                // animation.
                var skip = HudBox("Guardian skip animation", panel, 0, 0, 1640, height,
                    Color.clear);
                // Moves the skip box to index 2, or to its current last place on a smaller panel,
                // so elements added afterwards draw over it and keep their own clicks.
                skip.SetSiblingIndex(Mathf.Min(2, panel.childCount - 1));
                skip.gameObject.AddComponent<Button>().onClick.AddListener(ResultSkip);
                var plate = HeroSurface("Guardian column plate", panel, windowWidth + 10, 26f, 490,
                    height - 52f, new Color(Gold.r, Gold.g, Gold.b, 0.5f), 10);
                plate.GetComponent<HeroCardSurface>().top = new Color(0.03f, 0.08f, 0.12f, 0.97f);
                plate.GetComponent<HeroCardSurface>().bottom = new Color(0.01f, 0.04f, 0.07f, 0.98f);
                plate.GetComponent<HeroCardSurface>().stroke = 1.5f;
                plate.GetComponent<HeroCardSurface>().raycastTarget = false;
                // Each built column adds its own animator and makes it the one ResultSkip acts on.
                anim = guardianAnimator = panel.gameObject.AddComponent<GuardianResultAnimator>();
                // A boxed enum is never reference-equal to a new box, so Equals is also checked.
                // Rebuilding for the same block or kind keeps the old start time, and the
                // animation does not restart.
                object key = (object)block ?? kind;
                if (guardianAnimKey != key && !Equals(guardianAnimKey, key))
                {
                    guardianAnimKey = key;
                    guardianAnimStart = Time.unscaledTime;
                }
                // The animator reads the start time through this delegate, which lets ResultSkip
                // shift it later.
                anim.Since = () => guardianAnimStart;
            }
            var g = block?.guardianXp;
            if (live)
            {
                ResultText(panel, RiftText.Get("battle.guardian.title"), x, y, width - 120f,
                    40f, 27, Gold, true, TextAnchor.MiddleLeft).name = "Guardian title";
                if (g != null && g.xp > 0)
                    ResultText(panel, "+" + GuardianText.Number(g.xp), x + width - 120f, y,
                        120f, 40f, 27, Gold, false, TextAnchor.MiddleRight).name = "Guardian xp gained";
            }
            y += 52f;
            // Without a guardian block there is only the pending or offline note and the coins
            // row, which starts fading in at time 0.
            if (kind != ProgressColumn.Block || g == null)
            {
                string note = kind == ProgressColumn.Pending ? RiftText.Get("battle.guardian.pending")
                    : RiftText.Get("battle.guardian.offline");
                if (live)
                {
                    var text = ResultText(panel, note, x, y, width, 64, 20, Muted, false, TextAnchor.UpperLeft);
                    text.name = "Guardian status";
                    text.horizontalOverflow = HorizontalWrapMode.Wrap;
                }
                y += 74;
                y = GuardianCoins(panel, coins, x, width, y, anim, 0);
                return y + 20f;
            }
            // Without a before snapshot, the bar starts at the final state.
            var before = g.before ?? g.after;
            var after = g.after;
            // Null and skipped level cells are dropped; each remaining cell gets a card and a
            // level-up step.
            var levels = (g.levels ?? new GuardianLevelCell[0]).Where(l => l != null && !l.skipped).ToArray();
            float fracBefore = Fraction(before.xpInLevel, before.xpToNext);
            float fracAfter = Fraction(after.xpInLevel, after.xpToNext);
            string reason = GuardianReasonText(g);
            Text levelLabel = null, xpLabel = null, shieldNumber = null;
            RawImage shield = null;
            RectTransform fill = null;
            float barWidth = width - 66f;
            if (live)
            {
                shield = CardRect("Guardian shield", panel, x - 6, y - 6, 64, 64)
                    .gameObject.AddComponent<RawImage>();
                shield.texture = GuardianText.Shield;
                shield.raycastTarget = false;
                shieldNumber = ResultText(panel, before.level.ToString(), x - 6, y - 7, 64, 64,
                    20, Cream, true, TextAnchor.MiddleCenter);
                shieldNumber.name = "Guardian shield level";
                shieldNumber.fontStyle = FontStyle.Bold;
                levelLabel = ResultText(panel, GuardianLevelText(before), x + 66f, y - 2,
                    width - 66f - 150, 32f, 22, White, false, TextAnchor.MiddleLeft);
                levelLabel.name = "Guardian level";
                xpLabel = ResultText(panel, "", x + width - 150, y - 2, 150, 32f, 19,
                    Muted, false, TextAnchor.MiddleRight);
                xpLabel.name = "Guardian level xp";
                var bar = HudBox("Guardian bar", panel, x + 66f, y + 36, barWidth, 14,
                    new Color(0.02f, 0.07f, 0.1f, 0.9f));
                bar.GetComponent<Image>().raycastTarget = false;
                fill = HudBox("Guardian bar fill", bar, 0, 0, barWidth * fracBefore, 14, Gold);
                fill.GetComponent<Image>().raycastTarget = false;
                // The label starts at the before values and is rewritten by the tweens below.
                xpLabel.text = GuardianText.Number(before.xpInLevel) + " / " + GuardianText.Number(before.xpToNext);
            }
            y += 70;
            if (live)
            {
                // The gold reason replaces the muted breakdown when GuardianReasonText returns
                // anything.
                var reasons = ResultText(panel, reason != "" ? reason : GuardianText.Parts(g.parts),
                    x, y, width, 46f, reason != "" ? 19 : 17,
                    reason != "" ? Gold : Muted, false, TextAnchor.UpperLeft);
                reasons.name = reason != "" ? "Guardian reason" : "Guardian breakdown";
                reasons.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            y += 52f;
            // The timeline begins 0.25 after the start.
            float t = 0.25f;
            if (live)
            {
                // If levels were gained, the first tween fills the bar to full and counts up to
                // the old level's cap. Otherwise it stops at the final share. For example, going
                // from 300/1000 to 700/1000 grows the bar from 0.3 to 0.7 over 0.8 while the label
                // counts 300 to 700.
                float firstTo = levels.Length > 0 ? 1 : fracAfter;
                int fromXp = before.xpInLevel, toXp = levels.Length > 0 ? before.xpToNext : after.xpInLevel;
                anim.Add(t, 0.8f, p =>
                {
                    fill.sizeDelta = new Vector2(barWidth * fracBefore + (barWidth * firstTo - barWidth * fracBefore) * p, 14);
                    xpLabel.text = GuardianText.Number(Mathf.RoundToInt(fromXp + (toXp - fromXp) * p)) + " / " + GuardianText.Number(before.xpToNext);
                });
            }
            t += 0.8f;
            if (levels.Length > 0)
            {
                // Every card uses the tallest card's height, and all of them sit at the same y, so
                // each new card fades in over the previous one.
                float cardH = levels.Max(GuardianCardHeight);
                for (int i = 0; i < levels.Length; i++)
                {
                    var gain = levels[i];
                    bool last = i == levels.Length - 1;
                    float start = t;
                    if (live)
                    {
                        var card = CardRect("Guardian level card " + gain.level + (gain.star > 0 ? "*" + gain.star : ""),
                            panel, x, y, width, cardH);
                        // Each card is hidden and ignores clicks until its start time.
                        var group = card.gameObject.AddComponent<CanvasGroup>();
                        group.alpha = 0;
                        group.blocksRaycasts = false;
                        BuildGuardianCard(card, gain, width, last);
                        var flash = HudBox("Guardian level flash", card, -10, -6, width + 20f, cardH + 12,
                            new Color(1, 0.86f, 0.5f, 0));
                        flash.GetComponent<Image>().raycastTarget = false;
                        flash.SetAsFirstSibling();
                        var glow = flash.GetComponent<Image>();
                        bool sounded = false;
                        anim.Add(start, 0, p => group.blocksRaycasts = true);
                        // The flash alpha p*(1-p)*0.95 peaks at 0.2375 when p is 0.5 and is zero
                        // at both ends. The sound plays once, as soon as p passes 0.12.
                        anim.Add(start, 0.6f, p =>
                        {
                            group.alpha = p;
                            Color j = Color.Lerp(new Color(1, 0.86f, 0.5f), Color.white, p);
                            glow.color = new Color(j.r, j.g, j.b, p * (1 - p) * 0.95f);
                            if (p > 0.12f)
                            {
                                if (!sounded) { GameAudio.Play("ui_activation"); sounded = true; }
                            }
                        });
                        // A card that is not the last one snaps the bar full 1.2 after it appears,
                        // then refills from empty over 0.35 for the next level.
                        if (!last) anim.Add(start + 1.2f, 0, p =>
                        {
                            fill.sizeDelta = new Vector2(barWidth, 14);
                            xpLabel.text = GuardianText.Number(before.xpToNext) + " / " + GuardianText.Number(before.xpToNext);
                        });
                        // The last card's refill runs from 0 to the final share over 0.6 and
                        // switches the shield number and level text to the after values.
                        float to = last ? fracAfter : 1;
                        int toXp = last ? after.xpInLevel : before.xpToNext;
                        int ofXp = last ? after.xpToNext : before.xpToNext;
                        anim.Add(start + 1.2f, last ? 0.6f : 0.35f, p =>
                        {
                            fill.sizeDelta = new Vector2(barWidth * to * p, 14);
                            xpLabel.text = GuardianText.Number(Mathf.RoundToInt(toXp * p))
                                + " / " + GuardianText.Number(ofXp);
                            if (last)
                            {
                                shieldNumber.text = after.level.ToString();
                                levelLabel.text = GuardianLevelText(after);
                            }
                        });
                    }
                    // Non-last cards take 1.55 and the last one takes 1.8. Two levels starting at
                    // 1.05 begin at 1.05 and 2.6 and leave t at 4.4.
                    t += 1.2f + (last ? 0.6f : 0.35f);
                }
                y += cardH + 10;
            }
            // Sections after the cards wait another 0.2.
            t += 0.2f;
            var pass = block.passProgress;
            // The pass row appears only while the pass is locked or active.
            if (pass != null && pass.Present && (pass.locked || pass.status == "active"))
            {
                if (live)
                {
                    var card = CardRect("Guardian pass", panel, x, y, width, pass.locked ? 34 : 62);
                    var group = card.gameObject.AddComponent<CanvasGroup>();
                    group.alpha = 0;
                    anim.Add(t, 0.3f, p => { group.alpha = p; });
                    if (pass.locked)
                    {
                        var locked = ResultText(card, RiftText.Get("battle.guardian.pass_locked", pass.added, account?.GuardianGateLevel("battlePass") ?? 5), 0, 0, width, 34f, 18, Muted, false, TextAnchor.MiddleLeft);
                        locked.horizontalOverflow = HorizontalWrapMode.Wrap;
                        locked.resizeTextForBestFit = true; locked.resizeTextMinSize = 14; locked.resizeTextMaxSize = 18;
                    }
                    else
                    {
                        // Clamping to 1 keeps the modulo below from dividing by zero.
                        int per = Math.Max(1, pass.xpPerLevel);
                        // Progress inside the current pass level; xpBefore 2350 at 1000 per level
                        // gives 350, a share of 0.35.
                        long inBefore = pass.xpBefore % per, inAfter = pass.xpAfter % per;
                        bool up = pass.levelAfter > pass.levelBefore;
                        var label = ResultText(card, RiftText.Get("battle.guardian.pass", pass.levelBefore, GuardianText.Number(inBefore), GuardianText.Number(per)), 0, 0, width - 100, 30, 19, White, false, TextAnchor.MiddleLeft);
                        label.name = "Guardian pass label";
                        label.resizeTextForBestFit = true; label.resizeTextMinSize = 13; label.resizeTextMaxSize = 19;
                        // When the limit blocked every point, the label turns into the limit
                        // notice and the gain reads +0.
                        bool limitedOnly = pass.limited && pass.added <= 0;
                        if (limitedOnly)
                        {
                            label.text = RiftText.Get("battle.guardian.pass_limit");
                            label.color = Muted;
                        }
                        ResultText(card, limitedOnly
                            ? "+0" : "+" + GuardianText.Number(pass.added) + (pass.limited ? " · " + RiftText.Get("battle.guardian.pass_limit_short") : ""), width - 100, 0, 100, 30, 19,
                            pass.limited ? Muted : Gold, false, TextAnchor.MiddleRight);
                        var bar = HudBox("Guardian pass bar", card, 0, 38, width, 10,
                            new Color(0.02f, 0.07f, 0.1f, 0.9f));
                        bar.GetComponent<Image>().raycastTarget = false;
                        var passFill = HudBox("Guardian pass fill", bar, 0, 0, width * Fraction(inBefore, per), 10,
                            new Color(0.36f, 0.82f, 0.72f));
                        passFill.GetComponent<Image>().raycastTarget = false;
                        float b = Fraction(inBefore, per), a = Fraction(inAfter, per);
                        // On a level-up the fill grows to full over 0.4, then restarts from empty
                        // at t+0.5 and grows to the new share over 0.3. Without one it grows
                        // straight to the new share.
                        anim.Add(t + 0.1f, up ? 0.4f : 0.6f, p =>
                            passFill.sizeDelta = new Vector2(width * (b + ((up ? 1 : a) - b) * p), 10));
                        if (up)
                        {
                            anim.Add(t + 0.5f, 0.3f, p =>
                            {
                                passFill.gameObject.SetActive(false);
                                passFill.gameObject.SetActive(true);
                                passFill.sizeDelta = new Vector2(width * a * p, 10);
                            });
                        }
                        else
                        {
                            // Sets the exact final width once the 0.6 tween has ended.
                            anim.Add(t + 0.7f, 0, p => passFill.sizeDelta = new Vector2(width * a, 10));
                        }
                    }
                }
                // Adds the card height (34 or 62) plus a gap of 6 or 8.
                y += pass.locked ? 40 : 70;
                t += 0.8f;
            }
            var quests = block.questsDelta;
            // Null entries are removed before any quest is ranked or counted.
            var changed = (quests?.changed ?? new QuestDeltaInfo[0]).Where(q => q != null).ToArray();
            // The section shows when some quest changed, or when completions are reported even
            // with no changed rows.
            if (quests != null && (changed.Length > 0 || quests.completed > 0))
            {
                var shown = quests.locked ? new QuestDeltaInfo[0] : ResultQuests(changed);
                bool claim = !quests.locked && shown.Any(q => q.completed);
                // Height is 46 for a tall row and 28 for a short one, plus 32 for the claim line.
                // One tall and two short rows with a claim give 134.
                float questsHeight = quests.locked ? 34f : shown.Sum(q => QuestRowIsTall(q) ? 46f : 28f) + (claim ? 32 : 0);
                if (live)
                {
                    var card = CardRect("Guardian quests", panel, x, y, width, questsHeight);
                    var group = card.gameObject.AddComponent<CanvasGroup>();
                    group.alpha = 0;
                    anim.Add(t, 0.3f, p => { group.alpha = p; });
                    if (quests.locked)
                        ResultText(card, RiftText.Get("battle.guardian.quests_locked", quests.completed, account?.GuardianGateLevel("quests") ?? 5), 0, 0, width, 34f, 18, Muted, false, TextAnchor.MiddleLeft);
                    else
                    {
                        float qy = 0;
                        foreach (var q in shown)
                        {
                            string title = RiftText.Content("quest." + q.id, "title", q.title);
                            float rowHeight = QuestRowIsTall(q) ? 46 : 28;
                            var qTitle = ResultText(card, title, 0, qy, width - 156, rowHeight,
                                16, q.done ? Gold : White, false, TextAnchor.MiddleLeft);
                            qTitle.name = "Guardian quest title";
                            qTitle.horizontalOverflow = HorizontalWrapMode.Wrap;
                            qTitle.verticalOverflow = VerticalWrapMode.Truncate;
                            qTitle.resizeTextForBestFit = true;
                            qTitle.resizeTextMinSize = 12;
                            qTitle.resizeTextMaxSize = 16;
                            ResultText(card, q.before + "/" + q.target + " → " + q.after + "/" + q.target + (q.done ? " ✓" : ""),
                                width - 150, qy, 150, rowHeight, 17, q.done ? Gold : Muted, false,
                                TextAnchor.MiddleRight);
                            // Rows are separated by 2.
                            qy += rowHeight + 2;
                        }
                        if (claim) ResultText(card, RiftText.Get("battle.guardian.quest_claim"),
                            0, qy + 6, width, 24, 16, Gold, false, TextAnchor.MiddleLeft).name = "Guardian quest claim";
                    }
                }
                y += questsHeight + 8;
                t += 0.4f;
            }
            // Coins fade in after the quests, and their row adds 40 to y.
            y = GuardianCoins(panel, coins, x, width, y, anim, t);
            if (coins != null) t += 0.3f;
            // The goal card is shown only for a reward still ahead, or an unlock one or two levels
            // away.
            var next = g.next;
            if (next != null)
            {
                var nextReward = (next.rewards ?? new GuardianRewardInfo[0]).FirstOrDefault(rw => rw != null);
                // Needs xp still left and a reward level or star to aim for.
                bool hasReward = next.rewardXpLeft > 0 && (next.rewardLevel > 0 || next.rewardStar > 0);
                // Counts as soon only when the unlock level is 1 or 2 above the new level and
                // unlocks are listed.
                bool soon = next.unlockLevel > after.level && next.unlockLevel - after.level <= 2
                    && next.unlocks != null && next.unlocks.Length > 0;
                if (hasReward || soon)
                {
                    bool hasIcon = hasReward && GuardianText.RewardTexture(nextReward) != null;
                    float iconWidth = hasIcon ? 40 : 0;
                    string reward = !hasReward ? "" : nextReward != null
                        ? RiftText.Get("battle.guardian.next_reward_item", next.rewardXpLeft, GuardianText.RewardName(nextReward))
                        : RiftText.Get("battle.guardian.next_reward", next.rewardXpLeft);
                    string unlock = soon ? RiftText.Get("battle.guardian.next_unlock",
                        GuardianText.UnlockTitle(next.unlocks), next.unlockLevel) : "";
                    float rewardHeight = reward.Length * 9 > width - iconWidth ? 50f : 32f;
                    float unlockHeight = unlock.Length * 8.5f > width ? 46f : 28f;
                    // A gap of 6 follows the reward line only when it exists.
                    float goalHeight = (hasReward ? rewardHeight + 6 : 0) + (soon ? unlockHeight : 0);
                    if (live)
                    {
                        var card = CardRect("Guardian goal", panel, x, y + 6, width, goalHeight);
                        var group = card.gameObject.AddComponent<CanvasGroup>();
                        group.alpha = 0;
                        anim.Add(t, 0.3f, p => { group.alpha = p; });
                        float gy = 0;
                        if (hasReward)
                        {
                            if (hasIcon)
                            {
                                var icon = CardRect("Guardian goal icon", card, 0, gy + (rewardHeight - 30) * 0.5f, 30, 30)
                                    .gameObject.AddComponent<RawImage>();
                                icon.texture = GuardianText.RewardTexture(nextReward);
                                icon.raycastTarget = false;
                            }
                            var targetText = ResultText(card, reward, iconWidth, gy, width - iconWidth, rewardHeight, 18, Cream, false,
                                TextAnchor.MiddleLeft);
                            targetText.name = "Guardian goal reward";
                            targetText.horizontalOverflow = HorizontalWrapMode.Wrap;
                            targetText.verticalOverflow = VerticalWrapMode.Truncate;
                            targetText.resizeTextForBestFit = true;
                            targetText.resizeTextMinSize = 12;
                            targetText.resizeTextMaxSize = 18;
                            gy += rewardHeight + 6;
                        }
                        if (soon)
                        {
                            var unlockText = ResultText(card, unlock, 0, gy, width, unlockHeight, 17, Muted, false,
                                TextAnchor.MiddleLeft);
                            unlockText.name = "Guardian goal unlock";
                            unlockText.horizontalOverflow = HorizontalWrapMode.Wrap;
                            unlockText.verticalOverflow = VerticalWrapMode.Truncate;
                            unlockText.resizeTextForBestFit = true;
                            unlockText.resizeTextMinSize = 12;
                            unlockText.resizeTextMaxSize = 17;
                        }
                    }
                    // The card is drawn 6 below y, and y advances by its height plus 12.
                    y += goalHeight + 12;
                }
            }
            // Applies the timeline once every step is registered, so the column matches the time
            // already elapsed.
            if (live) anim.Apply();
            return y + 20f;
        }

        /// <summary>
        /// Adds the coins row: the label on the left, and the value in the tuple's color in a
        /// 220-wide slot on the right.
        /// </summary>
        private float GuardianCoins(RectTransform panel, (string, string, Color)? coins,
            float x, float w, float y, GuardianResultAnimator anim, float t)
        {
            // Without coins, y stays unchanged and nothing is built.
            if (coins == null) return y;
            if (panel != null)
            {
                var card = CardRect("Guardian coins", panel, x, y, w, 32f);
                var group = card.gameObject.AddComponent<CanvasGroup>();
                // The fade is scheduled only when an animator exists; otherwise the row shows at
                // once.
                if (anim != null)
                {
                    group.alpha = 0;
                    anim.Add(t, 0.3f, p => { group.alpha = p; });
                }
                ResultText(card, coins.Value.Item1, 0, 0, w - 220, 32f, 19, Muted, false, TextAnchor.MiddleLeft);
                var value = ResultText(card, coins.Value.Item2, w - 220, 0, 220, 32f, 19,
                    coins.Value.Item3, false, TextAnchor.MiddleRight);
                value.name = "Guardian coins value";
            }
            // The 32-tall row plus a gap of 8.
            return y + 40f;
        }

        /// <summary>
        /// Height of a level card: 46 base, 58 when it has rewards, 26 for each of at most two
        /// unlock lines, 46 when a battle_pass unlock is present, plus 6. One reward with three
        /// unlock lines and no pass gives 46+58+52+6 = 162.
        /// </summary>
        private static float GuardianCardHeight(GuardianLevelCell gain)
        {
            int rewards = Math.Min(2, AccountClient.Rewards(gain).Length);
            int unlocks = Math.Min(2, GuardianText.UnlockLines(AccountClient.Unlocks(gain)).Count);
            return 46 + (rewards > 0 ? 58 : 0) + unlocks * 26 + (AccountClient.Unlocks(gain).Any(u => u.kind == "battle_pass") ? 46 : 0) + 6;
        }
    }
}
