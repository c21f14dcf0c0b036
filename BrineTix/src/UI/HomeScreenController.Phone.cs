/*
 * Builds and refreshes the phone layout of the profile screen: dropdown filters, the view and edit
 * tab rows, overview stat cards, match lists and the season history. The entry points
 * PhoneProfileOpened, PhoneSelectProfileTab, PhoneSelectEditTab and PhoneProfileBack set the
 * shared fields phoneProfileTab, phoneEditTab, phoneProfileEdit and previewAppearance. All but
 * PhoneProfileOpened then call RefreshProfile. PhoneProfileRefreshed reads those fields to pick
 * which tab row and pane are visible and to fill the active pane. Filters register themselves in
 * phoneFilters, so every tab change can close them through PhoneCloseFilters.
 */
namespace BrineTix.UI {
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Core;
using BrineTix.Localization;

public sealed partial class HomeScreenController : MonoBehaviour {
    /// <summary>
    /// Builds one dropdown: the toggle button goes into row, but the choice list goes into pane so
    /// it can be positioned over other content. The caption function is stored with the label in
    /// phoneFilters, and PhoneProfileRefreshed re-reads it on each refresh. Picking a choice hides
    /// the list and passes the raw value, not its display text, to pick.
    /// </summary>
    void PhoneFilter(VisualElement pane, VisualElement row, string name, Func<string> caption,
        string[] values, Func<string, string> text, Action<string> pick) {
        Button button = new Button { name = name };
        button.AddToClassList("statistics-filter");
        button.AddToClassList("phone-filter");
        Label label = new Label { pickingMode = PickingMode.Ignore };
        label.AddToClassList("phone-filter-label");
        button.Add(label);
        RiftIcon chevron = new RiftIcon { icon = "arrow", pickingMode = PickingMode.Ignore };
        chevron.AddToClassList("filter-chevron");
        button.Add(chevron);
        VisualElement list = new VisualElement { name = name + "Choices" };
        list.AddToClassList("statistics-choices");
        list.AddToClassList("phone-filter-choices");
        list.AddToClassList("is-hidden");
        foreach (string choice in values) {
            string value = choice;
            // Choice buttons start without text and are named name + "_" + value; their text is
            // filled each time the list opens, so it follows the current language.
            list.Add(new Button(() => { list.AddToClassList("is-hidden"); pick(value); }) { name = name + "_" + value });
        }
        button.clicked += () => {
            // open is true when the list is currently hidden, meaning this click should show it.
            // PhoneCloseFilters(null) then hides every filter list, this one included. A second
            // click on an open filter therefore just closes it, and opening one filter closes any
            // other.
            bool open = list.ClassListContains("is-hidden");
            PhoneCloseFilters(null);
            if (!open) { return; }
            // Index i relies on the list holding only the choice buttons, in the same order as
            // values.
            for (int i = 0; i < values.Length; i++) {
                ((Button)list[i]).text = text(values[i]);
            }
            // The button's world rectangle is converted into pane coordinates. The list is
            // left-aligned with the button, 6 px below its bottom edge, and at least 240 px wide:
            // a 180 px button gives a 240 px list, a 300 px button a 300 px list.
            Rect layout = pane.WorldToLocal(button.worldBound);
            list.style.left = layout.xMin;
            list.style.right = StyleKeyword.Auto;
            list.style.top = layout.yMax + 6f;
            list.style.width = Mathf.Max(layout.width, 240f);
            list.RemoveFromClassList("is-hidden");
            // Moves the list after its siblings in pane so it draws on top of them.
            list.BringToFront();
        };
        row.Add(button);
        pane.Add(list);
        phoneFilters.Add((label, caption, list, button));
    }

    /// <summary>
    /// With a null target every filter list is hidden. Otherwise a list stays open only when its
    /// own button or list contains target, so a click inside an open filter does not close it.
    /// </summary>
    void PhoneCloseFilters(VisualElement target) {
        foreach (var entry in phoneFilters) {
            if (target == null || (!entry.button.Contains(target) && !entry.list.Contains(target))) {
                entry.list.AddToClassList("is-hidden");
            }
        }
    }

    /// <summary>
    /// Maps "casual" and "ranked" to their labels; any other mode, including the all-modes value,
    /// gets the "all" label.
    /// </summary>
    static string PhoneModeText(string mode) {
        return mode == "casual" ? RiftText.Get("profile.statistics.casual") : mode == "ranked" ? RiftText.Get("profile.statistics.ranked") : RiftText.Get("profile.statistics.all");
    }

