/*
 * Builds player-facing text for hero skills, items and hero bonuses from balance values,
 * formatting numbers in the selected culture and taking every template from RiftText. Describe
 * picks one template per ability kind and fills it with damage, radius, duration and boss-adjusted
 * values prepared up front. It then appends control immunity for push and stun kinds and prefixes
 * an ultimate trigger. ItemDescription switches on the item id. Bonuses starts from the structured
 * breakdown returned by HeroBonuses.Describe and rewrites each non-empty section as localized text
 * plus its stat increases, using HasEffect to filter allies' aura items.
 */
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;

namespace BrineTix.Localization
{
    /// <summary>
    /// Names and descriptions of hero skills, items and hero bonuses in the player's language.
    /// </summary>
    public static class RiftSkillText
    {
        /// <summary>
        /// Up to three decimals with trailing zeros dropped, in the locale's culture, so 1.5 gives
        /// "1.5" and 2 gives "2"; the decimal separator may be a comma.
        /// </summary>
        static string N(float n) { return n.ToString("0.###", RiftText.Culture); }
        /// <summary>
        /// Treats the value as a fraction: 0.25 gives "25%".
        /// </summary>
        static string P(float n) { return N(n * 100f) + "%"; }
        /// <summary>
        /// A multiplier such as 1.5 is shown as "150%" inside the "skill.damage" template.
        /// </summary>
        static string D(float n) { return RiftText.Get("skill.damage", P(n)); }
        /// <summary>
        /// Every key used through T lives under the "skill." prefix.
        /// </summary>
        static string T(string key, params object[] args) { return RiftText.Get("skill." + key, args); }
        /// <summary>This hero's skill or attack name through the hero content key, falling back to the skill presentation name.</summary>
        public static string Name(HeroDef hero, SkillSlot slot)
        {
            // Any slot other than Attack or Passive is treated as the ultimate.
            string slotKey = slot == SkillSlot.Attack ? "attack" : slot == SkillSlot.Passive ? "passive" : "ultimate";
            // Looks up field "<slot>.name" of content "hero.<id>"; RiftText.Content returns the
            // presentation name only in the "ru" locale, and other locales get a missing-key
            // marker instead.
            return RiftText.Content("hero." + hero.id, slotKey + ".name", SkillPresentation.Name(hero, slot));
        }

        /// <summary>The skill description in the player's language, using the hero's attack and the boss rules from the balance data.</summary>
        public static string Describe(HeroDef hero, SkillSlot slot)
        {
            // Resolves the ability config for the slot and passes the hero's basic attack, which
            // only the ExtraTarget case reads.
            return Describe(SkillPresentation.Get(hero, slot), slot, hero.attack, Balance.Data.enemies.bossRules);
        }

