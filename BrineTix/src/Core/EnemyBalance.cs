/*
 * Holds the serialized enemy balance: nine enemy types, wave growth formulas and boss resistances.
 * EnemyBalanceConfig.Validate rejects out-of-range settings by throwing ArgumentException with a
 * field label. EnemyWaveConfig turns a wave number into an enemy count, health, speed, spawn
 * interval and a weak/medium/strong group. Health and Speed scale these by an EnemyTypeConfig's
 * multipliers and, for bosses, by the boss multipliers. BossRulesConfig weakens an ability against
 * bosses unless the ability sets its own boss value. Group and SpawnInterval rely on the non-zero
 * cycle lengths and positive base speed that Validate enforces.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class EnemyTypeConfig
    {
        /// <summary>
        /// Validate requires the nine species to be exactly 0–8, so species / 3 puts types 0–2, 3–5
        /// and 6–8 into groups 0, 1 and 2, the same values EnemyWaveConfig.Group returns.
        /// </summary>
        public int species;
        public string name;

        /// <summary>Группа типа: по три вида в каждой группе.</summary>
        public int Group => species / 3;
        /// <summary>
        /// Validate allows 0.01–100 here and 0.01–20 for the speed multiplier below.
        /// </summary>
        public float healthMultiplier = 1f;
        public float speedMultiplier = 1f;
    }

    [Serializable]
    public sealed class EnemyWaveConfig
    {
        /// <summary>
        /// The formula result in SpawnInterval is raised to this floor; a result from the
        /// StudySpawnInterval hook is not.
        /// </summary>
        public const float MinSpawnInterval = 0.7f;
        /// <summary>
        /// When set, SpawnInterval returns this delegate's result for (config, wave, heroCopy) and
        /// skips both the speed formula and the MinSpawnInterval floor.
        /// </summary>
        internal static Func<EnemyWaveConfig, int, bool, float> StudySpawnInterval;

        public float baseHealth = 42;
        public float healthGrowthPercent = 16;
        public float baseSpeed = 25;
        public float speedPerWave = 0.65f;
        public float maxSpeedIncrease = 35;
        public int baseCount = 8;
        public int maxExtraCount = 24;
        public float extraCountPerWave = 1.3f;
        public float spawnInterval = 1.05f;
        /// <summary>
        /// These three lengths make up one Group cycle; Validate requires each to be at least 1.
        /// </summary>
        public int weakWaves = 3;
        public int mediumWaves = 3;
        public int strongWaves = 3;
        /// <summary>
        /// TreasurerRules.Candidate skips waves divisible by this number when it is positive; the
        /// Validate message treats 0 as random bosses only.
        /// </summary>
        public int bossEveryWaves = 3;
        public float randomBossChance = 0.13f;
        public float bossHealthMultiplier = 5;
        public float bossSpeedMultiplier = 0.72f;
        public int normalLeakDamage = 1;
        public int bossLeakDamage = 5;
        /// <summary>
        /// HeroHealthMultiplier stays at ×1 up to and including this wave.
        /// </summary>
        public int heroHealthGrowthAfterWave = 10;
        public float heroHealthGrowthPercent = 10;

        /// <summary>Множитель HP копий героя: после заданной волны растёт на заданный процент за каждую волну.</summary>
        public float HeroHealthMultiplier(int wave)
        {
            // The exponent is clamped at 0: with the defaults, wave 10 gives 1.1^0 = 1 and wave 12
            // gives 1.1^2 = 1.21.
            return (float)Math.Pow(1f + heroHealthGrowthPercent / 100f, Math.Max(0, wave - heroHealthGrowthAfterWave));
        }

        /// <summary>Интервал появления врагов: сокращается с ростом скорости, но не ниже MinSpawnInterval.</summary>
        public float SpawnInterval(int wave, bool heroCopy = false)
        {
            if (StudySpawnInterval != null)
                return StudySpawnInterval(this, wave, heroCopy);
            // The interval shrinks in proportion to SpeedFactor growth: the defaults give 1.05 ×
            // 25.65 / 38 ≈ 0.709 at wave 20, while wave 60 gives 1.05 × 25.65 / 60 ≈ 0.449, which
            // is raised to 0.7. heroCopy only reaches the hook.
            return (float)Math.Max(MinSpawnInterval,
                spawnInterval * SpeedFactor(1) / SpeedFactor(wave));
        }

        /// <summary>
        /// Группа врагов волны по циклу: 0 — слабые, 1 — средние, 2 — сильные.
        /// </summary>
        public int Group(int wave)
        {
            // One cycle is the sum of the three group lengths, 9 with the defaults.
            var cycle = weakWaves + mediumWaves + strongWaves;
            // This is the zero-based place in the cycle: wave 1 → 0, wave 4 → 3 (medium), wave 7 →
            // 6 (strong), wave 10 → 0 again. For wave 0 the C# remainder is −1, which still lands
            // in the weak group.
            var position = (wave - 1) % cycle;
            if (position < weakWaves) return 0;
            return position < weakWaves + mediumWaves ? 1 : 2;
        }

        public int Count(int wave)
        {
            // The extra count is capped before truncation: wave 5 adds (int)6.5 = 6 for 14
            // enemies, and from wave 19 (24.7 capped to 24) the count stays at 32.
            return baseCount + (int)Math.Min(maxExtraCount, wave * extraCountPerWave);
        }

        public float Health(int wave, EnemyTypeConfig enemy, bool boss)
        {
            // Growth compounds from wave 1: the defaults give 42 at wave 1 and 42 × 1.16² ≈ 56.5
            // at wave 3. The result is then multiplied by the type multiplier, and by 5 for a
            // boss.
            var growth = baseHealth * Math.Pow(1.0 + healthGrowthPercent / 100.0, wave - 1);
            return (float)(growth * enemy.healthMultiplier * (boss ? bossHealthMultiplier : 1f));
        }

        public float Speed(int wave, EnemyTypeConfig enemy, bool boss)
        {
            var value = baseSpeed + Math.Min(maxSpeedIncrease, wave * speedPerWave);
            // This uses the same base as SpeedFactor but divides it by 40, so wave 1 with the
            // defaults moves at 25.65 / 40 ≈ 0.64 before type multipliers; a boss gets 0.72 of
            // that.
            return value / 40f * enemy.speedMultiplier * (boss ? bossSpeedMultiplier : 1f);
        }

        /// <summary>
        /// Базовая скорость волны с ограниченным приростом.
        /// </summary>
        public double SpeedFactor(int wave)
        {
            // This is the raw, unscaled speed that SpawnInterval uses as a ratio. The increase
            // stops once wave × speedPerWave passes maxSpeedIncrease, at wave 54 with the
            // defaults.
            return baseSpeed + Math.Min(maxSpeedIncrease, wave * speedPerWave);
        }
    }

    [Serializable]
    public sealed class BossRulesConfig
    {
        public float controlDurationMultiplier = 0.25f;
        public float slowPowerMultiplier = 0.5f;
        public float pushDistanceMultiplier = 0.25f;
        public float hpDamageMultiplier = 0.2f;
        public float executeThreshold = 0.02f;
        public float controlImmunitySeconds = 2f;

        /// <summary>Длительность контроля босса: явное значение типа или ослабленная длительность.</summary>
        public float Duration(AbilityConfig a)
        {
            // A bossDuration of 0 or more overrides the scaling, and a negative value falls back
            // to it: a 4-second effect lasts 4 × 0.25 = 1 second on a boss.
            return a.bossDuration >= 0 ? a.bossDuration : a.duration * controlDurationMultiplier;
        }

        /// <summary>Сила замедления босса.</summary>
        public float Slow(AbilityConfig a)
        {
            // The same rule applies with bossPower: a negative bossPower halves power by default.
            return a.bossPower >= 0 ? a.bossPower : a.power * slowPowerMultiplier;
        }

        /// <summary>Сила отталкивания босса.</summary>
        public float Push(AbilityConfig a)
        {
            // When bossPower is negative, push scales the ability radius, not its power.
            return a.bossPower >= 0 ? a.bossPower : a.radius * pushDistanceMultiplier;
        }

        /// <summary>Мгновенный HP-урон боссу.</summary>
        public float HpDamage(AbilityConfig a)
        {
            // A negative bossPower gives a fifth of power with the default multiplier.
            return a.bossPower >= 0 ? a.bossPower : a.power * hpDamageMultiplier;
        }
    }

    [Serializable]
    public sealed class EnemyBalanceConfig
    {
        /// <summary>
        /// Отказ настроек с явной причиной: битый баланс не должен попадать в игру.
        /// </summary>
        public void Validate()
        {
            // Throws on the first failed rule, so each call reports only one problem.
            void Require(bool ok, string field)
            {
                if (!ok)
                    throw new ArgumentException("Баланс врагов: " + field);
            }

            // Passes only a finite value inside the closed range, and appends that range to the
            // message.
            void Number(float value, float min, float max, string field)
            {
                Require(!float.IsNaN(value)
                        && !float.IsInfinity(value)
                        && value >= min && value <= max,
                    field + " (" + min + "–" + max + ")");
            }

            // bossRules and waves are checked before their fields are read, so a missing section
            // raises the labelled ArgumentException rather than a NullReferenceException.
            Require(bossRules != null, "сопротивления боссов отсутствуют");
            Number(bossRules.controlDurationMultiplier, 0f, 1f, "длительность контроля босса");
            Number(bossRules.slowPowerMultiplier, 0f, 1f, "замедление босса");
            Number(bossRules.pushDistanceMultiplier, 0f, 1f, "отталкивание босса");
            Number(bossRules.hpDamageMultiplier, 0f, 1f, "HP-урон босса");
            Number(bossRules.executeThreshold, 0f, 1f, "порог добивания босса");
            Number(bossRules.controlImmunitySeconds, 0f, 60f, "иммунитет босса (с)");

            // There must be exactly nine types whose sorted species equal 0..8, so each species
            // appears once and three types fall into each wave group.
            Require(types != null && types.Length == 9, "нужны 9 исходных типов");
            Require(types.All(t => t != null) && types.Select(t => t.species).OrderBy(n => n).SequenceEqual(Enumerable.Range(0, 9)),
                "ID типов должны быть уникальны: 0–8");
            foreach (var t in types)
            {
                Require(!string.IsNullOrWhiteSpace(t.name), "название типа " + t.species);
                Number(t.healthMultiplier, 0.01f, 100f, "здоровье ×, тип " + t.species);
                Number(t.speedMultiplier, 0.01f, 20f, "скорость ×, тип " + t.species);
            }

            Require(waves != null, "настройки волн отсутствуют");
            var w = waves;
            Number(w.baseHealth, 0.01f, 10000000f, "базовое HP");
            Number(w.healthGrowthPercent, 0f, 100f, "рост HP за волну (%)");
            Number(w.heroHealthGrowthPercent, 0f, 100f, "рост HP копий за волну (%)");
            Require(w.heroHealthGrowthAfterWave >= 0 && w.heroHealthGrowthAfterWave <= 1000, "начало роста HP копий: после волны 0–1000");
            Number(w.baseSpeed, 0.01f, 1000f, "базовая скорость");
            Number(w.speedPerWave, 0f, 100f, "рост скорости");
            Number(w.maxSpeedIncrease, 0f, 1000f, "предел прироста скорости");
            Require(w.baseCount >= 1 && w.baseCount <= 200 && w.maxExtraCount >= 0 && w.maxExtraCount <= 200, "количество: база 1–200, прирост 0–200");
            Number(w.extraCountPerWave, 0f, 100f, "прирост количества");
            Number(w.spawnInterval, 0.05f, 60f, "интервал появления на 1-й волне");
            Require(w.weakWaves >= 1 && w.weakWaves <= 1000 && w.mediumWaves >= 1 && w.mediumWaves <= 1000 && w.strongWaves >= 1 && w.strongWaves <= 1000,
                "длина каждой группы: 1–1000 волн");
            Require(w.bossEveryWaves >= 0 && w.bossEveryWaves <= 1000, "босс каждые N волн: 0–1000 (0 = только случайно)");
            Number(w.randomBossChance, 0f, 1f, "случайный босс");
            Number(w.bossHealthMultiplier, 0.01f, 100f, "HP босса ×");
            Number(w.bossSpeedMultiplier, 0.01f, 20f, "скорость босса ×");
            Require(w.normalLeakDamage >= 1 && w.normalLeakDamage <= 1000 && w.bossLeakDamage >= 1 && w.bossLeakDamage <= 1000, "урон кристаллу: 1–1000");
        }

        public EnemyTypeConfig[] types;
        public EnemyWaveConfig waves = new EnemyWaveConfig();
        public BossRulesConfig bossRules = new BossRulesConfig();
    }
}
