/*
 * Builds the achievements panel of the home screen, along with the arena background behind it.
 * SyncArenaBackground polls every 250 ms per root and picks art through ArenaArt and OwnArenaArt,
 * which cache texture loads. RefreshAchievements reads account.Achievements, updates the tab
 * badges and the progress header, then rebuilds the list from AchievementList ordering and
 * AchievementRow while keeping the scroll offset. A row's claim button calls ClaimAchievementRow.
 * That sends the claim through account and either shows the error or refreshes and announces the
 * newly granted rewards. RefreshAchievementBadge keeps the navigation badge and the profile
 * counters in step with the account summary.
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
        // Арены со своим артом показывают его (arena-NN-home), остальные — превью MapDef.
        static Texture2D OwnArenaArt(int index)
        {
            // The result is stored even when it is null. A later TryGetValue then succeeds with
            // null, so a missing resource is looked up only once per index.
            if (!arenaArt.TryGetValue(index, out Texture2D art))
            {
                // Index is zero-based and the file number is one-based and two digits wide; index
                // 4 gives "arena-05-home".
                art = Resources.Load<Texture2D>("UI/Home/arena-" + (index + 1).ToString("00") + "-home");
                arenaArt[index] = art;
            }
            return art;
        }

        /// <summary>
        /// Sets own to true whenever any texture was found, whether the arena's own art or the
        /// map's preview. Otherwise it returns arena 0's art, which may itself be null.
        /// </summary>
        static Texture2D ArenaArt(int index, out bool own)
        {
            Texture2D art = OwnArenaArt(index);
            MapDefAsset map = MapAssetLibrary.Get(index);
            // Unity's Object bool conversion makes !art true for both a null and a destroyed
            // texture.
            if (!art && map) art = map.menuPreview;
            own = art != null;
            return art ? art : OwnArenaArt(0);
        }

        void SyncArenaBackground()
        {
            if (root == null) return;

            // The first time a given root is seen, this registers the repeating 250 ms poll and
            // resets shownArenaArt. Without the reset, the comparison below could skip assigning a
            // background to the new root.
            if (arenaArtWatch != root)
            {
                arenaArtWatch = root;
                shownArenaArt = null;
                root.schedule.Execute(SyncArenaBackground).Every(250);
            }
            Texture2D art = null;
            bool own = false;
            // A background is chosen only when no pass, quests or achievements overlay and no
            // phone castle screen is active, and only for arenaIndex above 0.
            if (!root.ClassListContains("pass-active") && !root.ClassListContains("quests-active")
                && !root.ClassListContains("achievements-active")
                && !PhoneCollectionCastle && !PhoneShopCastle && arenaIndex > 0)
                art = ArenaArt(arenaIndex, out own);
            // Arena 0's art is the fallback from ArenaArt, so it is treated as "no background" and
            // the image is cleared instead of shown.
            if (art == OwnArenaArt(0)) art = null;
            // Skips restyling when nothing changed, since this runs on every poll tick.
            if (art == shownArenaArt) return;
            shownArenaArt = art;
            // StyleKeyword.Null removes the inline image so the stylesheet value applies again.
            Find<VisualElement>("arenaBackground").style.backgroundImage = art != null
                ? new StyleBackground(art) : new StyleBackground(StyleKeyword.Null);
        }

        /// <summary>
        /// Ready is tested first, so an entry flagged both ready and completed still sorts to the
        /// top.
        /// </summary>
        static IEnumerable<AchievementView> AchievementList(AchievementState s, string tab) => s.achievements
            .Where(v => tab == AllAchievements || v.category == tab)
            // Готовые к забору — сверху, затем невыполненные, собранные — внизу; внутри — исходный порядок.
            .Select((v, i) => (v, i)).OrderBy(x => x.v.ready ? 0 : x.v.completed ? 2 : 1).ThenBy(x => x.i).Select(x => x.v);

        /// <summary>
        /// Arena entries show raw progress, which may exceed the target. Other entries clamp it, so
        /// progress 130 with target 100 reads "100/100". N0 adds culture-specific group separators.
        /// </summary>
        static string AchievementCount(AchievementView v) => v.type == "arena"
            ? v.progress.ToString("N0", RiftText.Culture) + " / " + v.target.ToString("N0", RiftText.Culture)
            : Math.Min(v.progress, v.target).ToString("N0", RiftText.Culture) + "/" + v.target.ToString("N0", RiftText.Culture);

        /// <summary>
        /// Coins and crystals merge into one line, placed where the first of them appeared. For
        /// chest, coins, title, crystals the result is the chest text, then ListAnd of both
        /// amounts, then the title text. A blank line is reserved first and filled after the loop.
        /// </summary>
        static List<string> AchievementRewardLines(IEnumerable<AchievementRewardView> rewards)
        {
            var lines = new List<string>();
            var amounts = new List<string>();
            var amountLine = -1;
            foreach (var r in rewards)
            {
                if (r.type == "coins" || r.type == "crystals")
                {
                    if (amountLine < 0) { amountLine = lines.Count; lines.Add(""); }
                    amounts.Add(AchievementRewardText(r));
                }
                else lines.Add(AchievementRewardText(r));
            }
            if (amountLine >= 0) lines[amountLine] = ListAnd(amounts);
            return lines;
        }

        /// <summary>
        /// Outside CJK mode the name is wrapped in guillemets. In CJK mode corner brackets are used
        /// and the text goes through RiftCjkText.Glue with both flags set.
        /// </summary>
        static string BannerRewardName(string name, string suffix = "")
        {
            if (!RiftCjkText.Active) return "«" + name + "»" + suffix;
            return RiftCjkText.Glue("「" + name + "」" + suffix, true, true);
        }

        /// <summary>
        /// For title, frame, banner and music an extra localized string is appended when the reward
        /// is already owned, and an empty string otherwise. Unknown types show their raw type name.
        /// </summary>
        static string AchievementRewardText(AchievementRewardView r) => r.type switch
        {
            "coins" => "+" + PhoneAmounts(RiftText.Get("menu.amount.coins", r.amount)),
            "crystals" => "+" + PhoneAmounts(RiftText.Get("menu.amount.crystals", r.amount)),
            "fragments" => PassRewardName("fragments", r.id, r.amount),
            "chest" => LocalizedChest(ChestLoot.QualityOf(r.id)),
            "title" => RiftText.Get("menu.achievements.sdbb401e274", ProfileTitle(r.id), (r.owned ? RiftText.Get("menu.achievements.s1bd81677ff") : "")),
            "frame" => RiftText.Get("menu.achievements.s96f5b2a847", CosmeticName("frame", r.id), (r.owned ? RiftText.Get("menu.achievements.s1bd81677ff") : "")),
            "banner" => BannerRewardName(CosmeticName("banner", r.id), (r.owned ? RiftText.Get("menu.achievements.s1bd81677ff") : "")),
            "music" => RiftText.Get("menu.achievements.s1f60d41e63", MusicName(r.id), (r.owned ? RiftText.Get("menu.achievements.s1bd81677ff") : "")),
            _ => r.type,
        };

        void FillAchievementArt(VisualElement host, AchievementRewardView r)
        {
            // Clearing first means refilling the same host replaces the art rather than stacking
            // it.
            host.Clear();
            if (r.type == "frame")
            {
                var f = new Image { image = PassTexture("UI/Profile/" + r.id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                f.AddToClassList("achievement-reward-frame");
                host.Add(f);
            }
            else if (r.type == "title" || r.type == "music")
            {
                // Устроены одинаково: прямоугольной плашке придан глиф.
                var plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.AddToClassList("achievement-title-plate");
                var glyph = new RiftIcon { icon = r.type == "music" ? "music" : "category-title" };
                glyph.AddToClassList("achievement-title-plate-icon");
                plate.Add(glyph);
                host.Add(plate);
            }
            else FillPassArt(host, r.type, r.id, false);
        }

        /// <summary>
        /// Specific ids are checked before generic icon names. Icon names without a mapping pass
        /// through unchanged as the icon key.
        /// </summary>
        static string AchievementIcon(AchievementView v)
        {
            if (v.id == "guardian_path") return "pass";
            if (v.id == "ascension") return "tournament-painted";
            if (v.id == "training_high") return "medal";
            if (v.icon == "group") return "alliance";
            if (v.icon == "training") return "tutorial";
            if (v.icon == "trophy") return "trophy-painted";
            if (v.icon == "gift") return "gift-painted";
            if (v.icon == "chest") return "chest-painted";
            if (v.icon == "crystal") return "crystal-painted";
            if (v.icon == "shop") return "shop-painted";
            return v.icon;
        }

        VisualElement AchievementRow(AchievementView v, bool showNote = true)
        {
            // The id is embedded in element names so individual rows, tiers and buttons stay
            // addressable by name.
            var row = new VisualElement { name = "achievementRow_" + v.id };
            row.AddToClassList("achievement-row");
            row.EnableInClassList("is-ready", v.ready);
            row.EnableInClassList("is-completed", v.completed);

            var iconBox = new VisualElement { pickingMode = PickingMode.Ignore };
            iconBox.AddToClassList("achievement-icon-box");
            var icon = new RiftIcon { icon = AchievementIcon(v) };
            icon.AddToClassList("achievement-icon");
            iconBox.Add(icon);
            row.Add(iconBox);

            var main = new VisualElement { pickingMode = PickingMode.Ignore };
            main.AddToClassList("achievement-main");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("achievement-head");
            var title = new Label(RiftText.Content("achievement." + v.id, "title", v.title)) { pickingMode = PickingMode.Ignore };
            title.AddToClassList("achievement-title");
            head.Add(title);
            var tierSlot = new VisualElement { pickingMode = PickingMode.Ignore };
            tierSlot.AddToClassList("achievement-tier-slot");
            var tier = new Label(RiftText.Roman(v.tier)) { name = "achievementTier_" + v.id, pickingMode = PickingMode.Ignore };
            tier.AddToClassList("achievement-tier");
            tier.AddToClassList("quality-" + v.quality);
            tierSlot.Add(tier);
            head.Add(tierSlot);
            main.Add(head);

            var description = new Label(RiftText.Content("achievement." + v.id, "tier." + v.tier + ".description", v.description)) { pickingMode = PickingMode.Ignore };
            description.AddToClassList("achievement-description");
            main.Add(description);

            var progressRow = new VisualElement { pickingMode = PickingMode.Ignore };
            progressRow.AddToClassList("achievement-progress-row");
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("achievement-bar");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("achievement-bar-fill");
            // The divisor is at least 1, so a zero target cannot divide by zero. Progress 3 of 4
            // gives 75%, and overshoot is clamped to 100%.
            fill.style.width = Length.Percent(Mathf.Clamp01(v.progress / (float)Math.Max(1, v.target)) * 100f);
            bar.Add(fill);
            progressRow.Add(bar);
            var count = new Label(AchievementCount(v)) { pickingMode = PickingMode.Ignore };
            count.AddToClassList("achievement-row-count");
            progressRow.Add(count);
            main.Add(progressRow);

            // RefreshAchievements passes showNote false on category tabs, where notes appear once
            // above the list instead of on every row.
            if (showNote && !string.IsNullOrEmpty(v.note) && !v.completed)
            {
                row.AddToClassList("has-note");
                var dest = new Label(RiftText.Content("achievement." + v.id, "note", v.note)) { pickingMode = PickingMode.Ignore };
                dest.AddToClassList("achievement-note");
                main.Add(dest);
            }

            row.Add(main);

            var reward = new VisualElement { pickingMode = PickingMode.Ignore };
            reward.AddToClassList("achievement-reward");
            if (v.rewards.Count > 0)
            {
                var art = new VisualElement { pickingMode = PickingMode.Ignore };
                art.AddToClassList("achievement-reward-art");
                // Only the first reward gets artwork; the text below still covers all of them.
                FillAchievementArt(art, v.rewards[0]);
                reward.Add(art);
            }
            var lines = AchievementRewardLines(v.rewards);
            var rewardLabel = new Label(string.Join("\n", lines)) { pickingMode = PickingMode.Ignore };
            rewardLabel.AddToClassList("achievement-reward-text");
            // Estimates wrapped lines as each line's em width divided by 15.5, rounded up, at
            // least 1. Lines of 10 and 20 em give 1 + 2 = 3, which marks the text as long.
            rewardLabel.EnableInClassList("achievement-reward-text-long", lines.Sum(l => Mathf.Max(1, Mathf.CeilToInt(TextEm(l) / 15.50f))) >= 3);
            reward.Add(rewardLabel);
            // The tooltip lists every reward separately, without the currency merge used for the
            // label.
            reward.tooltip = string.Join(", ", v.rewards.Select(AchievementRewardText));
            row.Add(reward);

            var claim = new Button { name = "achievementClaim_" + v.id };
            claim.AddToClassList("achievement-button");
            if (v.completed)
            {
                claim.AddToClassList("achievement-button-done");
                var mark = new RiftIcon { icon = "check" };
                mark.AddToClassList("achievement-button-check");
                claim.Add(mark);
                var done = new Label(RiftText.Get("collection.owned")) { pickingMode = PickingMode.Ignore };
                done.AddToClassList("achievement-button-label");
                claim.Add(done);
                // Completed rows get a disabled button carrying a check mark instead of a claim
                // action.
                claim.SetEnabled(false);
            }
            else
            {
                // A multi-tier claim text is used only when more than one tier is ready; a single
                // ready tier uses the generic claim text.
                claim.text = v.ready ? (v.readyTiers > 1 ? RiftText.Get("menu.achievements.s12ddacabb0", v.readyTiers) : RiftText.Get("common.claim")) : RiftText.Get("menu.achievements.s590e5be43f");
                claim.AddToClassList(v.ready ? "achievement-button-claim" : "achievement-button-wait");
                // The enabled state is computed once at build time. It changes only when
                // RefreshAchievements rebuilds the rows.
                claim.SetEnabled(v.ready && account.Ready && !account.Busy);
                // The handler captures the view object this row was built from.
                claim.clicked += () => ClaimAchievementRow(v);
            }
            row.Add(claim);
            return row;
        }

        void RefreshAchievements()
        {
            // The navigation badge is refreshed even when the panel is closed.
            RefreshAchievementBadge();
            if (!achievementsOpen || root == null) return;
            foreach (string tab in AchievementTabs)
                Find<Button>("achievementsTab_" + tab).EnableInClassList("is-selected", tab == achievementsTab);
            AchievementState s = account.Achievements;
            var status = Find<Label>("achievementsStatus");
            var list = Find<VisualElement>("achievementsList");
            // Retry is shown only when there is no data and no load is in progress, that is, after
            // a failed load.
            Find<Button>("achievementsRetry").EnableInClassList("is-hidden", s != null || account.AchievementsLoading);
            if (s == null)
            {
                status.RemoveFromClassList("is-hidden");
                status.text = account.AchievementsLoading ? RiftText.Get("menu.achievements.s351fa65aef") : RiftText.Error(account.AchievementsError);
                list.Clear();
                return;
            }
            status.AddToClassList("is-hidden");
            foreach (string tab in AchievementTabs)
            {
                // Tab badges sum readyTiers, so one achievement with three ready tiers adds 3.
                int count = s.achievements.Where(v => tab == AllAchievements || v.category == tab).Sum(v => v.readyTiers);
                var badge = Find<Label>("achievementsTabBadge_" + tab);
                badge.EnableInClassList("is-hidden", count == 0);
                badge.text = count.ToString();
            }
            Find<Label>("achievementsProgressCount").text = s.claimed + " / " + s.total;
            // A zero total yields 0 instead of dividing by zero.
            float progressRatio = s.total > 0 ? s.claimed / (float)s.total : 0f;
            Find<VisualElement>("achievementsProgressFill").style.width = Length.Percent(progressRatio * 100f);
            // Floored, so 2 of 3 shows 66%.
            int percent = Mathf.FloorToInt(progressRatio * 100f);
            Find<Label>("achievementsProgressPercent").text = percent + "%";
            var ready = Find<Label>("achievementsProgressReady");
            ready.EnableInClassList("is-hidden", s.claimable == 0);
            ready.text = RiftText.Get("menu.achievements.ready_count", s.claimable);
            // The offset is saved before the list is cleared and restored at the end, so a rebuild
            // does not jump back to the top.
            Vector2 scroll = Find<ScrollView>("achievementsScroll").scrollOffset;
            list.Clear();
            var visible = AchievementList(s, achievementsTab).ToList();
            bool tabRail = achievementsTab != AllAchievements;
            if (tabRail)
            {
                // Each distinct localized note of an unfinished entry is shown once as a header
                // line.
                foreach (var note in visible.Where(v => !v.completed && !string.IsNullOrEmpty(v.note))
                    .Select(v => RiftText.Content("achievement." + v.id, "note", v.note)).Distinct())
                {
                    var hint = new Label(note) { pickingMode = PickingMode.Ignore };
                    hint.AddToClassList("achievement-tab-note");
                    list.Add(hint);
                }
            }
            foreach (var v in visible)
            {
                var row = AchievementRow(v, showNote: !tabRail);
                // On phone layout, reward text is fitted at size 13 after the row is built.
                if (PhoneLayout.Active) PhoneCjkFit(row.Q<Label>(className: "achievement-reward-text"), 13f);
                list.Add(row);
            }
            Find<ScrollView>("achievementsScroll").scrollOffset = scroll;
        }

        void RefreshAchievementBadge()
        {
            if (root == null) return;
            // The badge counts only while the account is ready. The profile counters below read
            // the summary without that check.
            AchievementSummary summary = account.Ready ? account.AchievementSummary : null;
            int ready = summary != null ? summary.claimable : 0;
            var badge = Find<Label>("navAchievementsBadge");
            badge.EnableInClassList("is-hidden", ready <= 0);
            badge.text = ready.ToString();
            AchievementSummary self = account.AchievementSummary;
            // Profile counters are written only for the player's own open profile, never a
            // read-only one.
            if (profileOpen && self != null && !ProfileReadonly)
            {
                Find<Label>("achievementCount").text = self.claimed + " / " + self.total;
                var bar = Find<ProgressBar>("achievementProgress");
                // highValue is at least 1, so a zero total leaves a valid bar range.
                bar.highValue = Math.Max(1, self.total);
                bar.value = self.claimed;
            }
        }

        void PhoneNoticeFit()
        {
            if (!PhoneLayout.Active) return;
            var label = Find<Label>("homeNotice");
            if (label == null) return;
            // The immediate fit runs only on the first call, guarded by phoneNoticeWatched. Every
            // call then queues a deferred fit now and another after 150 ms.
            if (!phoneNoticeWatched) { phoneNoticeWatched = true; PhoneCjkFit(label, 13); }
            PhoneCjkFitLater(label, 13);
            label.schedule.Execute(() => PhoneCjkFitLater(label, 13)).StartingIn(150);
        }

        void ClaimAchievementRow(AchievementView v) => account.ClaimAchievement(v, (reply, error) => 
        {
            // On failure the list is rebuilt so that button states are re-evaluated from current
            // account data.
            if (error != null) { ShowError(error); RefreshAchievements(); return; }
            // The account is refreshed before any notice is shown, including for a repeated claim.
            RefreshAccount();
            if (reply.repeated) { ShowNotice(RiftText.Get("menu.achievements.s0e6b61e787")); return; }
            // Only rewards the player did not already own are named. Each is wrapped in a
            // temporary view so it can reuse AchievementRewardText.
            var names = reply.granted.Where(g => !g.owned).Select(g => AchievementRewardText(new AchievementRewardView { type = g.type, id = g.id, amount = g.amount })).ToList();
            // The notice reads the quoted title, a dash, then the reward names or a fallback
            // string when none are new, ending with a full stop.
            ShowNotice("«" + RiftText.Content("achievement." + v.id, "title", v.title) + "» — " + (names.Count > 0 ? string.Join(", ", names) : RiftText.Get("menu.achievements.s07f5bdcf67")) + ".");
            PhoneNoticeFit();
        });
    }
}