        public static string Describe(AbilityConfig a, SkillSlot slot, AbilityConfig attack, BossRulesConfig b)
        {
            // Checked before any field of the config is read.
            if (a == null) return T("unset");
            // Shared fragments are built once before the switch and each case picks the ones its
            // template needs.
            string dmg = D(a.damageMultiplier);
            string radius = T("cells", N(a.radius));
            string dur = T("seconds", N(a.duration));
            // Arguments are normal slow, boss slow from the boss rules, normal duration and boss
            // duration; a negative bossDuration means the normal one, so bossDuration -1 with
            // duration 3 shows 3 seconds for bosses too.
            string slow = T("slow", P(a.power), P(b.Slow(a)), dur, T("seconds", N(a.bossDuration >= 0 ? a.bossDuration : a.duration)));
            string stop = T("stop", dur, T("seconds", N(b.Duration(a))));
            // Empty unless a positive damage cap is set.
            string cap = a.damageCap > 0 ? T("cap", D(a.damageCap)) : "";
            string same = T("same_damage");
            string text;
            switch (a.kind)
            {
                case AbilityKind.Pierce: text = T("pierce", dmg); break;
                case AbilityKind.Slow: text = T("slow_hit", dmg, slow, same); break;
                case AbilityKind.Splash: text = T("splash", radius, dmg); break;
                case AbilityKind.Chain: text = T("chain", dmg, a.targets, radius, D(a.power)); break;
                case AbilityKind.Execute: text = T("execute", dmg, P(a.threshold), N(a.power)); break;
                // Power is a total multiplier shown as the increase: 1.2 becomes P(0.2), which
                // prints "20%".
                case AbilityKind.NormalDamage: text = T("normal_damage", P(a.power - 1)); break;
                case AbilityKind.BossStrike: text = T("boss_strike", D(a.power)); break;
                case AbilityKind.Summon:
                    string limit = a.maxStacks > 0 ? T("minion_cap", a.maxStacks) : T("minion_unlimited");
                    string range = a.minionRangeCells > 0 ? T("minion_range", T("cells", N(a.minionRangeCells)), limit) : T("minion_range_owner", limit);
                    // Only the passive variant states how many attacks it takes to summon.
                    text = (slot == SkillSlot.Passive ? T("every_attack", a.every) : "") + T("summon", dur, D(a.damageMultiplier), N(a.cooldown), range);
                    break;
                case AbilityKind.MarkDamage: text = T("mark", dur, D(a.power)); break;
                case AbilityKind.TargetHaste: text = T("target_haste", a.every, P(a.power), dur); break;
                case AbilityKind.ExtraDamageSlow: text = T("extra_damage_slow", dmg, slow, same); break;
                case AbilityKind.PeriodicHaste: text = T("periodic_haste", N(a.cooldown), P(a.power), dur); break;
                case AbilityKind.RaceHaste: text = T("race_haste", P(a.power)); break;
                case AbilityKind.Push:
                    // The passive form gets a chance prefix; damage is mentioned only for an
                    // ultimate with a positive multiplier, and the push distance comes from the
                    // boss rules.
                    text = (slot == SkillSlot.Passive ? T("push_chance", P(a.chance)) : "") + T("push", radius, T("cells", N(b.Push(a))), slot == SkillSlot.Ultimate && a.damageMultiplier > 0 ? T("damage_same", dmg, same) : T("no_extra_damage"));
                    break;
                case AbilityKind.Plague: text = T("plague", a.every, radius, P(a.power), P(b.HpDamage(a)), cap); break;
                case AbilityKind.Poison: text = T("poison", dur, N(a.cooldown), P(a.power), P(b.HpDamage(a)), cap); break;
                // A negative bossThreshold falls back to the boss rules' executeThreshold.
                case AbilityKind.Finisher: text = T("finisher", P(a.threshold), P(a.bossThreshold >= 0 ? a.bossThreshold : b.executeThreshold), a.damageCap > 0 ? T("finisher_cap", D(a.damageCap)) : T("finisher_uncapped")); break;
                case AbilityKind.DoubleAttack: text = T("double_attack", a.every, dmg); break;
                case AbilityKind.ExtraSlowTargets: text = T("extra_slow", a.targets, radius, slow); break;
                case AbilityKind.RandomStrike: text = T("random_strike", N(a.cooldown), dmg); break;
                // Repeats the basic attack's threshold and power; with no attack config the values
                // are 0% and 1.
                case AbilityKind.ExtraTarget: text = T("extra_target", a.targets, radius, D(a.power), P(attack != null ? attack.threshold : 0), N(attack != null ? attack.power : 1)); break;
                case AbilityKind.AreaDamage: text = T("area_damage", dmg); break;
                // The last argument is the whole number of ticks: duration 5 with cooldown 2 gives
                // 2. The cooldown is floored at 0.001 so zero cannot divide.
                case AbilityKind.GroundFire: text = T("ground_fire", radius, dur, N(a.cooldown), dmg, (int)(a.duration / System.Math.Max(0.001f, a.cooldown))); break;
                // A positive radius switches the wording to nearby targets and per-target damage;
                // with zero radius only the primary target is named.
                case AbilityKind.AreaStun: text = T("control_hit", a.radius > 0 ? T("nearby_targets", radius) : T("primary_target"), stop, a.damageMultiplier > 0 ? T(a.radius > 0 ? "each_damage" : "damage_same", dmg, same) : T("no_damage")); break;
                case AbilityKind.GlobalStun: text = T("control_hit", T("all_targets"), stop, T("no_damage")); break;
                case AbilityKind.GlobalDamageStun: text = T("control_hit", T("all_targets"), stop, a.damageMultiplier > 0 ? T("each_damage", dmg, same) : T("no_damage")); break;
                case AbilityKind.AreaSlow: text = T("control_hit", T("nearby_all_targets", radius), slow, a.damageMultiplier > 0 ? T("primary_damage", dmg, same) : T("no_damage")); break;
                case AbilityKind.HealthStrike: text = T("health_strike", P(a.power), P(b.HpDamage(a)), cap); break;
                case AbilityKind.WaveHaste: text = T("wave_haste", P(a.power), a.maxStacks == 0 ? T("stacks_unlimited") : T("stack_cap", a.maxStacks)); break;
                case AbilityKind.TimedHaste: text = T("timed_haste", P(a.power), dur); break;
                case AbilityKind.RaceStackHaste: text = T("race_stack_haste", P(a.power), dur, a.maxStacks); break;
                // The second number is radius times threshold, and the tick count comes from
                // Simulation.AbyssTicks.
                case AbilityKind.Abyss: text = T("abyss", dur, N(a.radius * a.threshold), radius, N(a.cooldown), dmg, Simulation.AbyssTicks(a), D(a.power), same); break;
                // Kinds without their own case get the generic "configure" text.
                default: text = T("configure"); break;
            }
            // Push and the three stun kinds append the boss rules' control immunity time.
            if (a.kind == AbilityKind.Push || a.kind == AbilityKind.AreaStun
                || a.kind == AbilityKind.GlobalStun || a.kind == AbilityKind.GlobalDamageStun)
            {
                text += T("control_immunity", N(b.controlImmunitySeconds));
            }
            // Ultimates start with how often they trigger, taken from a.every.
            return (slot == SkillSlot.Ultimate ? T("ultimate_trigger", a.every) : "") + text;
        }

