/*
 * Holds the serializable records of a player group (its mode, members, invites, chat lines and
 * state) and GroupRules, the static rules that act on them. Modes, phases and member states are
 * plain string codes such as "ranked", "casual", "private" and "idle". Default picks a starting
 * mode, Valid and Limit check a mode and its capacity, and Ordered puts the leader first.
 * StartBlock walks that ordered list to report the first reason a search cannot start, and
 * FillPrivate pads a private simulation with bots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core {
    // players — игроков в одном матче; map и bot важны только для частного матча.
    [Serializable]
    public sealed class GroupMode
    {
        public string kind = "ranked";
        public int players = GroupRules.MaxMembers;
        public int map;
        public int bot = 1; // BotDifficulty
        /// <summary>
        /// Copies field by field, so edits to the copy never reach the original.
        /// </summary>
        public GroupMode Copy() => new GroupMode { kind = kind, players = players, map = map, bot = bot };
        /// <summary>
        /// map and bot count only for private matches. For ranked or casual, kind and players alone
        /// decide equality.
        /// </summary>
        public bool Same(GroupMode o) => o != null && o.kind == kind && o.players == players
                                     && (kind != "private" || (o.map == map && o.bot == bot));
    }
    [Serializable]
    public sealed class GroupMember
    {
        public string uid = "";
        public string nickname = "";
        public string avatar = "avatar_1";
        public string frame = "";
        public int rating;
        public int penalty;
        public string title = "";
        public string banner = "";
        public string relic = "";
        public bool ready, battle;
        public bool connected = true;
    }
    [Serializable]
    public sealed class GroupEvent
    {
        public string kind = "";
        public string uid = "";
        public string nickname = "";
        public string text = "";
    }
    [Serializable]
    public sealed class GroupInfo
    {
        public string id = "";
        public string leader = "";
        public int limit;
        public GroupMode mode = new GroupMode();
        public GroupMember[] members = new GroupMember[0];
        public string[] invited = new string[0];
        public string phase = "idle";
        public string searchId = "";
        public string code = "";
    }
    [Serializable]
    public sealed class GroupInviter
    {
        public string uid = "";
        public string nickname = "";
        public string avatar = "avatar_1";
        public string frame = "";
    }
    [Serializable]
    public sealed class GroupInvite
    {
        public string group = "";
        public GroupInviter from = new GroupInviter();
        public GroupMode mode = new GroupMode();
        public int members;
        public int limit;
        public int expiresIn;
    }
    [Serializable]
    public sealed class GroupLine
    {
        public long id;
        public string from = "";
        public string nickname = "";
        public string text = "";
        public string emote = "";
        public string at = "";
    }
    public static class GroupRules
    {
        public const int MaxMembers = 8;
        public const int InviteSeconds = 60;
        public const int DeclineCooldownSeconds = 30;
        public const int InvitesPerReceiver = 5;
        public const int InvitesPerMinute = 10;
        public const int LostSeconds = 60;
        public const int JoinSeconds = 15;
        public const int ChatKeep = 50;

        public static bool Valid(GroupMode m, int maps)
        {
            if (m == null) return false;
            // Ranked and casual accept only 4 or 8 players and ignore map and bot.
            if (m.kind == "ranked" || m.kind == "casual")
                return m.players == 8 || m.players == 4;
            if (m.kind == "private")
                return (m.players == 2 || m.players == 4 || m.players == 8) && m.map >= 0 && m.map < maps && m.bot >= 0 && m.bot <= 2;
            return false;
        }
        // Вмещаемость группы: в рейтинговом и обычном — половина формата,
        // в частном — формат целиком.
        public static int Limit(GroupMode m)
        {
            if (m == null) return 1;
            if (m.kind == "ranked" || m.kind == "casual")
                return m.players == 8 ? 4 : m.players == 4 ? 2 : 1;
            if (m.kind == "private")
                return m.players == 2 || m.players == 4 || m.players == 8 ? m.players : 1;
            return 1;
        }
        // Места группы в одном матче формата: половина формата.
        public static int GroupSeats(int format) => Math.Max(1, format / 2);
        // Сколько ботов добивают частную комнату до capacity.
        public static int PrivateBots(int humans, int capacity) => Math.Max(0, capacity - humans);
        // Добавляет недостающих ботов в симуляцию частного матча.
        public static void FillPrivate(Simulation sim, int capacity, int bot)
        {
            // Counts the players already in the simulation, so a repeated call on a full room adds
            // none. Each bot gets a "bot-" id built from a fresh GUID, and the bot int is cast
            // straight to BotDifficulty.
            for (var missing = PrivateBots(sim.State.players.Count, capacity); missing > 0; missing--)
                sim.AddPlayer("bot-" + Guid.NewGuid().ToString("N"), null, true, (BotDifficulty)bot);
        }
        // Режим новой группы: последний выбор, если он допустим, иначе
        // частный 4-местный без рейтинга или рейтинговый 8-местный.
        public static GroupMode Default(GroupMode wanted, bool ranked, int maps)
        {
            // A valid ranked choice is kept only when ranked is allowed; otherwise the fallbacks
            // below apply. Returning a copy keeps later edits away from wanted.
            if (Valid(wanted, maps) && (wanted.kind == "ranked" ? ranked : true)) return wanted.Copy();
            if (!ranked)
                return new GroupMode { kind = "private", players = 4, map = 0, bot = 1 };
            return new GroupMode { kind = "ranked", players = 8 };
        }
        public static string Title(GroupMode m, string dot = " · ")
        {
            if (m == null) return "";
            if (m.kind == "ranked" || m.kind == "casual")
                return (m.kind == "ranked" ? "Рейтинговый" : "Обычный") + dot + m.players + (m.players == 4 ? " игрока" : " игроков");
            return "Частный матч" + dot + m.players + (m.players == GroupRules.MaxMembers ? " мест" : " места");
        }
        // Код состояния участника.
        public static string Status(GroupMember m, bool leader)
        {
            // The checks run by priority, so a disconnected member reads "lost" even when in
            // battle or leading.
            if (!m.connected) return "lost";
            if (m.battle) return "battle";
            if (leader) return "leader";
            return m.ready ? "ready" : "not_ready";
        }
        public static string StatusText(string status) =>
            status == "lost" ? "Нет связи" :
            status == "battle" ? "В бою" :
            status == "leader" ? "Лидер" :
            status == "ready" ? "Готов" : "Не готов";
        // Состав в порядке отображения: лидер сверху, остальные — вступления.
        public static List<GroupMember> Ordered(GroupInfo g)
        {
            var members = g.members ?? new GroupMember[0];
            // If several members share the leader uid, they all move to the front. If none does,
            // the original order is kept.
            return members.Where(m => m.uid == g.leader).Concat(members.Where(m => m.uid != g.leader)).ToList();
        }
        // Причина, по которой группа не может начать поиск: код и текст.
        public static (string code, string text) StartBlock(GroupMode mode, string phase, string leader, IReadOnlyList<GroupMember> ordered, bool casual = true)
        {
            // Checks run in a fixed order and the first failure wins. An empty code means the
            // group may start.
            if (phase != "idle") return ("searching", "Группа ищет матч");
            if (ordered.Count > Limit(mode)) return ("mode_limit", "В группе слишком много игроков для этого режима");
            if (mode.kind == "private" && ordered.Count < 2) return ("mode_limit", "Для частного матча нужны минимум двое");
            if (mode.kind == "casual" && !casual) return ("casual_later", "Обычный подбор появится позже");
            if (mode.kind == "ranked" || mode.kind == "casual")
            {
                // Penalties block only ranked and casual modes, and the first penalized member in
                // list order is named.
                var blocked = ordered.FirstOrDefault(m => m.penalty > 0);
                if (blocked != null) return ("penalty", "У игрока " + blocked.nickname + " штраф " + MatchAccept.Clock(blocked.penalty));
            }
            // Only connected members count as busy. A disconnected one is reported under not ready
            // below.
            var busy = ordered.Where(m => m.connected && m.battle).Select(m => m.nickname).ToList();
            if (busy.Count > 0) return ("battle", "Ждём: " + string.Join(", ", busy) + " в бою");
            // The leader needs no ready flag but still has to be connected.
            var notReady = ordered.Where(m => !m.connected || (m.uid != leader && !m.ready)).Select(m => m.nickname).ToList();
            return notReady.Count == 0
                ? ((string code, string text))("", "Все готовы")
                : ("not_ready", "Ждём готовности: " + string.Join(", ", notReady));
        }
        public static string Points(int rating)
        {
            var digits = Math.Abs(rating).ToString();
            var text = string.Empty;
            for (var i = 0; i < digits.Length; i++)
            {
                // Puts a non-breaking space before each group of three digits counted from the
                // right, and adds the sign after grouping. So 1234567 becomes "1 234 567" and
                // -1500 becomes "-1 500".
                if (i > 0 && (digits.Length - i) % 3 == 0) text += '\u00A0';
                text += digits[i];
            }
            return rating < 0 ? "-" + text : text;
        }
    }
}
