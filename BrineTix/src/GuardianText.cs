/*
 * Turns guardian relic, XP and unlock data into localized display strings and loads their textures
 * from Resources. Known ids and kinds go through RiftText keys. Unknown kinds fall back to the raw
 * kind string, and null or unknown relics fall back to the "none" texts. The unlock helpers merge
 * the ranked, quests and battle_pass unlocks into one level-5 entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;
using UnityEngine;
namespace BrineTix { public static class GuardianText {
 public static string RelicName(string id){var relic=Relics.Get(id);return relic!=null?RiftText.Content("relic."+relic.id,"name",relic.name):RiftText.Get("menu.guardian.relic_none");}
 /// <summary>
 /// Each relic field becomes one phrase. Count fields are shown only when positive. Override fields
 /// use a negative value for "not set", so 0 still shows. Fixed baselines (25, 3) or economy and
 /// catalog values are passed beside each override so the text can compare against them. When no
 /// field applies, the authored description is used instead.
 /// </summary>
 public static string RelicDescription(string id){var relic=Relics.Get(id);if(relic==null)return RiftText.Get("menu.guardian.relic_none_description");var eco=Balance.Data.economy;var values=new List<string>();
  if(relic.mercenaries>0)values.Add(RiftText.Get("menu.guardian.lever.mercenaries",relic.mercenaries));
  if(relic.freeRerolls>0)values.Add(RiftText.Get("menu.guardian.lever.free_rerolls",relic.freeRerolls));
  if(relic.crystalHp>0)values.Add(RiftText.Get("menu.guardian.lever.crystal_hp",relic.crystalHp,25));
  if(relic.copyLeakDamage>=0)values.Add(RiftText.Get("menu.guardian.lever.copy_leak",relic.copyLeakDamage,3));
  if(relic.bossGold>=0)values.Add(RiftText.Get("menu.guardian.lever.boss_gold",relic.bossGold,eco.bossKillGold));
  if(relic.bossWaveReward>=0)values.Add(RiftText.Get("menu.guardian.lever.boss_wave",relic.bossWaveReward,eco.waveRewardBase));
  // A waveRewardTo of 0 or less means open-ended from waveRewardFrom. Equal bounds name a single
  // wave, and anything else is a from–to range.
  if(relic.waveReward>=0){if(relic.waveRewardTo<=0)values.Add(RiftText.Get("menu.guardian.lever.wave_from",relic.waveRewardFrom,relic.waveReward,eco.waveRewardBase));else if(relic.waveRewardTo==relic.waveRewardFrom)values.Add(RiftText.Get("menu.guardian.lever.wave_one",relic.waveRewardFrom,relic.waveReward,eco.waveRewardBase));else values.Add(RiftText.Get("menu.guardian.lever.wave_range",relic.waveRewardFrom,relic.waveRewardTo,relic.waveReward,eco.waveRewardBase));}
  if(relic.tavernDiscount>0)values.Add(RiftText.Get("menu.guardian.lever.tavern",relic.tavernDiscountTo,relic.tavernDiscount));
  if(relic.rerollCost>=0)values.Add(RiftText.Get("menu.guardian.lever.reroll",relic.rerollCost,Catalog.RerollCost));
  if(relic.heroSellBonus>0)values.Add(RiftText.Get("menu.guardian.lever.hero_sell",relic.heroSellBonus));
  if(relic.itemSellBonus>0)values.Add(RiftText.Get("menu.guardian.lever.item_sell",relic.itemSellBonus));
  if(relic.startGold>=0)values.Add(RiftText.Get("menu.guardian.lever.start_gold",relic.startGold,Catalog.StartGold));
  return values.Count>0?string.Join(" ",values):RiftText.Content("relic."+relic.id,"description",relic.description);}
 public static Texture2D RelicTexture(string id)=>Resources.Load<Texture2D>("UI/Guardian/relic-"+(Relics.Get(id)==null?"none":id));
 public static Texture2D Shield=>Resources.Load<Texture2D>("UI/Guardian/shield");
 static readonly HashSet<string> partKinds=new HashSet<string>{"battle","place","win","training_limit","waves","first_win","first_steps","tutorial","soft_cap","dev"};
 /// <summary>
 /// Negative XP is printed with a Unicode minus and its absolute value; for example, -1200 becomes
 /// "−1,200" in a comma-grouping culture. All other values get "+".
 /// </summary>
 public static string Part(GuardianXpPartInfo part)=>(partKinds.Contains(part.kind)?RiftText.Get("battle.guardian.part."+part.kind):part.kind)+" "+(part.xp<0?"−"+(-part.xp).ToString("N0",RiftText.Culture):"+"+part.xp.ToString("N0",RiftText.Culture));
 public static string Parts(GuardianXpPartInfo[] parts)=>string.Join(" · ",(parts??new GuardianXpPartInfo[0]).Where(p=>p!=null&&p.xp!=0).Select(Part));
 public static string UnlockName(GuardianUnlockInfo u){if(u==null)return "";if(u.kind=="relic")return RelicName(u.id);return u.kind=="daily_chest"||u.kind=="ranked"||u.kind=="quests"||u.kind=="battle_pass"||u.kind=="stars"?RiftText.Get("menu.guardian.unlock."+u.kind):u.kind;}
 /// <summary>
 /// True only when ranked, quests and battle_pass all appear.
 /// </summary>
 static bool Level5(IEnumerable<GuardianUnlockInfo> unlocks){var values=unlocks.Select(u=>u.kind).ToList();return values.Contains("ranked")&&values.Contains("quests")&&values.Contains("battle_pass");}
 /// <summary>
 /// When the level-5 set is present, one combined line comes first and the three individual lines
 /// are dropped. For example, ranked, quests, battle_pass and a relic give two lines. Null entries
 /// are skipped.
 /// </summary>
 public static System.Collections.Generic.List<string> UnlockLines(GuardianUnlockInfo[] unlocks){var all=(unlocks??new GuardianUnlockInfo[0]).Where(u=>u!=null).ToList();var values=new System.Collections.Generic.List<string>();bool level5=Level5(all);if(level5)values.Add(RiftText.Get("battle.guardian.opened_level5"));foreach(var u in all)if(!level5||(u.kind!="ranked"&&u.kind!="quests"&&u.kind!="battle_pass"))values.Add(u.kind=="relic"?RiftText.Get("battle.guardian.new_relic",RelicName(u.id)):RiftText.Get("battle.guardian.opened",UnlockName(u)));return values;}
 /// <summary>
 /// When the level-5 set is present, the title is only the level-5 text, even if the list holds
 /// other unlocks.
 /// </summary>
 public static string UnlockTitle(GuardianUnlockInfo[] unlocks){var all=(unlocks??new GuardianUnlockInfo[0]).Where(u=>u!=null).ToList();return Level5(all)?RiftText.Get("menu.guardian.unlock.level5"):string.Join(", ",all.Select(UnlockName));}
 public static string RewardName(GuardianRewardInfo r)=>r!=null?HomeScreenController.GuardianRewardName(r):"";
 public static Texture2D RewardTexture(GuardianRewardInfo r)=>r!=null?HomeScreenController.GuardianRewardTexture(r):null;
 public static string Number(long value)=>value.ToString("N0",RiftText.Culture);
}}
