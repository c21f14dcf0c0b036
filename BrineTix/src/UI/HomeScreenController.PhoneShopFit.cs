/*
 * Adapts the phone layout's shop to its text and data. It sizes the category chip row, decorates
 * offer cards, fits card names into a font range and line budget, and fills the detail pane,
 * details dialog and art preview for the selected offer. Most methods return early when
 * shopTabsScroll is null, so none of this runs without the phone shop strip. Layout-dependent work
 * is deferred through the UI Toolkit scheduler, and a pending flag or per-label set collapses
 * repeated requests into one run. Name fitting keeps a per-label retry count and a memo of its
 * last verdict, so repeated geometry events reuse the earlier result instead of measuring again.
 */
using BrineTix.Core;
using BrineTix.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using MeasureMode = UnityEngine.UIElements.VisualElement.MeasureMode;
using Object = UnityEngine.Object;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Stores the offer id and the unscaled time only while the account is ready and busy; in
        /// every other case it returns false and stores nothing.
        /// </summary>
        private bool PhoneShopBuyLater(ShopOffer offer)
        {
            if (shopTabsScroll == null || offer == null || !account.Ready || !account.Busy)
            {
                return false;
            }
            phoneShopBuyQueued = offer.id;
            phoneShopBuyQueuedAt = Time.unscaledTime;
            return true;
        }

        // Scrolls the featured list back to its start.
        private void PhoneShopTop()
        {
            if (shopTabsScroll == null)
            {
                return;
            }
            // The featured row is looked up by name under root, so if that element is missing the
            // call does nothing.
            ScrollView row = root.Q<ScrollView>("shopFeaturedScroll");
            if (row != null)
            {
                row.scrollOffset = Vector2.zero;
            }
        }

        /// <summary>
        /// True only when the phone strip exists and root carries the shop-active class.
        /// </summary>
        private bool PhoneShopCastle => shopTabsScroll != null && root.ClassListContains("shop-active");

        // What the card calls the offer; a chest names its loot quality.
        private static string PhoneShopName(ShopOffer offer)
        {
            return offer.kind == "chest"
                ? LocalizedChest(ChestLoot.QualityOf(offer.id))
                : ShopName(offer);
        }

        // The chip row's real lines are only settled after the next layout.
        private void PhoneShopFitTabsLater()
        {
            // The flag makes repeated calls before the callback runs schedule a single fit. It is
            // cleared inside the callback before fitting, so the fit itself can request another
            // one.
            if (phoneShopTabsPending || shopTabsScroll == null)
            {
                return;
            }
            phoneShopTabsPending = true;
            shopTabsScroll.schedule.Execute(() =>
            {
                phoneShopTabsPending = false;
                PhoneShopFitTabs();
            });
        }

        // The chip row answers a long locale itself: icons with labels where they fit,
        // text only at a smaller size, and a scrolling row at the floor size otherwise.
        private void PhoneShopFitTabs()
        {
            if (shopTabsScroll == null)
            {
                return;
            }
            List<Label> labels = shopTabsScroll.Query<Label>(null, "phone-shop-tab-label").ToList();
            Rect layout = shopTabsScroll.contentViewport.layout;
            float viewport = layout.width;
            // With no labels, or a viewport that is not laid out yet (NaN) or narrower than 40 px,
            // the styles are left untouched.
            if (labels.Count == 0 || float.IsNaN(viewport) || viewport < 40f)
            {
                return;
            }
            float needed = 0f;
            foreach (Label label in labels)
            {
                if (!string.IsNullOrEmpty(label.text))
                {
                    // needed ends as the widest label's width per pixel of font size. For example,
                    // a 90 px label drawn at 15 px gives 6. Any unusable font or measurement
                    // abandons the whole fit.
                    float font = label.resolvedStyle.fontSize;
                    if (font < 1f)
                    {
                        return;
                    }
                    float kept = label.MeasureTextSize(label.text, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
                    if (float.IsNaN(kept) || kept < 1f)
                    {
                        return;
                    }
                    needed = Mathf.Max(needed, kept / font);
                }
            }
            if (needed <= 0f)
            {
                return;
            }
            // Each chip's share of the viewport after 6 px gaps between chips, minus 2. For
            // example, a 400 px viewport with 4 chips gives (400 - 18) / 4 - 2 = 93.5.
            float slot = (viewport - 6f * (labels.Count - 1)) / labels.Count - 2f;
            // Both sizes keep 18 px of the slot aside and are floored to half pixels. The icon
            // size also adds 1.6 to needed, which leaves room of 1.6 times the font size beside
            // the text. With slot 93.5 and needed 4, twoRowFont = 13 and pixels = 18.5.
            float twoRowFont = Mathf.Floor((slot - 18f) / (needed + 1.6f) * 2f) / 2f;
            float pixels = Mathf.Floor((slot - 18f) / needed * 2f) / 2f;
            string mode;
            float size;
            // Icon mode needs at least 16 px and text mode at least 15 px, and both are capped at
            // 20. In the example above, 13 fails icon mode and 18.5 passes, so the chips show text
            // at 18.5. Below both thresholds the row scrolls at 15.
            if (twoRowFont >= 16f)
            {
                mode = "icon";
                size = Mathf.Min(20f, twoRowFont);
            }
            else if (pixels >= 15f)
            {
                mode = "text";
                size = Mathf.Min(20f, pixels);
            }
            else
            {
                mode = "scroll";
                size = 15f;
            }
            VisualElement strip = shopTabsScroll.parent;
            // The classes go on the strip, the scroll view's parent. Text and scroll modes both
            // carry the text class; only scroll mode adds the scroll class.
            strip.EnableInClassList("phone-shop-tabs--text", mode != "icon");
            strip.EnableInClassList("phone-shop-tabs--scroll", mode == "scroll");
            // At size 18 the badge is 27, the pull is round(2.7) = 3 and the right margin is
            // round(5.4) - 3 = 2.
            float badge = Mathf.Round(size * 1.5f);
            float pull = Mathf.Round(badge * 0.1f);
            foreach (Label label in labels)
            {
                // Values within 0.01 of the resolved one are not written again, which avoids
                // another style change for an unchanged size.
                if (Mathf.Abs(label.resolvedStyle.fontSize - size) > 0.01f)
                {
                    label.style.fontSize = size;
                }
                RiftIcon badgeIcon = label.parent?.Q<RiftIcon>(null, "phone-shop-tab-icon");
                // Icon sizes are written only in icon mode; in other modes they are left as they
                // are.
                if (badgeIcon != null && mode == "icon" && Mathf.Abs(badgeIcon.resolvedStyle.width - badge) > 0.01f)
                {
                    badgeIcon.style.width = badge;
                    badgeIcon.style.height = badge;
                    badgeIcon.style.marginLeft = badgeIcon.style.marginTop = badgeIcon.style.marginBottom = -pull;
                    badgeIcon.style.marginRight = Mathf.Round(size * 0.3f) - pull;
                }
            }
        }

        /// <summary>
        /// Adds phone-only pieces to an already built card: a frame after the art inset, a fitted
        /// name, a rarity chip, a spacer, a weekly limit and an owned stamp. The card must hold a
        /// shopCardName label, because its text is set without a null check. Later inserts rely on
        /// the name and the price element sharing one parent.
        /// </summary>
        private void PhoneShopCard(Button card, ShopOffer offer, bool featured)
        {
            if (shopTabsScroll == null)
            {
                return;
            }
            card.AddToClassList("phone-shop-card");
            VisualElement art = card.Q(null, "collection-card-inset");
            PhoneCardFrame frame = new PhoneCardFrame();
            if (art != null)
            {
                // Placed right after the art, the frame draws above it, since later siblings draw
                // on top.
                card.Insert(card.IndexOf(art) + 1, frame);
            }
            else
            {
                card.Add(frame);
            }
            Label name = card.Q<Label>("shopCardName");
            name.text = PhoneShopName(offer);
            // userData keeps the untrimmed name, so fitting can restore it or ellipsize again
            // after label.text has been shortened.
            name.userData = name.text;
            // Every geometry change asks for a refit between 19 and 15 px within two lines.
            name.RegisterCallback<GeometryChangedEvent>(_ => PhoneShopFitLater(name, 19f, 15f, 2));
            VisualElement caption = name.parent;
            VisualElement cost = card.Q(null, "shop-card-price");
            int tier = ShopRarity(offer);
            // Only non-featured cards with a non-negative tier get a chip. The tier picks both the
            // text and the phone-shop-tag--N modifier class.
            if (!featured && tier >= 0)
            {
                Label chip = new Label(RarityLabels[tier]) { pickingMode = PickingMode.Ignore };
                chip.AddToClassList("phone-shop-tag");
                chip.AddToClassList("phone-shop-tag--" + tier);
                caption.Insert(caption.IndexOf(name) + 1, chip);
            }
            VisualElement spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.AddToClassList("phone-shop-card-spacer");
            // The spacer and the weekly line are each inserted at the price's current index, so
            // the caption ends with spacer, weekly line, price.
            caption.Insert(caption.IndexOf(cost), spacer);
            // The weekly line appears only for a non-featured, unowned offer with a week period
            // and a positive limit.
            if (!featured && !offer.owned && offer.period == "week" && offer.limit > 0)
            {
                Label weekly = new Label(RiftText.Get("menu.shop.per_week", offer.limit)) { pickingMode = PickingMode.Ignore };
                weekly.AddToClassList("phone-shop-week");
                caption.Insert(caption.IndexOf(cost), weekly);
            }
            if (offer.owned)
            {
                Label owned = card.Q<Label>("shopCardPrice");
                owned.text = RiftText.Get("shop.in_collection");
                owned.AddToClassList("phone-shop-owned-text");
                // The owned text is fitted one scheduler tick after each geometry change, so it
                // measures against the settled layout.
                owned.RegisterCallback<GeometryChangedEvent>(_ => owned.schedule.Execute(() => PhoneFitText(owned, 19f, 15f)));
                PassDoneMark stamp = new PassDoneMark { gold = true };
                stamp.AddToClassList("phone-shop-card-check");
                card.Add(stamp);
            }
        }

        // A fresh request (no delay) resets the retry count; retries pass their delay.
        private static void PhoneShopFitLater(Label label, float most, float least, int lines = 0, long delay = 0)
        {
            if (label == null)
            {
                return;
            }
            // A zero delay marks a fresh request, and clearing its count gives it the full budget
            // of 20 retries.
            if (delay == 0)
            {
                phoneShopFitTries.Remove(label);
            }
            // Add fails while a run is already pending, so each label has at most one queued fit,
            // and the arguments of a duplicate request are dropped.
            if (!phoneShopFitPending.Add(label))
            {
                return;
            }
            label.schedule.Execute(() =>
            {
                phoneShopFitPending.Remove(label);
                // A label taken off its panel before the callback runs is skipped.
                if (label.panel != null)
                {
                    PhoneShopFitName(label, most, least, lines);
                }
            }).StartingIn(delay);
        }

        // Width the name may use: its content box net of the spread written into its margins.
        private static float PhoneShopNameBox(Label label) =>
            label.contentRect.width - 2f * Mathf.Max(0f, -label.resolvedStyle.marginLeft);

        // Lines the text would occupy at the given width; null before the engine can measure.
        private static int? PhoneShopLines(Label label, string text, float width)
        {
            // The height that a second line adds gives the line pitch. Lines are counted as 1 +
            // round((body - single) / pitch). For example, single 20, pair 44 and body 68 give a
            // pitch of 24 and 3 lines.
            float single = label.MeasureTextSize("Ag", 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).y;
            float pair = label.MeasureTextSize("Ag\nAg", 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).y;
            float body = label.MeasureTextSize(text, width, MeasureMode.Exactly, 0f, MeasureMode.Undefined).y;
            if (float.IsNaN(single) || float.IsNaN(pair) || float.IsNaN(body) || single < 1f || pair - single < 1f)
            {
                return null;
            }
            return 1 + Mathf.Max(0, Mathf.RoundToInt((body - single) / (pair - single)));
        }

        /// <summary>
        /// A positive spread writes equal negative margins, so the label reaches spread px past
        /// each side. PhoneShopNameBox subtracts that widening again, which keeps the box at its
        /// unspread width. Zero or less clears the inline margins back to the stylesheet.
        /// </summary>
        private static void PhoneShopSpread(Label label, float spread)
        {
            if (spread > 0f)
            {
                if (Mathf.Abs(label.resolvedStyle.marginLeft + spread) > 0.01f || Mathf.Abs(label.resolvedStyle.marginRight + spread) > 0.01f)
                {
                    label.style.marginLeft = -spread;
                    label.style.marginRight = -spread;
                }
                return;
            }
            if (label.style.marginLeft.keyword != StyleKeyword.Null || label.style.marginRight.keyword != StyleKeyword.Null)
            {
                label.style.marginLeft = StyleKeyword.Null;
                label.style.marginRight = StyleKeyword.Null;
            }
        }

        /// <summary>
        /// Chooses a font size between least and most and the wrap state, and with a positive line
        /// budget widens, shrinks or ellipsizes until the name fits. A pass that changes the font
        /// size returns early and lets a later pass measure at the new size. The 400 ms follow-up
        /// and the 60 ms retries re-enter here until a pass settles.
        /// </summary>
        private static void PhoneShopFitName(Label label, float most, float least, int lines = 0)
        {
            if (label == null)
            {
                return;
            }
            // The full name comes from userData, which the card sets; otherwise the current text
            // is used.
            string full = label.userData as string ?? label.text;
            if (string.IsNullOrEmpty(full))
            {
                return;
            }
            float box = PhoneShopNameBox(label);
            float drawn = label.resolvedStyle.fontSize;
            // The width of the whole name on one line at the drawn size. It is NaN when the box is
            // under 10 px or the font is unusable.
            float width = float.IsNaN(box) || box < 10f || float.IsNaN(drawn) || drawn < 1f
                ? float.NaN
                : label.MeasureTextSize(full, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
            // Not measurable yet: retry a limited number of times while the label is shown.
            if (float.IsNaN(width) || width < 1f)
            {
                // Incrementing after the comparison allows 20 retries. A label with display none
                // stops retrying.
                StrongBox<int> tried = phoneShopFitTries.GetValue(label, _ => new StrongBox<int>(0));
                if (label.resolvedStyle.display != DisplayStyle.None && tried.Value++ < 20)
                {
                    PhoneShopFitLater(label, most, least, lines, 50);
                }
                return;
            }
            phoneShopFitTries.Remove(label);
            // The name's width per pixel of font size; for example, 150 px at 15 px gives 10.
            float unit = width / drawn;
            float spread = 0f;
            float size;
            bool wrap;
            // An unchanged box and name repeat the last verdict.
            if (PhoneFitKept(label, box, full, most, least) && phoneFitMemo.TryGetValue(label, out PhoneFitMemo kept)
                && Mathf.Abs(kept.unit - unit) <= kept.unit * 0.06f)
            {
                size = kept.size;
                wrap = kept.wrap;
                spread = kept.spread;
            }
            else
            {
                // The largest half-pixel size at which the name fits on one line, less 0.5. With
                // box 120 and unit 10 this gives 12 - 0.5 = 11.5. That is clamped to 15 within 15
                // to 19, and because 11.5 < 15 the name wraps.
                float estimate = Mathf.Floor(box / unit * 2f) / 2f - 0.5f;
                size = Mathf.Clamp(estimate, least, most);
                wrap = estimate < least;
                if (wrap && lines > 0)
                {
                    bool placed = false;
                    // Tries sizes from least down to 13 in 0.5 steps, each first without spread
                    // and then with 4 px. Measurement happens at the drawn font, so the room is
                    // scaled by drawn / candidate: 118 px of room at drawn 15 and candidate 14 is
                    // measured as about 126.4. If nothing fits, the clamped size stays and the
                    // spread stays 0.
                    for (float candidate = least; candidate >= 12.99f && !placed; candidate -= 0.5f)
                    {
                        foreach (float seam in new[] { 0f, 4f })
                        {
                            int? count = PhoneShopLines(label, full, (box + 2f * seam - 2f) * drawn / candidate);
                            if (count is int laid && laid <= lines)
                            {
                                size = candidate;
                                spread = seam;
                                placed = true;
                                break;
                            }
                        }
                    }
                }
                PhoneFitKeep(label, box, full, most, least);
                PhoneFitMemo write = phoneFitMemo.GetValue(label, _ => new PhoneFitMemo());
                write.size = size;
                write.wrap = wrap;
                write.unit = unit;
                write.spread = spread;
                // The follow-up pass 400 ms later finds the same box and name and takes the memo
                // branch, which checks the result at the new size.
                label.schedule.Execute(() => PhoneShopFitName(label, most, least, lines)).StartingIn(400);
            }
            label.EnableInClassList("phone-shop-name--wrap", wrap);
            if (label.parent is VisualElement field && field.ClassListContains("shop-card-caption"))
            {
                field.EnableInClassList("phone-shop-caption--wrap", wrap);
            }
            PhoneShopSpread(label, wrap && lines > 0 ? spread : 0f);
            // After a size change the text is restored and the pass stops here, because line
            // counts measured at the old size would be stale.
            if (Mathf.Abs(size - drawn) > 0.25f)
            {
                label.style.fontSize = size;
                if (label.text != full)
                {
                    label.text = full;
                }
                return;
            }
            // Without a line budget or without wrapping, only the full text is restored.
            if (lines <= 0 || !wrap)
            {
                if (label.text != full)
                {
                    label.text = full;
                }
                PhoneShopNameSettled(label);
                return;
            }
            float room = box + 2f * spread - 2f;
            bool fits(string candidate) => PhoneShopLines(label, candidate, room) is int laid && laid <= lines;
            // A null count means the engine cannot measure yet, and the label is left as it is.
            if (PhoneShopLines(label, full, room) == null)
            {
                return;
            }
            // Still cut: widen the spread first, then step the size down, and measure again.
            if (!fits(full) && phoneFitMemo.TryGetValue(label, out PhoneFitMemo memo))
            {
                // Checks whether the name would fit at the 13 px floor with the widest 4 px
                // spread. Only then can widening or shrinking help.
                bool relieved = PhoneShopLines(label, full, (box + 8f - 2f) * drawn / 13f) is int reach && reach <= lines;
                // The spread is widened to 4 first, and only after that is the size cut by 0.5
                // with the spread reset. Both steps write the memo, so the retry 60 ms later
                // reuses them.
                if (relieved && spread < 3.99f)
                {
                    memo.spread = 4f;
                    PhoneShopSpread(label, 4f);
                }
                else if (relieved && size > 13.01f)
                {
                    memo.size = size - 0.5f;
                    memo.spread = 0f;
                    PhoneShopSpread(label, 0f);
                    label.style.fontSize = memo.size;
                }
                else
                {
                    // When neither step can help, the pass falls through to ellipsizing.
                    relieved = false;
                }
                if (relieved)
                {
                    if (label.text != full)
                    {
                        label.text = full;
                    }
                    PhoneShopFitLater(label, most, least, lines, 60);
                    return;
                }
            }
            string found = full;
            if (!fits(full))
            {
                // Longest prefix that fits the line budget, ellipsized.
                int low = 1, high = full.Length - 1;
                // Binary search over prefix lengths. The midpoint rounds up so that low = mid
                // always moves, and the result keeps at least one character.
                while (low < high)
                {
                    int mid = (low + high + 1) / 2;
                    if (fits(full.Substring(0, mid).TrimEnd() + "…"))
                    {
                        low = mid;
                    }
                    else
                    {
                        high = mid - 1;
                    }
                }
                found = full.Substring(0, low).TrimEnd() + "…";
            }
            if (label.text != found)
            {
                label.text = found;
            }
            PhoneShopNameSettled(label);
        }

        /// <summary>
        /// Fills the phone detail pane for the selected offer. total is the price shown on the buy
        /// label and compared with the profile's coins.
        /// </summary>
        private void PhoneShopDetail(ShopOffer offer, bool chest, long total)
        {
            if (shopTabsScroll == null || offer == null || phoneShopTags == null)
            {
                return;
            }
            Find<Label>("shopDetailName").text = PhoneShopName(offer);
            Find<VisualElement>("shopDetail").EnableInClassList("phone-shop-detail--music", offer.category == "music");
            int tier = ShopRarity(offer);
            // All five tier classes are cleared except the matching one; a negative tier empties
            // and hides the tag.
            for (int tag = 0; tag < 5; tag++)
            {
                phoneShopTag.EnableInClassList("phone-shop-tag--" + tag, tier == tag);
            }
            phoneShopTag.text = tier < 0 ? "" : RarityLabels[tier];
            phoneShopTag.EnableInClassList("is-hidden", tier < 0);
            // A chest names its arena; a skin names its hero.
            string sub;
            if (chest)
            {
                sub = RiftText.Get("common.arena.number", offer.arena);
            }
            else if (offer.category == "skin")
            {
                HeroSkin skin = SkinCatalog.Find(offer.id);
                // The hero's localized name falls back to the catalog name and then to the raw
                // hero id. An unknown skin shows the type name.
                sub = skin == null ? ShopTypeName(offer) : RiftText.Content("hero." + skin.heroId, "name", Catalog.Hero(skin.heroId)?.name ?? skin.heroId);
            }
            else
            {
                sub = ShopTypeName(offer);
            }
            phoneShopSub.text = sub;
            phoneShopSub.EnableInClassList("is-hidden", string.IsNullOrEmpty(sub));
            string detailsKey = chest ? "menu.shop.whats_inside" : "menu.shop.details";
            // Remembering the key means LocalizeValue runs only when the link switches between the
            // chest and the details wording.
            if (phoneShopLinkKey != detailsKey)
            {
                phoneShopLinkKey = detailsKey;
                LocalizeValue("phoneShopInside", detailsKey);
            }
            // The link always shows for chests; for other offers it hides only when both the
            // description and the footnote are empty.
            phoneShopInside.EnableInClassList("is-hidden", chest ? false : string.IsNullOrEmpty(ShopDescription(offer)) && PhoneShopFootnote(offer) == "");
            // The description and craft link stay hidden in the pane; PhoneShopDetails shows them
            // in a dialog instead.
            Find<Label>("shopDetailDescription").EnableInClassList("is-hidden", true);
            Find<Button>("shopCraftLink").EnableInClassList("is-hidden", true);
            phoneShopExpand.EnableInClassList("is-hidden", offer.category == "music");
            phoneShopExpand.tooltip = RiftText.Get("collection.preview.expand");
            Button buy = Find<Button>("shopBuy");
            buy.EnableInClassList("is-hidden", offer.owned);
            // A delivered chest with no slots left is not bought again.
            if (!offer.owned && !(chest && offer.left <= 0) && !shopBuying && !chestOpening && account.Ready && account.Busy)
            {
                // A missing snapshot, profile or coin count counts as 0 coins.
                if ((account.Snapshot?.profile?.coins ?? 0) >= total)
                {
                    buy.SetEnabled(true);
                }
            }
            phoneShopState.EnableInClassList("is-hidden", !offer.owned);
            phoneShopStateText.text = RiftText.Get("menu.shop.sedbf30fc2c");
            bool toClaim = !offer.owned && !(chest && offer.left <= 0) && !shopBuying;
            // The price uses N0 in RiftText.Culture, so 12500 reads "12,500" in an English
            // culture. The coin icon shows only alongside it.
            phoneShopBuyLabel.text = toClaim ? buy.text + " · " + total.ToString("N0", RiftText.Culture) : buy.text;
            phoneShopBuyCoin.EnableInClassList("is-hidden", !toClaim);
            PhoneShopFitBuyLater();
            Label limit = Find<Label>("shopLimit");
            // For non-chest offers, a limit text that equals one of the footnote strings is
            // cleared, and the empty class then collapses it.
            if (!chest && PhoneShopFootnoteKeys.Any(k => limit.text == RiftText.Get(k)))
            {
                limit.text = "";
            }
            limit.EnableInClassList("phone-shop-limit--empty", string.IsNullOrEmpty(limit.text));
        }

        private static string PhoneShopFootnote(ShopOffer offer)
        {
            // Chests have no footnote; skins and other offers each use their own key.
            return offer.kind == "chest"
                ? ""
                : RiftText.Get(offer.category == "skin" ? "menu.shop.s8f0088cca8" : "menu.shop.s4ab0240ad3");
        }

        // A chest shows its odds; any other offer opens its details.
        private void PhoneShopLinkPressed()
        {
            // The offer is found by shopSelection in the current shop; with no shop or no match,
            // nothing happens.
            ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
            if (offer == null)
            {
                return;
            }
            if (offer.kind == "chest")
            {
                ShowShopOdds();
                return;
            }
            PhoneShopDetails(offer);
        }

        private void PhoneShopDetails(ShopOffer offer)
        {
            if (shopTabsScroll == null || offer == null)
            {
                return;
            }
            // The description may be null and is passed as an empty string in that case.
            ShowMessage(PhoneShopName(offer), "", ShopDescription(offer) ?? "");
            Label body = Find<Label>("messageText");
            VisualElement messageRoot = body?.parent;
            if (messageRoot == null)
            {
                return;
            }
            // The footnote and craft button are found by name in the message root and created only
            // on the first opening, then reused.
            Label footnote = messageRoot.Q<Label>("phoneShopDetailsNote");
            if (footnote == null)
            {
                footnote = new Label { name = "phoneShopDetailsNote", pickingMode = PickingMode.Ignore };
                footnote.AddToClassList("dialog-copy");
                footnote.AddToClassList("phone-shop-details-note");
                messageRoot.Insert(messageRoot.IndexOf(body) + 1, footnote);
            }
            string note = PhoneShopFootnote(offer);
            footnote.text = note;
            footnote.EnableInClassList("is-hidden", note == "");
            // A craftable skin carries the crafting route.
            Button craft = messageRoot.Q<Button>("phoneShopDetailsCraft");
            if (craft == null)
            {
                // The press closes the dialog before opening crafting.
                craft = new Button(() => { CloseDialog(); ShopOpenCraft(); }) { name = "phoneShopDetailsCraft" };
                craft.AddToClassList("phone-shop-details-craft");
                Label craftText = new Label { name = "phoneShopDetailsCraftText", pickingMode = PickingMode.Ignore };
                craftText.AddToClassList("phone-shop-details-craft-text");
                craft.Add(craftText);
                RiftIcon arrow = new RiftIcon { icon = "arrow", pickingMode = PickingMode.Ignore };
                arrow.AddToClassList("phone-shop-details-craft-arrow");
                craft.Add(arrow);
                messageRoot.Insert(messageRoot.IndexOf(footnote), craft);
                LocalizeValue("phoneShopDetailsCraftText", "shop.craft_alternative");
            }
            // The craft route shows only for skins that SkinCatalog reports as craftable.
            craft.EnableInClassList("is-hidden", offer.category != "skin" || !SkinCatalog.Craftable(offer.id));
            VisualElement shade = Find<VisualElement>("dialogShade");
            // Both shade classes are added on every opening and are not removed here.
            shade.AddToClassList("dialog-shade--shop-details");
            shade.AddToClassList("dialog-shade--phone");
        }

        // Shows the selected offer's art in the collection's large art panel.
        private void PhoneShopExpand()
        {
            ShopOffer offer = account.Shop?.offers.FirstOrDefault(o => o.id == shopSelection);
            if (offer == null)
            {
                return;
            }
            ShowDialog("collectionArtPanel", PhoneShopName(offer), ShopTypeName(offer));
            // The large art is filled from the offer's shop entry after the dialog is shown.
            FillCollectionArt(Find<VisualElement>("collectionLargeArt"), ShopEntry(offer));
        }

        private void PhoneShopFitStageLater()
        {
            // The same pending-flag pattern as PhoneShopFitTabsLater, collapsing repeated requests
            // into one scheduled stage fit.
            if (phoneShopStagePending || shopTabsScroll == null)
            {
                return;
            }
            phoneShopStagePending = true;
            shopTabsScroll.schedule.Execute(() =>
            {
                phoneShopStagePending = false;
                PhoneShopFitStage();
            });
        }
    }
}
