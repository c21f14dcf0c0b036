/*
 * Defines the serializable balance catalog (economy, races, heroes, items, enemies and rule
 * tables) and a static Balance holder that turns a catalog into the snapshot game code reads. A
 * document first goes through Validate, which throws an ArgumentException naming the first bad
 * field path. Snapshot.Build then converts the heroes into HeroDef copies and stamps the snapshot
 * with a SHA-256 version and a rules key. Configure publishes a snapshot for every thread, while
 * Scope overrides it for the current thread until the returned handle is disposed. The economy
 * helpers read whichever snapshot is active, and Data throws if none was configured.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BrineTix.Core
{
    /// <summary>Полный каталог баланса. Нет прикладных значений по умолчанию: инструмент отдаёт все поля явно.</summary>
    [Serializable]
    public sealed class BalanceDocument
    {
        /// <summary>
        /// Validate accepts only 1 here.
        /// </summary>
        public int schemaVersion;
        /// <summary>
        /// Must be finite and within 0..10.
        /// </summary>
        public float baseRangeCells;
        public EconomyConfig economy;
        public RaceConfig[] races;
        public HeroConfig[] heroes;
        public ItemDef[] items;
        public EnemyBalanceConfig enemies;
        public AugmentRulesConfig augmentRules;

        /// <summary>
        /// These four arrays start empty rather than null, and Build still treats a null classes or
        /// pairs array as empty.
        /// </summary>
        public ClassConfig[] classes = Array.Empty<ClassConfig>();
        public PairConfig[] pairs = Array.Empty<PairConfig>();
        public AugmentConfig[] augments = Array.Empty<AugmentConfig>();
        public RelicConfig[] relics = Array.Empty<RelicConfig>();
    }

    [Serializable]
    public sealed class EconomyConfig
    {
        /// <summary>
        /// Validate casts every field of this class to int and requires 0..1,000,000, so the -1
        /// defaults force the tool to supply these values, and any new field here must also be an
        /// int.
        /// </summary>
        public int startGold = -1;
        public int heroCostCommon = 300;
        public int heroCostRare = 300;
        public int heroCostEpic = 300;
        public int heroCostLegendary = 300;
        public int rerollCost = -1;
        public int tavernUpgradeToLevel2 = 500;
        public int tavernUpgradeToLevel3 = 1000;
        public int tavernUpgradeToLevel4 = 1500;
        public int tavernUpgradeToLevel5 = 2000;
        public int waveRewardBase = -1;
        public int waveRewardPerWave = -1;
        public int normalKillGold = -1;
        public int rareKillGold = -1;
        public int bossKillGold = -1;
        public int heroKillGold = -1;

        /// <summary>
        /// Maps rarity 0..3 to common, rare, epic and legendary cost; any other value throws.
        /// Validate calls this for 0..3 and requires each cost to be above zero.
        /// </summary>
        public int HeroCost(int rarity)
        {
            switch (rarity)
            {
                case 0: return heroCostCommon;
                case 1: return heroCostRare;
                case 2: return heroCostEpic;
                case 3: return heroCostLegendary;
                default: throw new ArgumentOutOfRangeException("rarity");
            }
        }
    }

    [Serializable]
    public sealed class StarConfig
    {
        /// <summary>
        /// Each array is indexed by star count minus one, so index 0 means one star; Validate
        /// demands exactly four finite entries per array.
        /// </summary>
        public float[] damageMultipliers = { 1f, 1.6f, 2.5f, 4f };
        public float[] attackSpeedBonuses = { 0f, 0.1f, 0.2f, 0.3f };
        public float[] rangeBonusCells = { 0f, 0f, 0.8f, 1.6f };
        public float[] hpMultipliers = { 1f, 1.6f, 2.5f, 4f };

        /// <summary>
        /// Clones every array so a snapshot hero never shares star tables with the source document.
        /// </summary>
        public StarConfig Copy() { return new StarConfig { damageMultipliers = (float[])damageMultipliers.Clone(), attackSpeedBonuses = (float[])attackSpeedBonuses.Clone(), rangeBonusCells = (float[])rangeBonusCells.Clone(), hpMultipliers = (float[])hpMultipliers.Clone() }; }
    }

    [Serializable]
    public sealed class RaceConfig
    {
        public string id;
        public string name;
        public string color;
        public string bonusType;
        /// <summary>
        /// Exactly three values, non-negative and ascending; for doubleAttack each must also be at
        /// most 1.
        /// </summary>
        public float[] bonuses;
        public float lowHealthThreshold = 0.5f;
        public string bonusDescription;
    }

    [Serializable]
    public sealed class HeroConfig
    {
        public string id;
        public string name;
        public string raceId;
        /// <summary>
        /// The -1 defaults on rarity, damage, attackSpeed, rangeCells and hp all fail Validate, so
        /// the tool must set them.
        /// </summary>
        public int rarity = -1;
        public float damage = -1;
        public StarConfig stars = new StarConfig();
        public float attackSpeed = -1;
        public float rangeCells = -1;
        public float hp = -1;
        public string ability;
        public AbilityConfig attack;
        public AbilityConfig passive;
        public AbilityConfig ultimateSkill;
        /// <summary>
        /// Only description and ultimate may be empty, though not null; Validate requires every
        /// other string field to be non-blank.
        /// </summary>
        public string description = "";
        public string ultimate = "";
        public string role;
        public string model;
        /// <summary>
        /// Either empty or exactly four entries, each at least 0.0001.
        /// </summary>
        public float[] damageByStars = Array.Empty<float>();
        public AbilityConfig[] skills = Array.Empty<AbilityConfig>();
    }

    /// <summary>Рабочий код читает только проверенный снимок. Несогласованный документ не заменяет прежний.</summary>
    public static class Balance
    {
        /// <summary>
        /// Pairs a validated document with its derived hero table, content hash and rules key.
        /// </summary>
        public sealed class Snapshot
        {
            /// <summary>
            /// data is the document object passed to Build, while heroes holds converted copies.
            /// </summary>
            public readonly BalanceDocument data; public readonly HeroDef[] heroes; public readonly string version; public readonly string rulesKey;
            private Snapshot(BalanceDocument data, HeroDef[] heroes, string version, string rulesKey) { this.data = data; this.heroes = heroes; this.version = version; this.rulesKey = rulesKey; }
            public static Snapshot Build(BalanceDocument document)
            {
                // Validation runs before anything is built, so a bad document throws and no
                // snapshot exists.
                Validate(document); var classes = document.classes ?? Array.Empty<ClassConfig>(); var pairs = document.pairs ?? Array.Empty<PairConfig>();
                // The race index comes from FindIndex and cannot be -1, because Validate checked
                // raceId. Range is scaled by 1.25, so 4 cells become 5. A missing attack falls
                // back to AbilityConfig.Basic(ability). Class and pair index is the first group
                // listing the hero id, or -1.
                var heroes = document.heroes.Select(h => new HeroDef(h.id, h.name, Array.FindIndex(document.races, r => r.id == h.raceId), h.rarity, h.damage, h.attackSpeed, h.rangeCells * 1.25f, h.ability, h.role, h.description, h.ultimate, h.model) { hp = h.hp, stars = h.stars.Copy(), passive = h.passive?.Copy(), ultimateSkill = h.ultimateSkill?.Copy(), damageByStars = (float[])h.damageByStars.Clone(), attack = (h.attack ?? AbilityConfig.Basic(h.ability)).Copy(), skills = h.skills.Select(a => a.Copy()).ToArray(), classIndex = Array.FindIndex(classes, c => c.heroes.Contains(h.id)), pairIndex = Array.FindIndex(pairs, x => x.heroes.Contains(h.id)) }).ToArray();
                return new Snapshot(document, heroes, ComputeVersion(document), BalanceStructure.RulesKey(document));
            }
        }
        /// <summary>
        /// Hashed ahead of the document, so raising it changes every Version even for identical
        /// data.
        /// </summary>
        public const int RulesRevision = 9;
        private static Snapshot current;
        /// <summary>
        /// Per-thread override set by Scope and read only by the thread that set it.
        /// </summary>
        [ThreadStatic] private static Snapshot scoped;
        /// <summary>
        /// Open scopes across all threads; while it is zero, Active skips the thread-static read.
        /// </summary>
        private static int scopes;
        /// <summary>
        /// The thread's scoped snapshot wins when one is set; otherwise the global one is used.
        /// </summary>
        private static Snapshot Active => Volatile.Read(ref scopes) != 0 && scoped != null ? scoped : Volatile.Read(ref current);
        /// <summary>
        /// Throws rather than returning null, so callers such as KillGold fail loudly before any
        /// catalog is loaded.
        /// </summary>
        public static BalanceDocument Data { get { var v = Active?.data; if (v == null) throw new InvalidOperationException("Загрузите каталог героев перед запуском игры"); return v; } }
        /// <summary>
        /// With no snapshot these return an empty array or an empty string instead of throwing.
        /// </summary>
        public static HeroDef[] Heroes => Active?.heroes ?? Array.Empty<HeroDef>();
        public static string Version => Active?.version ?? "";
        public static string RulesKey => Active?.rulesKey ?? "";
        public static Snapshot Current => Active;
        public static void Configure(BalanceDocument document) { Configure(Snapshot.Build(document)); }
        /// <summary>
        /// Replaces the global snapshot in one write; threads inside a Scope keep their own until
        /// it ends.
        /// </summary>
        public static void Configure(Snapshot snapshot) { if (snapshot == null) throw new ArgumentNullException("snapshot"); Volatile.Write(ref current, snapshot); }
        /// <summary>
        /// The done flag makes Dispose idempotent, so the counter is decremented at most once per
        /// scope.
        /// </summary>
        private sealed class Restore : IDisposable { private readonly Snapshot previous; private bool done; public Restore(Snapshot previous) { this.previous = previous; } public void Dispose() { if (done) return; done = true; scoped = previous; Interlocked.Decrement(ref scopes); } }
        /// <summary>
        /// Scopes nest: open A, then B, and disposing B restores A, while disposing A restores
        /// whatever preceded it.
        /// </summary>
        public static IDisposable Scope(Snapshot snapshot) { if (snapshot == null) throw new ArgumentNullException("snapshot"); var previous = scoped; Interlocked.Increment(ref scopes); scoped = snapshot; return new Restore(previous); }

        /// <summary>SHA-256 от ревизии правил и всех полей каталога в каноническом порядке.</summary>
        public static string ComputeVersion(BalanceDocument document)
        {
            // The writer leaves the stream open and flushes on dispose before ToArray reads it;
            // the result is 64 lowercase hex characters.
            using (var m = new MemoryStream()) { using (var w = new BinaryWriter(m, Encoding.UTF8, true)) { w.Write(RulesRevision); Write(w, document); } using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(m.ToArray())).Replace("-", "").ToLowerInvariant(); }
        }
        /// <summary>
        /// Serializes a value graph into a deterministic byte stream for hashing.
        /// </summary>
        private static void Write(BinaryWriter w, object value)
        {
            // A boxed AbilityKind does not match the int case below, so it is written here as its
            // integer value.
            if (value is AbilityKind kind) { w.Write((int)kind); return; }
            // Null is marked by writing -1.
            if (value == null) { w.Write(-1); return; }
            if (value is bool b) { w.Write(b); return; }
            // BinaryWriter prefixes strings with their length, so adjacent strings cannot run
            // together.
            if (value is string s) { w.Write(s); return; }
            if (value is int i) { w.Write(i); return; }
            if (value is float number) { w.Write(number); return; }
            // Arrays write their length first and then each element recursively.
            if (value is Array array) { w.Write(array.Length); foreach (var item in array) Write(w, item); return; }
            // Any other object writes its public fields in ordinal name order, each name before
            // its value, so reordering declarations keeps the hash but renaming or adding a field
            // changes it.
            foreach (var field in value.GetType().GetFields().OrderBy(f => f.Name, StringComparer.Ordinal)) { w.Write(field.Name); Write(w, field.GetValue(value)); }
        }

        /// <summary>
        /// Throws with the field path so the tool can point at the bad entry.
        /// </summary>
        private static void Require(bool ok, string path) { if (!ok) throw new ArgumentException("Каталог баланса: некорректное поле " + path); }
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// Accepts only non-empty strings of lowercase ASCII letters, digits and underscores.
        /// </summary>
        private static bool ValidId(string s) { return !string.IsNullOrEmpty(s) && s.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'); }
        /// <summary>
        /// Checks non-null, exact length, and every entry finite within [min, max], with max 100000
        /// unless given.
        /// </summary>
        private static void Floats(float[] a, int length, float min, string path, float max = 100000f) { Require(a != null && a.Length == length && a.All(f => Finite(f) && f >= min && f <= max), path); }
        /// <summary>
        /// Checks run in order and stop at the first failure; later checks rely on earlier ones,
        /// for example economy being non-null before its fields are read.
        /// </summary>
        public static void Validate(BalanceDocument d)
        {
            Require(d != null && d.schemaVersion == 1, "schemaVersion (ожидается 1)");
            Require(Finite(d.baseRangeCells) && d.baseRangeCells >= 0 && d.baseRangeCells <= 10, "baseRangeCells (0–10)");
            Require(d.economy != null, "economy");
            // Reflection covers every public field, including any added later.
            foreach (var f in typeof(EconomyConfig).GetFields()) { int v = (int)f.GetValue(d.economy); Require(v >= 0 && v <= 1000000, "economy." + f.Name); }
            for (int r = 0; r < 4; r++) Require(d.economy.HeroCost(r) > 0, "economy.HeroCost(" + r + ") (> 0)");
            // Без прикладного запаса стартовое золото должно хватить именно на обычного героя — иначе партия начнётся безвыходно.
            Require(d.economy.startGold >= d.economy.heroCostCommon, "economy.startGold (должно хватать на обычного героя)");
            Require(d.items != null && d.items.Length == Items.RequiredIds.Length, "items (18 mechanics)");
            // Comparing sorted id lists demands exactly the required set, with no duplicates,
            // extras or omissions.
            Require(d.items.All(i => i != null) && d.items.Select(i => i.id).OrderBy(id => id).SequenceEqual(Items.RequiredIds.OrderBy(id => id)), "items IDs");
            foreach (var item in d.items) item.Validate();
            // Every rarity 0..3 needs at least one item.
            for (int r = 0; r < 4; r++) { int rarity = r; Require(d.items.Any(i => i.rarity == rarity), "items missing rarity " + rarity); }
            Require(d.enemies != null, "enemies"); d.enemies.Validate();
            // At least four races, and the first four must keep the listed ids in this order.
            Require(d.races != null && d.races.Length >= 4, "races (сохраните четыре исходные расы)");
            var legacy = new[] { "elves", "undead", "humans", "wolves" };
            for (int i = 0; i < d.races.Length; i++)
            {
                var r = d.races[i]; string p = "races[" + i + "]";
                Require(r != null && ValidId(r.id), p + ".id"); if (i < 4) Require(r.id == legacy[i], p + ".id (исходные расы остаются на своих местах)"); Require(!string.IsNullOrWhiteSpace(r.name) && !string.IsNullOrWhiteSpace(r.bonusDescription), p + ".name/bonusDescription");
                Require(r.color != null && r.color.Length == 6 && r.color.All(Uri.IsHexDigit), p + ".color (6 hex-символов)");
                Require(new[] { "attackSpeed", "damage", "lowHealthDamage", "doubleAttack", "none" }.Contains(r.bonusType), p + ".bonusType");
                Require(Finite(r.lowHealthThreshold) && r.lowHealthThreshold >= 0 && r.lowHealthThreshold <= 1, p + ".lowHealthThreshold (0–1)");
                Floats(r.bonuses, 3, 0, p + ".bonuses"); Require(r.bonuses[0] <= r.bonuses[1] && r.bonuses[1] <= r.bonuses[2], p + ".bonuses (по возрастанию)");
                // Шанс двойной атаки — вероятность на выстрел, поэтому не выше 1.
                if (r.bonusType == "doubleAttack") Require(r.bonuses.All(v => v <= 1f), p + ".bonuses (шанс от 0 до 1)");
            }
            // Race ids must be unique across the whole array.
            Require(d.races.Select(r => r.id).Distinct().Count() == d.races.Length, "races.id (дубликат)");
            Require(d.heroes != null && d.heroes.Length > 0, "heroes");
            foreach (var h in d.heroes)
            {
                Require(h != null && ValidId(h.id), "heroes.id");
                string p = "heroes." + h.id;
                Require(d.races.Any(r => r.id == h.raceId), p + ".raceId"); Require(h.rarity >= 0 && h.rarity <= 3, p + ".rarity (0–3)");
                Require(Finite(h.damage) && h.damage > 0 && h.damage <= 100000, p + ".damage"); Require(h.stars != null, p + ".stars");
                // Lower bounds differ per array: damage multipliers at least 0.0001, attack speed
                // bonuses at least -1, range bonuses at least -100, and hp multipliers may reach
                // 10,000,000.
                Floats(h.stars.damageMultipliers, 4, .0001f, p + ".stars.damageMultipliers"); Floats(h.stars.attackSpeedBonuses, 4, -1f, p + ".stars.attackSpeedBonuses"); Floats(h.stars.rangeBonusCells, 4, -100f, p + ".stars.rangeBonusCells"); Floats(h.stars.hpMultipliers, 4, 0f, p + ".stars.hpMultipliers", 10000000f);
                for (int s = 0; s < 4; s++)
                {
                    // Checks each star level's effective stats: attackSpeed 1.5 with bonus -1
                    // gives 0 and fails, and range 2 plus bonus -2.5 gives -0.5 and fails. This
                    // runs before the base checks below, so a NaN base is reported as a per-star
                    // error.
                    float speed = h.attackSpeed * (1f + h.stars.attackSpeedBonuses[s]), range = h.rangeCells + h.stars.rangeBonusCells[s], hp = h.hp * h.stars.hpMultipliers[s];
                    Require(Finite(speed) && speed > 0, p + ".attackSpeed at " + (s + 1) + " stars"); Require(Finite(range) && range > 0, p + ".rangeCells at " + (s + 1) + " stars"); Require(Finite(hp) && hp > 0, p + ".hp at " + (s + 1) + " stars");
                }
                Require(h.damageByStars != null, p + ".damageByStars"); if (h.damageByStars.Length > 0) Floats(h.damageByStars, 4, .0001f, p + ".damageByStars");
                // Passive and ultimate skills are optional, but when present they must pass
                // validation for their slot.
                h.passive?.Validate(SkillSlot.Passive); h.ultimateSkill?.Validate(SkillSlot.Ultimate);
                Require(Finite(h.attackSpeed) && h.attackSpeed > 0 && h.attackSpeed <= 100, p + ".attackSpeed (атак в секунду, 0 < x <= 100)"); Require(Finite(h.rangeCells) && h.rangeCells > 0 && h.rangeCells <= 100, p + ".rangeCells"); Require(Finite(h.hp) && h.hp > 0 && h.hp <= 10000000, p + ".hp");
                Require(new[] { "pierce", "slow", "splash", "chain", "execute" }.Contains(h.ability), p + ".ability");
                (h.attack ?? AbilityConfig.Basic(h.ability)).Validate(true); if (h.attack != null) Require(h.attack.AttackName == h.ability, p + ".attack"); Require(h.skills != null && h.skills.Length <= 32 && h.skills.All(a => a != null), p + ".skills"); foreach (var a in h.skills) a.Validate(false); Require(h.skills.Select(a => a.kind).Distinct().Count() == h.skills.Length, p + ".skills (повтор механики)");
                Require(h.description != null && h.ultimate != null, p + ".legacy text (use empty strings)");
                // Covers id, name, raceId, ability, role, model and any string field added later.
                foreach (var f in typeof(HeroConfig).GetFields().Where(f => f.FieldType == typeof(string) && f.Name != "description" && f.Name != "ultimate")) Require(!string.IsNullOrWhiteSpace((string)f.GetValue(h)), p + "." + f.Name);
            }
            Require(d.heroes.Select(h => h.id).Distinct().Count() == d.heroes.Length, "heroes.id (дубликат)");
            // Every rarity 0..3 needs at least one hero.
            for (int r = 0; r < 4; r++) { int rarity = r; Require(d.heroes.Any(h => h.rarity == rarity), "heroes (нет героев редкости " + rarity + ")"); }
            // The mark, augment and relic validators run only after all the checks above have
            // passed.
            Marks.Validate(d); Augments.Validate(d); Relics.Validate(d);
        }

        /// <summary>Золото за гибель: общей формулы нет, награда обычного врага, босса и героя задаётся в таблице.</summary>
        public static int KillGold(Enemy enemy)
        {
            // A non-empty heroId takes priority, so a hero enemy gets heroKillGold even if flagged
            // as boss.
            if (!string.IsNullOrEmpty(enemy.heroId)) return Data.economy.heroKillGold;
            return enemy.boss ? Data.economy.bossKillGold : Data.economy.normalKillGold;
        }

        /// <summary>Возврат на единицу ниже стоимости всех копий, вложенных в героя с его числом звёзд.</summary>
        public static int SellGold(Hero h) { return Catalog.HeroCost(h.id) * (1 << (h.stars - 1)) - 1; }
        /// <summary>
        /// A negative discount is ignored and the result never drops below zero: a base of 1000
        /// with discount 300 gives 700, and with discount 1200 gives 0.
        /// </summary>
        public static int TavernCost(int level, int discount = 0) { return Math.Max(0, TavernBaseCost(level) - Math.Max(0, discount)); }
        /// <summary>
        /// level is the current tavern level, so level 1 returns the price of reaching level 2;
        /// level 5 returns 0 and anything outside 1..5 throws.
        /// </summary>
        private static int TavernBaseCost(int level)
        {
            switch (level)
            {
                case 1: return Data.economy.tavernUpgradeToLevel2;
                case 2: return Data.economy.tavernUpgradeToLevel3;
                case 3: return Data.economy.tavernUpgradeToLevel4;
                case 4: return Data.economy.tavernUpgradeToLevel5;
                case 5: return 0;
                default: throw new ArgumentOutOfRangeException("level");
            }
        }
    }
}