    /// <summary>
    /// "0" means every player count. Any other value must parse as an integer, since int.Parse
    /// throws on non-numeric text.
    /// </summary>
    static string PhoneFormatText(string players) {
        return players == "0" ? RiftText.Get("menu.profile.formats_all") : RiftText.Get("menu.profile.format_players", int.Parse(players));
    }

    /// <summary>
    /// Known category keys get their own label; any other key falls through to the "all
    /// achievements" label.
    /// </summary>
    static string PhoneCategoryText(string tab) {
        return tab == "combat" ? RiftText.Get("achievements.category.battle") : tab == "alliance" ? RiftText.Get("achievements.category.alliances") : tab == "cosmetic" ? RiftText.Get("achievements.category.cosmetics") : tab == "special" ? RiftText.Get("achievements.category.special") : RiftText.Get("menu.profile.achievements_all");
    }

    /// <summary>
    /// A scroll view that is not found under root is skipped without error.
    /// </summary>
    void PhoneScrollTop(string name) {
        ScrollView scroll = root.Q<ScrollView>(name);
        if (scroll != null) { scroll.scrollOffset = Vector2.zero; }
    }

    /// <summary>
    /// Resets to the overview tab in view mode, drops the preview appearance, closes filters and
    /// scrolls all four phone lists to the top. It does not call RefreshProfile itself.
    /// </summary>
    void PhoneProfileOpened() {
        if (phoneProfile == null) { return; }
        phoneProfileEdit = false;
        phoneProfileTab = "overview";
        previewAppearance = null;
        PhoneCloseFilters(null);
        foreach (string name in new[] { "phoneMatchesScroll", "phoneSeasonsScroll", "phoneAchievementsScroll", "phoneStatisticsScroll" }) { PhoneScrollTop(name); }
    }

    public void PhoneSelectProfileTab(string tab) {
        if (phoneProfile == null) { return; }
        phoneProfileEdit = false;
        phoneProfileTab = tab;
        previewAppearance = null;
        PhoneCloseFilters(null);
        // Achievements are requested only for the player's own profile, and only when that tab is
        // picked.
        if (tab == "achievements" && !ProfileReadonly) { account.LoadAchievements(null); }
        RefreshProfile();
    }

    /// <summary>
    /// Returns false when there is no phone layout. ShowProfile is called first when the profile is
    /// closed or readonly, before edit mode is turned on.
    /// </summary>
    public bool PhoneSelectEditTab(string tab) {
        if (phoneProfile == null) { return false; }
        if (!profileOpen || ProfileReadonly) { ShowProfile(); }
        phoneProfileEdit = true;
        phoneEditTab = tab;
        PhoneCloseFilters(null);
        // previewAppearance is reset from account.Progress.appearance on every edit tab pick, so
        // switching edit tabs starts a fresh preview.
        previewAppearance = account.Progress.appearance.Copy();
        if (tab == "name") {
            // Each visit to the name tab gets a new request id and clears the requested name and
            // any earlier error.
            renameRequestId = Guid.NewGuid().ToString("N");
            renameRequestedName = "";
            Find<RiftInput>("newNickname").SetValueWithoutNotify(account.Nickname);
            Find<Label>("renameError").text = "";
        } else if (tab != "emotes") {
            cosmeticCategory = tab;
            selectedCosmetic = AppearanceId(previewAppearance, tab);
            Find<Label>("cosmeticError").text = "";
            BuildCosmeticOptions();
            // Finds the first ScrollView with the cosmetic-list-scroll class and scrolls it to the
            // top for the newly built options.
            ScrollView options = root.Q<ScrollView>(null, "cosmetic-list-scroll");
            if (options != null) { options.scrollOffset = Vector2.zero; }
        }
        RefreshProfile();
        return true;
    }

    /// <summary>
    /// Returns false when there is nothing to leave, either no phone layout or not in edit mode.
    /// Otherwise it returns to the view tabs, drops the preview and refreshes.
    /// </summary>
    bool PhoneProfileBack() {
        if (phoneProfile == null || !phoneProfileEdit) { return false; }
        phoneProfileEdit = false;
        previewAppearance = null;
        PhoneCloseFilters(null);
        RefreshProfile();
        return true;
    }

