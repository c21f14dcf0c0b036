/*
 * Holds the data records for heroes and maps, and the formulas that turn a hero's definition and
 * star level into combat numbers. MapDef checks its grid size and route when it is built and sums
 * the route length once. At then maps a distance along the route to a point, and RoadRanking and
 * PlacementOrder are worked out on first read and cached. Hero, AbilityState, buffs, statuses,
 * zones and strikes are mutable serializable records with no logic of their own. HeroMetrics looks
 * up the hero's definition by id on every call and indexes star tables with stars - 1, converting
 * cells to world units at 1.25 per cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>
    /// A point on the ground plane, using x and z. Lerp does not clamp t, so values outside 0..1
    /// extrapolate; for example, Lerp((0,0),(4,2),0.5) gives (2,1).
    /// </summary>
    [Serializable] public struct Vec
    {
        public float x, z;
        public Vec(float x, float z) { this.x = x; this.z = z; }
        public static float Distance(Vec a, Vec b) { return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)); }
        public static Vec Lerp(Vec a, Vec b, float t) { return new Vec(a.x + (b.x - a.x) * t, a.z + (b.z - a.z) * t); }
    }

    /// <summary>
    /// A fixed hero definition. The constructor sets the descriptive and base stat fields, while
    /// the star table, ability configs and class and pair indexes keep their defaults until set
    /// elsewhere.
    /// </summary>
    public sealed class HeroDef
    {
        public string id, name, ability, role, description, ultimate, model;
        public int race, rarity;
        public float damage, rate, range, hp;
        public StarConfig stars = new StarConfig();
        /// <summary>
        /// When this holds exactly four values, BaseDamage reads the damage for the star level from
        /// here instead of multiplying damage by the star multiplier.
        /// </summary>
        public float[] damageByStars = Array.Empty<float>();
        public AbilityConfig attack, passive, ultimateSkill;
        public AbilityConfig[] skills = Array.Empty<AbilityConfig>();
        // Индексы класса и связки в Marks.Classes/Marks.Pairs.
        public int classIndex = -1;
        public int pairIndex = -1;
        public HeroDef(string id, string name, int race, int rarity, float damage, float rate, float range, string ability, string role, string description, string ultimate, string model)
        {
            this.id = id; this.name = name; this.race = race; this.rarity = rarity; this.damage = damage; this.rate = rate; this.range = range; this.ability = ability; this.role = role; this.description = description; this.ultimate = ultimate; this.model = model;
        }
    }

    // Карта матча. width/height — размер сетки в клетках.
    public sealed class MapDef
    {
        /// <summary>
        /// The checks run in order: grid size first, then at least two route points and non-null
        /// slots, then every segment. !(d &gt; 0) also rejects NaN, because any comparison with NaN
        /// is false. Zero-length segments are rejected because At divides by each segment length.
        /// </summary>
        public MapDef(string id, string name, Vec[] path, Vec[] slots, int width = 8, int height = 8, Vec[] obstacles = null, bool freePlacement = false)
        {
            if (!GridMaps.ValidDimensions(width, height)) throw new ArgumentException("Некорректные размеры карты");
            this.width = width; this.height = height;
            if (path == null || path.Length < 2 || slots == null) throw new ArgumentException("Некорректные данные карты");
            for (int i = 1; i < path.Length; i++)
                if (!(Vec.Distance(path[i - 1], path[i]) > 0) || float.IsInfinity(Vec.Distance(path[i - 1], path[i])))
                    throw new ArgumentException("Некорректный сегмент маршрута");
            this.id = id; this.name = name; this.path = path; this.slots = slots;
            this.obstacles = obstacles ?? Array.Empty<Vec>();
            this.freePlacement = freePlacement;
            // The total route length is summed once here. RoadSamples uses it to choose its sample
            // count.
            for (int i = 1; i < path.Length; i++) length += Vec.Distance(path[i - 1], path[i]);
        }
        public string id, name;
        public Vec[] path;
        public Vec[] slots;
        public float length;
        public readonly int width;            // клетки по X
        public readonly int height;           // клетки по Z
        public readonly bool freePlacement;
        public readonly Vec[] obstacles;
        /// <summary>
        /// Both caches stay null until RoadRanking or PlacementOrder is first read, and after that
        /// the same array is returned every time.
        /// </summary>
        int[] roadRanking;
        int[] placementOrder;


        // Слоты по близости к дороге: сначала по числу точек пути в радиусе
        // 2.5, затем 3.75; при равенстве — по индексу слота.
        public int[] RoadRanking => roadRanking ??= Enumerable.Range(0, slots.Length)
            .Select(i => new { i, tight = RoadSamples(slots[i], 2.5f), wide = RoadSamples(slots[i], 3.75f) })
            .OrderByDescending(t => t.tight).ThenByDescending(t => t.wide).ThenBy(t => t.i)
            .Select(t => t.i)
            .ToArray();

        /// <summary>
        /// Samples the route every 0.2 units starting at distance 0, using at least one sample, and
        /// counts the samples strictly inside the radius. For example, a route of length 10 gives
        /// 50 samples at 0, 0.2 … 9.8, so the end point itself is not sampled.
        /// </summary>
        int RoadSamples(Vec point, float radius)
        {
            int steps = Math.Max(1, (int)(length * 5));
            int count = 0;
            for (int i = 0; i < steps; i++)
                if (Vec.Distance(point, At(i * .2f)) < radius) count++;
            return count;
        }

        // При свободной расстановке — по близости к дороге, иначе по порядку слотов.
        public int[] PlacementOrder => placementOrder ??= freePlacement
            ? RoadRanking
            : Enumerable.Range(0, slots.Length).ToArray();

        /// <summary>
        /// Walks the segments and subtracts each length until the remaining distance fits. A
        /// negative distance clamps to the first point, and a distance past the end returns the
        /// last point. For example, with route (0,0),(3,0),(3,4) and distance 5, the first segment
        /// leaves 2, then t = 2/4 gives (3,2).
        /// </summary>
        public Vec At(float distance)
        {
            for (int i = 1; i < path.Length; i++)
            {
                // This local shadows the field of the same name and holds only the current
                // segment's length.
                float length = Vec.Distance(path[i - 1], path[i]);
                if (distance <= length) return Vec.Lerp(path[i - 1], path[i], Math.Max(0, distance) / length);
                distance -= length;
            }
            return path[path.Length - 1];
        }
    }

    [Serializable] public sealed class AbilityState
    {
        public AbilityKind kind;
        public int slot, counter, stacks;
        public float hasteUntil; public bool used; public float nextTime = -1;
        public List<TargetHits> targets = new List<TargetHits>();
    }
    [Serializable] public sealed class HeroBuff
    {
        public int source, slot; public AbilityKind kind; public float power, expires;
    }
    [Serializable] public sealed class EnemyStatus
    {
        public int source, slot; public AbilityKind kind; public float power, expires, nextTick, interval, damage;
    }
    [Serializable] public sealed class GroundZone
    {
        public int uid, owner; public Vec position; public float starts, expires, nextTick, interval, damage, radius;
        public bool landed, abyss, exploded;
        public float distance, startLength, endLength, blast;
        public int ticks, tickCount;
    }
    [Serializable] public sealed class PendingStrike
    {
        public int owner, target, cast, index, count; public float time, damage;
    }
    /// <summary>
    /// Mutable state for one hero in a match. stars starts at 1, which the HeroMetrics tables read
    /// as index 0. item starts empty, so the checks against "range" stay false until an item is
    /// set.
    /// </summary>
    [Serializable]
    public sealed class Hero
    {
        public int ultimateCharge; public bool ultimateUnlocked;
        public int uid;
        public string id;
        public int slot, stars = 1, attacks, hits;
        public bool bench;
        public int lastTarget = -1, sameTargetHits;
        public float cooldown, hasteUntil, nextPulse, nextSpecial, nextItem; public string item = ""; public List<int> hitTargets = new List<int>();
        public List<TargetHits> targetHits = new List<TargetHits>();
        public bool bossStrikeUsed; public bool resurrection;
        public List<AbilityState> abilityStates = new List<AbilityState>();
        public List<HeroBuff> buffs = new List<HeroBuff>();
        public List<int> ultimateTargets = new List<int>();
    }
    public static class HeroMetrics
    {
        /// <summary>
        /// With stars 2 and no four-value table, the result is damage times damageMultipliers[1];
        /// with a four-value table it is damageByStars[1].
        /// </summary>
        public static float BaseDamage(Hero h) { HeroDef d = Catalog.Hero(h.id); return d.damageByStars != null && d.damageByStars.Length == 4 ? d.damageByStars[h.stars - 1] : d.damage * Catalog.Hero(h.id).stars.damageMultipliers[h.stars - 1]; }
        /// <summary>
        /// World range is the hero's range plus the base and star bonus cells converted at 1.25,
        /// plus the item's cells when the item is "range". For example, range 2.5, one base cell
        /// and no bonus give 3.75.
        /// </summary>
        public static float Range(Hero h) { return Catalog.Hero(h.id).range + (Balance.Data.baseRangeCells + Catalog.Hero(h.id).stars.rangeBonusCells[h.stars - 1]) * 1.25f + (h.item == "range" ? Items.Get("range").rangeBonusCells * 1.25f : 0); }
        public static float Health(Hero h) { return Catalog.Hero(h.id).hp * Catalog.Hero(h.id).stars.hpMultipliers[h.stars - 1]; }
        public static float BaseRate(Hero h) { return Catalog.Hero(h.id).rate * (1 + Catalog.Hero(h.id).stars.attackSpeedBonuses[h.stars - 1]); }
        /// <summary>
        /// Unlike RangeInCells, this divides only the definition's range by 1.25 and leaves out
        /// baseRangeCells. The two results therefore differ by exactly baseRangeCells.
        /// </summary>
        public static float DisplayRangeInCells(Hero h) { return Catalog.Hero(h.id).range / 1.25f + Catalog.Hero(h.id).stars.rangeBonusCells[h.stars - 1] + (h.item == "range" ? Items.Get("range").rangeBonusCells : 0); }
        public static float RangeInCells(Hero h) { return Range(h) / 1.25f; }
        /// <summary>
        /// Falls back to the hero's own range when there is no summon config or minionRangeCells is
        /// not positive, which includes NaN. Otherwise the minion cells replace the definition's
        /// range and star bonus, while the base cells and the range item still apply.
        /// </summary>
        public static float MinionRange(Hero h, AbilityConfig summon)
        {
            return summon == null || !(summon.minionRangeCells > 0)
                ? Range(h)
                : (summon.minionRangeCells + Balance.Data.baseRangeCells) * 1.25f + (h.item == "range" ? Items.Get("range").rangeBonusCells * 1.25f : 0);
        }
    }
    [Serializable] public sealed class DamageRecord
    {
        public int uid; public int stars; public string heroId = ""; public double wave, total; public int waveSlot = -1;
    }
}
