/*
 * Holds one battle pass configuration, checks it against the shop and the season calendar, and
 * turns it into per-season pages, XP awards, reward grants and client state. Configure validates a
 * document and, only if every check passes, stores it as the shared source under the same lock
 * that guards the page cache; Current, For and At throw until then. For builds a season page once
 * by combining the shared fields (levels, XP tables, access tiers, repeat cycle, compensations)
 * with that season's tracks and calendar dates, and caches it until Configure or ResetViews clears
 * the cache. Reward handling is split in two: Resolve only computes a BattlePassGrant, Grant
 * applies its chest and cosmetic parts to a profile, and Describe summarises it for the response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineTix.Core
{
    // Боевой пропуск одного сезона — из человеческого Resources/BattlePass.json.
    //
    // Бесплатная и платная дорожки одинаковы по длине, по одной награде на
    // уровень. Доступы plus и premium задают надбавку к опыту и bonusLevels.
    //
    // Повторяемые уровни идут одним кольцом после последнего уровня дорожек.
    // Предметов оформления в кольце нет.
    //
    // Цены, с которыми предмет уже продаётся, берём из магазина; остальные —
    // явной компенсацией, чтобы каждый владеемый предмет имел определённую цену.
    //
    // Сезоны ведёт Seasons.json, этот файл лишь наполняет его страницами: каждый
    // сезон своими дорожками, а повторяемое кольцо у всех общее — иначе при смене
    // сезона оно бы обнулялось вместе с накопленными уровнями.
    public static class BattlePassRules
    {
        /// <summary>
        /// Tier names; their order in Tiers is the rank TierRank returns, so free is 0, plus 1 and
        /// premium 2.
        /// </summary>
        public const string Free = "free";
        public const string Plus = "plus";
        public const string Premium = "premium";
        public static readonly string[] Tiers = { Free, Plus, Premium };

        /// <summary>
        /// Track names; they also start the "track:level" claim entries that State looks up.
        /// </summary>
        public const string FreeTrack = "free";
        public const string PaidTrack = "paid";
        public const string RepeatTrack = "repeat";

        /// <summary>
        /// Origin tag passed to CollectionCatalog.Add when a pass reward grants chests.
        /// </summary>
        public const string Source = "pass";

        // На сколько уровней вперёд показывается повторяемое кольцо, пока игрок
        // ещё не дошёл до него.
        public const int RepeatPreview = 3;

        public const string Upcoming = "upcoming";
        public const string Active = "active";
        public const string Ended = "ended";

        /// <summary>
        /// The only reward types CheckReward accepts; a type outside this list is reported and
        /// nothing else about that reward is checked.
        /// </summary>
        public static readonly string[] Types =
        {
            "coins", "crystals", "fragments", "chest",
            "avatar", "emotion", "title", "skin", "music"
        };

        /// <summary>
        /// Types IsCosmetic treats as profile items: State and Resolve check ownership for them,
        /// and the repeat cycle may not contain them. It also lists banner, which Types lacks.
        /// </summary>
        static readonly string[] Cosmetics =
        {
            "avatar", "banner", "emotion", "title", "skin", "music"
        };

        // Сезон, в котором лежат общие для всех поля — кольцо и компенсации.
        static BattlePassDocument current;
        /// <summary>
        /// Label given to Configure with the accepted document; State receives a version from its
        /// caller.
        /// </summary>
        public static string Version { get; private set; } = "";

        /// <summary>
        /// Season pages built by For, keyed by season number. The lock on this dictionary also
        /// covers the swap of current and Version, so a page is never built from a document that is
        /// being replaced.
        /// </summary>
        static readonly Dictionary<int, BattlePassDocument> views =
            new Dictionary<int, BattlePassDocument>();

        public static bool Loaded => current != null;

        /// <summary>
        /// Throws until Configure has accepted a document, so every caller of For or At fails the
        /// same way before loading.
        /// </summary>
        public static BattlePassDocument Current =>
            current ?? throw new InvalidOperationException(
                "Боевой пропуск не загружен (Resources/BattlePass.json)");

        /// <summary>
        /// On any error nothing is replaced: the old document, version and cached pages stay in
        /// effect and the exception lists every error joined by "; ".
        /// </summary>
        public static void Configure(BattlePassDocument document, ShopDocument shop,
            string version = "custom")
        {
            var errors = Validate(document, shop);
            // Calendar coverage is checked only when validation found nothing and the calendar is
            // loaded, so a document loaded before Seasons.json is accepted without that check.
            if (errors.Count == 0 && SeasonRules.Loaded) errors.AddRange(Coverage(document, SeasonRules.Current));
            if (errors.Count > 0)
                throw new InvalidOperationException("Боевой пропуск: " + string.Join("; ", errors));
            lock (views)
            {
                current = document;
                Version = version;
                // Pages built from the old document would mix in stale tracks, so they are dropped
                // and rebuilt on demand.
                views.Clear();
            }
        }

        // Сбрасывает собранные страницы сезонов.
        public static void ResetViews()
        {
            // The next For call for each season rebuilds its page from Current and the calendar as
            // they are at that moment.
            lock (views) views.Clear();
        }

        // Каждый сезон календаря должен иметь свою дорожку, иначе на эти даты
        // пропуск не запустится и клиент получит внутреннюю ошибку на ровном месте.
        public static List<string> Coverage(BattlePassDocument d, SeasonDocument calendar)
        {
            var errors = new List<string>();
            // A null calendar or null calendar entry yields no error. A null document or one
            // without seasons gives an error for every calendar season, because the
            // null-conditional chain is not true.
            foreach (var s in calendar?.seasons ?? new List<SeasonDef>())
                if (s != null && d?.seasons?.Any(t => t != null && t.season == s.number) != true)
                    errors.Add("у сезона " + s.number + " «" + s.name
                               + "» нет дорожек боевого пропуска (BattlePass.json → seasons)");
            return errors;
        }

        // Дорожки сезона, а повторяемое кольцо у всех одно: иначе смена сезона
        // оборвала бы его вместе с полосой.
        public static BattlePassDocument For(int number)
        {
            // The whole lookup and build happens under the lock, so concurrent callers for one
            // season get the same cached instance. Both throws happen before caching, so a failed
            // season is retried on the next call.
            lock (views)
            {
                if (views.TryGetValue(number, out var found)) return found;
                var all = Current;
                var track = all.seasons?.FirstOrDefault(t => t != null && t.season == number)
                            ?? throw new InvalidOperationException(
                                "Нет дорожек боевого пропуска для сезона " + number);
                var season = SeasonRules.Find(SeasonRules.Current, number)
                             ?? throw new InvalidOperationException(
                                "Сезона " + number + " нет в календаре (Seasons.json)");
                // Top-level free, paid, accessRewards and season must be absent in the loaded file
                // (Validate enforces it), so these fields are set only here, per season. The
                // shared lists are assigned by reference, so every page sees the same repeat cycle
                // and compensation list.
                var doc = new BattlePassDocument
                {
                    version = all.version,
                    season = new BattlePassSeason
                    {
                        number = season.number, name = season.name,
                        start = season.start, end = season.end
                    },
                    levels = all.levels, xpPerLevel = all.xpPerLevel, xp = all.xp,
                    plus = all.plus, premium = all.premium,
                    duplicateCoins = all.duplicateCoins, repeat = all.repeat,
                    accessRewards = track.accessRewards,
                    free = track.free, paid = track.paid
                };
                views[number] = doc;
                return doc;
            }
        }

        /// <summary>
        /// Resolves the season that SeasonRules.Open reports for the given moment and returns its
        /// cached or newly built page.
        /// </summary>
        public static BattlePassDocument At(DateTime utc) => For(SeasonRules.Open(SeasonRules.Current, utc).number);

        public static bool IsCosmetic(string type) => Array.IndexOf(Cosmetics, type) >= 0;
        /// <summary>
        /// Null or unknown tier strings count as free; only the two paid names unlock the paid
        /// track.
        /// </summary>
        public static bool HasPaid(string tier) => tier == Plus || tier == Premium;

        // Чем выше, тем больше доступ.
        public static int TierRank(string tier) => Math.Max(0, Array.IndexOf(Tiers, tier));


        /// <summary>
        /// Free and any unrecognised tier have no access block, so BonusPercent returns 0 for them.
        /// </summary>
        public static BattlePassAccess Access(BattlePassDocument d, string tier) =>
            tier == Premium ? d.premium : tier == Plus ? d.plus : null;

        public static int BonusPercent(BattlePassDocument d, string tier) =>
            Access(d, tier)?.xpBonusPercent ?? 0;

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form and returns that day at midnight UTC; any other
        /// form throws FormatException.
        /// </summary>
        static DateTime Date(string day) => DateTime.ParseExact(day, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal
            | DateTimeStyles.AdjustToUniversal);

        /// <summary>
        /// Start and end both shift by the same DailyClock.Reset offset, so the season runs from
        /// the reset on its start day to the reset on its end day.
        /// </summary>
        public static DateTime StartsAt(BattlePassDocument d) => Date(d.season.start) + DailyClock.Reset;
        public static DateTime EndsAt(BattlePassDocument d) => Date(d.season.end) + DailyClock.Reset;

        /// <summary>
        /// Ordinal string comparison orders days correctly only while DailyClock.Day and the
        /// calendar dates share the fixed-width yyyy-MM-dd form. The end day itself is already
        /// Ended, so the end date is exclusive.
        /// </summary>
        public static string Status(BattlePassDocument d, DateTime utc)
        {
            var day = DailyClock.Day(utc);
            if (string.CompareOrdinal(day, d.season.start) < 0) return Upcoming;
            return string.CompareOrdinal(day, d.season.end) < 0 ? Active : Ended;
        }

        // --- опыт пропуска ---

        public static long MaxXp(BattlePassDocument d) => (long)d.levels * d.xpPerLevel;

        /// <summary>
        /// Negative XP is treated as 0 and integer division floors, e.g. xp 2500 with xpPerLevel
        /// 1000 gives level 2. The result is not capped at levels, so XP past the last track level
        /// counts into the repeat range. Validate keeps xpPerLevel at 1 or more, which rules out
        /// division by zero.
        /// </summary>
        public static int Level(BattlePassDocument d, long xp) =>
            (int)Math.Min(int.MaxValue, Math.Max(0, xp) / d.xpPerLevel);

        // Опыт за матч: сетка общая, награда зависит от числа участников.
        public static int MatchXp(BattlePassDocument d, int players, int placement)
        {
            // Places returns the per-place table for the player count. Placement is 1-based, and
            // an unknown player count or out-of-range place earns 0; with a four-player table [40,
            // 30, 20, 10], third place reads places[2] = 20.
            var places = d.xp.Places(players);
            return places != null && placement >= 1 && placement <= places.Length ? places[placement - 1] : 0;
        }

        // Опыт за матч: сначала дневной потолок, потом надбавка сверху, чтобы
        // плата за пропуск не ела дневной запас.
        public static BattlePassXpAward Award(BattlePassDocument d, string tier, int reward,
            int earnedToday, long xp, bool ignoreLimit = false)
        {
            // A negative reward and a negative earnedToday are both treated as 0 before the cap.
            reward = Math.Max(0, reward);
            // Only the base reward counts against the daily limit. E.g. limit 500, already 450
            // today, reward 100, bonus 20: granted is 50 and added is round(50 × 1.2) = 60. The
            // extra 10 does not consume the limit.
            var granted = ignoreLimit
                ? reward
                : Math.Min(reward, Math.Max(0, d.xp.dailyLimit - Math.Max(0, earnedToday)));
            // Midpoints round up, e.g. granted 5 with a 10% bonus is 5.5, which becomes 6.
            var added = (long)Math.Round(granted * (100.0 + BonusPercent(d, tier)) / 100.0,
                MidpointRounding.AwayFromZero);
            var capped = (int)Math.Max(0L, added);
            return new BattlePassXpAward { reward = reward, granted = granted, added = capped };
        }

        // --- награды ---

        public static List<BattlePassReward> Track(BattlePassDocument d, string track) =>
            track == FreeTrack ? d.free : track == PaidTrack ? d.paid : null;

        // Награда уровня. Для repeat возвращает копию награды кольца с запрошенным
        // уровнем.
        public static BattlePassReward Reward(BattlePassDocument d, string track, int level)
        {
            // Repeat levels start right after the last track level and cycle through repeat.cycle.
            // With levels 50 and a 3-entry cycle, level 51 maps to entry 0, 53 to entry 2 and 54
            // back to entry 0. Levels at or below levels, or a missing or empty cycle, give null.
            if (track == RepeatTrack)
            {
                if (level <= d.levels || d.repeat?.cycle == null || d.repeat.cycle.Count == 0) return null;
                var r = d.repeat.cycle[(level - d.levels - 1) % d.repeat.cycle.Count];
                // A fresh object is returned so that setting the requested level does not change
                // the shared cycle entry.
                return new BattlePassReward { level = level, type = r.type, id = r.id, amount = r.amount };
            }
            // Track levels are looked up by value, not by position; an unknown track or level
            // gives null.
            return Track(d, track)?.FirstOrDefault(r => r != null && r.level == level);
        }

        // Предмет оформления уже есть в профиле. Фрагменты не считаются.
        public static bool Owned(ProfileProgress p, string type, string id)
        {
            switch (type)
            {
                // Skins, emotes and music ask their own catalogs; music counts as not owned while
                // its catalog is not loaded.
                case "skin": return SkinCatalog.Owns(p, id);
                case "emotion": return ProfileCatalog.OwnsEmote(p, id);
                case "music": return MusicCatalog.Loaded && MusicCatalog.Owns(p, id);
                case "avatar":
                case "banner":
                case "title":
                    // Avatars, banners and titles are owned when the profile catalog knows the
                    // item and reports it unlocked for this profile; an unknown item is not owned.
                    var c = ProfileCatalog.Cosmetic(type, id);
                    return c != null && c.Unlocked(p);
                default:
                    // Currency, fragment and chest types are never owned, so Resolve never turns
                    // them into duplicates.
                    return false;
            }
        }

        // Монеты за предмет, который уже есть: цена в магазине пополам, либо
        // явная компенсация из duplicateCoins. Иначе — ничего.
        public static long DuplicateCoins(BattlePassDocument d, ShopDocument shop, string id)
        {
            // A shop price takes precedence. Validate rejects duplicateCoins entries for items on
            // sale, so an item never has both sources. An item in neither source gives 0.
            var offer = ShopRules.ItemOffer(shop, id);
            if (offer != null) return offer.price / 2;
            return d.duplicateCoins?.FirstOrDefault(c => c != null && c.id == id)?.coins ?? 0;
        }

        // Что именно начислится за награду. Не трогает профиль.
        public static BattlePassGrant Resolve(BattlePassDocument d, ShopDocument shop,
            BattlePassReward reward, int arena, ProfileProgress progress)
        {
            // The arena is clamped once here and used both as the coin multiplier and as the arena
            // stored for chests.
            arena = ChestLoot.ClampArena(arena);
            var grant = new BattlePassGrant();
            switch (reward.type)
            {
                case "coins":
                    // Coins scale with arena, e.g. amount 100 at arena 3 credits 300; the checked
                    // context throws OverflowException instead of wrapping. Crystals and fragments
                    // are not scaled.
                    grant.wallet.Add(new KeyValuePair<string, long>("coins", checked(reward.amount * arena)));
                    break;
                case "crystals":
                    grant.wallet.Add(new KeyValuePair<string, long>("crystals", reward.amount));
                    break;
                case "fragments":
                    // Fragments are credited under their own fragment id as the wallet key.
                    grant.wallet.Add(new KeyValuePair<string, long>(reward.id, reward.amount));
                    break;
                case "chest":
                    grant.chest = reward.id;
                    grant.chests = reward.amount;
                    grant.chestArena = arena;
                    break;
                default:
                    // Every type not handled above is a cosmetic. An owned one becomes a duplicate
                    // paid in coins, and no coins line is added when the compensation is 0; an
                    // unowned one is recorded for Grant to add.
                    if (Owned(progress, reward.type, reward.id))
                    {
                        grant.duplicate = true;
                        var coins = DuplicateCoins(d, shop, reward.id);
                        if (coins > 0) grant.wallet.Add(new KeyValuePair<string, long>("coins", coins));
                    }
                    else
                    {
                        grant.cosmeticCategory = reward.type;
                        grant.cosmeticId = reward.id;
                    }
                    break;
            }
            return grant;
        }

        // Применяет выдачу к профилю.
        public static void Grant(ProfileProgress progress, BattlePassGrant grant)
        {
            // Grant handles only the chest and cosmetic parts; the wallet lines from Resolve are
            // not credited here.
            if (grant.chest != "")
                CollectionCatalog.Add(progress, grant.chest, Source, grant.chests, grant.chestArena);
            if (grant.cosmeticId == "") return;
            if (grant.cosmeticCategory == "skin")
                SkinCatalog.Own(progress, grant.cosmeticId);
            else if (grant.cosmeticCategory == "music")
                MusicCatalog.Grant(progress, grant.cosmeticId);
            else
            {
                // Other cosmetic categories go into a flat id list, created on first use; an id
                // already present is not added twice, so a repeated grant changes nothing.
                progress.cosmeticGrants ??= new List<string>();
                if (!progress.cosmeticGrants.Contains(grant.cosmeticId))
                    progress.cosmeticGrants.Add(grant.cosmeticId);
            }
        }
        
        // Отклик о полученной награде: дорожка, уровень и монеты из выдачи.
        public static BattlePassClaimed Describe(string track, int level, BattlePassReward reward, BattlePassGrant grant)
        {
            // Adds every coins line, which is either the arena-scaled coin reward or the duplicate
            // compensation, since Resolve adds at most one.
            var coins = grant.wallet.Where(l => l.Key == "coins").Sum(l => l.Value);
            return new BattlePassClaimed
            {
                track = track, level = level, type = reward.type, id = reward.id ?? "",
                amount = reward.amount,
                arena = grant.chestArena > 0 ? grant.chestArena : 0, coins = coins,
                duplicate = grant.duplicate
            };
        }

        /// <summary>
        /// Builds the full claim id, e.g. "3:paid:12" for season 3, paid track, level 12. State
        /// instead looks up claimed entries without the season prefix, such as "paid:12".
        /// </summary>
        public static string Key(BattlePassDocument d, string track, int level) =>
            d.season.number + ":" + track + ":" + level;

        // --- состояние ---

        public static BattlePassState State(BattlePassDocument d, ShopDocument shop, string version,
            ProfileProgress progress, DateTime utc, long xp, string tier, int earnedToday,
            ICollection<string> claimed, int arena)
        {
            // The same clamped arena is used for coin previews and is sent with every reward view.
            arena = ChestLoot.ClampArena(arena);
            var level = Level(d, xp);
            var paid = HasPaid(tier);

            // Local view builder shared by free, paid, access and repeat rewards; it reads the
            // level, paid flag, claims and profile captured from State.
            BattlePassRewardView View(string track, BattlePassReward r, int at)
            {
                // Предмет оформления либо выйдет дубликатом, либо ляжет в профиль.
                // Статус уже полученного уровня берёт только по записи claimed.
                var owns = IsCosmetic(r.type) && Owned(progress, r.type, r.id);
                // Claims are matched as "track:level", so the claimed collection must hold entries
                // for this page's season only.
                var done = claimed != null && claimed.Contains(track + ":" + at);
                // The paid track is locked for free and unknown tiers; access rewards use it too
                // and are locked for those tiers.
                var sealed_ = track == PaidTrack && !paid;
                return new BattlePassRewardView
                {
                    track = track, level = at, type = r.type, id = r.id ?? "", amount = r.amount,
                    arena = arena,
                    owned = owns && !done, claimed = done, locked = sealed_,
                    available = !done && !sealed_ && at <= level,
                    coins = r.type == "coins" ? r.amount * arena
                        : owns && !done ? DuplicateCoins(d, shop, r.id) : 0
                };
            }

            var state = new BattlePassState
            {
                version = version, status = Status(d, utc), season = d.season.number,
                seasonName = d.season.name,
                serverDay = DailyClock.Day(utc),
                startsAt = StartsAt(d).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                endsAt = EndsAt(d).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                tier = tier, xp = xp, level = level, levels = d.levels,
                xpPerLevel = d.xpPerLevel, arena = arena,
                todayXp = earnedToday, dailyLimit = d.xp.dailyLimit,
                xpBonusPercent = BonusPercent(d, tier),
                plus = new BattlePassAccess { xpBonusPercent = d.plus.xpBonusPercent, bonusLevels = d.plus.bonusLevels },
                premium = new BattlePassAccess { xpBonusPercent = d.premium.xpBonusPercent, bonusLevels = d.premium.bonusLevels }
            };
            // XP progress within the current level, e.g. xp 2500 with 1000 per level gives 500 in
            // level and 500 to next.
            state.xpInLevel = (int)(xp - (long)level * d.xpPerLevel);
            state.xpToNext = d.xpPerLevel - state.xpInLevel;

            // The track lists and access blocks are read without null checks; Validate guarantees
            // them for every page For builds.
            foreach (var r in d.free) state.free.Add(View(FreeTrack, r, r.level));
            foreach (var r in d.paid) state.paid.Add(View(PaidTrack, r, r.level));
            foreach (var r in d.accessRewards)
            {
                // Access rewards share one claim entry, "paid:0", and are never marked available,
                // so they never count toward unclaimed.
                var v = View(PaidTrack, r, 0);
                v.available = false;
                v.claimed = claimed != null && claimed.Contains("paid:0");
                state.access.Add(v);
            }
            // Повторяемые уровни: все достигнутые и не взятые, затем RepeatPreview
            // ещё не достигнутых.
            var nextV = d.levels + 1;
            var shown = 0;
            while (shown < RepeatPreview)
            {
                if (nextV > level) shown++;
                else if (claimed != null && claimed.Contains(RepeatTrack + ":" + nextV)) { nextV++; continue; }
                // View reads the reward's type, so this relies on the non-empty repeat cycle that
                // Validate requires.
                state.repeat.Add(View(RepeatTrack, Reward(d, RepeatTrack, nextV), nextV));
                nextV++;
            }
            // Counts only rewards the player can take now; locked, claimed, unreached and access
            // rewards are excluded.
            state.unclaimed = state.free.Count(v => v.available) + state.paid.Count(v => v.available)
                              + state.repeat.Count(v => v.available);
            return state;
        }

        /// <summary>
        /// Copies the header and progress fields of a full state into a compact summary without any
        /// reward lists.
        /// </summary>
        public static BattlePassSummary Summary(BattlePassState s) => new BattlePassSummary
        {
            status = s.status,
            seasonName = s.seasonName, season = s.season, tier = s.tier, endsAt = s.endsAt,
            level = s.level, levels = s.levels, xpInLevel = s.xpInLevel,
            xpPerLevel = s.xpPerLevel, xpToNext = s.xpToNext, unclaimed = s.unclaimed
        };

        // --- контроль человеческого конфига ---

        public static List<string> Validate(BattlePassDocument d, ShopDocument shop)
        {
            // Collects every problem instead of stopping at the first, so one load reports them
            // all; only a null document returns at once.
            var errors = new List<string>();
            if (d == null) { errors.Add("файл пуст"); return errors; }
            if (shop == null) errors.Add("нужен загруженный магазин (цены для компенсации дубликатов)");
            if (d.version < 1) errors.Add("version должна быть не меньше 1");
            // Season dates and tracks must be absent at the top level because For fills those
            // fields per season on each page.
            if (d.season != null)
                errors.Add("даты сезона задаются в Seasons.json, а не в BattlePass.json (season)");
            if (d.free != null || d.paid != null || d.accessRewards != null)
                errors.Add("дорожки задаются по сезонам (seasons), а не в начале файла");
            if (d.levels < 1 || d.levels > 200) errors.Add("levels вне 1…200");
            if (d.xpPerLevel < 1 || d.xpPerLevel > 1000000) errors.Add("xpPerLevel вне 1…1000000");

            if (d.xp == null) errors.Add("нет опыта за бои (xp)");
            else
            {
                if (d.xp.dailyLimit < 1 || d.xp.dailyLimit > 1000000) errors.Add("xp.dailyLimit вне 1…1000000");
                // Each of the three XP tables must have one value per place, stay within 0 to
                // dailyLimit, and never rise with worse placement. E.g. [100, 120] is reported at
                // place 2, and only the first rise in a table is reported.
                foreach (var (which, places) in new[] { ("duel", 2), ("four", 4), ("eight", 8) })
                {
                    var table = d.xp.Places(places);
                    if (table == null || table.Length != places)
                    {
                        errors.Add("xp." + which + " — нужно " + places + " значений по местам");
                        continue;
                    }
                    if (table.Any(v => v < 0 || v > d.xp.dailyLimit))
                        errors.Add("xp." + which + " — опыт за место вне 0…dailyLimit");
                    for (var i = 1; i < table.Length; i++)
                        if (table[i] > table[i - 1])
                        {
                            errors.Add("xp." + which + " — место " + (i + 1) + " не может давать больше места " + i);
                            break;
                        }
                }
            }

            foreach (var (which, access) in new[] { (Plus, d.plus), (Premium, d.premium) })
            {
                if (access == null) { errors.Add("нет уровня доступа " + which); continue; }
                if (access.xpBonusPercent < 0 || access.xpBonusPercent > 500) errors.Add(which + ".xpBonusPercent вне 0…500");
                // Bonus levels may not exceed the length of the tracks.
                if (access.bonusLevels < 0 || access.bonusLevels > Math.Max(0, d.levels)) errors.Add(which + ".bonusLevels вне 0…levels");
            }

            // The compensation ids are collected before any season track is checked, so
            // CheckReward can see all of them.
            var compensated = new HashSet<string>();
            foreach (var c in d.duplicateCoins ?? new List<BattlePassCompensation>())
            {
                if (c == null || string.IsNullOrEmpty(c.id)) { errors.Add("duplicateCoins: пустая запись"); continue; }
                if (!compensated.Add(c.id)) errors.Add("duplicateCoins " + c.id + ": повторяется");
                if (c.coins < 0 || c.coins > 1000000000) errors.Add("duplicateCoins " + c.id + ": монеты вне 0…1000000000");
                // Items on sale must not have an explicit compensation, since DuplicateCoins would
                // use the half shop price anyway.
                if (shop != null && ShopRules.ItemOffer(shop, c.id) != null)
                    errors.Add("duplicateCoins " + c.id + ": предмет продаётся в магазине, компенсация — половина его цены");
            }
            // A missing list is reported after the loop, which then ran over an empty list.
            if (d.duplicateCoins == null) errors.Add("нет duplicateCoins");

            if (d.seasons == null || d.seasons.Count == 0) errors.Add("нет дорожек ни одного сезона (seasons)");
            else
                for (var si = 0; si < d.seasons.Count; si++)
                {
                    var track = d.seasons[si];
                    if (track == null) { errors.Add("seasons: пустая запись"); continue; }
                    var tag = "сезон " + track.season + ": ";
                    if (track.season < 1) errors.Add("seasons: номер сезона должен быть не меньше 1");
                    // Duplicates are detected by comparing with earlier entries only, so each
                    // repeated season number is reported once per extra copy.
                    if (d.seasons.Take(si).Any(o => o != null && o.season == track.season))
                        errors.Add(tag + "дорожки сезона повторяются");
                    foreach (var t in new[] { (FreeTrack, track.free), (PaidTrack, track.paid) })
                    {
                        if (t.Item2 == null) { errors.Add(tag + "нет дорожки " + t.Item1); continue; }
                        // Both tracks must have exactly levels entries, and entry i must be level
                        // i + 1, so Reward's lookup by value matches the position.
                        if (t.Item2.Count != d.levels) errors.Add(tag + t.Item1 + ": нужно ровно "
                            + d.levels + " наград, по одной на уровень");
                        for (var i = 0; i < t.Item2.Count; i++)
                        {
                            var r = t.Item2[i];
                            var where = tag + t.Item1 + ", уровень " + (r?.level ?? 0);
                            if (r != null && r.level != i + 1) errors.Add(tag + t.Item1 + ": запись " + (i + 1)
                                + " должна быть уровнем " + (i + 1) + " (уровни по порядку)");
                            CheckReward(r, where, false, t.Item1);
                        }
                    }
                    // Access rewards are checked with access set and no track, so they must have
                    // level 0, and music among them always fails the source check.
                    if (track.accessRewards == null) errors.Add(tag + "нет accessRewards");
                    else foreach (var r in track.accessRewards)
                            CheckReward(r, tag + "стартовая награда доступа " + r?.id, true);
                }

            // The reverse direction: every music catalog entry sourced from the battle pass must
            // appear at the promised track and level in at least one season.
            if (MusicCatalog.Loaded && d.seasons != null)
                foreach (var trackMusic in MusicCatalog.Current.tracks.Where(t => t != null && t.source == "battle_pass"))
                {
                    var backed = d.seasons.Any(t => t != null && BattlePassSeasonTrack(t, trackMusic.passTrack)?
                        .Any(r => r != null && r.type == "music" && r.id == trackMusic.id
                                             && r.level == trackMusic.passLevel) == true);
                    if (!backed) errors.Add("каталог музыки: трек " + trackMusic.id + " обещан в боевом пропуске ("
                        + trackMusic.passTrack + ", уровень " + trackMusic.passLevel + "), но такой награды нет");
                }

            // The repeat cycle must hold 1 to 100 entries. Cosmetics are rejected here, including
            // music, so Owned and duplicate compensation never apply to repeat levels. The other
            // entries must have level 0 and are reported with an empty location prefix.
            if (d.repeat?.cycle == null || d.repeat.cycle.Count < 1 || d.repeat.cycle.Count > 100)
                errors.Add("repeat.cycle: нужно от 1 до 100 наград повторяемых уровней");
            else
                foreach (var r in d.repeat.cycle)
                {
                    if (r != null && IsCosmetic(r.type)) errors.Add("repeat.cycle: предмет оформления " + r.id + " не может повторяться");
                    else CheckReward(r, "", true);
                }

            return errors;

            // Local check that appends to the enclosing errors list and reads compensated. An
            // unknown type or a missing catalog entry returns early so later checks do not report
            // follow-on errors.
            void CheckReward(BattlePassReward r, string where, bool access, string track = null)
            {
                if (r == null) { errors.Add(where + ": пустая награда"); return; }
                if (Array.IndexOf(Types, r.type) < 0) { errors.Add(where + ": неизвестный тип " + r.type); return; }
                if (r.amount < 1 || r.amount > 1000000) errors.Add(where + ": amount вне 1…1000000");
                if (access && r.level != 0) errors.Add(where + ": у этой награды нет поля level");
                switch (r.type)
                {
                    case "coins":
                    case "crystals":
                        if (r.id != null) { errors.Add(where + ": у " + r.type + " нет id"); return; }
                        break;
                    case "fragments":
                        // Fragments must match one of the three ids that SkinCatalog.Fragment
                        // gives for 2, 3 and 4.
                        if (SkinCatalog.Fragment(2) != r.id && SkinCatalog.Fragment(3) != r.id
                                                            && SkinCatalog.Fragment(4) != r.id)
                        { errors.Add(where + ": неизвестные фрагменты " + r.id); return; }
                        break;
                    case "chest":
                        if (ChestLoot.QualityOf(r.id) == null) { errors.Add(where + ": неизвестный сундук " + r.id); return; }
                        break;
                    case "music":
                        if (r.amount != 1) errors.Add(where + ": мелодия выдаётся одна (amount 1)");
                        var music = MusicCatalog.Loaded ? MusicCatalog.Find(r.id) : null;
                        if (!MusicCatalog.Loaded) { errors.Add(where + ": каталог музыки не загружен"); return; }
                        if (music == null) { errors.Add(where + ": нет в каталоге музыки " + r.id); return; }
                        // Music must be registered as a battle pass reward at exactly this track
                        // and level; a null track (access or repeat rewards) never matches.
                        if (music.source != "battle_pass" || track == null || music.passTrack != track || music.passLevel != r.level)
                            errors.Add(where + ": в каталоге музыки у " + r.id + " другой источник (нужно battle_pass, дорожка "
                                + (track ?? "—") + ", уровень " + r.level + ")");
                        if (shop != null && ShopRules.ItemOffer(shop, r.id) == null && !compensated.Contains(r.id))
                            errors.Add(where + ": " + r.id + " не продаётся в магазине — нужна явная компенсация в duplicateCoins");
                        break;
                    default:
                        if (r.amount != 1) errors.Add(where + ": предмет оформления выдаётся один (amount 1)");
                        // Each cosmetic kind is looked up in its own catalog; for the other
                        // profile cosmetics an empty id is also rejected.
                        var known = r.type == "skin"
                            ? SkinCatalog.Find(r.id) != null
                            : r.type == "emotion"
                                ? ProfileCatalog.Emotions.Any(e => e.id == r.id)
                                : ProfileCatalog.Cosmetic(r.type, r.id) != null && !string.IsNullOrEmpty(r.id);
                        if (!known) { errors.Add(where + ": нет в каталоге (" + r.type + ") " + r.id); return; }
                        // Profile items in the starter set are rejected because every player owns
                        // them, so they would always come out as duplicates. Skins are exempt from
                        // this check.
                        if (r.type != "skin" && ProfileCatalog.Starter.Contains(r.id))
                            errors.Add(where + ": " + r.id + " есть у всех с начала игры");
                        // Any cosmetic not on sale needs an explicit compensation, so
                        // DuplicateCoins never falls through to 0 for an owned pass item.
                        if (shop != null && ShopRules.ItemOffer(shop, r.id) == null && !compensated.Contains(r.id))
                            errors.Add(where + ": " + r.id + " не продаётся в магазине — нужна явная компенсация в duplicateCoins");
                        break;
                }
            }
        }

        /// <summary>
        /// Same track selection as Track but on a season's track set; any other name gives null, so
        /// a music entry promising an unknown track is never backed.
        /// </summary>
        static List<BattlePassReward> BattlePassSeasonTrack(BattlePassTracks t, string track)
        {
            return track == FreeTrack ? t.free : track == PaidTrack ? t.paid : null;
        }
    }
}
