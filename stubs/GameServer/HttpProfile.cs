// Stand-in for the game's server (the real one can't be had): the profile (appearance, emotes, rename, tutorial),
// skins, seasons, and the rewards every path grants, on the game's own catalogs and season rules; the server's own
// settings (starting wallet, tutorial reward, guardian ladder, event) are in Rules.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;
using UnityEngine;

namespace BrineTix.Server
{
    /// <summary>Rules.json: what the client leaves to the server, in the client's own reward and offer classes.</summary>
    [Serializable]
    sealed class ServerRules
    {
        public Wallet start = new Wallet(), tutorial = new Wallet();
        public GuardianRules guardian = new GuardianRules();
        public EventRules @event = new EventRules();

        [Serializable] public sealed class Wallet { public long coins, crystals, xp; }
        [Serializable] public sealed class TrainingXp { public long battle, wave, win; public int minWaves; }
        [Serializable] public sealed class Level { public int level; public long xp; public GuardianRewardInfo[] rewards = new GuardianRewardInfo[0]; public GuardianUnlockInfo[] unlocks = new GuardianUnlockInfo[0]; }
        [Serializable]
        public sealed class GuardianRules
        {
            public int trainingUntilLevel;
            public long starXp;
            public TrainingXp training = new TrainingXp(), match = new TrainingXp();
            public GuardianRewardInfo[] starCycle = new GuardianRewardInfo[0];
            public Level[] levels = new Level[0];
        }
        [Serializable] public sealed class Goal { public int goldenWeight, minKills; public List<RiftEventThreshold> thresholds = new List<RiftEventThreshold>(); }
        [Serializable]
        public sealed class EventRules
        {
            public string id = "", name = "", version = "", start = "";
            public int days, shopDays, dailyAllowance, goldenMultiplier;
            public int[] coinsByQuarter = new int[0];
            public List<RiftEventOffer> offers = new List<RiftEventOffer>();
            public Goal goal = new Goal();
        }

        public static readonly ServerRules Current = JsonUtility.FromJson<ServerRules>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Rules.json")));
    }

    static partial class Http
    {
        static ServerRules Rules => ServerRules.Current;

        /// <summary>Grants one reward of any kind the game's rules name: currencies, fragments and shards, a chest of an
        /// arena, a cosmetic, emote, skin or track. True when it was a cosmetic already owned (nothing granted).</summary>
        public static bool Give(Account a, string type, string id, long amount, int arena, string source)
        {
            var p = a.progress;
            if (Shards.Is(id)) { Shards.Set(p, id, Shards.Count(p, id) + amount); return false; }
            switch (type)
            {
                case "coins": a.profile.coins += amount; return false;
                case "crystals": a.profile.crystals += amount; return false;
                case "fragments": CollectionCatalog.Add(p, id, source, amount, 0); return false;
                case "chest": CollectionCatalog.Add(p, id, source, amount, ChestLoot.ClampArena(arena)); return false;
                case "skin": if (SkinCatalog.Owns(p, id)) return true; SkinCatalog.Own(p, id); return false;
                case "music": if (MusicCatalog.Owns(p, id)) return true; MusicCatalog.Grant(p, id); return false;
                case "emotion": return ProfileCatalog.OwnsEmote(p, id) || !ProfileCatalog.Grant(p, id);
                default:
                    return ProfileCatalog.Cosmetic(type, id)?.Unlocked(p) == true || !ProfileCatalog.Grant(p, id);
            }
        }

        /// <summary>A rules wallet (BattlePassGrant, AchievementGrant): coins, crystals, or fragments by their id.</summary>
        static void Pay(Account a, IEnumerable<KeyValuePair<string, long>> wallet, string source)
        {
            foreach (var line in wallet)
                Give(a, line.Key == "coins" || line.Key == "crystals" ? line.Key : "fragments", line.Key, line.Value, 0, source);
        }

