/*
 * Renders the home-screen shop's detail pane, its preview and odds dialogs, the purchase flow, the
 * crystal-to-coin exchange dialog and the weekly reset countdown. Most handlers look up the offer
 * whose id equals shopSelection in account.Shop, then set label text, CSS classes and enabled
 * states on elements fetched by name through Find. Purchases and exchanges call account methods
 * with callbacks that clear in-flight state and re-render. shopQuantity and exchangePacks are
 * clamped on every refresh so the steppers stay in range. TickShop redraws the timer only when the
 * whole second changes, and redraws the open exchange dialog every 30 frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;
using Random = UnityEngine.Random;

namespace BrineTix.UI {
public sealed partial class HomeScreenController : MonoBehaviour {
    /// <summary>
    /// Turns an offer rarity into an index into RarityLabels. A negative rarity becomes -1, meaning
    /// no tier, and values past the last label are capped: with five labels, a rarity of 9 becomes
    /// 4.
    /// </summary>
    static int ShopRarity(ShopOffer offer) => offer.rarity >= 0
        ? Mathf.Min(offer.rarity, RarityLabels.Length - 1) : -1;

    /// <summary>
    /// Leaves at most one shop-rarity-N class on holder, and none for -1. The label is hidden and
    /// emptied for -1. RefreshShopDetail passes the same element as both holder and label.
    /// </summary>
    static void SetShopTier(VisualElement holder, Label label, int rarity) {
        for (var t = 0; t < RarityLabels.Length; t++) holder.EnableInClassList("shop-rarity-" + t, rarity == t);
        label.EnableInClassList("is-hidden", rarity < 0);
        label.text = rarity < 0 ? "" : RarityLabels[rarity];
    }
    /// <summary>
    /// The selection is copied into id first, so the deferred action preselects "skin:" plus the
    /// skin chosen when the link was pressed, not whatever shopSelection holds by then.
    /// </summary>
    void ShopOpenCraft() {
        var id = shopSelection;
        OnlineFeature(RiftText.Get("collection.title"), () => {
            OpenCollection(); SelectCollectionTab("recolors"); collectionSelection = "skin:" + id; RefreshCollection();
        });
    }
    /// <summary>
    /// If no offer matches the selection, or the shop is not loaded, the pane is hidden and the
    /// method returns before touching anything else, including the phone layout.
    /// </summary>
    void RefreshShopDetail() {
        ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
        Find<VisualElement>("shopDetail").EnableInClassList("is-hidden", offer == null);
        if (offer == null) return;
        // chest comes from offer.kind while the other flags come from offer.category, so a chest
        // can also carry a category.
        bool chest = offer.kind == "chest", avatar = offer.category == "avatar", skin = offer.category == "skin", music = offer.category == "music";
        var detail = Find<VisualElement>("shopDetail");
        detail.EnableInClassList("shop-detail--avatar", avatar);
        detail.EnableInClassList("shop-detail--skin", skin);
        detail.EnableInClassList("shop-detail--chest", chest);
        Find<Label>("shopDetailName").text = ShopName(offer);
        Find<Label>("shopDetailDescription").text = ShopDescription(offer);
        Find<Label>("shopDetailEyebrow").text = ShopTypeName(offer);
        Find<Label>("shopDetailKind").text = ShopTypeName(offer);
        Find<Label>("shopDetailQuote").text = ShopDescription(offer);
        var detailBadge = Find<Label>("shopDetailBadge");
        SetShopTier(detailBadge, detailBadge, ShopRarity(offer));
        // Skins draw on the cover-art element through FillSkinArt, and every other offer draws on
        // shopDetailArt.
        if (skin) FillSkinArt(Find<VisualElement>("shopDetailCoverArt"), ShopEntry(offer));
        var art = Find<VisualElement>("shopDetailArt");
        if (!skin) FillCollectionArt(art, ShopEntry(offer));
        // Only music offers get fetch-status text; an empty string lets musicNotice fall through
        // to its later cases.
        string announce = music ? MusicFetchText(offer.id, out _, out _) : "";
        bool previewable = avatar || offer.category == "banner" || skin || music;
        bool playing = music && GameMusic.Preview == offer.id;
        var preview = (VisualElement)Find<Button>("shopPreview");
        // For music the button toggles between stop and listen, depending on whether this offer is
        // the one GameMusic is previewing.
        LocalizeValue("shopPreview", music ? playing ? "shop.music.stop" : "shop.music.listen" : "shop.preview");
        preview.EnableInClassList("is-hidden", !previewable);
        // The skin preview needs skinActor, so it stays disabled until that exists; other
        // previewable categories are always enabled.
        preview.SetEnabled(!skin || skinActor != null);
        preview.EnableInClassList("is-playing", playing);
        ((VisualElement)Find<Button>("shopCraftLink")).EnableInClassList("is-hidden", !skin || !SkinCatalog.Craftable(offer.id));
        ((VisualElement)Find<Label>("shopDetailOwned")).EnableInClassList("is-hidden", !offer.owned);
        var odds = Find<VisualElement>("shopOddsBox");
        odds.EnableInClassList("is-hidden", !chest);
        odds.EnableInClassList("is-collapsed", shopOddsCollapsed);
        if (chest) FillShopOdds(shopOddsPhone ?? Find<VisualElement>("shopOdds"), offer, "shop-odds");
        // The limit is at least 1 so the clamp range stays valid. For example, left = 0 gives
        // limit 1, which forces the quantity to 1.
        int limit = Math.Max(1, offer.left);
        shopQuantity = Mathf.Clamp(shopQuantity, 1, limit);
        var quantity = Find<VisualElement>("shopQuantity").parent;
        quantity.EnableInClassList("is-single", !chest);
        quantity.EnableInClassList("is-hidden", offer.owned);
        Find<Label>("shopQuantity").text = shopQuantity.ToString();
        Find<Button>("shopMinus").SetEnabled(shopQuantity > 1);
        Find<Button>("shopPlus").SetEnabled(shopQuantity < limit);
        // The total coin cost for the chosen quantity: a price of 250 with quantity 3 gives 750.
        long total = offer.price * shopQuantity;
        // Offline, coins counts as 0, so any positive total is treated as unaffordable.
        long coins = account.Ready ? account.Snapshot.profile.coins : 0;
        Find<Label>("shopTotal").text = total.ToString("N0", RiftText.Culture);
        var buy = Find<Button>("shopBuy");
        var version = Find<Label>("shopLimit");
        // musicNotice takes the fetch announcement first. Next comes a separate text shown when
        // this preview plays at zero or lower volume. Otherwise it is empty.
        string musicNotice = announce != "" ? announce
            : playing && GameMusic.PreviewVolume <= 0f ? RiftText.Get("menu.shop.sf71eff37f7") : "";
        // Three states follow: owned, with buying disabled; a chest with nothing left for the
        // period, shown as "0 / limit"; and purchasable.
        if (offer.owned) {
            buy.text = RiftText.Get("menu.shop.sedbf30fc2c");
            buy.SetEnabled(false);
            version.text = skin ? RiftText.Get("menu.shop.s8f0088cca8")
                : music ? musicNotice != "" ? musicNotice : RiftText.Get("menu.shop.sb92cc2343f")
                : "";
        } else if (chest && offer.left <= 0) {
            buy.text = RiftText.Get("menu.shop.se7643eff00");
            buy.SetEnabled(false);
            version.text = PeriodPhrase(offer) + ": 0 / " + offer.limit;
        } else {
            buy.text = shopBuying ? RiftText.Get("menu.shop.buying") : RiftText.Get("common.buy");
            // Buying is allowed only when the account is ready and idle, no chest is opening, no
            // purchase is in flight, and the coins cover the total.
            buy.SetEnabled(account.Ready && !account.Busy && !chestOpening && !shopBuying && coins >= total);
            // The status line is chosen in priority order. First the offline text, then the
            // shortfall (a total of 750 with 500 coins shows 250), then the music notice, then the
            // chest's "left / limit" for the period, then the skin, avatar or default text.
            version.text = !account.Ready ? OfflineText()
                : coins < total ? RiftText.Get("menu.shop.s843bea48f9", (total - coins).ToString("N0", RiftText.Culture))
                : musicNotice != "" ? musicNotice
                : chest ? PeriodPhrase(offer) + ": " + offer.left + " / " + offer.limit
                : skin ? RiftText.Get("menu.shop.s8f0088cca8")
                : avatar ? ""
                : RiftText.Get("menu.shop.s4ab0240ad3");
        }
        PhoneShopDetail(offer, chest, total);
    }

    /// <summary>
    /// Returns a heading and subtitle pair for a known tab id and null for any other id, so callers
    /// must handle null.
    /// </summary>
    static string[] ShopTabHeading(string tab) {
        switch (tab) {
            case "chests": return new[] { RiftText.Get("shop.chests"), RiftText.Get("menu.shop.sc6cd7a1f07") };
            case "skin": return new[] { RiftText.Get("shop.tab.recolors"), RiftText.Get("menu.shop.s6b2df9fdb8") };
            case "avatar": return new[] { RiftText.Get("shop.avatars"), RiftText.Get("menu.shop.sbf786e17fc") };
            case "banner": return new[] { RiftText.Get("shop.banners"), RiftText.Get("menu.shop.s7f234f5adf") };
            case "emotion": return new[] { RiftText.Get("collection.emotes"), RiftText.Get("menu.shop.s91be633aad") };
            case "music": return new[] { RiftText.Get("collection.music"), RiftText.Get("menu.shop.s6c169e8ffc") };
            case "all": return new[] { RiftText.Get("collection.items.all"), RiftText.Get("menu.shop.sea2c1d233d") };
            default: return null;
        }
    }
    /// <summary>
    /// Skins open the skin preview. Music toggles playback and refreshes the shop so the
    /// listen/stop label updates. Every other category applies the offer id to appearance.Copy()
    /// and renders the result in the avatar preview dialog.
    /// </summary>
    void PreviewSelected() {
        ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
        if (offer == null) return;
        if (offer.category == "skin") { ShowSkinPreview(ShopEntry(offer)); return; }
        if (offer.category == "music") { PressMusicPreview(offer.id); RefreshShop(); return; }
        ProfileAppearance appearance = account.Progress.appearance.Copy();
        SetAppearanceId(appearance, offer.category, offer.id);
        ShowDialog("shopAvatarPreviewPanel", ShopName(offer), RiftText.Get("menu.shop.s4ad0e9c730"));
        FillAppearance(Find<VisualElement>("shopAppearancePreview"), appearance);
        Find<Label>("shopAvatarPreviewNote").text = offer.category == "avatar"
            ? RiftText.Get("menu.shop.s473a3f787f") : RiftText.Get("menu.shop.s8e21f0df41");
    }
    /// <summary>
    /// Passes the offer's odds list to FillOdds unchanged.
    /// </summary>
    void FillShopOdds(VisualElement host, ShopOffer offer, string prefix) {
        FillOdds(host, offer.odds, prefix);
    }
    /// <summary>
    /// Clears host and appends one row per odds entry, marking the first row is-first. prefix picks
    /// the CSS family: "shop-odds" for the inline pane and "chest-odds" for the dialog.
    /// </summary>
    void FillOdds(VisualElement host, IEnumerable<ShopOdds> odds, string prefix) {
        host.Clear();
        bool first = true;
        foreach (ShopOdds line in odds) {
            bool shards = Shards.Is(line.reward);
            var row = new VisualElement();
            row.AddToClassList(prefix + "-row");
            row.EnableInClassList("is-first", first);
            first = false;
            var icon = new Image {
                image = RewardTexture(line.reward),
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            icon.AddToClassList(prefix + "-icon");
            row.Add(icon);
            // Shard icons are scaled by ShardListScale on x and y only.
            if (shards) icon.style.scale = new StyleScale(new UnityEngine.UIElements.Scale(new Vector3(ShardListScale, ShardListScale, 1f)));
            // Builds the count suffix. min = max = 1 gives nothing; min = max = 3 gives " ×3"; min
            // 2 and max 5 gives " 2–5". The name is plural whenever max > 1.
            string count = line.min == line.max ? line.min > 1 ? " ×" + line.min : "" : " " + line.min + "–" + line.max;
            var name = new Label(line.extra
                ? RiftText.Get("menu.shards.extra", RewardName(line.reward, line.max > 1) + count)
                : RewardName(line.reward, line.max > 1) + count);
            name.AddToClassList(prefix + "-name");
            // Shards take their rarity from Shards.Rarity, other rewards from the resource
            // catalog, and the rarity is 0 when the reward is not listed there.
            name.AddToClassList("reward-" + (shards ? Shards.Rarity(line.reward)
                : CollectionCatalog.Resources.FirstOrDefault(r => r.id == line.reward)?.rarity ?? 0));
            row.Add(name);
            var value = new Label(OddsPercent(line.chance));
            value.AddToClassList(prefix + "-value");
            row.Add(value);
            host.Add(row);
        }
    }
    /// <summary>
    /// The odds dialog opens only for chest offers; for any other offer this does nothing.
    /// </summary>
    void ShowShopOdds() {
        ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
        if (offer == null || offer.kind != "chest") return;
        ShowDialog("shopOddsPanel", ShopName(offer), RiftText.Get("menu.shop.s955ced4d5e"));
        Find<Label>("shopOddsIntro").text = RiftText.Get("menu.shop.s68f07b2aef", offer.arena);
        FillShopOdds(Find<VisualElement>("shopOddsTable"), offer, "chest-odds");
        Find<Label>("shopOddsNote").text = RiftText.Get("menu.shop.sa1cbc5262a");
    }
    /// <summary>
    /// Non-chest offers always buy one item, whatever the stepper shows. Totals below
    /// ConfirmSpendCoins buy at once; larger totals first ask for confirmation. The dialog's action
    /// closes it and then buys.
    /// </summary>
    void BuySelected() {
        ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
        if (offer == null || shopBuying) return;
        // When PhoneShopBuyLater returns true, the phone layout takes over and nothing else
        // happens here.
        if (PhoneShopBuyLater(offer)) return;
        int quantity = offer.kind == "chest" ? shopQuantity : 1;
        string name = ShopName(offer);
        long total = offer.price * quantity;
        if (total < ConfirmSpendCoins) { BuyOffer(offer, quantity, name); return; }
        ShowMessage(name, RiftText.Get("menu.confirm.spend"),
            RiftText.Get("menu.shop.confirm_buy", quantity > 1 ? name + " ×" + quantity : name, total),
            () => { CloseDialog(); BuyOffer(offer, quantity, name); }, RiftText.Get("common.buy"),
            true);
        PhoneShopConfirm(offer, total);
    }
    /// <summary>
    /// shopBuying blocks a second purchase while one is pending. It is set before RefreshShop so
    /// the re-rendered button shows the buying text and is disabled.
    /// </summary>
    void BuyOffer(ShopOffer offer, int quantity, string name) {
        if (shopBuying) return;
        shopBuying = true;
        RefreshShop();
        account.BuyShopItem(offer, quantity, (ShopReply _, string error) => {
            // The flag is cleared first so that every branch below re-renders a usable buy button.
            shopBuying = false;
            // This exact server text gets an error sound and a modal message; the quantity is
            // kept.
            if (error == "Нет ответа сервера. Проверьте баланс: покупка могла пройти.") { RefreshShop(); GameAudio.Play("ui_error", 1f); ShowMessage(name, RiftText.Get("shop.title"), RiftText.Error(error), null, null, false); return; }
            // This exact text is handled like a success: the quantity resets, the purchase sound
            // plays, and the text itself is shown as a notice.
            if (error == "Связь прерывалась, но покупка прошла. Баланс обновлён.") { shopQuantity = 1; RefreshShop(); GameAudio.Play("ui_purchase", 1f); ShowNotice(error); return; }
            if (error != null) { ShowError(error); RefreshShop(); return; }
            shopQuantity = 1;
            RefreshShop();
            GameAudio.Play("ui_purchase", 1f);
            // For chests, looks for the shop-sourced stack whose rewardLevel equals offer.arena.
            // The dialog's action opens quantity chests from it, or only closes the dialog if no
            // stack is found.
            if (offer.kind == "chest") {
                var stack = CollectionCatalog.Stacks(account.Progress, offer.id)
                    .FirstOrDefault(s => s.source == "shop" && s.rewardLevel == offer.arena);
                ShowMessage(name, RiftText.Get("menu.shop.sfe0f83a924"),
                    RiftText.Get("menu.shop.sb5fbf71ac7", quantity > 1 ? RiftText.Get("menu.shop.s444799aafa") + quantity + RiftText.Get("menu.shop.sf377ecaaaa") : RiftText.Get("menu.shop.s028b8c335d")),
                    () => { CloseDialog(); if (stack != null) OpenChestSeries(stack, quantity); },
                    quantity > 1 ? RiftText.Get("menu.shop.s0891ce816f", quantity) : RiftText.Get("menu.shop.s5a2ec4ad7f"),
                    false);
            } else if (offer.category == "music") ShowNotice(RiftText.Get("menu.shop.s30213e0847", name));
            else ShowNotice(RiftText.Get("menu.shop.s3ed13bec4d", name));
        });
    }
    /// <summary>
    /// Packs reset to 1 on every opening. If the shop is not loaded, a load starts and re-renders
    /// when it finishes. The immediate RefreshExchange meanwhile shows loading or error text.
    /// </summary>
    void ShowExchange() {
        exchangePacks = 1;
        ShowDialog("exchangePanel", RiftText.Get("home.nav.exchange"), RiftText.Get("menu.shop.sb68c8ce42f"));
        Find<Label>("exchangeError").text = "";
        if (account.Shop == null) account.LoadShop(_ => RefreshExchange());
        RefreshExchange();
    }
    void RefreshExchange() {
        // Does nothing unless the exchange dialog is the one open, so ticks and load callbacks are
        // harmless at other times.
        if (dialog != "exchangePanel") return;
        ShopExchange exchange = account.Shop?.exchange;
        bool available = exchange != null && exchange.crystals > 0;
        long crystals = account.Ready ? account.Snapshot.profile.crystals : 0;
        long coinBalance = account.Ready ? account.Snapshot.profile.coins : 0;
        // The pack limit is the lower of maxPacks and the affordable packs, but at least 1. At 100
        // crystals per pack with 350 crystals and maxPacks 10, the limit is 3. With 50 crystals it
        // stays 1, but enough is then false.
        int maximumPacks = available ? (int)Math.Max(1, Math.Min(exchange.maxPacks, crystals / exchange.crystals)) : 1;
        exchangePacks = Mathf.Clamp(exchangePacks, 1, maximumPacks);
        Find<Label>("exchangeRate").text = available ? RiftText.Get("menu.shop.s045d74ce08", exchange.crystals.ToString("N0", RiftText.Culture), exchange.coins.ToString("N0", RiftText.Culture))
            : account.ShopLoading ? RiftText.Get("menu.shop.s49c382aed7") : RiftText.Error(account.ShopError);
        Find<Label>("exchangePay").text = available ? (exchange.crystals * exchangePacks).ToString("N0", RiftText.Culture) : "—";
        Find<Label>("exchangeGet").text = available ? (exchange.coins * exchangePacks).ToString("N0", RiftText.Culture) : "—";
        Find<Label>("exchangePacks").text = "× " + exchangePacks;
        Find<Button>("exchangeMinus").SetEnabled(exchangePacks > 1);
        Find<Button>("exchangePlus").SetEnabled(exchangePacks < maximumPacks);
        // When the current packs cost more than the balance, the balance text adds the shortfall:
        // needing 100 crystals while holding 50 shows 50.
        bool enough = available && crystals >= exchange.crystals * exchangePacks;
        Find<Label>("exchangeBalance").text = !account.Ready ? OfflineText() : PhoneAmounts(
            available && !enough ? RiftText.Get("menu.shop.exchange_balance_short", crystals, coinBalance, exchange.crystals * exchangePacks - crystals)
                : RiftText.Get("menu.shop.exchange_balance", crystals, coinBalance));
        Find<Button>("confirmExchange").SetEnabled(available && enough && account.Ready && !account.Busy);
    }
    /// <summary>
    /// packs is captured so the success notice multiplies the coin rate by the count chosen at
    /// press time.
    /// </summary>
    void ConfirmExchange() {
        int packs = exchangePacks;
        account.ExchangeCrystals(packs, (ShopReply _, string error) => {
            // The same success-after-interruption text as in BuyOffer closes the dialog and counts
            // as a purchase.
            if (error == "Связь прерывалась, но покупка прошла. Баланс обновлён.") { CloseDialog(); GameAudio.Play("ui_purchase", 1f); ShowNotice(error); return; }
            // Other errors stay inside the open dialog as inline text, and the dialog re-renders.
            if (error != null) { Find<Label>("exchangeError").text = Err(error); RefreshExchange(); return; }
            CloseDialog();
            GameAudio.Play("ui_purchase", 1f);
            ShopExchange exchange = account.Shop?.exchange;
            // The coins in the notice use the rate held by account.Shop when the reply arrives. A
            // generic text is shown if no exchange data exists.
            ShowNotice(exchange == null ? RiftText.Get("menu.shop.sd5da4d2aa0") : RiftText.Get("menu.shop.s74fec3d8ab", (exchange.coins * packs).ToString("N0", RiftText.Culture)));
        });
    }
    /// <summary>
    /// The exchange dialog redraws every 30 frames, picking up balance changes while it stays open.
    /// </summary>
    void TickShop() {
        if (shopOpen) TickShopTimer(false);
        if (dialog == "exchangePanel" && Time.frameCount % 30 == 0) RefreshExchange();
    }
    /// <summary>
    /// force skips the same-second check. shopTimerSecond stores the last drawn second. The reset
    /// time is read as UTC, and if it cannot be parsed the label is left as it was.
    /// </summary>
    void TickShopTimer(bool force) {
        ShopState shop = account.Shop;
        if (shop == null) return;
        if (!DateTime.TryParse(shop.nextWeekResetAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime reset)) return;
        TimeSpan left = reset - MenuNow();
        int seconds = (int)left.TotalSeconds;
        if (!force && seconds == shopTimerSecond) return;
        shopTimerSecond = seconds;
        // Once the reset time has passed, a reload is requested at most once per 30 seconds of
        // unscaled time, and only while the account is ready, idle and not already loading.
        if (left <= TimeSpan.Zero) {
            // Список обновляется на бэкенде в сбросе. По локальным часам список не подновляется:
            // старый offer с устаревшими left/limit делал бы кнопку покупки активной.
            if (!account.ShopLoading && account.Ready && !account.Busy && Time.unscaledTime >= shopReloadAt) {
                shopReloadAt = Time.unscaledTime + 30f;
                account.LoadShop(null);
            }
            Find<Label>("shopPopularTimer").text = RiftText.Get("menu.battlepass.sd7e9afb28f");
            return;
        }
        // The countdown format depends on the time left. At least a day shows days and hours, so 1
        // day 5 h 20 min shows 1 and 5. At least an hour shows hours and minutes. Anything shorter
        // shows minutes, never fewer than 1, so 45 seconds shows 1 minute.
        Find<Label>("shopPopularTimer").text = RiftText.Get("menu.shop.sfa22bfed56", PhoneUnits(left.TotalDays >= 1
            ? (int)left.TotalDays + RiftText.Get("menu.shop.sed688f79e1") + left.Hours + RiftText.Get("menu.shop.sfc504c000a") : left.TotalHours >= 1
            ? (int)left.TotalHours + RiftText.Get("menu.shop.s1f356532e6") + left.Minutes + RiftText.Get("menu.shop.s09c856218d") : Math.Max(1, left.Minutes) + RiftText.Get("menu.shop.s09c856218d")));
    }
}
}
