// Stand-in for the game's server (the real one can't be had): an ASP.NET Core minimal API answering the paths and
// sockets the client calls, with the game's own rules (BrineTix.Core) on the rule documents in BrineTix/Resources.
// What the client leaves to its server (a new account's wallet, the tutorial's reward, the guardian ladder, the event) is
// in Rules.json beside this binary. State is in memory. Start: dotnet GameServer.dll [settings]
//   --urls URL              where it listens (default http://127.0.0.1:8788, the client's development address)
//   --content PATH          the content host's folder (default: Content beside this binary)
//   --api-version N         the API version /health and /api/bootstrap report (default 1, the client's own); any other
//                           value is a server whose versions differ: the client shows its update-required screen
//   --maintenance MINUTES   a maintenance window announced by the server, starting MINUTES from now (0 or less: already
//                           running) and lasting --maintenance-length minutes (default 60); the client shows its banner
//                           before the start and its maintenance screen during it
//   --maintenance-note TEXT the note shown with it
//   --dev-tools true        offers the client's developer tools (capability devTools: daily series, grant chest)
//   --balance FILE          a balance update this server plays by and publishes: FILE holds the fields that differ from
//                           the shipped balance, in its document's JSON form (e.g. {"economy":{"startGold":600}}); the
//                           client downloads it from /api/balance/{hash}
//   --balance-notes FILE    the patch notes published with that balance, in the client's BalanceNotes form
//                           ({"publishedAt":"...","notes":[{"locale":"en","text":"..."}]}); the home screen shows them once
//   --match-tick MS, --bot-wait SECONDS: the online matches' pace and bots (Sockets.cs)
// An email code can't be mailed: it is written to standard output as "email code for ADDRESS: CODE".
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrineTix.Content;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace BrineTix.Server
{
    static class Program
    {
        /// <summary>The content host's folder (--content).</summary>
        public static string Content = Path.Combine(AppContext.BaseDirectory, "Content");
        public static int ApiVersion = AccountClient.ApiVersion;
        public static MaintenanceInfo Maintenance = new MaintenanceInfo();
        public static bool DevTools;
        /// <summary>The patch notes of the balance played by (--balance-notes), or null.</summary>
        public static BalanceNotes Notes;

        static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var settings = builder.Configuration;
            Content = settings["content"] ?? Content;
            ApiVersion = settings.GetValue("api-version", ApiVersion);
            DevTools = settings.GetValue("dev-tools", false);
            if (settings["maintenance"] is string minutes)
            {
                var starts = DateTime.UtcNow.AddMinutes(double.Parse(minutes, System.Globalization.CultureInfo.InvariantCulture));
                Maintenance = new MaintenanceInfo
                {
                    startsAt = MaintenanceInfo.Stamp(starts),
                    endsAt = MaintenanceInfo.Stamp(starts.AddMinutes(settings.GetValue("maintenance-length", 60))),
                    closesAt = MaintenanceInfo.Stamp(MaintenanceRules.CloseAt(DateTime.UtcNow, starts, TimeSpan.FromMinutes(MaintenanceRules.DefaultCloseMinutes))),
                    note = settings["maintenance-note"] ?? ""
                };
            }
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            LoadRules(settings["balance"]);
            if (settings["balance-notes"] is string notes) Notes = JsonUtility.FromJson<BalanceNotes>(File.ReadAllText(notes));
            var app = builder.Build();
            if (string.IsNullOrEmpty(settings["urls"])) app.Urls.Add("http://127.0.0.1:8788");
            app.UseWebSockets();
            Http.Map(app);
            Sockets.Map(app);
            ContentHost.Map(app);
            app.Run();
        }

        /// <summary>The rules the client ships, configured through the game's own loaders in the order their
        /// cross-checks need: balance (with the --balance update over it) and maps, ranked, chest loot, skins, music, shop, seasons, pass, quests,
        /// achievements, match coins.</summary>
        static void LoadRules(string balance)
        {
            BalanceAssetLibrary.Reload();
            if (balance != null)
            {
                var document = BalanceAssetLibrary.Read();
                JsonUtility.FromJsonOverwrite(File.ReadAllText(balance), document);
                Balance.Configure(document);
            }
            MapAssetLibrary.Reload();
            _ = MapAssetLibrary.Definitions;
            RankedLibrary.Load();
            ChestLootLibrary.Load();
            SkinCatalog.Configure(SkinCatalogSource.BuiltIn());
            MusicCatalog.Configure(Document<MusicCatalogDocument>("Audio/music-catalog", out _));
            ShopRules.Configure(Document<ShopDocument>("Shop", out var hash), hash);
            SeasonRules.Configure(Document<SeasonDocument>("Seasons", out hash), hash);
            BattlePassRules.Configure(Document<BattlePassDocument>("BattlePass", out hash), ShopRules.Current, hash);
            QuestRules.Configure(Document<QuestDocument>("Quests", out hash), hash);
            AchievementRules.Configure(Document<AchievementDocument>("Achievements", out hash), hash);
            MatchRewards.Configure(Document<MatchRewardDocument>("MatchRewards", out hash), hash);
        }

        /// <summary>A rule document from Resources and the first 16 hex digits of its bytes' SHA-256, its version.</summary>
        public static T Document<T>(string path, out string hash)
        {
            var asset = Resources.Load<TextAsset>(path) ?? throw new FileNotFoundException("Resources/" + path + " is missing");
            hash = Convert.ToHexStringLower(SHA256.HashData(asset.bytes)).Substring(0, 16);
            return JsonUtility.FromJson<T>(asset.text);
        }
    }
}
