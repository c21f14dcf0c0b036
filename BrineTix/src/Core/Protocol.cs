/*
 * Serializable data carriers for the client/server messages and for quests. Request and Response
 * are flat message objects, and most of their string fields start as empty strings rather than
 * null. QuestDocument, QuestSection, QuestSeasonSection, QuestNorm and QuestDef mirror the quest
 * configuration that QuestRules validates and picks from. QuestEvent and QuestProgress are the
 * input and per-quest state that QuestRules.Advance works on. QuestView, QuestNormView,
 * QuestState, QuestSummary and QuestReply carry the results back to the client.
 */
using System;
using System.Collections.Generic;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class Request
    {
        public int map;
        public int capacity;
        public int stream;
        public Command command;
        public string type = "";
        public string name = "";
        public string code = "";
        public string token = "";
        public string mapVersion = "";
        public string balanceVersion = "";
        public string accessToken = "";
        public string group = "";
        public string match = "";
        public string mode = "";
        /// <summary>
        /// Defaults to -1, so a request that never sets the slot carries -1 rather than slot 0.
        /// </summary>
        public int emoteSlot = -1;
        public BotDifficulty botDifficulty = BotDifficulty.Medium;
    }

    [Serializable]
    public sealed class Response
    {
        public string type = "";
        public bool started;
        public Match state;
        public string code = "";
        public string playerId = "";
        public string token = "";
        public string error = "";
        public string balanceVersion = "";
        public string mode = "";
        /// <summary>
        /// Starts at 2 rather than 0 when the response does not set it.
        /// </summary>
        public int capacity = 2;
        public string[] emoteSlots;
        public string emoteId = "";
        /// <summary>
        /// Defaults to -1, so an unset tier differs from tier 0.
        /// </summary>
        public int tier = -1;
        public int waited;
        public string match = "";
        public string reason = "";
        public string by = "";
        public string text = "";
        public bool ranked;
        public ProfileMatch result;
        public int seats;
        public int accepted;
        public int deadline;
        public int penalty;
        public bool group;
    }

    [Serializable]
    public sealed class QuestDocument
    {
        public int version;
        /// <summary>
        /// QuestRules.Validate rejects a document that has no daily, weekly or season section, or
        /// whose version is below 1.
        /// </summary>
        public QuestSection daily;
        public QuestSection weekly;
        public QuestSeasonSection season;
    }

    [Serializable]
    public sealed class QuestSection
    {
        /// <summary>
        /// The number of quests QuestRules.Pick takes from the pool for each period. Validate keeps
        /// it between 1 and the pool size, so one period never repeats a quest.
        /// </summary>
        public int count;
        public int xp;
        /// <summary>
        /// Allowed only in the weekly section. There, completed must lie in 1…count and crystals in
        /// 1…1000000.
        /// </summary>
        public QuestNorm norm;
        public List<QuestDef> pool;
    }

    [Serializable]
    public sealed class QuestSeasonSection
    {
        public int xp;
        public List<QuestDef> quests;
    }

    [Serializable]
    public sealed class QuestNorm
    {
        public int completed;
        public long crystals;
    }

    [Serializable]
    public sealed class QuestDef
    {
        public string id;
        public string type;
        public string title;
        public string icon;
        /// <summary>
        /// Days in yyyy-MM-dd form, with both ends inclusive. Validate allows them only on season
        /// quests, and an empty value leaves that end open.
        /// </summary>
        public string fromDay;
        public string toDay;
        /// <summary>
        /// The threshold for threshold types (wave, alliance, stars, win_races, treasurers_match),
        /// kept in 1…1000. Every other type must have 0.
        /// </summary>
        public int value;
        /// <summary>
        /// Progress needed to finish, kept in 1…100000. For formats it is at most 3.
        /// </summary>
        public int target;
    }

    /// <summary>Событие, по которому могут продвинуться задания (§7.3).</summary>
    public sealed class QuestEvent
    {
        /// <summary>
        /// These kinds are compared against the kind QuestRules derives from a quest type, so only
        /// matching events can advance a quest.
        /// </summary>
        public const string Match = "match";
        public const string Chest = "chest";
        public const string Login = "login";
        public const string Norm = "norm";

        public string kind = "";
        public int players;
        public int placement;
        public int wave;
        public int maxStars;
        public int maxAlliance;
        public int fieldRaces;
        public int treasurers;
        public int goldenTreasurers;

        /// <summary>Сколько сокровищ поймали в партии (всего и из них золотых): золотых не больше всех,
        /// отрицательное — нулём.</summary>
        public QuestEvent Treasurers(int caught, int golden)
        {
            treasurers = Math.Max(0, caught);
            // Golden catches are clamped to the total caught, and negative values become zero. For
            // example, Treasurers(3, 5) gives 3 and 3, and Treasurers(-2, 1) gives 0 and 0.
            goldenTreasurers = Math.Max(0, Math.Min(caught, golden));
            // Returns the same instance, so it can be chained after FromMatch.
            return this;
        }

        /// <summary>
        /// Copies the match figures into a match event. The treasurer counts stay 0 until
        /// Treasurers is called.
        /// </summary>
        public static QuestEvent FromMatch(ProfileMatch m)
        {
            return new QuestEvent
            {
                kind = Match,
                players = m.players,
                placement = m.placement,
                wave = m.waveReached,
                maxStars = m.maxStars,
                maxAlliance = m.maxAlliance,
                fieldRaces = m.fieldRaces
            };
        }
    }

    /// <summary>Текущее состояние одного задания: счётчик <see cref="progress"/> и лучшее значение
    /// <see cref="best"/> для пороговых заданий.</summary>
    public sealed class QuestProgress
    {
        /// <summary>
        /// Counts qualifying events for most types and is capped at the quest target by Advance.
        /// For formats it holds the number of distinct formats played.
        /// </summary>
        public int progress;
        /// <summary>
        /// The highest value seen for threshold types. For formats it is a bitmask of the player
        /// counts already played.
        /// </summary>
        public int best;
        /// <summary>
        /// Set once progress reaches the target. After that Advance leaves the row untouched.
        /// </summary>
        public bool done;
        public bool claimed;
        public bool auto;
    }

    /// <summary>Одно задание, отданное клиенту (§7.3.3).</summary>
    [Serializable]
    public sealed class QuestView
    {
        public string id = "";
        public string kind = "";
        public string period = "";
        public string type = "";
        public string title = "";
        public string icon = "";
        public string fromDay = "";
        public string toDay = "";
        /// <summary>
        /// The moment the quest stops, formatted as UTC. It stays empty when the quest has no
        /// parseable toDay.
        /// </summary>
        public string endsAt = "";
        public int value;
        public int target;
        public int progress;
        /// <summary>
        /// These come from QuestRules.Shown and may differ from progress/target for single-step
        /// threshold quests.
        /// </summary>
        public int shown;
        public int shownTarget;
        public int xp;
        public bool done;
        public bool claimed;
    }

    [Serializable]
    public sealed class QuestNormView
    {
        public int required;
        public int total;
        public int completed;
        public long crystals;
        public bool reached;
        public bool claimed;
    }

    /// <summary>Снимок заданий для экрана заданий (§7.3.3).</summary>
    [Serializable]
    public sealed class QuestState
    {
        public string version = "";
        public string status = "";
        public string serverDay = "";
        public string dailyPeriod = "";
        public string weeklyPeriod = "";
        public string seasonPeriod = "";
        public string nextDayResetAt = "";
        public string nextWeekResetAt = "";
        public string seasonEndsAt = "";
        /// <summary>
        /// Stays 0 unless status is "active". Otherwise it counts done-but-unclaimed quests plus
        /// one for an unclaimed reached norm.
        /// </summary>
        public int claimable;
        public List<QuestView> daily = new List<QuestView>();
        public List<QuestView> weekly = new List<QuestView>();
        public List<QuestView> season = new List<QuestView>();
        public QuestNormView norm = new QuestNormView();

        /// <summary>Сводка сезонного пропуска (§7.7) для экрана заданий.</summary>
        public BattlePassSummary pass;
    }

    [Serializable]
    public sealed class QuestSummary
    {
        public string status = "";
        public int dailyDone;
        public int dailyTotal;
        public int dailyClaimable;
        public int weeklyDone;
        public int weeklyTotal;
        public int weeklyClaimable;
        public int seasonDone;
        public int seasonTotal;
        public int seasonClaimable;
        public int claimable;
        public bool normReached;
        public bool normClaimed;
    }

    /// <summary>Ответ на забор награды: <see cref="repeated"/> — награда уже была забрана раньше.</summary>
    [Serializable]
    public sealed class QuestReply
    {
        public QuestState quests;
        public ProfileProgress progress;
        public bool repeated;
        public int xp;
        public long coins;
        public long crystals;
    }
}
