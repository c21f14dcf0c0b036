// Stand-in for the game's server (the real one can't be had): quests, achievements, the battle pass (QuestRules,
// AchievementRules, BattlePassRules), the guardian ladder (Rules.json's guardian section) and training, whose upload
// is played again from its replay before its rewards are granted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrineTix.Server
{
    static partial class Http
    {
        static ServerRules.GuardianRules Ladder => Rules.guardian;

        // --- quests ---

        public static QuestState QuestState(Account a, DateTime now)
        {
            var state = QuestRules.State(QuestRules.Current, ShopRules.Current, BattlePassRules.At(now), QuestRules.Version, now, a.quests,
                a.normsClaimed.Contains(QuestRules.WeeklyPeriod(ShopRules.Current, now)));
            state.pass = BattlePassRules.Summary(PassState(a, now));
            return state;
        }

        /// <summary>Advances the account's running quests by an event (a match, a chest, a login, a weekly norm) with
        /// QuestRules.Advance, and tells what changed as the match result shows it; only the quests that count it when
        /// a filter is given.</summary>
        public static QuestDeltaBlock AdvanceQuests(Account a, QuestEvent e, Func<QuestView, bool> counts = null)
        {
            var now = DateTime.UtcNow;
            var doc = QuestRules.Current;
            var state = QuestState(a, now);
            var delta = new QuestDeltaBlock { locked = GateClosed(a, "quests") };
            var changed = new List<QuestDeltaInfo>();
            foreach (var view in state.daily.Concat(state.weekly).Concat(state.season))
            {
                if (counts != null && !counts(view)) continue;
                var key = (view.period, view.id);
                if (!a.quests.TryGetValue(key, out var row)) row = new QuestProgress();
                var before = row.progress;
                if (!QuestRules.Advance(QuestRules.Find(doc, view.kind, view.id), e, row)) continue;
                a.quests[key] = row;
                changed.Add(new QuestDeltaInfo { id = view.id, kind = view.kind, title = view.title, before = before, after = row.progress, target = view.target, done = row.done, completed = row.done });
                if (row.done) delta.completed++;
            }
            delta.changed = changed.ToArray();
            return delta;
        }

        /// <summary>The first request of a day counts a login day (quests and achievements that count them).</summary>
        static void NoteLogin(Account a, DateTime now)
        {
            if (!a.loginDays.Add(DailyClock.Day(now))) return;
            a.facts.loginDays = a.loginDays.Count;
            AdvanceQuests(a, new QuestEvent { kind = QuestEvent.Login });
        }

        /// <summary>Pass XP from a quest: the quest's XP with the tier's bonus, outside the daily match limit.</summary>
        static int QuestPassXp(Account a, int xp, DateTime now)
        {
            var d = BattlePassRules.At(now);
            var award = BattlePassRules.Award(d, a.passTier, xp, PassToday(a), a.passXp, true);
            a.passXp += award.added;
            a.facts.passLevel = BattlePassRules.Level(d, a.passXp);
            var season = a.progress.CurrentSeason();
            if (season != null) season.questXp += xp;
            return award.added;
        }

        // --- battle pass ---

        static int PassToday(Account a) => a.passDay == Today ? a.passToday : 0;

        static HashSet<string> PassClaims(Account a, BattlePassDocument d) =>
            a.passClaimed.Where(k => k.StartsWith(d.season.number + ":", StringComparison.Ordinal)).Select(k => k.Substring(k.IndexOf(':') + 1)).ToHashSet();

        public static BattlePassState PassState(Account a, DateTime now)
        {
            var d = BattlePassRules.At(now);
            return BattlePassRules.State(d, ShopRules.Current, BattlePassRules.Version, a.progress, now, a.passXp, a.passTier, PassToday(a), PassClaims(a, d), Arena(a));
        }

        /// <summary>Pass XP for a match's place, within the daily limit (BattlePassRules.MatchXp and Award), as a match
        /// result shows it.</summary>
        public static PassProgressInfo AwardPass(Account a, int players, int placement)
        {
            var now = DateTime.UtcNow;
            var d = BattlePassRules.At(now);
            var before = a.passXp;
            var award = BattlePassRules.Award(d, a.passTier, BattlePassRules.MatchXp(d, players, placement), PassToday(a), a.passXp);
            if (a.passDay != Today) { a.passDay = Today; a.passToday = 0; }
            a.passToday += award.granted;
            a.passXp += award.added;
            a.facts.passLevel = BattlePassRules.Level(d, a.passXp);
            return new PassProgressInfo
            {
                locked = GateClosed(a, "battlePass"), status = BattlePassRules.Status(d, now), added = award.added, limited = award.Limited,
                xpBefore = before, xpAfter = a.passXp, levelBefore = BattlePassRules.Level(d, before), levelAfter = BattlePassRules.Level(d, a.passXp), xpPerLevel = d.xpPerLevel
            };
        }

        /// <summary>Claims one reward of the pass (BattlePassRules.Resolve then Grant); null when it isn't available.</summary>
        static BattlePassClaimed ClaimPass(Account a, BattlePassDocument d, BattlePassState state, string track, int level)
        {
            var view = (track == BattlePassRules.FreeTrack ? state.free : track == BattlePassRules.PaidTrack ? state.paid : state.repeat).Find(v => v.level == level);
            var reward = BattlePassRules.Reward(d, track, level);
            if (view == null || reward == null || !view.available) return null;
            var grant = BattlePassRules.Resolve(d, ShopRules.Current, reward, Arena(a), a.progress);
            Pay(a, grant.wallet, BattlePassRules.Source);
            BattlePassRules.Grant(a.progress, grant);
            a.passClaimed.Add(d.season.number + ":" + track + ":" + level);
            var season = a.progress.CurrentSeason();
            if (season != null) season.passRewards++;
            return BattlePassRules.Describe(track, level, reward, grant);
        }

        static BattlePassReply PassReply(Account a, List<BattlePassClaimed> granted, bool repeated) => new BattlePassReply
        {
            repeated = repeated, granted = granted, coins = a.profile.coins, crystals = a.profile.crystals,
            pass = PassState(a, DateTime.UtcNow), progress = a.progress
        };

        // --- achievements ---

        public static AchievementState AchievementState(Account a) =>
            AchievementRules.State(AchievementRules.Current, AchievementRules.Version, a.progress, a.facts, a.achievementsClaimed, Arena(a));

        // --- guardian ladder ---

        static int MaxLevel => Ladder.levels.Length;

        /// <summary>XP that reaches a level: the sum of the steps up to it.</summary>
        static long LevelXp(int level) => Ladder.levels.Where(l => l.level <= level).Sum(l => l.xp);

        static int GuardianLevel(long xp) => Math.Max(1, Ladder.levels.Where(l => LevelXp(l.level) <= xp).Select(l => l.level).DefaultIfEmpty(1).Max());

        /// <summary>Stars past the last level: one for each starXp beyond it.</summary>
        static int Stars(long xp) => Ladder.starXp <= 0 ? 0 : (int)(Math.Max(0, xp - LevelXp(MaxLevel)) / Ladder.starXp);

        /// <summary>The level at which an unlock of this kind comes.</summary>
        static int GateLevel(string kind) => Ladder.levels.FirstOrDefault(l => l.unlocks.Any(u => u.kind == kind))?.level ?? 1;

        static bool GateClosed(Account a, string gate) =>
            GuardianLevel(a.guardianXp) < GateLevel(gate == "dailyChest" ? "daily_chest" : gate == "battlePass" ? "battle_pass" : gate);

        static GuardianGatesOpen Open(Account a) => new GuardianGatesOpen
        {
            dailyChest = !GateClosed(a, "dailyChest"), ranked = !GateClosed(a, "ranked"), quests = !GateClosed(a, "quests"), battlePass = !GateClosed(a, "battlePass")
        };

        static GuardianStandingInfo Standing(long xp)
        {
            int level = GuardianLevel(xp), stars = Stars(xp);
            bool max = level >= MaxLevel;
            long from = max ? LevelXp(MaxLevel) + stars * Ladder.starXp : LevelXp(level), to = max ? from + Ladder.starXp : LevelXp(level + 1);
            return new GuardianStandingInfo
            {
                level = level, maxLevel = MaxLevel, stars = stars, xp = xp, levelXp = from, nextLevelXp = to, max = max,
                xpInLevel = (int)(xp - from), xpToNext = (int)(to - from)
            };
        }

        public static GuardianBootstrapInfo GuardianBootstrap(Account a)
        {
            var s = Standing(a.guardianXp);
            return new GuardianBootstrapInfo
            {
                level = s.level, maxLevel = s.maxLevel, stars = s.stars, xpInLevel = s.xpInLevel, xpToNext = s.xpToNext, xp = a.guardianXp,
                open = Open(a), notice = a.guardianNotice, relic = a.relic
            };
        }

        static GuardianRewardInfo[] Copy(GuardianRewardInfo[] rewards, Account a) =>
            rewards.Select(r => new GuardianRewardInfo { type = r.type, id = r.id ?? "", amount = r.amount, arena = r.type == "chest" ? Arena(a) : 0 }).ToArray();

        static GuardianUnlockInfo[] Unlocks(ServerRules.Level l) =>
            l.unlocks.Select(u => new GuardianUnlockInfo { level = l.level, kind = u.kind, id = u.id ?? "" }).ToArray();

        /// <summary>The nearest reward and unlock ahead of this much XP.</summary>
        static GuardianGoalInfo Goal(Account a, long xp)
        {
            var goal = new GuardianGoalInfo { rewards = new GuardianRewardInfo[0], unlocks = new GuardianUnlockInfo[0] };
            int level = GuardianLevel(xp);
            var reward = Ladder.levels.FirstOrDefault(l => l.level > level && l.rewards.Length > 0);
            if (reward != null)
            {
                goal.rewards = Copy(reward.rewards, a);
                goal.rewardLevel = reward.level;
                goal.rewardXpLeft = LevelXp(reward.level) - xp;
            }
            else if (Ladder.starCycle.Length > 0 && Ladder.starXp > 0)
            {
                int star = Stars(xp) + 1;
                goal.rewards = Copy(new[] { Ladder.starCycle[(star - 1) % Ladder.starCycle.Length] }, a);
                goal.rewardStar = star;
                goal.rewardXpLeft = LevelXp(MaxLevel) + star * Ladder.starXp - xp;
            }
            var unlock = Ladder.levels.FirstOrDefault(l => l.level > level && l.unlocks.Length > 0);
            if (unlock != null)
            {
                goal.unlockLevel = unlock.level;
                goal.unlocks = Unlocks(unlock);
            }
            return goal;
        }

        static GuardianLadderInfo LadderInfo(Account a)
        {
            var s = Standing(a.guardianXp);
            return new GuardianLadderInfo
            {
                level = s.level, maxLevel = s.maxLevel, xp = a.guardianXp, stars = s.stars, starXp = Ladder.starXp, relic = a.relic,
                starCycle = Copy(Ladder.starCycle, a),
                relics = Ladder.levels.SelectMany(l => l.unlocks.Where(u => u.kind == "relic").Select(u => new GuardianRelicCell { level = l.level, id = u.id, open = s.level >= l.level })).ToArray(),
                levels = Ladder.levels.Select(l => new GuardianLevelCell
                {
                    level = l.level, xp = LevelXp(l.level), reached = s.level >= l.level, granted = a.guardianGranted.Contains(l.level),
                    rewards = Copy(l.rewards, a), unlocks = Unlocks(l)
                }).ToArray(),
                open = Open(a),
                gates = new GuardianGateLevels { dailyChest = GateLevel("daily_chest"), ranked = GateLevel("ranked"), quests = GateLevel("quests"), battlePass = GateLevel("battle_pass") },
                standing = s,
                today = new GuardianTodayInfo { trainingUntilLevel = Ladder.trainingUntilLevel },
                next = Goal(a, a.guardianXp)
            };
        }

        /// <summary>Adds guardian XP from its parts and grants each level and star it reaches; the result as a match
        /// result shows it.</summary>
        public static GuardianXpResult AddGuardianXp(Account a, GuardianXpPartInfo[] parts, string reason = "")
        {
            var before = Standing(a.guardianXp);
            a.guardianXp += parts.Sum(p => p.xp);
            var after = Standing(a.guardianXp);
            var gains = new List<GuardianLevelCell>();
            foreach (var l in Ladder.levels.Where(l => l.level > before.level && l.level <= after.level))
            {
                foreach (var r in l.rewards) Give(a, r.type, r.id, r.amount, Arena(a), "guardian");
                a.guardianGranted.Add(l.level);
                gains.Add(new GuardianLevelCell { level = l.level, xp = LevelXp(l.level), reached = true, granted = true, rewards = Copy(l.rewards, a), unlocks = Unlocks(l) });
            }
            for (int star = before.stars + 1; star <= after.stars && Ladder.starCycle.Length > 0; star++)
            {
                var r = Ladder.starCycle[(star - 1) % Ladder.starCycle.Length];
                Give(a, r.type, r.id, r.amount, Arena(a), "guardian");
                gains.Add(new GuardianLevelCell { level = MaxLevel, star = star, reached = true, granted = true, rewards = Copy(new[] { r }, a), unlocks = new GuardianUnlockInfo[0] });
            }
            var unlocks = gains.SelectMany(g => g.unlocks).ToArray();
            if (unlocks.Length > 0) a.guardianNotice = true;
            return new GuardianXpResult
            {
                xp = parts.Sum(p => p.xp), reason = reason, parts = parts, before = before, after = after,
                levels = gains.ToArray(), next = Goal(a, a.guardianXp), unlocks = unlocks
            };
        }

        // --- training ---

        /// <summary>Plays a training again from its replay: each recorded action at the tick it was taken, then a step,
        /// until the recorded tick count or the match's end.</summary>
        static Simulation Replay(TrainingReplay replay)
        {
            var simulation = replay.CreateSimulation();
            var actions = replay.actions ?? new List<TrainingAction>();
            int next = 0;
            while (true)
            {
                for (; next < actions.Count && actions[next].tick <= simulation.State.tick; next++)
                {
                    var action = actions[next];
                    if (action.tick < simulation.State.tick) continue;
                    if (action.preparation > 0) simulation.SetPreparationSeconds(action.preparation);
                    else if (!string.IsNullOrEmpty(action.command?.type)) simulation.Act(TrainingReplay.PlayerId, action.command);
                }
                if (simulation.State.tick >= replay.ticks || simulation.State.phase == "ended") return simulation;
                simulation.Step(0.1f);
            }
        }

        /// <summary>What a replayed training earns: the training record (AI wins, endless wave), and guardian XP below
        /// the ladder's training level once the player has held minWaves waves, whether the match ended or was left.</summary>
        static MatchProgressBlock SettleTraining(Account a, TrainingReplay replay, Simulation simulation)
        {
            var state = simulation.State;
            var me = state.players.First(p => p.id == TrainingReplay.PlayerId);
            bool ended = state.phase == "ended" || me.hp <= 0;
            bool won = replay.withAi && state.winner == TrainingReplay.PlayerId;
            int waves = Math.Max(0, me.hp > 0 ? (state.phase == "ended" ? state.wave : state.wave - 1) : me.eliminatedWave - 1);
            a.progress.RecordTraining(replay.withAi, replay.difficulty, won, waves);
            var t = Ladder.training;
            GuardianXpResult xp;
            if (waves < t.minWaves) xp = AddGuardianXp(a, new GuardianXpPartInfo[0], ended ? "few_waves" : "early_exit");
            else if (GuardianLevel(a.guardianXp) >= Ladder.trainingUntilLevel) xp = AddGuardianXp(a, new GuardianXpPartInfo[0], "training_level");
            else
            {
                var parts = new List<GuardianXpPartInfo> { new GuardianXpPartInfo { kind = "battle", xp = t.battle } };
                if (waves > 0) parts.Add(new GuardianXpPartInfo { kind = "waves", xp = t.wave * waves });
                if (won) parts.Add(new GuardianXpPartInfo { kind = "win", xp = t.win });
                xp = AddGuardianXp(a, parts.ToArray());
            }
            xp.earlyExitWave = waves < t.minWaves ? state.wave : 0;
            return new MatchProgressBlock { guardianXp = xp };
        }

        /// <summary>A quest the quest screen counts casual battles for, as it tells the player: one of the event's (with
        /// an end day or the treasurer's icon).</summary>
        static bool EventQuest(QuestView q) => !string.IsNullOrEmpty(q.endsAt) || q.icon == "treasurer";

        /// <summary>Rift coins of the running event for the treasurers a ranked or casual match caught, on the event's
        /// rates as the battle counts them (TreasurerRules.RiftCoins, a golden catch for each golden treasurer's four
        /// quarters), credited within the daily allowance; the catches count for the event's goal.</summary>
        static void CreditRiftCoins(Account a, ProfileMatch match, DateTime now)
        {
            var e = EventState(a, now);
            if (!e.active || (match.mode != "ranked" && match.mode != "casual")) return;
            int golden = Math.Min(match.treasurerKills, match.goldenTreasurerQuarters / TreasurerRules.Quarters);
            long coins = TreasurerRules.RiftCoins(e.coinsByQuarter, Math.Max(1, e.goldenMultiplier), e.sack, match.treasurerLoot, match.treasurerQuarters,
                match.goldenTreasurerLoot, match.goldenTreasurerQuarters, match.treasurerSacks, match.goldenTreasurerSacks, match.treasurerKills - golden, golden);
            match.treasurerEvent = e.id;
            match.riftCoins = EarnRiftCoins(a, (int)Math.Min(int.MaxValue, coins));
            match.riftCoinsCut = (int)Math.Min(int.MaxValue, coins - match.riftCoins);
            a.progress.riftEvent.kills += match.treasurerKills - golden;
            a.progress.riftEvent.goldenKills += golden;
        }

        /// <summary>What an online match brings besides its rating and coins: pass XP for the place, quests advanced by
        /// a ranked match (a casual one only for the event's quests), the event's rift coins, and guardian XP for the
        /// battle and a top-half finish (Rules.json's guardian match section).</summary>
        public static MatchProgressBlock MatchProgress(Account a, ProfileMatch match, DateTime now)
        {
            var pass = AwardPass(a, match.players, match.placement);
            match.passXp = (int)pass.added;
            match.passXpLimited = pass.limited;
            CreditRiftCoins(a, match, now);
            var caught = QuestEvent.FromMatch(match).Treasurers(match.treasurerKills, match.goldenTreasurerQuarters / TreasurerRules.Quarters);
            var quests = match.mode == "ranked" ? AdvanceQuests(a, caught) : match.mode == "casual" ? AdvanceQuests(a, caught, EventQuest) : null;
            var x = Ladder.match;
            var parts = new List<GuardianXpPartInfo> { new GuardianXpPartInfo { kind = "battle", xp = x.battle } };
            if (match.waveReached > 0 && x.wave > 0) parts.Add(new GuardianXpPartInfo { kind = "waves", xp = x.wave * match.waveReached });
            if (MatchWins.TopHalf(match.placement, match.players)) parts.Add(new GuardianXpPartInfo { kind = "win", xp = x.win });
            return new MatchProgressBlock { guardianXp = AddGuardianXp(a, parts.ToArray()), passProgress = pass, questsDelta = quests };
        }

        static bool SameVersions(TrainingReplay r) => r.balanceVersion == Balance.Version && r.mapVersion == MapCatalog.Version;

        static void MapProgress(WebApplication app)
        {
            Get(app, "/api/quests", (a, q) => Json(QuestState(a, DateTime.UtcNow)));

            Post<QuestClaimRequest>(app, "/api/quests/claim", (a, r) =>
            {
                var now = DateTime.UtcNow;
                if (r.version != QuestRules.Version) return Fail(409, "Задания обновились");
                var state = QuestState(a, now);
                var view = state.daily.Concat(state.weekly).Concat(state.season).FirstOrDefault(v => v.kind == r.kind && v.id == r.questId);
                if (view == null || !view.done) return Fail(400, "Задание ещё не выполнено");
                if (state.status != BattlePassRules.Active) return Fail(409, "Сезон не идёт");
                var reply = new QuestReply { repeated = view.claimed };
                if (!view.claimed)
                {
                    a.quests[(view.period, view.id)].claimed = true;
                    reply.xp = QuestPassXp(a, view.xp, now);
                }
                reply.quests = QuestState(a, now);
                reply.progress = a.progress;
                reply.coins = a.profile.coins;
                reply.crystals = a.profile.crystals;
                return Json(reply);
            });

            // The weekly norm: crystals once its week's quests are done; it counts as a weekly norm for quests
            // and achievements.
            Post<QuestNormRequest>(app, "/api/quests/norm", (a, r) =>
            {
                var now = DateTime.UtcNow;
                if (r.version != QuestRules.Version) return Fail(409, "Задания обновились");
                var state = QuestState(a, now);
                if (!state.norm.reached) return Fail(400, "Недельная норма ещё не выполнена");
                var reply = new QuestReply { repeated = state.norm.claimed };
                if (!state.norm.claimed)
                {
                    a.normsClaimed.Add(state.weeklyPeriod);
                    a.profile.crystals += state.norm.crystals;
                    a.facts.weeklyNorms++;
                    AdvanceQuests(a, new QuestEvent { kind = QuestEvent.Norm });
                }
                reply.quests = QuestState(a, now);
                reply.progress = a.progress;
                reply.coins = a.profile.coins;
                reply.crystals = a.profile.crystals;
                return Json(reply);
            });

            Get(app, "/api/achievements", (a, q) => Json(AchievementState(a)));

            Post<AchievementClaimRequest>(app, "/api/achievements/claim", (a, r) =>
            {
                if (r.version != AchievementRules.Version) return Fail(409, "Достижения обновились");
                var def = AchievementRules.Find(AchievementRules.Current, r.achievementId);
                if (def == null || r.tier < 1 || r.tier > def.tiers.Count) return Fail(400, "Нет такого достижения");
                var track = new AchievementRules.Track(def, a.progress, a.facts, a.achievementsClaimed);
                var reply = new AchievementReply { repeated = track.Stored(r.tier - 1) };
                if (!reply.repeated)
                {
                    if (!track.Ready(r.tier - 1)) return Fail(400, "Достижение ещё не получено");
                    var grant = AchievementRules.Resolve(def, r.tier, a.progress, Arena(a));
                    Pay(a, grant.wallet, AchievementRules.Source);
                    AchievementRules.Grant(a.progress, grant);
                    a.achievementsClaimed.Add(AchievementRules.Key(def, r.tier));
                    reply.granted = grant.items;
                }
                reply.coins = a.profile.coins;
                reply.crystals = a.profile.crystals;
                reply.achievements = AchievementState(a);
                reply.progress = a.progress;
                return Json(reply);
            });

            Get(app, "/api/pass", (a, q) => Json(PassState(a, DateTime.UtcNow)));

            Post<PassClaimRequest>(app, "/api/pass/claim", (a, r) =>
            {
                var d = BattlePassRules.At(DateTime.UtcNow);
                if (r.version != BattlePassRules.Version) return Fail(409, "Боевой пропуск обновился");
                if (r.track == BattlePassRules.PaidTrack && !BattlePassRules.HasPaid(a.passTier)) return Fail(403, "Платная дорожка не открыта");
                if (PassClaims(a, d).Contains(r.track + ":" + r.level)) return Json(PassReply(a, new List<BattlePassClaimed>(), true));
                var claimed = ClaimPass(a, d, PassState(a, DateTime.UtcNow), r.track, r.level);
                return claimed == null ? Fail(400, "Награда ещё недоступна") : Json(PassReply(a, new List<BattlePassClaimed> { claimed }, false));
            });

            Post<PassClaimAllRequest>(app, "/api/pass/claim-all", (a, r) =>
            {
                var d = BattlePassRules.At(DateTime.UtcNow);
                if (r.version != BattlePassRules.Version) return Fail(409, "Боевой пропуск обновился");
                var state = PassState(a, DateTime.UtcNow);
                var granted = state.free.Concat(state.paid).Concat(state.repeat).Where(v => v.available).ToList()
                    .Select(v => ClaimPass(a, d, PassState(a, DateTime.UtcNow), v.track, v.level)).Where(c => c != null).ToList();
                return granted.Count == 0 ? Fail(409, "Нет наград к получению") : Json(PassReply(a, granted, false));
            });

            Get(app, "/api/level", (a, q) => Json(LadderInfo(a)));

            Post<RelicChoice>(app, "/api/level/relic", (a, r) =>
            {
                var open = LadderInfo(a).relics.Where(c => c.open).Select(c => c.id);
                if (r.id != "" && !open.Contains(r.id)) return Fail(400, "Эта реликвия ещё не открыта");
                a.relic = r.id ?? "";
                return Json(LadderInfo(a));
            });

            Post<RelicChoice>(app, "/api/level/seen", (a, r) =>
            {
                a.guardianNotice = false;
                return Json(LadderInfo(a));
            });

            // A training counts only while the server knows it is running: started, then kept by a heartbeat.
            Post<TrainingReplay>(app, "/api/profile/training/start", (a, r) =>
            {
                if (!SameVersions(r)) return Fail(409, "Версии карт или баланса отличаются");
                if (string.IsNullOrEmpty(r.id)) return Fail(400, "Нет номера тренировки");
                a.training = r.id;
                a.trainingSeen = DateTime.UtcNow;
                return Json(new AccountReply { status = "ok" });
            });

            Post<TrainingHeartbeat>(app, "/api/profile/training/heartbeat", (a, r) =>
            {
                if (a.training == "" || r.id != a.training) return Fail(409, "Тренировка не идёт");
                a.trainingSeen = DateTime.UtcNow;
                return Json(new AccountReply { status = "ok" });
            });

            // The replay is played again outside the store's lock, then settled under it.
            app.MapPost("/api/profile/training", async (HttpContext c) =>
            {
                var a = Caller(c);
                if (a == null) return Fail(401, "Войдите снова");
                var replay = Parse<TrainingReplay>(await Body(c));
                if (replay == null || !SameVersions(replay)) return Fail(409, "Версии карт или баланса отличаются");
                lock (Store.Gate)
                    if (replay.id != a.training || DateTime.UtcNow - a.trainingSeen > TimeSpan.FromSeconds(60)) return Fail(409, "Тренировка не подтверждена сервером");
                var simulation = Replay(replay);
                lock (Store.Gate)
                {
                    if (replay.id != a.training) return Fail(409, "Тренировка уже засчитана");
                    a.training = "";
                    return Json(SettleTraining(a, replay, simulation));
                }
            });
        }
    }
}
