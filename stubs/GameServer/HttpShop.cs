// Stand-in for the game's server (the real one can't be had): the shop (ShopRules), chest opening (ChestLoot), the
// event and its shop (Rules.json's event section) and the developer tools.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;

namespace BrineTix.Server
{
    static partial class Http
    {
        static readonly DateTime Started = DateTime.UtcNow;

        // --- shop ---

        static string UsedKey(ShopChestOffer chest, DateTime now) => ShopRules.PeriodKey(ShopRules.Current, chest.period, now) + "|" + chest.id;

        static ShopState ShopState(Account a, DateTime now) =>
            ShopRules.State(ShopRules.Current, ShopRules.Version, a.progress, now, a.profile.coins, a.profile.crystals,
                ShopRules.Current.chests.ToDictionary(c => c.id, c => a.shopUsed.GetValueOrDefault(UsedKey(c, now))), Arena(a));

        static ShopReply ShopReply(Account a, string itemId, int quantity) => new ShopReply
        {
            itemId = itemId, quantity = quantity, coins = a.profile.coins, crystals = a.profile.crystals,
            shop = ShopState(a, DateTime.UtcNow), progress = a.progress
        };

        // --- chests ---

        /// <summary>Whole fragments from every ten shards of a rarity (Shards.PerFragment).</summary>
        static List<LootReward> Assemble(Account a)
        {
            var made = new List<LootReward>();
            foreach (var shard in Shards.Ids)
            {
                long count = Shards.Count(a.progress, shard), fragments = count / Shards.PerFragment;
                if (fragments <= 0) continue;
                Shards.Set(a.progress, shard, count - fragments * Shards.PerFragment);
                CollectionCatalog.Add(a.progress, Shards.FragmentOf(shard), "shards", fragments, 0);
                made.Add(new LootReward { reward = Shards.FragmentOf(shard), quantity = fragments });
            }
            return made;
        }

        // --- event ---

        static ServerRules.EventRules EventRules => Rules.@event;

