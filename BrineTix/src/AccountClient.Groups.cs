/*
 * Routes notification-channel messages by their "type" field to the friends, presence, chat and
 * group handlers, and keeps the client's group state, invites and group chat in step with the
 * server. Group commands go out through GroupSend or GroupReport with a fresh Guid id, and
 * HandleGroupReply matches the server's ack or error back to that id. Group chat entries with an
 * empty state are confirmed server lines, while "queued", "sending" and "failed" entries are local
 * sends that TickGroupSend pushes out one at a time. TickGroup, run repeatedly, expires invites
 * and fails callbacks after 10 seconds without a reply. The rest handles guest sign-in, the guest
 * secret and the stored nickname.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Parses the raw text once for the type switch. Group messages are handed the original
        /// text so they can be parsed again into their own message classes.
        /// </summary>
        void HandleNotify(string text)
        {
            var m = Parse<NotifyMessage>(text);
            if (m == null) return;
            switch (m.type)
            {
                case "ready":
                    notifyReady = true;
                    notifyReadyAt = Time.unscaledTime;
                    // The first ping is scheduled two seconds after ready.
                    notifyPingAt = notifyReadyAt + 2;
                    SendActivity();
                    friendsWanted = true;
                    ChatAfterReady();
                    GroupAfterReady();
                    break;
                case "pong":
                    notifyPongEndpoint = Endpoint;
                    break;
                case "friends":
                    // A server hint that friends changed only asks for a reload when
                    // friendsCommands is zero and more than a second has passed since
                    // friendsCommandAt.
                    if (friendsCommands == 0 && Time.unscaledTime - friendsCommandAt > 1.0f) friendsWanted = true;
                    break;
                case "presence":
                    // Снимок друзей грузится на сервере, а новость о входе или выходе друга
                    // приходит по уведомлениям сразу после ready. Если её применить, когда
                    // friends ещё пуст, список после загрузки будет считаться неверным.
                    if (FriendsLoading && !string.IsNullOrEmpty(m.uid)) presenceWhileLoading[m.uid] = m.status;
                    // The status is also applied to the current list when the friend is already in
                    // it, and FriendsChanged fires only if the status really differs.
                    var p = Friends == null ? null : Array.Find(Friends.friends, f => f.uid == m.uid);
                    if (p != null && p.status != m.status)
                    {
                        p.status = m.status;
                        FriendsChanged?.Invoke();
                    }
                    break;
                case "chat.ack":
                case "chat.error":
                case "chat.message":
                case "chat.read":
                case "chat.dialog":
                    HandleChat(m);
                    break;
                case "group.chat":
                case "group.invite":
                case "group.ack":
                case "group.state":
                case "group.error":
                case "group.invite.closed":
                case "group.history":
                    HandleGroup(m.type, text);
                    break;
            }
        }

        /// <summary>
        /// A friends reload is requested after bootstrap when the snapshot's friendRequests count
        /// differs from the loaded incoming list, no friends command is in flight, and the last one
        /// is over two seconds old.
        /// </summary>
        void FriendsAfterBootstrap()
        {
            ChatAfterBootstrap();
            GroupAfterTokenChange();
            if (Friends != null && Snapshot != null
                && Snapshot.friendRequests != Friends.incoming.Length
                && friendsCommands == 0
                && Time.unscaledTime - friendsCommandAt > 2)
                friendsWanted = true;
        }

        void OnDestroy()
        {
            // Setting chatDestroyed before closing the channel makes GroupChangedNow stay silent
            // for anything the close triggers.
            chatDestroyed = true;
            CloseNotify();
        }

        // ----- группы

        // Разрешение подтверждается сервером в снапшоте; клиент не меняет его локально.
        public bool CanGroups => CanFriends && Snapshot.capabilities.groups;
        /// <summary>
        /// Group commands and chat need both the server capability and a ready notification
        /// channel.
        /// </summary>
        public bool GroupOnline => CanGroups && NotifyReady;

        public GroupInfo Group { get; private set; }
        public bool InGroup => Group != null;
        public string MyUid => Snapshot?.profile?.uid ?? "";
        public bool IsGroupLeader => Group != null && Group.leader == MyUid;
        public GroupMember GroupMe => Group == null ? null : Array.Find(Group.members, m => m.uid == MyUid);
        public bool GroupBanners { get; private set; }
        public IReadOnlyList<GroupInviteEntry> GroupInvites => groupInvites;
        public IReadOnlyList<GroupChatEntry> GroupChat => groupChat;
        public string GroupSearchElsewhere
        {
            get => groupElsewhere;
            set
            {
                value ??= "";
                if (groupElsewhere == value) return;
                groupElsewhere = value;
                GroupChangedNow();
            }
        }
        // Не сохраняется.
        public bool InvitesMuted { get; set; }
        public int GroupResets { get; private set; }
        public event Action GroupChanged;
        public event Action<string> GroupNotice;
        public event Action<string> GroupKicked;

        /// <summary>
        /// Remaining penalty seconds, counted from when the last group state arrived. For example,
        /// penalty 30 with 12.7 seconds elapsed gives 30 - 12 = 18. Once the time runs out the
        /// result stays at 0.
        /// </summary>
        public int GroupPenaltyLeft(GroupMember m)
            => m == null ? 0 : Mathf.Max(0, m.penalty - (int)(Time.realtimeSinceStartup - groupStateAt));

        /// <summary>
        /// Records a decline that the UI has already shown, so that GroupEventText can suppress the
        /// matching "declined" event for the next 5 seconds.
        /// </summary>
        public void NoteDeclinedShown(string nickname)
        {
            declinedShownNickname = nickname ?? "";
            declinedShownAt = Time.realtimeSinceStartup;
        }

        void GroupChangedNow() { if (!chatDestroyed) GroupChanged?.Invoke(); }

        /// <summary>
        /// Offline, the callback gets the error at once and null is returned. Otherwise the pending
        /// entry is stored before sending, so a fast reply always finds it. When done is null
        /// nothing is stored, and HandleGroupReply ignores the reply.
        /// </summary>
        string GroupSend(GroupCommandMessage m, Action<string> done)
        {
            if (!GroupOnline) { done?.Invoke("Нет связи с сервером"); return null; }
            m.id = Guid.NewGuid().ToString();
            if (done != null) groupPending[m.id] = new GroupPending { done = done, sentAt = Time.unscaledTime, type = m.type, group = m.group };
            notify.Send(JsonUtility.ToJson(m));
            return m.id;
        }

        /// <summary>
        /// Builds a command with empty-string defaults and a new GroupMode when none is given, so
        /// mode is never null in the outgoing message.
        /// </summary>
        void GroupSimple(string type, Action<string> done, string uid = "", string group = "",
            bool value = false, GroupMode mode = null, string to = "")
            => GroupSend(new GroupCommandMessage
            {
                type = type, uid = uid, group = group, value = value, mode = mode ?? new GroupMode(), to = to
            }, done);

        public void GroupCreate(GroupMode mode, Action<string> done = null) => GroupSimple("group.create", done, mode: mode);
        public void InviteToGroup(string uid, GroupMode mode, Action<string> done = null)
            => GroupSimple("group.invite", done, mode: mode, to: uid);
        public void GroupAccept(string group, Action<string> done = null) => GroupSimple("group.accept", done, group: group);
        /// <summary>
        /// The invite is dropped locally right away, and the decline goes out without a callback,
        /// so its reply is ignored. The changed event fires whether or not an invite was removed.
        /// </summary>
        public void GroupDecline(string group)
        {
            RemoveInvite(group);
            GroupSimple("group.decline", null, group: group);
            GroupChangedNow();
        }
        public void GroupLeave(Action<string> done = null) => GroupSimple("group.leave", done);
        public void GroupReady(bool value, Action<string> done = null) => GroupSimple("group.ready", done, value: value);
        public void GroupKick(string uid, Action<string> done = null) => GroupSimple("group.kick", done, uid: uid);
        public void GroupPromote(string uid, Action<string> done = null) => GroupSimple("group.promote", done, uid: uid);
        public void GroupDisband(Action<string> done = null) => GroupSimple("group.disband", done);
        public void GroupSetMode(GroupMode mode, Action<string> done = null) => GroupSimple("group.mode", done, mode: mode);
        public void GroupStart(Action<string> done = null) => GroupSimple("group.start", done);
        public void GroupCancel(Action<string> done = null) => GroupSimple("group.cancel", done);
        /// <summary>
        /// The code is trimmed, and a null code becomes an empty string. This path skips
        /// GroupSimple, so the other command fields stay at the message defaults.
        /// </summary>
        public void GroupJoinCode(string code, Action<string> done = null)
            => GroupSend(new GroupCommandMessage { type = "group.joinCode", code = (code ?? "").Trim() }, done);
        /// <summary>
        /// Reports use their own groupReports table, keyed by the correlation id, and the result
        /// arrives as a GroupReportResult instead of an error string.
        /// </summary>
        public void GroupReport(long message, string reason, Action<GroupReportResult> done)
        {
            if (!GroupOnline) { done?.Invoke(new GroupReportResult { error = "Нет связи с сервером" }); return; }
            var correlation = Guid.NewGuid().ToString();
            groupReports[correlation] = new GroupReportPending { done = done, sentAt = Time.unscaledTime };
            notify.Send(JsonUtility.ToJson(new GroupCommandMessage
                { type = "group.report", id = correlation, message = message, reason = reason ?? "" }));
        }

        /// <summary>
        /// Removes every invite for the group and fires the changed event only if something was
        /// actually removed.
        /// </summary>
        void RemoveInvite(string group)
        {
            if (groupInvites.RemoveAll(i => i.invite.group == group) > 0) GroupChangedNow();
        }

        /// <summary>
        /// Maps a server error code to user text. Some codes depend on context: "unavailable" reads
        /// differently for accept and join-by-code, "mode_limit" on a private match start with
        /// fewer than two members asks for two players, and "penalty" names the member whose uid
        /// matches when that member is in the group. Chat-limit codes go through ChatErrorText, and
        /// any unknown code falls back to a generic server message.
        /// </summary>
        public static string GroupErrorText(string code, string command, GroupInfo group, string uid, int penalty, string until)
        {
            switch (code)
            {
                case "not_in_group": return "Вы не в группе";
                case "not_leader": return "Это может только лидер";
                case "leader": return "Сначала передайте лидерство или распустите группу";
                case "not_member": return "Игрок уже не в группе";
                case "unavailable": return command == "group.accept" || command == "group.joinCode" ? "Не удалось присоединиться к группе" : "Игрок недоступен";
                case "full": return "Группа заполнена";
                case "expired": return "Приглашение больше не действует";
                case "searching": return "Группа ищет матч";
                case "mode_limit":
                    return command == "group.start" && group != null && group.mode.kind == "private" && group.members.Length < 2
                        ? "Для частного матча нужны минимум двое" : "В группе слишком много игроков для этого режима";
                case "arena": return "Эта арена у лидера ещё не открыта";
                case "ranked_off": return "Сервер пока не открыл рейтинговые бои.";
                case "not_ready": return "Не все готовы";
                case "penalty":
                    var unready = group == null ? null : Array.Find(group.members, m => m.uid == uid);
                    return unready == null
                        ? Localization.RiftText.Get("error.account_extra.group_member_penalty", new object[] { MatchAccept.Clock(penalty) })
                        : "У игрока " + unready.nickname + " штраф " + MatchAccept.Clock(penalty);
                case "in_battle": return "Сначала завершите бой";
                case "casual_later": return "Обычный подбор появится позже";
                case "bad_code": return "Неверный код";
                case "busy": return "Группа уже ищет бой";
                case "in_group": return "Вы в группе: покиньте её, чтобы войти по коду";
                case "too_many": return "Слишком много попыток. Подождите минуту";
                case "rate":
                case "muted":
                case "empty":
                case "emote":
                case "too_long":
                    return ChatErrorText(code, until);
                case "gone": return "Сообщение не найдено";
                case "own": return "Нельзя пожаловаться на своё сообщение";
                case "reason": return "Выберите причину жалобы";
                default: return "Сервер недоступен, попробуйте позже";
            }
        }

        /// <summary>
        /// Builds the notice for a group event, or null when nothing should be shown. echo means
        /// the event is about the local player, so most kinds are silent for echo and "leader" gets
        /// its own wording. A "declined" event for nickname N is hidden while N matches
        /// declinedShownNickname and at most 5 seconds have passed since NoteDeclinedShown. At 3
        /// seconds it returns null, and at 6 seconds it returns the text.
        /// </summary>
        public string GroupEventText(GroupEvent e, string reason)
        {
            if (e == null || string.IsNullOrEmpty(e.kind)) return null;
            var echo = e.uid == MyUid && !string.IsNullOrEmpty(e.uid);
            var who = e.nickname;
            switch (e.kind)
            {
                case "joined": return echo ? null : who + " присоединился к группе";
                case "left": return echo ? null : who + " покинул группу";
                case "kicked": return echo ? null : who + " исключён из группы";
                case "timeout": return echo ? null : who + " вышел из группы: нет связи";
                case "leader": return echo ? "Вы теперь лидер группы" : who + " теперь лидер группы";
                case "mode": return echo ? null : "Лидер сменил режим: " + e.text;
                case "cancelled": return echo ? null : who + " отменил поиск";
                case "lost": return echo ? null : "Поиск остановлен: " + who + " потерял связь";
                case "declined": {
                    if (echo && who == declinedShownNickname && Time.realtimeSinceStartup - declinedShownAt <= 5)
                        return null;
                    if (echo) return "Вы не приняли матч. " + MatchAccept.Unavailable(GroupPenaltyLeft(GroupMe));
                    if (who == declinedShownNickname && Time.realtimeSinceStartup - declinedShownAt <= 5)
                        return null;
                    return who + " не принял матч";
                }
                case "failed": return string.IsNullOrEmpty(e.text) ? null : e.text;
                default: return null;
            }
        }

        void HandleGroup(string type, string text)
        {
            switch (type)
            {
                // GroupBanners depends on whether the raw JSON contains a "banner" key at all, not
                // on any parsed field.
                case "group.state":
                    var state = Parse<GroupStateMessage>(text);
                    if (state != null)
                    {
                        GroupBanners = text.Contains("\"banner\":");
                        ApplyGroupState(state);
                    }
                    break;
                // An invite without a group id is ignored. A new invite for the same group
                // replaces the old one, and its deadline is expiresIn seconds ahead on the
                // realtimeSinceStartup clock, which TickGroup checks.
                case "group.invite":
                {
                    var invite = Parse<GroupInviteMessage>(text);
                    if (invite?.invite == null || string.IsNullOrEmpty(invite.invite.group)) break;
                    groupInvites.RemoveAll(i => i.invite.group == invite.invite.group);
                    groupInvites.Add(new GroupInviteEntry
                    { invite = invite.invite, deadline = Time.realtimeSinceStartup + invite.invite.expiresIn });
                    if (!InvitesMuted) GameAudio.Play("ui_notify");
                    GroupChangedNow();
                    break;
                }
                case "group.invite.closed":
                {
                    var closed = Parse<GroupClosedMessage>(text);
                    if (closed != null) RemoveInvite(closed.group);
                    break;
                }
                // A line is dropped if it has no positive id, if there is no group, or if a
                // confirmed line with that id already exists, for example one added from the
                // sender's own ack.
                case "group.chat":
                {
                    var line = Parse<GroupLineMessage>(text);
                    if (line?.message == null || line.message.id <= 0 || Group == null
                        || groupChat.Any(c => c.state == "" && c.line.id == line.message.id)) break;
                    InsertConfirmed(line.message);
                    TrimGroupChat();
                    GroupChangedNow();
                    break;
                }
                // History replaces every confirmed line. Local entries that are not yet confirmed
                // are kept aside and appended after the trimmed history, so they stay at the end.
                // Lines with id 0 or below are skipped.
                case "group.history":
                {
                    var history = Parse<GroupHistoryMessage>(text);
                    if (history?.messages == null) break;
                    var pending = groupChat.Where(c => c.state != "").ToList();
                    groupChat.Clear();
                    foreach (var m in history.messages) if (m.id > 0) groupChat.Add(new GroupChatEntry { line = m, mine = m.from == MyUid });
                    TrimGroupChat();
                    groupChat.AddRange(pending);
                    GroupChangedNow();
                    break;
                }
                case "group.error":
                case "group.ack":
                    var reply = Parse<GroupReplyMessage>(text);
                    if (reply != null) HandleGroupReply(type == "group.ack", reply);
                    break;
            }
        }

        /// <summary>
        /// Puts a confirmed line just before the first local entry, meaning the first one with a
        /// non-empty state, or at the end when there is none. This keeps confirmed lines ahead of
        /// local ones.
        /// </summary>
        void InsertConfirmed(GroupLine line)
        {
            var firstConfirmed = groupChat.FindIndex(c => c.state != "");
            if (firstConfirmed < 0) firstConfirmed = groupChat.Count;
            groupChat.Insert(firstConfirmed, new GroupChatEntry { line = line, mine = line.from == MyUid });
        }

        /// <summary>
        /// Only confirmed lines count toward the 50 limit, and the oldest are removed first. With
        /// 52 confirmed lines and 3 local ones, the first two confirmed lines go and the local ones
        /// stay.
        /// </summary>
        void TrimGroupChat()
        {
            while (groupChat.Count(c => c.state == "") > 50)
            {
                var old = groupChat.FindIndex(c => c.state == "");
                groupChat.RemoveAt(old);
            }
        }

        /// <summary>
        /// State that arrives while a group held for another uid is still set first wipes all group
        /// data, so nothing from the previous account leaks into the new one.
        /// </summary>
        void ApplyGroupState(GroupStateMessage m)
        {
            var before = Group;
            var me = MyUid;
            if (before != null && groupOwner != "" && me != "" && me != groupOwner)
            { ResetGroup(); before = null; }
            // A state counts as membership only when inGroup is set and the group has a non-empty
            // id. Anything else is treated as leaving.
            if (m.inGroup && m.group != null && !string.IsNullOrEmpty(m.group.id))
            {
                var g = m.group;
                // Null arrays and mode are replaced with empty values, so the rest of the code can
                // use them without null checks.
                if (g.members == null) g.members = new GroupMember[0];
                if (g.invited == null) g.invited = new string[0];
                if (g.mode == null) g.mode = new GroupMode();
                // Moving to a different group id drops the old group's chat and the elsewhere
                // search id.
                if (before != null && before.id != g.id) { groupChat.Clear(); groupElsewhere = ""; }
                Group = g;
                // groupStateAt is the reference time for GroupPenaltyLeft.
                groupStateAt = Time.realtimeSinceStartup;
                groupOwner = MyUid;
                // The elsewhere search id is cleared once the group goes idle or starts a
                // different search.
                if (groupElsewhere != "" && (g.phase == "idle" || g.searchId != groupElsewhere)) groupElsewhere = "";
                // The notice text is computed before the changed event, and the notice is raised
                // after it, so listeners see the new group state before the notice.
                var text = GroupEventText(m.@event, m.reason);
                GroupChangedNow();
                if (text != null) GroupNotice?.Invoke(text);
            }
            else
            {
                // Leadership is read from the previous group before it is cleared, so that a
                // leader who disbands gets no "leader disbanded" notice.
                var wasLeader = before != null && before.leader == MyUid;
                Group = null;
                groupChat.Clear();
                groupElsewhere = "";
                GroupChangedNow();
                switch (m.reason)
                {
                    case "kicked":
                        GroupKicked?.Invoke("Вас исключили из группы");
                        break;
                    case "disbanded":
                        if (!wasLeader) GroupNotice?.Invoke("Лидер распустил группу");
                        break;
                    default:
                        // Without a known reason, a notice is shown only if a group was actually
                        // held before.
                        if (before != null) GroupNotice?.Invoke("Вы больше не в группе.");
                        break;
                }
            }
        }

        /// <summary>
        /// The reply id is looked up in three places in order: pending reports, local chat entries
        /// with a non-empty state, and command callbacks. The first match handles the reply, and an
        /// id found in none of them is ignored.
        /// </summary>
        void HandleGroupReply(bool ack, GroupReplyMessage m)
        {
            if (groupReports.TryGetValue(m.id, out var rep))
            {
                groupReports.Remove(m.id);
                rep.done(ack ? new GroupReportResult { uid = m.uid, nickname = m.nickname, repeat = m.repeat }
                             : new GroupReportResult { error = GroupErrorText(m.error, "group.report", Group, m.uid, m.penalty, m.until) });
                return;
            }
            var now = Time.unscaledTime;
            var chatIdx = groupChat.FindIndex(c => c.id == m.id && c.state != "");
            if (chatIdx >= 0)
            {
                // Any chat reply adds a one-second pause before TickGroupSend sends the next
                // queued line.
                groupNextSendAt = now + 1f;
                if (ack)
                {
                    // On ack the local entry is replaced by the server's copy, unless a group.chat
                    // broadcast has already inserted that id.
                    groupChat.RemoveAt(chatIdx);
                    if (m.message != null && m.message.id > 0 && !groupChat.Any(
                        c => c.state == "" && c.line.id == m.message.id))
                    {
                        InsertConfirmed(m.message);
                        TrimGroupChat();
                    }
                }
                else
                {
                    var e = groupChat[chatIdx];
                    e.state = "failed";
                    e.error = GroupErrorText(m.error, "group.chat", Group, m.uid, m.penalty, m.until);
                    // A "muted" error also passes its until value to SetMuted, so the mute applies
                    // outside this one line.
                    if (m.error == "muted") SetMuted(m.until);
                }
                GroupChangedNow();
                return;
            }
            if (!groupPending.TryGetValue(m.id, out var p)) return;
            groupPending.Remove(m.id);
            if (ack) { p.done(null); return; }
            p.done(GroupErrorText(m.error, p.type, Group, m.uid, m.penalty, m.until));
            // A failed accept because the invite expired or is unavailable also removes that
            // invite from the list.
            if (p.type == "group.accept" && (m.error == "expired" || m.error == "unavailable")) RemoveInvite(p.group);
        }

        /// <summary>
        /// Only queues the line locally, and TickGroupSend sends it later. It returns false when
        /// there is no group, when both text and emote are empty, or when the cleaned text is
        /// longer than ChatMaxLength. An emote replaces the text entirely. The timestamp is local
        /// UTC in ISO form with milliseconds.
        /// </summary>
        public bool GroupSendChat(string text, string emote)
        {
            emote = emote ?? "";
            text = CleanChatText(text);
            if (Group == null || (text.Length == 0 && emote.Length == 0) || text.Length > ChatMaxLength) return false;
            if (emote.Length > 0) text = "";
            groupChat.Add(new GroupChatEntry
            {
                id = Guid.NewGuid().ToString(), state = "queued", mine = true,
                line = new GroupLine { from = MyUid, nickname = Nickname, text = text, emote = emote,
                    at = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") }
            });
            GroupChangedNow();
            return true;
        }

        /// <summary>
        /// Removes every line, confirmed or local, from that author. Empty ids and the player's own
        /// uid are ignored.
        /// </summary>
        public void GroupDropAuthor(string uid)
        {
            if (string.IsNullOrEmpty(uid) || uid == MyUid) return;
            if (groupChat.RemoveAll(c => c.line.from == uid) > 0) GroupChangedNow();
        }

        /// <summary>
        /// Only failed entries that have not expired can be queued again, and the error text is
        /// cleared.
        /// </summary>
        public void GroupRetryChat(string id)
        {
            var c = groupChat.Find(x => x.id == id);
            if (c == null || c.state != "failed" || c.expired) return;
            c.state = "queued"; c.error = "";
            GroupChangedNow();
        }

        /// <summary>
        /// At most one line is in flight at a time. An entry still "sending" after 10 seconds
        /// fails, but only while the channel reports ready. Otherwise nothing new is sent until it
        /// resolves.
        /// </summary>
        void TickGroupSend()
        {
            var now = Time.unscaledTime;
            var flying = groupChat.Find(c => c.state == "sending");
            if (flying != null)
            {
                if (NotifyReady && now - flying.sentAt > 10)
                {
                    flying.state = "failed"; flying.error = "Нет ответа сервера";
                    groupNextSendAt = now + 1f;
                    GroupChangedNow();
                }
                return;
            }
            if (!GroupOnline || now < groupNextSendAt || Group == null) return;
            while (true)
            {
                var q = groupChat.Find(c => c.state == "queued");
                if (q == null) return;
                // A queued line older than ChatKeep is marked failed and expired, so it cannot be
                // retried. The loop then moves on to the next queued line in the same tick.
                if (DateTime.UtcNow - q.createdUtc > ChatKeep) { q.state = "failed"; q.expired = true; q.error = "Не отправлено"; GroupChangedNow(); continue; }
                notify.Send(JsonUtility.ToJson(new GroupCommandMessage { type = "group.chat", id = q.id, text = q.line.text, emote = q.line.emote }));
                q.state = "sending"; q.sentAt = now; GroupChangedNow();
                return;
            }
        }

        /// <summary>
        /// Timed-out keys are gathered first and removed afterwards, because a dictionary cannot be
        /// changed while it is being enumerated. Only invite expiry sets changed here, because the
        /// failed commands report through their own callbacks.
        /// </summary>
        void TickGroup()
        {
            var now = Time.unscaledTime;
            var changed = false;
            if (groupInvites.RemoveAll(i => Time.realtimeSinceStartup >= i.deadline) > 0) changed = true;
            List<string> dead = null;
            foreach (var p in groupPending)
                if (now - p.Value.sentAt > 10) (dead ?? (dead = new List<string>())).Add(p.Key);
            if (dead != null) foreach (var id in dead) { var p = groupPending[id]; groupPending.Remove(id); p.done("Нет ответа сервера"); }
            dead = null;
            foreach (var r in groupReports)
                if (now - r.Value.sentAt > 10) (dead ?? (dead = new List<string>())).Add(r.Key);
            if (dead != null) foreach (var id in dead) { var r = groupReports[id]; groupReports.Remove(id); r.done(new GroupReportResult { error = "Нет ответа сервера" }); }
            if (changed) GroupChangedNow();
            TickGroupSend();
        }

        /// <summary>
        /// Lines left "sending" on the old connection are queued again, so TickGroupSend resends
        /// them on the new one.
        /// </summary>
        void GroupAfterReady()
        {
            foreach (var c in groupChat) if (c.state == "sending") c.state = "queued";
            GroupChangedNow();
        }

        /// <summary>
        /// Every pending callback fails with a no-response error. The values are copied and the
        /// tables cleared before any callback runs, so a command issued from inside a callback is
        /// not wiped. The changed event fires if the channel had been ready or if any line went
        /// back to queued.
        /// </summary>
        void GroupChannelLost(bool wasReady)
        {
            var pending = groupPending.Values.ToList();
            groupPending.Clear();
            foreach (var p in pending) p.done("Нет ответа сервера");
            var reports = groupReports.Values.ToList();
            groupReports.Clear();
            foreach (var r in reports) r.done(new GroupReportResult { error = "Нет ответа сервера" });
            var changed = wasReady;
            foreach (var e in groupChat)
                if (e.state == "sending") { e.state = "queued"; changed = true; }
            if (changed) GroupChangedNow();
        }

        /// <summary>
        /// Group data is cleared when the signed-in uid differs from the uid that owned it. An
        /// empty uid on either side leaves it alone.
        /// </summary>
        void GroupAfterTokenChange()
        {
            var uid = Snapshot?.profile?.uid ?? "";
            if (uid != "" && groupOwner != "" && uid != groupOwner) ResetGroup();
        }

        /// <summary>
        /// Clears all group data and bumps GroupResets. declinedShownAt is set to -100 so the
        /// 5-second decline check cannot match after a reset. The changed event fires only if a
        /// group, invite or chat line was held before.
        /// </summary>
        void ResetGroup()
        {
            GroupResets++;
            groupOwner = "";
            var stale = Group != null || groupInvites.Count > 0 || groupChat.Count > 0;
            Group = null;
            groupInvites.Clear();
            groupChat.Clear();
            groupPending.Clear();
            groupReports.Clear();
            groupElsewhere = "";
            groupNextSendAt = 0;
            declinedShownNickname = "";
            declinedShownAt = -100;
            if (stale) GroupChangedNow();
        }

        public int FreeRenames => Snapshot?.profile?.freeRenames ?? 0;

        string AssignedKey => storageKey + ".assignedNickname";

        // Возвращает false, если форма уже в работе.
        public bool SignInGuest(string nickname, Action<string> done)
        {
            // Returns false when busy, when the nickname is invalid, or when there is no storage
            // key. The nickname is trimmed before the form starts.
            if (Busy || !ValidNickname(nickname) || string.IsNullOrEmpty(storageKey)) return false;
            StartCoroutine(GuestForm(nickname.Trim(), done));
            return true;
        }

        IEnumerator GuestForm(string nickname, Action<string> done)
        {
            Busy = true;
            Changed?.Invoke();
            // Without an endpoint, the nickname and a guest secret are kept locally, and done gets
            // null after the failure text is set.
            if (string.IsNullOrEmpty(Endpoint))
            {
                KeepGuestNickname(nickname);
                EnsureGuestSecret();
                Fail("Сервер ещё не настроен. Доступна тренировка.");
                done(null);
                yield break;
            }
            // A secret created here is reused by the request, and it is dropped again only if the
            // server rejects the form with 400 or 409. That way the next attempt starts with a new
            // secret.
            var fresh = string.IsNullOrEmpty(credentials.guestSecret);
            if (fresh) credentials.guestSecret = NewGuestSecret();
            AccountReply reply = null;
            long status = 0;
            yield return Http("/api/auth/guest", new AccountRequest
            {
                nickname = nickname, guestSecret = credentials.guestSecret,
            }, (body, code) =>
            {
                reply = Parse<AccountReply>(body);
                status = code;
            }, 5);
            if (status == 200 && !string.IsNullOrEmpty(reply?.token))
            {
                KeepGuestNickname(nickname);
                credentials.token = reply.token;
                // Bootstrap runs only if the credentials were saved. Either way the form finishes,
                // and nextProbe is set 20 seconds ahead.
                if (SaveCredentials()) yield return Bootstrap();
                Busy = false;
                nextProbe = Time.unscaledTime + 20;
                Changed?.Invoke();
                done(null);
                yield break;
            }
            if ((status == 400 || status == 409) && !string.IsNullOrEmpty(reply?.error))
            {
                if (fresh) credentials.guestSecret = "";
                Busy = false;
                Changed?.Invoke();
                done(reply.error);
                yield break;
            }
            // A ban reply ends the form with BanNotice as the error.
            if (TakeBan(reply))
            {
                Busy = false;
                Changed?.Invoke();
                done(BanNotice);
                yield break;
            }
            // A 401 with an error text sets NeedsSignIn and reports that text.
            if (status == 401 && !string.IsNullOrEmpty(reply?.error))
            {
                NeedsSignIn = true;
                Fail(reply.error);
                done(reply.error);
                yield break;
            }
            // Any other outcome keeps the nickname and saves the credentials, including a new
            // secret. The failure message is either a maintenance or a connection message, and
            // done gets null.
            KeepGuestNickname(nickname);
            SaveCredentials();
            Fail(InMaintenance ? "Технический перерыв" : "Нет соединения с сервером");
            done(null);
        }

        void KeepGuestNickname(string nickname)
        {
            Nickname = nickname;
            PlayerPrefs.SetString(storageKey + ".nickname", Nickname);
            PlayerPrefs.Save();
        }

        bool EnsureGuestSecret()
        {
            if (!string.IsNullOrEmpty(credentials.guestSecret)) return true;
            credentials.guestSecret = NewGuestSecret();
            return SaveCredentials();
        }

        /// <summary>
        /// 32 random bytes from the system RNG, written as hex without dashes, give a 64-character
        /// uppercase string.
        /// </summary>
        static string NewGuestSecret()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Stored only when the reply has both renamedFrom and nickname. The reason is reduced to
        /// "refused" or "taken", and the notice is saved as JSON in PlayerPrefs.
        /// </summary>
        void NoteAssignedNickname(AccountReply reply)
        {
            if (string.IsNullOrEmpty(reply?.renamedFrom) || string.IsNullOrEmpty(reply.nickname)) return;
            AssignedFrom = reply.renamedFrom;
            AssignedNickname = reply.nickname;
            AssignedReason = reply.renameReason == "refused" ? "refused" : "taken";
            PlayerPrefs.SetString(AssignedKey, JsonUtility.ToJson(new AssignedNicknameNotice
            { from = AssignedFrom, to = AssignedNickname, reason = AssignedReason }));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// If the stored notice does not parse to an object, all three values become empty strings.
        /// </summary>
        void LoadAssignedNickname()
        {
            var notice = Parse<AssignedNicknameNotice>(PlayerPrefs.GetString(AssignedKey, ""));
            AssignedFrom = notice?.from ?? "";
            AssignedNickname = notice?.to ?? "";
            AssignedReason = notice?.reason ?? "";
        }
    }
}
