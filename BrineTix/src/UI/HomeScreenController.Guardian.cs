/*
 * Drives the home screen's group invitation UI and its guardian progress display. Friend rows get
 * invite buttons, and each button sends an invite through the account, with pending requests
 * tracked as keys in the shared groupWaiting set. A per-frame tick shows the first unexpired
 * incoming invite as a popup with a draining timer bar. The tick also runs any accept that had to
 * wait for a confirmation, a search cancel or leaving a lobby. BindGuardian builds the header
 * shield and the card locks once, and RefreshGuardian restamps them from the account's guardian
 * data. RefreshGuardian runs again when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        // --- Groups --------------------------------------------------------------

        private void FillGroupInviteList(VisualElement list, FriendInfo[] friends,
            GroupInfo g, bool full, bool idle, bool withButton)
        {
            // The list is rebuilt from scratch on every call, so rows from an earlier fill never
            // pile up.
            list.Clear();
            foreach (FriendInfo f in friends)
            {
                // Each friend row is restyled for the group panel: its emblem and rank elements
                // move into a new spacer, which is appended to the parent of the status dot.
                VisualElement row = FriendRow(f, true);
                VisualElement spacer = new VisualElement { pickingMode = PickingMode.Ignore };
                spacer.AddToClassList("group-invite-rank");
                spacer.Add(row.Q<VisualElement>(null, "friend-emblem"));
                spacer.Add(row.Q<VisualElement>(null, "friend-rank"));
                row.Q<VisualElement>("friendStatusDot").parent.Add(spacer);
                // The tier label is overwritten with the group rank text derived from the friend's
                // rating.
                row.Q<Label>("friendTier").text = GroupRankText(f.rating);
                if (withButton)
                    row.Q<VisualElement>("friendActions").Add(GroupInviteRowButton(f, g, full, idle));
                list.Add(row);
            }
        }

        // A small plus button per row, else an "in group"/"invited" badge.
        private Button GroupInviteRowButton(FriendInfo f, GroupInfo g, bool full, bool idle)
        {
            // The uid is captured in a local so the click lambda below keeps this row's friend.
            string uid = f.uid;
            Button button = new Button { name = "groupInviteAdd_" + uid };
            button.AddToClassList("group-invite-add");
            // Membership is checked before a pending invite, so a friend who is both a member and
            // invited gets the member styling; a null group yields neither state.
            bool member = g != null && g.members.Any(m => m.uid == uid);
            bool pending = g != null && g.invited.Contains(uid);
            if (member || pending)
            {
                button.AddToClassList("is-state");
                button.EnableInClassList("is-member", member);
                if (member)
                    button.Add(new RiftIcon { icon = "check" }.WithClass("group-invite-add-icon"));
                button.Add(new Label(member
                    ? RiftText.Get("menu.groupinvite.s93c2e7e24e")
                    : RiftText.Get("menu.groupinvite.s8af842e282")).WithClass("group-invite-state"));
                // State badges are always disabled and return early, so they never get a click
                // handler.
                button.SetEnabled(false);
                return button;
            }
            button.Add(new RiftIcon { icon = "plus" }.WithClass("group-invite-add-icon"));
            button.tooltip = RiftText.Get("friends.invite_group");
            // The plus button is enabled only if the friend is online, the group is not full, the
            // caller passed idle, the group service is online and no invite to this uid is already
            // pending.
            button.SetEnabled(f.status == "online" && !full && idle && account.GroupOnline && !groupWaiting.Contains("invite:" + uid));
            button.clicked += () => InviteFromPanel(uid);
            return button;
        }

        private void InviteFromPanel(string uid)
        {
            // The same "invite:" + uid key is checked in GroupInviteRowButton, so the row's button
            // greys out while the request is outstanding.
            string key = "invite:" + uid;
            // A second click during a pending invite is ignored.
            if (groupWaiting.Contains(key)) return;
            groupWaiting.Add(key);
            groupInviteError = "";
            // Refreshing before the call redraws the rows with the waiting key in place, which
            // disables the button at once.
            RefreshGroupInvites();
            account.InviteToGroup(uid, HomeGroupMode(), error =>
            {
                // The key is removed and the error is set or cleared before the refresh, so the
                // redrawn panel shows the final state.
                groupWaiting.Remove(key);
                groupInviteError = error == null ? "" : Err(error);
                RefreshGroupInvites();
            });
        }

        // The first invitation in the list that has not yet expired, else null.
        private GroupInviteEntry ShownInvite()
        {
            if (account == null || !account.Ready) return null;
            // Deadlines are compared against realtimeSinceStartup, so time scaling does not
            // stretch an invite.
            float now = Time.realtimeSinceStartup;
            IReadOnlyList<GroupInviteEntry> list = account.GroupInvites;
            // List order decides which invite shows: with two live invites, the earlier entry wins
            // even if the later one expires sooner.
            for (int i = 0; i < list.Count; i++)
                if (list[i].deadline > now) return list[i];
            return null;
        }

        private bool InviteLive(string group)
        {
            // Uses account without a null check; TickGroupInvite checks it before calling this.
            float now = Time.realtimeSinceStartup;
            IReadOnlyList<GroupInviteEntry> list = account.GroupInvites;
            for (int i = 0; i < list.Count; i++)
                if (list[i].invite.group == group && list[i].deadline > now) return true;
            return false;
        }

        // Per-frame tick of the whole group surface; a no-op before the Groups panel is
        // built and while no account exists.
        private void TickGroupInvite()
        {
            if (groupInvitePopupBox == null || account == null) return;
            // groupInviteConfirm holds the group whose confirmation dialog is open; it is cleared
            // if another dialog replaced the message panel.
            if (groupInviteConfirm != "")
            {
                if (dialog != "messagePanel") groupInviteConfirm = "";
                else if (!InviteLive(groupInviteConfirm))
                {
                    groupInviteConfirm = "";
                    CloseDialog();
                }
            }
            // A deferred accept waits for the solo search to stop, or for the 5-second limit set
            // in AcceptShownInvite; a null SoloSearching delegate counts as not searching.
            if (groupAcceptAfterCancel != "" && (SoloSearching == null || !SoloSearching()
                || Time.unscaledTime >= groupAcceptCancelUntil))
            {
                // The field is cleared before sending, so the accept fires only once even though
                // this runs every frame.
                string group = groupAcceptAfterCancel;
                groupAcceptAfterCancel = "";
                SendGroupAccept(group);
            }
            // The invites panel closes once the player is in a group or 3 seconds after it opened,
            // but only while the group lobby is not shown.
            if (groupInvitesOpen
                && (!groupLobbyShown && (account.InGroup || Time.unscaledTime - groupInvitesOpenedAt > 3f)))
                CloseGroupInvites();
            else if (groupInvitesOpen && groupInvitePanelBox.ClassListContains("is-hidden") == GroupInvitesShown)
                RefreshGroupInvites();

            GroupInviteEntry entry = ShownInvite();
            // The popup stays hidden while a match-found screen is open, a confirmation is pending
            // or a deferred accept is queued.
            bool show = entry != null && !MatchFoundOpen && groupInviteConfirm == "" && groupAcceptAfterCancel == "";
            // The class is written only when the visibility must change, which avoids a style
            // write each frame.
            if (groupInvitePopupBox.ClassListContains("is-hidden") == show)
                groupInvitePopupBox.EnableInClassList("is-hidden", !show);
            if (!show)
            {
                // groupPopupShown is reset only when no invite exists, so a popup hidden by a
                // dialog is not refilled when it reappears.
                if (entry == null) groupPopupShown = "";
                return;
            }
            // The card is refilled only when the invite's group or the locale changes since the
            // last fill.
            if (entry.invite.group != groupPopupShown || groupPopupLocale != RiftText.LocaleCode)
                FillGroupInvitePopup(entry);
            // Depletes over 60s from the full track (bin granularity: at most 1001 writes).
            int bin = Mathf.RoundToInt(Mathf.Clamp01((entry.deadline - Time.realtimeSinceStartup) / 60f) * 1000f);
            // groupInviteBar caches the last bin, so the width is written only when the bin
            // changes.
            if (bin != groupInviteBar)
            {
                groupInviteBar = bin;
                groupInviteFill.style.width = Length.Percent(bin / 10f);
            }
            // Both buttons grey while an acceptance is on the wire.
            bool enabled = !groupWaiting.Contains("inviteAccept");
            // Both buttons share one enabled state, so only the accept button's state is checked.
            if (groupInviteAcceptButton.enabledSelf != enabled)
            {
                groupInviteAcceptButton.SetEnabled(enabled);
                groupInviteDeclineButton.SetEnabled(enabled);
            }
        }

        // Fills the popup card for an entry.
        private void FillGroupInvitePopup(GroupInviteEntry entry)
        {
            GroupInvite inv = entry.invite;
            // Recording the group and locale here lets TickGroupInvite skip refills while they
            // stay the same.
            groupPopupShown = inv.group;
            groupPopupLocale = RiftText.LocaleCode;
            this.Find<ProfilePortrait>("invitePortrait").SetPortrait(inv.from.avatar, inv.from.frame);
            this.Find<Label>("inviteText").text = RiftText.Get("menu.groupinvite.s7582f2d135", inv.from.nickname, LocalizedGroupTitle(inv.mode, " · "));
            this.Find<Label>("inviteCount").text = RiftText.Get("menu.groupinvite.s024c7d9979", inv.members, inv.limit);
            // BringToFront keeps the popup above sibling elements added after it.
            groupInvitePopupBox.BringToFront();
        }

        private void AcceptShownInvite()
        {
            // The group comes from the popup's last fill, not from a fresh ShownInvite call.
            string group = groupPopupShown;
            // An empty group or an accept already in flight makes this a no-op.
            if (group == "" || groupWaiting.Contains("inviteAccept")) return;
            // Leaving a group of two or more, a running search or an open lobby is
            // confirmed first.
            bool inLobby = HasLobby;
            // Only a group with two or more members and a different id needs confirming; being
            // alone in a group, or accepting the same group, goes straight to the later checks.
            if (account.InGroup && account.Group.members.Length >= 2 && account.Group.id != group)
                ConfirmGroupAccept(group, RiftText.Get("menu.groupinvite.sc9025c3903"), () => SendGroupAccept(group));
            else if (SoloSearching != null && SoloSearching())
                ConfirmGroupAccept(group, RiftText.Get("menu.groupinvite.sf806593ab0"), () =>
                {
                    // The accept is not sent here; TickGroupInvite sends it once the search has
                    // stopped or 5 seconds have passed.
                    groupAcceptAfterCancel = group;
                    groupAcceptCancelUntil = Time.unscaledTime + 5f;
                    CancelSearch();
                });
            else if (inLobby)
            {
                // The lobby code is read now, so the confirmation text names the lobby open at the
                // time of the click.
                string lobby = lobbyCode;
                ConfirmGroupAccept(group, RiftText.Get("menu.groupinvite.sdd798fe69b", lobby), () =>
                {
                    // The room is left before the accept is sent; a null leaveRoom skips the leave
                    // but still sends.
                    leaveRoom?.Invoke();
                    SendGroupAccept(group);
                });
            }
            else SendGroupAccept(group);
        }

        private void ConfirmGroupAccept(string group, string text, Action accept)
        {
            // The confirm callback clears groupInviteConfirm before closing the dialog, so the
            // tick does not treat the dialog as abandoned.
            ShowMessage(RiftText.Get("menu.groupinvite.s34f338fdc1"), "", text,
                () => { groupInviteConfirm = ""; CloseDialog(); accept(); },
                RiftText.Get("friends.accept"), true);
            // Setting this hides the popup and makes TickGroupInvite watch the invite's expiry
            // while the dialog is open.
            groupInviteConfirm = group;
        }

        private void SendGroupAccept(string group)
        {
            // The "inviteAccept" key greys both popup buttons and blocks re-entry into
            // AcceptShownInvite until the callback removes it.
            groupWaiting.Add("inviteAccept");
            account.GroupAccept(group, error =>
            {
                groupWaiting.Remove("inviteAccept");
                if (error != null) { ShowError(error); return; }
                // On success the home page is shown only if no dialog is open and it is not
                // already showing.
                if (dialog == "" && !HomePageShown) ShowHomePage();
            });
        }

        // --- Guardian of Relics: the player's permanent progress ladder ------------

        // The ladder reward line, with a nonbreaking space before a trailing roman numeral.
        internal static string GuardianRewardName(GuardianRewardInfo r)
        {
            // Frames get their own line built from the cosmetic name; every other type goes
            // through PassRewardName. Coins come from r.coins when positive, otherwise from the
            // amount for the "coins" type, else 0.
            string name = Regex.Replace(r.type == "frame" ? RiftText.Get("menu.guardian.reward_frame", CosmeticName("frame", r.id)) :
                PassRewardName(r.type, r.id, r.amount, r.coins > 0 ? r.coins : r.type == "coins" ? r.amount : 0L, r.arena),
                @" (?=(?:I{1,3}|IV|V|VI{1,3}|IX|X)(?:[»”'\u0022]|$))", "\u00A0");   // locale tail, nonbreaking
            return name;
        }

        // Unlock-picture resolution, with frame/title fallbacks to the guardian shield.
        internal static Texture2D GuardianRewardTexture(GuardianRewardInfo r)
        {
            // Frames load by their own id; titles always use the fixed frame_guardian_3 texture;
            // other types use the pass art lookup.
            Texture2D tex = r.type == "frame" ? Resources.Load<Texture2D>("UI/Profile/" + r.id) :
                r.type == "title" ? Resources.Load<Texture2D>("UI/Profile/frame_guardian_3") :
                PassTexture(PassArt(r.type, r.id));
            // Only frames and titles fall back to the shield texture, so other types can return
            // null when their art is missing.
            return tex != null ? tex : r.type == "frame" || r.type == "title" ? GuardianText.Shield : null;
        }

        private static Label GLabel(string cls, string text = "")
        {
            // Picking is ignored so these decorative labels never swallow pointer events meant for
            // the controls under them.
            Label l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList(cls);
            return l;
        }

        private static VisualElement GBox(string cls)
        {
            VisualElement v = new VisualElement { pickingMode = PickingMode.Ignore };
            v.AddToClassList(cls);
            return v;
        }

        private static VisualElement GShield(string cls, int level, out Label number)
        {
            VisualElement shield = GBox(cls);
            shield.AddToClassList("guardian-shield-art");
            shield.style.backgroundImage = new StyleBackground(GuardianText.Shield);
            // Level 0 or below shows an empty number. The label is handed back through number so
            // callers can update it later.
            number = GLabel("guardian-shield-number", level > 0 ? level.ToString() : "");
            shield.Add(number);
            return shield;
        }

        private static Image GRelicIcon(string id, string cls)
        {
            // ScaleToFit keeps the relic art's aspect ratio inside the element's box.
            Image image = new Image { image = GuardianText.RelicTexture(id), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            image.AddToClassList(cls);
            return image;
        }

        private void BindGuardian()
        {
            // Every cached reference is reset first, so a rebind never updates elements from an
            // earlier visual tree.
            guardianLocks.Clear();
            guardianShield = null;
            guardianShieldNumber = guardianProfileLine = null;
            guardianProfileShield = null;
            guardianHeaderBar = guardianHeaderFill = null;
            guardianPath = null;
            guardianPicker = null;
            guardianPathBuiltFor = guardianPickerBuiltFor = null;
            StyleSheet sheet = Resources.Load<StyleSheet>(GuardianSheet);
            // The sheet is added only if it loaded and is not already attached, so repeated binds
            // do not stack it.
            if (sheet != null && !root.styleSheets.Contains(sheet))
                root.styleSheets.Add(sheet);
            // Unsubscribing before subscribing keeps exactly one handler, however many times this
            // runs.
            RiftText.Changed -= GuardianLocaleChanged;
            RiftText.Changed += GuardianLocaleChanged;

            Button profile = this.Find<Button>("profileButton");
            if (profile != null)
            {
                // The guardian emblem and its progress bar on the profile button.
                guardianShield = new Button(() => OnlineFeature(RiftText.Get("menu.guardian.title"), ShowGuardianPath)) { name = "guardianShield", tooltip = RiftText.Get("menu.guardian.term") };
                guardianShield.AddToClassList("guardian-header-shield");
                guardianShield.AddToClassList("guardian-shield-art");
                guardianShield.AddToClassList("is-hidden");
                guardianShield.style.backgroundImage = new StyleBackground(GuardianText.Shield);
                guardianShieldNumber = GLabel("guardian-shield-number");
                guardianShield.Add(guardianShieldNumber);
                profile.Add(guardianShield);
                VisualElement copy = profile.Q(null, "profile-copy");
                Label playerName = profile.Q<Label>("profileName");
                if (copy != null)
                {
                    guardianHeaderBar = GBox("guardian-header-bar");
                    guardianHeaderBar.AddToClassList("is-hidden");
                    guardianHeaderFill = GBox("guardian-header-fill");
                    guardianHeaderBar.Add(guardianHeaderFill);
                    // The bar goes right after the player name when the name is a direct child of
                    // the copy block; otherwise it is appended at the end.
                    copy.Insert(playerName != null && playerName.parent == copy ? copy.IndexOf(playerName) + 1 : copy.childCount, guardianHeaderBar);
                }
            }

            // One card lock per gated card; cards missing from the screen are skipped.
            foreach ((string card, string gate, bool compact) in GuardianLockTargets)
            {
                // Gated cards missing from the current layout get no lock and no entry in
                // guardianLocks.
                VisualElement slot = root.Q(card);
                if (slot == null) continue;
                // The lock button reads the gate level at click time, so the notice reflects the
                // account's current gate data.
                Button box = new Button(() => ShowNotice(RiftText.Get("menu.guardian.locked_level", account.GuardianGateLevel(gate)))) { name = card + "GuardianLock" };
                box.AddToClassList("guardian-lock");
                if (compact) box.AddToClassList("guardian-lock--compact");
                box.AddToClassList("is-hidden");
                VisualElement plate = GBox("guardian-lock-plate");
                RiftIcon lockIcon = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                lockIcon.AddToClassList("guardian-lock-icon");
                plate.Add(lockIcon);
                Label caption = GLabel("guardian-lock-caption");
                plate.Add(caption);
                // A card with a mapped header row gets the lock as a line below that
                // header; otherwise the plate covers the card.
                if (!compact && GuardianCardParts.TryGetValue(card, out var parts) && slot.Q(parts.dim) is VisualElement top && top.parent != null)
                {
                    box.AddToClassList("guardian-lock--card");
                    top.AddToClassList("guardian-lock-dim");
                    // The optional second header and the listed hide targets are skipped silently
                    // when absent.
                    if (parts.dim2 != null) slot.Q(parts.dim2)?.AddToClassList("guardian-lock-dim");
                    foreach (string hide in parts.hide) slot.Q(hide)?.AddToClassList("guardian-lock-hide");
                    foreach (string hide in parts.hideAll)
                        slot.Query<VisualElement>(null, hide).ForEach(e => e.AddToClassList("guardian-lock-hide"));
                    // The plate's class is swapped so the same element styles as a line under the
                    // header rather than a covering plate.
                    plate.RemoveFromClassList("guardian-lock-plate");
                    plate.AddToClassList("guardian-lock-line");
                    // The plate is inserted directly after the header, while the empty box is
                    // still added to the slot below.
                    top.parent.Insert(top.parent.IndexOf(top) + 1, plate);
                }
                else box.Add(plate);
                slot.Add(box);
                Label fresh = GLabel("guardian-new", RiftText.Get("menu.guardian.new"));
                fresh.AddToClassList("is-hidden");
                slot.Add(fresh);
                // TrickleDown runs this before the card's own children handle the press, so the
                // new badge is marked seen on any press inside the card.
                slot.RegisterCallback<PointerDownEvent>(_ => { if (account != null && account.GateIsNew(gate)) account.NoteGateSeen(gate); }, TrickleDown.TrickleDown);
                // Each tuple keeps the slot, gate, lock, caption and new badge, which
                // RefreshGuardian updates on every pass.
                guardianLocks.Add((slot, gate, box, caption, fresh));
            }
            // Recording the build locale lets GuardianLocaleChanged skip events that do not change
            // the language.
            guardianLocaleBuilt = RiftText.LocaleCode;
        }

        // Restamps the lock badges and rebuilds the open guardian surfaces after a
        // language change.
        private void GuardianLocaleChanged()
        {
            // The this == null check uses Unity's destroyed-object comparison, so a stale event on
            // a destroyed controller is ignored.
            if (this == null || root == null || account == null) return;
            if (guardianLocaleBuilt == RiftText.LocaleCode) return;
            guardianLocaleBuilt = RiftText.LocaleCode;
            foreach (var lockParts in guardianLocks)
                lockParts.fresh.text = RiftText.Get("menu.guardian.new");
            // Clearing the built-for markers makes RefreshGuardian's ladder comparison rebuild any
            // open path or picker in the new language.
            guardianPathBuiltFor = guardianPickerBuiltFor = null;
            RefreshGuardian();
        }

        private void RefreshGuardian()
        {
            if (root == null || account == null) return;
            GuardianBootstrapInfo g = account.Guardian;
            bool has = g != null;
            if (guardianShield != null)
            {
                // Without guardian data the header shield and bar are hidden and their number and
                // width are left unchanged.
                guardianShield.EnableInClassList("is-hidden", !has);
                if (has) guardianShieldNumber.text = g.level.ToString();
                guardianHeaderBar?.EnableInClassList("is-hidden", !has);
                // Example: 250 of 1000 XP gives a 25% fill; when xpToNext is 0 the bar is drawn
                // full.
                if (has && guardianHeaderFill != null) guardianHeaderFill.style.width = Length.Percent(g.xpToNext > 0 ? Mathf.Clamp01(g.xpInLevel / (float)g.xpToNext) * 100f : 100f);
            }
            foreach (var parts in guardianLocks)
            {
                // A gate counts as locked only when guardian data exists, so every lock is hidden
                // before that data arrives.
                bool locked = has && account.GuardianGateClosed(parts.gate);
                // NoteGateLocked is called on every refresh while the gate stays closed.
                if (locked) account.NoteGateLocked(parts.gate);
                parts.box.EnableInClassList("is-hidden", !locked);
                parts.slot.EnableInClassList("guardian-locked", locked);
                // The lock line on phone uses the short caption.
                bool compact = PhoneLayout.Active && parts.caption.parent != null && parts.caption.parent.ClassListContains("guardian-lock-line");
                parts.caption.text = locked ? RiftText.Get(compact ? "menu.guardian.locked_level_short" : "menu.guardian.locked_level", account.GuardianGateLevel(parts.gate)) : "";
                parts.box.tooltip = locked ? RiftText.Get("menu.guardian.locked_level", account.GuardianGateLevel(parts.gate)) : "";
                // The new badge shows only when guardian data exists and the account reports the
                // gate as new.
                parts.fresh.EnableInClassList("is-hidden", !has || !account.GateIsNew(parts.gate));
            }
            RefreshGroupRelics();
            RefreshGuardianProfile();
            if (guardianPath != null && guardianPathBuiltFor != account.GuardianLadder) BuildGuardianPathContent();
            if (guardianPicker != null && guardianPickerBuiltFor != account.GuardianLadder) BuildRelicPickerContent();
            // Losing guardian data closes both overlays after the refreshes above.
            if (!has) { CloseGuardianPath(); CloseRelicPicker(); }
        }

        // The guardian block on the profile card: the viewed friend's level, or your
        // own level with its progress rows.
        private void RefreshGuardianProfile()
        {
            if (root == null || account == null) return;
            Label header = this.Find<Label>("playerDisplayName");
            Label level = this.Find<Label>("playerTitle");
            // Off the phone profile card the block goes after the header's parent; on it, after
            // the level label when that is the header's sibling, else after the header.
            VisualElement reference = header?.parent?.ClassListContains("phone-profile-card") != true ? header?.parent :
                level != null && level.parent == header.parent ? level : header;
            if (reference == null || reference.parent == null) return;
            // The block is built lazily and rebuilt if it was detached from the tree.
            if (guardianProfileShield == null || guardianProfileShield.parent == null)
            {
                guardianProfileShield = new VisualElement { name = "guardianProfileBlock", pickingMode = PickingMode.Ignore };
                guardianProfileShield.AddToClassList("guardian-profile-block");
                guardianProfileShield.Add(GShield("guardian-profile-shield", 0, out _));
                VisualElement copy = GBox("guardian-profile-copy");
                guardianProfileLine = GLabel("guardian-profile-title");
                copy.Add(guardianProfileLine);
                VisualElement bar = GBox("guardian-profile-bar");
                bar.Add(GBox("guardian-profile-fill"));
                copy.Add(bar);
                copy.Add(GLabel("guardian-profile-xp"));
                copy.Add(GLabel("guardian-profile-total"));
                guardianProfileShield.Add(copy);
                reference.parent.Insert(reference.parent.IndexOf(reference) + 1, guardianProfileShield);
            }
            bool friend = ProfileReadonly;
            // A friend's level comes from the viewed profile, defaulting to 0; your own comes from
            // the account.
            int lvl = friend ? (viewedProfile?.guardianLevel ?? 0) : account.GuardianLevel;
            // Level 0 hides the block; your own block also needs GuardianAvailable.
            bool show = lvl > 0 && (friend || account.GuardianAvailable);
            guardianProfileShield.EnableInClassList("is-hidden", !show);
            guardianProfileShield.EnableInClassList("guardian-profile-block--friend", friend);
            if (!show) return;
            if (guardianProfileShield.Q<Label>(null, "guardian-shield-number") is Label number) number.text = lvl.ToString();
            guardianProfileLine.text = RiftText.Get("menu.guardian.friend_level", lvl);
            GuardianBootstrapInfo g = account.Guardian;
            // Progress rows are filled only for your own profile, so a friend view keeps whatever
            // text they last held.
            if (!friend && g != null)
            {
                // Stars are appended only at a positive max level that has been reached.
                bool capped = g.maxLevel > 0 && g.level >= g.maxLevel;
                guardianProfileShield.Q(null, "guardian-profile-fill").style.width =
                    Length.Percent(g.xpToNext > 0 ? Mathf.Clamp01(g.xpInLevel / (float)g.xpToNext) * 100f : 100f);
                guardianProfileShield.Q<Label>(null, "guardian-profile-xp").text =
                    RiftText.Get("menu.guardian.xp_progress", g.xpInLevel, g.xpToNext) + (capped ? " · ★ " + g.stars : "");
                guardianProfileShield.Q<Label>(null, "guardian-profile-total").text =
                    RiftText.Get("menu.guardian.total_xp", g.xp);
            }
        }

        // Opens the pass when requested and marks the guardian notice as seen once.
        private void TickGuardian()
        {
            // Nothing runs until the controller is active and the account is ready.
            if (account == null || root == null || !isActiveAndEnabled || !account.Ready) return;
            // One-shot: open the pass once no dialog or chest is showing.
            if (guardianPassAfterResult && dialog == "" && !chestOpening)
            {
                guardianPassAfterResult = false;
                account.NoteGateSeen("battlePass");
                OnlineFeature(RiftText.Get("pass.title"), OpenPass);
                // Returning here leaves the notice check for a later tick.
                return;
            }
            GuardianBootstrapInfo g = account.Guardian;
            // guardianNoticeShown limits the seen call to once per controller, even if the notice
            // flag stays set.
            if (g != null && g.notice && !guardianNoticeShown)
            {
                guardianNoticeShown = true;
                account.MarkGuardianNoticeSeen(null);
            }
        }

        // Opens the pass on a later tick, once.
        public void OpenPassAfterResult()
        {
            // TickGuardian reads and clears this flag.
            guardianPassAfterResult = true;
        }

        // Closes the topmost guardian overlay; false if none is open.
        private bool GuardianBack()
        {
            // The picker is checked before the path, so when both are open the picker closes
            // first.
            if (guardianPicker != null) { CloseRelicPicker(); return true; }
            if (guardianPath != null) { CloseGuardianPath(); return true; }
            return false;
        }
    }
}
