/*
 * Polls server health and reacts to version or maintenance changes, keeps an estimate of the
 * server clock from HTTP Date headers, and persists a pending email-code challenge in PlayerPrefs.
 * It also holds the partial client's shared fields and the JsonUtility data shapes exchanged with
 * the server. HealthRoutine, NoteServerDate and the pending-code methods all work on state of one
 * AccountClient instance, and HealthRoutine raises Changed only when an outcome it tracks really
 * moved. Alongside sit three static helpers: a chest-table loader that runs before the first
 * scene, a PlayerPrefs-backed privacy-consent record, and a per-server session file store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using BrineTix.Core;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for one health poll; it returns early at three points, and only a successful,
        /// still-current reply that alters email availability, the update state or the maintenance
        /// object ends in Changed.
        /// </summary>
        private IEnumerator HealthRoutine()
        {
            // The flag is set and the next poll is pushed 20 seconds out before the request, so
            // the schedule already moves on while the request is in flight.
            healthChecking = true;
            nextHealth = Time.unscaledTime + 20f;
            // Snapshot of healthRevision; if it changes while the request is pending, this reply
            // is stale and is dropped, leaving healthChecking and nextHealth as they are.
            int revision = healthRevision;
            AccountReply health = null;
            long status = 0;
            string healthBody = "";
            // The callback keeps the parsed reply, the status code and the raw body; the raw body
            // is needed again below because version data is parsed from it separately.
            yield return Http("/health", null, (body, code) => { health = Parse<AccountReply>(body); status = code; healthBody = body; }, 0);
            if (revision != healthRevision) yield break;
            healthChecking = false;
            // Rescheduled again from completion time, so a slow request still gets a full
            // 20-second gap after it.
            nextHealth = Time.unscaledTime + 20f;
            // Anything other than HTTP 200 with status "ok", including an unparsable reply where
            // health is null, ends here without touching server state.
            if (status != 200 || health?.status != "ok") yield break;
            MaintenanceInfo oldMaintenance = Maintenance;
            // Versions reads rulesKey, balanceVersion and maintenance from the same body; it may
            // yield null, and each use below checks for that.
            HealthVersions parsed = Versions(healthBody);
            ServerApiVersion = health.apiVersion;
            // Coalesced even though the field defaults to "", because a JSON null can still land
            // in it.
            ServerRulesKey = parsed == null ? "" : parsed.rulesKey ?? "";
            bool mail = health.emailLogin;
            // Any API version other than 1 counts as a mismatch, e.g. apiVersion 2 gives api =
            // true and skips the balance check entirely.
            bool api = health.apiVersion != 1;
            // With an API mismatch the maintenance block is noted directly; otherwise it reaches
            // CheckBalance together with the rules key and balance version.
            if (api && parsed != null) NoteMaintenance(parsed.maintenance);
            // Only UpdateRequired raises a content update; InStep and Pending both leave content
            // false.
            bool content = !api && parsed != null && CheckBalance(parsed.rulesKey, parsed.balanceVersion, parsed.maintenance) == BalanceCheck.UpdateRequired;
            bool required = api || content;
            // True when no update is required, or when the reason already shown equals the one
            // this poll would set ("api" or "content").
            bool sameNotice = !required || UpdateReason == (api ? "api" : "content");
            // Nothing to do when email availability, the required flag, the reason and the
            // Maintenance object all match. ReferenceEquals means a replaced maintenance object
            // counts as a change even if its contents are equal.
            if (mail == EmailAvailable && required == UpdateRequired && sameNotice && ReferenceEquals(oldMaintenance, Maintenance)) yield break;
            EmailAvailable = mail;
            // An API mismatch wins over a content update; a stale update notice is cleared only
            // when one is currently set.
            if (api) RequireUpdate("api");
            else if (content) RequireUpdate("content");
            else if (UpdateRequired) ClearUpdate();
            // Listeners hear of this poll only once per real change, after all properties are
            // updated.
            Changed?.Invoke();
        }

        /// <summary>
        /// Local UTC shifted by the last measured offset; before any Date header has been noted the
        /// offset is zero, so this is plain device time, which ServerClockKnown reports.
        /// </summary>
        public DateTimeOffset ServerNow
        {
            get
            {
                TimeSpan offset = clockOffset.GetValueOrDefault();
                return DateTimeOffset.UtcNow + offset;
            }
        }
        public bool ServerClockKnown => clockOffset.HasValue;
        /// <summary>
        /// Estimates the server clock offset from one response's Date header and the request's send
        /// and receive times; each call replaces the previous offset rather than averaging.
        /// </summary>
        private void NoteServerDate(string header, DateTimeOffset sent, DateTimeOffset received)
        {
            // A missing header leaves the current offset, known or not, unchanged.
            if (string.IsNullOrEmpty(header)) return;
            DateTimeOffset remote;
            // The RFC 1123 form ("r") is tried first, then a general invariant parse; both assume
            // UTC, and if neither succeeds nothing changes.
            if (!DateTimeOffset.TryParseExact(header, "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out remote)
                && !DateTimeOffset.TryParse(header, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out remote)) return;
            // The server is taken to have stamped the reply at the midpoint of the round trip,
            // e.g. sent 10:00:00.000, received 10:00:00.400 gives 10:00:00.200.
            DateTimeOffset at = sent + TimeSpan.FromTicks((received - sent).Ticks / 2);
            // HTTP dates carry whole seconds, so 500 ms centres the stamp within its second. With
            // remote 10:00:05 and the midpoint above, the offset is 10:00:05.500 − 10:00:00.200 =
            // 5.3 s.
            clockOffset = (remote.AddMilliseconds(500) - at);
        }

        /// <summary>
        /// PlayerPrefs key for the pending code, scoped by storageKey so each stored account keeps
        /// its own entry.
        /// </summary>
        private string PendingCodeKey => storageKey + ".pendingCode";

        /// <summary>
        /// Stores an email-code challenge with absolute Unix-second deadlines, so a restart can
        /// resume entry of the code.
        /// </summary>
        public void SavePendingCode(string challengeId, string email, string nickname,
            bool link, int expiresIn, int resendAfter)
        {
            // Without a challenge id or a storage scope there is nothing meaningful to keep, so
            // nothing is written.
            if (string.IsNullOrEmpty(challengeId) || string.IsNullOrEmpty(storageKey)) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A non-positive lifetime falls back to 600 s and a negative resend delay becomes 0;
            // e.g. at now = 1000 with expiresIn 0 and resendAfter 30, expiresAt is 1600 and
            // resendAt 1030.
            var pending = new PendingEmailCode
            {
                challengeId = challengeId,
                email = email ?? "",
                nickname = nickname ?? "",
                link = link,
                expiresAt = now + (expiresIn > 0 ? expiresIn : 600),
                resendAt = now + Math.Max(0, resendAfter)
            };
            PlayerPrefs.SetString(PendingCodeKey, JsonUtility.ToJson(pending));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns the stored challenge only while it is still plausible; any invalid entry is
        /// deleted on the way out, so a later call finds no key and returns null cheaply.
        /// </summary>
        public PendingEmailCode LoadPendingCode()
        {
            if (string.IsNullOrEmpty(storageKey) || !PlayerPrefs.HasKey(PendingCodeKey)) return null;
            PendingEmailCode pending = Parse<PendingEmailCode>(PlayerPrefs.GetString(PendingCodeKey, ""));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Rejected when unparsable, without a challenge id, already expired, or expiring more
            // than 900 s from now; the upper bound also drops entries written under a clock that
            // later moved back.
            if (pending == null || string.IsNullOrEmpty(pending.challengeId)
                || pending.expiresAt <= now || pending.expiresAt > now + 900)
            {
                ClearPendingCode();
                return null;
            }
            return pending;
        }

        /// <summary>
        /// Removes the entry and saves, but skips both when there is no scope or no key, so no
        /// needless PlayerPrefs write happens.
        /// </summary>
        public void ClearPendingCode()
        {
            if (string.IsNullOrEmpty(storageKey) || !PlayerPrefs.HasKey(PendingCodeKey)) return;
            PlayerPrefs.DeleteKey(PendingCodeKey);
            PlayerPrefs.Save();
        }
        public string AchievementsError { get; private set; } = "";
        public string BalanceTarget { get; private set; } = "";
        /// <summary>
        /// Starts as an empty object rather than null; HealthRoutine compares this reference to
        /// detect whether a poll replaced it.
        /// </summary>
        public MaintenanceInfo Maintenance { get; private set; } = new MaintenanceInfo();
        public string PassError { get; private set; } = "";
        public string ChatError { get; private set; } = "";
        private string chatMutedText = "";
        private string viewingUid = "";
        private string listedUid = "";
        private DateTime chatMutedUtc = DateTime.MinValue;
        /// <summary>
        /// These timestamps start at -100 rather than 0, which on a clock starting at zero reads as
        /// a moment 100 seconds back.
        /// </summary>
        private float chatCommandAt = -100;
        private float chatLoadStartedAt = -100;
        private float chatEventAt = -100;
        private float chatReadAt = -100;
        private float chatWindowAt = -100;
        private float chatViewingAt = -100;
        private float blocksLoadedAt = -100;
        /// <summary>
        /// Unread counts and chat threads are keyed by peer uid.
        /// </summary>
        private readonly Dictionary<string, int> unreadByPeer = new Dictionary<string, int>();
        private readonly Dictionary<string, ChatThread> chatThreads = new Dictionary<string, ChatThread>();
        private readonly Dictionary<string, long> chatReadSent = new Dictionary<string, long>();
        private readonly Dictionary<string, long> chatIncomingSeen = new Dictionary<string, long>();
        /// <summary>
        /// Keyed by message id, the reverse direction from the peer-keyed maps above.
        /// </summary>
        private readonly Dictionary<long, string> chatCounted = new Dictionary<long, string>();
        private readonly List<ChatOutgoing> chatOutgoing = new List<ChatOutgoing>();
        /// <summary>
        /// Seven-day span used for chat retention.
        /// </summary>
        private static readonly TimeSpan ChatKeep = TimeSpan.FromDays(7);
        private static readonly string ChatNoServer = "Дождитесь соединения с сервером.";
        private static readonly string[] EventCosmeticCategories = { "avatar", "title", "frame", "banner" };
        /// <summary>
        /// Starts at -1, below any version a server list could carry.
        /// </summary>
        private int listedVersion = -1;
        public long ChestOpenStatus { get; private set; } = -1;
        public string PendingDeletionAt { get; private set; } = "";
        private string pendingDeletionEmail = "";
        public static readonly string[] FeedbackCategories = { "bug", "idea", "other" };
        private string feedbackRequestId = "";
        private string lastFeedbackKey = "";
        public string FriendsError { get; private set; } = "";
        private string friendsToken = "";
        private float friendsLoadStartedAt = -100;
        private float friendsCommandAt = -100;
        private float friendsWindowAt = -100;
        private int activitySent = -1;
        private readonly Dictionary<string, string> presenceWhileLoading = new Dictionary<string, string>();
        /// <summary>
        /// Three parallel arrays of five slots each; any change to the size must be made to all
        /// three together.
        /// </summary>
        private readonly int[] latencyRing = new int[5];
        private readonly float[] latencyAt = new float[5];
        private readonly int[] latencySorted = new int[5];
        /// <summary>
        /// Ascending pause steps, ending at 20.
        /// </summary>
        private static readonly float[] NotifyPauses = { 1f, 2f, 5f, 10f, 20f };
        private string groupElsewhere = "";
        private string groupOwner = "";
        private readonly List<GroupInviteEntry> groupInvites = new List<GroupInviteEntry>();
        private readonly List<GroupChatEntry> groupChat = new List<GroupChatEntry>();
        private readonly Dictionary<string, GroupPending> groupPending = new Dictionary<string, GroupPending>();
        private readonly Dictionary<string, GroupReportPending> groupReports = new Dictionary<string, GroupReportPending>();
        private float declinedShownAt = -100f;
        private string declinedShownNickname = "";
        /// <summary>
        /// A fixed switch, read-only and always true as written.
        /// </summary>
        private static readonly bool HelloCarriesActivity = true;
        private static readonly string[] BanCategories = { "chat", "nickname", "cheating", "exploit", "other" };
        public string AssignedFrom { get; private set; } = "";
        public string AssignedNickname { get; private set; } = "";
        public string AssignedReason { get; private set; } = "";
        public string GuardianLadderError { get; private set; } = "";
        private string trainingProgressId = "";
        /// <summary>
        /// Version data read from the health body apart from AccountReply; rulesKey feeds
        /// ServerRulesKey and all three fields feed the balance check.
        /// </summary>
        [Serializable]
        private sealed class HealthVersions
        {
            public string rulesKey = "";
            public string balanceVersion = "";
            public MaintenanceInfo maintenance = new MaintenanceInfo();
        }
        public string BanNotice { get; private set; } = "";
        public string GuestRefusal { get; private set; } = "";
        public string ProgressSyncError { get; private set; } = "";
        public string QuestsError { get; private set; } = "";
        public string ShopError { get; private set; } = "";
        public string TutorialSkinGranted { get; private set; } = "";
        public string Status { get; private set; } = "Нет соединения с сервером";
        private int bootstrapMilliseconds = -1;
        public string UpdateReason { get; private set; } = "";
        public string ServerRulesKey { get; private set; } = "";
        public string ServerMapVersion { get; private set; } = "";
        private AccountCredentials credentials = new AccountCredentials();

        /// <summary>
        /// Has no fields, so JsonUtility writes it as an empty JSON object.
        /// </summary>
        [Serializable]
        private sealed class RiftEventGoalSeenRequest
        {
        }

        /// <summary>
        /// In-memory record of a group command awaiting its reply: the callback to run, when it was
        /// sent, and what it concerned; it is not serializable and never leaves the process.
        /// </summary>
        private sealed class GroupPending
        {
            public Action<string> done;
            public float sentAt;
            public string type = "";
            public string group = "";
        }

        private sealed class GroupReportPending
        {
            public Action<GroupReportResult> done;
            public float sentAt;
        }

        [Serializable]
        private sealed class AssignedNicknameNotice
        {
            public string from = "";
            public string to = "";
            public string reason = "";
        }

        /// <summary>
        /// Runtime-only tracking of a training session's owner and flags, with the time it was last
        /// seen.
        /// </summary>
        private sealed class LiveTraining
        {
            public string id;
            public string owner;
            public bool acknowledged;
            public bool invalid;
            public bool finished;
            public float seen;
        }

        private sealed class PendingShopRequest
        {
            public string key;
            public string requestId;
        }

        /// <summary>
        /// Public and serializable, so JsonUtility can fill it from a reply; only public fields
        /// take part in that.
        /// </summary>
        [Serializable]
        public sealed class ActiveMatchSeat
        {
            public bool active;
            public bool connected;
            public int secondsLeft;
            public string code = "";
            public string token = "";
            public string mode = "";
        }

        /// <summary>
        /// Outcome of comparing server rules and balance with local data; HealthRoutine acts only
        /// on UpdateRequired.
        /// </summary>
        private enum BalanceCheck
        {
            InStep,
            UpdateRequired,
            Pending
        }
    }

    /// <summary>
    /// The shapes from here on carry public fields only, which is what JsonUtility reads and
    /// writes; properties would be ignored.
    /// </summary>
    [Serializable]
    internal sealed class PassClaimRequest
    {
        public string track;
        public string version;
        public int level;
    }

    [Serializable]
    internal sealed class PassClaimAllRequest
    {
        public string version;
    }

    [Serializable]
    public sealed class ChatMessageInfo
    {
        /// <summary>
        /// Message ids are 64-bit, matching the long upTo in read commands and notifications.
        /// </summary>
        public long id;
        public string from = "";
        public string to = "";
        public string text = "";
        public string emote = "";
        public string at = "";
    }

    [Serializable]
    public sealed class ChatPeerInfo
    {
        public string uid = "";
        public string nickname = "";
        public string avatar = "";
        public string frame = "";
        public bool friend;
    }

    [Serializable]
    public sealed class ChatDialogInfo
    {
        public int unread;
        public ChatPeerInfo peer = new ChatPeerInfo();
        public ChatMessageInfo last = new ChatMessageInfo();
    }

    [Serializable]
    public sealed class ChatDialogsReply
    {
        public int unread;
        public ChatDialogInfo[] dialogs = Array.Empty<ChatDialogInfo>();
        public string mutedUntil = "";
        public string error = "";
    }

    [Serializable]
    public sealed class ChatHistoryReply
    {
        public bool more;
        public ChatPeerInfo peer = new ChatPeerInfo();
        public ChatMessageInfo[] messages = Array.Empty<ChatMessageInfo>();
        public string error = "";
    }

    /// <summary>
    /// Client-side state of one conversation, not serialized; the internal flags serve only this
    /// assembly's refresh logic.
    /// </summary>
    public sealed class ChatThread
    {
        public bool more;
        public bool loading;
        public bool loaded;
        internal bool refreshPending;
        public ChatPeerInfo peer = new ChatPeerInfo();
        public readonly List<ChatMessageInfo> messages = new List<ChatMessageInfo>();
        public string error = "";
        internal float failedAt = -100;
    }

    [Serializable]
    public sealed class ChatBlocksReply
    {
        public FriendInfo[] blocked = Array.Empty<FriendInfo>();
        public int limit;
        public string error = "";
    }

    [Serializable]
    public sealed class ChatReportReply
    {
        public bool repeat;
        public string uid = "";
        public string nickname = "";
        public string error = "";
    }

    /// <summary>
    /// An outgoing chat message tracked locally from creation, with its UTC creation time and a
    /// send time on a float clock kept separately.
    /// </summary>
    public sealed class ChatOutgoing
    {
        public string id;
        public string to;
        public string text;
        public string emote;
        public string state;
        public System.DateTime createdUtc;
        public float sentAt;
        public bool expired;
        public string error = "";
    }

    [Serializable]
    internal sealed class ChatSendCommand
    {
        /// <summary>
        /// The type is preset so every serialized send command carries it without the caller
        /// setting it.
        /// </summary>
        public string type = "chat.send";
        public string id = "";
        public string to = "";
        public string text = "";
        public string emote = "";
    }

    [Serializable]
    internal sealed class ChatReadCommand
    {
        /// <summary>
        /// Marks a peer's messages read up to and including a message id, by the same preset-type
        /// pattern.
        /// </summary>
        public string type = "chat.read";
        public string peer = "";
        public long upTo;
    }

    [Serializable]
    internal sealed class ChatReportRequest
    {
        public long messageId;
        public string reason = "";
    }

    [Serializable]
    internal sealed class ChestOpenRequest
    {
        public string chestId;
        public string requestId;
        public string source;
        public int rewardLevel;
        /// <summary>
        /// Defaults to one chest when the caller leaves the quantity unset.
        /// </summary>
        public int quantity = 1;
    }

    [Serializable]
    public sealed class ChestOpenReply
    {
        public string chestId;
        public string error;
        public int rewardLevel;
        public long coins;
        public int quantity = 1;
        public List<LootReward> rewards = new List<LootReward>();
        public List<LootReward> assembled = new List<LootReward>();
    }

    [Serializable]
    internal sealed class DevDailyRequest
    {
        public string result;
    }

    [Serializable]
    internal sealed class DevChestRequest
    {
        public string quality;
        public int arena;
    }

    /// <summary>
    /// Loads chest tables from a Resources JSON asset once at startup and passes them, with a short
    /// content hash, to ChestLoot.
    /// </summary>
    public static class ChestLootLibrary
    {
        public const string ResourcePath = "ChestLoot";

        /// <summary>
        /// Unity calls this once before the first scene loads, so the tables are set before any
        /// scene code runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Load()
        {
            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
            // A missing asset is only warned about; ChestLoot keeps whatever values it already
            // holds.
            if (asset == null)
            {
                Debug.LogWarning("ChestLoot.json не найден: используются значения из кода.");
                return;
            }
            // Parse or configure failures are logged, not rethrown, so a bad table cannot stop
            // startup.
            try
            {
                ChestLoot.Configure(JsonUtility.FromJson<ChestLootDocument>(asset.text), Hash(asset.bytes));
            }
            catch (Exception error)
            {
                Debug.LogError("Таблицы сундуков не загружены: " + error.Message);
            }
        }

        /// <summary>
        /// Fingerprints the raw asset bytes, so any byte change, encoding included, yields a new
        /// value.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Hex of the SHA-256 digest with dashes removed and lowercased, cut to 16 characters,
            // i.e. the first 8 of its 32 bytes.
            return BitConverter.ToString(sha.ComputeHash(bytes))
                .Replace("-", "")
                .ToLowerInvariant()
                .Substring(0, 16);
        }
    }

    [Serializable]
    public sealed class AccountConsent
    {
        public string privacyVersion = "";
        public bool marketing;
    }

    [Serializable]
    internal sealed class ConsentRequest
    {
        public string privacyVersion;
        public bool marketing;
    }


    /// <summary>
    /// Keeps the accepted privacy version, the marketing choice and an unsent flag in PlayerPrefs;
    /// every mutator saves before raising Changed, so listeners read stored values.
    /// </summary>
    public static class PrivacyConsent
    {
        public const string VersionKey = "consent.privacy.version";
        public const string MarketingKey = "consent.marketing";
        public const string UnsentKey = "consent.unsent";

        public static event Action Changed;

        public static string AcceptedVersion => PlayerPrefs.GetString(VersionKey, "");
        /// <summary>
        /// Only a stored 1 means yes; a missing key or any other number reads as no.
        /// </summary>
        public static bool Marketing => PlayerPrefs.GetInt(MarketingKey, 0) == 1;

        /// <summary>
        /// Both checks compare the stored version with one fixed version string through
        /// ConsentPolicy, which decides what counts as needing a prompt or as accepted.
        /// </summary>
        public static bool NeedsPrompt
        {
            get { return ConsentPolicy.NeedsPrompt(AcceptedVersion, "2026-12-03"); }
        }

        public static bool AcceptedCurrent
        {
            get { return ConsentPolicy.Accepted(AcceptedVersion, "2026-12-03"); }
        }

        /// <summary>
        /// Set by local changes and cleared when the server's view is adopted or the change is
        /// marked sent.
        /// </summary>
        public static bool Unsent => PlayerPrefs.GetInt(UnsentKey, 0) == 1;

        /// <summary>
        /// Records acceptance of the fixed current version together with the marketing choice and
        /// flags it unsent.
        /// </summary>
        public static void Accept(bool marketing)
        {
            PlayerPrefs.SetString(VersionKey, "2026-12-03");
            PlayerPrefs.SetInt(MarketingKey, marketing ? 1 : 0);
            PlayerPrefs.SetInt(UnsentKey, 1);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Ignored unless the current version has been accepted, so a marketing choice is never
        /// stored without consent to that version.
        /// </summary>
        public static void SetMarketing(bool marketing)
        {
            if (!AcceptedCurrent) return;
            PlayerPrefs.SetInt(MarketingKey, marketing ? 1 : 0);
            PlayerPrefs.SetInt(UnsentKey, 1);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Takes the server's marketing value and drops the unsent flag, since local state now
        /// mirrors the server.
        /// </summary>
        internal static void AdoptServerMarketing(bool marketing)
        {
            PlayerPrefs.SetInt(MarketingKey, marketing ? 1 : 0);
            PlayerPrefs.DeleteKey(UnsentKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        internal static void MarkSent()
        {
            PlayerPrefs.DeleteKey(UnsentKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Wipes all three keys, so AcceptedVersion reads "" and Marketing false again.
        /// </summary>
        public static void Reset()
        {
            PlayerPrefs.DeleteKey(VersionKey);
            PlayerPrefs.DeleteKey(MarketingKey);
            PlayerPrefs.DeleteKey(UnsentKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The kept session of each server (AccountCredentials as JSON), one file per storage key under
    /// the persistent data path. Read gives "{}" when nothing is kept; a failing disk throws to the
    /// caller, which reports it.
    /// </summary>
    internal static class AccountCredentialStore
    {
        /// <summary>
        /// All session files live in an "accounts" folder under Unity's persistent data path.
        /// </summary>
        private static string Folder => System.IO.Path.Combine(Application.persistentDataPath, "accounts");

        /// <summary>
        /// The key is used as the file name as it stands, with ".json" appended.
        /// </summary>
        private static string FileOf(string key) => System.IO.Path.Combine(Folder, key + ".json");

        public static string Read(string key)
        {
            var path = FileOf(key);
            // A missing file reads as "{}", which parses to an empty credentials object.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "{}";
        }

        public static void Write(string key, string json)
        {
            // Creating the folder first makes the first write for any key work; it does nothing if
            // the folder exists.
            System.IO.Directory.CreateDirectory(Folder);
            var path = FileOf(key);
            // Written aside and then moved over, so a cut-off write never leaves half a session.
            System.IO.File.WriteAllText(path + ".tmp", json);
            System.IO.File.Move(path + ".tmp", path, true);
        }
    }

    [Serializable]
    internal sealed class DeletionRequest
    {
        public string confirm;
    }

    [Serializable]
    internal sealed class DeletionReply
    {
        public string deletionAt;
        public string error;
    }

    [Serializable]
    public sealed class RiftEventReward
    {
        public long amount;
        public string type = "";
        public string id = "";
    }

    [Serializable]
    public sealed class RiftEventThreshold
    {
        public int index;
        public long count;
        public bool reached;
        public List<RiftEventReward> items = new List<RiftEventReward>();
        public bool final;
    }

    [Serializable]
    public sealed class RiftEventGoalResult
    {
        public int index;
        public long count;
        public long caught;
        public List<RiftEventReward> items = new List<RiftEventReward>();
    }

    [Serializable]
    public sealed class RiftEventGoalReward
    {
        public bool granted;
        public bool seen;
        public int index;
        public int arena;
        public List<RiftEventReward> items = new List<RiftEventReward>();
    }

    [Serializable]
    public sealed class RiftEventGoal
    {
        public int goldenWeight;
        public int minKills;
        public long caught;
        public long kills;
        public long killsLeft;
        public bool eligible;
        public bool settled;
        public string settlesAt = "";
        public List<RiftEventThreshold> thresholds = new List<RiftEventThreshold>();
        public RiftEventGoalResult result = new RiftEventGoalResult();
        public RiftEventGoalReward reward = new RiftEventGoalReward();
    }

    [Serializable]
    public sealed class RiftEventOffer
    {
        public string id = "";
        public string category = "";
        public string name = "";
        public string reward = "";
        /// <summary>
        /// Defaults to -1 when the server sends no rarity.
        /// </summary>
        public int rarity = -1;
        public long price;
        public long rate;
        public int amount;
        public int limit;
        public int bought;
        public int left;
        public int arena;
        public bool owned;
        public bool unlimited;
    }

    /// <summary>
    /// Snapshot of one rift event: schedule, currency balances and allowances, per-quarter coin
    /// rates, shop offers and the golden-catch goal.
    /// </summary>
    [Serializable]
    public sealed class RiftEventState
    {
        public bool active;
        public bool shopOpen;
        public string id = "";
        public string name = "";
        public string version = "";
        public string status = "";
        public string startsAt = "";
        public string endsAt = "";
        public string shopClosesAt = "";
        public int day;
        public int days;
        public string serverDay = "";
        public string nextDayResetAt = "";
        public long riftCoins;
        public long earned;
        public long allowance;
        public long allowanceLeft;
        public long kills;
        public long goldenKills;
        public int dailyAllowance;
        public int coinsPerQuarter;
        public int coinsPerGoldenQuarter;
        public int goldenMultiplier;
        public int[] coinsByQuarter = Array.Empty<int>();
        public TreasurerSack sack;
        public List<RiftEventOffer> offers = new List<RiftEventOffer>();
        public RiftEventGoal goal = new RiftEventGoal();
    }

    [Serializable]
    public sealed class RiftEventReply
    {
        public bool repeated;
        public int quantity;
        public long riftCoins;
        public long coins;
        public long crystals;
        public string itemId = "";
        public RiftEventState @event;
        public ProfileProgress progress;
    }

    [Serializable]
    internal sealed class RiftEventBuyRequest
    {
        public string itemId;
        public string requestId;
        public string version;
        public int quantity;
        /// <summary>
        /// The price the client showed and the version it saw travel with the purchase, beside a
        /// request id.
        /// </summary>
        public long expectedPrice;
    }

    /// <summary>
    /// Device details attached to a feedback report, all plain strings except memory in megabytes.
    /// </summary>
    [Serializable]
    public sealed class FeedbackDevice
    {
        public string platform = "";
        public string model = "";
        public string os = "";
        public int memoryMb;
        public string appVersion = "";
        public string language = "";
        public string quality = "";
        public string screen = "";
        public string match = "";
        public string gpu = "";
        public string resolution = "";
    }

    [Serializable]
    internal sealed class FeedbackRequest
    {
        public string category = "";
        public string text = "";
        public string log = "";
        public string requestId = "";
        public FeedbackDevice device = new FeedbackDevice();
    }

    [Serializable]
    internal sealed class FeedbackReply
    {
        public bool ok;
        public string error;
        public string id;
    }

    [Serializable]
    public sealed class FriendInfo
    {
        public string uid;
        public string nickname;
        public string avatar;
        public string frame;
        public string status;
        public int rating;
    }

    [Serializable]
    public sealed class FriendsSnapshot
    {
        public FriendInfo[] friends;
        public FriendInfo[] incoming;
        public FriendInfo[] outgoing;
        public int limit;
        public string relation;
        public string error;
    }

    [Serializable]
    public sealed class FriendLookup
    {
        public FriendInfo player;
        public string relation;
        public string error;
    }

    [Serializable]
    public sealed class FriendProfileReply
    {
        public string uid;
        public string nickname;
        public string error;
        public int rating;
        public int achievements;
        public int achievementsTotal;
        public int guardianLevel;
        public ProfileProgress progress;
    }

    [Serializable]
    internal sealed class FriendUidRequest
    {
        public string uid;
    }

    /// <summary>
    /// One shape for several notification kinds told apart by type; fields a kind does not use keep
    /// their defaults.
    /// </summary>
    [Serializable]
    internal sealed class NotifyMessage
    {
        public string type;
        public string uid;
        public string status;
        public string error;
        public string id;
        public string peer;
        public string until;
        public long upTo;
        public ChatMessageInfo message;
    }

    public sealed class GroupInviteEntry
    {
        public GroupInvite invite;
        public float deadline;
    }

    public sealed class GroupChatEntry
    {
        public string id = "";
        public GroupLine line;
        public string state = "";
        public string error = "";
        public bool mine;
        /// <summary>
        /// Stamped with UTC time when the entry is created, not when it is sent.
        /// </summary>
        internal System.DateTime createdUtc = System.DateTime.UtcNow;
        internal float sentAt;
        public bool expired;
    }

    public sealed class GroupReportResult
    {
        public bool repeat;
        public string error = "";
        public string uid = "";
        public string nickname = "";
    }

    [Serializable]
    internal sealed class GroupStateMessage
    {
        public bool inGroup;
        public string type = "";
        public string reason = "";
        public GroupEvent @event = new GroupEvent();
        public GroupInfo group = new GroupInfo();
    }

    [Serializable]
    internal sealed class GroupInviteMessage
    {
        public string type = "";
        public GroupInvite invite = new GroupInvite();
    }

    [Serializable]
    internal sealed class GroupClosedMessage
    {
        public string type = "";
        public string group = "";
        public string reason = "";
    }

    [Serializable]
    internal sealed class GroupLineMessage
    {
        public string type = "";
        public GroupLine message = new GroupLine();
    }

    [Serializable]
    internal sealed class GroupHistoryMessage
    {
        public string type = "";
        public GroupLine[] messages = Array.Empty<GroupLine>();
    }

    [Serializable]
    internal sealed class GroupReplyMessage
    {
        public string type = "";
        public string id = "";
        public string error = "";
        public int penalty;
        public string until = "";
        public GroupLine message = new GroupLine();
        public bool repeat;
        public string uid = "";
        public string nickname = "";
    }

    /// <summary>
    /// One command shape for every group action; type selects it and unused fields travel at their
    /// defaults.
    /// </summary>
    [Serializable]
    internal sealed class GroupCommandMessage
    {
        public string type = "";
        public string id = "";
        public string to = "";
        public string group = "";
        public string uid = "";
        public string text = "";
        public string emote = "";
        public string reason = "";
        public string code = "";
        public GroupMode mode = new GroupMode();
        public bool value;
        public long message;
    }

    [Serializable]
    public sealed class GuardianGatesOpen
    {
        public bool dailyChest;
        public bool ranked;
        public bool quests;
        public bool battlePass;
    }

    [Serializable]
    public sealed class GuardianGateLevels
    {
        public int dailyChest;
        public int ranked;
        public int quests;
        public int battlePass;
    }

    [Serializable]
    public sealed class GuardianBootstrapInfo
    {
        public int level;
        public int maxLevel;
        public int stars;
        public int xpInLevel;
        public int xpToNext;
        public long xp;
        public GuardianGatesOpen open;
        public bool notice;
        public string relic = "";
    }

    [Serializable]
    public sealed class GuardianRewardInfo
    {
        public string type = "";
        public string id = "";
        public long amount;
        public long coins;
        public int arena;
        public bool duplicate;
    }

    [Serializable]
    public sealed class GuardianUnlockInfo
    {
        public int level;
        public string kind = "";
        public string id = "";
    }

    [Serializable]
    public sealed class GuardianLevelCell
    {
        public int level;
        /// <summary>The star of the cycle past the last level, 0 on the ladder itself.</summary>
        public int star;
        public long xp;
        public bool reached;
        public bool granted;
        public bool skipped;
        public GuardianRewardInfo[] rewards;
        public GuardianUnlockInfo[] unlocks;
    }

    [Serializable]
    public sealed class GuardianRelicCell
    {
        public int level;
        public bool open;
        public string id = "";
    }

    /// <summary>
    /// The player's place on the guardian ladder: level and cap, stars, XP within and toward the
    /// next level, and totals.
    /// </summary>
    [Serializable]
    public sealed class GuardianStandingInfo
    {
        public int level;
        public int maxLevel;
        public int stars;
        public int xpInLevel;
        public int xpToNext;
        public long xp;
        public long levelXp;
        public long nextLevelXp;
        public bool max;
    }
}
