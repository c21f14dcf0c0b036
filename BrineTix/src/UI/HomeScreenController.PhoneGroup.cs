/*
 * Rebuilds the home screen's group lobby for the phone layout and manages hiding it while
 * matchmaking runs. BindPhoneGroup moves existing lobby elements into a header, a status line, a
 * footer chat strip and a titled chat sheet, and adds a pill button beside the play button.
 * Collapsing records which group id, or "solo", was hidden. PhoneGroupCollapsed clears that record
 * as soon as the current lobby no longer matches. TickPhoneGroupPill shows the pill only while
 * that record holds and the home page is shown, and rewrites it only when its combined key
 * changes. The card hooks add banners and status marks when a card is built, then update banner
 * art and status text on each refresh; every hook returns early while phoneGroup is null.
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
        /// Clears every cached phone-group reference and change key first, so a bind outside the
        /// phone layout, or one that finds no groupLobby or groupPanel, leaves them all null and
        /// every phone hook returns early.
        /// </summary>
        void BindPhoneGroup()
        {
            // Every reference below is found again or nulled on each bind.
            phoneGroup = phoneGroupPill = phoneGroupPillSpinner = phoneGroupPillCheck
                = phoneGroupPillWait = phoneGroupPillChat = playPanelForPill = null;
            phoneGroupModeLine = phoneGroupStatusSep = phoneGroupChatName = phoneGroupChatText
                = phoneGroupNote = null;
            phoneGroupChatStrip = phoneGroupMain = null;
            // The pill key always contains "|" separators and so is never empty; emptying it makes
            // the next tick rewrite the pill.
            phoneGroupMainShown = "";
            phoneGroupModeParts.Clear();
            phoneGroupPillTitle = phoneGroupPillStatus = null;
            phoneGroupPillShown = "";
            // Nothing is restyled outside the phone layout; the desktop lobby stays as built.
            if (!PhoneLayout.Active) return;

            var lobby = Find<VisualElement>("groupLobby");
            var panel = Find<VisualElement>("groupPanel");
            // The phone-group class marks a lobby already rearranged, so a second bind on the same
            // tree does not move elements again.
            if (lobby == null || panel == null || lobby.ClassListContains("phone-group")) return;
            lobby.AddToClassList("phone-group");
            phoneGroup = lobby;
            // Narrowness follows the panel's own width on each layout change, for example 980 sets
            // phone-group--narrow and 1000 clears it.
            panel.RegisterCallback<GeometryChangedEvent>(e =>
                lobby.EnableInClassList("phone-group--narrow", e.newRect.width < 1000));

            // Mode line: merge title + reason so modes spend one line, not two.
            var heading = panel.Q<VisualElement>(className: "group-heading");
            var mode = panel.Q<VisualElement>(className: "group-mode");
            var code = Find<VisualElement>("groupCodeRow");
            var head = new VisualElement { name = "phoneGroupHead" };
            head.AddToClassList("phone-group-head");
            // The head is inserted at the heading's current index before the heading moves into
            // it, so the head takes the heading's place in the panel.
            panel.Insert(panel.IndexOf(heading), head);
            head.Add(heading); head.Add(mode); head.Add(code);
            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("phone-group-rule");
            // The divider goes right after the head and ignores picking so it never swallows taps.
            panel.Insert(panel.IndexOf(head) + 1, rule);
            var modeCopy = mode.Q<VisualElement>(className: "group-mode-copy");
            // Rich text is off so any markup characters in mode text show literally.
            this.phoneGroupModeLine = new Label { name = "phoneGroupModeLine", pickingMode = PickingMode.Ignore, enableRichText = false };
            phoneGroupModeLine.AddToClassList("phone-group-mode-line");
            modeCopy.Add(phoneGroupModeLine);
            // PhoneGroupFitMode is registered through PhoneLater for every geometry change of the
            // mode copy, so the line is refitted whenever its box resizes.
            modeCopy.RegisterCallback<GeometryChangedEvent>(PhoneLater(modeCopy, PhoneGroupFitMode));

            var toggle = Find<Button>("groupCodeToggle");
            var codeText = Find<Label>("groupCodeText");
            var codeBox = new VisualElement { pickingMode = PickingMode.Ignore };
            codeBox.AddToClassList("phone-group-code-copy");
            // Index 0 puts the caption and the moved code text before the toggle's existing
            // children.
            toggle.Insert(0, codeBox);
            var codeCaption = new Label { name = "phoneGroupCodeCaption", pickingMode = PickingMode.Ignore };
            codeCaption.AddToClassList("phone-group-code-caption");
            codeBox.Add(codeCaption);
            codeBox.Add(codeText);
            LocalizeValue("phoneGroupCodeCaption", "menu.group.phone_room_code");
            // Collapse hides the group while searching, so it is reachable — never modal.
            var collapse = new Button(PhoneGroupCollapse) { name = "phoneGroupCollapse", tooltip = RiftText.Get("menu.group.phone_collapse") };
            collapse.AddToClassList("phone-group-collapse");
            var collapseGlyph = new PhoneCollapseGlyph();
            collapseGlyph.AddToClassList("phone-group-collapse-glyph");
            collapse.Add(collapseGlyph);
            head.Add(collapse);

            // --- status line under the roster: ping · note · offline
            var body = Find<VisualElement>("groupRosterBody");
            var status = new VisualElement { name = "phoneGroupStatus", pickingMode = PickingMode.Ignore };
            status.AddToClassList("phone-group-status");
            // The status row goes right after the roster body; ping, separator, note and the
            // offline label are then moved into it in that order.
            panel.Insert(panel.IndexOf(body) + 1, status);
            status.Add(Find<VisualElement>("groupPing"));
            phoneGroupStatusSep = new Label("·") { pickingMode = PickingMode.Ignore };
            phoneGroupStatusSep.AddToClassList("phone-group-status-sep");
            status.Add(phoneGroupStatusSep);
            phoneGroupNote = Find<Label>("groupMainNote");
            status.Add(phoneGroupNote);
            status.Add(groupOfflineLabel);

            // --- feed-peek STRIP in the footer slot: start at left,
            //     one quiet arrow at the right, taps through to the full feed.
            var chatStrip = phoneGroupChatStrip = new Button(OpenGroupFeed) { name = "phoneGroupChatStrip", tooltip = RiftText.Get("menu.group.chat") };
            chatStrip.AddToClassList("phone-group-chat-strip");
            var bubble = new ChatGlyph { symbol = "chat" };
            bubble.AddToClassList("phone-group-chat-glyph");
            chatStrip.Add(bubble);
            this.phoneGroupChatName = new Label { name = "phoneGroupChatName", enableRichText = false, pickingMode = PickingMode.Ignore };
            phoneGroupChatName.AddToClassList("phone-group-chat-name");
            chatStrip.Add(phoneGroupChatName);
            this.phoneGroupChatText = new Label { name = "phoneGroupChatText", enableRichText = false, pickingMode = PickingMode.Ignore };
            phoneGroupChatText.AddToClassList("phone-group-chat-text");
            chatStrip.Add(phoneGroupChatText);
            var go = new Label("›") { pickingMode = PickingMode.Ignore };
            go.AddToClassList("phone-group-chat-arrow");
            chatStrip.Add(go);
            // Insert at 0 keeps the strip first; the Add calls below append the searching box,
            // side button and main button after the existing children, in that order.
            groupBottom.Insert(0, chatStrip);

            // --- footer order: searching meta, then SIDE | MAIN.
            groupBottom.Add(groupSearchingBox);
            groupBottom.Add(Find<Button>("groupSide"));
            phoneGroupMain = Find<Button>("groupMain");
            groupBottom.Add(phoneGroupMain);

            // --- full chat sheet: a shade behind it and a title above the feed.
            var feed = Find<VisualElement>("groupChatHost");
            feed.AddToClassList("phone-group-chat-host");
            var shade = new VisualElement { name = "phoneGroupChatShade" };
            shade.AddToClassList("phone-group-chat-shade");
            // Index 0 places the shade before the feed's other children, so it paints beneath
            // them.
            feed.Insert(0, shade);
            var content = Find<VisualElement>("groupChatFeed");
            var scroll = Find<ScrollView>("groupChatScroll");
            var feedTitle = new Label { name = "phoneGroupChatTitle", pickingMode = PickingMode.Ignore };
            feedTitle.AddToClassList("phone-group-chat-title");
            // The title takes the scroll view's index, which pushes the scroll down and puts the
            // title directly above it.
            content.Insert(content.IndexOf(scroll), feedTitle);
            LocalizeValue("phoneGroupChatTitle", "menu.group.chat");

            // --- card box re-places the names after every layout change.
            groupCardsBox.RegisterCallback<GeometryChangedEvent>(PhoneLater(groupCardsBox, PhoneGroupNamesPlace));

            // Invite sheet and popup get the phone styling.
            Find<VisualElement>("groupInvitePanel").AddToClassList("phone-group-invite");
            Find<VisualElement>("groupInvitePopup").AddToClassList("phone-group-popup");

            // --- the PILL: a real button that lives in the play panel, right before the play
            //     button, hidden until the lobby is collapsed (see .is-hidden).
            var play = root.Q<Button>("playButton");
            // Without a playButton or its parent no pill is built, phoneGroupPill stays null, and
            // TickPhoneGroupPill returns at once.
            var playPanel = play?.parent;
            playPanelForPill = playPanel;
            if (playPanel != null)
            {
                // The pill starts hidden; a click calls PhoneGroupReopen and ignores its result.
                this.phoneGroupPill = new Button(() => PhoneGroupReopen()) { name = "phoneGroupPill" };
                phoneGroupPill.AddToClassList("phone-group-pill");
                phoneGroupPill.AddToClassList("is-hidden");
                var icon = new RiftIcon { icon = "people", pickingMode = PickingMode.Ignore };
                icon.AddToClassList("phone-group-pill-icon");
                phoneGroupPill.Add(icon);
                var copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-group-pill-copy");
                phoneGroupPill.Add(copy);
                this.phoneGroupPillTitle = new Label { name = "phoneGroupPillTitle", enableRichText = false, pickingMode = PickingMode.Ignore };
                phoneGroupPillTitle.AddToClassList("phone-group-pill-title");
                copy.Add(phoneGroupPillTitle);
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("phone-group-pill-row");
                copy.Add(row);
                // The check, hourglass and spinner share one row; TickPhoneGroupPill hides every
                // one except the current state's.
                phoneGroupPillCheck = new PassDoneMark();
                phoneGroupPillCheck.AddToClassList("phone-group-pill-check");
                row.Add(phoneGroupPillCheck);
                phoneGroupPillWait = new RiftIcon { icon = "hourglass", pickingMode = PickingMode.Ignore };
                phoneGroupPillWait.AddToClassList("phone-group-pill-wait");
                row.Add(phoneGroupPillWait);
                phoneGroupPillSpinner = new RiftIcon { icon = "ring", pickingMode = PickingMode.Ignore };
                phoneGroupPillSpinner.AddToClassList("phone-group-pill-spinner");
                row.Add(phoneGroupPillSpinner);
                this.phoneGroupPillStatus = new Label { name = "phoneGroupPillStatus", enableRichText = false, pickingMode = PickingMode.Ignore };
                phoneGroupPillStatus.AddToClassList("phone-group-pill-status");
                row.Add(phoneGroupPillStatus);
                // The bubble with its dot is shown only while the group feed has lines newer than
                // the last seen one.
                this.phoneGroupPillChat = new VisualElement { name = "phoneGroupPillChat", pickingMode = PickingMode.Ignore };
                phoneGroupPillChat.AddToClassList("phone-group-pill-chat");
                var chatBubble = new ChatGlyph { symbol = "chat" };
                chatBubble.AddToClassList("phone-group-pill-chat-glyph");
                phoneGroupPillChat.Add(chatBubble);
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("phone-group-pill-dot");
                phoneGroupPillChat.Add(dot);
                phoneGroupPill.Add(phoneGroupPillChat);
                var chevron = new RiftIcon { icon = "arrow", pickingMode = PickingMode.Ignore };
                chevron.AddToClassList("phone-group-pill-arrow");
                phoneGroupPill.Add(chevron);
                // Inserting at the play button's index places the pill just before it.
                playPanel.Insert(playPanel.IndexOf(play), phoneGroupPill);
            }

            // Clearing groupCardsKey makes RefreshGroup rebuild the cards, so they pass through
            // the phone card hooks.
            groupCardsKey = ""; RefreshGroup();
            RefreshGroupChat();
        }
        /// <summary>
        /// Reports whether the current lobby is the one that was collapsed. The id is the group's
        /// id, else "solo" during a solo search, else "". A mismatch clears the collapse as a side
        /// effect: with a collapse stored for "solo", ending the solo search gives "" and resets
        /// both fields, and a new group with a different id does the same.
        /// </summary>
        bool PhoneGroupCollapsed(GroupInfo g, bool solo)
        {
            if (phoneGroup == null || !phoneGroupCollapsed) return false;
            var id = g != null ? g.id : solo && SoloSearchNow ? "solo" : "";
            if (id != "" && id == phoneGroupCollapsedFor) return true;
            phoneGroupCollapsed = false; phoneGroupCollapsedFor = ""; // the hidden lobby ended — fresh one shows
            return false;
        }
        void PhoneGroupCollapse()
        {
            // With no group, only a solo lobby can collapse, and a solo lobby that is not
            // searching is closed instead.
            if (phoneGroup == null || account == null) return;
            var g = account.Group;
            if (g == null)
            {
                if (!soloLobby) return;
                if (!SoloSearchNow) { CloseSoloLobby(); return; }
            }
            CloseGroupFeed(); CloseGroupInvites(); CloseGroupMenu(); // a hidden lobby cannot own an overlay
            phoneGroupCollapsed = true;
            phoneGroupCollapsedFor = g != null ? g.id : "solo";
            // Marking the newest line as seen starts the pill with no unread dot, and emptying the
            // key forces its first write.
            phoneGroupSeenLine = phoneGroupNewestLine; phoneGroupPillShown = "";
            RefreshGroup();
        }
        /// <summary>
        /// Returns false when nothing is collapsed or the collapsed lobby has ended; in the second
        /// case the stale record is also cleared. A solo lobby is matched only when the account is
        /// not in a group.
        /// </summary>
        bool PhoneGroupReopen()
        {
            if (phoneGroup == null) return false;
            var g = account?.Group;
            if (!PhoneGroupCollapsed(g, account != null && !account.InGroup && soloLobby)) return false;
            phoneGroupCollapsed = false; phoneGroupCollapsedFor = "";
            RefreshGroup(); // re-shows the lobby; the pill hides on the next tick
            return true;
        }
        void TickPhoneGroupPill()
        {
            if (phoneGroupPill == null || account == null) return;
            var g = account.Group;
            var solo = g == null && soloLobby;
            // Requiring HomePageShown hides the pill on other pages without ending the collapse,
            // so it returns with the home page.
            var collapsed = PhoneGroupCollapsed(g, solo) && HomePageShown;
            // The class list is touched only when it disagrees with the wanted state: for example,
            // while collapsed a pill still carrying is-hidden is shown, and the play panel gets
            // phone-group-collapsed at the same moment.
            if (phoneGroupPill.ClassListContains("is-hidden") == collapsed)
            {
                phoneGroupPill.EnableInClassList("is-hidden", !collapsed);
                playPanelForPill.EnableInClassList("phone-group-collapsed", collapsed);
            }
            if (!collapsed) return;
            string title, status, state;
            bool unread;
            if (g != null)
            {
                var n = g.members.Length;
                // Mathf.Max keeps the limit at 1 or more, so a limit of 0 reads as "n of 1".
                title = RiftText.Get("menu.group.phone_pill_title", n, Mathf.Max(1, g.limit));
                if (g.phase != "idle") // any non-idle phase shows as searching
                {
                    // The elapsed clock appears only in the "searching" phase and only when
                    // GroupSearchHere holds; other non-idle phases show the plain searching text.
                    var here = g.phase == "searching" && GroupSearchHere;
                    status = RiftText.Get("menu.group.phone_pill_searching") + (here ? " · " + PhoneGroupClock(groupQueuedAt) : "");
                    state = "spin";
                }
                else
                {
                    // The leader counts as ready without the ready flag, but every member must be
                    // connected and out of battle. Example: leader plus one ready member plus one
                    // not ready gives 2 of 3 and the hourglass.
                    var ready = g.members.Count(m => m.connected && !m.battle && (m.uid == g.leader || m.ready));
                    state = ready >= n ? "check" : "wait";
                    status = ready >= n ? RiftText.Get("menu.group.phone_pill_all_ready") : RiftText.Get("menu.group.phone_pill_ready", ready, n);
                }
            }
            else
            {
                title = RiftText.Get("menu.authored.lobby");
                // Without a group this branch only runs for a collapsed solo search, so the clock
                // counts from queueStartedAt.
                status = RiftText.Get("menu.group.phone_pill_searching") + " · " + PhoneGroupClock(queueStartedAt);
                state = "spin";   // the enemy lobby and a group lobby share one live pill
            }
            // Unread only applies to a group; the solo pill never shows the dot.
            unread = g != null && phoneGroupNewestLine > phoneGroupSeenLine;
            // The four parts form one key, so labels and classes are rewritten only when one of
            // them changes, not on every tick.
            var shown = title + "|" + status + "|" + state + "|" + unread;
            if (shown != phoneGroupPillShown)
            {
                phoneGroupPillShown = shown;
                phoneGroupPillTitle.text = title;
                phoneGroupPillStatus.text = status;
                phoneGroupPillCheck.EnableInClassList("is-hidden", state != "check");
                phoneGroupPillWait.EnableInClassList("is-hidden", state != "wait");
                phoneGroupPillSpinner.EnableInClassList("is-hidden", state != "spin");
                phoneGroupPill.EnableInClassList("is-ready", state == "check");
                phoneGroupPillChat.EnableInClassList("is-hidden", !unread);
            }
            // The matchmaking spinner: one steady revolution every 3s, no jump, no loop seam.
            if (state == "spin")
                phoneGroupPillSpinner.style.rotate = new StyleRotate(new UnityEngine.UIElements.Rotate(Angle.Degrees(Time.unscaledTime * 120f % 360f)));
        }
        /// <summary>
        /// Whole seconds since the given time, clamped at 0, as minutes and two-digit seconds: 125
        /// s gives "2:05", and minutes do not wrap, so 3725 s gives "62:05".
        /// </summary>
        static string PhoneGroupClock(float since)
        {
            int s = Mathf.Max(0, (int)(Time.unscaledTime - since));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // Runs once per card when it is built. Member cards get a banner, the name above the
        // copy and a status row with check and hourglass; empty slots get a dashed frame and
        // an invite label.
        void PhoneGroupCardBuilt(VisualElement card, bool member)
        {
            if (phoneGroup == null) return;
            var body = card.Q<VisualElement>("groupCard");
            body.AddToClassList("phone-group-card");
            if (member)
            {
                // The banner sits inside the portrait button.
                var portrait = card.Q<Button>("cardPortraitButton");
                var banner = new Image { name = "cardBanner", scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
                banner.AddToClassList("phone-group-banner");
                portrait.Insert(0, banner); // before the portrait, so the portrait paints over it
                var copy = card.Q<VisualElement>("cardCopy");
                var name = card.Q<Label>("cardName");
                body.Insert(body.IndexOf(copy), name); // name moves above the copy
                card.Q<VisualElement>("cardCrown").BringToFront(); // crown over the banner edge
                // A rule goes above the status row; the check and hourglass join the row itself.
                var statusRow = card.Q<VisualElement>("cardStatusRow");
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("phone-group-card-rule");
                // The rule is inserted at the status row's index inside the copy, so it sits
                // directly above the row.
                copy.Insert(copy.IndexOf(statusRow), dot);
                var check = new PassDoneMark();
                check.AddToClassList("phone-group-check");
                // Index 0 for the check and 1 for the hourglass puts both before the row's
                // existing children.
                statusRow.Insert(0, check);
                var hourglass = new RiftIcon { icon = "hourglass", pickingMode = PickingMode.Ignore };
                hourglass.AddToClassList("phone-group-wait");
                statusRow.Insert(1, hourglass);
                name.RegisterCallback<GeometryChangedEvent>(PhoneLater(name, () => PhoneGroupFitName(name)));
                var cardTitle = card.Q<Label>("cardTitle");
                // The compact class is read on each fit, so a title that switches mode picks 16 or
                // 18 as its first size at its next layout change.
                cardTitle.RegisterCallback<GeometryChangedEvent>(PhoneLater(cardTitle, () => PhoneFitText(cardTitle, cardTitle.ClassListContains("phone-group-compact-text") ? 16f : 18f, 15f)));
                var statusLabel = card.Q<Label>("cardStatus");
                statusLabel.RegisterCallback<GeometryChangedEvent>(PhoneLater(statusLabel, () => PhoneGroupFitStatus(statusLabel, body.ClassListContains("is-compact"))));
            }
            else
            {
                var dash = new PhoneDashedFrame();
                dash.AddToClassList("phone-group-dash");
                // Mathf.Min keeps the index valid: the frame goes after the first child, or first
                // when the body is empty.
                body.Insert(Mathf.Min(1, body.childCount), dash);
                var label = new Label(RiftText.Get("menu.group.phone_invite")) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("phone-group-empty-label");
                card.Q<Button>("cardEmpty").Add(label);
            }
        }

        // Runs on every refresh from data already on the client.
        void PhoneGroupCard(VisualElement card, GroupMember member, bool me, string status, bool compact)
        {
            if (phoneGroup == null) return;
            var body = card.Q<VisualElement>("groupCard");
            var banner = PhoneGroupBanner(member, me);
            var bannerTexture = CosmeticTexture(banner);
            var art = card.Q<Image>("cardBanner");
            // The image is reassigned only when the texture differs, so repeated refreshes with
            // the same banner leave it untouched.
            if (art != null && art.image != bannerTexture) art.image = bannerTexture;
            body.EnableInClassList("has-banner", bannerTexture != null);
            if (status == "leader")
            {
                // The leader's card shows the ready status line.
                var row = card.Q<VisualElement>("cardStatusRow");
                // The leader's row is forced visible with the ready text, whatever the shared
                // refresh set on it.
                row.RemoveFromClassList("is-hidden"); row.AddToClassList("status-ready");
                card.Q<Label>("cardStatus").text = RiftText.Error(GroupRules.StatusText("ready"));
            }
            if (status == "lost")
            {
                var line = card.Q<Label>("cardStatus");
                if (line != null) line.text = RiftText.Get("menu.group.phone_status_lost");
            }
            var statusLabel = card.Q<Label>("cardStatus");
            if (statusLabel != null)
                statusLabel.schedule.Execute(() => PhoneGroupFitStatus(statusLabel, body.ClassListContains("is-compact")));
            if (compact)
            {
                // A tier at or past the number of arenas uses one fixed localized string; lower
                // tiers use LocalizedTier.
                card.Q<Label>("cardRank").text = RankedRules.Tier(RankedRules.Current, member.rating) >= RankedRules.Current.arenas ? RiftText.Get("menu.group.s1190db95a3") : LocalizedTier(member.rating);
            }
            var title = card.Q<Label>("cardTitle");
            title.EnableInClassList("phone-group-compact-text", compact);
            // In compact mode an empty title is hidden so it takes no room; outside compact mode
            // it is always shown.
            title.EnableInClassList("is-hidden", compact && string.IsNullOrEmpty(title.text));
        }
        // Mine comes from my own progress (null for guests); a partner's from the relayed banner,
        // else from a profile seen earlier.
        string PhoneGroupBanner(GroupMember member, bool me)
        {
            // My banner comes from my own progress, or "" when there is none.
            if (me) return account.Progress?.appearance?.banner ?? "";
            // When GroupBanners is set the relayed value is used even if empty, and the profile
            // cache is skipped.
            if (!string.IsNullOrEmpty(member.banner) || account.GroupBanners) return member.banner ?? "";
            // A null uid is looked up as "", and an unknown member gets no banner.
            return phoneGroupBanners.TryGetValue(member.uid ?? "", out var seen) ? seen : "";
        }
        // Profile reply: remember the banner so the roster CARD shows it too.
        void PhoneGroupProfileSeen(FriendProfileReply reply)
        {
            // An empty banner is still stored, so it later overrides nothing-seen with a definite
            // "none".
            if (phoneGroup == null || reply == null || string.IsNullOrEmpty(reply.uid)) return;
            var banner = reply.progress?.appearance?.banner ?? "";
            // An unchanged banner returns here, so repeated profile replies do not force a card
            // rebuild.
            if (phoneGroupBanners.TryGetValue(reply.uid, out var was) && was == banner) return;
            phoneGroupBanners[reply.uid] = banner;
            groupCardsKey = ""; // forces the cards to rebuild
        }
        // Re-places the names once the cards are laid out.
        void PhoneGroupCardsDone() { if (phoneGroup != null) groupCardsBox.schedule.Execute(PhoneGroupNamesPlace); }
        void PhoneGroupFitName(Label name)
        {
            // Compact is read from the parent's class at fit time, giving 20 in compact cards and
            // PhoneGroupNameSize otherwise.
            var compact = name.parent != null && name.parent.ClassListContains("is-compact");
            PhoneFitText(name, compact ? 20f : PhoneGroupNameSize, 15f);
        }
    }
}
