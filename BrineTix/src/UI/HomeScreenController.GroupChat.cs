/*
 * Drives the home screen's group chat panel and its friend invite list. For both, a string key is
 * built from everything the view shows and rows are rebuilt only when that key changes.
 * RefreshGroupChat reads the account's group and chat lines, updates the input, raises a short
 * preview for new incoming lines while the feed is closed, and rebuilds the feed through
 * BuildGroupFeed. TickGroupChat, run per frame, expires that preview, turns a held touch into the
 * line menu and records whether the view sits at the bottom. At most one popup is open at a time,
 * named in groupChatPopup, and report and block requests set in-flight flags that disable their
 * buttons until the callback answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        private void CloseGroupFeed()
        {
            // The flags are reset even when the chat box was never bound, so a later open starts
            // clean and a pending touch hold cannot fire a menu.
            groupFeedOpen = false;
            groupChatHoldAt = -1;
            CloseGroupChatPopups();
            if (groupChatBox == null)
                return;

            Find<VisualElement>("groupChatFeed").AddToClassList("is-hidden");
            Find<Button>("groupChatToggle").RemoveFromClassList("is-open");
            PhoneGroupChatShown();
        }

        private bool CloseGroupChatPopups()
        {
            // Reports whether a popup was recorded as open, yet still hides every listed popup, so
            // stray visible ones are also cleared.
            bool closedAny = groupChatPopup != "";
            groupChatPopup = "";
            foreach (string popup in GroupChatPopups)
                Find<VisualElement>(popup)?.AddToClassList("is-hidden");
            return closedAny;
        }

        private void ShowGroupChatPopup(string name)
        {
            // Closing the rest first keeps the single-popup rule; the name is recorded before
            // filling so the emote callback's close can clear it.
            CloseGroupChatPopups();
            groupChatPopup = name;
            var popup = Find<VisualElement>(name);
            popup.RemoveFromClassList("is-hidden");
            popup.BringToFront();
            // The confirm text uses the author's name and picks one of two phrasings by whether
            // that uid is also a friend.
            if (name == "groupChatBlockConfirm")
                Find<Label>("groupChatBlockText").text = RiftText.Get("menu.groupchat.s95a16d19bb", GroupAuthorName(groupChatMenuUid), (ChatFriend(groupChatMenuUid) != null) ? RiftText.Get("menu.groupchat.s9ef412f875") : RiftText.Get("menu.groupchat.s4c5491fd1f"));
            // Picking an emote sends it with empty text; only on success does the feed open and
            // follow the newest line.
            if (name == "groupChatEmotes")
                FillEmoteGrid(Find<VisualElement>("groupChatEmoteGrid"), Find<Label>("groupChatEmoteEmpty"), Find<ScrollView>("groupChatEmoteScroll"), "groupEmote_", id => { CloseGroupChatPopups(); if (account.GroupSendChat("", id)) { groupChatFollow = true; OpenGroupFeed(); } });
            RefreshGroupChatPopups();
        }

        private void RefreshGroupChatPopups()
        {
            // Reason buttons stay disabled while a report is in flight, and block buttons while a
            // block is, so a second tap cannot send a duplicate request.
            foreach (string button in new[] { "groupReasonAbuse", "groupReasonSpam", "groupReasonOther" })
                Find<Button>(button).SetEnabled(!groupChatReporting);
            foreach (string button in new[] { "groupBlockYes", "groupReportedBlock", "groupChatBlock" })
                Find<Button>(button).SetEnabled(!groupChatBlocking);
        }

        private string GroupAuthorName(string uid)
        {
            // Prefers the nickname on that author's most recent chat line, then the group member
            // entry, then the friend entry; empty when none match.
            var line = account.GroupChat.LastOrDefault(c => c.line.from == uid);
            if (line != null && !string.IsNullOrEmpty(line.line.nickname))
                return line.line.nickname;
            return account.Group?.members.FirstOrDefault(m => m.uid == uid)?.nickname ?? ChatFriend(uid)?.nickname ?? "";
        }

        private void RefreshGroupChatCounter()
        {
            int count = groupChatField.value?.Length ?? 0;
            var label = Find<Label>("groupChatCounter");
            label.text = $"{count}/{AccountClient.ChatMaxLength}";
            // The counter stays hidden until fewer than 50 characters remain, e.g. it appears at a
            // count of ChatMaxLength - 49.
            label.EnableInClassList("is-hidden", count <= AccountClient.ChatMaxLength - 50);
        }

        private void SendGroupChatText()
        {
            // Sending is refused offline or while a mute end is set, matching the disabled input.
            if (!account.GroupOnline || account.ChatMutedUntil != "")
                return;
            // The field is cleared only when the send is accepted, so rejected text stays for
            // another try.
            if (account.GroupSendChat(groupChatField.value, ""))
            {
                groupChatField.value = "";
                groupChatFollow = true;
                OpenGroupFeed();
            }
        }

        private void RefreshGroupChat()
        {
            if (account == null || groupChatBox == null || !isActiveAndEnabled)
                return;
            var group = account.Group;
            if (group == null)
            {
                // Without a group, the feed, preview and seen marker are reset so joining another
                // group starts fresh.
                if (groupFeedOpen) CloseGroupFeed();
                groupChatGroup = "";
                groupChatSeen = -1;
                groupPreviewUntil = 0;
                Find<VisualElement>("groupChatPreview").AddToClassList("is-hidden");
                return;
            }
            RefreshGroupChatInput();
            var lines = account.GroupChat.ToList();
            PhoneGroupChatStrip(lines);
            // The newest id among delivered lines from others, or 0 when there are none; pending
            // and own lines never trigger a preview.
            long newest = lines.Where(c => c.state == "" && !c.mine).Select(c => c.line.id).DefaultIfEmpty(0).Max();
            // On a group switch the marker is seeded to the current newest, so the existing
            // backlog does not pop up as a preview.
            if (groupChatGroup != group.id)
            {
                groupChatGroup = group.id;
                groupChatSeen = newest;
            }
            else if (newest > groupChatSeen)
            {
                groupChatSeen = newest;
                var incoming = lines.LastOrDefault(c => c.state == "" && !c.mine && c.line.id == newest)?.line;
                if (!groupFeedOpen && incoming != null)
                {
                    var preview = Find<Label>("groupChatPreview");
                    preview.text = incoming.nickname + ": " + (string.IsNullOrEmpty(incoming.emote) ? incoming.text : EmoteName(incoming.emote));
                    preview.RemoveFromClassList("is-hidden");
                    // Unscaled time keeps the 5 second preview running while the game is paused;
                    // TickGroupChat hides it when the time passes.
                    groupPreviewUntil = Time.unscaledTime + 5;
                }
            }
            if (!groupFeedOpen)
                return;
            // The key holds the locale and today's local date, so text and day headers rebuild
            // after a language change or at midnight, plus the player's own avatar and frame.
            var key = new StringBuilder(RiftText.LocaleCode + "|" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append('|').Append(account.Progress.appearance?.avatar).Append(account.Progress.appearance?.frame).Append('|');
            foreach (var line in lines)
                key.Append(line.line.id).Append(line.id).Append(line.state).Append(line.error).Append(';');
            foreach (var member in group.members)
                key.Append(member.uid).Append(member.avatar).Append(member.frame).Append(',');
            // The whole feed is rebuilt only when the key differs; otherwise the existing rows,
            // their callbacks and scroll stay untouched.
            if (key.ToString() != groupChatKey)
            {
                groupChatKey = key.ToString();
                BuildGroupFeed(lines, group);
            }
        }

        // The live chat field tracks its state: offline overrides the muted notice.
        private void RefreshGroupChatInput()
        {
            string muted = account.ChatMutedUntil;
            bool online = account.GroupOnline;
            // Input is usable only when online and not muted.
            bool enabled = online && muted == "";
            // Re-bind the placeholder when it would change — the language, or which notice applies.
            string key = !online ? "menu.chatdialog.s0304df8d00" : (muted != "") ? null : "menu.groupchat.sd1f58b6d29";
            // The muted stamp carries the locale and mute end, so a new language or a new mute
            // time rewrites the literal placeholder.
            string stamp = key ?? ("muted|" + RiftText.LocaleCode + "|" + muted);
            if (stamp != groupChatPlaceholder)
            {
                groupChatPlaceholder = stamp;
                if (key != null)
                    homeLocalization.Bind(groupChatField, key, "placeholder");
                else
                {
                    // The binding is cleared first, or the localizer could later overwrite the
                    // literal muted text.
                    homeLocalization.Clear(groupChatField.name, "placeholder");
                    groupChatField.textEdition.placeholder = RiftText.Error(AccountClient.ChatErrorText("muted", muted));
                }
            }
            // Enabling is toggled only on change, since this runs every 30 frames from
            // TickGroupChat.
            if (groupChatField.enabledSelf != enabled)
            {
                groupChatField.SetEnabled(enabled);
                groupChatEmoteButton.SetEnabled(enabled);
                groupChatSendButton.SetEnabled(enabled);
            }
            // An open emote picker is closed when input becomes unusable, so no emote can be sent
            // from it.
            if (!enabled && groupChatPopup == "groupChatEmotes")
                CloseGroupChatPopups();
        }

        private static string EmoteName(string id)
        {
            // A localized cosmetic name is returned only for a catalog entry with a non-empty
            // name; any other id falls back to a generic label.
            foreach (var entry in ProfileCatalog.Emotions)
                if (entry.id == id && !string.IsNullOrEmpty(entry.name))
                    return CosmeticName("emotion", entry.id);
            return RiftText.Get("menu.groupchat.s3cc2bc063c");
        }

        private void BuildGroupFeed(List<GroupChatEntry> lines, BrineTix.Core.GroupInfo group)
        {
            var list = groupChatList;
            // Every row is rebuilt from scratch, which is why RefreshGroupChat guards this behind
            // its key.
            list.Clear();
            Find<Label>("groupChatEmpty").EnableInClassList("is-hidden", lines.Count > 0);
            var appearance = account.Progress.appearance ?? new ProfileAppearance();
            // The cursor starts at today's date and is passed by ref, so ChatBubble can carry
            // state from one row to the next.
            var cursor = new ChatFeedCursor { day = DateTime.Now.Date };
            string author = null;
            foreach (var entry in lines)
            {
                var line = entry.line;
                bool pending = entry.state == "queued" || entry.state == "sending";
                bool failed = entry.state == "failed";
                // A timestamp that cannot be read as local time is shown as now.
                if (!ChatLocalTime(line.at, out var when))
                    when = DateTime.Now;
                // Clearing cursor.from when the author changes tells ChatBubble a new sender run
                // begins.
                if (line.from != author)
                    cursor.from = null;
                author = line.from;
                var member = group.members.FirstOrDefault(m => m.uid == line.from);
                var friend = member == null ? ChatFriend(line.from) : null;
                // Delivered rows are named by the server line id and pending rows by the local
                // entry id, since pending lines have no server id yet.
                var row = ChatBubble(list, ref cursor, entry.state == "" ? "groupLine_" + line.id : "groupPending_" + entry.id, entry.mine, pending, when,
                    line.text, line.emote, new ChatPeerInfo { uid = line.from, nickname = line.nickname, avatar = member?.avatar ?? friend?.avatar ?? "avatar_1", frame = member?.frame ?? friend?.frame ?? "" }, appearance);
                row.EnableInClassList("chat-bubble--pending", pending);
                row.EnableInClassList("chat-bubble--failed", failed);
                if (failed)
                {
                    // Shows the generic failure text when the entry expired, has no error, or its
                    // error already reads as that text; otherwise it formats the error in.
                    row.Q<Label>("chatBubbleState").text = entry.expired || entry.error == "" || RiftText.Error(entry.error) == RiftText.Get("menu.chatdialog.s6f35a0ba53") ? RiftText.Get("menu.chatdialog.s6f35a0ba53") : RiftText.Get("menu.chatdialog.s4287cb39bb", RiftText.Error(entry.error));
                    var retry = row.Q<Button>("chatBubbleRetry");
                    // Expired entries cannot be retried, so their retry button is hidden.
                    retry.EnableInClassList("is-hidden", entry.expired);
                    string id = entry.id;
                    // Retrying sets follow so the view jumps to the resent line.
                    retry.clicked += () => { account.GroupRetryChat(id); groupChatFollow = true; };
                }
                // Only other players' delivered lines get the report and block menu.
                if (!entry.mine && entry.state == "")
                {
                    long lineId = line.id;
                    string uid = line.from;
                    var bubble = row.Q<VisualElement>("chatBubble");
                    // Mouse and pen clicks open the menu at once, while touch uses a
                    // press-and-hold instead.
                    bubble.RegisterCallback<ClickEvent>(evt => { if (evt.pointerType != PointerType.touch) OpenGroupLineMenu(lineId, uid, evt.position); });
                    // A touch press only records the start, line, author and position;
                    // TickGroupChat opens the menu after 0.5 s unless CloseGroupFeed resets the
                    // hold first.
                    bubble.RegisterCallback<PointerDownEvent>(evt => { if (evt.pointerType == PointerType.touch) { groupChatHoldAt = Time.unscaledTime; groupChatHoldLine = lineId; groupChatMenuUid = uid; groupChatHoldPosition = evt.position; } });
                }
            }
        }

        private void ScrollGroupChatToEnd()
        {
            float contentHeight = groupChatScrollView.contentContainer.layout.height;
            float viewportHeight = groupChatScrollView.contentViewport.layout.height;
            // Before the first layout pass the heights are NaN, so nothing is scrolled yet.
            if (float.IsNaN(contentHeight) || float.IsNaN(viewportHeight)) return;
            // Offset is content minus viewport, floored at 0: content 900 and viewport 400 give
            // 500, while content 300 gives 0.
            groupChatScrollView.scrollOffset = new Vector2(0, Mathf.Max(0, contentHeight - viewportHeight));
        }

        private void OpenGroupLineMenu(long line, string uid, Vector2 position)
        {
            // No menu for non-positive line ids, an empty author or the player's own lines.
            if (line <= 0 || string.IsNullOrEmpty(uid) || uid == account.MyUid) return;
            groupChatMenuLine = line;
            groupChatMenuUid = uid;
            // The popup is shown before positioning; if layout is not ready below, it stays open
            // at its previous place.
            ShowGroupChatPopup("groupChatMessageMenu");
            var menu = Find<VisualElement>("groupChatMessageMenu");
            var local = groupChatBox.WorldToLocal(position);
            float boxWidth = groupChatBox.layout.width;
            var feed = Find<VisualElement>("groupChatFeed").layout;
            // Before the menu has been laid out, its height is taken as 104.
            float menuHeight = menu.layout.height > 0 ? menu.layout.height : 104;
            if (float.IsNaN(boxWidth) || float.IsNaN(feed.yMin)) return;
            // Left sits 24 px before the pointer, kept between 6 and boxWidth - 236: with a 400
            // wide box and x 380, 356 clamps to 164.
            menu.style.left = Mathf.Clamp(local.x - 24, 6, Mathf.Max(6, boxWidth - 236));
            // Top sits 8 px below the pointer, kept 4 px inside the feed's top and bottom edges
            // with room for the menu height.
            menu.style.top = Mathf.Clamp(local.y + 8, feed.yMin + 4, Mathf.Max(feed.yMin + 4, feed.yMax - menuHeight - 4));
        }

        private void ReportGroupLine(string reason)
        {
            // The line is read now, so the request targets the line chosen in the menu at tap
            // time.
            long line = groupChatMenuLine;
            if (line <= 0 || groupChatReporting)
                return;
            // The flag is set and buttons disabled before the request, blocking duplicate reports
            // until the reply.
            groupChatReporting = true;
            RefreshGroupChatPopups();
            account.GroupReport(line, reason, reply =>
            {
                groupChatReporting = false;
                RefreshGroupChatPopups();
                // On error every popup closes before the error is shown.
                if (!string.IsNullOrEmpty(reply.error))
                {
                    CloseGroupChatPopups();
                    ShowError(reply.error);
                    return;
                }
                // The reported uid comes from the reply and falls back to the menu's author when
                // the reply has none.
                groupChatReportUid = string.IsNullOrEmpty(reply.uid) ? groupChatMenuUid : reply.uid;
                // With the feed closed, a notice is shown instead of the follow-up popup.
                if (groupFeedOpen)
                    ShowGroupChatPopup("groupChatReported");
                else
                    ShowNotice(RiftText.Get("menu.groupchat.sc886cb1f6d"));
            });
        }

        private void BlockGroupAuthor(string uid)
        {
            if (string.IsNullOrEmpty(uid) || groupChatBlocking)
                return;
            groupChatBlocking = true;
            RefreshGroupChatPopups();
            account.BlockPlayer(uid, error =>
            {
                groupChatBlocking = false;
                // On failure the buttons are re-enabled and the popup stays open for another try.
                if (error != null)
                {
                    ShowError(error);
                    RefreshGroupChatPopups();
                    return;
                }
                CloseGroupChatPopups();
                ShowNotice(RiftText.Get("menu.chatdialog.se8228329d9"));
                // After a successful block the author's lines are dropped from the group chat.
                account.GroupDropAuthor(uid);
            });
        }

        private void TickGroupChat()
        {
            if (groupChatBox == null || account == null)
                return;
            // Preview expiry is checked before the group check, so a preview still hides after
            // leaving the group.
            if (groupPreviewUntil > 0 && Time.unscaledTime >= groupPreviewUntil)
            {
                groupPreviewUntil = 0;
                Find<VisualElement>("groupChatPreview").AddToClassList("is-hidden");
            }
            if (!account.InGroup)
                return;
            // Every 30th frame the input is rechecked, catching a mute ending or connection change
            // without a data event.
            if (Time.frameCount % 30 == 0)
                RefreshGroupChatInput();
            if (!groupFeedOpen)
                return;
            // A touch held for 0.5 s opens the line menu; -1 marks no hold in progress.
            if (groupChatHoldAt >= 0 && Time.unscaledTime - groupChatHoldAt >= 0.5f)
            {
                groupChatHoldAt = -1;
                OpenGroupLineMenu(groupChatHoldLine, groupChatMenuUid, groupChatHoldPosition);
            }
            float contentBottom = groupChatScrollView.contentContainer.layout.height;
            float viewportHeight = groupChatScrollView.contentViewport.layout.height;
            if (!float.IsNaN(contentBottom) && !float.IsNaN(viewportHeight) && viewportHeight > 0)
                groupChatFollow = groupChatScrollView.scrollOffset.y >= Mathf.Max(0, contentBottom - viewportHeight) - 8f;
        }

        /// <summary>The "you're invited" popup and the opened group's invite list, built but hidden until the lobby is opened.</summary>
        private void BindGroupInvite()
        {
            // Element references are cached and the invite state reset before any handler can run.
            groupInvitePanelBox = Find<VisualElement>("groupInvitePanel");
            groupInvitePopupBox = Find<VisualElement>("groupInvitePopup");
            groupInviteFill = Find<VisualElement>("inviteTimeFill");
            groupInviteAcceptButton = Find<Button>("inviteAccept");
            groupInviteDeclineButton = Find<Button>("inviteDecline");
            groupInvitesOpen = false;
            groupPopupShown = groupInviteConfirm = groupAcceptAfterCancel = groupInviteListKey = "";
            groupInviteError = "";
            groupInviteBar = -1;

            Click("groupInviteClose", CloseGroupInvites);
            Find<RiftInput>("groupInviteSearch").RegisterValueChangedCallback(_ => RefreshGroupInvites());
            Click("groupOfflineToggle", () => { groupOfflineOpen = !groupOfflineOpen; RefreshGroupInvites(); });
            // Adding a friend leaves the invite list for the friends screen's add tab.
            Click("groupAddFriend", () => { CloseGroupInvites(); ShowFriends(); SelectFriendsTab("add"); });
            Click("inviteAccept", AcceptShownInvite);
            // Declining is ignored when no invite popup is shown or an accept is still waiting.
            Click("inviteDecline", () => { if (groupPopupShown != "" && !groupWaiting.Contains("inviteAccept")) account.GroupDecline(groupPopupShown); });

            // The popup on top swallows the pointer press.
            groupInvitePopupBox.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            // Both start hidden; RefreshGroupInvites decides later whether the panel shows.
            groupInvitePanelBox.AddToClassList("is-hidden");
            groupInvitePopupBox.AddToClassList("is-hidden");
        }

        private void OpenGroupInvites()
        {
            if (account == null || groupInvitePanelBox == null)
                return;
            groupInvitesOpen = true;
            groupInvitesOpenedAt = Time.unscaledTime;
            groupInviteError = "";
            groupOfflineOpen = false;
            // The search is reset without notifying, so it does not trigger an extra refresh
            // before the one below.
            Find<RiftInput>("groupInviteSearch").SetValueWithoutNotify("");
            // Friend refreshes are throttled to one per 3 seconds of repeated opens.
            if (Time.unscaledTime - groupFriendsAskedAt >= 3f)
            {
                groupFriendsAskedAt = Time.unscaledTime;
                account.RefreshFriends();
            }
            RefreshGroupInvites();
        }

        private void CloseGroupInvites()
        {
            // Hiding only the panel is enough; RefreshGroupInvites clears the list key while the
            // panel is hidden.
            groupInvitesOpen = false;
            groupInviteError = "";
            if (groupInvitePanelBox != null)
                groupInvitePanelBox.AddToClassList("is-hidden");
        }

        /// <summary>
        /// The list is shown only while it is open and the lobby is showing.
        /// </summary>
        private bool GroupInvitesShown => groupInvitesOpen && groupLobbyShown;

        /// <summary>The opened group's invite list, rebuilt only when its content changes.</summary>
        private void RefreshGroupInvites()
        {
            if (account == null || root == null || groupInvitePanelBox == null || !isActiveAndEnabled)
                return;
            groupInvitePanelBox.EnableInClassList("is-hidden", !GroupInvitesShown);
            if (!GroupInvitesShown)
            {
                // Clearing the key forces a full rebuild the next time the list is shown.
                groupInviteListKey = "";
                return;
            }

            var group = account.Group;
            // With no group, occupied and limit are both 1, so the list counts as full; the limit
            // is never below 1.
            int occupied = group != null ? group.members.Length : 1, limit = Mathf.Max(1, group != null ? group.limit : 1);
            // Recruiting holds only without a group or while the group phase is idle.
            bool full = occupied >= limit, recruiting = group == null || group.phase == "idle";
            bool loaded = account.Friends != null;
            var friends = account.Friends?.friends ?? new FriendInfo[0];
            string query = Find<RiftInput>("groupInviteSearch").value.Trim();

            var error = Find<Label>("groupInviteError");
            error.text = groupInviteError;
            error.EnableInClassList("is-hidden", groupInviteError == "");
            Find<Label>("groupInviteFull").EnableInClassList("is-hidden", !full);

            // A failed refresh shows its error; until the friends have come back, "loading".
            string status = RiftText.Error(account.FriendsError) != "" ? RiftText.Error(account.FriendsError) : !loaded ? RiftText.Get("common.loading") : "";
            var statusLabel = Find<Label>("groupInviteStatus");
            statusLabel.text = status;
            statusLabel.EnableInClassList("is-hidden", status == "");

            // Everything the list shows, the rows read barely besides this.
            var key = groupInviteKey.Clear().Append(loaded).Append('|').Append(query).Append('|').Append(groupOfflineOpen).Append(account.GroupOnline).Append('|');
            foreach (var f in friends)
                key.Append(f.uid).Append(f.status).Append(f.rating).Append(f.nickname).Append(f.avatar).Append(f.frame).Append(';');
            if (group != null)
            {
                key.Append('|').Append(group.phase).Append(group.limit);
                foreach (var m in group.members) key.Append(m.uid).Append(',');
                key.Append('|');
                foreach (var i in group.invited) key.Append(i).Append(',');
            }
            foreach (var waiting in groupWaiting)
                if (waiting.StartsWith("invite:")) key.Append(waiting);
            // The locale is prefixed so a language change rebuilds the localized titles.
            string stamp = RiftText.LocaleCode + "|" + key;
            if (stamp == groupInviteListKey)
                return;
            groupInviteListKey = stamp;

            // Online friends are ordered by status rank, then by nickname ignoring case; offline
            // friends only by nickname.
            var online = friends.Where(f => f.status != "offline" && InNameSearch(f, query)).OrderBy(f => FriendStatusOrder(f.status)).ThenBy(f => f.nickname, StringComparer.CurrentCultureIgnoreCase).ToArray();
            var offline = friends.Where(f => f.status == "offline" && InNameSearch(f, query)).OrderBy(f => f.nickname, StringComparer.CurrentCultureIgnoreCase).ToArray();
            Find<Label>("groupOnlineTitle").text = RiftText.Get("menu.groupinvite.sfaa34060f2", online.Length);
            Find<Label>("groupOfflineTitle").text = RiftText.Get("menu.groupinvite.saefffc2c36", offline.Length);
            bool noFriends = loaded && friends.Length == 0;
            Find<VisualElement>("groupNoFriends").EnableInClassList("is-hidden", !noFriends);
            var nobody = Find<Label>("groupNobodyOnline");
            // "Nobody online" shows only after loading, with friends present and no online match;
            // its text depends on whether a search is active.
            nobody.EnableInClassList("is-hidden", noFriends || !loaded || online.Length > 0);
            nobody.text = query != "" ? RiftText.Get("common.no_players_found") : RiftText.Get("friends.none_online");
            Find<VisualElement>("groupOnlineHead").EnableInClassList("is-hidden", noFriends || !loaded);
            var overflowButton = Find<Button>("groupOfflineToggle");
            overflowButton.EnableInClassList("is-hidden", noFriends || !loaded);
            overflowButton.EnableInClassList("is-open", groupOfflineOpen);

            var scroll = Find<ScrollView>("groupInviteScroll");
            // The scroll offset is kept across the rebuild so the list does not jump to the top.
            var keep = scroll.scrollOffset;
            FillGroupInviteList(Find<VisualElement>("groupOnlineList"), online, group, full, recruiting, true);
            var offlineList = Find<VisualElement>("groupOfflineList");
            offlineList.EnableInClassList("is-hidden", !groupOfflineOpen || noFriends);
            // A collapsed offline section is filled with an empty array, so it has no rows.
            FillGroupInviteList(offlineList, groupOfflineOpen ? offline : new FriendInfo[0], group, full, recruiting, false);
            scroll.scrollOffset = keep;
        }
    }
}
