/*
 * Builds the home screen's music collection tab. It rebuilds the song list, grouped by section and
 * theme, with rows that show ownership, the preview download state and slot or buy actions; the
 * row buttons call RefreshMusic again, so the list is rebuilt after every press.
 * TickMusicDownloads compares a signature string of preview and slot download state on each tick
 * and refreshes the tab or the shop detail only when it changes. The same partial class holds
 * per-tick checks that put up an assigned-nickname notice or an optional PC update offer only when
 * nothing else is in the way. It also holds the phone layout binding, which wraps rails and mode
 * views in hidden-scrollbar ScrollViews and keeps the selected navigation item in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        // --- music collection tab ---------------------------------------------
        // The player's songs and the two slots: menu and battle.
        private void RefreshMusic()
        {
            // The four collection elements are hidden on every refresh, so the music tab always
            // shows without the toolbar, loadout bar, empty notice or body.
            foreach (string empty in new[] { "collectionToolbar", "collectionLoadoutBar", "collectionEmpty", "collectionBody" })
                Find<VisualElement>(empty).EnableInClassList("is-hidden", true);
            var owned = GameMusic.OwnedIds();
            var tracks = GameMusic.Tracks;
            // Counts only tracks in the catalogue whose id is owned; an owned id with no matching
            // track adds nothing, so the summary reads, for example, 3 of 10.
            int ownedCount = tracks.Count(track => owned.Contains(track.id));
            Find<Label>("collectionSummary").text = RiftText.Get("content.collection.available",
                ownedCount, tracks.Count);
            string menu = GameMusic.Slot(false), battle = GameMusic.Slot(true);
            // A slot id that resolves to no track shows a dash; otherwise the localized display
            // name is shown, with the track's own display text as fallback.
            Find<Label>("musicMenuSlot").text = GameMusic.Find(menu) == null ? "—" : RiftText.ContentOr("music." + menu, "display", GameMusic.Find(menu).display);
            Find<Label>("musicBattleSlot").text = GameMusic.Find(battle) == null ? "—" : RiftText.ContentOr("music." + battle, "display", GameMusic.Find(battle).display);
            // Precedence: a preview volume at or below zero wins (the phone hint if it is
            // non-null, else the general one), then the normal hint once both slot tracks are
            // downloaded, else the downloading notice.
            Find<Label>("musicHint").text = GameMusic.PreviewVolume <= 0f
                ? (PhoneMusicOffHint() ?? RiftText.Get("content.ui.music_off_hint"))
                : GameMusic.Downloaded(menu) && GameMusic.Downloaded(battle)
                    ? RiftText.Get("content.ui.music_hint")
                    : RiftText.Get("content.music.slot_downloading");
            var list = Find<VisualElement>("musicList");
            // The offset is taken before Clear and restored at the end, so rebuilding after a
            // press keeps the list where the player left it.
            var scrollOffset = Find<ScrollView>("musicScroll").scrollOffset;
            list.Clear();
            // Sections are drawn in MusicSections order, and a track whose section is not listed
            // there is not shown.
            foreach (var (section, caption) in MusicSections)
            {
                var ofSection = tracks.Where(track => track.section == section).ToList();
                // A section with no tracks gets no heading either.
                if (ofSection.Count == 0) continue;
                var heading = new VisualElement();
                heading.AddToClassList("music-section-heading");
                var headingLabel = new Label(caption);
                headingLabel.AddToClassList("music-section-title");
                heading.Add(headingLabel);
                var rule = new VisualElement();
                rule.AddToClassList("music-section-rule");
                heading.Add(rule);
                list.Add(heading);
                // sections other than the themes list their tracks as they come
                if (section != "theme")
                {
                    foreach (var track in ofSection) list.Add(MusicRow(track, owned, menu, battle));
                    continue;
                }
                // each theme with tracks gets a caption above its songs; the
                // known themes lead, any others follow in track order
                foreach (var theme in MusicThemes.Concat(ofSection.Select(track => track.theme)).Distinct())
                {
                    // Distinct gives each theme a single caption even when its tracks are not
                    // adjacent in track order.
                    var ofTheme = ofSection.Where(track => track.theme == theme).ToList();
                    if (ofTheme.Count == 0) continue;
                    // The caption text comes from the theme's first track.
                    var themeCaption = new Label(RiftText.ContentOr("music." + ofTheme[0].id, "theme_caption", ofTheme[0].themeCaption));
                    themeCaption.AddToClassList("music-theme-caption");
                    list.Add(themeCaption);
                    foreach (var track in ofTheme) list.Add(MusicRow(track, owned, menu, battle));
                }
            }
            Find<ScrollView>("musicScroll").scrollOffset = scrollOffset;
        }

        /// <summary>
        /// Builds one row; the owned set and both slot ids are passed in, so a refresh reads them
        /// once rather than once per row.
        /// </summary>
        private VisualElement MusicRow(GameMusic.Track track, HashSet<string> owned, string menu, string battle)
        {
            bool isOwned = owned.Contains(track.id);
            bool previewing = GameMusic.Preview == track.id;
            // downloading / failed state of the preview
            string fetch = MusicFetchText(track.id, out bool fetching, out bool failed);
            // A failed download also counts as fetching, so a failed preview is never shown as
            // playing.
            bool playing = previewing && !fetching;
            var row = new VisualElement { name = "musicRow_" + track.id };
            row.AddToClassList("music-row");
            row.EnableInClassList("is-locked", !isOwned);
            row.EnableInClassList("is-playing", playing);
            // Equipped covers either slot, so a track in both slots gets the class once.
            row.EnableInClassList("is-equipped", track.id == menu || track.id == battle);
            row.EnableInClassList("is-downloading", fetching);
            row.EnableInClassList("is-failed", failed);

            // Cover and image ignore pointer events, so clicks land on the row's buttons.
            var cover = new VisualElement { pickingMode = PickingMode.Ignore };
            cover.AddToClassList("music-cover");
            var image = new Image { image = MusicArtwork(track), scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
            image.AddToClassList("music-cover-image");
            cover.Add(image);
            row.Add(cover);

            // preview button: listen, stop, or retry after a failed download
            var playButton = new Button(() => { PressMusicPreview(track.id); RefreshMusic(); })
            {
                // Tooltip: stop while previewing without a failure, retry after a failure, listen
                // otherwise; the click re-renders the whole list.
                name = "musicPreview_" + track.id,
                tooltip = previewing && !failed ? RiftText.Get("content.ui.stop") : failed ? RiftText.Get("common.retry") : RiftText.Get("content.ui.listen"),
            };
            playButton.AddToClassList("music-preview");
            // Failure sets fetching as well, so the downloading class is kept only for fetches
            // that have not failed.
            playButton.EnableInClassList("is-downloading", fetching && !failed);
            playButton.EnableInClassList("is-failed", failed);
            // Icon order: download during any fetch (failed included), stop while playing, play
            // otherwise.
            var playIcon = new RiftIcon { icon = fetching ? "download" : playing ? "stop" : "play" };
            playIcon.AddToClassList("music-preview-icon");
            playButton.Add(playIcon);
            row.Add(playButton);

            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("music-row-copy");
            var nameLabel = new Label(RiftText.ContentOr("music." + track.id, "display", track.display));
            nameLabel.AddToClassList("music-row-name");
            copy.Add(nameLabel);
            // where the track comes from; while downloading the fetch line
            // stands alone
            string obtained = MusicSource(track);
            // Achievement tracks reuse the MusicSource text, shop and pass tracks get their own
            // line, and any other source gives an empty string.
            string sourceText = track.source == "achievement" ? obtained : track.source == "shop" ? RiftText.Get("content.ui.bought_shop")
                : track.source == "battle_pass" ? RiftText.Get("content.music.pass_level", track.passLevel) : "";
            // Status precedence: fetch text, then playing (a muted variant at zero volume), then
            // owned (default-slot, source or generic), then how to obtain it. An owned shop track
            // that is not previewing reads owned_source with the bought-in-shop text.
            var statusLabel = new Label(fetching ? fetch
                : playing ? (GameMusic.PreviewVolume <= 0f ? RiftText.Get("content.ui.preview_muted") : RiftText.Get("content.ui.playing"))
                : isOwned ? (track.defaultSlot != "" ? RiftText.Get("content.ui.owned_default")
                    : sourceText != "" ? RiftText.Get("content.music.owned_source", sourceText) : RiftText.Get("content.ui.owned_track"))
                : obtained != "" ? obtained : RiftText.Get("content.ui.not_obtainable"));
            statusLabel.AddToClassList("music-row-status");
            copy.Add(statusLabel);
            // Runs once the status label has its final text.
            PhoneMusicRow(track, isOwned, statusLabel);
            row.Add(copy);

            var durationLabel = new Label(MusicDuration(track));
            durationLabel.AddToClassList("music-duration");
            row.Add(durationLabel);

            var actions = new VisualElement();
            actions.AddToClassList("music-actions");
            // Locked only when the track is neither owned nor buyable, matching the lock branch
            // below.
            actions.EnableInClassList("is-locked", !isOwned && track.source != "shop");
            if (isOwned)
            {
                actions.Add(MusicSlotButton(track.id, "menu", RiftText.Get("content.ui.menu_slot"), track.id == menu));
                actions.Add(MusicSlotButton(track.id, "battle", RiftText.Get("content.ui.battle_slot"), track.id == battle));
            }
            else if (track.source == "shop")
            {
                // buyable in the shop: opens it on this track
                var buy = new StandardButton { name = "musicBuy_" + track.id, text = RiftText.Get("content.ui.buy") };
                // Opening the shop does not refresh this list; the shop is drawn instead.
                buy.clicked += () => OpenShopItem("music", track.id);
                buy.AddToClassList("music-slot-button");
                buy.AddToClassList("music-buy-button");
                PhoneMusicBuy(buy, track);
                actions.Add(buy);
            }
            else
            {
                var lockIcon = new RiftIcon { icon = "lock" };
                lockIcon.AddToClassList("music-lock");
                actions.Add(lockIcon);
                var lockLabel = new Label(track.source == "achievement" ? RiftText.Get("content.ui.achievement_source")
                    : track.source == "battle_pass" ? RiftText.Get("content.ui.pass")
                    : RiftText.Get("content.ui.unavailable"));
                lockLabel.AddToClassList("music-locked");
                actions.Add(lockLabel);
            }
            row.Add(actions);
            return row;
        }

        // opens the shop on the given tab and item
        private void OpenShopItem(string tab, string id)
        {
            // Tab, selection and quantity are set after OpenShop and before RefreshShop, so the
            // refresh draws the chosen item with a quantity of one.
            OnlineFeature(RiftText.Get("content.ui.shop"), () =>
            {
                OpenShop();
                shopTab = tab;
                shopSelection = id;
                shopQuantity = 1;
                RefreshShop();
            });
        }

        /// <summary>
        /// Theme decides first, then the named tracks, then the battle section, with the arena
        /// picture for everything else; each call loads the texture through Resources.
        /// </summary>
        private static Texture2D MusicArtwork(GameMusic.Track track)
        {
            if (track.theme == "elves") return Resources.Load<Texture2D>("UI/Battle/tavern-elves");
            if (track.theme == "undead") return Resources.Load<Texture2D>("UI/Battle/tavern-undead");
            if (track.theme == "wolves") return Resources.Load<Texture2D>("UI/Battle/tavern-wolves");
            if (track.theme == "humans") return Resources.Load<Texture2D>("UI/Home/arena-01-home");
            if (track.id == "old_tower_inn" || track.id == "bards_tale") return Resources.Load<Texture2D>("UI/Battle/tavern-hall");
            if (track.id == "celtic_loop") return Resources.Load<Texture2D>("UI/Battle/tavern-elves");
            // battle tracks without a picture of their own show the castle
            if (track.section == "battle") return Resources.Load<Texture2D>("UI/Home/castle-home");
            return Resources.Load<Texture2D>("UI/Home/arena-01-home");
        }

        private static string MusicDuration(GameMusic.Track track)
        {
            // For example, 125.4 seconds rounds to 125 and shows as 2:05; zero or a negative
            // length gives a dash.
            int seconds = Mathf.RoundToInt(track.duration);
            // no length known: a dash rather than an invented figure
            return seconds <= 0 ? "—" : (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        // downloading, offline or failed state of the track being previewed;
        // empty for any other track or when there is nothing to report
        private static string MusicFetchText(string id, out bool fetching, out bool failed)
        {
            // Both outs are cleared first, so every early return reports neither fetching nor
            // failure.
            fetching = failed = false;
            if (GameMusic.Preview != id) return "";
            var state = GameMusic.TrackState(id, out float progress);
            // Ready, loading and missing states give no text and leave fetching false, so a
            // loading preview counts as playing in the row.
            if (state == MusicClipState.Ready || state == MusicClipState.Loading || state == MusicClipState.Missing) return "";
            // Any other state counts as fetching, and only Failed counts as a failure.
            fetching = true;
            failed = state == MusicClipState.Failed;
            // Progress is clamped and floored, and the result is capped at 99: 0.996 gives 99, 1.0
            // still shows 99, and a negative value shows 0.
            return failed
                ? RiftText.Get("content.music.download_failed")
                : state == MusicClipState.Offline
                    ? RiftText.Get("content.music.download_offline")
                    : RiftText.Get("content.music.downloading", Mathf.Min(99, Mathf.FloorToInt(Mathf.Clamp01(progress) * 100f)));
        }

        // listen, stop, or retry after a failed download
        private static void PressMusicPreview(string id)
        {
            // MusicFetchText is called here only for its failure flag.
            MusicFetchText(id, out _, out bool failed);
            // After a failure the download is retried and the preview restarted, even when this
            // track is already the preview.
            if (failed) { GameMusic.RetryDownload(id); GameMusic.StartPreview(id); return; }
            // Otherwise the press toggles: it stops the current preview or starts this one in its
            // place.
            if (GameMusic.Preview == id) GameMusic.StopPreview(); else GameMusic.StartPreview(id);
        }

        // download states change without a press, so the open music tab and
        // shop are refreshed when the preview's state or the slots' downloads
        // change
        private void TickMusicDownloads()
        {
            // The music side counts only when the collection is open on the music tab.
            bool music = collectionOpen && collectionTab == "music";
            bool shop = shopOpen;
            if (!music && !shop)
            {
                // Clearing the signature when neither view is open makes the next opening a first
                // tick.
                musicFetchSignature = "";
                return;
            }
            string preview = GameMusic.Preview;
            // The fetch text carries the percentage, so each percent of progress changes the
            // signature and redraws, for example "id|Downloading 40%|True".
            string clip = preview == "" ? "" : MusicFetchText(preview, out bool fetching, out _) + "|" + fetching;
            string signature = preview + "|" + clip
                + (music ? "|" + GameMusic.Downloaded(GameMusic.Slot(false)) + GameMusic.Downloaded(GameMusic.Slot(true)) : "");
            if (signature == musicFetchSignature) return;
            bool first = musicFetchSignature == "";
            musicFetchSignature = signature;
            // A first tick with no preview only records the signature.
            if (first && preview == "") return; // the entry to a clean tab is not a transition
            if (music) RefreshMusic();
            if (shop) RefreshShopDetail();
        }

        private Button MusicSlotButton(string id, string slot, string text, bool current)
        {
            // The current slot's label is prefixed with a check mark and a no-break space, which
            // keep the mark on the word.
            var button = new StandardButton { name = "musicSlot_" + slot + "_" + id, text = current ? "✓\u00A0" + text : text };
            button.clicked += () => { GameMusic.SetSlot(slot, id); RefreshMusic(); };
            button.AddToClassList("music-slot-button");
            button.EnableInClassList("is-current", current);
            // The current slot's button is disabled, so it cannot be set again.
            button.SetEnabled(!current);
            PhoneMusicSlot(button, text, current);
            return button;
        }

        // The account's nickname was assigned rather than chosen. The notice
        // waits until a message can be put up — never over a game, a lobby or
        // another dialog.
        private void TickAssignedNickname()
        {
            // If the notice was showing but the panel or its action has changed, the flag is
            // dropped and the cancel button gets back its usual label.
            if (assignedShowing && (dialog != "messagePanel" || messageAction != assignedAction))
            {
                // the player dismissed it another way; the panel is theirs again
                assignedShowing = false;
                Find<Button>("messageCancel").text = RiftText.Get("common.cancel");
            }
            // Waits while the notice is up, while there is no assigned name, while the account is
            // busy, while any dialog, chest opening or lobby is present, or while the screen is
            // inactive.
            if (assignedShowing || account.AssignedNickname == "" || account.Busy || dialog != "" || chestOpening || HasLobby || !gameObject.activeInHierarchy) return;
            string name = account.AssignedNickname;
            string reason = account.AssignedReason == "refused" ? RiftText.Get("menu.nickname.assigned_refused", name) : RiftText.Get("menu.nickname.assigned_taken", account.AssignedFrom, name);
            // The assigned name is cleared before the notice is shown, so each assignment is
            // announced once.
            account.ClearAssignedNickname();
            // change opens the profile and the rename; keep just closes
            assignedAction = () => { assignedShowing = false; Find<Button>("messageCancel").text = RiftText.Get("common.cancel"); ShowProfile(); ShowRename(); };
            ShowMessage(RiftText.Get("menu.nickname.assigned_title"), "", reason, assignedAction, RiftText.Get("menu.nickname.assigned_change"), true);
            // The cancel label is set after ShowMessage, and both exit paths (the change action
            // and the reset above) put the common label back.
            Find<Button>("messageCancel").text = RiftText.Get("menu.nickname.assigned_keep");
            assignedShowing = true;
        }

        // Checks once per session once the account is ready; an available
        // optional update is offered where a notice can be put up — never over
        // a game or another dialog.
        private void TickPcUpdate()
        {
            // Once an offer is made nothing runs again; otherwise the body runs at most once a
            // second of unscaled time, so pausing the game does not stall it.
            if (pcUpdateOffered || Time.unscaledTime < pcUpdateTickAt || !PcUpdate.Supported) return;
            pcUpdateTickAt = Time.unscaledTime + 1f;
            if (!isActiveAndEnabled || account == null || !account.Ready || updateScreen != null || MatchFoundOpen || dialog != "") return;
            // not while searching for a game or while in a group
            if (SoloSearchNow || account.InGroup) return;
            var pcUpdate = PcUpdate.Instance;
            // The first eligible tick only starts the check; later ticks read its result.
            if (!pcUpdateChecked)
            {
                pcUpdateChecked = true;
                pcUpdate.Check(false, account.ServerApiVersion, account.ServerRulesKey, account.ServerMapVersion);
                return;
            }
            if (pcUpdate.State != PcUpdateState.Available || pcUpdate.Required)
            {
                // failed, up to date or required: nothing to offer here
                if (!pcUpdate.Busy && pcUpdate.State != PcUpdateState.Idle) pcUpdateOffered = true;
                return;
            }
            // not over an open settings window
            if (settingsWindow != null && settingsWindow.IsOpen) return;
            pcUpdateOffered = true;
            pcUpdateOffer = new PcUpdateOffer();
            // Closing the offer clears the field that refers to it.
            pcUpdateOffer.Closed += () => pcUpdateOffer = null;
            root.Add(pcUpdateOffer);
        }

        // ----- the phone layout re-arranges the menu into panels; scrolling
        // inside them is bound here, after the other phone bindings ------------
        private void BindPhoneShell()
        {
            // Reset first, so a non-phone layout leaves navScroll null and TickPhoneShell skips
            // its scrolling.
            navScroll = null;
            navItems = null;
            navShown = null;
            // The other phone bindings run before any element is moved into a scroll.
            BindPhonePages();
            BindPhoneProfile();
            BindPhonePass();
            BindPhoneQuests();
            BindPhoneFriends();
            BindPhoneGroup();
            BindPhoneModes();
            BindPhoneDialogs();
            BindPhoneChat();
            if (!PhoneLayout.Active) return;
            // the navigation rail's items scroll; its gradient stays outside
            var rail = root.Q<VisualElement>(null, "navigation-rail");
            // The assignment inside the test picks up an existing nav scroll, so binding twice
            // does not wrap the rail again.
            if (rail != null && (navScroll = rail.Q<ScrollView>("navScroll")) == null)
            {
                navScroll = PhoneScroll("navScroll", "nav-scroll");
                // ToList is taken before the children are moved, since Add reparents them during
                // the loop; gradients stay on the rail.
                foreach (var child in rail.Children().Where(child => !(child is RiftGradient)).ToList()) navScroll.Add(child);
                rail.Add(navScroll);
                ScrollHint.Attach(navScroll);
            }
            // Stays null when there is no rail.
            navItems = navScroll?.Query<Button>(null, "nav-item").ToList();

            // the activity rail's buttons scroll as a whole; the rail moves in
            // front of the arena stage, the event button joins the scroll and
            // the play panel moves onto the stage
            var playPanel = root.Q<VisualElement>("homeActivityRail");
            var stage = root.Q<VisualElement>("homeArenaStage");
            // The existing activity scroll guards against wrapping twice.
            if (playPanel != null && playPanel.Q<ScrollView>("activityScroll") == null)
            {
                var scroll = PhoneScroll("activityScroll", "activity-scroll");
                // Only Button children move into the scroll; other children stay in the panel.
                var items = playPanel.Children().Where(child => child is Button).ToList();
                // the pass card goes right after the daily card
                var passCard = items.FirstOrDefault(child => child.name == "passCard");
                var questsCard = items.FirstOrDefault(child => child.name == "dailyCard");
                if (passCard != null && questsCard != null)
                {
                    items.Remove(passCard);
                    // For example, [passCard, dailyCard, shopCard] becomes [dailyCard, shopCard]
                    // and then [dailyCard, passCard, shopCard].
                    items.Insert(items.IndexOf(questsCard) + 1, passCard);
                }
                foreach (var child in items) scroll.Add(child);
                // The scroll goes first in the panel, ahead of the children that stayed.
                playPanel.Insert(0, scroll);
                var hint = ScrollHint.Attach(scroll);
                // The hint is kept but without its chevron.
                if (hint != null) hint.Chevron = false;
                var playButton = playPanel.Q<VisualElement>(null, "play-panel");
                // The rail is moved only when stage and panel share a parent; it is placed just
                // before the stage, which puts it in front.
                if (stage != null && stage.parent == playPanel.parent)
                {
                    playPanel.parent.Insert(playPanel.parent.IndexOf(stage), playPanel);
                    var eventButton = root.Q<Button>("eventButton");
                    if (eventButton != null) scroll.Add(eventButton);
                    if (playButton != null)
                    {
                        // A pointer-ignoring growth element leads the stage and the play panel
                        // follows it at the end.
                        var growth = new VisualElement { pickingMode = PickingMode.Ignore };
                        growth.AddToClassList("phone-stage-grow");
                        stage.Insert(0, growth);
                        stage.Add(playButton);
                    }
                }
            }
            // every mode's option views scroll inside their content
            foreach (var content in root.Query<VisualElement>(null, "mode-content").ToList())
            {
                // An already wrapped content block is skipped.
                if (content.Q<ScrollView>(null, "mode-scroll") != null) continue;
                // the group page gets its own scroll name
                var grouped = content.Q("groupModeConfirm") != null;
                var scroll = PhoneScroll(grouped ? "groupModeScroll" : "modeScroll", "mode-scroll");
                // Only children with the mode-view class move into the scroll.
                foreach (var child in content.Children().Where(child => child.ClassListContains("mode-view")).ToList()) scroll.Add(child);
                content.Insert(0, scroll);
                ScrollHint.Attach(scroll);
            }
            // BindPhoneHome runs last, after every scroll has been built.
            BindPhoneHome();
        }

        private static ScrollView PhoneScroll(string name, string className)
        {
            // Both scrollbars are hidden; scrolling remains vertical.
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = name, verticalScrollerVisibility = ScrollerVisibility.Hidden, horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            scroll.AddToClassList(className);
            return scroll;
        }

        // ----- keep the selected navigation item in view -----------------------
        private void TickPhoneShell()
        {
            TickPhoneHome();
            TickPhoneGroup();
            if (navScroll == null) return;
            Button selected = null;
            // navItems is set whenever navScroll is set; the first selected item is taken.
            foreach (var item in navItems)
                if (item.ClassListContains("is-selected")) { selected = item; break; }
            // Runs only when the selection changes.
            if (selected == navShown) return;
            navShown = selected;
            if (selected == null) return;
            // after layout, scroll just far enough to show the new selection
            var scroll = navScroll;
            // Deferred through the scheduler, so the measurements reflect the new layout.
            scroll.schedule.Execute(() =>
            {
                // Skips if another item was selected in the meantime or if either element has left
                // the panel.
                if (navShown != selected || selected.panel == null || scroll.panel == null) return;
                var bounds = scroll.contentContainer.WorldToLocal(selected.worldBound);
                var top = bounds.yMin;
                var viewport = scroll.contentViewport.layout.height;
                var range = scroll.contentContainer.layout.height - viewport;
                var offset = scroll.scrollOffset.y;
                // NaN means layout is not ready yet; a range at or below zero means the content
                // fits and needs no scroll.
                if (float.IsNaN(top) || float.IsNaN(viewport) || float.IsNaN(range) || range <= 0f) return;
                // extra room below the item
                const float lift = 44f;
                // With viewport 300, offset 0 and an item spanning 320 to 360, 360 + 44 exceeds
                // 300, so the offset becomes 104, then it is clamped to the range.
                if (top < offset) offset = top;
                else if (bounds.yMax + lift > offset + viewport) offset = bounds.yMax + lift - viewport;
                scroll.scrollOffset = new Vector2(0f, Mathf.Clamp(offset, 0f, range));
            });
        }

        // the dialog shade's classes and the dialog frame's crest key off the
        // panel on top; phone layout only
        private void PhoneDialogShown(string panel)
        {
            if (!PhoneLayout.Active) return;
            var shade = Find<VisualElement>("dialogShade");
            shade.EnableInClassList("dialog-shade--mode",
                panel == "modePanel" || panel == "groupModePanel");
            var hero = panel == "collectionHeroPanel";
            var art = panel == "collectionArtPanel";
            // The phone shade class applies to the hero and art stages and to any panel in
            // PhoneFramedDialogs.
            shade.EnableInClassList("dialog-shade--phone", hero || art || Array.IndexOf(PhoneFramedDialogs, panel) >= 0);
            // the collection hero and art stages cover the whole screen
            shade.EnableInClassList("dialog-shade--fill", hero || art);
            shade.EnableInClassList("dialog-shade--daily", panel == "chestPanel");
            shade.EnableInClassList("dialog-shade--friends", panel == "friendsPanel");
            // The item-source class is dropped on every dialog change, and the shop confirm state
            // is reset.
            shade.RemoveFromClassList("dialog-shade--item-source");
            PhoneShopConfirmReset();
            // the pass upgrade panel shows its frame without the crest
            var pass = panel == PhonePassUpgradePanel;
            shade.EnableInClassList("dialog-shade--pass-upgrade", pass);
            var art2 = this.Find<VisualElement>("dialogCard").Q<WindowFrame>(null, "dialog-art");
            // crested is written only when it needs to change, and ends up as the opposite of
            // pass.
            if (art2 != null && art2.crested == pass) art2.crested = !pass;
            PhoneCompactDialogShown(panel, shade);
            PhoneModesShown(panel);
            PhoneModeListTop();
        }

        // mode lists open scrolled to the top
        private void PhoneModeListTop()
        {
            if (!PhoneLayout.Active) return;
            // Every mode scroll is reset each time a dialog is shown, not only the one that
            // opened.
            root.Query<ScrollView>(null, "mode-scroll").ForEach(scroll => scroll.scrollOffset = Vector2.zero);
        }
    }
}