    /// <summary>
    /// Runs only with a phone layout and an open profile. View versus edit mode decides which tab
    /// row and pane are shown, and edit mode returns before any view-tab content is filled.
    /// </summary>
    void PhoneProfileRefreshed() {
        if (phoneProfile == null || !profileOpen) { return; }
        bool view = ProfileReadonly;
        // A readonly profile cannot be edited, and its matches and achievements tabs are hidden. A
        // stored choice of either tab falls back to the overview.
        if (view) {
            phoneProfileEdit = false;
            if (phoneProfileTab == "matches" || phoneProfileTab == "achievements") { phoneProfileTab = "overview"; }
        }
        bool edit = phoneProfileEdit;
        phoneProfile.EnableInClassList("phone-profile--edit", edit);
        phoneProfile.EnableInClassList("phone-profile--readonly", view);
        // tabTexts is matched to PhoneProfileTabs by index, so both must keep the same order, and
        // tabTexts must be at least as long.
        string[] tabTexts = { "menu.profile.tab_overview", "profile.statistics", "profile.matches", "menu.profile.tab_seasons", "achievements.title" };
        for (int i = 0; i < PhoneProfileTabs.Length; i++) {
            // Tab buttons are looked up in phoneTabs by "view:" or "edit:" plus the tab key.
            Button button = phoneTabs["view:" + PhoneProfileTabs[i]];
            button.text = RiftText.Get(tabTexts[i]);
            button.EnableInClassList("is-selected", PhoneProfileTabs[i] == phoneProfileTab);
            // A readonly profile only shows the player's highlighted achievements, not their full log.
            button.EnableInClassList("is-hidden", view && (PhoneProfileTabs[i] == "matches" || PhoneProfileTabs[i] == "achievements"));
            // Marks the last visible tab. In readonly mode that is the seasons tab; otherwise it
            // is the final entry of PhoneProfileTabs.
            button.EnableInClassList("phone-tab--last", view ? PhoneProfileTabs[i] == "seasons" : i == PhoneProfileTabs.Length - 1);
        }
        // editTexts is matched to PhoneEditTabs by index, just as tabTexts is matched to
        // PhoneProfileTabs.
        string[] editTexts = { "menu.profile.edit_name", "profile.avatar", "profile.cosmetics.frame", "profile.banner", "profile.title_label", "content.ui.emotions" };
        for (int i = 0; i < PhoneEditTabs.Length; i++) {
            Button button = phoneTabs["edit:" + PhoneEditTabs[i]];
            button.text = RiftText.Get(editTexts[i]);
            button.EnableInClassList("is-selected", PhoneEditTabs[i] == phoneEditTab);
        }
        phoneViewTabs.EnableInClassList("is-hidden", edit);
        phoneEditTabsRow.EnableInClassList("is-hidden", !edit);
        // The visible pane key is "edit-name" for the name tab, "edit-emotes" for emotes,
        // "edit-looks" for every cosmetic tab, and the tab key itself in view mode. Every other
        // entry in phonePanes is hidden.
        string active = edit ? (phoneEditTab == "name" ? "edit-name" : phoneEditTab == "emotes" ? "edit-emotes" : "edit-looks") : phoneProfileTab;
        foreach (KeyValuePair<string, VisualElement> entry in phonePanes) {
            entry.Value.EnableInClassList("is-hidden", entry.Key != active);
        }
        foreach (var entry in phoneFilters) { entry.label.text = entry.caption(); }
        phoneCardHeading.text = RiftText.Get("shop.preview");
        phoneCardHeading.EnableInClassList("is-hidden", !edit);
        Find<Label>("playerArena").text = RiftText.Get("home.rank", LocalizedTier(ProfileRating), ProfileRating);
        Find<VisualElement>("profileIdentityPreview").EnableInClassList("is-hidden", edit);
        Find<VisualElement>("cosmeticPreview").EnableInClassList("is-hidden", !edit);
        Find<Label>("playerDisplayName").EnableInClassList("is-hidden", edit);
        Find<Label>("playerTitle").EnableInClassList("is-hidden", edit);
        phoneEditLabel.text = RiftText.Get("menu.profile.edit");
        phoneProfileEditButton.EnableInClassList("is-hidden", view || edit);
        // The uid is shown only in readonly or edit mode, and only when ProfileUid is not empty.
        phoneCardUid.EnableInClassList("is-hidden", !(view || edit) || ProfileUid == "");
        if (edit) {
            // Recreates the preview when edit mode is reached with none set.
            if (previewAppearance == null) { previewAppearance = account.Progress.appearance.Copy(); }
            if (phoneEditTab == "name") { RefreshRename(); }
            // The name and emotes tabs draw the whole preview appearance; the cosmetic tabs use
            // RefreshCosmeticPreview instead.
            if (phoneEditTab == "name" || phoneEditTab == "emotes") {
                FillAppearance(Find<VisualElement>("cosmeticPreview"), previewAppearance);
            } else {
                RefreshCosmeticPreview();
            }
            phoneEmotesEdit.text = RiftText.Get("collection.emotes.edit");
            return;
        }
        if (phoneProfileTab == "overview") { PhoneRefreshOverview(); return; }
        if (phoneProfileTab == "matches") {
            // phoneMatchesMode equal to AllAchievements accepts any mode, and phoneMatchesPlayers
            // 0 accepts any player count. With "ranked" and 4, only ranked 4-player matches
            // remain. The filter runs lazily while PhoneFillMatches enumerates.
            PhoneFillMatches(phoneMatchesList, account.Progress.recentMatches.Where(m =>
                (phoneMatchesMode == AllAchievements || m.mode == phoneMatchesMode) &&
                (phoneMatchesPlayers == 0 || m.players == phoneMatchesPlayers)));
            return;
        }
        if (phoneProfileTab == "seasons") { PhoneRefreshSeasons(); return; }
        if (phoneProfileTab == "achievements") { PhoneRefreshAchievements(); }
    }

