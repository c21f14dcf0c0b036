/*
 * Runs the one-to-one chat dialog and starts chest opening. RefreshChatDialog rebuilds the header,
 * the input state and the message feed for the peer held in chatPeer, and an empty chatPeer means
 * no dialog is open. RefreshChatFeed renders incrementally: it keeps a look key, the rendered
 * message ids, a tail index and a cursor between calls, so new history bubbles are appended and
 * only pending bubbles are redrawn. TickChatDialog handles scroll following, paging of older
 * history, touch long-press and lifting the panel above the keyboard. Blocking, reporting and the
 * profile lookup guard against repeat calls with busy flags that their callbacks clear. The chest
 * part caches the overlay elements and starts a capped series.
 */
namespace BrineTix.UI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using BrineTix.Core;
    using BrineTix.Localization;
    using UnityEngine;
    using UnityEngine.UIElements;
    using Button = UnityEngine.UIElements.Button;
    using Image = UnityEngine.UIElements.Image;
    using ProgressBar = UnityEngine.UIElements.ProgressBar;
    using Toggle = UnityEngine.UIElements.Toggle;

    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Takes the first source with a non-empty nickname: the loaded thread's peer, then the
        /// dialog list entry, then a record built from the friend list with friend set. If none
        /// matches, it returns an info holding only the uid, so the header and bubbles get empty
        /// name and art rather than null.
        /// </summary>
        private ChatPeerInfo ChatPeerInfoOf(string uid)
        {
            ChatThread loaded = account.ChatThreadWith(uid);
            if (loaded != null && !string.IsNullOrEmpty(loaded.peer.nickname))
                return loaded.peer;
            ChatDialogInfo dialog = account.Chat?.dialogs.FirstOrDefault(d => d.peer.uid == uid);
            if (dialog != null && !string.IsNullOrEmpty(dialog.peer.nickname))
                return dialog.peer;
            FriendInfo friend = ChatFriend(uid);
            return friend != null
                ? new ChatPeerInfo { uid = uid, nickname = friend.nickname ?? "", avatar = friend.avatar ?? "", frame = friend.frame ?? "", friend = true }
                : new ChatPeerInfo { uid = uid };
        }

        /// <summary>Диалог открыт не через список друзей — например, из заявки в друзья.</summary>
        private bool ChatNotFriend(string uid) =>
            account.Friends?.friends != null && !account.Friends.friends.Any(f => f.uid == uid);

        private void RefreshChatDialog()
        {
            if (chatPeer == "") return;
            string uid = chatPeer;
            ChatPeerInfo peer = ChatPeerInfoOf(uid);
            FriendInfo friend = ChatFriend(uid);
            // ChatNotFriend is false while the friend list is not loaded, so the dialog counts as
            // chattable until that list arrives.
            bool chattable = !ChatNotFriend(uid);
            Find<ProfilePortrait>("chatPeerPortrait").SetPortrait(peer.avatar, peer.frame);
            Find<Label>("chatPeerName").text = peer.nickname;
            string peerStatus = ChatStatusClass(friend);
            // The online/battle/offline classes go on the grandparent of the name label, so the
            // whole header block is styled, not just the text.
            SetChatStatus(Find<VisualElement>("chatPeerName").parent.parent, friend);
            LocalizeValue("chatPeerStatus", peerStatus == "online" ? "friends.status.online_lower"
                : peerStatus == "battle" ? "friends.status.in_battle_lower" : "friends.status.offline_lower");
            // The profile button is only for friends, which matches the guard in
            // OpenChatPeerProfile.
            Find<Button>("chatPeerProfile").EnableInClassList("is-hidden", friend == null);
            RefreshGroupInviteButton(Find<Button>("chatPeerInvite"), Find<Label>("chatPeerInviteLabel"), friend, pressable: true);
            PhoneChatDialogHeading(friend);
            string muted = account.ChatMutedUntil;
            // The note has a fixed priority. Not a friend comes first, then an active mute with
            // its end time, then being offline. Only the first matching note shows, and it stays
            // empty when sending is possible.
            string note = !chattable ? RiftText.Get("menu.chatdialog.s062be56d97")
                : muted != "" ? RiftText.Error(AccountClient.ChatErrorText("muted", muted))
                : !account.ChatOnline ? RiftText.Get("menu.chatdialog.s0304df8d00") : "";
            // Only not-a-friend or a mute hides the whole input row. Being offline keeps the row
            // visible and only disables the three controls below.
            bool blocked = !chattable || muted != "";
            Find<VisualElement>("chatInputRow").EnableInClassList("is-hidden", blocked);
            foreach (string id in new[] { "chatInput", "chatEmoteButton", "chatSend" })
                Find<VisualElement>(id).SetEnabled(!blocked && account.ChatOnline);
            Label noteLabel = Find<Label>("chatInputNote");
            noteLabel.text = note;
            noteLabel.EnableInClassList("is-hidden", note == "");
            // A pick in the emote picker calls SendChat directly, so the picker is closed whenever
            // sending is unavailable.
            if (blocked || !account.ChatOnline)
                if (chatPopup == "chatEmotePicker") CloseChatPopups();
            RefreshChatCounter();
            RefreshChatFeed();
            RefreshChatPopups();
        }

        /// <summary>Счётчик символов поверх поля: показываем только когда осталось мало, чтобы не шуметь.</summary>
        private void RefreshChatCounter()
        {
            // A null input value counts as zero characters. For example, 260 typed characters show
            // "260/300", and at 250 or fewer the counter is hidden.
            int length = Find<RiftInput>("chatInput").value?.Length ?? 0;
            Label counter = Find<Label>("chatCounter");
            counter.text = length + "/" + 300;
            counter.EnableInClassList("is-hidden", length <= 250);
        }

        /// <summary>
        /// Clears every cache that RefreshChatFeed compares against. An empty look key can never
        /// match, because a real key always contains "|" separators, so the next refresh rebuilds
        /// the whole list.
        /// </summary>
        private void ResetChatFeed()
        {
            chatFeedIds.Clear();
            chatFeedLook = chatFeedOutgoing = "";
            chatFeedTail = 0;
            chatFeedCursor = new ChatFeedCursor();
            Find<VisualElement>("chatMessages").Clear();
        }

        /// <summary>Показывает историю и свои ещё не доставленные сообщения. Перерисовываем
        /// только реально изменившуюся часть, иначе лента мерцала бы раз в секунду.</summary>
        private void RefreshChatFeed()
        {
            string peer = chatPeer;
            ChatThread thread = account.ChatThreadWith(peer);
            IReadOnlyList<ChatOutgoing> pending = account.ChatOutgoingTo(peer);
            RefreshChatOlder(thread);
            ChatPeerInfo peerInfo = ChatPeerInfoOf(peer);
            ProfileAppearance me = account.Progress.appearance ?? new ProfileAppearance();
            // Everything that changes how already-drawn bubbles look goes into this key: locale,
            // today's local date, our uid, and both portraits and the peer's name. Any difference,
            // including the date rolling over at midnight, which changes day headers, forces a
            // full rebuild.
            string look = RiftText.LocaleCode + "|" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + account.Uid + "|" + peerInfo.nickname + "|" + peerInfo.avatar + "|" + peerInfo.frame + "|" + me.avatar + "|" + me.frame;
            List<ChatMessageInfo> history = thread?.messages ?? new List<ChatMessageInfo>();
            // Incremental drawing is allowed only if the rendered ids are a prefix of the history.
            // Rendered [5,6,7] against history [5,6,7,8] appends only 8. If older messages are
            // prepended, as in [3,4,5,6,7], the prefix check fails and everything is redrawn.
            bool look_same = look == chatFeedLook && history.Count >= chatFeedIds.Count;
            for (int i = 0; look_same && i < chatFeedIds.Count; i++)
                look_same = history[i].id == chatFeedIds[i];
            // A fingerprint of the unsent messages, so a change in any id, state or error triggers
            // a redraw of the pending part.
            StringBuilder stateTail = new StringBuilder();
            foreach (ChatOutgoing outgoing in pending)
                stateTail.Append(outgoing.id).Append(outgoing.state).Append(outgoing.error).Append(';');
            // Nothing changed in history or in the pending messages, so the list stays untouched.
            if (look_same && history.Count == chatFeedIds.Count && stateTail.ToString() == chatFeedOutgoing) return;
            VisualElement list = Find<VisualElement>("chatMessages");
            if (!look_same)
            {
                list.Clear();
                chatFeedIds.Clear();
                chatFeedCursor = new ChatFeedCursor();
                chatFeedLook = look;
            }
            else
            {
                while (list.childCount > chatFeedTail) list.RemoveAt(list.childCount - 1);
            }
            // chatFeedCursor holds the grouping state after the last history bubble, so newly
            // appended history continues day headers and follow-grouping correctly.
            ChatFeedCursor cursor = chatFeedCursor;
            string me_uid = account.Uid;
            for (int i = chatFeedIds.Count; i < history.Count; i++)
            {
                ChatMessageInfo message = history[i];
                bool mine = message.from == me_uid;
                // If the server timestamp can't be converted to local time, the bubble uses the
                // current time.
                VisualElement bubble_view = ChatBubble(list, ref cursor, "chatBubble_" + message.id, mine, false, ChatLocalTime(message.at, out DateTime at) ? at : DateTime.Now,
                    message.text, message.emote, peerInfo, me);
                chatFeedIds.Add(message.id);
                // Only the peer's messages get the report menu. Own bubbles have no callbacks.
                if (mine) continue;
                // Долгое нажатие: на сенсорном экране открывает то же меню, что и клик.
                long id = message.id;
                bubble_view.Q("chatBubble").RegisterCallback<ClickEvent>(evt =>
                {
                    // Mouse and pen open the menu on click. Touch is ignored here and goes through
                    // the hold timer instead.
                    if (evt.pointerType != PointerType.touch) OpenChatMessageMenu(id, evt.position);
                });
                bubble_view.Q("chatBubble").RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.pointerType != PointerType.touch) return;
                    // Records when and where the touch hold started. TickChatDialog opens the menu
                    // once 0.5 seconds have passed.
                    chatHoldAt = Time.unscaledTime;
                    chatHoldMessage = id;
                    chatHoldPosition = evt.position;
                });
            }
            // The state is saved before the pending bubbles are drawn, so the next incremental
            // call trims them off and resumes from the last history bubble.
            chatFeedCursor = cursor;
            chatFeedTail = list.childCount;
            chatFeedOutgoing = stateTail.ToString();
            foreach (ChatOutgoing outgoing in pending)
            {
                bool failed = outgoing.state == "failed";
                // Non-failed outgoing messages pass pending=true, which stops them from joining
                // the previous bubble's group.
                VisualElement bubble = ChatBubble(list, ref cursor, "chatPending_" + outgoing.id, true, !failed, outgoing.createdUtc.ToLocalTime(), outgoing.text, outgoing.emote, peerInfo, me);
                bubble.EnableInClassList("chat-bubble--pending", !failed);
                bubble.EnableInClassList("chat-bubble--failed", failed);
                // The generic state text is used when the message expired, has no error, or its
                // error renders to that same text. Otherwise the error text is inserted into a
                // formatted message.
                bubble.Q<Label>("chatBubbleState").text = outgoing.expired || outgoing.error == "" || RiftText.Error(outgoing.error) == RiftText.Get("menu.chatdialog.s6f35a0ba53") ? RiftText.Get("menu.chatdialog.s6f35a0ba53") : RiftText.Get("menu.chatdialog.s4287cb39bb", RiftText.Error(outgoing.error));
                Button retry = bubble.Q<Button>("chatBubbleRetry");
                // Expired messages can't be retried, so their retry button is hidden.
                retry.EnableInClassList("is-hidden", outgoing.expired);
                string id = outgoing.id;
                retry.clicked += () =>
                {
                    account.RetryChat(id);
                    // Makes the next height change in TickChatDialog scroll to the bottom, so the
                    // resent message stays in view.
                    chatJumpEnd = true;
                };
            }
        }


        /// <summary>Один бабл. Подряд идущие сообщения одного автора выравниваются вплотную, разрыв ставится
        /// только после трёх минут тишины.</summary>
        private VisualElement ChatBubble(VisualElement list, ref ChatFeedCursor cursor, string name, bool mine, bool pending,
            DateTime at, string text, string emote, ChatPeerInfo peer, ProfileAppearance me)
        {
            // Телефонный список — дочерняя деталь этого же окна, а не второе.
            bool phone = phoneChatBody != null && list.name == "chatMessages";
            // A day header is inserted whenever the date differs from the previous bubble's.
            // Clearing cursor.from means the first message of a new day never follows, even if it
            // came one minute after 23:59.
            if (at.Date != cursor.day)
            {
                cursor.day = at.Date;
                Label day = new Label(ChatDay(at.Date)) { enableRichText = false };
                day.AddToClassList("chat-day");
                list.Add(phone ? PhoneChatDay(day) : day);
                cursor.from = null;
            }
            string from = mine ? "me" : "peer";
            // Worked case: peer messages at 10:00:00 and 10:02:30 give follow = true. A third one
            // at 10:05:40, more than three minutes after 10:02:30, starts a new group.
            bool follow = !pending && from == cursor.from && (at - cursor.at).TotalMinutes < 3;
            cursor.from = from;
            cursor.at = at;
            TemplateContainer instance = chatBubbleTemplate.Instantiate();
            instance.name = name;
            // The template's static texts are localized for this transient instance.
            LocalizeTransient(instance, "Chat/ChatBubble");
            instance.AddToClassList(mine ? "chat-bubble--mine" : "chat-bubble--theirs");
            instance.EnableInClassList("chat-bubble--follow", follow);
            bool emote_mode = !string.IsNullOrEmpty(emote);
            instance.EnableInClassList("chat-bubble--emote", emote_mode);
            ProfilePortrait portrait = instance.Q<ProfilePortrait>("chatBubblePortrait");
            portrait.SetPortrait(mine ? me.avatar : peer.avatar, mine ? me.frame : peer.frame);
            // Own bubbles show no name. Peer bubbles show the resolved nickname.
            instance.Q<Label>("chatBubbleName").text = mine ? "" : peer.nickname;
            instance.Q<Label>("chatBubbleTime").text = at.ToString("t", RiftText.Culture);
            // In emote mode the text is blanked and the emote image shown. Otherwise the image is
            // cleared, so the two never appear together.
            instance.Q<Label>("chatBubbleText").text = emote_mode ? "" : text;
            instance.Q<Image>("chatBubbleEmote").image = emote_mode ? EmoteTexture(emote) : null;
            if (phone) PhoneChatBubble(instance, mine);
            list.Add(instance);
            return instance;
        }

        private void RefreshChatOlder(ChatThread thread)
        {
            // "Loading" shows when no thread exists yet, or when a load is running that isn't a
            // quiet reload of an already-loaded thread. A thread that is already loaded only
            // counts as loading while chatOlderLoading is set. An error is shown next, and an
            // empty note hides the label.
            string note = thread == null || thread.loading && !(thread.loaded && !chatOlderLoading) ? RiftText.Get("common.loading")
                : thread.error != "" ? RiftText.Error(thread.error) : "";
            Label label = Find<Label>("chatOlder");
            label.text = note;
            label.EnableInClassList("is-hidden", note == "");
        }

        private void OpenChatMessageMenu(long id, Vector2 position)
        {
            // Pending bubbles have no server id, and ids of zero or below are ignored.
            // chatMenuMessage is what ReportChatMessage later reports.
            if (id <= 0 || chatPeer == "") return;
            chatMenuMessage = id;
            ShowChatPopup("chatMessageMenu");
            VisualElement frame = Find<VisualElement>("chatDialogView");
            VisualElement menu = Find<VisualElement>("chatMessageMenu");
            Vector2 local = frame.WorldToLocal(position);
            float width = frame.layout.width, height = frame.layout.height;
            // Before the dialog has a measured layout the popup is shown but not moved.
            if (float.IsNaN(width) || float.IsNaN(height)) return;
            // Keeps the menu inside the frame. With width 400 and a click at x 390, 366 is clamped
            // to 164. The vertical position stays between 70 and height minus 70.
            menu.style.left = Mathf.Clamp(local.x - 24f, 6f, Mathf.Max(6f, width - 236f));
            menu.style.top = Mathf.Clamp(local.y + 10f, 70f, Mathf.Max(70f, height - 70f));
        }

        private void FillChatEmotes()
        {
            // The phone layout fills its own grid when PhoneFillChatEmotes returns true.
            if (PhoneFillChatEmotes()) return;
            FillEmoteGrid(Find<VisualElement>("chatEmoteGrid"), Find<Label>("chatEmoteEmpty"), Find<ScrollView>("chatEmoteScroll"),
                "chatEmote_", id =>
            {
                CloseChatPopups();
                // An emote is sent with empty text. The feed jumps to the end only when SendChat
                // accepts it.
                if (chatPeer != "" && account.SendChat(chatPeer, "", id))
                    chatJumpEnd = true;
            });
        }

        private void FillEmoteGrid(VisualElement grid, Label empty, ScrollView scroll, string prefix, System.Action<string> pick)
        {
            grid.Clear();
            ProfileProgress progress = account.Progress;
            // Only emotes with an id that the current progress owns are listed.
            foreach (ProfileCosmetic emote in ProfileCatalog.Emotions.Where(e => !string.IsNullOrEmpty(e.id) && ProfileCatalog.OwnsEmote(progress, e.id)))
            {
                string id = emote.id;
                Button option = new Button(() => pick(id)) { name = prefix + id, tooltip = CosmeticName("emotion", emote.id) };
                option.AddToClassList("chat-emote-option");
                option.Add(new Image { image = EmoteTexture(id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
                grid.Add(option);
            }
            // With no owned emotes the empty label replaces the scroll area.
            empty.EnableInClassList("is-hidden", grid.childCount > 0);
            scroll.EnableInClassList("is-hidden", grid.childCount == 0);
        }

        private void SendChatText()
        {
            // Бывший друг или мут подавляется и на Enter: панель недоступна, но событие всё ещё долетит.
            if (chatPeer == "" || !account.ChatOnline || ChatNotFriend(chatPeer) || account.ChatMutedUntil != "") return;
            RiftInput input = Find<RiftInput>("chatInput");
            // The input is cleared only when SendChat accepts, so rejected text stays in the
            // field.
            if (account.SendChat(chatPeer, input.value, ""))
            {
                input.value = "";
                chatJumpEnd = true;
            }
        }

        private void BlockChatPlayer(string uid)
        {
            // chatBlocking stops a second request while one is in flight. RefreshChatPopups
            // disables the block buttons for that time.
            if (string.IsNullOrEmpty(uid) || chatBlocking) return;
            chatBlocking = true;
            RefreshChatPopups();
            account.BlockPlayer(uid, error =>
            {
                chatBlocking = false;
                if (error != null)
                {
                    ShowError(error);
                    RefreshChatPopups();
                    return;
                }
                CloseChatPopups();
                ShowNotice(RiftText.Get("menu.chatdialog.se8228329d9"));
                // Forgets the blocked player as the phone's last chat peer, and leaves the dialog
                // for the list if it still shows that player.
                if (phoneChatLastPeer == uid) phoneChatLastPeer = "";
                if (chatOpen && chatPeer == uid) ShowChatView("list");
            });
        }

        private void ReportChatMessage(string reason)
        {
            long id = chatMenuMessage;
            // Uses the message chosen in OpenChatMessageMenu. The flag prevents duplicate reports.
            if (id <= 0 || chatReporting) return;
            chatReporting = true;
            RefreshChatPopups();
            account.ReportChat(id, reason, reply =>
            {
                chatReporting = false;
                // The reason buttons are re-enabled before the error check, so they work again on
                // both outcomes.
                RefreshChatPopups();
                if (!string.IsNullOrEmpty(reply.error))
                {
                    CloseChatPopups();
                    ShowError(reply.error);
                    return;
                }
                // The uid from the reply is kept for the confirmation popup, which is shown only
                // if the dialog is still open.
                chatReportUid = reply.uid;
                if (chatOpen && chatPeer != "") ShowChatPopup("chatReportDone");
            });
        }

        private void OpenChatPeerProfile()
        {
            string uid = chatPeer;
            // Only friends have a viewable profile here. chatBusy blocks repeated requests until
            // the reply arrives.
            if (uid == "" || ChatFriend(uid) == null || chatBusy) return;
            chatBusy = true;
            account.FriendProfile(uid, reply =>
            {
                chatBusy = false;
                if (!string.IsNullOrEmpty(reply.error))
                {
                    ShowError(reply.error);
                    return;
                }
                // За это время успели закрыть окно или переключиться на другого собеседника — тогда профиль не показываем.
                if (!chatOpen || chatPeer != uid) return;
                // The chat is closed before the profile is shown, so the two don't stay open
                // together.
                CloseChat();
                ShowFriendProfile(reply, false);
            });
        }

        /// <summary>Подгрузка старых сообщений не должна вырываться вниз. Иначе новая партия пролистала
        /// бы ленту в самый низ, как только она появилась бы в таблице.</summary>
        private void TickChatDialog()
        {
            if (chatPeer == "") return;
            ScrollView scroll = chatScroll;
            ChatThread thread = account.ChatThreadWith(chatPeer);
            float height = scroll.contentContainer.layout.height, view = scroll.contentViewport.layout.height;
            float now = Time.unscaledTime;
            bool reached_end = true;
            // The first history page is requested lazily when the thread is neither loaded nor
            // loading.
            if (thread == null || thread.loaded == false && thread.loading == false)
                account.LoadChatHistory(chatPeer, false);
            // Detects that an older-page request has finished. After an error, the next attempt
            // waits 5 seconds.
            if (chatOlderLoading && (thread == null || !thread.loading))
            {
                chatOlderLoading = false;
                RefreshChatOlder(thread);
                if (thread != null && thread.error != "") chatOlderRetryAt = now + 5f;
            }
            if (!float.IsNaN(height) && !float.IsNaN(view) && view > 0f)
            {
                float maximum = Mathf.Max(0f, height - view);
                float scroll_y = scroll.scrollOffset.y;
                // Scrolling reacts only to content or viewport size changes. It jumps to the
                // bottom when the view was following or a jump was requested, but never while an
                // older page is in flight.
                if (chatLastHeight < 0f || !Mathf.Approximately(height, chatLastHeight) || !Mathf.Approximately(view, chatLastView))
                {
                    if ((chatFollow || chatJumpEnd) && !chatOlderLoading)
                    {
                        scroll_y = maximum;
                        scroll.scrollOffset = new Vector2(0f, scroll_y);
                        chatJumpEnd = false;
                    }
                    chatLastHeight = height;
                    chatLastView = view;
                }
                scroll_y = Mathf.Clamp(scroll_y, 0f, maximum);
                // Within 8 pixels of the bottom counts as the end. For example, content 1000,
                // viewport 400 and offset 595 give a maximum of 600, so it counts as the end and
                // following continues.
                reached_end = scroll_y >= maximum - 8f;
                chatFollow = reached_end;
                // Moving away from the top clears the retry delay. Near the top, an older page is
                // requested only if content overflows, the server has more and nothing is loading.
                if (scroll_y > 4f) chatOlderRetryAt = 0f;
                else if (height > view && now >= chatOlderRetryAt && thread != null && thread.loaded && thread.more && !thread.loading && !chatOlderLoading)
                {
                    account.LoadChatHistory(chatPeer, true);
                    // chatOlderLoading reflects whether the request actually started. If it
                    // didn't, requests back off for 5 seconds.
                    chatOlderLoading = thread.loading;
                    RefreshChatOlder(thread);
                    if (!thread.loading) chatOlderRetryAt = now + 5f;
                }
            }
            // reached_end stays true while layout is unmeasured, so the account treats an
            // unmeasured view as being at the bottom.
            account.ChatViewing(chatPeer, reached_end);
            // Fires the touch long-press once after 0.5 seconds. Setting it to -1 disarms the
            // timer.
            if (chatHoldAt >= 0f && now - chatHoldAt >= 0.5f)
            {
                chatHoldAt = -1f;
                OpenChatMessageMenu(chatHoldMessage, chatHoldPosition);
            }
            // Пока фокус в поле ввода, панель поднимается над экранной клавиатурой.
            float lifted = 0f;
            if (Application.isMobilePlatform && TouchScreenKeyboard.visible && Screen.height > 0)
            {
                RiftInput input = Find<RiftInput>("chatInput");
                VisualElement focused = root.focusController?.focusedElement as VisualElement;
                if (focused != null && (focused == input || input.Contains(focused)))
                {
                    // Keyboard height in screen pixels is converted to panel units and falls back
                    // to 40% of the screen. With a 2000 pixel screen, a 1000 unit root, an 800
                    // pixel keyboard and a 20 unit margin, lifted is 380 and bottom becomes 396.
                    float source = TouchScreenKeyboard.area.height;
                    if (source <= 0f) source = Screen.height * 0.4f;
                    float factor = root.resolvedStyle.height / Screen.height;
                    float margin = chatLayer.resolvedStyle.marginBottom;
                    // Пока не измерилось, панель просто не двигается — без скачка к нулевой настройке.
                    if (!float.IsNaN(factor))
                        lifted = Mathf.Max(0f, source * factor - (float.IsNaN(margin) ? 0f : margin));
                }
            }
            if (lifted > 0f)
            {
                chatPanel.style.bottom = 16f + lifted;
                return;
            }
            // The inline bottom is cleared only when one is set, so the stylesheet value returns
            // without a style write on every call.
            if (chatPanel.style.bottom.keyword != StyleKeyword.Null)
                chatPanel.style.bottom = StyleKeyword.Null;
        }

        private void RefreshChatPopups()
        {
            // Report reasons are disabled during a report, and block actions during a block.
            foreach (string reason in new[] { "chatReasonAbuse", "chatReasonSpam", "chatReasonOther" })
                Find<Button>(reason).SetEnabled(!chatReporting);
            foreach (string confirm in new[] { "chatBlockYes", "chatReportBlock", "chatBlockItem" })
                Find<Button>(confirm).SetEnabled(!chatBlocking);
        }

        private void BindChestOpening()
        {
            // Caches the overlay elements used by the chest-opening flow.
            chestContainer = Find<VisualElement>("chestOpening");
            chestLayer = Find<VisualElement>("chestOpenLayer");
            chestShade = Find<VisualElement>("chestOpenShade");
            chestArt = Find<VisualElement>("chestOpenChest");
            chestSprite = chestArt as ChestSprite;
            chestHeader = Find<VisualElement>("chestOpenHeader");
            chestRewards = Find<VisualElement>("chestRewards");
            chestFlash = Find<VisualElement>("chestOpenFlash");
            chestFx = Find<ChestFx>("chestFx");
            chestHint = Find<Label>("chestOpenHint");
            chestCollect = Find<Button>("chestCollect");
            chestCounter = Find<Label>("chestOpenCounter");
            chestSkipAll = Find<Button>("chestSkipAll");
            chestFinish = Find<Button>("chestFinish");
            // Тап в любую точку полноэкранного слоя открывает сундук, кроме самих кнопок.
            chestLayer.RegisterCallback<PointerDownEvent>(evt =>
            {
                VisualElement target = evt.target as VisualElement;
                // A null target or anything outside a button counts as a tap on the chest.
                // Stopping propagation keeps the tap from reaching elements underneath.
                if (target == null || !(target is Button) && target.GetFirstAncestorOfType<Button>() == null)
                {
                    ChestTapped();
                    evt.StopPropagation();
                }
            });
            chestCollect.clicked += CollectChest;
            chestSkipAll.clicked += SkipAllChests;
            chestFinish.clicked += FinishChest;
            // The overlay starts hidden, with no opening in progress.
            chestRun++;
            chestOpening = false;
            chestContainer.AddToClassList("is-hidden");
            chestSprite.UseModel(false);
            BindPhoneChests();
        }

        private void OpenChest(CollectionResourceStack stack) => OpenChestSeries(stack, 1);

        /// <summary>
        /// Ignored while a series is running, or with no stack or no positive count. Offline
        /// players get an online-only notice instead.
        /// </summary>
        private void OpenChestSeries(CollectionResourceStack stack, long quantity)
        {
            if (chestOpening || stack == null || quantity <= 0) return;
            if (!account.Ready)
            {
                OnlineFeature(RiftText.Get("menu.chestopening.sd8c346bad9"));
                return;
            }
            // Each opening uses a copy of the stack with quantity 1. A stack with no known quality
            // is treated as common.
            openingStack = new CollectionResourceStack { id = stack.id, source = stack.source, quantity = 1, rewardLevel = stack.rewardLevel };
            openingQuality = ChestLoot.QualityOf(stack.id) ?? "common";
            chestRun++;
            // A series is capped at ten. Asking for 25 opens 10, and the collected rewards start
            // empty.
            chestSeriesTotal = Math.Min(quantity, 10);
            chestSeriesOpened = 0;
            seriesRewards.Clear();
            seriesAssembled.Clear();
            chestOpening = true;
            StartNextChest();
        }
    }
}
