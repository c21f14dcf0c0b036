/*
 * Per-player relic overrides for economy rules. Each getter finds the player's relic by id in the
 * loaded balance catalog and returns the relic's number when it is set, otherwise the catalog or
 * fixed default. Fields left at -1 (or 0 for bonuses and discounts) mean unset, so a relic changes
 * only the rules it fills in. Validate checks a balance document's relic ranges and id uniqueness
 * and throws on the first bad field.
 */
using System;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>Артефакт поколения — настройка существующего правила, не новый механизм.
    /// Где значение не задано в каталоге, действует прежнее число (обратная совместимость).</summary>
    [Serializable]
    public sealed class RelicConfig
    {
        public string id, name, description;
        /// <summary>
        /// -1 means unset, and the getters fall back on negative values. waveRewardFrom defaults to
        /// 1, so a relic with only waveReward set applies from the first wave.
        /// </summary>
        public int startGold = -1, crystalHp = -1, waveReward = -1, waveRewardFrom = 1;
        /// <summary>Последний номер волны, на которую действует waveReward (0 — без верхней границы).</summary>
        public int waveRewardTo;
        public int bossWaveReward = -1, bossGold = -1, rerollCost = -1;
        /// <summary>
        /// A zero discount means none. tavernDiscountTo is the highest tavern level that still gets
        /// the discount when bought, validated to 0…5.
        /// </summary>
        public int tavernDiscount, tavernDiscountTo;
        public int heroSellBonus, itemSellBonus;
        /// <summary>
        /// copyLeakDamage -1 falls back to 3 in CopyLeakDamage; a set value of 0 stays 0.
        /// </summary>
        public int copyLeakDamage = -1, freeRerolls;
        /// <summary>
        /// Only range-checked here: mercenaries 0…5, mercenaryRarity 0…3.
        /// </summary>
        public int mercenaries, mercenaryRarity;
    }

    public static class Relics
    {
        /// <summary>
        /// A missing relics array counts as empty, so Enabled is false and every lookup returns
        /// null, which sends all getters to their fallbacks.
        /// </summary>
        public static RelicConfig[] All => Balance.Data.relics ?? Array.Empty<RelicConfig>();
        public static bool Enabled => All.Length > 0;

        /// <summary>Артефакт по id; null — нет такого.</summary>
        public static RelicConfig Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Linear scan returning the first exact id match.
            foreach (var r in All) if (r.id == id) return r;
            return null;
        }

        public static RelicConfig Of(Player p) => p == null ? null : Get(p.relic);

        public static int StartGold(RelicConfig r) => r == null || r.startGold < 0 ? Catalog.StartGold : r.startGold;
        /// <summary>
        /// Unlike the other getters, 0 also falls back here, to 25 HP.
        /// </summary>
        public static int StartHp(RelicConfig r) => r == null || r.crystalHp <= 0 ? 25 : r.crystalHp;
        /// <summary>
        /// -1 falls back to the catalog price; a set 0 makes every paid reroll cost nothing.
        /// </summary>
        public static int RerollCost(Player p) { var r = Of(p); return r == null || r.rerollCost < 0 ? Catalog.RerollCost : r.rerollCost; }

        /// <summary>К оплате за переброс: бесплатный — от счётчиков, иначе цена поколения.</summary>
        public static int RerollPrice(Player p) => p.freeRerolls > 0 || p.relicRerolls > 0 ? 0 : RerollCost(p);

        /// <summary>Стоимость повышения таверны: баланс по уровню таверны, со скидкой игрока и реликвии.</summary>
        public static int TavernCost(Player p)
        {
            var r = Of(p);
            // The relic discount counts only while the level being bought, tavern + 1, is at most
            // tavernDiscountTo: with tavernDiscountTo 3, upgrading from 2 gets it and upgrading
            // from 3 does not. It is added to the player's own discount before Balance.TavernCost
            // applies both.
            int relic = r != null && r.tavernDiscount > 0 && p.tavern + 1 <= r.tavernDiscountTo ? r.tavernDiscount : 0;
            return Balance.TavernCost(p.tavern, p.tavernDiscount + relic);
        }

        public static int SellGold(Player p, Hero h) { var r = Of(p); return Balance.SellGold(h) + (r != null ? r.heroSellBonus : 0); }
        public static int SellItem(Player p, string item) { var r = Of(p); return Items.Sell(item) + (r != null ? r.itemSellBonus : 0); }

        public static int CopyLeakDamage(Player p) { var r = Of(p); return r == null || r.copyLeakDamage < 0 ? 3 : r.copyLeakDamage; }

        /// <summary>Награда за убийство: босс без героя — по поколению; копии и обычные — баланс.</summary>
        public static int KillGold(Player p, Enemy e)
        {
            // Enemies with a heroId and all non-boss enemies use the balance reward, so bossGold
            // reaches only bosses without a heroId.
            if (!string.IsNullOrEmpty(e.heroId) || !e.boss) return Balance.KillGold(e);
            var r = Of(p);
            return r == null || r.bossGold < 0 ? Balance.KillGold(e) : r.bossGold;
        }

        /// <summary>База награды за волну по поколению; без значения — баланс economy.waveRewardBase.</summary>
        public static int WaveRewardBase(Player p, int wave, bool bossWave)
        {
            var r = Of(p);
            int bal = Balance.Data.economy.waveRewardBase;
            if (r == null) return bal;
            // On a boss wave a set bossWaveReward wins. If it is -1, the wave is treated like any
            // other and may still get waveReward.
            if (bossWave && r.bossWaveReward >= 0) return r.bossWaveReward;
            // waveReward applies from waveRewardFrom through waveRewardTo, with To 0 meaning no
            // upper end: waveReward 5, From 3, To 0 gives the balance base on wave 2 and 5 from
            // wave 3 on.
            return r.waveReward >= 0 && wave >= r.waveRewardFrom && (r.waveRewardTo <= 0 || wave <= r.waveRewardTo) ? r.waveReward : bal;
        }

        static void Require(bool ok, string path)
        {
            if (!ok) throw new ArgumentException("Каталог баланса: некорректное поле " + path);
        }
        /// <summary>
        /// Ids may contain only lowercase ASCII letters, digits and underscore.
        /// </summary>
        static bool ValidId(string s) => !string.IsNullOrEmpty(s) && s.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_');
        public static void Validate(BalanceDocument d)
        {
            // Each Require throws ArgumentException naming the failing field path, such as
            // relics[2].crystalHp, so only the first bad field is reported.
            Require(d.relics != null, "relics");
            for (int i = 0; i < d.relics.Length; i++)
            {
                var r = d.relics[i];
                var here = "relics[" + i + "]";
                // Null entries and the id none are refused.
                Require(r != null && ValidId(r.id) && r.id != "none", here + ".id");
                Require(!string.IsNullOrWhiteSpace(r.name) && !string.IsNullOrWhiteSpace(r.description), here + ".name/description");
                Require(r.startGold >= -1 && r.startGold <= 1000, here + ".startGold (-1…1000)");
                Require(r.crystalHp == -1 || r.crystalHp >= 1 && r.crystalHp <= 1000, here + ".crystalHp (-1 или 1…1000)");
                Require(r.waveReward >= -1 && r.waveReward <= 1000 && r.bossWaveReward >= -1 && r.bossWaveReward <= 1000, here + ".waveReward/bossWaveReward (-1…1000)");
                Require(r.waveRewardFrom >= 1 && r.waveRewardFrom <= 1000 && r.waveRewardTo >= 0 && r.waveRewardTo <= 1000 && (r.waveRewardTo == 0 || r.waveRewardTo >= r.waveRewardFrom), here + ".waveRewardFrom/To");
                Require(r.bossGold >= -1 && r.bossGold <= 1000 && r.rerollCost >= -1 && r.rerollCost <= 1000, here + ".bossGold/rerollCost (-1…1000)");
                Require(r.tavernDiscount >= 0 && r.tavernDiscount <= 100 && r.tavernDiscountTo >= 0 && r.tavernDiscountTo <= 5, here + ".tavernDiscount/To");
                Require(r.heroSellBonus >= 0 && r.heroSellBonus <= 1000 && r.itemSellBonus >= 0 && r.itemSellBonus <= 1000, here + ".heroSellBonus/itemSellBonus (0…1000)");
                Require(r.copyLeakDamage >= -1 && r.copyLeakDamage <= 100, here + ".copyLeakDamage (-1…100)");
                Require(r.freeRerolls >= 0 && r.freeRerolls <= 100, here + ".freeRerolls (0…100)");
                Require(r.mercenaries >= 0 && r.mercenaries <= 5, here + ".mercenaries (0…5)");
                Require(r.mercenaryRarity >= 0 && r.mercenaryRarity <= 3, here + ".mercenaryRarity (0…3)");
            }
            // Runs after the loop, so a duplicate is reported only when every entry is otherwise
            // valid.
            Require(d.relics.Select(r => r.id).Distinct().Count() == d.relics.Length, "relics.id (дубликат)");
        }
    }
}
