/*
 * Restyles the home screen's collection view for the phone layout and keeps its sizing in step
 * with layout changes. BindPhoneCollection clears the phone-only fields and, only when
 * PhoneLayout.Active, rebuilds the existing tree. It wraps the content in a main column beside the
 * detail panel, moves the tabs into a sideways scroll, and adds covers, overlays and titles. It
 * also registers GeometryChangedEvent callbacks that refit tabs, chips, fragments and the detail
 * stage whenever sizes change. After each collection refresh, PhoneCollectionRefreshed syncs the
 * detail panel's visibility and scroll, then defers text fitting to a later scheduler tick. The
 * collectionTabsScroll field doubles as the "bound for phone" flag: while it is null, every method
 * here except PhoneHeroPortrait returns early.
 */
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController
    {
        /// <summary>
        /// True only when the phone tab row was built and the root currently carries the
        /// collection-active class.
        /// </summary>
        private bool PhoneCollectionCastle => collectionTabsScroll != null && root.ClassListContains("collection-active");

        /// <summary>
        /// Every phone field is reset before the layout check, so a bind outside the phone layout
        /// leaves collectionTabsScroll null and turns the other phone methods into no-ops.
        /// </summary>
        private void BindPhoneCollection()
        {
            collectionTabsScroll = null;
            collectionTabShown = collectionItemShown = null;
            phoneFragmentsDecided = null;
            phoneFragmentsPending = false;
            phoneFragmentsRetries = 0;
            phoneCollectionState = null;
            phoneCollectionStateText = phoneCollectionSub = null;
            phoneCollectionStateDone = null;
            phoneCollectionStateLock = null;
            if (!PhoneLayout.Active)
            {
                return;
            }
            var body = root.Q<VisualElement>(null, "collection-content");
            // A phoneCollectionMain element means the tree was already reshaped, so the wrapping
            // is not applied twice; because the fields were cleared above, such a bind leaves the
            // phone state empty.
            if (body == null || body.Q("phoneCollectionMain") != null)
            {
                return;
            }
            PhoneKeepOneLine(root.Q<Button>("collectionHeroAll"), 21f, 15f);
            body.AddToClassList("phone-collection");
            var main = new VisualElement { name = "phoneCollectionMain" };
            main.AddToClassList("phone-collection-main");
            // ToList takes a snapshot because moving each child into main removes it from body
            // while the loop runs.
            foreach (var child in body.Children().ToList())
            {
                main.Add(child);
            }
            body.Add(main);
            var detail = Find<VisualElement>("collectionDetail");
            // Body ends up holding the main column first and the detail panel second.
            body.Add(detail);
            var tabs = root.Q<VisualElement>(null, "collection-tabs");
            tabs.AddToClassList("phone-tab-row");
            tabs.AddToClassList("phone-collection-tabs");
            collectionTabsScroll = PhoneSideScroll("collectionTabsScroll");
            var tabButtons = tabs.Children().OfType<Button>().ToList();
            foreach (var tabButton in tabButtons)
            {
                tabButton.AddToClassList("phone-tab");
                // Only the final button in the row gets the last-tab class.
                tabButton.EnableInClassList("phone-tab--last", tabButton == tabButtons[tabButtons.Count - 1]);
                var tabIcon = tabButton.Q<RiftIcon>(null, "collection-tab-icon");
                if (tabIcon != null)
                {
                    // Icons are chosen by button name, and any name not listed, including the
                    // music tab, falls through to the music icon.
                    tabIcon.icon = tabButton.name == "collectionRecolors" ? "helmet"
                        : tabButton.name == "collectionCosmetics" ? "mask"
                        : tabButton.name == "collectionResources" ? "chest-painted" : "music";
                }
                var tabSheen = new RiftGradient { startColor = new Color(1f, 0.9f, 0.62f, 0.16f), endColor = new Color(1f, 0.9f, 0.62f, 0f) };
                tabSheen.AddToClassList("phone-collection-tab-sheen");
                // Inserting at index 0 puts the sheen first among the button's children, so the
                // label and icon are drawn over it.
                tabButton.Insert(0, tabSheen);
                // Refitting when a label's geometry changes covers text that changes after
                // binding, such as a new localized string.
                tabButton.Q<Label>()?.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitTabs());
                collectionTabsScroll.Add(tabButton);
            }
            tabs.Add(collectionTabsScroll);
            ScrollHint.AttachSideways(collectionTabsScroll);
            collectionTabsScroll.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitTabs());
            var filters = Find<VisualElement>("collectionLookFilters");
            filters.AddToClassList("phone-collection-filters");
            var resetFilters = Find<Button>("collectionResetFilters");
            resetFilters.AddToClassList("phone-collection-reset");
            resetFilters.tooltip = RiftText.Get("collection.filters.reset");
            var resetIcon = new RiftIcon { icon = "close" };
            resetIcon.AddToClassList("phone-collection-reset-icon");
            resetFilters.Add(resetIcon);
            var wallet = Find<VisualElement>("collectionFragmentWallet");
            wallet.AddToClassList("phone-fragments");
            filters.Add(wallet);
            wallet.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Each geometry change starts a fresh fit with the retry counter back at zero.
                phoneFragmentsRetries = 0;
                PhoneFragmentsFitLater(0);
            });
            var toolbar = Find<VisualElement>("collectionToolbar");
            toolbar.AddToClassList("phone-collection-toolbar");
            var categories = root.Q<ScrollView>(null, "collection-category-scroll");
            if (categories != null)
            {
                categories.AddToClassList("phone-hscroll");
                // Two edge covers are built: true gives the right-hand "more" cover and false the
                // left-hand "less" cover.
                foreach (var moreCover in new[] { true, false })
                {
                    var cover = new VisualElement { name = moreCover ? "phoneChipsMore" : "phoneChipsLess", pickingMode = PickingMode.Ignore };
                    cover.AddToClassList("phone-chips-cover");
                    cover.AddToClassList(moreCover ? "phone-chips-cover--right" : "phone-chips-cover--left");
                    var arrow = new RiftIcon { icon = "arrow" };
                    arrow.AddToClassList("phone-chips-cover-arrow");
                    cover.Add(arrow);
                    // Adding through hierarchy puts the cover on the ScrollView itself rather than
                    // its content container, so the covers stay fixed while the chips scroll
                    // beneath them.
                    categories.hierarchy.Add(cover);
                }
                // The covers are re-evaluated on every horizontal scroll and whenever the viewport
                // or its content is resized.
                categories.horizontalScroller.valueChanged += _ => PhoneChipsCovers();
                categories.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => PhoneChipsCovers());
                categories.contentContainer.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    PhoneCollectionFitChips();
                    PhoneChipsCovers();
                });
            }
            toolbar.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitChips());
            var ownedButton = Find<Button>("collectionOwnedFilter");
            var ownedArrow = new RiftIcon { icon = "arrow" };
            ownedArrow.AddToClassList("collection-filter-arrow");
            ownedArrow.AddToClassList("phone-collection-owned-arrow");
            ownedButton.Add(ownedArrow);
            ownedButton.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitChips());
            categories?.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitChips());
            // Targets the dropdown's inner text element through Unity's built-in popup-field
            // class; if that element is absent, no fit is registered.
            var lookText = Find<DropdownField>("collectionLookOwnership").Q<TextElement>(null, "unity-base-popup-field__text");
            lookText?.RegisterCallback<GeometryChangedEvent>(_ => PhoneFitTwoLines(lookText, 19f, 15f, 17f, 14f));
            Find<Label>("collectionHeroFilterName").RegisterCallback<GeometryChangedEvent>(_ => PhoneHeroFilterFit());
            Find<Button>("collectionHeroFilter").RegisterCallback<GeometryChangedEvent>(_ => PhoneHeroFilterFit());
            var scroll = Find<ScrollView>("collectionScroll");
            scroll.AddToClassList("phone-scroll");
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            // The index advances per band, so the loadout bar lands at position 0 and the
            // empty-state band at 1, ahead of the scroll's existing children.
            var collectionFloor = 0;
            foreach (var floatingBand in new[] { "collectionLoadoutBar", "collectionEmpty" })
            {
                scroll.Insert(collectionFloor++, Find<VisualElement>(floatingBand));
            }
            ScrollHint.Attach(scroll);
            PhoneFitContent(scroll);
            PhoneGridColumns(Find<VisualElement>("collectionGrid"), 170f);
            // Inserted at index 1, after the detail panel's first child.
            detail.Insert(1, new ProfileTrim { gold = true });
            var detailScroll = detail.Q<ScrollView>(null, "collection-detail-scroll");
            if (detailScroll != null)
            {
                detailScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                var detailName = Find<Label>("collectionDetailName");
                phoneCollectionSub = new Label { name = "phoneCollectionSub", pickingMode = PickingMode.Ignore };
                phoneCollectionSub.AddToClassList("phone-collection-sub");
                var detailTags = new VisualElement { name = "phoneCollectionTags", pickingMode = PickingMode.Ignore };
                detailTags.AddToClassList("phone-collection-tags");
                // The tags row goes directly after the detail name in the same parent, and the
                // rarity label and the new subtitle are moved into it.
                detailName.parent.Insert(detailName.parent.IndexOf(detailName) + 1, detailTags);
                detailTags.Add(Find<Label>("collectionDetailRarity"));
                detailTags.Add(phoneCollectionSub);
                // The footnote is moved to the end of the detail scroll so it scrolls with the
                // detail content.
                detailScroll.Add(Find<Label>("collectionDetailFootnote"));
                ScrollHint.Attach(detailScroll);
                PhoneFitContent(detailScroll);
                detailScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitStage());
            }
            var actions = detail.Q<VisualElement>(null, "collection-actions");
            if (actions != null)
            {
                // The state overlay starts hidden and ignores picking, so it never blocks taps on
                // the action buttons it sits in front of.
                phoneCollectionState = new VisualElement { name = "phoneCollectionState", pickingMode = PickingMode.Ignore };
                phoneCollectionState.AddToClassList("phone-collection-state");
                phoneCollectionState.AddToClassList("is-hidden");
                phoneCollectionStateDone = new PassDoneMark();
                phoneCollectionStateDone.AddToClassList("phone-collection-state-done");
                phoneCollectionState.Add(phoneCollectionStateDone);
                phoneCollectionStateLock = new RiftIcon { icon = "lock-painted" };
                phoneCollectionStateLock.AddToClassList("phone-collection-state-lock");
                phoneCollectionState.Add(phoneCollectionStateLock);
                phoneCollectionStateText = new Label { name = "phoneCollectionStateText", pickingMode = PickingMode.Ignore };
                phoneCollectionStateText.AddToClassList("phone-collection-state-text");
                phoneCollectionState.Add(phoneCollectionStateText);
                // Index 0 places the overlay ahead of the existing action elements.
                actions.Insert(0, phoneCollectionState);
                actions.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitStage());
            }
            // The detail stage is refit when the detail panel, its scroll content, or the actions
            // area change size.
            detail.RegisterCallback<GeometryChangedEvent>(_ => PhoneCollectionFitStage());
            var musicScroll = Find<ScrollView>("musicScroll");
            musicScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            var musicSlots = root.Q<VisualElement>(null, "music-slots");
            if (musicSlots != null)
            {
                // The music slots are moved to the top of the music scroll.
                musicScroll.Insert(0, musicSlots);
                foreach (var (slotName, titleName, titleKey) in new[]
                {
                    ("music-slot-menu", "phoneMusicMenuTitle", "collection.music.menu_title"),
                    ("music-slot-battle", "phoneMusicBattleTitle", "collection.music.battle_title")
                })
                {
                    // A missing slot or copy element makes the null-conditional chain yield null,
                    // and that slot simply gets no title.
                    var slotCopy = musicSlots.Q<VisualElement>(null, slotName)?.Q<VisualElement>(null, "music-slot-copy");
                    if (slotCopy != null)
                    {
                        var slotTitle = new Label { name = titleName, pickingMode = PickingMode.Ignore };
                        slotTitle.AddToClassList("phone-music-slot-title");
                        slotCopy.Insert(0, slotTitle);
                        LocalizeValue(titleName, titleKey);
                    }
                }
            }
            var phoneMusicHint = new VisualElement { name = "phoneMusicHint", pickingMode = PickingMode.Ignore };
            phoneMusicHint.AddToClassList("phone-music-hint");
            var phoneMusicHintIcon = new RiftIcon { icon = "info" };
            phoneMusicHintIcon.AddToClassList("phone-music-hint-icon");
            phoneMusicHint.Add(phoneMusicHintIcon);
            phoneMusicHint.Add(Find<Label>("musicHint"));
            // The hint goes to index 1 when the slots occupy index 0, and to index 0 otherwise, so
            // it always directly follows the slots.
            musicScroll.Insert(musicSlots != null ? 1 : 0, phoneMusicHint);
            ScrollHint.Attach(musicScroll);
            PhoneFitContent(musicScroll);
            var heroScroll = Find<ScrollView>("collectionHeroScroll");
            heroScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            ScrollHint.Attach(heroScroll);
            PhoneFitContent(heroScroll);
        }

        /// <summary>
        /// Runs after the collection contents are refreshed; the guard makes it a no-op unless
        /// BindPhoneCollection built the phone layout.
        /// </summary>
        private void PhoneCollectionRefreshed()
        {
            if (collectionTabsScroll == null || root == null)
            {
                return;
            }
            var music = collectionTab == "music";
            // Computed only from the tab and collectionItem: true whenever the music tab is not
            // active and collectionItem is non-null.
            var itemOwned = !music && collectionItem != null;
            if (!music)
            {
                // The body is un-hidden for non-music tabs only, and nothing here hides it again
                // for the music tab.
                Find<VisualElement>("collectionBody").RemoveFromClassList("is-hidden");
            }
            var detail = Find<VisualElement>("collectionDetail");
            detail.EnableInClassList("is-hidden", !itemOwned);
            // The detail scroll returns to the top only when the selection differs from the last
            // one shown, so refreshing the same item keeps the reader's position.
            if (itemOwned && collectionItemShown != collectionSelection)
            {
                collectionItemShown = collectionSelection;
                var detailScroll = detail.Q<ScrollView>(null, "collection-detail-scroll");
                if (detailScroll != null)
                {
                    detailScroll.scrollOffset = Vector2.zero;
                }
            }
            SyncArenaBackground();
            // The scheduled callback runs on a later scheduler tick, after layout has resolved; it
            // rechecks collectionTabsScroll because a rebind in between can clear it.
            root.schedule.Execute(() =>
            {
                if (collectionTabsScroll == null)
                {
                    return;
                }
                PhoneCollectionFitChips();
                PhoneFitLine(Find<Label>("collectionHeroFilterName"), 19f, 15f);
                PhoneFitLine(Find<DropdownField>("collectionLookOwnership").Q<TextElement>(null, "unity-base-popup-field__text"), 19f, 15f);
            });
            // Revealing the active tab happens only when the tab actually changed, so a refresh
            // does not jump the tab row back while the user is scrolling it.
            if (collectionTabShown == collectionTab)
            {
                return;
            }
            collectionTabShown = collectionTab;
            // Tab names not matched here fall through to the recolors button.
            PhoneRevealSideways(collectionTabsScroll, Find<Button>(music ? "collectionMusic"
                : collectionTab == "cosmetics" ? "collectionCosmetics"
                : collectionTab == "resources" ? "collectionResources" : "collectionRecolors"));
        }

        /// <summary>
        /// Measures each label's natural text width and divides it by its current font size to get
        /// a width per font point. It then solves for the largest font, in half-point steps, that
        /// fits each tab's share of the viewport, either with a 20px icon or as text only. For
        /// example, a 400px viewport with 4 tabs gives available (400 - 24) / 4 - 2 = 92. With
        /// widest 2.0, perIcon is floor(72 / 3.72 * 2) / 2 = 19, so icon mode is used. With widest
        /// 3.0, perIcon drops to 15, while perText is floor(76 / 3 * 2) / 2 = 25, so text mode is
        /// used.
        /// </summary>
        private void PhoneCollectionFitTabs()
        {
            if (collectionTabsScroll == null)
            {
                return;
            }
            var buttons = collectionTabsScroll.Query<Button>(null, "collection-tab").ToList();
            var laid = collectionTabsScroll.contentViewport.layout.width;
            // An unlaid or tiny viewport under 40px, a zero font size or a zero-width measurement
            // means layout has not resolved yet, so the whole fit is skipped until the next
            // geometry change.
            if (buttons.Count == 0 || float.IsNaN(laid) || laid < 40f)
            {
                return;
            }
            var widest = 0f;
            foreach (var tabButton in buttons)
            {
                var tabLabel = tabButton.Q<Label>();
                // Labels with no text are left out of the widest ratio, but they still count
                // toward the per-tab share.
                if (tabLabel == null || string.IsNullOrEmpty(tabLabel.text))
                {
                    continue;
                }
                var shown = tabLabel.resolvedStyle.fontSize;
                if (shown < 1f)
                {
                    return;
                }
                var width = tabLabel.MeasureTextSize(tabLabel.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                if (float.IsNaN(width) || width < 1f)
                {
                    return;
                }
                widest = Mathf.Max(widest, width / shown);
            }
            // If every label was empty, there is no ratio to size from and the fit is skipped.
            if (widest <= 0f)
            {
                return;
            }
            const float tabGlyph = 20f;
            const float tabText = 16f;
            var available = (laid - 8f * (buttons.Count - 1)) / buttons.Count - 2f;
            var perIcon = Mathf.Floor((available - tabGlyph) / (widest + 1.72f) * 2f) / 2f;
            var perText = Mathf.Floor((available - tabText) / widest * 2f) / 2f;
            string mode;
            float font;
            if (perIcon >= 18f)
            {
                mode = "icon";
                font = Mathf.Min(PhoneCollectionTabFont, perIcon);
            }
            else if (perText >= tabText)
            {
                mode = "text";
                font = Mathf.Min(PhoneCollectionTabFont, perText);
            }
            else
            {
                // When neither fits, the row switches to scrolling at a fixed 16px text size.
                mode = "scroll";
                font = tabText;
            }
            var row = collectionTabsScroll.parent;
            // The text class applies in both text and scroll modes, and the scroll class only in
            // scroll mode.
            row.EnableInClassList("phone-collection-tabs--text", mode != "icon");
            row.EnableInClassList("phone-collection-tabs--scroll", mode == "scroll");
            // The icon box scales with the font: at font 19 it is round(30.4) = 30, with shift
            // round(3.3) = 3 and a right margin of round(5.7) - 3 = 3.
            var starSize = Mathf.Round(font * 1.6f);
            foreach (var tabButton in buttons)
            {
                var icon = tabButton.Q<Label>();
                // Styles are written only when they differ by more than 0.01, so the geometry
                // callbacks that call this method do not keep re-setting identical values.
                if (icon != null && Mathf.Abs(icon.resolvedStyle.fontSize - font) > 0.01f)
                {
                    icon.style.fontSize = font;
                }
                var glyph = tabButton.Q<RiftIcon>(null, "collection-tab-icon");
                // Icon sizes are written only in icon mode; in the other modes the glyph keeps
                // whatever inline size it last had.
                if (glyph != null && mode == "icon" && Mathf.Abs(glyph.resolvedStyle.width - starSize) > 0.01f)
                {
                    var shift = Mathf.Round(starSize * 0.11f);
                    glyph.style.width = glyph.style.height = starSize;
                    glyph.style.marginLeft = glyph.style.marginTop = glyph.style.marginBottom = -shift;
                    glyph.style.marginRight = Mathf.Round(font * 0.3f) - shift;
                }
            }
        }

        /// <summary>
        /// The reset button shows while the hero filter is on or collectionLookFilter is non-zero,
        /// and hides only when both are cleared.
        /// </summary>
        private void PhoneCollectionFilters(bool hero)
        {
            if (collectionTabsScroll == null)
            {
                return;
            }
            var clear = Find<Button>("collectionResetFilters");
            clear.EnableInClassList("is-hidden", !hero && collectionLookFilter == 0);
            PhoneHeroFilterFit();
        }

        /// <summary>
        /// Returns null outside the phone layout or when the hero's portrait resolves to neither a
        /// Sprite nor a Texture2D; the texture is only consulted when there is no sprite.
        /// </summary>
        private VisualElement PhoneHeroPortrait(string heroId)
        {
            if (!PhoneLayout.Active)
            {
                return null;
            }
            var asset = BalanceAssetLibrary.Find(heroId)?.portrait;
            var art = CardArt.Resolve(asset);
            var sprite = art as Sprite;
            var texture = sprite == null ? art as Texture2D : null;
            if (sprite == null && texture == null)
            {
                return null;
            }
            var portrait = new VisualElement { pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("collection-hero-portrait");
            portrait.style.backgroundImage = sprite != null ? new StyleBackground(sprite) : new StyleBackground(texture);
            // The art covers the element and is pinned to the horizontal centre and the top edge,
            // so any cropping cuts from the sides and the bottom.
            portrait.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            portrait.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            portrait.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Top);
            SkinArtFocus.Attach(portrait, art);
            return portrait;
        }
    }
}
