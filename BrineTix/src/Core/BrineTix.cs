/*
 * Gathers shared match rules: timing offsets for a staggered sequence, repeatable bot names,
 * catalog lookups that read balance data on each access, and chest loot tables.
 * ChestLootDefaults.Build creates the baseline loot document; ChestLoot.Configure merges a saved
 * document over a fresh baseline, validates it and only then installs it as Current, which Table
 * and Roll read. Loot chances are integers out of Certain (10000 meaning 100%), so 2500 is 25%.
 * Random choices come from a seed or a caller-supplied draw function, so the same seed and the
 * same sequence of draws give the same names and loot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix.Core
{
    /// <summary>
    /// Spreads a group of timed items after a start time: the first waits Lead seconds and each
    /// next one comes Step later, but the gap shrinks so the whole spread never exceeds MaxRoll.
    /// </summary>
    public static class ThunderRoll
    {
        public const float Lead = 0.08f, Step = 0.045f, MaxRoll = 0.7f;
        /// <summary>
        /// With one item or none there is no gap. For 5 items, 0.7 / 4 = 0.175 exceeds Step, so the
        /// gap stays 0.045; for 21 items, 0.7 / 20 = 0.035 wins, and the last offset is 0.08 + 20 ×
        /// 0.035 = 0.78.
        /// </summary>
        public static float StepFor(int count) => count <= 1 ? 0 : Math.Min(Step, MaxRoll / (count - 1));
        public static float Offset(int index, int count) => Lead + index * StepFor(count);
        public static float At(float castTime, int index, int count) => castTime + Lead + index * StepFor(count);
    }

    /// <summary>
    /// Produces bot display names that repeat for the same match seed and avoid names already used
    /// in the match.
    /// </summary>
    public static class BotNames
    {
        public const int MaxLength = 9;
        public const int MinLength = 5;
        public const int DigitsMaxLength = 5;
        public static readonly string[] List =
        {
            "DarkLynx","Ksenon","NightOwl","IronMoth","BlueJay","LuckyCat","ColdBrew","SnowLeo","NovaStar","StarDust",
            "SkyDiver","WildCard","HighTide","LowKey","NoScope","OneShot","Lagless","TeaRex","Waffles","Noodle",
            "Mochi","Pretzel","Biscuit","Pancake","Kiwi","Mango","Papaya","Pumpkin","Pebble","Marble",
            "Velvet","Cinder","Ashen","Gloom","Dusk","Halcyon","Ripple","Vapor","Static","Flux",
            "Prism","Orbit","Comet","Quasar","Pulsar","Nebula","Zenith","Apex","Vertex","Axiom",
            "Cipher","Enigma","Riddle","Gambit","Rook","Domino","Maverick","Rogue","Ranger","Drifter",
            "Pilgrim","Hermit","Seer","Mystic","Warlock","Shaman","Druid","Paladin","Templar","Valkyrie",
            "Viking","Samurai","Ronin","Spartan","Kestrel","Wisp","Echo","Zephyr","Kairo","Vortex",
            "Pixel","Glitch","Nimbus","Tempest","Ember","Raven","Corvid","Sable","Onyx","Quartz",
            "Cobalt","Neon","the_owl","nullptr","tea_time","frostbyte","mint_tea","sk8er","Vovan","Sanyok",
            "Tyoma","Dimon","Serega","Zhenya","Nastya","Vitalik","Grisha","Kostya","Yarik","Pashok",
            "Bulka","Pelmen","Kotik","Lisichka","Yozhik","Barsik","Murka","Sushka","Pryanik","Kefir",
            "Kitsune","Tanuki","Hoshi","Yuki","Kumo","Kaze","Hikari","Sora","Tsuki",
            "Neko","Onigiri","Daifuku","MeoMeo","DaBai","Mantou","Baozi","XiaoYu","Yunduo",
            "Sn1per","G0blin","Lumen","Quill","Fennec","Ocelot","Marten","Puffin","Gecko","Axolotl",
            "Narwhal","Walrus","Capybara","Wombat","Koala","Otter","Badger","Jackal","Coyote","Bison",
            "Moose","Yeti","Kraken","Golem","Wyvern","Griffin","Basilisk","Hydra","Chimera","Pixie",
            "Imp","Specter","Phantom","Wraith","Revenant","Lantern","Anchor","Harbor","Meadow","Thicket",
            "Willow","Birch","Maple","Juniper","Cedar","Aspen","Hazel","Clover","Thistle","Fern",
            "Moss","Saffron","Nutmeg","Paprika","Wasabi","Sesame","Tofu","Miso","Matcha","Teacup",
            "Starling","Sparrow","Magpie","Lynx","Wren","Finch","Robin","Hawk","Orca","Puma",
            "Panda","Bunny","Nugget","Sprout","Olive","Peach","Cherry","Ginger","Cocoa","Toffee",
            "Mocha","Boba","Kimchi","Sushi","Udon","Gyoza","Blaze","Spark","Volt","Jinx",
            "Glyph","Umbra","Lumi","Kenji","Aiko","Hana","Taro","Minh","Linh","Tuan",
            "Petya","Misha","Sasha","Dasha","Katya","ggwp","Noobik","Clutch","Combo","zzzz",
            "Meow","Woof"
        };
        /// <summary>
        /// Two-digit suffixes from 10 to 99, leaving out every number containing the digit 4 and
        /// the five listed values.
        /// </summary>
        private static readonly int[] Digits = Enumerable.Range(10, 90).Where(n => !n.ToString().Contains("4") && n != 13 && n != 18 && n != 66 && n != 69 && n != 88).ToArray();

        /// <summary>
        /// Walks a seed-shuffled order of List starting at position botIndex and returns the first
        /// variant not already taken, so different bot indexes in one match start at different
        /// points of the same order.
        /// </summary>
        public static string Pick(uint matchSeed, int botIndex, IEnumerable<string> taken)
        {
            // Taken names are compared ignoring case, null or empty entries are dropped, and a
            // null sequence counts as empty.
            var used = new HashSet<string>((taken ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
            var order = Enumerable.Range(0, List.Length).ToArray();
            // Fisher–Yates shuffle driven by a seed derived only from matchSeed; Randomness.Range
            // advances shuffle by reference on each draw.
            uint shuffle = matchSeed ^ 0x6E1C4A3Du;
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = Randomness.Range(ref shuffle, i + 1);
                int value = order[i]; order[i] = order[j]; order[j] = value;
            }
            int slot = Math.Max(0, botIndex);
            // Wraps around the shuffled order once; variants depend only on the seed and the list
            // index, so an index yields the same variant every time within a match.
            for (int step = 0; step < order.Length; step++)
            {
                string name = Variant(matchSeed, order[(slot + step) % order.Length]);
                if (!used.Contains(name)) return name;
            }
            // Reached only when every variant is taken; botIndex 2 gives Bot03, and a negative
            // index counts as 0.
            return "Bot" + (slot + 1).ToString("00");
        }

        /// <summary>
        /// Picks either the bare list name or that name plus a two-digit suffix, using a seed that
        /// mixes matchSeed with the list index.
        /// </summary>
        static string Variant(uint matchSeed, int index)
        {
            string name = List[index];
            uint seed = matchSeed ^ unchecked((uint)((index + 1) * -1640531535)) ^ 0x5EEDB075u;
            // The coin flip is drawn first on every call. Names shorter than MinLength always get
            // a suffix even if MayGetDigits refuses, so Kiwi becomes something like Kiwi27, while
            // a flip of 0 adds one only to names MayGetDigits accepts.
            return (Randomness.Range(ref seed, 2) == 0 && MayGetDigits(name)) || name.Length < MinLength ? name + Digits[Randomness.Range(ref seed, Digits.Length)] : name;
        }
        /// <summary>
        /// Allows a suffix only on non-empty names of at most five characters that do not already
        /// end in a digit or in Xx; Mochi qualifies, Sn1per (six characters) does not.
        /// </summary>
        public static bool MayGetDigits(string name) => !string.IsNullOrEmpty(name) && name.Length <= DigitsMaxLength && !char.IsDigit(name[name.Length - 1]) && !name.EndsWith("Xx");
        /// <summary>
        /// True for null, empty or whitespace names and for names starting with a fixed two-letter
        /// prefix, compared ordinally.
        /// </summary>
        public static bool IsLegacy(string name) => string.IsNullOrWhiteSpace(name) || name.StartsWith("ИИ", StringComparison.Ordinal);
        /// <summary>
        /// Renames each bot whose name matches a human player's name, ignoring case, and reports
        /// whether any bot changed.
        /// </summary>
        public static bool AvoidHumanNames(Match state)
        {
            bool changed = false;
            int slot = 0;
            // Iterates over a snapshot of the bots because names change during the loop; slot
            // counts every bot, renamed or not, so each keeps its own starting point in Pick.
            foreach (var bot in state.players.Where(p => p.bot).ToList())
            {
                if (state.players.Any(p => !p.bot && string.Equals(p.name, bot.name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Taken names are every other player's current name, including bots renamed
                    // earlier in this loop, so earlier renames are avoided too.
                    bot.name = Pick(state.seed, slot, state.players.Where(p => !ReferenceEquals(p, bot)).Select(p => p.name));
                    changed = true;
                }
                slot++;
            }
            return changed;
        }
    }

    public static class Catalog
    {
        public const int MaxField = 6, MaxBench = 5, MaxInventory = 3, MapFieldCells = 7, MaxTavern = 5;
        /// <summary>
        /// These properties read Balance.Data on every access, so they follow whatever balance data
        /// is loaded at that moment.
        /// </summary>
        public static int StartGold => Balance.Data.economy.startGold;
        public static int HeroCost(string id) => Balance.Data.economy.HeroCost(Hero(id).rarity);
        /// <summary>
        /// Cheapest hero cost over rarities 0 to 3.
        /// </summary>
        public static int MinHeroCost => Enumerable.Range(0, 4).Min(r => Balance.Data.economy.HeroCost(r));
        public static int RerollCost => Balance.Data.economy.rerollCost;
        public static readonly string[] Rarities = { "Обычный", "Редкий", "Эпический", "Легендарный" };
        public static string[] Races => Balance.Data.races.Select(r => r.name).ToArray();
        public static HeroDef[] Heroes => Balance.Heroes;
        /// <summary>
        /// Six rows of four percentages, as many columns as Rarities has entries; every row sums to
        /// 100.
        /// </summary>
        public static readonly int[][] Odds =
        {
            new[]{90,9,1,0},new[]{70,25,5,0},new[]{50,35,13,2},new[]{30,40,24,6},new[]{10,50,30,10},new[]{10,40,35,15}
        };
        /// <summary>
        /// Linear scan by exact id that returns null for an unknown id, so HeroCost needs a known
        /// id before it reads rarity.
        /// </summary>
        public static HeroDef Hero(string id)
        {
            foreach (var hero in Heroes)
                if (hero.id == id) return hero;
            return null;
        }
        public static MapDef[] Maps => MapCatalog.Maps;
        public static MapDef Map(string id) => Maps.FirstOrDefault(m => m.id == id);
    }

    /// <summary>
    /// Root of the loot configuration; ChestLoot.Validate expects one table per arena and quality
    /// pair.
    /// </summary>
    [Serializable]
    public sealed class ChestLootDocument
    {
        public int version = 1;
        public List<ChestLootTable> tables = new List<ChestLootTable>();
    }

    [Serializable]
    public sealed class ChestLootTable
    {
        /// <summary>
        /// Computed from quality, not stored: quality rare gives chest_rare.
        /// </summary>
        public string ChestId => ChestLoot.ChestId(quality);
        public int arena = 1;
        public string quality = "common";
        public List<LootSlot> slots = new List<LootSlot>();
    }

    [Serializable]
    public sealed class LootSlot
    {
        public string id = "";
        /// <summary>
        /// Each tests every entry on its own; Pick draws picks distinct entries weighted by chance.
        /// </summary>
        public string mode = ChestLoot.Each;
        public int picks = 1;
        public List<LootEntry> entries = new List<LootEntry>();
    }

    [Serializable]
    public sealed class LootEntry
    {
        public string reward = "";
        /// <summary>
        /// chance is out of ChestLoot.Certain, so the default is a guaranteed drop of exactly one.
        /// </summary>
        public int min = 1, max = 1, chance = ChestLoot.Certain;
    }

    [Serializable]
    public sealed class LootReward
    {
        public string reward = "";
        public long quantity;
    }

    public static class ChestLoot
    {
        public const string Each = "each", Pick = "pick", Coins = "coins";
        public const int Certain = 10000, Arenas = 4;
        public static readonly string[] Qualities = { "common", "improved", "rare", "epic", "legendary" };
        public static readonly string[] QualityNames = { "Обычный", "Улучшенный", "Редкий", "Эпический", "Легендарный" };
        public static readonly string[] DailyQualities = { "common", "improved", "rare", "epic" };
        /// <summary>
        /// Stays defaults until Configure accepts a document, then holds the version string passed
        /// to it.
        /// </summary>
        public static string Version { get; private set; } = "defaults";
        static ChestLootDocument current;
        /// <summary>
        /// Lazily builds the default document on first access if Configure has not run.
        /// </summary>
        public static ChestLootDocument Current => current ?? (current = ChestLootDefaults.Build());

        /// <summary>
        /// Merges document over a fresh default document, so tables, slots or rewards unknown to
        /// the defaults are ignored and missing ones keep default values.
        /// </summary>
        public static void Configure(ChestLootDocument document, string version = "custom")
        {
            var merged = Merge(ChestLootDefaults.Build(), document);
            var errors = Validate(merged);
            // On any validation error this throws before assigning, leaving Current and Version as
            // they were.
            if (errors.Count > 0) throw new InvalidOperationException("Таблицы сундуков: " + string.Join("; ", errors));
            current = merged; Version = version;
        }
        public static string ChestId(string quality) => "chest_" + quality;
        /// <summary>
        /// chest_rare gives rare; null, another prefix or an unknown quality gives null. 6 is the
        /// length of the chest_ prefix.
        /// </summary>
        public static string QualityOf(string chestId) => chestId != null && chestId.StartsWith("chest_", StringComparison.Ordinal) && Qualities.Contains(chestId.Substring(6)) ? chestId.Substring(6) : null;
        public static int QualityIndex(string quality) => Array.IndexOf(Qualities, quality);
        /// <summary>
        /// Unknown qualities are returned unchanged instead of a display name.
        /// </summary>
        public static string QualityName(string quality) { int i = QualityIndex(quality); return i < 0 ? quality : QualityNames[i]; }
        /// <summary>
        /// The tier is treated as zero-based, so tier 0 maps to arena 1, and high tiers are clamped
        /// to the last arena.
        /// </summary>
        public static int ArenaForRating(int rating) => ClampArena(RankedRules.Tier(RankedRules.Current, rating) + 1);
        public static int ClampArena(int arena) => Math.Clamp(arena, 1, Arenas);
        public static ChestLootTable Table(string quality, int arena) => Table(Current, quality, arena);
        /// <summary>
        /// The arena is clamped first, so arena 0 reads arena 1's table and arena 9 reads arena
        /// 4's; an unknown quality yields null.
        /// </summary>
        public static ChestLootTable Table(ChestLootDocument document, string quality, int arena) => document.tables.FirstOrDefault(t => t.quality == quality && t.arena == ClampArena(arena));
        public static string Percent(int chance)
        {
            float p = chance / 100f;
            // Shows only the decimals the value needs, with a comma separator: 2500 gives 25%,
            // 1250 gives 12,5% and 1234 gives 12,34%.
            return p.ToString(chance % 100 == 0 ? "0" : chance % 10 == 0 ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "%";
        }

        /// <summary>
        /// Rolls the slots of table in order and returns merged rewards; a null table gives an
        /// empty list. next(n) must return a value from 0 to n − 1, and the number and order of its
        /// calls decide the outcome, so a seeded next makes rolls repeatable.
        /// </summary>
        public static List<LootReward> Roll(ChestLootTable table, Func<int, int> next)
        {
            var result = new List<LootReward>();
            if (table == null) return result;
            foreach (var slot in table.slots)
            {
                // Pick slots draw without replacement from entries with positive chance, stopping
                // early if the pool empties. Other slots test entries one by one: a chance of
                // Certain or more is added without drawing, zero or less never draws, and anything
                // else draws next(Certain) and succeeds below chance.
                if (slot.mode == Pick)
                {
                    var pool = slot.entries.Where(e => e.chance > 0).ToList();
                    for (int pick = 0; pick < slot.picks && pool.Count > 0; pick++)
                    {
                        int roll = next(pool.Sum(e => e.chance)), index = 0;
                        // Walks cumulative weights: with chances 5000, 3000 and 2000, a roll of
                        // 6500 passes the first entry (1500 left) and stops at the second.
                        while (roll >= pool[index].chance) { roll -= pool[index].chance; index++; }
                        Add(result, pool[index], next);
                        pool.RemoveAt(index);
                    }
                }
                else foreach (var entry in slot.entries) if (entry.chance >= Certain || entry.chance > 0 && next(Certain) < entry.chance) Add(result, entry, next);
            }
            return result;
        }
        /// <summary>
        /// Draws the quantity and adds it to an existing reward with the same id, so a shard won in
        /// two slots comes out as one summed reward.
        /// </summary>
        static void Add(List<LootReward> rewards, LootEntry entry, Func<int, int> next)
        {
            // Uniform over min to max inclusive: min 1 and max 3 draw next(3) for 1 to 3; when max
            // is not above min no draw is made.
            long quantity = entry.min + (entry.max > entry.min ? next(entry.max - entry.min + 1) : 0);
            // Zero quantities, possible when min is 0, add nothing.
            if (quantity <= 0) return;
            var existing = rewards.FirstOrDefault(r => r.reward == entry.reward);
            if (existing != null) existing.quantity += quantity;
            else rewards.Add(new LootReward { reward = entry.reward, quantity = quantity });
        }
        /// <summary>
        /// Ordering key: coins get -10, shards their rarity minus 7, collection resources their
        /// rarity, and anything else 0.
        /// </summary>
        public static int RevealOrder(string reward) => reward == Coins ? -10 : Shards.Is(reward) ? Shards.Rarity(reward) - 7 : CollectionCatalog.Resources.FirstOrDefault(r => r.id == reward)?.rarity ?? 0;
        public static bool KnownReward(string reward) => reward == Coins || Shards.Is(reward) || CollectionCatalog.Resources.Any(r => r.id == reward);
        /// <summary>
        /// Sums, over every entry for reward in every slot, its drop probability times the midpoint
        /// of min and max; a 50% entry of 1 to 3 adds 1.
        /// </summary>
        public static double ExpectedQuantity(ChestLootTable table, string reward)
        {
            double total = 0;
            foreach (var slot in table.slots) foreach (var e in slot.entries.Where(e => e.reward == reward)) total += Probability(slot, e) * (e.min + e.max) / 2;
            return total;
        }
        /// <summary>
        /// For non-Pick slots this is the chance clamped to 0..Certain as a fraction. For Pick
        /// slots it takes the entry's share of positive weights and treats each of k draws as
        /// independent, k being picks capped at the pool size: a share of 0.5 with two picks gives
        /// 1 − 0.5² = 0.75.
        /// </summary>
        public static double Probability(LootSlot slot, LootEntry entry)
        {
            if (slot.mode != Pick) return Math.Min(Certain, Math.Max(0, entry.chance)) / (double)Certain;
            int total = slot.entries.Where(e => e.chance > 0).Sum(e => e.chance);
            if (total <= 0 || entry.chance <= 0) return 0;
            double chance = entry.chance / (double)total;
            return 1 - Math.Pow(1 - chance, Math.Min(slot.picks, slot.entries.Count(e => e.chance > 0)));
        }
        /// <summary>
        /// Multiplies the chances of missing each entry that passes filter, across all slots, and
        /// returns the complement; two entries at 50% give 0.75.
        /// </summary>
        public static double ChanceAtLeastOne(ChestLootTable table, Func<LootEntry, bool> filter)
        {
            double none = 1;
            foreach (var slot in table.slots) foreach (var entry in slot.entries.Where(filter)) none *= 1 - Probability(slot, entry);
            return 1 - none;
        }
        /// <summary>
        /// Collects every problem instead of stopping at the first; an empty list means the
        /// document passed.
        /// </summary>
        public static List<string> Validate(ChestLootDocument document)
        {
            var errors = new List<string>();
            if (document?.tables == null) { errors.Add("нет таблиц"); return errors; }
            foreach (var table in document.tables)
            {
                string id = $"арена {table.arena}, {QualityName(table.quality)}";
                if (table.arena < 1 || table.arena > Arenas) errors.Add(id + ": неизвестная арена");
                if (QualityIndex(table.quality) < 0) errors.Add(id + ": неизвестное качество");
                // Counts all tables with the same arena and quality, so each member of a
                // duplicated pair reports its own error.
                if (document.tables.Count(t => t.arena == table.arena && t.quality == table.quality) > 1) errors.Add(id + ": таблица повторяется");
                foreach (var slot in table.slots)
                {
                    if (slot.mode != Each && slot.mode != Pick) errors.Add($"{id}, {slot.id}: режим {slot.mode}");
                    // Roll draws Pick slots without replacement, so it needs at least picks
                    // entries with positive chance.
                    if (slot.mode == Pick && (slot.picks < 1 || slot.entries.Count(e => e.chance > 0) < slot.picks)) errors.Add($"{id}, {slot.id}: не хватает предметов для {slot.picks} выпадений");
                    foreach (var entry in slot.entries)
                    {
                        string name = id + ", " + slot.id + ", " + entry.reward;
                        if (!KnownReward(entry.reward)) errors.Add(name + ": неизвестная награда");
                        if (entry.chance < 0 || entry.chance > Certain) errors.Add(name + ": шанс вне 0–100%");
                        if (entry.min < 0 || entry.max < entry.min) errors.Add(name + ": минимум больше максимума");
                    }
                }
            }
            return errors;
        }
        /// <summary>
        /// Copies min, max and chance from saved entries matched by arena and quality, slot id and
        /// reward id into defaults, which it mutates and returns; pass a fresh Build result, as
        /// Configure does.
        /// </summary>
        public static ChestLootDocument Merge(ChestLootDocument defaults, ChestLootDocument saved)
        {
            foreach (var table in defaults.tables)
            {
                var savedTable = saved?.tables?.FirstOrDefault(t => t.arena == table.arena && t.quality == table.quality);
                if (savedTable == null) continue;
                foreach (var slot in table.slots)
                {
                    var savedSlot = savedTable.slots?.FirstOrDefault(s => s.id == slot.id);
                    if (savedSlot == null) continue;
                    // Saved picks are used only for Pick slots and only when positive.
                    if (slot.mode == Pick && savedSlot.picks > 0) slot.picks = savedSlot.picks;
                    foreach (var entry in slot.entries)
                    {
                        var savedEntry = savedSlot.entries?.FirstOrDefault(e => e.reward == entry.reward);
                        if (savedEntry == null) continue;
                        entry.min = savedEntry.min; entry.max = savedEntry.max; entry.chance = savedEntry.chance;
                    }
                }
            }
            // Keeps the higher version of the two documents.
            defaults.version = Math.Max(defaults.version, saved?.version ?? 0);
            return defaults;
        }
        /// <summary>
        /// Deep copy: tables, slots and entries are new objects, so editing the clone leaves source
        /// unchanged.
        /// </summary>
        public static ChestLootDocument Clone(ChestLootDocument source) => new ChestLootDocument
        {
            version = source.version,
            tables = source.tables.Select(t => new ChestLootTable
            {
                arena = t.arena, quality = t.quality,
                slots = t.slots.Select(s => new LootSlot { id = s.id, mode = s.mode, picks = s.picks, entries = s.entries.Select(e => new LootEntry { reward = e.reward, min = e.min, max = e.max, chance = e.chance }).ToList() }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Builds the baseline loot: one table for each of the four arenas and five qualities, where
    /// later arenas scale shard and fragment chances by ArenaChance.
    /// </summary>
    public static class ChestLootDefaults
    {
        public const string ShardSlot = "shards", ArenaShardSlot = "shards_arena", FragmentSlot = "fragments";
        /// <summary>
        /// Per quality row, base chances for the legendary, epic and rare fragment entries, in that
        /// order.
        /// </summary>
        static readonly int[,] Fragments = { {100,500,1000},{150,700,1400},{250,1000,2000},{400,1500,3000},{1000,3000,6000} };
        /// <summary>
        /// Per quality and shard index: min count, max count and chance out of Certain, where
        /// Certain marks a guaranteed drop.
        /// </summary>
        static readonly int[,,] ShardRows =
        {
            {{1,1,10000},{1,1,2500},{1,1,500}},
            {{1,2,10000},{1,1,3500},{1,1,700}},
            {{1,3,10000},{1,1,5000},{1,1,1200}},
            {{2,4,10000},{1,1,7500},{1,1,2000}},
            {{5,7,10000},{1,2,10000},{1,1,5000}}
        };
        static readonly double[] ArenaChance = { 1, 1.1, 1.2, 1.3 };

        public static ChestLootDocument Build()
        {
            var document = new ChestLootDocument();
            for (int arena = 1; arena <= ChestLoot.Arenas; arena++)
            for (int quality = 0; quality < ChestLoot.Qualities.Length; quality++)
            {
                double chance = ArenaChance[arena - 1];
                // Scales a chance, rounds to the nearest 10 and caps at Certain: 2500 in arena 3
                // becomes 3000, and 500 in arena 4 becomes 650.
                int Scaled(int value) => Math.Min(ChestLoot.Certain, (int)Math.Round(value * chance / 10, MidpointRounding.AwayFromZero) * 10);
                var each = new LootSlot { id = ShardSlot };
                var added = new LootSlot { id = ArenaShardSlot };
                for (int shard = 0; shard < Shards.Ids.Length; shard++)
                {
                    // ShardRows holds three shards per quality, so Shards.Ids must not have more
                    // than three entries.
                    int min = ShardRows[quality, shard, 0], max = ShardRows[quality, shard, 1], allOut = ShardRows[quality, shard, 2];
                    // Uncertain shard drops only get a scaled chance in the shards slot.
                    if (allOut < ChestLoot.Certain) { each.entries.Add(new LootEntry { reward = Shards.Ids[shard], min = min, max = max, chance = Scaled(allOut) }); continue; }
                    // For guaranteed drops the arena bonus is the expected extra count, midpoint ×
                    // (multiplier − 1), in units of Certain rounded to 10. Legendary shard 0 in
                    // arena 4: 6 × 0.3 gives 18000, so whole is 1 and extra 8000; the entry
                    // becomes 6 to 8 plus an 80% chance of one more shard.
                    int extra = (int)Math.Round((min + max) / 2.0 * (chance - 1) * ChestLoot.Certain / 10, MidpointRounding.AwayFromZero) * 10;
                    int whole = extra / ChestLoot.Certain; extra %= ChestLoot.Certain;
                    each.entries.Add(new LootEntry { reward = Shards.Ids[shard], min = min + whole, max = max + whole });
                    // The leftover fraction becomes a one-shard chance in the arena slot; arena 1
                    // has multiplier 1, so nothing is added there.
                    if (extra > 0) added.entries.Add(new LootEntry { reward = Shards.Ids[shard], chance = extra });
                }
                var table = new ChestLootTable { arena = arena, quality = ChestLoot.Qualities[quality], slots = { each } };
                // The arena slot is kept only when it received entries, so arena 1 tables hold
                // just the shards and fragments slots.
                if (added.entries.Count > 0) table.slots.Add(added);
                // Fragment entries use the default each mode and a single item, each with its own
                // scaled chance.
                table.slots.Add(new LootSlot { id = FragmentSlot, entries = { new LootEntry { reward = "fragment_legendary", chance = Scaled(Fragments[quality, 0]) }, new LootEntry { reward = "fragment_epic", chance = Scaled(Fragments[quality, 1]) }, new LootEntry { reward = "fragment_rare", chance = Scaled(Fragments[quality, 2]) } } });
                document.tables.Add(table);
            }
            return document;
        }
    }

    /// <summary>
    /// Each new loadout starts with the slots returned by ProfileCatalog.DefaultEmotes.
    /// </summary>
    [Serializable]
    public sealed class EmoteLoadout { public string[] slots = ProfileCatalog.DefaultEmotes(); }
}
