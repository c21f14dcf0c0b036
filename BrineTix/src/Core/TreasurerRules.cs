/*
 * Rules for the treasurer, a special enemy that appears on at most one wave per five-wave block
 * and drops sacks. Wave mixes the run seed with the block to pick one of that block's candidate
 * waves, skipping boss waves, the first wave of each block and waves 1–3. Block 3 (waves 16–20) is
 * golden. Health and Speed reuse EnemyWaveConfig with a fixed species-3 unit and treasurer
 * multipliers, which the internal Study fields replace when set. SackDraw picks a sack kind from
 * TreasurerSackChances, and RiftCoins converts quarter loot and coin/jackpot sacks into coins
 * using TreasurerSack multipliers.
 */
using System;

namespace BrineTix.Core
{
    /// <summary>
    /// Казначей: особый враг, появляющийся не чаще раза за блок из пяти волн
    /// и роняющий мешки с наградой.
    /// </summary>
    public static class TreasurerRules
    {
        /// <summary>
        /// Waves 1–5 form block 0, waves 6–10 block 1, and so on (see Block).
        /// </summary>
        public const int BlockWaves = 5;
        public const int FirstBlockFromWave = 4;
        /// <summary>
        /// Block 3 covers waves 16–20.
        /// </summary>
        public const int GoldenBlock = 3;
        public const int KillGold = 1;
        /// <summary>
        /// There are four health quarters, and RiftCoins needs exactly this many rates.
        /// </summary>
        public const int Quarters = 4;
        /// <summary>
        /// Species of the treasurer unit; species / 3 puts it in type group 1.
        /// </summary>
        public const int Species = 3;
        public const float SpeedMultiplier = 1.4f;
        public const float GoldenSpeedBonus = 0.15f;

        /// <summary>
        /// When set, each Study field replaces the matching constant or table;
        /// StudyHealthMultipliers takes priority over StudyHealthMultiplier.
        /// </summary>
        internal static float? StudyHealthMultiplier;
        internal static float? StudySpeedMultiplier;
        internal static float? StudyGoldenSpeedBonus;
        internal static float[] StudyHealthMultipliers;

        /// <summary>
        /// These sack kind indices match the order of the weights in SackDraw and of SackNames.
        /// </summary>
        public const int SackGold = 0;
        public const int SackItem = 1;
        public const int SackCoins = 2;
        public const int SackJackpot = 3;
        public const int SackKinds = 4;

        /// <summary>
        /// One entry per block; blocks past the end reuse the last entry, 2×.
        /// </summary>
        private static readonly float[] HealthMultipliers = { 8f, 6f, 4f, 3f, 2f };
        private static readonly EnemyTypeConfig Unit = new EnemyTypeConfig { species = Species, name = "treasurer" };
        public static readonly string[] SackNames = { "gold", "item", "coins", "jackpot" };

        public static int HealthSteps => HealthMultipliers.Length;

        /// <summary>Множитель HP по блоку волн: с каждым блоком меньше, последний держится дальше.</summary>
        public static float HealthMultiplier(int wave)
        {
            // Block 0 gives 8, block 2 gives 4, and block 4 and later give 2; negative blocks
            // clamp to the first entry.
            return HealthMultipliers[Math.Min(Math.Max(0, Block(wave)), HealthMultipliers.Length - 1)];
        }

        private static float HealthFactor(int wave)
        {
            var study = StudyHealthMultipliers;
            if (study != null && study.Length > 0)
                return study[Math.Min(Math.Max(0, Block(wave)), study.Length - 1)];
            // The fallback order is the Study table, then the single Study value, then the
            // built-in table.
            return StudyHealthMultiplier ?? HealthMultiplier(wave);
        }

        public static float Health(EnemyWaveConfig waves, int wave)
        {
            // Unit has health multiplier 1 and is never treated as a boss, so with the defaults
            // wave 1 gives 42 × 8 = 336 HP.
            return waves.Health(wave, Unit, false) * HealthFactor(wave);
        }

