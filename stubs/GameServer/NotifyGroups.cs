// Stand-in for the game's server (the real one can't be had): groups over /notify — create, invite, accept, decline,
// leave, ready, kick, promote, disband, mode, start, cancel, join by code, group chat and its reports — with the game's
// own GroupRules. A group's start puts it in phase "joining" with a search id; its members then queue on the match
// socket with that id (MatchQueue). Called under Store.Gate.
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;

namespace BrineTix.Server
{
    sealed class Group
    {
        public GroupInfo Info = new GroupInfo();
        public readonly Dictionary<string, DateTime> InvitedUntil = new Dictionary<string, DateTime>();
        public readonly Dictionary<string, DateTime> DeclinedAt = new Dictionary<string, DateTime>();
        public readonly Dictionary<string, DateTime> LostAt = new Dictionary<string, DateTime>();
        public readonly List<GroupLine> Chat = new List<GroupLine>();
        public readonly HashSet<string> Reports = new HashSet<string>();
        public DateTime JoiningSince;
        public long NextLine = 1;
        public GroupMember Member(string uid) => Info.members.FirstOrDefault(m => m.uid == uid);
    }

    static class NotifyGroups
    {
        static readonly List<Group> s_Groups = new List<Group>();
        static readonly Dictionary<string, List<DateTime>> s_InvitesSent = new Dictionary<string, List<DateTime>>();
        static readonly Random s_Random = new Random();

        public static Group Of(string uid) => s_Groups.FirstOrDefault(g => g.Member(uid) != null);
        public static Group BySearch(string searchId) => string.IsNullOrEmpty(searchId) ? null : s_Groups.FirstOrDefault(g => g.Info.searchId == searchId);

        public static void Command(NotifySession session, GroupCommandMessage c)
        {
            var error = Run(session, c, out var reply);
            if (error == null && c.type == "group.decline") return;
            reply ??= new GroupReplyMessage();
            reply.type = error == null ? "group.ack" : "group.error";
            reply.id = c.id;
            reply.error = error ?? "";
            session.Send(reply);
        }

