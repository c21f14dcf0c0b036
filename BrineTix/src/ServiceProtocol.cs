using System;
using BrineTix.Core;

namespace BrineTix
{
    /// <summary>
    /// Sent is 0, the value of an unassigned outcome.
    /// </summary>
    public enum FeedbackOutcome
    {
        Sent,
        Offline,
        SignIn,
        RateLimited,
        Invalid,
        Busy
    }

    public enum TrainingProgressStatus
    {
        None,
        Pending,
        Done,
        Failed
    }

    /// <summary>
    /// Any account endpoint's answer: /health fills status, apiVersion and emailLogin; sign-in
    /// fills token and a rename; email requests fill the challenge; refusals fill error, code,
    /// reason and until.
    /// </summary>
    [Serializable]
    public sealed class AccountReply
    {
        public string status, token, error, code, reason, until, nickname, renamedFrom, renameReason, challengeId;
        public int apiVersion, expiresIn, resendAfter;
        public bool emailLogin;
    }

    [Serializable]
    internal sealed class AccountRequest
    {
        public string nickname, guestSecret, email, purpose, locale, challengeId, code;
        public bool allowSimilar;
    }

    [Serializable]
    public sealed class AccountProfile
    {
        public string id, uid, nickname, email;
        public long coins, crystals;
        public int rating, freeRenames;
        public bool emailVerified;
    }

    /// <summary>What the server offers this account; a feature it does not name stays off.</summary>
    [Serializable]
    public sealed class AccountCapabilities
    {
        public bool emailLogin, privateMatch, ranked, casual, friends, chat, groups, chestBatch, devTools, accountLevel, shop;
    }

    /// <summary>GET /api/bootstrap: the whole account as the server holds it.</summary>
    [Serializable]
    public sealed class AccountBootstrap
    {
        public int apiVersion, chatUnread, friendRequests;
        public string mapVersion, balanceVersion, deletionAt, serverDay, nextDayResetAt, chestLootVersion;
        public AccountProfile profile;
        public AccountCapabilities capabilities;
        public ProfileProgress progress;
        public GuardianBootstrapInfo guardian;
        public SeasonSummary season;
        public BattlePassSummary battlePass;
        public QuestSummary quests;
        public AchievementSummary achievements;
        public RankCheckSummary rankCheck;
        public AccountConsent consent;
        public RiftEventState @event;
    }

    /// <summary>The session kept on the device for one server; see AccountCredentialStore.</summary>
    [Serializable]
    internal sealed class AccountCredentials
    {
        public string token = "", guestSecret = "", localId = "", profileId = "";
    }

    /// <summary>An email code asked for and not yet entered; times are Unix seconds.</summary>
    [Serializable]
    public sealed class PendingEmailCode
    {
        public string challengeId, email, nickname;
        public bool link;
        public long expiresAt, resendAt;
    }

    [Serializable] internal sealed class TutorialRequest { public bool skipped; }

    [Serializable]
    internal sealed class TutorialResult
    {
        public ProfileProgress progress;
        public long coins, crystals;
        public int granted;
        public bool skinGranted;
        public string skinId;
    }

    [Serializable] internal sealed class RelicChoice { public string id; }
    [Serializable] internal sealed class RenameRequest { public string nickname, requestId; }
    [Serializable] internal sealed class SeasonRequest { public int season; }
    [Serializable] internal sealed class SkinCraftRequest { public string skinId; }
    [Serializable] internal sealed class SkinSelectRequest { public string heroId, skinId; }
    [Serializable] internal sealed class QuestClaimRequest { public string kind, questId, version; }
    [Serializable] internal sealed class QuestNormRequest { public string version; }

    [Serializable]
    internal sealed class ShopBuyRequest
    {
        public string itemId, requestId, version;
        public int quantity, arena;
        public long expectedPrice;
    }

    [Serializable]
    internal sealed class ShopExchangeRequest
    {
        public string requestId, version;
        public int packs;
    }

    /// <summary>A match result as the match socket sends it: {"result":{...}}.</summary>
    [Serializable] public sealed class MatchProgressEnvelope { public MatchProgressBlock result; }

    /// <summary>What a finished match changed on the account: guardian XP, pass and quests.</summary>
    [Serializable]
    public sealed class MatchProgressBlock
    {
        public GuardianXpResult guardianXp;
        public PassProgressInfo passProgress;
        public QuestDeltaBlock questsDelta;
        /// <summary>The reply carried the guardian's standing after the match; an absent block
        /// parses to empty fields, so this looks at the content.</summary>
        public bool Present => guardianXp != null && guardianXp.after != null && guardianXp.after.level > 0;
    }

    [Serializable]
    public sealed class GuardianXpResult
    {
        public long xp;
        public string reason;
        public int earlyExitWave;
        public GuardianXpPartInfo[] parts;
        public GuardianStandingInfo before, after;
        public GuardianLevelCell[] levels;
        public GuardianGoalInfo next;
        public GuardianUnlockInfo[] unlocks;
    }

    [Serializable] public sealed class GuardianXpPartInfo { public string kind; public long xp; }

    /// <summary>The nearest reward and unlock still ahead on the ladder.</summary>
    [Serializable]
    public sealed class GuardianGoalInfo
    {
        public GuardianRewardInfo[] rewards;
        public long rewardXpLeft;
        public int rewardLevel, rewardStar, unlockLevel;
        public GuardianUnlockInfo[] unlocks;
    }

    [Serializable] public sealed class GuardianTodayInfo { public int trainingUntilLevel; }

    /// <summary>GET /api/level: the whole ladder with the relics and the next goal.</summary>
    [Serializable]
    public sealed class GuardianLadderInfo
    {
        public int level, maxLevel, stars;
        public long xp, starXp;
        public string relic;
        public GuardianRewardInfo[] starCycle;
        public GuardianRelicCell[] relics;
        public GuardianLevelCell[] levels;
        public GuardianGatesOpen open;
        public GuardianGateLevels gates;
        public GuardianStandingInfo standing;
        public GuardianTodayInfo today;
        public GuardianGoalInfo next;
    }

    [Serializable]
    public sealed class PassProgressInfo
    {
        public bool locked, limited;
        public string status;
        public long added, xpBefore, xpAfter;
        public int levelBefore, levelAfter, xpPerLevel;
        public bool Present => locked || !string.IsNullOrEmpty(status);
    }

    [Serializable]
    public sealed class QuestDeltaBlock
    {
        public QuestDeltaInfo[] changed;
        public int completed;
        public bool locked;
    }

    [Serializable]
    public sealed class QuestDeltaInfo
    {
        public string id, kind, title;
        public int before, after, target;
        public bool done, completed;
    }
}
