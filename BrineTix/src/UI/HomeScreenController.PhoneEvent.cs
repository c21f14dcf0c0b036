/*
 * Restyles the event page and the main-menu event button for the phone layout, and keeps both up
 * to date. BindPhoneEvent first clears every phone-event field, then does the rest only when
 * PhoneLayout.Active is set. It builds the menu tile, moves the page's sections into one scroll,
 * rebuilds the detail card around a second scroll and adds a hidden state overlay before the buy
 * button. The refresh methods return early while their fields are null, so they do nothing until
 * the page has been bound. Text fitting runs once when refreshed and again through GeometryChanged
 * callbacks into PhoneEventFitLater and PhoneEventFitTextLater.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// Folds the page into the phone shell: one scroll, one column, and no
        /// second scrollbar inside the detail card.
        void BindPhoneEvent()
        {
            // Clearing every field first means that, off the phone layout or when a guard below
            // returns early, the refresh methods see null and skip their work.
            phoneEventScroll = phoneEventInfo = null;
            phoneEventTile = phoneEventState = null;
            phoneEventMore = null;
            phoneEventTileMark = null;
            phoneEventItemShown = null;
            phoneEventFitPending = false;
            phoneEventTyping = false;
            phoneEventTypingOffAt = -1f;
            phoneEventKeyboardTop = -1f;
            phoneEventRulesPinned = null;
            phoneEventRulesText = null;
            phoneEventRulesFitPending = false;
            phoneEventConfirmOn = false;
            phoneEventTileEyebrow = phoneEventTileTitle = phoneEventTileCoins = phoneEventTileLeft = phoneEventStateText = null;
            if (!PhoneLayout.Active) return;
            var sheet = Resources.Load<StyleSheet>(PhoneEventSheet);
            // A missing sheet is only logged, and binding carries on unstyled. The Contains check
            // stops the same sheet being added twice.
            if (sheet == null) Debug.LogError("[PhoneEvent] style sheet missing: Resources/" + PhoneEventSheet);
            else if (!root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
            BindPhoneEventTile();
            var pageContent = root.Q<VisualElement>("eventPage")?.Q<VisualElement>(className: "event-content");
            var main = pageContent?.Q<VisualElement>(className: "event-main");
            // If the page already holds eventPhoneScroll, the page has been restructured before
            // and this returns. The fields stay at the nulls set above.
            if (main == null || main.Q<ScrollView>("eventPhoneScroll") != null) return;
            pageContent.AddToClassList("phone-event");
            phoneEventScroll = PhoneScroll("eventPhoneScroll", "phone-scroll");
            var shop = Find<VisualElement>("eventShopCosmetics");
            // Add moves each element out of its old parent, so the array order becomes the order
            // inside the scroll. Any section that is not found is skipped.
            foreach (var g in new VisualElement[] { pageContent.Q<VisualElement>(className: "event-header"), pageContent.Q<VisualElement>(className: "event-hunt"), pageContent.Q<VisualElement>(className: "event-goal"), Find<Label>("eventShopTitle"), shop })
                if (g != null) phoneEventScroll.Add(g);
            main.Add(phoneEventScroll);
            ScrollHint.Attach(phoneEventScroll);
            PhoneFitContent(phoneEventScroll);
            PhoneGridColumns(shop, 176f);
            // Each hunt tile's labels ride in one copy block.
            foreach (var tile in pageContent.Query<VisualElement>(className: "event-hunt-tile").ToList())
            {
                var copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-event-hunt-copy");
                foreach (var text in tile.Children().OfType<Label>().ToList())
                {
                    copy.Add(text);
                    // The caption is re-measured whenever its layout settles.
                    if (text.ClassListContains("event-hunt-caption"))
                        text.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(text, 17f, 14f));
                }
                tile.Add(copy);
            }
            // The goal title and its rule text share one head block above the bar.
            var goalTitle = Find<Label>("eventGoalTitle");
            var goalRule = Find<Label>("eventGoalRule");
            var goalMine = Find<Label>("eventGoalMine");
            if (goalTitle?.parent != null && goalRule != null)
            {
                var head = new VisualElement { name = "phoneEventGoalHead", pickingMode = PickingMode.Ignore };
                head.AddToClassList("phone-event-goal-head");
                // The head is inserted at the title's current index before the title is moved, so
                // the block keeps the title's place; in the other order, IndexOf would no longer
                // find the title.
                goalTitle.parent.Insert(goalTitle.parent.IndexOf(goalTitle), head);
                head.Add(goalTitle);
                head.Add(goalRule);
            }
            var goalTotal = pageContent.Q<VisualElement>(className: "event-goal-total");
            // The player's own goal label moves into the total row, but only when both are found.
            if (goalTotal != null && goalMine != null) goalTotal.Add(goalMine);
            var eventTitleParent = Find<Label>("eventTitle")?.parent;
            if (eventTitleParent != null) eventTitleParent.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitLater());
            var detail = Find<VisualElement>("eventDetail");
            detail.AddToClassList("phone-event-detail");
            // A gold trim decorates the detail card.
            detail.Insert(0, new ProfileTrim { gold = true });
            phoneEventInfo = PhoneScroll("eventDetailScroll", "phone-scroll");
            phoneEventInfo.AddToClassList("phone-event-info");
            // Index 1 places the info scroll right after the trim.
            detail.Insert(1, phoneEventInfo);
            // The whole row holding the kind label is moved, not just the label. The badge is then
            // put at the front of that row.
            var kind = Find<Label>("eventDetailKind").parent;
            foreach (var g in new VisualElement[] { Find<VisualElement>("eventDetailArt"), Find<Label>("eventDetailName"), kind, Find<Label>("eventDetailDescription") })
                phoneEventInfo.Add(g);
            kind.Insert(0, Find<Label>("eventDetailBadge"));
            phoneEventMore = new Button(PhoneEventMorePressed) { name = "phoneEventMore" };
            phoneEventMore.AddToClassList("phone-event-more");
            var more = phoneEventMore;
            // The More button goes directly under the kind row, above the description.
            phoneEventInfo.Insert(phoneEventInfo.IndexOf(kind) + 1, more);
            ScrollHint.Attach(phoneEventInfo);
            PhoneFitContent(phoneEventInfo);
            // The pane's height settles one frame inside the detail card; refit
            // the text then so it measures the final column.
            foreach (var child in phoneEventInfo.contentContainer.Children().ToList())
                if (child.name != "eventDetailArt")
                    child.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitLater());
            // The viewport changes size when the card's height settles, which also triggers a
            // refit.
            phoneEventInfo.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitLater());
            var eventBuy = Find<Button>("eventBuy");
            phoneEventState = new VisualElement { name = "phoneEventState", pickingMode = PickingMode.Ignore };
            phoneEventState.AddToClassList("phone-event-state");
            // The overlay starts hidden and is placed just before the buy button.
            phoneEventState.AddToClassList("is-hidden");
            var stamp = new PassDoneMark();
            stamp.AddToClassList("phone-event-state-done");
            phoneEventState.Add(stamp);
            phoneEventStateText = new Label { name = "phoneEventStateText", pickingMode = PickingMode.Ignore };
            phoneEventStateText.AddToClassList("phone-event-state-text");
            phoneEventState.Add(phoneEventStateText);
            // The callback captures a local copy rather than the field, so a later rebind that
            // nulls the field leaves this callback still pointing at its label.
            var stateText = phoneEventStateText;
            stateText.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(stateText, 24f, 18f));
            detail.Insert(detail.IndexOf(eventBuy), phoneEventState);
            eventBuy.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitLater());
        }

        /// The menu button gains a tile: an eyebrow and title over the banner,
        /// the remaining event coins beside a coin, and the time left beside
        /// the clock. Built once per menu button.
        void BindPhoneEventTile()
        {
            var menu = root.Q<Button>("eventButton");
            // One tile per menu button: a button that already holds a tile returns here, and
            // phoneEventTile stays null.
            if (menu == null || menu.Q<VisualElement>("phoneEventTile") != null) return;
            phoneEventTile = new VisualElement { name = "phoneEventTile", pickingMode = PickingMode.Ignore };
            phoneEventTile.AddToClassList("phone-event-tile");
            var edge = new VisualElement { pickingMode = PickingMode.Ignore };
            edge.AddToClassList("phone-event-tile-edge");
            phoneEventTile.Add(edge);
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("phone-event-tile-art");
            phoneEventTile.Add(art);
            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("phone-event-tile-copy");
            phoneEventTile.Add(copy);
            phoneEventTileEyebrow = new Label { name = "phoneEventTileEyebrow", pickingMode = PickingMode.Ignore };
            phoneEventTileEyebrow.AddToClassList("phone-event-tile-eyebrow");
            copy.Add(phoneEventTileEyebrow);
            phoneEventTileTitle = new Label { name = "phoneEventTileTitle", pickingMode = PickingMode.Ignore };
            phoneEventTileTitle.AddToClassList("phone-event-tile-title");
            copy.Add(phoneEventTileTitle);
            // The row carries the coin count next to a coin and the time left next to the clock
            // icon.
            var days = new VisualElement { pickingMode = PickingMode.Ignore };
            days.AddToClassList("phone-event-tile-row");
            copy.Add(days);
            var coin = new VisualElement { pickingMode = PickingMode.Ignore };
            coin.AddToClassList("event-coin");
            coin.AddToClassList("phone-event-tile-coin");
            days.Add(coin);
            phoneEventTileCoins = new Label { name = "phoneEventTileCoins", pickingMode = PickingMode.Ignore };
            phoneEventTileCoins.AddToClassList("phone-event-tile-value");
            days.Add(phoneEventTileCoins);
            var clock = new RiftIcon { icon = "clock", pickingMode = PickingMode.Ignore };
            clock.AddToClassList("phone-event-tile-clock");
            days.Add(clock);
            phoneEventTileLeft = new Label { name = "phoneEventTileLeft", pickingMode = PickingMode.Ignore };
            phoneEventTileLeft.AddToClassList("phone-event-tile-value");
            phoneEventTileLeft.AddToClassList("phone-event-tile-left");
            days.Add(phoneEventTileLeft);
            var arrow = new RiftIcon { icon = "arrow", pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("phone-event-tile-arrow");
            phoneEventTile.Add(arrow);
            phoneEventTileMark = menu.Q<AttentionMark>();
            // When the attention mark is a direct child of the button, the tile goes in just
            // before it, so the mark stays later in the child order. Otherwise the tile is added
            // at the end.
            if (phoneEventTileMark != null && phoneEventTileMark.parent == menu)
                menu.Insert(menu.IndexOf(phoneEventTileMark), phoneEventTile);
            else menu.Add(phoneEventTile);
            // The locals keep each callback tied to its own label even after the fields are
            // cleared.
            var eyebrow = phoneEventTileEyebrow;
            eyebrow.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(eyebrow, 16f, 13f));
            var title = phoneEventTileTitle;
            title.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(title, 22f, 15f));
            var left = phoneEventTileLeft;
            left.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(left, 18f, 14f));
        }

        /// The menu tile shows whether the event is live, its attention mark,
        /// and the event's eyebrow, title and coin count.
        void PhoneEventTileRefreshed(RiftEventState e)
        {
            if (phoneEventTile == null) return;
            var menu = Find<Button>("eventButton");
            menu.EnableInClassList("phone-event-live", e != null);
            // The mark is hidden when there is no event or when EventAttention reports nothing to
            // show.
            phoneEventTileMark?.EnableInClassList("is-hidden", e == null || !EventAttention(e));
            if (e == null) return;
            phoneEventTileEyebrow.text = RiftText.Get("menu.event.eyebrow");
            phoneEventTileTitle.text = RiftText.Get("menu.event.title");
            phoneEventTileCoins.text = Number(e.riftCoins);
            // These size pairs match the ones the eyebrow and title callbacks use, so keep them
            // the same.
            PhoneFitText(phoneEventTileEyebrow, 16f, 13f);
            PhoneFitText(phoneEventTileTitle, 22f, 15f);
        }

        void PhoneEventTileLeft(string text)
        {
            // An unchanged string returns early, so repeated timer updates don't refit the label.
            if (phoneEventTileLeft == null || phoneEventTileLeft.text == text) return;
            phoneEventTileLeft.text = text;
            PhoneFitText(phoneEventTileLeft, 18f, 14f);
        }

        /// The page copy and shop cards stay in sync while the event is
        /// live; each card is matched to its offer by id (the card's name
        /// without its prefix).
        void PhoneEventRefreshed(RiftEventState e)
        {
            if (phoneEventScroll == null || e == null) return;
            Find<Label>("eventTitle").text = RiftText.Get("menu.event.title");
            var localeCode = RiftText.LocaleCode ?? "";
            // An element three levels above the scroll gets the CJK class when the locale is
            // exactly "ja" or starts with "zh". For example, "zh-Hans" matches, but "ja-JP" does
            // not, and a null locale becomes "" and never matches.
            phoneEventScroll.parent?.parent?.parent?.EnableInClassList("phone-event-cjk", localeCode == "ja" || localeCode.StartsWith("zh", StringComparison.Ordinal));
            Find<Label>("eventHuntTitle").text = RiftText.Get("menu.event.hunt");
            Find<Label>("eventGoalTitle").text = RiftText.Get("menu.event.goal");
            Find<Label>("eventShopTitle").text = RiftText.Get("menu.event.shop");
            var shop = Find<VisualElement>("eventShopCosmetics");
            // Items from eventShopGoods are moved into the cosmetics grid. After the first move,
            // that container is empty, so later calls move nothing.
            foreach (var sold in Find<VisualElement>("eventShopGoods").Children().ToList())
                shop.Add(sold);
            foreach (var card in shop.Children().OfType<Button>().ToList())
            {
                // The prefix "eventItem_" has 10 characters, so "eventItem_hat" yields "hat". A
                // name without the prefix is used whole. If no offer matches, null is passed on.
                var id = card.name.StartsWith("eventItem_") ? card.name.Substring(10) : card.name;
                PhoneEventCard(card, e.offers.FirstOrDefault(o => o.id == id));
            }
            // The text is fitted now and then again after layout.
            PhoneEventFit();
            PhoneEventFitLater();
        }

        /// A card carries its item like a shop card (a glow, a frame, and a
        /// copy block) and an exchange offer gets a side column with its
        /// description. An owned item reads "In your collection" with a check.
        void PhoneEventCard(Button card, RiftEventOffer offer)
        {
            // The class marks a card as decorated, so each card is built once. The offer,
            // including whether it is owned, is read only on that first call.
            if (card.ClassListContains("phone-event-card")) return;
            card.AddToClassList("phone-event-card");
            card.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitLater());
            // Rarity is -1 when there is no offer, when the offer is a coin exchange or when its
            // rarity is negative. Otherwise it is capped at the last RarityLabels index: with 5
            // labels, a rarity of 7 becomes 4.
            var rarity = offer == null || offer.category == "coins" || offer.rarity < 0 ? -1 : Mathf.Min(offer.rarity, RarityLabels.Length - 1);
            if (rarity >= 0) card.AddToClassList("phone-event-rarity-" + rarity);
            var art = card.Q<VisualElement>(className: "event-item-art");
            var name = card.Q<Label>(className: "event-item-name");
            var price = card.Q<VisualElement>(className: "event-item-price");
            var note = card.Q<Label>(className: "event-item-note");
            var glow = new StyleGlow();
            glow.AddToClassList("phone-event-card-glow");
            card.Insert(0, glow);
            var frame = new PhoneCardFrame();
            // The frame follows the art when the card has art, and otherwise goes at the end of
            // the card.
            if (art != null) card.Insert(card.IndexOf(art) + 1, frame);
            else card.Add(frame);
            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("phone-event-card-copy");
            card.Insert(card.IndexOf(frame) + 1, copy);
            if (name != null) copy.Add(name);
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.AddToClassList("phone-event-card-spacer");
            // With both a price and a note, the note joins the copy block and the spacer sits
            // before the price. With only a note, the spacer goes before the note. With neither,
            // the spacer is not placed here.
            if (price != null && note != null)
            {
                copy.Add(note);
                card.Insert(card.IndexOf(price), spacer);
            }
            else if (note != null) card.Insert(card.IndexOf(note), spacer);
            if (offer != null && offer.category == "coins")
            {
                card.AddToClassList("phone-event-card-exchange");
                var side = new VisualElement { pickingMode = PickingMode.Ignore };
                side.AddToClassList("phone-event-card-side");
                // The side column takes the copy block's place, then holds the copy, the
                // description, the spacer and the price, in that order. Adding the spacer and the
                // price moves them out of their earlier spots.
                card.Insert(card.IndexOf(copy), side);
                side.Add(copy);
                var about = new Label(EventOfferDescription(offer)) { name = "phoneEventExchangeAbout", pickingMode = PickingMode.Ignore };
                about.AddToClassList("phone-event-card-about");
                side.Add(about);
                side.Add(spacer);
                if (price != null) side.Add(price);
            }
            PhoneEventRibbonWatch(art, 17f, 15f);
            if (name != null && !string.IsNullOrEmpty(name.text))
            {
                // The name's text as it stands at bind time is stored in userData before its fit
                // callback is registered.
                name.userData = name.text;
                name.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitLater(name, 19f, 15f, 2));
            }
            if (note != null)
                note.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(note, note.ClassListContains("event-item-note-soon") ? 20f : 17f, 14f));
            // The owned look applies only to offers that AccountClient.EventOwnable accepts and
            // that are marked owned.
            if (offer != null && AccountClient.EventOwnable(offer) && offer.owned)
            {
                var priceValue = card.Q<Label>(className: "event-item-price-value");
                if (priceValue != null)
                {
                    priceValue.text = RiftText.Get("shop.in_collection");
                    priceValue.AddToClassList("phone-event-owned-text");
                    priceValue.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventFitTextLater(priceValue, 19f, 15f));
                }
                if (note != null)
                    note.text = EventOfferType(offer);
                var stamp = new PassDoneMark { gold = true };
                stamp.AddToClassList("phone-event-card-check");
                card.Add(stamp);
            }
        }
    }
}
