/*
 * Builds and refreshes the home screen's friends panel: the filtered friend list, the incoming,
 * outgoing and blocked sections, the add-by-ID search, and the floating per-friend menu with its
 * remove confirmation, plus a few group-lobby helpers. Each rebuild reads account.Friends or
 * account.Blocks, clears its container, repopulates it and restores the saved scroll offset.
 * Server actions set friendsBusy before the request, and the refresh that follows disables the
 * action buttons; the callback clears the flag and refreshes again. Menu state lives in
 * friendMenuUid, friendConfirm and friendMenuX. RefreshFriendMenu reconciles that state with the
 * current friend list, and PlaceFriendMenu positions the plate once layout is measured, retried
 * from TickFriends while the panel is shown.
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
        /// Rebuilds every friend row on each call. friendsFilter equal to AllAchievements keeps
        /// everyone, and any other value keeps status online or battle; the trimmed search text
        /// must also appear in the nickname, case ignored. Rows are then ordered by
        /// FriendStatusOrder and, within equal ranks, by nickname ignoring case.
        /// </summary>
        void RefreshFriendList()
        {
            var list = Find<VisualElement>("friendsList");
            var content = Find<ScrollView>("friendsScroll");
            // The offset is saved before Clear and restored after the rows are re-added, so a
            // rebuild does not throw the list back to the top.
            var offset = content.scrollOffset;
            list.Clear();
            // A null Friends means not loaded yet and is read as an empty array; the loaded flag
            // below separates that case from a loaded but empty list.
            var all = account.Friends?.friends ?? new FriendInfo[0];
            string query = Find<RiftInput>("friendsSearch").value.Trim();
            var rows = all
                .Where(f => (friendsFilter == AllAchievements || f.status == "online"
                             || f.status == "battle")
                            && (query == "" || (f.nickname ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .OrderBy(f => FriendStatusOrder(f.status))
                .ThenBy(f => f.nickname, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            foreach (var f in rows)
            {
                var friend = f;
                var row = FriendRow(f, true);
                row.userData = f;
                var body = row.Q<VisualElement>("friendRow");
                body.AddToClassList("is-clickable");
                // Keeps the open-menu highlight on the right row across rebuilds.
                body.EnableInClassList("is-open", f.uid == friendMenuUid);
                // The unread marker is hidden unless ChatUnreadFrom reports at least one message
                // from this friend.
                row.Q<VisualElement>("friendUnread").EnableInClassList("is-hidden",
                    account.ChatUnreadFrom(f.uid) <= 0);
                // The click passes the pointer position, which OpenFriendMenu converts into the
                // plate's horizontal anchor.
                row.RegisterCallback<ClickEvent>(evt =>
                    OpenFriendMenu(friend.uid, evt.position));
                PhoneFriendRow(row, friend);
                list.Add(row);
            }
            content.scrollOffset = offset;
            bool loaded = account.Friends != null;
            // True only once the list has loaded, so the no-friends message is not shown while
            // loading.
            bool noFriends = loaded && all.Length == 0;
            Find<VisualElement>("friendsEmpty").EnableInClassList("is-hidden", !noFriends);
            // The no-match label shows only when friends exist but the filter and search left
            // none.
            Find<Label>("friendsNoMatch").EnableInClassList("is-hidden", all.Length == 0 || rows.Length != 0);
            // The text follows the cause: a non-empty query gets the no-players message, an empty
            // query means only the online filter emptied the list.
            LocalizeValue("friendsNoMatch", query != "" ? "common.no_players_found" : "friends.none_online");
            content.EnableInClassList("is-hidden", rows.Length == 0);
            // If the friend whose menu is open is no longer among the shown rows, the menu closes;
            // otherwise it is refreshed against the rebuilt rows.
            if (friendMenuUid != "" && !rows.Any(f => f.uid == friendMenuUid)) CloseFriendMenu();
            else RefreshFriendMenu();
        }
        /// <summary>
        /// Primary buttons are PrimaryButton with the compact class added; the others are compact
        /// StandardButtons. The enabled state is read from friendsBusy when the button is built, so
        /// a change of friendsBusy only reaches the button through a rebuild.
        /// </summary>
        Button FriendActionButton(string name, string text, bool primary, Action action)
        {
            Button button = primary ? new PrimaryButton() : new StandardButton { compact = true };
            if (primary) button.AddToClassList("rg-button--compact");
            button.name = name;
            button.text = text;
            button.AddToClassList("friend-action");
            button.SetEnabled(!friendsBusy);
            button.clicked += action;
            return button;
        }
        void RefreshFriendRequests()
        {
            // Both request arrays fall back to empty while Friends is null, so the sections render
            // their empty labels.
            FriendInfo[] incoming = account.Friends?.incoming ?? new FriendInfo[0];
            FriendInfo[] outgoing = account.Friends?.outgoing ?? new FriendInfo[0];
            // Titles carry a count only when the section has entries.
            if (incoming.Length != 0) LocalizeValue("incomingTitle", "friends.requests.incoming_count", incoming.Length);
            else LocalizeValue("incomingTitle", "friends.requests.incoming");
            if (outgoing.Length != 0) LocalizeValue("outgoingTitle", "friends.requests.outgoing_count", outgoing.Length);
            else LocalizeValue("outgoingTitle", "friends.requests.outgoing");
            var panel = Find<ScrollView>("requestsScroll");
            var offset = panel.scrollOffset;
            // Fill clears one host list, then adds either a single empty label or one row per
            // request; the buttons callback adds that row's action buttons into its friendActions
            // container.
            void Fill(string host, FriendInfo[] rows, Action<VisualElement, FriendInfo> buttons)
            {
                var list = Find<VisualElement>(host);
                list.Clear();
                if (rows.Length == 0)
                {
                    var empty = new Label(RiftText.Get("menu.friends.s7c0c6b1280")) { };
                    empty.AddToClassList("friends-section-empty");
                    list.Add(empty); return;
                }
                foreach (var friend in rows)
                {
                    var row = FriendRow(friend, false);
                    buttons(row.Q<VisualElement>("friendActions"), friend);
                    PhoneRequestRow(row, friend, host);
                    list.Add(row);
                }
            }
            // The text passed to FriendAction appears as a notice only on success; the accept text
            // takes the friend's nickname.
            Fill("incomingRequests", incoming, (actions, f) =>
            {
                actions.Add(FriendActionButton("friendAccept_" + f.uid, RiftText.Get("friends.accept"), true,
                    () => FriendAction("accept", f.uid, RiftText.Get("menu.friends.s4b6a0b9058", f.nickname))));
                actions.Add(FriendActionButton("friendDecline_" + f.uid, RiftText.Get("friends.decline"), false,
                    () => FriendAction("decline", f.uid, RiftText.Get("menu.friends.sb2c9ec606b"))));
            });
            Fill("outgoingRequests", outgoing, (actions, f) =>
                actions.Add(FriendActionButton("friendCancel_" + f.uid, RiftText.Get("menu.friends.s7c47f7292b"), false,
                    () => FriendAction("cancel", f.uid, RiftText.Get("menu.friends.se64b7698a9")))));
            FriendInfo[] blocked = account.Blocks?.blocked ?? new FriendInfo[0];
            bool canChat = account.CanChat;
            // Without chat permission the blocked title and list are hidden, but the rows below
            // are still rebuilt.
            Find<Label>("blockedTitle").EnableInClassList("is-hidden", !canChat);
            Find<VisualElement>("blockedPlayers").EnableInClassList("is-hidden", !canChat);
            if (blocked.Length != 0) LocalizeValue("blockedTitle", "friends.blocked_count", blocked.Length);
            else LocalizeValue("blockedTitle", "friends.blocked");
            var blockedList = Find<VisualElement>("blockedPlayers");
            blockedList.Clear();
            if (blocked.Length == 0)
            {
                // With no blocked players the label picks among three states: blocks loaded,
                // loading failed (BlocksFailed), or still loading.
                var empty = new Label(account.Blocks != null ? RiftText.Get("menu.friends.sb600944340")
                    : account.BlocksFailed ? RiftText.Get("menu.friends.s4403e99fd8") : RiftText.Get("common.loading"));
                empty.AddToClassList("friends-section-empty");
                blockedList.Add(empty);
            }
            foreach (var person in blocked)
            {
                var row = FriendRow(person, false);
                var uid = person.uid;
                var unblock = FriendActionButton("friendUnblock_" + uid, RiftText.Get("menu.friends.sc57a3d4ad3"), false,
                    () => UnblockFriend(uid));
                unblock.AddToClassList("friend-unblock");
                row.Q<VisualElement>("friendActions").Add(unblock);
                PhoneRequestRow(row, person, "blockedPlayers");
                blockedList.Add(row);
            }
            // Restored after both request lists and the blocked list are rebuilt, so the combined
            // scroll view keeps its position.
            panel.scrollOffset = offset;
            PhoneFriendsSections(incoming.Length, outgoing.Length, blocked.Length);
        }
        /// <summary>
        /// A call while busy is dropped. The refresh before the request disables the buttons; the
        /// callback clears busy, shows the error or a success notice, and refreshes again.
        /// </summary>
        void UnblockFriend(string uid)
        {
            if (friendsBusy) return;
            friendsBusy = true;
            RefreshFriends();
            account.UnblockPlayer(uid, error => { friendsBusy = false;
                if (error != null) ShowError(error);
                else ShowNotice(RiftText.Get("menu.friends.se5f78d466c"));
                RefreshFriends(); });
        }
        /// <summary>
        /// Sends action for uid. after receives the error, or null on success, before the error or
        /// notice is shown. An empty done suppresses the success notice, which FoundFriendAction
        /// relies on to show its own message.
        /// </summary>
        void FriendAction(string action, string uid, string done, Action<string> after = null)
        {
            if (friendsBusy) return;
            friendsBusy = true; RefreshFriends();
            account.FriendCommand(action, uid, error => { friendsBusy = false; after?.Invoke(error);
                if (error != null) ShowError(error);
                else if (done != "") ShowNotice(done);
                RefreshFriends(); });
        }
        /// <summary>
        /// A trimmed ID whose length is not ten fails locally, with an error and an invalid field
        /// and no request. Example: " abc12 " trims to five characters and stops here. A second
        /// search while one is running is ignored.
        /// </summary>
        void FindFriend()
        {
            if (friendSearching) return;
            var field = Find<RiftInput>("addFriendUid");
            var message = Find<Label>("addFriendError");
            string uid = field.value.Trim();
            // Clearing foundFriend first hides the previous result while the new search runs or
            // fails.
            foundFriend = null; message.text = "";
            if (uid.Length != 10)
            {
                message.text = Err(RiftText.Get("menu.friends.s08dd90bb68")); field.invalid = true;
                RefreshFoundFriend(); return;
            }
            friendSearching = true;
            RefreshFoundFriend();
            // On error foundFriend stays null and the message is set; on success the reply is
            // stored. RefreshFoundFriend runs in both cases, re-enabling the search button.
            account.FindFriend(uid, reply => { friendSearching = false;
                if (reply.error != null) Find<Label>("addFriendError").text = Err(reply.error);
                else foundFriend = reply; RefreshFoundFriend(); });
        }
        /// <summary>
        /// Uses the live friend lists when loaded, so accepting or sending a request updates the
        /// result's button without a new search. Only while Friends is null does it use the
        /// relation from the search reply, defaulting to none.
        /// </summary>
        string FoundRelation()
        {
            var f = account.Friends;
            string uid = foundFriend.player.uid;
            if (f == null) return foundFriend.relation ?? "none";
            if (f.friends.Any(p => p.uid == uid)) return "friend";
            if (f.outgoing.Any(p => p.uid == uid)) return "outgoing";
            if (f.incoming.Any(p => p.uid == uid)) return "incoming";
            return "none";
        }
        void RefreshFoundFriend()
        {
            Find<Button>("findFriend").SetEnabled(!friendSearching && account.Ready);
            Find<VisualElement>("foundFriend").EnableInClassList("is-hidden", foundFriend == null);
            if (foundFriend == null) return;
            FillFriendRow(Find<VisualElement>("foundFriendRow"), foundFriend.player, false);
            PhoneFoundRow(foundFriend.player);
            string relation = FoundRelation();
            var action = Find<Button>("foundFriendAction");
            // Each relation gets its own label; anything other than friend, outgoing or incoming
            // gets the send-request text.
            action.text = relation == "friend" ? RiftText.Get("friends.request.already")
                : relation == "outgoing" ? RiftText.Get("friends.request.sent")
                : relation == "incoming" ? RiftText.Get("friends.request.accept")
                : RiftText.Get("friends.send_request");
            // Only none (send) and incoming (accept) can be acted on, and only while not busy and
            // the account is ready.
            action.SetEnabled((relation == "none" || relation == "incoming") && !friendsBusy && account.Ready);
        }
        void FoundFriendAction()
        {
            if (foundFriend == null) return;
            string relation = FoundRelation();
            string uid = foundFriend.player.uid;
            string name = foundFriend.player.nickname;
            // Incoming accepts directly. None sends a request with an empty done text, so the
            // callback chooses the notice: the accepted text if Friends then reports relation
            // friend, else the sent text. Errors go to the search form's label.
            if (relation == "incoming")
                FriendAction("accept", uid, RiftText.Get("menu.friends.s4b6a0b9058", name));
            else if (relation == "none") FriendAction("request", uid, "", error =>
            {
                if (error == null) ShowNotice(account.Friends?.relation == "friend"
                    ? RiftText.Get("menu.friends.s4b6a0b9058", name) : RiftText.Get("friends.request.sent"));
                else Find<Label>("addFriendError").text = Err(error);
            });
        }
        // The menu is open as a menu, not as the remove confirmation.
        bool eventFriendMenuOpen => friendMenuUid != "" && !friendConfirm;
        // The user data of the row that opened the menu, and of the menu's plates.
        FriendInfo friendMenuButton => account.Friends?.friends.FirstOrDefault(f => f.uid == friendMenuUid);
        /// <summary>
        /// An ID is ten characters with no spaces, so spaces and line breaks from a paste are
        /// dropped and anything past ten characters is cut.
        /// </summary>
        void FormatFriendUid(RiftInput field, string value)
        {
            // Example: " 12 34567 89012" becomes "1234567890"; the field is rewritten only when
            // the cleaned value differs.
            string uid = new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).Take(10).ToArray());
            if (uid != value) field.SetValueWithoutNotify(uid);
        }
        void OpenFriendMenu(string uid, Vector2 position)
        {
            // If this friend's menu was just dismissed, this click only clears that marker and
            // leaves the menu closed.
            if (friendMenuDismissed == uid) { friendMenuDismissed = ""; return; }
            friendMenuUid = uid; friendConfirm = false;
            // The click x is stored in scroll-content coordinates; PlaceFriendMenu uses it for the
            // plate's left edge.
            friendMenuX = Find<ScrollView>("friendsScroll").contentContainer.WorldToLocal(position).x;
            // Visibility hidden keeps the plates in layout, so they can be measured before
            // PlaceFriendMenu sets them visible at the new spot.
            foreach (string name in new[] { "friendMenu", "friendRemoveConfirm" })
                Find<VisualElement>(name).style.visibility = Visibility.Hidden;
            RefreshFriendMenu();
        }
        void CloseFriendMenu()
        {
            if (friendMenuUid == "" && !friendConfirm) return;
            friendMenuUid = ""; friendConfirm = false; RefreshFriendMenu();
        }
        void RefreshFriendMenu()
        {
            bool open = friendMenuUid != "";
            var friend = open ? account.Friends?.friends.FirstOrDefault(f => f.uid == friendMenuUid) : null;
            // A friend no longer in the list resets all menu state, which closes the menu below.
            if (friend == null) { open = false; friendMenuUid = ""; friendConfirm = false; }
            var menu = Find<VisualElement>("friendMenu");
            var confirm = Find<VisualElement>("friendRemoveConfirm");
            // On switching to the confirmation, the plate is made invisible while it still has
            // is-hidden, so it stays unseen until PlaceFriendMenu has measured and placed it.
            if (open && friendConfirm && confirm.ClassListContains("is-hidden"))
                confirm.style.visibility = Visibility.Hidden;
            // The plates carry their friend as the row does, so a press inside either is no
            // press outside.
            menu.userData = confirm.userData = friend;
            menu.EnableInClassList("is-hidden", !open || friendConfirm);
            confirm.EnableInClassList("is-hidden", !open || !friendConfirm);
            // Rows are matched through their parent element named friendRow_ followed by the uid.
            Find<VisualElement>("friendsList").Query<VisualElement>("friendRow").ForEach(body =>
                body.EnableInClassList("is-open", open && body.parent.name == "friendRow_" + friendMenuUid));
            if (!open) return;
            LocalizeValue("friendRemoveText", "friends.remove.named", friend.nickname);
            Find<Button>("friendMenuProfile").SetEnabled(!friendsBusy);
            RefreshGroupInviteButton(Find<Button>("friendMenuInvite"), Find<Label>("friendMenuInviteLabel"), friend);
            Find<Button>("friendMenuRemove").SetEnabled(!friendsBusy);
            Find<Button>("friendRemoveYes").SetEnabled(!friendsBusy);
            PlaceFriendMenu();
        }
        /// <summary>
        /// Puts the plate below the row, overlapping it by 12; if it would pass the viewport bottom
        /// it flips above the row, never above the visible top. Example: top 0, viewport height
        /// 400, row 350 to 390, plate height 100: y = 378, 478 &gt; 400, so y = max(0, 350 - 100 +
        /// 12) = 262. Unmeasured layout returns early and is retried later.
        /// </summary>
        void PlaceFriendMenu()
        {
            if (friendMenuUid == "") return;
            var content = Find<ScrollView>("friendsScroll");
            var body = Find<VisualElement>("friendsList").Q<VisualElement>("friendRow_" + friendMenuUid);
            var plate = Find<VisualElement>(friendConfirm ? "friendRemoveConfirm" : "friendMenu");
            if (body == null) return;
            float height = plate.layout.height;
            float width = plate.layout.width;
            float viewportHeight = content.contentViewport.layout.height;
            if (float.IsNaN(height) || height <= 0f || float.IsNaN(body.layout.height)
                || body.layout.height <= 0f || float.IsNaN(viewportHeight)) return;
            float top = content.scrollOffset.y;
            float bottom = top + viewportHeight;
            float y = body.layout.yMax - 12f;
            if (y + height > bottom) y = Mathf.Max(top, body.layout.yMin - height + 12f);
            // Left is the click x minus 28, kept between 6 and the content width minus the plate
            // width minus 6; the Max keeps the upper bound at 6 when the plate is too wide.
            plate.style.left = Mathf.Clamp(friendMenuX - 28f, 6f,
                Mathf.Max(6f, content.contentContainer.layout.width - width - 6f));
            plate.style.top = y;
            plate.style.visibility = Visibility.Visible;
        }
        void SetFriendFilter(string filter)
        {
            // AllAchievements lists every friend; any other filter those online or in battle.
            friendsFilter = filter;
            // The menu closes because its friend may be filtered out by the new setting.
            CloseFriendMenu();
            RefreshFriends();
        }
        // The list reads the search field itself, so a new query only rebuilds it.
        void SetFriendSearch(string query) => RefreshFriendList();
        /// <summary>
        /// An empty query matches everyone; otherwise the nickname contains it, case ignored.
        /// </summary>
        static bool InNameSearch(FriendInfo f, string query)
            => query == "" || (f.nickname ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        void OpenFriendChat()
        {
            // The chat takes the place of the friends panel, open on this friend's dialog.
            string uid = friendMenuUid;
            if (uid == "") return;
            CloseFriendMenu();
            OpenChatWith(uid);
        }
        void InviteFriend() => InviteFriendToGroup(friendMenuUid);
        void AskRemoveFriend()
        {
            // The menu gives way to the remove confirmation for the same friend.
            if (friendMenuUid == "" || friendsBusy) return;
            friendConfirm = true;
            RefreshFriendMenu();
        }
        void RemoveFriend()
        {
            // The friend is looked up again in the current list; if it is gone, the menu just
            // closes. After the request the menu closes whether it succeeded or failed.
            var friend = account.Friends?.friends.FirstOrDefault(f => f.uid == friendMenuUid);
            if (friend == null) { CloseFriendMenu(); return; }
            FriendAction("remove", friend.uid, RiftText.Get("menu.friends.sb1e5a3715b", friend.nickname),
                _ => CloseFriendMenu());
        }
        /// <summary>
        /// Busy plus RefreshFriendMenu disables the menu buttons during the request. The profile
        /// opens only if the friends panel is still the open dialog; on error the friends view
        /// refreshes.
        /// </summary>
        void OpenFriendProfile()
        {
            string uid = friendMenuUid;
            if (uid == "" || friendsBusy) return;
            friendsBusy = true;
            RefreshFriendMenu();
            account.FriendProfile(uid, reply =>
            {
                friendsBusy = false;
                if (reply.error != null) { ShowError(reply.error); RefreshFriends(); return; }
                if (dialog != "friendsPanel") return;
                CloseFriendMenu();
                ShowFriendProfile(reply);
            });
        }
        /// <summary>
        /// Detects the panel being shown or hidden by comparing with friendsShown; hiding resets
        /// the menu state. While the panel is shown, each tick reports the window to the account
        /// and re-places any open menu.
        /// </summary>
        void TickFriends()
        {
            bool shown = dialog == "friendsPanel";
            if (shown != friendsShown)
            {
                friendsShown = shown;
                Find<Button>("friendsButton").EnableInClassList("is-selected", shown);
                if (!shown) { friendMenuUid = ""; friendConfirm = false; RefreshFriendMenu(); }
            }
            if (shown) account.FriendsWindowShown();
            if (shown && friendMenuUid != "") PlaceFriendMenu();
        }
        public bool GroupSearchHere
        {
            get => groupSearchHere;
            set
            {
                // Group refresh runs only on an actual change.
                if (groupSearchHere == value) return;
                groupSearchHere = value;
                RefreshGroup();
            }
        }
        public bool SoloLobbyShown => soloLobby && account != null && !account.InGroup;
        bool SoloSearchNow => SoloSearching != null && SoloSearching();
        bool SoloSearchShown => SoloSearchNow && SoloLobbyShown && groupLobbyShown;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is ranked or casual with format other than 2,
        /// or private.
        /// </summary>
        bool SoloModeGroupable => (mode == "ranked" || mode == "casual") && format != 2 || mode == "private";
        /// <summary>
        /// With no stored preference the code counts as hidden (1); the setter saves at once.
        /// </summary>
        bool CodeHidden { get => PlayerPrefs.GetInt(CodeHiddenPreference, 1) == 1;
            set { PlayerPrefs.SetInt(CodeHiddenPreference, value ? 1 : 0); PlayerPrefs.Save(); } }

        /// <summary>
        /// The code row appears only for private modes. The text is the connection message when not
        /// live, one of two waiting messages when there is no code (chosen by groupWaiting
        /// containing playWithFriends), else the code or a mask when hidden.
        /// </summary>
        void RefreshGroupCode(GroupMode m, string code, bool live)
        {
            var row = Find<VisualElement>("groupCodeRow");
            bool showCode = m != null && m.kind == "private";
            row.EnableInClassList("is-hidden", !showCode);
            if (!showCode) return;
            var toggle = Find<Button>("groupCodeToggle");
            bool codeShown = live && code.Length > 0;
            bool hidden = CodeHidden;
            toggle.SetEnabled(codeShown);
            toggle.EnableInClassList("is-message", !codeShown);
            toggle.EnableInClassList("is-hidden-code", codeShown && hidden);
            Find<Label>("groupCodeCaption").EnableInClassList("is-hidden", !codeShown);
            var eyeBox = Find<VisualElement>("groupCodeEyeBox");
            eyeBox.EnableInClassList("is-hidden", !codeShown);
            Find<RiftIcon>("groupCodeEye").icon = hidden ? "eye-off" : "eye";
            Find<Label>("groupCodeText").text = !live ? RiftText.Get("home.feature.connection")
                : !codeShown ? groupWaiting.Contains("playWithFriends") ? RiftText.Get("menu.group.see273f81cd") : RiftText.Get("menu.group.s416dc4c2ab")
                : hidden ? "******" : code;
            toggle.tooltip = hidden ? RiftText.Get("menu.group.s8b2e1d43ea") : RiftText.Get("menu.group.sf7a09d13e2");
        }
        public void GroupQueued(int waited)
        {
            // Back-dates the start so elapsed time includes time already waited. Example:
            // unscaledTime 100 and waited 15 give 85.
            groupQueuedAt = Time.unscaledTime - waited; groupSecond = -1;
            RefreshGroupBottom();
        }
        /// <summary>
        /// Solo is blocked only by a group of at least two members.
        /// </summary>
        bool GroupBlocksSolo => account != null && account.InGroup && account.Group.members.Length >= 2;

        /// <summary>
        /// Private builds a mode from room capacity, arena and bot level; ranked or casual uses
        /// format as the player count; other modes pass null. GroupRules.Default also gets
        /// CanRanked and the map count.
        /// </summary>
        GroupMode HomeGroupMode()
        {
            var m = mode == "private" ? new GroupMode { kind = "private", players = roomCapacity,
                    map = SelectedArena, bot = lobbyBotLevel }
                : mode == "ranked" || mode == "casual" ? new GroupMode { kind = mode, players = format } : null;
            return GroupRules.Default(m, account.CanRanked, Catalog.Maps.Length);
        }
    }
}
