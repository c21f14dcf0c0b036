using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    internal sealed partial class HighBotEvaluation
    {
        /// <summary>
        /// Stand-in targets for the bonuses that depend on the enemy: a plain one and a boss, both
        /// at full health.
        /// </summary>
        private static readonly Enemy Plain = new Enemy { hp = 1, maxHp = 1 }, Boss = new Enemy { boss = true, hp = 1, maxHp = 1 };
        private static readonly List<AugmentPick> NoAugments = new List<AugmentPick>();
        private readonly Player board = new Player();
        private readonly float bossShare = BossShare();

        /// <summary>
        /// Share of the waves' health that bosses carry: a boss counts bossHealthMultiplier plain
        /// enemies and comes every bossEveryWaves-th wave or by the random chance. With the
        /// defaults (5, every 3rd, 0.13, 8 enemies) it is about 0.17.
        /// </summary>
        private static float BossShare()
        {
            var w = Balance.Data.enemies.waves;
            float every = w.bossEveryWaves > 0 ? 1f / w.bossEveryWaves : 0f;
            float often = Math.Min(1f, every + (1f - every) * w.randomBossChance);
            return often * w.bossHealthMultiplier / Math.Max(1f, w.baseCount - 1 + w.bossHealthMultiplier);
        }

        /// <summary>
        /// A scratch player standing for the draft field, so the match's own bonus rules
        /// (HeroBonuses, Marks, Player.Bonus) read the draft instead of the live board. Only an
        /// owner lends its augments and its bench, which partner pairs count as owned.
        /// Destroyers are valued at a full wave of kills, since their count restarts every wave.
        /// </summary>
        private Player Board(Hero[] field)
        {
            board.heroes.Clear();
            board.heroes.AddRange(field);
            if (Owner != null) board.heroes.AddRange(Owner.heroes.Where(h => h.bench && !field.Any(f => f.uid == h.uid)));
            board.augments = Owner != null ? Owner.augments : NoAugments;
            board.destroyerKills = Balance.Data.enemies.waves.baseCount;
            return board;
        }

        /// <summary>
        /// Expected damage per second the field puts on the road; it also leaves the field's
        /// race counts (unique heroes) in counts for Score. Each fielded hero adds its damage ×
        /// attack rate with the match's own bonus fractions, times the targets its attack reaches
        /// and its extra hits, the boss share for target bonuses, and its Coverage of the road.
        /// </summary>
        public float Strength(Hero[] field)
        {
            var p = Board(field);
            Array.Clear(counts, 0, counts.Length);
            float total = 0f;
            for (int i = 0; i < field.Length; i++)
            {
                Hero h = field[i];
                HeroDef def = heroes[h.id];
                if (Array.FindIndex(field, x => x.id == h.id) == i) counts[def.race]++;
                if (h.bench) continue;
                var attack = def.attack;
                var race = Balance.Data.races[def.race];
                float alliance = p.Bonus(def.race);
                float damage = HeroMetrics.BaseDamage(h) * (1f + HeroBonuses.DamageFraction(p, h, map));
                // Timed buffs are left out (time beyond every expiry): they end before the next wave.
                float rate = HeroMetrics.BaseRate(h) * (1f + HeroBonuses.RateFraction(p, h, map) + HeroBonuses.SkillRateFraction(p, h, float.MaxValue));
                // The struck target, plus chain's extra targets at power or splash's nearest neighbour.
                float hits = attack.damageMultiplier + (attack.kind == AbilityKind.Chain ? attack.power * attack.targets
                    : attack.kind == AbilityKind.Splash ? attack.damageMultiplier : 0f);
                // Health-threshold bonuses count for the share of a target's health below the threshold.
                if (attack.kind == AbilityKind.Execute) hits *= 1f + (attack.power - 1f) * attack.threshold;
                if (race.bonusType == "lowHealthDamage") hits *= 1f + alliance * race.lowHealthThreshold;
                if (race.bonusType == "doubleAttack") hits *= 1f + alliance;
                var pair = Marks.ActivePair(p, h);
                if (pair != null && pair.bonusType == "woundedDamage") hits *= 1f + pair.power * Math.Min(1f, pair.extra);
                hits *= ItemHits(p, h, rate);
                hits *= (1f - bossShare) * Against(p, h, Plain) + bossShare * Against(p, h, Boss);
                total += damage * rate * hits * Coverage(h);
            }
            return total;
        }

        /// <summary>Extra damage the hero's own item and a destruction aura add, as a factor.</summary>
        private float ItemHits(Player p, Hero h, float rate)
        {
            float factor = HeroBonuses.AuraCount(p, h, map, "destruction") > 0 ? 1f + items["destruction"].damageBonus : 1f;
            if (string.IsNullOrEmpty(h.item) || !items.TryGetValue(h.item, out var item)) return factor;
            // Wolf boosts one attack in each cooldown; undead poisons once a cooldown besides the attacks.
            float perCooldown = Math.Max(1f, rate * item.cooldown);
            switch (item.id)
            {
                case "double": return factor * (1f + 1f / Math.Max(1, item.every));
                case "fate": return factor * (1f + item.chance * (item.multiplier - 1f));
                case "wolf": return factor * (1f + (item.multiplier - 1f) / perCooldown);
                case "undead": return factor * (1f + item.multiplier / Math.Max(0.01f, rate * item.cooldown));
                case "chain": return factor * (1f + item.chance * item.targets * item.multiplier);
                default: return factor;
            }
        }

        /// <summary>The hit multiplier against one kind of target, as Simulation.Hit applies it.</summary>
        private float Against(Player p, Hero h, Enemy e)
        {
            float item = h.item == "hunter" && !e.boss ? items["hunter"].damageBonus : h.item == "seal" && e.boss ? items["seal"].damageBonus : 0f;
            return (1f + item) * (1f + Marks.HunterDamage(p, h, e)) * (1f + Marks.PairDamage(p, h, e, 0f)) * (1f + Augments.BossDamage(p, e));
        }
    }
}
