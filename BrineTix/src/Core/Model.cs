/*
 * Serializable match state: a Match holds its Players and wave enemies, and each Player holds
 * heroes, items, augments, damage records and its own enemies, orbs, minions and effects.
 * DamageStats picks which damage records and wave number to show for a player, and prefers the
 * lastDamage snapshot once the player is out. Player works out its alliance standing in three
 * steps: RaceCount counts distinct on-board heroes of a race, RaceShown adds the augment bonus and
 * caps the result at RaceTopStep, and Bonus maps that shown count to a tier in Balance data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    public static class DamageStats
    {
        /// <summary>
        /// For the whole match, any record with a positive total is returned. Otherwise an
        /// eliminated player (hp at or below 0) with lastDamageWave above 0 gets the lastDamage
        /// snapshot and anyone else gets the live damage list, and only records with waveSlot at
        /// least 0 or wave above 0 pass.
        /// </summary>
        public static IEnumerable<DamageRecord> Rows(Player p, bool wholeMatch)
        {
            return wholeMatch ? p.damage.Where(record => record.total > 0) : (p.hp <= 0 && p.lastDamageWave > 0 ? p.lastDamage : p.damage).Where(record => record.waveSlot >= 0 || record.wave > 0);
        }

        /// <summary>
        /// Checks in priority order: the snapshot wave for an eliminated player, then the live
        /// damageWave, then the elimination wave, then fallbackWave. Example: hp 0, lastDamageWave
        /// 0, damageWave 0 and eliminatedWave 7 give 7; the same player with damageWave 5 gets 5.
        /// </summary>
        public static int Wave(Player p, int fallbackWave)
        {
            return p.hp <= 0 && p.lastDamageWave > 0
                ? p.lastDamageWave
                : p.damageWave > 0
                    ? p.damageWave
                    : p.hp <= 0 && p.eliminatedWave > 0
                        ? p.eliminatedWave
                        : fallbackWave;
        }
    }

    [Serializable] public sealed class TargetHits { public int uid, count; public float until; }

    [Serializable] public sealed class Enemy
    {
        public float stoppedUntil, controlImmuneUntil, heldUntil;
        public int heldBy;
        public float weakUntil, weakPower;
        public bool shadow;
        public int uid, species, poisonOwner;
        public bool boss, elite;
        public float hp, maxHp, speed, distance, slowUntil, poisonUntil, armorBreak;
        public Vec position;
        public bool treasurer, golden;
        public int quarters;
        public List<EnemyStatus> statuses = new List<EnemyStatus>();
        public string heroId = "", heroItem = "", sourcePlayerId = "";
        public int heroStars = 1;
        public float poisonPower = 0.05f, slowPower = 0.35f;
    }

    [Serializable] public sealed class Orb { public int uid, wave, minRarity; public Vec position; }

    [Serializable] public sealed class Minion
    {
        public int uid, owner, slot;
        public float damage, expires, cooldown, nextAttack;
        public Vec position;
        public float interval = 1f;
    }

    [Serializable] public sealed class Effect
    {
        public int uid, source, target;
        public string kind;
        public float duration, radius, attackInterval;
        public Vec from, to;
        public float damage;
        public string item = "";
    }

    [Serializable] public sealed class Player
    {
        public const int StartHp = 25;
        public string id, name;
        public int hp = 25, gold = Catalog.StartGold, level, tavern = 1, tavernDiscount, kills, eliminatedWave;
        public bool opponentIsGhost;
        public int damageWave, lastDamageWave;
        public int destroyerKills, augmentRerolls, freeRerolls;
        public uint augmentRng;
        public int shieldedLeaks, treasurerQuarters, goldenTreasurerQuarters, treasurerKills, relicRerolls;
        public string avatar = "avatar_1", frame = "", opponentId = "";
        public string relic = "";
        public List<HeroSkinChoice> skins = new List<HeroSkinChoice>();
        public List<AugmentPick> augments = new List<AugmentPick>();
        public List<DamageRecord> damage = new List<DamageRecord>(), lastDamage = new List<DamageRecord>();
        public string[] offers = new string[3];
        public string[] augmentOffers = System.Array.Empty<string>();
        public int[] treasurerLoot = new int[4], goldenTreasurerLoot = new int[4];
        public int[] treasurerSacks = new int[4], goldenTreasurerSacks = new int[4];
        public List<Hero> heroes = new List<Hero>();
        public List<ItemOrder> itemOrders = new List<ItemOrder>();
        public List<string> inventory = new List<string>();
        /// <summary>
        /// Counts items held in three places: loose inventory, heroes with a non-empty item, and
        /// pending orders that are not unequips and have source 0. Example: 2 inventory items, 1
        /// equipped hero and 1 such order give 4.
        /// </summary>
        public int ItemCount => inventory.Count + heroes.Count(h => !string.IsNullOrEmpty(h.item)) + itemOrders.Count(o => !o.unequip && o.source == 0);
        /// <summary>
        /// Returns the first order whose uid equals heroUid, or null when none matches; OrderFrom
        /// does the same lookup by source.
        /// </summary>
        public ItemOrder OrderFor(int heroUid)
        {
            for (var index = 0; index < itemOrders.Count; index++) if (itemOrders[index].uid == heroUid) return itemOrders[index];
            return null;
        }

        public ItemOrder OrderFrom(int heroUid)
        {
            for (var index = 0; index < itemOrders.Count; index++) if (itemOrders[index].source == heroUid) return itemOrders[index];
            return null;
        }

        /// <summary>
        /// Counts heroes of the race that are off the bench and counts each hero id once: a hero is
        /// skipped if an earlier non-bench hero has the same id. Example: two on-board copies of
        /// one hero plus one other hero of the race give 2.
        /// </summary>
        public int RaceCount(int race)
        {
            var count = 0;
            for (var index = 0; index < heroes.Count; index++)
            {
                var hero = heroes[index];
                if (hero.bench || Catalog.Hero(hero.id).race != race) continue;
                var duplicate = false;
                for (var previous = 0; previous < index; previous++)
                {
                    var other = heroes[previous];
                    if (!other.bench && other.id == hero.id) { duplicate = true; break; }
                }
                if (!duplicate) count++;
            }
            return count;
        }

        public int RaceShown(int race, out bool blood)
        {
            // The augment bonus is added only when at least one hero counts, so a race with no
            // heroes stays at 0; blood reports whether any bonus applied. Example: count 3 and
            // bonus 2 give min(4, 5) = 4.
            var count = RaceCount(race);
            var bonus = count > 0 ? Augments.RaceBonus(this, race) : 0;
            blood = bonus > 0;
            return System.Math.Min(RaceTopStep, count + bonus);
        }

        /// <summary>
        /// The race's alliance bonus at the tier its shown count reaches: 1, 2 and 4 heroes give
        /// bonuses[0], [1] and [2]; none gives 0.
        /// </summary>
        public float Bonus(int race)
        {
            var shown = RaceShown(race, out _);
            // Example: a shown count of 3 reaches only the two-hero tier, index 1.
            var tier = shown >= 4 ? 2 : shown >= 2 ? 1 : shown >= 1 ? 0 : -1;
            return tier < 0 ? 0f : Balance.Data.races[race].bonuses[tier];
        }

        /// <summary>
        /// Cap for RaceShown. It equals the highest tier threshold used in Bonus, so counts above
        /// it would earn nothing more.
        /// </summary>
        public const int RaceTopStep = 4;
        public bool tavernFrozen, ready, bot, connected = true;
        public BotDifficulty botDifficulty;
        public float disconnectedAt = -1;
        public string eliminationReason = "";
        public List<GroundZone> zones = new List<GroundZone>();
        public List<PendingStrike> strikes = new List<PendingStrike>();
        public List<Enemy> enemies = new List<Enemy>();
        public List<Orb> orbs = new List<Orb>();
        public List<Minion> minions = new List<Minion>();
        public List<Effect> effects = new List<Effect>();
        public uint rng;
    }

    [Serializable] public sealed class ItemOrder { public int uid, source; public string item = ""; public bool unequip, carried; }
    [Serializable] public sealed class WaveEnemy
    {
        public int species;
        public bool boss, elite, treasurer, golden;
        public float hp, speed;
    }
    [Serializable] public sealed class BattlePair { public string a = "", b = ""; }
    [Serializable] public sealed class Match
    {
        public int pairingWave;
        public int map, wave, tick;
        public int spawned;
        public int damageVersion;
        public uint seed;
        public float time;
        public float spawnClock, augmentUntil;
        public int combatTicks;
        public float clock;
        public bool treasurerNext, treasurerNextGolden;
        public List<BattlePair> pairings = new List<BattlePair>();
        public int nextId = 1;
        public float remaining = 35;
        public string phase = "prep", winner = "";
        public int baseSpeed = 1, speed = 1;
        public List<Player> players = new List<Player>();
        public List<WaveEnemy> waveEnemies = new List<WaveEnemy>();
    }

    [Serializable] public sealed class Command
    {
        public int uid, other, index, slot;
        public bool bench;
        public string type = "", hero = "";
    }
}
