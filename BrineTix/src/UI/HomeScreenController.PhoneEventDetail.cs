/*
 * Drives the phone layout of the event shop's detail pane and the message dialogs it opens. After
 * a refresh it fills the selected offer's labels and queues text and grid sizing. It raises the
 * detail pane above the on-screen keyboard while an exchange amount is typed, and restyles the
 * message dialog for rules, details and purchase confirmation. Sizing is deferred with
 * schedule.Execute, and pending flags or static sets keep repeated layout events to one queued run
 * each. PhoneEventTick runs each frame and undoes moved elements and dialog classes once the
 * dialog no longer matches the state recorded in phoneEventTyping, phoneEventRulesPinned and
 * phoneEventConfirmOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless the phone scroll exists and the event is open. A selection that is
        /// neither a listed offer nor EventSoonId leaves the pane as it was.
        /// </summary>
        private void PhoneEventDetailRefreshed()
        {
            if (phoneEventScroll == null || !eventOpen) return;
            var packet = account.Event;
            if (packet == null) return;
            var offer = packet.offers.FirstOrDefault(o => o.id == eventSelection);
            var isSoon = eventSelection == EventSoonId;
            if (offer == null && !isSoon) return;

            // only a new item starts scrolled to the top
            if (phoneEventItemShown != eventSelection) { phoneEventItemShown = eventSelection; phoneEventInfo.scrollOffset = Vector2.zero; }

            var name = Find<Label>("eventDetailName");
            name.userData = null;
            name.text = isSoon ? RiftText.Get("menu.event.fang_skin") : EventOfferName(offer);
            var kind = Find<Label>("eventDetailKind");
            // The kind label's text is set elsewhere; here an empty text only hides the label.
            kind.EnableInClassList("is-hidden", string.IsNullOrEmpty(kind.text));
            // Coins exchange separately from the regular purchase button.
            var coins = offer != null && offer.category == "coins";
            // Coin offers hide the whole kind row and switch the pane to its exchange variant.
            kind.parent.EnableInClassList("is-hidden", coins);
            Find<VisualElement>("eventDetail").EnableInClassList("phone-event-detail--exchange", coins);
            // Owned only counts for ownable offers. The chest and coins categories both get a
            // details button instead of the inline description.
            var owned = offer != null && AccountClient.EventOwnable(offer) && offer.owned;
            var chest = offer != null && (offer.category == "chest" || offer.category == "coins");
            phoneEventMore.text = RiftText.Get("menu.shop.details");
            phoneEventMore.EnableInClassList("is-hidden", !chest);
            Find<Label>("eventDetailDescription").EnableInClassList("is-hidden", chest);
            Find<Button>("eventBuy").EnableInClassList("is-hidden", owned);
            phoneEventState.EnableInClassList("is-hidden", !owned);
            if (owned) { phoneEventStateText.text = RiftText.Get("menu.shop.sedbf30fc2c"); PhoneFitText(phoneEventStateText, 24, 18); }
            var buy = Find<Label>("eventBuyText");
            // Recasing the current button text gives the same result when applied again, so
            // repeated refreshes are harmless; for example "BUY NOW" becomes "Buy now".
            buy.text = PhoneEventCaption(buy.text);
            var limit = Find<Label>("eventLimit");
            limit.EnableInClassList("phone-event-limit--empty", string.IsNullOrEmpty(limit.text));
            // Ribbon text on the detail art is sized between 22 and 18.
            PhoneEventRibbonWatch(Find<VisualElement>("eventDetailArt"), 22f, 18);
            PhoneShopFitLater(name, 27, 20);
            PhoneEventFitLater();
        }

        // Keep whole words on one line where there is room, else break at the dots
        private void PhoneEventRibbonWatch(VisualElement art, float max, float min)
        {
            var button = art?.Q<Label>(null, "event-ribbon-text");
            var frame = button?.parent;
            if (frame == null) return;
            // userData holds the ribbon's unwrapped text and also marks the label as set up.
            // PhoneEventRibbon later writes line breaks into label.text, so reading label.text
            // again would compound them. Because userData is set here, the geometry callback is
            // registered only once per label.
            if (button.userData == null)
            {
                button.userData = button.text;
                frame.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventRibbonLater(button, max, min));
            }
            PhoneEventRibbonLater(button, max, min);
        }

        // Defer sizing; one pending run per label.
        private static void PhoneEventRibbonLater(Label label, float max, float min)
        {
            // Add returns false when a run is already queued for this label. The panel check skips
            // labels that were detached before the run.
            if (!phoneEventRibbons.Add(label)) return;
            label.schedule.Execute(() => { phoneEventRibbons.Remove(label); if (label.panel != null) PhoneEventRibbon(label, max, min); });
        }

        /// <summary>
        /// Shrinks the font in proportion to the overflow, rounded down to half points. With max
        /// 22, 200 available and a text width of 300, the fit is floor(22*197/300*2)/2 = 14. That
        /// is below a min of 18, so the text is split at dots, one piece per line, and the widest
        /// piece sets the size.
        /// </summary>
        private static void PhoneEventRibbon(Label label, float max, float min)
        {
            var text = label.userData as string;
            var parent = label.parent;
            if (string.IsNullOrEmpty(text) || parent == null) return;
            var available = parent.contentRect.width;
            var size = label.resolvedStyle.fontSize;
            // Before layout resolves, these values are NaN or tiny. The run is skipped and the
            // frame's geometry callback retries later.
            if (float.IsNaN(available) || available < 20 || float.IsNaN(size) || size < 1) return;
            var width = EventTextWidth(label, text);
            if (float.IsNaN(width) || width < 1) return;
            var wrap = text;
            var fit = max;
            var pin = true;
            // Text counts as fitting if it leaves 2 units spare. Scaling uses 3 units of slack so
            // the result stays inside.
            if (width > available - 2)
            {
                fit = Mathf.Floor(max * (available - 3) / width * 2) / 2;
                if (fit < min)
                {
                    pin = false;
                    var parts = EventDotParts(text);
                    // With no dot to split at, the label keeps min size and falls back to normal
                    // wrapping.
                    if (parts.Length > 1) { wrap = string.Join("\n", parts); var segment = parts.Max(part => EventTextWidth(label, part)); fit = segment <= available - 2 ? max : Mathf.Max(min, Mathf.Floor(max * (available - 3) / segment * 2) / 2); }
                    else fit = min;
                }
            }
            // Text and font size are written only when they change; a keyword other than Undefined
            // means no inline size has been set yet.
            if (label.text != wrap) label.text = wrap;
            var currentSize = label.style.fontSize;
            if (currentSize.keyword != StyleKeyword.Undefined || Mathf.Abs(currentSize.value.value - fit) > 0.01f) label.style.fontSize = fit;
            // Only a fit at or above min stays pinned to one line.
            label.style.whiteSpace = pin ? WhiteSpace.NoWrap : WhiteSpace.Normal;
        }

        // Sentence case instead of all caps
        private static string PhoneEventCaption(string text)
        {
            // Strings shorter than two characters are returned as they are. Casing uses the
            // localization culture.
            return string.IsNullOrEmpty(text) || text.Length < 2 ? text
                : char.ToUpper(text[0], RiftText.Culture) + text.Substring(1).ToLower(RiftText.Culture);
        }

        /// <summary>
        /// Opens the message dialog with the offer's name and description, then adds the phone
        /// shop-details look. PhoneEventTick reads that details class as the signal to undo any
        /// rules pinning.
        /// </summary>
        private void PhoneEventMorePressed()
        {
            var offer = account.Event?.offers.FirstOrDefault(o => o.id == eventSelection);
            if (offer == null || phoneEventScroll == null) return;
            ShowMessage(EventOfferName(offer), "", EventOfferDescription(offer));
            var shade = Find<VisualElement>("dialogShade");
            shade.AddToClassList("dialog-shade--shop-details");
            shade.AddToClassList("dialog-shade--phone");
        }

        /// <summary>
        /// Resets any earlier pin first, so the buttons pane is never moved twice. It then moves
        /// messageButtons to sit right after the card's scroll view, outside the scrolling area,
        /// and remembers the pane so PhoneEventRulesReset can put it back. If the scroll is not a
        /// direct child of the card, the pane stays in place.
        /// </summary>
        private void PhoneEventRulesShown()
        {
            if (phoneEventScroll == null || dialog != "messagePanel") return;
            PhoneEventRulesReset();
            var shade = Find<VisualElement>("dialogShade");
            shade.AddToClassList("dialog-shade--phone");
            shade.AddToClassList("dialog-shade--event-rules");
            var pane = Find<VisualElement>("messageButtons");
            var card = Find<VisualElement>("dialogCard");
            var scroll = card?.Q<ScrollView>(null, "dialog-scroll");
            if (pane == null || scroll == null || scroll.parent != card) return;
            card.Insert(card.IndexOf(scroll) + 1, pane);
            phoneEventRulesPinned = pane;
            var text = Find<Label>("messageText");
            // The geometry callback is registered once per message label instance.
            if (text != null && phoneEventRulesText != text)
            {
                phoneEventRulesText = text;
                text.RegisterCallback<GeometryChangedEvent>(_ => PhoneEventRulesFitLater());
            }
            PhoneEventRulesFitLater();
        }

        private void PhoneEventRulesFitLater()
        {
            if (phoneEventRulesPinned == null || phoneEventRulesText == null || phoneEventRulesFitPending) return;
            phoneEventRulesFitPending = true;
            phoneEventRulesText.schedule.Execute(() => { phoneEventRulesFitPending = false; PhoneEventRulesFit(); });
        }

        /// <summary>
        /// Gives the message text an explicit height equal to its wrapped height at the current
        /// width, rounded up, plus vertical padding. Widths under 50 are skipped until layout
        /// settles, and changes under half a unit are not written.
        /// </summary>
        private void PhoneEventRulesFit()
        {
            var text = phoneEventRulesText;
            if (phoneEventRulesPinned == null || text == null || text.panel == null || string.IsNullOrEmpty(text.text)) return;
            var width = text.contentRect.width;
            if (float.IsNaN(width) || width < 50) return;
            var height = text.MeasureTextSize(text.text, width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined).y;
            if (float.IsNaN(height) || height < 1) return;
            height = Mathf.Ceil(height) + text.resolvedStyle.paddingTop + text.resolvedStyle.paddingBottom;
            var currentHeight = text.style.height;
            if (currentHeight.keyword != StyleKeyword.Undefined || Mathf.Abs(currentHeight.value.value - height) > 0.5f) text.style.height = height;
        }

        /// <summary>
        /// Appends the pane back to messagePanel and clears the fixed text height. Only the rules
        /// class is removed; the phone class stays on the shade.
        /// </summary>
        private void PhoneEventRulesReset()
        {
            if (phoneEventRulesPinned == null) return;
            var pane = phoneEventRulesPinned;
            phoneEventRulesPinned = null;
            Find<VisualElement>("messagePanel")?.Add(pane);
            if (phoneEventRulesText != null) phoneEventRulesText.style.height = StyleKeyword.Null;
            Find<VisualElement>("dialogShade")?.RemoveFromClassList("dialog-shade--event-rules");
        }

        /// <summary>
        /// Converts the keyboard top from screen pixels to panel units. With a panel height of 800,
        /// Screen.height of 2400 and a 900 px keyboard, it returns 800 - 900*800/2400 = 500. A
        /// positive ReviewKeyboard is a fraction of screen height used in place of the real
        /// keyboard. The method returns -1 when there is no keyboard or no layout.
        /// </summary>
        private float PhoneEventKeyboardTop()
        {
            var pixel = root.panel?.visualTree.layout.height ?? float.NaN;
            if (float.IsNaN(pixel) || pixel <= 0 || Screen.height <= 0) return -1;
            var kb = KeyboardLift.ReviewKeyboard > 0 ? Screen.height * KeyboardLift.ReviewKeyboard
                : TouchScreenKeyboard.visible ? TouchScreenKeyboard.area.height : 0;
            return kb <= 0 ? -1 : pixel - kb * pixel / Screen.height;
        }

        /// <summary>
        /// Typing mode is on while the exchange amount input holds KeyboardLift.Typing. After focus
        /// leaves, it stays on for PhoneEventTypingGrace seconds of unscaled time, so a brief focus
        /// gap does not move the button back and forth. Opening a dialog or closing the event turns
        /// it off at once.
        /// </summary>
        private void PhoneEventTypingTick()
        {
            if (phoneEventScroll == null) return;
            var focus = Find<RiftInput>("eventExchangeAmount");
            var on = eventOpen && dialog == "" && focus != null && KeyboardLift.Typing == focus;
            if (on) phoneEventTypingOffAt = -1;
            else if (phoneEventTyping && eventOpen && dialog == "")
            {
                if (phoneEventTypingOffAt < 0) phoneEventTypingOffAt = Time.unscaledTime + PhoneEventTypingGrace;
                on = Time.unscaledTime < phoneEventTypingOffAt;
            }
            if (on != phoneEventTyping) PhoneEventTypingSet(on);
            if (phoneEventTyping) PhoneEventTypingPlace();
        }

        /// <summary>
        /// If any element is missing, the method returns before phoneEventTyping changes, so the
        /// next tick tries again.
        /// </summary>
        private void PhoneEventTypingSet(bool on)
        {
            var detail = Find<VisualElement>("eventDetail");
            var right = phoneEventScroll.parent;
            var buy = Find<Button>("eventBuy");
            var get = Find<Label>("eventExchangeGet");
            var limit = Find<Label>("eventLimit");
            if (detail == null || right == null || buy == null || get == null || limit == null) return;
            phoneEventTyping = on;
            phoneEventTypingOffAt = -1;
            if (on)
            {
                // Widens the right margin of the scroll's parent by the detail's width and margins
                // while typing.
                var reach = detail.layout.width + detail.resolvedStyle.marginLeft + right.resolvedStyle.marginRight;
                if (!float.IsNaN(reach) && reach > 0) right.style.marginRight = reach;
                // Removing the button first lets IndexOf(get) count positions without it.
                buy.RemoveFromHierarchy();
                detail.Insert(detail.IndexOf(get), buy);
            }
            else
            {
                buy.RemoveFromHierarchy();
                detail.Insert(detail.IndexOf(limit), buy);
                right.style.marginRight = StyleKeyword.Null;
                detail.style.top = StyleKeyword.Null;
                // Forgets the cached keyboard top so the next typing session measures again.
                phoneEventKeyboardTop = -1;
            }
            detail.EnableInClassList("phone-event-detail--typing", on);
            PhoneEventFitLater();
        }

        /// <summary>
        /// The last positive keyboard top is cached so the pane holds its place when the keyboard
        /// area briefly reads zero. The pane's bottom goes 8 units above the keyboard, it never
        /// moves down, and it never goes above the panel top. With a keyboard top of 500, a height
        /// of 300 and an origin of 250: floor(500-8-300-250) = -58, and max(-58, -250) = -58.
        /// </summary>
        private void PhoneEventTypingPlace()
        {
            var detail = Find<VisualElement>("eventDetail");
            var scroll = detail?.parent;
            if (scroll == null) return;
            var now = PhoneEventKeyboardTop();
            if (now > 0) phoneEventKeyboardTop = now;
            else now = phoneEventKeyboardTop;
            var height = detail.layout.height;
            var origin = scroll.worldBound.yMin;
            if (now <= 0 || float.IsNaN(height) || height <= 0 || float.IsNaN(origin)) return;
            var top = Mathf.Min(0, Mathf.Floor(now - 8 - height - origin));
            top = Mathf.Max(top, -origin);
            var currentTop = detail.style.top;
            if (currentTop.keyword != StyleKeyword.Undefined || Mathf.Abs(currentTop.value.value - top) > 0.5f) detail.style.top = top;
        }

        private void PhoneEventTick()
        {
            PhoneEventTypingTick();
            if (phoneEventConfirmOn)
            {
                var shade = Find<VisualElement>("dialogShade");
                // Confirm styling is dropped once the message dialog closes or the shop-confirm
                // class disappears from the shade.
                if (shade == null || dialog != "messagePanel" || !shade.ClassListContains("dialog-shade--shop-confirm"))
                {
                    phoneEventConfirmOn = false;
                    shade?.RemoveFromClassList("dialog-shade--event-confirm");
                }
            }
            if (phoneEventRulesPinned == null) return;
            var rules = Find<VisualElement>("dialogShade");
            // The rules pin is undone when the dialog changes, the phone class is gone, or the
            // details look has taken over the shade.
            if (dialog != "messagePanel" || rules == null || !rules.ClassListContains("dialog-shade--phone") || rules.ClassListContains("dialog-shade--shop-details"))
            {
                PhoneEventRulesReset();
            }
        }

        /// <summary>
        /// A chest reward maps its quality to a position in PhoneEventChestTiers. Non-chest rewards
        /// and unknown qualities give -1, which clears all five tier classes.
        /// </summary>
        private void PhoneEventGoalRewardShown(RiftEventReward item)
        {
            if (!PhoneLayout.Active || dialog != "messagePanel") return;
            var art = Find<VisualElement>("messageArt");
            if (art == null || art.ClassListContains("is-hidden")) return;
            var index = item != null && item.type == "chest" ? Array.IndexOf(PhoneEventChestTiers, ChestLoot.QualityOf(item.id)) : -1;
            art.AddToClassList("phone-shop-confirm-art");
            for (var i = 0; i < 5; i++) art.EnableInClassList("phone-shop-confirm-art--" + i, index == i);
            var shade = Find<VisualElement>("dialogShade");
            shade.AddToClassList("dialog-shade--shop-confirm");
            shade.AddToClassList("dialog-shade--event-confirm");
            phoneShopConfirmStyled = true; phoneEventConfirmOn = true;
        }

        /// <summary>
        /// Turns the open message dialog into a phone purchase confirmation. It swaps the primary
        /// and standard button styles and builds a non-clickable face with a coin and a "buy ·
        /// total" label inside the action button.
        /// </summary>
        private void PhoneEventConfirm(RiftEventOffer offer, long total)
        {
            if (phoneEventScroll == null || offer == null || dialog != "messagePanel") return;
            var action = (VisualElement)Find<Button>("messageAction");
            var cancel = Find<Button>("messageCancel");
            action.RemoveFromClassList("rg-button--standard");
            action.AddToClassList("rg-button--primary");
            action.AddToClassList("phone-shop-confirm-buy");
            cancel.RemoveFromClassList("rg-button--primary");
            cancel.AddToClassList("rg-button--standard");
            var face = new VisualElement { name = "phoneShopConfirmFace", pickingMode = PickingMode.Ignore };
            face.AddToClassList("phone-shop-buy-face");
            var coin = new VisualElement { name = "phoneEventConfirmCoin", pickingMode = PickingMode.Ignore };
            coin.AddToClassList("event-coin");
            coin.AddToClassList("phone-shop-buy-coin");
            face.Add(coin);
            var label = new Label(RiftText.Get("common.buy") + " · " + Number(total)) { name = "phoneShopConfirmLabel", pickingMode = PickingMode.Ignore };
            label.AddToClassList("phone-shop-buy-label");
            face.Add(label);
            action.Add(face);
            var art = Find<VisualElement>("messageArt");
            FillEventArt(art, offer);
            art.RemoveFromClassList("is-hidden");
            art.AddToClassList("phone-shop-confirm-art"); // after fill so tile art may restore
            // Coin offers take no tier class. A rarity outside 0 to 4 also matches none of the
            // five classes.
            var index = offer.category == "coins" ? -1 : offer.rarity;
            for (var i = 0; i < 5; i++) art.EnableInClassList("phone-shop-confirm-art--" + i, index == i);
            PhoneEventRibbonWatch(art, 16, 15);
            var shade = Find<VisualElement>("dialogShade");
            shade.AddToClassList("dialog-shade--shop-confirm");
            shade.AddToClassList("dialog-shade--event-confirm");
            phoneShopConfirmStyled = true;
            phoneEventConfirmOn = true;
        }

        private void PhoneEventFitLater()
        {
            // One deferred fit at a time; the flag clears just before the fit runs.
            if (phoneEventScroll == null || phoneEventFitPending) return;
            phoneEventFitPending = true;
            phoneEventScroll.schedule.Execute(() => { phoneEventFitPending = false; PhoneEventFit(); });
        }

        /// <summary>
        /// The title is fitted to its row minus the info button's width and margins. The buy text
        /// is fitted beside the coin, but only while the button is displayed.
        /// </summary>
        private void PhoneEventFit()
        {
            if (phoneEventScroll == null || !eventOpen) return;
            var title = Find<Label>("eventTitle"); var info = Find<Button>("eventInfo");
            if (title?.parent != null && info != null)
                PhoneEventFitBeside(title, title.parent.contentRect.width - info.layout.width - info.resolvedStyle.marginLeft - info.resolvedStyle.marginRight, 32, 22f);
            var buy = Find<Button>("eventBuy"); var buyText = Find<Label>("eventBuyText"); var coin = Find<VisualElement>("eventBuyCoin");
            if (buy != null && buyText != null && buy.resolvedStyle.display != DisplayStyle.None)
            {
                var room = buy.contentRect.width;
                if (coin != null && coin.resolvedStyle.display != DisplayStyle.None) room -= coin.layout.width + coin.resolvedStyle.marginLeft + coin.resolvedStyle.marginRight;
                PhoneEventFitBeside(buyText, room, 25f, 18);
            }
            PhoneEventFitGrid();
            PhoneEventFitStage();
        }

        /// <summary>
        /// Sizes the last card when it is the exchange card and its row has room to spare. gap is
        /// the number of free cells in the last row plus one. With 7 cards in 3 columns, gap = 3 -
        /// 6%3 = 3, equal to columns, so the card spans the whole row (flat). With 5 cards in 3
        /// columns, gap = 2, giving the pair variant.
        /// </summary>
        private void PhoneEventFitGrid()
        {
            var grid = Find<VisualElement>("eventShopCosmetics");
            if (grid == null) return;
            var columns = 0;
            // If several column classes are present, the highest one wins; with none, the method
            // does nothing.
            for (var c = 2; c <= 6; c++) if (grid.ClassListContains("phone-cols-" + c)) columns = c;
            var cards = grid.Children().Where(c => c.resolvedStyle.display != DisplayStyle.None).ToList();
            if (columns == 0 || cards.Count == 0) return;
            var rows = (cards.Count + columns - 1) / columns;
            var gap = columns - (cards.Count - 1) % columns;
            var exchange = cards[cards.Count - 1];
            var wide = gap > 1 && cards.Count > 1 && exchange.ClassListContains("phone-event-card-exchange");
            var flat = wide && gap == columns;
            var pair = wide && !flat && gap == 2;
            foreach (var c in cards) { c.EnableInClassList("phone-event-card--wide", wide && c == exchange); c.EnableInClassList("phone-event-card--row", flat && c == exchange); c.EnableInClassList("phone-event-card--tall", wide && !flat && !pair && c == exchange); c.EnableInClassList("phone-event-card--pair", pair && c == exchange); }
            var tile = columns == 5 ? 18.40f : columns == 4 ? 23.40f : columns == 3 ? 31.73f : columns == 2 ? 48.40f : 15.07f;
            // The wide width in percent spans gap tiles. For 3 columns and gap 2:
            // 2*(31.73+1.6)-1.6 = 65.06.
            var box = wide ? gap * (tile + 1.6f) - 1.6f : tile;
            var width = exchange.style.width;
            if (wide) { if (width.keyword != StyleKeyword.Undefined || width.value.unit != LengthUnit.Percent || Mathf.Abs(width.value.value - box) > 0.01f) exchange.style.width = Length.Percent(box); }
            else if (width.keyword != StyleKeyword.Null) exchange.style.width = StyleKeyword.Null;
            var stride = cards[0].layout.height + cards[0].resolvedStyle.marginBottom + cards[0].resolvedStyle.marginTop;
            // The row stride is cached so a first card that has not been laid out yet reuses the
            // last good value.
            if (float.IsNaN(stride) || stride < 20) stride = phoneEventRowHeight; else phoneEventRowHeight = stride;
            if (stride < 20) return;
            // A flat last row uses PhoneEventWideHeight plus 10 instead of one stride. For
            // example, 3 rows with a stride of 100 give 200 + PhoneEventWideHeight + 10, plus grid
            // padding.
            var height = Mathf.Ceil((flat ? (rows - 1) * stride + PhoneEventWideHeight + 10 : rows * stride) + grid.resolvedStyle.paddingTop + grid.resolvedStyle.paddingBottom);
            var currentHeight = grid.style.height;
            if (currentHeight.keyword != StyleKeyword.Undefined || Mathf.Abs(currentHeight.value.value - height) > 0.5f) grid.style.height = height;
        }

        private static void PhoneEventFitTextLater(TextElement text, float max, float min)
        {
            // Same one-pending-run-per-element pattern as the ribbon, using a separate static set.
            if (text == null || !phoneEventFitTexts.Add(text)) return;
            text.schedule.Execute(() => { phoneEventFitTexts.Remove(text); if (text.panel != null) PhoneFitText(text, max, min); });
        }
        /// <summary>
        /// Scales the measured width up to max size and shrinks in proportion. Text 150 wide at
        /// size 20 with max 25 wants 187.5; in a room of 160 that gives floor(25*157/187.5*2)/2 =
        /// 20.5, which stays at or above a min of 18 and does not wrap. Below min, the size holds
        /// at min and the wrap class is added.
        /// </summary>
        private static void PhoneEventFitBeside(TextElement label, float room, float max, float min)
        {
            if (label == null || label.panel == null || string.IsNullOrEmpty(label.text)) return;
            var size = label.resolvedStyle.fontSize;
            if (float.IsNaN(room) || room < 10 || float.IsNaN(size) || size < 1) return;
            float fit; bool wrap;
            PhoneFitMemo memo;
            // When PhoneFitKept returns true and a memo exists, the stored result is reused. This
            // avoids re-measuring at a font size that an earlier fit has already changed.
            if (PhoneFitKept(label, room, label.text, max, min) && phoneFitMemo.TryGetValue(label, out memo))
            {
                fit = memo.size; wrap = memo.wrap;
            }
            else
            {
                var width = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
                if (float.IsNaN(width) || width < 1) return;
                var wanted = width * max / size;
                var chosen = wanted <= room - 2 ? max : Mathf.Floor(max * (room - 3) / wanted * 2) / 2;
                fit = Mathf.Max(min, chosen);
                wrap = chosen < min;
                PhoneFitKeep(label, room, label.text, max, min);
                phoneFitMemo.GetValue(label, _ => new PhoneFitMemo()).size = fit;
                phoneFitMemo.GetValue(label, _ => new PhoneFitMemo()).wrap = wrap;
            }
            label.EnableInClassList("phone-event-wrap", wrap);
            var currentSize = label.style.fontSize;
            if (currentSize.keyword != StyleKeyword.Undefined || Mathf.Abs(currentSize.value.value - fit) > 0.01f) label.style.fontSize = fit;
        }
    }
}
