// Stand-in for the game's server (the real one can't be had): the notify socket "/notify" — hello/ready, ping/pong,
// activity and friends' presence, direct chat (kept in the Store's chat, the same one /api/chat reads) and the group
// commands, which NotifyGroups answers. Called under Store.Gate.
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix.Server
{
    /// <summary>One /notify socket: the first message must be a hello with the account's token.</summary>
    sealed class NotifySession : ISocketSession
    {
        public readonly Link Link;
        public Account Account;
        public string Uid => Account?.profile.uid ?? "";
        public bool Battle;
        DateTime lastChatAt = DateTime.MinValue;

        public NotifySession(Link link) { Link = link; }

        public void Send(object message) => Link.Send(message);

        public void Receive(string text)
        {
            var m = JsonUtility.FromJson<NotifyMessage>(text);
            if (Account == null)
            {
                var hello = JsonUtility.FromJson<NotifyHello>(text);
                Account = hello.type == "hello" ? Store.ByToken(hello.accessToken) : null;
                if (Account == null) { Link.Close(); return; }
                Battle = hello.activity == "battle";
                NotifyHub.Join(this);
                return;
            }
            switch (m.type)
            {
                case "ping": Send(new NotifyMessage { type = "pong" }); break;
                case "activity": NotifyHub.SetActivity(this, text.Contains("\"value\":\"battle\"")); break;
                case "chat.send": NotifyHub.Chat(this, JsonUtility.FromJson<ChatSendCommand>(text)); break;
                case "chat.read": NotifyHub.Read(this, JsonUtility.FromJson<ChatReadCommand>(text)); break;
                default:
                    if (m.type != null && m.type.StartsWith("group.")) NotifyGroups.Command(this, JsonUtility.FromJson<GroupCommandMessage>(text));
                    break;
            }
        }

        public void Closed() { if (Account != null) NotifyHub.Leave(this); }

        /// <summary>Throttles direct chat to one message a second, as the client paces its own sends.</summary>
        public bool ChatTooSoon()
        {
            var now = DateTime.UtcNow;
            if ((now - lastChatAt).TotalSeconds < 0.9) return true;
            lastChatAt = now;
            return false;
        }
    }

    static class NotifyHub
    {
        static readonly List<NotifySession> s_Sessions = new List<NotifySession>();

        /// <summary>The open sessions of this account.</summary>
        public static IEnumerable<NotifySession> Of(string uid) => s_Sessions.Where(s => s.Uid == uid).ToList();

        /// <summary>A friend's presence as /api/friends shows it: online, battle or offline.</summary>
        public static string Status(string uid)
        {
            var open = s_Sessions.Where(s => s.Uid == uid).ToList();
            return open.Count == 0 ? "offline" : open.Any(s => s.Battle) ? "battle" : "online";
        }

        public static void SendTo(string uid, object message)
        {
            foreach (var s in Of(uid)) s.Send(message);
        }

        public static void Join(NotifySession session)
        {
            var before = Status(session.Uid);
            s_Sessions.Add(session);
            session.Send(new NotifyMessage { type = "ready" });
            Presence(session.Uid, before);
            NotifyGroups.Joined(session);
        }

        public static void Leave(NotifySession session)
        {
            var before = Status(session.Uid);
            s_Sessions.Remove(session);
            Presence(session.Uid, before);
            if (Status(session.Uid) == "offline") NotifyGroups.Offline(session.Uid);
        }

        public static void SetActivity(NotifySession session, bool battle)
        {
            var before = Status(session.Uid);
            session.Battle = battle;
            Presence(session.Uid, before);
            NotifyGroups.Activity(session.Uid, battle);
        }

        /// <summary>Tells the account's friends when its status changed.</summary>
        static void Presence(string uid, string before)
        {
            var now = Status(uid);
            var account = Store.ByUid(uid);
            if (now == before || account == null) return;
            account.status = now == "offline" ? "" : now;
            foreach (var friend in account.friends)
                SendTo(friend, new NotifyMessage { type = "presence", uid = uid, status = now });
        }

        /// <summary>chat.send: the line goes into the Store's chat (the history /api/chat reads), acknowledged to the
        /// sender and delivered to the peer and the sender's other screens.</summary>
        public static void Chat(NotifySession session, ChatSendCommand c)
        {
            string error = null;
            var message = session.ChatTooSoon() ? null : Store.SendChat(session.Account, c.to ?? "", c.text ?? "", c.emote, out error);
            if (message == null) { session.Send(new NotifyMessage { type = "chat.error", id = c.id, error = error ?? "rate" }); return; }
            session.Send(new NotifyMessage { type = "chat.ack", id = c.id, message = message });
            foreach (var s in Of(session.Uid)) if (s != session) s.Send(new NotifyMessage { type = "chat.message", message = message });
            if (!Store.ByUid(message.to).blocked.Contains(session.Uid)) SendTo(message.to, new NotifyMessage { type = "chat.message", message = message });
        }

        /// <summary>chat.read: the reader's mark for that peer moves forward, on all the reader's screens.</summary>
        public static void Read(NotifySession session, ChatReadCommand c)
        {
            if (Store.ByUid(c.peer) == null) return;
            var read = session.Account.readUpTo;
            read[c.peer] = Math.Max(read.GetValueOrDefault(c.peer), c.upTo);
            SendTo(session.Uid, new NotifyMessage { type = "chat.read", peer = c.peer, upTo = read[c.peer] });
        }
    }
}