        public static float Speed(EnemyWaveConfig waves, int wave, bool golden)
        {
            // With the defaults, wave 1 runs at about 0.64 × 1.4 ≈ 0.90, and a golden treasurer
            // runs 15% faster on top of that.
            return waves.Speed(wave, Unit, false)
                   * (StudySpeedMultiplier ?? SpeedMultiplier)
                   * (golden ? 1f + (StudyGoldenSpeedBonus ?? GoldenSpeedBonus) : 1f);
        }

        public static int Block(int wave)
        {
            // Integer division maps waves 1–5 to 0 and 6–10 to 1. Wave 0 also gives 0 because C#
            // truncates toward zero, which is why Golden and IsWave check wave > 0.
            return (wave - 1) / BlockWaves;
        }

        public static bool Golden(int wave)
        {
            return wave > 0 && Block(wave) == GoldenBlock;
        }

        /// <summary>Может ли казначей появиться на волне: не на волне босса и не на первой волне блока.</summary>
        public static bool Candidate(EnemyWaveConfig waves, int wave)
        {
            // && binds tighter than ||, so any wave below 1 is rejected, and a boss wave is
            // rejected only when bossEveryWaves is positive.
            if (wave < 1 || waves.bossEveryWaves > 0 && wave % waves.bossEveryWaves == 0)
                return false;
            var block = Block(wave);
            // Block 0 allows only waves 4 and 5; with bossEveryWaves 3, both stay.
            if (block == 0)
                return wave >= FirstBlockFromWave;
            // Later blocks exclude their first wave: block 1 with the defaults keeps 7, 8 and 10
            // (6 is first and 9 is a boss wave).
            return wave != block * BlockWaves + 1;
        }

        /// <summary>Волна казначея в блоке по сиду; 0 — в блоке его нет.</summary>
        public static int Wave(uint seed, int block, EnemyWaveConfig waves)
        {
            if (block < 0)
                return 0;
            // Candidates are counted first so the draw can be limited to them.
            var first = block * BlockWaves + 1;
            var candidates = 0;
            for (var w = first; w < first + BlockWaves; w++)
                if (Candidate(waves, w))
                    candidates++;
            if (candidates == 0)
                return 0;

            // The state mixes the seed with block + 1 through fixed multipliers, so each block
            // starts from its own state; the four Next calls advance it before the pick.
            var state = seed * 2246822519u ^ (uint)(block + 1) * 3266489917u ^ 2124791837u;
            for (var i = 0; i < 4; i++)
                Randomness.Next(ref state);
            var pick = Randomness.Range(ref state, candidates);
            // This second pass returns the pick-th candidate counting from zero; if pick runs past
            // the last candidate, the method returns 0.
            for (var w = first; w < first + BlockWaves; w++)
                if (Candidate(waves, w) && pick-- == 0)
                    return w;
            return 0;
        }

        public static bool IsWave(uint seed, int wave, EnemyWaveConfig waves)
        {
            // True only when this wave is the one chosen for its block.
            return wave > 0 && Wave(seed, Block(wave), waves) == wave;
        }

        /// <summary>Сколько четвертей здоровья потеряно.</summary>
        public static int QuartersLost(float hp, float maxHp)
        {
            // hp at or below 0 counts all four quarters. The bounds are inclusive: with maxHp 100,
            // hp 30 loses 2 and hp 75 loses 1.
            if (hp <= 0f) return 4;
            if (hp <= maxHp * 0.25f) return 3;
            if (hp <= maxHp * 0.5f) return 2;
            return hp <= maxHp * 0.75f ? 1 : 0;
        }