        static void MapProfile(WebApplication app)
        {
            Post<ProfileAppearance>(app, "/api/profile/appearance", (a, r) =>
            {
                if (!ProfileCatalog.CanEquip(a.progress, r)) return Fail(400, "Это оформление ещё не открыто");
                a.progress.appearance = r.Copy();
                return Json(new AccountReply { status = "ok" });
            });

            Post<EmoteLoadout>(app, "/api/profile/emotes", (a, r) =>
            {
                if (!ProfileCatalog.ValidEmotes(r.slots) || r.slots.Any(e => e != "" && !ProfileCatalog.OwnsEmote(a.progress, e)))
                    return Fail(400, "Выберите до четырёх разных открытых эмоций.");
                a.progress.emotes = (string[])r.slots.Clone();
                return Json(new AccountReply { status = "ok" });
            });

            // The first rename is free; each later one costs ProfileCatalog.RenameCost crystals.
            Post<RenameRequest>(app, "/api/profile/rename", (a, r) =>
            {
                if (!string.IsNullOrEmpty(r.requestId) && a.answered.TryGetValue(r.requestId, out var done)) return Raw(done);
                var nickname = (r.nickname ?? "").Trim();
                var (status, error) = Refusal(nickname, false, a);
                if (error != null) return Fail(status, error);
                if (a.profile.freeRenames <= 0 && a.profile.crystals < ProfileCatalog.RenameCost) return Fail(409, "Недостаточно кристаллов");
                if (a.profile.freeRenames > 0) a.profile.freeRenames--;
                else a.profile.crystals -= ProfileCatalog.RenameCost;
                a.profile.nickname = nickname;
                return Answer(a, r.requestId, new AccountReply { status = "ok", nickname = nickname });
            });

            // The tutorial's reward comes once, when it is finished rather than skipped: coins, guardian XP and the
            // client's tutorial skin when the catalog has it.
            Post<TutorialRequest>(app, "/api/profile/tutorial/complete", (a, r) =>
            {
                var reply = new TutorialResult();
                if (a.progress.tutorial != "done")
                {
                    if (!r.skipped)
                    {
                        reply.granted = (int)Rules.tutorial.coins;
                        Give(a, "coins", "", Rules.tutorial.coins, 0, "tutorial");
                        AddGuardianXp(a, new[] { new GuardianXpPartInfo { kind = "tutorial", xp = Rules.tutorial.xp } });
                        if (SkinCatalog.Find(AccountClient.TutorialRewardSkin) != null && !Give(a, "skin", AccountClient.TutorialRewardSkin, 1, 0, "tutorial"))
                        {
                            reply.skinGranted = true;
                            reply.skinId = AccountClient.TutorialRewardSkin;
                        }
                    }
                    a.progress.tutorial = r.skipped ? "skipped" : "done";
                }
                reply.progress = a.progress;
                reply.coins = a.profile.coins;
                reply.crystals = a.profile.crystals;
                return Json(reply);
            });

            // A craft pays the skin rarity's fragments and coins (SkinCatalog.Cost, CoinCost); the reply is the progress.
            Post<SkinCraftRequest>(app, "/api/skins/craft", (a, r) =>
            {
                var skin = SkinCatalog.Find(r.skinId);
                if (skin == null || !skin.craftable) return Fail(400, "Этот облик нельзя создать");
                if (SkinCatalog.Owns(a.progress, skin.id)) return Fail(409, "Облик уже есть");
                var fragment = SkinCatalog.Fragment(skin.rarity);
                if (CollectionCatalog.Count(a.progress, fragment) < SkinCatalog.Cost(skin.rarity) || a.profile.coins < SkinCatalog.CoinCost(skin.rarity))
                    return Fail(409, "Не хватает фрагментов или монет");
                CollectionCatalog.Take(a.progress, fragment, SkinCatalog.Cost(skin.rarity));
                a.profile.coins -= SkinCatalog.CoinCost(skin.rarity);
                SkinCatalog.Own(a.progress, skin.id);
                return Json(a.progress);
            });

            // "" selects the hero's own look.
            Post<SkinSelectRequest>(app, "/api/skins/select", (a, r) =>
            {
                if (r.skinId != "" && (SkinCatalog.Find(r.skinId)?.heroId != r.heroId || !SkinCatalog.Owns(a.progress, r.skinId))) return Fail(400, "Облик не открыт");
                a.progress.heroSkins.RemoveAll(c => c.hero == r.heroId);
                if (r.skinId != "") a.progress.heroSkins.Add(new HeroSkinChoice { hero = r.heroId, skin = r.skinId });
                return Json(a.progress);
            });

            Post<SeasonRequest>(app, "/api/season/claim", (a, r) =>
            {
                var now = DateTime.UtcNow;
                var season = Seasons(a, now).Find(s => s.number == r.season && !s.active);
                if (season == null || !season.eligible) return Fail(409, "Награды за этот сезон нет");
                var reply = new SeasonReply { repeated = season.rewardClaimed };
                if (!season.rewardClaimed)
                {
                    foreach (var g in season.reward) Give(a, g.type, g.id, g.amount, g.arena, SeasonRules.Source);
                    season.rewardClaimed = true;
                    reply.granted = season.reward;
                }
                reply.coins = a.profile.coins;
                reply.crystals = a.profile.crystals;
                reply.season = SeasonSummary(a, now);
                reply.progress = a.progress;
                return Json(reply);
            });

            Post<SeasonRequest>(app, "/api/season/seen", (a, r) =>
            {
                foreach (var s in Seasons(a, DateTime.UtcNow).Where(s => !s.active && s.number <= r.season)) s.seen = true;
                return Json(new AccountReply { status = "ok" });
            });
        }

