/*
 * Handles the home screen's Escape key, the full-screen gate over an outdated build, resuming a
 * match the server still holds, and fitting the layout to the screen's safe area. It also holds
 * most of the controller's per-screen state, its lookup tables and small helper types. MenuBack
 * checks open layers from the top down and closes only the first one it finds. TickResume
 * throttles itself with resumeTickAt and coordinates through autoResumeDecided, seatRecheck,
 * seatWanted and seatAsking, which RecheckServerSeat and OnApplicationFocus also set. SafeArea
 * converts the safe-area insets from pixels into panel units and passes them to ShadeBleed, whose
 * bands TickShadeBleed repaints with the dimmer's current color.
 */
using System;
using System.Text;
using System.Collections.Generic;


using System.Linq;

using System.Runtime.CompilerServices;

using System.Text.RegularExpressions;


using BrineTix.Core;


using BrineTix.Localization;





using UnityEngine;

using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // Escape backs out one layer at a time: the update gate and viewers
        // first, then the settings window, then chat, chests, dialogs and the
        // screens above the home page. On the home page it opens the settings.
        private bool MenuBack()
        {
            // Without an account or root, or while the component is inactive, false tells the
            // caller the press was not handled here.
            if (account == null || root == null || !isActiveAndEnabled) return false;
            // When EscapeKey.Take returns false, the press counts as handled and nothing is
            // closed.
            if (!EscapeKey.Take()) return true;
            // The update gate is not dismissed with back.
            if (updateScreen != null || MatchFoundOpen) return true;
            // The update offers, the patch notes and the privacy viewer close one per press, in
            // this order, so a stack of them needs several presses.
            if (playUpdateOffer != null) { playUpdateOffer.Close(); return true; }
            if (pcUpdateOffer != null) { pcUpdateOffer.Close(); return true; }
            if (patchNotes != null) { patchNotes.Close(); return true; }
            if (RiftPrivacyViewer.Current != null) { RiftPrivacyViewer.Current.Close(); return true; }
            if (settingsWindow != null && settingsWindow.IsOpen)
            {
                // A frame whose escape also opened the window is waited out, so
                // a double press does not close a window it just opened.
                if (!settingsWindow.OpenedThisFrame) settingsWindow.Back();
                // True is returned even when the window was opened this frame, so the press goes
                // no further down the chain.
                return true;
            }
            // The frame the window closed in: nothing else is backed out.
            if (settingsClosedFrame == Time.frameCount) return true;
            if (chatOpen)
            {
                // Chat takes the press before chests, dialogs and screens, so with chat open
                // nothing beneath it is closed.
                ChatEscape();
                return true;
            }
            if (chestOpening)
            {
                ChestBack();
                return true;
            }
            // A true result from GuardianBack means the press was used and the chain ends.
            if (GuardianBack()) return true;
            // dialog holds the name of the open dialog; an empty string means none is open.
            if (dialog != "")
            {
                DismissDialog();
                return true;
            }
            if (groupInvitesOpen)
            {
                CloseGroupInvites();
                return true;
            }
            // On the profile, PhoneProfileBack gets the first chance. If it returns false, the
            // profile is closed along with the screens on the next line.
            if (profileOpen && PhoneProfileBack()) return true;
            if (profileOpen || collectionOpen || shopOpen || eventOpen || passOpen || questsOpen || achievementsOpen)
            {
                // Each secondary screen goes straight back to the home page, not to the screen
                // that was shown before it.
                ShowHomePage();
                return true;
            }
            if (SoloSearchShown)
            {
                CancelSearch();
                return true;
            }
            // When no settings can be shown, false is returned so the caller can treat the press
            // as unhandled.
            if (Controls.Available && dialog == "")
            {
                ShowSettings(null);
                return true;
            }
            return false;
        }

        // Back while a chest window is on screen: the chest is finished once
        // its summary shows or every chest of the series has been opened.
        private void ChestBack()
        {
            // In the Done phase, with 2 of 3 chests opened and the finish control still hidden,
            // nothing happens. Back is ignored until the series is complete or the finish control
            // is showing.
            if (chestPhase == ChestPhase.Summary ||
                (chestPhase == ChestPhase.Done &&
                 (chestSeriesOpened >= chestSeriesTotal || !chestFinish.ClassListContains("is-hidden")))) FinishChest();
        }

        // The full-screen gate over an outdated build.
        private void ShowUpdate(bool show)
        {
            // A screen built for a different server-updating state is rebuilt.
            if (show && updateScreen != null &&
                updateScreen.ServerUpdating != account.ServerUpdating)
            {
                // Nulling the reference lets the code below build a screen for the current server
                // state instead of returning early.
                updateScreen.Close();
                updateScreen = null;
            }
            // The gate is already in the requested state. A shown gate is raised above any
            // elements added to root since it was built.
            if (show == (updateScreen != null))
            {
                if (show) updateScreen.BringToFront();
                return;
            }
            if (!show)
            {
                updateScreen.Close();
                updateScreen = null;
                return;
            }
            // A window over the screen is put away first.
            if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
            if (dialog != "") CloseDialog();
            // Dismissing goes to account.DismissUpdate, and RebuildUpdate is handed over so the
            // screen can ask to be rebuilt.
            updateScreen = new UpdateRequiredScreen(
                () => account.DismissUpdate(), account, RebuildUpdate);
            // Added last to root, so it draws above the rest of the home screen.
            root.Add(updateScreen);
        }

        private void RebuildUpdate()
        {
            // This acts only while a gate is up and the account still blocks on the update.
            if (updateScreen == null || account == null || !account.UpdateBlocking) return;
            updateScreen.Close();
            // Clearing the reference first takes ShowUpdate past its already-shown check, so it
            // builds a fresh screen.
            updateScreen = null;
            ShowUpdate(true);
        }

        // Asks the server, at most once a second, whether the account is still
        // seated in a match, and resumes it when the server says so.
        private void TickResume()
        {
            // Because && binds tighter than ||, the check runs when the start-up decision is still
            // pending or a recheck was asked for, and only once resumeTickAt has passed.
            if (autoResumeDecided && !seatRecheck
                || Time.unscaledTime < resumeTickAt) return;
            // The next time is set before the guards below, so a check blocked by them still waits
            // a full second before trying again.
            resumeTickAt = Time.unscaledTime + 1f;
            // None of these early returns sets autoResumeDecided, so the start-up check stays
            // pending until the account is free to rejoin.
            if (!isActiveAndEnabled || !account.Ready || updateScreen != null || MatchFoundOpen) return;
            if (SoloSearching != null && SoloSearching()) return;
            if (account.InGroup && account.Group != null)
            {
                // While a group is joining or searching, the seat is not asked for.
                if (account.Group.phase == "joining" || account.Group.phase == "searching") return;
            }
            bool first = !autoResumeDecided;
            // The start-up check and a check asked for through RecheckServerSeat resume the seat.
            // A focus recheck sets only seatRecheck, so it stores the seat the server reports
            // without resuming it.
            bool take = first || seatWanted;
            autoResumeDecided = true;
            // Both flags are cleared before the query, so a request made while the answer is
            // pending triggers another check.
            seatRecheck = seatWanted = false;
            // A locally stored session is resumed directly, with no server query.
            if (BattleSession.HasActive)
            {
                if (take) BattleSession.RequestResume();
                return;
            }
            // seatAsking keeps a second query from starting while one is still out. The callback
            // clears it.
            if (seatAsking) return;
            seatAsking = true;
            account.LoadActiveMatch(seat =>
            {
                seatAsking = false;
                TakeServerSeat(seat, take);
            });
        }

        /// <summary>
        /// A seat the server still holds becomes the stored battle session, with the time the server
        /// leaves to rejoin (or the client's own window), and is resumed when this check takes it.
        /// The empty endpoint keeps the current server, the one that answered.
        /// </summary>
        private void TakeServerSeat(AccountClient.ActiveMatchSeat seat, bool take)
        {
            // A null seat means the server holds none, and nothing is changed. The answer is also
            // dropped if the component went inactive while waiting.
            if (seat == null || !isActiveAndEnabled) return;
            // With 90 seconds left, the stored session expires at the current UTC time plus 90
            // seconds. With zero or fewer seconds left, Save is called without an expiry.
            if (seat.secondsLeft > 0)
                BattleSession.Save(seat.code, seat.token, "", seat.mode, DateTimeOffset.UtcNow.AddSeconds(seat.secondsLeft));
            else BattleSession.Save(seat.code, seat.token, "", seat.mode);
            if (take) BattleSession.RequestResume();
        }

        // The next check asks the server again.
        public void RecheckServerSeat()
        {
            // A zero resumeTickAt lets the next TickResume pass its time gate at once. seatWanted
            // makes that check resume what it finds.
            seatRecheck = seatWanted = true;
            resumeTickAt = 0;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus is ignored, and so is gaining it before the first check, since that
            // check will run anyway.
            if (!focused || !autoResumeDecided) return;
            // Back in the app: the seat is asked for again.
            seatRecheck = true;
        }

        // The safe area as it applies right now; SafeAreaForReview overrides it.
        private static Rect ScreenSafeArea => SafeAreaForReview ?? Screen.safeArea;
        private void SafeArea()
        {
            // This waits until root is attached to a panel and the screen has a size, because both
            // sizes are divisors below.
            if (root?.panel == null || Screen.width == 0 || Screen.height == 0) return;
            lastSafe = ScreenSafeArea;
            lastSize = new Vector2Int(Screen.width, Screen.height);
            // sx and sy turn pixels into panel units. A 1080-unit-wide panel on a 2160-pixel
            // screen gives 0.5, so an 88-pixel left inset becomes a 44-unit margin.
            float sx = root.resolvedStyle.width / Screen.width;
            float sy = root.resolvedStyle.height / Screen.height;
            // A panel that has not been laid out yet resolves to NaN, and the margins are left as
            // they are.
            if (float.IsNaN(sx) || float.IsNaN(sy)) return;
            foreach (var w in new[] { Find<VisualElement>("homeSafeArea"), Find<VisualElement>("chatLayer"),
                                      Find<VisualElement>("dialogShade") })
            {
                // Screen.safeArea measures y from the bottom of the screen. For that reason the
                // top margin is the height minus yMax and the bottom margin is yMin.
                w.style.marginLeft   = lastSafe.xMin * sx;
                w.style.marginRight  = (Screen.width - lastSafe.xMax) * sx;
                w.style.marginTop    = (Screen.height - lastSafe.yMax) * sy;
                w.style.marginBottom = lastSafe.yMin * sy;
            }
            // The same four insets, in panel units, size the bands that reach from the dimmer out
            // to the window edges.
            ShadeBleed(lastSafe.xMin * sx, (Screen.width - lastSafe.xMax) * sx,
                       (Screen.height - lastSafe.yMax) * sy, lastSafe.yMin * sy);
        }

        // Four bands that carry the dialog dimmer's color out from the safe
        // area to the edges of the window: one for each side, one for the top
        // and one for the bottom. They are children of the dimmer.
        private void ShadeBleed(float left, float right, float top, float bottom)
        {
            // An offset of NaN leaves that side on auto, and the band then takes the fixed size ew
            // or eh. When both opposite offsets are set, the size is auto and the offsets decide
            // it.
            void Place(VisualElement e, float l, float r, float t, float d,
                       float ew, float eh)
            {
                // A band with nothing to cover is not drawn at all.
                e.style.display = ew > 0.01f && eh > 0.01f ? DisplayStyle.Flex : DisplayStyle.None;
                e.style.left = At(l);
                e.style.right = At(r);
                e.style.top = At(t);
                e.style.bottom = At(d);
                e.style.width = float.IsNaN(l) || float.IsNaN(r) ? new StyleLength(ew) : new StyleLength(StyleKeyword.Auto);
                e.style.height = float.IsNaN(t) || float.IsNaN(d) ? new StyleLength(eh) : new StyleLength(StyleKeyword.Auto);
            }
            static StyleLength At(float v) => float.IsNaN(v) ? new StyleLength(StyleKeyword.Auto) : new StyleLength(v);
            VisualElement dim = Find<VisualElement>("dialogShade");
            if (dim == null) return;
            // The bands are built once and built again only when the dimmer found now is not the
            // one that holds them.
            if (shadeBleed == null || shadeBleed[0].parent != dim)
            {
                shadeBleed = new VisualElement[4];
                for (int i = 0; i < 4; i++)
                {
                    var z = new VisualElement { name = "dialogShadeBleed" + i,
                                                pickingMode = PickingMode.Position };
                    z.style.position = Position.Absolute;
                    // Inserting at index 0 places each band behind the dimmer's other children.
                    dim.Insert(0, z);
                    shadeBleed[i] = z;
                }
            }
            // The side bands reach past the top and bottom insets, so they also cover the corners.
            // The 1 given as the other size only keeps the band from being hidden; with top and
            // bottom both set, the height is auto.
            Place(shadeBleed[0], -left, float.NaN, -top, -bottom, left, 1);
            Place(shadeBleed[1], float.NaN, -right, -top, -bottom, right, 1);
            // The top and bottom bands span only the dimmer's own width, because the side bands
            // already cover the corners.
            Place(shadeBleed[2], 0, 0, -top, float.NaN, 1, top);
            Place(shadeBleed[3], 0, 0, float.NaN, -bottom, 1, bottom);
            // An alpha of -1 never matches a resolved color, so the call below always paints the
            // new bands.
            shadeBleedColor = new Color(0, 0, 0, -1);
            TickShadeBleed();
        }

        // Repaints the bands only when the dimmer's color has changed.
        private void TickShadeBleed()
        {
            if (shadeBleed == null) return;
            VisualElement dim = shadeBleed[0].parent;
            // While the dimmer is hidden nothing is painted. The color is compared again on a
            // later call once the dimmer shows.
            if (dim == null || dim.ClassListContains("is-hidden")) return;
            Color c = dim.resolvedStyle.backgroundColor;
            if (c == shadeBleedColor) return;
            shadeBleedColor = c;
            foreach (var z in shadeBleed) z.style.backgroundColor = c;
        }

        private string achievementsTab = "all";

        private int passTimerSecond = -1;

        private float passColumnWidth = 136f;

        private string chatView = "list";

        private string chatPage = "";

        private int chatMinute = -1;

        private string chatPeer = "";

        private string chatPopup = "";

        private string chatReportUid = "";

        private bool chatFollow = true;

        private float chatLastHeight = -1f;

        private float chatLastView = -1f;

        private float chatHoldAt = -1f;

        private readonly List<long> chatFeedIds = new List<long>();

        private string chatFeedLook = "";

        private string chatFeedOutgoing = "";

        private readonly List<RewardView> rewardViews = new List<RewardView>();

        private readonly List<LootReward> seriesRewards = new List<LootReward>();

        private readonly List<LootReward> seriesAssembled = new List<LootReward>();

        private string openingQuality = "common";

        private string collectionTab = "recolors";

        private string collectionCategory = "all";

        private string collectionSelection = "";

        private string collectionHeroFilter = "";

        private int collectionHeroRace = -1;

        private string dailyArtQuality = "";

        private float dailyPop = -1f;

        private string chestOddsQuality = "";

        private string eventSelection = "";

        private int eventQuantity = 1;

        private int eventSecond = -1;

        private long eventExchange = -1L;

        private string eventGoalRewardShown = "";

        private string friendsTab = "list";

        private string friendsFilter = "all";

        private string friendMenuUid = "";

        private string friendMenuDismissed = "";

        private readonly HashSet<string> groupWaiting = new HashSet<string>();

        private string groupMenuUid = "";

        private string groupCardsKey = "";

        private string groupModeCategory = "ranked";

        private int soloSecondShown = -1;

        private int groupSecond = -1;

        private int groupFormatDraft = 8;

        private int groupCapacityDraft = 4;

        private int groupBotDraft = 1;

        private float groupOfflineSince = -1f;

        private bool groupChatFollow = true;

        private string groupChatPopup = "";

        private string groupChatKey = "";

        private string groupChatGroup = "";

        private string groupChatMenuUid = "";

        private string groupChatReportUid = "";

        private long groupChatSeen = -1L;

        private float groupChatHoldAt = -1f;

        private string groupChatPlaceholder = "";

        private float groupInvitesOpenedAt = -100f;

        private float groupFriendsAskedAt = -100f;

        private int groupInviteBar = -1;

        private string groupInviteError = "";

        private string groupPopupShown = "";

        private string groupInviteConfirm = "";

        private string groupAcceptAfterCancel = "";

        private string groupInviteListKey = "";

        private string groupPopupLocale = "";

        private readonly StringBuilder groupInviteKey = new StringBuilder();

        /// <summary>
        /// One entry per locked element, holding the element, its gate name, a button and two
        /// labels.
        /// </summary>
        private readonly List<(VisualElement slot, string gate, Button box, Label caption, Label fresh)> guardianLocks =
            new List<(VisualElement slot, string gate, Button box, Label caption, Label fresh)>();

        private string guardianPickerFocus = "";

        private string guardianLocaleBuilt = "";

        private readonly List<LocalizedUIToolkitScope> screenLocalization = new List<LocalizedUIToolkitScope>();

        private readonly List<Action> textsPending = new List<Action>();

        private string maintenanceDismissedFor = "";

        private int penaltyShown = -1;

        private int format = 8;

        private int draftFormat = 8;

        private int trainingFormat = 2;

        private int draftTrainingFormat = 2;

        private int difficulty = 1;

        private int draftDifficulty = 1;

        private int roomCapacity = 2;

        private int lobbyBotLevel = 1;

        private int draftBot = 1;

        private int draftCapacity = 2;

        private bool withAI = true;

        private bool draftAI = true;

        private string draftCategory = "training";

        private string lobbyCode = "";

        private string lobbyKey = "";

        private string savedMode = "training";

        /// <summary>
        /// Same order as the first four QualityColors entries, so a chest's index here is also its
        /// quality index.
        /// </summary>
        private readonly string[] chestIds =
            { "common", "improved", "rare", "epic" };

        private string musicFetchSignature = "";

        private string phoneChatLastPeer = "";

        private float phoneHeroFilterBase = float.NaN;

        private float phoneEventTypingOffAt = -1f;

        private float phoneEventKeyboardTop = -1f;

        private string phoneGroupMainShown = "";

        private readonly List<string> phoneGroupModeParts = new List<string>();

        private readonly Dictionary<string, string> phoneGroupBanners = new Dictionary<string, string>();

        private string phoneGroupCollapsedFor = "";

        private string phoneGroupPillShown = "";

        private readonly List<Button> phoneModesBotChips = new List<Button>();

        private float phonePassSnapX = float.NaN;

        private readonly Dictionary<string, Button> phoneTabs = new Dictionary<string, Button>();

        private readonly Dictionary<string, VisualElement> phonePanes = new Dictionary<string, VisualElement>();

        private readonly List<(Label label, Func<string> caption, VisualElement list, Button button)> phoneFilters =
            new List<(Label label, Func<string> caption, VisualElement list, Button button)>();

        private string phoneProfileTab = "overview";

        private string phoneEditTab = "avatar";

        private string phoneMatchesMode = "all";

        private string phoneAchievementsCategory = "all";

        private int phoneShopNoteArena = -1;

        private readonly Dictionary<VisualElement, string> phoneShopCardsKey = new Dictionary<VisualElement, string>();

        private readonly Dictionary<VisualElement, int> phoneShopCardsBuild = new Dictionary<VisualElement, int>();

        private string statisticsMode = "all";

        private string cosmeticCategory = "avatar";

        private string selectedCosmetic = "";

        private string renameRequestId = "";

        private string renameRequestedName = "";

        private string rankCheckLine = "";

        private string questsTab = "daily";

        private int questsTimerSecond = -1;

        private string seasonEndShown = "";

        private string seasonAutoShort = "";

        private string seasonAutoFull = "";

        private string shopTab = "featured";

        private string shopSelection = "";

        private int shopQuantity = 1;

        private int exchangePacks = 1;

        private int shopTimerSecond = -1;

        private string arenaOwner = "";

        private string mode = "training";

        private string dialog = "";

        /// <summary>
        /// Compared with Time.frameCount in MenuBack. The -1 start can never equal a frame count,
        /// which does not go below zero.
        /// </summary>
        private int settingsClosedFrame = -1;

        /// <summary>
        /// The alpha of -1 marks that no color has been painted yet, matching the reset in
        /// ShadeBleed.
        /// </summary>
        private Color shadeBleedColor = new Color(0f, 0f, 0f, -1f);

        private static readonly string[] AchievementTabs =
        {
            AllAchievements, "combat", "alliance", "cosmetic", "special",
        };

        private static readonly Dictionary<int, Texture2D> arenaArt = new Dictionary<int, Texture2D>();

        private static readonly string[] ChatViews =
        {
            "list", "pick", "dialog",
        };

        private static readonly string[] ChatPopups =
        {
            "chatPeerMenu", "chatMessageMenu", "chatReportReasons",
            "chatReportDone", "chatBlockConfirm", "chatEmotePicker",
        };

        // Color for each quality (0 common, 1 improved, 2 rare, 3 epic, 4 legendary).
        private static readonly Color[] QualityColors =
        {
            new Color(0.76f, 0.82f, 0.86f), new Color(0.44f, 0.84f, 0.52f),
            new Color(0.42f, 0.66f, 0.98f), new Color(0.74f, 0.46f, 0.98f),
            new Color(1f, 0.80f, 0.42f),
        };

        /// <summary>
        /// Holds the same five colors as QualityColors, indexed from 0 to 4 in the same way.
        /// </summary>
        private static readonly Color[] RarityColors =
        {
            new Color(0.76f, 0.82f, 0.86f), new Color(0.44f, 0.84f, 0.52f),
            new Color(0.42f, 0.66f, 0.98f), new Color(0.74f, 0.46f, 0.98f),
            new Color(1f, 0.80f, 0.42f),
        };

        /// <summary>
        /// Matches a middle dot with a space or no-break space on each side, each optionally
        /// surrounded by word joiners (U+2060).
        /// </summary>
        private static readonly Regex EventDot = new Regex("\u2060*[ \u00A0]\u2060*·\u2060*[ \u00A0]\u2060*");

        private static readonly string[] FriendsTabs = { "list", "add", "requests" };

        private static readonly string[] GroupChatPopups =
        {
            "groupChatEmotes", "groupChatMessageMenu", "groupChatReasons",
            "groupChatReported", "groupChatBlockConfirm",
        };

        /// <summary>
        /// Pairs an element name with a gate name and a flag. The three card names also appear as
        /// keys in GuardianCardParts.
        /// </summary>
        private static readonly (string, string, bool)[] GuardianLockTargets =
        {
            ("dailyCard", "dailyChest", false),
            ("passCard", "battlePass", false),
            ("weeklyCard", "quests", false),
            ("navPass", "battlePass", true),
            ("navTasks", "quests", true),
            ("categoryRanked", "ranked", true),
            ("groupCatRanked", "ranked", true),
        };

        /// <summary>
        /// For each card, the second dim entry is null for the daily and weekly cards, and the
        /// daily card's hideAll array is empty.
        /// </summary>
        private static readonly Dictionary<string, (string dim, string dim2, string[] hide, string[] hideAll)> GuardianCardParts =
            new Dictionary<string, (string dim, string dim2, string[] hide, string[] hideAll)>
            {
                { "dailyCard", ("loc_homescreen_home_daily_chest", null,
                    new[] { "dailySubtitle", "dailyNote", "dailyStrip", "dailyReady" }, new string[0]) },
                { "passCard", ("passCardTitle", "loc_homescreen_home_nav_pass_2",
                    new[] { "passCardSeason", "passCardNote", "passCardBadge" }, new[] { "pass-card-progress", "phone-pass-level" }) },
                { "weeklyCard", ("loc_homescreen_home_nav_quests_2", null,
                    new[] { "questsCardBadge", "questsCardNote" }, new[] { "quests-card-line" }) },
            };

        /// <summary>
        /// Holds the same four modes as PhoneModesCategories, in a different order.
        /// </summary>
        private static readonly string[] storedModes = { "ranked", "casual", "training", "private" };

        private static readonly string[] MusicThemes = { "undead", "humans", "wolves", "elves" };

        private static readonly string[] PhoneFramedDialogs =
        {
            "shopOddsPanel", "exchangePanel", "shopAvatarPreviewPanel", "emotePanel", "skinPreviewPanel",
        };

        private static readonly string[] PhoneCompactDialogs =
        {
            "seasonEndPanel", "seasonDetailPanel", "deletePanel", "downloadsPanel",
        };

        /// <summary>
        /// A static set is shared by every controller instance and keeps its labels alive until
        /// they are removed.
        /// </summary>
        private static readonly HashSet<Label> phoneEventRibbons = new HashSet<Label>();

        private static readonly string[] PhoneEventChestTiers = { "common", "improved", "rare", "epic", "legendary" };

        private static readonly HashSet<TextElement> phoneEventFitTexts = new HashSet<TextElement>();

        /// <summary>
        /// ConditionalWeakTable drops an entry once its element is collected, so these tables need
        /// no clean-up when the UI is rebuilt.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, StrongBox<string>> phoneGroupStatusTwo =
            new ConditionalWeakTable<VisualElement, StrongBox<string>>();

        private static readonly ConditionalWeakTable<VisualElement, PhoneFitMemo> phoneFitMemo =
            new ConditionalWeakTable<VisualElement, PhoneFitMemo>();

        private static readonly string[] PhoneModesCategories = { "ranked", "casual", "private", "training" };

        /// <summary>
        /// Has one entry for each id in PhoneModesCategories, each mapping to a pair of
        /// localization keys.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> PhoneModesTabKeys =
            new Dictionary<string, (string, string)>
            {
                { "ranked", ("menu.profile.s4cf3875fc6", "menu.modes.phone_tab_ranked") },
                { "casual", ("menu.mode.casual", "menu.modes.phone_tab_casual") },
                { "private", ("menu.mode.private", "menu.modes.phone_tab_private") },
                { "training", ("settings.training", "menu.modes.phone_tab_training") },
            };

        /// <summary>
        /// Keyed by player count, with the same values 8, 4 and 2 that the format fields start
        /// from.
        /// </summary>
        private static readonly Dictionary<int, string> PhoneModesFormatTitles = new Dictionary<int, string>
        {
            { 8, "menu.authored.players_8" },
            { 4, "menu.authored.players_4" },
            { 2, "menu.authored.duel" },
        };

        /// <summary>
        /// Keyed by training format: 2, 4 and 8 match a table of you plus 1, 3 or 7 bots.
        /// </summary>
        private static readonly Dictionary<int, string> PhoneModesTrainingLines = new Dictionary<int, string>
        {
            { 2, "menu.authored.you_1_bot" },
            { 4, "menu.authored.you_3_bots" },
            { 8, "menu.authored.you_7_bots" },
        };

        private static readonly string[] PhoneModesLevelKeys =
        {
            "menu.modes.s2ab33adc20", "menu.modes.se2bc5f6768", "menu.modes.s9b673c3571", "menu.modes.phone_bot_legendary",
        };

        private static readonly ConditionalWeakTable<TextElement, object> phoneCjkWrapped =
            new ConditionalWeakTable<TextElement, object>();

        private static readonly ConditionalWeakTable<TextElement, PhoneCjkFitState> phoneCjkFit =
            new ConditionalWeakTable<TextElement, PhoneCjkFitState>();

        /// <summary>
        /// These pending sets are static as well, so they are shared across instances like
        /// phoneEventRibbons.
        /// </summary>
        private static readonly HashSet<TextElement> phoneCjkFitPending = new HashSet<TextElement>();

        private static readonly HashSet<Label> phoneModesFitPending = new HashSet<Label>();

        private static readonly HashSet<VisualElement> phoneModesArenaPending = new HashSet<VisualElement>();

        private static readonly string[] PhoneProfileTabs = { "overview", "statistics", "matches", "seasons", "achievements" };

        private static readonly string[] PhoneEditTabs = { "name", "avatar", "frame", "banner", "title", "emotes" };

        private static readonly Color PhoneQuestsGlowLeft = new Color(0.11764706f, 0.13333334f, 0.1254902f);

        private static readonly Color PhoneQuestsGlowRight = new Color(0.25882354f, 0.19215687f, 0.08627451f);

        /// <summary>
        /// The ids are in the same order as ShopTabs.
        /// </summary>
        private static readonly (string id, string icon, string key)[] PhoneShopTabDefs =
        {
            ("featured", "star", "shop.tab.featured_short"),
            ("chests", "chest-painted", "shop.chests"),
            ("skin", "helmet", "shop.tab.recolors"),
            ("avatar", "profile-painted", "shop.avatars"),
            ("music", "music", "collection.music"),
            ("emotion", "emote", "shop.emotes"),
        };

        private static readonly HashSet<Label> phoneShopFitPending = new HashSet<Label>();

        /// <summary>
        /// Each label gets a mutable counter box, because ConditionalWeakTable values must be
        /// reference types.
        /// </summary>
        private static readonly ConditionalWeakTable<Label, StrongBox<int>> phoneShopFitTries =
            new ConditionalWeakTable<Label, StrongBox<int>>();

        private static readonly string[] PhoneShopFootnoteKeys =
        {
            "menu.shop.s8f0088cca8", "menu.shop.s4ab0240ad3", "menu.shop.sb92cc2343f",
        };

        private static readonly string[] QuestTabs = { "daily", "weekly", "season" };

        private static readonly string[] ShopTabs = { "featured", "chests", "skin", "avatar", "music", "emotion" };

        /// <summary>
        /// Per-card state for one shown loot reward. start begins at -1.
        /// </summary>
        private sealed class RewardView
        {
            public VisualElement card;
            public Label amount;
            public LootReward reward;
            public float elapsed;
            public bool started;
            public bool landed;
            public int rarity;
            public Vector2 from;
            public float start = -1f;
        }

        private sealed class CollectionEntry
        {
            public string id;
            public string category;
            public string name;
            public string description;
            public string source;
            public string art;
            public ProfileCosmetic cosmetic;
            public CollectionResourceDefinition resource;
            public HeroSkin skin;
            public bool baseSkin;
            public int level;
            /// <summary>
            /// A category "skin", id "x" and level 2 give "skin:x:2". At level 0 the suffix is
            /// dropped, giving "skin:x".
            /// </summary>
            public string Key => category + ":" + id + (level > 0 ? ":" + level : "");
            public int rarity = -1;
        }

        /// <summary>
        /// This nested type takes precedence over the System.Runtime.CompilerServices StrongBox
        /// imported above, so the weak tables in this class use it. Its Value can be replaced
        /// without replacing the table entry.
        /// </summary>
        private sealed class StrongBox<T>
        {
            public T Value;

            public StrongBox(T v)
            {
                Value = v;
            }
        }

        /// <summary>
        /// The value kept for each element in phoneFitMemo.
        /// </summary>
        private sealed class PhoneFitMemo
        {
            public float width;
            public float max;
            public float min;
            public float size;
            public float unit;
            public float spread;
            public bool wrap;
            public string text;
            public string locale;
            public object font;
        }

        /// <summary>
        /// The value kept for each text element in phoneCjkFit. Its widths and sizes start at -1
        /// and its strings start empty.
        /// </summary>
        private sealed class PhoneCjkFitState
        {
            public string locale;
            public bool sized;
            public object font;
            public string source = "";
            public string shown = "";
            public float width = -1f;
            public float baseSize = -1f;
            public float decidedBase = -1f;
        }
    }
}