        public static long RiftCoins(int[] rates, int goldenMultiplier, TreasurerSack sack,
            int[] loot, int quarters, int[] goldenLoot, int goldenQuarters,
            int[] sacks, int[] goldenSacks, int kills, int goldenKills)
        {
            // rates holds the coins per loot for each of the four quarters; any other length
            // yields 0.
            if (rates == null || rates.Length != Quarters)
                return 0;
            // A null sack uses the default multipliers.
            if (sack == null)
                sack = new TreasurerSack();
            // Recorded loot counts are used only when they match the quarter total; otherwise the
            // total is spread evenly.
            var normal = Tally(loot, quarters);
            var golden = Tally(goldenLoot, goldenQuarters);
            long total = 0;
            long perLoot = 0;
            // perLoot sums all four rates, the value of one full extra loot. For example, rates
            // {1,2,3,4} and six normal quarters spread as {2,2,1,1} give 2+4+3+4 = 13 coins;
            // golden quarters are also multiplied by goldenMultiplier.
            for (var i = 0; i < Quarters; i++)
            {
                perLoot += rates[i];
                total += (long)normal[i] * rates[i] + (long)golden[i] * rates[i] * goldenMultiplier;
            }
            // Each coin or jackpot sack, capped by kills, adds whole extra loots. With the
            // defaults and those rates, one coin sack and one jackpot add (1 + 2) × 10 = 30 coins.
            total += sack.ExtraLoots(CoinSacks(sacks, kills)) * perLoot
                     + sack.ExtraLoots(CoinSacks(goldenSacks, goldenKills)) * perLoot * goldenMultiplier;
            return total;
        }

        /// <summary>Раскладывает четверти по порядку равномерно.</summary>
        public static int[] Spread(int quarters)
        {
            // Negative counts become 0. Six quarters give 6 / 4 = 1 each, plus the remainder 2 on
            // the first two slots: {2,2,1,1}.
            quarters = Math.Max(0, quarters);
            var result = new int[Quarters];
            for (var i = 0; i < result.Length; i++)
                result[i] = quarters / Quarters + (i < quarters % Quarters ? 1 : 0);
            return result;
        }

        private static int[] Tally(int[] loot, int total)
        {
            // Falls back to Spread when loot has the wrong length, a negative entry, or a sum that
            // differs from the total; otherwise it returns the passed array itself.
            if (loot == null || loot.Length != Quarters)
                return Spread(total);
            var sum = 0;
            foreach (var n in loot)
            {
                if (n < 0)
                    return Spread(total);
                sum += n;
            }
            return sum != Math.Max(0, total) ? Spread(total) : loot;
        }

        private static int[] CoinSacks(int[] sacks, int kills)
        {
            // Only the jackpot and coins slots are filled; gold and item stay 0.
            var result = new int[SackKinds];
            if (sacks == null || sacks.Length != SackKinds)
                return result;
            var left = Math.Max(0, kills);
            // Jackpots claim kills first, and coin sacks take what is left: with 2 kills, 3
            // jackpots and 1 coin sack, 2 jackpots and 0 coin sacks count.
            foreach (var kind in new[] { SackJackpot, SackCoins })
            {
                result[kind] = Math.Min(Math.Max(0, sacks[kind]), left);
                left -= result[kind];
            }
            return result;
        }

        /// <summary>Вид мешка по сиду и ID врага; gold — выпавшее золото.</summary>
        public static int SackDraw(uint seed, int uid, TreasurerSackChances odds, out int gold)
        {
            // The state is built from the seed and the enemy uid, then advanced three times before
            // drawing.
            var state = seed * 2654435761u ^ (uint)uid * 2246822519u ^ 1522843870u;
            for (var i = 0; i < 3; i++)
                Randomness.Next(ref state);
            // The weights follow the Sack constant order, so the returned index is the sack kind.
            var kind = Randomness.Weighted(ref state, new[] { odds.gold, odds.item, odds.coins, odds.jackpot });
            // A jackpot always pays goldMax. A gold sack adds to goldMin a Randomness.Range draw
            // with a span of goldMax − goldMin + 1, which is 4 for the default normal 2–5. Other
            // kinds pay no gold.
            gold = kind == SackJackpot
                ? odds.goldMax
                : kind == SackGold
                    ? odds.goldMin + Randomness.Range(ref state, odds.goldMax - odds.goldMin + 1)
                    : 0;
            return kind;
        }
    }

