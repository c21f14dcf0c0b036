/*
 * Computes class and pair bonuses from a player's hero list and the balance data, reading null
 * class or pair lists as empty. Step counts the distinct hero ids of a class on the field, adds
 * Augments.ClassBonus when at least one is present, and returns the highest threshold index
 * reached or -1. The bonus getters index power and extra with that step, which is why Validate
 * requires one value per threshold. A pair is active when all its heroes are on the field, or,
 * with the "partner" augment, when one is on the field and all are owned. The getters return 0 or
 * null when no bonus applies.
 */
using System;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>
    /// thresholds are the counts needed for each step, and power and extra hold one value per step.
    /// A teamFromStep of -1 stops DestroyerRate from ever giving this class's bonus to heroes of
    /// other classes.
    /// </summary>
    [Serializable]
    public sealed class ClassConfig
    {
        public string id; public string name; public string color;
        public string[] heroes = Array.Empty<string>();
        public int[] thresholds = Array.Empty<int>();
        public string bonusType; public string bonusDescription;
        public float[] power = Array.Empty<float>(); public float[] extra = Array.Empty<float>(); public int teamFromStep = -1;
    }

    /// <summary>
    /// power is the bonus amount. extra is read as the health fraction for woundedDamage, as the
    /// cap for overheat, and as the duration for weaken.
    /// </summary>
    [Serializable]
    public sealed class PairConfig
    {
        public string id; public string name; public string bonusType; public string bonusDescription;
        public string[] heroes = Array.Empty<string>();
        public float power; public float extra;
    }

    public static class Marks
    {
        /// <summary>
        /// ControlDuration returns this instead of 1 when a guardians class reaches its top step.
        /// </summary>
        public const float GuardiansControlDuration = 1.3f;

        public static ClassConfig[] Classes => Balance.Data.classes ?? Array.Empty<ClassConfig>();
        public static PairConfig[] Pairs => Balance.Data.pairs ?? Array.Empty<PairConfig>();

        // Класс активен только по героям, стоящим на поле, по одному разу
        // за каждого вида.
        public static int ClassCount(Player p, int cls)
        {
            int count = 0;
            for (int i = 0; i < p.heroes.Count; i++)
            {
                Hero h = p.heroes[i];
                if (h.bench || Catalog.Hero(h.id).classIndex != cls) continue;
                bool duplicate = false;
                // Scans only the earlier heroes, so each on-field id is counted at its first
                // occurrence. For example, two copies of one hero plus one other hero of the class
                // count as 2.
                for (int j = 0; j < i; j++)
                {
                    Hero x = p.heroes[j];
                    if (!x.bench && x.id == h.id) { duplicate = true; break; }
                }
                if (!duplicate) count++;
            }
            return count;
        }

        /// <summary>
        /// For example, with thresholds [2,4,6], three distinct heroes and an augment bonus of 1,
        /// the count is 4 and the step is 1. With no heroes the bonus is not added, so the step
        /// stays -1.
        /// </summary>
        public static int Step(Player p, int cls)
        {
            if (cls < 0 || cls >= Classes.Length) return -1;
            ClassConfig config = Classes[cls];
            int count = ClassCount(p, cls);
            int step = -1;
            if (count > 0) count += Augments.ClassBonus(p, cls);
            // The loop does not stop early. With ascending thresholds, the last one reached is the
            // highest step.
            for (int i = 0; i < config.thresholds.Length; i++)
                if (count >= config.thresholds[i]) step = i;
            return step;
        }
        static bool OnField(Player p, string id)
        {
            for (int i = 0; i < p.heroes.Count; i++)
                if (!p.heroes[i].bench && p.heroes[i].id == id) return true;
            return false;
        }

        /// <summary>
        /// Unlike OnField, this also counts benched heroes.
        /// </summary>
        static bool Owned(Player p, string id)
        {
            for (int i = 0; i < p.heroes.Count; i++) if (p.heroes[i].id == id) return true;
            return false;
        }

        public static bool PairActive(Player p, int pair)
        {
            // A hero whose pairIndex is still -1 lands here and gets no pair.
            if (pair < 0 || pair >= Pairs.Length) return false;
            string[] ids = Pairs[pair].heroes;
            bool both = true, any = false, owned = true;
            for (int i = 0; i < ids.Length; i++)
            {
                bool on = OnField(p, ids[i]);
                both &= on; any |= on;
            }
            // Полная связка — на поле вместе; связующее звено достаёт до тех,
            // у кого связка разорвана (его колода уже собрана — условие выполнено).
            if (both) return true;
            if (!any || !Augments.Has(p, "partner")) return false;
            // Benched copies count as owned, so a pair broken only by benching still activates
            // through the augment.
            for (int i = 0; i < ids.Length; i++) if (!Owned(p, ids[i])) { owned = false; break; }
            return owned;
        }

        /// <summary>
        /// Returns the hero's class only when the hero is on the field, its index is valid, the
        /// bonusType matches and the step is at least 0. In every other case step stays -1 and the
        /// result is null.
        /// </summary>
        static ClassConfig OwnClass(Player p, Hero h, string type, out int step)
        {
            step = -1;
            if (h == null || h.bench) return null;
            int cls = Catalog.Hero(h.id).classIndex;
            if (cls < 0 || cls >= Classes.Length || Classes[cls].bonusType != type) return null;
            step = Step(p, cls);
            return step < 0 ? null : Classes[cls];
        }

        public static float CopyHealth(Player p, Hero h)
        {
            // The guardians bonus reads power, while ControlledDamage reads extra for the same
            // step.
            ClassConfig c = OwnClass(p, h, "guardians", out int step);
            return c != null ? c.power[step] : 0;
        }

        public static float HunterDamage(Player p, Hero h, Enemy e)
        {
            // Бонус охотников действует только против босса и врагов с героем.
            if (!e.boss && string.IsNullOrEmpty(e.heroId)) return 0;
            ClassConfig c = OwnClass(p, h, "hunters", out int step);
            return c != null ? c.power[step] : 0;
        }

        public static int BossGold(Player p)
        {
            int gold = 0;
            for (int i = 0; i < Classes.Length; i++)
            {
                if (Classes[i].bonusType != "hunters") continue;
                int step = Step(p, i);
                // Each class's extra is rounded before summing, using Math.Round's default to-even
                // rule, so 2.5 becomes 2.
                if (step >= 0) gold += (int)System.Math.Round(Classes[i].extra[step]);
            }
            return gold;
        }

        public static bool Controlled(Enemy e, float time)
        {
            // A slow counts only when its power is positive, while a stop or a hold counts on its
            // own.
            return (e.slowUntil > time && e.slowPower > 0) ||
                   e.stoppedUntil > time || e.heldUntil > time;
        }

        public static readonly string[] ClassTypes = { "guardians", "hunters", "destroyers" };
        public static readonly string[] PairTypes = { "bossDamage", "range", "attackSpeed", "woundedDamage", "slowedDamage", "ultimateCharge", "overheat", "weaken" };

        /// <summary>
        /// Returns 0 for an uncontrolled enemy. Otherwise it adds the extra of every guardians
        /// class active for the player.
        /// </summary>
        public static float ControlledDamage(Player p, Enemy e, float time)
        {
            if (!Controlled(e, time)) return 0;
            float damage = 0;
            for (int i = 0; i < Classes.Length; i++)
            {
                if (Classes[i].bonusType != "guardians") continue;
                int step = Step(p, i);
                if (step >= 0) damage += Classes[i].extra[step];
            }
            return damage;
        }

        public static float ControlDuration(Player p)
        {
            for (int i = 0; i < Classes.Length; i++)
            {
                ClassConfig c = Classes[i];
                // Skipping classes with no thresholds matters here: Length - 1 would be -1 and
                // would match Step's "no step" result.
                if (c.bonusType != "guardians" || c.thresholds.Length == 0) continue;
                if (Step(p, i) == c.thresholds.Length - 1)
                    return GuardiansControlDuration;
            }
            return 1;
        }

        public static bool IsDestroyer(Hero h)
        {
            if (h == null) return false;
            int cls = Catalog.Hero(h.id).classIndex;
            return cls >= 0 && cls < Classes.Length && Classes[cls].bonusType == "destroyers";
        }

        /// <summary>
        /// For each destroyers class with a step, the bonus is kills times power, capped at extra.
        /// For example, power 0.02, extra 0.3 and 10 kills give 0.2, while 20 kills hit the 0.3
        /// cap.
        /// </summary>
        public static float DestroyerRate(Player p, Hero h)
        {
            if (h.bench || p.destroyerKills <= 0) return 0;
            float speed = 0;
            int own = Catalog.Hero(h.id).classIndex;
            for (int i = 0; i < Classes.Length; i++)
            {
                ClassConfig c = Classes[i];
                if (c.bonusType != "destroyers") continue;
                int step = Step(p, i);
                if (step < 0) continue;
                // Свой разрушитель всегда получает полный бонус своего шага;
                // командный — всем с шагом teamFromStep и выше.
                if (own == i ||
                    (c.teamFromStep >= 0 && step >= c.teamFromStep))
                    speed += Math.Min(c.extra[step], p.destroyerKills * c.power[step]);
            }
            return speed;
        }

        public static PairConfig ActivePair(Player p, Hero h)
        {
            if (h == null || h.bench) return null;
            int pair = Catalog.Hero(h.id).pairIndex;
            return PairActive(p, pair) ? Pairs[pair] : null;
        }

        static float PairValue(Player p, Hero h, string type)
        {
            PairConfig c = ActivePair(p, h);
            return c != null && c.bonusType == type ? c.power : 0;
        }

        public static float PairRate(Player p, Hero h) { return PairValue(p, h, "attackSpeed"); }
        public static float PairRangeCells(Player p, Hero h) { return PairValue(p, h, "range"); }
        /// <summary>
        /// Rounds with Math.Round's default to-even rule, so 1.5 and 2.5 both become 2.
        /// </summary>
        public static int UltimateReduction(Player p, Hero h)
        {
            return (int)Math.Round(PairValue(p, h, "ultimateCharge"));
        }

        /// <summary>
        /// Only bossDamage, woundedDamage and slowedDamage give damage here; the other pair types
        /// are read through their own getters.
        /// </summary>
        public static float PairDamage(Player p, Hero h, Enemy e, float time)
        {
            PairConfig c = ActivePair(p, h);
            if (c == null) return 0;
            switch (c.bonusType)
            {
                case "bossDamage": return e.boss ? c.power : 0;
                // The health check is strict. With extra 0.5 and maxHp 1000, hp 499 gets the bonus
                // and hp 500 does not.
                case "woundedDamage": return e.hp < e.maxHp * c.extra ? c.power : 0;
                case "slowedDamage": return e.slowUntil > time && e.slowPower > 0 ? c.power : 0;
                default: return 0;
            }
        }

        public static float Overheat(Player p, Hero h)
        {
            PairConfig c = ActivePair(p, h);
            // For example, power 0.05, extra 0.25 and 8 hits on the same target give min(0.25,
            // 0.4) = 0.25.
            return c != null && c.bonusType == "overheat" ? Math.Min(c.extra, h.sameTargetHits * c.power) : 0;
        }

        public static void Weaken(Player p, Hero h, Enemy e, float time)
        {
            PairConfig c = ActivePair(p, h);
            if (c == null || c.bonusType != "weaken") return;
            // Both fields are overwritten on each call, so the latest weaken sets the power and
            // the duration restarts at time + extra.
            e.weakUntil = time + c.extra; e.weakPower = c.power;
        }

        public static float WeakenDamage(Enemy e, float time)
        {
            return e.weakUntil > time ? e.weakPower : 0;
        }

        /// <summary>
        /// A benched hero gets 0; otherwise the destroyer, pair and augment rate fractions are
        /// added.
        /// </summary>
        public static float RateFraction(Player p, Hero h)
        {
            return h.bench ? 0 : DestroyerRate(p, h) + PairRate(p, h) + Augments.Rate(p, h);
        }

        /// <summary>
        /// Null classes or pairs are allowed and read as empty. Each class needs ascending
        /// thresholds from 1 and a power and extra value per threshold, since Step indexes them.
        /// </summary>
        public static void Validate(BalanceDocument d)
        {
            var classes = d.classes ?? Array.Empty<ClassConfig>();
            var pairs = d.pairs ?? Array.Empty<PairConfig>();
            for (int i = 0; i < classes.Length; i++)
            {
                var c = classes[i]; string p = "classes[" + i + "]";
                Require(c != null && ValidId(c.id), p + ".id");
                Require(!string.IsNullOrWhiteSpace(c.name) && !string.IsNullOrWhiteSpace(c.bonusDescription), p + ".name/bonusDescription");
                // The color must be exactly six hex digits with no prefix character.
                Require(c.color != null && c.color.Length == 6 && c.color.All(Uri.IsHexDigit), p + ".color (6 hex-символов)");
                Require(ClassTypes.Contains(c.bonusType), p + ".bonusType");
                Require(c.heroes != null && c.heroes.Length > 0 && c.heroes.All(h => d.heroes.Any(x => x.id == h)), p + ".heroes");
                // Zip pairs each threshold with the next one to require a strict rise, so [1,3,3]
                // fails.
                Require(c.thresholds != null && c.thresholds.Length > 0 && c.thresholds[0] >= 1 &&
                    c.thresholds.Zip(c.thresholds.Skip(1), (a, b) => a < b).All(x => x), p + ".thresholds (по возрастанию от 1)");
                // power and extra may be longer than thresholds; every value must be finite and
                // within 0..1000.
                Require(c.power != null && c.extra != null && c.power.Length >= c.thresholds.Length && c.extra.Length >= c.thresholds.Length &&
                    c.power.Concat(c.extra).All(f => Finite(f) && f >= 0 && f <= 1000), p + ".power/extra");
                Require(c.teamFromStep >= -1 && c.teamFromStep < c.thresholds.Length, p + ".teamFromStep");
            }
            // The duplicate id check runs after the per-class checks, so a null entry has already
            // thrown before c.id is read here.
            Require(classes.Select(c => c.id).Distinct().Count() == classes.Length, "classes.id (дубликат)");
            for (int i = 0; i < pairs.Length; i++)
            {
                var x = pairs[i]; string p = "pairs[" + i + "]";
                Require(x != null && ValidId(x.id), p + ".id");
                Require(!string.IsNullOrWhiteSpace(x.name) && !string.IsNullOrWhiteSpace(x.bonusDescription), p + ".name/bonusDescription");
                Require(PairTypes.Contains(x.bonusType), p + ".bonusType");
                // A pair needs at least two different ids, and each must exist in the hero list.
                Require(x.heroes != null && x.heroes.Length >= 2 && x.heroes.Distinct().Count() == x.heroes.Length &&
                    x.heroes.All(h => d.heroes.Any(y => y.id == h)), p + ".heroes (два разных героя и больше)");
                Require(Finite(x.power) && x.power >= 0 && x.power <= 1000 && Finite(x.extra) && x.extra >= 0 && x.extra <= 1000, p + ".power/extra");
            }
            Require(pairs.Select(x => x.id).Distinct().Count() == pairs.Length, "pairs.id (дубликат)");
        }

        /// <summary>
        /// Throws on the first failing field, so only one problem is reported per call.
        /// </summary>
        static void Require(bool ok, string path)
        {
            if (!ok) throw new ArgumentException("Каталог баланса: некорректное поле " + path);
        }

        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        static bool ValidId(string s)
        {
            // Only lowercase ASCII letters, digits and underscore are allowed.
            return !string.IsNullOrEmpty(s) && s.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_');
        }
    }
}