        /// <summary>Answers a request once and keeps the answer for its id, so a repeat gets the same reply.</summary>
        static Microsoft.AspNetCore.Http.IResult Answer(Account a, string requestId, object reply)
        {
            var json = JsonUtility.ToJson(reply);
            if (!string.IsNullOrEmpty(requestId)) a.answered[requestId] = json;
            return Raw(json);
        }

        /// <summary>The account's seasons, brought to the calendar: the open season active, each one before it closed with
        /// its reward settled by SeasonRules and the next one's start rating carried over.</summary>
        static List<ProfileSeason> Seasons(Account a, DateTime now)
        {
            var doc = SeasonRules.Current;
            var open = SeasonRules.Open(doc, now);
            var list = a.progress.seasons ??= new List<ProfileSeason>();
            foreach (var s in list.Where(s => s.active && s.number < open.number).ToList())
            {
                var confirmed = RankCheck.RankConfirmed(a.progress.rankCheck);
                s.active = false;
                s.closedAt = Stamp(SeasonRules.EndsAt(SeasonRules.Find(doc, s.number) ?? open));
                s.counted = s.matches;
                s.eligible = SeasonRules.Eligible(doc, s.counted);
                s.confirmed = confirmed;
                s.rewardRating = SeasonRules.RewardRating(doc, s.rating, confirmed);
                s.reward = SeasonRules.Reward(doc, s.number, s.rating, confirmed, s.eligible, 0, 0);
            }
            if (!list.Any(s => s.number == open.number))
            {
                var last = list.LastOrDefault(s => s.number < open.number);
                var start = last == null ? a.profile.rating : SeasonRules.StartRating(last.rating, RankedRules.LeagueThreshold(RankedRules.Current), open.recalculation);
                list.Add(new ProfileSeason { number = open.number, name = open.name, startRating = start, rating = start, bestRating = start });
                a.profile.rating = start;
            }
            return list;
        }

        public static SeasonSummary SeasonSummary(Account a, DateTime now)
        {
            var doc = SeasonRules.Current;
            var seasons = Seasons(a, now);
            var open = SeasonRules.Open(doc, now);
            var next = SeasonRules.Find(doc, open.number + 1);
            var unseen = seasons.Where(s => !s.active && !s.seen && SeasonRules.Meaningful(s)).Select(s => s.number).DefaultIfEmpty(0).Max();
            return new SeasonSummary
            {
                number = open.number, name = open.name, status = SeasonRules.Status(open, now),
                startsAt = Stamp(SeasonRules.StartsAt(open)), endsAt = Stamp(SeasonRules.EndsAt(open)),
                nextNumber = next?.number ?? 0, nextName = next?.name ?? "", nextStartsAt = next == null ? "" : Stamp(SeasonRules.StartsAt(next)),
                unclaimed = seasons.Count(s => !s.active && s.eligible && !s.rewardClaimed), show = unseen
            };
        }
    }
}
