/*
 * Binds player-facing text on the home screen and its sub-screens to localization scopes. When
 * text tables or remote content change, it rebuilds the text derived from them, and it defers
 * text-dependent calls while a language switch is in progress. It also mirrors maintenance state
 * in a banner and a blocking screen, drives the match-found overlay and the search-penalty
 * countdown, and supplies formatters for localized names, numbers and rough text widths. Scopes
 * made by BindLocalization live in screenLocalization until a rebind or OnDestroy disposes them.
 * TickMaintenance and TickMatchFound throttle themselves with next-run timestamps, so they can be
 * called every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix.UI {
/// <summary>Drives the home screen from authored UI Toolkit visuals and bindings.</summary>
public sealed partial class HomeScreenController : MonoBehaviour {

    // ============================================================
    //  Localization
    //
    //  Player-facing text on the authored screens is bound through keyed
    //  scopes, so the game can switch languages without a restart. Dynamic
    //  values (counts, percentages, names) are bound with parameters instead
    //  of being concatenated into a string.
    // ============================================================
    void BindLocalization()
    {
        // Scopes from an earlier call are disposed first, so binding again does not stack
        // duplicate bindings on the same elements.
        foreach (var previous in screenLocalization) previous.Dispose();
        screenLocalization.Clear();
        // The home scope is kept apart from the others because LocalizeValue binds through it and
        // its FontUpdated event triggers a full refresh.
        homeLocalization = LocalizeAuthored(root, "Home/HomeScreen");
        homeLocalization.FontUpdated += RefreshLocalizedScreens;
        // Page resources are applied to their own page element, while the dialog, group and match
        // resources further down are applied against the whole root tree.
        LocalizeAuthored(Find<VisualElement>("collectionPage"), "Collection/CollectionScreen");
        LocalizeAuthored(Find<VisualElement>("profilePage"), "Profile/ProfileScreen");
        LocalizeAuthored(Find<VisualElement>("shopPage"), "Shop/ShopScreen");
        LocalizeAuthored(Find<VisualElement>("passPage"), "BattlePass/BattlePassScreen");
        LocalizeAuthored(Find<VisualElement>("questsPage"), "Quests/QuestsScreen");
        LocalizeAuthored(Find<VisualElement>("achievementsPage"), "Achievements/AchievementsScreen");
        LocalizeAuthored(Find<VisualElement>("friendsPanel"), "Friends/FriendsScreen");
        LocalizeAuthored(Find<VisualElement>("chatLayer"), "Chat/ChatScreen");
        LocalizeAuthored(root, "Profile/ProfileDialogs");
        LocalizeAuthored(root, "Collection/CollectionDialogs");
        LocalizeAuthored(Find<VisualElement>("chestOpening"), "Chests/ChestOpening");
        LocalizeAuthored(root, "Group/GroupLobby");
        LocalizeAuthored(root, "Group/GroupChat");
        LocalizeAuthored(root, "Group/GroupInvitePanel");
        LocalizeAuthored(root, "Group/GroupInvitePopup");
        LocalizeAuthored(root, "Match/MatchFound");
        // Removing before adding keeps exactly one subscription even when BindLocalization runs
        // more than once.
        BrineTix.Localization.RiftText.Changed -= RefreshLocalizedScreens; BrineTix.Localization.RiftText.Changed += RefreshLocalizedScreens; // text tables load asynchronously
        BrineTix.Content.ContentData.Changed -= RefreshLocalizedScreens; BrineTix.Content.ContentData.Changed += RefreshLocalizedScreens; // remote catalogue names / descriptions
        // Subscribing before Initialize means a Changed event raised once the tables are loaded is
        // not missed.
        BrineTix.Localization.RiftText.Initialize();
    }
    /// <summary>
    /// Creates a scope over target and registers it in screenLocalization so it is disposed with
    /// the rest. It then applies the authored bindings found under "UI/Toolkit/", so
    /// "Shop/ShopScreen" becomes "UI/Toolkit/Shop/ShopScreen".
    /// </summary>
    BrineTix.Localization.LocalizedUIToolkitScope LocalizeAuthored(VisualElement target, string resource)
    {
        var scope = new BrineTix.Localization.LocalizedUIToolkitScope(target);
        screenLocalization.Add(scope);
        BrineTix.Localization.AuthoredScreenBindings.Apply(scope, "UI/Toolkit/" + resource);
        return scope;
    }
    /// <summary>
    /// Binds the element's "text" property with format arguments, so the value re-renders from the
    /// key after a language change. This needs BindLocalization to have set homeLocalization first.
    /// </summary>
    void LocalizeValue(string elementName, string key, params object[] arguments) =>
        homeLocalization.Bind(elementName, key, "text", arguments);
    /// <summary>
    /// The static events would otherwise keep calling RefreshLocalizedScreens on a destroyed
    /// component.
    /// </summary>
    void OnDestroy()
    {
        BrineTix.Localization.RiftText.Changed -= RefreshLocalizedScreens;
        BrineTix.Content.ContentData.Changed -= RefreshLocalizedScreens;
        foreach (var scope in screenLocalization) scope.Dispose();
        screenLocalization.Clear();
    }
    // During a language switch the call is deferred until the new text table
    // is live.
    bool WaitForTexts(Action later)
    {
        // Outside a switch it returns false and the caller proceeds at once.
        if (!BrineTix.Localization.RiftText.Switching) return false;
        // Delegates compare by target and method, so queuing RefreshAccount twice leaves a single
        // entry.
        if (!textsPending.Contains(later)) textsPending.Add(later);
        return true;
    }
    void RunPendingTexts()
    {
        // Nothing runs until the switch has finished.
        if (textsPending.Count == 0 || BrineTix.Localization.RiftText.Switching) return;
        // The queue is copied and cleared before invoking, so a callback that queues itself again
        // through WaitForTexts lands in the fresh list rather than the one being enumerated.
        var queued = textsPending.ToArray();
        textsPending.Clear();
        foreach (var later in queued) later();
    }
    void RefreshLocalizedScreens()
    {
        // A change can fire before the screen has been built or after it has
        // been torn down; only an active, attached screen may rewrite its text.
        if (root == null || account == null || !isActiveAndEnabled || !BrineTix.Localization.RiftText.IsReady) return;
        // Dropping RefreshAccount from the queue also prevents it running a second time when
        // RunPendingTexts drains the queue at the end.
        textsPending.Remove(RefreshAccount); // it will rebuild everything below
        groupCardsKey = ""; // forces the group cards to rebuild
        BuildMaps();
        BuildChests();
        if (collectionOpen) BuildCollectionCategories();
        RefreshAccount();
        RefreshGroupInvites();
        RefreshGroupChat();
        // Open dialogs re-render only when they are the current dialog.
        if (dialog == "modePanel") RefreshModeOptions();
        if (dialog == "groupModePanel") RefreshGroupModes();
        if (MatchFoundOpen) RefreshMatchFound();
        if (passOpen) TickPassTimer(force: true);
        if (questsOpen) TickQuestsTimer(force: true);
        // Queued calls run last, after every rebuild, and only if the switch has ended.
        RunPendingTexts();
    }

    // ============================================================
    //  Maintenance
    //
    //  The client mirrors the server's announced maintenance state: a
    //  countdown banner before the start, a blocking screen while it is
    //  active.
    // ============================================================
    void BindMaintenance()
    {
        // The fields are cleared so that after a rebind the next tick decides afresh whether to
        // create these windows.
        maintenanceScope?.Dispose();
        maintenanceScreen = null;
        patchNotes = null;
        var stylesheet = Resources.Load<StyleSheet>("UI/Toolkit/Home/Maintenance");
        // If the stylesheet resource is missing, the banner is still built, only without its
        // styles.
        if (stylesheet != null) screen.styleSheets.Add(stylesheet);
        maintenanceBanner = new VisualElement { name = "maintenanceBanner", pickingMode = PickingMode.Position };
        maintenanceBanner.AddToClassList("maintenance-banner");
        maintenanceBanner.AddToClassList("is-hidden");
        // Rich text is off so localized text containing angle brackets is shown literally.
        maintenanceBannerText = new Label { name = "maintenanceBannerText", enableRichText = false };
        maintenanceBannerText.AddToClassList("maintenance-banner-text");
        maintenanceBanner.Add(maintenanceBannerText);
        maintenanceBannerAction = new StandardButton { name = "maintenanceBannerAction", compact = true };
        maintenanceBannerAction.AddToClassList("maintenance-banner-action");
        maintenanceBanner.Add(maintenanceBannerAction);
        // This is the button's only action; TickMaintenance shows the button just when the balance
        // request has failed.
        maintenanceBannerAction.clicked += () => account.RetryBalance();
        Find<VisualElement>("homeSafeArea").Add(maintenanceBanner);
        maintenanceScope = new BrineTix.Localization.LocalizedUIToolkitScope(maintenanceBanner);
        // The button label is bound once, while the banner text is re-bound on every tick.
        maintenanceScope.Bind(maintenanceBannerAction, "balance.retry", "text");
        // Removing before adding keeps a single handler across rebinds.
        settingsWindow.PatchNotesRequested -= OpenPatchNotes;
        settingsWindow.PatchNotesRequested += OpenPatchNotes;
        // Settings calls this when it needs the answer, so it reflects the account's notes at that
        // moment.
        settingsWindow.PatchNotesAvailable = () => account?.ActiveNotes != null;
        // Zero lets the first TickMaintenance run immediately.
        maintenanceTickAt = 0f;
    }
    /// <summary>The balance has changed under us. Rebuild everything derived
    /// from it.</summary>
    public void BalanceChanged()
    {
        // Before the screen is built there is nothing to rebuild.
        if (root == null) return;
        BuildMaps();
        if (collectionOpen) ShowCollection();
        RefreshAccount();
    }
    /// <summary>Keep the banner and the blocking screen in step with the latest
    /// account state. Cheap, and safe to call every frame.</summary>
    void TickMaintenance()
    {
        // Runs at most once per second of unscaled time, so a changed time scale does not slow or
        // stop it.
        if (maintenanceBanner == null || Time.unscaledTime < maintenanceTickAt) return;
        maintenanceTickAt = Time.unscaledTime + 1f;
        var info = account.Maintenance;
        var now = account.ServerNow.UtcDateTime;
        var phase = MaintenanceRules.Phase(info, now);
        var banner = "";
        object[] arguments = null;
        var warning = false;
        var actionable = false;

        // Only one banner key is chosen, by priority: a failed balance, then an announced or
        // closed maintenance, then a loading balance.
        if (account.BalanceFailed)
        {
            banner = "balance.failed";
            warning = true;
            actionable = true;
        }
        else if (phase == MaintenancePhase.Announced || phase == MaintenancePhase.Closed)
        {
            MaintenanceInfo.TryTime(info.startsAt, out var starts);
            MaintenanceInfo.TryTime(info.endsAt, out var ends);
            // Both values are floored at 1, so the banner never says zero. Maintenance from 10:00
            // to 11:30 gives a length of 90, and an end equal to the start gives 1.
            var minutes = Math.Max(1, MaintenanceRules.MinutesUntil(now, starts));
            var length = Math.Max(1, (int)Math.Round((ends - starts).TotalMinutes));
            banner = phase == MaintenancePhase.Closed ? "maintenance.banner.closed" : "maintenance.banner.soon";
            // Argument order for both keys is minutes until start, then length in minutes.
            arguments = new object[] { minutes, length };
            warning = phase == MaintenancePhase.Closed;
        }
        else if (account.BalanceLoading)
        {
            banner = "balance.loading";
        }

        // Hidden when no key was chosen or while the update screen is up.
        maintenanceBanner.EnableInClassList("is-hidden", banner == "" || updateScreen != null);
        maintenanceBanner.EnableInClassList("maintenance-banner--warning", warning);
        maintenanceBannerAction.EnableInClassList("is-hidden", !actionable);
        // With no key the old text is left bound, but the banner is hidden.
        if (banner != "") maintenanceScope.Bind(maintenanceBannerText, banner, "text", arguments ?? Array.Empty<object>());

        // The blocking screen appears only in the Active phase, and never over the update screen
        // or the match-found overlay.
        var blocking = phase == MaintenancePhase.Active && updateScreen == null && !MatchFoundOpen;
        // A dismissal counts only for the maintenance whose startsAt was recorded, so a new window
        // with a different start blocks again.
        if (blocking && maintenanceDismissed && maintenanceDismissedFor == info.startsAt) blocking = false;
        ShowMaintenance(blocking, info);

        // Unseen patch notes open once nothing else is on screen; open
        // settings defer them to a later tick.
        if (!blocking && updateScreen == null && patchNotes == null && dialog == "" && !MatchFoundOpen
            && (settingsWindow == null || !settingsWindow.IsOpen)
            && account.Ready && account.PatchNotesUnseen)
        {
            // Marked seen before opening, so the next tick does not open the notes again.
            account.MarkPatchNotesSeen();
            OpenPatchNotes();
        }
    }
    /// <summary>
    /// When the requested state already matches, showing refreshes the screen and raises it to the
    /// top, and hiding does nothing. Otherwise the screen is closed or created.
    /// </summary>
    void ShowMaintenance(bool show, MaintenanceInfo info)
    {
        if (show == (maintenanceScreen != null))
        {
            if (show) { maintenanceScreen.Show(info); maintenanceScreen.BringToFront(); }
            return;
        }
        if (!show) { maintenanceScreen.Close(); maintenanceScreen = null; return; }
        // The blocking screen is the last word: settings or an open dialog
        // must not be left on top of it.
        if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
        if (dialog != "") CloseDialog();
        // The first callback reconnects and zeroes maintenanceTickAt so the state is rechecked on
        // the next tick. The second records which maintenance was dismissed, closes the screen and
        // calls ShowTraining.
        maintenanceScreen = new MaintenanceScreen(() => { account.Reconnect(); maintenanceTickAt = 0f; },
                                                  () => {
                                                      maintenanceDismissed = true;
                                                      maintenanceDismissedFor = account.Maintenance.startsAt;
                                                      ShowMaintenance(false, null); ShowTraining();
                                                  });
        maintenanceScreen.Show(info);
        // Added to root last, so it sits on top.
        root.Add(maintenanceScreen);
    }
    /// <summary>
    /// Any open settings and any earlier notes window are closed first, so only one notes window
    /// exists. Its close callback clears the field, which lets TickMaintenance open notes again
    /// later.
    /// </summary>
    void OpenPatchNotes()
    {
        var notes = account?.ActiveNotes;
        if (notes == null || root == null) return;
        if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
        patchNotes?.Close();
        patchNotes = new PatchNotesWindow(notes, () => patchNotes = null);
        root.Add(patchNotes);
    }

    // ============================================================
    //  Match found
    //
    //  Shown when a match is found. It sits above every other panel, dialog
    //  and settings, and the dialog shade is disabled while it is open.
    // ============================================================
    public bool MatchFoundOpen { get; private set; }
    /// <summary>
    /// A realtimeSinceStartup timestamp, set from outside; 0 means no penalty.
    /// </summary>
    public float SearchPenaltyUntil { get; set; }
    void BindMatchFound()
    {
        Click("matchAccept", () => {
            // Each showing of the overlay can send at most one answer through MatchAnswered,
            // because either answer blocks both buttons.
            if (!MatchFoundOpen || matchMine || matchDeclined) return; // entering is final: no taking it back
            matchMine = true;
            RefreshMatchFound();
            MatchAnswered?.Invoke(true);
        });
        Click("matchDecline", () => {
            if (!MatchFoundOpen || matchMine || matchDeclined) return;
            matchDeclined = true;
            RefreshMatchFound();
            MatchAnswered?.Invoke(false);
        });
        // Pointer-down events stop at the layer, so ancestors beneath the overlay do not react to
        // them.
        Find<VisualElement>("matchFoundLayer").RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        // When bindings are rebuilt while the overlay is open, it is redrawn from saved state.
        // ShowMatchFound resets matchDeclined, so the flag is saved and restored around the call.
        if (MatchFoundOpen)
        {
            var mine = matchMine;
            var declined = matchDeclined;
            ShowMatchFound(matchSeats, matchAccepted, matchDeadline, matchTotal, mine, matchCasual);
            matchDeclined = declined;
            RefreshMatchFound();
        }
        else Find<VisualElement>("matchFoundLayer").AddToClassList("is-hidden");
    }
    /// <summary>
    /// deadline is a realtimeSinceStartup timestamp and total is the full countdown length in
    /// seconds. Seats 0 with 3 accepted becomes 1 seat with 1 accepted, and total is kept at least
    /// 1 so TickMatchBar never divides by zero.
    /// </summary>
    public void ShowMatchFound(int seats, int accepted, float deadline, float total, bool mine, bool casual = false)
    {
        if (root == null) return;
        if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
        // Only the skin preview dialog is closed; any other dialog stays beneath the overlay.
        if (dialog == "skinPreviewPanel") CloseDialog();
        Find<VisualElement>("matchFoundHost").BringToFront(); // above everything
        Find<Label>("homeNotice").BringToFront(); // and its own feedback, should the request fail
        matchSeats = Mathf.Max(1, seats);
        matchAccepted = Mathf.Clamp(accepted, 0, matchSeats);
        matchDeadline = deadline;
        matchTotal = Mathf.Max(1f, total);
        matchMine = mine;
        matchDeclined = false;
        matchCasual = casual;
        MatchFoundOpen = true;
        Find<Label>("matchFoundMode").text = LocalizedMatchTitle(matchSeats, matchCasual);
        var seatsEl = Find<VisualElement>("matchFoundSeats");
        // One seat icon per seat; RefreshMatchFound marks the first matchAccepted of them as
        // accepted.
        seatsEl.Clear();
        for (int i = 0; i < matchSeats; i++)
        {
            var seat = new RiftIcon {icon = "helmet"};
            seat.AddToClassList("match-seat");
            seatsEl.Add(seat);
        }
        Find<VisualElement>("matchFoundLayer").RemoveFromClassList("is-hidden");
        // No shade while the overlay is open.
        Find<VisualElement>("dialogShade").SetEnabled(false);
        RefreshMatchFound();
        Find<Button>("matchAccept").Focus();
    }
    // This player's own acceptance only ever moves forward.
    public void UpdateMatchFound(int accepted, bool mine)
    {
        // Updates arriving while the overlay is hidden are ignored.
        if (!MatchFoundOpen) return;
        matchAccepted = Mathf.Clamp(accepted, 0, matchSeats);
        // A false value never clears an acceptance already made.
        if (mine) matchMine = true;
        RefreshMatchFound();
    }
    public void HideMatchFound()
    {
        MatchFoundOpen = false;
        matchMine = matchDeclined = false;
        // The flags are reset even before the screen exists, so a later bind does not redraw a
        // stale overlay.
        if (root != null)
        {
            Find<VisualElement>("matchFoundLayer").AddToClassList("is-hidden");
            Find<VisualElement>("dialogShade").SetEnabled(true);
        }
    }
    void RefreshMatchFound()
    {
        Find<Label>("matchFoundMode").text = LocalizedMatchTitle(matchSeats, matchCasual);
        var seats = Find<VisualElement>("matchFoundSeats");
        // With 3 accepted of 4 seats, seats 0 to 2 get is-accepted and seat 3 does not.
        for (int i = 0; i < seats.childCount; i++) seats[i].EnableInClassList("is-accepted", i < matchAccepted);
        Find<Label>("matchFoundCount").text = RiftText.Get("menu.matchfound.se9ef9cc2cf", matchAccepted, matchSeats);
        // Both buttons work only before the deadline and before any answer, so they go disabled
        // once time runs out.
        var running = Time.realtimeSinceStartup < matchDeadline && !matchMine && !matchDeclined;
        var accept = Find<Button>("matchAccept");
        accept.text = matchMine ? RiftText.Get("menu.matchfound.sea0a7fb1d1") : RiftText.Get("friends.accept");
        accept.SetEnabled(running);
        var decline = Find<Button>("matchDecline");
        decline.EnableInClassList("is-invisible", matchMine);
        decline.SetEnabled(running);
        TickMatchBar();
    }
    void TickMatchBar()
    {
        // With a total of 10 s and 4 s left the fill is 40%, and past the deadline it clamps to
        // 0%.
        var left = Mathf.Clamp01((matchDeadline - Time.realtimeSinceStartup) / matchTotal);
        Find<VisualElement>("matchFoundTimeFill").style.width = Length.Percent(left * 100f);
    }
    void TickMatchFound()
    {
        if (MatchFoundOpen)
        {
            TickMatchBar();
            // Checking enabledSelf makes this refresh run only once after expiry, because the
            // refresh disables the button.
            if (Time.realtimeSinceStartup >= matchDeadline && Find<Button>("matchAccept").enabledSelf) RefreshMatchFound();
        }
        // The search penalty counts down whether or not the overlay is open.
        if (Time.unscaledTime < penaltyTickAt) return;
        // The penalty is sampled every quarter second of unscaled time.
        penaltyTickAt = Time.unscaledTime + .25f;
        var left = SearchPenaltyLeft();
        // The UI is refreshed only when the whole-second value changes.
        if (left == penaltyShown) return;
        var wasOn = penaltyShown > 0;
        penaltyShown = left;
        // The selection is refreshed while counting and once more when it reaches zero, at which
        // point SearchPenaltyUntil is reset so later checks return 0 directly.
        if (left > 0 || wasOn)
        {
            if (left == 0) SearchPenaltyUntil = 0f;
            RefreshSelection();
        }
    }

    // ============================================================
    //  Dodge penalty countdown
    // ============================================================
    bool PenaltyMode => mode == "ranked" || mode == "casual";
    /// <summary>
    /// Rounds up, so 0.2 s left shows as 1. A non-positive SearchPenaltyUntil means no penalty.
    /// </summary>
    int SearchPenaltyLeft() =>
        SearchPenaltyUntil > 0f ? Mathf.Max(0, Mathf.CeilToInt(SearchPenaltyUntil - Time.realtimeSinceStartup)) : 0;
    void ApplySearchPenalty()
    {
        var left = SearchPenaltyLeft();
        var note = Find<Label>("playNote");
        // The note is shown only in ranked or casual mode while time remains.
        var shown = PenaltyMode && left > 0;
        note.text = shown ? LocalizedUnavailable(left) : "";
        note.EnableInClassList("is-hidden", !shown);
    }

    // ============================================================
    //  Presentation formatters
    // ============================================================
    static string LocalizedTier(int rating) => LocalizedTier(RankedRules.Current, RankedRules.Tier(RankedRules.Current, rating));
    static string LocalizedTier(RankedDocument rules, int tier)
    {
        // Tiers below the arena count get a Roman numeral clamped to I–X, so tier 12 shows X and a
        // negative tier shows I. Higher tiers get the league name.
        if (tier < rules.arenas) return RiftText.Get("menu.rank.arena", (new[]{"I","II","III","IV","V","VI","VII","VIII","IX","X"})[Math.Clamp(tier, 0, 9)]);
        return RiftText.Get("rank.league_guardians");
    }
    /// <summary>
    /// index must be a valid position in Catalog.Maps.
    /// </summary>
    static string MapName(int index) => RiftText.Content("map." + Catalog.Maps[index].id, "name", Catalog.Maps[index].name);
    static string CosmeticName(string category, string id)
    {
        if (!string.IsNullOrEmpty(id)) return RiftText.Content("cosmetic." + id, "name", ProfileCatalog.Cosmetic(category, id)?.name ?? id);
        // An empty id gives the category's "none" text; any category other than frame or banner
        // falls through to the title-removal text.
        return RiftText.Get(category == "frame" ? "profile.cosmetics.frame.none" : category == "banner" ? "profile.cosmetics.banner.none" : "collection.titles.remove");
    }
    /// <summary>
    /// An empty id gives an empty string rather than a lookup.
    /// </summary>
    static string ProfileTitle(string id) => string.IsNullOrEmpty(id) ? "" : RiftText.Content("cosmetic." + id, "name", ProfileCatalog.Title(id));
    static string SkinName(string id) => RiftText.ContentOr("skin." + id, "name", SkinCatalog.Find(id)?.name ?? id);
    static string MusicName(string id) => RiftText.ContentOr("music." + id, "display", GameMusic.Find(id)?.display ?? id);
    static string LocalizedQuality(string quality) => RiftText.Get("menu.quality." + quality);
    static string LocalizedChest(string quality) => RiftText.Get("chests.quality." + quality);
    /// <summary>
    /// These properties build a new array on every access, so they follow the current language.
    /// </summary>
    string[] levels => new[] { RiftText.Get("menu.modes.s2ab33adc20"), RiftText.Get("menu.modes.se2bc5f6768"), RiftText.Get("menu.modes.s9b673c3571"), RiftText.Get("menu.modes.s1f25ff41e4") };
    string[] chestNames => new[] { RiftText.Get("rarity.common"), RiftText.Get("chest_quality.improved"), RiftText.Get("rarity.rare"), RiftText.Get("rarity.epic") };
    /// <summary>
    /// A null mode gives an empty string, and any kind other than private or casual uses the ranked
    /// key.
    /// </summary>
    static string LocalizedGroupTitle(GroupMode m, string dot = " · ") => m == null ? "" :
        RiftText.Get(m.kind == "private" ? "menu.mode.private_players" : m.kind == "casual" ? "menu.mode.casual_players" : "menu.mode.ranked_players", m.players, dot);
    /// <summary>
    /// Two players use the duel title; any other count uses the group title with that count.
    /// </summary>
    static string LocalizedMatchTitle(int count, bool casual = false) => count == 2
        ? RiftText.Get(casual ? "menu.mode.casual_duel" : "menu.mode.ranked_duel")
        : LocalizedGroupTitle(new GroupMode { kind = casual ? "casual" : "ranked", players = count });
    static string LocalizedUnavailable(int seconds) => RiftText.Get("menu.queue.unavailable", MatchAccept.Clock(seconds));
    /// <summary>
    /// Grouping separators of the text culture, with no decimals.
    /// </summary>
    static string Number(long value) => value.ToString("N0", RiftText.Culture);
    /// <summary>
    /// chance is in hundredths of a percent: 2500 gives "25%", 1250 gives "12.5%" and 1234 gives
    /// "12.34%", with the culture's decimal separator.
    /// </summary>
    static string OddsPercent(int chance) => (chance / 100f).ToString(chance % 100 == 0 ? "0" : (chance % 10 == 0 ? "0.0" : "0.00"), RiftText.Culture) + "%";
    public bool HasLobby => lobbyCode != "";
    static string ListAnd(IReadOnlyList<string> items)
    {
        if (items == null || items.Count == 0) return "";
        var text = items[0];
        // Items are folded left: [a, b, c] becomes the "and" form of (the comma form of a and b)
        // and c. A single item is returned unchanged.
        for (int i = 1; i < items.Count; i++) text = RiftText.Get(i == items.Count - 1 ? "menu.list.and" : "menu.list.comma", text, items[i]);
        return text;
    }

    // The amount texts the game shows in the current language, cached per
    // locale, so phone layouts can keep each amount together.
    static IReadOnlyList<string> AmountUnits()
    {
        // A null locale is treated as an empty code.
        var locale = RiftText.LocaleCode ?? "";
        if (amountUnits != null && amountUnitsLocale == locale) return amountUnits;
        var units = new List<string>();
        // Skips empty results and duplicates.
        void Add(string unit) { if (!string.IsNullOrEmpty(unit) && !units.Contains(unit)) units.Add(unit); }
        // Each unit key is rendered at several counts, so every distinct form the language
        // produces for these counts is collected.
        foreach (long n in new[] { 1, 2, 3, 5, 11, 21, 22, 25, 100, 300 })
        {
            Add(RiftText.Get("menu.amount.coins", n));
            Add(RiftText.Get("menu.amount.crystals", n));
            Add(RiftText.Get("menu.quests.sc69d38ed41", n.ToString("N0", RiftText.Culture)));
        }
        // Cached only once the text tables are ready and produced units, so an
        // empty list is never kept.
        if (RiftText.IsReady && units.Count > 0) { amountUnits = units; amountUnitsLocale = locale; }
        return units;
    }
    static string PhoneAmounts(string text)
    {
        // Outside the phone layout the text is returned unchanged.
        if (!PhoneLayout.Active) return text;
        // The unit list follows the current language.
        return RiftCjkText.KeepAmounts(text, AmountUnits());
    }
    static string OfflineText() => RiftText.Get("error.authored.de24698b323b");
    /// <summary>
    /// Uses server time when an account exists, otherwise the device's UTC clock.
    /// </summary>
    DateTime MenuNow() => account != null ? Utc(account.ServerNow) : DateTime.UtcNow;
    /// <summary>
    /// Local values are converted, while Unspecified and Utc values are only relabelled as UTC,
    /// without shifting.
    /// </summary>
    static DateTime Utc(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    static DateTime Utc(DateTimeOffset value) => value.UtcDateTime;
    // A text's rough width expressed in em, so how wide it renders is known
    // BEFORE it is shown.
    static float TextEm(string text)
    {
        // "ab 中" measures .55 + .55 + .3 + 1 = 2.4 em.
        if (string.IsNullOrEmpty(text)) return 0f;
        float width = 0f;
        foreach (var ch in text)
            width += ch switch { '\u2060' or '\u200b' => 0f,   // zero-width marks take no room
                                 ' ' or '\u00a0' => .3f,
                                 < (char)0x2e80 => 0.55f,    // Latin, ~.55-.6 em
                                 _ => 1f };                        // CJK is a full em wide
        return width;
    }
    // The widest single word — unwrappable text cannot be given more room.
    static float LongestWordEm(string text)
    {
        float widest = 0f;
        if (string.IsNullOrEmpty(text)) return 0f;
        // Words are split on plain and no-break spaces; "ab 中文" gives the widest word 中文 at 2 em.
        foreach (var word in text.Split(new[] { ' ', '\u00a0' }))
            widest = Mathf.Max(widest, TextEm(word));
        return widest;
    }

    // Makes a string unbreakable for measuring: spaces become no-break spaces
    // and word joiners go between adjacent CJK characters.
    static string Unbroken(string text)
    {
        // Null comes back as an empty string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var builder = new System.Text.StringBuilder(text.Length * 2);
        for (int i = 0; i < text.Length; i++)
        {
            var ch = text[i] == ' ' ? '\u00a0' : text[i];
            // A word joiner goes between two non-whitespace characters when either is at or above
            // U+2E80. "中文 ab" becomes 中, joiner, 文, no-break space, ab. Whitespace is tested on
            // the original text, so no joiner is put beside the converted space.
            if (i > 0 && !char.IsWhiteSpace(text[i - 1]) && !char.IsWhiteSpace(text[i])
                      && (text[i - 1] >= (char)0x2e80 || text[i] >= (char)0x2e80))
                builder.Append('\u2060');
            builder.Append(ch);
        }
        return builder.ToString();
    }
    // Localizes a short-lived view; its bindings are released when it leaves
    // the panel.
    static void LocalizeTransient(VisualElement target, string resource)
    {
        var scope = new BrineTix.Localization.LocalizedUIToolkitScope(target);
        BrineTix.Localization.AuthoredScreenBindings.Apply(scope, "UI/Toolkit/" + resource);
        // The scope is not kept in screenLocalization, so this detach handler is what disposes it.
        // The target check means only the element's own detach disposes the scope.
        target.RegisterCallback<DetachFromPanelEvent>(evt => { if (evt.target == target) scope.Dispose(); });
    }
}
}
