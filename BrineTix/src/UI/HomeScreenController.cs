/*
 * Holds most of the state of a home-screen MonoBehaviour that needs a UIDocument on the same
 * GameObject, and runs its achievements page. BindAchievements wires buttons by element name to
 * handlers. The nav button opens the "all" tab through OpenAchievements, which shows the page and
 * then asks the account client to load. ShowAchievementsPage closes every other page, moves the
 * root and nav classes over to achievements, then refreshes and syncs the arena background.
 * HideAchievements undoes only the achievements-specific classes. The page code shares
 * achievementsTab, achievementsOpen, profileOpen and the root element's class list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    [RequireComponent(typeof(UIDocument))]
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Tab value that the nav button passes to OpenAchievements, so opening from the menu
        /// always starts on this tab rather than the last one picked.
        /// </summary>
        private const string AllAchievements = "all";


        /// <summary>
        /// Set to true in ShowAchievementsPage and to false in HideAchievements, each time
        /// alongside the "achievements-active" class on root. Changing one without the other lets
        /// the flag and the styling disagree.
        /// </summary>
        private bool achievementsOpen;
        private bool phoneNoticeWatched;

        private Texture2D shownArenaArt;
        private VisualElement arenaArtWatch;

        private bool passOpen;
        private bool passScrolled;
        private DragScroll passDrag;
        private bool passClaiming;
        /// <summary>
        /// A single reference, so it can hold at most one queued reward view at a time. A second
        /// assignment replaces the first.
        /// </summary>
        private BattlePassRewardView passClaimQueued;
        private const int PassVisibleLevels = 5;
        private const float PassColumnMin = 130f;
        private const float PassColumnMax = 300f;
        private float passPerksNeed;
        private float passPerksWidth;
        private bool passPerksRetried;
        private string passPerksText;
        /// <summary>
        /// Width threshold for the achievements page layout. The geometry callback in
        /// BindAchievements compares the page width against it with a strict less-than. A width of
        /// 1179.5 adds "achievements-narrow" and 1180 removes it.
        /// </summary>
        private const float PassSideMinPage = 1180f;
        private float passContentWidth;
        private VisualElement passTimerHome;
        private VisualElement passMoreHome;

        private bool chatOpen;
        private bool chatBusy;
        private VisualTreeAsset chatRowTemplate;
        private VisualTreeAsset chatBubbleTemplate;
        private VisualElement chatLayer;
        private VisualElement chatPanel;
        private ScrollView chatScroll;
        private long chatMenuMessage;
        private long chatHoldMessage;
        private bool chatJumpEnd;
        private bool chatOlderLoading;
        private bool chatReporting;
        private bool chatBlocking;
        private float chatOlderRetryAt;
        private Vector2 chatHoldPosition;
        private int chatFeedTail;
        private ChatFeedCursor chatFeedCursor;

        private const float IntroSeconds = 0.7f;
        private const float PulseSeconds = 0.36f;
        private const float BurstSeconds = 0.6f;
        private const float CardSeconds = 0.55f;
        private const float CardGap = 0.42f;
        private const float LegendaryPause = 0.5f;
        private const float CollectSeconds = 0.5f;
        private long chestSeriesTotal;
        private long chestSeriesOpened;
        private int chestRun;
        private bool chestOpening;
        private bool chestRequestSent;
        private bool chestRequestDone;
        private ChestPhase chestPhase;
        private float chestTime;
        private float chestClock;
        private float chestShake;
        private Vector2 chestOffset;
        private CollectionResourceStack openingStack;
        private string chestError;
        private ChestOpenReply chestReply;
        private VisualElement chestContainer;
        private VisualElement chestLayer;
        private VisualElement chestShade;
        private VisualElement chestArt;
        private VisualElement chestHeader;
        private VisualElement chestRewards;
        private VisualElement chestFlash;
        private ChestSprite chestSprite;
        private ChestFx chestFx;
        private Label chestHint;
        private Label chestCounter;
        private Button chestCollect;
        private Button chestSkipAll;
        private Button chestFinish;
        private const float AssembledHintBottom = 155f;

        private bool collectionOpen;
        private int collectionFilter;
        private int emoteSlot;
        private string[] emoteDraft;
        private bool emoteSaving;
        private bool emoteSaveFailed;
        private CollectionEntry collectionItem;
        private int collectionLookFilter;

        private SettingsWindow.Switch newsSwitch;
        private Label newsHint;
        private Button privacyButton;
        private float dailyNextTick;
        private const float ShardListScale = 1.3f;

        private Button downloadsButton;
        private Label downloadsBadge;
        private RiftDownloadBar downloadsBar;
        private RiftDownloadBar languageBar;
        private RiftDownloadBar musicBar;
        private bool askingMobile;
        private bool switchingLanguage;
        private Action askAction;
        private ContentJob languageJob;
        private Label downloadsHost;

        private const string EventSoonId = "soon:fang_skin";
        private bool eventOpen;
        private bool eventBuying;
        private float eventReloadAt;
        private bool eventGoalRewardOpen;
        private string eventDetailWhole;

        private bool friendConfirm;
        private bool friendsBusy;
        private bool friendSearching;
        private bool friendsShown;
        private float friendMenuX;
        private FriendLookup foundFriend;
        private VisualTreeAsset friendRowTemplate;
        private Action friendsBack;

        private bool groupSearchHere;
        /// <summary>
        /// Public delegate field, so any code holding the controller can replace or clear it. It is
        /// null until something assigns it.
        /// </summary>
        public Action CancelGroupSearch;
        private VisualTreeAsset groupCardTemplate;
        private VisualElement groupRail;
        private VisualElement groupBottom;
        private VisualElement groupLobbyHost;
        private VisualElement groupLobbyRoot;
        private VisualElement groupCardsBox;
        private VisualElement groupCardMenuBox;
        private VisualElement groupSearchingBox;
        private VisualElement groupSpinner;
        private Label groupOfflineLabel;
        private GroupInfo groupCardsFor;
        private bool groupCardsLive;
        private float groupCancelAt;
        private bool groupMenuDismissed;
        private bool groupLobbyShown;
        private bool soloLobby;
        private bool soloSearchDrawn;
        private const string CodeHiddenPreference = "group.codeHidden";
        private int groupArenaDraft;
        private float groupQueuedAt;
        private bool groupWasOnline;
        private VisualElement groupChatBox;
        private VisualElement groupChatList;
        private ScrollView groupChatScrollView;
        private RiftInput groupChatField;
        private bool groupFeedOpen;
        private bool groupChatReporting;
        private bool groupChatBlocking;
        private long groupChatMenuLine;
        private long groupChatHoldLine;
        private float groupPreviewUntil;
        private Vector2 groupChatHoldPosition;
        private Button groupChatEmoteButton;
        private Button groupChatSendButton;
        /// <summary>
        /// Public Func field. It is null until assigned, so a caller gets no answer from it before
        /// then.
        /// </summary>
        public Func<bool> SoloSearching;
        private VisualElement groupInvitePanelBox;
        private VisualElement groupInvitePopupBox;
        private VisualElement groupInviteFill;
        private Button groupInviteAcceptButton;
        private Button groupInviteDeclineButton;
        private bool groupInvitesOpen;
        private bool groupOfflineOpen;
        private float groupAcceptCancelUntil;

        private const string GuardianSheet = "UI/Toolkit/Home/GuardianLevel";
        private Button guardianShield;
        private Label guardianShieldNumber;
        private Label guardianProfileLine;
        private VisualElement guardianHeaderBar;
        private VisualElement guardianHeaderFill;
        private VisualElement guardianProfileShield;
        private VisualElement guardianPicker;
        private VisualElement guardianPath;
        private bool guardianPathRelics;
        private bool guardianPassAfterResult;
        private bool guardianNoticeShown;
        private bool guardianChoosing;
        private GuardianLadderInfo guardianPathBuiltFor;
        private GuardianLadderInfo guardianPickerBuiltFor;

        private LocalizedUIToolkitScope homeLocalization;
        private VisualElement maintenanceBanner;
        private Label maintenanceBannerText;
        private StandardButton maintenanceBannerAction;
        private LocalizedUIToolkitScope maintenanceScope;
        private MaintenanceScreen maintenanceScreen;
        private PatchNotesWindow patchNotes;
        private float maintenanceTickAt;
        private bool maintenanceDismissed;

        /// <summary>
        /// Public delegate that takes a bool. Outside code assigns it, and assigning again replaces
        /// the earlier handler.
        /// </summary>
        public Action<bool> MatchAnswered;
        private float matchDeadline;
        private float matchTotal;
        private int matchSeats;
        private int matchAccepted;
        private bool matchMine;
        private bool matchDeclined;
        private bool matchCasual;
        private float penaltyTickAt;

        /// <summary>
        /// Static, like amountUnits below, so the two values are shared by every instance of the
        /// controller and outlive any single one.
        /// </summary>
        private static string amountUnitsLocale;
        private static List<string> amountUnits;
        private const long ConfirmSpendCoins = 1000L;
        private int arenaIndex;
        private int lobbyArena;
        private int draftArena;
        private bool connecting;
        private bool choiceLoaded;
        private int chestPreviewIndex;
        private const string ModePreference = "home.mode";
        private const string FormatPreference = "home.format";
        private const string TrainingFormatPreference = "home.trainingFormat";
        private const string WithAIPreference = "home.withAI";
        private const string DifficultyPreference = "home.difficulty";
        private const string CapacityPreference = "home.roomCapacity";
        private bool joiningCode;
        /// <summary>
        /// Static, so one instance is shared by every controller rather than each holding its own.
        /// </summary>
        private static AchievementDocument musicAchievements;
        private bool assignedShowing;
        private Action assignedAction;
        /// <summary>
        /// Static flags, so once set they stay set for later controller instances in the same run.
        /// A new home screen does not reset them.
        /// </summary>
        private static bool pcUpdateChecked;
        private static bool pcUpdateOffered;
        private PcUpdateOffer pcUpdateOffer;
        private float pcUpdateTickAt;

        /// <summary>
        /// Runs once to attach handlers. Every Click target is looked up by element name, so
        /// renaming a UXML element breaks the binding for it.
        /// </summary>
        private void BindAchievements()
        {
            // Both the nav button and the retry button hand OnlineFeature the same localized title
            // and a deferred action. Click itself never runs the achievements code directly.
            Click("navAchievements", () => OnlineFeature(
                RiftText.Get("achievements.title"),
                () => OpenAchievements(AllAchievements)));
            Click("achievementsRetry", () => OnlineFeature(
                RiftText.Get("achievements.title"),
                () =>
                {
                    // The load is requested with a null argument, and RefreshAchievements runs as
                    // soon as that call returns. The page redraws straight away instead of waiting
                    // for anything else.
                    account.LoadAchievements(null);
                    RefreshAchievements();
                }));
            // Registers one button per entry in AchievementTabs. A button's name is
            // "achievementsTab_" plus the tab value, so a tab "x" needs an element called
            // "achievementsTab_x".
            foreach (var tab in AchievementTabs)
            {
                // Copies the loop value into a local, so each lambda captures its own tab value.
                var selected = tab;
                Click("achievementsTab_" + selected, () =>
                {
                    achievementsTab = selected;
                    // Resets the scroll to the top before the refresh. Without this, the offset
                    // from the previous tab's list would carry over to the new one.
                    Find<ScrollView>("achievementsScroll").scrollOffset = Vector2.zero;
                    RefreshAchievements();
                });
            }

            // Re-evaluated on every geometry change of the page, so the narrow class follows
            // window resizes without any other call. The element is looked up again inside the
            // callback each time.
            Find<VisualElement>("achievementsPage").RegisterCallback<GeometryChangedEvent>(
                evt => Find<VisualElement>("achievementsPage").EnableInClassList(
                    "achievements-narrow", evt.newRect.width < PassSideMinPage));
        }

        /// <summary>
        /// Sets the tab first, so that ShowAchievementsPage's refresh draws the requested tab.
        /// </summary>
        private void OpenAchievements(string tab)
        {
            achievementsTab = tab;
            // The page is shown and refreshed from whatever achievements data is already
            // available. The load request on the next line comes after that refresh.
            ShowAchievementsPage();
            account.LoadAchievements(null);
        }

        /// <summary>
        /// The achievements library as its own main page.
        /// </summary>
        public void ShowAchievementsPage()
        {
            // Closes the dialog and hides each other page through its own Hide method, so only the
            // achievements page stays visible. The profile page has no Hide call here and is
            // switched off by hand below.
            CloseDialog();
            HideEvent();
            HideCollection();
            HideShop();
            HidePass();
            HideQuests();
            // The profile is closed by clearing its flag and class directly. Its page element and
            // nav button are updated a few lines further down.
            profileOpen = false;
            achievementsOpen = true;
            // The root classes are swapped as a pair. Removing "profile-active" keeps profile
            // styles from applying on top of "achievements-active".
            root.RemoveFromClassList("profile-active");
            root.AddToClassList("achievements-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("achievementsPage").RemoveFromClassList("is-hidden");
            // Hides the home arena stage and the activity rail, so the achievements page takes
            // over the main area.
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            // Nav selection is reset explicitly. Home and profile lose "is-selected" and
            // achievements gains it, so only one of these three buttons appears selected.
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            Find<Button>("navAchievements").AddToClassList("is-selected");
            // Refresh runs after all classes are set, then the background sync runs last. By then
            // achievementsOpen and the root classes already reflect the new page.
            RefreshAchievements();
            SyncArenaBackground();
        }

        /// <summary>
        /// Reverses only the achievements flag, root class, page visibility and nav selection. The
        /// home arena stage, the activity rail and the other nav buttons are left as they are.
        /// </summary>
        private void HideAchievements()
        {
            achievementsOpen = false;
            root.RemoveFromClassList("achievements-active");
            Find<VisualElement>("achievementsPage").AddToClassList("is-hidden");
            Find<Button>("navAchievements").RemoveFromClassList("is-selected");
            // Called after achievementsOpen is cleared, so the background sync sees the page as
            // closed.
            SyncArenaBackground();
        }

        private ScrollView navScroll;
        private List<Button> navItems;
        private Button navShown;

        private VisualElement phoneChatBody;
        private VisualElement phoneChatHint;
        private VisualElement phoneChatMenuDivider;
        private Button phoneChatInvite;
        private Button phoneChatMenuProfile;
        private bool phoneChatAuto;
        private bool phoneChatSkipAuto;
        private bool phoneChatReveal;
        private float phoneChatPinUntil;
        private ChestBackdrop phoneChestBackdrop;
        private VisualElement phoneChestCounterRow;
        private const float PhoneChestLift = 85f;
        private const float PhoneChestOpenScale = 0.67f;

        private ScrollView collectionTabsScroll;
        private string collectionTabShown;
        private string collectionItemShown;
        private VisualElement phoneCollectionState;
        private Label phoneCollectionStateText;
        private Label phoneCollectionSub;
        private PassDoneMark phoneCollectionStateDone;
        private RiftIcon phoneCollectionStateLock;
        private const float PhoneCollectionStageMin = 116f;
        private const float PhoneCollectionStageLeast = 116f;
        private const float PhoneCollectionStageMax = 200f;
        private const float PhoneCollectionStageResourceMax = 260f;
        private const float PhoneCollectionStateHeight = 44f;
        private const float PhoneCollectionActionGap = 6f;
        private const float PhoneCollectionTabFont = 22f;
        private const float PhoneCollectionTabGap = 8f;
        private const float PhoneHeroFilterPortrait = 44f;
        private const float PhoneHeroFilterGrowMost = 28f;
        private const float PhoneSearchWide = 240f;
        private const float PhoneSearchLeast = 140f;
        private const float PhoneChipsCoverWidth = 26f;
        private const float PhoneFragmentsSlack = 2f;
        private const float PhoneFragmentsGap = 5f;
        private const float PhoneFragmentsChrome = 25f;
        private const float PhoneFragmentsNameMost = 15f;
        private const float PhoneFragmentsNameLeast = 13f;
        private bool phoneFragmentsPending;
        private int phoneFragmentsRetries;
        private string phoneFragmentsDecided;

        private const string PhoneEventSheet = "UI/Toolkit/Phone/PhoneEvent";
        private ScrollView phoneEventScroll;
        private ScrollView phoneEventInfo;
        private VisualElement phoneEventTile;
        private VisualElement phoneEventState;
        private Button phoneEventMore;
        private Label phoneEventTileEyebrow;
        private Label phoneEventTileTitle;
        private Label phoneEventTileCoins;
        private Label phoneEventTileLeft;
        private Label phoneEventStateText;
        private AttentionMark phoneEventTileMark;
        private string phoneEventItemShown;
        private Label phoneEventRulesText;
        private bool phoneEventRulesFitPending;
        private VisualElement phoneEventRulesPinned;
        private const float PhoneEventWideHeight = 124f;
        private float phoneEventRowHeight;
        private bool phoneEventConfirmOn;
        private bool phoneEventFitPending;
        private const float PhoneEventStageLeast = 84f;
        private const float PhoneEventStageMost = 230f;
        private bool phoneEventTyping;
        private const float PhoneEventTypingGrace = 0.35f;
        private const float PhoneEventTypingGap = 8f;

        private VisualElement phoneFriendsUid;
        private Label phoneFriendsUidValue;
        private Label phoneFriendsOnlineCount;
        private VisualElement phoneFriendsIncomingHead;
        private VisualElement phoneFriendsOutgoingHead;
        private VisualElement phoneFriendsBlockedHead;

        private VisualElement phoneGroup;
        private Label phoneGroupModeLine;
        private Label phoneGroupStatusSep;
        private Label phoneGroupChatName;
        private Label phoneGroupChatText;
        private Label phoneGroupNote;
        private Button phoneGroupChatStrip;
        private Button phoneGroupMain;
        private const float PhoneGroupMainSize = 34f;
        private const float PhoneGroupNameSize = 23f;
        private const float PhoneGroupCompactNameSize = 20f;
        private const float PhoneGroupTextFloor = 15f;
        private bool phoneGroupCollapsed;
        private long phoneGroupNewestLine;
        private long phoneGroupSeenLine;
        private VisualElement phoneGroupPill;
        private VisualElement phoneGroupPillSpinner;
        private VisualElement phoneGroupPillCheck;
        private VisualElement phoneGroupPillWait;
        private VisualElement phoneGroupPillChat;
        private VisualElement playPanelForPill;
        private Label phoneGroupPillTitle;
        private Label phoneGroupPillStatus;

        private VisualElement phoneMenu;
        private VisualElement phoneMenuShade;
        private Button phoneMenuButton;
        private Label phoneMenuBadge;
        private Label phoneMailBadge;
        private Label phoneFriendsBadge;
        private Label phonePassLevel;
        private Label passLevelSource;
        private Label passNoteSource;
        private AttentionMark passMark;
        private AttentionMark questsMark;
        private AttentionMark profileMark;
        private AttentionMark achievementsTabMark;
        private VisualElement passBadgeSource;
        private VisualElement questsBadgeSource;
        private Button phoneTutorialButton;
        private Button phoneBackButton;
        private Label phoneBackTitle;
        private Label phonePageTitle;
        private VisualElement phonePageHeading;
        private const float PassLineSpill = 4f;

        private VisualElement phoneModesPlate;
        private Label phoneModesPlateText;
        private Label phoneModesSeatsNote;
        private Label phoneModesGroupSeatsNote;
        private VisualElement phoneModesSoloThumb;
        private VisualElement phoneModesGroupThumb;
        private VisualElement phoneModesBotRow;
        private const int PhoneCjkLongestJa = 12;
        private const int PhoneCjkLongestZh = 8;
        private VisualElement phoneModesTraining;
        private int phoneModesTrainingFitLevel;
        private string phoneModesTrainingFitKey;
        private bool phoneModesTrainingFitPending;
        private bool phoneModesTrainingChipsTight;
        private bool phoneModesTrainingFitOff;
        private const int PhoneModesTrainingFitSteps = 3;

        private VisualElement phonePassCard;
        private ScrollView phonePassScroll;
        private Button phonePassUpgradeButton;
        private const float PhonePassColumnTarget = 122f;
        private const string PhonePassUpgradePanel = "phonePassUpgradePanel";
        private int phonePassStill;

        private VisualElement phoneViewTabs;
        private VisualElement phoneEditTabsRow;
        private VisualElement phoneCardUid;
        private VisualElement phoneOverviewStats;
        private VisualElement phoneOverviewMatches;
        private VisualElement phoneOverviewHeading;
        private VisualElement phoneMatchesList;
        private VisualElement phoneSeasonsHost;
        private Label phoneCardHeading;
        private Label phoneEditLabel;
        private Button phoneProfileEditButton;
        private Button phoneEmotesEdit;
        private int phoneMatchesPlayers;
        private bool phoneProfileEdit;


        private ScrollView shopTabsScroll;
        private VisualElement shopOddsPhone;
        private VisualElement phoneShopActions;
        private VisualElement phoneShopTags;
        private VisualElement phoneShopState;
        private VisualElement phoneShopChestNote;
        private Label phoneShopTag;
        private Label phoneShopSub;
        private Label phoneShopBuyLabel;
        private Label phoneShopStateText;
        private MenuGlyph phoneShopBuyCoin;
        private Button phoneShopInside;
        private Button phoneShopExpand;
        private string shopTabShown;
        private string shopItemShown;
        private string phoneShopLinkKey;
        private bool phoneShopConfirmStyled;
        private const float PhoneShopTabFont = 20f;
        private const float PhoneShopTabGap = 6f;
        private const float PhoneShopStageLeast = 110f;
        private const float PhoneShopStageMost = 240f;
        private const float PhoneShopCoverMost = 260f;
        private const float PhoneShopItemMost = 280f;
        private bool phoneShopBuyPending;
        private string phoneShopBuyQueued;
        private float phoneShopBuyQueuedAt;
        private const float PhoneShopBuyWait = 15f;
        private const long PhoneShopCardsHideMost = 1500L;
        private const string PhoneShopCardsFitting = "phone-shop-cards--fitting";
        private const string PhoneShopNameFitted = "phone-shop-name--fitted";
        private bool phoneShopTabsPending;
        private const float PhoneShopNameFloor = 13f;
        private const float PhoneShopNameSpread = 4f;
        private const float PhoneShopNameSlack = 2f;
        private bool phoneShopStagePending;

        private static bool playUpdateChecked;
        private static bool playUpdateOffered;
        private static bool playRestartOffered;
        private PlayUpdateOffer playUpdateOffer;
        private float playUpdateTickAt;

        private bool profileOpen;
        private bool profileFromGroup;
        private ProfileAppearance previewAppearance;
        private FriendProfileReply viewedProfile;

        private bool questsOpen;
        private int seasonEndNumber;
        private bool seasonAutoExpanded;
        private const int SeasonAutoBudget = 180;

        private bool shopOpen;
        private bool shopOddsCollapsed;
        private bool shopBuying;
        private float shopReloadAt;

        private Func<string, string, Texture> skinPortrait;
        private Func<string, string, ActorView> skinActor;
        private HeroPreviewStage previewStage;
        private Image previewImage;
        private Label previewStatus;
        private bool skinRequest;
        private bool previewDrag;
        private float previewPointer;

        private SettingsWindow settingsWindow;
        private Action tutorialStart;
        private IVisualElementScheduledItem playPulse;
        private bool playPulseOn;
        private AccountClient account;
        private Action<int, bool, BotDifficulty, int> train;
        private Action codex;
        private Action loggedOut;
        private Action<bool> email;
        private Action leaveRoom;
        private Action cancelQueue;
        private Action<int> queueMatch;
        public Action<int> QueueCasual;
        private VisualElement root;
        private VisualElement screen;
        private VisualElement previousFocus;
        private Action messageAction;
        private Rect lastSafe;
        private Vector2Int lastSize;
        private float noticeUntil;
        private float queueStartedAt;
        private bool wasBusy;
        private bool queueCancelling;
        private UpdateRequiredScreen updateScreen;
        private float resumeTickAt;
        private static bool autoResumeDecided;
        private static bool seatRecheck;
        private static bool seatAsking;
        private static bool seatWanted;
        /// <summary>
        /// Nullable, so having no value is distinct from any rectangle, including a zero-sized one.
        /// Being internal static, code elsewhere in the assembly can set one value that every
        /// controller sees.
        /// </summary>
        internal static Rect? SafeAreaForReview;
        /// <summary>
        /// An array, so it holds a fixed set of elements once created. Its length is set wherever
        /// it is allocated.
        /// </summary>
        private VisualElement[] shadeBleed;
    }
}
