/*
 * Holds the shop rules from a ShopDocument in static state and answers every shop question from
 * them. Configure runs Validate and stores the document and its version only when no issues are
 * found, so Current and Version keep the last accepted rules. Lookups resolve an id as a chest
 * first and an item second, and price, rarity, ownership and granting branch on the item category:
 * skin, music or a profile cosmetic. Week boundaries come from the server day of DailyClock and
 * the document's weekStart, and drive the week key, reset time and weekly Popular rotation that
 * State folds into one snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineTix.Core {
    /// <summary>
    /// Геймплейные правила магазина: цены, лимиты, «Популярное», шансы сундуков
    /// и проверка правил из Shop.json.
    /// </summary>
    public static class ShopRules {
    /// <summary>Категории позиций витрины.</summary>
    public static readonly string[] Categories = { "avatar", "emotion", "skin", "music" };
        /// <summary>
        /// Values of ShopOffer.kind that State writes for chest offers and item offers.
        /// </summary>
        public const string Chest = "chest";
        public const string Item = "item";

        /// <summary>
        /// Chest period values; Validate accepts only these two, and PeriodKey treats anything
        /// other than Week as a day.
        /// </summary>
        public const string Day = "day";
        public const string Week = "week";
        /// <summary>
        /// Starts on Sunday so each index equals (int)DayOfWeek, which WeekStartDate subtracts
        /// directly; Validate also uses this array to check weekStart.
        /// </summary>
        static readonly string[] WeekDays = {
            "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"
        };

        /// <summary>Источник, с которым покупка кладёт сундук в коллекцию и
        /// которым помечены продаваемые в магазине треки.</summary>
        public const string Source = "shop";

        /// <summary>Код операции обмена по правилу exchange.</summary>
        public const string Exchange = "exchange";

        /// <summary>
        /// Null until the first successful Configure; a Configure that fails validation leaves it
        /// untouched.
        /// </summary>
        static ShopDocument current;

        /// <summary>Правила загружены.</summary>
        public static bool Loaded => current != null;

        /// <summary>
        /// Throws instead of returning null, so callers that need the rules fail loudly before
        /// Configure; check Loaded first to avoid the exception.
        /// </summary>
        public static ShopDocument Current => current ?? throw new InvalidOperationException(
            "Магазин не загружен (Resources/Shop.json)");

        /// <summary>Версия применённых правил; пусто до первой загрузки.</summary>
        public static string Version { get; private set; } = "";

        /// <summary>Проверяет и применяет правила; при ошибках бросает
        /// исключение со списком найденных проблем.</summary>
        public static void Configure(ShopDocument document, string version = "custom") {
            // Validation runs before any assignment, so a rejected document changes neither the
            // rules nor Version.
            var issues = Validate(document);
            if (issues.Count > 0) {
                throw new InvalidOperationException("Магазин: " + string.Join("; ", issues));
            }
            current = document;
            Version = version;
        }

        /// <summary>
        /// Returns null for a null document, a null chests list or an unknown id, skipping null
        /// entries; the first matching offer wins.
        /// </summary>
        public static ShopChestOffer ChestOffer(ShopDocument document, string id) =>
            document?.chests?.FirstOrDefault(c => c != null && c.id == id);

        /// <summary>
        /// Same null handling as ChestOffer, applied to the items list.
        /// </summary>
        public static ShopItemOffer ItemOffer(ShopDocument document, string id) =>
            document?.items?.FirstOrDefault(i => i != null && i.id == id);

        /// <summary>Цена сундука на арене из таблицы Shop.json.</summary>
        public static long ChestPrice(ShopChestOffer chest, int arena) =>
            chest.prices[ChestLoot.ClampArena(arena) - 1];

        /// <summary>
        /// A chest id takes precedence over an item id, and an id found in neither list yields 0
        /// rather than an error. Chest prices index the four-element prices array by clamped arena
        /// minus one, so arena 1 reads prices[0].
        /// </summary>
        public static long Price(ShopDocument document, string id, int arena) {
            var chest = ChestOffer(document, id);
            return chest == null ? ItemOffer(document, id)?.price ?? 0L : ChestPrice(chest, arena);
        }

        /// <summary>Запись каталога оформления для категории витрины.
        /// Эмоции ищутся в общем списке эмоций.</summary>
        public static ProfileCosmetic Cosmetic(string category, string id) {
            // Emotions live in the separate ProfileCatalog.Emotions list; every other category
            // goes through ProfileCatalog.Cosmetic. A missing id gives null.
            if (category == "emotion") {
                return ProfileCatalog.Emotions.FirstOrDefault(e => e.id == id);
            }
            return ProfileCatalog.Cosmetic(category, id);
        }

        /// <summary>Редкость позиции витрины; -1, если позиция не найдена.</summary>
        public static int Rarity(ShopItemOffer item) {
            // -1 covers an unknown skin, an unloaded music catalog, an unknown track and a
            // cosmetic missing from its catalog.
            if (item.category == "skin") {
                return SkinCatalog.Find(item.id)?.rarity ?? -1;
            }
            if (item.category == "music") {
                return MusicCatalog.Loaded ? MusicCatalog.Find(item.id)?.rarity ?? -1 : -1;
            }
            return Cosmetic(item.category, item.id)?.rarity ?? -1;
        }

        public static bool Owned(ProfileProgress progress, ShopItemOffer item) {
            // An unloaded music catalog counts as not owned, and the == true comparison turns a
            // missing cosmetic into false.
            if (item.category == "skin") {
                return SkinCatalog.Owns(progress, item.id);
            }
            if (item.category == "music") {
                return MusicCatalog.Loaded && MusicCatalog.Owns(progress, item.id);
            }
            return Cosmetic(item.category, item.id)?.Unlocked(progress) == true;
        }

        /// <summary>Выдаёт купленную позицию: сундук — в коллекцию с источником
        /// shop, скин, трек или оформление — во владение профиля.</summary>
        public static void Grant(ProfileProgress progress, string id, int quantity,
            ShopDocument document, int arena) {
            // Chests are checked first and added to the collection with the Source tag, the
            // quantity and the clamped arena; item grants ignore quantity.
            ShopChestOffer chest = ChestOffer(document, id);
            if (chest != null) {
                CollectionCatalog.Add(progress, chest.id, Source, quantity, ChestLoot.ClampArena(arena));
                return;
            }
            // An id that is neither a chest nor an item throws here, unlike Price, which returns 0
            // for it.
            ShopItemOffer item = ItemOffer(document, id) ?? throw new ArgumentException("Unknown shop item " + id);
            if (item.category == "skin") {
                SkinCatalog.Own(progress, item.id);
                return;
            }
            if (item.category == "music") {
                MusicCatalog.Grant(progress, item.id);
                return;
            }
            // The purchase list is created on first use, and the Contains check keeps a repeated
            // grant from adding the same id twice.
            progress.cosmeticPurchases ??= new List<string>();
            if (!progress.cosmeticPurchases.Contains(item.id)) {
                progress.cosmeticPurchases.Add(item.id);
            }
        }

        /// <summary>Начало суток серверной зоны (дата), в которой лежит
        /// момент utc — тот же пояс, что у сброса ежедневных наград.</summary>
        static DateTime ServerDate(DateTime utc) =>
            DateTime.ParseExact(DailyClock.Day(utc), "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Первый день недели магазина (weekStart), в которую
        /// попадает момент utc.</summary>
        public static DateTime WeekStartDate(ShopDocument document, DateTime utc) {
            // The date is parsed back from DailyClock.Day, so week boundaries follow the same
            // server day as daily resets. back counts days since the last weekStart: with
            // weekStart monday (index 1) and a Sunday date (0), (0 - 1 + 7) % 7 = 6, so the week
            // began six days earlier; on a Monday back is 0. Adding 7 keeps the left operand
            // non-negative, since C# % keeps the sign of the dividend.
            DateTime date = ServerDate(utc);
            int start = Array.IndexOf(WeekDays, document.weekStart);
            int back = (((int)date.DayOfWeek - start) + 7) % 7;
            return date.AddDays(-back);
        }

        /// <summary>Ключ недели — дата её первого дня.</summary>
        public static string WeekKey(ShopDocument document, DateTime utc) =>
            WeekStartDate(document, utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Порядковый номер недели для индекса популярного —
        /// через дни, не WeekKey: номер должен идти подряд, без разрывов
        /// на границах месяца и года.</summary>
        public static int WeekIndex(ShopDocument document, DateTime utc) =>
            (WeekStartDate(document, utc) - DateTime.MinValue).Days / 7;

        /// <summary>
        /// The next week starts seven days after this week's first day, shifted by the same
        /// DailyClock.Reset offset that daily resets use.
        /// </summary>
        public static DateTime NextWeekReset(ShopDocument document, DateTime utc) =>
            WeekStartDate(document, utc).AddDays(7) + DailyClock.Reset;

        /// <summary>
        /// Only Week gets the week key; any other period string, including an invalid one, is keyed
        /// by server day.
        /// </summary>
        public static string PeriodKey(ShopDocument document, string period, DateTime utc) =>
            period == Week ? WeekKey(document, utc) : DailyClock.Day(utc);

        /// <summary>«Популярное» на неделе — детерминированно: popular.chests
        /// сундуков и popular.items предметов подряд по кругу каталога,
        /// со сдвигом от номера недели.</summary>
        public static List<string> Popular(ShopDocument document, int week) {
            // Each list contributes count ids from a window that moves forward by count positions
            // every week.
            var result = new List<string>();
            void Take(List<string> ids, int count) {
                if (count <= 0 || ids.Count == 0) {
                    return;
                }
                // The product is taken in long to avoid int overflow, and adding ids.Count before
                // the second modulo keeps the start non-negative for a negative week. Example: 5
                // chests, 2 popular, week 3 gives start 6 % 5 = 1, so ids[1] and ids[2]; week 4
                // gives 8 % 5 = 3, so ids[3] and ids[4]; week 5 wraps to ids[0] and ids[1].
                int start = (int)(((long)week * count % ids.Count + ids.Count) % ids.Count);
                // If count exceeds the list size, ids repeat; Validate caps count at the list
                // size.
                for (int i = 0; i < count; i++) {
                    result.Add(ids[(start + i) % ids.Count]);
                }
            }
            // Chests are taken before items, so the result lists popular chests first.
            Take(document.chests.Select(c => c.id).ToList(), document.popular.chests);
            Take(document.items.Select(i => i.id).ToList(), document.popular.items);
            return result;
        }

        /// <summary>Шансы сундука на арене по таблице лута его качества.</summary>
        public static List<ShopOdds> Odds(ShopChestOffer chest, int arena) =>
            Odds(ChestLoot.QualityOf(chest.id), arena);

        /// <summary>
        /// An arena or quality with no loot table yields an empty list rather than an error.
        /// </summary>
        public static List<ShopOdds> Odds(string quality, int arena) {
            var result = new List<ShopOdds>();
            ChestLootTable table = ChestLoot.Table(quality, arena);
            if (table == null) {
                return result;
            }
            foreach (LootSlot slot in table.slots) {
                foreach (LootEntry entry in slot.entries) {
                    // chance stores the probability in hundredths of a percent, rounded: 0.1234
                    // becomes 1234. extra marks entries from the shards_arena slot.
                    result.Add(new ShopOdds {
                        reward = entry.reward,
                        min = entry.min,
                        max = entry.max,
                        chance = (int)Math.Round(ChestLoot.Probability(slot, entry) * 10000.0),
                        extra = slot.id == "shards_arena"
                    });
                }
            }
            // Entries are ordered by ChestLoot.RevealOrder of their reward; within equal order,
            // non-extra entries come first because false sorts before true.
            return result.OrderBy(o => ChestLoot.RevealOrder(o.reward)).ThenBy(o => o.extra).ToList();
        }

        public static ShopState State(ShopDocument document, string version, ProfileProgress progress,
            DateTime utc, long coins, long crystals, IReadOnlyDictionary<string, int> used, int arena) {
            // The arena is clamped once so each chest offer's price, odds and arena field agree.
            arena = ChestLoot.ClampArena(arena);
            var state = new ShopState {
                version = version,
                serverDay = DailyClock.Day(utc),
                week = WeekKey(document, utc),
                nextDayResetAt = DailyClock.NextReset(utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                nextWeekResetAt = NextWeekReset(document, utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                coins = coins,
                crystals = crystals,
                popular = Popular(document, WeekIndex(document, utc)),
                exchange = new ShopExchange {
                    crystals = document.exchange.crystals,
                    coins = document.exchange.coins,
                    maxPacks = document.exchange.maxPacks
                }
            };
            foreach (ShopChestOffer chest in document.chests) {
                // A null used map or an id missing from it counts as zero purchases.
                int spent = used != null && used.TryGetValue(chest.id, out int count) ? count : 0;
                // left is floored at zero, so limit 3 with 5 used shows 0, not -2. Chest offers
                // use the fixed category "chests" and a rarity derived from the chest's quality.
                state.offers.Add(new ShopOffer {
                    id = chest.id,
                    kind = Chest,
                    category = "chests",
                    period = chest.period,
                    price = ChestPrice(chest, arena),
                    rarity = ChestLoot.QualityIndex(ChestLoot.QualityOf(chest.id)),
                    limit = chest.limit,
                    used = spent,
                    left = Math.Max(0, chest.limit - spent),
                    arena = arena,
                    odds = Odds(chest, arena)
                });
            }
            foreach (ShopItemOffer item in document.items) {
                // Items are one-time purchases: limit 1, and left drops to 0 once the profile owns
                // the item; item offers get no period.
                bool owned = Owned(progress, item);
                state.offers.Add(new ShopOffer {
                    id = item.id,
                    kind = Item,
                    category = item.category,
                    price = item.price,
                    rarity = Rarity(item),
                    owned = owned,
                    limit = 1,
                    left = owned ? 0 : 1
                });
            }
            return state;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first; only a null document returns
        /// early, and the returned list is empty when the rules are acceptable.
        /// </summary>
        public static List<string> Validate(ShopDocument document) {
            var issues = new List<string>();
            if (document == null) {
                issues.Add("файл пуст");
                return issues;
            }
            if (document.version < 1) {
                issues.Add("version должна быть не меньше 1");
            }
            if (Array.IndexOf(WeekDays, document.weekStart) < 0) {
                issues.Add("weekStart: ожидается monday … sunday");
            }
            // One id set spans chests and items, so an id may not name both a chest and an item;
            // null ids count as the empty string.
            var ids = new HashSet<string>();
            if (document.chests == null || document.chests.Count == 0) {
                issues.Add("нет сундуков (chests)");
            }
            foreach (ShopChestOffer chest in document.chests ?? new List<ShopChestOffer>()) {
                if (chest == null) {
                    issues.Add("пустой сундук");
                    continue;
                }
                string where = "сундук " + chest.id;
                if (ChestLoot.QualityOf(chest.id) == null) {
                    issues.Add(where + ": неизвестный сундук");
                }
                if (!ids.Add(chest.id ?? "")) {
                    issues.Add(where + ": повторяется");
                }
                // Requires exactly four prices, one per arena, each within 1…1000000000 and never
                // decreasing from one arena to the next.
                if (chest.prices == null || chest.prices.Length != 4) {
                    issues.Add(where + ": prices — нужно " + 4 + " цены, по одной на арену");
                }
                else {
                    if (chest.prices.Any(p => p < 1 || p > 1_000_000_000)) {
                        issues.Add(where + ": цена вне 1…1000000000");
                    }
                    // Reports only the first drop: prices 100, 200, 150 yield one issue saying
                    // arena 3 costs less than arena 2.
                    for (int i = 1; i < chest.prices.Length; i++) {
                        if (chest.prices[i] < chest.prices[i - 1]) {
                            issues.Add(where + ": цена арены " + (i + 1) + " меньше цены арены " + i);
                            break;
                        }
                    }
                }
                if (chest.limit < 1 || chest.limit > 1_000) {
                    issues.Add(where + ": лимит вне 1…1000");
                }
                if (chest.period != Day && chest.period != Week) {
                    issues.Add(where + ": period должен быть day или week");
                }
            }
            if (document.items == null) {
                issues.Add("нет предметов (items)");
            }
            foreach (ShopItemOffer item in document.items ?? new List<ShopItemOffer>()) {
                if (item == null) {
                    issues.Add("пустой предмет");
                    continue;
                }
                string where = "предмет " + item.id;
                if (!ids.Add(item.id ?? "")) {
                    issues.Add(where + ": повторяется");
                }
                // An unknown category skips the catalog checks but still gets the price check
                // below.
                if (Array.IndexOf(Categories, item.category) < 0) {
                    issues.Add(where + ": неизвестная категория " + item.category);
                }
                else if (item.category == "skin") {
                    if (SkinCatalog.Find(item.id) == null) {
                        issues.Add(where + ": нет такого скина");
                    }
                }
                else if (item.category == "music") {
                    // A music item needs a loaded catalog with a matching track whose source is
                    // shop and whose price equals the item price.
                    MusicTrackInfo track = MusicCatalog.Loaded ? MusicCatalog.Find(item.id) : null;
                    if (!MusicCatalog.Loaded) {
                        issues.Add(where + ": каталог музыки не загружен");
                    }
                    else if (track == null) {
                        issues.Add(where + ": нет в каталоге музыки");
                    }
                    else if (track.source != Source || track.price != item.price) {
                        issues.Add(where + ": в каталоге музыки у трека другой источник или цена (нужно source shop, цена " + item.price + ")");
                    }
                }
                else {
                    // Cosmetics must exist in their catalog under a non-empty id, be available,
                    // and not be among the starter items every profile gets.
                    ProfileCosmetic cosmetic = Cosmetic(item.category, item.id);
                    if (cosmetic == null || string.IsNullOrEmpty(item.id)) {
                        issues.Add(where + ": нет в каталоге оформления (" + item.category + ")");
                    }
                    else if (!cosmetic.available) {
                        issues.Add(where + ": предмет недоступен в этой версии");
                    }
                    else if (ProfileCatalog.Starter.Contains(item.id)) {
                        issues.Add(where + ": выдаётся всем с начала игры, продавать нельзя");
                    }
                }
                if (item.price < 1 || item.price > 1_000_000_000) {
                    issues.Add(where + ": цена вне 1…1000000000");
                }
            }
            // The reverse check: every shop-sourced track in a loaded music catalog must also
            // appear as a music item, so the two files agree in both directions.
            if (MusicCatalog.Loaded) {
                foreach (MusicTrackInfo track in MusicCatalog.Current.tracks.Where(t => t != null && t.source == Source)) {
                    if (document.items?.Any(i => i != null && i.id == track.id && i.category == "music") != true) {
                        issues.Add("каталог музыки: трек " + track.id + " продаётся в магазине (source shop), но в Shop.json его нет");
                    }
                }
            }
            if (document.exchange == null) {
                issues.Add("нет обмена (exchange)");
            }
            else {
                if (document.exchange.crystals < 1 || document.exchange.crystals > 1_000_000_000) {
                    issues.Add("exchange.crystals вне 1…1000000000");
                }
                if (document.exchange.coins < 1 || document.exchange.coins > 1_000_000_000) {
                    issues.Add("exchange.coins вне 1…1000000000");
                }
                if (document.exchange.maxPacks < 1 || document.exchange.maxPacks > 1_000) {
                    issues.Add("exchange.maxPacks вне 1…1000");
                }
            }
            if (document.popular == null) {
                issues.Add("нет правила «Популярного» (popular)");
            }
            else {
                // Each popular count lies between 0 and its list size, with a missing list
                // counting as 0, and together the counts must pick at least one product.
                if (document.popular.chests < 0 || document.popular.chests > (document.chests?.Count ?? 0)) {
                    issues.Add("popular.chests вне 0…число сундуков");
                }
                if (document.popular.items < 0 || document.popular.items > (document.items?.Count ?? 0)) {
                    issues.Add("popular.items вне 0…число предметов");
                }
                if (document.popular.chests + document.popular.items < 1) {
                    issues.Add("в «Популярном» нужен хотя бы один товар");
                }
            }
            return issues;
        }
    }
}
