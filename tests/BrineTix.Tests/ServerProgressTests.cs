using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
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
    }
}
