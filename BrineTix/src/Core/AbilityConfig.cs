/*
 * Holds one ability's tuning as a serializable value object: Basic builds the five attack presets
 * by name, Copy clones a configuration, and Validate checks it before use. Validate(SkillSlot)
 * first runs the general checks in Validate(bool), passing true only for the Attack slot, and then
 * tests the kind against that slot's allowed list. Every check throws ArgumentException at the
 * first failure, so a bad configuration never passes partly checked.
 */
using System;
using System.Linq;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class AbilityConfig
    {
        public AbilityKind kind;
        public string name = "";
        public float power = 1f;
        public float duration;
        public float cooldown;
        public float radius;
        public float chance = 1f;
        public float threshold;
        public float releaseFraction = 0.49295774f;
        public float flightSeconds = 0.45f;
        public float damageMultiplier = 1f;
        public float damageCap;
        public int maxStacks = 1;
        // Отдельные значения для босса.
        public float bossPower = -1f;
        /// <summary>
        /// The boss fields default to -1, the lowest value Validate accepts for them. bossThreshold
        /// is also capped at 1, and so is bossPower for the slow and health-share kinds.
        /// </summary>
        public float bossDuration = -1f;
        public float bossThreshold = -1f;
        // Собственный радиус миньона в клетках, задаётся только призыву.
        public float minionRangeCells;
        /// <summary>
        /// minStars must lie in 1..4, and an attack must keep it at exactly 1.
        /// </summary>
        public int minStars = 1;
        public int every = 1;
        public int targets = 1;
        /// <summary>
        /// MemberwiseClone gives an independent copy here because every field is a value type or an
        /// immutable string.
        /// </summary>
        public AbilityConfig Copy() => (AbilityConfig)MemberwiseClone();
        public static AbilityConfig Basic(string name) => name switch
        {
            "pierce" => new AbilityConfig{kind=AbilityKind.Pierce},
            "slow" => new AbilityConfig{kind=AbilityKind.Slow,power=.35f,duration=1.5f},
            "splash" => new AbilityConfig{kind=AbilityKind.Splash,radius=.85f},
            "chain" => new AbilityConfig{kind=AbilityKind.Chain,power=.7f,radius=2.5f,targets=2},
            "execute" => new AbilityConfig{kind=AbilityKind.Execute,power=2f,threshold=.3f},
            _ => throw new ArgumentException("Неизвестная атака: "+name),
        };
        /// <summary>
        /// Lowercases the enum name, so Pierce gives "pierce", which is the same key Basic accepts
        /// for that preset.
        /// </summary>
        public string AttackName => kind.ToString().ToLowerInvariant();
        public void Validate(SkillSlot slot)
        {
            Validate(slot==SkillSlot.Attack);
            // Push and Summon appear in both the Passive and Ultimate lists, so either slot
            // accepts them.
            var valid = slot switch
            {
                SkillSlot.Attack=> kind<=AbilityKind.Execute,
                SkillSlot.Passive=> new[]{AbilityKind.TargetHaste,AbilityKind.ExtraSlowTargets,AbilityKind.PeriodicHaste,AbilityKind.RaceHaste,AbilityKind.Push,AbilityKind.Plague,AbilityKind.Poison,AbilityKind.NormalDamage,AbilityKind.BossStrike,AbilityKind.Summon,AbilityKind.DoubleAttack,AbilityKind.RandomStrike,AbilityKind.ExtraTarget,AbilityKind.MarkDamage,AbilityKind.ExtraDamageSlow,AbilityKind.Finisher}.Contains(kind),
                SkillSlot.Ultimate=> new[]{AbilityKind.AreaDamage,AbilityKind.GroundFire,AbilityKind.AreaStun,AbilityKind.WaveHaste,AbilityKind.AreaSlow,AbilityKind.HealthStrike,AbilityKind.TimedHaste,AbilityKind.RaceStackHaste,AbilityKind.GlobalStun,AbilityKind.GlobalDamageStun,AbilityKind.Push,AbilityKind.Summon,AbilityKind.Abyss}.Contains(kind),
                _=>false,
            };
            if(!valid)throw new ArgumentException("Механика "+kind+" не поддерживается в слоте "+slot);
        }
        public void Validate(bool attack)
        {
            // Relies on the enum order: every kind up to Execute is an attack and every kind after
            // it is not. IsDefined rejects cast numbers that fall outside the enum.
            var basic = Enum.IsDefined(typeof(AbilityKind),kind) && (attack ? kind<=AbilityKind.Execute : kind>AbilityKind.Execute);
            if(!basic)throw new ArgumentException("Неверный тип способности: "+kind);
            // The && binds before ||, so the minStars == 1 rule applies only to attacks, while the
            // other bounds apply to every kind.
            if (attack && minStars != 1 || minStars<1 || minStars>4 || every<1 || every>100_000 || targets<1 || targets>1_000)
                throw new ArgumentException("Неверные звёзды/счётчик/число целей: "+kind);
            foreach (var value in new[] { power, duration, cooldown, radius, chance, threshold, damageMultiplier, damageCap, releaseFraction, flightSeconds, minionRangeCells })
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > 100_000)
                    throw new ArgumentException("Неверный параметр способности: " + kind);
            foreach (var value in new[] { bossPower, bossDuration, bossThreshold })
                if (float.IsNaN(value) || float.IsInfinity(value) || value < -1 || value > 100_000)
                    throw new ArgumentException("Неверное исключение для босса: " + kind);
            // A positive minion range is allowed only for Summon, and never above 100 cells.
            if (minionRangeCells > 100 || minionRangeCells > 0 && kind != AbilityKind.Summon)
                throw new ArgumentException("Собственный радиус миньона (0–100 кл.) задаётся только призыву: " + kind);
            if (maxStacks < 0 || maxStacks > 100_000)
                throw new ArgumentException("Неверный предел стаков: " + kind);
            var fraction = kind is AbilityKind.Slow or AbilityKind.AreaSlow or AbilityKind.ExtraSlowTargets or AbilityKind.ExtraDamageSlow;
            var healthFraction = kind is AbilityKind.Plague or AbilityKind.Poison or AbilityKind.HealthStrike;
            // releaseFraction, bossThreshold, chance and threshold are capped at 1 for every kind.
            // power and bossPower are capped at 1 only for the slow and health-share kinds flagged
            // above.
            if (releaseFraction > 1 || bossThreshold > 1 || chance > 1 || threshold > 1 || (fraction || healthFraction) && (power > 1 || bossPower > 1))
                throw new ArgumentException("Доля должна быть от 0 до 1: " + kind);
            // Kinds that act on a timer need a cooldown of at least 0.01 seconds. For every other
            // kind a zero cooldown passes.
            if ((kind is AbilityKind.PeriodicHaste or AbilityKind.GlobalPulse or AbilityKind.RandomStrike or AbilityKind.GroundFire or AbilityKind.Abyss or AbilityKind.Poison or AbilityKind.Summon) && cooldown < .01f)
                throw new ArgumentException("Интервал должен быть не меньше 0,01 с: " + kind);
        }
    }
}