        /// <summary>The event's first day: its set start, else the day this server started.</summary>
        static DateTime EventStart => DateTime.TryParseExact(EventRules.start, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d + DailyClock.Reset : DateTime.ParseExact(DailyClock.Day(Started), "yyyy-MM-dd", CultureInfo.InvariantCulture) + DailyClock.Reset;

        /// <summary>The event's status at a time: upcoming, active, its shop alone, or ended.</summary>
        static string EventStatus(DateTime now)
        {
            DateTime starts = EventStart, ends = starts.AddDays(EventRules.days), closes = ends.AddDays(EventRules.shopDays);
            return now < starts ? "upcoming" : now < ends ? AccountClient.EventActive : now < closes ? AccountClient.EventShopOnly : "ended";
        }

        /// <summary>While the event runs, an online battle has its treasurer, as the training has it; ranked and casual
        /// battles pay its rift coins (CreditRiftCoins).</summary>
        public static void Treasurer(Simulation simulation) =>
            simulation.SetTreasurer(!string.IsNullOrEmpty(EventRules.id) && EventStatus(DateTime.UtcNow) == AccountClient.EventActive);

        static bool EventOwned(Account a, RiftEventOffer o) =>
            o.category == AccountClient.EventEmotion ? ProfileCatalog.OwnsEmote(a.progress, o.id) : AccountClient.EventCosmetic(o) && ProfileCatalog.Cosmetic(o.category, o.id)?.Unlocked(a.progress) == true;

        /// <summary>Rift coins of the event earned in a match, within the daily allowance; the coins credited.</summary>
        public static int EarnRiftCoins(Account a, int coins)
        {
            if (a.riftDay != Today) { a.riftDay = Today; a.riftToday = 0; }
            int credited = Math.Max(0, Math.Min(coins, EventRules.dailyAllowance - a.riftToday));
            a.riftToday += credited;
            a.progress.riftCoins += credited;
            a.progress.riftEvent.id = EventRules.id;
            a.progress.riftEvent.earned += credited;
            return credited;
        }

        /// <summary>The event as the account sees it: its days and status, its offers with what the account bought, and
        /// the shared goal of treasurers caught by all players, whose reward is granted once the event is over.</summary>
        public static RiftEventState EventState(Account a, DateTime now)
        {
            var rules = EventRules;
            if (string.IsNullOrEmpty(rules.id)) return new RiftEventState();
            DateTime starts = EventStart, ends = starts.AddDays(rules.days), closes = ends.AddDays(rules.shopDays);
            var status = EventStatus(now);
            var mine = a.progress.riftEvent.id == rules.id ? a.progress.riftEvent : new RiftEventProgress();
            var goal = rules.goal;
            long Caught(RiftEventProgress p) => p.id == rules.id ? p.kills + goal.goldenWeight * p.goldenKills : 0;
            long caught = Store.Accounts.Sum(x => Caught(x.progress.riftEvent));
            var thresholds = goal.thresholds.Select((t, i) => new RiftEventThreshold { index = i + 1, count = t.count, reached = caught >= t.count, items = t.items, final = i == goal.thresholds.Count - 1 }).ToList();
            var reached = thresholds.LastOrDefault(t => t.reached);
            bool settled = now >= ends, eligible = mine.kills + mine.goldenKills >= goal.minKills;
            if (settled && eligible && reached != null && !a.eventGoalGranted)
            {
                foreach (var item in reached.items) Give(a, item.type, item.id, item.amount, Arena(a), "event");
                a.eventGoalGranted = true;
            }
            if (a.riftDay != Today) { a.riftDay = Today; a.riftToday = 0; }
            return new RiftEventState
            {
                active = status == AccountClient.EventActive, shopOpen = status == AccountClient.EventActive || status == AccountClient.EventShopOnly,
                id = rules.id, name = rules.name, version = rules.version, status = status,
                startsAt = Stamp(starts), endsAt = Stamp(ends), shopClosesAt = Stamp(closes),
                day = Math.Clamp((int)(now - starts).TotalDays + 1, 0, rules.days), days = rules.days,
                serverDay = DailyClock.Day(now), nextDayResetAt = Stamp(DailyClock.NextReset(now)),
                riftCoins = a.progress.riftCoins, earned = mine.earned, kills = mine.kills, goldenKills = mine.goldenKills,
                allowance = rules.dailyAllowance, dailyAllowance = rules.dailyAllowance, allowanceLeft = rules.dailyAllowance - a.riftToday,
                coinsByQuarter = rules.coinsByQuarter, goldenMultiplier = rules.goldenMultiplier, coinsPerQuarter = rules.coinsByQuarter.FirstOrDefault(),
                coinsPerGoldenQuarter = rules.coinsByQuarter.FirstOrDefault() * rules.goldenMultiplier, sack = new TreasurerSack(),
                offers = rules.offers.Select(o =>
                {
                    int bought = a.eventBought.GetValueOrDefault(o.id);
                    return new RiftEventOffer
                    {
                        id = o.id, category = o.category, name = o.name, reward = o.reward, rarity = o.rarity, price = o.price, rate = o.rate,
                        amount = o.amount, limit = o.limit, unlimited = o.unlimited, bought = bought, left = o.unlimited ? 0 : Math.Max(0, o.limit - bought),
                        arena = o.category == AccountClient.EventChest ? Arena(a) : 0, owned = EventOwned(a, o)
                    };
                }).ToList(),
                goal = new RiftEventGoal
                {
                    goldenWeight = goal.goldenWeight, minKills = goal.minKills, caught = caught, kills = mine.kills + mine.goldenKills,
                    killsLeft = Math.Max(0, goal.minKills - mine.kills - mine.goldenKills), eligible = eligible, settled = settled, settlesAt = Stamp(ends),
                    thresholds = thresholds,
                    result = reached == null ? new RiftEventGoalResult { caught = caught } : new RiftEventGoalResult { index = reached.index, count = reached.count, caught = caught, items = reached.items },
                    reward = new RiftEventGoalReward { granted = a.eventGoalGranted, seen = a.eventGoalSeen, index = reached?.index ?? 0, arena = Arena(a), items = reached?.items ?? new List<RiftEventReward>() }
                }
            };
        }

        static void MapShop(WebApplication app)
        {
            Get(app, "/api/shop", (a, q) => Json(ShopState(a, DateTime.UtcNow)));

            // Everything in the shop is paid in coins: chests at their arena's price within their period's limit,
            // items once.
            Post<ShopBuyRequest>(app, "/api/shop/buy", (a, r) =>
            {
                if (!string.IsNullOrEmpty(r.requestId) && a.answered.TryGetValue(r.requestId, out var done)) return Raw(done.Replace("\"repeated\":false", "\"repeated\":true"));
                var now = DateTime.UtcNow;
                var doc = ShopRules.Current;
                if (r.version != ShopRules.Version) return Fail(409, "Магазин обновился");
                var chest = ShopRules.ChestOffer(doc, r.itemId);
                var item = ShopRules.ItemOffer(doc, r.itemId);
                if (chest == null && item == null) return Fail(400, "Нет такого товара");
                int quantity = chest == null ? 1 : r.quantity;
                long price = ShopRules.Price(doc, r.itemId, Arena(a));
                if (quantity < 1 || price != r.expectedPrice) return Fail(409, "Цена изменилась");
                if (chest != null && a.shopUsed.GetValueOrDefault(UsedKey(chest, now)) + quantity > chest.limit) return Fail(409, "Лимит покупок исчерпан");
                if (item != null && ShopRules.Owned(a.progress, item)) return Fail(409, "Уже куплено");
                if (a.profile.coins < price * quantity) return Fail(409, "Не хватает монет");
                a.profile.coins -= price * quantity;
                ShopRules.Grant(a.progress, r.itemId, quantity, doc, Arena(a));
                if (chest != null) a.shopUsed[UsedKey(chest, now)] = a.shopUsed.GetValueOrDefault(UsedKey(chest, now)) + quantity;
                a.facts.shopPurchases++;
                return Answer(a, r.requestId, ShopReply(a, r.itemId, quantity));
            });

            Post<ShopExchangeRequest>(app, "/api/shop/exchange", (a, r) =>
            {
                if (!string.IsNullOrEmpty(r.requestId) && a.answered.TryGetValue(r.requestId, out var done)) return Raw(done.Replace("\"repeated\":false", "\"repeated\":true"));
                var rate = ShopRules.Current.exchange;
                if (r.version != ShopRules.Version) return Fail(409, "Магазин обновился");
                if (r.packs < 1 || r.packs > rate.maxPacks) return Fail(400, "Обмен: от 1 до " + rate.maxPacks);
                if (a.profile.crystals < rate.crystals * r.packs) return Fail(409, "Не хватает кристаллов");
                a.profile.crystals -= rate.crystals * r.packs;
                a.profile.coins += rate.coins * r.packs;
                return Answer(a, r.requestId, ShopReply(a, ShopRules.Exchange, r.packs));
            });

            // Chests of a stack are opened one by one on the chest's loot table for its arena (ChestLoot.Roll); shards
            // that make ten become a fragment.
            Post<ChestOpenRequest>(app, "/api/chests/open", (a, r) =>
            {
                if (!string.IsNullOrEmpty(r.requestId) && a.answered.TryGetValue(r.requestId, out var done)) return Raw(done);
                var quality = ChestLoot.QualityOf(r.chestId);
                if (quality == null || r.quantity < 1 || r.quantity > 10) return Json(new ChestOpenReply { chestId = r.chestId, error = "Нет такого сундука" }, 400);
                var reply = new ChestOpenReply { chestId = r.chestId, rewardLevel = r.rewardLevel, quantity = 0 };
                while (reply.quantity < r.quantity && CollectionCatalog.TakeOne(a.progress, r.chestId, r.rewardLevel, r.source) != null)
                {
                    reply.quantity++;
                    foreach (var loot in ChestLoot.Roll(ChestLoot.Table(quality, r.rewardLevel), Random.Shared.Next))
                    {
                        if (loot.reward == ChestLoot.Coins) a.profile.coins += loot.quantity;
                        else Give(a, "fragments", loot.reward, loot.quantity, 0, "chest");
                        var same = reply.rewards.Find(x => x.reward == loot.reward);
                        if (same != null) same.quantity += loot.quantity;
                        else reply.rewards.Add(loot);
                    }
                    a.facts.chestsOpened++;
                    AdvanceQuests(a, new QuestEvent { kind = QuestEvent.Chest });
                }
                if (reply.quantity == 0) return Json(new ChestOpenReply { chestId = r.chestId, error = "Сундука нет в коллекции" }, 409);
                reply.assembled = Assemble(a);
                reply.coins = a.profile.coins;
                return Answer(a, r.requestId, reply);
            });

            Get(app, "/api/event", (a, q) => Json(EventState(a, DateTime.UtcNow)));

            Post<AccountRequest>(app, "/api/event/goal/seen", (a, r) =>
            {
                a.eventGoalSeen = true;
                return Json(EventState(a, DateTime.UtcNow));
            });

            // The event shop takes the event's coins: an exchange lot for coins, a chest of the account's arena, or an
            // emote or cosmetic once.
            Post<RiftEventBuyRequest>(app, "/api/event/buy", (a, r) =>
            {
                if (!string.IsNullOrEmpty(r.requestId) && a.answered.TryGetValue(r.requestId, out var done)) return Raw(done.Replace("\"repeated\":false", "\"repeated\":true"));
                var state = EventState(a, DateTime.UtcNow);
                if (!state.shopOpen) return Fail(409, "Лавка ивента закрыта");
                if (r.version != state.version) return Fail(409, "Ивент обновился");
                var offer = state.offers.Find(o => o.id == r.itemId);
                if (offer == null) return Fail(400, "Нет такого товара");
                int quantity = AccountClient.EventOwnable(offer) ? 1 : r.quantity;
                if (quantity < 1 || offer.price != r.expectedPrice) return Fail(409, "Цена изменилась");
                if (!offer.unlimited && quantity > offer.left || offer.owned) return Fail(409, "Лимит покупок исчерпан");
                if (a.progress.riftCoins < offer.price * quantity) return Fail(409, "Не хватает монет ивента");
                a.progress.riftCoins -= offer.price * quantity;
                if (offer.category == AccountClient.EventExchange) Give(a, "coins", "", offer.rate * quantity, 0, "event");
                else if (offer.category == AccountClient.EventChest) Give(a, "chest", offer.reward, quantity, offer.arena, "event");
                else Give(a, offer.category, offer.id, 1, 0, "event");
                a.eventBought[offer.id] = offer.bought + quantity;
                return Answer(a, r.requestId, new RiftEventReply
                {
                    quantity = quantity, itemId = offer.id, riftCoins = a.progress.riftCoins, coins = a.profile.coins, crystals = a.profile.crystals,
                    @event = EventState(a, DateTime.UtcNow), progress = a.progress
                });
            });

            // Developer tools, offered only with --dev-tools: a daily series result, and a chest of a quality and arena.
            Post<DevDailyRequest>(app, "/api/dev/daily-series", (a, r) =>
            {
                if (!Program.DevTools) return Fail(403, "Отладка выключена");
                a.progress.RecordDaily(Today, r.result == "W" || r.result == "win", Arena(a));
                return Json(new AccountReply { status = "ok" });
            });

            Post<DevChestRequest>(app, "/api/dev/grant-chest", (a, r) =>
            {
                if (!Program.DevTools) return Fail(403, "Отладка выключена");
                if (ChestLoot.QualityIndex(r.quality) < 0) return Fail(400, "Нет такого сундука");
                CollectionCatalog.Add(a.progress, ChestLoot.ChestId(r.quality), "dev", 1, ChestLoot.ClampArena(r.arena));
                return Json(new AccountReply { status = "ok" });
            });
        }
    }
}
