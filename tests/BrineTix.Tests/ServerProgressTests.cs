using System;
using System.Linq;
using System.Text.Json;
using Xunit;
using static BrineTix.Tests.ServerHttpTests;

namespace BrineTix.Tests
{
    /// <summary>
    /// The jobs of the player's progress that rest on the server stand-in's HTTP paths (shop, chests, quests,
    /// achievements, battle pass, event, guardian ladder, training rewards), run through the game as ServerHttpTests runs them.
    /// </summary>
    public sealed class ServerProgressTests
    {
        [Fact]
        public void ShopSellsAChestWithinItsLimit()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Shopper") + "; click navShop; click shopTab_chests; until Daily: 3 / 3; screen; click shopBuy; until \"850\"; screen");
            Assert.Contains("#shopLimit \"Daily: 3 / 3\"", screens[0]);
            Assert.Contains("#coinBalance \"850\"", screens[1]);
            Assert.Contains(": 2 / 3\"", screens[1]);
        }

        /// <summary>Skin cards show the skin's picture, only chests carry a period, and the phone layout gives each card its
        /// phone form (the short name and the rarity tag).</summary>
        [Fact]
        public void ShopCardsShowTheirPictureNameAndPhoneForm()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Looker") + "; click navShop; click shopTab_skin; until White Fox; screen; click shopTab_emotion; until Indifference; screen");
            var phone = GameProcess.Screens(game.Play(Resume + "; click navShop; click shopTab_chests; until Label \"COMMON\"; screen", "-phone-layout"));
            Assert.DoesNotContain("#shopItemImage", screens[0]);
            Assert.Contains("#shopCardName \"Garr · Rage\"\n", screens[1]);
            Assert.Matches("#shopCardName \"Common chest\"\\s+Label \"COMMON\"", phone[0]);
        }

        [Fact]
        public void ChestOpensWithItsLoot()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Opener") + "; click navShop; click shopTab_chests; click shopBuy; click messageAction; click chestSkipAll; until #chestCollect; screen");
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
            var screens = Play(game, FirstStart("Quester") + "; click navTasks; click questsTab_season; until 1/14; screen");
            Assert.Contains("#questRow_s_login", screens[0]);
            Assert.Contains("\"1/14\"", screens[0]);
        }

        [Fact]
        public void QuestsPageShowsThePassLevelAndXp()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Questpass") + "; click navTasks; until #questsPassXp \"0; screen; click navPass; until #passXpValue \"0; screen");
            Assert.Contains("#questsPassLevel \"0\"", screens[0]);
            Assert.Contains("#questsPassXp \"0 / 1,000\"", screens[0]);
            Assert.Contains("#passLevel \"0\"", screens[1]);
            Assert.Contains("#passXpValue \"0 / 1,000\"", screens[1]);
        }

        [Fact]
        public void AchievementOfTheFirstPurchaseIsClaimed()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Claimer") + "; click navShop; click shopTab_chests; click shopBuy; click closeDialog; click navAchievements; until achievementClaim_shopper; "
                + "screen; click achievementClaim_shopper; until \"950\"; screen");
            Assert.Contains("#coinBalance \"850\"", screens[0]);
            Assert.Contains("#coinBalance \"950\"", screens[1]);
        }

        [Fact]
        public void BattlePassShowsTheSeason()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Passer") + "; click navPass; until #passCell_free_40; screen");
            Assert.Contains("#passSeasonTitle \"Season 1 · Rift Awakening\"", screens[0]);
            Assert.Contains("#passXpValue \"0 / 1,000\"", screens[0]);
            Assert.Contains("#passCell_free_40", screens[0]);
        }

        [Fact]
        public void EventShowsItsShopAndGoal()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Hunter") + "; until #eventCardLeft; screen; click eventButton; until Catch 1 more; screen");
            // The home card of the running event shows its days left, not the note that events are coming.
            Assert.Contains("#eventCardLeft", screens[0]);
            Assert.DoesNotContain("#loc_homescreen_home_events_soon", screens[0]);
            Assert.Contains("#eventAllowance \"Today: 300 left\"", screens[1]);
            Assert.Contains("#eventItem_rift_chest", screens[1]);
            Assert.Contains("\"Left: 2\"", screens[1]);
            Assert.Contains("#eventGoalMine \"Catch 1 more to take part.\"", screens[1]);
        }

        [Fact]
        public void GuardianLadderShowsLevelsAndRelics()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            var screens = Play(game, FirstStart("Guardian") + "; click guardianShield; until Opens at level 3; screen");
            Assert.Contains("\"0/150 XP\"", screens[0]);
            Assert.Contains("#guardianRelic_coin_purse", screens[0]);
            Assert.Contains("\"Opens at level 3\"", screens[0]);
        }

        [Fact]
        public void TrainingUploadBringsGuardianXp()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            // A hero hired and placed, the first wave held, then the battle left: the replay is played again on the
            // server and the wave it held counts.
            var screens = Play(game, FirstStart("Trainee") + "; click playButton; click groupMain; click Bench slot 0; click Tavern buy 0; "
                + "click Tavern close; click Ready for wave; wait 30; until \"Wave 2\"; screen; click Match flag; click Leave; click guardianShield; until 75/150 XP; screen");
            Assert.Contains("text \"Wave 2\"", screens[0]);
            Assert.Contains("\"75/150 XP\"", screens[1]);
        }

        /// <summary>Three ranked duels won fill the day's series, whose chest the daily card opens; two more open the
        /// quests, and a daily quest done by the matches or the chest is claimed for its pass XP.</summary>
        [Fact]
        public void DailySeriesChestIsOpenedAndADailyQuestClaimed()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Winner"));
            WinDuels(server, TokenOf(game), 5);
            var screens = Play(game, Resume + "; until #dailyReady \"Ready; screen; click dailyCard; click chestSkipAll; until #chestCollect; screen; click chestCollect; "
                + "click navTasks; screen; click Claim; until Owned; screen");
            Assert.Contains("#dailyReady \"Ready\"", screens[0]);
            Assert.Contains("#chestOpenTitle \"Rewards\"", screens[1]);
            Assert.DoesNotContain(server.Call("/api/bootstrap", TokenOf(game)).GetProperty("progress").GetProperty("resources").EnumerateArray(),
                r => r.GetProperty("source").GetString() == "daily");
            Assert.Matches("#questClaim_d_\\w+ \"Owned\" \\[disabled\\]", screens[3]);
            // Five duels won give 300 pass XP each; the claimed daily quest adds its 150.
            Assert.Equal(1650, server.Call("/api/pass", TokenOf(game)).GetProperty("xp").GetInt64());
        }

        /// <summary>Seven ranked duels won bring the pass to level 2: the first level's reward is claimed from its cell, the
        /// rest with "Claim all"; the guardian, past level 3, carries the relic it opened.</summary>
        [Fact]
        public void PassRewardsAreClaimedAndARelicChosen()
        {
            using var server = new ServerProcess();
            using var game = new GameProcess().PointAt(server.Url);
            Play(game, FirstStart("Victor"));
            WinDuels(server, TokenOf(game), 7);
            var screens = Play(game, Resume + "; click navPass; until Claim all (2); screen; click passCell_free_1; until 100 coins; screen; click messageAction; click passClaimAll; until #messageAction; screen; "
                + "click messageAction; until Claim all\" [disabled]; screen; click navHome; click guardianShield; click guardianRelic_coin_purse; click guardianRelicChoose; until !#guardianRelicPicker; screen");
            Assert.Contains("#passClaimAll \"Claim all (2)\"", screens[0]);
            Assert.Contains("#messageText \"• 100 coins\"", screens[1]);
            Assert.Contains("#passClaimAll \"Claim all\" [disabled]", screens[3]);
            Assert.Matches("#guardianRelic_coin_purse\\s+Label \"Treasurer's Purse\"\\s+Label \"Chosen\"", screens[4]);
            var token = TokenOf(game);
            Assert.All(server.Call("/api/pass", token).GetProperty("free").EnumerateArray().Take(2), v => Assert.True(v.GetProperty("claimed").GetBoolean()));
            Assert.Equal("coin_purse", server.Call("/api/level", token).GetProperty("relic").GetString());
        }

        /// <summary>Ranked duels the account wins, played over the match socket as other players' clients play them: a new
        /// guest meets it in the queue, both accept, and the guest surrenders.</summary>
        static void WinDuels(ServerProcess server, string token, int count)
        {
            var winner = ServerSocketTests.Player.Of(server, token);
            for (var i = 0; i < count; i++)
            {
                var loser = ServerSocketTests.Player.Guest(server, "Rival" + (char)('a' + i));
                using var won = winner.Open("/", ServerSocketTests.Queue(winner, "ranked"));
                using var lost = loser.Open("/", ServerSocketTests.Queue(loser, "ranked"));
                var accept = "{\"type\":\"match.accept\",\"match\":\"" + won.Next(m => ServerSocketTests.Type(m) == "match.found", 60).GetProperty("match").GetString() + "\"}";
                lost.Next(m => ServerSocketTests.Type(m) == "match.found", 60);
                won.Send(accept);
                lost.Send(accept);
                won.Next(m => ServerSocketTests.Type(m) == "welcome", 60);
                lost.Next(m => ServerSocketTests.Type(m) == "welcome", 60);
                lost.Send("{\"type\":\"surrender\"}");
                won.Next(m => ServerSocketTests.Type(m) == "state" && m.GetProperty("result").GetProperty("id").GetString() != "", 60);
            }
        }
    }
}
