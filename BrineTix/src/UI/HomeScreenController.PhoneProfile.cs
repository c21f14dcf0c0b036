/*
 * Rebuilds the desktop profile page as a phone layout by moving its existing elements into a card
 * and a set of tabbed panes. BindPhoneProfile first clears every phone field and collection. It
 * stops early when the phone layout is inactive or the layout already exists. Otherwise it builds
 * the card, a view tab row and an edit tab row through PhoneTabRow, and panes through PhonePane.
 * Tab buttons are stored in phoneTabs under "kind:tab" keys and panes in phonePanes under their
 * key, so selection code elsewhere can look them up by string. Geometry callbacks and scheduled
 * timers then keep sizes, fitted text and the achievement glow updated while the layout is shown.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Localization;

namespace BrineTix.UI {
public sealed partial class HomeScreenController : MonoBehaviour
{
    /// <summary>
    /// Builds the phone profile layout: the desktop profile's parts are moved into a card,
    /// two tab rows and a set of panes for viewing and editing the profile.
    /// </summary>
    private void BindPhoneProfile()
    {
        // The references are cleared before the layout check, so when the phone layout is inactive
        // or the content is missing, other code sees nulls and empty collections rather than
        // elements from an earlier bind.
        phoneProfile = phoneViewTabs = phoneEditTabsRow = phoneCardUid = phoneOverviewStats = phoneOverviewMatches = phoneOverviewHeading = phoneMatchesList = phoneSeasonsHost = phoneAchievementsList = null;
        phoneCardHeading = phoneEditLabel = phoneAchievementsCount = phoneAchievementsReady = phoneAchievementsPercent = phoneAchievementsStatus = null;
        phoneProfileEditButton = phoneAchievementsRetry = phoneEmotesEdit = null;
        phoneAchievementsFill = null;
        achievementsTabMark = null;
        phoneTabs.Clear();
        phonePanes.Clear();
        phoneFilters.Clear();
        phoneProfileEdit = false;
        // Off the phone layout the method ends after the reset and leaves the desktop profile as
        // it was.
        if (!PhoneLayout.Active)
        {
            return;
        }
        var profilePage = root.Q<VisualElement>("profilePage");
        var original = profilePage?.Q<VisualElement>(className: "profile-content");
        // An existing phoneProfile child stops the build, so a second call neither nests another
        // layout nor moves the reused elements again.
        if (original == null || original.Q("phoneProfile") != null)
        {
            return;
        }
        phoneProfile = new VisualElement { name = "phoneProfile" };
        phoneProfile.AddToClassList("phone-profile");
        original.Add(phoneProfile);

        // The profile gets its own fade and solid backdrop, placed just before the home safe area.
        var homeSafeArea = root.Q<VisualElement>("homeSafeArea");
        // The name check keeps a repeated bind from inserting a second fade.
        if (homeSafeArea != null && root.Q("phoneProfileFade") == null)
        {
            var homeParent = homeSafeArea.parent;
            // Both inserts use the safe area's old index: with the safe area at 3, the fade goes
            // to 3 and pushes it to 4, then the backdrop goes to 4 and pushes it to 5. This leaves
            // the fade, then the backdrop, directly before the safe area.
            int right = homeParent.IndexOf(homeSafeArea);
            // Both colors share the same RGB and differ only in alpha, 0 to 1, so the gradient
            // runs from transparent to opaque in one hue.
            var fade = new RiftGradient
            {
                name = "phoneProfileFade",
                startColor = new Color(0.0156862754f, 0.0784313753f, 0.13333334f, 0f),
                endColor = new Color(0.0156862754f, 0.0784313753f, 0.13333334f, 1f)
            };
            fade.AddToClassList("phone-profile-fade");
            homeParent.Insert(right, fade);
            var backdrop = new VisualElement { name = "phoneProfileSolid", pickingMode = PickingMode.Ignore };
            backdrop.AddToClassList("phone-profile-solid");
            homeParent.Insert(right + 1, backdrop);
        }

        var card = new VisualElement { name = "phoneProfileCard" };
        card.AddToClassList("phone-profile-card");
        phoneProfile.Add(card);
        // The narrow modifier follows the card's laid-out width: a 260 px card gets it and a 300
        // px card loses it.
        card.RegisterCallback<GeometryChangedEvent>(evt => card.EnableInClassList("phone-profile-card--narrow", evt.newRect.width < 270f));
        var depth = new RiftGradient { startColor = new Color(0.05f, 0.14f, 0.2f, 0.96f), endColor = new Color(0.01f, 0.04f, 0.07f, 0.97f) };
        depth.AddToClassList("panel-depth");
        card.Add(depth);
        card.Add(new ProfileTrim { gold = true });
        phoneCardHeading = new Label { name = "phoneCardHeading", pickingMode = PickingMode.Ignore };
        phoneCardHeading.AddToClassList("phone-card-heading");
        card.Add(phoneCardHeading);

        // Adding an element that already has a parent moves it in UI Toolkit, so these previews
        // and labels leave the desktop layout rather than being copied.
        var identity = Find<VisualElement>("profileIdentityPreview");
        identity.AddToClassList("phone-card-portrait");
        card.Add(identity);

        var cosmetic = Find<VisualElement>("cosmeticPreview");
        cosmetic.AddToClassList("phone-card-portrait");
        card.Add(cosmetic);

        card.Add(Find<Label>("playerDisplayName"));
        card.Add(Find<Label>("playerTitle"));
        // The portrait stack follows the preview's height, up to 150.
        identity.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            var plate = identity.Q<VisualElement>(className: "portrait-stack");
            // NaN or sub-10 heights are skipped so a not-yet-laid-out preview does not shrink the
            // portrait to nothing.
            if (plate == null || float.IsNaN(evt.newRect.height) || evt.newRect.height < 10f) return;
            // The side is the floored height capped at 150: a height of 120.7 gives 120, and 172.6
            // gives 150.
            float box = Mathf.Min(150f, Mathf.Floor(evt.newRect.height));
            // The style is written only when the resolved size is off by more than half a pixel,
            // so a size that already matches does not set off another layout pass and callback.
            if (Mathf.Abs(plate.resolvedStyle.width - box) > 0.5f || Mathf.Abs(plate.resolvedStyle.height - box) > 0.5f)
            {
                plate.style.width = box;
                plate.style.height = box;
            }
        });
        // The title lines fit their text every 200 ms while they are on a panel and shown.
        foreach (var title in new[] { Find<Label>("playerTitle"), cosmetic.Q<Label>(null, "preview-title") })
        {
            var t = title;
            // The cosmetic preview may have no preview-title label, and a null entry is skipped
            // rather than scheduled.
            if (t == null) continue;
            t.schedule.Execute(() =>
            {
                // The timer keeps running while detached or hidden and only fitting is skipped, so
                // the text refits as soon as the label is shown again.
                if (t.panel != null && t.resolvedStyle.display != DisplayStyle.None)
                    PhoneFitText(t, 18f, 15f);
            }).Every(200);
        }
        // Two gold rules bracket the rank.
        card.Add(PhoneGoldRule("phone-card-rule"));

        var rank = profilePage.Q<VisualElement>(null, "identity-rank");
        // With no rank element, the two gold rules end up next to each other.
        if (rank != null)
        {
            card.Add(rank);
        }
        card.Add(PhoneGoldRule("phone-card-rule"));

        var phoneFoldSpacer = new VisualElement { pickingMode = PickingMode.Ignore };
        phoneFoldSpacer.AddToClassList("phone-card-grow");
        card.Add(phoneFoldSpacer);

        phoneProfileEditButton = new Button { name = "phoneProfileEdit" };
        phoneProfileEditButton.AddToClassList("phone-profile-edit");
        // The card's edit button goes straight into edit mode on the "avatar" tab.
        phoneProfileEditButton.clicked += () => PhoneSelectEditTab("avatar");
        var plate = new ProfilePlate();
        plate.AddToClassList("phone-profile-edit-plate");
        phoneProfileEditButton.Add(plate);
        var editIcon = new RiftIcon { icon = "edit", pickingMode = PickingMode.Ignore };
        editIcon.AddToClassList("phone-profile-edit-icon");
        phoneProfileEditButton.Add(editIcon);
        phoneEditLabel = new Label { pickingMode = PickingMode.Ignore };
        phoneEditLabel.AddToClassList("phone-profile-edit-label");
        phoneProfileEditButton.Add(phoneEditLabel);
        card.Add(phoneProfileEditButton);

        phoneCardUid = new VisualElement { name = "phoneCardUid" };
        phoneCardUid.AddToClassList("phone-card-uid");
        phoneCardUid.Add(Find<VisualElement>("profileUidRow"));
        card.Add(phoneCardUid);
        phoneCardUid.AddManipulator(new Clickable(() =>
        {
            // An empty UID copies nothing and shows no notice; otherwise the UID goes to the
            // system clipboard and a notice confirms it.
            if (ProfileUid == "") return;
            GUIUtility.systemCopyBuffer = ProfileUid;
            ShowNotice(RiftText.Get("menu.friends.s52cc0fd767"));
        }));

        card.Add(Find<Button>("profileBackToFriends"));

        var main = new VisualElement { name = "phoneProfileMain" };
        main.AddToClassList("phone-profile-main");
        phoneProfile.Add(main);
        // View tab buttons are registered as "view:<tab>", which is the key the attention-mark
        // lookup below depends on.
        phoneViewTabs = PhoneTabRow(main, "phoneProfileTabs", "view", PhoneProfileTabs, PhoneSelectProfileTab);
        // The attention mark needs the achievements tab's measured corner, so it rides the
        // tab's geometry rather than the row's.
        if (phoneTabs.TryGetValue("view:achievements", out var achievementsTab))
        {
            // The mark starts hidden; showing it is left to code that toggles is-hidden.
            achievementsTabMark = new AttentionMark { name = "phoneAchievementsTabMark" };
            achievementsTabMark.AddToClassList("phone-tab-mark");
            achievementsTabMark.AddToClassList("is-hidden");
            // The mark is added to the row, so the tab's rect, which is in the row's space, can
            // place it directly.
            phoneViewTabs.Add(achievementsTabMark);
            var mark = achievementsTabMark;
            achievementsTab.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // The mark sits 32 px in from the tab's right edge and 4 px below its top: a tab
                // spanning to x 300 from y 10 puts the mark at left 268, top 14.
                mark.style.left = e.newRect.xMax - 32f;
                mark.style.top = e.newRect.yMin + 4f;
            });
        }
        // Edit tabs are keyed "edit:<tab>", so they never collide with view tabs of the same name.
        phoneEditTabsRow = PhoneTabRow(main, "phoneEditTabs", "edit", PhoneEditTabs, t => PhoneSelectEditTab(t));

        var body = new VisualElement { name = "phoneProfileBody" };
        body.AddToClassList("phone-profile-body");
        main.Add(body);
        // Every pane starts hidden and is reachable through phonePanes by its key.
        var overview = PhonePane(body, "overview");
        phoneOverviewStats = new VisualElement { name = "phoneOverviewStats" };
        phoneOverviewStats.AddToClassList("phone-stat-row");
        overview.Add(phoneOverviewStats);
        phoneOverviewHeading = PhoneHeading(overview, "phoneOverviewHeading");
        phoneOverviewMatches = new VisualElement { name = "phoneOverviewMatches" };
        phoneOverviewMatches.AddToClassList("phone-match-list");
        phoneOverviewMatches.AddToClassList("phone-match-list--short");
        overview.Add(phoneOverviewMatches);
        var overviewAchievements = Find<Button>("profileAchievements");
        overviewAchievements.AddToClassList("phone-friend-achievements");
        overview.Add(overviewAchievements);

        var statistics = PhonePane(body, "statistics");
        var statsFilters = PhoneFilterRow(statistics);
        statsFilters.AddToClassList("phone-filter-row--end");
        statsFilters.Add(Find<Button>("statisticsMode"));
        var statsScroll = PhoneScroll("phoneStatisticsScroll", "phone-profile-scroll");
        statistics.Add(statsScroll);
        var cards = Find<VisualElement>("statisticsCards");
        statsScroll.Add(cards);
        // The statistics cards switch to the four-column class once their width reaches 760 px.
        cards.RegisterCallback<GeometryChangedEvent>(evt => cards.EnableInClassList("phone-stats--4", evt.newRect.width >= 760f));
        ScrollHint.Attach(statsScroll);
        PhoneFitContent(statsScroll);
        // The excluded note is instruction rather than content, so it sits outside the scroll area.
        var note = profilePage.Q<Label>("loc_profilescreen_profile_statistics_excluded");
        if (note != null)
        {
            note.AddToClassList("phone-profile-footnote");
            statistics.Add(note);
        }
        statistics.Add(Find<VisualElement>("statisticsChoices"));

        var matches = PhonePane(body, "matches");
        var matchesFilters = PhoneFilterRow(matches);
        // Each filter change stores the new value, scrolls the match list back to the top and
        // calls RefreshProfile, so the list is rebuilt from the start. AllAchievements is used as
        // the first mode option.
        PhoneFilter(matches, matchesFilters, "phoneMatchesMode", () => PhoneModeText(phoneMatchesMode), new[] { AllAchievements, "casual", "ranked" }, PhoneModeText, value =>
        {
            phoneMatchesMode = value;
            PhoneScrollTop("phoneMatchesScroll");
            RefreshProfile();
        });
        PhoneFilter(matches, matchesFilters, "phoneMatchesFormat", () => PhoneFormatText(phoneMatchesPlayers.ToString()), new[] { "0", "2", "4", "8" }, PhoneFormatText, value =>
        {
            // The options are the fixed strings "0", "2", "4" and "8", so int.Parse always
            // receives digits; the current value is turned back into text with ToString for the
            // label.
            phoneMatchesPlayers = int.Parse(value);
            PhoneScrollTop("phoneMatchesScroll");
            RefreshProfile();
        });
        var matchesScroll = PhoneScroll("phoneMatchesScroll", "phone-profile-scroll");
        // The scroll is inserted directly after the filter row, whatever the two PhoneFilter calls
        // appended to the pane.
        matches.Insert(matches.IndexOf(matchesFilters) + 1, matchesScroll);
        phoneMatchesList = new VisualElement { name = "phoneMatchesList" };
        phoneMatchesList.AddToClassList("phone-match-list");
        matchesScroll.Add(phoneMatchesList);
        ScrollHint.Attach(matchesScroll);
        PhoneFitContent(matchesScroll);

        var seasons = PhonePane(body, "seasons");
        var seasonsScroll = PhoneScroll("phoneSeasonsScroll", "phone-profile-scroll");
        seasons.Add(seasonsScroll);
        phoneSeasonsHost = new VisualElement { name = "phoneSeasons" };
        seasonsScroll.Add(phoneSeasonsHost);
        ScrollHint.Attach(seasonsScroll);
        PhoneFitContent(seasonsScroll);

        var achievements = PhonePane(body, "achievements");
        var summary = new VisualElement { name = "phoneAchievementsSummary" };
        summary.AddToClassList("phone-ach-summary");
        achievements.Add(summary);
        var cup = new RiftIcon { icon = "trophy-painted", pickingMode = PickingMode.Ignore };
        cup.AddToClassList("phone-ach-cup");
        summary.Add(cup);
        phoneAchievementsCount = new Label { name = "phoneAchievementsCount", pickingMode = PickingMode.Ignore };
        phoneAchievementsCount.AddToClassList("phone-ach-count");
        summary.Add(phoneAchievementsCount);
        var bar = new VisualElement { pickingMode = PickingMode.Ignore };
        bar.AddToClassList("phone-ach-bar");
        phoneAchievementsFill = new VisualElement { pickingMode = PickingMode.Ignore };
        phoneAchievementsFill.AddToClassList("phone-ach-fill");
        bar.Add(phoneAchievementsFill);
        summary.Add(bar);
        phoneAchievementsPercent = new Label { pickingMode = PickingMode.Ignore };
        phoneAchievementsPercent.AddToClassList("phone-ach-percent");
        summary.Add(phoneAchievementsPercent);
        phoneAchievementsReady = new Label { pickingMode = PickingMode.Ignore };
        phoneAchievementsReady.AddToClassList("phone-ach-ready");
        summary.Add(phoneAchievementsReady);

        var dividerTop = new VisualElement { pickingMode = PickingMode.Ignore };
        dividerTop.AddToClassList("phone-ach-divider");
        summary.Add(dividerTop);

        // The category filter is hosted in the summary block, after the divider.
        PhoneFilter(achievements, summary, "phoneAchievementsCategory", () => PhoneCategoryText(phoneAchievementsCategory), AchievementTabs, PhoneCategoryText, value =>
        {
            phoneAchievementsCategory = value;
            PhoneScrollTop("phoneAchievementsScroll");
            RefreshProfile();
        });
        phoneAchievementsStatus = new Label { name = "phoneAchievementsStatus" };
        phoneAchievementsStatus.AddToClassList("phone-ach-status");
        achievements.Add(phoneAchievementsStatus);
        phoneAchievementsRetry = new StandardButton { name = "phoneAchievementsRetry" };
        phoneAchievementsRetry.AddToClassList("phone-ach-retry");
        // The retry runs through OnlineFeature under the achievements title; its action reloads
        // achievements from the account and then refreshes the profile.
        phoneAchievementsRetry.clicked += () => OnlineFeature(RiftText.Get("achievements.title"), () =>
        {
            account.LoadAchievements();
            RefreshProfile();
        });
        achievements.Add(phoneAchievementsRetry);
        var achievementsScroll = PhoneScroll("phoneAchievementsScroll", "phone-profile-scroll");
        achievements.Add(achievementsScroll);
        phoneAchievementsList = new VisualElement { name = "phoneAchievementsList" };
        phoneAchievementsList.AddToClassList("phone-achievements-list");
        achievementsScroll.Add(phoneAchievementsList);
        // All glowing rows share one pulse, driven off a single clock while the list is shown.
        var glowList = phoneAchievementsList;
        glowList.schedule.Execute(() =>
        {
            // The timer keeps ticking but does no work while the list is not shown.
            if (!AttentionMark.Shown(glowList)) return;
            const float phaseLength = 1.6f;
            // Opacity swings between 0.30 and 1 with a 1.6 s period. At 0.4 s the sine is 1,
            // giving 1.0; at 1.2 s it is -1, giving 0.30. Every element with the glow class gets
            // the same value on each 50 ms tick, so their pulses stay in step.
            float glow = 0.30f + (1f - 0.30f) * (0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * Mathf.PI * 2f / phaseLength));
            glowList.Query(null, "phone-ach-glow").ForEach(e => e.style.opacity = glow);
        }).Every(50);
        ScrollHint.Attach(achievementsScroll);
        PhoneFitContent(achievementsScroll);

        var renamePane = PhonePane(body, "edit-name");
        var renameBox = new VisualElement { name = "phoneRenameBox" };
        renameBox.AddToClassList("phone-edit-box");
        renamePane.Add(renameBox);
        var renamePanel = Find<VisualElement>("renamePanel");
        var confirmRename = Find<Button>("confirmRename");
        // The children are copied to a list first because moving them out of renamePanel would
        // change the collection being enumerated. The confirm button is left out here and moved
        // into the footer instead.
        foreach (var child in renamePanel.Children().ToList())
        {
            if (child != confirmRename) renameBox.Add(child);
        }
        PhoneFooter(renamePane).Add(confirmRename);

        var looksPane = PhonePane(body, "edit-looks");
        // Without a cosmetic list scroll the looks pane holds only its footer; when one exists its
        // scroller is hidden and the scroll hint takes its place.
        var looksScroll = root.Q<ScrollView>(className: "cosmetic-list-scroll");
        if (looksScroll != null)
        {
            looksPane.Add(looksScroll);
            looksScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            ScrollHint.Attach(looksScroll);
            PhoneFitContent(looksScroll);
        }
        // The footer pairs the requirement and error labels with the apply button, all moved from
        // the desktop layout.
        var exe = PhoneFooter(looksPane);
        var detailCopy = new VisualElement { pickingMode = PickingMode.Ignore };
        detailCopy.AddToClassList("phone-edit-footer-copy");
        exe.Add(detailCopy);
        detailCopy.Add(Find<Label>("cosmeticRequirement"));
        detailCopy.Add(Find<Label>("cosmeticError"));
        exe.Add(Find<Button>("applyCosmetic"));

        var emotesPane = PhonePane(body, "edit-emotes");
        var emotes = profilePage.Q<VisualElement>(null, "profile-emotes");
        // The emotes block is optional, but the edit button is added in either case.
        if (emotes != null)
        {
            emotes.AddToClassList("phone-edit-box");
            emotesPane.Add(emotes);
        }
        phoneEmotesEdit = new PrimaryButton { name = "phoneEmotesEdit" };
        phoneEmotesEdit.clicked += () => ShowEmotes();
        PhoneFooter(emotesPane).Add(phoneEmotesEdit);

        // Every pointer-down anywhere under root passes its target to PhoneCloseFilters.
        root.RegisterCallback<PointerDownEvent>(evt => PhoneCloseFilters(evt.target as VisualElement));
    }

    /// <summary>
    /// Builds one row of tab buttons. Each button calls select with its own key, is named with a
    /// prefix chosen by kind, and is stored in phoneTabs under "kind:tab". A repeated tab name
    /// overwrites the earlier entry. Because the last-tab check compares by value, any tab equal to
    /// the last one also gets the --last class.
    /// </summary>
    private VisualElement PhoneTabRow(VisualElement host, string name, string kind, string[] tabs, Action<string> select)
    {
        var row = new VisualElement { name = name };
        row.AddToClassList("phone-tab-row");
        host.Add(row);
        foreach (var tab in tabs)
        {
            var key = tab;
            var button = new Button(() => select(key)) { name = (kind == "view" ? "phoneTab_" : "phoneEditTab_") + key };
            button.AddToClassList("phone-tab");
            if (tab == tabs[tabs.Length - 1]) button.AddToClassList("phone-tab--last");
            row.Add(button);
            phoneTabs[kind + ":" + tab] = button;
        }
        return row;
    }

    /// <summary>
    /// Creates a hidden pane in body and records it under key. A repeated key replaces the earlier
    /// dictionary entry, but both panes stay in body.
    /// </summary>
    private VisualElement PhonePane(VisualElement body, string key)
    {
        var pane = new VisualElement { name = "phonePane_" + key };
        pane.AddToClassList("phone-profile-pane");
        pane.AddToClassList("is-hidden");
        body.Add(pane);
        phonePanes[key] = pane;
        return pane;
    }

    private static VisualElement PhoneFilterRow(VisualElement pane)
    {
        var row = new VisualElement();
        row.AddToClassList("phone-filter-row");
        pane.Add(row);
        return row;
    }

    /// <summary>
    /// Appends a non-pickable grow spacer and then the footer, so anything added to the pane later
    /// lands after the footer. The caller fills the returned footer.
    /// </summary>
    private static VisualElement PhoneFooter(VisualElement pane)
    {
        var grow = new VisualElement { pickingMode = PickingMode.Ignore };
        grow.AddToClassList("phone-edit-grow");
        pane.Add(grow);
        var footer = new VisualElement();
        footer.AddToClassList("phone-edit-footer");
        pane.Add(footer);
        return footer;
    }

    /// <summary>
    /// Returns the heading box rather than the label. The title's text is not set here, so whoever
    /// fills it reaches the label through the box.
    /// </summary>
    private static VisualElement PhoneHeading(VisualElement host, string name)
    {
        var box = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        box.AddToClassList("phone-section-heading");
        var title = new Label { pickingMode = PickingMode.Ignore };
        title.AddToClassList("phone-section-title");
        box.Add(title);
        box.Add(PhoneGoldRule("phone-section-rule"));
        host.Add(box);
        return box;
    }
}
}
