/*
 * Holds the profile cosmetics catalog and the rules for equipping them. The fixed tables
 * (Cosmetics, Emotions) can be extended at runtime by season titles and event cosmetics, which
 * replace the two static arrays wholesale through their setters. Cosmetic resolves an id by
 * looking in the base table first, then in season titles for the title category, then in event
 * cosmetics, so base entries always win. NormalizeAvailability and CanEquip use that lookup plus
 * each cosmetic's Unlocked check to keep a ProfileProgress from showing items it does not own.
 * Emote loadouts are fixed arrays of EmoteSlots ids in which "" marks an empty slot.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

namespace BrineTix.Core
{
    public static class ProfileCatalog
    {
        /// <summary>
        /// Entries with an empty id in the frame, banner and title categories are the "nothing
        /// equipped" choices, so Cosmetic(category, "") resolves to them and an empty slot passes
        /// CanEquip.
        /// </summary>
        public static readonly ProfileCosmetic[] Cosmetics = new[] {
          new ProfileCosmetic("avatar_1","avatar","Бран","Доступен всем с начала игры",0,"Пока Бран держит меч, рубеж не падёт. Он первым встречает врага и последним покидает стены замка.",true),
          new ProfileCosmetic("avatar_2","avatar","Бран — белый лис","Продаётся в магазине за монеты.",0,"За маской белого лиса скрывается знакомый защитник. Бран сменил облик, но не клятву — стоять до конца."),
          new ProfileCosmetic("avatar_3","avatar","Нокс","Продаётся в магазине за монеты.",1,"Нокс выходит из сумрака, когда на стенах гаснут последние факелы. Враг слышит его шаги лишь тогда, когда отступать уже поздно."),
          new ProfileCosmetic("avatar_4","avatar","Лира","Продаётся в магазине за монеты.",0,"Лира помнит песни лесов, которых больше нет. В её спокойном взгляде — обещание сохранить то, что ещё можно спасти."),
          new ProfileCosmetic("avatar_garr","avatar","Гарр","Продаётся в магазине за монеты.",0,"Рёв Гарра перекрывает грохот битвы. За его спиной стая, впереди — враг, и ни шагу назад."),
          new ProfileCosmetic("avatar_aelira","avatar","Аэлира","Продаётся в магазине за монеты.",0,"Аэлира читает судьбу по звёздам над замком. Когда она поднимает посох, небо отвечает ей светом созвездий."),
          new ProfileCosmetic("avatar_elion","avatar","Элион","Продаётся в магазине за монеты.",0,"Элион старше самых древних стен. Там, где он ступает, из земли поднимаются корни, и враг не может сделать ни шагу."),
          new ProfileCosmetic("avatar_taire","avatar","Тайрэ","Продаётся в магазине за монеты.",0,"Стрелы Тайрэ несут дыхание зимы. Иней ложится на доспехи врага раньше, чем он поймёт, откуда пришёл выстрел."),
          new ProfileCosmetic("avatar_aldren","avatar","Альдрен","Продаётся в магазине за монеты.",0,"Альдрен встречает рассвет на стенах с молотом в руках. Его клятва проста: пока горит солнце, тьма не пройдёт."),
          new ProfileCosmetic("avatar_mira","avatar","Мира","Продаётся в магазине за монеты.",0,"У Миры всегда найдётся особый рецепт. Одна колба — и от вражеского строя остаются лишь дым и её звонкий смех."),
          new ProfileCosmetic("avatar_solara","avatar","Солара","Продаётся в магазине за монеты.",0,"Солара держит в ладонях свет грозы. Её молнии сами находят врага и перескакивают от одного к другому."),
          new ProfileCosmetic("avatar_azar","avatar","Азар","Продаётся в магазине за монеты.",0,"Азар правил королевством, которого больше нет. Теперь он выносит приговор душам, и забвение — его единственная милость."),
          new ProfileCosmetic("avatar_morr","avatar","Морр","Продаётся в магазине за монеты.",0,"Морр не помнит своего имени, но помнит, как держать арбалет. Каждый его костяной болт отправляет врага назад в могилу."),
          new ProfileCosmetic("avatar_vespa","avatar","Веспа","Продаётся в магазине за монеты.",0,"Веспа собирает травы, от которых вянут целые поля. Там, где прошла её чума, ещё долго стелется могильный туман."),
          new ProfileCosmetic("avatar_fang","avatar","Клык","Продаётся в магазине за монеты.",0,"Клык бьёт быстрее ветра. Пока враг ищет его взглядом, стая уже сомкнула кольцо."),
          new ProfileCosmetic("avatar_runa","avatar","Руна","Продаётся в магазине за монеты.",0,"Руна поёт луне, и ночь отвечает ей холодом. Лунная стужа сковывает врагов прежде, чем стая бросится в бой."),
          new ProfileCosmetic("avatar_skoll","avatar","Сколль","Продаётся в магазине за монеты.",0,"Сколль приходит вместе с затмением. В его тени враг забывает о храбрости, и остаётся только страх."),
          new ProfileCosmetic("","frame","Без рамки","Доступно",0,"",true),
          new ProfileCosmetic("border_1","frame","Благодетель","Достижение «Первый вклад» · первая покупка за реальные деньги (покупки появятся позже)",4),
          new ProfileCosmetic("border_2","frame","Покоритель Арены","Достижение «Покоритель Арены» · 500 побед в рейтинговых боях",3),
          new ProfileCosmetic("border_3","frame","Испытание мастера","Достижение «Испытание мастера» · 3 победы над высоким ИИ",0),
          new ProfileCosmetic("frame_guardian_1","frame","Хранитель I","Уровень хранителя 10",1),
          new ProfileCosmetic("frame_guardian_2","frame","Хранитель II","Уровень хранителя 20",2),
          new ProfileCosmetic("frame_guardian_3","frame","Хранитель III","Уровень хранителя 30",3),
          new ProfileCosmetic("","banner","Без баннера","Доступно",0,"",true),
          new ProfileCosmetic("banner_human","banner","Оплот людей","Достижение «Знамёна королевства» · 10 рейтинговых побед с союзом из 4 людей",0),
          new ProfileCosmetic("banner_wolf","banner","Земли волков","Достижение «Зов стаи» · 10 рейтинговых побед с союзом из 4 волков",0),
          new ProfileCosmetic("banner_undead","banner","Царство нежити","Достижение «Легион тьмы» · 10 рейтинговых побед с союзом из 4 героев нежити",0),
          new ProfileCosmetic("banner_elf","banner","Обитель эльфов","Достижение «Песнь леса» · 10 рейтинговых побед с союзом из 4 эльфов",0),
          new ProfileCosmetic("","title","Снять титул","Доступно",0,"",true),
          new ProfileCosmetic("novice","title","Новичок","Достижение «Боевая подготовка» · 1 победа над лёгким ИИ"),
          new ProfileCosmetic("guardian","title","Хранитель","Достижение «Испытание тактика» · 1 победа над средним ИИ"),
          new ProfileCosmetic("benefactor","title","Благодетель","Достижение «Первый вклад» · первая покупка за реальные деньги (покупки появятся позже)",4),
          new ProfileCosmetic("first_guardian","title","Первый хранитель","Боевой пропуск «Путь хранителя» · 40-й уровень бесплатной дорожки",3),
          new ProfileCosmetic("invincible","title","Непобедимый","Достижение «Покоритель Арены» · 5000 побед в рейтинговых боях",4),
          new ProfileCosmetic("league_guardian","title","Хранитель Лиги","Достижение «Восхождение» · дойти до Лиги Хранителей",3),
          new ProfileCosmetic("rift_warden","title","Страж разлома","Уровень хранителя 30",3),
          new ProfileCosmetic("pathfinder","title","Первопроходец","Сыграть матч во время закрытого бета-теста",3,"",true,true),
        };
        /// <summary>
        /// Both arrays start empty and are only replaced by SetEventCosmetics and SetSeasonTitles;
        /// they are never mutated in place.
        /// </summary>
        static ProfileCosmetic[] eventCosmetics = new ProfileCosmetic[0];
        static ProfileCosmetic[] seasonTitles = new ProfileCosmetic[0];
        public static readonly ProfileCosmetic[] Emotions = new[]{
          new ProfileCosmetic("morr_like","emotion","Морр · Одобрение","Доступна всем с начала игры",0,"",true),
          new ProfileCosmetic("garr_angry","emotion","Гарр · Ярость","Продаётся в магазине за монеты.",0,"",true),
          new ProfileCosmetic("mira_smile","emotion","Мира · Улыбка","Продаётся в магазине за монеты.",1,"",true),
          new ProfileCosmetic("tyre_nothing","emotion","Тайрэ · Безразличие","Продаётся в магазине за монеты.",1,"",true),
          new ProfileCosmetic("bran_salute","emotion","Бран · Салют","Уровень хранителя 25",2),
          new ProfileCosmetic("treasurer_run","emotion","Казначей · Побег","Лавка ивента «Казначей разлома»",2,"",true,true)};
        public const int EmoteSlots = 4;
        public static readonly string[] Starter = new[]{"avatar_1","morr_like"};
        public const int RenameCost = 10;
        public const string ShopSource = "Продаётся в магазине за монеты.";
        public const string BetaTitle = "pathfinder";
        /// <summary>
        /// Walks Emotions in catalog order and keeps the ids that are listed in Starter, up to
        /// EmoteSlots of them, then pads the rest with "". With the current tables the result is
        /// ["morr_like", "", "", ""], because "avatar_1" is not an emote.
        /// </summary>
        public static string[] DefaultEmotes(){var result=new string[EmoteSlots];int n=0;foreach(var c in Emotions){if(Starter.Contains(c.id)&&n<EmoteSlots)result[n++]=c.id;}for(int i=n;i<EmoteSlots;i++)result[i]="";return result;}
        /// <summary>
        /// An id that is unknown or empty finds no emote, and the null comparison then yields
        /// false.
        /// </summary>
        public static bool OwnsEmote(ProfileProgress progress,string id)=>Emotions.FirstOrDefault(e=>e.id==id)?.Unlocked(progress)==true;
        /// <summary>
        /// Valid means exactly EmoteSlots non-null entries, each "" or a known emote id, with no
        /// non-empty id repeated; ["morr_like","morr_like","",""] is rejected.
        /// </summary>
        public static bool ValidEmotes(string[] slots)=>slots!=null&&slots.Length==EmoteSlots&&slots.All(id=>id!=null&&(id==""||Emotions.Any(e=>e.id==id)))
            &&slots.Where(id=>id!="").Distinct(StringComparer.Ordinal).Count()==slots.Count(id=>id!="");
        /// <summary>
        /// Returns a clone so callers can change the array without touching the stored profile; any
        /// invalid or null array falls back to the defaults.
        /// </summary>
        public static string[] EquippedEmotes(ProfileProgress progress)=>!ValidEmotes(progress?.emotes)?DefaultEmotes():(string[])progress.emotes.Clone();
        /// <summary>
        /// Items marked hiddenUntilOwned and any id that is also a season title are shown only once
        /// unlocked; null is never visible.
        /// </summary>
        public static bool Visible(ProfileCosmetic c,ProfileProgress p)=>c!=null&&((!c.hiddenUntilOwned&&SeasonTitle(c.id)==null)||c.Unlocked(p));
        /// <summary>
        /// Creates the grant list on first use and returns false for an id that is already granted,
        /// so repeated grants are not recorded twice.
        /// </summary>
        public static bool Grant(ProfileProgress p,string id){p.cosmeticGrants??=new List<string>();if(p.cosmeticGrants.Contains(id))return false;p.cosmeticGrants.Add(id);return true;}
        /// <summary>Deterministic avatar for a bot: the available avatars are shuffled with a Fisher-Yates
        /// (Randomness) seeded from matchSeed, so the same match shows the same avatar on every client.</summary>
        public static string BotAvatar(uint matchSeed,int botIndex)
        {
            // The pool keeps catalog order before the shuffle, so every client starts from the
            // same sequence.
            var pool=Cosmetics.Where(c=>c.category=="avatar"&&c.available).Select(c=>c.id).ToArray();
            var s=matchSeed^0xB07A4A7Au;
            for(int i=pool.Length-1;i>0;i--)
            {
                // Randomness.Range advances s by reference, so each swap draws from fresh state
                // while staying reproducible for a given seed.
                int j=Randomness.Range(ref s,i+1);
                (pool[i],pool[j])=(pool[j],pool[i]);
            }
            // Negative bot indices clamp to 0, and larger indices wrap, so with 17 avatars index
            // 18 gets the same avatar as index 1.
            return pool[Math.Max(0,botIndex)%pool.Length];
        }
        public static ProfileCosmetic Cosmetic(string category,string id)
        {
            var shop = Cosmetics.FirstOrDefault(c=>c.category==category&&c.id==id);
            if (shop!=null) return shop;
            // Season titles are consulted only for the title category and only after the base
            // table has missed.
            if (category=="title" && SeasonTitle(id)!=null) return SeasonTitle(id);
            return EventCosmetic(category,id);
        }
        public static IReadOnlyList<ProfileCosmetic> EventCosmetics=>eventCosmetics;
        /// <summary>
        /// Drops null entries, empty ids and any id already used in the base catalog in any
        /// category; when ids repeat, the first occurrence is kept. A null argument clears the
        /// event set.
        /// </summary>
        public static void SetEventCosmetics(IEnumerable<ProfileCosmetic> cosmetics)
            =>eventCosmetics=(cosmetics??Enumerable.Empty<ProfileCosmetic>()).Where(c=>c!=null&&c.id!=""&&!Cosmetics.Any(s=>s.id==c.id)).GroupBy(c=>c.id).Select(g=>g.First()).ToArray();
        /// <summary>
        /// A null or empty id returns null, so the empty "none" entries can only come from the base
        /// table.
        /// </summary>
        public static ProfileCosmetic EventCosmetic(string category,string id)
            =>string.IsNullOrEmpty(id)?null:Array.Find(eventCosmetics,c=>c.category==category&&c.id==id);
        public static IReadOnlyList<ProfileCosmetic> SeasonTitles=>seasonTitles;
        /// <summary>
        /// Unlike event cosmetics, ids are not filtered against the base table here; Cosmetic still
        /// prefers a base entry with the same id.
        /// </summary>
        public static void SetSeasonTitles(IEnumerable<ProfileCosmetic> titles)
            =>seasonTitles=(titles??Enumerable.Empty<ProfileCosmetic>()).Where(t=>t!=null&&t.id!="").GroupBy(t=>t.id).Select(g=>g.First()).ToArray();
        public static ProfileCosmetic SeasonTitle(string id)
            =>string.IsNullOrEmpty(id)?null:Array.Find(seasonTitles,t=>t.id==id);
        public static IEnumerable<ProfileCosmetic> AllCosmetics=>Cosmetics.Concat(seasonTitles).Concat(eventCosmetics);
        public static ProfileProgress NormalizeAvailability(ProfileProgress p)
        {
            // Missing sub-objects are created first, so later code and callers can rely on them
            // being non-null.
            p.appearance=p.appearance??new ProfileAppearance();
            p.rankedStreaks??=new RankedState();
            p.rankCheck??=new RankCheckState();
            // An avatar that cannot be resolved or is not unlocked falls back to "avatar_1"; frame
            // and title are not checked here.
            if(Cosmetic("avatar",p.appearance.avatar)?.Unlocked(p)!=true)p.appearance.avatar="avatar_1";
            // An empty banner is already the "none" choice, so only a non-empty banner that is not
            // unlocked is cleared.
            if(!string.IsNullOrEmpty(p.appearance.banner)&&Cosmetic("banner",p.appearance.banner)?.Unlocked(p)!=true)p.appearance.banner="";
            // Only a well-formed loadout is repaired, with unowned slots blanked in place; a
            // malformed one is left as it is, and EquippedEmotes replaces it with the defaults
            // when it is read.
            if(ValidEmotes(p.emotes))
                for(int i=0;i<p.emotes.Length;i++)
                    if(p.emotes[i]!=""&&!OwnsEmote(p,p.emotes[i]))p.emotes[i]="";
            SkinCatalog.Normalize(p);
            return p;
        }
        /// <summary>
        /// All four slots must resolve in their own category and be unlocked. An empty frame,
        /// banner or title resolves to its "none" entry, but an empty or null avatar has no entry
        /// and fails.
        /// </summary>
        public static bool CanEquip(ProfileProgress p,ProfileAppearance a)
            =>a!=null&&new[]{Cosmetic("avatar",a.avatar),Cosmetic("frame",a.frame),Cosmetic("banner",a.banner),Cosmetic("title",a.title)}.All(c=>c!=null&&c.Unlocked(p));
        /// <summary>
        /// Unknown or empty title ids give "" rather than null.
        /// </summary>
        public static string Title(string id)=>string.IsNullOrEmpty(id)?"":Cosmetic("title",id)?.name??"";
    }
}
