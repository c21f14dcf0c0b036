using System;
using System.Linq;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace BrineTix {
  // The account-scoped group. The server owns it; the client follows its
  // snapshot and starts or leaves the matching queue.
  public sealed partial class GameApp {
    void InitializeGroup() {
      account.GroupChanged += OnGroupChanged;
      // Away from the home screen the notice is held until home is shown.
      account.GroupNotice += text => {
        if (home) Toast(text); else heldGroupNotice = text; };
      // Baseline, so resets that happened before this point do not count as new.
      seenGroupResets = account.GroupResets;
    }
    void SetGroupSearch(string id) {
      id = id ?? "";
      // Remember the search that just ended so a late group update for it
      // does not start it again.
      if (id == "" && groupSearch != "") lastServedSearch = groupSearch;
      groupSearch = id;
      if (mainScreen) mainScreen.GroupSearchHere = groupSearch != "";
    }
    // Declines every pending invitation; guarded against reentry.
    void DeclineGroupInvites() {
      if (declining) return;
      declining = true;
      try {
        // Iterate over a copy so the invite list can change while declining.
        foreach (var entry in account.GroupInvites.ToList())
          account.GroupDecline(entry.invite.group);
      } finally { declining = false; }
    }
    // A group search is over when the group is gone, idle, or on another search.
    bool GroupSearchOver(GroupInfo group) =>
      group == null || group.phase == "idle" || group.searchId != groupSearch;
    void OnGroupChanged() {
      if (account == null) return;
      // Invitations are only answered on the home screen.
      if (!home && account.GroupInvites.Count > 0) DeclineGroupInvites();
      var group = account.Group;
      var reset = account.GroupResets != seenGroupResets;
      seenGroupResets = account.GroupResets;
      // Ranked groups need ranked access; every other kind needs private-match access.
      var trusted = group != null && (group.mode.kind == "ranked"
        ? account.CanRanked : account.CanPrivateMatch);
      // A grouped search starts only from the home screen with no live
      // connection, for a new search the account is allowed to play.
      if (group != null && group.phase == "joining" && group.searchId != ""
          && group.searchId != groupSearch && group.searchId != lastServedSearch
          && group.searchId != account.GroupSearchElsewhere
          && home && network == null && trusted) {
        // Hero book is closed only when the main screen is not showing.
        if (mainScreen == null || !mainScreen.gameObject.activeSelf) CloseHeroBook();
        if (mainScreen) { mainScreen.CloseDialog(); mainScreen.ShowHomePage(); }
        QueueMatch(group.mode.players, group.searchId, group.mode.kind);
        // The search is recorded only if QueueMatch opened a connection.
        if (network != null) SetGroupSearch(group.searchId);
        return;
      }
      // Without an own active search, or while the search still matches the group, any pending
      // leave is cancelled.
      if (groupSearch == "" || !Searching) { groupLeaveAt = 0; return; }
      if (!GroupSearchOver(group)) { groupLeaveAt = 0; return; }
      // After an account reset with no group left, leave the queue at once;
      // otherwise wait a short settle window first.
      if (reset && group == null) { LeaveQueue(null); return; }
      // A 3 s settle window, set only once so repeated updates do not push it back.
      if (groupLeaveAt == 0) groupLeaveAt = Time.unscaledTime + 3;
    }
    void TickGroup() {
      if (account == null) return;
      account.InvitesMuted = !home;
      // Deliver a held notice once the home screen is back.
      if (home && heldGroupNotice != "") {
        var held = heldGroupNotice; heldGroupNotice = ""; Toast(held);
      }
      if (!home && account.GroupInvites.Count > 0) DeclineGroupInvites();
      if (groupLeaveAt == 0 || Time.unscaledTime < groupLeaveAt) return;
      groupLeaveAt = 0;
      // A received welcome means the match has started even before matchId is set.
      var matchStarted = network != null && network.messages.Any(raw =>
        raw.Contains("\"type\":\"welcome\""));
      // Only leave a search still owned here whose match has not started.
      if (groupSearch != "" && Searching && matchId == "" && !matchStarted
        && GroupSearchOver(account.Group)) LeaveQueue(null);
    }
    // Cancels an own search over a live connection; otherwise leaves the queue
    // and withdraws the group.
    public void CancelGroupSearch() {
      if (groupSearch != "" && network != null && network.Connected) { CancelQueue(); return; }
      if (groupSearch != "") LeaveQueue(null);
      account?.GroupCancel();
    }
  }
}
