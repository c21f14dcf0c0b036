/*
 * Drives the home screen's group lobby panel, for both a real party from the account and a solo
 * draft lobby shown before any group exists. BindGroup resets the panel state, finds the UI
 * elements, wires the buttons and two trickle-down pointer handlers, then draws once. RefreshGroup
 * is the single redraw entry point; it hands off to RefreshSoloLobby when there is no group but
 * the solo lobby is open. Server actions go through GroupCommand, which records the pressed button
 * in groupWaiting until the reply arrives so the redraw can disable that control meanwhile.
 * SyncSoloGroup keeps a one-member group's mode in step with the home selection, or disbands it.
 */
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
public sealed partial class HomeScreenController : MonoBehaviour
{
    void BindGroup()
    {
        // Every group field is reset before the lookups, so calling this again starts from a clean
        // state rather than keeping a stale menu, tooltip or card cache. RefreshGroup returns
        // early while the card template is null.
        groupCardTemplate = Resources.Load<VisualTreeAsset>("UI/Toolkit/Group/GroupCard");
        groupWaiting.Clear();
        groupMenuUid = "";
        groupCardsKey = "";
        groupCardsFor = null;
        groupLobbyShown = false;
        groupSecond = -1;
        groupCancelAt = 0f;
        groupRelicTip = null;
        groupRelicTipAnchor = null;

        groupRail = Find<VisualElement>("homeActivityRail");
        groupBottom = Find<VisualElement>("groupBottom");
        groupLobbyHost = Find<VisualElement>("groupLobbyHost");
        groupLobbyRoot = Find<VisualElement>("groupLobby");
        groupCardsBox = Find<VisualElement>("groupCards");
        groupCardMenuBox = Find<VisualElement>("groupCardMenu");
        groupSearchingBox = Find<VisualElement>("groupSearching");
        groupSpinner = Find<VisualElement>("groupSpinner");
        groupOfflineLabel = Find<Label>("groupOffline");

        Click("playButton", OpenSoloLobby);
        // The checks run in order: no group while a solo search runs does nothing; no group or a
        // single member opens the plain mode picker; a non-leader gets a notice; only a leader
        // with others sees the group mode picker.
        Click("groupChangeMode", () =>
        {
            var group = account.Group;
            if (group == null && SoloSearchNow)
                return;
            if (group == null || group.members.Length <= 1)
            {
                ShowModes(mode);
                return;
            }
            if (!account.IsGroupLeader)
            {
                ShowNotice(RiftText.Get("menu.group.s1a40137e44"));
                return;
            }
            ShowGroupModes();
        });
        // No group routes to the solo invite path, which may create a group first; a full roster
        // (members at or above limit) shows a notice instead of the invite list.
        Click("groupInvite", () =>
        {
            var group = account.Group;
            if (group == null)
            {
                SoloInvite();
                return;
            }
            if (group.members.Length >= group.limit)
            {
                ShowNotice(RiftText.Get("menu.group.s967985da38"));
                return;
            }
            OpenGroupInvites();
        });
        Click("groupMain", GroupMainPressed);
        Click("groupCodeToggle", () =>
        {
            CodeHidden = !CodeHidden;
            RefreshGroup();
        });
        Click("groupSide", GroupSidePressed);
        Click("groupMenuProfile", () =>
        {
            // The uid is copied before the menu closes, so the profile request keeps it whatever
            // closing does to groupMenuUid.
            var uid = groupMenuUid;
            CloseGroupMenu();
            ShowGroupProfile(uid);
        });
        Click("groupMenuPromote", () => GroupConfirmMember("promote"));
        Click("groupMenuKick", () => GroupConfirmMember("kick"));
        Click("messageCancel", CloseDialog);
        BindGroupModes();
        // Both panels re-run the alignment whenever their layout changes, keeping the invite
        // panel's vertical extent matched to the group panel.
        foreach (var confirmName in new[] { "groupPanel", "groupInvitePanel" })
            Find<VisualElement>(confirmName).RegisterCallback<GeometryChangedEvent>(_ => AlignGroupInvitePanel());
        // Меню карточки закрывается любым нажатием мимо него; нажатие по кнопке
        // «⋯» той же карточки дополнительно ставит отметку groupMenuDismissed.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            // The flag is cleared on every press, so it only holds for the press that just landed
            // on the open card's more button.
            groupMenuDismissed = false;
            if (groupMenuUid == "")
                return;
            var element = evt.target as VisualElement;
            if (groupCardMenuBox.Contains(element))
                return;
            // Cards are named "groupCard_" plus the member uid, which is how the open menu's card
            // is found here.
            var card = groupCardsBox.Q("groupCard_" + groupMenuUid);
            if (card?.Q<Button>("cardMore") is Button moreButton && moreButton.Contains(element))
                groupMenuDismissed = true;
            CloseGroupMenu();
        }, TrickleDown.TrickleDown);
        // Trickle-down registration makes this run before the target's own handlers, so any press
        // outside the relic tooltip and its anchor closes it first.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (groupRelicTip == null)
                return;
            var element = evt.target as VisualElement;
            if (groupRelicTip.Contains(element) || (groupRelicTipAnchor != null && groupRelicTipAnchor.Contains(element)))
                return;
            CloseGroupRelicTip();
        }, TrickleDown.TrickleDown);
        // One draw at bind time so the panel reflects the current account state without waiting
        // for a change event.
        RefreshGroup();
    }

    void AlignGroupInvitePanel()
    {
        var panel = Find<VisualElement>("groupPanel");
        var invites = Find<VisualElement>("groupInvitePanel");
        var parent = invites?.parent;
        // Skips when the panel is hidden or not laid out yet (height of one pixel or less), since
        // its bounds would be meaningless.
        if (panel == null || parent == null || panel.resolvedStyle.display == DisplayStyle.None
            || panel.worldBound.height <= 1f || parent.worldBound.height <= 1f)
            return;
        // Offsets are measured relative to the invite panel's parent. Example: parent spanning 100
        // to 900 and group panel 140 to 860 gives top 40 and bottom 40.
        float top = panel.worldBound.yMin - parent.worldBound.yMin;
        float bottom = parent.worldBound.yMax - panel.worldBound.yMax;
        // The half-pixel tolerance avoids rewriting the style when nothing moved; each write
        // changes geometry and would fire GeometryChangedEvent again.
        if (Mathf.Abs(invites.resolvedStyle.top - top) < 0.5f
            && Mathf.Abs(invites.resolvedStyle.bottom - bottom) < 0.5f)
            return;
        invites.style.top = top;
        invites.style.bottom = bottom;
    }

    void OpenSoloLobby()
    {
        // A phone layout may handle the press itself by reopening its collapsed group view; then
        // the solo lobby is not opened.
        if (PhoneGroupReopen())
            return;
        soloLobby = true;
        RefreshGroup();
        EnsurePrivateGroup();
    }

	// «Играть с друзьями» открывает пустую группу сразу; приглашения остаются отдельным шагом.
	void EnsurePrivateGroup()
    {
        // Creation happens only in private mode with the solo lobby open, no existing group,
        // groups allowed and online, and no create request already pending.
        if (mode != "private" || !soloLobby || account.InGroup || !account.CanGroups
            || !account.GroupOnline || groupWaiting.Contains("playWithFriends"))
            return;
        GroupCommand("playWithFriends", done => account.GroupCreate(HomeGroupMode(), done));
    }

	void CloseSoloLobby()
    {
        // The lobby stays open while a solo search runs, since the search state is drawn inside
        // it.
        if (SoloSearchNow)
            return;
        soloLobby = false;
        CloseGroupInvites();
        RefreshGroup();
    }

    void SoloInvite()
    {
        if (SoloSearchNow)
            return;
        // Order matters: connectivity is checked before whether the current mode can be grouped,
        // so an offline player sees the connection notice.
        if (!account.CanGroups || !account.GroupOnline)
        {
            ShowNotice(RiftText.Get("menu.group.sd2eec27dd8"));
            return;
        }
        if (!SoloModeGroupable)
        {
            ShowNotice(SoloOnlyText());
            return;
        }
        PlayWithFriends();
    }

    string SoloOnlyText() => mode == "training"
        ? RiftText.Get("menu.group.s67b5207c0b")
        : RiftText.Get("menu.group.s131ed4c63c");

	// Из пустого лобби: сначала создаёт группу, затем открывает приглашения.
	void PlayWithFriends()
    {
        if (!account.GroupOnline || groupWaiting.Contains("playWithFriends"))
            return;
        // OpenGroupInvites is passed as the success callback, so invites open only after the
        // server confirms the new group; on error only the error is shown.
        GroupCommand("playWithFriends", done => account.GroupCreate(HomeGroupMode(), done), OpenGroupInvites);
    }

    void SyncSoloGroup()
    {
        var g = account.Group;
        // Acts only on an idle group of exactly one member led by this account, i.e. a lone group
        // that still mirrors the home mode selection.
        if (g == null || g.members.Length != 1 || !account.IsGroupLeader || g.phase != "idle")
            return;
        if (SoloModeGroupable)
        {
            var want = HomeGroupMode();
            if (!want.Same(g.mode))
                GroupCommand("groupModeConfirm", done => account.GroupSetMode(want, done));
            return;
        }
        // The solo lobby flag is set before disbanding, so once the group is gone RefreshGroup
        // draws the solo draft instead of hiding the panel. The side button's waiting key marks it
        // busy meanwhile.
        soloLobby = true;
        GroupCommand("groupSide", done => account.GroupDisband(done));
    }

    void GroupCommand(string button, System.Action<System.Action<string>> send, System.Action ok = null)
    {
        // The button key stays in groupWaiting from send until the reply; redraws in between see
        // it and disable or mark that control.
        groupWaiting.Add(button);
        OnGroupChanged();
        send(error =>
        {
            // The key is removed before the error or ok callback runs, so a follow-up action
            // started from ok is not blocked by the old entry.
            groupWaiting.Remove(button);
            if (error != null)
                ShowError(error);
            else ok?.Invoke();
            OnGroupChanged();
        });
    }

    void ShowGroupProfile(string uid)
    {
        // The "profile" key stops a second request while one is in flight; an empty uid is
        // ignored.
        if (string.IsNullOrEmpty(uid) || groupWaiting.Contains("profile"))
            return;
        groupWaiting.Add("profile");
        account.FriendProfile(uid, reply =>
        {
            groupWaiting.Remove("profile");
            if (reply.error != null)
            {
                ShowError(reply.error);
                return;
            }
            // Группу могла покинуть или роспуск произойти, пока шёл запрос.
            if (!account.InGroup || !HomePageShown || dialog != "")
                return;
            ShowFriendProfile(reply, true);
        });
    }

    /// <summary>
    /// The home page counts as shown while the activity rail lacks the is-hidden class.
    /// </summary>
    bool HomePageShown => groupRail != null && !groupRail.ClassListContains("is-hidden");
    // 10 секунд без связи — группа считается офлайн; отрицательное значение — отсчёт не идёт.
    bool GroupOffline => groupOfflineSince >= 0f && Time.unscaledTime - groupOfflineSince >= 10f;

    // ===== Интерфейс группы =====
    void RefreshGroup()
    {
        // Drawing is skipped until the account, the roots and the card template exist and the
        // component is active.
        if (account == null || root == null || screen == null || groupCardTemplate == null || !isActiveAndEnabled)
            return;

        var group = account.Group;
        // A solo draft means no real group but the solo lobby is open; either case can show the
        // panel, unless the phone layout has it collapsed.
        bool soloDraft = group == null && soloLobby;
        bool shown = (group != null || soloDraft) && HomePageShown
            && !PhoneGroupCollapsed(group, soloDraft);
        groupLobbyShown = shown;
        screen.EnableInClassList("group-lobby-shown", shown);
        groupLobbyHost.EnableInClassList("is-hidden", !shown);
        groupLobbyRoot.EnableInClassList("is-hidden", !shown);
        groupLobbyRoot.EnableInClassList("is-solo", soloDraft);
        if (!shown)
            CloseGroupRelicTip();

        // Without a group the card menu, cached card owner, pending main action and group mode
        // dialog are all dropped, since none of them can apply.
        if (group == null)
        {
            CloseGroupMenu();
            groupCardsFor = null;
            groupWaiting.Remove("groupMain");
            if (dialog == "groupModePanel")
                CloseDialog();
            if (soloDraft && shown)
            {
                RefreshSoloLobby();
                return;
            }
            groupCardsKey = "";
            soloSearchDrawn = false;
            return;
        }

        soloSearchDrawn = false;
        bool leader = account.IsGroupLeader;
        bool lobby = group.phase == "idle";
        bool online = !GroupOffline;

        Find<VisualElement>("groupSoloNote").AddToClassList("is-hidden");
        groupCardsBox.RemoveFromClassList("is-solo");
        groupLobbyRoot.RemoveFromClassList("is-solo-only");
        groupOfflineLabel.EnableInClassList("is-hidden", online);

        // Returning to the idle phase ends any pending cancel, so the main button's waiting state
        // is cleared along with the cancel time.
        if (lobby && groupCancelAt > 0f)
        {
            groupCancelAt = 0f;
            groupWaiting.Remove("groupMain");
        }

        var m = group.mode;
        bool ranked = m.kind == "ranked";
        bool casual = m.kind == "casual";
        Find<Label>("groupModeTitle").text = LocalizedGroupTitle(m, " · ");
        // The map index is clamped into the catalog; with 5 maps, 7 becomes 4 and -1 becomes 0.
        int map = Mathf.Clamp(m.map, 0, Catalog.Maps.Length - 1);
        Find<Label>("groupModeDescription").text = ranked ? RiftText.Get("menu.group.saf8d7e3dd3") : casual ? CasualDescription : PrivateMatchHint(m, map);
        Find<VisualElement>("groupModeTier").EnableInClassList("is-hidden", !ranked);
        Find<VisualElement>("groupModeSwords").EnableInClassList("is-hidden", ranked);
        RefreshGroupCode(m, group.code ?? "", online);

        var change = Find<Button>("groupChangeMode");
        change.EnableInClassList("is-inactive", !leader);
        // A non-leader keeps the button enabled but styled inactive, so pressing it shows the
        // leader-only notice; a leader can change mode only in the lobby phase. Offline disables
        // it for everyone.
        change.SetEnabled(online && (!leader || lobby));
        int count = group.members.Length;
        // The limit is at least 1, so a zero limit from the server still shows a sensible roster
        // title.
        int limit = Mathf.Max(1, group.limit);
        Find<Label>("groupRosterTitle").text = RiftText.Get("menu.group.sb106a65e50", count, limit);
        Find<Label>("groupRosterNote").text = m.kind == "private"
            ? RiftText.Get("menu.group.sba7c00cb65")
            : m.players == 4 ? casual ? RiftText.Get("menu.group.s765dbfd36f") : RiftText.Get("menu.group.s054ce5c14b") : casual ? RiftText.Get("menu.group.s880b66a8a2") : RiftText.Get("menu.group.s9309796aa5");
        var invite = Find<Button>("groupInvite");
        invite.SetEnabled(online && lobby);
        invite.EnableInClassList("is-inactive", count >= limit);

        // Cards are rebuilt only when the cache is empty, the group object is a different
        // instance, or online state flipped; other redraws leave the cards alone.
        if (groupCardsKey == "" || group != groupCardsFor || online != groupCardsLive)
        {
            groupCardsFor = group;
            groupCardsLive = online;
            RefreshGroupCards(group, leader, lobby, online);
        }
        RefreshGroupBottom();
        PhoneGroupRefreshed(m, false);
        // Если карточка выбранного участника исчезла (ушёл/лидер сменился),
        // меню закрывается — иначе в нём висели бы устаревшие действия.
        if (groupMenuUid != "" && (!leader || !group.members.Any(x => x.uid == groupMenuUid && x.uid != account.MyUid)))
            CloseGroupMenu();
        else RefreshGroupMenu();
        if (dialog == "groupModePanel")
            RefreshGroupModes();
    }

    /// <summary>
    /// A null mode counts as a limit of 8 and falls through to the general hint; limits 2 and 4 get
    /// their own keys.
    /// </summary>
    string PrivateMatchHint(GroupMode m, int map)
    {
        string key = (m != null ? GroupRules.Limit(m) : 8) switch
        {
            2 => "menu.group.private_hint_two",
            4 => "menu.group.private_hint_four",
            _ => "menu.group.sc66bef447a",
        };
        return RiftText.Get(key, MapName(map));
    }

    void RefreshSoloLobby()
    {
        if (account == null || root == null)
            return;
        groupOfflineLabel.AddToClassList("is-hidden");

        // When the home mode cannot be grouped the draft mode is null, the roster limit is 1 and
        // the card area switches to its solo-only look.
        bool groupable = SoloModeGroupable;
        bool ranked = mode == "ranked";
        var draftMode = groupable ? HomeGroupMode() : null;
        bool casual = mode == "casual";
        // Ranked and casual use a fixed title for format 2 and the draft mode's title otherwise;
        // private always uses the draft title; the remaining case (training) builds text from AI
        // use and its format.
        string title = ranked
            ? format == 2 ? RiftText.Get("menu.group.sad6d33b4d2") : LocalizedGroupTitle(draftMode, " · ")
            : casual
                ? format == 2 ? RiftText.Get("menu.group.s620f6b2d0f") : LocalizedGroupTitle(draftMode, " · ")
            : mode == "private" ? LocalizedGroupTitle(draftMode, " · ")
            : RiftText.Get("menu.group.s3141a265b3", withAI ? (trainingFormat == 2 ? RiftText.Get("menu.group.s2c0bbcb71f") : trainingFormat + RiftText.Get("menu.group.s3b738f32ca")) : RiftText.Get("menu.group.s5e5578e22a"));
        Find<Label>("groupModeTitle").text = title;
        int map = Mathf.Clamp(arenaIndex, 0, Catalog.Maps.Length - 1);
        Find<Label>("groupModeDescription").text = ranked ? RiftText.Get("menu.group.saf8d7e3dd3") : mode == "private" ? PrivateMatchHint(draftMode, map) : mode == "training"
            ? RiftText.Get("menu.group.scaa951452f", withAI ? levels[difficulty] + RiftText.Get("menu.group.s92047d3d78") : RiftText.Get("menu.group.s524a0be7c8"), MapName(map)) : CasualDescription;
        Find<VisualElement>("groupModeTier").EnableInClassList("is-hidden", !ranked);
        Find<VisualElement>("groupModeSwords").EnableInClassList("is-hidden", ranked);

        bool searching = SoloSearchNow;
        soloSearchDrawn = searching;
        var change = Find<Button>("groupChangeMode");
        change.RemoveFromClassList("is-inactive");
        change.SetEnabled(!searching && !groupWaiting.Contains("groupModeConfirm"));
        // Draws the solo lobby's roster title from the draft mode's group limit, or 1 when not
        // groupable.
        int limit = groupable ? GroupRules.Limit(draftMode) : 1;
        RefreshGroupCode(draftMode, "", account.GroupOnline);
        Find<Label>("groupRosterTitle").text = RiftText.Get("menu.group.s096fca1953", limit);
        Find<Label>("groupRosterNote").text = !groupable ? "" : mode == "private" ? RiftText.Get("menu.group.sba7c00cb65") : format == 4 ? casual ? RiftText.Get("menu.group.s765dbfd36f") : RiftText.Get("menu.group.s054ce5c14b") : casual ? RiftText.Get("menu.group.s880b66a8a2") : RiftText.Get("menu.group.s9309796aa5");
        var invite = Find<Button>("groupInvite");
        invite.SetEnabled(!searching && !groupWaiting.Contains("playWithFriends"));
        invite.EnableInClassList("is-inactive", !groupable || !account.GroupOnline);
        Find<VisualElement>("groupSoloNote").EnableInClassList("is-hidden", groupable);
        groupLobbyRoot.EnableInClassList("is-solo-only", !groupable);
        Find<Label>("groupSoloText").text = SoloOnlyText();
        groupCardsBox.EnableInClassList("is-solo", !groupable);
        // Своя карточка показывается как группа из одного участника.
        var profile = account.Progress?.appearance;
        // The uid falls back to "me" when the account has none yet, so the card name stays
        // distinct.
        var mine = new GroupMember
        {
            uid = account.MyUid != "" ? account.MyUid : "me",
            nickname = account.HasNickname ? account.Nickname : RiftText.Get("term.guardian"),
            avatar = profile?.avatar ?? "avatar_1",
            frame = profile?.frame ?? "",
            title = profile?.title ?? "",
            relic = account.GuardianRelic,
            rating = account.Rating,
            ready = true,
            connected = true,
        };
        // The draft group reuses RefreshGroupCards: this player leads, the lobby phase holds only
        // while not searching, and cards count as online only when groups are online and the mode
        // is groupable.
        var soloGroup = new GroupInfo
        {
            id = "solo",
            leader = mine.uid,
            mode = draftMode ?? new GroupMode { kind = mode, players = mode == "training" ? trainingFormat : format },
            phase = "idle",
            limit = limit,
            members = new[] { mine },
            invited = System.Array.Empty<string>(),
        };
        RefreshGroupCards(soloGroup, true, !searching, account.GroupOnline && groupable);
        PhoneGroupRefreshed(draftMode, true);
        // A dash replaces the ping when the account is not ready or the ping is negative.
        Find<Label>("groupPingText").text = RiftText.Get("menu.group.se46d8b3e28", account.Ready && account.PingMilliseconds >= 0 ? account.PingMilliseconds.ToString() : "—");

        var mainButton = Find<Button>("groupMain");
        mainButton.RemoveFromClassList("group-main--dark");
        mainButton.RemoveFromClassList("is-muted");
        mainButton.RemoveFromClassList("is-penalty");
        var mainNote = Find<Label>("groupMainNote");
        SearchingBottom(searching);
        // During a search the main note shows the search state and the method returns early,
        // leaving the side button as last drawn.
        if (searching)
        {
            string searchNote = SearchingState(RiftText.Get("menu.group.s9b49553808"), true, queueStartedAt, queueCancelling ? RiftText.Get("menu.queue.cancelling") : RiftText.Get("menu.group.sdf65642776"), !queueCancelling, format);
            mainNote.text = searchNote;
            mainNote.EnableInClassList("is-hidden", searchNote == "");
            return;
        }
        // Ranked and casual ignore arena availability; other modes are closed when the selected
        // arena is not open.
        bool closed = mode != "ranked" && mode != "casual" && !ArenaOpen(arenaIndex);
        int penaltyLeft = ranked || casual ? SearchPenaltyLeft() : 0;
        string label = penaltyLeft > 0 ? LocalizedUnavailable(penaltyLeft)
            : closed ? RiftText.Get("menu.group.sccfeb79b6a")
            : mode == "training" ? RiftText.Get("menu.group.s9571792240") : mode == "private" ? RiftText.Get("menu.group.s012d698763") : RiftText.Get("menu.group.sd2d39379ad");
        // Private mode never launches from here, since a private match starts through the group;
        // casual also needs the casual permission.
        bool launchReady = penaltyLeft == 0
            && mode != "private" && (!casual || account.CanCasual);
        SetGroupButton("groupMain", label, true, launchReady);
        if (penaltyLeft > 0)
            mainButton.AddToClassList("is-penalty");
        // Причина видна постоянно — иначе заблокированный поиск без объяснения.
        string note = penaltyLeft > 0
            ? ""
            : casual && !account.CanCasual ? RiftText.Get("menu.home.s491f763719")
            : (ranked || casual) && format != 2 ? RiftText.Get("menu.group.s2b708e292d")
            : mode == "private" ? RiftText.Get("menu.group.s5ab6a712b7")
            : mode == "training" && !account.Ready ? RiftText.Get("menu.group.saaae90f703") : "";
        mainNote.text = note;
        mainNote.EnableInClassList("is-hidden", note == "");
        SetGroupButton("groupSide", RiftText.Get("menu.group.s89773943d7"), true, true);
    }

    string CasualDescription => account.CanCasual
        ? RiftText.Get("menu.group.s9f1b7e2f1e")
        : RiftText.Get("menu.group.s88595751f3");

    /// <summary>
    /// A tier at or beyond the season's arena count gets a fixed top label instead of the tier
    /// name; the group points for the rating follow after a separator.
    /// </summary>
    static string GroupRankText(int rating)
    {
        var current = RankedRules.Current;
        int tier = RankedRules.Tier(current, rating);
        string name = tier >= current.arenas ? RiftText.Get("menu.group.s1190db95a3") : LocalizedTier(rating);
        return name + " · " + GroupRules.Points(rating);
    }
}
}
