/*
 * Runs a match in fixed time steps, with players, heroes on board and bench, and waves of enemies
 * that walk a path. Hosts pass player commands to Act. Act checks each command and applies it to
 * the shared Match state, and every bot also plays through Act, so bots obey the same rules. Tick
 * or Step counts down preparation, starts each wave, spawns enemies and copies of other players'
 * armies, and resolves attacks, skills, ground zones, leaks and item effects. After each wave it
 * pays rewards, rolls shop offers and offers augments. Random draws use State.seed, per-player
 * generators or per-wave seeds. A wave only begins through StartWave from preparation, and Step
 * returns to preparation once every living player's enemies are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>
    /// Deterministic match simulation. It owns the game rules and exposes the same
    /// small host interface for a local training match and an authoritative room.
    /// </summary>
    public sealed class Simulation
    {
        public const int HeroLeakDamage = 3;
        /// <summary>
        /// Cap on paid rerolls a Medium bot takes in one preparation; BotMedium counts them in its
        /// MediumBotTurn.
        /// </summary>
        internal const int MediumRerollsPerPreparation = 1;
        /// <summary>
        /// Preparation length after a normal wave outside training. Step uses the boss length when
        /// the finished wave held a boss, and uses PreparationSeconds in training.
        /// </summary>
        public const int NetworkPreparationSeconds = 30;
        public const int NetworkBossPreparationSeconds = 35;
        /// <summary>
        /// When set, CollectOrb draws items from SharedItem instead of the player's own generator.
        /// That stream depends only on the seed, the wave and how many orbs this player has
        /// collected, so two players' nth orb from the same wave gives the same item.
        /// </summary>
        internal static bool StudySharedItems;
        /// <summary>
        /// The whole mutable match state. Every command, step and bot decision reads and writes it
        /// in place.
        /// </summary>
        public Match State;
        /// <summary>
        /// True only inside Tick, so that Step does not advance State.clock a second time when Tick
        /// runs several combat steps for one 0.1 s of real time.
        /// </summary>
        private bool ticking;
        private bool treasurerEnabled;
        private TreasurerSack treasurerSack = new TreasurerSack();
        /// <summary>
        /// Counts accepted commands. Bot compares it before and after a bot turn to learn whether
        /// the bot did anything.
        /// </summary>
        private int appliedCommands;
        /// <summary>
        /// Cached once so that Fight does not allocate a new predicate per enemy each step. The
        /// lambda reads State.time when called, so the cached copy stays current.
        /// </summary>
        private Predicate<EnemyStatus> expiredStatus;

        public bool TreasurerEnabled { get { return treasurerEnabled; } }
        public TreasurerSack TreasurerSackTable { get { return treasurerSack; } }

        /// <summary>Enable or disable the golden-locket invader for the whole set.</summary>
        public void SetTreasurer(bool enabled, TreasurerSack sack = null)
        {
            // The sack table is checked before any field changes, so a rejected table leaves the
            // previous setting in place.
            var error = sack == null ? null : sack.Error();
            if (error != null) throw new ArgumentException(error);
            treasurerEnabled = enabled;
            // Passing no table restores a default TreasurerSack, so treasurerSack is never null.
            treasurerSack = sack ?? new TreasurerSack();
            // Refreshes the next-wave flags at once, so a change made during preparation shows
            // before the wave starts.
            AnnounceTreasurer();
        }

        /// <summary>
        /// A running tutorial suppresses the treasurer even when it is enabled.
        /// </summary>
        private bool TreasurerActive { get { return treasurerEnabled && tutorial == null; } }
        private bool TreasurerWave(int wave)
        {
            // Whether a wave gets a treasurer depends only on the seed, the wave number and the
            // wave balance data, so every player sees the same waves.
            return TreasurerActive &&
                TreasurerRules.IsWave(State.seed, wave, Balance.Data.enemies.waves);
        }
        private void AnnounceTreasurer()
        {
            // The flags only announce the upcoming wave during preparation. StartWave clears them
            // once combat begins.
            var next = State.phase == "prep" && TreasurerWave(State.wave + 1);
            State.treasurerNext = next;
            State.treasurerNextGolden = next && TreasurerRules.Golden(State.wave + 1);
        }
        private void AddTreasurer()
        {
            // Called from StartWave after State.wave has been increased, so this is the wave now
            // being built.
            var wave = State.wave;
            var waves = Balance.Data.enemies.waves;
            var gold = TreasurerRules.Golden(wave);
            // The treasurer goes into the middle of the spawn list. With 10 regular enemies it is
            // inserted at index 5 and spawns sixth. Species 3 is fixed for it.
            State.waveEnemies.Insert(State.waveEnemies.Count / 2, new WaveEnemy
            {
                species = 3, treasurer = true, golden = gold,
                hp = TreasurerRules.Health(waves, wave),
                speed = TreasurerRules.Speed(waves, wave, gold),
            });
        }

        /// <summary>Quarter lumps, gold, and the final loot sack, spread over the escape.</summary>
        private void TreasurerHit(Player p, Enemy e, int ownerId)
        {
            // e.quarters records how many quarters of health have already paid out, so each
            // quarter pays once. For example, stored 1 and now 3 lost gives 2 lumps, and loot
            // entries 1 and 2 each rise by one.
            var lost = TreasurerRules.QuartersLost(e.hp, e.maxHp);
            if (lost > e.quarters)
            {
                var lumps = lost - e.quarters;
                var loot = e.golden ? p.goldenTreasurerLoot : p.treasurerLoot;
                // The loop also stops at the end of the loot array, so a quarter count above its
                // length only adds to the quarter totals.
                for (var q = e.quarters; q < lost && q < loot.Length; q++) loot[q]++;
                e.quarters = lost;
                if (e.golden) p.goldenTreasurerQuarters += lumps;
                else p.treasurerQuarters += lumps;
                TreasurerEvent(p, "treasurerLoot", ownerId, e, lumps);
            }
            // Everything below runs only on the killing hit. A treasurer gives one gold and a sack
            // instead of the normal kill gold in Hit.
            if (e.hp > 0) return;
            p.treasurerKills++;
            p.gold++;
            TreasurerSackDrop(p, e, ownerId);
            Emit(p, "death", ownerId, e.uid, e.position, e.position);
        }
        private void TreasurerSackDrop(Player p, Enemy e, int ownerId)
        {
            // The sack draw uses the match seed and the enemy uid rather than the player's
            // generator, so it does not shift the player's other random draws.
            var odds = treasurerSack.For(e.golden);
            int result, gold;
            result = TreasurerRules.SackDraw(State.seed, e.uid, odds, out gold);
            (e.golden ? p.goldenTreasurerSacks : p.treasurerSacks)[result]++;
            p.gold += gold;
            // Results 1 and 3 also drop an orb at the body, limited to the odds table's minimum
            // item rarity.
            if (result == 1 || result == 3)
                p.orbs.Add(new Orb { uid = State.nextId++, position = e.position, wave = State.wave,
                    minRarity = odds.itemMinRarity });
            Emit(p, "treasurerSack", ownerId, e.uid, e.position, e.position);
            // Emit appends to p.effects, so the last element is the effect just added. Its spare
            // fields carry the sack name, the gold won and a golden flag as 1 or 0.
            var sack = p.effects[p.effects.Count - 1];
            sack.item = TreasurerRules.SackNames[result];
            sack.duration = gold;
            sack.radius = e.golden ? 1 : 0;
        }
        private void TreasurerEscaped(Player p, Enemy e)
        {
            // An escape reports the quarters already paid out, with no hero credited.
            TreasurerEvent(p, "treasurerEscape", 0, e, e.quarters);
        }
        private void TreasurerEvent(Player p, string kind, int source, Enemy e, int quarters)
        {
            Emit(p, kind, source, e.uid, e.position, e.position);
            // Like the sack, the event reuses the just-emitted effect: duration carries the lump
            // count and item marks a golden treasurer.
            var ev = p.effects[p.effects.Count - 1];
            ev.duration = quarters;
            if (e.golden) ev.item = "golden";
        }

        /// <summary>One scripted round, or null. Used only by the singleplayer training match.</summary>
        private TutorialScript tutorial;

        public TutorialScript Tutorial
        {
            get { return tutorial; }
        }

        public bool TutorialActive
        {
            get { return tutorial != null; }
        }

        public bool BeginTutorial(TutorialScript script)
        {
            // A tutorial can start only in a training match before the first wave, with a human in
            // the first seat.
            if (!training || script == null || State.wave > 0 ||
                State.players.Count == 0 || State.players[0].bot) return false;
            // A chosen relic blocks the tutorial, and SetRelic refuses during one, so the two
            // never combine.
            if (State.players.Any(p => p.relic != "")) return false;
            if (State.players.Count != 1)
            {
                // Besides a solo game, only a single Low-difficulty bot opponent is accepted, and
                // only if the script allows it.
                if (!script.allowEasyOpponent || State.players.Count != 2 ||
                    !State.players[1].bot || State.players[1].botDifficulty != BotDifficulty.Low) return false;
            }
            tutorial = script;
            // Resets the scripted row counter and rerolls all three offers, so the first scripted
            // row replaces the offers made when the player was added.
            tutorialRolls = 0;
            Roll(State.players[0], false);
            return true;
        }
        public void EndTutorial()
        {
            // Clearing the script ends its held preparation, so the timer restarts at the full
            // training length plus any open augment time.
            tutorial = null;
            if (State.phase == "prep")
            {
                State.remaining = PreparationLeft(PreparationSeconds, PreparationSeconds);
                KeepChoiceToPreparationEnd();
            }
        }
        public bool HoldingPreparation { get { return tutorial != null && tutorial.holdPreparation && State.phase == "prep"; } }
        private int tutorialRolls;
        /// <summary>
        /// Uses one scripted row per roll for a human player. A row entry replaces an offer only
        /// when it names a known hero, and with emptyOnly only empty offers are filled. The method
        /// returns true even for a short row, so the remaining offers keep their old value. Once
        /// all rows are used it returns false and random rolling resumes.
        /// </summary>
        private bool ScriptedOffers(Player p, bool emptyOnly)
        {
            if (tutorial == null || p.bot || tutorialRolls >= tutorial.offers.Count) return false;
            var script = tutorial.offers[tutorialRolls++];
            for (var i = 0; i < 3; i++)
                if (!emptyOnly || string.IsNullOrEmpty(p.offers[i]))
                    p.offers[i] = i < script.Length && Catalog.Hero(script[i]) != null ? script[i] : p.offers[i];
            return true;
        }
        /// <summary>
        /// Hands out the scripted boss item once, then blanks it. StartWave makes tutorial boss
        /// waves depend on that item still being set, so later waves have no scripted boss.
        /// </summary>
        private string ScriptedItem(Player p)
        {
            if (tutorial == null || p.bot || string.IsNullOrEmpty(tutorial.bossItem) ||
                Items.Get(tutorial.bossItem) == null) return null;
            var id = tutorial.bossItem;
            tutorial.bossItem = "";
            return id;
        }
        private int LeakFloor(Player p)
        {
            // The tutorial can keep the player's health from dropping below a floor on leaks.
            // Outside a tutorial the floor is 0.
            return tutorial == null ? 0 : tutorial.crystalFloor;
        }
        private bool ScriptedBot(Player p)
        {
            // Only bots with a scripted hero list are steered. Returning true makes Bot skip its
            // normal logic for that bot.
            if (tutorial == null || !p.bot || tutorial.opponentHeroes == null || tutorial.opponentHeroes.Length == 0)
                return false;
            foreach (var id in tutorial.opponentHeroes.Take(2))
            {
                // At most the first two scripted heroes are bought, never a second copy, and never
                // when the bot already holds two heroes.
                if (p.heroes.Count >= 2 || p.heroes.Any(h => h.id == id)) continue;
                var slot = TutorialScript.Cells(Map).FirstOrDefault(
                    c => !p.heroes.Any(h => !h.bench && h.slot == c));
                // Writes the scripted hero into offer 0 and buys it through Act, so gold and
                // placement rules still apply and a failed buy is simply skipped.
                p.offers[0] = id;
                Act(p.id, new Command { type = "buy", index = 0, slot = slot });
            }
            // The scripted bot is marked ready every time, so it never holds up the timer.
            p.ready = true;
            return true;
        }
        public bool Paused { get; private set; }
        /// <summary>
        /// At least one second, so a disconnect never eliminates a player on the very step it
        /// happens.
        /// </summary>
        public void SetReconnectSeconds(int seconds) { ReconnectSeconds = Math.Max(1, seconds); }

        private int EliminationWave
        {
            // During preparation an elimination counts against the coming wave, and during combat
            // against the current one, at least wave 1.
            get { return State.phase == "prep" ? State.wave + 1 : Math.Max(1, State.wave); }
        }
        private void MarkEliminated(Player p, string reason)
        {
            // Runs once per player: a player still alive or already marked is left alone.
            if (p.hp > 0 || p.eliminatedWave > 0) return;
            p.eliminatedWave = EliminationWave;
            p.eliminationReason = reason;
            // Saves the last wave's damage table before the offers, item orders, enemies and
            // strikes are cleared.
            PreserveDamageWave(p);
            p.augmentOffers = new string[0]; p.augmentRerolls = 0;
            // Dropping every order returns items still held from the pack, so nothing is lost on
            // elimination.
            DropItemOrders(p, o => true); p.enemies.Clear(); p.strikes.Clear();
        }
        private void MarkEliminations()
        {
            // Catches players whose health reached zero by leaks rather than by surrender or
            // timeout.
            foreach (var p in State.players) if (p.hp <= 0 && p.eliminatedWave == 0) MarkEliminated(p, "natural");
        }

        /// <summary>Only a local training match may freeze its own clock.</summary>
        public bool SetPaused(bool value)
        {
            if (!training) return false;
            Paused = value;
            return true;
        }

        public bool SetPreparationSeconds(int seconds)
        {
            // Only the listed lengths in seconds are accepted, and only in training.
            if (!training || Array.IndexOf(new[] { 5, 10, 15, 20, 30, 45, 60 }, seconds) < 0) return false;
            var previous = PreparationSeconds;
            PreparationSeconds = seconds;
            // The first training wave does not run a timer, so the change waits until the timer is
            // used.
            if (State.phase == "prep" && !WaitingForFirstTrainingWave)
            {
                // Restarts the countdown at the new length instead of keeping time already spent.
                // With 7 s left and a new length of 30, 30 s remain, plus any augment time still
                // open.
                State.remaining = PreparationLeft(previous, seconds);
                KeepChoiceToPreparationEnd();
            }
            return true;
        }
        private float PreparationLeft(int previous, int seconds)
        {
            // While an augment choice is open, the time above the old length is the extra choice
            // time and is kept. For example 35 left, old 20 and new 30 gives 15 + 30 = 45.
            // Otherwise just the new length.
            return ChoiceOpen ? Math.Max(0f, State.remaining - previous) + seconds : seconds;
        }
        public bool WaitingForFirstTrainingWave
        {
            // The first training wave has no timer: Step waits until the human readies with a hero
            // on the field.
            get { return training && State.players.Count > 0 && !State.players[0].bot && State.wave == 0 && State.phase == "prep"; }
        }
        public bool CanStartFirstTrainingWave
        {
            get { return WaitingForFirstTrainingWave && State.players[0].heroes.Any(h => !h.bench); }
        }

        public MapDef Map { get { return Catalog.Maps[State.map]; } }
        /// <summary>Preparation seconds of a training match.</summary>
        public int PreparationSeconds { get; private set; } = 20;
        /// <summary>How long a disconnected network player keeps an empty board.</summary>
        public int ReconnectSeconds { get; private set; } = 120;
        /// <summary>
        /// Per-player count of orbs drawn through SharedItem; it feeds that item stream's seed.
        /// </summary>
        private readonly Dictionary<string, int> sharedItemCounts = new Dictionary<string, int>();
        /// <summary>
        /// Armies of eliminated players, captured once at elimination and reused whenever they are
        /// paired as ghosts.
        /// </summary>
        private readonly Dictionary<string, List<ArmyHero>> frozenArmies = new Dictionary<string, List<ArmyHero>>();
        /// <summary>
        /// For each defending player, the army copies that spawn after the regular enemies this
        /// wave. Filled by PrepareInvasions.
        /// </summary>
        private readonly Dictionary<string, List<ArmyHero>> incomingArmies = new Dictionary<string, List<ArmyHero>>();
        /// <summary>
        /// A snapshot of one field hero, taken when its army is captured, ready to spawn as an
        /// invading enemy.
        /// </summary>
        private sealed class ArmyHero
        {
            public string id;
            public string item;
            public int stars;
            public float hp;
            public float speed = 1f;
            public string owner;
            public bool shadow;
        }
        /// <summary>
        /// Per-player memory of High and Legendary bots, kept for the whole match.
        /// </summary>
        private readonly Dictionary<string, HighBotTurn> highBotTurns = new Dictionary<string, HighBotTurn>();
        private readonly Dictionary<string, MediumBotTurn> mediumBotTurns = new Dictionary<string, MediumBotTurn>();
        private sealed class HighBotTurn
        {
            /// <summary>
            /// Target count of heroes per race, from HighBotEvaluation.ChoosePlan. It is chosen
            /// once and then steers every purchase.
            /// </summary>
            public int[] plan;
            public int rerolls;
            public bool upgraded;
            /// <summary>
            /// The wave this turn's counters belong to. A new wave resets the reroll and upgrade
            /// limits.
            /// </summary>
            public int wave = -1;
            /// <summary>
            /// Board keys from the last evaluation: positioning and equipment are searched again
            /// only when the board or pack has changed.
            /// </summary>
            public string positionKey = "";
            public string equipmentKey = "";
        }
        /// <summary>
        /// A candidate bot action: an optional sale of sellUid first, then the command, scored by
        /// gain.
        /// </summary>
        private sealed class HighChoice
        {
            public Command command;
            public int sellUid;
            public float gain;
        }
        /// <summary>
        /// Per-wave limits for a Medium bot: rerolls used and whether the tavern was already
        /// upgraded.
        /// </summary>
        private sealed class MediumBotTurn
        {
            public int wave = -1;
            public int rerolls;
            public bool upgraded;
        }

        public Simulation(uint seed = 1234, int map = 0, bool training = false)
        {
            this.training = training;
            // A match needs at least one map. An out-of-range map index is clamped to the valid
            // range rather than rejected.
            if (Catalog.Maps.Length == 0) throw new InvalidOperationException("Нет доступных карт");
            State = new Match { seed = seed, damageVersion = 2, map = Math.Max(0, Math.Min(Catalog.Maps.Length - 1, map)) };
        }

        public Player AddPlayer(string id, string name, bool bot = false, BotDifficulty difficulty = BotDifficulty.Low)
        {
            // Each seat gets its own generator from the seed and its order of joining. For example
            // the third player starts at seed + 3 × 7919.
            var p = new Player { id = id, name = name, bot = bot, botDifficulty = difficulty, rng = State.seed + (uint)(State.players.Count + 1) * 7919 };
            if (bot)
            {
                var botCount = State.players.Count(a => a.bot);
                // Bot avatars and default names depend on the seed and how many bots joined
                // before, and names avoid those already taken.
                p.avatar = ProfileCatalog.BotAvatar(State.seed, botCount);
                if (string.IsNullOrEmpty(name)) p.name = BotNames.Pick(State.seed, botCount, State.players.Select(a => a.name));
            }
            State.players.Add(p);
            // Fills the first shop offers from the player's own generator as soon as the player
            // joins.
            Roll(p);
            return p;
        }

        private void Roll(Player p, bool emptyOnly = false)
        {
            // A tutorial row, when one applies, takes the place of the random roll.
            if (ScriptedOffers(p, emptyOnly)) return;
            for (int i = 0; i < 3; i++)
            {
                // With emptyOnly, only bought-out offers are refilled, which is how a frozen
                // tavern keeps its offers between waves.
                if (emptyOnly && !string.IsNullOrEmpty(p.offers[i])) continue;
                // Rarity comes from the odds row for the player's guild level, then a hero is
                // drawn evenly among heroes of that rarity.
                int rarity = Randomness.Weighted(ref p.rng, Catalog.Odds[Augments.GuildLevel(p) - 1]);
                var choices = Catalog.Heroes.Where(h => h.rarity == rarity).ToArray();
                p.offers[i] = choices[Randomness.Range(ref p.rng, choices.Length)].id;
            }
        }

        /// <summary>
        /// Bench heroes get positions off the map at (100 + slot, 100), so they never fall within
        /// any map range. Field heroes stand at their map slot.
        /// </summary>
        public Vec Position(Hero h) { return h.bench ? new Vec(100 + h.slot, 100) : Map.slots[h.slot]; }
        public int FreeBench(Player p)
        {
            // The bench has 5 slots. The lowest free one is returned, or -1 when the bench is
            // full.
            for (int i = 0; i < 5; i++)
                if (!p.heroes.Any(h => h.bench && h.slot == i)) return i;
            return -1;
        }
        public int FreeField(Player p)
        {
            // Respects the field limit first, then walks the map's placement order for the first
            // free cell.
            if (p.heroes.Count(h => !h.bench) >= FieldLimit(p)) return -1;
            foreach (var i in Map.PlacementOrder)
                if (!p.heroes.Any(h => !h.bench && h.slot == i)) return i;
            return -1;
        }
        public int FieldLimit(Player p)
        {
            // Six field heroes plus any extra from augments.
            return 6 + Augments.ExtraField(p);
        }

        private bool Vacant(Player p, bool bench, int slot, Hero except = null)
        {
            // The slot must be in range and free. For the field, the limit must also allow one
            // more hero. except lets a hero being moved ignore its own cell and count.
            return slot >= 0 && slot < (bench ? 5 : Map.slots.Length) &&
                !p.heroes.Any(h => h != except && h.bench == bench && h.slot == slot) &&
                (bench || p.heroes.Count(h => !h.bench && h != except) < FieldLimit(p));
        }

        /// <summary>
        /// Raised only for accepted commands, after their effects are in the state.
        /// </summary>
        public event Action<string, Command> CommandApplied;
        /// <summary>
        /// Returns an empty string on success, otherwise the reason for refusal. Bots use the same
        /// entry point, so they also raise CommandApplied.
        /// </summary>
        public string Act(string playerId, Command c)
        {
            var rejected = ApplyCommand(playerId, c);
            if (rejected != "") return rejected;
            appliedCommands++;
            var handler = CommandApplied;
            if (handler != null) handler(playerId, c);
            return rejected;
        }
        private string ApplyCommand(string playerId, Command c)
        {
            Player p = State.players.Find(a => a.id == playerId);
            // Eliminated players and ended matches accept no commands.
            if (p == null || p.hp <= 0 || State.phase == "ended") return "Матч завершён";
            // The hero named by c.uid, or null. Each case checks for null where it needs a hero.
            Hero h = p.heroes.Find(a => a.uid == c.uid);
            switch (c.type)
            {
                // Surrender eliminates at once, freezes the army for later ghost pairings, and
                // either ends the match or recomputes pairings without that player.
                case "surrender": p.hp = 0; MarkEliminated(p, "surrender"); FreezeEliminatedArmies(); if (!Finish()) RefreshPairings(); return "";
                case "ready":
                    // The first training wave cannot be readied with an empty field.
                    if (WaitingForFirstTrainingWave && !CanStartFirstTrainingWave)
                        return "Сначала поставьте героя на поле";
                    p.ready = true; return "";
                case "freeze": p.tavernFrozen = !p.tavernFrozen; return "";
                case "reroll":
                    if (p.tavernFrozen) return "Сначала разморозьте таверну";
                    // Free rerolls are spent first, then relic rerolls, then gold.
                    if (p.freeRerolls > 0) { p.freeRerolls--; Roll(p); return ""; }
                    if (p.relicRerolls > 0) { p.relicRerolls--; Roll(p); return ""; }
                    int r = RerollCost(p);
                    if (p.gold < r) return "Нужно " + r + " золота";
                    p.gold -= r; Roll(p); return "";
                case "augment":
                    if (State.phase != "prep") return "Усиление выбирают между волнами";
                    return PickAugment(p, c.index, c.hero ?? "");
                case "augmentreroll":
                    if (State.phase != "prep") return "Усиление выбирают между волнами";
                    return RerollAugments(p);
                case "tavern":
                    // The tavern tops out at level 5. Upgrading clears the discount that Step
                    // builds up wave by wave.
                    if (p.tavern >= 5) return "Максимальный уровень";
                    int tc = TavernCost(p); if (p.gold < tc) return "Недостаточно золота";
                    p.gold -= tc; p.tavern++; p.tavernDiscount = 0; return "";
                case "buy":
                    if (c.index < 0 || c.index >= 3 || string.IsNullOrEmpty(p.offers[c.index])) return "Предложение недоступно";
                    int cost = Catalog.HeroCost(p.offers[c.index]);
                    if (p.gold < cost) return "Нужно " + cost + " золота";
                    // ReceiveHero may turn the purchase into a star on an existing one-star copy.
                    // Gold is taken only once the hero has been placed or merged.
                    if (!ReceiveHero(p, p.offers[c.index], c.bench, c.slot)) return "Нет свободного места";
                    p.gold -= cost; p.offers[c.index] = ""; return "";
                case "move":
                    return MoveHero(p, h, c.bench, c.slot);
                case "merge":
                    // During combat only two bench copies may merge, so field heroes keep their
                    // skill state mid-wave.
                    if (State.phase != "prep" && (h == null || !h.bench || !p.heroes.Any(x => x.uid == c.other && x.bench)))
                        return "Герои на поле объединяются между волнами";
                    var other = p.heroes.Find(a => a.uid == c.other);
                    // Needs two distinct copies of the same hero at the same star level, below the
                    // 4-star cap.
                    if (h == null || other == null || h == other || h.id != other.id || h.stars != other.stars || h.stars >= 4)
                        return "Нужны две одинаковые копии одной звезды";
                    if (!CanMerge(p, h, other)) return "Освободите место для предмета";
                    MergeHeroes(p, h, other);
                    return "";
                case "sell":
                    if (h == null) return "Герой не найден";
                    // During combat only bench heroes can be sold. Between waves any hero can.
                    if (State.phase != "prep" && (State.phase != "combat" || !h.bench)) return "Продажа героя на поле — между волнами";
                    // Pending item orders for the hero are dropped before it leaves. Only orders
                    // that took an item from the pack return it, and a worn item goes to the pack.
                    CancelItemOrders(p, h);
                    if (h.item != "") p.inventory.Add(h.item);
                    p.gold += SellGold(p, h);
                    p.heroes.Remove(h);
                    return "";
                case "collect":
                    var orb = p.orbs.Find(a => a.uid == c.uid);
                    if (orb == null) return "Сфера не найдена";
                    // The limit counts both packed and worn items.
                    if (p.ItemCount >= 15) return "Рюкзак полон: 15 предметов вместе с надетыми";
                    CollectOrb(p, orb);
                    return "";
                case "equip":
                    // During combat item changes are only queued as orders, and ApplyItemOrders
                    // resolves them when preparation begins.
                    if (State.phase == "combat") return OrderItem(p, h, c);
                    if (State.phase != "prep") return "Перестановка предметов — между волнами";
                    if (h == null || c.index < 0 || c.index >= p.inventory.Count) return "Предмет не найден";
                    var item = p.inventory[c.index];
                    // c.hero, when given, must match the item at the index, so a command sent
                    // against an older pack is refused rather than equipping the wrong item.
                    if (c.hero != "" && c.hero != item) return "Предмет уже изменился";
                    if (Items.Get(item).consumable) return "Сферу нужно использовать";
                    p.inventory.RemoveAt(c.index);
                    // Equipping over an existing item sends that item back to the pack.
                    if (h.item != "") p.inventory.Add(h.item);
                    h.item = item;
                    return "";
                case "transferitem":
                    if (State.phase == "combat") return OrderItem(p, h, c);
                    if (State.phase != "prep") return "Перестановка предметов — между волнами";
                    // Moves the item from hero c.other to hero c.uid. The receiver's old item goes
                    // to the pack, and a transfer to itself does nothing.
                    var source = p.heroes.Find(a => a.uid == c.other);
                    if (h == null || source == null || source.item == "") return "Предмет не найден";
                    if (c.hero != "" && source.item != c.hero) return "Предмет уже изменился";
                    if (h.uid == source.uid) return "";
                    if (h.item != "") p.inventory.Add(h.item);
                    h.item = source.item;
                    source.item = "";
                    return "";
                case "unequip":
                    if (State.phase == "combat") return OrderItem(p, h, c);
                    if (State.phase != "prep") return "Перестановка предметов — между волнами";
                    if (h == null || h.item == "") return "Нет предмета";
                    p.inventory.Add(h.item);
                    h.item = "";
                    return "";
                case "cancelitem":
                    if (p.OrderFor(c.uid) == null) return "Нет заказа на предмет";
                    DropItemOrders(p, o => o.uid == c.uid);
                    return "";
                case "sellitem":
                    // With index -1 and a hero uid, this sells the item of a pending combat equip
                    // order, which has already left the pack. Transfer and unequip orders cannot
                    // be sold this way.
                    if (c.index == -1 && c.uid != 0)
                    {
                        var ordered = p.OrderFor(c.uid);
                        if (ordered == null || ordered.unequip || ordered.source != 0 ||
                            (c.hero != "" && c.hero != ordered.item)) return "Предмет не найден";
                        p.gold += Relics.SellItem(p, ordered.item);
                        p.itemOrders.Remove(ordered);
                        return "";
                    }
                    if (c.index < 0 || c.index >= p.inventory.Count) return "Предмет не найден";
                    p.gold += Relics.SellItem(p, p.inventory[c.index]);
                    p.inventory.RemoveAt(c.index);
                    return "";
                // Consumables create a hero. During combat the hero may only go to the bench, and
                // the target cell is checked before a hero is chosen.
                case "use":
                    if (c.index < 0 || c.index >= p.inventory.Count) return "Предмет не найден";
                    var use = Items.Get(p.inventory[c.index]);
                    if (!use.consumable) return "Этот предмет надевается на героя";
                    if (State.phase != "prep" && !c.bench) return "Перемещение на поле — между волнами";
                    if (!Vacant(p, c.bench, c.slot)) return "Нет свободного места";
                    HeroDef target = Catalog.Hero(c.hero);
                    int rarity = use.heroRarity;
                    // Random-hero items ignore c.hero and draw evenly from the item's rarity with
                    // the player's generator.
                    if (use.randomHero)
                    {
                        var choices = Catalog.Heroes.Where(a => a.rarity == rarity).ToArray();
                        target = choices[Randomness.Range(ref p.rng, choices.Length)];
                    }
                    if (target == null || target.rarity != rarity) return "Выберите героя нужной редкости";
                    p.inventory.RemoveAt(c.index);
                    p.heroes.Add(new Hero { uid = State.nextId++, id = target.id, bench = c.bench, slot = c.slot });
                    return "";
                default: return "Неизвестная команда";
            }
        }

        public void Tick()
        {
            // A paused or ended match does not advance.
            if (Paused || State.phase == "ended")
                return;
            ticking = true;
            try
            {
                // State.clock advances 0.1 s per Tick whatever the combat speed. It is the clock
                // that reconnect timeouts use.
                State.clock += 0.1f;
                if (State.phase != "combat") Step(0.1f);
                else
                {
                    State.combatTicks++;
                    // During combat one Tick may run several 0.1 s steps, as many as the speed
                    // curve gives for this many combat ticks. The loop stops early if combat ends
                    // mid-way.
                    var steps = MatchSpeed.Combat(State.baseSpeed, State.combatTicks);
                    for (int i = 0; i < steps && State.phase == "combat"; i++) Step(0.1f);
                }
                State.speed = State.phase == "combat" ? MatchSpeed.Combat(State.baseSpeed, State.combatTicks) : 1;
            }
            finally
            {
                // Cleared in finally so that a throwing step cannot leave Step believing it is
                // inside Tick.
                ticking = false;
            }
        }

        public void Step(float dt = 0.1f)
        {
            if (Paused || State.phase == "ended") return;
            State.tick++; State.time += dt;
            // A direct call of Step advances the clock itself. Inside Tick the clock has already
            // moved.
            if (!ticking) State.clock += dt;
            foreach (var p in State.players)
            {
                // Effects are output of a single step and are cleared before anything new is
                // emitted.
                p.effects.Clear();
                // A disconnected player whose board has stayed empty past the reconnect window is
                // eliminated with reason "timeout".
                if (p.hp > 0 && !p.connected && p.disconnectedAt >= 0 && State.clock - p.disconnectedAt >= ReconnectSeconds)
                { p.hp = 0; MarkEliminated(p, "timeout"); }
            }
            MarkEliminations();
            FreezeEliminatedArmies();
            if (Finish()) return;
            // AutoMerge only touches bench copies during combat, so this is safe mid-wave.
            foreach (var p in State.players.Where(a => a.hp > 0)) { AutoMerge(p); CollectAvailableOrbs(p); }
            if (State.phase == "prep")
            {
                // Pairings are refreshed on every preparation step, so eliminations during
                // preparation show in the opponent preview.
                RefreshPairings();
                foreach (var p in State.players.Where(a => a.bot && a.hp > 0)) Bot(p);
                // Before the first training wave there is no timer: readying is undone while no
                // hero is fielded, and the wave starts only once the human is ready.
                if (WaitingForFirstTrainingWave) { if (!CanStartFirstTrainingWave) State.players[0].ready = false; else if (State.players[0].ready) StartWave(); return; }
                // A tutorial hold freezes the countdown. Only living humans need to ready, because
                // bots may already be marked ready.
                if (HoldingPreparation)
                {
                    KeepChoiceToPreparationEnd();
                    if (State.players.Where(p => p.hp > 0 && !p.bot).All(p => p.ready))
                        StartWave();
                    return;
                }
                State.remaining -= dt;
                KeepChoiceToPreparationEnd();
                // The wave starts when the timer runs out or when every living player, bots
                // included, is ready.
                if (State.remaining <= 0 || State.players.Where(a => a.hp > 0).All(a => a.ready)) StartWave();
                return;
            }
            State.spawnClock -= dt;
            // Regular enemies spawn one per interval. Each living player gets its own copy with
            // its own uid, starting at the beginning of the path.
            if (State.spawned < State.waveEnemies.Count && State.spawnClock <= 0)
            {
                var e = State.waveEnemies[State.spawned++];
                State.spawnClock = Balance.Data.enemies.waves.SpawnInterval(State.wave, false);
                foreach (var p in State.players.Where(a => a.hp > 0))
                    p.enemies.Add(new Enemy { uid = State.nextId++, species = e.species, hp = e.hp, maxHp = e.hp, speed = e.speed, boss = e.boss, treasurer = e.treasurer, golden = e.golden, position = Map.At(0) });
            }
            else if (State.spawned >= State.waveEnemies.Count && State.spawnClock <= 0 && InvasionsPending)
            {
                SpawnInvasion();
            }
            // Iterates over a snapshot of the players alive before fighting, so a player who dies
            // this step still finishes its pass.
            foreach (var p in State.players.Where(a => a.hp > 0).ToArray())
            {
                Fight(p, dt);
                CollectAvailableOrbs(p);
            }
            MarkEliminations();
            FreezeEliminatedArmies();
            if (Finish()) return;
            // The wave cannot end while regular or invading spawns remain, even if boards are
            // momentarily clear.
            if (State.spawned < State.waveEnemies.Count || InvasionsPending) return;
            // Preparation returns only when every living player has cleared their board, so a
            // faster player waits for the others.
            if (State.players.Where(a => a.hp > 0).All(a => a.enemies.Count == 0))
            {
                bool boss = State.waveEnemies.Any(e => e.boss);
                State.phase = "prep";
                State.remaining = training ? PreparationSeconds : boss ? NetworkBossPreparationSeconds : NetworkPreparationSeconds;
                // Item orders queued in combat resolve before rewards and rolls, so the bots and
                // the shop see the final gear.
                foreach (var p in State.players.Where(a => a.hp > 0)) ApplyItemOrders(p);
                RefreshPairings();
                foreach (var p in State.players) ResetPlayerSkills(p);
                foreach (var p in State.players.Where(a => a.hp > 0))
                {
                    // Pay is the relic-dependent base for the wave plus a per-wave increment times
                    // the wave number.
                    p.gold += Relics.WaveRewardBase(p, State.wave, boss) + Balance.Data.economy.waveRewardPerWave * State.wave;
                    AugmentWaveIncome(p);
                    p.ready = false;
                    // The tavern discount grows by one each wave while the next upgrade still
                    // costs something.
                    if (p.tavern < 5 && Balance.TavernCost(p.tavern, p.tavernDiscount) > 0) p.tavernDiscount++;
                    AutoMerge(p);
                    // A frozen tavern only refills empty offers; an unfrozen one rolls all three.
                    Roll(p, p.tavernFrozen);
                }
                OfferAugments();
                AnnounceTreasurer();
            }
        }

        private bool Finish()
        {
            // Even a match with no players never ends here.
            if (State.players.Count == 0) return false;
            if (State.players.Count == 1)
            {
                // A solo match ends only with the player's death, and has no winner.
                if (State.players[0].hp > 0) return false;
                State.phase = "ended";
                State.winner = "";
            }
            else
            {
                var alive = State.players.Where(a => a.hp > 0).ToArray();
                if (alive.Length > 1) return false;
                State.phase = "ended";
                // The last living player wins. If all fell on the same step the result is "draw".
                State.winner = alive.Length == 1 ? alive[0].id : "draw";
            }
            // Clears minions, zones and strikes, and returns queued pack items, so the final state
            // holds no pending combat data.
            foreach (var p in State.players) { ResetPlayerSkills(p); DropItemOrders(p, o => true); }
            return true;
        }

        public void StartWave()
        {
            // Ignored outside preparation or while paused, so repeated calls cannot start two
            // waves.
            if (Paused || State.phase != "prep") return;
            if (WaitingForFirstTrainingWave && (!CanStartFirstTrainingWave || !State.players[0].ready)) return;
            // Augment choices still open are settled at random before combat. augmentUntil is
            // cleared with them.
            ResolveAugments();
            State.augmentUntil = 0;
            if (State.wave == 0)
                foreach (var p in State.players.Where(a => a.bot && a.hp > 0 && a.heroes.Count == 0)) Bot(p, true);
            foreach (var p in State.players.Where(a => a.bot && a.hp > 0 && a.botDifficulty >= BotDifficulty.High)) HighReadyEquipment(p);
            // Armies are captured from current boards before the wave counter rises, so invaders
            // mirror the board each player fields at wave start.
            PrepareInvasions();
            // Damage tracking is labelled with the wave about to begin, since State.wave rises
            // just below.
            foreach (var p in State.players.Where(a => a.hp > 0)) BeginDamageWave(p, State.wave + 1);
            State.wave++;
            State.phase = "combat";
            State.spawned = 0;
            State.spawnClock = 0;
            State.combatTicks = 0;
            State.waveEnemies.Clear();
            var enemies = Balance.Data.enemies;
            var waves = enemies.waves;
            // The wave's own generator comes only from the seed and wave number, so every player
            // sees the same wave.
            uint rng = State.seed ^ (uint)State.wave * 2654435761u;
            int group = waves.Group(State.wave);
            // A boss appears on the fixed cadence or by random chance; && binds tighter than ||.
            bool boss = waves.bossEveryWaves > 0 && State.wave % waves.bossEveryWaves == 0 || Randomness.Value(ref rng) < waves.randomBossChance;
            bool treasurer = TreasurerWave(State.wave);
            // A treasurer wave never has a boss.
            if (treasurer) boss = false;
            if (tutorial != null && tutorial.bossWave > 0)
                boss = State.wave >= tutorial.bossWave && !string.IsNullOrEmpty(tutorial.bossItem);
            // Types of the wave's group are sorted by species so the random draws pick the same
            // types on any host.
            var types = enemies.types.Where(t => t.Group == group).OrderBy(t => t.species).ToArray();
            int count = waves.Count(State.wave);
            for (int i = 0; i < count; i++)
            {
                var type = types[Randomness.Range(ref rng, types.Length)];
                // Only the last enemy of a boss wave is the boss.
                bool isBoss = boss && i == count - 1;
                // A tutorial boss uses the tutorial's boss wave as its level for health and speed,
                // whatever wave it appears in.
                int level = isBoss && tutorial != null && tutorial.bossWave > 0 ? tutorial.bossWave : State.wave;
                float hp = waves.Health(level, type, isBoss);
                float speed = waves.Speed(level, type, isBoss);
                if (isBoss && tutorial != null) { hp *= tutorial.bossHealthMultiplier; speed *= tutorial.bossSpeedMultiplier; }
                State.waveEnemies.Add(new WaveEnemy { species = type.species, boss = isBoss, hp = hp, speed = speed });
            }
            if (treasurer) AddTreasurer();
            // The upcoming-treasurer flags only describe the preparation before a wave, so they
            // are cleared once it starts.
            State.treasurerNext = State.treasurerNextGolden = false;
            foreach (var p in State.players)
            {
                p.ready = false;
                // Per-wave counters and all skill state start fresh for every player, the
                // eliminated included.
                p.destroyerKills = 0;
                p.shieldedLeaks = 0;
                ResetPlayerSkills(p);
            }
        }

        private DamageRecord DamageRecordFor(Player p, Hero hero)
        {
            // One record per hero uid, created on first need with the hero's current id and stars.
            var record = p.damage.Find(x => x.uid == hero.uid);
            if (record == null)
            {
                record = new DamageRecord { uid = hero.uid, heroId = hero.id, stars = hero.stars };
                p.damage.Add(record);
            }
            return record;
        }
        private void PreserveDamageWave(Player p)
        {
            // Only a wave in which some record took damage replaces the saved table.
            if (!p.damage.Any(r => r.wave > 0)) return;
            // Falls back to the current wave, at least 1, when no damage wave was labelled.
            p.lastDamageWave = p.damageWave > 0 ? p.damageWave : Math.Max(1, State.wave);
            // Copies records that were fielded or dealt damage, as new objects, so the live
            // records can be reset without touching the saved table.
            p.lastDamage = p.damage.Where(r => r.waveSlot >= 0 || r.wave > 0)
                .Select(r => new DamageRecord { uid = r.uid, heroId = r.heroId, stars = r.stars, waveSlot = r.waveSlot, wave = r.wave, total = r.total })
                .ToList();
        }
        private void BeginDamageWave(Player p, int wave)
        {
            PreserveDamageWave(p);
            // Every record drops to zero damage and no slot for the new wave. Only heroes fielded
            // now get a slot again.
            foreach (var record in p.damage) { record.wave = 0; record.waveSlot = -1; }
            p.damageWave = wave;
            foreach (var h in p.heroes.Where(x => !x.bench))
            {
                var record = DamageRecordFor(p, h);
                record.waveSlot = h.slot;
                record.stars = h.stars;
            }
        }
        private void ResetPlayerSkills(Player p)
        {
            // Minions, ground zones and pending strikes of one wave never carry over, and each
            // hero's skill state is reset.
            p.minions.Clear();
            p.zones.Clear();
            p.strikes.Clear();
            foreach (var h in p.heroes) ResetHeroSkills(h);
        }

        private int AugmentTier(int wave)
        {
            var rules = Augments.Rules;
            // Augment choices come only after the waves listed in the rules, each with its own
            // tier. Other waves return -1.
            int index = Array.IndexOf(rules.waves, wave);
            return index >= 0 ? rules.waveTier[index] : -1;
        }
        private string[] DrawAugments(Player p, int tier, string[] avoid)
        {
            // Augments the player already owns never appear again.
            var pool = Augments.All.Where(a => a.tier == tier && p.augments.All(x => x.id != a.id)).Select(a => a.id).ToList();
            int count = Math.Min(Augments.Rules.cards[tier], pool.Count);
            var fresh = pool.Where(id => !avoid.Contains(id)).ToList();
            // Cards not shown last time are preferred only when there are enough of them. For
            // example a tier of 3 cards with 5 in the pool and 3 to avoid leaves 2 fresh, so the
            // whole pool is used.
            var source = fresh.Count >= count ? fresh : pool;
            var drawn = new List<string>();
            // Draws without replacement by removing each pick, so one offer never repeats a card.
            while (drawn.Count < count)
            {
                var id = source[Randomness.Range(ref p.augmentRng, source.Count)];
                source.Remove(id);
                drawn.Add(id);
            }
            return drawn.ToArray();
        }
        private void OfferAugments()
        {
            if (!Augments.Enabled) return;
            var tier = AugmentTier(State.wave);
            if (tier < 0) return;
            var any = false;
            foreach (var p in State.players.Where(a => a.hp > 0))
            {
                // Each player's augment generator is reset from the seed, wave and seat, so
                // augment draws never disturb shop rolls.
                p.augmentRng = State.seed ^ (uint)(State.wave * -2048144777) ^ (uint)((State.players.IndexOf(p) + 1) * -1028477379);
                p.augmentOffers = DrawAugments(p, tier, new string[0]);
                p.augmentRerolls = Augments.Rules.rerolls[tier];
                if (p.augmentOffers.Length > 0) any = true;
            }
            // When nobody received cards the preparation time is not extended.
            if (!any) return;
            // The choice time is added once to the shared timer, however many players got cards.
            State.remaining += Augments.Rules.choiceSeconds;
            KeepChoiceToPreparationEnd();
            // Bots choose at once so they never hold up the timer.
            foreach (var p in State.players.Where(a => a.bot && a.augmentOffers.Length > 0)) BotPickAugment(p);
        }
        private void KeepChoiceToPreparationEnd()
        {
            // Once started, the augment deadline follows the end of preparation until StartWave
            // resets it to 0, even after every choice has closed.
            if (State.augmentUntil > 0 || ChoiceOpen) State.augmentUntil = State.time + Math.Max(0f, State.remaining);
        }
        private bool ChoiceOpen
        {
            get
            {
                foreach (var p in State.players)
                    if (p.hp > 0 && p.augmentOffers.Length > 0) return true;
                return false;
            }
        }
        private void ResolveAugments()
        {
            foreach (var p in State.players)
                if (p.hp > 0 && p.augmentOffers.Length > 0) PickRandomAugment(p);
        }
        private void PickRandomAugment(Player p)
        {
            var candidates = new List<int>();
            for (var i = 0; i < p.augmentOffers.Length; i++)
            {
                var a = Augments.Get(p.augmentOffers[i]);
                if (a != null && AugmentFits(p, a)) candidates.Add(i);
            }
            // When no offered card fits, for example every card grants a hero and both bench and
            // field are full, the choice is discarded without a pick.
            if (candidates.Count == 0)
            {
                p.augmentOffers = new string[0]; p.augmentRerolls = 0;
                return;
            }
            PickAugment(p, candidates[Randomness.Range(ref p.augmentRng, candidates.Count)], "");
        }
        private bool AugmentFits(Player p, AugmentConfig a)
        {
            // Only hero-granting kinds need room: either a free bench slot or a free field cell.
            return a.kind != "recruit" && a.kind != "legend" ||
                FreeBench(p) >= 0 || FreeField(p) >= 0;
        }
        /// <summary>Same ladder, no repeated row, judge, or pending hero choice.</summary>
        private string RerollAugments(Player p)
        {
            if (p.augmentOffers.Length == 0) return "Сейчас нет выбора усиления";
            if (p.augmentRerolls <= 0) return "Обновление уже использовано";
            // The tier is read from the first card still offered, since all cards of one offer
            // share a tier.
            var tier = Augments.Get(p.augmentOffers[0]).tier;
            p.augmentRerolls--;
            // The current cards are passed as the set to avoid, so a reroll shows new cards when
            // the pool allows it.
            p.augmentOffers = DrawAugments(p, tier, p.augmentOffers);
            return "";
        }
        private string AugmentParam(Player p, AugmentConfig a, string param)
        {
            switch (a.kind)
            {
                // A supplied choice that is valid for the card's kind is kept. Kinds that take no
                // choice get an empty string.
                case "banner": if (Marks.Classes.Any(c => c.id == param)) return param; break;
                case "blood": if (Balance.Data.races.Any(r => r.id == param)) return param; break;
                case "legend": var h = Catalog.Hero(param); if (h != null && h.rarity == 3) return param; break;
                default: return "";
            }
            switch (a.kind)
            {
                // With no valid class given, the class with most members wins, and ties go to the
                // lower index.
                case "banner":
                    // Prefer an already useful class; only a fresh party uses fixed order.
                    return Marks.Classes.Select((c, i) => new { c, n = Marks.ClassCount(p, i), i })
                        .OrderByDescending(x => x.n).ThenBy(x => x.i).Select(x => x.c.id).FirstOrDefault() ?? "";
                case "blood":
                    return Balance.Data.races.Select((r, i) => new { r, n = p.RaceCount(i), i })
                        .OrderByDescending(x => x.n).ThenBy(x => x.i).Select(x => x.r.id).FirstOrDefault() ?? "";
                default:
                    // A legend card with no valid choice grants a random legendary hero from the
                    // augment generator.
                    var legends = Catalog.Heroes.Where(x => x.rarity == 3).ToArray();
                    return legends[Randomness.Range(ref p.augmentRng, legends.Length)].id;
            }
        }
        private string PickAugment(Player p, int index, string param)
        {
            if (p.augmentOffers.Length == 0) return "Сейчас нет выбора усиления";
            if (index < 0 || index >= p.augmentOffers.Length) return "Усиление не найдено";
            var a = Augments.Get(p.augmentOffers[index]);
            if (a == null) return "Усиление не найдено";
            // A wrong choice is rejected before anything changes. An empty choice is filled by
            // AugmentParam.
            if (a.kind == "banner" && param != "" && Marks.Classes.All(c => c.id != param)) return "Выберите класс";
            if (a.kind == "blood" && param != "" && Balance.Data.races.All(r => r.id != param)) return "Выберите расу";
            if (a.kind == "legend" && param != "" && Catalog.Hero(param)?.rarity != 3) return "Выберите легендарного героя";
            if (!AugmentFits(p, a)) return "Освободите место на скамейке или на поле";
            param = AugmentParam(p, a, param);
            // Offers close before the effect is applied, and the pick is recorded so later rules
            // can look up owned augments.
            p.augmentOffers = new string[0]; p.augmentRerolls = 0;
            p.augments.Add(new AugmentPick { id = a.id, param = param });
            ApplyAugment(p, a, param);
            return "";
        }
        private void ApplyAugment(Player p, AugmentConfig a, string param)
        {
            // Kinds not listed here change nothing at pick time.
            switch (a.kind)
            {
                case "treasury": p.gold += (int)Math.Round(a.power); break;
                // Raises the free rerolls to the card's power but never lowers a higher count.
                case "insider": p.freeRerolls = Math.Max(p.freeRerolls, (int)Math.Round(a.power)); break;
                case "fortress": p.hp += (int)Math.Round(a.power); break;
                case "recruit":
                    var rares = Catalog.Heroes.Where(h => h.rarity == 2).ToArray();
                    // The recruit kind gives a random rare hero at the card's power in stars, at
                    // least 1.
                    GiveHero(p, rares[Randomness.Range(ref p.augmentRng, rares.Length)].id,
                        Math.Max(1, (int)Math.Round(a.power)));
                    break;
                // Legend stars are clamped to 1 to 4.
                case "legend": GiveHero(p, param, Math.Max(1, Math.Min(4, (int)Math.Round(a.power)))); break;
                case "find":
                    var gear = Items.All.Where(i => i.rarity == 2 && !i.consumable).ToArray();
                    if (gear.Length > 0) p.inventory.Add(gear[Randomness.Range(ref p.augmentRng, gear.Length)].id);
                    break;
                case "crown": p.inventory.Add("crown"); break;
            }
        }
        private void GiveHero(Player p, string id, int stars)
        {
            // Bench first, field only when the bench is full. With no room the hero is lost, which
            // AugmentFits checks for beforehand.
            var bench = FreeBench(p);
            var field = bench < 0 ? FreeField(p) : -1;
            if (bench < 0 && field < 0) return;
            p.heroes.Add(new Hero { uid = State.nextId++, id = id, stars = stars,
                bench = bench >= 0, slot = bench >= 0 ? bench : field });
            // A granted hero can complete a merge at once.
            AutoMerge(p);
        }
        private void AugmentWaveIncome(Player p)
        {
            if (!Augments.Enabled) return;
            foreach (var a in Augments.All.Where(x => p.augments.Any(t => t.id == x.id)))
            {
                if (a.kind == "interest")
                    p.gold += Math.Min((int)Math.Round(a.extra), p.gold / 10 * (int)Math.Round(a.power));
                // Insider refills free rerolls to its power every wave, so unused ones do not pile
                // up.
                if (a.kind == "insider") p.freeRerolls = (int)Math.Round(a.power);
            }
        }

        #region Heroes, items, and ultimates

        private AbilityConfig Enabled(Hero h, SkillSlot slot)
        {
            var a = SkillPresentation.Get(Catalog.Hero(h.id), slot);
            // Bench heroes have no skills, and a skill stays off below its minimum star level.
            return h.bench || a == null || h.stars < a.minStars ? null : a;
        }

        private AbilityState SlotState(Hero h, SkillSlot slot)
        {
            var a = SkillPresentation.Get(Catalog.Hero(h.id), slot);
            var key = (int)slot;
            var s = h.abilityStates.Find(x => x.slot == key);
            // A saved state of a different ability kind is discarded and replaced by a fresh one
            // for the current skill.
            if (s != null && s.kind != a.kind) { h.abilityStates.Remove(s); s = null; }
            if (s == null) { s = new AbilityState { slot = key, kind = a.kind }; h.abilityStates.Add(s); }
            return s;
        }

        private void ResetHeroSkills(Hero h)
        {
            // Clears all per-wave combat state: ultimate charge and targets, buffs, counters, item
            // timers and once-per-wave flags.
            h.ultimateCharge = 0; h.ultimateUnlocked = false; h.ultimateTargets.Clear(); h.abilityStates.Clear(); h.buffs.Clear();
            h.attacks = h.hits = 0; h.cooldown = 0; h.lastTarget = -1; h.sameTargetHits = 0;
            h.hasteUntil = h.nextItem = 0; h.bossStrikeUsed = h.resurrection = false;
            h.hitTargets.Clear(); h.targetHits.Clear();
            var p = Enabled(h, SkillSlot.Passive);
            // The passive's timer restarts a full cooldown from now, so moving or merging a hero
            // never gives an early passive trigger.
            if (p != null) SlotState(h, SkillSlot.Passive).nextTime = State.time + p.cooldown;
        }

        private void RefreshUnlock(Hero h)
        {
            var unlocked = Enabled(h, SkillSlot.Ultimate) != null;
            if (unlocked == h.ultimateUnlocked) return;
            // Charge restarts whenever the unlock state changes, so a freshly upgraded hero cannot
            // fire at once.
            h.ultimateCharge = 0;   // an upgraded unit starts filling now
            h.ultimateUnlocked = unlocked;
        }

        private float SkillRate(Player p, Hero h)
        {
            return HeroBonuses.SkillRateFraction(p, h, State.time);
        }

        private void AddHaste(Hero target, Hero source, SkillSlot slot, AbilityConfig a, bool wave = false, bool pooled = false)
        {
            if (target.bench) return;
            // Expired buffs are pruned first so they do not count toward the stack limit.
            target.buffs.RemoveAll(b => b.expires <= State.time);
            // Stacks are counted per source hero unless pooled, where one cap covers every source.
            var executions = target.buffs.Where(b => b.slot == (int)slot && b.kind == a.kind &&
                (pooled || b.source == source.uid)).OrderBy(b => b.expires).ToArray();
            int limit = a.maxStacks;
            // Wave-long buffs never expire by time. ResetHeroSkills clears them between waves.
            float expires = wave ? float.MaxValue : State.time + a.duration;
            if (limit > 0 && executions.Length >= limit)
            {
                // At capacity, refresh only the oldest execution instead of adding
                // another identical buff.
                var oldest = executions[0];
                oldest.power = a.power;
                oldest.expires = expires;
                return;
            }
            // Below the cap a new buff is added. Only the cap branch above refreshes an existing
            // one.
            target.buffs.Add(new HeroBuff { source = source.uid, slot = (int)slot, kind = a.kind, power = a.power, expires = expires });
        }

        private void TickPassive(Player p, Hero h)
        {
            // Expired buffs are pruned and the unlock is refreshed on every step for fielded
            // heroes, whatever their passive is.
            h.buffs.RemoveAll(b => b.expires <= State.time);
            RefreshUnlock(h);
            var a = Enabled(h, SkillSlot.Passive);
            if (a == null) return;
            // Only timed passives are handled here. Passives that react to attacks run from
            // PassiveOnAttack.
            if (a.kind != AbilityKind.PeriodicHaste && a.kind != AbilityKind.RandomStrike) return;
            var state = SlotState(h, SkillSlot.Passive);
            if (state.nextTime < 0) state.nextTime = State.time + a.cooldown;
            // Catches up on every period that fell due within the step; the small tolerance keeps
            // float error from skipping a trigger.
            while (State.time + 1e-05f >= state.nextTime)
            {
                state.nextTime += a.cooldown;
                if (a.kind == AbilityKind.PeriodicHaste) AddHaste(h, h, SkillSlot.Passive, a);
                else
                {
                    // A random strike picks a living enemy with the player's generator and does
                    // nothing when the board is empty.
                    var targets = p.enemies.Where(e => e.hp > 0).ToArray();
                    if (targets.Length > 0)
                        Hit(p, h, targets[Randomness.Range(ref p.rng, targets.Length)],
                            Damage(p, h) * a.damageMultiplier, "passive", 0, HitKind.Skill);
                }
            }
        }

        private Enemy[] InArea(Player p, Vec center, float radius)
        {
            // Sorted by distance along the path, furthest first, then by uid, so the first element
            // is the leading enemy. Fight attacks that one.
            return p.enemies.Where(e => e.hp > 0 && Vec.Distance(e.position, center) <= radius)
                .OrderByDescending(e => e.distance).ThenBy(e => e.uid).ToArray();
        }
        private Enemy[] Neighbours(Player p, Enemy t, float radius, int count)
        {
            // Excludes the centre enemy and returns the nearest ones first, up to count.
            return p.enemies.Where(e => e.hp > 0 && e != t && Vec.Distance(e.position, t.position) <= radius)
                .OrderBy(e => Vec.Distance(e.position, t.position)).ThenBy(e => e.uid).Take(count).ToArray();
        }
        private float CappedHealthDamage(Enemy e, AbilityConfig a, float damage, float? referenceHp = null)
        {
            // Bosses use the boss rules' fraction instead of the ability's power.
            var fraction = e.boss ? Balance.Data.enemies.bossRules.HpDamage(a) : a.power;
            // Based on max health, or on a smaller reference health. A damage cap limits the
            // amount relative to the hit. For example maxHp 1000 at 0.05 gives 50, and cap 2 on
            // damage 20 trims it to 40.
            var amount = Math.Min(e.maxHp, referenceHp ?? e.maxHp) * fraction;
            return a.damageCap > 0 ? Math.Min(amount, damage * a.damageCap) : amount;
        }
        /// <summary>A shadow copy ignores crowd control.</summary>
        private static bool IgnoresControl(Enemy e) { return e.shadow; }
        private void Slow(Player p, Hero h, Enemy e, AbilityConfig a, SkillSlot slot)
        {
            if (e.hp <= 0 || IgnoresControl(e)) return;
            var power = e.boss ? Balance.Data.enemies.bossRules.Slow(a) : a.power;
            // Bosses may have their own duration, and duration scales with the player's control
            // bonus.
            var duration = (e.boss && a.bossDuration >= 0 ? a.bossDuration : a.duration)
                           * Marks.ControlDuration(p);
            // Each hero keeps one slow per skill slot on an enemy, refreshed in place rather than
            // stacked.
            var s = e.statuses.Find(x => x.source == h.uid && x.slot == (int)slot && x.kind == AbilityKind.Slow);
            if (s == null)
            {
                s = new EnemyStatus { source = h.uid, slot = (int)slot, kind = AbilityKind.Slow };
                e.statuses.Add(s);
            }
            s.power = power; s.expires = State.time + duration;
            // The enemy's shown slow is recalculated right away from all its live slows.
            UpdateSlow(e);
        }
        private void UpdateSlow(Enemy e)
        {
            EnemyStatus strongest = null;
            for (int i = 0; i < e.statuses.Count; i++)
            {
                var s = e.statuses[i];
                // Only the strongest live slow counts; several slows do not add up.
                if (s.kind == AbilityKind.Slow && s.expires > State.time && (strongest == null || s.power > strongest.power))
                    strongest = s;
            }
            e.slowPower = strongest != null ? strongest.power : 0f;
            e.slowUntil = strongest != null ? strongest.expires : 0f;
        }
        private void Stop(Player p, Enemy e, AbilityConfig a)
        {
            if (e.hp <= 0 || IgnoresControl(e)) return;
            var duration = (e.boss ? Balance.Data.enemies.bossRules.Duration(a) : a.duration)
                           * Marks.ControlDuration(p);
            // A boss cannot be stunned again while already stopped or in its immunity window after
            // a stop.
            if (duration <= 0 || (e.boss && (e.controlImmuneUntil > State.time || e.stoppedUntil > State.time))) return;
            // Never shortens an existing stop.
            e.stoppedUntil = Math.Max(e.stoppedUntil, State.time + duration);
            if (e.boss) e.controlImmuneUntil = e.stoppedUntil + Balance.Data.enemies.bossRules.controlImmunitySeconds;
        }
        private void Push(Enemy e, AbilityConfig a)
        {
            // Enemies held in an abyss, shadows, dead enemies and immune or stopped bosses are not
            // pushed.
            if (e.hp <= 0 || e.heldBy != 0 || IgnoresControl(e) || (e.boss && (e.controlImmuneUntil > State.time || e.stoppedUntil > State.time))) return;
            var amount = e.boss ? Balance.Data.enemies.bossRules.Push(a) : a.radius;
            // The push length is the ability's radius scaled by 1.25, the factor this file uses
            // for every cell-based range.
            var distance = amount * 1.25f;
            if (distance <= 0) return;
            // The enemy is moved back along the path, never before its start.
            e.distance = Math.Max(0, e.distance - distance);
            e.position = Map.At(e.distance);
            if (e.boss) e.controlImmuneUntil = State.time + Balance.Data.enemies.bossRules.controlImmunitySeconds;
        }
        private void Poison(Hero h, Enemy e, AbilityConfig a, float damage)
        {
            if (e.hp <= 0) return;
            // One poison per source hero on an enemy. Reapplying refreshes duration and damage but
            // keeps its tick schedule.
            var s = e.statuses.Find(x => x.source == h.uid && x.kind == AbilityKind.Poison);
            if (s == null) { s = new EnemyStatus { source = h.uid, slot = 1, kind = AbilityKind.Poison, nextTick = State.time + a.cooldown }; e.statuses.Add(s); }
            s.expires = State.time + a.duration; s.interval = a.cooldown;
            s.damage = CappedHealthDamage(e, a, damage);
        }
        private void Summon(Player p, Hero h, AbilityConfig a, SkillSlot slot, float damage)
        {
            // The oldest summon leaves when the slot is full.
            var executions = p.minions.Where(m => m.owner == h.uid && m.slot == (int)slot).OrderBy(m => m.uid).ToArray();
            // At the cap, the summon with the lowest uid, which is the oldest, is removed before
            // the new one is added.
            if (a.maxStacks > 0 && executions.Length >= a.maxStacks) p.minions.Remove(executions[0]);
            p.minions.Add(new Minion { uid = State.nextId++, owner = h.uid, slot = (int)slot,
                position = Position(h), damage = damage * a.damageMultiplier, expires = State.time + a.duration,
                cooldown = a.cooldown, nextAttack = State.time + a.cooldown, interval = a.cooldown });
            Emit(p, "summon", h.uid, 0, Position(h), Position(h));
        }
        private void PassiveOnAttack(Player p, Hero h, Enemy target, Enemy[] directVictims, float damage)
        {
            var a = Enabled(h, SkillSlot.Passive);
            if (a == null) return;
            var state = SlotState(h, SkillSlot.Passive);
            // The counter rises on every attack, including for kinds that do not use it.
            state.counter++;
            switch (a.kind)
            {
                case AbilityKind.TargetHaste:
                    var hits = state.targets.Find(x => x.uid == target.uid);
                    if (hits == null) { hits = new TargetHits { uid = target.uid }; state.targets.Add(hits); }
                    hits.count++;
                    // Haste triggers on every nth hit against the same enemy, counted per enemy.
                    if (hits.count % a.every == 0) AddHaste(h, h, SkillSlot.Passive, a);
                    break;
                case AbilityKind.ExtraDamageSlow:
                    Hit(p, h, target, damage * a.damageMultiplier, "passive", 0, HitKind.Skill); Slow(p, h, target, a, SkillSlot.Passive); break;
                case AbilityKind.ExtraSlowTargets:
                    foreach (var e in Neighbours(p, target, a.radius * 1.25f, a.targets))
                        Slow(p, h, e, a, SkillSlot.Passive);
                    break;
                case AbilityKind.Push:
                    if (Randomness.Value(ref p.rng) < a.chance) Push(target, a);
                    break;
                case AbilityKind.Plague:
                    // Plague hits every enemy around the target every nth attack, for health
                    // damage based on the target's max health.
                    if (state.counter % a.every == 0)
                        foreach (var e in InArea(p, target.position, a.radius * 1.25f))
                            Hit(p, h, e, CappedHealthDamage(e, a, damage, target.maxHp), "plague", 0, HitKind.Health);
                    break;
                case AbilityKind.Poison: Poison(h, target, a, damage); break;
                case AbilityKind.Finisher:
                    foreach (var e in directVictims)
                    {
                        // A boss uses the ability's own boss threshold when set, else the shared
                        // boss rule.
                        var threshold = e.boss ? (a.bossThreshold >= 0 ? a.bossThreshold : Balance.Data.enemies.bossRules.executeThreshold) : a.threshold;
                        if (e.hp > 0 && e.hp < e.maxHp * threshold)
                        {
                            // A boss above the capped amount is not executed.
                            if (e.boss && a.damageCap > 0 && e.hp > damage * a.damageCap) continue;
                            // An execute deals the victim's remaining health as health damage,
                            // which skips the hero's damage modifiers.
                            Hit(p, h, e, e.hp, "execute", 0, HitKind.Health);
                        }
                    }
                    break;
                case AbilityKind.Summon:
                    if (state.counter % a.every == 0) Summon(p, h, a, SkillSlot.Passive, damage);
                    break;
                case AbilityKind.ExtraTarget:
                    foreach (var e in Neighbours(p, target, a.radius * 1.25f, a.targets))
                    {
                        var basic = Catalog.Hero(h.id).attack;
                        var amount = damage * a.power;
                        // Extra targets also get the hero's basic execute bonus when they are
                        // below its threshold.
                        if (basic.kind == AbilityKind.Execute && e.hp < e.maxHp * basic.threshold) amount *= basic.power;
                        Hit(p, h, e, amount, "passive", 0, HitKind.Skill);
                    }
                    break;
                case AbilityKind.MarkDamage:
                    var mark = state.targets.Find(x => x.uid == target.uid);
                    if (mark == null) { mark = new TargetHits { uid = target.uid }; state.targets.Add(mark); }
                    // Marks the target for a while; Attack adds bonus damage against marked
                    // enemies.
                    mark.until = State.time + a.duration;
                    break;
            }
        }

        private bool TryUltimate(Player p, Hero h, Enemy target)
        {
            var a = Enabled(h, SkillSlot.Ultimate);
            // Charge must reach the ultimate's count minus the player's reduction, at least 1.
            if (a == null || h.ultimateCharge < Math.Max(1, a.every - Marks.UltimateReduction(p, h))) return false;
            if (a.kind == AbilityKind.HealthStrike)
            {
                // This ultimate does not use the generic target; choose the next unaffected enemy.
                target = InArea(p, Position(h), Range(p, h)).FirstOrDefault(e => !h.ultimateTargets.Contains(e.uid));
                if (target == null) return false;
                h.ultimateTargets.Add(target.uid);
            }
            float damage = Damage(p, h);
            // Charge is spent when the cast begins, before any damage.
            h.ultimateCharge = 0;
            Emit(p, "ultimate", h.uid, target.uid, Position(h), target.position);
            // The ultimate effect carries the hero's attack interval, like attack effects do.
            p.effects.Last().attackInterval = 1 / Rate(p, h);
            switch (a.kind)
            {
                case AbilityKind.AreaDamage:
                    foreach (var e in InArea(p, Position(h), Range(p, h))) Hit(p, h, e, damage * a.damageMultiplier, "hit", 0, HitKind.Ultimate);
                    break;
                case AbilityKind.GroundFire:
                    // The fire lands where the target will be once the throw arrives.
                    {
                        // The delay is the release part of the attack animation plus flight time.
                        // For example rate 2, release 0.5 and flight 0.3 give 0.55 s.
                        var wait = a.releaseFraction / Rate(p, h) + a.flightSeconds;
                        var ground = PredictEnemyPosition(target, wait);
                        p.zones.Add(new GroundZone { uid = State.nextId++, owner = h.uid, position = ground,
                            starts = State.time + wait, expires = State.time + wait + a.duration,
                            nextTick = State.time + wait + a.cooldown, interval = a.cooldown,
                            damage = damage * a.damageMultiplier, radius = a.radius * 1.25f });
                        var announce = p.effects.Last();
                        announce.to = ground;
                        announce.duration = wait;
                    }
                    break;
                case AbilityKind.Abyss:
                    // The abyss rises where the enemy will be; it only holds and
                    // damages once it has risen.
                    {
                        var wait = a.releaseFraction / Rate(p, h) + a.flightSeconds;
                        // The pit is aimed where the target will be after the delay, using the
                        // same movement rule, clamped to the path's end.
                        var depth = Math.Min(Map.length, AdvanceDistance(target, State.time, wait));
                        var width = a.radius * 1.25f;
                        p.zones.Add(new GroundZone { uid = State.nextId++, owner = h.uid, abyss = true,
                            distance = depth, position = Map.At(depth),
                            starts = State.time + wait, expires = State.time + wait + a.duration,
                            interval = a.cooldown, tickCount = AbyssTicks(a), damage = damage * a.damageMultiplier,
                            blast = damage * a.power,
                            startLength = width * a.threshold, endLength = width,
                            radius = width / 2, nextTick = State.time + wait });
                        var announce = p.effects.Last();
                        announce.to = Map.At(depth);
                        announce.duration = wait;
                        announce.radius = width / 2;
                    }
                    break;
                case AbilityKind.AreaStun:
                    foreach (var e in a.radius > 0 ? InArea(p, target.position, a.radius * 1.25f) : new[] { target })
                    { Hit(p, h, e, damage * a.damageMultiplier, "hit", 0, HitKind.Ultimate); Stop(p, e, a); }
                    break;
                case AbilityKind.GlobalStun:
                    foreach (var e in p.enemies.Where(e => e.hp > 0)) Stop(p, e, a);
                    break;
                case AbilityKind.GlobalDamageStun:
                    {
                        var source = p.effects.Last();
                        var from = Position(h);
                        // Every living enemy gets a pending strike, nearest to the hero first,
                        // with each strike's time spread by ThunderRoll.
                        var targets = p.enemies.Where(e => e.hp > 0).OrderBy(e => Vec.Distance(e.position, from)).ThenBy(e => e.uid).ToArray();
                        for (int i = 0; i < targets.Length; i++)
                            p.strikes.Add(new PendingStrike { owner = h.uid, target = targets[i].uid,
                                cast = source.uid, index = i, count = targets.Length,
                                time = ThunderRoll.At(State.time, i, targets.Length),
                                damage = damage * a.damageMultiplier });
                    }
                    break;
                case AbilityKind.AreaSlow:
                    // The area is measured before the damage, so the target itself is slowed too
                    // unless the hit kills it.
                    var slowed = InArea(p, target.position, a.radius * 1.25f);
                    Hit(p, h, target, damage * a.damageMultiplier, "hit", 0, HitKind.Ultimate);
                    foreach (var e in slowed) Slow(p, h, e, a, SkillSlot.Ultimate);
                    break;
                case AbilityKind.Push: Hit(p, h, target, damage * a.damageMultiplier, "hit", 0, HitKind.Ultimate); Push(target, a); break;
                case AbilityKind.HealthStrike: Hit(p, h, target, CappedHealthDamage(target, a, damage), "hit", 0, HitKind.Health); break;
                case AbilityKind.WaveHaste: AddHaste(h, h, SkillSlot.Ultimate, a, true); break;
                case AbilityKind.TimedHaste: AddHaste(h, h, SkillSlot.Ultimate, a); break;
                case AbilityKind.RaceStackHaste:
                    foreach (var ally in p.heroes.Where(x => !x.bench && Catalog.Hero(x.id).race == Catalog.Hero(h.id).race))
                        AddHaste(ally, h, SkillSlot.Ultimate, a, false, true);
                    break;
                case AbilityKind.Summon: Summon(p, h, a, SkillSlot.Ultimate, damage); break;
            }
            return true;
        }
        private void TickStrikes(Player p)
        {
            if (p.strikes.Count == 0) return;
            // A plain scan first, so a step with nothing due creates no lists.
            var now = State.time + 1e-05f;
            var any = false;
            for (int scan = 0; scan < p.strikes.Count; scan++)
                if (p.strikes[scan].time <= now) { any = true; break; }
            if (!any) return;
            // Due strikes are taken out and resolved in time order. Strikes not yet due stay.
            var due = p.strikes.Where(s => s.time <= now).OrderBy(s => s.time).ToArray();
            p.strikes.RemoveAll(s => s.time <= now);
            foreach (var strike in due)
            {
                var e = p.enemies.Find(x => x.uid == strike.target);
                if (e == null || e.hp <= 0) continue;
                var attacker = p.heroes.Find(x => x.uid == strike.owner);
                // A strike is dropped when its target is gone, its caster is benched or sold, or
                // the caster's ultimate is no longer this kind.
                if (attacker == null || attacker.bench) continue;
                var a = SkillPresentation.Get(Catalog.Hero(attacker.id), SkillSlot.Ultimate);
                if (a == null || a.kind != AbilityKind.GlobalDamageStun) continue;
                Hit(p, attacker, e, strike.damage, "hit", 0, HitKind.Ultimate);
                Stop(p, e, a);
            }
        }

        public static int AbyssTicks(AbilityConfig a)
        {
            // Floor of duration over interval, plus one tick at the rise. For example duration 3
            // and interval 1 give 4 ticks. The small addition keeps 2.9999 from rounding down.
            return (int)Math.Floor(a.duration / Math.Max(0.01f, a.cooldown) + 0.0001f) + 1;
        }
        /// <summary>Where the depths stand right now, between the thresholds.</summary>
        public static void AbyssBounds(GroundZone z, float time, out float lo, out float hi)
        {
            // Progress through the zone's life from 0 to 1; a zone with no life span counts as
            // fully grown.
            float shrink = z.expires > z.starts
                ? Math.Min(1, Math.Max(0, (time - z.starts) / (z.expires - z.starts))) : 1;
            // Half the interpolated length on each side of the centre. For example start 2, end 4
            // at half-life gives ±1.5.
            var width = (z.startLength + (z.endLength - z.startLength) * shrink) / 2;
            lo = z.distance - width;
            hi = z.distance + width;
        }
        public Vec PredictEnemyPosition(Enemy e, float seconds)
        {
            // Aim with the same rule the body will obey when it arrives.
            return Map.At(Math.Min(Map.length, AdvanceDistance(e, State.time, seconds)));
        }

        /// <summary>Distance a body covers in the given time, through holds and the strongest slow.</summary>
        private float AdvanceDistance(Enemy e, float time, float remaining)
        {
            float distance = e.distance;
            // The later of a stun and an abyss hold blocks all movement until it ends.
            var never = e.stoppedUntil > e.heldUntil ? e.stoppedUntil : e.heldUntil;
            if (never > time)
            {
                // Nobody travels while a hold or a well still bites.
                var hold = Math.Min(remaining, never - time);
                time += hold;
                remaining -= hold;
            }
            // Moves in segments that end when the earliest live slow expires. Each segment runs at
            // the strongest slow then active. For example speed 2 with a 0.5 slow ending after 0.3
            // s, over 1 s: 0.3 + 1.4 = 1.7.
            while (remaining > 1e-05f)
            {
                var held = false;
                float slow = 0, next = 0;
                for (int i = 0; i < e.statuses.Count; i++)
                {
                    var s = e.statuses[i];
                    if (s.kind != AbilityKind.Slow || s.expires <= time) continue;
                    if (!held) { slow = s.power; next = s.expires; held = true; }
                    else { if (s.power > slow || float.IsNaN(slow)) slow = s.power; if (s.expires < next || float.IsNaN(s.expires)) next = s.expires; }
                }
                var span = remaining;
                // With no live slow the rest of the time is one segment at full speed.
                if (held) span = Math.Min(span, next - time);
                distance += e.speed * span * (1f - slow);
                time += span;
                remaining -= span;
            }
            return distance;
        }

        private float Aura(Player p, Hero h, string item)
        {
            return HeroBonuses.AuraCount(p, h, Map, item, true);
        }
        public float Damage(Player p, Hero h)
        {
            // Base damage scaled by the sum of the bonus fractions.
            return HeroMetrics.BaseDamage(h) * (1f + HeroBonuses.DamageFraction(p, h, Map));
        }
        public float Range(Hero h) { return HeroMetrics.Range(h); }
        public float Range(Player p, Hero h)
        {
            // Range grows by whole bonus cells, each 1.25 long.
            return HeroMetrics.Range(h) + (Marks.PairRangeCells(p, h) + Augments.RangeCells(p, h)) * 1.25f;
        }
        public float Rate(Player p, Hero h)
        {
            // Bonus fractions and skill haste add up before scaling the base rate.
            return (float)(HeroMetrics.BaseRate(h) * (1d + HeroBonuses.RateFraction(p, h, Map) + SkillRate(p, h)));
        }

        private void Fight(Player p, float dt)
        {
            // Iterates a copy because hits from poison and leaks change enemy health while the
            // loop runs.
            foreach (var e in p.enemies.ToArray())
            {
                if (e.statuses.Any(s => s.kind == AbilityKind.Poison))
                    foreach (var s in e.statuses.Where(x => x.kind == AbilityKind.Poison).ToArray())
                        while (s.nextTick <= State.time + 1e-05f && s.nextTick <= s.expires + 1e-05f && e.hp > 0) { Hit(p, null, e, s.damage, "poison", s.source, HitKind.Health); s.nextTick += s.interval; }
                if (e.hp <= 0) continue;
                var before = e.distance;
                // Movement is traced from the start of the step, so slows and stops that end
                // mid-step are handled exactly.
                e.distance = AdvanceDistance(e, State.time - dt, dt);
                // Abyss holds are checked after moving, against the distance before the move.
                HoldInAbyss(p, e, before);
                e.position = Map.At(e.distance);
                e.statuses.RemoveAll(expiredStatus ?? (expiredStatus = s => s.expires < State.time));
                UpdateSlow(e);
                if (e.distance >= Map.length)
                {
                    e.hp = 0;
                    // A treasurer escape costs no health. Otherwise impregnable shields absorb
                    // that many leaks per wave. Remaining leaks cost copy, boss or normal damage,
                    // not below the tutorial floor.
                    if (e.treasurer) TreasurerEscaped(p, e);
                    else if (p.shieldedLeaks < Augments.Sum(p, "impregnable")) p.shieldedLeaks++;
                    else p.hp = Math.Max(LeakFloor(p), p.hp - (!string.IsNullOrEmpty(e.heroId) ? Relics.CopyLeakDamage(p) : e.boss ? Balance.Data.enemies.waves.bossLeakDamage : Balance.Data.enemies.waves.normalLeakDamage));
                    if (!e.treasurer) Emit(p, "leak", 0, e.uid, e.position, e.position);
                }
            }
            TickGroundZones(p);
            TickStrikes(p);
            // Dead enemies go before heroes act, so targeting sees only the living.
            p.enemies.RemoveAll(e => e.hp <= 0);
            foreach (var h in p.heroes.Where(x => !x.bench).ToArray())
            {
                TickPassive(p, h);
                // The undead item pulses poison damage around its wearer on its own cooldown.
                if (h.item == "undead" && State.time >= h.nextItem)
                {
                    h.nextItem = State.time + Items.Get("undead").cooldown;
                    foreach (var e in InArea(p, Position(h), Items.Get("undead").radiusCells * 1.25f))
                        Hit(p, h, e, Damage(p, h) * Items.Get("undead").multiplier, "poison", 0, HitKind.Skill);
                }
                h.cooldown = (float)(h.cooldown - (double)dt);
                // Several attacks can land in one step when the rate is high. With no target in
                // range the cooldown is reset to 0, so the hero fires as soon as an enemy enters.
                while (h.cooldown <= 1e-06f)
                {
                    var target = InArea(p, Position(h), Range(p, h)).FirstOrDefault();
                    if (target == null) { h.cooldown = 0; break; }
                    // A ready ultimate replaces the normal attack and still uses one attack
                    // interval.
                    if (!TryUltimate(p, h, target)) Attack(p, h, target);
                    h.cooldown = (float)(h.cooldown + 1d / Rate(p, h));
                }
            }
            foreach (var m in p.minions.ToArray())
            {
                var owner = p.heroes.Find(h => h.uid == m.owner && !h.bench);
                // A minion whose owner was benched or sold disappears.
                if (owner == null) { p.minions.Remove(m); continue; }
                m.position = Position(owner);
                while (m.nextAttack <= State.time + 1e-05f && m.nextAttack <= m.expires + 1e-05f)
                {
                    var victim = InArea(p, Position(owner), HeroMetrics.MinionRange(owner, SkillPresentation.Get(Catalog.Hero(owner.id), (SkillSlot)m.slot))).FirstOrDefault();
                    // With nothing in range the minion waits one more interval rather than firing
                    // the moment something enters.
                    if (victim == null) { m.nextAttack = State.time + m.interval; break; }
                    Hit(p, owner, victim, m.damage, "minion", m.owner, HitKind.Snapshot);
                    m.nextAttack += m.interval;
                }
                // Expiry is checked after its last due attack.
                if (m.expires <= State.time + 1e-05f) p.minions.Remove(m);
            }
            p.enemies.RemoveAll(e => e.hp <= 0);
        }
        private void HoldInAbyss(Player p, Enemy e, float before)
        {
            if (IgnoresControl(e)) return;
            foreach (var z in p.zones)
            {
                // An unrisen or exploded well stops nothing.
                if (!z.abyss || z.exploded || z.starts > State.time + 1e-05f) continue;
                float lo, hi;
                AbyssBounds(z, State.time, out lo, out hi);
                // An enemy is held only if its move this step ended at or past the pit's near edge
                // and began no further than its far edge.
                if (before > hi || e.distance < lo) continue;
                // An enemy that moved into the pit stops at its near edge. One already inside
                // stays where it was.
                e.distance = before < lo ? lo : before;
                // When several pits overlap, the one that lasts longest becomes the holder, and
                // the hold runs until the latest expiry.
                if (e.heldBy == 0 || z.expires >= e.heldUntil)
                {
                    e.heldBy = z.uid; e.heldUntil = z.expires;
                }
                e.heldUntil = Math.Max(e.heldUntil, z.expires);
            }
        }
        /// <summary>The next tick of a zone: a burning ground always, and a well
        /// until both its blast is spent and the depths have stood there once over.</summary>
        private static float ZoneEvent(GroundZone z)
        {
            // The first event of any zone is its landing.
            if (!z.landed) return z.starts;
            if (z.abyss)
            {
                // After its last damage tick a pit's next event is the blast at expiry, and then
                // nothing.
                if (z.ticks >= z.tickCount) return z.exploded ? float.PositiveInfinity : z.expires;
                return Math.Min(z.expires, z.starts + z.ticks * z.interval);
            }
            // A fire's last tick may fall exactly on its expiry.
            return z.nextTick <= z.expires + 1e-05f ? z.nextTick : float.PositiveInfinity;
        }
        /// <summary>The bodies an abyss reaches: up to the cell it rose into and once held.</summary>
        private Enemy[] InAbyss(Player p, GroundZone z, float time)
        {
            float lo, hi;
            AbyssBounds(z, time, out lo, out hi);
            // Enemies held by this pit count even if they are outside its current bounds.
            return p.enemies.Where(e => e.hp > 0 && (e.heldBy == z.uid || e.distance >= lo - 0.0001f && e.distance <= hi + 0.0001f))
                .OrderByDescending(e => e.distance).ThenBy(e => e.uid).ToArray();
        }
        private void TickGroundZones(Player p)
        {
            if (p.zones.Count == 0) return;
            while (true)
            {
                // Handles due zone events one at a time in time order, landings first on a tie,
                // until none is left due.
                var zone = p.zones.Where(z => ZoneEvent(z) <= State.time + 1e-05f)
                    .OrderBy(ZoneEvent).ThenBy(z => z.landed ? 1 : 0).FirstOrDefault();
                if (zone == null) break;
                if (zone.abyss)
                {
                    // Damage uses the event's own time rather than now, so late ticks measure the
                    // pit as it stood then.
                    var time = ZoneEvent(zone);
                    if (!zone.landed)
                    {
                        zone.landed = true;
                        Emit(p, "abyss", zone.owner, 0, zone.position, zone.position);
                        var rise = p.effects.Last();
                        rise.duration = zone.expires - zone.starts;
                        rise.radius = zone.endLength / 2;
                    }
                    else if (zone.ticks < zone.tickCount)
                    {
                        foreach (var e in InAbyss(p, zone, time)) Hit(p, null, e, zone.damage, "abyss", zone.owner, HitKind.Snapshot);
                        zone.ticks++;
                    }
                    else
                    {
                        // The blast hits everything in the pit once, then releases held enemies or
                        // passes them to another risen pit that still covers them.
                        foreach (var e in InAbyss(p, zone, time)) Hit(p, null, e, zone.blast, "abyssBlast", zone.owner, HitKind.Snapshot);
                        zone.exploded = true;
                        foreach (var e in p.enemies)
                            if (e.heldBy == zone.uid) e.heldBy = p.zones.FirstOrDefault(z => z.abyss && z.landed && !z.exploded && InAbyss(p, z, time).Contains(e))?.uid ?? 0;
                        Emit(p, "abyssBlast", zone.owner, 0, zone.position, zone.position);
                        p.effects.Last().radius = zone.endLength / 2;
                    }
                    continue;
                }
                // A landing fire replaces the owner's overlapping fires.
                if (!zone.landed)
                {
                    // A new fire replaces the owner's landed fires that overlap it, so one hero's
                    // fires never stack on the same ground.
                    p.zones.RemoveAll(z => z != zone && !z.abyss && z.owner == zone.owner && z.landed
                        && Vec.Distance(z.position, zone.position) <= z.radius + zone.radius);
                    zone.landed = true;
                    Emit(p, "groundFire", zone.owner, 0, zone.position, zone.position);
                    var burn = p.effects.Last();
                    burn.duration = zone.expires - zone.starts;
                    burn.radius = zone.radius;
                    continue;
                }
                foreach (var e in InArea(p, zone.position, zone.radius)) Hit(p, null, e, zone.damage, "fire", zone.owner, HitKind.Snapshot);
                zone.nextTick += zone.interval;
            }
            // Pits go only after exploding. Fires go at expiry.
            p.zones.RemoveAll(z => z.abyss ? z.exploded : z.expires <= State.time + 1e-05f);
        }

        private void Attack(Player p, Hero h, Enemy target)
        {
            var definition = Catalog.Hero(h.id);
            var basic = definition.attack;
            var passive = Enabled(h, SkillSlot.Passive);
            h.attacks++;
            // full keeps the undecorated damage for bonus hits, while damage may pick up item
            // bonuses for this shot.
            float damage = Damage(p, h), full = damage;
            // Counts consecutive hits on one enemy; switching targets resets the count.
            if (target.uid == h.lastTarget) h.sameTargetHits++; else { h.lastTarget = target.uid; h.sameTargetHits = 0; }
            var overheat = Marks.Overheat(p, h);
            if (overheat > 0) full = damage = damage * (1 + overheat);
            Emit(p, "attack", h.uid, target.uid, Position(h), target.position);
            p.effects.Last().attackInterval = 1 / Rate(p, h);
            // The wolf item multiplies one attack per cooldown. The fate item multiplies by chance
            // on every attack.
            if (h.item == "wolf" && State.time >= h.nextItem) { damage *= Items.Get("wolf").multiplier; h.nextItem = State.time + Items.Get("wolf").cooldown; }
            if (h.item == "fate" && Randomness.Value(ref p.rng) < Items.Get("fate").chance) damage *= Items.Get("fate").multiplier;
            // Splash takes every enemy in its radius, while chain takes up to its target count.
            var primary = Neighbours(p, target, basic.radius * 1.25f, basic.kind == AbilityKind.Chain ? basic.targets : int.MaxValue);
            var directVictims = basic.kind == AbilityKind.Chain || basic.kind == AbilityKind.Splash ? new[] { target }.Concat(primary).ToArray() : new[] { target };
            float amount = damage * basic.damageMultiplier;
            if (passive != null)
            {
                var state = SlotState(h, SkillSlot.Passive);
                // A boss-strike passive replaces the first attack on a boss each wave with a
                // bigger hit.
                if (passive.kind == AbilityKind.BossStrike && target.boss && !state.used) { amount = damage * passive.power; state.used = true; }
                if (passive.kind == AbilityKind.MarkDamage && state.targets.Any(x => x.uid == target.uid && x.until > State.time)) amount += full * passive.power;
            }
            if (basic.kind == AbilityKind.Slow) Slow(p, h, target, basic, SkillSlot.Attack);
            // An extra hit comes from the race's double-attack chance or from the double item on
            // every nth attack.
            bool extra = Balance.Data.races[definition.race].bonusType == "doubleAttack" && Randomness.Value(ref p.rng) < p.Bonus(definition.race)
                || h.item == "double" && h.attacks % Items.Get("double").every == 0;
            bool passiveExtra = passive != null && passive.kind == AbilityKind.DoubleAttack && h.attacks % passive.every == 0;
            // Several extra procs on one shot land as a single, largest extra hit.
            float extraDamage = Math.Max(extra ? damage * basic.damageMultiplier : 0f, passiveExtra ? full * passive.damageMultiplier : 0f);
            // The main hit lands before the weaken mark and the extra hits.
            Hit(p, h, target, amount, "hit", 0, HitKind.Normal);
            Marks.Weaken(p, h, target, State.time);
            if (extraDamage > 0) Hit(p, h, target, extraDamage, "double", 0, HitKind.Normal);
            // Splash victims take the basic multiplier and chain victims take its power.
            if (basic.kind == AbilityKind.Chain || basic.kind == AbilityKind.Splash) foreach (var e in primary) Hit(p, h, e, damage * (basic.kind == AbilityKind.Splash ? basic.damageMultiplier : basic.power), "hit", 0, HitKind.Normal);
            // Passives use the undecorated damage, not item bonuses of this shot.
            PassiveOnAttack(p, h, target, directVictims, full);
            if (h.item == "chain" && Randomness.Value(ref p.rng) < Items.Get("chain").chance)
                foreach (var e in Neighbours(p, target, Items.Get("chain").radiusCells == 0 ? float.MaxValue : Items.Get("chain").radiusCells * 1.25f, Items.Get("chain").targets))
                    Hit(p, h, e, full * Items.Get("chain").multiplier, "chain", 0, HitKind.Skill);
            var ultimate = Enabled(h, SkillSlot.Ultimate);
            // Each normal attack adds one charge, capped at the ultimate's count.
            if (ultimate != null) h.ultimateCharge = Math.Min(ultimate.every, h.ultimateCharge + 1);
        }

        /// <summary>
        /// Health and Snapshot hits skip the attacker's and armour-break modifiers; only Normal
        /// hits count as attacks for items and execute.
        /// </summary>
        private enum HitKind { Skill, Normal, Ultimate, Health, Snapshot }
        private void Hit(Player p, Hero h, Enemy e, float amount, string kind, int credit = 0, HitKind hitKind = HitKind.Skill)
        {
            // A hit on a dead enemy or of zero damage does nothing, so nothing is credited or
            // emitted.
            if (e.hp <= 0 || amount <= 0) return;
            if (h != null && hitKind != HitKind.Health && hitKind != HitKind.Snapshot)
            {
                var d = Catalog.Hero(h.id);
                if (hitKind == HitKind.Normal)
                {
                    // Normal hits count toward hit totals, the first-hit item, the basic execute
                    // bonus and armour break from a nearby destruction aura.
                    h.hits++;
                    if (h.item == "first" && !h.hitTargets.Contains(e.uid)) { amount *= 1 + Items.Get("first").damageBonus; h.hitTargets.Add(e.uid); }
                    if (d.attack.kind == AbilityKind.Execute && e.hp < e.maxHp * d.attack.threshold) amount *= d.attack.power;
                    if (Aura(p, h, "destruction") > 0) e.armorBreak = Items.Get("destruction").damageBonus;
                }
                if (Balance.Data.races[d.race].bonusType == "lowHealthDamage" && e.hp < e.maxHp * Balance.Data.races[d.race].lowHealthThreshold) amount *= 1 + p.Bonus(d.race);
                if (h.item == "hunter" && !e.boss) amount *= 1 + Items.Get("hunter").damageBonus;
                if (h.item == "seal" && e.boss) amount *= 1 + Items.Get("seal").damageBonus;
                var passive = Enabled(h, SkillSlot.Passive);
                if ((hitKind == HitKind.Normal || hitKind == HitKind.Ultimate) && passive != null)
                    if (passive.kind == AbilityKind.NormalDamage && !e.boss) amount *= passive.power;
            }
            var ownerId = h != null ? h.uid : credit;
            var source = h;
            // Hits with no hero, such as poison, fire and pits, take their class and augment
            // bonuses from the hero named by credit.
            if (source == null && credit != 0) foreach (var candidate in p.heroes) if (candidate.uid == credit) { source = candidate; break; }
            if (source != null)
            {
                amount *= (1 + Marks.HunterDamage(p, source, e)) * (1 + Marks.PairDamage(p, source, e, State.time))
                    * (1 + Marks.ControlledDamage(p, e, State.time)) * (1 + Marks.WeakenDamage(e, State.time))
                    * (1 + Augments.BossDamage(p, e));
            }
            if (hitKind != HitKind.Health && hitKind != HitKind.Snapshot) amount *= 1 + e.armorBreak;
            var record = p.damage.Find(x => x.uid == ownerId);
            // A record is created on first damage, also for credited sources that no longer exist.
            if (record == null) { record = new DamageRecord { uid = ownerId, heroId = (source != null ? source.id : null) ?? "", stars = source != null ? source.stars : 0 }; p.damage.Add(record); }
            if (source != null) { record.stars = source.stars; if (!source.bench) record.waveSlot = source.slot; }
            // A shot can only be credited what the victim had left.
            var credited = Math.Min(Math.Max(0, e.hp), Math.Max(0, amount));
            record.wave += credited;
            record.total += credited;
            e.hp -= amount;
            Emit(p, kind, ownerId, e.uid, h != null ? Position(h) : e.position, e.position, amount);
            // A treasurer never grants kills or kill gold; its own handler pays.
            if (e.treasurer) { TreasurerHit(p, e, ownerId); return; }
            if (e.hp > 0) return;
            p.kills++;
            p.gold += Relics.KillGold(p, e);
            if (e.boss) p.gold += Marks.BossGold(p) + Augments.BossGold(p);
            if (Marks.IsDestroyer(source)) p.destroyerKills++;
            // Every boss kill drops an orb.
            if (e.boss) p.orbs.Add(new Orb { uid = State.nextId++, position = e.position, wave = State.wave });
            Emit(p, "death", ownerId, e.uid, e.position, e.position);
        }
        #endregion

        public string SetRelic(Player p, string relicId)
        {
            // Only players of this match.
            if (p == null || State.players.Contains(p) == false) return "Игрок не найден";
            // No relic is accepted as a no-op success.
            if (string.IsNullOrEmpty(relicId) || relicId == "none") return "";
            var relic = Relics.Get(relicId);
            if (relic == null) return "Реликвия не найдена";
            if (tutorial != null) return "В обучении реликвий нет";
            if (State.wave > 0 || State.phase != "prep") return "Реликвию выбирают до начала матча";
            if (p.relic != "") return "Реликвия уже выбрана";
            p.relic = relic.id;
            // Starting gold and health shift by the relic's difference from the defaults. For
            // example a relic with 30 starting health adds 5 to the 25 default, leaving at least 1
            // health and no negative gold.
            p.gold = Math.Max(0, p.gold + Relics.StartGold(relic) - Catalog.StartGold);
            p.hp = Math.Max(1, p.hp + Relics.StartHp(relic) - 25);
            p.relicRerolls = relic.freeRerolls;
            // Mercenaries are handed out at once, each possibly merging with earlier ones.
            for (var i = 0; i < relic.mercenaries; i++) GiveMercenary(p, relic.mercenaryRarity);
            return "";
        }
        private void GiveMercenary(Player p, int rarity)
        {
            var pool = Catalog.Heroes.Where(h => h.rarity == rarity).ToArray();
            // Falls back to the rarity 0 pool when the rarity has no heroes.
            if (pool.Length == 0) pool = Catalog.Heroes.Where(h => h.rarity == 0).ToArray();
            var hero = pool[Randomness.Range(ref p.rng, pool.Length)];
            int field = FreeField(p);
            int bench = field < 0 ? FreeBench(p) : -1;
            // Unlike GiveHero the field comes first. With no room the hero's cost is paid in gold
            // instead.
            if (field < 0 && bench < 0) { p.gold += Catalog.HeroCost(hero.id); return; }
            p.heroes.Add(new Hero { uid = State.nextId++, id = hero.id, stars = 1,
                bench = field < 0, slot = field >= 0 ? field : bench });
            AutoMerge(p);
        }
        public string AssignBotRelic(Player bot)
        {
            // Only Medium or stronger bots get a relic, once, and only with relics enabled.
            // Otherwise the current relic, or empty, is returned.
            if (bot == null || !bot.bot || bot.botDifficulty < BotDifficulty.Medium || !Relics.Enabled || bot.relic != "") return (bot != null ? bot.relic : null) ?? "";
            // The relic draw uses its own seed from the match seed and seat, so it leaves the
            // bot's main generator untouched.
            uint seed = State.seed ^ (uint)(State.players.IndexOf(bot) + 1) * 2654435761u ^ 6164933u;
            Randomness.Next(ref seed);
            var pool = Relics.All;
            var id = pool[Randomness.Range(ref seed, pool.Length)].id;
            // Returns the chosen relic only if SetRelic accepted it.
            return SetRelic(bot, id) == "" ? id : "";
        }

        private int RerollCost(Player p)
        {
            return Relics.RerollCost(p);
        }
        private int TavernCost(Player p)
        {
            return Relics.TavernCost(p);
        }
        private int SellGold(Player p, Hero h)
        {
            return Relics.SellGold(p, h);
        }
        /// <summary>A reroll the bot can still take for free costs it nothing.</summary>
        private int BotRerollGold(Player p)
        {
            return p.relicRerolls > 0 ? 0 : RerollCost(p);
        }

        /// <summary>
        /// Low picks a random fitting augment; the others weigh a fixed order of rules.
        /// </summary>
        private void BotPickAugment(Player p)
        {
            // Low bots choose a random fitting card; other bots score each card.
            if (p.augmentOffers.Length == 0) return;
            if ((int)p.botDifficulty == (int)BotDifficulty.Low) { PickRandomAugment(p); return; }
            // True for High and Legendary bots: they get the class, race and partner analysis in
            // BotAugmentScore, while Medium bots use flat scores.
            var medium = p.botDifficulty >= BotDifficulty.High;
            int best = -1; float bestScore = float.MinValue;
            for (var i = 0; i < p.augmentOffers.Length; i++)
            {
                var a = Augments.Get(p.augmentOffers[i]);
                if (a == null || !AugmentFits(p, a)) continue;
                var score = BotAugmentScore(p, a, medium);
                // Ties keep the earlier card, since a later card must beat the best by a small
                // margin.
                if (score > bestScore + 0.0001f) { bestScore = score; best = i; }
            }
            if (best < 0) return;   // everything is full: let the prep timer resolve it
            var card = Augments.Get(p.augmentOffers[best]);
            // A legend card chooses the legendary hero best matching the bot's races and classes.
            // Other kinds are left to AugmentParam.
            var legend = card.kind == "legend" ? BotLegend(p) : "";
            // Only a legendary bot searches the evaluator.
            if (p.botDifficulty == BotDifficulty.Legendary)
            {
                // Legendary bots replace that choice with one from the board evaluator, for class,
                // race and legend cards alike.
                BindHighEvaluation(p);
                legend = card.kind == "banner" ? BotBannerClass(p, card)
                       : card.kind == "blood" ? BotBloodRace(p, card)
                       : card.kind == "legend" ? BotLegendFor(p, card) : "";
            }
            PickAugment(p, best, legend);
        }
        private float BotAugmentScore(Player p, AugmentConfig a, bool high)
        {
            // Fixed preference weights; only a few kinds depend on the board, wave or health.
            var deployed = p.heroes.Count(h => !h.bench);
            switch (a.kind)
            {
                case "banner":
                    // Without the analysis, class cards get a flat 3. With it, a class one member
                    // short of a threshold scores 5 and a class of two or more scores 4.
                    if (!high) return 3;
                    var best = 2f;
                    for (var i = 0; i < Marks.Classes.Length; i++)
                    {
                        var n = Marks.ClassCount(p, i);
                        if (n == 0) continue;
                        // the +1 step is the one the rule adds directly
                        if (Marks.Classes[i].thresholds.Contains(n + 1)) best = Math.Max(best, 5);
                        else if (n >= 2) best = Math.Max(best, 4);
                    }
                    return best;
                case "blood":
                    var score = 2f;
                    for (var i = 0; i < Balance.Data.races.Length; i++)
                    {
                        int n = p.RaceCount(i);
                        if (n == 0) continue;
                        // Race cards score 5 when the race has 1 or 3 members, 4 with 2, else the
                        // base 2.
                        if (n == 1 || n == 3) score = Math.Max(score, 5); else if (n == 2) score = Math.Max(score, 4);
                    }
                    return score;
                case "partner":
                    // A partner card scores 2 only when some pair is fully owned, partly fielded
                    // and not fully fielded.
                    return high && Marks.Pairs.Any(x => x.heroes.Any(id => p.heroes.Any(h => !h.bench && h.id == id)) &&
                        x.heroes.All(id => p.heroes.Any(h => h.id == id)) && !x.heroes.All(id => p.heroes.Any(h => !h.bench && h.id == id))) ? 2 : 1;
                case "battleCry": case "quickHands": return 6;
                case "farWatch": return 4;
                case "bossBane": return 5;
                case "treasury": return State.wave <= 5 ? 5 : 3;
                case "interest": return State.wave <= 5 ? 4 : 2;
                case "insider": return 3;
                case "connections": return 4;
                case "recruit": return 5;
                case "find": return 4;
                case "march": return 3;
                case "fortress": return 6;
                // The seventh seat is favoured once six heroes are fielded, and impregnable when
                // health is below 15.
                case "seventhSeat": return deployed >= 6 ? 9 : 5;
                case "impregnable": return p.hp < 15 ? 8 : 6;
                case "crown": return 9;
                case "legend": return 8;
                case "shadowArmy": return 3;
            }
            return 0;
        }
        private string BotBannerClass(Player p, AugmentConfig card)
        {
            // Each class is tried by adding the card for a moment, measuring strength and removing
            // it. Classes one member short of a threshold rank first, then gain, then member
            // count.
            var field = HighField(p);
            var snapshot = HighEvaluation;
            var before = snapshot.Strength(field);
            string best = ""; bool oneShort = false; float bestGain = float.MinValue;
            int bestN = 0;
            for (var i = 0; i < Marks.Classes.Length; i++)
            {
                int n = Marks.ClassCount(p, i);
                if (n == 0) continue;
                n += Augments.ClassBonus(p, i);
                bool short1 = Marks.Classes[i].thresholds.Contains(n + 1);
                // The trial card must be removed again before the next class, so the bot's real
                // augments end unchanged.
                p.augments.Add(new AugmentPick { id = card.id, param = Marks.Classes[i].id });
                var gain = snapshot.Strength(field) - before;
                p.augments.RemoveAt(p.augments.Count - 1);
                if (best == "" || BotBetter(short1, gain, n, oneShort, bestGain, bestN))
                { best = Marks.Classes[i].id; oneShort = short1; bestGain = gain; bestN = n; }
            }
            return best;
        }
        private string BotBloodRace(Player p, AugmentConfig card)
        {
            // Same trial method as for classes, over races. A race with 1 or 3 members counts as
            // one short.
            var field = HighField(p);
            var snapshot = HighEvaluation;
            var before = snapshot.Strength(field);
            string best = ""; bool oneShort = false; float bestGain = float.MinValue;
            int bestN = 0;
            for (var i = 0; i < Balance.Data.races.Length; i++)
            {
                int n = p.RaceCount(i);
                if (n == 0) continue;
                n += Augments.RaceBonus(p, i);
                bool short1 = n == 1 || n == 3;
                p.augments.Add(new AugmentPick { id = card.id, param = Balance.Data.races[i].id });
                var gain = snapshot.Strength(field) - before;
                p.augments.RemoveAt(p.augments.Count - 1);
                if (best == "" || BotBetter(short1, gain, n, oneShort, bestGain, bestN))
                { best = Balance.Data.races[i].id; oneShort = short1; bestGain = gain; bestN = n; }
            }
            return best;
        }
        /// <summary>First a connection one hero from the next row, then value, then count.</summary>
        private static bool BotBetter(bool oneShort, float gain, int n, bool bestShort, float bestGain, int bestN)
        {
            // Being one short of the next row outranks any strength gain.
            if (oneShort != bestShort) return oneShort;
            // Gains within 1e-4 count as equal, and then the larger count wins.
            return Math.Abs(gain - bestGain) > 1e-4f ? gain > bestGain : n > bestN;
        }

        private string BotLegendFor(Player p, AugmentConfig card)
        {
            // Each legendary hero is scored against the bot's race plan. The best strictly better
            // gain wins, so ties go to heroes earlier in the race-and-class order.
            var before = HighTurn(p);
            var field = HighField(p);
            int power = Math.Max(1, Math.Min(4, (int)Math.Round(card.power)));
            string best = ""; float bestGain = float.MinValue;
            foreach (var d in Catalog.Heroes.Where(h => h.rarity == 3).OrderByDescending(h => p.RaceCount(h.race))
                .ThenByDescending(h => h.classIndex >= 0 ? Marks.ClassCount(p, h.classIndex) : 0))
            {
                var current = field.FirstOrDefault(h => h.id == d.id);
                float gain;
                if (current != null)
                {
                    // Copies are worth 2^(stars-1). For example a 2-star hero plus a 2-star gift
                    // totals 4, which makes 3 stars, capped at 4.
                    int total = (1 << current.stars - 1) + (1 << power - 1);
                    int stars = 1;
                    while (stars < 4 && 1 << stars <= total) stars++;
                    // Score the upgrade on a copied board.
                    var changed = field.Select(h => h == current ? HighBotEvaluation.Copy(h) : h).ToArray();
                    changed.First(h => h.uid == current.uid).stars = stars;
                    gain = HighEvaluation.Score(changed, before.plan) - HighEvaluation.Score(field, before.plan);
                }
                else
                {
                    // A hero not yet fielded is scored by its best free placement at the card's
                    // stars, with no price.
                    var choice = HighPlacement(p, before, new Hero { id = d.id, uid = -1, stars = power }, 0);
                    gain = choice == null ? 0 : choice.gain;
                }
                if (gain > bestGain + 0.0001f) { bestGain = gain; best = d.id; }
            }
            return best;
        }
        private string BotLegend(Player p)
        {
            // A quick choice without the evaluator: the legendary sharing most of the bot's races,
            // then classes.
            return Catalog.Heroes.Where(h => h.rarity == 3)
                .OrderByDescending(h => p.RaceCount(h.race))
                .ThenByDescending(h => h.classIndex >= 0 ? Marks.ClassCount(p, h.classIndex) : 0)
                .Select(h => h.id).FirstOrDefault() ?? "";
        }

        private HighBotEvaluation highEvaluation;
        /// <summary>
        /// One evaluator for the match's map, created on first use.
        /// </summary>
        private HighBotEvaluation HighEvaluation { get { return highEvaluation ?? (highEvaluation = new HighBotEvaluation(Map)); } }
        private static bool IsLegendary(Player p) { return p.botDifficulty == BotDifficulty.Legendary; }
        /// <summary>
        /// The evaluator sees the owner only for Legendary bots; High bots are judged without it.
        /// </summary>
        private void BindHighEvaluation(Player p) { HighEvaluation.Owner = IsLegendary(p) ? p : null; }
        private HighBotTurn HighTurn(Player p)
        {
            HighBotTurn turn;
            // The race plan is chosen once, on first use, and kept for the whole match.
            if (!highBotTurns.TryGetValue(p.id, out turn)) highBotTurns[p.id] = turn = new HighBotTurn { plan = HighBotEvaluation.ChoosePlan(p) };
            return turn;
        }
        private static Hero[] HighField(Player p) { return p.heroes.Where(h => !h.bench).ToArray(); }

        /// <summary>
        /// Limits how many free cells the bot searches on free-placement maps; 0 or less searches
        /// all cells.
        /// </summary>
        internal static int HighCandidateCells;
        private int[] HighAllCells;
        /// <summary>Field cells worth trying for a hero: occupied cells plus the best-covered free ones.</summary>
        private int[] HighCells(Hero[] field, Hero hero)
        {
            // On fixed-slot maps, or when the limit covers every slot, all slots are tried, cached
            // once.
            if (!Map.freePlacement || HighCandidateCells <= 0 || Map.slots.Length <= HighCandidateCells)
                return HighAllCells ?? (HighAllCells = Enumerable.Range(0, Map.slots.Length).ToArray());
            var probe = HighBotEvaluation.Copy(hero);
            probe.bench = false;
            var open = new List<(int slot, float coverage)>();
            var cells = new List<int>();
            for (int slot = 0; slot < Map.slots.Length; slot++)
            {
                // Occupied cells are always tried, so swaps stay possible. Free cells are ranked
                // by the coverage the hero would have there.
                if (field.Any(h => h.slot == slot && h.uid != hero.uid)) cells.Add(slot);
                else
                {
                    probe.slot = slot;
                    open.Add((slot, HighEvaluation.Coverage(probe)));
                }
            }
            cells.AddRange(open.OrderByDescending(c => c.coverage).ThenBy(c => c.slot).Take(HighCandidateCells).Select(c => c.slot));
            // Sorted so the search order stays stable whatever the ranking.
            cells.Sort();
            return cells.ToArray();
        }
        private static string HighKey(IEnumerable<Hero> heroes)
        {
            // Changes whenever any hero's uid, stars, cell, bench state or item changes, which is
            // what skips repeated searches.
            return string.Join("|", heroes.Select(h => h.uid + ":" + h.stars + ":" + h.slot + ":" + h.bench + ":" + h.item));
        }
        public string BotPlan(string playerId)
        {
            HighBotTurn turn;
            if (!highBotTurns.TryGetValue(playerId, out turn)) return "";
            // Lists the nonzero race targets, for example "3 <race> + 2 <race>". Non-High bots
            // give an empty string.
            return string.Join(" + ", Enumerable.Range(0, turn.plan.Length).Where(r => turn.plan[r] > 0)
                .Select(r => turn.plan[r] + " " + Catalog.Races[r]));
        }
        private void BotHigh(Player p, bool force = false)
        {
            // Acts on every fifth step unless forced, to spread the search cost.
            if (!force && State.tick % 5 != 0) return;
            BindHighEvaluation(p);
            var turn = HighTurn(p);
            // A new preparation resets the reroll count and the upgrade flag.
            if (turn.wave != State.wave) { turn.wave = State.wave; turn.rerolls = 0; turn.upgraded = false; }
            // Bench heroes are placed or sold first, so buying sees the freed room.
            HighBench(p, turn);
            // Only the best-scoring offer is bought per turn.
            var choices = Enumerable.Range(0, p.offers.Length).Where(i => !string.IsNullOrEmpty(p.offers[i]))
                .Select(i => HighOffer(p, turn, p.offers[i], i)).Where(c => c != null)
                .OrderByDescending(c => c.gain).ToArray();
            bool bought = choices.Length > 0 && HighApply(p, choices[0]);
            // The tavern is upgraded at most once per preparation, with four heroes fielded and
            // enough gold left for the cheapest hero.
            if (!turn.upgraded && p.tavern < 5 && p.heroes.Count(h => !h.bench) >= 4 && p.gold >= TavernCost(p) + Catalog.MinHeroCost)
            {
                if (Act(p.id, new Command { type = "tavern" }) == "")
                    turn.upgraded = true;
            }
            else if (!bought && !p.tavernFrozen && turn.rerolls < 4 && p.gold >= BotRerollGold(p) + Catalog.MinHeroCost)
            {
                if (Act(p.id, new Command { type = "reroll" }) == "")
                    turn.rerolls++;
            }
            HighItems(p, turn);
            HighPosition(p, turn);
            // Readies in the last two seconds.
            if (State.remaining < 2) Act(p.id, new Command { type = "ready" });
        }
        private bool HighApply(Player p, HighChoice choice)
        {
            // The sale comes first, so the buy can use the freed gold and cell. If the sale is
            // refused the whole choice fails.
            if (choice.sellUid != 0 && Act(p.id, new Command { type = "sell", uid = choice.sellUid }) != "") return false;
            return Act(p.id, choice.command) == "";
        }
        private bool HighWanted(Player p, HighBotTurn turn, string id)
        {
            var definition = Catalog.Hero(id);
            var field = HighField(p);
            // A copy is wanted when it can raise a fielded hero's stars, or when it is new and its
            // race is still below the plan.
            return field.Any(h => h.id == id && h.stars < 4) ||
                !field.Any(h => h.id == id) && HighBotEvaluation.Counts(field)[definition.race] < turn.plan[definition.race];
        }
        private float HighReserveValue(Player p, HighBotTurn turn, Hero h)
        {
            if (!HighWanted(p, turn, h.id)) return 0;
            // Unwanted bench heroes are worth 0 and can be sold. For example a wanted 2-star
            // rarity 1 copy of a fielded hero is worth 10 + 10 + 2 + 15 = 37.
            return 10 + h.stars * 5 + Catalog.Hero(h.id).rarity * 2 + (p.heroes.Any(x => !x.bench && x.id == h.id) ? 15 : 0);
        }
        private Hero HighDiscard(Player p, HighBotTurn turn, string except = "")
        {
            // The weakest unwanted bench hero, by stars then rarity, is sold first.
            return p.heroes.Where(h => h.bench && h.id != except && HighReserveValue(p, turn, h) == 0)
                .OrderBy(h => h.stars).ThenBy(h => Catalog.Hero(h.id).rarity).FirstOrDefault();
        }
        private HighChoice HighPlacement(Player p, HighBotTurn turn, Hero candidate, int price)
        {
            var field = HighField(p);
            // A hero already fielded is never placed twice.
            if (field.Any(h => h.id == candidate.id)) return null;
            float score = HighEvaluation.Score(field, turn.plan);
            float potential = HighEvaluation.Potential(field);
            int progress = HighBotEvaluation.Progress(field, turn.plan);
            int race = Catalog.Hero(candidate.id).race;
            bool raceMissing = HighBotEvaluation.Counts(field)[race] < turn.plan[race];
            HighChoice best = null;
            foreach (var slot in HighCells(field, candidate))
            {
                var old = field.FirstOrDefault(h => h.slot == slot);
                // An empty cell is usable only under the field limit, and a replaced hero's sale
                // counts toward the price.
                if (old == null && field.Length >= FieldLimit(p)) continue;
                if (p.gold + (old == null ? 0 : SellGold(p, old)) < price) continue;
                var placed = HighBotEvaluation.Copy(candidate);
                placed.slot = slot;
                placed.bench = false;
                var changed = field.Where(h => h != old).Concat(new[] { placed }).ToArray();
                int after = HighBotEvaluation.Progress(changed, turn.plan);
                // A placement must not reduce progress toward the race plan. While a race is
                // missing, a replacement must increase progress.
                if (after < progress) continue;
                if (raceMissing && old != null && after <= progress) continue;
                // A replacement must keep at least 90% of the board's potential, or 98% when
                // health is 8 or less.
                if (old != null && HighEvaluation.Potential(changed) < potential * (p.hp <= 8 ? 0.98f : 0.9f)) continue;
                float gain = HighEvaluation.Score(changed, turn.plan) - score;
                // The gain must beat max(1, 0.5% of the score). For example a score of 400 needs
                // more than 2.
                if (gain > Math.Max(1f, score * 0.005f) && (best == null || gain > best.gain))
                    best = new HighChoice { gain = gain, sellUid = old != null ? old.uid : 0,
                        command = new Command { type = "move", uid = candidate.uid, slot = slot } };
            }
            return best;
        }
        private void HighBench(Player p, HighBotTurn turn)
        {
            HighChoice best = null;
            foreach (var hero in p.heroes.Where(x => x.bench))
            {
                var choice = HighPlacement(p, turn, hero, 0);
                if (choice != null && (best == null || choice.gain > best.gain)) best = choice;
            }
            // Places the best bench hero. Failing that, sells one unwanted bench hero per turn.
            if (best != null) { HighApply(p, best); return; }
            var discard = HighDiscard(p, turn);
            if (discard != null) Act(p.id, new Command { type = "sell", uid = discard.uid });
        }
        private HighChoice HighOffer(Player p, HighBotTurn turn, string id, int index, bool free = false)
        {
            // Items that grant a hero pass free, so price is 0 and the command becomes use.
            int price = free ? 0 : Catalog.HeroCost(id);
            var copies = p.heroes.Where(h => h.id == id).OrderByDescending(h => h.stars).ToArray();
            // A hero already at 4 stars is not bought again.
            if (copies.Any(h => h.stars == 4)) return null;
            if (copies.Length == 0)
            {
                var placement = HighPlacement(p, turn, new Hero { id = id, uid = -1 }, price);
                if (placement != null)
                {
                    placement.command = new Command { type = free ? "use" : "buy", index = index, hero = id, slot = placement.command.slot };
                    // New heroes that fit the field are scored per gold spent.
                    placement.gain /= Math.Max(1, price);
                    return placement;
                }
            }
            if (!HighWanted(p, turn, id)) return null;
            // Owned copies are worth 2^(stars-1) each. 8 means enough for 4 stars, so no more are
            // bought.
            int owned = copies.Sum(h => 1 << h.stars - 1);
            if (owned >= 8) return null;
            // A bought copy merges with an existing one-star copy at once and needs no bench slot.
            bool merges = !free && copies.Any(h => h.stars == 1);
            int slot = FreeBench(p);
            Hero discard = null;
            if (!merges && slot < 0)
            {
                discard = HighDiscard(p, turn, id);
                if (discard == null) return null;
                slot = discard.slot;
            }
            if (p.gold + (discard == null ? 0 : SellGold(p, discard)) < price) return null;
            float gain;
            if (copies.Length > 0)
            {
                var field = HighField(p);
                var deployed = field.FirstOrDefault(h => h.id == id);
                var upgraded = HighBotEvaluation.Copy(copies[0]);
                upgraded.stars++;
                if (deployed != null)
                {
                    upgraded.slot = deployed.slot;
                    upgraded.bench = false;
                    upgraded.item = deployed.item;
                    gain = (HighEvaluation.Score(field.Where(h => h != deployed).Concat(new[] { upgraded }).ToArray(), turn.plan)
                        - HighEvaluation.Score(field, turn.plan)) / Math.Max(1, (1 << copies[0].stars) - owned);
                }
                else gain = 18 + 4 * Catalog.Hero(id).rarity + 4 * copies[0].stars;
            }
            else gain = 12 + 3 * Catalog.Hero(id).rarity;
            if (gain <= 0) return null;
            return new HighChoice { gain = gain / Math.Max(1, price), sellUid = discard != null ? discard.uid : 0,
                command = new Command { type = free ? "use" : "buy", index = index, hero = id, slot = Math.Max(0, slot), bench = true } };
        }
        private void HighPosition(Player p, HighBotTurn turn)
        {
            var field = HighField(p);
            var key = HighKey(field);
            // Positions are searched again only after the field changes.
            if (turn.positionKey == key) return;
            turn.positionKey = key;
            var draft = field.Select(HighBotEvaluation.Copy).ToArray();
            float start = HighEvaluation.Strength(draft), best = start;
            Command move = null;
            // Tries each hero in every candidate cell, swapping with any occupant, and restores
            // the draft after each trial.
            foreach (var hero in draft)
            {
                int from = hero.slot;
                foreach (var slot in HighCells(draft, hero))
                {
                    if (slot == from) continue;
                    var other = draft.FirstOrDefault(x => x.slot == slot);
                    hero.slot = slot;
                    if (other != null) other.slot = from;
                    float strength = HighEvaluation.Strength(draft);
                    if (strength > best + 0.01f) { best = strength; move = new Command { type = "move", uid = hero.uid, slot = slot }; }
                    hero.slot = from;
                    if (other != null) other.slot = slot;
                }
            }
            // At most one move per turn, and only when it adds more than 0.5% strength.
            if (move != null && best > start * 1.005f) Act(p.id, move);
        }
        /// <summary>Sells the weakest gear while more than six pieces are owned.</summary>
        private void HighTrimItems(Player p)
        {
            while (true)
            {
                var worn = p.heroes.Where(h => !string.IsNullOrEmpty(h.item) && !Items.Get(h.item).consumable).ToArray();
                var packed = Enumerable.Range(0, p.inventory.Count).Where(i => !Items.Get(p.inventory[i]).consumable).ToArray();
                // Consumables are ignored. Gear is sold until at most six pieces remain.
                if (worn.Length + packed.Length <= 6) return;
                int rarity = worn.Select(h => Items.Get(h.item).rarity).Concat(packed.Select(i => Items.Get(p.inventory[i]).rarity)).Min();
                // Packed pieces of the lowest rarity are sold before worn ones.
                int index = packed.Where(i => Items.Get(p.inventory[i]).rarity == rarity).DefaultIfEmpty(-1).First();
                if (index < 0)
                {
                    var wearer = worn.Where(h => Items.Get(h.item).rarity == rarity).OrderByDescending(h => h.bench).ThenBy(h => h.uid).First();
                    // Unequip appends to the pack, so the item to sell ends up at the current
                    // count.
                    index = p.inventory.Count;
                    if (Act(p.id, new Command { type = "unequip", uid = wearer.uid }) != "") return;
                }
                if (Act(p.id, new Command { type = "sellitem", index = index }) != "") return;
            }
        }
        private static int HighEquipmentRank(Hero[] field)
        {
            int rank = 0;
            foreach (var h in field)
            {
                if (string.IsNullOrEmpty(h.item)) continue;
                int weight = 1;
                // Each rarity level weighs seven times more, so one piece of higher rarity
                // outweighs up to six of lower. For example rarity 2 is 49 against six rarity-1
                // pieces at 42.
                for (int i = 0; i < Items.Get(h.item).rarity; i++) weight *= 7;
                rank += weight;
            }
            return rank;
        }
        private bool HighEquipItems(Player p, bool rarityOnly)
        {
            // Tries every packed piece of gear on every field hero, and every transfer between
            // heroes, on copies. Higher rank wins first, then strength.
            var draft = HighField(p).Select(HighBotEvaluation.Copy).ToArray();
            int startRank = HighEquipmentRank(draft), bestRank = startRank;
            float start = HighEvaluation.Strength(draft), best = start;
            Command command = null;
            void Consider(Command candidate)
            {
                int rank = HighEquipmentRank(draft);
                float strength = HighEvaluation.Strength(draft);
                if (rank > bestRank || rank == bestRank && strength > best + 0.01f)
                {
                    bestRank = rank;
                    best = strength;
                    command = candidate;
                }
            }
            for (int i = 0; i < p.inventory.Count; i++)
            {
                if (Items.Get(p.inventory[i]).consumable) continue;
                foreach (var hero in draft)
                {
                    var kept = hero.item;
                    hero.item = p.inventory[i];
                    Consider(new Command { type = "equip", uid = hero.uid, index = i });
                    hero.item = kept;
                }
            }
            foreach (var source in p.heroes.Where(x => !string.IsNullOrEmpty(x.item)))
            {
                foreach (var hero in draft)
                {
                    if (source.uid == hero.uid) continue;
                    var giver = draft.FirstOrDefault(x => x.uid == source.uid);
                    var kept = hero.item;
                    hero.item = source.item;
                    if (giver != null) giver.item = "";
                    Consider(new Command { type = "transferitem", uid = hero.uid, other = source.uid });
                    hero.item = kept;
                    if (giver != null) giver.item = source.item;
                }
            }
            // In rarityOnly mode only a rank rise counts. Otherwise a same-rank change must add
            // more than 0.5% strength.
            bool better = bestRank > startRank || !rarityOnly && bestRank == startRank && best > start * 1.005f;
            return command != null && better && Act(p.id, command) == "";
        }
        private bool HighUseGift(Player p, int index, int[] plan = null)
        {
            // Uses a gift only during preparation and only when the index really holds one.
            if (Paused || State.phase != "prep" || index < 0 || index >= p.inventory.Count || p.inventory[index] != "gift") return false;
            int slot = FreeBench(p);
            bool bench = slot >= 0;
            if (slot < 0) slot = FreeField(p);
            if (slot < 0) return false;
            int rarity = Items.Get("gift").heroRarity;
            // Prefers a hero that can still gain stars, then one in the race plan, then the first
            // by ordinal id, which keeps the choice stable.
            var hero = Catalog.Heroes.Where(h => h.rarity == rarity)
                .OrderByDescending(h => p.heroes.Any(x => x.id == h.id && x.stars < 4) &&
                    p.heroes.Where(x => x.id == h.id).Sum(x => 1 << x.stars - 1) < 8)
                .ThenByDescending(h => plan != null && plan[h.race] > 0)
                .ThenBy(h => h.id, StringComparer.Ordinal)
                .First();
            return Act(p.id, new Command { type = "use", index = index, hero = hero.id, slot = slot, bench = bench }) == "";
        }
        private void HighReadyGifts(Player p, int[] plan = null)
        {
            // At most 15 gifts, each followed by merging.
            for (int i = 0; i < 15; i++)
            {
                int index = p.inventory.IndexOf("gift");
                if (index < 0 || !HighUseGift(p, index, plan)) return;
                AutoMerge(p);
            }
        }
        private void HighReadyEquipment(Player p)
        {
            BindHighEvaluation(p);
            HighBotTurn turn;
            highBotTurns.TryGetValue(p.id, out turn);
            int orbs;
            // Uses gifts and trims gear, then collects orbs, and repeats while collecting freed
            // room for more.
            do
            {
                HighReadyGifts(p, turn != null ? turn.plan : null);
                HighTrimItems(p);
                orbs = p.orbs.Count;
                CollectAvailableOrbs(p);
            }
            while (p.orbs.Count < orbs);
            HighTrimItems(p);
            // Equipment changes by rarity only, at most 24 moves.
            for (int i = 0; i < 24 && HighEquipItems(p, true); i++) { }
        }
        private void HighItems(Player p, HighBotTurn turn)
        {
            // Searched again only after heroes or pack change.
            var key = HighKey(p.heroes) + "/" + string.Join(",", p.inventory);
            if (turn.equipmentKey == key) return;
            turn.equipmentKey = key;
            for (int i = 0; i < p.inventory.Count; i++)
            {
                var item = Items.Get(p.inventory[i]);
                if (!item.consumable) continue;
                if (item.id == "gift")
                {
                    if (FreeBench(p) < 0 && FreeField(p) < 0) continue;
                    var gift = Catalog.Heroes.Where(h => h.rarity == item.heroRarity)
                        .Select(h => HighOffer(p, turn, h.id, i, true))
                        .Where(c => c != null && c.sellUid == 0)
                        .OrderByDescending(c => c.gain).FirstOrDefault();
                    // A gift is first spent on a scored pick that needs no sale, else by
                    // HighUseGift. One hero item is used per turn.
                    if (gift != null && Act(p.id, gift.command) == "" || HighUseGift(p, i, turn.plan))
                    {
                        AutoMerge(p);
                        break;
                    }
                    continue;
                }
                if (item.randomHero)
                {
                    int slot = FreeBench(p);
                    // A random hero item goes to a free bench slot.
                    if (slot >= 0 && Act(p.id, new Command { type = "use", index = i, bench = true, slot = slot }) == "") break;
                    continue;
                }
                var choice = Catalog.Heroes.Where(h => h.rarity == item.heroRarity)
                    .Select(h => HighOffer(p, turn, h.id, i, true))
                    .Where(c => c != null)
                    .OrderByDescending(c => c.gain).FirstOrDefault();
                if (choice != null && HighApply(p, choice)) break;
            }
            HighTrimItems(p);
            // After items, trims and equips by rarity, then makes one strength-based equipment
            // change.
            for (int e = 0; e < 24 && HighEquipItems(p, true); e++) { }
            HighEquipItems(p, false);
        }

        private void FreezeEliminatedArmies()
        {
            foreach (var p in State.players.Where(p => p.hp <= 0))
                if (!frozenArmies.ContainsKey(p.id)) frozenArmies[p.id] = CaptureArmy(p);
        }
        private RoundRobinSchedule schedule;
        /// <summary>Snapshot of a player's field heroes as invading copies.</summary>
        private List<ArmyHero> CaptureArmy(Player player)
        {
            // Shadow armies add health and speed and ignore crowd control. March adds health and
            // speed.
            var shadow = Augments.Has(player, "shadowArmy");
            var march = Augments.Sum(player, "march");
            var speed = 1f + Augments.SumExtra(player, "march") + Augments.SumExtra(player, "shadowArmy");
            var shadowHp = Augments.Sum(player, "shadowArmy");
            return player.heroes.Where(h => !h.bench)
                .OrderBy(h => h.slot).Select(h => new ArmyHero
            {
                id = h.id, item = h.item, stars = h.stars,
                hp = HeroMetrics.Health(h) * (1f + Marks.CopyHealth(player, h) + shadowHp) * (1f + march),
                speed = speed, owner = player.id, shadow = shadow
            }).ToList();
        }
        public void RefreshPairings()
        {
            // Pairings exist only in preparation, for the coming wave.
            if (State.phase != "prep") return;
            FreezeEliminatedArmies();
            if (schedule == null) schedule = new RoundRobinSchedule(State.seed);
            // Preview shows the next round without advancing the schedule; PrepareInvasions
            // commits it.
            State.pairings = schedule.Preview(State.players).ToList();
            State.pairingWave = State.wave + 1;
            foreach (var p in State.players) { p.opponentId = ""; p.opponentIsGhost = false; }
            foreach (var pair in State.pairings)
            {
                var a = State.players.Find(p => p.id == pair.a); var b = State.players.Find(p => p.id == pair.b);
                // A pairing with an eliminated player marks the opponent as a ghost.
                a.opponentId = b.id; a.opponentIsGhost = b.hp <= 0;
                b.opponentId = a.id; b.opponentIsGhost = a.hp <= 0;
            }
        }
        private void PrepareInvasions()
        {
            RefreshPairings();
            // Invading armies are rebuilt each wave, with the shared spawn index reset.
            incomingArmies.Clear(); invasionSpawned = 0;
            foreach (var player in State.players.Where(p => p.hp > 0 && p.opponentId != ""))
            {
                var opponent = State.players.Find(p => p.id == player.opponentId);
                // An eliminated opponent sends its frozen army.
                incomingArmies[player.id] = opponent.hp <= 0 ? frozenArmies[opponent.id] : CaptureArmy(opponent);
            }
            // The schedule advances only when pairings exist.
            if (State.pairings.Count > 0) schedule.Commit(State.players);
        }
        private bool InvasionsPending
        {
            get
            {
                // One spawn index serves every player, so a player with a larger incoming army
                // keeps spawning after the others finish.
                return State.players.Any(p =>
                {
                    List<ArmyHero> s;
                    return p.hp > 0 && incomingArmies.TryGetValue(p.id, out s) && invasionSpawned < s.Count;
                });
            }
        }
        private void SpawnInvasion()
        {
            foreach (var player in State.players.Where(p => p.hp > 0))
            {
                List<ArmyHero> s;
                if (!incomingArmies.TryGetValue(player.id, out s) || invasionSpawned >= s.Count) continue;
                var copy = s[invasionSpawned];
                AddCopy(player, copy);
            }
            // The shared index advances once per spawn for every player.
            invasionSpawned++;
            State.spawnClock = Balance.Data.enemies.waves.SpawnInterval(State.wave, true);
        }
        private void AddCopy(Player player, ArmyHero h)
        {
            // Copy health scales with the wave. Non-shadow copies are slowed by the defender's
            // fortress augments, and the factor never drops below 0.
            float hp = h.hp * Balance.Data.enemies.waves.HeroHealthMultiplier(State.wave);
            float speed = InvadingHeroSpeed * h.speed * (h.shadow ? 1f : Math.Max(0f, 1f - Augments.SumExtra(player, "fortress")));
            // In a tutorial, copies of bot heroes sent to the human are scaled by the script's
            // multipliers.
            if (tutorial != null && !player.bot && State.players.Any(source => source.id == h.owner && source.bot))
            {
                hp *= tutorial.botCopyHealthMultiplier;
                speed *= tutorial.botCopySpeedMultiplier;
            }
            player.enemies.Add(new Enemy { uid = State.nextId++, heroId = h.id,
                heroStars = h.stars, heroItem = h.item, sourcePlayerId = h.owner, shadow = h.shadow,
                hp = hp, maxHp = hp, speed = speed,
                position = Map.At(0) });
        }

        private void Bot(Player p, bool force = false)
        {
            if (Paused || State.phase != "prep") return;
            // A scripted tutorial bot acts on every step and skips the normal logic.
            if (ScriptedBot(p)) return;
            if (!force && State.tick % 5 != 0) return;
            int before = appliedCommands;
            if (p.botDifficulty >= BotDifficulty.High) BotHigh(p, force);
            else if (p.botDifficulty == BotDifficulty.Medium) BotMedium(p, force);
            else BotLow(p);
            // A bot that changed nothing in this turn readies, so idle bots do not hold the timer.
            if (!force && !p.ready && appliedCommands == before && State.phase == "prep")
                Act(p.id, new Command { type = "ready" });
        }
        private void BotLow(Player p)
        {
            foreach (var h in p.heroes.ToArray())
            {
                // Merges at most one pair per turn.
                var twin = p.heroes.Find(x => x != h && x.id == h.id && x.stars == h.stars && x.stars < 4);
                if (twin != null) { Act(p.id, new Command { type = "merge", uid = h.uid, other = twin.uid }); break; }
            }
            // Fields bench heroes while cells are free.
            foreach (var h in p.heroes.Where(x => x.bench).ToArray())
            {
                int slot = FreeField(p);
                if (slot >= 0) Act(p.id, new Command { type = "move", uid = h.uid, slot = slot });
            }
            if (p.tavern < 5 && p.heroes.Count(x => !x.bench) >= 4 && p.gold >= TavernCost(p) + Catalog.MinHeroCost)
                Act(p.id, new Command { type = "tavern" });
            int field = FreeField(p), bench = FreeBench(p);
            if (p.gold >= Catalog.MinHeroCost && (field >= 0 || bench >= 0))
            {
                // Buys the affordable offer with the highest rarity, favouring copies of owned
                // heroes, else rerolls if gold allows.
                int offer = Enumerable.Range(0, 3)
                    .Where(j => !string.IsNullOrEmpty(p.offers[j]) && p.gold >= Catalog.HeroCost(p.offers[j]))
                    .OrderByDescending(j => Catalog.Hero(p.offers[j]).rarity * 2 + (p.heroes.Any(x => x.id == p.offers[j]) ? 3 : 0))
                    .DefaultIfEmpty(-1).First();
                if (offer >= 0) Act(p.id, new Command { type = "buy", index = offer, slot = field >= 0 ? field : bench, bench = field < 0 });
                else if (p.gold >= Catalog.MinHeroCost + BotRerollGold(p)) Act(p.id, new Command { type = "reroll" });
            }
            // Collects orbs; Act refuses once the pack is full.
            foreach (var orb in p.orbs.ToArray()) Act(p.id, new Command { type = "collect", uid = orb.uid });
            for (int i = 0; i < p.inventory.Count; i++)
            {
                var item = Items.Get(p.inventory[i]);
                if (!item.consumable)
                {
                    // Gear goes to the first hero without an item, bench or field. A hero item
                    // goes to a free bench slot as the first hero of its rarity. One item per
                    // turn.
                    var carrier = p.heroes.Find(x => x.item == "");
                    if (carrier == null) continue;
                    Act(p.id, new Command { type = "equip", uid = carrier.uid, index = i });
                    break;
                }
                int slot = FreeBench(p);
                if (slot >= 0)
                {
                    Act(p.id, new Command { type = "use", index = i, bench = true, slot = slot,
                        hero = Catalog.Heroes.First(x => x.rarity == item.heroRarity).id });
                    break;
                }
            }
            // Readies in the last eight seconds.
            if (State.remaining < 8) p.ready = true;
        }

        private void BotMedium(Player p, bool force = false)
        {
            if (!force && State.tick % 5 != 0) return;
            MediumBotTurn turn;
            if (!mediumBotTurns.TryGetValue(p.id, out turn)) mediumBotTurns[p.id] = turn = new MediumBotTurn();
            if (turn.wave != State.wave) { turn.wave = State.wave; turn.rerolls = 0; turn.upgraded = false; }
            MediumBench(p);
            bool bought = false;
            // Tries offers by rarity, then copies that raise fielded heroes, and buys at most one.
            foreach (var i in Enumerable.Range(0, p.offers.Length).Where(i => !string.IsNullOrEmpty(p.offers[i]))
                .OrderByDescending(i => Catalog.Hero(p.offers[i]).rarity).ThenByDescending(i => MediumNeedsCopy(p, p.offers[i])))
            {
                if (MediumBuy(p, i)) { bought = true; break; }
            }
            // The tavern is upgraded only with a full field, once per preparation.
            if (!bought && !turn.upgraded && p.tavern < 5 &&
                p.heroes.Count(h => !h.bench) >= FieldLimit(p) && p.gold >= TavernCost(p) + Catalog.MinHeroCost)
            {
                if (Act(p.id, new Command { type = "tavern" }) == "")
                    turn.upgraded = true;
            }
            else if (!bought && !p.tavernFrozen && turn.rerolls < MediumRerollsPerPreparation && p.gold >= BotRerollGold(p) + Catalog.MinHeroCost)
                if (Act(p.id, new Command { type = "reroll" }) == "")
                    turn.rerolls++;
            MediumItems(p);
            if (State.remaining < 8) Act(p.id, new Command { type = "ready" });
        }
        private bool MediumNeedsCopy(Player p, string id)
        {
            // A copy is needed when a fielded copy is below 4 stars and all owned copies are worth
            // less than 8.
            return p.heroes.Any(h => !h.bench && h.id == id && h.stars < 4) &&
                p.heroes.Where(h => h.id == id).Sum(h => 1 << h.stars - 1) < 8;
        }
        private Hero MediumReplacement(Player p, int rarity, int purchaseCost = 0)
        {
            // Only fielded heroes of lower rarity whose sale, added to current gold, covers the
            // price. One of the lowest such rarity is picked at random.
            var heroes = p.heroes.Where(h => !h.bench && Catalog.Hero(h.id).rarity < rarity && p.gold + SellGold(p, h) >= purchaseCost).ToArray();
            if (heroes.Length == 0) return null;
            int lowest = heroes.Min(h => Catalog.Hero(h.id).rarity);
            heroes = heroes.Where(h => Catalog.Hero(h.id).rarity == lowest).ToArray();
            return heroes[Randomness.Range(ref p.rng, heroes.Length)];
        }
        private void MediumBench(Player p)
        {
            // Moves the best bench hero to the field, replacing a weaker one if full, or else
            // sells it. Copies kept for merging stay. One action per turn.
            foreach (var h in p.heroes.Where(h => h.bench).OrderByDescending(h => Catalog.Hero(h.id).rarity).ToArray())
            {
                if (MediumNeedsCopy(p, h.id)) continue;
                int slot = FreeField(p);
                if (slot < 0)
                {
                    var target = MediumReplacement(p, Catalog.Hero(h.id).rarity);
                    if (target != null) { slot = target.slot; if (Act(p.id, new Command { type = "sell", uid = target.uid }) != "") return; }
                }
                Act(p.id, slot < 0 ? new Command { type = "sell", uid = h.uid } : new Command { type = "move", uid = h.uid, slot = slot });
                return;
            }
        }
        private bool MediumBuy(Player p, int index)
        {
            string id = p.offers[index];
            int cost = Catalog.HeroCost(id);
            bool needsCopy = MediumNeedsCopy(p, id);
            if (p.heroes.Any(h => h.id == id && h.stars == 4)) return false;
            // A needed copy bought while a one-star copy exists merges at once, so no slot is
            // given.
            if (needsCopy && p.gold >= cost && p.heroes.Any(h => h.id == id && h.stars == 1)) return Act(p.id, new Command { type = "buy", index = index }) == "";
            int slot = needsCopy ? FreeBench(p) : FreeField(p);
            if (slot >= 0 && p.gold >= cost) return Act(p.id, new Command { type = "buy", index = index, slot = slot, bench = needsCopy }) == "";
            // A needed copy that found no bench slot is not bought.
            if (needsCopy) return false;
            var target = MediumReplacement(p, Catalog.Hero(id).rarity, cost);
            if (target == null) return false;
            slot = target.slot;
            // The sale frees the cell that the buy then takes.
            if (Act(p.id, new Command { type = "sell", uid = target.uid }) != "") return false;
            return Act(p.id, new Command { type = "buy", index = index, slot = slot }) == "";
        }
        private void MediumItems(Player p)
        {
            for (int i = 0; i < p.inventory.Count; i++)
            {
                var item = Items.Get(p.inventory[i]);
                if (!item.consumable)
                {
                    // Gear goes to the first field hero without an item. A hero item becomes a
                    // hero needing copies if any, bench first. One item per turn.
                    var h = p.heroes.FirstOrDefault(x => !x.bench && x.item == "");
                    if (h != null) { Act(p.id, new Command { type = "equip", uid = h.uid, index = i }); return; }
                    continue;
                }
                string choice = Catalog.Heroes.Where(h => h.rarity == item.heroRarity).ToArray()
                    .OrderByDescending(h => MediumNeedsCopy(p, h.id)).First().id;
                int slot = FreeBench(p), bench = slot >= 0 ? 1 : 0;
                if (slot < 0) slot = FreeField(p);
                if (slot >= 0) { Act(p.id, new Command { type = "use", index = i, hero = choice, slot = slot, bench = bench == 1 }); return; }
            }
        }

        private bool CanMerge(Player p, Hero a, Hero b)
        {
            return a != b && a.id == b.id && a.stars == b.stars && a.stars < 4;
        }
        private void MergeHeroes(Player p, Hero target, Hero source)
        {
            // An order taking the absorbed copy's item turns into a pack order, and that item
            // stops being worn.
            var carried = p.itemOrders.Count > 0 ? p.OrderFrom(source.uid) : null;
            if (carried != null) { carried.source = 0; source.item = ""; }
            if (source.item != "")
            {
                // The absorbed item passes to the survivor if it has none, else goes to the pack.
                if (target.item == "") target.item = source.item;
                else p.inventory.Add(source.item);
            }
            target.stars++;
            // The merged hero restarts its skill state at its new stars.
            ResetHeroSkills(target);
            p.heroes.Remove(source);
            if (p.itemOrders.Count > 0) CarryMergedOrder(p, target, source.uid);
        }
        /// <summary>Moves the absorbed copy's order to the survivor, or drops it when it cannot apply.</summary>
        private void CarryMergedOrder(Player p, Hero survivor, int absorbed)
        {
            var own = p.OrderFor(absorbed);
            if (own == null) return;
            // Unequip orders, transfers from the survivor itself, or a survivor with its own order
            // cause the absorbed order to be dropped.
            if (own.unequip || own.source == survivor.uid || p.OrderFor(survivor.uid) != null)
            { DropItemOrders(p, o => o == own); return; }
            own.uid = survivor.uid;
            // Marked carried, so ApplyItemOrders drops it if the survivor wears an item when
            // preparation begins.
            own.carried = true;
        }
        private void AutoMerge(Player p)
        {
            Hero[] heroes;
            bool mergedAny;
            do
            {
                // During combat only bench copies merge. Field copies come before bench ones and
                // lower uids first, so the fielded copy survives.
                heroes = p.heroes.Where(h => h.stars < 4 && (State.phase == "prep" || h.bench))
                    .OrderBy(h => h.bench).ThenBy(h => h.uid).ToArray();
                mergedAny = false;
                foreach (var target in heroes)
                {
                    var source = heroes.FirstOrDefault(h => CanMerge(p, target, h));
                    if (source == null) continue;
                    MergeHeroes(p, target, source);
                    mergedAny = true;
                    // Restarts the scan after each merge, since the new stars may allow another.
                    break;
                }
            }
            while (mergedAny);
        }
        private bool ReceiveHero(Player p, string id, bool bench, int slot)
        {
            // A new copy upgrades an existing one-star copy, fielded first, instead of taking a
            // slot.
            var copy = p.heroes.Where(h => h.id == id && h.stars == 1 && (State.phase == "prep" || h.bench))
                .OrderBy(h => h.bench).ThenBy(h => h.uid).FirstOrDefault();
            if (copy != null) { copy.stars++; ResetHeroSkills(copy); AutoMerge(p); return true; }
            if (State.phase != "prep")
            {
                // During combat a new hero always goes to the first free bench slot, whatever was
                // asked.
                bench = true; slot = FreeBench(p);
            }
            if (!Vacant(p, bench, slot)) return false;
            p.heroes.Add(new Hero { uid = State.nextId++, id = id, bench = bench, slot = slot });
            AutoMerge(p);
            return true;
        }
        private string MoveHero(Player p, Hero hero, bool bench, int slot)
        {
            // The target cell must exist on the bench or map.
            if (hero == null || slot < 0 || slot >= (bench ? 5 : Map.slots.Length)) return "Место недоступно";
            if (State.phase != "prep" && !(hero.bench && bench)) return "Перемещение на поле — между волнами";
            var target = p.heroes.Find(h => h != hero && h.bench == bench && h.slot == slot);
            // Moving onto an empty field cell respects the field limit, while swapping with a
            // fielded hero does not raise the count.
            if (!bench && hero.bench && target == null && p.heroes.Count(h => !h.bench) >= FieldLimit(p))
                return "На поле не больше " + FieldLimit(p) + " героев";
            bool changed = hero.bench != bench;
            // An occupant swaps into the mover's old place. Heroes crossing between bench and
            // field reset their skills.
            if (target != null) { target.bench = hero.bench; target.slot = hero.slot; if (changed) ResetHeroSkills(target); }
            hero.bench = bench; hero.slot = slot;
            if (changed) ResetHeroSkills(hero);
            return "";
        }

        private string OrderItem(Player p, Hero h, Command c)
        {
            switch (c.type)
            {
                case "equip":
                    if (h == null || c.index < 0 || c.index >= p.inventory.Count) return "Предмет не найден";
                    var put = p.inventory[c.index];
                    if (c.hero != "" && c.hero != put) return "Предмет уже изменился";
                    if (Items.Get(put).consumable) return "Сферу нужно использовать";
                    p.inventory.RemoveAt(c.index);
                    // A new equip order replaces the hero's earlier orders and returns their pack
                    // items.
                    DropItemOrders(p, o => o.uid == h.uid);
                    p.itemOrders.Add(new ItemOrder { uid = h.uid, item = put });
                    return "";
                case "transferitem":
                    var source = p.heroes.Find(a => a.uid == c.other);
                    if (h == null || source == null || source.item == "") return "Предмет не найден";
                    if (c.hero != "" && source.item != c.hero) return "Предмет уже изменился";
                    // Transferring to itself cancels the hero's queued orders.
                    if (h.uid == source.uid) { DropItemOrders(p, o => o.uid == h.uid || o.source == h.uid); return ""; }
                    // Clears conflicting orders for the receiver, the source and any unequip of
                    // the source.
                    DropItemOrders(p, o => o.uid == h.uid || o.source == source.uid || (o.unequip && o.uid == source.uid));
                    p.itemOrders.Add(new ItemOrder { uid = h.uid, source = source.uid, item = source.item });
                    return "";
                default:
                    if (h == null || h.item == "") return "Нет предмета";
                    DropItemOrders(p, o => o.uid == h.uid || o.source == h.uid);
                    // An unequip order keeps the item worn until preparation.
                    p.itemOrders.Add(new ItemOrder { uid = h.uid, item = h.item, unequip = true });
                    return "";
            }
        }
        /// <summary>Drops matching orders, returning items taken from the pack.</summary>
        private void DropItemOrders(Player p, Func<ItemOrder, bool> match)
        {
            for (int i = 0; i < p.itemOrders.Count; i++)
            {
                var order = p.itemOrders[i];
                if (!match(order)) continue;
                // Only orders that took an item from the pack return it; transfer and unequip
                // orders did not.
                if (!order.unequip && order.source == 0) p.inventory.Add(order.item);
                // Steps the index back after a removal so the next order is not skipped.
                p.itemOrders.RemoveAt(i--);
            }
        }
        /// <summary>Drops the orders that involve a hero.</summary>
        private void CancelItemOrders(Player p, Hero hero)
        {
            if (p.itemOrders.Count > 0) DropItemOrders(p, o => o.uid == hero.uid || o.source == hero.uid);
        }
        /// <summary>Resolves the item orders placed during combat; an order that can no
        /// longer apply returns its item to the pack.</summary>
        private void ApplyItemOrders(Player p)
        {
            if (p.itemOrders.Count == 0) return;
            var orders = p.itemOrders.ToArray();
            // Orders are resolved all at once in their queued order.
            p.itemOrders.Clear();
            var heroes = new List<Hero>();
            var items = new List<string>();
            var moved = new HashSet<int>();
            var handled = new HashSet<int>();
            foreach (var o in orders)
            {
                var hero = p.heroes.Find(x => x.uid == o.uid);
                var source = o.source != 0 ? p.heroes.Find(x => x.uid == o.source) : null;
                // An order applies when its hero still exists, it is the first order for that hero
                // and it still makes sense. A transfer needs its source to still hold the item and
                // not have given it already. A carried order also needs its hero to wear nothing.
                bool survives = hero != null && handled.Add(hero.uid) && !string.IsNullOrEmpty(o.item)
                    && !(o.carried && hero.item != "")
                    && ((!o.unequip && (o.source == 0 || (source != null && source != hero && source.item == o.item
                            && !moved.Contains(source.uid)))) ||
                        (o.unequip && hero.item == o.item));
                // A failed pack order returns its item to the pack.
                if (!survives) { if (!o.unequip && o.source == 0) p.inventory.Add(o.item); continue; }
                if (source != null) moved.Add(source.uid);
                heroes.Add(hero); items.Add(o.unequip ? "" : o.item);
            }
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i].item != "" && !moved.Contains(heroes[i].uid)) p.inventory.Add(heroes[i].item);
            foreach (var h in p.heroes) if (moved.Contains(h.uid)) h.item = "";
            for (int i = 0; i < heroes.Count; i++) heroes[i].item = items[i];
        }

        private string SharedItem(Player p, int wave)
        {
            int count;
            sharedItemCounts.TryGetValue(p.id, out count);
            sharedItemCounts[p.id] = count + 1;
            // Seeds from the match seed, this player's orb count and the wave, then advances three
            // times before drawing.
            uint rng = State.seed * 2654435761u ^ (uint)((count + 1) * 40503) ^ (uint)(wave * -2048144777);
            for (int i = 0; i < 3; i++) Randomness.Next(ref rng);
            return Items.Roll(ref rng, wave, 0);
        }
        private void CollectOrb(Player p, Orb orb)
        {
            // A scripted tutorial item comes first, then the shared stream if enabled, else the
            // player's generator with the orb's minimum rarity.
            var item = ScriptedItem(p) ?? (StudySharedItems ? SharedItem(p, orb.wave) : Items.Roll(ref p.rng, orb.wave, orb.minRarity));
            p.inventory.Add(item);
            p.orbs.Remove(orb);
            p.effects.Add(new Effect { uid = State.nextId++, kind = "collect", target = orb.uid, item = item, from = orb.position, to = orb.position });
        }
        private void CollectAvailableOrbs(Player p)
        {
            foreach (var orb in p.orbs.ToArray())
            {
                // Stops at 15 items, leaving the rest of the orbs on the board.
                if (p.ItemCount >= 15) break;
                CollectOrb(p, orb);
            }
        }
        private void Emit(Player p, string kind, int source, int target, Vec from, Vec to, float damage = 0)
        {
            // Every effect gets a fresh uid from the shared counter.
            p.effects.Add(new Effect { uid = State.nextId++, kind = kind, source = source, target = target, from = from, to = to, damage = damage });
        }

        #region Shared rounds
        public float InvadingHeroSpeed
        {
            get
            {
                // Base speed plus a per-wave increase up to its cap, divided by 40.
                return (Balance.Data.enemies.waves.baseSpeed + Math.Min(Balance.Data.enemies.waves.maxSpeedIncrease, State.wave * Balance.Data.enemies.waves.speedPerWave)) / 40;
            }
        }
        #endregion

        #region Local training tools

        /// <summary>
        /// Set once at construction. Pausing, preparation length and the first-wave wait depend on
        /// it.
        /// </summary>
        private readonly bool training;
        /// <summary>
        /// Shared index of the next invading copy, reset each wave by PrepareInvasions.
        /// </summary>
        private int invasionSpawned;
        #endregion
    }
}
