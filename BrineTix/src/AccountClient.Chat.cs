/*
 * Keeps the account's friend chat in step with the server and also carries several small account
 * features: daily series, chest opening, snapshot refresh, dev endpoints and consent sync.
 * Outgoing messages wait in chatOutgoing and go out one at a time over the notify channel. Acks,
 * errors, messages, read marks and dialog events come back through HandleChat and are merged into
 * per-peer threads, the dialog list and the unread counters. REST coroutines for history,
 * read-all, blocking and reports capture friendsSession first and drop their result if it changed
 * while they waited. Whenever local data can no longer be trusted, the code sets chatWanted to ask
 * for a fresh dialog list. Every change to the outgoing queue bumps outgoingVersion, which
 * invalidates the list cached by ChatOutgoingTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using BrineTix.Core;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Runs once the session is ready again: cached threads and counted message ids are dropped
        /// for every peer except the open dialog, and the open dialog's history is reloaded.
        /// </summary>
        void ChatAfterReady()
        {
            string open = OpenDialog;
            // Clearing the sent read marks lets TickChatRead send the current mark again on the
            // new session, because its check skips any mark already recorded here.
            chatReadSent.Clear();
            // The keys are copied first because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (string peer in new List<string>(chatThreads.Keys))
                if (peer != open) chatThreads.Remove(peer);
            // The entries for the open dialog stay in chatCounted, so a replayed chat.message for
            // an already counted id does not raise the unread count twice.
            var obsolete = new List<long>();
            foreach (var pair in chatCounted)
                if (pair.Value != open) obsolete.Add(pair.Key);
            foreach (long id in obsolete) chatCounted.Remove(id);
            // The menu was open across a short drop: the bootstrap may have missed events.
            if (Time.unscaledTime - chatWindowAt < 1f)
                chatWanted = true;

            // Messages from another device or from the reconnect window are fetched, not deduced.
            if (open.Length > 0)
            {
                // Clears the recorded failure time, as HistoryRoutine does before a pending
                // reload, so an earlier failure does not carry over into this fetch.
                if (chatThreads.TryGetValue(open, out var thread)) thread.failedAt = -100;
                LoadChatHistory(open, false);
            }
            ChatChanged?.Invoke();
        }

        // Whatever was in flight cannot be sure to arrive: it is resent once the session is back.
        void ChatChannelLost(bool wasReady)
        {
            // Starts true when the session had been ready, so listeners hear about the drop even
            // when nothing was in flight.
            bool revert = wasReady;
            foreach (var o in chatOutgoing)
                if (o.state == "sending")
                {
                    // Because the message goes back to queued, TickChatSend picks it up again in
                    // list order as soon as ChatOnline allows.
                    o.state = "queued";
                    revert = true;
                }
            if (!revert) return;
            // The version bump invalidates the list cached by ChatOutgoingTo.
            outgoingVersion++;
            if (!chatDestroyed) ChatChanged?.Invoke();
        }

        // The account's chat state travels with the bootstrap: a change means the session logs cannot
        // be trusted — they are repeated from the server and take over.
        void ChatAfterBootstrap()
        {
            if (!CanChat) return;
            // The snapshot's unread total is taken only when neither a chat event nor a read mark
            // arrived in the last 2 seconds, because the local count may be newer. Example: a read
            // is sent at 10.0 and the bootstrap arrives at 11.2 with 3 while the local count is 0;
            // 1.2 is under 2, so 0 is kept.
            int fresh = Snapshot.chatUnread;
            float now = Time.unscaledTime;
            if (fresh != chatUnread)
            {
                // A dialog list is already held, so it is refetched to bring the per-peer counts
                // in line with the new total.
                if (Chat != null) chatWanted = true;
                if (now - chatEventAt >= 2f &&
                    now - chatReadAt >= 2f)
                {
                    chatUnread = fresh;
                    ChatChanged?.Invoke();
                }
                // The events report the state instantly; the bootstrap still came through the same reconnect.
                if (now - chatWindowAt < 1f) chatWanted = true;
            }
        }

        void ResetChat()
        {
            // This is computed before clearing so that ChatChanged fires only when a list, a
            // queue, a thread or an unread count was actually showing.
            bool flips = Chat != null || Blocks != null || chatOutgoing.Count > 0 ||
                chatThreads.Count > 0 || chatUnread > 0;
            Chat = null;
            Blocks = null;
            BlocksFailed = false;
            ChatLoading = false;
            ChatError = "";
            chatUnread = 0;
            SetMuted("");
            chatWanted = blocksStale = blocksLoading = false;
            // -100 serves as "long ago": time differences taken against Time.unscaledTime then
            // count as expired.
            chatLoadStartedAt = blocksLoadedAt = -100;
            // Zero opens the quiet period, the send gate and the read gate at once.
            chatQuietUntil = nextSendAt = nextReadAt = 0;
            chatCommands = 0; chatCommandAt = -100;
            viewingUid = ""; viewingAtEnd = false;
            unreadByPeer.Clear();
            chatThreads.Clear();
            chatReadSent.Clear();
            chatIncomingSeen.Clear();
            chatCounted.Clear();
            chatOutgoing.Clear();
            // The bump is made even though the queue is now empty, so a list cached by
            // ChatOutgoingTo for any uid is rebuilt.
            outgoingVersion++;
            if (flips) ChatChanged?.Invoke();
        }

        void TickChat()
        {
            // Each step checks its own gates, so calling all three every tick is harmless when
            // there is nothing to do.
            TickChatLoad();
            TickChatSend();
            TickChatRead();
        }

        public void ReadAllChat(Action<string> completed)
        {
            // Without a chat server the callback runs at once, before any coroutine starts.
            if (!CanChat) { completed(ChatNoServer); return; }
            StartCoroutine(ReadAllRoutine(completed));
        }

        IEnumerator ReadAllRoutine(Action<string> completed)
        {
            // If friendsSession changes while the request waits, the reply belongs to another
            // account, so the caller gets the account-changed message instead.
            int session = friendsSession;
            ChatDialogsReply reply = null;
            string error = null;
            long status = 0L;
            // chatCommands counts chat commands in flight. The chat.dialog case in HandleChat
            // ignores dialog events while it is above zero and for 1 second after chatCommandAt,
            // because the command's own reply updates the list.
            chatCommands++;
            yield return Http("/api/chat/read-all", new AccountRequest(), (body, code) =>
            {
                status = code;
                // Any status other than 200 is parsed as an AccountReply only to pick up the
                // server's error code.
                if (code == 200L) reply = Parse<ChatDialogsReply>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            if (session != friendsSession)
            {
                completed("Аккаунт изменился. Повторите действие.");
                yield break;
            }
            chatCommands--;
            chatCommandAt = Time.unscaledTime;
            LimitedChat(status);
            if (status == 200L && reply != null)
            {
                // Marking this as a chat event stops ChatAfterBootstrap from overwriting the
                // unread total with an older snapshot for the next 2 seconds.
                chatEventAt = Time.unscaledTime;
                ApplyDialogs(reply);
                ChatError = "";
                ChatChanged?.Invoke();
                completed(null);
            }
            else completed(error ?? FriendFailure(status));
        }

        // The blocks list updates from the reply (repeat requests included): no re-download.
        public void BlockPlayer(string uid, Action<string> completed)
        {
            if (!CanChat) { completed(ChatNoServer); return; }
            StartCoroutine(BlockRoutine("/api/chat/block", uid, true, completed));
        }

        public void UnblockPlayer(string uid, Action<string> completed)
        {
            if (!CanChat) { completed(ChatNoServer); return; }
            StartCoroutine(BlockRoutine("/api/chat/unblock", uid, false, completed));
        }

        /// <summary>
        /// Serves both block and unblock: path picks the endpoint, and block picks the local
        /// follow-up once the reply arrives.
        /// </summary>
        IEnumerator BlockRoutine(string path, string uid, bool block, Action<string> completed)
        {
            int session = friendsSession;
            ChatBlocksReply reply = null;
            string error = null;
            long status = 0L;
            chatCommands++;
            yield return Http(path, new FriendUidRequest { uid = uid }, (body, code) =>
            {
                status = code;
                if (code == 200L) reply = Parse<ChatBlocksReply>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            if (session != friendsSession)
            {
                completed("Аккаунт изменился. Повторите действие.");
                yield break;
            }
            chatCommands--;
            chatCommandAt = Time.unscaledTime;
            LimitedChat(status);
            if (status != 200L || reply == null)
            {
                completed(error ?? FriendFailure(status));
                yield break;
            }
            // A missing list becomes an empty array so readers of Blocks can iterate it without
            // null checks.
            if (reply.blocked == null) reply.blocked = new FriendInfo[0];
            Blocks = reply;
            blocksLoadedAt = Time.unscaledTime;
            blocksStale = false;
            if (block)
            {
                // Blocked means the writing stops on our side: unreads hidden, dialogs closed.
                if (unreadByPeer.TryGetValue(uid, out int hidden))
                {
                    // The peer's hidden unreads leave the total, clamped at zero. Example: 5 in
                    // total with 2 from this peer gives 3, and 7 from this peer gives 0.
                    chatUnread = Mathf.Max(0, chatUnread - hidden);
                    unreadByPeer.Remove(uid);
                }
                if (Chat != null)
                    Chat.dialogs = Array.FindAll(Chat.dialogs, d => d.peer.uid != uid);
                chatThreads.Remove(uid);
                chatReadSent.Remove(uid);
                chatIncomingSeen.Remove(uid);
                // Queued or failed messages to the blocked peer are discarded; the version is
                // bumped only when something was removed.
                if (chatOutgoing.RemoveAll(o => o.to == uid) > 0) outgoingVersion++;
                RefreshFriends();
            }
            else chatWanted = true;
            ChatChanged?.Invoke();
            completed(null);
        }

        // The blocked list is loaded from its own endpoint.
        public void RefreshBlocks(bool force)
        {
            // Nothing is loaded without chat, while a load is running or during the quiet period.
            if (!CanChat || blocksLoading || Time.unscaledTime < chatQuietUntil) return;
            // Without force the list is kept while it is held, has not been marked stale by a
            // chat.dialog event and is at most 10 seconds old. Example: loaded at 100, a call at
            // 108 is skipped and a call at 111 reloads.
            if (!force && Blocks != null && !blocksStale &&
                Time.unscaledTime - blocksLoadedAt <= 10f) return;
            StartCoroutine(BlocksRoutine());
        }

        IEnumerator BlocksRoutine()
        {
            blocksLoading = true;
            int session = friendsSession;
            ChatBlocksReply reply = null;
            long status = 0L;
            yield return Http("/api/chat/blocks", null, (body, code) =>
            {
                status = code;
                if (code == 200L) reply = Parse<ChatBlocksReply>(body);
            });
            if (session != friendsSession) yield break;
            blocksLoading = false;
            LimitedChat(status);
            if (status == 200L && reply != null)
            {
                if (reply.blocked == null) reply.blocked = new FriendInfo[0];
                Blocks = reply;
                BlocksFailed = false;
                blocksStale = false;
                blocksLoadedAt = Time.unscaledTime;
            }
            else BlocksFailed = true;
            ChatChanged?.Invoke();
        }

        public void ReportChat(long messageId, string reason, Action<ChatReportReply> completed)
        {
            // Errors reach the caller inside ChatReportReply.error instead of as a separate
            // argument.
            if (!CanChat) { completed(new ChatReportReply { error = ChatNoServer }); return; }
            StartCoroutine(ReportRoutine(messageId, reason, completed));
        }

        IEnumerator ReportRoutine(long messageId, string reason, Action<ChatReportReply> completed)
        {
            int session = friendsSession;
            ChatReportReply reply = null;
            string error = null;
            long status = 0L;
            yield return Http("/api/chat/report",
                new ChatReportRequest { messageId = messageId, reason = reason ?? "" }, (body, code) =>
                {
                    status = code;
                    if (code == 200L) reply = Parse<ChatReportReply>(body);
                    else error = Parse<AccountReply>(body)?.error;
                });
            if (session != friendsSession)
            {
                completed(new ChatReportReply { error = "Аккаунт изменился. Повторите действие." });
                yield break;
            }
            LimitedChat(status);
            // Success needs status 200, a parsed reply and a non-empty uid; otherwise a reply
            // carrying only the error text is returned.
            completed(status == 200L && reply != null && !string.IsNullOrEmpty(reply.uid)
                ? reply
                : new ChatReportReply { error = error ?? FriendFailure(status) });
        }

        // Modern clients do not send emoji as text: the shortcut inputs already skip them.
        public static string StripChatEmoji(string text)
        {
            // Null and empty input both give an empty string, never null.
            if (string.IsNullOrEmpty(text)) return "";
            var result = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Surrogate pairs carry most emoji: both halves are dropped.
                if (char.IsSurrogate(c)) continue;
                // Emoji outside the pair range: dingbats, misc symbols,
                // variation selector, zero-width joiner, noncharacters.
                if ((c >= '✀' && c <= '➿') || (c >= '☀' && c <= '⛿') ||
                    c == '\xfe0f' || c == '\x200d' || c == '\ufffe' || c == '\uffff') continue;
                // Each half of a surrogate pair is dropped on its own, so every character outside
                // the Basic Multilingual Plane is removed, not only emoji.
                result.Append(c);
            }
            return result.ToString();
        }

        // Emoji stripped, invisible code points removed (marks, bidi overrides, format characters),
        // whitespace and controls folded into spaces: a name cannot hide with invisible padding.
        public static string CleanChatText(string text)
        {
            // Steps in order: strip emoji, compose, drop non-spacing marks and format characters,
            // fold controls and whitespace into single spaces, then trim. Example: "  a\t\tb  "
            // becomes "a b".
            if (string.IsNullOrEmpty(text)) return "";
            string decomposed = StripChatEmoji(text);
            // Composed form: a letter and its accent become one character before marks are dropped.
            try { decomposed = decomposed.Normalize(System.Text.NormalizationForm.FormC); }
            catch (Exception) { }
            var letters = new System.Text.StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                var category = char.GetUnicodeCategory(c);
                if (category != System.Globalization.UnicodeCategory.NonSpacingMark &&
                    category != System.Globalization.UnicodeCategory.Format) letters.Append(c);
            }
            var result = new System.Text.StringBuilder(letters.Length);
            foreach (char c in letters.ToString())
            {
                char n = char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c;
                // A space is appended only after a non-space, so leading spaces disappear and runs
                // collapse into one.
                if (n != ' ' || result.Length > 0 && result[result.Length - 1] != ' ') result.Append(n);
            }
            // At most one trailing space can remain after the loop, so one decrement trims it.
            if (result.Length > 0 && result[result.Length - 1] == ' ') result.Length--;
            return result.ToString();
        }

        public static string ChatErrorText(string error, string until)
        {
            // A null or unknown code falls through to the generic server-unavailable text.
            switch (error)
            {
            case "not_friend":
                return "Вы больше не друзья";
            case "blocked":
                return "Вы заблокировали этого игрока";
            case "muted":
                // until is read as UTC and shown in local time using RiftText.Culture's short
                // date-time pattern "g"; if it cannot be parsed, the message has no end time.
                if (!DateTime.TryParse(until, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var end))
                    return "Чат недоступен";
                return "Чат недоступен до " +
                    end.ToLocalTime().ToString("g", BrineTix.Localization.RiftText.Culture);
            case "rate":
                return "Слишком часто, подождите";
            case "too_long":
                return "Сообщение длиннее 300 знаков";
            case "empty":
                return "Пустое сообщение";
            case "emote":
                return "Эта эмоция ещё не открыта";
            case "away":
                return "Игрок недоступен";
            default:
                return "Сервер недоступен, попробуйте позже";
            }
        }

        /// <summary>
        /// Only queues the message and returns true; TickChatSend sends it later. It returns false
        /// for an empty uid, for nothing left to send after cleaning, or for cleaned text longer
        /// than ChatMaxLength.
        /// </summary>
        public bool SendChat(string uid, string text, string emote)
        {
            emote = emote ?? "";
            text = CleanChatText(text);
            if (string.IsNullOrEmpty(uid) || (text.Length == 0 && emote.Length == 0) || text.Length > ChatMaxLength) return false;
            // An emote takes priority: any text sent along with it is discarded.
            if (emote.Length > 0) text = "";
            // The GUID id is what chat.ack and chat.error carry back in m.id to find this entry.
            chatOutgoing.Add(new ChatOutgoing
            {
                id = Guid.NewGuid().ToString(), to = uid, text = text, emote = emote,
                state = "queued", createdUtc = DateTime.UtcNow
            });
            outgoingVersion++;
            ChatChanged?.Invoke();
            return true;
        }

        public void RetryChat(string id)
        {
            var item = chatOutgoing.Find(o => o.id == id);
            // Only failed, non-expired entries can be retried; expired ones are those TickChatSend
            // aged past ChatKeep.
            if (item == null || item.state != "failed" || item.expired) return;
            item.state = "queued";
            item.error = "";
            outgoingVersion++;
            ChatChanged?.Invoke();
        }

        // One message in flight; the next waits for its reply.
        void TickChatSend()
        {
            float now = Time.unscaledTime;
            bool changed = false;
            var active = chatOutgoing.Find(o => o.state == "sending");
            // No reply within the timeout: give the message up instead of blocking the queue forever.
            if (active != null)
            {
                // The 10-second timeout only runs while NotifyReady. Example: sent at 50.0 and
                // still waiting at 60.5, the entry fails and the next send waits until 61.5.
                if (NotifyReady && now - active.sentAt > 10f)
                {
                    active.state = "failed";
                    active.error = "Нет ответа сервера";
                    nextSendAt = now + 1f;
                    outgoingVersion++;
                    ChatChanged?.Invoke();
                }
                // While any message is sending, nothing else goes out.
                return;
            }
            // Offline holds the messages; sending resumes inside the usual rate limit.
            if (!ChatOnline || now < nextSendAt) return;
            ChatOutgoing next;
            // Queued entries older than ChatKeep are expired in list order until the first fresh
            // one; if every entry expires, next ends up null and nothing is sent.
            while ((next = chatOutgoing.Find(o => o.state == "queued")) != null)
            {
                if (DateTime.UtcNow - next.createdUtc <= ChatKeep) break;
                next.state = "failed";
                next.expired = true;
                next.error = "Не отправлено";
                changed = true;
            }
            if (next != null)
            {
                // The command goes over the notify channel; sentAt starts the timeout that the
                // branch above checks.
                notify.Send(JsonUtility.ToJson(new ChatSendCommand
                {
                    id = next.id, to = next.to, text = next.text, emote = next.emote
                }));
                next.state = "sending";
                next.sentAt = now;
                changed = true;
            }
            if (changed)
            {
                outgoingVersion++;
                ChatChanged?.Invoke();
            }
        }

        public IReadOnlyList<ChatOutgoing> ChatOutgoingTo(string uid)
        {
            // The cached list is rebuilt only when the version or the uid changes, so repeated
            // calls between changes return the same list instance.
            if (listedVersion != outgoingVersion || listedUid != uid || listedOutgoing == null)
            {
                listedOutgoing = chatOutgoing.FindAll(o => o.to == uid);
                listedVersion = outgoingVersion;
                listedUid = uid;
            }
            return listedOutgoing;
        }

        void HandleChat(NotifyMessage m)
        {
            float now = Time.unscaledTime;
            // Every chat event is recorded here; ChatAfterBootstrap reads this time when deciding
            // whether to trust the snapshot's unread total.
            chatEventAt = now;
            switch (m.type)
            {
            case "chat.ack":
            {
                // Each ack or error opens the next send after 1 second.
                nextSendAt = now + 1f;
                int sent = chatOutgoing.FindIndex(o => o.id == m.id);
                if (sent >= 0) chatOutgoing.RemoveAt(sent);
                var message = m.message;
                // The server's copy of the sent message goes into the thread only if that thread
                // is loaded, while the dialog row is updated either way.
                if (message != null && message.id > 0 && !string.IsNullOrEmpty(message.to))
                {
                    if (chatThreads.TryGetValue(message.to, out var thread))
                        MergeMessage(thread.messages, message);
                    TouchRow(message.to, message);
                }
                outgoingVersion++;
                ChatChanged?.Invoke();
                break;
            }
            case "chat.error":
            {
                nextSendAt = now + 1f;
                var failed = chatOutgoing.Find(o => o.id == m.id);
                if (failed != null)
                {
                    failed.state = "failed";
                    failed.error = ChatErrorText(m.error, m.until);
                }
                // muted stores the end time; not_friend refreshes friends because the relationship
                // changed.
                if (m.error == "muted") SetMuted(m.until);
                else if (m.error == "not_friend") RefreshFriends();
                outgoingVersion++;
                ChatChanged?.Invoke();
                break;
            }
            case "chat.message":
            {
                var message = m.message;
                if (message == null || message.id <= 0) break;
                bool outgoing = message.from == Uid;
                // Threads are keyed by the other party, whichever side wrote the message.
                string threadKey = outgoing ? message.to : message.from;
                if (string.IsNullOrEmpty(threadKey)) break;
                bool known = false;
                if (chatThreads.TryGetValue(threadKey, out var thread))
                    known = !MergeMessage(thread.messages, message);
                if (!outgoing)
                {
                    if (!chatIncomingSeen.TryGetValue(threadKey, out long seen) || seen < message.id)
                        chatIncomingSeen[threadKey] = message.id;
                    // TryAdd fails for an id already counted, so a replayed event never adds
                    // twice. The count only rises when the dialog is not open or not scrolled to
                    // its end. Example: peer open but scrolled up, their count goes 2 to 3 and the
                    // total 5 to 6.
                    if (!known && chatCounted.TryAdd(message.id, threadKey))
                    {
                        if (OpenDialog != threadKey || !viewingAtEnd)
                        {
                            int had = unreadByPeer.TryGetValue(threadKey, out var have) ? have : 0;
                            unreadByPeer[threadKey] = had + 1;
                            chatUnread++;
                        }
                    }
                }
                TouchRow(threadKey, message);
                // A dialog list that is already loading may not include this message, so another
                // one is requested.
                if (ChatLoading) chatWanted = true;
                ChatChanged?.Invoke();
                break;
            }
            case "chat.read":
                if (string.IsNullOrEmpty(m.peer)) break;
                chatReadSent.TryGetValue(m.peer, out long sentMark);
                // The stored mark only moves forward: the larger of the held mark and upTo is
                // kept.
                chatReadSent[m.peer] = Math.Max(sentMark, m.upTo);
                // Messages newer than the read mark are still unread: a fresh dialog list brings the counts.
                if (KnownIncoming(m.peer) > m.upTo) chatWanted = true;
                else ApplyRead(m.peer);
                ChatChanged?.Invoke();
                break;
            case "chat.dialog":
                // New contacts and first messages from strangers arrive only through the dialog list.
                if (chatCommands == 0 && now - chatCommandAt > 1f)
                {
                    chatWanted = true;
                    blocksStale = true;
                }
                break;
            }
        }

        IEnumerator HistoryRoutine(ChatThread thread, bool older, long before)
        {
            int session = friendsSession;
            ChatHistoryReply reply = null;
            string error = null;
            long status = 0L;
            // The peer uid is escaped for the query; before is added only when positive, so 0 asks
            // for the newest page.
            string path = "/api/chat/history?peer=" + Uri.EscapeDataString(thread.peer.uid) +
                (before > 0 ? "&before=" + before : "");
            yield return Http(path, null, (body, code) =>
            {
                status = code;
                if (code == 200L) reply = Parse<ChatHistoryReply>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            if (session != friendsSession) yield break;
            thread.loading = false;
            LimitedChat(status);
            if (status == 200L && reply != null)
            {
                var messages = reply.messages ?? new ChatMessageInfo[0];
                // The fresh page starts past the tail we hold: the gap cannot be bridged, the history restarts.
                bool restart = !older && thread.loaded && reply.more && messages.Length > 0 &&
                    thread.messages.Count > 0 && messages[0].id > thread.messages[thread.messages.Count - 1].id;
                // Example: ids 10 to 20 are held and a fresh page starts at 35 with more set; ids
                // 21 to 34 may be missing, so the thread is cleared and rebuilt from this page.
                if (restart) thread.messages.Clear();
                bool first = !thread.loaded;
                foreach (var message in messages) MergeMessage(thread.messages, message);
                // A refresh of the newest page keeps the old more flag, because that flag
                // describes older pages the refresh did not fetch.
                if (older || first || restart) thread.more = reply.more;
                if (reply.peer != null && !string.IsNullOrEmpty(reply.peer.uid)) thread.peer = reply.peer;
                thread.loaded = true;
                thread.error = "";
                thread.failedAt = -100;
            }
            else
            {
                // Status 0 means no HTTP answer, so it gets the connection message instead of
                // FriendFailure.
                thread.error = error ?? (status == 0L
                    ? "Не удалось загрузить переписку. Проверьте соединение."
                    : FriendFailure(status));
                // A 429 does not record a failure time, so rate limiting is not stored as a load
                // failure.
                if (status != 429L) thread.failedAt = Time.unscaledTime;
            }
            ChatChanged?.Invoke();
            // A reload requested while this load ran is started now, with the failure time
            // cleared.
            if (thread.refreshPending)
            {
                thread.refreshPending = false;
                thread.failedAt = -100;
                LoadChatHistory(thread.peer.uid, false);
            }
        }

        // Keeps the list sorted by id; false when the message is already there.
        static bool MergeMessage(List<ChatMessageInfo> list, ChatMessageInfo m)
        {
            // Null or non-positive ids are rejected like duplicates.
            if (m == null || m.id <= 0) return false;
            int at = 0, last = list.Count;
            // Lower-bound binary search. Example: [3,7,9] with 8: mid 1 (7<8) sets at to 2, mid 2
            // (9>=8) sets last to 2, and 8 goes in at 2, giving [3,7,8,9]; inserting 7 instead
            // finds 7 at index 1 and returns false.
            while (at < last)
            {
                int mid = (at + last) >> 1;
                if (list[mid].id < m.id) at = mid + 1; else last = mid;
            }
            if (at < list.Count && list[at].id == m.id) return false;
            list.Insert(at, m);
            return true;
        }

        /// <summary>
        /// null when no dialog list is held or the peer has no row.
        /// </summary>
        ChatDialogInfo DialogRow(string peer) =>
            Chat != null ? Array.Find(Chat.dialogs, d => d.peer.uid == peer) : null;

        // The newest message from the peer seen anywhere: events, the dialog row, the loaded thread.
        long KnownIncoming(string peer)
        {
            long known = chatIncomingSeen.TryGetValue(peer, out long seen) ? seen : 0;
            var row = DialogRow(peer);
            if (row != null && row.last.from == peer) known = Math.Max(known, row.last.id);
            // Threads are sorted by ascending id, so the scan from the end stops at the peer's
            // newest message.
            if (chatThreads.TryGetValue(peer, out var thread))
                for (int i = thread.messages.Count - 1; i >= 0; i--)
                    if (thread.messages[i].from == peer)
                    {
                        known = Math.Max(known, thread.messages[i].id);
                        break;
                    }
            return known;
        }

        void ApplyRead(string peer)
        {
            if (unreadByPeer.TryGetValue(peer, out int unread))
            {
                chatUnread = Mathf.Max(0, chatUnread - unread);
                // The peer's entry is set to zero rather than removed; TouchRow then reads zero
                // for the row.
                unreadByPeer[peer] = 0;
            }
            // Without a dialog list the row counts cannot be cleared here, so a list is requested.
            if (Chat == null) chatWanted = true;
            var row = DialogRow(peer);
            if (row != null) row.unread = 0;
        }

        // The dialog row takes the newest message and moves to the top; an unknown dialog needs a fresh list.
        void TouchRow(string peer, ChatMessageInfo message)
        {
            var row = DialogRow(peer);
            if (row == null)
            {
                chatWanted = true;
                return;
            }
            // An older or replayed message does not replace the row's last message or move the
            // row; an equal id replaces it, so a server copy updates the row.
            if (message.id >= row.last.id)
            {
                row.last = message;
                var rows = new List<ChatDialogInfo>(Chat.dialogs);
                rows.Remove(row);
                rows.Insert(0, row);
                Chat.dialogs = rows.ToArray();
            }
            // The row's badge always comes from unreadByPeer, whether the row moved or not.
            row.unread = unreadByPeer.TryGetValue(peer, out int unread) ? unread : 0;
        }

        // The open dialog, scrolled to its end, marks the peer's latest message read; at most once a second.
        void TickChatRead()
        {
            string open = OpenDialog;
            float now = Time.unscaledTime;
            // Marks are sent only for the open, loaded dialog while scrolled to its end and
            // online, and at most once a second.
            if (open.Length == 0 || !viewingAtEnd || !ChatOnline || now < nextReadAt ||
                !chatThreads.TryGetValue(open, out var thread)) return;
            long upTo = 0;
            for (int i = thread.messages.Count - 1; i >= 0; i--)
                if (thread.messages[i].from == open)
                {
                    upTo = thread.messages[i].id;
                    break;
                }
            // Nothing is sent when the peer has no message in the thread, or when a mark at least
            // as high was already sent.
            if (upTo == 0 || chatReadSent.TryGetValue(open, out long sent) && sent >= upTo) return;
            chatReadSent[open] = upTo;
            // chatReadAt makes ChatAfterBootstrap hold back the snapshot's unread total for 2
            // seconds.
            chatReadAt = now;
            nextReadAt = now + 1f;
            notify.Send(JsonUtility.ToJson(new ChatReadCommand { peer = open, upTo = upTo }));
            // The unread is cleared locally straight away, before the server confirms anything.
            ApplyRead(open);
            ChatChanged?.Invoke();
        }

        /// <summary>
        /// A missing snapshot or capabilities counts as false.
        /// </summary>
        public bool DevTools => Ready && (Snapshot?.capabilities?.devTools ?? false);

        public BrineTix.Core.DailySeries DailySeries
        {
            get
            {
                // When there is no progress entry for the server day, a blank series for that day
                // is returned, so callers never get null; with no snapshot the day is empty.
                var series = Progress.daily?.For(Snapshot?.serverDay ?? "");
                if (series == null)
                    series = new BrineTix.Core.DailySeries { day = Snapshot?.serverDay ?? "" };
                return series;
            }
        }

        public DateTime NextDayReset
        {
            get
            {
                // The reset time is read as UTC; a missing or unparseable value falls back to the
                // next UTC midnight.
                if (DateTime.TryParse(Snapshot?.nextDayResetAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var reset))
                    return reset;
                return DateTime.UtcNow.Date.AddDays(1);
            }
        }

        public void OpenChest(string chestId, int rewardLevel, string source, Action<ChestOpenReply, string> complete)
        {
            OpenChests(chestId, rewardLevel, source, 1, complete);
        }

        public void OpenChests(string chestId, int rewardLevel, string source, int quantity, Action<ChestOpenReply, string> complete)
        {
            // -1 is written before any early return, so a status from an earlier open never
            // appears as this call's result.
            ChestOpenStatus = -1L;
            if (!Ready || Busy) { complete(null, "Дождитесь соединения с сервером."); return; }
            if (quantity < 1 || quantity > 10) { complete(null, "За раз можно открыть от 1 до 10 сундуков."); return; }
            if (quantity > 1 && Snapshot?.capabilities?.chestBatch != true)
            {
                complete(null, "Обновите сервер для открытия нескольких сундуков одним запросом.");
                return;
            }
            // The requestId is created once, and a retry in OpenChestRoutine sends the same
            // request object with the same id.
            StartCoroutine(OpenChestRoutine(new ChestOpenRequest
            {
                chestId = chestId, rewardLevel = rewardLevel, source = source ?? "",
                quantity = quantity, requestId = Guid.NewGuid().ToString()
            }, complete));
        }

        // A lost reply may hide an opened chest: the same request is repeated once, then the player is told.
        IEnumerator OpenChestRoutine(ChestOpenRequest request, Action<ChestOpenReply, string> complete)
        {
            Busy = true;
            ChestOpenReply reply = null;
            long status = 0L;
            // At most two attempts, and the second only follows a status of 0 or 500 and above.
            // Example: a first 503 is retried, a first 400 ends the loop.
            for (int attempt = 0; attempt < 2 && status != 200L && (status == 0L || status >= 500L); attempt++)
                yield return Http("/api/chests/open", request, (body, code) =>
                {
                    status = code;
                    reply = Parse<ChestOpenReply>(body);
                });
            Busy = false;
            ChestOpenStatus = status;
            // A status of 0 or 500 and above after the loop means the outcome is unknown, so the
            // player gets ChestLostAnswer rather than a plain failure.
            bool lost = status == 0L || status >= 500L;
            if (status == 200L) complete(reply, null);
            else complete(null, lost ? ChestLostAnswer : reply?.error ?? "Нет ответа сервера. Сундук не открыт.");
        }

        public void RefreshSnapshot()
        {
            // Ignored unless ready and idle, so it never overlaps another Busy operation.
            if (Ready && !Busy) StartCoroutine(Refresh());
        }

        IEnumerator Refresh()
        {
            Busy = true;
            yield return Bootstrap();
            Busy = false;
            // The next probe is pushed 20 seconds after this refresh.
            nextProbe = Time.unscaledTime + 20f;
            Changed?.Invoke();
        }

        public void DevDaily(string result, Action<string> complete)
        {
            // Both dev endpoints need the server's devTools capability and an idle client.
            if (!DevTools || Busy)
            {
                complete("Отладка недоступна: нужен dev-сервер с TD_DEV_TOOLS=true.");
                return;
            }
            StartCoroutine(ProfileMutation("/api/dev/daily-series", new DevDailyRequest { result = result }, complete));
        }

        public void DevGrantChest(string quality, int arena, Action<string> complete)
        {
            if (!DevTools || Busy)
            {
                complete("Отладка недоступна: нужен dev-сервер с TD_DEV_TOOLS=true.");
                return;
            }
            StartCoroutine(ProfileMutation("/api/dev/grant-chest", new DevChestRequest { quality = quality, arena = arena }, complete));
        }

        public bool ConsentSending => consentSending;

        void ConsentAfterBootstrap()
        {
            var server = Snapshot?.consent;
            // The local accepted version, marketing choice and unsent flag are compared with the
            // server's copy; with no server consent, an empty version and marketing false are
            // passed.
            var verdict = BrineTix.Core.ConsentPolicy.AfterBootstrap(
                PrivacyConsent.AcceptedVersion, PrivacyConsent.Marketing, PrivacyConsent.Unsent,
                server?.privacyVersion ?? "", server != null && server.marketing,
                "2026-12-03");
            // Three verdicts act: take the server's marketing choice, send the local consent, or
            // post an acceptance whose marketing value comes from AcceptanceMarketing; any other
            // verdict changes nothing.
            if (verdict == BrineTix.Core.ConsentSync.AdoptServer)
            {
                PrivacyConsent.AdoptServerMarketing(server.marketing);
                Debug.Log("[Consent] marketing taken from the server: " + server.marketing);
            }
            else if (verdict == BrineTix.Core.ConsentSync.Send) SendConsent();
            else if (verdict == BrineTix.Core.ConsentSync.SendAcceptance && !consentSending && isActiveAndEnabled)
                StartCoroutine(PostConsent(PrivacyConsent.AcceptedVersion,
                    BrineTix.Core.ConsentPolicy.AcceptanceMarketing(server?.privacyVersion, server != null && server.marketing), false));
        }

        public void SendConsent()
        {
            // Only an unsent consent with a valid accepted version is posted, once at a time,
            // while ready and active.
            if (consentSending || !Ready || !isActiveAndEnabled || !PrivacyConsent.Unsent ||
                !BrineTix.Core.ConsentPolicy.ValidVersion(PrivacyConsent.AcceptedVersion)) return;
            StartCoroutine(PostConsent(PrivacyConsent.AcceptedVersion, PrivacyConsent.Marketing, true));
        }
    }
}
