/*
 * The phone layout rebuilds the home screen chat into a single window. BindPhoneChat moves the
 * existing chat panel's parts so the dialog list sits on the left and the picker, conversation,
 * empty stub and a selection hint sit on the right. Most of the other methods are hooks that
 * return at once while phoneChatBody is null, so they only act once that rebuild has happened.
 * Shared fields carry state between calls: phoneChatAuto and phoneChatSkipAuto drive opening the
 * top dialog on first entry, phoneChatLastPeer lets leaving the picker reopen a dialog, and
 * phoneChatReveal asks for the open row to be scrolled into view. phoneChatPinUntil is a deadline
 * up to which PhoneChatTick keeps the conversation pinned to its bottom.
 */
using System;
using System.Linq;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // Телефонный чат: левый лист диалогов и правая переписка вписываются в одно окно.
        private void BindPhoneChat()
        {
            // All phone-chat references are cleared before any layout check. If the method leaves
            // early, phoneChatBody stays null and every hook that checks it does nothing.
            phoneChatHint = phoneChatMenuDivider = null;   // панель не собрана — карточка профиля добавится заново
            phoneChatBody = phoneChatHint = null;
            phoneChatInvite = phoneChatMenuProfile = null;
            phoneChatLastPeer = "";
            phoneChatAuto = phoneChatSkipAuto = false;
            // The lookup for an existing phoneChatBody keeps the restructuring from nesting the
            // panel a second time.
            if (!PhoneLayout.Active || chatLayer == null || chatPanel == null || chatPanel.Q("phoneChatBody") != null) return;
            var list = Find<VisualElement>("chatListView");
            var heading = list != null ? list.Q<VisualElement>(className: "chat-heading") : null;
            var pick = Find<VisualElement>("chatPickView");
            var dialog = Find<VisualElement>("chatDialogView");
            if (heading == null || pick == null || dialog == null) return;
            chatLayer.AddToClassList("phone-chat");
            var frame = chatPanel.Q<WindowFrame>();
            if (frame != null) frame.crested = true;

            // Заголовок и крестик встают над единым окном переписки
            heading.AddToClassList("phone-chat-heading");
            // The heading leaves the list and takes the list's slot in chatPanel. The body
            // inserted at the same index afterwards therefore lands between the heading and the
            // list.
            chatPanel.Insert(chatPanel.IndexOf(list), heading);
            heading.Add(Find<Button>("chatClose"));
            // Only the icon inside the read-all button is swapped; the button itself stays where
            // it is.
            var readGlyph = Find<Button>("chatReadAll").Q<RiftIcon>();
            if (readGlyph != null) readGlyph.icon = "check"; // в кнопке читается галкой

            // Единое окно: левый лист диалогов и правая переписка
            phoneChatBody = new VisualElement { name = "phoneChatBody" };
            phoneChatBody.AddToClassList("phone-chat-body");
            chatPanel.Insert(chatPanel.IndexOf(list), phoneChatBody);
            var left = new VisualElement { name = "phoneChatLeft" };
            left.AddToClassList("phone-chat-left");
            phoneChatBody.Add(left);
            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("phone-chat-rule");
            phoneChatBody.Add(rule);
            var right = new VisualElement { name = "phoneChatRight" };
            right.AddToClassList("phone-chat-right");
            phoneChatBody.Add(right);
            // Содержимое списка, кроме пустой заглушки, уходит в левую колонку
            foreach (var accessory in list.Children().ToList())
                if (accessory.name != "chatEmpty") left.Add(accessory);
            right.Add(pick);
            right.Add(dialog);
            var empty = Find<VisualElement>("chatEmpty");
            empty.AddToClassList("phone-chat-empty");
            right.Add(empty);

            // Пустая правая половина — просьба выбрать диалог слева.
            phoneChatHint = new VisualElement { name = "phoneChatHint", pickingMode = PickingMode.Ignore };
            phoneChatHint.AddToClassList("phone-chat-hint");
            phoneChatHint.AddToClassList("is-hidden");
            var hintGlyph = new MenuGlyph { symbol = MenuSymbol.Mail, pickingMode = PickingMode.Ignore };
            hintGlyph.AddToClassList("phone-chat-hint-glyph");
            phoneChatHint.Add(hintGlyph);
            var hintText = new Label { name = "phoneChatHintText", pickingMode = PickingMode.Ignore };
            hintText.AddToClassList("phone-chat-hint-text");
            phoneChatHint.Add(hintText);
            right.Add(phoneChatHint);
            LocalizeValue("phoneChatHintText", "chat.phone.select_dialog");

            // Левый лист диалогов: скрытая полоса прокрутки и подсказка прокрутки
            var dialogsScroll = Find<ScrollView>("chatDialogsScroll");
            dialogsScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            dialogsScroll.AddToClassList("phone-chat-scroll");
            // ScrollHint.Attach may return null, so the hint is only styled when one was created.
            var dialogsHint = ScrollHint.Attach(dialogsScroll);
            if (dialogsHint != null)
            {
                dialogsHint.style.height = 20f;
                dialogsHint.Chevron = false;
            }

            // Прилипание к дну переписки: при смене высоты окна дно держится, если читатель был внизу
            chatScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                if (chatPeer == "" || float.IsNaN(evt.oldRect.height) || evt.oldRect.height <= 0f || Mathf.Approximately(evt.oldRect.height, evt.newRect.height)) return;
                var bottom = Mathf.Max(0f, chatScroll.contentContainer.layout.height - evt.oldRect.height);
                if (chatScroll.scrollOffset.y < bottom - 8f && !chatJumpEnd) return;
                phoneChatPinUntil = Time.unscaledTime + 0.6f;
            });

            // Список подбора и переписка: скрытые полосы прокрутки; у списка подбора — подсказка прокрутки
            foreach (var scrollName in new[] { "chatPickScroll", "chatMessagesScroll" })
            {
                var scroll = Find<ScrollView>(scrollName);
                scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.AddToClassList("phone-chat-scroll");
            }
            var pickHint = ScrollHint.Attach(Find<ScrollView>("chatPickScroll"));
            if (pickHint != null) pickHint.style.height = 24f;

            // Полоса собеседника: статус под именем и кнопка «Пригласить»
            var peerName = Find<Label>("chatPeerName");
            var peerStatus = Find<Label>("chatPeerStatus");
            var peerDot = Find<VisualElement>("chatPeerDot");
            // Статус — под именем, полоской
            var statusLine = new VisualElement { pickingMode = PickingMode.Ignore };
            statusLine.AddToClassList("phone-chat-peer-status-line");
            // The new status line takes the old place of the status label, and then the dot and
            // the label move into it in that order.
            peerStatus.parent.Insert(peerStatus.parent.IndexOf(peerStatus), statusLine);
            statusLine.Add(peerDot);
            statusLine.Add(peerStatus);
            // PhoneFitText is rerun on every geometry change so the name is refitted whenever the
            // bar is laid out again.
            peerName.RegisterCallback<GeometryChangedEvent>(_ => PhoneFitText(peerName, 26f, 16f));

            // Кнопка «Пригласить» — позолоченная плашка
            var peerParent = Find<Button>("chatPeerMore").parent;
            // A click with no open peer is ignored. Visibility and the inactive state are set
            // later by PhoneChatDialogHeading.
            phoneChatInvite = new Button(() => { if (chatPeer != "") InviteFriendToGroup(chatPeer); }) { name = "phoneChatInvite" };
            phoneChatInvite.AddToClassList("phone-chat-invite");
            phoneChatInvite.AddToClassList("is-hidden");
            var plate = new VisualElement { pickingMode = PickingMode.Ignore };
            plate.AddToClassList("phone-friends-gold-plate");
            var plateLabel = new Label { name = "phoneChatInviteLabel", pickingMode = PickingMode.Ignore };
            plateLabel.AddToClassList("phone-friends-plate-label");
            plate.Add(plateLabel);
            phoneChatInvite.Add(plate);
            // The invite button is placed directly before the "more" button in the same parent.
            peerParent.Insert(peerParent.IndexOf(Find<Button>("chatPeerMore")), phoneChatInvite);
            LocalizeValue("phoneChatInviteLabel", "friends.invite_group_short");

            // Кнопка «Ещё» — три точки в диске
            var barDisc = new VisualElement { pickingMode = PickingMode.Ignore };
            barDisc.AddToClassList("phone-chat-more-disc");
            for (var i = 0; i < 3; i++)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("phone-chat-more-dot");
                barDisc.Add(dot);
            }
            Find<Button>("chatPeerMore").Add(barDisc);

            // Карточка «Профиль» в меню собеседника открывает его профиль
            var popup = Find<VisualElement>("chatPeerMenu");
            // The card closes the chat popups before opening the profile. It goes to index 0 and
            // the divider to index 1, and both are hidden when the open peer is not a known
            // friend.
            phoneChatMenuProfile = new Button(() => { CloseChatPopups(); OpenChatPeerProfile(); }) { name = "phoneChatMenuProfile" };
            phoneChatMenuProfile.AddToClassList("friend-menu-item");
            var phoneProfileLabel = new Label { name = "phoneChatMenuProfileLabel", pickingMode = PickingMode.Ignore };
            phoneProfileLabel.AddToClassList("friend-menu-label");
            phoneChatMenuProfile.Add(phoneProfileLabel);
            popup.Insert(0, phoneChatMenuProfile);
            LocalizeValue("phoneChatMenuProfileLabel", "home.nav.profile");

            // Разделитель между карточкой профиля и остальными пунктами меню
            phoneChatMenuDivider = new VisualElement { pickingMode = PickingMode.Ignore };
            phoneChatMenuDivider.AddToClassList("friend-menu-divider");
            popup.Insert(1, phoneChatMenuDivider);

            // Наборник смайликов встаёт в диалог над строкой ввода
            var picker = Find<VisualElement>("chatEmotePicker");
            var inputRow = Find<VisualElement>("chatInputRow");
            // The picker is moved into the dialog just above the input row. PhoneChatPopupsChanged
            // restores this position if it drifts.
            dialog.Insert(dialog.IndexOf(inputRow), picker);
            picker.AddToClassList("phone-chat-picker");
            var emoteScroll = Find<ScrollView>("chatEmoteScroll");
            emoteScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            emoteScroll.AddToClassList("phone-chat-scroll");
            var emoteHud = ScrollHint.Attach(emoteScroll);
            if (emoteHud != null)
            {
                emoteHud.style.height = 16f;
                emoteHud.Chevron = false;
            }
        }

        // Прилипание к дну переписки
        private void PhoneChatTick()
        {
            // Pinning only runs until the deadline set by the geometry callback, by
            // PhoneChatPopupsChanged or by nothing at all (zero). With no open peer the deadline
            // is cleared at once.
            if (phoneChatBody == null || Time.unscaledTime > phoneChatPinUntil) return;
            if (chatPeer == "") { phoneChatPinUntil = 0f; return; }
            var contentHeight = chatScroll.contentContainer.layout.height;
            var visibleHeight = chatScroll.contentViewport.layout.height;
            if (float.IsNaN(contentHeight) || float.IsNaN(visibleHeight)) return;
            var bottom = Mathf.Max(0f, contentHeight - visibleHeight);
            var scroller = chatScroll.verticalScroller;
            // The scroller's highValue is raised first so that setting the offset to the new
            // bottom is not clamped to a range the ScrollView has not updated yet. The bottom then
            // follows highValue in case the range is already larger.
            if (scroller.highValue < bottom) scroller.highValue = bottom;
            bottom = scroller.highValue;
            // The 0.5 tolerance keeps the offset from being written again when it is already at
            // the bottom. chatFollow is then set on every pinned pass.
            if (chatScroll.scrollOffset.y < bottom - 0.5f) chatScroll.scrollOffset = new Vector2(0f, bottom);
            chatFollow = true;
        }

        // Возврат из подбора к списку в телефонном чате снова открывает последний диалог
        private bool PhoneChatRedirect(string view)
        {
            // Returns true only when it has handled the view change itself by opening a dialog.
            // Any target view other than "list" cancels the pending auto-open.
            if (phoneChatBody == null) return false;
            if (view != "list") phoneChatAuto = false;
            // Returning from the picker to the list reopens phoneChatLastPeer only if that peer
            // still has a dialog in account.Chat. Otherwise the normal list view is used.
            if (view == "list" && chatView == "pick" && phoneChatLastPeer != "" && account.Chat != null && account.Chat.dialogs.Any(d => d.peer.uid == phoneChatLastPeer))
            {
                OpenChatDialog(phoneChatLastPeer);
                return true;
            }
            return false;
        }
        // первый вход в чат сам открывает верхний диалог списка, если автооткрытие не отключено
        private void PhoneChatOpened() { if (phoneChatBody != null) { phoneChatAuto = !phoneChatSkipAuto; phoneChatLastPeer = ""; } }
        private void PhoneChatListRefreshed(ChatDialogInfo[] all, ChatDialogInfo[] shown, bool loaded, string query)
        {
            if (phoneChatBody == null) return;
            // Empty means loaded with no dialogs at all, not just none matching the query.
            // Example: loaded with 0 dialogs shows chatEmpty and hides the hint; loaded with 3
            // hides chatEmpty and shows the hint; not loaded hides both. Both stay hidden outside
            // the list view.
            var empty = loaded && all.Length == 0;
            Find<VisualElement>("chatEmpty").EnableInClassList("is-hidden", !empty || chatView != "list");
            phoneChatHint.EnableInClassList("is-hidden", !loaded || empty || chatView != "list");
            // Открытый диалог прокручивается в видимую часть списка
            if (phoneChatReveal && chatView == "dialog")
            {
                phoneChatReveal = false;
                var revealRow = Find<VisualElement>("chatDialogs").Q<VisualElement>("chatRow_" + chatPeer);
                var scroll = Find<ScrollView>("chatDialogsScroll");
                if (revealRow != null)
                {
                    // The row is scrolled into view on the next scheduler pass and again after 150
                    // ms. Each pass is skipped if the row has been detached from the panel by
                    // then.
                    scroll.schedule.Execute(() => { if (revealRow.panel != null) scroll.ScrollTo(revealRow); });
                    scroll.schedule.Execute(() => { if (revealRow.panel != null) scroll.ScrollTo(revealRow); }).StartingIn(150L);
                }
            }
            // При первом входе открывается верхний диалог
            if (phoneChatAuto && loaded && chatView == "list")
            {
                phoneChatAuto = false;
                // Auto-open only happens with an empty search query. A filtered list still
                // consumes the flag, so the top dialog is not opened later.
                var first = query == "" ? shown.FirstOrDefault() : null;
                if (first != null) OpenChatDialog(first.peer.uid);
            }
        }

        // Строка диалога телефонного чата
        private void PhoneChatRow(VisualElement row, ChatDialogInfo d)
        {
            if (phoneChatBody == null) return;
            var card = row.Q<VisualElement>("chatRow");
            card.AddToClassList("phone-chat-row");
            // A row is highlighted only while the dialog view is showing and the row belongs to
            // the current peer.
            card.EnableInClassList("phone-chat-row--selected", chatView == "dialog" && d.peer.uid == chatPeer);
            // Имя ужимается в пределах строки
            var name = row.Q<Label>("chatRowName");
            name.RegisterCallback<GeometryChangedEvent>(_ => PhoneFitText(name, 20f, 16f));
            // Последнее сообщение-эмоция показывается смайликом
            if (string.IsNullOrEmpty(d.last.emote)) return;
            var last = row.Q<Label>("chatRowLast");
            // The text is cleared and the emote image is inserted just before the label, so the
            // label stays in place as a styled holder.
            last.text = "";
            last.AddToClassList("phone-chat-row-last--emote");
            var emoteImage = new Image { image = EmoteTexture(d.last.emote), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            emoteImage.AddToClassList("phone-chat-row-emote");
            last.parent.Insert(last.parent.IndexOf(last), emoteImage);
        }

        // Строка друга в списке подбора
        private void PhoneChatPickRow(VisualElement row, FriendInfo f)
        {
            if (phoneChatBody == null) return;
            var card = row.Q<VisualElement>("friendRow");
            if (card == null) return;
            PhoneCompactRow(card);
            card.AddToClassList("phone-chat-pick-row");
            row.Q<ProfilePortrait>("friendPortrait")?.AddToClassList("chat-portrait");
            var pickDot = new VisualElement { pickingMode = PickingMode.Ignore };
            pickDot.AddToClassList("phone-chat-pick-dot");
            card.Add(pickDot);
            // The rating label is overwritten with a leading dot and the Points-formatted rating.
            row.Q<Label>("friendRating").text = "· " + Points(f.rating);
        }

        // Полоса собеседника открытого диалога: кнопка «Пригласить», статус и пункты меню
        private void PhoneChatDialogHeading(FriendInfo friend)
        {
            if (phoneChatBody == null) return;
            // Only friends who are online or in battle count as invitable. The button is also
            // hidden when the account cannot use groups.
            var invitable = friend != null && (friend.status == "online" || friend.status == "battle");
            phoneChatInvite.EnableInClassList("is-hidden", !invitable || !account.CanGroups);
            // The inactive class is only updated for invitable friends. It is set when
            // GroupInviteBlock reports a reason or an "invite:" request for this uid is still
            // pending.
            if (invitable) phoneChatInvite.EnableInClassList("is-inactive", GroupInviteBlock(friend) != null || groupWaiting.Contains("invite:" + friend.uid));
            // An unknown peer is shown with the offline status text.
            Find<Label>("chatPeerStatus").text = FriendStatusText(friend?.status ?? "offline");
            phoneChatMenuProfile.EnableInClassList("is-hidden", friend == null);
            phoneChatMenuDivider.EnableInClassList("is-hidden", friend == null);
            // Имя ужимается после обновления
            var peerName = Find<Label>("chatPeerName");
            // Fitting is scheduled rather than run now so it measures the name after its new text
            // has been laid out.
            peerName.schedule.Execute(() => PhoneFitText(peerName, 26f, 16f));
        }

        // Состояние кнопки смайликов и место наборника над строкой ввода
        private void PhoneChatPopupsChanged()
        {
            if (phoneChatBody == null) return;
            Find<VisualElement>("chatEmoteButton").EnableInClassList("phone-chat-emote-button--open", chatPopup == "chatEmotePicker");
            var picker = Find<VisualElement>("chatEmotePicker");
            var inputRow = Find<VisualElement>("chatInputRow");
            var dialogParent = inputRow.parent;
            // The picker is moved back just above the input row only when it shares the row's
            // parent and sits out of place. A picker under any other parent is left alone.
            if (picker.parent == dialogParent && dialogParent.IndexOf(picker) != dialogParent.IndexOf(inputRow) - 1)
                dialogParent.Insert(dialogParent.IndexOf(inputRow), picker);
            // Открытый наборник не сдвигает переписку с дна, если читатель был внизу
            if (chatPopup == "chatEmotePicker")
            {
                // If the reader was following, the layout is not measured yet (NaN), or the offset
                // is within 8 px of the bottom, the end jump is requested, chatLastView is reset
                // to -1 and a 0.6 s bottom pin starts.
                var bottom = chatScroll.contentContainer.layout.height - chatScroll.contentViewport.layout.height;
                if (chatFollow || float.IsNaN(bottom) || chatScroll.scrollOffset.y >= bottom - 8f)
                {
                    chatJumpEnd = true;
                    chatLastView = -1f;
                    phoneChatPinUntil = Time.unscaledTime + 0.6f;
                }
            }
        }

        // Время и отметка пузыря собираются в мету; у своих сообщений мета стоит рядом с портретом
        private void PhoneChatBubble(VisualElement b, bool mine)
        {
            // Unlike the other hooks, this one does not check phoneChatBody and reshapes every
            // bubble it is given.
            var bubbleRow = b.Q<VisualElement>("chatBubbleRow");
            var time = b.Q<Label>("chatBubbleTime");
            var clock = b.Q<VisualElement>("chatBubbleClock");
            var portrait = b.Q<VisualElement>("chatBubblePortrait");
            var emote = b.Q<Image>("chatBubbleEmote");
            // The emote's scale mode is set even when the bubble has no row or time label and the
            // rest is skipped.
            if (emote != null) emote.scaleMode = ScaleMode.ScaleToFit;
            if (bubbleRow == null || time == null) return;
            var meta = new VisualElement { pickingMode = PickingMode.Ignore };
            meta.AddToClassList("phone-chat-bubble-meta");
            meta.Add(time);
            if (clock != null) meta.Add(clock);
            // For own messages with a portrait, a side column takes the portrait's slot and stacks
            // the portrait above the meta. Otherwise the meta is appended at the end of the row.
            if (mine && portrait != null)
            {
                var side = new VisualElement { pickingMode = PickingMode.Ignore };
                side.AddToClassList("phone-chat-bubble-side");
                bubbleRow.Insert(bubbleRow.IndexOf(portrait), side);
                side.Add(portrait);
                side.Add(meta);
            }
            else bubbleRow.Add(meta);
        }

        // Разделитель дня: линия, дата, линия
        private VisualElement PhoneChatDay(Label day)
        {
            // The given label is reparented into the wrapper between two rules. The caller
            // receives the wrapper and decides where to place it.
            var wrap = new VisualElement { pickingMode = PickingMode.Ignore };
            wrap.AddToClassList("phone-chat-day");
            var left = new VisualElement { pickingMode = PickingMode.Ignore };
            left.AddToClassList("phone-chat-day-rule");
            wrap.Add(left);
            wrap.Add(day);
            var right = new VisualElement { pickingMode = PickingMode.Ignore };
            right.AddToClassList("phone-chat-day-rule");
            wrap.Add(right);
            return wrap;
        }

        // Сетка смайликов телефонного чата: свои впереди, закрытые затемнены и ведут в магазин
        private bool PhoneFillChatEmotes()
        {
            // Returns false without touching the grid when the phone layout was not built.
            // Otherwise it fills the grid itself and returns true.
            if (phoneChatBody == null) return false;
            var progress = account.Progress;
            // Emotes with an empty id or not visible for the current progress are left out.
            var emotes = ProfileCatalog.Emotions.Where(e => !string.IsNullOrEmpty(e.id) && ProfileCatalog.Visible(e, progress)).ToList();
            var grid = Find<VisualElement>("chatEmoteGrid");
            grid.Clear();
            // OrderByDescending on the owned flag puts owned emotes first and keeps catalog order
            // within each group. Example: A locked, B owned, C owned gives B, C, A.
            foreach (var emote in emotes.OrderByDescending(e => ProfileCatalog.OwnsEmote(progress, e.id)))
            {
                // The id and ownership are captured per cell so each button's click refers to its
                // own emote.
                var id = emote.id;
                var owned = ProfileCatalog.OwnsEmote(progress, id);
                var cell = new Button(() =>
                {
                    if (owned)
                    {
                        CloseChatPopups();
                        // The emote is sent with empty text. The end jump is only requested when
                        // SendChat reports success, and the popups close first either way.
                        if (chatPeer != "" && account.SendChat(chatPeer, "", id)) chatJumpEnd = true;
                    }
                    else PhoneChatLockedEmote(id);
                }) { name = "chatEmote_" + id, tooltip = CosmeticName("emotion", id) };
                cell.AddToClassList("phone-chat-emote-cell");
                cell.EnableInClassList("is-locked", !owned);
                var image = new Image { image = EmoteTexture(id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                image.AddToClassList("phone-chat-emote-image");
                // Locked emotes are dimmed with a grey tint and get a lock icon overlaid.
                if (!owned) image.tintColor = new Color(0.42f, 0.42f, 0.42f, 1f);
                cell.Add(image);
                if (!owned)
                {
                    var lockIcon = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                    lockIcon.AddToClassList("phone-chat-emote-lock");
                    cell.Add(lockIcon);
                }
                grid.Add(cell);
            }
            // When no emote qualifies, the empty label is shown and the scroll view is hidden, and
            // the other way round otherwise.
            Find<Label>("chatEmoteEmpty").EnableInClassList("is-hidden", grid.childCount > 0);
            Find<ScrollView>("chatEmoteScroll").EnableInClassList("is-hidden", grid.childCount == 0);
            return true;
        }

        // Закрытый смайлик открывает его предложение в магазине, если оно есть
        private void PhoneChatLockedEmote(string id)
        {
            // Only a shop offer with the same id in the "emotion" category counts. Without one,
            // clicking a locked emote does nothing.
            var offer = account.Shop?.offers?.FirstOrDefault(o => o.id == id && o.category == "emotion");
            if (offer == null) return;
            // The chat is closed before the shop item is opened.
            CloseChat();
            OpenShopItem("emotion", id);
        }

        /// <summary>
        /// Without the phone chest backdrop, fixed lift and open-scale values are used instead of
        /// the phone ones.
        /// </summary>
        private float ChestLift => phoneChestBackdrop == null ? 120f : PhoneChestLift;
        private float ChestOpenScale => phoneChestBackdrop == null ? 0.82f : PhoneChestOpenScale;
    }
}
