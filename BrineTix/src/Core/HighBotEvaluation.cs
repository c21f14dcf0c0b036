/*
 * Scores possible hero lineups for a bot. Coverage estimates how much of the map path a hero's
 * range reaches, Potential adds weighted gains from star upgrades to Strength, and Score combines
 * that with progress toward a race plan picked by ChoosePlan. The constructor builds id lookups
 * and 64 evenly spaced path points. Coverage results are cached by slot, range and attack mode.
 * When Owner is set, augment range is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    internal sealed partial class HighBotEvaluation
    {
        private readonly MapDef map;
        private readonly Dictionary<string, HeroDef> heroes;
        private readonly Dictionary<string, ItemDef> items;
        private readonly int[] counts;
        public Player Owner;
        private readonly Vec[] samples = new Vec[64];
        private readonly Dictionary<(int, float, int), float> coverage = new Dictionary<(int, float, int), float>();
        public HighBotEvaluation(MapDef map)
        {
            this.map = map;
            heroes = Catalog.Heroes.ToDictionary(h => h.id);
            items = Items.All.ToDictionary(i => i.id);
            counts = new int[Balance.Data.races.Length];
            // Each point sits at the middle of one of 64 equal path segments; point 0 is at 1/128
            // of map.length.
            for (int i = 0; i < samples.Length; i++) samples[i] = map.At(map.length * (i + .5f) / samples.Length);
        }

        public const float PotentialWeight = 1.5f;

        /// <summary>
        /// Copies only id, uid, stars, slot, bench and item, so Potential can raise stars without
        /// changing the original hero.
        /// </summary>
        public static Hero Copy(Hero h) => new Hero { id = h.id, uid = h.uid, stars = h.stars, slot = h.slot, bench = h.bench, item = h.item };

        // Прогресс считают по уникальным героям, а не по копиям звезд.
        public static int[] Counts(Hero[] field)
        {
            var result = new int[Balance.Data.races.Length];
            for (int i = 0; i < field.Length; i++)
            {
                bool duplicate = false;
                // Only the first hero with a given id is counted for its race.
                for (int j = 0; j < i; j++) if (field[j].id == field[i].id) duplicate = true;
                if (!duplicate) result[Catalog.Hero(field[i].id).race]++;
            }
            return result;
        }

        /// <summary>
        /// Example: counts {3,1} with plan {2,2} give 2 + 1 = 3.
        /// </summary>
        public static int Progress(Hero[] field, int[] plan)
        {
            int[] counts = Counts(field); int result = 0;
            for (int i = 0; i < counts.Length; i++) result += Math.Min(counts[i], plan[i]);
            return result;
        }

        public float Coverage(Hero h)
        {
            HeroDef def = heroes[h.id];
            var attack = def.attack;
            int mode = attack.kind == AbilityKind.Slow ? 1 : attack.kind == AbilityKind.Execute ? 2 : 0;
            // Range adds def.range to base and star cells, item range and augment range, with the
            // cell amounts multiplied by 1.25.
            float range = def.range
                        + (Balance.Data.baseRangeCells + def.stars.rangeBonusCells[h.stars - 1]) * 1.25f
                        + (h.item == "range" ? items["range"].rangeBonusCells * 1.25f : 0f)
                        + (Owner == null ? 0f : Augments.RangeCells(Owner, h) * 1.25f);
            var key = (h.slot, range, mode);
            // TryGetValue sets cached to 0 on a miss, so the sum below starts from zero. The key
            // has no hero id, so heroes with the same slot, range and mode share one entry.
            if (coverage.TryGetValue(key, out float cached)) return cached;
            for (int i = 0; i < samples.Length; i++)
            {
                if (Vec.Distance(map.slots[h.slot], samples[i]) > range) continue;
                float progress = (i + .5f) / samples.Length;
                // Slow attacks weigh early path points up to 1.3 and execute attacks weigh late
                // points up to 1.15. Example: a slow point at progress 0.25 adds 1.225. After
                // averaging over 64 points the result is between 0 and 1.3.
                cached += mode == 1 ? 1f + .3f * (1f - progress) : mode == 2 ? 1f + .15f * progress : 1f;
            }
            cached /= samples.Length;
            coverage[key] = cached;
            return cached;
        }

        public float Potential(Hero[] field)
        {
            float current = Strength(field), delta = 0f;
            for (int i = 0; i < field.Length; i++)
            {
                if (field[i].stars >= 4) continue;
                // The array copy is shallow, so the changed entry is replaced with a Copy rather
                // than edited in place.
                var next = (Hero[])field.Clone();
                next[i] = Copy(field[i]); next[i].stars++;
                // Gain × 1.5 is halved for each star already held. Example: a gain of 10 adds 15
                // at one star, 7.5 at two and 3.75 at three.
                delta += (Strength(next) - current) * PotentialWeight / (1 << (field[i].stars - 1));
            }
            Strength(field);
            return current + delta;
        }

        public float Score(Hero[] field, int[] plan)
        {
            float potential = Potential(field);
            int progress = 0;
            for (int i = 0; i < counts.Length; i++) progress += Math.Min(counts[i], plan[i]);
            // Example: potential 100 and progress 4 give 100 × 1.48 + 32 = 180.
            return potential * (1 + .12f * progress) + 8 * progress;
        }

        public static int[] ChoosePlan(Player p)
        {
            int races = Balance.Data.races.Length;
            var plans = new List<int[]>();
            int undead = Array.FindIndex(Balance.Data.races, r => r.id == "undead");
            // The plans are 4 of any non-undead race plus 2 undead when that race exists, and then
            // 2 each of every three distinct races.
            if (undead >= 0) for (int race = 0; race < races; race++) if (race != undead)
            {
                var plan = new int[races]; plan[race] = 4; plan[undead] = 2; plans.Add(plan);
            }
            for (int first = 0; first < races; first++) for (int second = first + 1; second < races; second++) for (int third = second + 1; third < races; third++)
            {
                var plan = new int[races]; plan[first] = plan[second] = plan[third] = 2; plans.Add(plan);
            }
            var ownedIds = p.heroes.Select(h => h.id)
                                   .Concat(p.offers.Where(id => !string.IsNullOrEmpty(id)))
                                   .Distinct().ToArray();
            float best = float.MinValue; var bestPlans = new List<int[]>();
            foreach (var plan in plans)
            {
                float reached = 0f;
                for (int race = 0; race < races; race++)
                {
                    // Each owned or offered id of the race is worth 1 + 0.4 × rarity + 0.5 × stars
                    // summed over owned copies. The plan takes the top plan[race] of these values.
                    reached += ownedIds.Where(id => Catalog.Hero(id).race == race)
                                       .Select(id => 1f + .4f * Catalog.Hero(id).rarity + p.heroes.Where(h => h.id == id).Sum(h => .5f * h.stars))
                                       .OrderByDescending(value => value)
                                       .Take(plan[race])
                                       .Sum(value => value);
                }
                // A clearly higher total clears the list, and totals within 0.001 are kept as
                // ties. One tied plan is picked with the player's rng.
                if (reached > best + .001f) { best = reached; bestPlans.Clear(); }
                if (Math.Abs(reached - best) < .001f) bestPlans.Add(plan);
            }
            return bestPlans[Randomness.Range(ref p.rng, bestPlans.Count)];
        }
    }
}