    /// <summary>
    /// Rebuilds three stat cards from the all-modes statistics and marks the third as last. Own
    /// profiles also get their two most recent matches. Readonly profiles get the
    /// profileAchievements button instead of the match list.
    /// </summary>
    void PhoneRefreshOverview() {
        ProfileStatistics stats = ProfileData.Statistics(AllAchievements);
        bool live = !ProfileReadonly;
        phoneOverviewStats.Clear();
        phoneOverviewStats.Add(PhoneStatCard("0", stats.matches, RiftText.Get("menu.profile.s42130fdb82")));
        phoneOverviewStats.Add(PhoneStatCard("1", stats.firstPlaces, RiftText.Get("menu.profile.sc7e2ddb1c1")));
        VisualElement streak = PhoneStatCard("4", stats.bestStreak, RiftText.Get("menu.profile.s8ec39eec9b"));
        streak.AddToClassList("phone-stat-card--last");
        phoneOverviewStats.Add(streak);
        phoneOverviewHeading.Q<Label>().text = RiftText.Get("profile.matches.heading");
        phoneOverviewHeading.EnableInClassList("is-hidden", !live);
        phoneOverviewMatches.EnableInClassList("is-hidden", !live);
        Find<Button>("profileAchievements").EnableInClassList("is-hidden", live);
        // Take(2) keeps the first two entries in the order recentMatches already has.
        if (live) { PhoneFillMatches(phoneOverviewMatches, account.Progress.recentMatches.Take(2)); }
    }

