/*
 * Runs the Chat overlay on the home screen. It binds the overlay's controls once, opens and closes
 * it over the current page, and switches between the views named list, pick and dialog. Most
 * actions go through ShowChatView, which hides the other views, closes popups and calls
 * RefreshChat. RefreshChat updates the unread badges and then repaints the view that chatView
 * names. Fields such as chatOpen, chatView, chatPeer, chatPopup and chatBusy carry state between
 * calls. TickChat closes the window when a dialog, the settings window or a page change covers it,
 * and the Phone* hooks join the same path when phoneChatBody is set.
 */
using System;
using System.Globalization;
using System.Linq;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // The Chat window: the shared shell, the dialog list and the inline dialog screen.
    public sealed partial class HomeScreenController
    {
        /// <summary>
        /// Must run before any refresh, because it loads both row templates and caches chatLayer,
        /// chatPanel and chatScroll, which later methods use directly. BindChatDialog comes last
        /// because it registers on chatScroll.contentContainer.
        /// </summary>
        void BindChat()
        {
            chatRowTemplate = Resources.Load<VisualTreeAsset>("UI/Toolkit/Chat/ChatDialogRow");
            chatBubbleTemplate = Resources.Load<VisualTreeAsset>("UI/Toolkit/Chat/ChatBubble");
            chatOpen = chatBusy = false;
            chatView = "list";
            chatPeer = "";
            chatLayer = Find<VisualElement>("chatLayer");
            chatPanel = Find<VisualElement>("chatPanel");
            chatScroll = Find<ScrollView>("chatMessagesScroll");
            Find<VisualElement>("chatShade").RegisterCallback<ClickEvent>(_ => CloseChat());
            Click("chatClose", CloseChat);
            Click("chatCompose", () => ShowChatView("pick"));
            Click("chatEmptyCompose", () => ShowChatView("pick"));
            Click("chatPickBack", () => ShowChatView("list"));
            Click("chatReadAll", ReadAllChat);
            // Each search box rebuilds only its own list on every change, not the whole window.
            Find<RiftInput>("chatSearch").RegisterValueChangedCallback(_ => RefreshChatList());
            Find<RiftInput>("chatPickSearch").RegisterValueChangedCallback(_ => RefreshChatPick());
            BindChatDialog();
        }

        void OnChatChanged()
        {
            // Stops here when WaitForTexts returns true; the method passes itself in as the
            // callback.
            if (WaitForTexts(OnChatChanged)) return;
            RefreshChat();
            if (dialog == "friendsPanel") RefreshFriends();
        }

        // Opens over the current screen; the Mail button shows it selected while open.
        public void ShowChat()
        {
            // A player who cannot chat gets a message box instead, and chatOpen stays false.
            if (!account.CanChat)
            {
                ShowMessage(RiftText.Get("chat.title"), RiftText.Get("menu.chat.s4704ae1748"), RiftText.Get("menu.chat.seb2cb1c9e1"));
                return;
            }
            // Other windows are closed first, because TickChat closes Chat on its next run
            // whenever a dialog or the settings window is open.
            if (dialog != "") CloseDialog();
            if (settingsWindow != null && settingsWindow.IsOpen) settingsWindow.Close();
            chatOpen = true;
            // Records the page underneath; TickChat closes the window as soon as ChatPageKey stops
            // matching this value.
            chatPage = ChatPageKey();
            account.RefreshChat();
            account.RefreshFriends();
            account.ChatWindowShown();
            chatLayer.RemoveFromClassList("is-hidden");
            Find<Button>("mailButton").AddToClassList("is-selected");
            PhoneChatOpened();
            ShowChatView("list");
            Find<Button>("chatClose").Focus();
        }

        // Opens straight on a dialog; backing out lands on the list.
        public void OpenChatWith(string uid)
        {
            if (!account.CanChat)
            {
                ShowMessage(RiftText.Get("chat.title"), RiftText.Get("menu.chat.s4704ae1748"), RiftText.Get("menu.chat.seb2cb1c9e1"));
                return;
            }
            // The flag is raised only around ShowChat, and the finally block lowers it even if
            // ShowChat throws.
            phoneChatSkipAuto = true;
            try { ShowChat(); } finally { phoneChatSkipAuto = false; }
            // A null or empty uid leaves the list view showing.
            if (chatOpen && !string.IsNullOrEmpty(uid)) OpenChatDialog(uid);
        }

        public void CloseChat()
        {
            // Calling this while the window is already closed does nothing.
            if (!chatOpen) return;
            // Popups close and the dialog is left while chatOpen is still true, so LeaveChatDialog
            // can report that no peer is being viewed.
            CloseChatPopups();
            LeaveChatDialog();
            chatOpen = false;
            chatView = "list";
            phoneChatLastPeer = "";
            phoneChatAuto = false;
            chatLayer.AddToClassList("is-hidden");
            Find<Button>("mailButton").RemoveFromClassList("is-selected");
            // Clears any inline bottom value so the panel goes back to its stylesheet position.
            chatPanel.style.bottom = StyleKeyword.Null;
        }

        // The named window the player is actually on: the Chat window covers any of these.
        string ChatPageKey()
        {
            // The flags are checked in a fixed order, so if both profileOpen and shopOpen are set,
            // the result is "profile".
            if (profileOpen) return "profile";
            if (collectionOpen) return "collection";
            if (shopOpen) return "shop";
            if (passOpen) return "pass";
            if (questsOpen) return "quests";
            if (achievementsOpen) return "achievements";
            return "home";
        }

        void ShowChatView(string view)
        {
            // When PhoneChatRedirect returns true it has taken over the switch, and nothing below
            // runs.
            if (PhoneChatRedirect(view)) return;
            // Any view other than dialog clears chatPeer, so the account stops treating that
            // conversation as viewed.
            if (view != "dialog") LeaveChatDialog();
            chatView = view;
            CloseChatPopups();
            // Each view named in ChatViews gets is-hidden except the requested one.
            foreach (string name in ChatViews) Find<VisualElement>(ChatViewName(name)).EnableInClassList("is-hidden", name != view);
            if (view == "pick")
            {
                // The picker opens with an empty search and scrolled to the top each time.
                // SetValueWithoutNotify avoids an extra RefreshChatPick before the RefreshChat
                // call at the end.
                Find<RiftInput>("chatPickSearch").SetValueWithoutNotify("");
                Find<ScrollView>("chatPickScroll").scrollOffset = Vector2.zero;
                account.RefreshFriends();
            }
            RefreshChat();
        }

        void RefreshChat()
        {
            // This guard lets account events call it before binding or while the component is
            // disabled.
            if (root == null || account == null || !isActiveAndEnabled) return;
            // Badges show 0 until the account is Ready, and they update even while the window is
            // closed.
            int unread = account.Ready ? account.ChatUnread : 0;
            SetFriendBadge("mailButtonBadge", unread);
            SetFriendBadge("chatTitleBadge", unread);
            if (!chatOpen) return;
            if (chatView == "list")
            {
                RefreshChatList();
                return;
            }
            // With the phone layout, the list stays current alongside the pick or dialog view.
            if (phoneChatBody != null) RefreshChatList();
            if (chatView == "pick") RefreshChatPick();
            else RefreshChatDialog();
        }

        FriendInfo ChatFriend(string uid)
        {
            FriendsSnapshot friends = account.Friends;
            // Returns null when there is no friends snapshot or the uid is not a friend; if a uid
            // appears twice, the first match wins.
            return friends == null ? null : friends.friends.FirstOrDefault(f => f.uid == uid);
        }

        static string ChatStatusClass(FriendInfo f)
        {
            // Only "online" and "battle" pass through; any other status, or a null friend, gives
            // "offline".
            return f != null && (f.status == "online" || f.status == "battle") ? f.status : "offline";
        }

        static void SetChatStatus(VisualElement e, FriendInfo f)
        {
            string status = ChatStatusClass(f);
            // Exactly one of the three status-* classes ends up enabled.
            foreach (string name in new[] { "online", "battle", "offline" }) e.EnableInClassList("status-" + name, name == status);
        }

        void RefreshChatList()
        {
            ChatDialogsReply snapshot = account.Chat;
            // Precedence is the not-ready text, then the account's error text, then a fixed text
            // while the snapshot is still null; otherwise the label is hidden.
            string status = !account.Ready ? RiftText.Get("menu.chat.s096029b151")
                : RiftText.Error(account.ChatError) != "" ? RiftText.Error(account.ChatError)
                : snapshot == null ? RiftText.Get("menu.chat.s006a043ed4")
                : "";
            Label statusLabel = Find<Label>("chatStatus");
            statusLabel.text = status;
            statusLabel.EnableInClassList("is-hidden", status == "");
            // Read-all is enabled only when the account is ready, something is unread and no
            // read-all request is pending.
            Find<Button>("chatReadAll").SetEnabled(account.Ready && account.ChatUnread > 0 && !chatBusy);

            VisualElement host = Find<VisualElement>("chatDialogs");
            ScrollView scroll = Find<ScrollView>("chatDialogsScroll");
            // The offset is saved before the rows are cleared and restored afterwards, so a
            // rebuild does not jump to the top.
            Vector2 saved = scroll.scrollOffset;
            host.Clear();
            ChatDialogInfo[] all = snapshot?.dialogs ?? new ChatDialogInfo[0];
            string query = Find<RiftInput>("chatSearch").value.Trim();
            // Matching is a case-insensitive substring test on the nickname, and a null nickname
            // never matches a non-empty query. Rows are ordered newest first by last message id,
            // so dialogs whose last ids are 42 and 57 list 57 first.
            ChatDialogInfo[] rows = all
                .Where(d => query == "" || (d.peer.nickname ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .OrderByDescending(d => d.last.id)
                .ToArray();
            foreach (ChatDialogInfo d in rows)
            {
                // The uid is copied to a local so each click handler captures its own row's peer.
                string uid = d.peer.uid;
                TemplateContainer row = chatRowTemplate.Instantiate();
                row.name = "chatRow_" + uid;
                FillChatRow(row, d);
                row.RegisterCallback<ClickEvent>(_ => OpenChatDialog(uid));
                host.Add(row);
            }
            scroll.scrollOffset = saved;
            // Storing the minute lets TickChat rebuild the list when the clock minute changes,
            // which keeps the relative times current.
            chatMinute = System.DateTime.Now.Minute;
            // chatEmpty shows only for a loaded snapshot with no dialogs, and chatNoMatch only
            // when dialogs exist but the query filters all of them out. For example, with 3
            // dialogs and a query matching none, chatNoMatch and the hidden scroll view are what
            // remain.
            Find<VisualElement>("chatEmpty").EnableInClassList("is-hidden", snapshot == null || all.Length != 0);
            Find<VisualElement>("chatNoMatch").EnableInClassList("is-hidden", all.Length == 0 || rows.Length != 0);
            scroll.EnableInClassList("is-hidden", rows.Length == 0);
            PhoneChatListRefreshed(all, rows, snapshot != null, query);
        }

        void FillChatRow(VisualElement row, ChatDialogInfo d)
        {
            FriendInfo friend = ChatFriend(d.peer.uid);
            int unread = account.ChatUnreadFrom(d.peer.uid);
            row.Q<ProfilePortrait>("chatRowPortrait").SetPortrait(d.peer.avatar, d.peer.frame);
            VisualElement card = row.Q<VisualElement>("chatRow");
            SetChatStatus(card, friend);
            card.EnableInClassList("chat-row--unread", unread > 0);
            row.Q<Label>("chatRowName").text = d.peer.nickname;
            bool emote = !string.IsNullOrEmpty(d.last.emote);
            Label last = row.Q<Label>("chatRowLast");
            // An emote message shows a generic emote label instead of its text and gets its own
            // style class.
            last.text = emote ? RiftText.Get("term.emote") : d.last.text;
            last.EnableInClassList("chat-row-last--emote", emote);
            row.Q<Label>("chatRowTime").text = ChatAgo(d.last.at);
            Label counter = row.Q<Label>("chatRowUnread");
            counter.EnableInClassList("is-hidden", unread <= 0);
            // The counter caps its text, so 150 unread shows "99+", and a count of 0 or less hides
            // the counter.
            counter.text = unread > 99 ? "99+" : unread.ToString();
            PhoneChatRow(row, d);
        }

        void RefreshChatPick()
        {
            VisualElement list = Find<VisualElement>("chatPickList");
            list.Clear();
            // Friends with no snapshot count as an empty list. Rows are ordered by
            // FriendStatusOrder, then by nickname case-insensitively.
            FriendInfo[] all = account.Friends?.friends ?? new FriendInfo[0];
            string query = Find<RiftInput>("chatPickSearch").value.Trim();
            FriendInfo[] rows = all
                .Where(f => query == "" || (f.nickname ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .OrderBy(f => FriendStatusOrder(f.status)).ThenBy(f => f.nickname, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            foreach (FriendInfo f in rows)
            {
                string uid = f.uid;
                VisualElement row = FriendRow(f, true);
                row.Q<VisualElement>("friendRow").AddToClassList("is-clickable");
                // Marks friends who have unread messages in the picker.
                row.Q<VisualElement>("friendUnread").EnableInClassList("is-hidden", account.ChatUnreadFrom(uid) <= 0);
                PhoneChatPickRow(row, f);
                row.RegisterCallback<ClickEvent>(_ => OpenChatDialog(uid));
                list.Add(row);
            }
            // Precedence is: no friends snapshot (split by account readiness), then no friends at
            // all, then no search match; otherwise the empty label is hidden.
            string empty = account.Friends == null ? (account.Ready ? RiftText.Get("menu.chat.sc25282767b") : RiftText.Get("menu.chat.s096029b151"))
                : all.Length == 0 ? RiftText.Get("chat.no_friends")
                : rows.Length == 0 ? RiftText.Get("common.no_players_found")
                : "";
            Label emptyLabel = Find<Label>("chatPickEmpty");
            emptyLabel.text = empty;
            emptyLabel.EnableInClassList("is-hidden", empty == "");
            Find<ScrollView>("chatPickScroll").EnableInClassList("is-hidden", rows.Length == 0);
        }

        void ReadAllChat()
        {
            // chatBusy blocks repeat clicks until the callback runs, and the RefreshChat right
            // after it disables the Read-all button.
            if (chatBusy) return;
            chatBusy = true;
            RefreshChat();
            account.ReadAllChat(error =>
            {
                // The busy flag clears whether the request failed or succeeded, then the view
                // repaints.
                chatBusy = false;
                if (error != null) ShowError(error); else ShowNotice(RiftText.Get("menu.chat.s45b06fa666"));
                RefreshChat();
            });
        }

        void TickChat()
        {
            if (!chatOpen) return;
            // Closes the window when a dialog, the settings window or a page change now covers it.
            if (dialog != "" || (settingsWindow != null && settingsWindow.IsOpen) || ChatPageKey() != chatPage) { CloseChat(); return; }
            account.ChatWindowShown();
            float width = root.resolvedStyle.width;
            // Width is NaN before the first layout, so the narrow class changes only once a real
            // width exists; it is set below 1100.
            if (!float.IsNaN(width)) chatLayer.EnableInClassList("chat-layer--narrow", width < 1100f);
            // Rebuilds the list when the clock minute differs from the minute of its last build.
            if ((chatView == "list" || phoneChatBody != null) && System.DateTime.Now.Minute != chatMinute) RefreshChatList();
            if (chatView == "dialog")
            {
                TickChatDialog();
                PhoneChatTick();
            }
        }

        void ChatEscape()
        {
            if (!chatOpen || dialog != "") return;
            // Escape closes an open popup first, and closes the window only when no popup was
            // open.
            if (!CloseChatPopups()) CloseChat();
        }

        static bool ChatLocalTime(string iso, out System.DateTime local)
        {
            local = default;
            // A string without an offset is read as UTC and normalized to UTC before conversion to
            // local time. Returns false for empty or unparsable input, which ChatAgo turns into an
            // empty string.
            if (string.IsNullOrEmpty(iso) || !System.DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out System.DateTime parsed)) return false;
            local = parsed.ToLocalTime();
            return true;
        }

        static string ChatAgo(string iso)
        {
            if (!ChatLocalTime(iso, out System.DateTime stamp)) return "";
            System.DateTime now = System.DateTime.Now;
            System.TimeSpan age = now - stamp;
            // The buckets are checked in order. A message from 23:50 seen at 00:20 is 30 minutes
            // old, so it gets the minutes text, not the yesterday text. A message from 09:10 seen
            // at 11:40 the same day gets the hours text with 2.
            if (age.TotalMinutes < 1d) return RiftText.Get("menu.chat.sb8225c8fbb");
            if (age.TotalHours < 1d) return RiftText.Get("menu.chat.s78ca2b1492", (int)age.TotalMinutes);
            if (stamp.Date == now.Date) return RiftText.Get("menu.chat.s25ad84bf7a", (int)age.TotalHours);
            if (stamp.Date == now.Date.AddDays(-1d)) return RiftText.Get("menu.chat.sae808fbec3");
            // Older stamps use the culture's month-day pattern "M".
            return stamp.ToString("M", RiftText.Culture);
        }

        static string[] ChatMonths => new[] { RiftText.Get("menu.chat.s05ae68ac92"), RiftText.Get("menu.chat.s3ae2c0e9eb"), RiftText.Get("menu.chat.s6cfa0bb4f6"), RiftText.Get("menu.chat.s3144ee44fc"), RiftText.Get("menu.chat.s2869fa115c"), RiftText.Get("menu.chat.sb4c08e7bda"), RiftText.Get("menu.chat.sa18a66ad65"), RiftText.Get("menu.chat.s4ae69d9dc7"), RiftText.Get("menu.chat.s67cb393e75"), RiftText.Get("menu.chat.sfd08856334"), RiftText.Get("menu.chat.s01bd452597"), RiftText.Get("menu.chat.s866b5e92d8") };

        /// <summary>
        /// Compared against midnight values, so the argument must be a date with no time part, or
        /// it will never equal today or yesterday.
        /// </summary>
        static string ChatDay(System.DateTime day)
        {
            System.DateTime today = System.DateTime.Now.Date;
            if (day == today) return RiftText.Get("menu.chat.sb688b4c0d7");
            if (day == today.AddDays(-1d)) return RiftText.Get("menu.chat.s6bc6210fc2");
            return day.ToString("M", RiftText.Culture);
        }

        void BindChatDialog()
        {
            chatPeer = chatPopup = "";
            chatReporting = chatBlocking = false;
            // A value of -1 means no press-and-hold is in progress.
            chatHoldAt = -1f;
            ResetChatFeed();
            // While a page is loading at the top its whole growth is added to the scroll position too.
            chatScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // When an older page is inserted above, the content grows by delta, and adding
                // delta keeps the same message under the viewport. For example, offset 40 plus 600
                // px of growth gives 640. The first layout is skipped because its old height is 0.
                float delta = evt.newRect.height - evt.oldRect.height;
                if (chatPeer == "" || delta == 0f || float.IsNaN(delta) || !chatOlderLoading || evt.oldRect.height <= 0f) return;
                chatScroll.scrollOffset = new Vector2(0f, Mathf.Max(0f, chatScroll.scrollOffset.y + delta));
                chatLastHeight = evt.newRect.height;
            });
            Click("chatBack", () => ShowChatView("list"));
            Click("chatPeerProfile", OpenChatPeerProfile);
            Click("chatPeerInvite", () => InviteFriendToGroup(chatPeer));
            Click("chatPeerMore", () => ToggleChatPopup("chatPeerMenu"));
            Click("chatBlockItem", () => ShowChatPopup("chatBlockConfirm"));
            Click("chatBlockYes", () => BlockChatPlayer(chatPeer));
            Click("chatBlockNo", () => CloseChatPopups());
            Click("chatReportItem", () => ShowChatPopup("chatReportReasons"));
            Click("chatReasonAbuse", () => ReportChatMessage("abuse"));
            Click("chatReasonSpam", () => ReportChatMessage("spam"));
            Click("chatReasonOther", () => ReportChatMessage("other"));
            Click("chatReportCancel", () => CloseChatPopups());
            Click("chatReportBlock", () => BlockChatPlayer(chatReportUid));
            Click("chatReportSkip", () => CloseChatPopups());
            Click("chatEmoteButton", () => ToggleChatPopup("chatEmotePicker"));
            Click("chatSend", SendChatText);
            RiftInput input = Find<RiftInput>("chatInput");
            input.RegisterValueChangedCallback(evt =>
            {
                // Emoji are stripped as the player types. SetValueWithoutNotify writes the cleaned
                // text back without firing this callback again.
                string clean = AccountClient.StripChatEmoji(evt.newValue);
                if (clean != evt.newValue) input.SetValueWithoutNotify(clean);
                RefreshChatCounter();
            });
            // Enter posts unless the player is composing IME text (keyCode KeyCode.None).
            input.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter || evt.character == '\n')
                {
                    // Both branches stop propagation, so the field never inserts a newline; only
                    // key events with a real keyCode send.
                    if (evt.keyCode != KeyCode.None) SendChatText();
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);
            // A press outside the open popup closes it. The popup's own toggle button is excluded,
            // so that click toggles the popup instead of closing and reopening it.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (chatPopup == "") return;
                VisualElement target = evt.target as VisualElement;
                if (Find<VisualElement>(chatPopup).Contains(target)) return;
                if (chatPopup == "chatPeerMenu" && Find<Button>("chatPeerMore").Contains(target)) return;
                if (chatPopup == "chatEmotePicker" && Find<Button>("chatEmoteButton").Contains(target)) return;
                CloseChatPopups();
            }, TrickleDown.TrickleDown);
            // Release and drag cancel a hold.
            root.RegisterCallback<PointerUpEvent>(_ => chatHoldAt = -1f, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerCancelEvent>(_ => chatHoldAt = -1f, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (chatHoldAt < 0f) return;
                // Moving more than 18 pixels cancels the hold; squared lengths are compared, so
                // the limit is 324.
                if (((Vector2)evt.position - chatHoldPosition).sqrMagnitude > 18f * 18f) chatHoldAt = -1f;
            }, TrickleDown.TrickleDown);
        }

        void OpenChatDialog(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            // Switching to another peer resets the feed and clears the input, while reopening the
            // same peer keeps the draft text.
            if (chatPeer != uid) { chatPeer = uid; ResetChatFeed(); Find<RiftInput>("chatInput").SetValueWithoutNotify(""); }
            if (phoneChatBody != null) { phoneChatLastPeer = uid; phoneChatReveal = true; }
            chatFollow = true;
            chatJumpEnd = false;
            chatLastHeight = chatLastView = -1f;
            chatOlderLoading = false;
            chatOlderRetryAt = 0f;
            chatHoldAt = -1f;
            ChatThread loaded = account.ChatThreadWith(uid);
            // History is requested only when no thread exists yet or its loaded flag is false.
            if (loaded == null || !loaded.loaded) account.LoadChatHistory(uid, false);
            account.RefreshFriends();
            ShowChatView("dialog");
        }

        void LeaveChatDialog()
        {
            // Returns at once when no peer is open, so calling it repeatedly is harmless.
            if (chatPeer == "") return;
            chatPeer = "";
            chatHoldAt = -1f;
            chatOlderLoading = false;
            chatJumpEnd = false;
            account.ChatViewing("", false);
            ResetChatFeed();
            chatPanel.style.bottom = StyleKeyword.Null;
        }

        bool CloseChatPopups()
        {
            // Reports whether a popup was open before closing; ChatEscape uses this to decide
            // between closing a popup and closing the window.
            bool closed = chatPopup != "";
            chatPopup = "";
            foreach (string name in ChatPopups) Find<VisualElement>(name).AddToClassList("is-hidden");
            PhoneChatPopupsChanged();
            return closed;
        }

        void ShowChatPopup(string name)
        {
            // Closing the others first keeps at most one popup visible.
            CloseChatPopups();
            chatPopup = name;
            VisualElement popup = Find<VisualElement>(name);
            popup.RemoveFromClassList("is-hidden");
            popup.BringToFront();
            if (name == "chatBlockConfirm")
            {
                ChatPeerInfo peer = ChatPeerInfoOf(chatPeer);
                // The block confirmation names the current peer.
                Find<Label>("chatBlockText").text = RiftText.Get("menu.chatdialog.s50c3e2461a", peer.nickname);
            }
            if (name == "chatEmotePicker") FillChatEmotes();
            PhoneChatPopupsChanged();
            RefreshChatPopups();
        }

        void ToggleChatPopup(string name)
        {
            if (chatPopup == name) CloseChatPopups(); else ShowChatPopup(name);
        }
    }
}
