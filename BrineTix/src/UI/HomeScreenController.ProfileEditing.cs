/*
 * Builds and drives the profile editing and quests parts of the home screen: the recent-matches
 * list, the rename dialog, the cosmetic picker and the quests page with its rows. Each dialog
 * follows one pattern: a Show method seeds controller state (request id, preview appearance,
 * selected cosmetic or quests tab) and opens the panel, then Refresh or Build methods redraw from
 * that state plus account data. Edits go to the account with a callback; an error fills the
 * dialog's error label and leaves it open, while success refreshes the profile and shows a notice.
 * Buttons that start requests stay disabled unless account.Ready is set and account.Busy is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI {
    public sealed partial class HomeScreenController : MonoBehaviour {
        void RefreshRecentMatches()
        {
            // Clears the list first, so each call rebuilds it and never adds rows on top of
            // earlier ones.
            var list = Find<VisualElement>("recentMatches");
            list.Clear();
            // Keeps every match when statisticsMode equals AllAchievements, otherwise only matches
            // of that mode, then takes the first four in stored order; with seven stored matches
            // of which three are ranked and statisticsMode "ranked", three rows are built.
            var matches = account.Progress.recentMatches.Where(m => statisticsMode == AllAchievements || m.mode == statisticsMode).Take(4).ToArray();
            // With nothing left after filtering, an emblem with id 0 and an empty-state label are
            // shown and the method returns before the row loop.
            if (matches.Length == 0)
            {
                var emblem = new ProfileEmblem { emblem = 0 };
                emblem.AddToClassList("empty-match-emblem");
                list.Add(emblem);
                var text = new Label(RiftText.Get("menu.profile."+"sdc2c4ba178"));
                text.AddToClassList("profile-empty");
                list.Add(text);
                return;
            }
            foreach (var match in matches) list.Add(RecentMatchRow(match));
        }

        // Latest matches are a genuine list, not titled tabs: the mode pill leads, the place keeps
        // its own size, and rating exists only for ranked games.
        VisualElement RecentMatchRow(ProfileMatch match)
        {
            // Row order is map image, then a copy column holding the mode line and a detail line
            // (place plus optional time), then the rating delta for ranked matches only.
            var row = new VisualElement();
            row.AddToClassList("recent-match-row");
            // One image serves every row: the screen is narrow and the map reads as atmosphere.
            var map = new Image {
                image = Resources.Load<Texture2D>("UI/Home/arena-01-home"),
                scaleMode = ScaleMode.ScaleAndCrop
            };
            map.AddToClassList("recent-match-map");
            row.Add(map);
            var copy = new VisualElement();
            copy.AddToClassList("recent-match-copy");
            // Only the exact mode string "ranked" gets the ranked label; any other mode shows the
            // casual label, and the player count is the second format argument.
            var mode = new Label(RiftText.Get("menu.profile.match_players", match.mode == "ranked" ? RiftText.Get("menu.profile."+"s4cf3875fc6") : RiftText.Get("menu.mode.casual"), match.players));
            mode.AddToClassList("recent-match-mode");
            copy.Add(mode);
            var detail = new VisualElement();
            detail.AddToClassList("recent-match-detail");
            var place = new Label(RiftText.Get("menu.profile.match_place", match.placement, match.players));
            place.AddToClassList("recent-match-place");
            detail.Add(place);
            // MatchTime returns an empty string when endedAt cannot be parsed, and then no time
            // label is added.
            var when = MatchTime(match.endedAt);
            if (when != "") {
                var label = new Label(when);
                label.AddToClassList("recent-match-time");
                detail.Add(label);
            }
            copy.Add(detail);
            row.Add(copy);
            if (match.mode == "ranked") {
                // The three format sections cover positive, negative and zero: 12 gives "+12", -8
                // gives "−8" with a typographic minus, and 0 gives "0".
                var rating = new Label(match.ratingDelta.ToString("+0;−0;0"));
                rating.AddToClassList("recent-match-rating");
                // Only a negative delta gets is-loss; a zero delta keeps the neutral style.
                rating.EnableInClassList("is-loss", match.ratingDelta < 0);
                row.Add(rating);
            }
            return row;
        }

        /// <summary>
        /// Parses with the invariant culture, treats a timestamp without an offset as UTC, converts
        /// to local time and joins the month-day pattern and short time of RiftText.Culture with a
        /// middle dot; any parse failure yields an empty string.
        /// </summary>
        static string MatchTime(string endedAt)
            => DateTime.TryParse(endedAt, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                   out var at)
               ? at.ToLocalTime().ToString("M", RiftText.Culture) + " · " + at.ToLocalTime().ToString("t", RiftText.Culture)
               : "";

        void ShowRename()
        {
            // Does nothing when the profile is read-only or PhoneSelectEditTab returns true for
            // the name tab.
            if (ProfileReadonly || PhoneSelectEditTab("name")) return;
            renameRequestId = Guid.NewGuid().ToString("N");
            // Clearing the remembered name means the first ConfirmRename with any non-empty name
            // sees a change and issues another id.
            renameRequestedName = "";
            // The subtitle depends on whether a free rename remains (FreeRenames above zero).
            ShowDialog("renamePanel", RiftText.Get("menu.profile."+"s1314ac3514"), RiftText.Get(account.FreeRenames>0?"menu.profile.rename_free_cost":"menu.profile.s7ae2da9329"));
            // SetValueWithoutNotify fills the field without firing change callbacks, which is why
            // RefreshRename is called by hand at the end.
            Find<RiftInput>("newNickname").SetValueWithoutNotify(account.Nickname);
            Find<Label>("renameError").text = "";
            RefreshRename();
        }

        void RefreshRename()
        {
            // A missing snapshot counts as zero crystals, so a paid rename stays disabled until
            // snapshot data is present.
            var crystals = account.Snapshot?.profile.crystals ?? 0;
            var name = Find<RiftInput>("newNickname").value.Trim();
            var free = account.FreeRenames > 0;
            // A free rename replaces the balance with a note; otherwise the balance shows, with an
            // extra note passed as second argument when crystals are below ten.
            Find<Label>("renameBalance").text = free ? RiftText.Get("menu.profile.rename_free_note") :
                PhoneAmounts(RiftText.Get("menu.profile.rename_balance",crystals,crystals < 10 ? RiftText.Get("menu.profile."+"se92efd11a9") : ""));
            Find<Button>("confirmRename").text = RiftText.Get(free ? "menu.profile.rename_free_confirm" : "profile.rename.confirm");
            // Enabled only when the account is ready and idle, the rename is free or at least ten
            // crystals are held, the trimmed name passes ValidNickname and differs from the
            // current nickname; with nine crystals and no free rename it stays disabled whatever
            // is typed.
            Find<Button>("confirmRename").SetEnabled(account.Ready && !account.Busy && (free || crystals >= 10) && AccountClient.ValidNickname(name) && name != account.Nickname);
        }

        void ConfirmRename()
        {
            if (ProfileReadonly) return;
            var name = Find<RiftInput>("newNickname").value.Trim();
            // Confirming the same trimmed name again reuses renameRequestId, while a changed name
            // gets a new one, so each distinct name is sent under its own id.
            if (renameRequestedName != name) {
                renameRequestedName = name;
                renameRequestId = Guid.NewGuid().ToString("N");
            }
            Find<Label>("renameError").text = "";
            // On error the message is shown and RefreshRename re-evaluates the button with the
            // dialog still open; on success the dialog closes, the profile redraws and a notice
            // appears.
            account.RenameProfile(name, renameRequestId, error => {
                if (error != null) {
                    Find<Label>("renameError").text = Err(error);
                    RefreshRename();
                    return;
                }
                CloseDialog();
                RefreshProfile();
                ShowNotice(RiftText.Get("menu.profile."+"s77df9afab4"));
            });
        }

        void ShowCosmetics(string category)
        {
            // Same early return as ShowRename, here checked against the category as the tab.
            if (ProfileReadonly || PhoneSelectEditTab(category)) return;
            cosmeticCategory = category;
            // The picker edits previewAppearance, seeded from the equipped appearance; nothing
            // reaches the account until ApplyCosmetic.
            previewAppearance = account.Progress.appearance.Copy();
            selectedCosmetic = AppearanceId(previewAppearance, category);
            // Any category other than avatar, frame or banner gets the fourth title, matching
            // AppearanceId and SetAppearanceId, which send every other category to the title
            // field.
            ShowDialog("cosmeticPanel", category == "avatar" ? RiftText.Get("shop.avatars") : category == "frame" ? RiftText.Get("menu.profile."+"s539e825250") : category == "banner" ? RiftText.Get("shop.banners") : RiftText.Get("menu.profile."+"s949fdad7cf"), RiftText.Get("menu.profile."+"s6c241e8414"));
            Find<Label>("cosmeticError").text = "";
            BuildCosmeticOptions();
            RefreshCosmeticPreview();
        }

        /// <summary>
        /// Unrecognized categories read the title field.
        /// </summary>
        static string AppearanceId(ProfileAppearance a, string category) => category == "avatar" ? a.avatar : category == "frame" ? a.frame : category == "banner" ? a.banner : a.title;

        /// <summary>
        /// Unrecognized categories write the title field, mirroring AppearanceId.
        /// </summary>
        static void SetAppearanceId(ProfileAppearance a, string category, string id)
        {
            if (category == "avatar") a.avatar = id;
            else if (category == "frame") a.frame = id;
            else if (category == "banner") a.banner = id;
            else a.title = id;
        }

        /// <summary>
        /// Rebuilds every card on each call, including after a card click, so the is-selected class
        /// moves to the newly chosen card.
        /// </summary>
        void BuildCosmeticOptions()
        {
            var list = Find<VisualElement>("cosmeticList");
            list.Clear();
            list.EnableInClassList("cosmetic-options-avatar", cosmeticCategory == "avatar");
            var template = Resources.Load<VisualTreeAsset>("UI/Toolkit/Profile/AppearancePreview");
            // Lists only cosmetics of the current category that ProfileCatalog.Visible allows,
            // unlocked ones first; OrderByDescending is stable, so catalog order is kept inside
            // each group.
            foreach (var item in ProfileCatalog.AllCosmetics.Where(c => c.category == cosmeticCategory && ProfileCatalog.Visible(c, account.Progress)).OrderByDescending(c => c.Unlocked(account.Progress))) {
                var entry = item;
                // A locked card can still be selected and previewed; RefreshCosmeticPreview then
                // keeps Apply disabled.
                var option = new Button(() => {
                    selectedCosmetic = entry.id;
                    SetAppearanceId(previewAppearance, cosmeticCategory, entry.id);
                    BuildCosmeticOptions();
                    RefreshCosmeticPreview();
                });
                option.AddToClassList("cosmetic-option");
                var unlocked = entry.Unlocked(account.Progress);
                option.EnableInClassList("is-locked", !unlocked);
                option.EnableInClassList("is-selected", entry.id == selectedCosmetic);
                // Each card wears its own candidate, so the player previews the look
                // without committing the choice before Apply.
                var candidate = account.Progress.appearance.Copy();
                // The candidate starts from the equipped appearance, not previewAppearance, so
                // each card shows only its own item over what is worn now.
                SetAppearanceId(candidate, cosmeticCategory, entry.id);
                var preview = template.Instantiate();
                FillAppearance(preview, candidate);
                option.Add(preview);
                if (!unlocked) {
                    var lock_ = new RiftIcon { icon = "lock-painted" };
                    lock_.AddToClassList("cosmetic-option-lock");
                    // The lock icon goes into the template's portrait-stack element; if the
                    // template has none, the null-conditional call skips it.
                    preview.Q<VisualElement>(null, "portrait-stack")?.Add(lock_);
                }
                var name = new Label(CosmeticName(cosmeticCategory, entry.id));
                name.AddToClassList("cosmetic-option-name");
                option.Add(name);
                // Three states: locked, unlocked and currently equipped, or unlocked but not
                // equipped.
                var status = new Label(unlocked ? AppearanceId(account.Progress.appearance, cosmeticCategory) == entry.id ? RiftText.Get("menu.profile."+"s9cf249e2a8") : RiftText.Get("menu.profile."+"s460806a5f3") : RiftText.Get("menu.profile."+"sbf70b06686"));
                status.AddToClassList("cosmetic-option-status");
                option.Add(status);
                list.Add(option);
            }
            // The phone hook receives the list only after all cards have been added.
            PhoneCosmeticOptionsBuilt(list);
        }

        void RefreshCosmeticPreview()
        {
            // Guards calls made before ShowCosmetics has created a preview appearance.
            if (previewAppearance == null) return;
            FillAppearance(Find<VisualElement>("cosmeticPreview"), previewAppearance);
            // A null choice (no catalog entry for the selection) leaves the name and requirement
            // empty and counts as locked, so Apply stays disabled.
            var choice = ProfileCatalog.Cosmetic(cosmeticCategory, selectedCosmetic);
            var unlocked = choice != null && choice.Unlocked(account.Progress);
            Find<Label>("cosmeticSelectedName").text = choice == null ? "" : CosmeticName(cosmeticCategory, selectedCosmetic);
            Find<Label>("cosmeticRequirement").text = choice == null || string.IsNullOrEmpty(choice.id) || string.IsNullOrEmpty(choice.requirement) ? "" :
                RiftText.Content("cosmetic."+choice.id, "requirement", choice.requirement);
            var apply = Find<Button>("applyCosmetic");
            var equipped = AppearanceId(account.Progress.appearance, cosmeticCategory) == selectedCosmetic;
            apply.text = !unlocked ? RiftText.Get("menu.profile."+"sbacac86c78") : equipped ? RiftText.Get("menu.profile."+"se1c3baeb47") : RiftText.Get("common.apply");
            // Apply needs an unlocked item that is not already equipped and an account that is
            // ready and idle.
            apply.SetEnabled(unlocked && !equipped && account.Ready && !account.Busy);
        }

        void ApplyCosmetic()
        {
            if (ProfileReadonly) return;
            // Success redraws the profile, cards and preview so the equipped status labels follow
            // the new look; an error only sets the error label.
            account.EquipAppearance(previewAppearance.Copy(), error => {
                if (error != null) { Find<Label>("cosmeticError").text = Err(error); return; }
                RefreshProfile();
                BuildCosmeticOptions();
                RefreshCosmeticPreview();
                ShowNotice(RiftText.Get("menu.profile."+"s9198951083"));
            });
        }

        void BindQuests()
        {
            // Tasks is a signed-in surface; a guest must not land on an account-less list.
            Click("navTasks", () => OnlineFeature(RiftText.Get("quests.title"), () => OpenQuests("daily")));
            Click("weeklyCard", () => OnlineFeature(RiftText.Get("quests.title"), () => OpenQuests(CardTab(account.QuestSummary))));
            // Switching tabs scrolls the list back to the top before redrawing; the per-iteration
            // copy keeps each click handler bound to its own tab.
            foreach (var t in QuestTabs) { var tab = t; Click("questsTab_" + tab, () => { questsTab = tab; Find<ScrollView>("questsScroll").scrollOffset = Vector2.zero; RefreshQuests(); }); }
            Click("questsNorm", NormClicked);
            // RefreshQuests runs straight after requesting a reload, so the page redraws without
            // waiting for the load callback, which is passed as null.
            Click("questsRetry", () => OnlineFeature(RiftText.Get("quests.title"), () => { account.LoadQuests(null); RefreshQuests(); }));
            Click("questsPass", () => OnlineFeature(RiftText.Get("pass.title"), OpenPass));
            // Adds quests-narrow whenever the page width falls below PassSideMinPage and removes
            // it once it is wide enough again.
            Find<VisualElement>("questsPage").RegisterCallback<GeometryChangedEvent>(evt => Find<VisualElement>("questsPage").EnableInClassList("quests-narrow", evt.newRect.width < PassSideMinPage));
        }

        /// <summary>
        /// Picks the tab with something to claim, checking daily, weekly, then season; with nothing
        /// claimable it chooses weekly once dailies are complete, so dailyDone 3 of dailyTotal 3
        /// gives "weekly". A null summary gives "daily".
        /// </summary>
        static string CardTab(QuestSummary s)
        {
            if (s == null) return "daily";
            if (s.dailyClaimable > 0) return "daily";
            if (s.weeklyClaimable > 0) return "weekly";
            if (s.seasonClaimable > 0) return "season";
            return s.dailyDone >= s.dailyTotal ? "weekly" : "daily";
        }

        void OpenQuests(string tab)
        {
            // The tab is set before ShowQuests so its first RefreshQuests draws that tab; the
            // reload request follows.
            questsTab = tab;
            ShowQuests();
            account.LoadQuests(null);
        }

        public void ShowQuests()
        {
            // Closes the dialog and hides every other page first, then switches flags, root
            // classes and nav selection; SyncArenaBackground runs last so it sees the final
            // classes.
            CloseDialog();
            HideEvent();
            HideCollection();
            HideShop();
            HidePass();
            HideAchievements();
            profileOpen = false;
            questsOpen = true;
            root.RemoveFromClassList("profile-active");
            root.AddToClassList("quests-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("questsPage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            Find<Button>("navTasks").AddToClassList("is-selected");
            RefreshQuests();
            SyncArenaBackground();
        }

        void HideQuests()
        {
            // Undoes only the quests-specific state; the arena stage and activity rail hidden by
            // ShowQuests stay hidden here.
            questsOpen = false;
            root.RemoveFromClassList("quests-active");
            Find<VisualElement>("questsPage").AddToClassList("is-hidden");
            Find<Button>("navTasks").RemoveFromClassList("is-selected");
            SyncArenaBackground();
        }

        /// <summary>
        /// Any tab other than weekly or season reads the daily list.
        /// </summary>
        List<QuestView> QuestList(QuestState s, string tab) => tab == "weekly" ? s.weekly : tab == "season" ? s.season : s.daily;

        /// <summary>
        /// XP gets group separators from RiftText.Culture, so 1500 becomes "1,500" under an English
        /// culture.
        /// </summary>
        static string QuestXpText(int xp) => PhoneAmounts(RiftText.Get("menu.quests.sc69d38ed41",xp.ToString("N0",RiftText.Culture)));

        /// <summary>
        /// The quest id w_formats overrides its icon; the other listed names are remapped and any
        /// unlisted icon name passes through unchanged.
        /// </summary>
        static string QuestIcon(QuestView q) => q.id == "w_formats" ? "friends-painted" :
            q.icon == "group" || q.icon == "rift" ? "alliance" :
            q.icon == "trophy" ? "trophy-painted" :
            q.icon == "chest" ? "chest-painted" :
            q.icon == "crystal" ? "crystal-painted" :
            q.icon;

        VisualElement QuestRow(QuestView q, bool active)
        {
            // A quest counts as ready only on an active list, when done and not yet claimed.
            var ready = active && q.done && !q.claimed;
            var row = new VisualElement { name = "questRow_" + q.id };
            row.AddToClassList("quest-row");
            row.EnableInClassList("is-ready", ready);
            row.EnableInClassList("is-claimed", q.claimed);
            // Decorative parts ignore pointer picking, leaving the claim button as the row's only
            // click target.
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("quest-icon-box");
            // An event icon, when EventQuestIcon returns one, replaces the standard icon.
            var custom = EventQuestIcon(q);
            if (custom != null) icon.Add(custom);
            else {
                var kind = new RiftIcon { icon = QuestIcon(q) };
                kind.AddToClassList("quest-icon");
                icon.Add(kind);
            }
            row.Add(icon);
            var main = new VisualElement { pickingMode = PickingMode.Ignore };
            main.AddToClassList("quest-main");
            var title = new Label(RiftText.Content("quest."+q.id, "title", q.title)) { pickingMode = PickingMode.Ignore };
            title.AddToClassList("quest-title");
            main.Add(title);
            EventQuestNote(row, main, q);
            var progressRow = new VisualElement { pickingMode = PickingMode.Ignore };
            progressRow.AddToClassList("quest-progress-row");
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("quest-bar");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("quest-bar-fill");
            // Width is shown over target as a percentage; shown 3 of target 5 gives 60%, and
            // Math.Max turns a zero target into a divisor of 1 rather than a division by zero.
            fill.style.width = Length.Percent(100f * q.shown / Math.Max(1, q.shownTarget));
            bar.Add(fill);
            progressRow.Add(bar);
            var count = new Label(q.shown + "/" + q.shownTarget) { pickingMode = PickingMode.Ignore };
            count.AddToClassList("quest-count");
            progressRow.Add(count);
            main.Add(progressRow);
            row.Add(main);
            // The pass mark sits next to the XP, so the XP does not stand as a bare number.
            var reward = new VisualElement { pickingMode = PickingMode.Ignore };
            reward.AddToClassList("quest-reward");
            var pass = new PassShield();
            pass.AddToClassList("quest-bp");
            var passIcon = new RiftIcon { icon = "pass" };
            passIcon.AddToClassList("quest-bp-icon");
            pass.Add(passIcon);
            reward.Add(pass);
            var rewardText = new Label(QuestXpText(q.xp)) { pickingMode = PickingMode.Ignore };
            rewardText.AddToClassList("quest-reward-text");
            reward.Add(rewardText);
            row.Add(reward);
            // Label precedence is claimed, then ready, then still in progress on an active list,
            // then inactive.
            var button = new Button { name = "questClaim_" + q.id, text = q.claimed ? RiftText.Get("collection.owned") : ready ? RiftText.Get("common.claim") : active ? RiftText.Get("menu.achievements."+"s590e5be43f") : RiftText.Get("menu.quests."+"s2d953dfbc5") };
            button.AddToClassList("quest-button");
            button.AddToClassList(q.claimed ? "quest-button-done" : ready ? "quest-button-claim" : "quest-button-wait");
            // Only ready quests can be claimed, and only while the account is ready and idle.
            button.SetEnabled(ready && account.Ready && !account.Busy);
            button.clicked += () => ClaimQuest(q);
            row.Add(button);
            // The phone hook receives the finished row plus its reward label and button to adjust.
            PhoneQuestRow(row, q, ready, rewardText, button);
            return row;
        }

        void QuestsDefaults()
        {
            // Fills the static quests labels with localized text; the three numbers are format
            // arguments of the bonus key.
            LocalizeValue("questsNormText", "quests.weekly.bonus", 5, 7, 3);
            LocalizeValue("questsPassHint", "quests.next_level");
        }
    }
}