        static string Run(NotifySession session, GroupCommandMessage c, out GroupReplyMessage reply)
        {
            reply = null;
            var me = session.Account;
            var uid = session.Uid;
            var group = Of(uid);
            bool leader = group != null && group.Info.leader == uid;
            switch (c.type)
            {
                case "group.create":
                    if (group == null) Create(me, c.mode);
                    else Send(group, null);
                    return null;
                case "group.invite":
                {
                    var target = Store.ByUid(c.to);
                    if (target == null || !me.friends.Contains(c.to) || NotifyHub.Status(c.to) != "online") return "unavailable";
                    group ??= Create(me, c.mode);
                    if (group.Info.phase != "idle") return "searching";
                    if (group.Member(c.to) != null) return "unavailable";
                    if (group.Info.members.Length + group.InvitedUntil.Count >= group.Info.limit) return "full";
                    if (group.DeclinedAt.TryGetValue(c.to, out var declined) && (DateTime.UtcNow - declined).TotalSeconds < GroupRules.DeclineCooldownSeconds) return "unavailable";
                    if (!InviteAllowed(uid, c.to)) return "too_many";
                    group.InvitedUntil[c.to] = DateTime.UtcNow.AddSeconds(GroupRules.InviteSeconds);
                    group.Info.invited = group.InvitedUntil.Keys.ToArray();
                    SendInvite(group, me, c.to);
                    Send(group, null);
                    return null;
                }
                case "group.accept":
                case "group.joinCode":
                {
                    var joined = c.type == "group.accept" ? s_Groups.FirstOrDefault(g => g.Info.id == c.group)
                        : s_Groups.FirstOrDefault(g => g.Info.code == (c.code ?? "").Trim());
                    if (c.type == "group.accept" && (joined == null || !joined.InvitedUntil.ContainsKey(uid))) return "expired";
                    if (c.type == "group.joinCode" && joined == null) return "bad_code";
                    if (c.type == "group.joinCode" && group != null) return "in_group";
                    if (joined == group) return null;
                    if (joined.Info.phase != "idle") return c.type == "group.joinCode" ? "busy" : "searching";
                    if (joined.Info.members.Length >= joined.Info.limit) return "full";
                    if (group != null && (leader && group.Info.members.Length > 1)) return "leader";
                    if (group != null) Remove(group, uid, "left", "left");
                    Invited(joined, uid, false);
                    joined.Info.members = joined.Info.members.Append(Member(me)).ToArray();
                    Send(joined, Event("joined", me));
                    NotifyHub.SendTo(uid, new GroupHistoryMessage { type = "group.history", messages = joined.Chat.ToArray() });
                    return null;
                }
                case "group.decline":
                {
                    var declined = s_Groups.FirstOrDefault(g => g.Info.id == c.group);
                    if (declined == null || !declined.InvitedUntil.ContainsKey(uid)) return "expired";
                    declined.DeclinedAt[uid] = DateTime.UtcNow;
                    Invited(declined, uid, true);
                    return null;
                }
            }
            if (group == null) return "not_in_group";
            var member = group.Member(uid);
            switch (c.type)
            {
                case "group.leave":
                    if (leader && group.Info.members.Length > 1) return "leader";
                    if (group.Info.members.Length == 1) Disband(group);
                    else Remove(group, uid, "left", "left");
                    return null;
                case "group.ready":
                    member.ready = c.value;
                    Send(group, null);
                    return null;
                case "group.chat":
                {
                    var text = AccountClient.CleanChatText(c.text ?? "");
                    var emote = c.emote ?? "";
                    if (text.Length == 0 && emote.Length == 0) return "empty";
                    if (text.Length > AccountClient.ChatMaxLength) return "too_long";
                    if (emote.Length > 0 && !ProfileCatalog.OwnsEmote(me.progress, emote)) return "emote";
                    if (session.ChatTooSoon()) return "rate";
                    var line = new GroupLine { id = group.NextLine++, from = uid, nickname = me.profile.nickname, text = emote.Length > 0 ? "" : text, emote = emote, at = Http.Stamp(DateTime.UtcNow) };
                    group.Chat.Add(line);
                    if (group.Chat.Count > GroupRules.ChatKeep) group.Chat.RemoveAt(0);
                    foreach (var m in group.Info.members) NotifyHub.SendTo(m.uid, new GroupLineMessage { type = "group.chat", message = line });
                    reply = new GroupReplyMessage { message = line };
                    return null;
                }
                case "group.report":
                {
                    var line = group.Chat.FirstOrDefault(l => l.id == c.message);
                    if (line == null) return "gone";
                    if (line.from == uid) return "own";
                    if (string.IsNullOrEmpty(c.reason)) return "reason";
                    reply = new GroupReplyMessage { uid = line.from, nickname = line.nickname, repeat = !group.Reports.Add(uid + ":" + line.id) };
                    return null;
                }
                case "group.cancel":
                    if (group.Info.phase != "idle") StopSearch(group, Event("cancelled", me));
                    return null;
            }
            if (!leader) return "not_leader";
            switch (c.type)
            {
                case "group.kick":
                case "group.promote":
                {
                    var target = group.Member(c.uid);
                    if (target == null || c.uid == uid) return "not_member";
                    if (c.type == "group.promote") { group.Info.leader = c.uid; Send(group, new GroupEvent { kind = "leader", uid = c.uid, nickname = target.nickname }); return null; }
                    if (group.Info.phase != "idle") return "searching";
                    Remove(group, c.uid, "kicked", "kicked");
                    return null;
                }
                case "group.disband":
                    Disband(group);
                    return null;
                case "group.mode":
                    if (group.Info.phase != "idle") return "searching";
                    if (!GroupRules.Valid(c.mode, Catalog.Maps.Length) || group.Info.members.Length > GroupRules.Limit(c.mode)) return "mode_limit";
                    group.Info.mode = c.mode.Copy();
                    group.Info.limit = GroupRules.Limit(c.mode);
                    Send(group, new GroupEvent { kind = "mode", uid = uid, nickname = me.profile.nickname, text = GroupRules.Title(c.mode) });
                    return null;
                case "group.start":
                {
                    var block = GroupRules.StartBlock(group.Info.mode, group.Info.phase, group.Info.leader, GroupRules.Ordered(group.Info));
                    if (block.code != "") { reply = new GroupReplyMessage { uid = group.Info.members.FirstOrDefault(m => m.penalty > 0)?.uid ?? "" }; return block.code; }
                    group.Info.phase = "joining";
                    group.Info.searchId = Sockets.NewId();
                    group.JoiningSince = DateTime.UtcNow;
                    Send(group, null);
                    return null;
                }
            }
            return "unknown";
        }