        /// <summary>The item's effect in the player's language.</summary>
        public static string ItemDescription(ItemDef item)
        {
            // These local helpers hide the class ones and round to two decimals instead of three.
            string N(float n) { return n.ToString("0.##", RiftText.Culture); }
            string P(float n) { return N(n * 100f) + "%"; }
            string K(string key, params object[] args) { return RiftText.Get("item.effect." + key, args); }
            if (item == null) return "";
            switch (item.id)
            {
                // Both ids share one template.
                case "damage": case "alliance": return K("damage", P(item.damageBonus));
                case "range": return K("range", N(item.rangeBonusCells));
                case "hunter": return K("hunter", P(item.damageBonus));
                case "first": return K("first", P(item.damageBonus));
                case "totem": return K("totem", N(item.radiusCells), P(item.attackSpeedBonus));
                case "elf": return K("elf", P(item.attackSpeedBonus));
                case "undead": return K("undead", N(item.radiusCells), P(item.multiplier), N(item.cooldown));
                case "wolf": return K("wolf", N(item.cooldown), P(item.multiplier));
                case "destruction": return K("destruction", N(item.radiusCells), P(item.damageBonus));
                case "double": return K("double", item.every);
                case "seal": return K("seal", P(item.damageBonus));
                // The radius clause is appended only when the radius is positive.
                case "chain": return K("chain", P(item.chance), item.targets, P(item.multiplier)) + (item.radiusCells > 0 ? K("radius", N(item.radiusCells)) : "");
                case "crown": return K("crown", N(item.radiusCells), P(item.damageBonus), P(item.attackSpeedBonus));
                case "fate": return K("fate", P(item.chance), P(item.multiplier));
                // Any id not listed is treated as a hero-granting item, random or chosen; the
                // rarity name uses Catalog.Rarities as its Russian fallback.
                default: return K(item.randomHero ? "random_hero" : "choose_hero", RiftText.Content("rarity." + item.heroRarity.ToString(), "name", Catalog.Rarities[item.heroRarity]));
            }
        }

