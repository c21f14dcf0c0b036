/*
 * Builds the Russian player-facing text for hero abilities from their AbilityConfig. Get maps a
 * slot to the hero's config, Name falls back to a generic label, and Describe switches on the
 * ability kind to assemble a sentence from the config's numbers, adding [boss] variants computed
 * by BossRulesConfig. The helpers N, P and D format every number, percentage and damage value in
 * one ru-RU style. The two-argument Describe supplies the hero's attack config and the boss rules
 * from Balance.Data to the full overload.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core {
    /// <summary>
    /// Общий слой текста способностей героев: имена и описания строятся
    /// по их конфигурации и правилам боссов.
    /// </summary>
    public static class SkillPresentation {
        /// <summary>
        /// Formats with up to three decimals and the ru-RU culture, so 1.5 becomes "1,5" and 2
        /// becomes "2".
        /// </summary>
        static string N(float n) {
            return n.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"));
        }

        /// <summary>
        /// Treats the value as a fraction: 0.25 becomes "25%".
        /// </summary>
        static string P(float n) {
            return N(n * 100f) + "%";
        }

        /// <summary>
        /// Damage multipliers are shown as percentages, so 1.2 becomes "120% урона".
        /// </summary>
        static string D(float n) {
            return P(n) + " урона";
        }

        public static AbilityConfig Get(HeroDef h, SkillSlot slot) {
            // Passive and Attack map to their own configs; any other slot value reads
            // ultimateSkill.
            return slot == SkillSlot.Passive ? h.passive : slot == SkillSlot.Attack ? h.attack : h.ultimateSkill;
        }

        public static int UnlockStars(HeroDef h, SkillSlot slot) {
            // A missing config counts as unlocked from 1 star.
            return Get(h, slot)?.minStars ?? 1;
        }

        public static string Name(HeroDef h, SkillSlot slot) {
            AbilityConfig a = Get(h, slot);
            // A null config, or a blank or whitespace name, falls back to a generic label for the
            // slot.
            if (!string.IsNullOrWhiteSpace(a?.name)) return a.name;
            return slot == SkillSlot.Passive ? "Пассивная способность" : slot == SkillSlot.Attack ? "Обычная атака" : "Ультимативная способность";
        }

        public static string Describe(HeroDef h, SkillSlot slot) {
            // Passes the hero's attack config because ExtraTarget reads its threshold and power,
            // and takes the boss rules from Balance.Data for the [boss] values.
            return Describe(Get(h, slot), slot, h.attack, Balance.Data.enemies.bossRules);
        }

        /// <summary>Подробное описание слота. Все числа берутся из конфигурации
        /// способности и правил боссов.</summary>
        public static string Describe(AbilityConfig a, SkillSlot slot, AbilityConfig attack,
            BossRulesConfig b) {
            if (a == null) return "Способность не задана.";
            // The shared fragments are built before the switch whether or not a kind uses them;
            // each case picks the ones it needs.
            string damage = D(a.damageMultiplier), area = N(a.radius) + " кл.", time = N(a.duration) + " с";
            // A negative bossDuration means no boss override, so the normal duration is shown for
            // bosses too.
            string slowDuration = time + " ([boss] " + N(a.bossDuration >= 0f ? a.bossDuration : a.duration) + " с)";
            // Boss slow strength is taken from b.Slow(a) rather than a.power; stuns below use
            // b.Duration(a) in the same way.
            string slow = "замедляет на " + P(a.power) + " ([boss] " + P(b.Slow(a)) + ") на " + slowDuration;
            string stun = "останавливает на " + time + " ([boss] " + N(b.Duration(a)) + " с)";
            // The cap suffix appears only for a positive damageCap and is appended by Plague,
            // Poison and HealthStrike.
            string cap = a.damageCap > 0f ? ", не более " + D(a.damageCap) : "";
            string normalOnly = "Урон одинаков для обычных врагов и боссов.";
            string body;
            switch (a.kind) {
                case AbilityKind.Pierce:
                    body = "Передняя цель получает " + damage + ".";
                    break;
                case AbilityKind.Slow:
                    body = "Основная цель получает " + damage + "; " + slow + ". " + normalOnly;
                    break;
                case AbilityKind.Splash:
                    body = "Основная цель и враги в " + area + " от неё получают по " + damage + ".";
                    break;
                case AbilityKind.Chain:
                    // Extra targets take a.power as their damage multiplier, not damageMultiplier,
                    // and a.targets sets how many are hit.
                    body = "Основная цель получает " + damage + ", ещё " + a.targets
                        + " ближайших врага в " + area + " от неё — по " + D(a.power) + ".";
                    break;
                case AbilityKind.Execute:
                    body = "Наносит " + damage + ". Если до попадания у цели менее "
                        + P(a.threshold) + " HP, множитель попадания ×" + N(a.power) + ".";
                    break;
                case AbilityKind.NormalDamage:
                    // power is a total multiplier, so the bonus shown is power minus one: 1.25
                    // reads "+25% урона".
                    body = "Прямой урон меча, включая ульту, по всем обычным врагам: +"
                        + P(a.power - 1f) + " урона. На боссов бонус не действует.";
                    break;
                case AbilityKind.BossStrike:
                    body = "Первая обычная атака по боссу за волну наносит ему " + D(a.power)
                        + ". Побочный взрыв не усиливается.";
                    break;
                case AbilityKind.Summon:
                    // The "every Nth attack" prefix is added only in the passive slot; a
                    // non-positive minionRangeCells falls back to the owner's attack range, and a
                    // non-positive maxStacks reads as no limit.
                    body = (slot == SkillSlot.Passive ? "Каждая " + a.every + "-я обычная атака " : "")
                        + "призывает миньона на " + time + ". Удар — " + D(a.damageMultiplier)
                        + ", раз в " + N(a.cooldown) + " с; первый после полного интервала. "
                        + (a.minionRangeCells > 0f ? "Цели в радиусе " + N(a.minionRangeCells)
                        + " кл. от владельца." : "Цели в радиусе атаки владельца.")
                        + " " + (a.maxStacks > 0 ? "Максимум " + a.maxStacks
                        + " миньона; новый заменяет старейшего." : "Количество миньонов не ограничено.");
                    break;
                case AbilityKind.MarkDamage:
                    body = "Обычная атака ставит личную метку на " + time + ". Повторное основное попадание по отмеченной цели наносит дополнительно " + D(a.power) + " и обновляет метку.";
                    break;
                case AbilityKind.TargetHaste:
                    body = "Каждое " + a.every + "-е основное попадание по одной цели даёт +" + P(a.power)
                        + " баз. скорости атаки на " + time + ". Обновляется без сложения.";
                    break;
                case AbilityKind.ExtraDamageSlow:
                    body = "Обычная атака дополнительно наносит основной цели " + damage + " и " + slow + ". " + normalOnly;
                    break;
                case AbilityKind.PeriodicHaste:
                    body = "Каждые " + N(a.cooldown) + " с боя даёт +" + P(a.power)
                        + " баз. скорости атаки на " + time
                        + ". Первый запуск после полного интервала.";
                    break;
                case AbilityKind.RaceHaste:
                    body = "Все эльфы на поле, включая владельца, получают +" + P(a.power)
                        + " баз. скорости атаки. Из одинаковых аур действует сильнейшая.";
                    break;
                case AbilityKind.Push:
                    // The chance prefix applies only to passives, and the damage sentence only to
                    // an ultimate with a positive damageMultiplier; the boss push distance comes
                    // from b.Push(a).
                    body = (slot == SkillSlot.Passive
                        ? "Обычная атака с вероятностью " + P(a.chance) + " " : "")
                        + "отталкивает основную цель на " + area + " ([boss] " + N(b.Push(a)) + " кл.). "
                        + (slot == SkillSlot.Ultimate && a.damageMultiplier > 0f
                            ? "Наносит " + damage + ". " + normalOnly : "Дополнительного урона нет.");
                    break;
                case AbilityKind.Plague:
                    // The boss percentage comes from b.HpDamage(a), followed by the optional cap
                    // suffix.
                    body = "Каждая " + a.every + "-я обычная атака взрывает цель и область " + area
                        + ". Урон каждой цели — " + P(a.power) + " ([boss] " + P(b.HpDamage(a)) + ") от меньшего максимального HP основной и поражённой цели" + cap + ".";
                    break;
                case AbilityKind.Poison:
                    body = "Обычная атака отравляет на " + time + ". Раз в " + N(a.cooldown) + " с: "
                        + P(a.power) + " ([boss] " + P(b.HpDamage(a)) + ") максимального HP"
                        + cap + " за тик. Повторный яд того же героя обновляет длительность без сложения.";
                    break;
                case AbilityKind.Finisher:
                    body = "После прямого обычного попадания добивает при HP строго ниже "
                        + P(a.threshold) + " ([boss] " + P(a.bossThreshold >= 0f ? a.bossThreshold : b.executeThreshold)
                        + "). " + (a.damageCap > 0f ? "Для босса оставшееся HP также не должно превышать " + D(a.damageCap) + "." : "Дополнительный предел оставшегося HP отключён.");
                    break;
                case AbilityKind.DoubleAttack:
                    body = "Каждая " + a.every + "-я обычная атака даёт второй удар по той же цели на "
                        + damage + ". Не более двух ударов за действие; второй не заряжает ульту.";
                    break;
                case AbilityKind.ExtraSlowTargets:
                    body = "При обычной атаке ещё " + a.targets + " ближайших врага в "
                        + area + " от основной цели: " + slow + ". Дополнительного урона нет.";
                    break;
                case AbilityKind.RandomStrike:
                    body = "Каждые " + N(a.cooldown) + " с боя случайный живой враг на поле получает "
                        + damage + " независимо от расстояния.";
                    break;
                case AbilityKind.ExtraTarget:
                    // The low-HP bonus is read from the hero's attack config; without one the text
                    // shows threshold 0% and multiplier ×1.
                    body = "Обычная атака поражает ещё " + a.targets + " ближайшую цель в " + area
                        + " на " + D(a.power) + ". Если её HP ниже " + P(attack?.threshold ?? 0f)
                        + ", урон ×" + N(attack?.power ?? 1f) + ". Повторной цепочки нет.";
                    break;
                case AbilityKind.AreaDamage:
                    body = "Все враги в полном радиусе атаки героя получают " + damage + ".";
                    break;
                case AbilityKind.GroundFire:
                    // Ticks are duration divided by cooldown, truncated, with cooldown floored at
                    // 0.001 to avoid division by zero: duration 3 and cooldown 1 give 3 ticks,
                    // duration 2.5 gives 2.
                    body = "Создаёт огонь в месте падения радиусом " + area + " на " + time
                        + ". Через каждый полный интервал " + N(a.cooldown) + " с — " + damage
                        + " находящимся внутри врагам (до " + (int)(a.duration / Math.Max(.001f, a.cooldown))
                        + " тиков). Мгновенного урона нет; огонь одной Миры не складывается.";
                    break;
                case AbilityKind.AreaStun:
                    // With a positive radius the text covers the area and says each target is hit;
                    // otherwise it covers only the main target. No damage sentence appears when
                    // damageMultiplier is not positive.
                    body = (a.radius > 0f ? "Основную цель и врагов в " + area + " от неё " : "Основную цель ")
                        + stun + ". " + (a.damageMultiplier > 0f
                        ? (a.radius > 0f ? "Каждый из них получает " : "Наносит ")
                        + damage + ". " + normalOnly : "Урона нет.");
                    break;
                case AbilityKind.GlobalStun:
                    body = "Всех врагов на своём поле " + stun + ". Урона нет.";
                    break;
                case AbilityKind.GlobalDamageStun:
                    // Same wording as GlobalStun, plus a damage sentence when damageMultiplier is
                    // positive.
                    body = "Всех врагов на своём поле " + stun + ". "
                        + (a.damageMultiplier > 0f
                        ? "Каждый из них получает " + damage + ". " + normalOnly : "Урона нет.");
                    break;
                case AbilityKind.AreaSlow:
                    // The slow reaches the whole area, but damage applies only to the main target.
                    body = "Основную цель и всех врагов в " + area + " от неё " + slow + ". "
                        + (a.damageMultiplier > 0f
                        ? "Только основная цель получает " + damage + ". " + normalOnly : "Урона нет.");
                    break;
                case AbilityKind.HealthStrike:
                    body = "Наносит " + P(a.power) + " ([boss] " + P(b.HpDamage(a)) + ") максимального HP цели" + cap + ". "
                        + "Одна цель — один раз за волну от каждого героя. Если новых целей нет, обычные атаки продолжаются с полным зарядом.";
                    break;
                case AbilityKind.WaveHaste:
                    // maxStacks 0 reads as unlimited stacking; any other value is printed as the
                    // cap.
                    body = "Добавляет +" + P(a.power) + " баз. скорости атаки до конца волны. "
                        + (a.maxStacks == 0 ? "Усиления складываются без ограничения."
                        : "Максимум " + a.maxStacks + " стаков.")
                        + " Урона нет.";
                    break;
                case AbilityKind.TimedHaste:
                    body = "Даёт себе +" + P(a.power) + " баз. скорости атаки на "
                        + time + ". Обновляется без сложения. Урона нет.";
                    break;
                case AbilityKind.RaceStackHaste:
                    body = "Даёт всем эльфам на поле +" + P(a.power) + " баз. скорости атаки на " + time
                        + ". До " + a.maxStacks + " общих стаков от всех копий; новый обновляет самый ранний. Урона нет.";
                    break;
                case AbilityKind.Abyss:
                    // The zone's starting length is radius times threshold, so radius 4 and
                    // threshold 0.5 read "от 2 до 4 кл."; the tick count comes from
                    // Simulation.AbyssTicks rather than being computed here.
                    body = "Бросает сгусток тьмы на дорогу, туда, где будет основная цель. Зона тянется вдоль дороги и за " + time
                        + " растёт от " + N(a.radius * a.threshold) + " до " + area + " в длину. При падении и каждые " + N(a.cooldown) + " с — "
                        + damage + " всем врагам в зоне (" + Simulation.AbyssTicks(a) + " тиков), затем взрыв — " + D(a.power)
                        + ". До взрыва враги в зоне, включая боссов и зашедших позже, не могут выйти; отталкивание на них не действует. " + normalOnly;
                    break;
                default:
                    // Kinds without a text of their own get a placeholder asking for the mechanic
                    // to be configured.
                    body = "Настройте механику способности.";
                    break;
            }
            // Only the four control kinds (Push, AreaStun, GlobalStun, GlobalDamageStun) get the
            // boss control-immunity sentence.
            if (a.kind == AbilityKind.Push || a.kind == AbilityKind.AreaStun
                || a.kind == AbilityKind.GlobalStun || a.kind == AbilityKind.GlobalDamageStun)
                body += " После контроля [boss] иммунитет " + N(b.controlImmunitySeconds)
                    + " с.";
            // Ultimates are prefixed with the number of normal attacks taken from a.every.
            return (slot == SkillSlot.Ultimate ? "После " + a.every + " обычных атак. " : "") + body;
        }
    }
}
