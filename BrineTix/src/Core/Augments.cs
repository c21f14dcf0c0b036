/*
 * Reads augment cards and their rules from the loaded balance data, and turns the augments a
 * player holds into numeric bonuses grouped by kind. Each query walks p.augments, resolves each
 * entry's id through Get against the current catalog, and then sums, counts or tests the entries
 * whose kind matches. Ids missing from the catalog are skipped. Validate checks a BalanceDocument
 * and throws ArgumentException naming the first bad field.
 */
using System;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>Баланс усилений — из данных баланса, ключи kind — в коде, как у Marks.</summary>
    public static class Augments
    {
        /// <summary>Допустимые виды усилений.</summary>
        public static readonly string[] Kinds =
        {
            "treasury", "interest", "insider", "connections",
            "banner", "blood", "partner", "recruit",
            "find", "battleCry", "quickHands", "farWatch",
            "bossBane", "march", "fortress", "seventhSeat",
            "impregnable", "crown", "legend", "shadowArmy",
        };

        /// <summary>
        /// Never null: a document without augments yields an empty array, which makes Enabled
        /// false.
        /// </summary>
        public static AugmentConfig[] All => Balance.Data.augments ?? Array.Empty<AugmentConfig>();
        public static AugmentRulesConfig Rules => Balance.Data.augmentRules;

        /// <summary>Пустой каталог — усиления выключены целиком (старые сэйвы без augmentRules).</summary>
        public static bool Enabled => All.Length > 0 && Rules != null;

        public static AugmentConfig Get(string id)
        {
            // Linear scan that returns the first match, or null for an unknown id. Validate
            // rejects duplicate ids, so the first match is the only one.
            foreach (var a in All) if (a.id == id) return a;
            return null;
        }

        /// <summary>Сумма power активных усилений вида (без разбора «banner/blood/recruit» по параметру).</summary>
        public static float Sum(Player p, string kind)
        {
            float s = 0;
            for (int i = 0; i < p.augments.Count; i++)
            {
                var a = Get(p.augments[i].id);
                // Cards of the same kind stack: two active cards with power 2 and 3 give 5.
                if (a != null && a.kind == kind) s += a.power;
            }
            return s;
        }

        /// <summary>Сумма extra активных усилений вида — второй рычаг карточки.</summary>
        public static float SumExtra(Player p, string kind)
        {
            float s = 0;
            for (int i = 0; i < p.augments.Count; i++)
            {
                var a = Get(p.augments[i].id);
                if (a != null && a.kind == kind) s += a.extra;
            }
            return s;
        }

        /// <summary>Есть ли активное усиление этого вида вообще (для «да/нет за матч»).</summary>
        public static bool Has(Player p, string kind)
        {
            for (int i = 0; i < p.augments.Count; i++)
            {
                var a = Get(p.augments[i].id);
                if (a != null && a.kind == kind) return true;
            }
            return false;
        }

        /// <summary>Сколько активных усилений этого вида есть в матче.</summary>
        static int Count(Player p, string kind)
        {
            int n = 0;
            for (int i = 0; i < p.augments.Count; i++)
            {
                var a = Get(p.augments[i].id);
                if (a != null && a.kind == kind) n++;
            }
            return n;
        }

        /// <summary>Сумма power вида kind, только среди тех, чей param совпал с фильтром — Знамёна (klass) и Кровь (расы).</summary>
        static float SumFor(Player p, string kind, string param)
        {
            float s = 0;
            for (int i = 0; i < p.augments.Count; i++)
            {
                var pk = p.augments[i];
                // The param filter runs before the lookup, so a banner bound to one class or race
                // never counts toward another.
                if (pk.param != param) continue;
                var a = Get(pk.id);
                if (a != null && a.kind == kind) s += a.power;
            }
            return s;
        }

        public static int ClassBonus(Player p, int cls)
        {
            // An out-of-range class index gives 0 instead of throwing.
            if (cls < 0 || cls >= Marks.Classes.Length) return 0;
            // The summed float is rounded half to even, so banners adding up to 2.5 give 2, not 3.
            return (int)Math.Round(SumFor(p, "banner", Marks.Classes[cls].id));
        }

        public static int RaceBonus(Player p, int race)
        {
            if (race < 0 || race >= Balance.Data.races.Length) return 0;
            return (int)Math.Round(SumFor(p, "blood", Balance.Data.races[race].id));
        }

        public static float Damage(Player p, Hero h)
        {
            // Benched heroes get no battleCry bonus. Rate and RangeCells below follow the same
            // rule.
            if (h.bench) return 0;
            return Sum(p, "battleCry");
        }

        public static float Rate(Player p, Hero h) => h.bench ? 0 : Sum(p, "quickHands");
        public static float RangeCells(Player p, Hero h) => h.bench ? 0 : Sum(p, "farWatch");
        /// <summary>
        /// Non-boss enemies get 0. Bosses get the summed bossBane power.
        /// </summary>
        public static float BossDamage(Player p, Enemy e) => e.boss ? Sum(p, "bossBane") : 0;
        /// <summary>
        /// Uses the card's extra value, not its power, so one bossBane card can grant both damage
        /// and gold.
        /// </summary>
        public static int BossGold(Player p) => (int)Math.Round(SumExtra(p, "bossBane"));

        /// <summary>Уровень гильдии с учётом усилений connections, в пределах таблицы шансов.</summary>
        public static int GuildLevel(Player p)
        {
            // Tavern level plus rounded connections, clamped to 1..Odds.Length. For example,
            // tavern 3 with connections 2 gives 5, and with only 4 odds rows it gives 4.
            return Math.Max(1, Math.Min(Catalog.Odds.Length, p.tavern + (int)Math.Round(Sum(p, "connections"))));
        }

        public static int GuildMaxLevel(Player p)
        {
            // Starts at 5 plus connections and is capped by Odds.Length, but the outer Max keeps
            // it at 5 or more even when the odds table is shorter than 5.
            return Math.Max(5, Math.Min(Catalog.Odds.Length, 5 + (int)Math.Round(Sum(p, "connections"))));
        }

        /// <summary>Сколько клеток поля добавляют активные усиления seventhSeat.</summary>
        public static int ExtraField(Player p) => (int)Math.Round(Sum(p, "seventhSeat"));

        /// <summary>Сумма power всех карточек seventhSeat каталога — наибольшее возможное расширение поля.</summary>
        public static int MaxExtraField(BalanceDocument d)
        {
            float m = 0;
            foreach (var a in d.augments ?? Array.Empty<AugmentConfig>())
                if (a != null && a.kind == "seventhSeat") m += a.power;
            // Adds up every seventhSeat card in the catalog, whether a player holds it or not, so
            // the result is the largest possible field growth.
            return (int)Math.Round(m);
        }

        /// <summary>Сколько активных усилений find и crown есть в матче.</summary>
        public static int ItemOverflow(Player p) => Count(p, "find") + Count(p, "crown");

        static void Require(bool ok, string path)
        { if (!ok) throw new ArgumentException("Каталог баланса: некорректное поле " + path); }

        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>
        /// Accepts only lowercase ASCII letters, digits and underscores. Null or empty ids fail.
        /// </summary>
        static bool ValidId(string s) => !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_');

        public static void Validate(BalanceDocument d)
        {
            Require(d.augments != null, "augments");
            // An empty catalog passes without any check of augmentRules.
            if (d.augments.Length == 0) return; // усиления выключены целиком — старые сэйвы
            var r = d.augmentRules;
            Require(r != null, "augmentRules");
            // Waves must lie in 1..1000 and strictly increase. Zip pairs each wave with the next
            // one, so [3,6,9] passes and [3,3] fails.
            Require(r.waves != null && r.waves.Length > 0 && r.waves.All(w => w >= 1 && w <= 1000) &&
                r.waves.Zip(r.waves.Skip(1), (a, b) => a < b).All(x => x), "augmentRules.waves (по возрастанию)");
            Require(r.cards != null && r.rerolls != null && r.cards.Length > 0 && r.rerolls.Length == r.cards.Length, "augmentRules.cards/rerolls");
            // One tier per wave, and each tier must be a valid index into cards.
            Require(r.waveTier != null && r.waveTier.Length == r.waves.Length && r.waveTier.All(t => t >= 0 && t < r.cards.Length), "augmentRules.waveTier");
            Require(r.rerolls.All(n => n >= 0 && n <= 10), "augmentRules.rerolls (0–10)");
            Require(r.choiceSeconds >= 0 && r.choiceSeconds <= 120, "augmentRules.choiceSeconds (0–120)");
            for (int i = 0; i < d.augments.Length; i++)
            {
                var a = d.augments[i]; var path = $"augments[{i}]";
                // A null entry fails here, before any of its other fields are read.
                Require(a != null && ValidId(a.id), path + ".id");
                Require(!string.IsNullOrWhiteSpace(a.name) && !string.IsNullOrWhiteSpace(a.description), path + ".name/description");
                Require(Kinds.Contains(a.kind), path + ".kind");
                Require(a.tier >= 0 && a.tier < r.cards.Length, path + ".tier");
                // Power and extra must both be finite and lie in 0..1000.
                Require(Finite(a.power) && a.power >= 0 && a.power <= 1000 && Finite(a.extra) && a.extra >= 0 && a.extra <= 1000, path + ".power/extra");
            }
            // Distinct over ids catches duplicates, which Get would otherwise hide by returning
            // only the first.
            Require(d.augments.Select(a => a.id).Distinct().Count() == d.augments.Length, "augments.id (дубликат)");
            // The base field is 6 cells, so the seventhSeat power across the whole catalog may add
            // at most one cell.
            Require(6 + MaxExtraField(d) <= 7, "augments.seventhSeat (поле больше 7 клеток карты)");
            // Карточек каждого уровня хватает на все волны этого уровня.
            for (int t = 0; t < r.cards.Length; t++)
                Require(d.augments.Count(a => a.tier == t) >= r.cards[t] * Math.Max(1, r.waveTier.Count(x => x == t)),
                    "augments (мало усилений уровня " + t + ")");
        }
    }
}
