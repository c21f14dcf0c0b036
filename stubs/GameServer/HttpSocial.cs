// Stand-in for the game's server (the real one can't be had): friends, chat (dialogs, history, read marks, blocks,
// reports), feedback and error reports. Chat lines themselves travel over the notify socket (Store.SendChat).
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrineTix.Server
{
    /// <summary>POST /api/errors: a batch of ErrorReporter's reports.</summary>
    [Serializable]
    sealed class ErrorBatch { public ErrorReport[] reports = new ErrorReport[0]; }

    static partial class Http
    {
        const int FriendLimit = 100, BlockLimit = 100, HistoryPage = 30;

        /// <summary>Pushes a notify message to an account's open notify socket, when the socket side has hooked it.</summary>
        public static Action<Account, string> Notify;

        static FriendInfo Info(Account x) => new FriendInfo
        {
            uid = x.profile.uid, nickname = x.profile.nickname, avatar = x.progress.appearance.avatar, frame = x.progress.appearance.frame,
            status = x.status == "online" || x.status == "battle" ? x.status : "offline", rating = x.profile.rating
        };

        static FriendInfo[] Infos(IEnumerable<string> uids) => uids.Select(Store.ByUid).Where(x => x != null).Select(Info).ToArray();

        static FriendsSnapshot Friends(Account a, string relation = "") => new FriendsSnapshot
        {
            friends = Infos(a.friends), incoming = Infos(a.incoming), outgoing = Infos(a.outgoing), limit = FriendLimit, relation = relation
        };

        static string Relation(Account a, string uid) =>
            uid == a.profile.uid ? "self" : a.friends.Contains(uid) ? "friend" : a.outgoing.Contains(uid) ? "outgoing" : a.incoming.Contains(uid) ? "incoming" : "none";

        static ChatPeerInfo Peer(Account a, Account x) => new ChatPeerInfo
        {
            uid = x.profile.uid, nickname = x.profile.nickname, avatar = x.progress.appearance.avatar, frame = x.progress.appearance.frame, friend = a.friends.Contains(x.profile.uid)
        };

        static IEnumerable<ChatMessageInfo> Between(Account a, string peer) =>
            Store.Chat.Where(m => m.from == a.profile.uid && m.to == peer || m.from == peer && m.to == a.profile.uid);

        static int Unread(Account a, string peer) =>
            a.blocked.Contains(peer) ? 0 : Store.Chat.Count(m => m.from == peer && m.to == a.profile.uid && m.id > a.readUpTo.GetValueOrDefault(peer));

        static ChatDialogsReply Dialogs(Account a)
        {
            var dialogs = Store.Chat.Where(m => m.from == a.profile.uid || m.to == a.profile.uid)
                .GroupBy(m => m.from == a.profile.uid ? m.to : m.from).Where(g => !a.blocked.Contains(g.Key))
                .Select(g => (peer: Store.ByUid(g.Key), last: g.OrderBy(m => m.id).Last())).Where(d => d.peer != null)
                .OrderByDescending(d => d.last.id)
                .Select(d => new ChatDialogInfo { unread = Unread(a, d.peer.profile.uid), peer = Peer(a, d.peer), last = d.last }).ToArray();
            return new ChatDialogsReply { unread = dialogs.Sum(d => d.unread), dialogs = dialogs };
        }

        static ChatBlocksReply Blocks(Account a) => new ChatBlocksReply { blocked = Infos(a.blocked), limit = BlockLimit };

        /// <summary>A friend command: the other account must exist; the change is told to it over notify.</summary>
        static void Friend(WebApplication app, string action, Func<Account, Account, string> change) =>
            Post<FriendUidRequest>(app, "/api/friends/" + action, (a, r) =>
            {
                var other = Store.ByUid(r.uid ?? "");
                if (other == null || other == a) return Fail(404, "Игрок не найден");
                var error = change(a, other);
                if (error != null) return Fail(409, error);
                Notify?.Invoke(other, "{\"type\":\"friends\"}");
                return Json(Friends(a, Relation(a, other.profile.uid)));
            });

        static void MapSocial(WebApplication app)
        {
            Get(app, "/api/friends", (a, q) => Json(Friends(a)));

            Post<FriendUidRequest>(app, "/api/friends/find", (a, r) =>
            {
                var other = Store.ByUid((r.uid ?? "").Trim());
                return other == null ? Fail(404, "Игрок не найден") : NoError(new FriendLookup { player = Info(other), relation = Relation(a, other.profile.uid) });
            });

            // Only a friend's profile is open.
            Post<FriendUidRequest>(app, "/api/friends/profile", (a, r) =>
            {
                var other = Store.ByUid(r.uid ?? "");
                if (other == null) return Fail(404, "Игрок не найден");
                if (!a.friends.Contains(other.profile.uid)) return Fail(403, "Профиль открыт только друзьям");
                var achievements = AchievementState(other);
                return NoError(new FriendProfileReply
                {
                    uid = other.profile.uid, nickname = other.profile.nickname, rating = other.profile.rating, progress = other.progress,
                    achievements = achievements.claimed, achievementsTotal = achievements.total, guardianLevel = GuardianLevel(other.guardianXp)
                });
            });

            // A request to someone who asked first makes friends at once.
            Friend(app, "request", (a, o) =>
            {
                string me = a.profile.uid, it = o.profile.uid;
                if (a.friends.Contains(it)) return "Вы уже друзья";
                if (o.blocked.Contains(me)) return "Игрок недоступен";
                if (a.friends.Count >= FriendLimit || o.friends.Count >= FriendLimit) return "Список друзей заполнен";
                if (a.incoming.Remove(it)) { o.outgoing.Remove(me); a.friends.Add(it); o.friends.Add(me); }
                else { a.outgoing.Add(it); o.incoming.Add(me); }
                return null;
            });
            Friend(app, "accept", (a, o) =>
            {
                if (!a.incoming.Remove(o.profile.uid)) return "Заявки больше нет";
                if (a.friends.Count >= FriendLimit || o.friends.Count >= FriendLimit) return "Список друзей заполнен";
                o.outgoing.Remove(a.profile.uid);
                a.friends.Add(o.profile.uid);
                o.friends.Add(a.profile.uid);
                return null;
            });
            Friend(app, "decline", (a, o) => a.incoming.Remove(o.profile.uid) && o.outgoing.Remove(a.profile.uid) ? null : "Заявки больше нет");
            Friend(app, "cancel", (a, o) => a.outgoing.Remove(o.profile.uid) && o.incoming.Remove(a.profile.uid) ? null : "Заявки больше нет");
            Friend(app, "remove", (a, o) => a.friends.Remove(o.profile.uid) && o.friends.Remove(a.profile.uid) ? null : "Вы больше не друзья");

            Get(app, "/api/chat", (a, q) => Json(Dialogs(a)));

            // A page of a dialog, oldest first, ending before the message id "before" when it is given.
            Get(app, "/api/chat/history", (a, q) =>
            {
                var peer = Store.ByUid(q.Query["peer"].ToString());
                if (peer == null) return Fail(404, "Игрок не найден");
                long.TryParse(q.Query["before"].ToString(), out var before);
                var older = Between(a, peer.profile.uid).Where(m => before <= 0 || m.id < before).OrderBy(m => m.id).ToList();
                return Json(new ChatHistoryReply { peer = Peer(a, peer), more = older.Count > HistoryPage, messages = older.Skip(Math.Max(0, older.Count - HistoryPage)).ToArray() });
            });

            Post<AccountRequest>(app, "/api/chat/read-all", (a, r) =>
            {
                foreach (var m in Store.Chat.Where(m => m.to == a.profile.uid))
                    a.readUpTo[m.from] = Math.Max(a.readUpTo.GetValueOrDefault(m.from), m.id);
                return Json(Dialogs(a));
            });

            Post<FriendUidRequest>(app, "/api/chat/block", (a, r) =>
            {
                if (Store.ByUid(r.uid ?? "") == null || r.uid == a.profile.uid) return Fail(404, "Игрок не найден");
                if (!a.blocked.Contains(r.uid) && a.blocked.Count >= BlockLimit) return Fail(409, "Список заблокированных заполнен");
                a.blocked.Add(r.uid);
                return Json(Blocks(a));
            });

            Post<FriendUidRequest>(app, "/api/chat/unblock", (a, r) =>
            {
                a.blocked.Remove(r.uid ?? "");
                return Json(Blocks(a));
            });

            Get(app, "/api/chat/blocks", (a, q) => Json(Blocks(a)));

            // A report names a line written to the reporter; the same line reported again is a repeat.
            Post<ChatReportRequest>(app, "/api/chat/report", (a, r) =>
            {
                var message = Store.Chat.Find(m => m.id == r.messageId && (m.to == a.profile.uid || m.from == a.profile.uid));
                if (message == null) return Fail(404, "Сообщение не найдено");
                if (message.from == a.profile.uid) return Fail(400, "Нельзя пожаловаться на своё сообщение");
                if (string.IsNullOrWhiteSpace(r.reason)) return Fail(400, "Выберите причину жалобы");
                var author = Store.ByUid(message.from);
                return Json(new ChatReportReply { repeat = !Store.Reports.Add(a.profile.uid + "|" + message.id), uid = author?.profile.uid ?? message.from, nickname = author?.profile.nickname ?? "" });
            });

            // Feedback is kept by its request id, so a resent one is the same feedback.
            Post<FeedbackRequest>(app, "/api/feedback", (a, r) =>
            {
                var text = (r.text ?? "").Trim();
                if (Array.IndexOf(AccountClient.FeedbackCategories, r.category) < 0 || text.Length < 3 || text.Length > AccountClient.FeedbackMaxText || string.IsNullOrEmpty(r.requestId))
                    return Json(new FeedbackReply { error = "Неверный отзыв" }, 400);
                Store.Feedback.TryAdd(r.requestId, r);
                return Json(new FeedbackReply { ok = true, id = r.requestId });
            });

            // Error reports come with or without a token; each is stored once by its id.
            app.MapPost("/api/errors", async (HttpContext c) =>
            {
                var batch = Parse<ErrorBatch>(await Body(c));
                if (batch?.reports == null) return Fail(400, "Неверный запрос");
                lock (Store.Gate)
                    return Json(new ErrorReply
                    {
                        results = batch.reports.Where(x => x != null).Select(x => new ErrorResultLine
                        {
                            reportId = x.reportId ?? "",
                            status = string.IsNullOrEmpty(x.reportId) ? "invalid" : Store.Errors.TryAdd(x.reportId, x) ? "stored" : "repeated"
                        }).ToArray()
                    });
            });
        }
    }
}
