/*
 * Draws the group lobby on the home screen: a row of player cards built from a template, a relic
 * button on each card with a floating tooltip, and a bottom area with main and side buttons, a
 * note line and a search status with timer and spinner. RefreshGroupCards rebuilds card elements
 * only when the cell count or member list changes, then updates each card in place and finishes
 * with RefreshGroupRelics. RefreshGroupBottom picks labels and enabled states from the group
 * phase, the player's role and the start rules. TickGroup polls account state, calls RefreshGroup
 * when visibility or offline state flips, and otherwise refreshes the bottom once per whole
 * second. Shared state includes groupCardsKey, the groupWaiting set, the tooltip pair,
 * soloSecondShown and groupCancelAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// Ru: Групповая сборка: ряд карточек игроков,
    /// под ней — кнопки запуска либо статус поиска.
    /// En: The group lobby: a row of player cards, with the start controls
    /// under it, or the search status.
    public sealed partial class HomeScreenController
    {
        /// <summary>
        /// The open relic tooltip, or null when none is shown. It is set together with
        /// groupRelicTipAnchor in ShowGroupRelicTip and cleared together with it in
        /// CloseGroupRelicTip.
        /// </summary>
        private VisualElement groupRelicTip;
        private Button groupRelicTipAnchor;

        /// <summary>
        /// Syncs the card row with the group. leader controls whether other players' "more" buttons
        /// show, live enables them, and idle together with live enables the empty slots.
        /// </summary>
        private void RefreshGroupCards(GroupInfo g, bool leader, bool idle, bool live)
        {
            List<GroupMember> members = GroupRules.Ordered(g);
            // The row has at least one cell, at least the group limit, and never fewer cells than
            // members. For example, limit 5 with 2 members gives 5 cells (compact), and limit 0
            // with 1 member gives 1.
            int cells = Mathf.Max(Mathf.Max(1, g.limit), members.Count);
            bool compact = cells > 4;
            groupCardsBox.EnableInClassList("is-compact", compact);
            groupCardsBox.EnableInClassList("is-pair", cells == 2);
            // The key combines the cell count with the ordered uids, for example "3|a;b". Any
            // change in size, membership or order forces a rebuild. Otherwise the existing
            // elements and their click handlers are reused and only their contents are updated
            // below.
            string cellsKey = cells + "|" + string.Join(";", members.Select(x => x.uid));
            if (cellsKey != groupCardsKey)
            {
                groupCardsKey = cellsKey;
                groupCardsBox.Clear();
                for (int i = 0; i < cells; i++)
                {
                    TemplateContainer host = groupCardTemplate.Instantiate();
                    LocalizeTransient(host, "Group/GroupCard");
                    VisualElement card = host.Q<VisualElement>("groupCard");
                    if (i < members.Count)
                    {
                        // uid is declared inside the loop body, so each handler captures its own
                        // member rather than a shared loop variable.
                        string uid = members[i].uid;
                        host.name = "groupCard_" + uid;
                        host.Q<Button>("cardPortraitButton").clicked += (() =>
                        {
                            if (uid != account.MyUid)
                            {
                                ShowGroupProfile(uid);
                            }
                        });
                        host.Q<Button>("cardMore").clicked += (() => ToggleGroupMenu(uid));
                        Button relic = GroupRelicButton(uid);
                        // The handler receives the button itself, so GroupRelicPressed reads the
                        // uid from its userData.
                        relic.clicked += (() => GroupRelicPressed(relic));
                        card.Add(relic);
                    }
                    else
                    {
                        card.AddToClassList("is-empty");
                        host.Q<Button>("cardEmpty").clicked += (() =>
                        {
                            // This handler outlives the refresh that created it, so it reads the
                            // current group at click time instead of the g passed in.
                            GroupInfo cur = account.Group;
                            if (cur == null)
                            {
                                if (soloLobby)
                                {
                                    SoloInvite();
                                }
                                return;
                            }
                            // Invites open only while the group is idle and still has a free
                            // place.
                            if (cur.phase == "idle" && cur.members.Length < cur.limit)
                            {
                                OpenGroupInvites();
                            }
                        });
                    }
                    // The empty-slot button stays in every card but is hidden on occupied ones.
                    host.Q<Button>("cardEmpty").EnableInClassList("is-hidden", i < members.Count);
                    PhoneGroupCardBuilt(host, i < members.Count);
                    groupCardsBox.Add(host);
                }
            }
            // The childCount bound keeps indexing inside the row. After a rebuild the row holds
            // cells children, which is never fewer than members.Count.
            for (int i = 0; i < members.Count && i < groupCardsBox.childCount; i++)
            {
                GroupMember member = members[i];
                VisualElement host = groupCardsBox[i];
                VisualElement card = host.Q<VisualElement>("groupCard");
                bool gLeader = member.uid == g.leader;
                // In the "solo" group, every card is treated as the player's own.
                bool mePlayer = member.uid == account.MyUid || g.id == "solo";
                card.EnableInClassList("is-me", mePlayer);
                card.EnableInClassList("is-leader", gLeader);
                card.EnableInClassList("is-compact", compact);
                host.Q<VisualElement>("cardCrown").EnableInClassList("is-hidden", !gLeader);
                ProfilePortrait portrait = host.Q<ProfilePortrait>("cardPortrait");
                // The portrait is reset only when the avatar or frame actually differs, so
                // unchanged cards are not reloaded on every refresh.
                if (portrait.avatar != member.avatar || portrait.frame != member.frame)
                {
                    portrait.SetPortrait(member.avatar, member.frame);
                }
                host.Q<Button>("cardPortraitButton").pickingMode = mePlayer ? PickingMode.Ignore : PickingMode.Position;
                host.Q<Label>("cardName").text = member.nickname;
                host.Q<Label>("cardName").EnableInClassList("group-card-name-long", TextEm(member.nickname) > 6.6f);
                host.Q<Label>("cardTitle").text = string.IsNullOrEmpty(member.title) ? "" : ProfileTitle(member.title);
                host.Q<Label>("cardRank").text = GroupRankText(member.rating);
                string status = GroupRules.Status(member, gLeader);
                VisualElement statusRow = host.Q<VisualElement>("cardStatusRow");
                // Exactly one status class stays on and the others are removed. The "leader"
                // status matches none of them and instead hides the row and shows the leader
                // badge.
                foreach (string s in new[] { "ready", "not_ready", "battle", "lost" })
                {
                    statusRow.EnableInClassList("status-" + s, s == status);
                }
                statusRow.EnableInClassList("is-hidden", status == "leader");
                host.Q<VisualElement>("cardLeaderBadge").EnableInClassList("is-hidden", status != "leader");
                host.Q<Label>("cardStatus").text = RiftText.Error(GroupRules.StatusText(status));
                Button more = host.Q<Button>("cardMore");
                // The "more" menu appears only to the leader, and only on other players' cards. It
                // is disabled while the group is offline.
                more.EnableInClassList("is-hidden", !leader || mePlayer);
                more.SetEnabled(live);
                PhoneGroupCard(host, member, mePlayer, status, compact);
            }
            // Trailing empty slots only follow the compact flag, and their invite button works
            // only when the group is idle and online.
            for (int i = members.Count; i < groupCardsBox.childCount; i++)
            {
                groupCardsBox[i].Q<VisualElement>("groupCard").EnableInClassList("is-compact", compact);
                groupCardsBox[i].Q<Button>("cardEmpty").SetEnabled(idle && live);
            }
            PhoneGroupCardsDone();
            // Relics are refreshed last so that relic buttons created by a rebuild get their icon,
            // tooltip and enabled state straight away.
            RefreshGroupRelics();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the last two checks form one condition: the
        /// player is in a group whose phase is not "idle".
        /// </summary>
        private bool GroupRelicLocked => SoloSearchNow || MatchFoundOpen || account?.Group != null && account.Group.phase != "idle";

        /// <summary>
        /// userData holds the member uid. RefreshGroupRelics and GroupRelicPressed read it back,
        /// and any card without a string userData is skipped.
        /// </summary>
        private static Button GroupRelicButton(string uid)
        {
            Button button = new Button { name = "cardRelic", userData = uid };
            button.AddToClassList("group-card-relic");
            Image icon = new Image
            {
                name = "cardRelicIcon",
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            icon.AddToClassList("group-card-relic-icon");
            button.Add(icon);
            return button;
        }

        /// <summary>
        /// With no group, every uid counts as the player's own, which is the solo lobby case.
        /// </summary>
        private bool GroupRelicMine(string uid) => account.Group == null || uid == account.MyUid;

        private string GroupRelicOf(string uid)
        {
            // Your own relic comes from account.GuardianRelic, and another member's from their
            // group record. An unknown member or a null gives "".
            string id = GroupRelicMine(uid) ? account.GuardianRelic : account.Group?.members?.FirstOrDefault(m => m.uid == uid)?.relic ?? "";
            // Ids that Relics does not recognise collapse to "", so later code treats them as "no
            // relic" (the is-none class).
            return Relics.Get(id) != null ? id : "";
        }

        private void RefreshGroupRelics()
        {
            if (account == null || groupCardsBox == null)
            {
                return;
            }
            // Relic buttons are shown only when the account has a Guardian. Otherwise they are
            // hidden and left unchanged.
            bool shown = account.Guardian != null;
            bool locked = GroupRelicLocked;
            foreach (VisualElement h in groupCardsBox.Children())
            {
                Button button = h.Q<Button>("cardRelic");
                if (!(button?.userData is string uid))
                {
                    continue;
                }
                button.EnableInClassList("is-hidden", !shown);
                if (!shown)
                {
                    continue;
                }
                bool mine = GroupRelicMine(uid);
                string relic = GroupRelicOf(uid);
                button.EnableInClassList("is-me", mine);
                button.EnableInClassList("is-none", relic == "");
                Image icon = button.Q<Image>("cardRelicIcon");
                Texture2D texture = GuardianText.RelicTexture(relic);
                // The texture is assigned only when it changes, to avoid pointless repaints on
                // each refresh.
                if (icon.image != texture)
                {
                    icon.image = texture;
                }
                button.tooltip = mine ? RiftText.Get("menu.guardian.relics_title") : GuardianText.RelicName(relic);
                // Other players' buttons stay enabled so their tooltip can always be opened. Your
                // own button is disabled while relic changes are locked.
                button.SetEnabled(!mine || !locked);
            }
            // The tooltip is closed if relics are hidden, its anchor has been removed from the
            // panel (for example by a card rebuild clearing the row), or the lobby is no longer
            // shown.
            if (groupRelicTip != null && (!shown || groupRelicTipAnchor == null || groupRelicTipAnchor.panel == null || !groupLobbyShown))
            {
                CloseGroupRelicTip();
            }
        }

        /// <summary>
        /// Pressing your own relic closes any tooltip and, unless locked, opens the relic picker
        /// through OnlineFeature. Pressing the anchor of the open tooltip closes it, and pressing
        /// any other player's relic opens a tooltip for them.
        /// </summary>
        private void GroupRelicPressed(Button button)
        {
            if (account?.Guardian == null || !(button.userData is string uid))
            {
                return;
            }
            if (GroupRelicMine(uid))
            {
                CloseGroupRelicTip();
                if (!GroupRelicLocked)
                {
                    OnlineFeature(RiftText.Get("menu.guardian.relics_title"), () => ShowRelicPicker(null));
                }
            }
            else if (groupRelicTip != null && groupRelicTipAnchor == button)
            {
                CloseGroupRelicTip();
            }
            else
            {
                ShowGroupRelicTip(button, uid);
            }
        }

        private void ShowGroupRelicTip(Button anchor, string uid)
        {
            // The previous tooltip is closed first, so at most one exists at a time.
            CloseGroupRelicTip();
            if (groupLobbyRoot == null)
            {
                return;
            }
            string relic = GroupRelicOf(uid);
            string owner = account.Group?.members?.FirstOrDefault(m => m.uid == uid)?.nickname ?? "";
            VisualElement tip = new VisualElement { name = "groupRelicTip" };
            tip.AddToClassList("group-relic-tip");
            tip.Add(GLabel("group-relic-tip-title", GuardianText.RelicName(relic)));
            Label kind = GLabel("group-relic-tip-kind", RiftText.Get("menu.guardian.relic") + " · " + owner);
            // Rich text is off for this label because it contains a player nickname, so any markup
            // in a name shows as plain text.
            kind.enableRichText = false;
            tip.Add(kind);
            tip.Add(GLabel("group-relic-tip-body", GuardianText.RelicDescription(relic)));
            // The tip starts hidden because its size is unknown until layout runs.
            // PlaceGroupRelicTip makes it visible once it has been positioned.
            tip.style.visibility = Visibility.Hidden;
            groupLobbyRoot.Add(tip);
            groupRelicTip = tip;
            groupRelicTipAnchor = anchor;
            // The callback fires on every geometry change, so the tip is placed again whenever its
            // size or layout changes.
            tip.RegisterCallback<GeometryChangedEvent>(evt => PlaceGroupRelicTip());
            GameAudio.Play("ui_open");
        }

        private void PlaceGroupRelicTip()
        {
            VisualElement tip = groupRelicTip;
            Button anchor = groupRelicTipAnchor;
            VisualElement host = groupLobbyRoot;
            if (tip == null || anchor == null || host == null || anchor.panel == null)
            {
                CloseGroupRelicTip();
                return;
            }
            // The anchor's world bounds are converted into the lobby root's local space, which is
            // where tip.style.left and top apply.
            Rect a = host.WorldToLocal(anchor.worldBound);
            float w = tip.layout.width;
            float h = tip.layout.height;
            float hostW = host.layout.width;
            float hostH = host.layout.height;
            // The tip sits 8 px to the right of the anchor and flips to the left side if it would
            // pass within 4 px of the right edge. For example, with hostW 800, w 200, xMax 700 and
            // xMin 660: 908 > 796, so x = 660 − 8 − 200 = 452, never below 4.
            float x = a.xMax + 8f;
            if (x + w > hostW - 4f)
            {
                x = Mathf.Max(4f, a.xMin - 8f - w);
            }
            // The tip is aligned with the anchor's top and kept 4 px inside the host. The Max
            // keeps the upper bound at least 4 when the tip is taller than the host: with hostH
            // 300 and h 320 the range is [4, 4].
            float y = Mathf.Clamp(a.yMin, 4f, Mathf.Max(4f, hostH - h - 4f));
            // Each style write changes layout and can raise another GeometryChangedEvent. Skipping
            // writes within half a pixel lets placement settle instead of repeating.
            if (Mathf.Abs(tip.resolvedStyle.left - x) > 0.5f) { tip.style.left = x; }
            if (Mathf.Abs(tip.resolvedStyle.top - y) > 0.5f) { tip.style.top = y; }
            tip.style.visibility = Visibility.Visible;
        }

        private void CloseGroupRelicTip()
        {
            groupRelicTip?.RemoveFromHierarchy();
            groupRelicTip = null;
            groupRelicTipAnchor = null;
        }

        /// <summary>
        /// Builds a reduced copy of the ordered members, holding only the fields the start checks
        /// use plus the remaining penalty from account.GroupPenaltyLeft. RefreshGroupBottom uses
        /// it.
        /// </summary>
        private List<GroupMember> GroupOrderedNow(GroupInfo g) => GroupRules.Ordered(g)
            .Select(x => new GroupMember
            {
                uid = x.uid,
                nickname = x.nickname,
                ready = x.ready,
                connected = x.connected,
                battle = x.battle,
                penalty = account.GroupPenaltyLeft(x)
            }).ToList();
        /// <summary>
        /// Hidden buttons keep their old text and enabled state. A button whose name is in
        /// groupWaiting stays disabled even when enabled is true.
        /// </summary>
        private void SetGroupButton(string name, string text, bool shown, bool enabled)
        {
            Button b = this.Find<Button>(name);
            b.EnableInClassList("is-hidden", !shown);
            if (shown)
            {
                b.text = PhoneGroupButtonText(name, text);
                b.SetEnabled(enabled && !groupWaiting.Contains(name));
            }
        }

        /// <summary>
        /// Redraws the bottom controls for the current group. It does nothing when there is no
        /// account, no root or no group.
        /// </summary>
        private void RefreshGroupBottom()
        {
            if (account == null || root == null)
            {
                return;
            }
            GroupInfo g = account.Group;
            if (g == null)
            {
                return;
            }
            bool leader = account.IsGroupLeader;
            bool live = !GroupOffline;
            bool ranked = g.mode.kind == "ranked";
            // A negative ping is treated as unknown and shown as a dash.
            this.Find<Label>("groupPingText").text = RiftText.Get("menu.group.se46d8b3e28",
                account.PingMilliseconds >= 0 ? account.PingMilliseconds.ToString() : "—");
            Button main = this.Find<Button>("groupMain");
            Label note = this.Find<Label>("groupMainNote");
            // Modifier classes are cleared first so each branch below adds only its own.
            main.RemoveFromClassList("group-main--dark");
            main.RemoveFromClassList("is-muted");
            main.RemoveFromClassList("is-penalty");
            string noteText = "";
            // In the joining or searching phases, the search status replaces the start controls.
            // SearchingState returns "", so the note is hidden.
            bool queued = g.phase == "joining" || g.phase == "searching";
            SearchingBottom(queued);
            if (queued)
            {
                // The timer shows only when the phase is "searching" and GroupSearchHere is true.
                bool mine = g.phase == "searching" && GroupSearchHere;
                noteText = SearchingState(
                    g.phase == "joining" ? RiftText.Get("menu.group.s01e576b2f5")
                        : mine ? RiftText.Get("menu.group.s9b49553808") : RiftText.Get("menu.group.s90224263c3"),
                    mine, groupQueuedAt, RiftText.Get("menu.group.sdf65642776"), live || GroupSearchHere, g.mode.players);
            }
            else
            {
                List<GroupMember> ordered = GroupOrderedNow(g);
                int filled = ordered.Count;
                if (leader)
                {
                    bool casual = g.mode.kind == "casual";
                    string mainLabel = g.mode.kind == "private"
                        ? RiftText.Get("menu.group.s012d698763") : RiftText.Get("menu.group.sd2d39379ad");
                    (string pos, string message) = GroupRules.StartBlock(g.mode, g.phase, g.leader, ordered, account.CanCasual);
                    if (pos == "penalty")
                    {
                        SetGroupButton("groupMain", RiftText.Error(message), true, false);
                        main.AddToClassList("is-penalty");
                    }
                    else if (pos == "casual_later")
                    {
                        SetGroupButton("groupMain", mainLabel, true, false);
                        noteText = RiftText.Error(message);
                    }
                    else if (filled == 1)
                    {
                        // When the leader is alone, starting is allowed only in ranked or casual
                        // mode, and the note explains which case applies.
                        SetGroupButton("groupMain", mainLabel, true, live && (ranked || casual));
                        noteText = ranked || casual ? RiftText.Get("menu.group.s2b708e292d") : RiftText.Get("menu.group.s5ab6a712b7");
                    }
                    else
                    {
                        SetGroupButton("groupMain", mainLabel, true, live && pos == "");
                        noteText = RiftText.Error(message);
                        if (pos == "not_ready")
                        {
                            main.AddToClassList("is-muted");
                        }
                    }
                    // The side button's label depends on whether the leader is alone or has other
                    // members.
                    SetGroupButton("groupSide", filled == 1
                            ? RiftText.Get("menu.group.s89773943d7") : RiftText.Get("menu.group.s5b8a0b0038"),
                        true, live);
                }
                else
                {
                    // For non-leaders, the main button toggles ready state. It is hidden while the
                    // player's own battle flag is set.
                    GroupMember me = g.members.FirstOrDefault(x => x.uid == account.MyUid);
                    bool readyNow = me != null && me.ready;
                    bool mineInBattle = me != null && me.battle;
                    SetGroupButton("groupMain",
                        readyNow ? RiftText.Get("menu.group.s2196655404") : RiftText.Get("menu.group.s8948928553"),
                        !mineInBattle, live);
                    if (readyNow)
                    {
                        main.AddToClassList("group-main--dark");
                    }
                    bool forced = ranked || g.mode.kind == "casual";
                    // In ranked and casual modes, the note names the first member who still has a
                    // penalty and shows their remaining time.
                    GroupMember penalized = forced ? ordered.FirstOrDefault(x => x.penalty > 0) : null;
                    noteText = penalized != null
                        ? RiftText.Get("menu.group.s2c4cdfc271", penalized.nickname, MatchAccept.Clock(penalized.penalty))
                        : forced ? RiftText.Get("menu.group.se3a9ce9777") : RiftText.Get("menu.group.sf12b27b612");
                    SetGroupButton("groupSide", RiftText.Get("menu.group.s0f7ec8a1d3"), true, live);
                }
            }
            note.text = noteText;
            note.EnableInClassList("is-hidden", noteText == "");
        }

        private void SearchingBottom(bool searching)
        {
            groupSearchingBox.EnableInClassList("is-hidden", !searching);
            groupBottom.EnableInClassList("is-searching", searching);
            groupLobbyRoot.EnableInClassList("is-searching", searching);
        }

        /// <summary>
        /// Fills the search status (text, optional timer and main button label) and hides the side
        /// button. It always returns "" so the caller's note stays empty.
        /// </summary>
        private string SearchingState(string text, bool timer, float since, string button, bool pressable, int players)
        {
            this.Find<Label>("groupSearchText").text = text;
            // For example, 125 seconds since queuing shows as minutes 2 and seconds "05".
            int seconds = Mathf.Max(0, (int)(Time.unscaledTime - since));
            Label t = this.Find<Label>("groupSearchTimer");
            t.EnableInClassList("is-hidden", !timer);
            // Storing the shown second lets RefreshSoloSearchTimer skip updates within the same
            // second.
            soloSecondShown = seconds;
            t.text = RiftText.Get("menu.group.s9686498210", seconds / 60, (seconds % 60).ToString("00"));
            SetGroupButton("groupMain", button, true, pressable);
            this.Find<Button>("groupSide").EnableInClassList("is-hidden", true);
            return "";
        }

        private void RefreshSoloSearchTimer()
        {
            if (root == null || !soloSearchDrawn)
            {
                return;
            }
            // Counts from queueStartedAt, not groupQueuedAt, and rewrites the label only when the
            // whole second changes.
            int seconds = Mathf.Max(0, (int)(Time.unscaledTime - queueStartedAt));
            if (seconds == soloSecondShown)
            {
                return;
            }
            soloSecondShown = seconds;
            this.Find<Label>("groupSearchTimer").text = RiftText.Get("menu.group.s9686498210", seconds / 60, (seconds % 60).ToString("00"));
        }

        /// <summary>
        /// Without a group, it starts or cancels the solo search in the solo lobby. While queued,
        /// it cancels; the leader starts; other members toggle ready.
        /// </summary>
        private void GroupMainPressed()
        {
            GroupInfo g = account.Group;
            if (g == null)
            {
                if (soloLobby)
                {
                    if (SoloSearchNow)
                    {
                        CancelSearch();
                    }
                    else
                    {
                        Play();
                    }
                }
                return;
            }
            if (g.phase == "joining" || g.phase == "searching")
            {
                // Cancel is sent only once. Adding "groupMain" to groupWaiting disables the
                // button, and groupCancelAt lets TickGroup re-enable it after 5 seconds.
                if (!groupWaiting.Contains("groupMain"))
                {
                    groupWaiting.Add("groupMain");
                    groupCancelAt = Time.unscaledTime;
                    RefreshGroupBottom();
                    CancelGroupSearch?.Invoke();
                }
                return;
            }
            if (account.IsGroupLeader)
            {
                GroupCommand("groupMain", done => account.GroupStart(done), null);
                return;
            }
            GroupMember me = account.GroupMe;
            if (me == null)
            {
                return;
            }
            // The new ready value is worked out before the command and captured, so the request
            // sends the toggled state as it was at press time.
            bool ready = !me.ready;
            GroupCommand("groupMain", done => account.GroupReady(ready, done), null);
        }

        /// <summary>
        /// Outside a group, it closes the solo lobby. In a group it acts only while idle: a leader
        /// alone disbands at once, a leader with members must confirm disbanding, and others must
        /// confirm leaving. soloLobby is cleared before each command.
        /// </summary>
        private void GroupSidePressed()
        {
            GroupInfo g = account.Group;
            if (g == null)
            {
                if (soloLobby)
                {
                    CloseSoloLobby();
                }
                return;
            }
            if (g.phase != "idle")
            {
                return;
            }
            if (account.IsGroupLeader)
            {
                if (g.members.Length <= 1)
                {
                    soloLobby = false;
                    GroupCommand("groupSide", done => account.GroupDisband(done), null);
                    return;
                }
                ShowMessage(RiftText.Get("menu.group.s27b38d1a48"), "", RiftText.Get("menu.group.s45515bf4fd"), () =>
                {
                    CloseDialog();
                    soloLobby = false;
                    GroupCommand("groupSide", done => account.GroupDisband(done), null);
                }, RiftText.Get("menu.group.s0ac7410c87"), true);
                return;
            }
            ShowMessage(RiftText.Get("menu.group.sf462bec23d"), "", RiftText.Get("menu.group.sb285382c38"), () =>
            {
                CloseDialog();
                soloLobby = false;
                GroupCommand("groupSide", done => account.GroupLeave(done), null);
            }, RiftText.Get("menu.group.sb4b37aea85"), true);
        }

        private void TickGroup()
        {
            if (account == null)
            {
                return;
            }
            bool online = account.GroupOnline;
            // EnsurePrivateGroup runs only on the switch from offline to online, not on every
            // tick.
            if (online && !groupWasOnline)
            {
                groupWasOnline = true;
                EnsurePrivateGroup();
            }
            else if (!online)
            {
                groupWasOnline = false;
            }
            if (account.InGroup && !account.GroupOnline)
            {
                // Records when the player first went offline while in a group, and resets to -1
                // otherwise.
                if (groupOfflineSince < 0f)
                {
                    groupOfflineSince = Time.unscaledTime;
                }
            }
            else
            {
                groupOfflineSince = -1f;
            }
            bool show = HomePageShown && (account.InGroup || soloLobby)
                && !PhoneGroupCollapsed(account.Group, !account.InGroup && soloLobby);
            if (groupRail == null)
            {
                return;
            }
            // When visibility changes, RefreshGroup redraws everything and this tick does nothing
            // more.
            if (show != groupLobbyShown)
            {
                RefreshGroup();
                return;
            }
            if (!show)
            {
                return;
            }
            // The solo lobby has no cards to manage. It only redraws when the search state differs
            // from what is drawn, and otherwise advances the timer and spinner.
            if (!account.InGroup)
            {
                if (groupMenuUid != "")
                {
                    CloseGroupMenu();
                }
                if (SoloSearchNow != soloSearchDrawn)
                {
                    RefreshGroup();
                }
                else if (soloSearchDrawn)
                {
                    RefreshSoloSearchTimer();
                    // The spinner turns 120 degrees per second. At 4.5 seconds that is 540, which
                    // wraps to 180.
                    groupSpinner.style.rotate = new StyleRotate(new Rotate(Angle.Degrees((Time.unscaledTime * 120f) % 360f)));
                }
                return;
            }
            // When the offline label's hidden state no longer matches GroupOffline, a full redraw
            // brings it back in line.
            if (GroupOffline == groupOfflineLabel.ClassListContains("is-hidden"))
            {
                RefreshGroup();
                return;
            }
            // Five seconds after a cancel request, the main button leaves groupWaiting and becomes
            // usable again.
            if (groupCancelAt > 0f && Time.unscaledTime - groupCancelAt > 5f)
            {
                groupCancelAt = 0f;
                groupWaiting.Remove("groupMain");
                RefreshGroupBottom();
            }
            // The bottom is redrawn once per whole second so the timers, penalty clocks and ping
            // stay current.
            int second = (int)Time.unscaledTime;
            if (second != groupSecond)
            {
                groupSecond = second;
                RefreshGroupBottom();
            }
            if (!groupSearchingBox.ClassListContains("is-hidden"))
            {
                groupSpinner.style.rotate = new StyleRotate(new Rotate(Angle.Degrees((Time.unscaledTime * 120f) % 360f)));
            }
            // Keeps an open member menu placed at its card each tick.
            if (groupMenuUid != "")
            {
                PlaceGroupMenu();
            }
        }
    }
}
