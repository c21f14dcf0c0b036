// Stand-in for the game's server (the real one can't be had): the HTTP paths the client calls (Http*.cs), and what
// they share: reading bodies and writing replies with the client's own classes through JsonUtility (compact JSON, as
// the client searches raw text for some keys), the bearer token, and the account's whole bootstrap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;

namespace BrineTix.Server
{
    static partial class Http
    {
        public static void Map(WebApplication app)
        {
            MapAuth(app);
            MapProfile(app);
            MapShop(app);
            MapProgress(app);
            MapSocial(app);
        }

        /// <summary>A reply in the client's own class, written as JsonUtility writes it.</summary>
        public static IResult Json(object reply, int status = 200) => Raw(JsonUtility.ToJson(reply), status);

        /// <summary>A reply whose class leaves "error" without an initializer: the key is left out, as the client tells
        /// success by that field staying null.</summary>
        public static IResult NoError(object reply) => Raw(JsonUtility.ToJson(reply).Replace(",\"error\":\"\"", "").Replace("\"error\":\"\",", ""));

        public static IResult Raw(string json, int status = 200) => Results.Text(json, "application/json", Encoding.UTF8, status);

        /// <summary>A refusal as the client reads it: AccountReply's error text, and a code where the client looks for one.</summary>
        public static IResult Fail(int status, string error, string code = "") => Json(new AccountReply { error = error, code = code }, status);

        /// <summary>Two objects written as one: the fields of both, as a reply that carries more than one class.</summary>
        public static string Join(params object[] parts) =>
            "{" + string.Join(",", parts.Select(p => JsonUtility.ToJson(p)).Where(j => j.Length > 2).Select(j => j.Substring(1, j.Length - 2))) + "}";

        public static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        public static string Today => DailyClock.Day(DateTime.UtcNow);

        /// <summary>The account of the bearer token, or null.</summary>
        public static Account Caller(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Store.ByToken(header.Substring(7).Trim()) : null;
        }

        static async Task<string> Body(HttpContext c)
        {
            using var reader = new StreamReader(c.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        /// <summary>The body as T, or null when it isn't JSON.</summary>
        public static T Parse<T>(string body) where T : class
        {
            try { return string.IsNullOrEmpty(body) ? null : JsonUtility.FromJson<T>(body); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>A GET path of a signed-in account; runs under the store's lock.</summary>
        static void Get(WebApplication app, string path, Func<Account, HttpRequest, IResult> handle) =>
            app.MapGet(path, (HttpContext c) =>
            {
                var a = Caller(c);
                if (a == null) return Fail(401, "Войдите снова");
                lock (Store.Gate) return handle(a, c.Request);
            });

        /// <summary>A POST path of a signed-in account with a body of type T; runs under the store's lock.</summary>
        static void Post<T>(WebApplication app, string path, Func<Account, T, IResult> handle) where T : class =>
            app.MapPost(path, async (HttpContext c) =>
            {
                var a = Caller(c);
                if (a == null) return Fail(401, "Войдите снова");
                var request = Parse<T>(await Body(c));
                if (request == null) return Fail(400, "Неверный запрос");
                lock (Store.Gate) return handle(a, request);
            });

        /// <summary>A POST path open without a token (sign-in); runs under the store's lock.</summary>
        static void Open<T>(WebApplication app, string path, Func<HttpContext, T, IResult> handle) where T : class =>
            app.MapPost(path, async (HttpContext c) =>
            {
                var request = Parse<T>(await Body(c));
                if (request == null) return Fail(400, "Неверный запрос");
                lock (Store.Gate) return handle(c, request);
            });

        /// <summary>The arena the account's rating reaches: prices, odds and chest rewards follow it.</summary>
        public static int Arena(Account a) => ChestLoot.ArenaForRating(a.profile.rating);

        /// <summary>The account as the client's bootstrap reads it, each part computed by the game's rules.</summary>
        public static AccountBootstrap Bootstrap(Account a)
        {
            var now = DateTime.UtcNow;
            NoteLogin(a, now);
            ProfileCatalog.NormalizeAvailability(a.progress);
            var dates = (a.progress.recentMatches ?? new List<ProfileMatch>()).Where(RankCheck.Counts)
                .Select(m => RankCheck.Parse(m.endedAt)).Where(t => t.HasValue).Select(t => t.Value);
            return new AccountBootstrap
            {
                apiVersion = Program.ApiVersion,
                mapVersion = MapCatalog.Version,
                balanceVersion = Balance.Version,
                deletionAt = a.deletionAt,
                serverDay = DailyClock.Day(now),
                nextDayResetAt = Stamp(DailyClock.NextReset(now)),
                chestLootVersion = ChestLoot.Version,
                chatUnread = Store.Chat.Count(m => m.to == a.profile.uid && !a.blocked.Contains(m.from) && m.id > a.readUpTo.GetValueOrDefault(m.from)),
                friendRequests = a.incoming.Count,
                profile = a.profile,
                capabilities = new AccountCapabilities
                {
                    emailLogin = true, privateMatch = true, ranked = true, casual = true, friends = true, chat = true, groups = true,
                    chestBatch = true, devTools = Program.DevTools, accountLevel = true, shop = true
                },
                progress = a.progress,
                guardian = GuardianBootstrap(a),
                season = SeasonSummary(a, now),
                battlePass = BattlePassRules.Summary(PassState(a, now)),
                quests = QuestRules.Summary(QuestState(a, now)),
                achievements = AchievementRules.Summary(AchievementState(a)),
                rankCheck = RankCheck.Summarize(RankedRules.Current, a.progress.rankCheck, now, dates),
                consent = a.consent,
                @event = EventState(a, now)
            };
        }

        /// <summary>The balance rules key the client checks its own against, and the maintenance window, as /health
        /// and /api/bootstrap carry them beside their reply.</summary>
        [Serializable]
        sealed class Versions
        {
            public string rulesKey = Balance.RulesKey;
            public MaintenanceInfo maintenance = Program.Maintenance;
        }

        [Serializable]
        sealed class BalanceVersion { public string balanceVersion = Balance.Version; }
    }
}
