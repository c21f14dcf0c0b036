/*
 * Runs the home screen's lifecycle. It subscribes to the account client's events, binds handlers
 * to the UI tree, refreshes every account-dependent widget, sends the play button to the right
 * flow for the current mode, runs the shared modal dialog, and ticks each section once per frame.
 * Initialize supplies the account client and the host callbacks. Until it has run, OnEnable does
 * nothing and Update returns at once. Bind runs again on every Initialize and enable, but only
 * rebuilds when the UIDocument's root element has changed. The fields dialog, mode, root and the
 * queue flags are shared by all of these paths.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Core = BrineTix.Core;
using RiftText = BrineTix.Localization.RiftText;
using BrineTix.UI;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// The format that ShowAfterTutorial stores as the training format.
        /// </summary>
        const int TrainingFormat = 2;
        const int PvPFormat = 2;

        /// <summary>
        /// Does nothing without a tutorialStart callback. Before starting, it closes the settings
        /// window, any open dialog and the play-button pulse, so the tutorial does not begin under
        /// an overlay.
        /// </summary>
        void RequestTutorial()
        {
            if (tutorialStart == null) return;
            if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
            if (dialog != "") CloseDialog();
            StopPlayPulse();
            tutorialStart();
        }

        /// <summary>
        /// Loads the saved mode choice and then overrides it with training against low-difficulty
        /// bots in format 2. Saving this choice makes it persist. It then marks the play button as
        /// the tutorial target.
        /// </summary>
        public void ShowAfterTutorial()
        {
            LoadModeChoice();
            mode = "training";
            withAI = true;
            trainingFormat = TrainingFormat;
            difficulty = (int)Core.BotDifficulty.Low;
            SaveModeChoice();
            RefreshSelection();
            var play = root?.Q<Button>("playButton");
            if (play == null) return;
            play.AddToClassList("is-tutorial-target");
            // Pausing any earlier schedule first stops two timers from flipping the same class.
            // Each 650 ms tick toggles the pulse class, so it is on for 650 ms and off for 650 ms,
            // a 1.3 s cycle.
            playPulse?.Pause();
            playPulse = play.schedule.Execute(() =>
            {
                playPulseOn = !playPulseOn;
                play.EnableInClassList("is-tutorial-pulse", playPulseOn);
            }).Every(650);
        }

        /// <summary>
        /// Undoes ShowAfterTutorial's highlight and resets the toggle state. If root is null, the
        /// button classes are left untouched.
        /// </summary>
        void StopPlayPulse()
        {
            playPulse?.Pause();
            playPulse = null;
            playPulseOn = false;
            var play = root?.Q<Button>("playButton");
            play?.RemoveFromClassList("is-tutorial-target");
            play?.RemoveFromClassList("is-tutorial-pulse");
        }

        /// <summary>
        /// Both helpers query the current root set by Bind. Click adds a handler each time it is
        /// called, which is why Bind only reaches its Click calls once per root tree.
        /// </summary>
        T Find<T>(string name) where T : VisualElement => root.Q<T>(name);
        void Click(string name, Action action) => Find<Button>(name).clicked += action;

        /// <summary>
        /// Unsubscribes from the previous client first. This stops handlers being left on an old
        /// client, and stops a repeated Initialize with the same client from subscribing twice.
        /// </summary>
        public void Initialize(AccountClient client, Action<int, bool, Core.BotDifficulty, int> startTraining,
            Action openCodex, Action<bool> openEmail, Action onLogout, Action leavePrivate, Action<int> startQueue,
            Action stopQueue, Func<string, string, Texture> portraitOfSkin = null, Func<string, string, ActorView> actorOfSkin = null)
        {
            if (account != null)
            {
                account.Changed -= RefreshAccount;
                account.FriendsChanged -= OnFriendsChanged;
                account.ChatChanged -= OnChatChanged;
                account.GroupChanged -= OnGroupChanged;
                account.GroupKicked -= OnGroupKicked;
            }
            account = client;
            train = startTraining;
            codex = openCodex;
            email = openEmail;
            loggedOut = onLogout;
            leaveRoom = leavePrivate;
            queueMatch = startQueue;
            cancelQueue = stopQueue;
            skinPortrait = portraitOfSkin;
            skinActor = actorOfSkin;
            // Subscribes here only while the component is active. Otherwise OnEnable subscribes
            // later, and OnDisable always removes the same five handlers, so the two stay paired.
            if (isActiveAndEnabled)
            {
                account.Changed += RefreshAccount;
                account.FriendsChanged += OnFriendsChanged;
                account.ChatChanged += OnChatChanged;
                account.GroupChanged += OnGroupChanged;
                account.GroupKicked += OnGroupKicked;
            }
            LoadModeChoice();
            Bind();
            RefreshAccount();
        }

        void OnEnable()
        {
            if (account == null) return;
            account.Changed += RefreshAccount;
            account.FriendsChanged += OnFriendsChanged;
            account.ChatChanged += OnChatChanged;
            account.GroupChanged += OnGroupChanged;
            account.GroupKicked += OnGroupKicked;
            Bind();
            RefreshAccount();
        }

        /// <summary>
        /// Besides unsubscribing, it hides the skin preview and stops the music preview so neither
        /// continues while the screen is disabled.
        /// </summary>
        void OnDisable()
        {
            if (account != null)
            {
                account.Changed -= RefreshAccount;
                account.FriendsChanged -= OnFriendsChanged;
                account.ChatChanged -= OnChatChanged;
                account.GroupChanged -= OnGroupChanged;
                account.GroupKicked -= OnGroupKicked;
            }
            HideSkinPreview();
            GameMusic.StopPreview();
        }

        /// <summary>
        /// Applies the phone layout on every call. It then returns early if the root element is
        /// unchanged and homeRoot was already found, so handlers are not added twice to the same
        /// tree.
        /// </summary>
        void Bind()
        {
            var document = GetComponent<UIDocument>(); PhoneLayout.Apply(document, false);
            var next = document.rootVisualElement;
            if (root == next && screen != null) return;
            root = next;
            screen = Find<VisualElement>("homeRoot");
            // These fields describe the old tree's open dialog, timers and art, so they are reset
            // for the new tree. An empty dialog string means no dialog is open.
            dialog = ""; updateScreen = null; queueCancelling = false; resumeTickAt = 0; arenaArtWatch = null; shownArenaArt = null;
            BindLocalization();
            Find<Label>("homeVersion").text = LoginScreenController.BuildVersionText;
            Click("navHome", ShowHomePage);
            Click("profileButton", () => OnlineFeature(RiftText.Get("profile.title"), ShowProfile));
            Click("settingsButton", () => ShowSettings(null));
            Click("coinsShop", () => OnlineFeature(RiftText.Get("home.nav.exchange"), ShowExchange));
            Click("crystalsShop", () => OnlineFeature(RiftText.Get("shop.title"), null));
            Click("navCodex", () => OnlineFeature(RiftText.Get("home.nav.codex"), () => codex?.Invoke()));
            Click("eventButton", EventCardClicked);
            Click("dailyCard", DailyCardClicked);
            Click("mailButton", () => OnlineFeature(RiftText.Get("chat.title"), ShowChat));
            Click("notificationsButton", () =>
                OnlineFeature(RiftText.Get("home.nav.notifications")));
            BindMenuDetails();
            BindProfile();
            BindSeasons();
            BindCollection();
            BindShop();
            BindEvent();
            BindPass();
            BindQuests();
            BindAchievements();
            BindFriends();
            BindChat();
            BindChestOpening();
            BindSettings();
            BindMaintenance();
            BindConsent();
            BindDeletion();
            BindMatchFound();
            BindGroup();
            BindGroupInvite();
            BindGroupChat();
            BindTutorialControls();
            BindDownloads();
            BindPhoneShell();
            BindPhoneEvent();
            BindGuardian();
            Click("closeDialog", DismissDialog);
            Click("messageAction", () => { messageAction?.Invoke(); });
            Click("reconnect", () => { account.Reconnect(); RefreshAccount(); });
            Click("linkEmail", () => { if (account.Ready) email?.Invoke(true); });
            Click("switchAccount", () => email?.Invoke(false));
            Click("logout", () => ShowDialog("logoutPanel",
                RiftText.Get("home.logout.title"), RiftText.Get("home.logout.subtitle")));
            Click("cancelLogout", ShowAccount);
            Click("confirmLogout", () => account.Logout(() => loggedOut?.Invoke()));
            Click("applyServer", ApplyServer);
            // Escape and navigation-cancel stop propagation only when MenuBack reports it handled
            // a step back. Unhandled presses still reach other listeners.
            root.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Escape && MenuBack()) evt.StopPropagation();
            });
            root.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (MenuBack()) evt.StopPropagation();
            });
            root.RegisterCallback<GeometryChangedEvent>(_ => SafeArea());
            // A zero size never matches the screen, so the next Update recomputes the safe area
            // for the new tree.
            lastSize = Vector2Int.zero;
            BuildMaps(); RefreshSelection(); RefreshArena();
            // Reopens whichever page was open before the rebind. If several flags are set, the
            // first in this chain wins, starting with the profile.
            if (profileOpen) ShowProfile();
            else if (collectionOpen) ShowCollection();
            else if (shopOpen) ShowShop();
            else if (eventOpen) ShowEvent();
            else if (passOpen) ShowPass();
            else if (questsOpen) ShowQuests();
            else if (achievementsOpen) ShowAchievementsPage();
        }

        void OnFriendsChanged()
        {
            // When WaitForTexts returns true the refresh is skipped. The method passes itself, so
            // it can be queued and rerun later.
            if (WaitForTexts(OnFriendsChanged)) return;
            RefreshFriends();
            RefreshGroupInvites();
        }

        /// <summary>
        /// Builds one training-map card per catalog map from the TrainingMap template. It clears
        /// the list first so a rebind does not duplicate cards.
        /// </summary>
        void BuildMaps()
        {
            var template = Resources.Load<VisualTreeAsset>("UI/Toolkit/Home/TrainingMap");
            var list = Find<VisualElement>("trainingChoices");
            list.Clear();
            for (var index = 0; index < Core.Catalog.Maps.Length; index++)
            {
                // A for loop shares one index variable across iterations. Without this copy, every
                // button would capture the final value, for example 3 with three maps.
                var mapIndex = index;
                var element = template.Instantiate();
                element.Q<Label>("mapName").text = MapName(index);
                // The shown number is 1-based, so map 0 is described as number 1.
                element.Q<Label>("mapDescription").text = RiftText.Get("home.training.map.number", index + 1);
                element.Q<Button>("chooseMap").clicked += () =>
                {
                    // A locked arena is not started. Instead it becomes the selected arena and its
                    // info panel opens.
                    if (!ArenaOpen(mapIndex)) { arenaIndex = mapIndex; RefreshArena(); ShowArenaInfo(); return; }
                    CloseDialog();
                    train?.Invoke(mapIndex, withAI, (Core.BotDifficulty)difficulty, trainingFormat);
                };
                list.Add(element);
            }
        }

        /// <summary>
        /// Rebuilds every account-dependent label and button. It returns early without an account
        /// or root, or while the component is disabled.
        /// </summary>
        public void RefreshAccount()
        {
            if (account == null || root == null || !isActiveAndEnabled) return;
            if (WaitForTexts(RefreshAccount)) return;
            // Once texts are available, this drops any queued retry of this method so it does not
            // run a second time.
            textsPending.Remove(RefreshAccount);
            var ready = account.Ready;
            // Recorded so Update can call this again when the busy state flips.
            wasBusy = account.Busy;
            ShowUpdate(account.UpdateBlocking);
            screen.EnableInClassList("is-offline", !ready);
            if (account.HasNickname)
            {
                homeLocalization.Clear("profileName", "text");
                Find<Label>("profileName").text = account.Nickname;
            }
            else homeLocalization.Bind("profileName", "term.guardian", "text");
            if (ready) homeLocalization.Bind("profileRank", "home.rank", "text",
                LocalizedTier(account.Rating), account.Rating);
            else homeLocalization.Bind("profileRank", "home.local_guest", "text");
            var check = ready ? RankCheckNote(account.RankCheck) : "";
            // The rank-check note is hidden whenever its text is empty, including always while
            // offline.
            var checkLabel = Find<Label>("rankCheckNote"); checkLabel.text = check; checkLabel.EnableInClassList("is-hidden", check == "");
            if (ready) homeLocalization.Bind("coinBalance", "common.number", "text",
                account.Snapshot.profile.coins);
            else
            {
                homeLocalization.Clear("coinBalance", "text");
                // While offline, the localization binding is cleared before a dash is written, so
                // the binding does not overwrite the placeholder.
                Find<Label>("coinBalance").text = "—";
            }
            if (ready) homeLocalization.Bind("crystalBalance", "common.number", "text",
                account.Snapshot.profile.crystals);
            else
            {
                homeLocalization.Clear("crystalBalance", "text");
                Find<Label>("crystalBalance").text = "—";
            }
            if (!ready) homeLocalization.Bind("connectionStatus",
                "home.connection.offline_status", "text");
            else if (account.PingMilliseconds >= 0) homeLocalization.Bind(
                "connectionStatus", "home.connection.latency", "text",
                account.PingMilliseconds);
            else homeLocalization.Bind("connectionStatus",
                "home.connection.latency_unknown", "text");
            Find<VisualElement>("connectionDot").EnableInClassList("is-connected", ready);
            homeLocalization.Bind("connectionHint", ready ? "home.squad_hint"
                : "home.connection.offline", "text");
            // Offline forces training unless a private lobby code is set. Back online, with no
            // lobby and no connection attempt in progress, the saved mode returns. For example,
            // with savedMode "ranked", a drop switches mode to "training", and reconnecting
            // switches it back to "ranked".
            if (!ready && mode != "training" && lobbyCode == "") mode = "training";
            else if (ready && mode == "training" && savedMode != "training" && lobbyCode == "" && !connecting)
                mode = savedMode;
            // arenaOwner records whose progress the arena selection belongs to. When a different
            // owner appears, the selection jumps to CurrentArena and the search penalty is
            // cleared.
            if (ready && arenaOwner != account.ProgressOwner)
            {
                arenaOwner = account.ProgressOwner;
                arenaIndex = CurrentArena;
                SearchPenaltyUntil = 0;
            }
            RefreshArena();
            if (ready) CheckArenaUnlocked();
            Find<Label>("accountName").text = account.Nickname;
            var verified = ready && account.Snapshot.profile.emailVerified;
            if (verified) homeLocalization.Bind("accountEmail",
                "home.email.verified_details", "text",
                AccountClient.MaskEmail(account.Snapshot.profile.email));
            else homeLocalization.Bind("accountEmail",
                "home.email.guest_details", "text");
            homeLocalization.Bind("linkEmail", verified ? "home.email.verified"
                : "login.email.link", "text");
            // Linking an email is only possible online, for an unverified account, while the
            // client is not busy. The listed account buttons are disabled while busy.
            Find<Button>("linkEmail").SetEnabled(ready && !verified && !account.Busy);
            foreach (var name in new[] { "reconnect", "switchAccount", "logout", "confirmLogout", "applyServer" })
                Find<Button>(name).SetEnabled(!account.Busy);
            RefreshProfile();
            RefreshCollection();
            RefreshShop();
            RefreshEvent();
            RefreshPass();
            RefreshQuests();
            RefreshAchievements();
            RefreshFriends();
            RefreshChat();
            RefreshDailyChest();
            RefreshGroup();
            RefreshAccountPage();
            RefreshGuardian();
            Find<VisualElement>("developmentSettings").EnableInClassList(
                "is-hidden", !AccountClient.Development);
        }

        /// <summary>
        /// The guards run in order: an active search penalty, then the guardian check. Ranked play
        /// is then snapped to the current arena. Modes other than ranked and casual stop at a
        /// locked arena and show its info.
        /// </summary>
        void Play()
        {
            if (PenaltyMode && SearchPenaltyLeft() > 0) return;
            if (GuardianBlocksPlay()) return;
            if (mode == "ranked" && arenaIndex != CurrentArena) { arenaIndex = CurrentArena; RefreshArena(); }
            if (mode != "ranked" && mode != "casual" && !ArenaOpen(arenaIndex)) { ShowArenaInfo(); return; }
            // Training starts locally with the current AI, difficulty and format, and needs no
            // connection.
            if (mode == "training") { CloseDialog(); train?.Invoke(arenaIndex, withAI, (Core.BotDifficulty)difficulty, trainingFormat); return; }
            if (mode == "private") { ShowPrivateRoom(); return; }
            // Ranked and casual go through OnlineFeature, so an offline player gets the reconnect
            // prompt instead. The eligibility check runs only once online.
            if (mode == "ranked") { OnlineFeature(RiftText.Get("profile.statistics.ranked"), () =>
                {
                    if (!account.CanRanked) { ShowError(RiftText.Get("menu.home.sc984c49a45")); return; }
                    // The start time uses unscaled time so the search timer ignores the game's
                    // time scale. Clearing queueCancelling lets a later cancel go through.
                    queueCancelling = false; queueStartedAt = Time.unscaledTime;
                    queueMatch?.Invoke(format); RefreshGroup();
                }); return; }
            if (mode == "casual") { OnlineFeature(RiftText.Get("term.casual"), () =>
                {
                    if (!account.CanCasual) { ShowError(RiftText.Get("menu.home.s491f763719")); return; }
                    queueCancelling = false; queueStartedAt = Time.unscaledTime;
                    QueueCasual?.Invoke(format); RefreshGroup();
                }); return; }
            // Any other mode value ends here with an informational message and no action.
            OnlineFeature(RiftText.Get("menu.home.s65ca0ff1ef"), null);
        }

        public void SoloQueued(int waited)
        {
            // Back-dates the search start by the seconds already waited. For example, at unscaled
            // time 100 with waited 15, the start becomes 85 and the timer shows 15 s.
            queueStartedAt = Time.unscaledTime - waited;
            if (SoloLobbyShown) RefreshSoloSearchTimer();
        }

        public void SoloSearchEnded()
        {
            queueCancelling = false; RefreshGroup();
        }

        void CancelSearch()
        {
            // Ignored while the match-found panel is open or a cancel is already pending.
            // cancelQueue is therefore invoked once until Play or SoloSearchEnded clears the flag.
            if (MatchFoundOpen || queueCancelling) return;
            queueCancelling = true;
            // Refreshes before invoking so the group UI already shows the cancelling state.
            RefreshGroup();
            cancelQueue?.Invoke();
        }

        // Plain-language description of the queue rules for the given player count.
        static string QueueHint(int players)
        {
            var rule = Core.RankedRules.Current;
            var format = Core.RankedRules.FormatIndex(players);
            // cap is the number of bots allowed, clamped so at least one seat stays human. need is
            // the number of humans required, at least one. An unknown format allows no bots and
            // needs all players. For example, 4 players with queueMaxBots 2 and queueMinHumans 1
            // gives cap 2 and need max(1, 4−2) = 2, which produces the bots message.
            var cap = format < 0 ? 0 : Math.Clamp(rule.queueMaxBots[format], 0, players - 1);
            var need = format < 0 ? players : Math.Clamp(Math.Max(rule.queueMinHumans[format], players - cap), 1, players);
            var wait = Math.Max(0, rule.queueBotWaitSeconds);
            var duelTimeout = Math.Max(0, rule.queueDuelTimeoutSeconds);
            // Duels use only the duel timeout. 0 means humans only, 90 is shown as 90 seconds, and
            // 120 is shown as 2 minutes.
            if (players == 2)
            {
                if (duelTimeout <= 0)
                {
                    return RiftText.Get("menu.queue.duel_human");
                }

                if (duelTimeout % 60 != 0)
                {
                    return RiftText.Get("menu.queue.duel_seconds", duelTimeout);
                }

                return RiftText.Get("menu.queue.duel_minutes", duelTimeout / 60);
            }
            if (need >= players)
            {
                return RiftText.Get("menu.queue.all_humans", players);
            }

            // Whole minutes are used only for a positive multiple of 60. For example, 180 is shown
            // as 3 minutes, while 45 or 0 are shown as seconds.
            if (need <= 1)
            {
                if (wait <= 0 || wait % 60 != 0)
                {
                    return RiftText.Get("menu.queue.fill_seconds", wait);
                }

                return RiftText.Get("menu.queue.fill_minutes", wait / 60);
            }

            return RiftText.Get("menu.queue.bots", wait, need, players - 1);
        }

        void DismissDialog()
        {
            if (MatchFoundOpen) return;   // must not be dismissed
            // If EmotesCloseSaves returns true, the dialog is not closed here.
            if (EmotesCloseSaves()) return;
            CloseDialog();
        }

        /// <summary>
        /// Offline, it shows a message whose button reconnects and closes the dialog. Online, it
        /// runs the given action. With no action, it shows a placeholder message, which is what the
        /// crystal shop and notifications buttons get.
        /// </summary>
        void OnlineFeature(string title, Action available = null)
        {
            if (!account.Ready)
            {
                ShowMessage(RiftText.Get("home.feature.connection"), title, RiftText.Get("menu.home.s8fe42fcf86"),
                    () => { account.Reconnect(); CloseDialog(); }, RiftText.Get("home.feature.reconnect"));
                return;
            }
            if (available != null) { available(); return; }
            ShowMessage(title, RiftText.Get("menu.home.s18ee78ce8d"),
                RiftText.Get("menu.home.s6e4a170bf3"));
        }

        public void ShowMessage(string title, string subtitle, string text, Action action = null, string button = null, bool cancel = false)
        {
            // Clears any pending group-invite confirmation so this message's button is not read as
            // one.
            groupInviteConfirm = ""; ShowDialog("messagePanel", title, subtitle);
            var art = Find<VisualElement>("messageArt"); art.Clear(); art.AddToClassList("is-hidden");
            Find<Label>("messageText").text = text; Find<Label>("messageText").EnableInClassList("is-hidden", text == "");
            // Without an action, the button just closes the dialog. The text label is hidden when
            // the text is empty.
            messageAction = action ?? CloseDialog;
            var ok = Find<Button>("messageAction"); ok.text = button ?? RiftText.Get("common.ok"); var no = Find<Button>("messageCancel");
            no.EnableInClassList("is-hidden", !cancel);
            // In cancel mode, the buttons share a row, the confirm button drops its primary style,
            // and focus goes to cancel.
            ok.EnableInClassList("rg-button--primary", !cancel); ok.EnableInClassList("rg-button--standard", cancel);
            Find<VisualElement>("messageButtons").EnableInClassList("dialog-button-row", cancel); ok.EnableInClassList("half-button", cancel);
            if (cancel) no.Focus();
        }

        void ShowDialog(string panel, string title, string subtitle = "")
        {
            if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
            // Focus is saved only when no dialog is open. Chained dialogs therefore return focus
            // to the element that had it before the first one opened.
            if (dialog == "") previousFocus = root.focusController?.focusedElement as VisualElement;
            dialog = panel;
            // Only the listed panels get the wide card layout. Every other panel uses the default
            // width.
            Find<VisualElement>("dialogCard").EnableInClassList("dialog-wide", panel == "modePanel" || panel == "groupModePanel" || panel == "chestPanel" || panel == "cosmeticPanel" || panel == "emotePanel" || panel == "collectionArtPanel" || panel == "skinPreviewPanel" || panel == "collectionHeroPanel" || panel == "shopOddsPanel");
            Find<VisualElement>("dialogCard").EnableInClassList("dialog-season", panel == "seasonEndPanel");
            Find<VisualElement>("dialogCard").EnableInClassList("dialog-friends", panel == "friendsPanel");
            Find<VisualElement>("dialogCard").EnableInClassList("dialog-preview", panel == "skinPreviewPanel");
            Find<Label>("dialogTitle").text = title; Find<Label>("dialogSubtitle").text = subtitle;
            // Hides every dialog view except the requested panel, then disables the home safe area
            // so the background cannot be used while the shade is shown.
            root.Query<VisualElement>(className: "dialog-view").ForEach(x => x.EnableInClassList("is-hidden", x.name != panel));
            PhoneDialogShown(panel);
            Find<VisualElement>("dialogShade").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeSafeArea").SetEnabled(false);
            Find<Button>("closeDialog").Focus();
            // Each dialog opens scrolled to the top, and the account refresh makes its content
            // match the current account.
            Find<VisualElement>("dialogCard").Q<ScrollView>().scrollOffset = Vector2.zero;
            RefreshAccount();
        }

        /// <summary>
        /// Clearing dialog here is what lets the next ShowDialog save a fresh focus target.
        /// </summary>
        public void CloseDialog()
        {
            HideSkinPreview();
            dialog = "";
            Find<VisualElement>("dialogShade").AddToClassList("is-hidden");
            Find<VisualElement>("homeSafeArea").SetEnabled(true);
            previousFocus?.Focus(); previousFocus = null;
        }

        public void ShowTraining()
        {
            // A player in a group that does not block solo play first has the group disbanded
            // through GroupCommand. The training modes open after that.
            if (account != null && account.InGroup && !GroupBlocksSolo)
            {
                GroupCommand("training", done => account.GroupDisband(done), () => ShowModes("training"));
                return;
            }
            ShowModes("training");
        }

        public void ShowAccount() => ShowSettings("account");

        void ApplyServer()
        {
            // Server switching only works in development builds. An invalid address shows an error
            // and changes nothing else.
            if (!AccountClient.Development) return;
            if (!account.SetEndpoint(Find<RiftInput>("serverAddress").value))
            { Find<Label>("accountError").text = RiftText.Get("menu.home.sa48cffee50"); return; }
            // Content is repointed at the new endpoint. A player with a nickname reconnects;
            // otherwise the logout callback returns to login.
            Content.ContentLocation.FollowServer(account.Endpoint);
            if (account.HasNickname) { account.Reconnect(); RefreshAccount(); }
            else loggedOut?.Invoke();
        }

        public void ShowError(string text) { GameAudio.Play("ui_error", 1f); ShowNotice(text); }
        /// <summary>
        /// Plays the error sound as a side effect and returns the formatted text without showing
        /// it.
        /// </summary>
        static string Err(string text) { GameAudio.Play("ui_error", 1f); return RiftText.Error(text); }
        public void ShowNotice(string text)
        {
            if (root == null) return;
            // A notice clears any in-progress connection attempt and refreshes, which lets
            // RefreshAccount's mode fallback apply again.
            if (connecting) { connecting = false; RefreshAccount(); }
            var notice = Find<Label>("homeNotice");
            notice.text = RiftText.Error(text);
            notice.RemoveFromClassList("is-hidden");
            // The notice hides on the first Update at or after this time. For example, one shown
            // at 10 s disappears at 14 s.
            noticeUntil = Time.unscaledTime + 4f;
        }

        void Update()
        {
            if (account == null || root == null) return;
            // Nothing ticks while the localized texts are switching. Queued text-dependent
            // refreshes then run before anything else.
            if (RiftText.Switching) return;
            RunPendingTexts();
            // Escape is handled through MenuBack, and the result is not used here.
            if (EscapeKey.Down && MenuBack()) { }
            // Reruns the full refresh whenever the busy state differs from the value
            // RefreshAccount last recorded.
            if (wasBusy != account.Busy) RefreshAccount();
            TickResume();
            TickMaintenance();
            TickPcUpdate();
            TickPlayUpdate();
            TickPhoneShell();
            TickDailyChest();
            TickChestOpening();
            TickSkinPreview();
            TickShop();
            TickEvent();
            TickPass();
            TickQuests();
            TickSeasonEnd();
            TickAssignedNickname();
            TickFriends();
            TickChat();
            TickMatchFound();
            TickGroup();
            TickGroupInvite();
            TickGroupChat();
            TickGuardian();
            if (noticeUntil > 0 && Time.unscaledTime >= noticeUntil)
            {
                Find<Label>("homeNotice").AddToClassList("is-hidden");
                noticeUntil = 0;
            }
            // Recomputes the safe area only when the safe rectangle or screen size has changed
            // since the last recorded values.
            if (ScreenSafeArea != lastSafe || Screen.width != lastSize.x || Screen.height != lastSize.y)
                SafeArea();
            TickShadeBleed();
        }
    }
}