        static Group Create(Account leader, GroupMode wanted)
        {
            var mode = GroupRules.Default(wanted, true, Catalog.Maps.Length);
            string code;
            do code = s_Random.Next(100000, 1000000).ToString(); while (s_Groups.Any(g => g.Info.code == code));
            var group = new Group();
            group.Info = new GroupInfo { id = Sockets.NewId(), leader = leader.profile.uid, mode = mode, limit = GroupRules.Limit(mode), members = new[] { Member(leader) }, code = code };
            s_Groups.Add(group);
            Send(group, null);
            return group;
        }

        static GroupMember Member(Account a) => new GroupMember
        {
            uid = a.profile.uid, nickname = a.profile.nickname, avatar = a.progress.appearance.avatar, frame = a.progress.appearance.frame,
            title = a.progress.appearance.title, banner = a.progress.appearance.banner, rating = a.profile.rating,
            battle = NotifyHub.Status(a.profile.uid) == "battle", connected = NotifyHub.Status(a.profile.uid) != "offline",
        };

        static bool InviteAllowed(string from, string to)
        {
            var now = DateTime.UtcNow;
            if (!s_InvitesSent.TryGetValue(from, out var sent)) s_InvitesSent[from] = sent = new List<DateTime>();
            sent.RemoveAll(t => (now - t).TotalSeconds > 60);
            int toReceiver = s_Groups.Count(g => g.InvitedUntil.ContainsKey(to));
            if (sent.Count >= GroupRules.InvitesPerMinute || toReceiver >= GroupRules.InvitesPerReceiver) return false;
            sent.Add(now);
            return true;
        }

        static void SendInvite(Group group, Account from, string to)
        {
            var seconds = (int)Math.Max(0, (group.InvitedUntil[to] - DateTime.UtcNow).TotalSeconds);
            NotifyHub.SendTo(to, new GroupInviteMessage
            {
                type = "group.invite",
                invite = new GroupInvite
                {
                    group = group.Info.id, mode = group.Info.mode.Copy(), members = group.Info.members.Length, limit = group.Info.limit, expiresIn = seconds,
                    from = new GroupInviter { uid = from.profile.uid, nickname = from.profile.nickname, avatar = from.progress.appearance.avatar, frame = from.progress.appearance.frame },
                },
            });
        }

        /// <summary>An invitation ends (answered, expired or the group gone): the invitee's screens drop it.</summary>
        static void Invited(Group group, string uid, bool tell)
        {
            if (!group.InvitedUntil.Remove(uid)) return;
            group.Info.invited = group.InvitedUntil.Keys.ToArray();
            NotifyHub.SendTo(uid, new GroupClosedMessage { type = "group.invite.closed", group = group.Info.id });
            if (tell) Send(group, null);
        }

        static GroupEvent Event(string kind, Account who) => new GroupEvent { kind = kind, uid = who.profile.uid, nickname = who.profile.nickname };

        /// <summary>Sends every member the group as it stands.</summary>
        public static void Send(Group group, GroupEvent e)
        {
            foreach (var m in group.Info.members)
                NotifyHub.SendTo(m.uid, new GroupStateMessage { type = "group.state", inGroup = true, group = group.Info, @event = e ?? new GroupEvent() });
        }

