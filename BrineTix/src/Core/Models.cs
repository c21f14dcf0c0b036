/*
 * Holds data types and small rule helpers. ItemDef stores an item's tuning, writes its Russian
 * description and checks its ranges. Items finds items in balance data and rolls random ones with
 * rarity odds that depend on the wave. MaintenanceInfo and MaintenanceRules turn UTC time strings
 * into a maintenance phase, which decides whether matches open and which update notice to show.
 * BalanceNotes picks note text by locale, falling back to other locales.
 */
using System;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class ItemDef
    {
        public string id;
        public string name;
        public int rarity;
        public int sellPrice;
        public int heroRarity;
        /// <summary>
        /// multiplier defaults to 1, as do every, targets and cooldown below.
        /// </summary>
        public float damageBonus, attackSpeedBonus, rangeBonusCells, radiusCells, chance, multiplier = 1f;
        public int every = 1, targets = 1;
        public float cooldown = 1f;
        public bool consumable, randomHero;

        private static string N(float value) => value.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        private static string P(float value) => N(value * 100f) + "%";
        /// <summary>
        /// Ids with no case of their own, such as gift, summon and mercy, fall to hero-granting
        /// text that indexes Catalog.Rarities by heroRarity.
        /// </summary>
        public string description => id switch
        {
            "damage" or "alliance" => "+" + P(damageBonus) + " урона владельца.",
            "range" => "+" + N(rangeBonusCells) + " клетки радиуса атаки.",
            "hunter" => "+" + P(damageBonus) + " урона обычным врагам.",
            "first" => "Первая атака новой цели: +" + P(damageBonus) + " урона.",
            "totem" => "Союзники в радиусе " + N(radiusCells) + " клетки: +" + P(attackSpeedBonus) + " скорости.",
            "elf" => "+" + P(attackSpeedBonus) + " скорости атаки.",
            "undead" => "Враги в радиусе " + N(radiusCells) + " клетки: " + P(multiplier) + " урона героя каждые " + N(cooldown) + " с.",
            "wolf" => "Каждые " + N(cooldown) + " с: атака с " + P(multiplier) + " урона.",
            "destruction" => "Атаки союзников в радиусе " + N(radiusCells) + " клетки: защита цели −" + P(damageBonus) + ".",
            "double" => "Каждая " + every + "-я атака: двойной удар.",
            "seal" => "+" + P(damageBonus) + " урона боссам.",
            "chain" => P(chance) + " шанс: ещё " + targets + " цели с " + P(multiplier) + " урона." + (radiusCells > 0 ? " Радиус: " + N(radiusCells) + " клетки." : ""),
            "crown" => "Союзники в радиусе " + N(radiusCells) + " клетки: +" + P(damageBonus) + " урона, +" + P(attackSpeedBonus) + " скорости.",
            "fate" => P(chance) + " шанс атаки с " + P(multiplier) + " урона.",
            _ => (randomHero ? "Случайный герой: " : "Выберите героя: ") + Catalog.Rarities[heroRarity] + "."
        };

        /// <summary>
        /// Throws ArgumentException naming the first check that fails.
        /// </summary>
        public void Validate()
        {
            void Require(bool ok, string field)
            {
                if (!ok) throw new ArgumentException("Предмет " + id + ": " + field);
            }

            Require(!string.IsNullOrWhiteSpace(name), nameof(name));
            Require(rarity >= 0 && rarity < 4, nameof(rarity));
            Require(sellPrice >= 0 && sellPrice <= 1000000, nameof(sellPrice));
            // Reflection checks every public float field to be finite and within 0–100000, so a
            // new float field is covered automatically. Tighter limits follow below.
            foreach (var field in typeof(ItemDef).GetFields())
            {
                if (field.FieldType != typeof(float)) continue;
                float value = (float)field.GetValue(this);
                Require(!float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 100000f, field.Name);
            }
            Require(chance <= 1f, "chance 0–1");
            Require(every >= 1 && every <= 10000, "every 1–10000");
            Require(targets >= 1 && targets <= 1000, "targets 1–1000");
            Require(cooldown >= .1f && cooldown <= 100000f, "cooldown >= 0.1 seconds");
            Require(radiusCells <= 100f && rangeBonusCells <= 100f, "radius 0–100 cells");
            Require(heroRarity >= 0 && heroRarity < 4, "heroRarity 0–3");
            // consumable must be true exactly for gift, summon and mercy.
            Require(consumable == (id == "gift" || id == "summon" || id == "mercy"), "consumable does not match mechanic");
        }
    }

    public static class Items
    {
        public const int Capacity = 15;

        public static ItemDef[] All => Balance.Data.items;
        public static ItemDef Get(string id)
            => System.Linq.Enumerable.FirstOrDefault(All, i => i.id == id);
        public static int Sell(string id) => Get(id).sellPrice;
        public static readonly string[] RequiredIds =
        {
            "damage", "range", "hunter", "first", "totem", "alliance", "elf", "undead", "wolf",
            "gift", "destruction", "summon", "double", "seal", "chain", "mercy", "crown", "fate"
        };

        /// <summary>
        /// Percent weights for rarities 0–3, each row adding to 100, in wave bands below 4, 4–6,
        /// 7–9, 10–18 and 19 and up. A new array is made on each call, so the overload below may
        /// change it.
        /// </summary>
        public static int[] Odds(int wave) => wave < 4 ? new[] { 80, 18, 2, 0 }
            : wave < 7 ? new[] { 65, 27, 7, 1 }
            : wave < 10 ? new[] { 50, 32, 15, 3 }
            : wave < 19 ? new[] { 35, 35, 24, 6 }
            : new[] { 20, 35, 35, 10 };

        public static int[] Odds(int wave, int minRarity)
        {
            int[] odds = Odds(wave);
            for (int i = 0; i < odds.Length && i < minRarity; i++) odds[i] = 0;
            // If the minimum removes every weight, the top rarity gets weight 1. Example: wave 2
            // with minRarity 3 turns {80,18,2,0} into {0,0,0,1}.
            if (System.Linq.Enumerable.Sum(odds) == 0) odds[odds.Length - 1] = 1;
            return odds;
        }

        public static string Roll(ref uint seed, int wave, int minRarity = 0)
        {
            int rarity = Randomness.Weighted(ref seed, minRarity > 0 ? Odds(wave, minRarity) : Odds(wave));
            var choices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(All, i => i.rarity == rarity));
            // Rarity 3 weighs fate at 10 and the others at 45 each, while lower rarities pick
            // evenly. Both draws advance seed.
            return choices[rarity == 3 ? Randomness.Weighted(ref seed, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(choices, i => i.id == "fate" ? 10 : 45))) : Randomness.Range(ref seed, choices.Length)].id;
        }
    }

    [Serializable]
    public sealed class MaintenanceInfo
    {
        public string startsAt = "", endsAt = "", closesAt = "", note = "";
        public bool ended;

        public bool Scheduled => !string.IsNullOrEmpty(startsAt) && !string.IsNullOrEmpty(endsAt) && !ended;

        /// <summary>
        /// Strings with no zone are read as UTC and the result is converted to UTC.
        /// </summary>
        public static bool TryTime(string value, out DateTime utc)
            => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                                 System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out utc);

        /// <summary>
        /// SpecifyKind only relabels the value, so a local time would be printed as if it were UTC.
        /// </summary>
        public static string Stamp(DateTime utc)
            => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class MaintenanceRules
    {
        public const int DefaultCloseMinutes = 20;

        public static MaintenancePhase Phase(MaintenanceInfo info, DateTime nowUtc)
        {
            // Order matters: end, then start, then the optional closesAt. A missing or unreadable
            // closesAt never gives Closed, and unreadable start or end times give None.
            if (info == null || !info.Scheduled
                || !MaintenanceInfo.TryTime(info.startsAt, out DateTime starts)
                || !MaintenanceInfo.TryTime(info.endsAt, out DateTime ends)) return MaintenancePhase.None;
            if (nowUtc >= ends) return MaintenancePhase.Over;
            if (nowUtc >= starts) return MaintenancePhase.Active;
            if (MaintenanceInfo.TryTime(info.closesAt, out DateTime closes) && nowUtc >= closes) return MaintenancePhase.Closed;
            return MaintenancePhase.Announced;
        }

        public static bool MatchesOpen(MaintenanceInfo info, DateTime nowUtc)
        {
            MaintenancePhase phase = Phase(info, nowUtc);
            // Matches open in the None, Announced and Over phases.
            return phase != MaintenancePhase.Closed && phase != MaintenancePhase.Active;
        }

        public static DateTime CloseAt(DateTime nowUtc, DateTime startsUtc, TimeSpan lead)
        {
            DateTime close = startsUtc - lead;
            // Example: start 12:00 with a 20-minute lead at 11:50 now gives 11:50.
            return close < nowUtc ? nowUtc : close;
        }

        public static UpdateNotice Notice(bool incompatible, MaintenanceInfo info, DateTime nowUtc)
        {
            if (!incompatible) return UpdateNotice.None;
            MaintenancePhase phase = Phase(info, nowUtc);
            if (phase == MaintenancePhase.Announced || phase == MaintenancePhase.Closed || phase == MaintenancePhase.Active)
                return UpdateNotice.ServerUpdating;
            return UpdateNotice.UpdateRequired;
        }

        public static int MinutesUntil(DateTime nowUtc, DateTime atUtc)
        {
            double value = (atUtc - nowUtc).TotalMinutes;
            // Rounds up, and the 1e-9 keeps exact whole minutes from moving up through floating
            // error. Example: 90 seconds gives 2, and past times give 0.
            return value <= 0 ? 0 : (int)Math.Ceiling(value - 1e-9);
        }
    }

    [Serializable]
    public sealed class BalanceNote
    {
        public string locale = "";
        public string text = "";
    }

    [Serializable]
    public sealed class BalanceNotes
    {
        public static readonly string[] Locales = { "ru", "en", "zh-Hans", "vi", "ja" };
        public const int MaxTextLength = 4000;

        public string version = "", publishedAt = "";
        public BalanceNote[] notes = Array.Empty<BalanceNote>();

        public string For(string locale)
        {
            string Find(string code)
            {
                if (notes == null) return null;
                foreach (var n in notes) if (n != null && n.locale == code && !string.IsNullOrWhiteSpace(n.text)) return n.text;
                return null;
            }
            // Uses the first non-blank note for the locale, then en, then ru, and otherwise an
            // empty string.
            return Find(locale) ?? Find("en") ?? Find("ru") ?? "";
        }
    }
}
