/*
 * Loads game balance assets from Resources, checks them and turns them into a BalanceDocument.
 * Reload then installs that document through Balance.Configure and rebuilds the hero, item and
 * skin lookup tables keyed by id. Read runs first in Reload, so a missing or invalid asset throws
 * before any table or the active balance changes. Downloaded skins live in a separate table that
 * Reload never touches, and skin lookups try built-in skins before downloaded ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
    public static class BalanceAssetLibrary
    {
        /// <summary>
        /// Reload replaces these three tables as whole dictionaries, and they stay empty until it
        /// first runs.
        /// </summary>
        static Dictionary<string, HeroDefinition> heroes = new Dictionary<string, HeroDefinition>();
        static Dictionary<string, ItemDefinition> itemAssets = new Dictionary<string, ItemDefinition>();
        static Dictionary<string, HeroSkinDefinition> skins = new Dictionary<string, HeroSkinDefinition>();
        /// <summary>
        /// Filled only through RegisterDownloadedSkin; a later skin with the same id overwrites the
        /// earlier one.
        /// </summary>
        static readonly Dictionary<string, HeroSkinDefinition> downloadedSkins = new Dictionary<string, HeroSkinDefinition>();

        public static ItemDefinition FindItem(string id)
        {
            return id != null && itemAssets.TryGetValue(id, out ItemDefinition item) ? item : null;
        }

        public static HeroDefinition Find(string id)
        {
            // Unlike FindItem there is no null guard, so a null id makes TryGetValue throw.
            return heroes.TryGetValue(id, out var hero) ? hero : null;
        }

        public static HeroSkinDefinition FindSkin(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (skins.TryGetValue(id, out var built)) return built;
            // The Unity truth test returns null for an entry whose asset has since been destroyed.
            return downloadedSkins.TryGetValue(id, out var downloaded) && downloaded ? downloaded : null;
        }

        public static bool BuiltInSkin(string id) => !string.IsNullOrEmpty(id) && skins.ContainsKey(id);

        public static void RegisterDownloadedSkin(HeroSkinDefinition skin)
        {
            if (skin && !string.IsNullOrEmpty(skin.id)) downloadedSkins[skin.id] = skin;
        }

        public static BalanceDocument Read()
        {
            var settings = Resources.Load<GameBalanceSettings>("GameBalance");
            if (!settings || settings.races == null || settings.races.Any(r => !r))
                throw new InvalidOperationException("Заполните Resources/GameBalance.asset и ссылки на расы");
            var enemySettings = Resources.Load<EnemyBalanceSettings>("EnemyBalance");
            if (!enemySettings) throw new InvalidOperationException("Нет Resources/EnemyBalance.asset");

            // Heroes are grouped by the position of their race in settings.races, then by order,
            // then by id; for example a hero of races[0] with order 5 comes before any hero of
            // races[1].
            var heroesFound = Resources.LoadAll<HeroDefinition>("Persons")
                .OrderBy(h => Array.IndexOf(settings.races, h.race)).ThenBy(h => h.order)
                .ThenBy(h => h.id, StringComparer.Ordinal).ToArray();
            // A hero whose race is absent gets index -1 above and would sort first; this check
            // throws instead of keeping it.
            foreach (var h in heroesFound)
                if (!settings.races.Contains(h.race)) throw new ArgumentException($"{h.name}: раса отсутствует в GameBalance");

            var document = new BalanceDocument
            {
                schemaVersion = 1,
                enemies = enemySettings.parameters,
                baseRangeCells = settings.baseRangeCells,
                economy = settings.economy,
                races = settings.races.Select(race => race.ToData()).ToArray(),
                heroes = heroesFound.Select(hero => hero.ToData()).ToArray(),
                items = Resources.LoadAll<ItemDefinition>("Items").Select(item => item.parameters)
                    .OrderBy(i => i.id, StringComparer.Ordinal).ToArray(),
                classes = settings.classes ?? new ClassConfig[0],
                pairs = settings.pairs ?? new PairConfig[0],
                augments = settings.augments ?? new AugmentConfig[0],
                augmentRules = settings.augmentRules,
                relics = settings.relics ?? new RelicConfig[0]
            };
            return BalanceBinary.Copy(document);
        }

        public static Balance.Snapshot BuiltIn { get; private set; }

        public static void Reload()
        {
            var document = Read();
            // ToDictionary throws on a repeated hero id, and it runs before Balance.Configure, so
            // a duplicate leaves the active balance unchanged.
            var heroSet = Resources.LoadAll<HeroDefinition>("Persons").ToDictionary(h => h.id);
            Balance.Configure(document);
            BuiltIn = Balance.Current;
            heroes = heroSet;
            itemAssets = Resources.LoadAll<ItemDefinition>("Items").ToDictionary(i => i.parameters.id);
            var byId = new Dictionary<string, HeroSkinDefinition>();
            foreach (var asset in Resources.LoadAll<HeroSkinDefinition>("Skins"))
            {
                // An empty or repeated skin id is logged and skipped, so the first asset loaded
                // with an id keeps it.
                if (string.IsNullOrEmpty(asset.id) || byId.ContainsKey(asset.id))
                {
                    Debug.LogError($"{asset.name}: пустой или повторный ID скина");
                    continue;
                }
                byId[asset.id] = asset;
            }
            skins = byId;
        }
    }
}
