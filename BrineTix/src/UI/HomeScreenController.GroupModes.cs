/*
 * Drives the group part of the home screen: a leader's promote or kick menu on member cards, the
 * dialog where the leader drafts a group mode, friend-invite buttons, reactions to group change
 * and kick events, and the group chat bindings. The mode dialog keeps its choices in draft fields.
 * Button handlers only change a draft and call RefreshGroupModes, which recomputes every enabled
 * and selected state. ConfirmGroupMode then turns the drafts into a GroupMode and sends it through
 * GroupCommand. Pending requests are tracked by string keys in groupWaiting, which disable the
 * matching buttons, and groupMenuUid being empty means the member menu is closed.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// If groupMenuDismissed is set, this call only clears it, so one click is swallowed.
        /// Otherwise the menu opens only when the leader clicks another member's card, never their
        /// own.
        /// </summary>
        private void ToggleGroupMenu(string uid)
        {
            if (groupMenuDismissed)
            {
                groupMenuDismissed = false;
            }
            else if (account.IsGroupLeader && uid != account.MyUid)
            {
                groupMenuUid = uid;
                // The panel stays invisible until PlaceGroupMenu has a measured layout to position
                // it from, so it never shows at a stale spot.
                groupCardMenuBox.style.visibility = Visibility.Hidden;
                RefreshGroupMenu();
            }
        }

        private void CloseGroupMenu()
        {
            // The null guard lets this run before the chat and menu elements are bound.
            if (groupCardMenuBox == null) return;
            groupMenuUid = "";
            groupCardMenuBox.AddToClassList("is-hidden");
        }

        private void RefreshGroupMenu()
        {
            var panel = groupCardMenuBox;
            // The "is-hidden" class controls whether the menu exists at all, while the visibility
            // style only hides it during placement.
            panel.EnableInClassList("is-hidden", groupMenuUid == "");
            if (groupMenuUid == "") return;
            var group = account.Group;
            // The property pattern is false for a null group, so promote and kick stay disabled
            // when there is no group or it is not idle.
            var idle = group is { phase: "idle" };
            var online = !GroupOffline;
            Find<Button>("groupMenuProfile").SetEnabled(!groupWaiting.Contains("profile"));
            Find<Button>("groupMenuPromote").SetEnabled(idle && online);
            Find<Button>("groupMenuKick").SetEnabled(idle && online);
            // Brought to front so it draws above the member cards it overlaps.
            panel.BringToFront();
            PlaceGroupMenu();
        }

        /// <summary>
        /// Anchors the menu below the card's "cardMore" button. If the card or button is gone, for
        /// example because the member left, the menu closes. If the panel has no positive measured
        /// size yet, this returns early and leaves the panel hidden.
        /// </summary>
        private void PlaceGroupMenu()
        {
            var panel = groupCardMenuBox;
            var content = groupLobbyRoot;
            var card = groupCardsBox.Q<VisualElement>("groupCard_" + groupMenuUid);
            var button = card?.Q<Button>("cardMore");
            if (button == null) { CloseGroupMenu(); return; }
            float width = panel.layout.width, height = panel.layout.height;
            if (float.IsNaN(width) || width <= 0 || float.IsNaN(height) || height <= 0) return;
            // Takes the button's bottom-right corner, moved 8 px lower, and converts it from world
            // space into the lobby root's local space.
            var point = content.WorldToLocal(new UnityEngine.Vector2(button.worldBound.xMax, button.worldBound.yMax + 8));
            // Aligns the panel's right edge with the button and keeps a 4 px margin. With content
            // width 400, panel width 150 and point.x 420, the result is 270, which is clamped to
            // 246. Mathf.Max keeps the upper bound from dropping below 4 when the panel is wider
            // than the content.
            panel.style.left = Mathf.Clamp(point.x - width, 4, Mathf.Max(4, content.layout.width - width - 4));
            panel.style.top = Mathf.Clamp(point.y, 4, Mathf.Max(4, content.layout.height - height - 4));
            panel.style.visibility = Visibility.Visible;
        }

        private void GroupConfirmMember(string action)
        {
            // uid is captured before CloseGroupMenu clears groupMenuUid, and the dialog callbacks
            // use this captured value. Any action other than "kick" is treated as promote.
            var uid = groupMenuUid;
            var member = account.Group?.members.FirstOrDefault(x => x.uid == uid);
            CloseGroupMenu();
            if (member == null) return;
            var nick = member.nickname;
            if (action == "kick")
                ShowMessage(RiftText.Get("menu.group.s529876d469", nick), "", RiftText.Get("menu.group.sa6b3741844"), () =>
                {
                    CloseDialog();
                    GroupCommand("groupKick", done => account.GroupKick(uid, done));
                }, RiftText.Get("menu.group.s970575549a"), true);
            else
                ShowMessage(RiftText.Get("menu.group.s85e7bbfea7", nick), "", RiftText.Get("menu.group.s3d17f43553"), () =>
                {
                    CloseDialog();
                    GroupCommand("groupPromote", done => account.GroupPromote(uid, done));
                }, RiftText.Get("menu.group.s8d5e3233aa"), true);
        }
        /// <summary>
        /// None of these handlers sends anything. Each one writes a draft field and re-renders, and
        /// only groupModeConfirm commits.
        /// </summary>
        private void BindGroupModes()
        {
            Click("groupCatRanked", () => { groupModeCategory = "ranked"; RefreshGroupModes(); });
            Click("groupCatCasual", () => { groupModeCategory = "casual"; RefreshGroupModes(); });
            Click("groupCatPrivate", () => { groupModeCategory = "private"; RefreshGroupModes(); });
            Click("groupCatTraining", () => { groupModeCategory = "training"; RefreshGroupModes(); });
            // The same values 8, 4 and 2 serve two purposes: queue format buttons and private-room
            // capacity buttons.
            foreach (var players in new[] { 8, 4, 2 })
            {
                var value = players;
                Click($"groupFormat{players}", () => { groupFormatDraft = value; RefreshGroupModes(); });
                Click($"groupCapacity{players}", () => { groupCapacityDraft = value; RefreshGroupModes(); });
            }
            Click("groupArenaPrev", () => StepGroupArena(-1));
            Click("groupArenaNext", () => StepGroupArena(1));
            for (var level = 0; level < 3; level++)
            {
                // The copy is needed because a for-loop variable is shared by all closures.
                // Without it, every bot button would set level 3.
                var value = level;
                Click($"groupBot{level}", () => { groupBotDraft = value; RefreshGroupModes(); });
            }
            Click("groupModeConfirm", ConfirmGroupMode);
            Click("groupTrainingSolo", () =>
            {
                var group = account.Group;
                // Solo training is offered only to a group of one. It disbands the group and then
                // opens the training modes.
                if (group == null || group.members.Length > 1) return;
                GroupCommand("groupTrainingSolo", done => account.GroupDisband(done), () =>
                {
                    ShowModes("training");
                });
            });
        }

        /// <summary>
        /// Opens only for the leader of an idle group. The drafts are seeded from the current mode,
        /// and any kind other than private or casual starts on the ranked tab.
        /// </summary>
        private void ShowGroupModes()
        {
            var group = account.Group;
            if (group is not { phase: "idle" } || !account.IsGroupLeader) return;
            var members = group.members.Length;
            groupModeCategory = group.mode.kind is "private" or "casual" ? group.mode.kind : "ranked";
            groupFormatDraft = group.mode.kind != "private" ? group.mode.players : 8;
            // Outside private mode, capacity defaults to the smallest of 2, 4 and 8 that is at
            // least max(members, 4). With 1 or 3 members that gives 4, and with 5 members it gives
            // 8.
            groupCapacityDraft = group.mode.kind == "private" ? group.mode.players : new[] { 2, 4, 8 }.First(c => c >= Mathf.Max(members, 4));
            groupArenaDraft = group.mode.kind == "private" ? group.mode.map : SelectedArena;
            groupBotDraft = group.mode.kind == "private" ? group.mode.bot : lobbyBotLevel;
            ShowDialog("groupModePanel", RiftText.Get("menu.group.s34db805b78"), RiftText.Get("menu.group.sbe65fa7adf"));
            RefreshGroupModes();
        }

        /// <summary>
        /// Private mode uses the capacity, arena and bot drafts. Every other category, training
        /// included, becomes casual or ranked with only the format size.
        /// </summary>
        private GroupMode GroupModeDraft() => groupModeCategory switch
        {
            "private" => new GroupMode { kind = "private", players = groupCapacityDraft, map = groupArenaDraft, bot = groupBotDraft },
            _ => new GroupMode { kind = groupModeCategory == "casual" ? "casual" : "ranked", players = groupFormatDraft }
        };

        /// <summary>
        /// Walks up to count − 1 steps in the given direction, wrapping around, and takes the first
        /// open arena. If none is open, the draft stays unchanged.
        /// </summary>
        private void StepGroupArena(int delta)
        {
            var count = Catalog.Maps.Length;
            for (var index = 1; index < count; index++)
            {
                // The double modulo is needed because C# % keeps the sign of the dividend. With 5
                // maps, draft 1, delta −1 and index 2: (−1 % 5 + 5) % 5 = 4.
                var candidate = ((groupArenaDraft + delta * index) % count + count) % count;
                if (ArenaOpen(candidate))
                {
                    groupArenaDraft = candidate;
                    break;
                }
            }
            RefreshGroupModes();
        }

        private void RefreshGroupModes()
        {
            var group = account.Group;
            if (group == null) return;
            var members = group.members.Length;
            var online = account.CanRanked;
            foreach (var category in new[] { "ranked", "casual", "private", "training" })
                Find<Button>("groupCat" + char.ToUpper(category[0]) + category[1..]).EnableInClassList("is-selected", category == groupModeCategory);
            var casual = groupModeCategory == "casual";
            var queue = groupModeCategory is "ranked" or "casual";
            // Casual is always available, while ranked also requires account.CanRanked.
            var available = casual || online;
            Find<VisualElement>("groupRankedView").EnableInClassList("is-hidden", !queue);
            Find<VisualElement>("groupPrivateView").EnableInClassList("is-hidden", groupModeCategory != "private");
            Find<VisualElement>("groupTrainingView").EnableInClassList("is-hidden", groupModeCategory != "training");
            Find<Label>("groupRankedTier").text = casual ? CasualDescription : RiftText.Get("menu.home.s816d1ef1d8", LocalizedTier(account.Rating), account.Rating);
            Find<Label>("groupRankedOff").EnableInClassList("is-hidden", available);
            var optionPeer = casual ? RiftText.Get("menu.group.s4b2c00a5cf") : RiftText.Get("menu.group.sa5d1e91493");
            foreach (var players in new[] { 8, 4, 2 })
            {
                // The note explains why a format is too small for the group. It stays empty when
                // the format fits, and also when queues are unavailable, since groupRankedOff
                // covers that case. With 3 members, format 8 is allowed while 4 and 2 get notes.
                var blocked = !available ? "" :
                    players == 8 && members > 4 ? RiftText.Get("menu.group.s63ef4b93d1", optionPeer) :
                    players == 4 && members > 2 ? RiftText.Get("menu.group.s2d50eb3268", optionPeer) :
                    players == 2 && members > 1 ? RiftText.Get("menu.group.s131ed4c63c") : "";
                var button = Find<Button>($"groupFormat{players}");
                button.SetEnabled(available && blocked == "");
                button.EnableInClassList("is-selected", players == groupFormatDraft);
                var note = Find<Label>($"groupFormat{players}Note");
                note.text = blocked;
                note.EnableInClassList("is-hidden", blocked == "");
            }
            foreach (var players in new[] { 2, 4, 8 })
            {
                var button = Find<Button>($"groupCapacity{players}");
                // A private room must hold every current member, so smaller capacities are
                // disabled.
                button.SetEnabled(players >= members);
                button.EnableInClassList("is-selected", players == groupCapacityDraft);
            }
            var capacityNote = Find<Label>("groupCapacityNote");
            capacityNote.text = members > 2 ? RiftText.Get("menu.group.sf9c2aa94e7") : "";
            capacityNote.EnableInClassList("is-hidden", members <= 2);
            // The clamp and the open check repair a stale draft, falling back to index 0. The
            // displayed number is 1-based.
            groupArenaDraft = Mathf.Clamp(groupArenaDraft, 0, Catalog.Maps.Length - 1);
            if (!ArenaOpen(groupArenaDraft)) groupArenaDraft = 0;
            Find<Label>("groupArenaName").text = RiftText.Get("menu.group.scb0a9b71b4", groupArenaDraft + 1, MapName(groupArenaDraft));
            var openCount = Enumerable.Range(0, Catalog.Maps.Length).Count(ArenaOpen);
            // The arrows are pointless with one or no open arena, so they are disabled in that
            // case.
            Find<Button>("groupArenaPrev").SetEnabled(openCount > 1);
            Find<Button>("groupArenaNext").SetEnabled(openCount > 1);
            for (var level = 0; level < 3; level++)
                Find<Button>($"groupBot{level}").EnableInClassList("is-selected", level == groupBotDraft);
            Find<Label>("groupTrainingNote").text = members > 1 ? RiftText.Get("menu.group.sabd852f2e9") : RiftText.Get("menu.group.sd4fef8ee68");
            Find<Button>("groupTrainingSolo").SetEnabled(members == 1 && !groupWaiting.Contains("groupTrainingSolo"));
            var confirm = Find<Button>("groupModeConfirm");
            confirm.EnableInClassList("is-hidden", groupModeCategory == "training");
            var draft = GroupModeDraft();
            // Format 2 in a queue means playing alone, which ConfirmGroupMode does by disbanding,
            // so it is valid only with one member. Other queue formats require members ≤
            // GroupRules.Limit. Private mode requires enough capacity and an open arena.
            var solo = queue && groupFormatDraft == 2;
            var valid = queue
                ? available && (solo ? members == 1 : members <= GroupRules.Limit(draft))
                : groupCapacityDraft >= members && ArenaOpen(groupArenaDraft);
            confirm.text = RiftText.Get("menu.group.scc05d7e2c6", solo ? (casual ? RiftText.Get("menu.group.s620f6b2d0f") : LocalizedMatchTitle(2, false)) : LocalizedGroupTitle(draft, " · "));
            // Disabled while a confirm request is pending, so the request is never sent twice.
            confirm.SetEnabled(valid && !groupWaiting.Contains("groupModeConfirm"));
            PhoneModesGroupRefresh(members, casual, available);
        }

        private void ConfirmGroupMode()
        {
            var group = account.Group;
            if (group == null) return;
            var draft = GroupModeDraft();
            // This repeats RefreshGroupModes' solo rule, so a group with more than one member is
            // never disbanded here.
            if ((groupModeCategory == "ranked" || groupModeCategory == "casual") && groupFormatDraft == 2)
            {
                if (group.members.Length > 1) return;
                // The category is copied so the callback applies the choice made at click time.
                // After the disband it sets the local solo mode and format and saves them.
                var queueMode = groupModeCategory;
                GroupCommand("groupModeConfirm", done => account.GroupDisband(done), () =>
                {
                    mode = queueMode; format = 2;
                    if (queueMode == "ranked") arenaIndex = CurrentArena;
                    SaveModeChoice(); RefreshArena(); CloseDialog();
                });
                return;
            }
            // An unchanged mode closes the dialog without sending a request.
            if (draft.Same(group.mode)) { CloseDialog(); return; }
            GroupCommand("groupModeConfirm", done => account.GroupSetMode(draft, done), CloseDialog);
        }
        /// <summary>
        /// Returns the first reason the friend cannot be invited, or null if they can. Membership
        /// and pending-invite reasons are checked before online state, so they show even when group
        /// service is offline.
        /// </summary>
        private string GroupInviteBlock(FriendInfo friend)
        {
            var group = account.Group;
            if (group != null && group.members.Any(x => x.uid == friend.uid)) return RiftText.Get("menu.group.sef7dfaadea");
            if (group != null && group.invited.Contains(friend.uid)) return RiftText.Get("menu.group.sfc56b9aa9a");
            if (!account.GroupOnline) return RiftText.Get("menu.group.s80df7b5c58");
            if (group != null && group.phase != "idle") return RiftText.Get("menu.group.sb6d0399c8a");
            if (friend.status != "online") return RiftText.Get("menu.group.sf68762e56b");
            return null;
        }
        private void RefreshGroupInviteButton(Button button, Label label, FriendInfo friend, bool pressable = false)
        {
            button.EnableInClassList("is-hidden", !account.CanGroups || friend == null);
            if (friend == null) return;
            var status = GroupInviteBlock(friend);
            var pending = groupWaiting.Contains("invite:" + friend.uid);
            // Only the "already a member" and "already invited" reasons replace the label text.
            // Other reasons keep the default invite text and just block the button.
            label.text = status == RiftText.Get("menu.group.sef7dfaadea") || status == RiftText.Get("menu.group.sfc56b9aa9a") ? status : RiftText.Get("friends.invite_group");
            // In pressable mode the button stays clickable but styled inactive, so a click reaches
            // InviteFriendToGroup, which shows the reason as a notice.
            if (pressable) { button.EnableInClassList("is-inactive", status != null || pending); button.SetEnabled(true); }
            else button.SetEnabled(status == null && !pending);
        }
        private void InviteFriendToGroup(string uid)
        {
            var friend = account.Friends?.friends.FirstOrDefault(f => f.uid == uid);
            // Unknown friends are ignored, as is a repeat click while an invite with the same
            // "invite:" key is pending. The key matches the one RefreshGroupInviteButton checks.
            if (friend == null || groupWaiting.Contains("invite:" + uid)) return;
            var status = GroupInviteBlock(friend);
            if (status != null) { ShowNotice(status); return; }
            var nick = friend.nickname;
            GroupCommand("invite:" + uid, done => account.InviteToGroup(uid, HomeGroupMode(), done), () => ShowNotice(RiftText.Get("menu.group.sf84a2c7809", nick)));
        }
        private void OnGroupChanged()
        {
            // Does nothing until the UI is built and the component is active. It passes itself to
            // WaitForTexts and stops when that returns true.
            if (root == null || !isActiveAndEnabled) return;
            if (WaitForTexts(OnGroupChanged)) return;
            RefreshGroup();
            RefreshGroupInvites();
            RefreshGroupChat();
            if (dialog == "friendsPanel") { RefreshFriendMenu(); PhoneFriendsGroupChanged(); }
            if (chatOpen && chatPeer != "") RefreshChatDialog();
            // Losing leadership closes the mode dialog, since only a leader may edit it.
            if (dialog == "groupModePanel" && !account.IsGroupLeader) CloseDialog();
        }
        private void OnGroupKicked(string title)
        {
            // soloLobby is reset before the root check, so it is cleared even when no UI exists
            // yet.
            soloLobby = false;
            if (root == null) return;
            if (WaitForTexts(() => OnGroupKicked(title))) return;
            ShowMessage(RiftText.Error(title), RiftText.Get("menu.group.sb4c0dac8d9"), RiftText.Get("menu.group.saf68030a99"));
        }
        private void BindGroupChat()
        {
            groupChatBox = Find<VisualElement>("groupChat");
            groupChatList = Find<VisualElement>("groupChatMessages");
            groupChatScrollView = Find<ScrollView>("groupChatScroll");
            groupChatField = Find<RiftInput>("groupChatInput");
            groupChatEmoteButton = Find<Button>("groupChatEmote");
            groupChatSendButton = Find<Button>("groupChatSend");
            groupChatPlaceholder = "";
            groupFeedOpen = false;
            groupChatPopup = groupChatKey = groupChatGroup = "";
            // The value −1 is the "none" marker for both the seen counter and the long-press
            // start.
            groupChatSeen = -1;
            groupChatHoldAt = -1;
            groupChatReporting = groupChatBlocking = false;
            Click("groupChatToggle", () =>
            {
                if (groupFeedOpen) CloseGroupFeed(); else OpenGroupFeed();
            });
            Click("groupChatClose", CloseGroupFeed);
            Click("groupChatEmote", () =>
            {
                if (groupChatPopup == "groupChatEmotes") CloseGroupChatPopups(); else ShowGroupChatPopup("groupChatEmotes");
            });
            Click("groupChatSend", SendGroupChatText);
            Click("groupChatReport", () => ShowGroupChatPopup("groupChatReasons"));
            Click("groupChatBlock", () => ShowGroupChatPopup("groupChatBlockConfirm"));
            Click("groupReasonAbuse", () => ReportGroupLine("abuse"));
            Click("groupReasonSpam", () => ReportGroupLine("spam"));
            Click("groupReasonOther", () => ReportGroupLine("other"));
            Click("groupReasonCancel", () => CloseGroupChatPopups());
            Click("groupReportedBlock", () => BlockGroupAuthor(groupChatReportUid));
            Click("groupReportedSkip", () => CloseGroupChatPopups());
            Click("groupBlockYes", () => BlockGroupAuthor(groupChatMenuUid));
            Click("groupBlockNo", () => CloseGroupChatPopups());
            groupChatField.RegisterValueChangedCallback(evt =>
            {
                // Emoji typed into the field are stripped. SetValueWithoutNotify writes back
                // without firing this callback again.
                var stripped = AccountClient.StripChatEmoji(evt.newValue);
                if (stripped != evt.newValue) groupChatField.SetValueWithoutNotify(stripped);
                RefreshGroupChatCounter();
            });
            groupChatField.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter can arrive as a key event and again as a character event whose keyCode is
                // None. Only the first one sends, and both are stopped. TrickleDown lets this run
                // before the field handles the key.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter || evt.character == '\n')
                {
                    if (evt.keyCode != KeyCode.None) SendGroupChatText();
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);
            groupChatField.RegisterCallback<PointerDownEvent>(_ => OpenGroupFeed(), TrickleDown.TrickleDown);
            groupChatField.RegisterCallback<FocusInEvent>(_ => OpenGroupFeed());
            // While groupChatFollow is set, any change in content size scrolls to the newest
            // message.
            groupChatScrollView.contentContainer.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (groupChatFollow) ScrollGroupChatToEnd();
            });
            // A press outside an open popup closes it. The emote button is excluded so its own
            // click handler does the toggling instead of closing and reopening. A press outside
            // the chat box also closes the feed.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                var target = evt.target as VisualElement;
                if (groupChatPopup != "")
                {
                    if (Find<VisualElement>(groupChatPopup).Contains(target)) return;
                    if (groupChatPopup == "groupChatEmotes" && Find<Button>("groupChatEmote").Contains(target)) return;
                    CloseGroupChatPopups();
                }
                if (groupFeedOpen && !groupChatBox.Contains(target)) CloseGroupFeed();
            }, TrickleDown.TrickleDown);
            // groupChatHoldAt tracks a long press, which is cancelled on release, on pointer
            // cancel, or on a move beyond 18 px. That distance is compared as squared magnitude.
            root.RegisterCallback<PointerUpEvent>(_ => groupChatHoldAt = -1, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerCancelEvent>(_ => groupChatHoldAt = -1, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (groupChatHoldAt >= 0 && ((UnityEngine.Vector2)evt.position - groupChatHoldPosition).sqrMagnitude > 18 * 18)
                    groupChatHoldAt = -1;
            }, TrickleDown.TrickleDown);
            Find<VisualElement>("groupChatFeed").AddToClassList("is-hidden");
            Find<VisualElement>("groupChatPreview").AddToClassList("is-hidden");
            CloseGroupChatPopups();
        }
        private void OpenGroupFeed()
        {
            // Does nothing if the feed is already open or the account is not in a group. Opening
            // hides the preview, resets its timer, and turns on auto-scroll to the end.
            if (groupFeedOpen || account == null || !account.InGroup) return;
            groupFeedOpen = true;
            groupChatFollow = true;
            groupPreviewUntil = 0;
            Find<VisualElement>("groupChatFeed").RemoveFromClassList("is-hidden");
            Find<VisualElement>("groupChatPreview").AddToClassList("is-hidden");
            Find<Button>("groupChatToggle").AddToClassList("is-open");
            groupChatKey = "";
            RefreshGroupChat();
            PhoneGroupChatShown();
        }
    }
}
