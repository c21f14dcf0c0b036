/*
 * Serializable data types for the shop. ShopDocument holds the rules: chest offers with prices
 * stepped by sales in a day or week window and a limit, item offers by category, a crystal-to-coin
 * exchange and counts for the popular list. ShopState is the storefront sent out, with balances,
 * reset times and ShopOffer entries that carry limit, used and left counts and chest odds.
 * ShopReply wraps the result of a purchase with the updated state and progress.
 */
using System;
using System.Collections.Generic;

namespace BrineTix.Core
{
    /// <summary>Правила магазина.</summary>
    [Serializable]
    public sealed class ShopDocument
    {
        public int version;

        public string weekStart;
        public List<ShopChestOffer> chests;
        public List<ShopItemOffer> items;
        public ShopExchange exchange;
        public ShopPopular popular;
    }

    [Serializable]
    public sealed class ShopChestOffer
    {
        public string id;

        /// <summary>day — на учётном дне, week — на неделе.</summary>
        public string period;

        /// <summary>Цены в кристаллах по числу продаж в окне.</summary>
        public long[] prices;

        public int limit;
    }

    [Serializable]
    public sealed class ShopItemOffer
    {
        public string id;
        public string category;
        public long price;
    }

    [Serializable]
    public sealed class ShopExchange
    {
        public long crystals;
        public long coins;
        public int maxPacks;
    }

    [Serializable]
    public sealed class ShopPopular
    {
        public int chests;
        public int items;
    }

    /// <summary>Витрина магазина.</summary>
    [Serializable]
    public sealed class ShopState
    {
        public long coins;
        public long crystals;
        public string version = "";
        public string serverDay = "";
        public string week = "";
        public string nextDayResetAt = "";
        public string nextWeekResetAt = "";
        /// <summary>
        /// Field initializers give a new state empty lists and an exchange object, so a freshly
        /// built instance has no null collections.
        /// </summary>
        public List<ShopOffer> offers = new List<ShopOffer>();
        public List<string> popular = new List<string>();
        public ShopExchange exchange = new ShopExchange();
    }

    [Serializable]
    public sealed class ShopOffer
    {
        public string id = "";
        /// <summary>chest или item.</summary>
        public string kind = "";
        public string category = "";
        public string period = "";
        public long price;
        public int limit;
        public int used;
        public int left;
        public int arena;
        public List<ShopOdds> odds = new List<ShopOdds>();
        /// <summary>
        /// Defaults to -1 rather than 0, since 0 is itself a rarity value.
        /// </summary>
        public int rarity = -1;
        public bool owned;
        /// <summary>How many the offer holds (a bundle); 0 or 1 shows no count.</summary>
        public int count;
        /// <summary>An icon that replaces the offer's own art, such as "coins".</summary>
        public string icon = "";
    }

    [Serializable]
    public sealed class ShopOdds
    {
        public int min;
        public int max;
        public int chance;
        public bool extra;
        public string reward = "";
    }

    [Serializable]
    public sealed class ShopReply
    {
        public bool repeated;
        public int quantity;
        public long coins;
        public long crystals;
        public ShopState shop;
        public ProfileProgress progress;
        public string itemId = "";
    }
}
