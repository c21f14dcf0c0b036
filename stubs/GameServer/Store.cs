// Stand-in for the game's server (the real one can't be had): the accounts and what they share (friends, chat, email
// codes, error reports, feedback), in memory. Every read or change happens under Store.Gate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BrineTix.Core;
using BrineTix.Diagnostics;

namespace BrineTix.Server
{
    /// <summary>One account as the server holds it: the profile and progress the client reads in its bootstrap, and
    /// the server-side records its rules read (claims, counts, friends).</summary>
    sealed class Account
    {
        public AccountProfile profile;
        public ProfileProgress progress = new ProfileProgress();
        public string guestSecret = "", deletionAt = "";
        public AccountConsent consent = new AccountConsent();
        /// <summary>Presence the notify socket sets: "online", "battle"; anything else reads as offline.</summary>
        public string status = "";
        /// <summary>A running online match seat (/api/match/active), set by the match socket.</summary>
        public AccountClient.ActiveMatchSeat seat;
        /// <summary>Replies already given, by request id, so a repeated purchase is answered, not charged twice.</summary>
        public readonly Dictionary<string, string> answered = new Dictionary<string, string>();
        /// <summary>Shop chests bought, by "period key|chest id".</summary>
        public readonly Dictionary<string, int> shopUsed = new Dictionary<string, int>();
        public readonly Dictionary<(string period, string id), QuestProgress> quests = new Dictionary<(string, string), QuestProgress>();
        public readonly HashSet<string> normsClaimed = new HashSet<string>(), passClaimed = new HashSet<string>(),
            achievementsClaimed = new HashSet<string>(), loginDays = new HashSet<string>();
        public readonly HashSet<int> seasonsClaimed = new HashSet<int>(), guardianGranted = new HashSet<int>();
        public readonly AchievementFacts facts = new AchievementFacts();
        public long passXp, guardianXp;
        public string passTier = BattlePassRules.Free, passDay = "", relic = "", riftDay = "";
        public int passToday, riftToday;
        public bool guardianNotice, eventGoalSeen, eventGoalGranted;
        public readonly Dictionary<string, int> eventBought = new Dictionary<string, int>();
        public readonly HashSet<string> friends = new HashSet<string>(), incoming = new HashSet<string>(),
            outgoing = new HashSet<string>(), blocked = new HashSet<string>();
        /// <summary>Per peer uid, the last message id this account has read.</summary>
        public readonly Dictionary<string, long> readUpTo = new Dictionary<string, long>();
        /// <summary>The training run started and kept alive by its heartbeat.</summary>
        public string training = "";
        public DateTime trainingSeen;
    }

    /// <summary>An email code asked for and not yet entered.</summary>
    sealed class EmailChallenge
    {
        public string id, email, nickname, code, linkTo;
        public DateTime expires;
        public int tries;
    }

    static partial class Store
    {
        public static readonly object Gate = new object();
        static readonly Dictionary<string, Account> s_ByToken = new Dictionary<string, Account>();
        public static readonly List<Account> Accounts = new List<Account>();
        public static readonly Dictionary<string, EmailChallenge> Challenges = new Dictionary<string, EmailChallenge>();
        public static readonly List<ChatMessageInfo> Chat = new List<ChatMessageInfo>();
        public static readonly Dictionary<string, ErrorReport> Errors = new Dictionary<string, ErrorReport>();
        public static readonly Dictionary<string, FeedbackRequest> Feedback = new Dictionary<string, FeedbackRequest>();
        public static readonly HashSet<string> Reports = new HashSet<string>();

        /// <summary>The account whose access token this is, or null.</summary>
        public static Account ByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (Gate) return s_ByToken.TryGetValue(token, out var a) ? a : null;
        }

        public static Account ByUid(string uid) => Accounts.FirstOrDefault(a => a.profile.uid == uid);

        /// <summary>A new account with the starting profile.</summary>
        public static Account Create(string nickname)
        {
            var start = ServerRules.Current.start;
            var a = new Account { profile = new AccountProfile { id = Guid.NewGuid().ToString("N"), uid = NewUid(), nickname = nickname, freeRenames = 1, coins = start.coins, crystals = start.crystals } };
            Accounts.Add(a);
            return a;
        }

        /// <summary>A fresh access token for the account.</summary>
        public static string Issue(Account a)
        {
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            s_ByToken[token] = a;
            return token;
        }

        public static void Revoke(string token) => s_ByToken.Remove(token ?? "");

        /// <summary>The public id players exchange to find each other: 10 characters, as the friends form takes it.</summary>
        static string NewUid()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string uid;
            do uid = RandomNumberGenerator.GetString(letters, 10);
            while (ByUid(uid) != null);
            return uid;
        }

        /// <summary>A nickname nobody holds yet (case aside).</summary>
        public static bool Free(string nickname, Account except = null) =>
            !Accounts.Any(a => a != except && string.Equals(a.profile.nickname, nickname, StringComparison.OrdinalIgnoreCase));

        /// <summary>Records a chat line from one account to another, as the notify socket's chat.send does; null and
        /// the error code (the client's ChatErrorText codes) when it may not be sent.</summary>
        public static ChatMessageInfo SendChat(Account from, string to, string text, string emote, out string error)
        {
            var peer = ByUid(to);
            text = AccountClient.CleanChatText(text);
            emote ??= "";
            error = peer == null || peer.blocked.Contains(from.profile.uid) ? "away" : !from.friends.Contains(to) ? "not_friend" : from.blocked.Contains(to) ? "blocked"
                : text.Length == 0 && emote.Length == 0 ? "empty" : text.Length > AccountClient.ChatMaxLength ? "too_long"
                : emote.Length > 0 && !ProfileCatalog.OwnsEmote(from.progress, emote) ? "emote" : null;
            if (error != null) return null;
            var message = new ChatMessageInfo { id = Chat.Count + 1, from = from.profile.uid, to = to, text = emote.Length > 0 ? "" : text, emote = emote, at = Http.Stamp(DateTime.UtcNow) };
            Chat.Add(message);
            return message;
        }
    }
}
