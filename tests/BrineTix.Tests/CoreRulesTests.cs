using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using UnityEngine;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>The match rules of BrineTix.Core on the shipped data, loaded as GameApp.Start loads it.</summary>
    [Collection("game statics")]
    public sealed class CoreRulesTests
    {
        public CoreRulesTests()
        {
            BalanceAssetLibrary.Reload();
            MapAssetLibrary.Reload();
            _ = MapAssetLibrary.All;
        }

        /// <summary>
        /// A training match played to its end, the human's accepted commands recorded with their ticks as
        /// GameApp records them, and the replay of its JSON reaching the same final state.
        /// </summary>
        [Fact]
        public void TrainingReplayReproducesTheMatch()
        {
            var replay = new TrainingReplay
            {
                id = "replay-test", balanceVersion = Balance.Version, mapVersion = MapCatalog.Version, map = 1,
                withAi = true, playerCount = 4, difficulty = BotDifficulty.Medium,
                treasurer = true, sack = new TreasurerSack(), relic = Relics.All[0].id
            };
            var match = replay.CreateSimulation();
            var state = match.State;
            match.CommandApplied += (id, command) =>
            {
                if (id == TrainingReplay.PlayerId)
                    replay.actions.Add(new TrainingAction { tick = state.tick, command = JsonUtility.FromJson<Command>(JsonUtility.ToJson(command)) });
            };
            var me = state.players[0];
            Assert.Equal(Relics.All[0].id, me.relic);
            Assert.Equal(3, state.players.Count(p => p.bot && p.botDifficulty == BotDifficulty.Medium));
            Assert.True(match.TreasurerEnabled);

            // The human buys what it can, fields the bench, picks the first augment and readies; at the first
            // wave's preparation it shortens the preparation.
            while (state.phase != "ended" && state.tick < 200000)
            {
                if (state.phase == "prep" && !me.ready && me.hp > 0)
                {
                    if (state.wave == 1 && match.PreparationSeconds != 10 && match.SetPreparationSeconds(10))
                        replay.actions.Add(new TrainingAction { tick = state.tick, preparation = 10 });
                    if (me.augmentOffers.Length > 0) match.Act("you", new Command { type = "augment", index = 0 });
                    if (me.gold >= 40) match.Act("you", new Command { type = "reroll" });
                    for (int i = 0; i < 3; i++)
                    {
                        int field = match.FreeField(me);
                        match.Act("you", new Command { type = "buy", index = i, slot = field >= 0 ? field : match.FreeBench(me), bench = field < 0 });
                    }
                    foreach (var hero in me.heroes.Where(h => h.bench).ToArray())
                        if (match.FreeField(me) >= 0) match.Act("you", new Command { type = "move", uid = hero.uid, slot = match.FreeField(me) });
                    match.Act("you", new Command { type = "ready" });
                }
                match.Step(0.1f);
            }
            replay.ticks = state.tick;
            Assert.Equal("ended", state.phase);
            Assert.Contains(replay.actions, a => a.command?.type == "augment");

            var copy = JsonUtility.FromJson<TrainingReplay>(JsonUtility.ToJson(replay));
            var again = copy.CreateSimulation();
            int next = 0;
            while (true)
            {
                for (; next < copy.actions.Count && copy.actions[next].tick == again.State.tick; next++)
                {
                    var action = copy.actions[next];
                    if (action.preparation > 0) again.SetPreparationSeconds(action.preparation);
                    else if (!string.IsNullOrEmpty(action.command?.type)) Assert.Equal("", again.Act("you", action.command));
                }
                if (again.State.tick >= copy.ticks || again.State.phase == "ended") break;
                again.Step(0.1f);
            }
            Assert.Equal(copy.actions.Count, next);
            Assert.Equal(JsonUtility.ToJson(state), JsonUtility.ToJson(again.State));
        }

        /// <summary>1, 2 and 4 distinct fielded heroes of a race reach the race's three bonus tiers; copies and
        /// bench heroes add nothing.</summary>
        [Fact]
        public void RaceBonusFollowsDistinctFieldedHeroes()
        {
            const int race = 1;
            var bonuses = Balance.Data.races[race].bonuses;
            var ids = Catalog.Heroes.Where(h => h.race == race).Select(h => h.id).ToArray();
            var p = new Player();
            void Add(string id, int slot, bool bench = false) => p.heroes.Add(new Hero { uid = slot + (bench ? 100 : 1), id = id, slot = slot, bench = bench });
            Assert.Equal(0f, p.Bonus(race));
            Add(ids[0], 0);
            Add(ids[0], 1);
            Add(ids[1], 0, true);
            Assert.Equal(bonuses[0], p.Bonus(race));
            Add(ids[1], 2);
            Add(ids[2], 3);
            Assert.Equal(bonuses[1], p.Bonus(race));
            Add(ids[3], 4);
            Assert.Equal(bonuses[2], p.Bonus(race));
        }

        /// <summary>A High bot weighs its field by HighBotEvaluation.Strength and moves a hero off the cell
        /// farthest from the road within its first pass.</summary>
        [Fact]
        public void HighBotMovesAHeroTowardTheRoad()
        {
            var match = new Simulation(7, 0);
            match.AddPlayer("you", "You");
            var bot = match.AddPlayer("bot-1", null, true, BotDifficulty.High);
            // Without gold the bot can only rearrange its field.
            bot.gold = 0;
            var ranking = match.Map.RoadRanking;
            var hero = new Hero { uid = match.State.nextId++, id = Catalog.Heroes[0].id, slot = ranking[ranking.Length - 1] };
            bot.heroes.Add(hero);
            for (int i = 0; i < 5; i++) match.Step(0.1f);
            Assert.True(Array.IndexOf(ranking, hero.slot) < ranking.Length / 2, "hero stayed on cell " + hero.slot);
        }

        /// <summary>A High bot values a boss-only bonus (the seal) by the bosses' share of the waves' health: a boss on
        /// every bossEveryWaves-th wave and, as Simulation draws it, the random chance on the other waves only.</summary>
        [Fact]
        public void HighBotWeighsABossBonusByTheBossesShare()
        {
            var w = Balance.Data.enemies.waves;
            float every = 1f / w.bossEveryWaves, share = (every + (1f - every) * w.randomBossChance) * w.bossHealthMultiplier / (w.baseCount - 1 + w.bossHealthMultiplier);
            var map = new Simulation(7, 0).Map;
            var evaluation = new HighBotEvaluation(map);
            var hero = new Hero { uid = 1, id = Catalog.Heroes[0].id, slot = map.RoadRanking[0] };
            float plain = evaluation.Strength(new[] { hero });
            hero.item = "seal";
            Assert.Equal(1f + share * Items.Get("seal").damageBonus, evaluation.Strength(new[] { hero }) / plain, 4);
        }

        /// <summary>A summoning scroll used during a wave puts its hero on the bench only: the field changes between waves.</summary>
        [Fact]
        public void ScrollHeroGoesOnTheFieldOnlyBetweenWaves()
        {
            var match = new Simulation(7, 0);
            var me = match.AddPlayer("you", "You");
            match.AddPlayer("bot-1", null, true);
            me.inventory.Add("summon");
            for (int i = 0; i < 3000 && match.State.phase != "combat"; i++) { match.Act("you", new Command { type = "ready" }); match.Step(0.1f); }
            Assert.Equal("combat", match.State.phase);

            Assert.Equal("Перемещение на поле — между волнами", match.Act("you", new Command { type = "use", index = 0, slot = match.FreeField(me) }));
            Assert.Equal("", match.Act("you", new Command { type = "use", index = 0, bench = true, slot = match.FreeBench(me) }));
            Assert.True(me.heroes.Single().bench);
        }

        /// <summary>Balance.Validate refuses class thresholds out of order, a pair naming an unknown hero and an
        /// unknown bonus type of a class or a pair.</summary>
        [Fact]
        public void BalanceRefusesABadMarksSection()
        {
            Balance.Validate(BalanceAssetLibrary.Read());
            var spoilers = new Action<BalanceDocument>[]
            {
                d => d.classes[0].thresholds = d.classes[0].thresholds.Reverse().ToArray(),
                d => d.pairs[0].heroes = new[] { d.pairs[0].heroes[0], "nobody" },
                d => d.classes[0].bonusType = "nonsense",
                d => d.pairs[0].bonusType = "nonsense",
            };
            foreach (var spoil in spoilers)
            {
                var document = BalanceAssetLibrary.Read();
                spoil(document);
                Assert.Throws<ArgumentException>(() => Balance.Validate(document));
            }
        }

        /// <summary>SkinCatalog on the shipped list: ownership, the craft price by rarity, the document's
        /// problems, and the choices Normalize keeps and a match takes.</summary>
        [Fact]
        public void SkinCatalogOwnershipCraftAndChoices()
        {
            SkinCatalog.AutoLoad = SkinCatalogSource.BuiltIn;
            SkinCatalog.Unload();

            var p = new ProfileProgress();
            Assert.False(SkinCatalog.Owns(p, "lira_autumn"));
            SkinCatalog.Own(p, "lira_autumn");
            SkinCatalog.Own(p, "lira_autumn");
            SkinCatalog.Own(p, "morr_ember");
            SkinCatalog.Own(p, "nobody_skin");
            Assert.True(SkinCatalog.Owns(p, "lira_autumn"));
            Assert.False(SkinCatalog.Owns(p, "nobody_skin"));
            Assert.Equal(3, p.skins.Count);

            // Rare and above are crafted from fragments of their rarity, dearer with each rarity; below has none.
            Assert.Null(SkinCatalog.Fragment(1));
            Assert.Equal(0, SkinCatalog.Cost(1));
            for (int rarity = 2; rarity <= 4; rarity++)
            {
                Assert.Equal(rarity, CollectionCatalog.Resources.Single(r => r.id == SkinCatalog.Fragment(rarity)).rarity);
                Assert.True(SkinCatalog.Cost(rarity) > SkinCatalog.Cost(rarity - 1));
                Assert.True(SkinCatalog.CoinCost(rarity) > SkinCatalog.CoinCost(rarity - 1));
            }

            var good = new SkinCatalogEntry { id = "lira_test", hero = "lira", name = "Test", rarity = 2 };
            SkinCatalogDocument Document(params SkinCatalogEntry[] skins) => new SkinCatalogDocument { skins = skins.ToList() };
            Assert.Empty(SkinCatalog.Validate(Document(good)));
            Assert.Single(SkinCatalog.Validate(Document(good, new SkinCatalogEntry { id = "base_lira", hero = "lira", name = "Base", rarity = 2 })));
            Assert.Single(SkinCatalog.Validate(Document(good, good)));
            Assert.Single(SkinCatalog.Validate(Document(good, new SkinCatalogEntry { id = "lira_plain", hero = "lira", name = "Plain", rarity = 1, craftable = true })));

            p.heroSkins = new List<HeroSkinChoice>
            {
                new HeroSkinChoice { hero = "lira", skin = "lira_autumn" },
                new HeroSkinChoice { hero = "lira", skin = "lira_autumn" },
                new HeroSkinChoice { hero = "morr", skin = "lira_autumn" },
                new HeroSkinChoice { hero = "vespa", skin = "vespa_bloom" },
                new HeroSkinChoice { hero = "morr", skin = "morr_ember" },
            };
            var expected = new[] { "lira:lira_autumn", "morr:morr_ember" };
            Assert.Equal(expected, SkinCatalog.MatchChoices(p).Select(c => c.hero + ":" + c.skin));
            SkinCatalog.Normalize(p);
            Assert.Equal(expected, p.heroSkins.Select(c => c.hero + ":" + c.skin));
        }

        /// <summary>The progress rules loaded from the shipped documents in the order the server stand-in loads them.</summary>
        static void LoadProgressRules()
        {
            T Document<T>(string path) => JsonUtility.FromJson<T>(Resources.Load<TextAsset>(path).text);
            RankedLibrary.Load();
            ChestLootLibrary.Load();
            SkinCatalog.Configure(SkinCatalogSource.BuiltIn());
            MusicCatalog.Configure(Document<MusicCatalogDocument>("Audio/music-catalog"));
            ShopRules.Configure(Document<ShopDocument>("Shop"));
            SeasonRules.Configure(Document<SeasonDocument>("Seasons"));
            BattlePassRules.Configure(Document<BattlePassDocument>("BattlePass"), ShopRules.Current);
            QuestRules.Configure(Document<QuestDocument>("Quests"));
        }

        /// <summary>The weekly norm (QuestRules.State) counts only the quests this week picked, done in this week's
        /// period: reached at 3 of 4, it adds a claim until it is claimed; its claim advances the season's weekly_norms
        /// quest, which a match doesn't.</summary>
        [Fact]
        public void WeeklyNormCountsThisWeeksQuests()
        {
            LoadProgressRules();
            var quests = QuestRules.Current;
            var shop = ShopRules.Current;
            var now = new DateTime(2026, 11, 18, 12, 0, 0, DateTimeKind.Utc);
            var week = QuestRules.WeeklyPeriod(shop, now);
            var picked = QuestRules.WeeklyQuests(quests, shop, now);
            var rows = new Dictionary<(string period, string id), QuestProgress>();
            void Done(string period, QuestDef q) => rows[(period, q.id)] = new QuestProgress { progress = q.target, done = true };
            QuestState State(bool claimed) => QuestRules.State(quests, shop, BattlePassRules.At(now), "test", now, rows, claimed);
            Done(week, picked[0]);
            Done(week, picked[1]);
            Done(week, quests.weekly.pool.First(q => !picked.Contains(q)));
            Done(QuestRules.WeeklyPeriod(shop, now.AddDays(-7)), picked[2]);
            var norm = State(false).norm;
            Assert.Equal((3, 4, 2, false), (norm.required, norm.total, norm.completed, norm.reached));

            Done(week, picked[2]);
            var state = State(false);
            Assert.True(state.norm.reached);
            Assert.Equal(4, state.claimable);
            Assert.Equal(4, QuestRules.Summary(state).weeklyClaimable);
            state = State(true);
            Assert.True(state.norm.claimed);
            Assert.Equal(3, state.claimable);

            var norms = quests.season.quests.Single(q => q.type == "weekly_norms");
            var row = new QuestProgress();
            Assert.False(QuestRules.Advance(norms, new QuestEvent { kind = QuestEvent.Match, players = 2, placement = 1 }, row));
            Assert.True(QuestRules.Advance(norms, new QuestEvent { kind = QuestEvent.Norm }, row));
            Assert.Equal(1, row.progress);
        }

        /// <summary>A season closes when the next one starts (SeasonRules.Open); its reward (SeasonRules.Reward as the
        /// server settles it, with no League place) needs the minimum of counted matches, takes the base rating for an
        /// unconfirmed rank, else the rating's range with the chest of its arena, or in the League its last row and the
        /// season's title; the next season keeps part of the rating above the League, within its cap.</summary>
        [Fact]
        public void ClosedSeasonRewardFollowsItsRating()
        {
            LoadProgressRules();
            var d = SeasonRules.Current;
            var second = SeasonRules.StartsAt(SeasonRules.Find(d, 2));
            Assert.Equal(1, SeasonRules.Open(d, second.AddSeconds(-1)).number);
            Assert.Equal(2, SeasonRules.Open(d, second).number);
            Assert.Equal(SeasonRules.Ended, SeasonRules.Status(SeasonRules.Find(d, 1), second));

            int min = d.rewards.minMatches, league = RankedRules.LeagueThreshold(RankedRules.Current);
            Assert.False(SeasonRules.Eligible(d, min - 1));
            Assert.True(SeasonRules.Eligible(d, min));
            Assert.Empty(SeasonRules.Reward(d, 1, 1200, true, false, 0, 0));
            string Reward(int rating, bool confirmed) =>
                string.Join(" ", SeasonRules.Reward(d, 2, rating, confirmed, true, 0, 0).Select(g => $"{g.type}:{g.id}:{g.amount}@{g.arena}"));
            Assert.Equal("coins::500@0 chest:chest_common:1@1", Reward(1200, false));
            Assert.Equal("coins::1500@0 chest:chest_rare:1@3 fragments:fragment_rare:2@0", Reward(1200, true));
            Assert.Equal("crystals::100@0 chest:chest_epic:1@4 title:league_s2:1@0", Reward(league + 100, true));

            var keep = new SeasonRecalculation { keepPercent = 50, startCap = league + 1000 };
            Assert.Equal(league - 600, SeasonRules.StartRating(league - 600, league, keep));
            Assert.Equal(league + 167, SeasonRules.StartRating(league + 333, league, keep));
            Assert.Equal(league + 1000, SeasonRules.StartRating(league + 5000, league, keep));
        }
    }
}
