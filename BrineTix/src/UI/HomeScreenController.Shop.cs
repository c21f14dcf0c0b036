/*
 * Drives the profile's season cards and claim flow and the whole shop page of the home screen.
 * BindShop wires the shop buttons to handlers that change the shared fields shopTab,
 * shopSelection, shopQuantity and shopOpen and then call RefreshShop, which redraws the page from
 * those fields and account.Shop. OpenShop resets that state only when coming from another page,
 * shows the page, then asks the account to load the shop, so the page first draws a loading or
 * empty state. RefreshShop does nothing until ShowShop has set shopOpen, so every shop redraw
 * depends on that call order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Application = UnityEngine.Application;
using AudioClip = UnityEngine.AudioClip;
using Cursor = UnityEngine.Cursor;
using Debug = UnityEngine.Debug;
using Font = UnityEngine.Font;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Resources = UnityEngine.Resources;
using Screen = UnityEngine.Screen;
using Texture = UnityEngine.Texture;
using Texture2D = UnityEngine.Texture2D;
using VisualTreeAsset = UnityEngine.UIElements.VisualTreeAsset;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : UnityEngine.MonoBehaviour
    {
        /// <summary>Короткая подпись вознаграждения сезона рядом с суммой в внутриигровой валюте.</summary>
        static (string, string) SeasonRewardCaption(BrineTix.Core.SeasonRewardGrant r) => r.type switch
        {
            "chest" => (LocalizedQuality(BrineTix.Core.ChestLoot.QualityOf(r.id)), r.amount <= 1 ? BrineTix.Localization.RiftText.Get("menu.seasons.s8c9ddc94e3") : BrineTix.Localization.RiftText.Get("menu.seasons.s3bb62ef393", r.amount)),
            "coins" => (r.amount.ToString("N0", BrineTix.Localization.RiftText.Culture), BrineTix.Localization.RiftText.Get("menu.noun.coins", r.amount)),
            "crystals" => (r.amount.ToString("N0", BrineTix.Localization.RiftText.Culture), BrineTix.Localization.RiftText.Get("menu.noun.crystals", r.amount)),
            "fragments" => ("×" + r.amount.ToString("N0", BrineTix.Localization.RiftText.Culture), RewardName(r.id, r.amount > 1)),
            _ => (r.amount.ToString("N0", BrineTix.Localization.RiftText.Culture), r.type),
        };

        /// <summary>
        /// Claims the end-of-season reward for the season shown in the season-end panel. The claim
        /// button is disabled while the request runs. The callback refills the panel on both
        /// success and error, so it reflects the account's updated season list.
        /// </summary>
        void ClaimSeasonEnd()
        {
            // Copied into a local so the callback reports and looks up the season that was
            // actually claimed, even if seasonEndNumber changes before the reply.
            var number = seasonEndNumber;
            SetSeasonClaimEnabled(false);
            account.ClaimSeason(number, (reply, error) =>
            {
                // Picks the last closed entry with this number; it is null when the season list is
                // missing or has no such entry, and then the panel is not refilled.
                var meta = account.Progress.seasons?.LastOrDefault(x => x.number == number && !x.active);
                // Refills only if the season-end dialog is still the one open; another dialog may
                // have replaced it during the request.
                if (dialog == "seasonEndPanel" && meta != null) FillSeasonEnd(meta);
                if (error != null)
                {
                    // On failure the error text is shown and the account and profile are not
                    // refreshed.
                    Find<Label>("seasonEndError").text = Err(error);
                    return;
                }
                RefreshAccount();
                if (profileOpen) RefreshProfile();
                // A repeated reply gets its own notice; otherwise the notice names the claimed
                // season number.
                ShowNotice(reply.repeated ? BrineTix.Localization.RiftText.Get("menu.seasons.sad54478def") : BrineTix.Localization.RiftText.Get("menu.seasons.s7a322a3d6b", number));
            });
        }

        /// <summary>
        /// Rebuilds the season history list: the current season first, then the other seasons by
        /// number, highest first, with at most three cards in all. For seasons 7 (current), 6, 5
        /// and 4, the cards are 7, 6 and 5. A short story block is appended after the cards.
        /// </summary>
        void RefreshSeasons()
        {
            RefreshSeasonStatus();
            var view = ProfileReadonly;
            var c = Find<VisualElement>("seasonHistory"); c.Clear();
            var profile = ProfileData;
            var summary = account.Season;
            var list = new List<ProfileSeason>();
            var current = profile.CurrentSeason();
            if (current != null) list.Add(current);
            // In the read-only view the list keeps only closed, non-null seasons other than the
            // current one; otherwise SeasonRules.Meaningful decides which seasons are listed.
            list.AddRange((profile.seasons ?? new()).Where(s => view ? s != null && !s.active && !ReferenceEquals(s, current) : SeasonRules.Meaningful(s)).OrderByDescending(s => s.number));
            foreach (var season in list.Take(3))
            {
                var open = season.active;
                var meta = season;
                // Cards do nothing in the read-only view. Otherwise an open season opens its
                // detail dialog and a closed one opens the season-end panel, using this card's
                // captured season.
                var row = new Button(() => { if (!view) { if (open) ShowCurrentSeason(meta, summary); else ShowSeasonEnd(meta); } });
                row.AddToClassList("season-card");
                var rBg = new RiftGradient { startColor = new UnityEngine.Color(0.02f, 0.08f, 0.12f, 0.65f), endColor = new UnityEngine.Color(0.01f, 0.03f, 0.05f, 0.95f) };
                rBg.AddToClassList("panel-depth");
                row.Add(rBg);
                row.Add(new ProfileTrim { gold = true });
                var nameLabel = new Label(BrineTix.Localization.RiftText.Get("common.season.number", season.number)); nameLabel.AddToClassList("season-card-name"); row.Add(nameLabel);
                // The open season shows the live profile rating; closed seasons show the rating
                // stored with them.
                var rating = open ? ProfileRating : season.rating;
                // The open season's tier comes from its rating, while a closed season uses its
                // stored tier under the current ranked rules.
                var arena = new Label(open ? LocalizedTier(rating) : LocalizedTier(RankedRules.Current, season.tier)); arena.AddToClassList("season-card-arena"); row.Add(arena);
                var emblem = new ProfileEmblem { emblem = 5 }; emblem.AddToClassList("rank-emblem"); row.Add(emblem);
                row.Add(new Label(BrineTix.Localization.RiftText.Get("menu.profile.s8facac7a89", rating)));
                // A claimable reward needs an editable view, a closed season, a non-empty reward
                // list and no earlier claim.
                var reward = !view && !open && season.reward != null && season.reward.Count > 0 && !season.rewardClaimed;
                row.EnableInClassList("has-reward", reward);
                // For the open season the status depends on whether the summary reports "ended". A
                // closed season shows a reward prompt, then its league place with league size when
                // the place is above zero, and otherwise a plain closed label.
                var status = new Label(open ? (summary != null && summary.status == "ended" ? BrineTix.Localization.RiftText.Get("menu.seasons.sc4f3f6c044") : BrineTix.Localization.RiftText.Get("menu.seasons.s8745e25fad"))
                    : reward ? BrineTix.Localization.RiftText.Get("menu.seasons.s0331abf438") : season.leaguePlace > 0 ? BrineTix.Localization.RiftText.Get("menu.seasons.sfbced55126", season.leaguePlace, season.leagueSize) : BrineTix.Localization.RiftText.Get("menu.seasons.s44e2df8d3e"));
                status.AddToClassList("season-status");
                // "is-closed" marks closed seasons with nothing to claim; "is-reward" marks
                // claimable ones, so the two classes never apply together.
                status.EnableInClassList("is-closed", !open && !reward); status.EnableInClassList("is-reward", reward); row.Add(status);
                c.Add(row);
            }
            var story = new VisualElement(); story.AddToClassList("season-story");
            // The eyebrow and note texts differ between the read-only and editable views; the
            // title is the same in both.
            var eyebrow = new Label(view ? BrineTix.Localization.RiftText.Get("menu.seasons.sd20db2f158") : BrineTix.Localization.RiftText.Get("menu.seasons.s748c60ca63")); eyebrow.AddToClassList("profile-eyebrow"); story.Add(eyebrow);
            var title = new Label(BrineTix.Localization.RiftText.Get("menu.seasons.s50f308349c")); title.AddToClassList("season-story-title"); story.Add(title);
            var sNote = new Label(view ? BrineTix.Localization.RiftText.Get("menu.seasons.s35413468c5") : BrineTix.Localization.RiftText.Get("menu.seasons.s91b486c52e")); sNote.AddToClassList("season-note"); story.Add(sNote);
            c.Add(story);
        }

        /// <summary>
        /// Updates the profile's season status line from the account's season summary and hides the
        /// label when there is no summary.
        /// </summary>
        void RefreshSeasonStatus()
        {
            var label = Find<Label>("profileSeasonStatus");
            // The label may be missing from the current layout, and then nothing is updated.
            if (label == null) return;
            var s = account.Season;
            // Statuses "ended" and "upcoming" get their own words, and any other status uses the
            // remaining text.
            label.text = s == null ? "" : BrineTix.Localization.RiftText.Get("battlepass.season.title", s.number, s.status == "ended" ? BrineTix.Localization.RiftText.Get("menu.seasons.s44e2df8d3e") : s.status == "upcoming" ? BrineTix.Localization.RiftText.Get("menu.seasons.s4cd99ae546") : BrineTix.Localization.RiftText.Get("menu.achievements.s590e5be43f"));
            // An empty text means no summary, so the label is hidden rather than left blank.
            label.EnableInClassList("is-hidden", label.text == "");
        }

        /// <summary>
        /// Opens the detail dialog for the running season. It merges the stored season data with
        /// the account's season summary, rank tracking and league place into one detail text.
        /// </summary>
        void ShowCurrentSeason(ProfileSeason season, SeasonSummary summary)
        {
            // The summary's name is used only when the summary describes this same season number
            // and has a non-empty name; otherwise the stored season name is used.
            var remote = summary != null && summary.number == season.number && summary.name != "" ? summary.name : null;
            var seasonName = remote != null ? BrineTix.Localization.RiftText.Content("season." + summary.number, "name", remote) : BrineTix.Localization.RiftText.Content("season." + season.number, "name", season.name);
            // With no resolvable name the subtitle falls back to a generic text instead of showing
            // an empty name.
            ShowDialog("seasonDetailPanel",
                BrineTix.Localization.RiftText.Get("common.season.number", season.number),
                string.IsNullOrEmpty(seasonName) ? BrineTix.Localization.RiftText.Get("menu.profile.s7cf6835976") : BrineTix.Localization.RiftText.Get("menu.seasons.s4c303ef254", seasonName));
            // Rank tracking is skipped in the phone layout, which leaves trackerNote empty.
            var rank = PhoneLayout.Active ? null : account.RankCheck;
            // The tracker note follows a blank line. It is added only when a rank check exists
            // with a status other than "none", and it prefers RankCheckNote, using RankActivity
            // when that note is empty.
            var trackerNote = rank != null && rank.status != "none"
                ? "\n\n" + (RankCheckNote(rank) is var note && note != "" ? note : RankActivity(rank))
                : "";
            // Term text: a missing summary has its own text. An ended season names the next season
            // with its start date when nextNumber is above zero, and uses a plain text otherwise.
            // A running season adds its end date only when endsAt is non-empty.
            var term = summary == null ? BrineTix.Localization.RiftText.Get("menu.seasons.s8b539365a7")
                : summary.status == "ended" ? (summary.nextNumber > 0 ? BrineTix.Localization.RiftText.Get("menu.seasons.s2ac0eeb76e", summary.nextNumber, BrineTix.Localization.RiftText.Content("season." + summary.nextNumber, "name", summary.nextName), PassDate(summary.nextStartsAt)) : BrineTix.Localization.RiftText.Get("menu.seasons.sd15c47e79e"))
                : BrineTix.Localization.RiftText.Get("menu.seasons.s9e66d7d432", summary.endsAt != "" ? BrineTix.Localization.RiftText.Get("menu.seasons.s473a94c3ed") + PassDate(summary.endsAt) : "");
            // League place appears only when the summary gives a place above zero, as place of
            // league size.
            var place = summary != null && summary.leaguePlace > 0 ? BrineTix.Localization.RiftText.Get("menu.seasons.sa1a8b01d72", summary.leaguePlace, summary.leagueSize) : "";
            Find<Label>("seasonDetail").text = BrineTix.Localization.RiftText.Get("menu.seasons.s63d8df5198", term, account.Rating, place, season.bestRating, season.matches, season.wins, trackerNote);
        }

        /// <summary>
        /// Registers all shop click handlers and the page-width callback; each handler changes shop
        /// state and then calls a refresh.
        /// </summary>
        void BindShop()
        {
            Click("navShop", () => OnlineFeature(BrineTix.Localization.RiftText.Get("shop.title"), OpenShop));
            foreach (var id in ShopTabs)
            {
                // Each tab button gets its own copy of the id for its handler.
                var tab = id;
                Click("shopTab_" + tab, () => SelectShopTab(tab));
            }
            // Промо-плашки ведут сразу в товарные разделы.
            Click("shopPromoChests", () => SelectShopTab("chests"));
            Click("shopPromoCatalog", () => SelectShopTab("avatar"));
            Click("shopAllItems", () => SelectShopTab(AllAchievements));
            Click("shopChestInfo", () => ShowMessage(BrineTix.Localization.RiftText.Get("shop.chests"), BrineTix.Localization.RiftText.Get("menu.shop.s70accf22e1"), BrineTix.Localization.RiftText.Get("menu.shop.s79bab7b5f5")));
            Click("shopOddsToggle", () => { shopOddsCollapsed = !shopOddsCollapsed; RefreshShop(); });
            Click("shopOddsLink", ShowShopOdds);
            // These buttons only step the counters and then redraw; the redraw works from the new
            // value.
            Click("shopMinus", () => { shopQuantity--; RefreshShop(); });
            Click("shopPlus", () => { shopQuantity++; RefreshShop(); });
            Click("shopBuy", BuySelected);
            Click("shopPreview", PreviewSelected);
            Click("shopCraftLink", ShopOpenCraft);
            Click("exchangeMinus", () => { exchangePacks--; RefreshExchange(); });
            Click("exchangePlus", () => { exchangePacks++; RefreshExchange(); });
            Click("confirmExchange", ConfirmExchange);
            // Retry starts a fresh load, then redraws at once so the empty panel switches to its
            // loading text.
            Click("shopRetry", () => OnlineFeature(BrineTix.Localization.RiftText.Get("shop.title"), () => { account.LoadShop();
                RefreshShop(); }));
            // Marks the shop page "shop-narrow" when it is narrower than PassSideMinPage.
            // RefreshShop reads that class to use four grid columns instead of five.
            Find<VisualElement>("shopPage").RegisterCallback<GeometryChangedEvent>(evt =>
                Find<VisualElement>("shopPage").EnableInClassList("shop-narrow", evt.newRect.width < PassSideMinPage));
        }

        /// <summary>
        /// Entry point from the navigation button, reached through the online-feature check.
        /// </summary>
        void OpenShop()
        {
            // State resets only when the shop was not already open, so tapping the shop button
            // again keeps the current tab, selection and quantity.
            if (!shopOpen)
            {
                shopTab = "featured";
                shopSelection = "";
                shopQuantity = 1;
            }
            // The page is shown before the load starts, so it appears at once and RefreshShop
            // shows loading or cached content.
            ShowShop();
            account.LoadShop();
        }

        /// <summary>
        /// Switches the home screen to the shop page: it closes dialogs and other pages, updates
        /// the root and navigation classes, and redraws.
        /// </summary>
        public void ShowShop()
        {
            CloseDialog();
            HideEvent();
            HideCollection();
            HidePass();
            HideQuests();
            HideAchievements();
            profileOpen = false;
            // shopOpen must be set before RefreshShop, which returns early while it is false.
            shopOpen = true;
            root.RemoveFromClassList("profile-active");
            root.AddToClassList("shop-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("shopPage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            Find<Button>("navShop").AddToClassList("is-selected");
            RefreshShop();
        }

        void HideShop()
        {
            // The music preview is stopped only when the shop was actually open.
            if (shopOpen) GameMusic.StopPreview();
            shopOpen = false;
            root.RemoveFromClassList("shop-active");
            Find<VisualElement>("shopPage").AddToClassList("is-hidden");
            Find<Button>("navShop").RemoveFromClassList("is-selected");
        }

        /// <summary>
        /// Selects an offer from a card click and redraws.
        /// </summary>
        void SelectShopOffer(ShopOffer offer)
        {
            // Another listing stops the music preview and starts again from one.
            if (shopSelection != offer.id) { GameMusic.StopPreview(); shopQuantity = 1; }
            shopSelection = offer.id;
            RefreshShop();
        }

        /// <summary>
        /// Switches tabs, selects the first offer of the new tab, scrolls the list to the top and
        /// redraws. If the tab has no offers the previous selection is kept, and RefreshShop
        /// replaces it only when it matches no offer at all.
        /// </summary>
        void SelectShopTab(string tab)
        {
            GameMusic.StopPreview();
            shopTab = tab;
            shopQuantity = 1;
            // При входе на вкладку сразу выбирается первый предмет её ленты,
            // иначе остался бы выбор, сделанный на другой вкладке.
            var first = ShopTabOffers(tab).FirstOrDefault();
            if (first != null) shopSelection = first.id;
            Find<ScrollView>("shopScroll").scrollOffset = Vector2.zero;
            PhoneShopTop();
            RefreshShop();
        }

        /// <summary>Листинги, показанные на вкладке.</summary>
        IEnumerable<ShopOffer> ShopTabOffers(string tab)
        {
            // Returns an empty sequence until the shop has loaded. The sequences returned are
            // lazy, so each enumeration reads the current shop.
            var shop = account.Shop;
            if (shop == null) return Enumerable.Empty<ShopOffer>();
            // The featured tab follows the order of shop.popular and drops ids that match no
            // offer.
            if (tab == "featured") return shop.popular.Select(id => shop.offers.FirstOrDefault(o => o.id == id)).Where(o => o != null);
            // Все предметы собраны на одной вкладке.
            if (tab == AllAchievements) return shop.offers;
            return shop.offers.Where(o => o.category == tab);
        }

        /// <summary>
        /// Category label for a card's meta line; a skin also gets " · " and its hero's name when
        /// the skin is in SkinCatalog.
        /// </summary>
        static string ShopTypeName(ShopOffer offer) => offer.category switch
        {
            "chests" => BrineTix.Localization.RiftText.Get("term.chest"),
            "avatar" => BrineTix.Localization.RiftText.Get("profile.avatar"),
            "banner" => BrineTix.Localization.RiftText.Get("menu.shop.s786be31c08"),
            "emotion" => BrineTix.Localization.RiftText.Get("term.emote"),
            "music" => BrineTix.Localization.RiftText.Get("menu.battlepass.sae40b9ef6e"),
            "skin" => BrineTix.Localization.RiftText.Get("menu.shop.s9550670882", SkinCatalog.Find(offer.id) is { } s ? " · " + Unbroken(BrineTix.Localization.RiftText.Content("hero." + s.heroId, "name", Catalog.Hero(s.heroId)?.name ?? s.heroId)) : ""),
            _ => BrineTix.Localization.RiftText.Get("menu.shop.s47703f98d3"),
        };

        /// <summary>Название листинга.</summary>
        static string ShopName(ShopOffer offer)
        {
            // Chest names combine the localized chest quality with the offer's arena.
            if (offer.kind == "chest") return BrineTix.Localization.RiftText.Get("menu.shop.sfcf73298f1", LocalizedChest(BrineTix.Core.ChestLoot.QualityOf(offer.id)), offer.arena);
            if (offer.category == "skin") return SkinName(offer.id);
            if (offer.category == "music") return MusicName(offer.id);
            return CosmeticName(offer.category, offer.id);
        }

        static string ShopDescription(ShopOffer offer)
        {
            // Description chosen by the same kind and category order as ShopName.
            if (offer.kind == "chest") return BrineTix.Localization.RiftText.Get("menu.shop.s9badac5cb8", offer.arena);
            if (offer.category == "skin") return BrineTix.Localization.RiftText.ContentOr("skin." + offer.id, "description", SkinCatalog.Find(offer.id)?.description ?? "");
            if (offer.category == "music")
            {
                // Battle-section tracks get one label and all other tracks, including unknown ids,
                // get the other.
                var section = GameMusic.Find(offer.id)?.section == "battle" ? BrineTix.Localization.RiftText.Get("menu.shop.scfcc72fea5") : BrineTix.Localization.RiftText.Get("menu.shop.sae8472b38f");
                return BrineTix.Localization.RiftText.Get("menu.shop.s8ef85a1b78", section);
            }
            // Other categories use the cosmetic's description when ShopRules knows it, and an
            // empty string otherwise.
            return ShopRules.Cosmetic(offer.category, offer.id) is { } c ? CosmeticDescription(c) : "";
        }

        // A picture by its resource path; a bare name, such as "chest-rare", is one of the home
        // screen's under UI/Home.
        static Texture2D AchievementArt(string path) => Resources.Load<Texture2D>(path.Contains("/") ? path : "UI/Home/" + path);

        /// <summary>
        /// Builds a collection entry for an offer, with the same art paths as the shop cards: chest
        /// art from the chest quality, emotions under UI/Profile/Emotions, and other cosmetics
        /// under UI/Profile.
        /// </summary>
        CollectionEntry ShopEntry(ShopOffer offer)
        {
            if (offer.kind == "chest")
                return new CollectionEntry { id = offer.id, category = "chests", art = "UI/Home/chest-" + BrineTix.Core.ChestLoot.QualityOf(offer.id), rarity = offer.rarity };
            if (offer.category == "skin")
                return new CollectionEntry { id = offer.id, category = "skin", name = ShopName(offer), skin = SkinCatalog.Find(offer.id), rarity = offer.rarity };
            if (offer.category == "music")
                return new CollectionEntry { id = offer.id, category = "music", name = ShopName(offer), rarity = offer.rarity };
            return new CollectionEntry { id = offer.id, category = offer.category, rarity = offer.rarity, art = offer.category == "emotion" ? "UI/Profile/Emotions/" + offer.id : "UI/Profile/" + offer.id };
        }

        /// <summary>
        /// Only "week" gets the weekly phrase; any other non-empty period gets the other phrase.
        /// </summary>
        string PeriodPhrase(ShopOffer offer) => offer.period == "week" ? BrineTix.Localization.RiftText.Get("menu.shop.s1c1f5e0583") : BrineTix.Localization.RiftText.Get("menu.shop.sbc30e684cb");

        /// <summary>
        /// Redraws the shop page from shopTab, shopSelection and account.Shop. It is a no-op while
        /// the shop is closed or before root exists.
        /// </summary>
        void RefreshShop()
        {
            if (!shopOpen || root == null) return;
            foreach (var id in ShopTabs) Find<Button>("shopTab_" + id).EnableInClassList("is-selected", id == shopTab);
            var shop = account.Shop;
            var featured = shopTab == "featured";
            var visible = ShopTabOffers(shopTab).ToList();
            Find<VisualElement>("shopFeatured").EnableInClassList("is-hidden", !featured);
            // The scroll list shows only on non-featured tabs that have offers; the empty panel
            // shows only on non-featured tabs without them.
            Find<ScrollView>("shopScroll").EnableInClassList("is-hidden", featured || visible.Count == 0);
            var empty = Find<VisualElement>("shopEmpty");
            empty.EnableInClassList("is-hidden", featured || visible.Count > 0);
            // Пустой экран: витрина ещё грузится, загрузка не удалась (повтор) или лист пуст.
            if (shop == null)
            {
                // With no shop data, the title tells loading from failure, and the failure copy
                // shows the localized load error.
                Find<Label>("shopEmptyTitle").text = account.ShopLoading ? BrineTix.Localization.RiftText.Get("menu.shop.s12f3626921") : BrineTix.Localization.RiftText.Get("menu.shop.sae860d0955");
                Find<Label>("shopEmptyCopy").text = account.ShopLoading ? "" : BrineTix.Localization.RiftText.Error(account.ShopError);
            }
            else
            {
                Find<Label>("shopEmptyTitle").text = BrineTix.Localization.RiftText.Get("menu.shop.s71a2340f1e");
                Find<Label>("shopEmptyCopy").text = BrineTix.Localization.RiftText.Get("menu.shop.sed424cae27");
            }
            // Retry is offered only after a failed load: no shop data and no load running.
            Find<Button>("shopRetry").EnableInClassList("is-hidden", shop != null || account.ShopLoading);
            // On the featured tab with no shop data, the empty panel replaces the featured block,
            // so loading and errors show there too.
            if (featured && shop == null) Find<VisualElement>("shopFeatured").AddToClassList("is-hidden");
            if (featured && shop == null) empty.RemoveFromClassList("is-hidden");
            // The detail panel is hidden and the redraw stops here, because the rest of it needs
            // loaded offers.
            if (shop == null) { Find<VisualElement>("shopDetail").AddToClassList("is-hidden"); return; }
            // Витрина только что загрузилась и выбранного листинга ещё нет, выбор
            // пал на начало списка этой вкладки.
            if (shop.offers.All(o => o.id != shopSelection)) shopSelection = visible.FirstOrDefault()?.id ?? shop.offers.FirstOrDefault()?.id ?? "";
            TickShopTimer(true);
            var heading = ShopTabHeading(shopTab);
            Find<VisualElement>("shopTabHeading").EnableInClassList("is-hidden", featured || heading == null);
            if (heading != null) { Find<Label>("shopTabTitle").text = heading[0]; Find<Label>("shopTabSubtitle").text = heading[1]; }
            // The card template is loaded once per redraw and cloned for each card.
            var template = Resources.Load<VisualTreeAsset>("UI/Toolkit/Shop/ShopCard");
            // Builds one clickable card: name with an optional period, type and price meta, rarity
            // styling, art and caption.
            Button Card(ShopOffer offer)
            {
                var view = template.CloneTree();
                view.Query<VisualElement>(className: "shop-card-top").First().AddToClassList("non-interactable");
                view.Q<VisualElement>("shopCardArt").AddToClassList("non-interactable");
                // Offers without a period get no period suffix.
                view.Q<Label>("shopCardName").text = ShopName(offer) + (string.IsNullOrEmpty(offer.period) ? "" : " · " + PeriodPhrase(offer).ToUpperInvariant());
                var type = ShopTypeName(offer);
                // Only chests put their count in the meta line, as in "Chest ×3 • 1,200"; the
                // price uses N0 grouping in the current culture.
                var count = offer.kind == "chest" && offer.count > 1 ? " ×" + offer.count : "";
                view.Q<Label>("shopCardMeta").text = type + count + " • " + offer.price.ToString("N0");
                void ApplyRarity(VisualElement el) => RarityStyle.Apply(el, offer.rarity);
                // Cards are not focusable; a click selects the offer through SelectShopOffer.
                var card = new Button(() => SelectShopOffer(offer)) { focusable = false };
                card.Add(view);
                card.EnableInClassList("shop-card-chest", offer.category == "chests");
                ApplyRarity(card);
                var art = card.Q<VisualElement>("shopCardArt"); ApplyRarity(art);
                card.EnableInClassList("is-selected", offer.id == shopSelection);
                // Art choice: offers with the "coins" icon get a coin icon, skins found in
                // SkinCatalog get a live preview, and others get an image from the same paths as
                // ShopEntry.
                if (offer.icon == "coins")
                    art.Add(new VisualElement { name = "shopCoinIcon", pickingMode = PickingMode.Ignore });
                else if (offer.category == "skin" && SkinCatalog.Find(offer.id) is { } skin)
                    art.Add(new SkinPreview(skin) { pickingMode = PickingMode.Ignore });
                else
                {
                    var image = new Image { name = "shopItemImage", image = AchievementArt(offer.kind == "chest" ? "chest-" + BrineTix.Core.ChestLoot.QualityOf(offer.id) : offer.category == "emotion" ? "UI/Profile/Emotions/" + offer.id : "UI/Profile/" + offer.id), scaleMode = ScaleMode.ScaleToFit };
                    image.AddToClassList("non-interactable");
                    art.Add(image);
                }
                var caption = new Label(); caption.AddToClassList("shop-card-caption"); ApplyRarity(caption);
                // Non-chest bundles above one item split the caption into a count and a name.
                // Counts of 1000 or more get a class for a shorter count label.
                if (offer.kind != "chest" && offer.count > 1)
                {
                    var countLabel = new Label("×" + offer.count);
                    countLabel.AddToClassList("shop-card-caption-count");
                    countLabel.EnableInClassList("caption-count-short", offer.count >= 1000);
                    caption.Add(countLabel);
                    var nameLabel = new Label(ShopName(offer).ToUpperInvariant());
                    nameLabel.AddToClassList("shop-card-caption-name");
                    caption.Add(nameLabel);
                }
                else caption.text = ShopName(offer).ToUpperInvariant();
                card.Add(caption);
                PhoneShopCard(card, offer, featured);
                return card;
            }
            if (featured)
            {
                var popular = Find<VisualElement>("shopPopular");
                // When PhoneShopCardsKept reports true, the existing cards stay in place and
                // nothing is rebuilt here.
                if (!PhoneShopCardsKept(popular, visible, featured))
                {
                    popular.Clear();
                    for (var i = 0; i < visible.Count; i++)
                    {
                        var card = Card(visible[i]);
                        // Only the final featured card is marked "shop-card-last".
                        card.EnableInClassList("shop-card-last", i == visible.Count - 1);
                        popular.Add(card);
                    }
                    PhoneShopCardsBuilt(popular);
                }
            }
            else
            {
                var grid = Find<VisualElement>("shopGrid");
                if (!PhoneShopCardsKept(grid, visible, featured))
                {
                    // The scroll position is saved before Clear and restored after the rebuild, so
                    // redraws such as quantity changes do not jump the list.
                    var scroll = Find<ScrollView>("shopScroll").scrollOffset;
                    grid.Clear();
                    // Skins use three columns; other tabs use four on a narrow page and five
                    // otherwise.
                    var columns = shopTab == "skin" ? 3 : Find<VisualElement>("shopPage").ClassListContains("shop-narrow") ? 4 : 5;
                    for (var i = 0; i < visible.Count; i++)
                    {
                        var card = Card(visible[i]);
                        // With five columns, the cards at indices 4, 9 and 14 end their rows.
                        card.EnableInClassList("shop-card-row-end", i % columns == columns - 1);
                        grid.Add(card);
                    }
                    Find<ScrollView>("shopScroll").scrollOffset = scroll;
                    PhoneShopCardsBuilt(grid);
                }
            }
            // The detail panel is redrawn after the cards, once the selection fallback above has
            // run.
            RefreshShopDetail();
            PhoneShopRefreshed();
        }
    }
}
