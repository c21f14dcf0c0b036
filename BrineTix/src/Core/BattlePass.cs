/*
 * Data shapes for the battle pass. They cover the season configuration document with its levels,
 * XP tables and reward tracks, the grant produced from a reward, and the per-player state, reward
 * view and summary. They also cover a claim reply and an XP award. The types hold only fields,
 * apart from BattlePassXp.Places and BattlePassXpAward.Limited. Most are marked Serializable, and
 * many string and list fields start non-null so that readers do not meet null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class BattlePassDocument
    {
        public int version;
        public BattlePassSeason season;
        public int levels;
        public int xpPerLevel;
        public BattlePassXp xp;
        public BattlePassAccess plus, premium;
        public List<BattlePassCompensation> duplicateCoins;
        public List<BattlePassReward> accessRewards, free, paid;
        public BattlePassRepeat repeat;
        /// <summary>
        /// Per-season reward tracks, each tagged with its season number and holding its own access,
        /// free and paid lists.
        /// </summary>
        public List<BattlePassTracks> seasons;
    }
    [Serializable] public sealed class BattlePassTracks { public int season; public List<BattlePassReward> accessRewards, free, paid; }
    /// <summary>
    /// The ordered list of rewards that makes up one repeat cycle.
    /// </summary>
    [Serializable] public sealed class BattlePassRepeat { public List<BattlePassReward> cycle; }
    [Serializable]
    public sealed class BattlePassSeason { public int number; public string name, start, end; }
    [Serializable]
    public sealed class BattlePassXp
    {
        public int dailyLimit;
        public int[] duel, four, eight;
        /// <summary>
        /// Picks the placement XP table by lobby size: 2 gives duel, 4 gives four and 8 gives
        /// eight. Any other count returns null, so callers must handle that.
        /// </summary>
        public int[] Places(int players)
        {
            switch (players) { case 2: return duel; case 4: return four; case 8: return eight; }
            return null;
        }
    }
    [Serializable]
    public sealed class BattlePassAccess { public int xpBonusPercent, bonusLevels; }
    /// <summary>
    /// Pairs an id with a coin amount, which is a long so large totals do not overflow int.
    /// </summary>
    [Serializable]
    public sealed class BattlePassCompensation { public string id; public long coins; }
    [Serializable]
    public sealed class BattlePassReward
    {
        public int level;
        public string type, id;
        public long amount;
    }
    /// <summary>
    /// Unlike the surrounding types, this one is not marked Serializable.
    /// </summary>
    public sealed class BattlePassGrant
    {
        public int chestArena;
        public string chest = "";
        public long chests;
        public string cosmeticCategory = "", cosmeticId = "";
        /// <summary>
        /// The readonly field fixes the list instance, while entries are still added to it as
        /// string and amount pairs.
        /// </summary>
        public readonly List<KeyValuePair<string, long>> wallet = new List<KeyValuePair<string, long>>();
        public bool duplicate;
    }
    [Serializable]
    public sealed class BattlePassState
    {
        public int season, level, levels, xpPerLevel, xpInLevel, xpToNext;
        public int todayXp, dailyLimit, xpBonusPercent, arena, unclaimed;
        public string version = "", status = "", seasonName = "", startsAt = "", endsAt = "";
        /// <summary>
        /// A new state starts on the free tier until something sets another.
        /// </summary>
        public string tier = "free", serverDay = "";
        public long xp;
        /// <summary>
        /// Both access blocks and all four reward lists are created empty, so a fresh state has no
        /// null members.
        /// </summary>
        public BattlePassAccess plus = new BattlePassAccess(), premium = new BattlePassAccess();
        public List<BattlePassRewardView> free = new List<BattlePassRewardView>(), paid = new List<BattlePassRewardView>();
        public List<BattlePassRewardView> access = new List<BattlePassRewardView>(), repeat = new List<BattlePassRewardView>();
    }
    [Serializable]
    public sealed class BattlePassRewardView
    {
        public int level, arena;
        public string track = "", type = "", id = "";
        public long amount, coins;
        /// <summary>
        /// Four independent flags per reward. Nothing here ties them together, so each must be set
        /// explicitly.
        /// </summary>
        public bool claimed, available, locked, owned;
    }
    [Serializable]
    public sealed class BattlePassSummary
    {
        public int season, level, levels, xpInLevel, xpPerLevel, xpToNext, unclaimed;
        public string status = "", seasonName = "", tier = "free", endsAt = "";
    }
    [Serializable]
    public sealed class BattlePassClaimed
    {
        public int level, arena;
        public string track = "", type = "", id = "";
        public long amount, coins;
        public bool duplicate;
    }
    [Serializable]
    public sealed class BattlePassReply
    {
        /// <summary>
        /// Carries the granted rewards together with the resulting coin and crystal balances, pass
        /// state and profile progress.
        /// </summary>
        public bool repeated;
        public List<BattlePassClaimed> granted = new List<BattlePassClaimed>();
        public long coins, crystals;
        public BattlePassState pass;
        public ProfileProgress progress;
    }
    public struct BattlePassXpAward
    {
        public int reward, granted, added;
        /// <summary>
        /// True when fewer points were granted than earned. For example, reward 120 with granted 80
        /// counts as limited, while 120 and 120 does not.
        /// </summary>
        public bool Limited { get { return granted < reward; } }
    }
}
