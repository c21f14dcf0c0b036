using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>
    /// The jobs that rest on the server stand-in's HTTP paths, run through the game as a player starts it, pointed at
    /// the stand-in on a free loopback port: each drives the game's screens by typed commands and checks what they
    /// show, or what the server then holds through its own paths.
    /// </summary>
    public sealed class ServerHttpTests
    {
        /// <summary>The first start: language, privacy consent, a guest with this nickname, the tutorial skipped.</summary>
        static string FirstStart(string nickname) =>
            "wait 2; click confirmLanguage; wait 1; click consentPrivacy; wait 1; click consentContinue; wait 2; click chooseGuest; wait 1; "
            + "type guestNickname " + nickname + "; click submitGuest; wait 4; click Tutorial skip; wait 1; click Tutorial button Skip; wait 3";

        /// <summary>A later start of the same game: a tap on the splash enters the kept account.</summary>
        const string Resume = "wait 3; click loginTapHint; wait 3";

        static string[] Play(GameProcess game, string commands) => GameProcess.Screens(game.Play(commands));

        /// <summary>The access token the game keeps for its account.</summary>
        static string TokenOf(GameProcess game) =>
            JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(game.DataPath, "accounts"), "*.json").Single())).RootElement.GetProperty("token").GetString();

        static string UidOf(ServerProcess server, string token) => server.Call("/api/bootstrap", token).GetProperty("profile").GetProperty("uid").GetString();

        static bool Lists(JsonElement friends, string list, string uid) => friends.GetProperty(list).EnumerateArray().Any(f => f.GetProperty("uid").GetString() == uid);

        [Fact]
        public void GuestSignInRefusesATakenNicknameThenEnters()
        {
            using var server = new ServerProcess();
            server.Guest("Takenname");
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, "wait 2; click confirmLanguage; wait 1; click consentPrivacy; wait 1; click consentContinue; wait 2; click chooseGuest; wait 1; "
                + "type guestNickname takenname; click submitGuest; wait 2; screen; type guestNickname Freshname; click submitGuest; wait 4; "
                + "click Tutorial skip; wait 1; click Tutorial button Skip; wait 3; screen");
            Assert.Contains("#guestError \"Это имя уже занято\"", screens[0]);
            Assert.Contains("#profileName \"Freshname\"", screens[1]);
            Assert.Contains("#coinBalance \"1,000\"", screens[1]);
        }

        [Fact]
        public void EmailSignInRefusesAWrongCodeThenEnters()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, "wait 2; click confirmLanguage; wait 1; click consentPrivacy; wait 1; click consentContinue; wait 2; click chooseEmail; wait 1; "
                + "type emailNickname Mailer; type emailAddress mailer@example.com; click requestCode; wait 2");
            // The code form comes back at the next start, with the code the server wrote out.
            var screens = Play(game, "wait 3; type emailCode 000000; click verifyCode; wait 2; screen; type emailCode " + server.EmailCode("mailer@example.com")
                + "; click verifyCode; wait 4; click Tutorial skip; wait 1; click Tutorial button Skip; wait 3; screen");
            Assert.Contains("#codeError \"Wrong code.\"", screens[0]);
            Assert.Contains("#profileName \"Mailer\"", screens[1]);
        }

        [Fact]
        public void DeletedAccountIsRestoredThenLoggedOut()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var deleted = Play(game, FirstStart("Leaving") + "; click settingsButton; wait 1; click settingsTab_account; wait 1; click deleteAccount; wait 1; "
                + "type deleteConfirm Leaving; click confirmDelete; wait 3; screen");
            Assert.Contains("#deletionNotice", deleted[0]);
            var screens = Play(game, "wait 3; screen; click restoreAccount; wait 3; screen; click settingsButton; wait 1; click settingsTab_account; wait 1; "
                + "click logout; wait 1; click confirmLogout; wait 3; screen");
            Assert.Contains("#restoreAccount", screens[0]);
            Assert.Contains("#profileName \"Leaving\"", screens[1]);
            Assert.Contains("#chooseGuest", screens[2]);
            Assert.DoesNotContain("#profileName", screens[2]);
        }

        [Fact]
        public void ProfileRename()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Firstname") + "; click navProfile; wait 1; click renameProfile; wait 1; type newNickname Secondname; wait 1; "
                + "click confirmRename; wait 3; screen");
            Assert.Contains("#profileName \"Secondname\"", screens[0]);
            Assert.Equal("Secondname", server.Call("/api/bootstrap", TokenOf(game)).GetProperty("profile").GetProperty("nickname").GetString());
        }

        [Fact]
        public void CollectionChoosesABoughtLook()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Collector") + "; click coinsShop; wait 1; click confirmExchange; wait 2; screen; click navShop; wait 1; "
                + "click shopTab_skin; wait 1; click Autumn Leaves; wait 1; click shopBuy; wait 1; click messageAction; wait 2; click navCollection; wait 2; "
                + "click collectionItem_lira_autumn; wait 1; click collectionApply; wait 2; screen");
            Assert.Contains("#coinBalance \"2,000\"", screens[0]);
            Assert.Contains("#crystalBalance \"40\"", screens[0]);
            Assert.Contains("#coinBalance \"500\"", screens[1]);
            Assert.Contains("#collectionApply \"Remove\"", screens[1]);
            var skins = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("heroSkins");
            Assert.Contains(skins.EnumerateArray(), c => c.GetProperty("skin").GetString() == "lira_autumn");
        }

        [Fact]
        public void ShopSellsAChestWithinItsLimit()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Shopper") + "; click navShop; wait 2; screen; click shopBuy; wait 2; screen");
            Assert.Contains("#shopLimit \"[RiftUI/menu.shop.sbc30e684cb/en]: 3 / 3\"", screens[0]);
            Assert.Contains("#coinBalance \"850\"", screens[1]);
            Assert.Contains(": 2 / 3\"", screens[1]);
        }

        [Fact]
        public void ChestOpensWithItsLoot()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Opener") + "; click navShop; wait 2; click shopBuy; wait 2; click messageAction; wait 3; click chestSkipAll; wait 3; screen");
            Assert.Contains("#chestOpenTitle \"Rewards\"", screens[0]);
            Assert.Contains("rare shard", screens[0]);
            var progress = server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress");
            Assert.True(progress.GetProperty("shards").GetProperty("rare").GetInt64() >= 1);
            Assert.DoesNotContain(progress.GetProperty("resources").EnumerateArray(), r => r.GetProperty("id").GetString() == "chest_common");
        }

        [Fact]
        public void QuestsCountTheLoginDay()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Quester") + "; click navTasks; wait 2; click questsTab_season; wait 1; screen");
            Assert.Contains("#questRow_s_login", screens[0]);
            Assert.Contains("\"1/14\"", screens[0]);
        }

        [Fact]
        public void AchievementOfTheFirstPurchaseIsClaimed()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Claimer") + "; click navShop; wait 2; click shopBuy; wait 2; click closeDialog; wait 1; click navAchievements; wait 2; "
                + "screen; click achievementClaim_shopper; wait 3; screen");
            Assert.Contains("#coinBalance \"850\"", screens[0]);
            Assert.Contains("#coinBalance \"950\"", screens[1]);
        }

        [Fact]
        public void BattlePassShowsTheSeason()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Passer") + "; click navPass; wait 2; screen");
            Assert.Contains("#passSeasonTitle \"Season 1 · Rift Awakening\"", screens[0]);
            Assert.Contains("#passXpValue \"0 / 1,000\"", screens[0]);
            Assert.Contains("#passCell_free_40", screens[0]);
        }

        [Fact]
        public void EventShowsItsShopAndGoal()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Hunter") + "; click eventButton; wait 2; screen");
            Assert.Contains("#eventAllowance \"Today: 300 left\"", screens[0]);
            Assert.Contains("#eventItem_rift_chest", screens[0]);
            Assert.Contains("\"Left: 2\"", screens[0]);
            Assert.Contains("#eventGoalMine \"Catch 1 more to take part.\"", screens[0]);
        }

        [Fact]
        public void GuardianLadderShowsLevelsAndRelics()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Guardian") + "; click guardianShield; wait 2; screen");
            Assert.Contains("\"0/150 XP\"", screens[0]);
            Assert.Contains("#guardianRelic_coin_purse", screens[0]);
            Assert.Contains("\"Opens at level 3\"", screens[0]);
        }

        [Fact]
        public void FriendsAcceptARequestSendOneAndRemoveOne()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Friendly"));
            string me = UidOf(server, TokenOf(game)), asker = server.Guest("Asker"), found = server.Guest("Foundone");
            string askerUid = UidOf(server, asker), foundUid = UidOf(server, found);
            server.Call("/api/friends/request", asker, new { uid = me });
            var screens = Play(game, Resume + "; click friendsButton; wait 2; click friendsTabRequests; wait 1; click friendAccept_" + askerUid + "; wait 2; "
                + "click friendsTabAdd; wait 1; type addFriendUid " + foundUid + "; click findFriend; wait 2; click foundFriendAction; wait 2; click friendsTabList; wait 1; screen; "
                + "click friendRow_" + askerUid + "; wait 1; click friendMenuRemove; wait 1; click friendRemoveYes; wait 2; screen");
            Assert.Contains("#friendName \"Asker\"", screens[0]);
            Assert.True(Lists(server.Call("/api/friends", found), "incoming", me));
            Assert.DoesNotContain("#friendName \"Asker\"", screens[1]);
            Assert.False(Lists(server.Call("/api/friends", asker), "friends", me));
        }

        /// <summary>A friend's line over the notify socket, as that friend's client sends it.</summary>
        static void SendChat(ServerProcess server, string token, string to, string text)
        {
            using var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws" + server.Url.Substring(4) + "/notify"), CancellationToken.None).Wait();
            string Receive(string type)
            {
                var buffer = new byte[65536];
                while (true)
                {
                    var got = socket.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
                    var message = Encoding.UTF8.GetString(buffer, 0, got.Count);
                    if (message.Contains("\"type\":\"" + type + "\"")) return message;
                }
            }
            void Send(string json) => socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            Send("{\"accessToken\":\"" + token + "\",\"activity\":\"menu\",\"type\":\"hello\"}");
            Receive("ready");
            Send("{\"type\":\"chat.send\",\"id\":\"1\",\"to\":\"" + to + "\",\"text\":\"" + text + "\",\"emote\":\"\"}");
            Receive("chat.ack");
        }

        [Fact]
        public void ChatShowsHistoryAndBlocks()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Reader"));
            string mine = TokenOf(game), me = UidOf(server, mine), friend = server.Guest("Writer");
            string friendUid = UidOf(server, friend);
            server.Call("/api/friends/request", friend, new { uid = me });
            server.Call("/api/friends/accept", mine, new { uid = friendUid });
            SendChat(server, friend, me, "Hello from the fort");
            var screens = Play(game, Resume + "; click mailButton; wait 2; click Writer; wait 2; screen; click chatPeerMore; wait 1; click chatBlockItem; wait 1; "
                + "click chatBlockYes; wait 2");
            Assert.Contains("#chatBubbleText \"Hello from the fort\"", screens[0]);
            Assert.Contains(server.Call("/api/chat/blocks", mine).GetProperty("blocked").EnumerateArray(), b => b.GetProperty("uid").GetString() == friendUid);
        }

        [Fact]
        public void FeedbackIsSent()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Critic") + "; click settingsButton; wait 1; click settingsTab_feedback; wait 1; click feedbackCategory1; "
                + "type feedbackText The fort could use a second gate; wait 1; click feedbackSend; wait 3; screen");
            Assert.Contains("#feedbackStatus \"Thank you! Your message was sent.\"", screens[0]);
        }

        [Fact]
        public void TrainingUploadBringsGuardianXp()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // A hero hired and placed, the first wave held, then the battle left: the replay is played again on the
            // server and the wave it held counts.
            var screens = Play(game, FirstStart("Trainee") + "; click playButton; wait 1; click groupMain; wait 4; click Bench slot 0; wait 1; click Tavern buy 0; "
                + "wait 1; click Tavern close; wait 1; click Ready for wave; wait 70; screen; click Match flag; wait 1; click Leave; wait 4; click guardianShield; wait 2; screen");
            Assert.Contains("text \"Wave 2\"", screens[0]);
            Assert.Contains("\"75/150 XP\"", screens[1]);
        }

        [Fact]
        public void TutorialIsReportedToTheServer()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Pupil"));
            Assert.Equal("skipped", server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("tutorial").GetString());
        }

        [Fact]
        public void ErrorReportIsDeletedOnceTheServerStoredIt()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var folder = Directory.CreateDirectory(Path.Combine(game.DataPath, "errors")).FullName;
            File.WriteAllText(Path.Combine(folder, "report-1.json"), "{\"reportId\":\"report-1\",\"kind\":\"exception\",\"title\":\"NullReferenceException\",\"message\":\"test\"}");
            Play(game, FirstStart("Reporter") + "; wait 10");
            Assert.False(File.Exists(Path.Combine(folder, "report-1.json")));
        }

        [Fact]
        public void MaintenanceShowsItsBannerThenItsScreen()
        {
            using (var server = new ServerProcess("--maintenance", "30"))
            using (var game = new GameProcess().PointAt(server.Url))
                Assert.Contains("#maintenanceBannerText \"Maintenance in 30 min for 60 min.\"", Play(game, FirstStart("Waiting") + "; screen")[0]);
            using (var server = new ServerProcess("--maintenance", "-1"))
            using (var game = new GameProcess().PointAt(server.Url))
                Assert.Contains("#maintenanceTitle \"Maintenance\"", Play(game, FirstStart("Waiting") + "; screen")[0]);
        }

        [Fact]
        public void ServerOfAnotherVersionAsksForAnUpdate()
        {
            using var server = new ServerProcess("--api-version", "2");
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, "wait 2; click confirmLanguage; wait 1; click consentPrivacy; wait 1; click consentContinue; wait 3; screen");
            Assert.Contains("#updateRequiredTitle \"Update required\"", screens[0]);
        }
    }
}
