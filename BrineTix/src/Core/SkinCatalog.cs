using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>
    /// Каталог скинов героев и правила владения, выбора и создания скина. Без зависимостей Unity: клиент и
    /// сервер читают один документ (Resources/SkinCatalog.json или загруженный список).
    /// </summary>
    public static class SkinCatalog
    {
        /// <summary>
        /// Supplies the packaged list the first time the catalog is read while none is configured.
        /// </summary>
        public static Func<SkinCatalogDocument> AutoLoad;

        /// <summary>
        /// Craft price by skin rarity: fragments of the same rarity plus coins. Only rare, epic and
        /// legendary (2–4) have fragments, so only they can be crafted.
        /// </summary>
        static readonly int[] FragmentCosts = { 0, 0, 3, 4, 5 };
        static readonly long[] CoinCosts = { 0, 0, 500, 1000, 2000 };

        static List<HeroSkin> skins;

        /// <summary>
        /// Throws when no list is configured and AutoLoad is not set or gives an invalid one.
        /// </summary>
        public static IReadOnlyList<HeroSkin> Skins
        {
            get
            {
                if (skins == null)
                {
                    if (AutoLoad == null) throw new InvalidOperationException("Каталог скинов не загружен (Resources/SkinCatalog.json)");
                    Configure(AutoLoad());
                }
                return skins;
            }
        }

        /// <summary>
        /// The document replaces the current list only if validation finds no problems.
        /// </summary>
        public static void Configure(SkinCatalogDocument document)
        {
            var problems = Validate(document);
            if (problems.Count > 0) throw new InvalidOperationException("Каталог скинов: " + string.Join("; ", problems));
            skins = document.skins.Select(s => new HeroSkin(s.id, s.hero, s.name, s.rarity, s.description ?? "", s.craftable)).ToList();
        }

        /// <summary>Drops the list, so the next read loads it again through AutoLoad.</summary>
        public static void Unload() { skins = null; }

        public static List<string> Validate(SkinCatalogDocument d)
        {
            var issues = new List<string>();
            if (d?.skins == null) { issues.Add("нет списка skins"); return issues; }
            var ids = new HashSet<string>();
            foreach (var s in d.skins)
            {
                if (s == null) { issues.Add("пустой скин"); continue; }
                var name = "скин " + s.id;
                // "base_<hero>" names a hero's own look in the collection, and "" selects it.
                if (string.IsNullOrWhiteSpace(s.id) || s.id.StartsWith("base_", StringComparison.Ordinal) || !ids.Add(s.id)) issues.Add(name + ": id пуст, занят базовым обликом или повторяется");
                if (string.IsNullOrWhiteSpace(s.hero)) issues.Add(name + ": нет героя hero");
                if (string.IsNullOrWhiteSpace(s.name)) issues.Add(name + ": нет названия");
                if (s.rarity < 0 || s.rarity > 4) issues.Add(name + ": редкость 0…4");
                else if (s.craftable && Fragment(s.rarity) == null) issues.Add(name + ": создаётся из фрагментов, а у редкости " + s.rarity + " их нет");
            }
            return issues;
        }

        public static HeroSkin Find(string id) => string.IsNullOrEmpty(id) ? null : Skins.FirstOrDefault(s => s.id == id);
        public static bool Craftable(string id) => Find(id)?.craftable == true;

        /// <summary>The fragment resource of a rarity (fragment_rare for 2 …), or null when it has none.</summary>
        public static string Fragment(int rarity) => CollectionCatalog.Resources.FirstOrDefault(r => r.category == "fragments" && r.rarity == rarity)?.id;
        public static int Cost(int rarity) => rarity >= 0 && rarity < FragmentCosts.Length ? FragmentCosts[rarity] : 0;
        public static long CoinCost(int rarity) => rarity >= 0 && rarity < CoinCosts.Length ? CoinCosts[rarity] : 0;

        /// <summary>Ids unknown to the catalog are never owned; a null profile owns nothing.</summary>
        public static bool Owns(ProfileProgress p, string id) => Find(id) != null && p?.skins?.Contains(id) == true;

        /// <summary>
        /// Does not check the catalog, and the profile must not be null. A skin is owned once.
        /// </summary>
        public static void Own(ProfileProgress p, string id) { p.skins ??= new List<string>(); if (!p.skins.Contains(id)) p.skins.Add(id); }

        /// <summary>
        /// The hero's chosen skin when it is this hero's and owned; "" is the hero's base look.
        /// </summary>
        public static string Selected(ProfileProgress p, string heroId)
        {
            var choice = p?.heroSkins?.FirstOrDefault(c => c != null && c.hero == heroId && Find(c.skin)?.heroId == heroId && Owns(p, c.skin));
            return choice?.skin ?? "";
        }

        /// <summary>The profile's valid choices, copied into a match player's skins.</summary>
        public static List<HeroSkinChoice> MatchChoices(ProfileProgress p)
        {
            var result = new List<HeroSkinChoice>();
            foreach (var hero in (p?.heroSkins ?? new List<HeroSkinChoice>()).Where(c => c != null).Select(c => c.hero).Distinct())
            {
                var skin = Selected(p, hero);
                if (skin != "") result.Add(new HeroSkinChoice { hero = hero, skin = skin });
            }
            return result;
        }

        /// <summary>The skin a match player shows for the hero, or "" for the base look.</summary>
        public static string For(Player owner, string heroId) => owner?.skins?.FirstOrDefault(c => c != null && c.hero == heroId)?.skin ?? "";

        /// <summary>
        /// Keeps one choice per hero, of an owned skin of that hero; the rest (base looks, unknown
        /// or lost skins, repeats) is dropped. Owned ids stay even when the catalog lacks them.
        /// </summary>
        public static void Normalize(ProfileProgress p)
        {
            p.skins ??= new List<string>();
            p.heroSkins ??= new List<HeroSkinChoice>();
            var heroes = new HashSet<string>();
            p.heroSkins.RemoveAll(c => c == null || Find(c.skin)?.heroId != c.hero || !Owns(p, c.skin) || !heroes.Add(c.hero));
        }
    }
}
