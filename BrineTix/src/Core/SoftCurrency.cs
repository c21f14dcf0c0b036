/*
 * Tracks two kinds of account resources: shard counters kept in ShardBalance, and collection items
 * such as chests and fragments kept as stacks in ProfileProgress.resources. Shards maps the shard
 * ids to fragment ids and rarities, and CollectionCatalog adds, counts and consumes stacks. A
 * stack is identified by id, source and reward level together, so one resource can be spread over
 * several stacks. Additions and counts saturate at long.MaxValue instead of overflowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core
{
    /// <summary>
    /// The three fields hold the rare, epic and legendary shard counts that Shards reads and
    /// writes.
    /// </summary>
    [Serializable] public sealed class ShardBalance { public long rare; public long epic; public long legendary; }
    public static class Shards
    {
        public static readonly string[] Ids = { "shard_rare", "shard_epic", "shard_legendary" };
        /// <summary>
        /// Number of shards of one rarity that make one fragment, as the fragment descriptions
        /// state.
        /// </summary>
        public const int PerFragment = 10;
        public const string Prefix = "shard_";
        public static bool Is(string id) => id != null && Array.IndexOf(Ids, id) >= 0;
        public static string FragmentOf(string shard) => Is(shard) ? "fragment_" + shard.Substring(Prefix.Length) : null;
        /// <summary>
        /// "fragment_" is 9 characters long, so "fragment_epic" becomes "shard_epic"; the result
        /// must be a known shard id or null is returned.
        /// </summary>
        public static string OfFragment(string fragment) => fragment != null && fragment.StartsWith("fragment_", StringComparison.Ordinal) && Is(Prefix+fragment.Substring(9)) ? Prefix+fragment.Substring(9) : null;
        /// <summary>
        /// Index plus 2 gives rare 2, epic 3 and legendary 4, the same rarities as the matching
        /// Fragment definitions; an unknown id gives -1.
        /// </summary>
        public static int Rarity(string shard) { int i=Array.IndexOf(Ids,shard); return i<0?-1:i+2; }
        public static long Count(ProfileProgress progress,string shard)
        {
            var b=progress?.shards;
            // A null progress, a null balance or an unknown id counts as 0, and stored negative
            // values read as 0.
            return b==null?0:Math.Max(0,shard=="shard_rare"?b.rare:shard=="shard_epic"?b.epic:shard=="shard_legendary"?b.legendary:0);
        }
        public static void Set(ProfileProgress progress,string shard,long quantity)
        {
            // Negative quantities are stored as 0; an unknown shard id throws ArgumentException
            // after the balance object has already been created.
            progress.shards??=new ShardBalance();quantity=Math.Max(0,quantity);
            if(shard=="shard_rare")progress.shards.rare=quantity;
            else if(shard=="shard_epic")progress.shards.epic=quantity;
            else if(shard=="shard_legendary")progress.shards.legendary=quantity;
            else throw new ArgumentException("Unknown shard "+shard);
        }
    }
    public static class CollectionCatalog
    {
        /// <summary>
        /// The legendary chest gets a separate source text, because it is not part of the daily
        /// series that the other chests describe.
        /// </summary>
        static CollectionResourceDefinition Chest(string key,string name,int rarity)
            => new("chest_"+key,name+" сундук","chests","Сундуки","UI/Home/chest-"+key,rarity,
                "Сундук с осколками и шансом целых фрагментов. Заработанные сундуки сохраняются в аккаунте и не исчезают при смене дня. Содержимое и шансы зависят от арены, на которой сундук получен.",
                key=="legendary" ? "Этот сундук не входит в ежедневную серию. Другие способы получения появятся позже." : "Ежедневная серия: качество зависит от успехов в первых трёх рейтинговых боях дня. Также продаётся в магазине за монеты с лимитом покупок.");
        static CollectionResourceDefinition Fragment(string key,string name,int rarity)
            => new("fragment_"+key,name+" фрагменты","fragments","Фрагменты","UI/Profile/Fragments/"+key,rarity,
                "Материал для создания скинов героев такой же редкости. Не влияет на характеристики героев и исход боя.",
                "Выпадают из сундуков целиком или собираются из осколков: 10 осколков одной редкости — 1 фрагмент. Из них создаются скины героев той же редкости во вкладке «Облики» коллекции.");
        /// <summary>
        /// Five chests with rarities 0 to 4, followed by three fragment kinds with rarities 2 to 4.
        /// </summary>
        public static readonly CollectionResourceDefinition[] Resources = new[]
        {
            Chest("common","Обычный",0),Chest("improved","Улучшенный",1),Chest("rare","Редкий",2),Chest("epic","Эпический",3),Chest("legendary","Легендарный",4),
            Fragment("rare","Редкие",2),Fragment("epic","Эпические",3),Fragment("legendary","Легендарные",4)
        };
        public static long Count(ProfileProgress progress,string id)
        {
            long total=0;
            foreach(var stack in progress.resources??new List<CollectionResourceStack>())
                if(stack!=null&&stack.id==id&&stack.quantity>0)total=stack.quantity>long.MaxValue-total?long.MaxValue:total+stack.quantity;
            return total;
        }
        public static void Add(ProfileProgress progress,string id,string source,long quantity,int rewardLevel)
        {
            progress.resources??=new List<CollectionResourceStack>();
            // Stacks merge only when id, source and rewardLevel all match; otherwise a new stack
            // is appended.
            var stack=progress.resources.FirstOrDefault(s=>s!=null&&s.id==id&&s.source==source&&s.rewardLevel==rewardLevel);
            if(stack==null)progress.resources.Add(new CollectionResourceStack{id=id,source=source,quantity=quantity,rewardLevel=rewardLevel});
            else stack.quantity=stack.quantity>long.MaxValue-quantity?long.MaxValue:stack.quantity+quantity;
        }
        public static CollectionResourceStack TakeOne(ProfileProgress progress,string id,int rewardLevel,string source=null)
        {
            // The source filter applies only when source is non-empty. The returned stack has
            // already been decremented and, at zero, removed, so the caller reads its source and
            // level from a detached object.
            var stack=progress.resources?.FirstOrDefault(s=>s!=null&&s.id==id&&s.rewardLevel==rewardLevel&&s.quantity>0&&(string.IsNullOrEmpty(source)||s.source==source));
            if(stack==null)return null;
            stack.quantity--;if(stack.quantity==0)progress.resources.Remove(stack);return stack;
        }
        public static bool Take(ProfileProgress progress,string id,long quantity)
        {
            // All or nothing: nothing is taken unless the total across every stack covers the
            // request.
            if(quantity<=0||Count(progress,id)<quantity)return false;
            // The ToList snapshot lets stacks be removed while looping. Stacks are drained in list
            // order whatever their source or level, so taking 4 from stacks of 3 and 5 removes the
            // first and leaves 4 in the second.
            foreach(var stack in progress.resources.Where(s=>s!=null&&s.id==id&&s.quantity>0).ToList())
            {
                long used=Math.Min(stack.quantity,quantity);stack.quantity-=used;quantity-=used;
                if(stack.quantity==0)progress.resources.Remove(stack);
                if(quantity==0)break;
            }
            return true;
        }
        public static IEnumerable<CollectionResourceStack> Stacks(ProfileProgress progress,string id)
            => (progress.resources??new List<CollectionResourceStack>()).Where(s=>s!=null&&s.id==id&&s.quantity>0).OrderBy(s=>s.rewardLevel);
        /// <summary>
        /// Yields lazily: the fixed definitions come first, then one generic "other" entry with
        /// rarity -1 and no icon for each distinct held id that the fixed list lacks.
        /// </summary>
        public static IEnumerable<CollectionResourceDefinition> Entries(ProfileProgress progress)
        {
            foreach(var d in Resources)yield return d;
            foreach(var id in (progress.resources??new List<CollectionResourceStack>()).Where(s=>s!=null&&!string.IsNullOrEmpty(s.id)).Select(s=>s.id).Distinct().Where(id=>!Resources.Any(d=>d.id==id)))
                yield return new CollectionResourceDefinition(id,id,"other","Другое","",-1,"Ресурс аккаунта. Подробное описание появится в обновлении.","Хранится в вашем аккаунте.");
        }
    }
}