    /// <summary>
    /// Builds a card laid out as icon, divider, then value over title. The icon is loaded from
    /// "UI/Profile/Stats/" plus icon. The value is grouped with RiftText.Culture, so 12345 becomes
    /// "12,345" under an English culture. No part of the card takes pointer input.
    /// </summary>
    static VisualElement PhoneStatCard(string icon, int value, string title) {
        VisualElement card = new VisualElement { pickingMode = PickingMode.Ignore };
        card.AddToClassList("phone-stat-card");
        Image art = new Image { vectorImage = Resources.Load<VectorImage>("UI/Profile/Stats/" + icon), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        art.AddToClassList("phone-stat-icon");
        card.Add(art);
        VisualElement divider = new VisualElement { pickingMode = PickingMode.Ignore };
        divider.AddToClassList("phone-stat-divider");
        card.Add(divider);
        VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
        copy.AddToClassList("phone-stat-copy");
        card.Add(copy);
        Label number = new Label(value.ToString("N0", RiftText.Culture)) { pickingMode = PickingMode.Ignore };
        number.AddToClassList("phone-stat-value");
        copy.Add(number);
        Label caption = new Label(title) { pickingMode = PickingMode.Ignore };
        caption.AddToClassList("phone-stat-title");
        copy.Add(caption);
        PhoneCjkFit(caption, 14f);
        return card;
    }

    /// <summary>
    /// Restyles the statistics rows built elsewhere into the phone card layout. Rows lacking an
    /// icon, title or value label are left untouched.
    /// </summary>
    void PhoneStatisticsBuilt(VisualElement host) {
        if (phoneProfile == null) { return; }
        // The statistics screen stacks wide icon-value rows; the phone reuses them as
        // icon | divider | value/label cards on a two-column grid, season card full width.
        foreach (VisualElement row in host.Children().ToList()) {
            Image art = row.Q<Image>(null, "stat-icon");
            Label caption = row.Q<Label>(null, "stat-title");
            Label number = row.Q<Label>(null, "stat-value");
            Label detail = row.Q<Label>(null, "stat-detail");
            if (art == null || caption == null || number == null) { continue; }
            // The row marked is-last becomes the season card. Its title is replaced, and its
            // detail is cleared when it equals one specific localized text.
            if (row.ClassListContains("is-last")) {
                row.AddToClassList("phone-stat-card--season");
                caption.text = RiftText.Get("menu.profile.phone_season_rating");
                if (detail != null && detail.text == RiftText.Get("menu.profile.s25e0384a6e")) { detail.text = ""; }
            }
            row.RemoveFromClassList("stat-card");
            row.RemoveFromClassList("is-last");
            row.AddToClassList("phone-stat-card");
            row.AddToClassList("phone-stat-card--grid");
            art.RemoveFromClassList("stat-icon");
            art.AddToClassList("phone-stat-icon");
            VisualElement divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("phone-stat-divider");
            // The divider goes right after the icon. Adding the value, title and detail to copy
            // moves them out of the row into the new column at the row's end.
            row.Insert(row.IndexOf(art) + 1, divider);
            VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("phone-stat-copy");
            row.Add(copy);
            number.RemoveFromClassList("stat-value");
            number.AddToClassList("phone-stat-value");
            copy.Add(number);
            caption.RemoveFromClassList("stat-title");
            caption.AddToClassList("phone-stat-title");
            copy.Add(caption);
            PhoneCjkFit(caption, 14f);
            if (detail != null) {
                detail.RemoveFromClassList("stat-detail");
                detail.AddToClassList("phone-stat-detail");
                // An empty detail label stays in the card but hidden.
                detail.EnableInClassList("is-hidden", string.IsNullOrEmpty(detail.text));
                copy.Add(detail);
                PhoneCjkFit(detail, 13f);
            }
        }
    }

    /// <summary>
    /// Clears host and adds one restyled row per match, enumerating matches once. When there are
    /// none, an emblem and an empty-state label are shown instead.
    /// </summary>
    void PhoneFillMatches(VisualElement host, IEnumerable<ProfileMatch> matches) {
        host.Clear();
        int count = 0;
        foreach (ProfileMatch match in matches) {
            VisualElement row = RecentMatchRow(match);
            row.AddToClassList("phone-match-row");
            host.Add(row);
            count++;
        }
        if (count > 0) { return; }
        ProfileEmblem emblem = new ProfileEmblem { emblem = 0 };
        emblem.AddToClassList("empty-match-emblem");
        host.Add(emblem);
        Label empty = new Label(RiftText.Get("menu.profile.sdc2c4ba178"));
        empty.AddToClassList("profile-empty");
        host.Add(empty);
    }

    /// <summary>
    /// Rebuilds the seasons pane: an optional current-season card, a history heading, then either
    /// past-season rows or an empty message. In readonly mode, taps on cards and rows do nothing.
    /// </summary>
    void PhoneRefreshSeasons() {
        VisualElement host = phoneSeasonsHost;
        host.Clear();
        bool view = ProfileReadonly;
        ProfileProgress progress = ProfileData;
        SeasonSummary summary = account.Season;
        ProfileSeason current = progress.CurrentSeason();
        if (current != null) {
            ProfileSeason entry = current;
            int rating = ProfileRating;
            // The season entry and summary are captured when the card is built, so a tap opens the
            // season that was shown.
            Button card = new Button(() => { if (!view) { ShowCurrentSeason(entry, summary); } }) { name = "phoneSeasonCurrent" };
            card.AddToClassList("phone-season-current");
            Image art = new Image { image = Resources.Load<Texture2D>("UI/Home/arena-01-home"), scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
            art.AddToClassList("phone-season-art");
            card.Add(art);
            VisualElement divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("phone-season-divider");
            card.Add(divider);
            VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("phone-season-copy");
            card.Add(copy);
            VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("phone-season-head");
            copy.Add(head);
            Label name = new Label(RiftText.Get("common.season.number", current.number)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("phone-season-name");
            head.Add(name);
            // Counts as ended only when the account summary is for the same season number and its
            // status is "ended"; a null summary means not ended.
            bool ended = summary != null && summary.number == current.number && summary.status == "ended";
            Label status = new Label(RiftText.Get(ended ? "menu.seasons.s44e2df8d3e" : "menu.achievements.s590e5be43f")) { pickingMode = PickingMode.Ignore };
            status.AddToClassList("phone-season-chip");
            status.EnableInClassList("is-ended", ended);
            head.Add(status);
            VisualElement rank = new VisualElement { pickingMode = PickingMode.Ignore };
            rank.AddToClassList("phone-season-rank");
            copy.Add(rank);
            ProfileEmblem emblem = new ProfileEmblem { emblem = 5, pickingMode = PickingMode.Ignore };
            emblem.AddToClassList("phone-season-emblem");
            rank.Add(emblem);
            VisualElement points = new VisualElement { pickingMode = PickingMode.Ignore };
            rank.Add(points);
            Label arena = new Label(LocalizedTier(rating)) { pickingMode = PickingMode.Ignore };
            arena.AddToClassList("phone-season-arena");
            points.Add(arena);
            Label rating2 = new Label(RiftText.Get("menu.profile.s8facac7a89", rating)) { pickingMode = PickingMode.Ignore };
            rating2.AddToClassList("phone-season-points");
            points.Add(rating2);
            host.Add(card);
        }
        // The history heading is added even when no past seasons follow.
        PhoneHeading(host, "phoneSeasonHistoryHeading").Q<Label>().text = RiftText.Get("profile.season.history_heading");
        // A null seasons list counts as empty. Nulls, active seasons and the current season are
        // dropped. Own profiles also keep only seasons that pass SeasonRules.Meaningful. Newest
        // first: seasons 3, 1, 2 become 3, 2, 1.
        List<ProfileSeason> history = (progress.seasons ?? new List<ProfileSeason>())
            .Where(s => s != null && !s.active && s != current && (view || SeasonRules.Meaningful(s)))
            .OrderByDescending(s => s.number).ToList();
        // With no history an empty-state label ends the pane.
        if (history.Count == 0) {
            Label empty = new Label(RiftText.Get("menu.profile.seasons_empty")) { name = "phoneSeasonsEmpty" };
            empty.AddToClassList("phone-season-empty");
            host.Add(empty);
            return;
        }
        foreach (ProfileSeason entry in history) {
            ProfileSeason value = entry;
            Button row = new Button(() => { if (!view) { ShowSeasonEnd(value); } }) { name = "phoneSeason_" + entry.number.ToString() };
            row.AddToClassList("phone-season-row");
            ProfileEmblem emblem = new ProfileEmblem { emblem = 5, pickingMode = PickingMode.Ignore };
            emblem.AddToClassList("phone-season-row-emblem");
            row.Add(emblem);
            VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("phone-season-row-copy");
            row.Add(copy);
            Label number = new Label(RiftText.Get("common.season.number", entry.number)) { pickingMode = PickingMode.Ignore };
            number.AddToClassList("phone-season-row-name");
            copy.Add(number);
            Label detail = new Label(LocalizedTier(RankedRules.Current, entry.tier) + " · " + RiftText.Get("menu.profile.s8facac7a89", entry.rating)) { pickingMode = PickingMode.Ignore };
            detail.AddToClassList("phone-season-row-detail");
            copy.Add(detail);
            // A reward counts as unclaimed only on the player's own profile, when the reward list
            // is non-empty and not yet claimed.
            bool unclaimed = view == false && entry.reward != null && entry.reward.Count > 0 && !entry.rewardClaimed;
            // Status priority: an unclaimed reward first, then league place and size when the
            // place is above zero, else the fallback label.
            Label status = new Label(unclaimed ? RiftText.Get("menu.seasons.s0331abf438")
                : entry.leaguePlace > 0 ? RiftText.Get("menu.seasons.sfbced55126", entry.leaguePlace, entry.leagueSize)
                : RiftText.Get("menu.seasons.s44e2df8d3e")) { pickingMode = PickingMode.Ignore };
            status.AddToClassList("phone-season-row-status");
            status.EnableInClassList("is-reward", unclaimed);
            row.Add(status);
            row.EnableInClassList("has-reward", unclaimed);
            host.Add(row);
        }
    }
}
}