        /// <summary>Detailed breakdown of the hero's bonuses — what gives what, for the dialogue about it.</summary>
        public static HeroBonusDisplay Bonuses(Player p, Hero h, MapDef map, float time = 0)
        {
            string N(float n) { return n.ToString("0.##", RiftText.Culture); }
            string P(float n) { return N(n * 100f) + "%"; }
            // Lists only positive increases, so all zeros yield an empty string and no bracketed
            // delta.
            string Delta(float attack, float rate, float range)
            {
                var parts = new List<string>();
                if (attack > 0) parts.Add(RiftText.Get("bonus.attack", N(attack)));
                if (rate > 0) parts.Add(RiftText.Get("bonus.speed", N(rate)));
                if (range > 0) parts.Add(RiftText.Get("bonus.range", N(range)));
                return parts.Count > 0 ? RiftText.Get("bonus.delta", string.Join(", ", parts)) : "";
            }
            // The breakdown already decides which sections apply; a section whose text is empty
            // stays empty.
            var d = HeroBonuses.Describe(p, h, map, time);
            var self = Catalog.Hero(h.id);
            if (d.skillText != "")
            {
                // Shows the hero's own skill-rate fraction and the current rate, followed by the
                // skill-rate increase.
                d.skillText = RiftText.Get("bonus.skill", P(HeroBonuses.OwnSkillRateFraction(p, h, time)), N(d.rate))
                    + Delta(0, d.skillRate, 0);
            }
            var item = Items.Get(h.item);
            // The item section is rewritten only if the item id still resolves.
            if (d.itemText != "" && item != null)
            {
                d.itemText = RiftText.Content("item." + item.id, "name", item.name) + "\n" + ItemDescription(item)
                    + Delta(d.itemAttack, d.itemRate, d.itemRange);
            }
            var race = Balance.Data.races[self.race];
            // Benched heroes show an alliance amount of 0.
            bool shown; float amount = h.bench ? 0 : p.Bonus(self.race);
            if (d.allianceText != "")
            {
                // Only four bonus types have an effect line; any other type keeps the header and
                // delta but no effect text.
                string effect = race.bonusType == "damage" ? RiftText.Get("bonus.alliance_damage", P(amount))
                    : race.bonusType == "attackSpeed" ? RiftText.Get("bonus.alliance_speed", P(amount))
                    : race.bonusType == "lowHealthDamage" ? RiftText.Get("bonus.alliance_wounded", P(amount), P(race.lowHealthThreshold))
                    : race.bonusType == "doubleAttack" ? RiftText.Get("bonus.alliance_double", P(amount)) : "";
                d.allianceText = RiftText.Get("bonus.alliance_header", RiftText.Content("race." + race.id, "name", race.name), p.RaceShown(self.race, out shown)) + effect + Delta(d.allianceAttack, d.allianceRate, 0);
            }
            if (d.auraText != "")
            {
                // Aura items of deployed allies that reach this hero (their radius with a 25% tolerance).
                var lines = new List<string>();
                // Looks only at deployed allies and skips the hero itself.
                foreach (var friends in p.heroes.Where(source => !source.bench && source.uid != h.uid))
                {
                    var barrier = Items.Get(friends.item);
                    if (h.bench || barrier == null) continue; // Aura items don't apply to the reserve
                    // Only crown, totem and destruction act as auras, and only if HasEffect holds
                    // and the slot distance is within 1.25 times the radius: radius 2 reaches 2.5
                    // cells.
                    if ((friends.item == "crown" || friends.item == "totem" || friends.item == "destruction")
                        && HasEffect(barrier) && Vec.Distance(map.slots[friends.slot], map.slots[h.slot]) <= barrier.radiusCells * 1.25f)
                    {
                        var a = Catalog.Hero(friends.id);
                        lines.Add(RiftText.Content("hero." + a.id, "name", a.name) + " — " + RiftText.Content("item." + barrier.id, "name", barrier.name) + "\n" + ItemDescription(barrier));
                    }
                }
                // The ally whose passive skill gives this hero's race its haste.
                float racialBonus;
                // Returns the ally granting race haste and outputs its amount; a hero that is its
                // own source is not listed.
                var friend = HeroBonuses.RaceHasteSource(p, h, out racialBonus);
                if (friend != null && friend.uid != h.uid)
                {
                    var a = Catalog.Hero(friend.id);
                    lines.Add(RiftText.Content("hero." + a.id, "name", a.name) + " — " + Name(a, SkillSlot.Passive) + "\n" + Describe(a, SkillSlot.Passive));
                }
                // Sources are separated by blank lines, and the delta appears only when at least
                // one source is listed, so no sources yields an empty section.
                d.auraText = string.Join("\n\n", lines) + (lines.Count > 0 ? Delta(d.auraAttack, d.auraRate, 0) : "");
            }
            return d;
        }

        // Whether the item's parameters give it any effect at all.
        static bool HasEffect(ItemDef i)
        {
            // Wolf and fate use multipliers where 1 means no change, double always counts, and
            // unknown ids count as having no effect.
            switch (i.id)
            {
                case "damage": case "hunter": case "alliance": case "first": case "seal": case "destruction":
                    return i.damageBonus > 0;
                case "totem": case "elf":
                    return i.attackSpeedBonus > 0;
                case "crown":
                    return i.damageBonus > 0 || i.attackSpeedBonus > 0;
                case "range":
                    return i.rangeBonusCells > 0;
                case "undead":
                    return i.multiplier > 0;
                case "wolf":
                    return i.multiplier != 1;
                case "chain":
                    return i.chance > 0 && i.multiplier > 0;
                case "fate":
                    return i.chance > 0 && i.multiplier != 1;
                case "double":
                    return true;
                default:
                    return false;
            }
        }
    }
}
