/*
 * Adapts the home screen's shop to the phone layout and keeps that adapted tree in step with shop
 * refreshes. BindPhoneShop first clears every phone-only field, then, on a phone, rebuilds the
 * tree: the tabs go into a sideways scroll, the featured, grid and detail panels are wrapped in
 * scroll views, and labels, a chest note, an action row and a buy face are added.
 * PhoneShopRefreshed runs after refreshes and does nothing unless that rebuild happened. Text
 * fitting is deferred through schedule.Execute so it measures after layout. Card rebuilds are
 * keyed by a string of their inputs, and a class stays on a grid while its card names are fitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        private void BindPhoneShop()
        {
            // Every phone-only reference is reset before the layout check, so a bind in the
            // desktop layout leaves them null and PhoneShopRefreshed and the card helpers return
            // early.
            shopTabsScroll = null;
            shopOddsPhone = null;
            phoneShopChestNote = null;
            phoneShopActions = phoneShopTags = phoneShopState = null;
            phoneShopStateText = null;
            phoneShopTag = phoneShopSub = phoneShopBuyLabel = null;
            phoneShopBuyCoin = null;
            phoneShopInside = phoneShopExpand = null;
            phoneShopLinkKey = null;
            shopTabShown = shopItemShown = null;
            phoneShopNoteArena = -1;
            phoneShopConfirmStyled = false;
            phoneShopCardsKey.Clear();
            phoneShopBuyQueued = null;

            // An existing shopTabsScroll under the tab row means the tree was already converted,
            // and wrapping it again would nest the scrolls.
            if (!PhoneLayout.Active) return;
            var tabParent = root.Q<VisualElement>(null, "shop-tabs");
            if (tabParent == null || tabParent.Q<ScrollView>("shopTabsScroll") != null) return;

            root.Q<VisualElement>(null, "shop-content")?.AddToClassList("phone-shop");

            tabParent.AddToClassList("phone-tab-row");
            tabParent.AddToClassList("phone-shop-tabs");
            shopTabsScroll = PhoneSideScroll("shopTabsScroll");
            // The buttons are copied to a list because each one is moved into the scroll inside
            // the loop, which changes tabParent's children.
            var tabs = tabParent.Children().OfType<Button>().ToList();
            foreach (var tab in tabs)
            {
                tab.AddToClassList("phone-tab");
                tab.EnableInClassList("phone-tab--last", tab == tabs[tabs.Count - 1]);
                // "shopTab_" has 8 characters, so a button named "shopTab_chests" gets the id
                // "chests". Any other name is used whole.
                var id = tab.name.StartsWith("shopTab_") ? tab.name.Substring(8) : tab.name;
                var def = PhoneShopTabDefs.FirstOrDefault(d => d.id == id);

                var sheen = new RiftGradient
                {
                    startColor = new Color(1f, 0.9f, 0.62f, 0.16f),
                    endColor = new Color(1f, 0.9f, 0.62f, 0.0f),
                    pickingMode = PickingMode.Ignore
                };
                sheen.AddToClassList("phone-shop-tab-sheen");
                tab.Add(sheen);

                var face = new VisualElement { pickingMode = PickingMode.Ignore };
                face.AddToClassList("phone-shop-tab-face");
                // A tab whose definition has no icon shows "star".
                var icon = new RiftIcon { icon = def.icon ?? "star" };
                icon.AddToClassList("phone-shop-tab-icon");
                face.Add(icon);
                var title = new Label
                {
                    name = "phoneShopTabLabel_" + id,
                    pickingMode = PickingMode.Ignore
                };
                title.AddToClassList("phone-shop-tab-label");
                face.Add(title);
                tab.Add(face);
                // A label's size change can alter the tab row's width, so each label requests a
                // tab fit.
                title.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitTabsLater());

                shopTabsScroll.Add(tab);
            }
            tabParent.Add(shopTabsScroll);
            ScrollHint.AttachSideways(shopTabsScroll);
            shopTabsScroll.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitTabsLater());
            // Labels are localized only after they are inside the tree, so root.Q can find them.
            // Definitions with no matching button are skipped.
            foreach (var def in PhoneShopTabDefs)
                if (root.Q<Label>("phoneShopTabLabel_" + def.id) != null)
                    LocalizeValue("phoneShopTabLabel_" + def.id, def.key);

            // The chest note row holds a rule line, a shield icon, the text and a second line. It
            // starts hidden, and PhoneShopRefreshed shows it on the chests tab.
            phoneShopChestNote = new VisualElement
            {
                name = "phoneShopChestNoteRow",
                pickingMode = PickingMode.Ignore
            };
            phoneShopChestNote.AddToClassList("phone-shop-note");
            phoneShopChestNote.AddToClassList("is-hidden");
            var noteLine1 = new VisualElement { pickingMode = PickingMode.Ignore };
            noteLine1.AddToClassList("phone-shop-note-line");
            phoneShopChestNote.Add(noteLine1);
            var noteIcon = new RiftIcon { icon = "shield" };
            noteIcon.AddToClassList("phone-shop-note-icon");
            phoneShopChestNote.Add(noteIcon);
            var noteText = new Label
            {
                name = "phoneShopChestNote",
                pickingMode = PickingMode.Ignore
            };
            noteText.AddToClassList("phone-shop-note-text");
            phoneShopChestNote.Add(noteText);
            var noteLine2 = new VisualElement { pickingMode = PickingMode.Ignore };
            noteLine2.AddToClassList("phone-shop-note-line");
            phoneShopChestNote.Add(noteLine2);
            // Inserting at IndexOf + 1 places the note directly below the tab row.
            tabParent.parent.Insert(tabParent.parent.IndexOf(tabParent) + 1, phoneShopChestNote);

            var shopFeatured = Find<VisualElement>("shopFeatured");
            var shopFeaturedScroll = PhoneScroll("shopFeaturedScroll", "phone-scroll");
            // The children are copied to a list before they are moved into the scroll, because
            // moving them changes the collection.
            foreach (var child in shopFeatured.Children().ToList())
                shopFeaturedScroll.Add(child);
            shopFeatured.Add(shopFeaturedScroll);
            ScrollHint.Attach(shopFeaturedScroll);
            PhoneFitContent(shopFeaturedScroll);
            PhoneGridColumns(Find<VisualElement>("shopPopular"), 176);

            // Item1 names the existing promo button. Item2 is the new label's name and also picks
            // which short localization key it receives.
            foreach (var promo in new[] { ("shopPromoChests", "phoneShopGoChests"), ("shopPromoCatalog", "phoneShopGoCatalog") })
            {
                var promoButton = Find<Button>(promo.Item1);
                var copy = promoButton?.Q<VisualElement>(null, "shop-promo-copy");
                if (copy == null) continue;
                var go = new VisualElement { pickingMode = PickingMode.Ignore };
                go.AddToClassList("phone-shop-go");
                var goLabel = new Label
                {
                    name = promo.Item2,
                    pickingMode = PickingMode.Ignore
                };
                goLabel.AddToClassList("phone-shop-go-label");
                go.Add(goLabel);
                copy.Add(go);
                LocalizeValue(promo.Item2, promo.Item2 == "phoneShopGoChests" ? "shop.goto_chests_short" : "shop.goto_catalog_short");
                var promoTitle = copy.Q<Label>(null, "shop-promo-title");
                if (promoTitle != null)
                {
                    // The title is refit on both layout and text changes, because a language
                    // switch changes the text without always changing the geometry first.
                    promoTitle.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitLater(promoTitle, 21, 16));
                    promoTitle.RegisterValueChangedCallback(_ => PhoneShopFitLater(promoTitle, 21, 16));
                }
            }

            var timer = Find<Label>("shopPopularTimer");
            var timerRow = timer.parent;
            var hourglass = new RiftIcon { icon = "hourglass" };
            hourglass.AddToClassList("phone-shop-hourglass");
            // Inserting at the timer's own index puts the hourglass immediately before it.
            timerRow.Insert(timerRow.IndexOf(timer), hourglass);
            timerRow.Q<VisualElement>(null, "flex-spacer")?.AddToClassList("phone-shop-rule");

            var allItems = Find<Button>("shopAllItems");
            var allItemsLabel = new Label
            {
                name = "phoneShopAllItems",
                pickingMode = PickingMode.Ignore
            };
            allItemsLabel.AddToClassList("phone-shop-link-label");
            allItems.Add(allItemsLabel);
            allItems.AddToClassList("phone-shop-link");
            LocalizeValue("phoneShopAllItems", "shop.items.all_short");

            var shopScroll = Find<ScrollView>("shopScroll");
            shopScroll.AddToClassList("phone-scroll");
            shopScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            ScrollHint.Attach(shopScroll);
            PhoneFitContent(shopScroll);
            PhoneGridColumns(Find<VisualElement>("shopGrid"), 176);

            var shopDetail = Find<VisualElement>("shopDetail");
            shopDetail.AddToClassList("phone-shop-detail");
            // Index 1 places the gold trim after the detail panel's first child.
            shopDetail.Insert(1, new ProfileTrim { gold = true });
            var shopDetailScroll = PhoneScroll("shopDetailScroll", "phone-scroll");
            shopDetailScroll.AddToClassList("phone-shop-info");
            // The scroll takes the slot where the cover stood. The listed elements are then moved
            // into it in this order, so their order in the list is their display order.
            shopDetail.Insert(shopDetail.IndexOf(Find<VisualElement>("shopDetailCover")), shopDetailScroll);
            foreach (var name in new[] { "shopDetailCover", "shopDetailStage", "shopDetailEyebrow", "shopDetailName", "shopDetailBadge", "shopDetailKind", "shopDetailDescription", "shopDetailQuote", "shopOddsBox", "shopCraftLink" })
                shopDetailScroll.Add(Find<VisualElement>(name));
            ScrollHint.Attach(shopDetailScroll);
            PhoneFitContent(shopDetailScroll);
            var detailName = Find<Label>("shopDetailName");
            detailName.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitLater(detailName, 27, 20));
            detailName.RegisterValueChangedCallback(_ => PhoneShopFitLater(detailName, 27, 20));
            phoneShopTags = new VisualElement { name = "phoneShopTags", pickingMode = PickingMode.Ignore };
            phoneShopTags.AddToClassList("phone-shop-tags");
            phoneShopTag = new Label
            {
                name = "phoneShopTag",
                pickingMode = PickingMode.Ignore
            };
            phoneShopTag.AddToClassList("phone-shop-tag");
            phoneShopTags.Add(phoneShopTag);
            phoneShopSub = new Label
            {
                name = "phoneShopSub",
                pickingMode = PickingMode.Ignore
            };
            phoneShopSub.AddToClassList("phone-shop-sub");
            phoneShopTags.Add(phoneShopSub);
            // The tags row goes right after the item name, and the inside button is inserted right
            // after the tags.
            shopDetailScroll.Insert(shopDetailScroll.IndexOf(detailName) + 1, phoneShopTags);

            phoneShopInside = new Button(PhoneShopLinkPressed) { name = "phoneShopInside" };
            phoneShopInside.AddToClassList("phone-shop-inside");
            shopDetailScroll.Insert(shopDetailScroll.IndexOf(phoneShopTags) + 1, phoneShopInside);
            // phoneShopLinkKey keeps the key currently shown on the inside button.
            phoneShopLinkKey = "menu.shop.whats_inside";
            LocalizeValue("phoneShopInside", phoneShopLinkKey);
            phoneShopExpand = new Button(PhoneShopExpand) { name = "phoneShopExpand" };
            phoneShopExpand.AddToClassList("phone-shop-expand");
            var expandIcon = new RiftIcon { icon = "expand" };
            expandIcon.AddToClassList("phone-shop-expand-icon");
            phoneShopExpand.Add(expandIcon);
            shopDetail.Add(phoneShopExpand);

            // Either the content or the viewport changing size can change the room left for the
            // stage, so both request a stage fit.
            shopDetailScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitStageLater());
            shopDetailScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitStageLater());

            var all = Find<ScrollView>("shopOdds");
            shopOddsPhone = new VisualElement { name = "shopOddsPhone" };
            shopOddsPhone.AddToClassList("shop-odds-list");
            shopOddsPhone.AddToClassList("shop-odds-phone");
            // The phone odds list sits beside shopOdds under the same parent instead of inside it.
            all.parent.Add(shopOddsPhone);

            var quantity = Find<VisualElement>("shopQuantityRow");
            phoneShopActions = new VisualElement { name = "phoneShopActions" };
            phoneShopActions.AddToClassList("phone-shop-actions");
            // The insertion index is read while the quantity row is still in the detail panel.
            // After that, the quantity row is moved into the new action row, so the action row
            // takes its old place.
            shopDetail.Insert(shopDetail.IndexOf(quantity), phoneShopActions);
            phoneShopActions.Add(quantity);
            phoneShopActions.Add(Find<Button>("shopPreview"));
            phoneShopState = new VisualElement { name = "phoneShopState", pickingMode = PickingMode.Ignore };
            phoneShopState.AddToClassList("phone-shop-state");
            phoneShopState.AddToClassList("is-hidden");
            var stateDone = new PassDoneMark();
            stateDone.AddToClassList("phone-shop-state-done");
            phoneShopState.Add(stateDone);
            phoneShopStateText = new Label
            {
                name = "phoneShopStateText",
                pickingMode = PickingMode.Ignore
            };
            phoneShopStateText.AddToClassList("phone-shop-state-text");
            phoneShopState.Add(phoneShopStateText);
            // The local copy keeps the callback tied to this label even if a later bind clears the
            // field.
            var stateText = phoneShopStateText;
            // The fit is scheduled rather than run inside the geometry event, so it measures the
            // finished layout.
            stateText.RegisterCallback<GeometryChangedEvent>(_ => stateText.schedule.Execute(() => PhoneFitText(stateText, 24, 18)));
            phoneShopActions.Add(phoneShopState);

            var buy = Find<Button>("shopBuy");
            buy.AddToClassList("phone-shop-buy");
            var buyFace = new VisualElement { name = "phoneShopBuyFace", pickingMode = PickingMode.Ignore };
            buyFace.AddToClassList("phone-shop-buy-face");
            // PhoneShopFitBuy subtracts the coin's width and margins from the room given to the
            // label.
            phoneShopBuyCoin = new MenuGlyph { symbol = MenuSymbol.Coin, pickingMode = PickingMode.Ignore };
            phoneShopBuyCoin.AddToClassList("phone-shop-buy-coin");
            buyFace.Add(phoneShopBuyCoin);
            phoneShopBuyLabel = new Label
            {
                name = "phoneShopBuyLabel",
                pickingMode = PickingMode.Ignore
            };
            phoneShopBuyLabel.AddToClassList("phone-shop-buy-label");
            buyFace.Add(phoneShopBuyLabel);
            buy.Add(buyFace);
            buyFace.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitBuyLater());
            shopDetail.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitStageLater());
        }

        /// <summary>
        /// The pending flag merges bursts of geometry events into one scheduled fit. It is cleared
        /// before fitting, so a resize caused by the fit can schedule one more.
        /// </summary>
        private void PhoneShopFitBuyLater()
        {
            if (phoneShopBuyLabel == null || phoneShopBuyPending) return;
            phoneShopBuyPending = true;
            phoneShopBuyLabel.schedule.Execute(() =>
            {
                phoneShopBuyPending = false;
                PhoneShopFitBuy();
            });
        }

        void PhoneShopFitBuy()
        {
            var label = phoneShopBuyLabel;
            var row = label?.parent;
            // Nothing is done while the label is detached, empty or parentless, because its
            // measurements would be meaningless.
            if (label == null || row == null || label.panel == null || string.IsNullOrEmpty(label.text)) return;
            var width = row.contentRect.width;
            if (phoneShopBuyCoin != null && phoneShopBuyCoin.resolvedStyle.display != DisplayStyle.None)
                width -= phoneShopBuyCoin.layout.width + phoneShopBuyCoin.resolvedStyle.marginLeft
                    + phoneShopBuyCoin.resolvedStyle.marginRight;
            var size = label.resolvedStyle.fontSize;
            // NaN or tiny values mean layout has not resolved yet, and the next geometry event
            // will retry.
            if (float.IsNaN(width) || width < 10 || float.IsNaN(size) || size < 1) return;
            // PhoneFitKept short-circuits when this width and text were already fitted, and
            // PhoneFitKeep records them further down.
            if (PhoneFitKept(label, width, label.text, 25f, 18)) return;
            var natural = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(natural) || natural < 1) return;
            // The natural width is measured at the current size and scaled to 25. For example, at
            // size 20 a natural width of 160 becomes 200.
            var measured = natural * 25f / size;
            // If the text fits with 2 px spare it keeps 25. Otherwise the size is scaled, floored
            // to a half step and held at 18 or more. With measured 200 and width 180, 25*177/200
            // gives 22.125, which becomes 22. With width 150 it gives 18.375, which floors to 18.
            var next = measured <= width - 2 ? 25f : Mathf.Max(18, Mathf.Floor(25f * (width - 3) / measured * 2f) / 2f);
            PhoneFitKeep(label, width, label.text, 25f, 18);
            // Changes of 0.25 or less are not applied, which avoids a refit loop driven by the
            // label's own geometry events.
            if (Mathf.Abs(next - size) > 0.25f) label.style.fontSize = next;
        }

        void PhoneShopRefreshed()
        {
            // A null tabs scroll means the phone layout is not bound, so there is nothing to sync.
            if (shopTabsScroll == null) return;
            // Choosing a different item scrolls the detail panel back to the top.
            if (shopItemShown != shopSelection)
            {
                shopItemShown = shopSelection;
                var detail = root.Q<ScrollView>("shopDetailScroll");
                if (detail != null) detail.scrollOffset = Vector2.zero;
            }
            var shop = account.Shop;
            var chests = shopTab == "chests" && shop != null;
            phoneShopChestNote.EnableInClassList("is-hidden", !chests);
            // The arena comes from the first chest offer. With no shop or no chest offer it is
            // null, and GetValueOrDefault turns it into 0.
            var arena = shop?.offers.FirstOrDefault(o => o.kind == "chest")?.arena;
            var arenaInt = arena.GetValueOrDefault();
            // The note is localized again only when the arena changes. The bind sets
            // phoneShopNoteArena to -1, so the first refresh always localizes it.
            if (chests && arenaInt != phoneShopNoteArena)
            {
                phoneShopNoteArena = arenaInt;
                LocalizeValue("phoneShopChestNote", "menu.shop.chests_arena_note", arenaInt);
            }
            var quantity = Find<VisualElement>("shopQuantityRow");
            var quantityShown = !Find<Button>("shopPreview").ClassListContains("is-hidden");
            var quantityOpen = !quantity.ClassListContains("is-hidden") && !quantity.ClassListContains("is-single");
            var stateShown = !phoneShopState.ClassListContains("is-hidden");
            // The action row hides only when the preview button is hidden, the quantity row is
            // hidden or single, and the state label is hidden.
            phoneShopActions.EnableInClassList("is-hidden", !quantityShown && !quantityOpen && !stateShown);
            phoneShopActions.EnableInClassList("phone-shop-actions--quantity", quantityOpen);
            SyncArenaBackground();
            root.schedule.Execute(() =>
            {
                PhoneShopFitTabs();
                PhoneShopFitStage();
            });
            // A queued purchase waits until the account is not busy. The queue is then cleared,
            // and the purchase runs only if the same item is still selected and fewer than 15
            // unscaled seconds have passed.
            if (phoneShopBuyQueued != null && !account.Busy)
            {
                var id = phoneShopBuyQueued;
                phoneShopBuyQueued = null;
                if (id == shopSelection && UnityEngine.Time.unscaledTime - phoneShopBuyQueuedAt < 15f) root.schedule.Execute(BuySelected);
            }
            // The selected tab is scrolled into view only when the tab has changed, so a refresh
            // leaves the user's own scrolling alone.
            if (shopTabShown == shopTab) return;
            shopTabShown = shopTab;
            PhoneRevealSideways(shopTabsScroll, Find<Button>("shopTab_" + shopTab));
        }

        /// <summary>
        /// Builds a key from locale, font, tab, featured flag and each offer's shown fields. A
        /// match only counts if the host still has one child per offer and is on a panel. On a
        /// match, only the is-selected classes are updated and true is returned. Otherwise the new
        /// key is stored and false is returned.
        /// </summary>
        bool PhoneShopCardsKept(VisualElement host, List<ShopOffer> offers, bool featured)
        {
            if (shopTabsScroll == null || host == null) return false;
            var font = root.style.unityFontDefinition.value.fontAsset;
            var key = new StringBuilder(BrineTix.Localization.RiftText.LocaleCode ?? "").Append('|')
                .Append(font != null ? font.name : "").Append('|').Append(shopTab).Append('|').Append(featured);
            foreach (var o in offers)
                key.Append('|').Append(o.id).Append(',').Append(o.kind).Append(',').Append(o.owned).Append(',').Append(o.price)
                    .Append(',').Append(o.rarity).Append(',').Append(o.limit).Append(',').Append(o.period)
                    .Append(',').Append(o.left).Append(',').Append(o.arena);
            var next = key.ToString();
            if (phoneShopCardsKey.TryGetValue(host, out var previous) && previous == next
                && host.childCount == offers.Count && host.panel != null)
            {
                foreach (var child in host.Children())
                    child.EnableInClassList("is-selected", child.name == "shopItem_" + shopSelection);
                return true;
            }
            phoneShopCardsKey[host] = next;
            return false;
        }

        void PhoneShopCardsBuilt(VisualElement host)
        {
            if (shopTabsScroll == null || host == null) return;
            // A host with no card name labels has nothing to fit, so it is shown at once.
            if (host.Query<Label>("shopCardName").ToList().Count == 0)
            {
                host.RemoveFromClassList(PhoneShopCardsFitting);
                return;
            }
            host.AddToClassList(PhoneShopCardsFitting);
            // A per-host build counter starts at 0 when absent. Each build takes the next number,
            // and the timed callback unhides the host only if no newer build has started. For
            // example, if builds 1 and 2 run before the first timer fires, that timer sees 2, not
            // 1, and leaves the class for build 2's timer.
            phoneShopCardsBuild.TryGetValue(host, out var build);
            phoneShopCardsBuild[host] = ++build;
            host.schedule.Execute(() =>
            {
                if (phoneShopCardsBuild.TryGetValue(host, out var current) && current == build)
                    host.RemoveFromClassList(PhoneShopCardsFitting);
            }).StartingIn(PhoneShopCardsHideMost);
        }

        /// <summary>
        /// Marks one card name as fitted, then walks up to the nearest ancestor still carrying the
        /// fitting class. Once every card name under that ancestor is marked, the class is removed
        /// early instead of waiting for the timer. If no such ancestor exists, only the mark is
        /// added.
        /// </summary>
        static void PhoneShopNameSettled(Label label)
        {
            label.AddToClassList(PhoneShopNameFitted);
            var host = label.parent;
            while (host != null && !host.ClassListContains(PhoneShopCardsFitting))
                host = host.parent;
            if (host == null) return;
            foreach (var name in host.Query<Label>("shopCardName").ToList())
                if (!name.ClassListContains(PhoneShopNameFitted)) return;
            host.RemoveFromClassList(PhoneShopCardsFitting);
        }
    }
}