    [Serializable]
    public sealed class TreasurerSackChances
    {
        public int gold;
        public int item;
        public int coins;
        public int jackpot;
        public int goldMin;
        public int goldMax;
        public int itemMinRarity;

        /// <summary>
        /// Returns null when valid, else a message prefixed by name: the four odds must be
        /// non-negative and total 100, the gold bounds must lie within 0–1000, and itemMinRarity
        /// must be 0–3.
        /// </summary>
        public string Error(string name)
        {
            if (gold < 0 || item < 0 || coins < 0 || jackpot < 0 || gold + item + coins + jackpot != 100)
                return name + ": шансы gold, item, coins, jackpot — от 0, в сумме 100";
            if (goldMin < 0 || goldMax < goldMin || goldMax > 1000)
                return name + ": золото 0 ≤ goldMin ≤ goldMax ≤ 1000";
            if (itemMinRarity < 0 || itemMinRarity > 3)
                return name + ": itemMinRarity 0…3";
            return null;
        }

        /// <summary>
        /// Joins every field with commas; the default normal odds give 45,35,15,5,2,5,0.
        /// </summary>
        public string Key => gold + "," + item + "," + coins + "," + jackpot + ","
                             + goldMin + "," + goldMax + "," + itemMinRarity;
    }

    [Serializable]
    public sealed class TreasurerSack
    {
        /// <summary>
        /// Mirrors TreasurerRules.SackKinds; ExtraLoots needs at least this many entries.
        /// </summary>
        private const int SackKindsLength = 4;

        public TreasurerSackChances normal = new TreasurerSackChances
        {
            gold = 45, goldMin = 2, goldMax = 5, item = 35, coins = 15, jackpot = 5
        };
        public TreasurerSackChances golden = new TreasurerSackChances
        {
            gold = 20, goldMin = 5, goldMax = 10, item = 45, coins = 25, jackpot = 10, itemMinRarity = 1
        };
        /// <summary>
        /// ExtraLoots adds multiplier − 1 loots per coin sack (and jackpotCoinsMultiplier − 1 per
        /// jackpot), so a multiplier of 1 adds nothing.
        /// </summary>
        public int coinsMultiplier = 2;
        public int jackpotCoinsMultiplier = 3;

        public string Error()
        {
            if (normal == null || golden == null)
                return "мешок: нужны normal и golden";
            // ?? reports the normal odds' error first and checks golden only if normal is valid.
            var error = normal.Error("мешок normal") ?? golden.Error("мешок golden");
            if (error != null)
                return error;
            if (coinsMultiplier < 1 || coinsMultiplier > 10 || jackpotCoinsMultiplier < 1 || jackpotCoinsMultiplier > 10)
                return "мешок: coinsMultiplier и jackpotCoinsMultiplier 1…10";
            return null;
        }

        public TreasurerSackChances For(bool isGolden)
        {
            return isGolden ? golden : normal;
        }

        /// <summary>
        /// ?. leaves a missing odds part empty instead of throwing.
        /// </summary>
        public string Key => normal?.Key + "|" + golden?.Key + "|" + coinsMultiplier + "," + jackpotCoinsMultiplier;

        /// <summary>Дополнительные доли добычи от мешков с монетами и джекпотов.</summary>
        public long ExtraLoots(int[] sacks)
        {
            if (sacks == null || sacks.Length < SackKindsLength)
                return 0;
            // With the defaults, each coin sack adds 1 extra loot and each jackpot adds 2;
            // negative counts are treated as 0.
            return (long)Math.Max(0, sacks[TreasurerRules.SackCoins]) * (coinsMultiplier - 1)
                   + (long)Math.Max(0, sacks[TreasurerRules.SackJackpot]) * (jackpotCoinsMultiplier - 1);
        }
    }
}
