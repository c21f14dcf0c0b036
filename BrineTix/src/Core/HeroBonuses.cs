/*
 * Works out how much a hero's damage and attack rate grow from items, race alliances, nearby
 * auras, augments, marks and race-haste passives, then turns those bonuses into numbers and
 * Russian text for display. DamageFraction, RateFraction and SkillRateFraction add fractions
 * together. Describe works out the same sources one at a time, multiplying each by base attack or
 * rate to get absolute gains and a text block for each source. Benched heroes get no aura,
 * alliance or haste bonus, but their own damage and elf items still count in the fractions.
 * Distance checks compare map.slots positions against item radiusCells multiplied by 1.25.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineTix.Core
{
    public static class HeroBonuses
    {
        /// <summary>
        /// Counts the player's non-benched heroes that hold the given item and whose slot lies
        /// within that item's radiusCells × 1.25 of h's slot. With includeSelf true, h counts
        /// itself when it holds the item, so a crown holder gets its own crown bonus. Describe
        /// passes false so the aura part stays apart from the own-item part. Example: h and one
        /// nearby ally both hold totems, so true gives 2 and false gives 1.
        /// </summary>
        public static int AuraCount(Player p, Hero h, MapDef map, string item, bool includeSelf = true)
        {
            if (h.bench) return 0;
            return p.heroes.Count(source => !source.bench
                                            && (includeSelf || source.uid != h.uid)
                                            && source.item == item
                                            && Vec.Distance(map.slots[source.slot], map.slots[h.slot]) <= Items.Get(item).radiusCells * 1.25f);
        }

        public static float ItemDamage(Hero h)
        {
            // Only the damage and alliance items add a flat damage fraction here; the holder's own
            // crown bonus reaches it through AuraCount instead.
            if (h.item != "damage" && h.item != "alliance") return 0f;
            return Items.Get(h.item).damageBonus;
        }

        // Фракция скорости атаки собственного предмета героя.
        public static float ItemRate(Hero h)
        {
            // The holder's own totem and crown speed also come through AuraCount with includeSelf.
            if (h.item != "elf") return 0f;
            return Items.Get(h.item).attackSpeedBonus;
        }

        public static float Alliance(Player p, Hero h, string type)
        {
            // Gives the race bonus only when the race's bonusType equals the requested type, so
            // lowHealthDamage and doubleAttack races add nothing to these stat fractions.
            if (h.bench || Balance.Data.races[Catalog.Hero(h.id).race].bonusType != type) return 0f;
            return p.Bonus(Catalog.Hero(h.id).race);
        }

        /// <summary>
        /// Plain sum of fractions. Example: with a crown damageBonus of 0.1, h holding a crown plus
        /// one other crown holder in range gives 0.2 from the aura term.
        /// </summary>
        public static float DamageFraction(Player p, Hero h, MapDef map)
            => Augments.Damage(p, h) + ItemDamage(h) + Alliance(p, h, "damage") + AuraCount(p, h, map, "crown") * Items.Get("crown").damageBonus;

        public static float RateFraction(Player p, Hero h, MapDef map)
            => Marks.RateFraction(p, h) + ItemRate(h) + Alliance(p, h, "attackSpeed") + AuraCount(p, h, map, "totem") * Items.Get("totem").attackSpeedBonus + AuraCount(p, h, map, "crown") * Items.Get("crown").attackSpeedBonus;

        /// <summary>
        /// Takes the single strongest RaceHaste passive among non-benched heroes of h's race, h
        /// included, that meet the passive's minStars; passives are not added together. Then it
        /// adds the power of every buff of h that has not expired by time. Example: passives 0.2
        /// and 0.3 plus a 0.1 buff give 0.4.
        /// </summary>
        public static float SkillRateFraction(Player p, Hero h, float time = 0f)
        {
            if (h.bench) return 0f;
            var haste = 0f;
            foreach (var source in p.heroes.Where(x => !x.bench))
            {
                var sourceDef = Catalog.Hero(source.id);
                var passive = sourceDef.passive;
                if (passive == null || source.stars < passive.minStars || passive.kind != AbilityKind.RaceHaste || sourceDef.race != Catalog.Hero(h.id).race) continue;
                haste = Math.Max(haste, passive.power);
            }
            return haste + h.buffs.Where(b => b.expires > time).Sum(b => b.power);
        }

        /// <summary>
        /// Uses the same filter as SkillRateFraction but also skips zero-power passives, and
        /// returns the hero giving the strongest haste, with its power as the out value. If no hero
        /// qualifies, or h is benched, it returns null with power 0.
        /// </summary>
        public static Hero RaceHasteSource(Player p, Hero h, out float power)
        {
            power = 0f; Hero best = null;
            if (h.bench) return null;
            var race = Catalog.Hero(h.id).race;
            foreach (var source in p.heroes.Where(x => !x.bench))
            {
                var sourceDef = Catalog.Hero(source.id); var passive = sourceDef.passive;
                if (passive == null || source.stars < passive.minStars || passive.kind != AbilityKind.RaceHaste || sourceDef.race != race || passive.power <= 0f) continue;
                // On equal power h itself wins whatever its position in the list, so a hero whose
                // haste matches another's reports the haste as its own.
                if (best == null || passive.power > power || (passive.power == power && source.uid == h.uid)) { best = source; power = passive.power; }
            }
            return best;
        }

        public static float OwnSkillRateFraction(Player p, Hero h, float time = 0f)
        {
            if (h.bench) return 0f;
            Hero source = RaceHasteSource(p, h, out float power);
            // Race haste counts here only when h is the chosen source; haste from another hero is
            // shown as aura rate in Describe instead.
            return (source != null && source.uid == h.uid ? power : 0f) + h.buffs.Where(b => b.expires > time).Sum(b => b.power);
        }

        /// <summary>
        /// Absolute gains are base stat × fraction. Auras are counted without h, because h's own
        /// crown or totem goes into the item lines. So itemAttack + auraAttack matches the crown
        /// term of DamageFraction. Haste is split into skillRate when it is h's own and auraRate
        /// when it comes from another hero.
        /// </summary>
        public static HeroBonusDisplay Describe(Player p, Hero h, MapDef map, float time = 0f)
        {
            HeroDef def = Catalog.Hero(h.id);
            var display = new HeroBonusDisplay();
            display.health = HeroMetrics.Health(h);
            display.attack = HeroMetrics.BaseDamage(h);
            display.rate = HeroMetrics.BaseRate(h);
            // Divides def.range by the same 1.25 factor, then adds the star bonus indexed by stars
            // − 1, so stars must be at least 1.
            display.range = def.range / 1.25f + def.stars.rangeBonusCells[h.stars - 1];
            // The holder's own crown counts only when h is not benched, matching AuraCount's bench
            // rule; ItemDamage counts even on the bench.
            display.itemAttack = display.attack * (ItemDamage(h) + (!h.bench && h.item == "crown" ? Items.Get("crown").damageBonus : 0));
            display.itemRate = display.rate * (ItemRate(h) + (!h.bench && h.item == "totem" ? Items.Get("totem").attackSpeedBonus : 0) + (!h.bench && h.item == "crown" ? Items.Get("crown").attackSpeedBonus : 0));
            display.itemRange = h.item == "range" ? Items.Get("range").rangeBonusCells : 0f;
            display.allianceAttack = display.attack * Alliance(p, h, "damage");
            display.allianceRate = display.rate * Alliance(p, h, "attackSpeed");
            display.auraAttack = display.attack * AuraCount(p, h, map, "crown", false) * Items.Get("crown").damageBonus;
            Hero raceSource = RaceHasteSource(p, h, out float raceHastePower);
            bool externalHaste = raceSource != null && raceSource.uid != h.uid;
            display.auraRate = display.rate * (AuraCount(p, h, map, "totem", false) * Items.Get("totem").attackSpeedBonus
                                               + AuraCount(p, h, map, "crown", false) * Items.Get("crown").attackSpeedBonus
                                               + (externalHaste ? raceHastePower : 0f));
            display.marksRate = display.rate * Marks.RateFraction(p, h);
            display.marksAttack = display.attack * Augments.Damage(p, h);
            float skill = OwnSkillRateFraction(p, h, time);
            display.skillRate = display.rate * skill;
            if (display.skillRate > 0f) display.skillText = "Навыки: +" + Percent(skill) + " баз. скорости атаки. База — " + N(display.rate) + " атак/с." + Delta(0, display.skillRate, 0);

            ItemDef item = Items.Get(h.item);
            // Because && binds tighter than ||, totem, crown and destruction text is shown only
            // for a hero on the field, while other items show even on the bench. Items.Get returns
            // null for an unknown id, which skips the text.
            if (item != null && HasEffect(item) && (item.id != "totem" && item.id != "crown" && item.id != "destruction" || !h.bench))
                display.itemText = item.name + "\n" + item.description + Delta(display.itemAttack, display.itemRate, display.itemRange);

            RaceConfig race = Balance.Data.races[def.race];
            float bonusValue = h.bench ? 0f : p.Bonus(def.race);
            if (bonusValue > 0f)
            {
                // An unknown bonusType gives an empty line, and the alliance text is then left
                // empty.
                string line = race.bonusType == "damage" ? "+" + Percent(bonusValue) + " урона."
                    : race.bonusType == "attackSpeed" ? "+" + Percent(bonusValue) + " скорости атаки."
                    : race.bonusType == "lowHealthDamage" ? "+" + Percent(bonusValue) + " урона по целям с HP ниже " + Percent(race.lowHealthThreshold) + "."
                    : race.bonusType == "doubleAttack" ? Percent(bonusValue) + " шанс двойной атаки."
                    : "";
                if (line != "")
                {
                    // The count from p.RaceShown goes through HeroesOnField, and its out flag is
                    // stored as allianceBlood.
                    display.allianceText = race.name + " · " + HeroesOnField(p.RaceShown(def.race, out bool blood)) + "\n" + line + Delta(display.allianceAttack, display.allianceRate, 0);
                    display.allianceBlood = blood;
                }
            }

            var lines = new List<string>();
            // Lists every other field hero whose crown, totem or destruction is in range and has
            // an effect. Destruction adds a text line but no stat gain.
            foreach (Hero other in p.heroes.Where(source => !source.bench && source.uid != h.uid))
            {
                ItemDef otherItem = Items.Get(other.item);
                if (h.bench || otherItem == null || !(other.item == "crown" || other.item == "totem" || other.item == "destruction")) continue;
                if (!HasEffect(otherItem) || Vec.Distance(map.slots[other.slot], map.slots[h.slot]) > otherItem.radiusCells * 1.25f) continue;
                lines.Add(Catalog.Hero(other.id).name + " — " + otherItem.name + "\n" + otherItem.description);
            }

            if (externalHaste)
            {
                HeroDef sourceDef = Catalog.Hero(raceSource.id);
                lines.Add(sourceDef.name + " — " + SkillPresentation.Name(sourceDef, SkillSlot.Passive) + "\n" + SkillPresentation.Describe(sourceDef, SkillSlot.Passive));
            }
            // Blocks are separated by blank lines, and the stat gain line is added only when at
            // least one aura block exists.
            display.auraText = string.Join("\n\n", lines) + (lines.Count > 0 ? Delta(display.auraAttack, display.auraRate, 0) : "");
            return display;
        }

        public static string HeroesOnField(int count)
        {
            // Russian plural choice: ends in 1 but not 11 takes the first form, ends in 2–4 but
            // not 12–14 takes the second, anything else the third. Examples: 21 → герой, 22 →
            // героя, 12 → героев.
            int d = count % 10, m = count % 100;
            return count + (d == 1 && m != 11 ? " герой" : d >= 2 && d <= 4 && (m < 12 || m > 14) ? " героя" : " героев") + " на поле";
        }

        /// <summary>
        /// Up to two decimals using ru-RU formatting, which writes a comma decimal separator, so
        /// 1.5 becomes "1,5".
        /// </summary>
        private static string N(float value) => value.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));

        /// <summary>
        /// Example: 0.125 becomes "12,5%".
        /// </summary>
        private static string Percent(float value) => N(value * 100f) + "%";

        /// <summary>
        /// Only positive parts are listed; with none it returns an empty string, so callers can
        /// always append the result.
        /// </summary>
        private static string Delta(float attack, float rate, float range)
        {
            var values = new List<string>();
            if (attack > 0f) values.Add("атака +" + N(attack));
            if (rate > 0f) values.Add("скорость +" + N(rate) + " атак/с");
            if (range > 0f) values.Add("радиус +" + N(range) + " кл.");
            return values.Count == 0 ? "" : "\nПрибавка к характеристикам: " + string.Join(", ", values) + ".";
        }

        /// <summary>
        /// True only when the value that item's mechanic uses is not neutral: zero for bonuses,
        /// chances and the undead multiplier, and 1 for the wolf and fate multipliers. Double
        /// always counts, and any other id, consumables included, gives false.
        /// </summary>
        private static bool HasEffect(ItemDef item) => item.id switch
        {
            "damage" or "hunter" or "alliance" or "first" or "seal" or "destruction" => item.damageBonus > 0f,
            "totem" or "elf" => item.attackSpeedBonus > 0f,
            "crown" => item.damageBonus > 0f || item.attackSpeedBonus > 0f,
            "range" => item.rangeBonusCells > 0f,
            "undead" => item.multiplier > 0f,
            "wolf" => item.multiplier != 1f,
            "chain" => item.chance > 0f && item.multiplier > 0f,
            "fate" => item.chance > 0f && item.multiplier != 1f,
            "double" => true,
            _ => false
        };
    }

    /// <summary>
    /// Holds absolute stat gains from Describe plus the text blocks, with each text left empty when
    /// it does not apply.
    /// </summary>
    public sealed class HeroBonusDisplay
    {
        public float health;
        public float attack;
        public float rate;
        public float range;
        public float itemAttack;
        public float itemRate;
        public float itemRange;
        public float allianceAttack;
        public float allianceRate;
        public float auraAttack;
        public float auraRate;
        public float skillRate;
        public float marksRate;
        public float marksAttack;
        /// <summary>
        /// Range gain is kept apart and is not part of either total.
        /// </summary>
        public float AttackBonus => itemAttack + allianceAttack + auraAttack + marksAttack;
        public float RateBonus => itemRate + allianceRate + auraRate + skillRate + marksRate;
        public bool allianceBlood;
        public string itemText = "", allianceText = "", auraText = "", skillText = "";
    }
}