        static void Remove(Group group, string uid, string reason, string kind)
        {
            var gone = group.Member(uid);
            if (gone == null) return;
            if (group.Info.phase != "idle") StopSearch(group, null);
            group.Info.members = group.Info.members.Where(m => m.uid != uid).ToArray();
            group.LostAt.Remove(uid);
            NotifyHub.SendTo(uid, new GroupStateMessage { type = "group.state", inGroup = false, reason = reason, group = new GroupInfo() });
            if (group.Info.members.Length == 0) { Disband(group); return; }
            if (group.Info.leader == uid) group.Info.leader = group.Info.members[0].uid;
            Send(group, new GroupEvent { kind = kind, uid = uid, nickname = gone.nickname });
        }

        static void Disband(Group group)
        {
            if (group.Info.phase != "idle") MatchQueue.DropSearch(group.Info.searchId);
            s_Groups.Remove(group);
            foreach (var uid in group.InvitedUntil.Keys.ToList()) Invited(group, uid, false);
            foreach (var m in group.Info.members)
                NotifyHub.SendTo(m.uid, new GroupStateMessage { type = "group.state", inGroup = false, reason = "disbanded", group = new GroupInfo() });
        }

        /// <summary>The group's search ends; members still queued with it leave the queue.</summary>
        public static void StopSearch(Group group, GroupEvent e)
        {
            var search = group.Info.searchId;
            group.Info.phase = "idle";
            group.Info.searchId = "";
            foreach (var m in group.Info.members) m.ready = false;
            MatchQueue.DropSearch(search);
            Send(group, e);
        }

        /// <summary>A search led its members into a match: the group is idle again while they play.</summary>
        public static void SearchServed(string searchId)
        {
            var group = BySearch(searchId);
            if (group == null) return;
            group.Info.phase = "idle";
            group.Info.searchId = "";
            foreach (var m in group.Info.members) m.ready = false;
            Send(group, null);
        }

        /// <summary>Every member of the group is queued with its search id: it is searching.</summary>
        public static void Searching(string searchId)
        {
            var group = BySearch(searchId);
            if (group == null || group.Info.phase != "joining") return;
            group.Info.phase = "searching";
            Send(group, null);
        }

        /// <summary>A member's notify socket opened: it gets its group, chat and open invitations.</summary>
        public static void Joined(NotifySession session)
        {
            var group = Of(session.Uid);
            if (group == null) session.Send(new GroupStateMessage { type = "group.state", inGroup = false, group = new GroupInfo() });
            else
            {
                group.LostAt.Remove(session.Uid);
                group.Member(session.Uid).connected = true;
                Send(group, null);
                session.Send(new GroupHistoryMessage { type = "group.history", messages = group.Chat.ToArray() });
            }
            foreach (var g in s_Groups.Where(g => g.InvitedUntil.ContainsKey(session.Uid)))
                SendInvite(g, Store.ByUid(g.Info.leader) ?? session.Account, session.Uid);
        }

        public static void Offline(string uid)
        {
            var group = Of(uid);
            if (group == null) return;
            var member = group.Member(uid);
            member.connected = false;
            group.LostAt[uid] = DateTime.UtcNow;
            if (group.Info.phase == "joining") StopSearch(group, new GroupEvent { kind = "lost", uid = uid, nickname = member.nickname });
            else Send(group, null);
        }

        public static void Activity(string uid, bool battle)
        {
            var group = Of(uid);
            if (group == null || group.Member(uid).battle == battle) return;
            group.Member(uid).battle = battle;
            Send(group, null);
        }

        /// <summary>Once a second: invitations expire, lost members time out, a search whose members did not all queue
        /// in time fails.</summary>
        public static void Tick()
        {
            var now = DateTime.UtcNow;
            foreach (var group in s_Groups.ToList())
            {
                foreach (var uid in group.InvitedUntil.Where(i => i.Value <= now).Select(i => i.Key).ToList()) Invited(group, uid, true);
                foreach (var lost in group.LostAt.Where(l => (now - l.Value).TotalSeconds >= GroupRules.LostSeconds).Select(l => l.Key).ToList())
                    Remove(group, lost, "timeout", "timeout");
                if (s_Groups.Contains(group) && group.Info.phase == "joining" && (now - group.JoiningSince).TotalSeconds > GroupRules.JoinSeconds)
                    StopSearch(group, new GroupEvent { kind = "failed", text = "Не все участники начали поиск" });
            }
        }
    }
}
