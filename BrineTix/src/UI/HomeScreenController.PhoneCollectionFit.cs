/*
 * Fits text and widths on the phone collection screen so labels shrink, wrap or drop extras
 * instead of overflowing. The hero filter, card names, rarity footers and single-line labels all
 * follow one pattern: read the laid-out content width and resolved font size, measure the text's
 * natural width, divide it by the font size to get width per font-size unit, and solve for the
 * largest size in half-point steps. PhoneFitKept and PhoneFitKeep bracket each fit with the same
 * label, width, key and bounds, and the method stops early when PhoneFitKept returns true. The
 * chip row is sized against the toolbar, and the fragment wallet is built, then fitted on a
 * scheduled pass that retries and re-checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
/// <summary>
/// Sizes the hero filter's label and decides whether its portrait stays, the button widens, or the
/// portrait is hidden. It bails out until layout has produced real widths; a later call does the
/// work.
/// </summary>
private void PhoneHeroFilterFit()
        {
            if (collectionTabsScroll == null) return;
            Button filter = root?.Q<Button>("collectionHeroFilter");
            Label filterLabel = filter?.Q<Label>("collectionHeroFilterName");
            VisualElement filterPortrait = filter?.Q("collectionHeroFilterPortrait");
            if (filterLabel == null || filterPortrait == null || string.IsNullOrEmpty(filterLabel.text)) return;
            VisualElement arrow = filter.Q(null, "collection-filter-arrow");
            float width = filter.layout.width;
            if (float.IsNaN(width) || width < 20f) return;
            // phoneHeroFilterBase records the button width only while no inline width is set, so
            // it holds the unwidened width that growth is added to.
            if (float.IsNaN(phoneHeroFilterBase) && filter.style.width.keyword == StyleKeyword.Null) phoneHeroFilterBase = width;
            // Subtracting any earlier growth lets room be computed as if at base width, so
            // widening doesn't feed back into the next plan.
            float grown = float.IsNaN(phoneHeroFilterBase) ? 0f : width - phoneHeroFilterBase;
            float room = filter.contentRect.width - grown - filterLabel.resolvedStyle.marginLeft - filterLabel.resolvedStyle.marginRight;
            if (arrow != null) room -= arrow.resolvedStyle.width + arrow.resolvedStyle.marginLeft + arrow.resolvedStyle.marginRight;
            if (float.IsNaN(room) || room < 20f) return;
            bool withPortrait = !filterPortrait.ClassListContains("is-hidden");
            // The "hero:" prefix gives the portrait and no-portrait states different keys for the
            // same text.
            string key = (withPortrait ? "hero:" : "") + filterLabel.text;
            if (PhoneFitKept(filterLabel, room, key, 19f, 15f)) return;
            // With the portrait shown, 44 px are reserved for it and the two-line bounds 0 and 1
            // disable wrapping, because twoMost is below twoLeast. Without it, the label may fall
            // back to two lines at 17 down to 14.
            PhoneTextFit fit = withPortrait ? PhoneTextPlan(filterLabel, filterLabel.text, room - 44f, 19f, 15f, 0f, 1f) : PhoneTextPlan(filterLabel, filterLabel.text, room, 19f, 15f, 17f, 14f);
            float grow = 0f;
            // When the label can't fit beside the portrait even at 15, the code tries widening the
            // button just enough for size 15 on one line.
            if (withPortrait && !fit.fits && !float.IsNaN(phoneHeroFilterBase))
            {
                float keptSize = filterLabel.resolvedStyle.fontSize;
                float keftWidth = filterLabel.MeasureTextSize(filterLabel.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                if (!float.IsNaN(keptSize) && keptSize >= 1f && !float.IsNaN(keftWidth) && keftWidth >= 1f)
                {
                    // Example: text measuring 180 at size 15 gives 12 per unit; at 15 it needs 181
                    // including 1 px slack, and with room 194 (150 after the portrait) the need is
                    // ceil(181 - 150) = 31 px of growth.
                    float keftNeed = Mathf.Ceil(keftWidth / keptSize * 15f + 1f - (room - 44f));
                    // Growth is taken only when it stays within PhoneHeroFilterGrowMost; otherwise
                    // the portrait is dropped.
                    if (keftNeed > 0f && keftNeed <= PhoneHeroFilterGrowMost)
                    {
                        grow = keftNeed;
                        fit = new PhoneTextFit { fits = true, size = 15f };
                    }
                }
            }
            bool noPortrait = withPortrait && !fit.fits;
            // Without the portrait the full room is used, and the label stays on one line.
            if (noPortrait) fit = PhoneTextPlan(filterLabel, filterLabel.text, room, 19f, 15f, 0f, 1f);
            PhoneFitKeep(filterLabel, room, key, 19f, 15f);
            // Clears the inline width when no growth is needed, so the button returns to its
            // stylesheet width.
            if (grow > 0f) filter.style.width = phoneHeroFilterBase + grow;
            else if (filter.style.width.keyword != StyleKeyword.Null) filter.style.width = StyleKeyword.Null;
            filter.EnableInClassList("phone-filter-no-portrait", noPortrait);
            filterLabel.EnableInClassList("phone-fit-two", fit.two);
            // Font size is written only when it differs by more than 0.25, so tiny float
            // differences don't rewrite the inline style.
            if (Mathf.Abs(fit.size - filterLabel.resolvedStyle.fontSize) > 0.25f) filterLabel.style.fontSize = fit.size;
        }
        /// <summary>
        /// Plans a size for text in room px: one line between least and most if possible, else two
        /// lines between twoLeast and twoMost. It returns fits false at size least when neither
        /// works or inputs are unusable.
        /// </summary>
        private static PhoneTextFit PhoneTextPlan(TextElement label, string text, float room, float most, float least, float twoMost, float twoLeast)
        {
            PhoneTextFit solo = new PhoneTextFit { size = least };
            float size = label.resolvedStyle.fontSize;
            // Width per font-size unit at the current resolved size; NaN measurements count as 0,
            // which the caller treats as failure.
            float PerUnit(string s)
            {
                float w = label.MeasureTextSize(s, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                return float.IsNaN(w) ? 0f : w / size;
            }
            if (string.IsNullOrEmpty(text) || float.IsNaN(room) || room < 4f || float.IsNaN(size) || size < 1f) return solo;
            float unit = PerUnit(text);
            if (unit <= 0f) return solo;
            // One px of slack, then rounding down to half points. Example: room 201 and unit 12
            // give floor(200 / 12 × 2) / 2 = 16.5, which with least 15 and most 19 fits at 16.5.
            float fit = Mathf.Floor(((room - 1f) / unit) * 2f) / 2f;
            if (fit >= least) { solo.fits = true; solo.size = Mathf.Min(most, fit); return solo; }
            if (twoMost < twoLeast) return solo;
            float worst = float.MaxValue;
            // Tries each break position and keeps the split whose longer half is narrowest. Breaks
            // come after a space or code 12288, or between characters RiftCjkText.MayBreak allows,
            // never before whitespace or next to codes 8288 or 160.
            for (int i = 1; i < text.Length; i++)
            {
                char before = text[i - 1];
                char after = text[i];
                bool space = before == ' ' || before == 12288;
                bool cjk = !space && !char.IsWhiteSpace(after) && before != 8288 && after != 8288 && before != 160 && after != 160
                    && RiftCjkText.MayBreak(before, after);
                if (!space && !cjk) continue;
                // Trimming drops the space at the break so it doesn't count toward either line's
                // width.
                string first = text.Substring(0, i).TrimEnd();
                string second = text.Substring(i).TrimStart();
                if (first.Length == 0 || second.Length == 0) continue;
                worst = Mathf.Min(worst, Mathf.Max(PerUnit(first), PerUnit(second)));
            }
            if (worst < float.MaxValue && worst > 0f)
            {
                // Same half-point formula, applied to the longer of the two lines.
                float fit2 = Mathf.Floor(((room - 1f) / worst) * 2f) / 2f;
                if (fit2 >= twoLeast) { solo.fits = solo.two = true; solo.size = Mathf.Min(twoMost, fit2); }
            }
            return solo;
        }
/// <summary>
/// Two-line fit for a plain label, using its own content width as the room.
/// </summary>
private static void PhoneFitTwoLines(TextElement label, float most, float least, float twoMost, float twoLeast)
        {
            if (label == null || string.IsNullOrEmpty(label.text)) return;
            float width = label.contentRect.width;
            if (float.IsNaN(width) || width < 10f) return;
            if (PhoneFitKept(label, width, label.text, most, least)) return;
            PhoneTextFit fit = PhoneTextPlan(label, label.text, width, most, least, twoMost, twoLeast);
            PhoneFitKeep(label, width, label.text, most, least);
            label.EnableInClassList("phone-fit-two", fit.two);
            if (Mathf.Abs(fit.size - label.resolvedStyle.fontSize) > 0.25f) label.style.fontSize = fit.size;
        }
/// <summary>
/// Shows the "more" cue while chip content extends over 2 px past the viewport's right edge, and
/// the "less" cue once scrolled over 2 px from the start.
/// </summary>
private void PhoneChipsCovers()
        {
            ScrollView categories = root?.Q<ScrollView>(null, "collection-category-scroll");
            if (categories == null) return;
            float remaining = categories.contentContainer.layout.width - categories.contentViewport.layout.width - categories.scrollOffset.x;
            categories.Q("phoneChipsMore")?.EnableInClassList("is-shown", !float.IsNaN(remaining) && remaining > 2f);
            categories.Q("phoneChipsLess")?.EnableInClassList("is-shown", categories.scrollOffset.x > 2f);
        }
/// <summary>
/// Sizes the category chip scroll beside the owned filter and search box. It exits without changes
/// until the toolbar is visible, at least 100 px wide, and every label measures.
/// </summary>
private void PhoneCollectionFitChips()
        {
            if (collectionTabsScroll == null) return;
            VisualElement toolbar = Find<VisualElement>("collectionToolbar");
        ScrollView chips = toolbar?.Q<ScrollView>(null, "collection-category-scroll");
            VisualElement search = toolbar?.Q<VisualElement>(null, "collection-search-wrap");
            if (chips == null || search == null || toolbar.ClassListContains("is-hidden")) return;
            float toolbarWidth = toolbar.contentRect.width;
            if (float.IsNaN(toolbarWidth) || toolbarWidth < 100f) return;
            Button owned = Find<Button>("collectionOwnedFilter");
            float ownedWidth = 0f;
if (!owned.ClassListContains("is-hidden"))
            {

                float ownedSize = owned.resolvedStyle.fontSize;
float ownedTextWidth = owned.MeasureTextSize(owned.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                if (ownedSize < 1f || float.IsNaN(ownedTextWidth) || ownedTextWidth < 1f) return;
                // Owned button width is its text plus fixed padding (12 + 32 + 2); 8 more is
                // reserved as the gap after it.
                float fit = Mathf.Ceil(ownedTextWidth) + 12f + 32f + 2f;
StyleLength current = owned.style.width;
                if (current.keyword != StyleKeyword.Undefined || Mathf.Abs(current.value.value - fit) > 0.5f) owned.style.width = fit;
                ownedWidth = fit + 8f;
            }
            const float gap = 8f;
            // scrollMax is the room for chips while search keeps 240 px; scrollMin is the room
            // while search keeps only PhoneSearchLeast.
            float scrollMax = toolbarWidth - ownedWidth - 240f - gap;
            float scrollMin = toolbarWidth - ownedWidth - PhoneSearchLeast - gap;
            // The scroll's direct children are rows; the chips are their children, flattened in
            // order.
            List<VisualElement> chipElements = chips.contentContainer.Children().SelectMany(line => line.Children()).ToList();
float contentWidth = 0f;
            List<float> chipEnds = new List<float>();
            foreach (VisualElement chip in chipElements)
                {
                    Label chipLabel = chip.Q<Label>(null, "collection-category-label");
                    if (chipLabel == null) return;
                    float labelWidth = chipLabel.MeasureTextSize(chipLabel.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    if (float.IsNaN(labelWidth) || labelWidth < 1f || chipLabel.resolvedStyle.fontSize < 1f) return;
                    RiftIcon chipIcon = chip.Q<RiftIcon>(null, "collection-category-icon");
                    float iconSpace = chipIcon == null ? 0f : chipIcon.resolvedStyle.width + chipIcon.resolvedStyle.marginLeft + chipIcon.resolvedStyle.marginRight;
                    if (float.IsNaN(iconSpace)) return;
                    // Each chip's estimated width is label plus icon plus 22 px padding, at least
                    // 60, then the gap. chipEnds holds running totals. Example: label 40 and icon
                    // 20 give 82, so ends advance by 90.
                    contentWidth += Mathf.Max(60f, Mathf.Ceil(labelWidth + iconSpace + 22f)) + gap;
                    chipEnds.Add(contentWidth);
            }
            float coverWidth = -1f;
            bool canGrow = true;
            // Chips that fit within scrollMax keep stylesheet sizing; if they fit within scrollMin
            // the scroll gets exactly their width plus 4 px.
            if (contentWidth <= scrollMax)
            canGrow = false;
            else if (contentWidth <= scrollMin)
            coverWidth = contentWidth + 4f;
            else
            {
                // Otherwise cutNow is the end of the last chip that still leaves
                // PhoneChipsCoverWidth before scrollMin. The scroll is at least one chip plus that
                // cover, capped at scrollMin when even that doesn't fit.
                float cutNow = 0f;
                foreach (float chipEnd in chipEnds)
                {
                    if (!(chipEnd + PhoneChipsCoverWidth <= scrollMin)) break;
                    cutNow = chipEnd;
                }
                coverWidth = Mathf.Max(cutNow + PhoneChipsCoverWidth, Mathf.Min(scrollMin, chipEnds.Count > 0 ? chipEnds[0] + PhoneChipsCoverWidth : scrollMin));
            }
            StyleLength scroll = chips.style.width;
            if (coverWidth < 0f)
            {
                // Inline sizing is cleared only when a length had been set, giving control back to
                // the stylesheet.
                if (scroll.keyword == StyleKeyword.Undefined) { chips.style.width = StyleKeyword.Null; chips.style.flexBasis = StyleKeyword.Null; chips.style.flexGrow = StyleKeyword.Null; chips.style.flexShrink = StyleKeyword.Null; search.style.flexGrow = StyleKeyword.Null; }
            }
            else if (scroll.keyword != StyleKeyword.Undefined || Mathf.Abs(scroll.value.value - coverWidth) > 0.5f)
            {
                chips.style.width = coverWidth;
                chips.style.flexBasis = coverWidth;
                chips.style.flexGrow = 0f;
                chips.style.flexShrink = 0f;
                search.style.flexGrow = canGrow ? 1f : 0f;
            }
        }
/// <summary>
/// Fits a card name on one line between 16 and 19, or switches it and its card into wrap mode at 17
/// when even 16 overflows. Example: width 150 and natural 120 at 16 give 7.5 per unit; 120 ≤ 149 so
/// no wrap, and floor(149 / 7.5 × 2) / 2 = 19.5 clamps to 19.
/// </summary>
private static void PhoneCollectionItemName(Label name, VisualElement card)
        {
            if (name == null || card == null || string.IsNullOrEmpty(name.text)) return;
            float width = name.contentRect.width;
            float size = name.resolvedStyle.fontSize;
            if (float.IsNaN(width) || width < 10f || size < 1f) return;
            if (PhoneFitKept(name, width, name.text, 19f, 16f)) return;
            float natural = name.MeasureTextSize(name.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(natural) || natural < 1f) return;
            float unit = natural / size;
            bool wrap = unit * 16f > width - 1f;
            float fit = wrap ? 17f : Mathf.Clamp(Mathf.Floor((width - 1f) / unit * 2f) / 2f, 16f, 19f);
            PhoneFitKeep(name, width, name.text, 19f, 16f);
            name.EnableInClassList("phone-card-name-wrap", wrap);
            card.EnableInClassList("phone-card-name-2", wrap);
            if (Mathf.Abs(fit - size) > 0.25f) name.style.fontSize = fit;
        }
/// <summary>
/// Shrinks the rarity label from 15 toward 11 to fit beside the quantity. Available width removes
/// the visible quantity and the rarity's own margins, padding, borders and 4 px.
/// </summary>
private static void PhoneCollectionFooterFit(VisualElement footer)
        {
            Label rarity = footer?.Q<Label>(null, "collection-rarity");
            if (rarity == null || string.IsNullOrEmpty(rarity.text) || rarity.resolvedStyle.display == DisplayStyle.None) return;
            float width = footer.contentRect.width;
            Label quantity = footer.Q<Label>(null, "collection-quantity");
            if (quantity != null && !string.IsNullOrEmpty(quantity.text) && quantity.resolvedStyle.display != DisplayStyle.None)
                width -= quantity.layout.width + quantity.resolvedStyle.marginLeft + quantity.resolvedStyle.marginRight;
            IResolvedStyle edge = rarity.resolvedStyle;
            width -= edge.marginLeft + edge.marginRight + edge.paddingLeft + edge.paddingRight + edge.borderLeftWidth + edge.borderRightWidth + 4f;
            if (float.IsNaN(width) || width < 4f) return;
            if (PhoneFitKept(rarity, width, rarity.text, 15f, 11f)) return;
            float size = edge.fontSize;
            float natural = rarity.MeasureTextSize(rarity.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(natural) || natural < 1f || size < 1f) return;
            float needed = natural * 15f / size;
            // Example: natural 60 at size 12 needs 75 at 15; with width 50, floor(15 × 49.5 / 75 ×
            // 2) / 2 = 9.5, raised to the floor of 11.
            float fit = needed <= width ? 15f : Mathf.Max(11f, Mathf.Floor(15f * (width - 0.5f) / needed * 2f) / 2f);
            PhoneFitKeep(rarity, width, rarity.text, 15f, 11f);
            if (Mathf.Abs(fit - size) > 0.25f) rarity.style.fontSize = fit;
        }
private static void PhoneFitLine(TextElement label, float most, float least)
        {
            if (label == null || string.IsNullOrEmpty(label.text)) return;
            float width = label.contentRect.width;
            float size = label.resolvedStyle.fontSize;
            if (float.IsNaN(width) || width < 10f || size < 1f) return;
            if (PhoneFitKept(label, width, label.text, most, least)) return;
            float natural = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(natural) || natural < 1f) return;
            // Half-point size that fits, minus another half point of margin, clamped to the
            // bounds. Example: width 100 and natural 80 at 16 give 5 per unit, floor(40) / 2 - 0.5
            // = 19.5, then clamped.
            float fit = Mathf.Clamp(Mathf.Floor((width / (natural / size)) * 2f) / 2f - 0.5f, least, most);
            PhoneFitKeep(label, width, label.text, most, least);
            if (Mathf.Abs(fit - size) > 0.25f) label.style.fontSize = fit;
        }
/// <summary>
/// Rebuilds the wallet's three fragment tiles from the account. Each tile shows the held fragment
/// count and a bar and label for shards toward 10. Clear first, so repeated calls don't stack
/// tiles.
/// </summary>
private void PhoneFragmentWallet(VisualElement wallet)
        {
            if (collectionTabsScroll == null || wallet == null) return;
            wallet.Clear();
            string[] resources = { "rare", "epic", "legendary" };
            string[] stars = { RiftText.Get("content.ui.rare_plural"), RiftText.Get("content.ui.epic_plural"), RiftText.Get("content.ui.legendary_plural") };
            for (int i = 0; i < resources.Length; i++)
            {
                string key = resources[i];
                long held = CollectionCatalog.Count(account.Progress, "fragment_" + key);
                long matched = Shards.Count(account.Progress, "shard_" + key);

                // First throws when CollectionCatalog.Resources has no entry with that id; its
                // name is only the fallback for RiftText.Content.
                VisualElement tile = new VisualElement { name = "phoneFragment_" + key, tooltip = RiftText.Content("resource.fragment_" + key, "name", CollectionCatalog.Resources.First(d => d.id == "fragment_" + key).name) };
                tile.AddToClassList("phone-fragment");
                tile.AddToClassList("fragment-" + key);

                Image crystal = new Image { image = Resources.Load<Texture2D>("UI/Profile/Fragments/" + key), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                crystal.AddToClassList("phone-fragment-crystal");
                tile.Add(crystal);

                VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-fragment-copy");

                VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
                head.AddToClassList("phone-fragment-head");
                Label name = new Label(stars[i]) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("phone-fragment-name");
                head.Add(name);
                Label count = new Label(held.ToString("N0", RiftText.Culture)) { name = "phoneFragmentCount_" + key, pickingMode = PickingMode.Ignore };
                count.AddToClassList("phone-fragment-count");
                head.Add(count);
                copy.Add(head);

                VisualElement bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("phone-fragment-bar");
                VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("phone-fragment-fill");
                // Example: 4 shards give a 40% fill; 10 or more fill the bar.
                fill.style.width = Length.Percent(100f * Mathf.Clamp01(matched / 10f));
                bar.Add(fill);
                copy.Add(bar);

                Label progress = new Label(matched.ToString(RiftText.Culture) + "/" + 10.ToString(RiftText.Culture)) { name = "fragmentShards_" + key, pickingMode = PickingMode.Ignore };
                progress.AddToClassList("phone-fragment-progress");
                copy.Add(progress);

                tile.Add(copy);
                wallet.Add(tile);
            }
            // A fresh build resets the retry budget before scheduling the fit.
            phoneFragmentsRetries = 0;
            PhoneFragmentsFitLater();
        }
/// <summary>
/// Schedules one fit pass after delay ms. The pending flag lets only one pass be queued, and it is
/// cleared just before the pass runs.
/// </summary>
private void PhoneFragmentsFitLater(int delay = 0)
        {
            VisualElement wallet = collectionTabsScroll == null ? null : Find<VisualElement>("collectionFragmentWallet");
            if (wallet == null || phoneFragmentsPending) return;
            phoneFragmentsPending = true;
            wallet.schedule.Execute(() => { phoneFragmentsPending = false; PhoneFragmentsFit(); }).StartingIn(delay);
        }
/// <summary>
/// Sizes fragment names so name plus count fit each tile, or marks the wallet short when names
/// would drop below 13. Missing layout or measurements schedule a retry.
/// </summary>
private void PhoneFragmentsFit()
        {
            bool Retry()
            {
                // Up to 20 retries at 50 ms; the false return value goes unused.
                if (phoneFragmentsRetries++ < 20) PhoneFragmentsFitLater(50);
                return false;
            }
            if (collectionTabsScroll == null) return;
            VisualElement wallet = Find<VisualElement>("collectionFragmentWallet");
            if (wallet == null || wallet.childCount == 0 || wallet.panel == null) return;
            float walletWidth = wallet.contentRect.width;
            if (float.IsNaN(walletWidth) || walletWidth < 10f)
            {
                if (wallet.resolvedStyle.display != DisplayStyle.None) Retry();
                return;
            }
            // Tiles share the wallet width equally, less PhoneFragmentsChrome each.
            float tileWidth = walletWidth / wallet.childCount - PhoneFragmentsChrome;
            float need = 0f;
            float fontSize = 15f;
            List<Label> names = new List<Label>();
            foreach (VisualElement tile in wallet.Children())
            {
                Label name = tile.Q<Label>(null, "phone-fragment-name");
                Label count = tile.Q<Label>(null, "phone-fragment-count");
                if (name == null || count == null) return;
                if (float.IsNaN(tile.layout.width) || tile.layout.width < 1f) { Retry(); return; }
                float nameSize = name.resolvedStyle.fontSize;
                if (float.IsNaN(nameSize) || nameSize < 1f) { Retry(); return; }
                float nameWidth = name.MeasureTextSize(name.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                float countWidth = count.MeasureTextSize(count.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                if (float.IsNaN(nameWidth) || float.IsNaN(countWidth) || nameWidth < 1f || countWidth < 1f) { Retry(); return; }
                float unit = nameWidth / nameSize;
                // need is the widest tile at size 15: name plus 5 px, count plus 2 px. fontSize is
                // the smallest half-point size that fits across all tiles.
                need = Mathf.Max(need, unit * 15f + 5f + countWidth + 2f);
                fontSize = Mathf.Min(fontSize, Mathf.Floor((tileWidth - 5f - countWidth - 2f) / unit * 2f) / 2f);
                names.Add(name);
            }
            phoneFragmentsRetries = 0;
            // Short tiles keep names at 15 and rely on the short class instead of shrinking them.
            bool shortTiles = need > tileWidth && fontSize < 13f;
            float fit = need > tileWidth && !shortTiles ? fontSize : 15f;
            foreach (Label name in names)
            {
                if (fit < 15f)
                {
                    // Skips a label whose inline size is set and already matches.
                    if (!(Mathf.Abs(name.resolvedStyle.fontSize - fit) > 0.01f) && name.style.fontSize.keyword != StyleKeyword.Null) continue;
                    name.style.fontSize = fit;
                }
                else if (name.style.fontSize.keyword != StyleKeyword.Null) name.style.fontSize = StyleKeyword.Null;
            }
            wallet.EnableInClassList("phone-fragments--short", shortTiles);
            // The decision string records the half-pixel-rounded width and need plus the chosen
            // size. A changed decision triggers a re-check after 500 ms, which stops rescheduling
            // once two passes agree.
            string decision = Mathf.Round(walletWidth * 2f) + "|" + Mathf.Round(need * 2f) + "|" + fit;
            if (decision != phoneFragmentsDecided) { phoneFragmentsDecided = decision; PhoneFragmentsFitLater(500); }
        }
    }
}
