/*
 * Lays out the home screen's profile page, part of the phone shop's detail and buy-confirm views,
 * width-driven grid column classes and the in-app update prompt. BindProfile wires the profile
 * buttons and callbacks. ShowProfile, ShowFriendProfile and ShowHomePage switch pages by toggling
 * is-hidden classes and set profileOpen and viewedProfile. The Profile* properties read those two
 * fields to pick between a viewed friend's reply and the signed-in account. RefreshProfile then
 * fills every label and rebuilds the statistics cards. PhoneShopConfirm restyles the shared
 * message dialog and PhoneShopConfirmReset undoes it, with the phoneShopConfirmStyled flag linking
 * the two.
 */
using System;
using System.Collections.Generic;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Sizes the shop detail's cover or stage so the detail page fills the scroll viewport
        /// without scrolling, then fits any portrait circle or music disc inside it; nothing
        /// happens while shopTabsScroll is unset or the page is hidden.
        /// </summary>
        private void PhoneShopFitStage()
        {
            if (shopTabsScroll == null) return;
            var page = Find<VisualElement>("shopDetail");
            var scroll = root.Q<ScrollView>("shopDetailScroll");
            if (page == null || scroll == null || page.ClassListContains("is-hidden")) return;
            var skin = page.ClassListContains("shop-detail--skin");
            // Any page without the chest class counts here, so a skin page also takes the 280 cap
            // and the larger emblem and disc limits below.
            var improve = !page.ClassListContains("shop-detail--chest");
            var field = Find<VisualElement>(skin ? "shopDetailCover" : "shopDetailStage");
            var view = scroll.contentViewport.layout.height;
            var rail = scroll.contentContainer.layout.height;
            var here = field.layout.height;
            // Layout heights are NaN until the first layout pass, and a viewport under 60 px is
            // skipped rather than squeezing the stage to its floor.
            if (float.IsNaN(view) || float.IsNaN(rail) || float.IsNaN(here) || view < 60) return;
            // Content height without the stage. With view 700, rail 650 and here 200, rail0 is
            // 450, so the stage gets floor(700 - 450 - 2) = 248, under the 280 cap.
            var rail0 = rail - here;
            var stage = Mathf.Clamp(Mathf.Floor(view - rail0 - 2), PhoneShopStageLeast, improve ? 280 : skin ? 260 : 240);
            // The style is written only when it differs by more than half a pixel, so a repeat
            // call on an unchanged layout sets nothing.
            if (Mathf.Abs(field.resolvedStyle.height - stage) > .5f) field.style.height = stage;
            var emblem = field.Q<VisualElement>(null, "collection-portrait-circle");
            if (emblem != null)
            {
                // The portrait stays 12 px short of the stage and never exceeds its constant cap.
                // A 248 stage yields 236 unless the cap is smaller.
                var px = Mathf.Min(improve ? PhoneEventStageMost : PhoneCollectionStageMax, stage - 12);
                if (Mathf.Abs(emblem.resolvedStyle.width - px) > .5f)
                {
                    emblem.style.width = px;
                    emblem.style.height = px;
                }
            }
            var disc = field.Q<VisualElement>(null, "collection-music-disc");
            if (disc != null)
            {
                // The disc keeps 16 px clear of the stage and is capped at 190 or 170. Setting all
                // four radii to half its side draws it as a circle.
                var dh = Mathf.Min(improve ? 190 : 170, stage - 16);
                if (Mathf.Abs(disc.resolvedStyle.width - dh) > .5f)
                {
                    disc.style.width = dh;
                    disc.style.height = dh;
                    disc.style.borderTopLeftRadius = disc.style.borderTopRightRadius = disc.style.borderBottomLeftRadius = disc.style.borderBottomRightRadius = dh * .5f;
                }
            }
        }

        /// <summary>
        /// Turns the generic message dialog into a purchase confirm, but only while messagePanel is
        /// the open dialog. It swaps the button emphasis so Buy is primary and Cancel standard, and
        /// puts a coin face with the grouped total on the Buy button.
        /// </summary>
        private void PhoneShopConfirm(ShopOffer offer, long total)
        {
            if (shopTabsScroll == null || offer == null || dialog != "messagePanel") return;
            var action = Find<Button>("messageAction");
            var cancel = Find<Button>("messageCancel");
            action.RemoveFromClassList("rg-button--standard");
            action.AddToClassList("rg-button--primary");
            action.AddToClassList("phone-shop-confirm-buy");
            cancel.RemoveFromClassList("rg-button--primary");
            cancel.AddToClassList("rg-button--standard");
            var face = new VisualElement { name = "phoneShopConfirmFace", pickingMode = PickingMode.Ignore };
            face.AddToClassList("phone-shop-buy-face");
            var coin = new MenuGlyph { symbol = MenuSymbol.Coin, pickingMode = PickingMode.Ignore };
            coin.AddToClassList("phone-shop-buy-coin");
            face.Add(coin);
            // The total is grouped with the localization culture, so 12500 may read "12,500" or
            // "12 500" depending on that culture.
            var label = new Label(RiftText.Get("common.buy") + " · " + total.ToString("N0", RiftText.Culture)) { name = "phoneShopConfirmLabel", pickingMode = PickingMode.Ignore };
            label.AddToClassList("phone-shop-buy-label");
            face.Add(label);
            action.Add(face);
            var art = Find<VisualElement>("messageArt");
            FillCollectionArt(art, ShopEntry(offer));
            art.RemoveFromClassList("is-hidden");
            art.AddToClassList("phone-shop-confirm-art");
            // Exactly one of the five rarity classes stays on, the one equal to ShopRarity(offer).
            // A rarity outside 0 to 4 leaves all five off.
            for (var r = 0; r < 5; r++) art.EnableInClassList("phone-shop-confirm-art--" + r, ShopRarity(offer) == r);
            Find<VisualElement>("dialogShade").AddToClassList("dialog-shade--shop-confirm");
            // Marks the dialog as restyled so PhoneShopConfirmReset knows there is something to
            // undo.
            phoneShopConfirmStyled = true;
        }

        /// <summary>
        /// Drops both shop shade classes every time, even when no confirm was styled. The button
        /// and art changes are reverted only when the flag is set, so a second call does no more
        /// than the shade step.
        /// </summary>
        private void PhoneShopConfirmReset()
        {
            Find<VisualElement>("dialogShade")?.RemoveFromClassList("dialog-shade--shop-confirm");
            Find<VisualElement>("dialogShade")?.RemoveFromClassList("dialog-shade--shop-details");
            if (!phoneShopConfirmStyled) return;
            phoneShopConfirmStyled = false;
            var action = Find<Button>("messageAction");
            var cancel = Find<Button>("messageCancel");
            action.RemoveFromClassList("phone-shop-confirm-buy");
            // The face is found by name and removed, so the Buy button goes back to its plain text
            // content.
            action.Q("phoneShopConfirmFace")?.RemoveFromHierarchy();
            cancel.RemoveFromClassList("rg-button--standard");
            cancel.AddToClassList("rg-button--primary");
            var art = Find<VisualElement>("messageArt");
            art.RemoveFromClassList("phone-shop-confirm-art");
            for (var r = 0; r < 5; r++) art.RemoveFromClassList("phone-shop-confirm-art--" + r);
        }

        /// <summary>
        /// Makes a grid pick between 2 and 6 columns from its width, with phone-cols-3 in place
        /// before the first layout.
        /// </summary>
        private static void PhoneGridColumns(VisualElement host, float least)
        {
            if (host == null) return;
            host.AddToClassList("phone-cols-3");
            var pending = false;
            host.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Geometry events can arrive in bursts. The pending flag, captured per host, folds
                // them into one scheduled pass that reads the settled width.
                if (pending) return;
                pending = true;
                host.schedule.Execute(() =>
                {
                    pending = false;
                    var width = host.layout.width;
                    if (float.IsNaN(width) || width <= 0) return;
                    const float gap = 10;
                    // Each column needs least plus a 10 px gap, and the last gap is not needed.
                    // Width 500 with least 150 gives floor(510 / 160) = 3 columns; width 200 gives
                    // 1, which the clamp lifts to 2.
                    var most = Mathf.FloorToInt((width + gap) / (least + gap));
                    var columns = Mathf.Clamp(most, 2, 6);
                    // Loops over all five classes so the old column class is cleared when the
                    // count changes.
                    for (var c = 2; c <= 6; c++) host.EnableInClassList("phone-cols-" + c, c == columns);
                });
            });
        }

        /// <summary>
        /// Offers an in-app update or restart at most once per second. After a restart has been
        /// offered the method does nothing again.
        /// </summary>
        private void TickPlayUpdate()
        {
            if (playRestartOffered || Time.unscaledTime < playUpdateTickAt || !PlayUpdate.Supported) return;
            // The next tick time is pushed before the state checks, so even a blocked tick waits a
            // full second before trying again.
            playUpdateTickAt = Time.unscaledTime + 1;
            // The prompt waits for a calm moment: no open offer, dialog, match-found screen, solo
            // search, group or update screen, and a ready account.
            if (playUpdateOffer != null || !isActiveAndEnabled || account == null || !account.Ready || updateScreen != null
                || MatchFoundOpen || dialog != "" || SoloSearchNow || account.InGroup) return;
            var update = PlayUpdate.Instance;
            // The first eligible tick only starts the check and returns. Later ticks read the
            // resulting State.
            if (!playUpdateChecked) { playUpdateChecked = true; update.Check(); return; }
            if (settingsWindow != null && settingsWindow.IsOpen) return;
            var ready = update.State == PlayUpdateState.Downloaded;
            // A finished download always leads to the restart offer, even after an earlier
            // download offer. A plain Available state is offered once, and only when a flexible
            // update is allowed.
            if (ready) playRestartOffered = true;
            else if (playUpdateOffered || update.State != PlayUpdateState.Available || !update.FlexibleAllowed) return;
            playUpdateOffered = true;
            playUpdateOffer = new PlayUpdateOffer(ready);
            // Clearing the reference on close lets later ticks pass the playUpdateOffer guard
            // again.
            playUpdateOffer.Closed += () => playUpdateOffer = null;
            root.Add(playUpdateOffer);
        }

        /// <summary>
        /// Read-only means a friend's reply is being shown on the open profile page. ShowHomePage
        /// leaves viewedProfile set but clears profileOpen, which is enough to fall back to the
        /// account.
        /// </summary>
        bool ProfileReadonly => viewedProfile != null && profileOpen;
        ProfileProgress ProfileData => ProfileReadonly ? viewedProfile.progress : account.Progress;
        string ProfileNickname => ProfileReadonly ? viewedProfile.nickname : account.Nickname;
        int ProfileRating => ProfileReadonly ? viewedProfile.rating : account.Rating;
        string ProfileUid => ProfileReadonly ? viewedProfile.uid : account.Uid;

        private Texture2D CosmeticTexture(string id)
        {
            // Loads from UI/Profile by the cosmetic id; a null or empty id gives no texture, so
            // the image shows nothing.
            return string.IsNullOrEmpty(id) ? null : Resources.Load<Texture2D>("UI/Profile/" + id);
        }

        private void BindProfile()
        {
        // Each profile panel gets a gradient at index 0, behind its content, and a trim added
        // last, on top of it.
        var page = Find<VisualElement>("profilePage");
            page.Query<VisualElement>(null, "profile-panel").ForEach(panel =>
            {
                var depth = new RiftGradient { startColor = new Color(.06f, .15f, .19f, .40f), endColor = new Color(.01f, .04f, .07f, .20f) };
                depth.AddToClassList("panel-depth");
                panel.Insert(0, depth);
                panel.Add(new ProfileTrim());
            });
            page.RegisterCallback<GeometryChangedEvent>(_ => SizeStage());
            Click("navProfile", ShowProfile);
        Click("renameProfile", ShowRename);
        Click("chooseAvatar", () => ShowCosmetics("avatar"));
        Click("chooseFrame", () => ShowCosmetics("frame"));
        Click("chooseBanner", () => ShowCosmetics("banner"));
        Click("chooseTitle", () => ShowCosmetics("title"));
        Click("profileAchievements", () => OpenAchievements(AllAchievements));
        Click("copyProfileUid", () => GUIUtility.systemCopyBuffer = ProfileUid);
        Click("profileBackToFriends", BackToFriends);
        Click("applyCosmetic", ApplyCosmetic);
        Click("confirmRename", ConfirmRename);
        // The mode button cycles through NextMode, while the three tab buttons jump straight to a
        // mode.
        Click("statisticsMode", () => SetStatisticsMode(NextMode(statisticsMode)));
        Click("statisticsAll", () => SetStatisticsMode("all"));
        Click("statisticsCasual", () => SetStatisticsMode("casual"));
        Click("statisticsRanked", () => SetStatisticsMode("ranked"));
        // Passing false only marks the buttons for the stored mode; no refresh runs while binding.
        SetStatisticsMode(statisticsMode, false);

        // Any press on the root outside the open nickname menu's bounds closes it; presses inside
        // leave it open.
        root.RegisterCallback<PointerDownEvent>(ev => { if (nicknameMenu != null && !nicknameMenu.worldBound.Contains(ev.position)) CloseNicknameMenu(); });
        Find<RiftInput>("newNickname").RegisterValueChangedCallback(ev => RefreshRename());
        // The rank line plays the defeat sound only while it shows text, which RefreshRankCheck
        // keeps in rankCheckLine.
        Find<Label>("playerRankCheck").RegisterCallback<ClickEvent>(_ => { if (rankCheckLine != "") GameAudio.Play("defeat"); });
        }

        // The profile page follows its width as the achievements page does: under PassSideMinPage
        // its panels take the narrow layout.
        private void SizeStage()
        {
            var page = Find<VisualElement>("profilePage");
            // Runs on every geometry change of the page, so the class follows live resizes.
            page.EnableInClassList("profile-narrow", page.layout.width < PassSideMinPage);
        }

        // A menu over the nickname, open while set; a press outside it closes it.
        private VisualElement nicknameMenu;

        private void CloseNicknameMenu()
        {
            // Safe to call with no menu open; the field is cleared so the pointer handler stops
            // checking bounds.
            nicknameMenu?.RemoveFromHierarchy();
            nicknameMenu = null;
        }

        /// <summary>
        /// Opens the player's own profile. Other pages are hidden first, and viewedProfile is
        /// cleared so every Profile* property reads the account.
        /// </summary>
        public void ShowProfile()
        {
            CloseDialog();
            HideEvent();
            HideCollection();
            HideShop();
            HidePass();
            HideQuests();
            HideAchievements();
            profileOpen = true;
            root.AddToClassList("profile-active");
            viewedProfile = null;
            Find<VisualElement>("profilePage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").AddToClassList("is-selected");
            PhoneProfileOpened();
            RefreshProfile();
        }

        /// <summary>
        /// Shows a friend's profile read-only and remembers where the back button should lead.
        /// </summary>
        private void ShowFriendProfile(FriendProfileReply reply, bool fromGroup = false)
        {
            // The back target is chosen before ShowProfile changes the page flags. When a friend's
            // profile is already showing, its stored target is kept, so going from one friend to
            // another still returns to the first page.
            Action back = ProfileReadonly ? friendsBack
                : profileOpen ? (Action)ShowProfile
                : collectionOpen ? ShowCollection
                : shopOpen ? ShowShop
                : eventOpen ? ShowEvent
                : passOpen ? ShowPass
                : questsOpen ? ShowQuests
                : achievementsOpen ? ShowAchievementsPage
                : (Action)ShowHomePage;
            var progress = reply.progress;
            // Missing parts of the reply are filled with empty objects, so RefreshProfile and the
            // statistics code can read them without null checks.
            if (progress.appearance == null) progress.appearance = new ProfileAppearance();
            PhoneGroupProfileSeen(reply);
            if (progress.rankedStreaks == null) progress.rankedStreaks = new RankedState();
            if (progress.all == null) progress.all = new ProfileStatistics();
            if (progress.casual == null) progress.casual = new ProfileStatistics();
            if (progress.ranked == null) progress.ranked = new ProfileStatistics();
            if (progress.seasons == null) progress.seasons = new List<ProfileSeason>();
            // ShowProfile clears viewedProfile and the back target, so they are set only after it
            // has run.
            ShowProfile();
            friendsBack = back;
            viewedProfile = reply;
            profileFromGroup = fromGroup;
            Find<Button>("profileBackToFriends").text = fromGroup ? RiftText.Get("menu.profile.sab73669f5b") : RiftText.Get("profile.back_to_friends");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            root.Q<ScrollView>(null, "profile-scroll").scrollOffset = Vector2.zero;
            // A second refresh is needed because ShowProfile already drew the account's own
            // profile before viewedProfile was set.
            RefreshProfile();
        }

        /// <summary>
        /// Leaves a friend's profile through the stored back action, or the home page if there is
        /// none.
        /// </summary>
        private void BackToFriends()
        {
            var open = friendsBack ?? ShowHomePage;
            // Read before the flags are cleared. Only a profile not opened from a group reopens
            // the friends list.
            var toFriends = !profileFromGroup;
            friendsBack = null;
            viewedProfile = null;
            profileFromGroup = false;
            // State is reset first, so a back action such as ShowProfile draws the player's own
            // profile.
            open();
            if (account.Ready && toFriends) ShowFriends();
        }

        /// <summary>
        /// Returns to the home arena. profileOpen is cleared and the profile nav is deselected, but
        /// viewedProfile is left as is.
        /// </summary>
        public void ShowHomePage()
        {
            CloseDialog();
            HideEvent();
            HideCollection();
            HideShop();
            HidePass();
            HideQuests();
            HideAchievements();
            profileOpen = false;
            root.RemoveFromClassList("profile-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").RemoveFromClassList("is-hidden");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            Find<Button>("navHome").AddToClassList("is-selected");
            RefreshGroup();
            SyncArenaBackground();
        }

        private void FillAppearance(VisualElement container, ProfileAppearance appearance)
        {
            // has-frame tracks whether a frame id is set, so an empty frame can be styled apart
            // from a missing image.
            container.EnableInClassList("has-frame", !string.IsNullOrEmpty(appearance.frame));
            container.Q<Image>("previewAvatar").image = CosmeticTexture(appearance.avatar);
            container.Q<Image>("previewFrame").image = CosmeticTexture(appearance.frame);
            container.Q<Image>("previewBanner").image = CosmeticTexture(appearance.banner);
            // The nickname comes from ProfileNickname, not from the appearance passed in, so it
            // follows the read-only state.
            container.Q<Label>("previewNickname").text = ProfileNickname;
            container.Q<Label>("previewTitle").text = ProfileTitle(appearance.title);
        }

        private void RefreshProfile()
        {
            // The header portrait always shows the signed-in account and is set even while the
            // profile page is closed; the rest needs the page open.
            var appearance = account.Progress.appearance;
            Find<ProfilePortrait>("headerPortrait").SetPortrait(appearance.avatar, appearance.frame);
            if (!profileOpen) return;
            var readonlyProfile = ProfileReadonly;
            if (readonlyProfile) appearance = ProfileData.appearance;
            Find<VisualElement>("profilePage").EnableInClassList("profile-readonly", readonlyProfile);
            FillAppearance(Find<VisualElement>("profileIdentityPreview"), appearance);
            Find<Label>("playerDisplayName").text = ProfileNickname;
            Find<Label>("playerTitle").text = ProfileTitle(appearance.title);
            RefreshGuardianProfile();
            Find<Label>("profileUid").text = "UID " + ProfileUid;
            // The UID row is hidden for an empty UID and styled differently when the title text is
            // empty.
            Find<VisualElement>("profileUidRow").EnableInClassList("is-hidden", ProfileUid == "");
            Find<VisualElement>("profileUidRow").EnableInClassList("no-title", ProfileTitle(appearance.title) == "");
            Find<Label>("cosmeticsTitle").text = readonlyProfile ? RiftText.Get("collection.emotes.battle") : RiftText.Get("profile.cosmetics.heading");
            Find<Label>("playerArena").text = LocalizedTier(ProfileRating);
            Find<Label>("playerRating").text = RiftText.Get("menu.profile.s8facac7a89", ProfileRating);
            RefreshRankCheck();
            Find<Image>("currentAvatar").image = CosmeticTexture(appearance.avatar);
            Find<Image>("currentFrame").image = CosmeticTexture(appearance.frame);
            Find<Image>("currentBanner").image = CosmeticTexture(appearance.banner);
            Find<Label>("currentFrameName").text = CosmeticName("frame", appearance.frame) ?? RiftText.Get("profile.cosmetics.frame.none");
            // The thresholds are in em. A frame name whose longest word passes 4.6 em, or a banner
            // name past 9 em, takes a smaller footnote style.
            Find<Label>("currentFrameName").EnableInClassList("profile-footnote-long", LongestWordEm(Find<Label>("currentFrameName").text) > 4.6f);
            Find<Label>("currentBannerName").text = CosmeticName("banner", appearance.banner) ?? RiftText.Get("profile.cosmetics.banner.none");
            Find<Label>("currentBannerName").EnableInClassList("profile-footnote-long", LongestWordEm(Find<Label>("currentBannerName").text) > 9f);
            Find<Label>("currentTitle").text = ProfileTitle(appearance.title);
            // A friend's counts come from the reply, and the player's own from the account
            // summary, which may be null.
            var achievements = readonlyProfile
                ? new AchievementSummary { claimed = viewedProfile.achievements, total = viewedProfile.achievementsTotal }
                : account.AchievementSummary;
            Find<Label>("achievementCount").text = achievements != null ? achievements.claimed + " / " + achievements.total : "—";
            // highValue is kept at least 1 so a total of 0, or no summary, still gives the bar a
            // valid range.
            Find<ProgressBar>("achievementProgress").highValue = Math.Max(1, achievements != null ? achievements.total : 1);
            Find<ProgressBar>("achievementProgress").value = achievements != null ? achievements.claimed : 0;
            Find<Label>("profileSyncStatus").text = RiftText.Error(account.ProgressSyncError);
            // The sync line is hidden whenever the localized error text is empty.
            Find<Label>("profileSyncStatus").EnableInClassList("is-hidden", string.IsNullOrEmpty(RiftText.Error(account.ProgressSyncError)));
            RefreshStatistics();
            RefreshSeasons();
            RefreshRecentMatches();
            RefreshProfileEmotes();
            // An open rename or cosmetic dialog is refreshed too, so it matches the new profile
            // data.
            if (dialog == "renamePanel") RefreshRename();
            if (dialog == "cosmeticPanel") RefreshCosmeticPreview();
            PhoneProfileRefreshed();
        }

        /// <summary>
        /// Builds the rank check line. A pending check shows its progress note; a confirmed one
        /// shows activity and, when warned, a deadline or a count still to play.
        /// </summary>
        private void RefreshRankCheck()
        {
            var check = account.RankCheck;
            var line = Find<Label>("playerRankCheck");
            var text = RankCheckNote(check);
            var warning = false;
            // The note is empty for a null summary and for any status other than unconfirmed or
            // checking, so only confirmed reaches this branch.
            if (text == "" && check != null && check.status == "confirmed")
            {
                text = RankActivity(check);
                if (check.warn)
                {
                    warning = true;
                    var matters = RankCheck.Parse(check.losesAt);
                    // The deadline is shown in local time with the culture's month-day pattern; an
                    // unparsable value drops the date part.
                    var moment = matters.HasValue ? " " + RiftText.Get("menu.profile.s94229f3412", matters.Value.ToLocalTime().ToString("M", RiftText.Culture)) : "";
                    // With need 5 and activity 3, the remaining count passed in is 2. Once
                    // activity reaches need, the other message is used.
                    text += check.activity < check.need ? RiftText.Get("menu.profile.sd00663fa62", check.need - check.activity, moment) : RiftText.Get("menu.profile.sbfec460ade", moment);
                }
            }
            rankCheckLine = text;
            // The arrow marks a warning line; the stored rankCheckLine keeps the text without it.
            line.text = warning ? text + " ›" : text;
            line.EnableInClassList("is-hidden", text == "");
            line.EnableInClassList("is-check", warning || (check != null && (check.status == "unconfirmed" || check.status == "checking")));
            line.tooltip = warning ? RiftText.Get("menu.profile.rank_warning", check.need, check.matches) : "";
        }

        private static string RankActivity(RankCheckSummary c)
        {
            return RiftText.Get("menu.profile.rank_activity", c.days, c.activity, c.need);
        }

        private static string RankCheckNote(RankCheckSummary c)
        {
            if (c == null) return "";
            switch (c.status)
            {
                case "unconfirmed": return RiftText.Get("menu.profile.rank_unconfirmed", c.matches);
                case "checking": return RiftText.Get("menu.profile.s150f59720c", c.played, c.matches);
                default: return "";
            }
        }

        // The mode button steps all, casual, ranked and round again.
        private static string NextMode(string mode) => mode == "all" ? "casual" : mode == "casual" ? "ranked" : "all";

        /// <summary>
        /// Stores the mode, marks the matching tab and sets the cycle button text. A mode other
        /// than the three names leaves every tab unmarked.
        /// </summary>
        private void SetStatisticsMode(string mode, bool refresh = true)
        {
            statisticsMode = mode;
            Find<Button>("statisticsAll").EnableInClassList("is-selected", mode == "all");
            Find<Button>("statisticsCasual").EnableInClassList("is-selected", mode == "casual");
            Find<Button>("statisticsRanked").EnableInClassList("is-selected", mode == "ranked");
            Find<Button>("statisticsMode").text = PhoneModeText(mode);
            // Bind only marks the buttons; the page draws itself when it opens.
            if (refresh) RefreshProfile();
        }

        /// <summary>
        /// One statistics row: the icon named by accent under UI/Profile/Stats, the value, its title
        /// and a detail line, hidden when empty. The rating card (accent 7) closes the list and is
        /// marked last.
        /// </summary>
        private static VisualElement StatisticCard(string accent, string title, int value, string detail)
        {
            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("stat-card");
            card.EnableInClassList("is-last", accent == "7");
            var art = new Image { vectorImage = Resources.Load<VectorImage>("UI/Profile/Stats/" + accent), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            art.AddToClassList("stat-icon");
            card.Add(art);
            // The count is grouped with the localization culture, e.g. 12345 as "12,345" in an
            // English culture.
            var number = new Label(value.ToString("N0", RiftText.Culture)) { pickingMode = PickingMode.Ignore };
            number.AddToClassList("stat-value");
            card.Add(number);
            var caption = new Label(title) { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("stat-title");
            card.Add(caption);
            var line = new Label(detail) { pickingMode = PickingMode.Ignore };
            line.AddToClassList("stat-detail");
            line.EnableInClassList("is-hidden", string.IsNullOrEmpty(detail));
            card.Add(line);
            return card;
        }

        /// <summary>
        /// Rebuilds the statistics cards from scratch for the current mode on each refresh.
        /// </summary>
        private void RefreshStatistics()
        {
            var progress = ProfileData;
            var stats = progress.Statistics(statisticsMode);
            var host = Find<VisualElement>("statisticsCards");
            host.Clear();
            void Card(string accent, string title, int value, string detail) => host.Add(StatisticCard(accent, title, value, detail));
            // Gives a one-decimal share, or a dash when the total is 0. For example, 7 of 20 is
            // "35%" and 1 of 3 is "33.3%".
            string Percent(int count, int total) => total != 0 ? (100f * count / total).ToString("0.#", RiftText.Culture) + "%" : "—";
            Card("0", RiftText.Get("menu.profile.s42130fdb82"), stats.matches, "");
            Card("1", RiftText.Get("menu.profile.sc7e2ddb1c1"), stats.firstPlaces, Percent(stats.firstPlaces, stats.matches));
            // The top-2 rate is counted over four-player matches and the top-4 rate over
            // eight-player matches, not over all matches.
            Card("2", RiftText.Get("menu.profile.s1f9c49d63e"), stats.top2, Percent(stats.top2, stats.fourPlayerMatches));
            Card("3", RiftText.Get("menu.profile.sabe1474cc4"), stats.top4, Percent(stats.top4, stats.eightPlayerMatches));
            Card("4", RiftText.Get("menu.profile.s8ec39eec9b"), stats.bestStreak, RiftText.Get("menu.profile.scfd3b72b22"));
            // The ranked streak card is skipped in casual mode and whenever phoneProfile is set.
            // It shows the best of the three streaks and lists all three.
            if (statisticsMode != "casual" && phoneProfile == null)
            {
                var p = progress.rankedStreaks ?? new RankedState();
                Card("4", RiftText.Get("menu.profile.scd4dfd1163"), Math.Max(p.streak2, Math.Max(p.streak4, p.streak8)), string.Format("{0} · {1} · {2}", p.streak2, p.streak4, p.streak8));
            }
            var season = ProfileReadonly ? null : account.Season;
            // A friend's card shows their rating with the no-season detail; the player's own uses
            // the snapshot rating, or 0 without a snapshot, plus the league place when it is above
            // 0.
            Card("7", RiftText.Get("menu.profile.s7cf6835976"), ProfileReadonly ? ProfileRating : account.Snapshot?.profile.rating ?? 0, season != null && season.leaguePlace > 0 ? RiftText.Get("menu.profile.sfb7d286c3c", season.leaguePlace, season.leagueSize) : RiftText.Get("menu.profile.s25e0384a6e"));
            PhoneStatisticsBuilt(host);
        }
    }
}
