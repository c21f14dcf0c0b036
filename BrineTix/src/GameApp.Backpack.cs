/*
 * Builds two pieces of the battle HUD for the viewed player: the augment bar across the top and
 * the full-screen backpack modal with its hero and item lists. OpenBackpack clears the scroll and
 * selection fields only when the backpack was not already open. It then replaces any current
 * modal, scales a 1360×780 window to the stage, and calls BuildBackpackHeroes, BuildBackpackItems
 * and, when a selection survives, BuildBackpackDetails. Both lists go through BackpackList, which
 * reports every scroll move back through a callback so a rebuild lands at the same place. Item
 * orders come from ViewedPlayer.OrderFor and OrderFrom, drawn as badges by BackpackOrderMarker and
 * put into words by ItemOrderText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        // Augment bar at the top centre: an icon, the title, a timer ring
        // and an expand panel on the right.
        void BuildAugmentBar ()
        {
            // This value is both the bar's height and the vertical reference that centres the
            // title, inner line, jewels, icon, timer and expand panel.
            var margin = Px(71f);
            var title = RiftText.Get(AugmentChoiceMighty ? "battle.augment.title_mighty" : "battle.augment.title");
            // The title is measured before the bar exists so its width can widen the bar; it is
            // reparented onto the bar further down.
            var label = MeasuredText(augmentLayer, title, 0f, margin * 0.5f,
                24, Color.white, Serif);
            var expand = MeasuredText(augmentLayer, RiftText.Get("battle.augment.expand"), 0f, Px(25f),
                20, Cream, null);
            var icon = Px(82f);
            var clock = Px(46f);
            // The bar grows past its minimum only when the icon, the measured title and 16 units
            // of padding need more room.
            var barWidth = Mathf.Max(Px(447f), icon + label.rectTransform.sizeDelta.x + 16f);
            // The expand panel keeps Px(60) for its chevron plus the text width and 30 units of
            // padding, or its minimum width if that is larger.
            var tilesWidth = Mathf.Max(Px(305f), Px(60f) + expand.rectTransform.sizeDelta.x + 30f);
            var halfSpread = ui.rect.width * 0.5f;
            var halfGap = Px(1340f) * 0.5f;
            // Beside a players panel, the half gap may not come closer than 352 units to the stage
            // edge.
            if (HasPlayersPanel) halfGap = Mathf.Min(halfGap, halfSpread - 352f);
            // The right side of this equals halfSpread − 298, so the half gap always leaves 298
            // units. On a 1920-wide stage the cap is 662, or 608 with a players panel.
            halfGap = Mathf.Min(halfGap, ui.rect.width - 298f - halfSpread);
            // The bar is as wide as its parts need, or twice the capped half gap if that is wider.
            var barSpread = Mathf.Max(barWidth + clock + 16f + tilesWidth + Px(25f), halfGap * 2f);
            // The expand panel's left edge, chosen so it ends Px(25) short of the bar's right
            // edge.
            var barOffset = barSpread - Px(25f) - tilesWidth;
            // The x of half the leftover stage width centres the bar horizontally; clicking
            // anywhere on it runs AugmentExpand.
            var bar = ModernButton("Augment bar", augmentLayer, (ui.rect.width - barSpread) * 0.5f, AugmentTop,
                barSpread, margin, AugmentExpand, AugmentGoldEdge, 10f, true);
            var surface = bar.GetComponent<HeroCardSurface>();
            surface.stroke = 1.6f;
            surface.top = new Color(0.04f, 0.08f, 0.15f, 0.96f);
            surface.bottom = new Color(0.02f, 0.04f, 0.09f, 0.96f);
            // A second, transparent surface inset 4 units on every side draws only a faint gold
            // inner border. It ignores raycasts so clicks still reach the bar.
            var inner = CardRect("Augment bar inner line", bar.transform, 4f, 4f, barSpread - 8f, margin - 8f).gameObject
                .AddComponent<HeroCardSurface>();
            inner.top = inner.bottom = Color.clear;
            inner.border = new Color(0.9f, 0.74f, 0.42f, 0.35f);
            inner.radius = 7f;
            inner.stroke = 1f;
            inner.raycastTarget = false;
            // The 12-wide jewels sit at −3 and barSpread − 9, so each straddles one end of the
            // bar.
            foreach (var x in new[] { -3f, barSpread - 9f })
                CardSymbol("Augment bar jewel", bar.transform, HeroPanelIcon.Symbol.Diamond,
                    x, margin * 0.5f - 9f, 12f, 18f, Gold);
            AugmentBarPicture(bar.transform, "Augment bar icon", Px(14f), (margin - Px(54f)) * 0.5f, Px(54f));
            // Passing false keeps the label's local layout; only its x is then moved past the
            // icon.
            label.transform.SetParent(bar.transform, false);
            label.name = "Augment bar title";
            label.rectTransform.anchoredPosition = new Vector2(icon, label.rectTransform.anchoredPosition.y);
            label.gameObject.AddComponent<ResultGoldText>();
            // The ring starts at barWidth, right after the title area, and is kept in
            // augmentTimer.
            augmentTimer = AugmentTimerRing(bar.transform, barWidth,
                (margin - clock) * 0.5f, clock, 15);

            var tiles = ModernPanel("Augment expand", bar.transform, barOffset,
                (margin - Px(50f)) * 0.5f, tilesWidth, Px(50f), AugmentLightEdge, 6f);
            var tilesSurface = tiles.GetComponent<HeroCardSurface>();
            tilesSurface.stroke = 1.6f;
            // The panel ignores raycasts so a press on it still lands on the bar button.
            tilesSurface.raycastTarget = false;
            AugmentChevron(tiles.transform, Px(28f), Px(25f), 18f, -90f, Cream);
            expand.transform.SetParent(tiles.transform, false);
            // The text is centred in the space between the chevron column (Px(60)) and a 20-unit
            // right margin.
            expand.rectTransform.anchoredPosition = new Vector2(Px(60f) +
                (tilesWidth - Px(60f) - 20f - expand.rectTransform.sizeDelta.x) * 0.5f,
                expand.rectTransform.anchoredPosition.y);
        }

        // The bar's artwork where it ships; the drawn icon below otherwise.
        void AugmentBarPicture (Transform parent, string name, float x, float y, float size)
        {
            // The (bool) cast uses Unity's object truthiness, which is false when Resources.Load
            // finds no texture at that path.
            if ((bool)Resources.Load<Texture2D>("UI/Battle/MatchDepth/topbar-augments")) SkinPicture(name, parent, AugmentBarArt, x, y, size, size);
            else AugmentBarIcon(parent, x, y, size);
        }

        // Two fanned cards, gold-framed, the second carrying a star.
        void AugmentBarIcon (Transform parent, float x, float y, float size)
        {
            // Each card is 58% of the icon size wide and 80% tall.
            var quad = size * 0.58f;
            var height = size * 0.8f;
            for (var card = 0; card < 2; card++)
            {
                var cardRect = CardRect("Augment bar card " + card, parent,
                    x + (card == 0 ? size * 0.08f : size * 0.3f),
                    y + size * 0.1f, quad, height);
                // With a centred pivot, the shift by half the width and minus half the height
                // moves the anchored point to the card's middle, so the tilt below turns each card
                // about its centre.
                cardRect.pivot = new Vector2(0.5f, 0.5f);
                cardRect.anchoredPosition += new Vector2(quad * 0.5f, -height * 0.5f);
                // The two cards sit at 8% and 30% of the size and lean +14° and −6°, which spreads
                // them into a fan.
                cardRect.localRotation = Quaternion.Euler(0f, 0f, card == 0 ? 14f : -6f);
                var surface = cardRect.gameObject.AddComponent<HeroCardSurface>();
                surface.top = new Color(0.12f, 0.18f, 0.3f, 1f);
                surface.bottom = new Color(0.05f, 0.08f, 0.16f, 1f);
                surface.border = new Color(0.95f, 0.76f, 0.4f, 1f);
                surface.radius = 4f;
                surface.stroke = 1.6f;
                surface.raycastTarget = false;
                // The star is 40% of the size, centred on the second card.
                if (card == 1) CardSymbol("Augment bar star", cardRect, HeroPanelIcon.Symbol.Star,
                    quad * 0.5f - size * 0.2f, height * 0.5f - size * 0.2f, size * 0.4f, size * 0.4f, Gold);
            }
        }

        /// <summary>
        /// Delegates to ItemArtworkVisual so hero and item cards use the same rarity palette.
        /// </summary>
        static Color ItemRarityColor(int rarity)
        {
            return ItemArtworkVisual.RarityColor(rarity);
        }

        void OpenBackpack()
        {
            // Without a viewed player the call does nothing and leaves any open modal as it is.
            if (ViewedPlayer == null) return;
            // Only opening your own backpack clears the unread-loot flag; spectating leaves it
            // set.
            if (!IsSpectating) lootUnread = false;
            // The scroll positions and selections are reset only on a fresh open. A rebuild while
            // open keeps them, so the lists and the details pane come back where they were.
            if (!backpackOpen)
            {
                CloseModal();
                backpackHeroScroll = backpackItemScroll = 0f;
                backpackSelectedHero = backpackSelectedIndex = backpackSelectedOrder = -1;
                backpackSelectedItem = null;
            }
            CloseHeroPanel();
            // Any existing modal object, including a previous backpack window, is hidden and
            // destroyed before the new overlay takes its place.
            if (modal) { modal.SetActive(false); Destroy(modal); }
            backpackOpen = true;
            backpackDetails = null;
            var overlay = HudBox("Backpack modal", ui, 0f, 0f, ui.rect.width, ui.rect.height, Color.clear);
            modal = overlay.gameObject;
            FullScreenModalShade(overlay, new Color(0.016f, 0.039f, 0.086f, 0.78f));
            // The window is laid out at 1360×780 and scaled to fit the stage,
            // anchored at the middle.
            var fit = Mathf.Min(ui.rect.width * 0.91f / 1360f, ui.rect.height * 0.87f / 780f);
            backpackWindow = SkinPanel("Backpack window", overlay,
                (ui.rect.width - 1360f * fit) * 0.5f, (ui.rect.height - 780f * fit) * 0.5f, 1360f, 780f,
                "frame-gold");
            // Everything inside the window keeps using 1360×780 coordinates; only this scale maps
            // them to the stage.
            backpackWindow.localScale = Vector3.one * fit;
            // When spectating, the title names the player whose backpack is shown.
            LocalizedUGUIFont.SetRole(HudText(backpackWindow, IsSpectating
                    ? RiftText.Get("battle.backpack.title_owner", BattlePlayerName(ViewedPlayer)) : RiftText.Get("battle.backpack.title"),
                80f, 17f, 1200f, 54f, 38, Gold, TextAnchor.MiddleCenter), RiftFontRole.Heading);
            var closeBackpack = BattleClose("Close backpack", backpackWindow, 1285f, 21f, 48f,
                () => CloseModal());
            // The close button's touch zone is widened to 88×76 around its 48-unit art.
            TouchArea(closeBackpack, 88f, 76f);
            BuildBackpackHeroes();
            BuildBackpackItems();
            // The details pane is rebuilt only if a hero, inventory index or order selection
            // survived the reset above.
            if (backpackSelectedHero >= 0 || backpackSelectedIndex >= 0 || backpackSelectedOrder >= 0)
                BuildBackpackDetails();
        }

        // The lists' header, viewport and arrows, shared by both lists so one
        // scroll rule governs every swipe and every arrow.
        (ScrollRect scroll, RectTransform content) BackpackList(string name, float y, float height,
            int count, float cellWidth, float saved, Action<float> save, string title, string hint)
        {
            // The 1316-wide section at x = 22 leaves 22 units on each side of the 1360 window.
            var section = SkinPanel(name + " section", backpackWindow, 22f, y, 1316f, height, "frame-button");
            LocalizedUGUIFont.SetRole(HudText(section, title, 24f, 9f, 440f, 38f, 27, Gold, TextAnchor.MiddleLeft),
                RiftFontRole.Heading);
            HudText(section, hint, 470f, 12f, 818f, 32f, 18, White,
                TextAnchor.MiddleRight);
            CardDivider(section, "Section divider", 18f, 52f, 1280f, 1f);
            // The 52-unit insets leave room for the arrow buttons. The 76 units cover the 64-unit
            // header plus 12 below.
            var viewport = HudBox(name + " viewport", section, 52f, 64f, 1212f, height - 76f, Color.clear);
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.horizontal = true;
            scroll.vertical = false;
            // Clamped movement stops the list at its ends with no bounce past them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = true;
            scroll.scrollSensitivity = 30f;
            // The content is never narrower than the viewport, so a short list cannot scroll; 11
            // hero slots of 184 give 2012 units.
            var content = CardRect(name + " content", viewport, 0f, 0f,
                Math.Max(1212f, count * cellWidth - 12f), height - 76f);
            scroll.content = content;
            // Pressing inside the viewport raises backpackPointerHeld, and releasing clears it
            // through the same callback.
            viewport.gameObject.AddComponent<BackpackPointerTarget>().hold = value => backpackPointerHeld = value;
            var left = CardButton(name + " previous", section, 7f, 110f, 42f, 82f, Color.clear, () =>
                scroll.horizontalNormalizedPosition = Mathf.Max(0f, scroll.horizontalNormalizedPosition - 0.2f), true);
            HudText(left.transform, "‹", 0f, 0f, 42f, 82f, 58, Gold,
                TextAnchor.MiddleCenter);
            TouchArea(left, 64f, 120f, -20f, -19f);
            var right = CardButton(name + " next", section, 1267f, 110f, 42f, 82f, Color.clear, () =>
                scroll.horizontalNormalizedPosition = Mathf.Min(1f, scroll.horizontalNormalizedPosition + 0.2f), true);
            HudText(right.transform, "›", 0f, 0f, 42f, 82f, 58, Gold,
                TextAnchor.MiddleCenter);
            TouchArea(right, 64f, 120f, -2f, -19f);
            // Every scroll change is handed to save, so the caller's field always holds the
            // current position for the next rebuild.
            scroll.onValueChanged.AddListener(position => save(position.x));
            // Forcing a canvas update first lets the ScrollRect see the new content width before
            // the saved position is applied.
            Canvas.ForceUpdateCanvases();
            scroll.horizontalNormalizedPosition = saved;
            // Wired after the saved position is set, so the arrows start out matching it.
            ArrowsOverflow(scroll, left, right);
            return (scroll, content);
        }

        // The arrows show only while the content is wider than its viewport, and each one dims at
        // its own end of the list; a swipe or an arrow updates both as the list moves.
        void ArrowsOverflow(ScrollRect scroll, Button left, Button right)
        {
            void Arrow(Button arrow, bool shown, bool open)
            {
                // A list with no overflow hides both arrows; a list that overflows shows them and,
                // at an end, greys that arrow to 30% alpha and disables it.
                arrow.gameObject.SetActive(shown);
                arrow.interactable = open;
                arrow.GetComponentInChildren<Text>().color = open ? Gold : new Color(Gold.r, Gold.g, Gold.b, 0.3f);
            }
            void Refresh(Vector2 position)
            {
                // The one-unit tolerance keeps rounding from showing arrows on content that just
                // fits.
                bool overflow = scroll.content.rect.width > scroll.viewport.rect.width + 1f;
                // Thresholds of 0.001 and 0.999 treat a position within rounding of an end as that
                // end.
                Arrow(left, overflow, position.x > 0.001f);
                Arrow(right, overflow, position.x < 0.999f);
            }
            scroll.onValueChanged.AddListener(Refresh);
            // The call here sets the arrows before the first scroll event.
            Refresh(scroll.normalizedPosition);
        }

        void BuildBackpackHeroes()
        {
            // Heroes are sorted by bench, then slot, the same order BackpackEntries uses for
            // equipped items.
            var heroes = ViewedPlayer.heroes.OrderBy(h => h.bench).ThenBy(h => h.slot).ToArray();
            // Eleven slots = the player's whole team (battle + bench), in its
            // own scroll; a larger team (the seventh seat) gets a slot for each hero.
            var slots = Math.Max(11, heroes.Length);
            var (scroll, content) = BackpackList("Backpack heroes", 83f, 333f, slots, 184f,
                backpackHeroScroll, value => backpackHeroScroll = value,
                RiftText.Get("battle.backpack.heroes", heroes.Length),
                RiftText.Get("battle.backpack.hero_hint"));
            // Slots past the last hero become empty, non-clickable frames, so the row always shows
            // at least 11 places.
            for (var slot = 0; slot < slots; slot++)
            {
                if (slot >= heroes.Length)
                {
                    SkinPanel("Empty backpack hero " + slot, content, slot * 184f, 0f, 164f, 250f, "frame-slot")
                        .GetComponent<Image>().raycastTarget = false;
                    continue;
                }
                var hero = heroes[slot];
                var def = Catalog.Hero(hero.id);
                var rarity = ItemRarityColor(def.rarity);
                // The background frame ignores raycasts so only the rarity button above it takes
                // clicks.
                SkinPanel("Hero card background", content, slot * 184f, 0f, 164f, 250f, "frame-quiet")
                    .GetComponent<Image>().raycastTarget = false;
                var card = SkinButton("Backpack hero " + hero.uid, content, slot * 184f, 0f, 164f, 250f,
                    () => SelectBackpackHero(hero.uid), "frame-rarity", true);
                card.GetComponent<Image>().color = rarity;
                var window = DockSurface("Backpack hero window", card.transform,
                    14f, 14f, 136f, 222f, BenchWindowTop, BenchWindowBottom, 12f);
                // The mask clips the oversized portrait to the 136×222 window.
                window.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                var portrait = PortraitArt(def, ViewSkin(def));
                // The aspect is width over height from the sprite rect or texture, and 1 when the
                // art is neither.
                var aspect = portrait is Sprite sprite ? sprite.rect.width / sprite.rect.height
                    : portrait is Texture texture ? (float)texture.width / texture.height : 1f;
                // The portrait is sized to cover the window. Aspect 0.5 gives 136×272; aspect 1
                // gives 222×222, shifted left by 43 units to stay centred.
                var art = Mathf.Max(136f, 222f * aspect);
                var picture = CardRect("Hero portrait bounds", window.transform,
                    (136f - art) * 0.5f, 0f, art, art / aspect);
                HeroPortrait("Hero portrait", picture, def, new Rect(0.13f, 0.26f, 0.74f, 0.74f));
                // A clear-to-dark gradient runs from 75.48 to 133.2, then a darker caption band
                // fills the window down to 222.
                float shadeTop = 75.48f, shadeBottom = 133.2f;
                DockSurface("Backpack hero shade", window.transform, 0f, shadeTop, 136f,
                    shadeBottom - shadeTop, BenchShade(0f), BenchShade(0.84f), 0f);
                DockSurface("Backpack hero caption", window.transform, 0f, shadeBottom,
                    136f, 222f - shadeBottom, BenchShade(0.84f), BenchShade(0.97f), 0f);
                var race = Balance.Data.races[def.race].id;
                // Race emblem + name as one centred unit in its own row.
                var raceRow = CardRect("Centered race", window.transform, 0f, 142f, 136f, 24f);
                var raceText = HudText(raceRow, BattleRaceName(def.race), 0f, 0f, 100f, 24f, 16, Muted,
                    TextAnchor.MiddleLeft);
                // The row is a 24-wide emblem, a 4-unit gap and text capped at 100. It is centred
                // in 136 by starting at (108 − width) / 2. For width 60, the emblem starts at 24
                // and the text at 52.
                var raceWidth = Mathf.Min(100f, raceText.preferredWidth);
                var raceStart = (108f - raceWidth) * 0.5f;
                raceText.rectTransform.anchoredPosition = new Vector2(raceStart + 28f, 0f);
                raceText.rectTransform.sizeDelta = new Vector2(raceWidth, 24f);
                raceText.resizeTextForBestFit = true;
                raceText.resizeTextMinSize = 12;
                raceText.resizeTextMaxSize = 16;
                // The humans race uses the alliance emblem name; every other race uses its own id.
                SkinPicture("Race emblem", raceRow,
                    "race-" + (race == "humans" ? "alliance" : race), raceStart, 0f, 24f, 24f);
                // Name in the caption band.
                var name = HudText(window.transform, BattleHeroName(def), 6f, 167f, 124f,
                    30f, 23,
                    Cream, TextAnchor.MiddleCenter);
                // Best fit shrinks long names down to size 15 so they stay inside the 124-wide
                // caption.
                name.resizeTextForBestFit = true;
                name.resizeTextMinSize = 15;
                name.resizeTextMaxSize = 23;
                // One gold star per star level, centred.
                for (var star = 0; star < hero.stars; star++)
                    CardSymbol("Hero star " + star, window.transform, HeroPanelIcon.Symbol.Star,
                        68f - hero.stars * 9f + star * 18f + 1f, 197f, 16f, 16f, Gold);
                // The rarity window's frame, in the card's rarity colour.
                var rim = DockSurface("Backpack hero window rim", card.transform,
                    14f, 14f, 136f, 222f, Color.clear, Color.clear, 12f);
                // Drawn after the window's contents with a clear fill, the rim's 85%-alpha rarity
                // border lies over the portrait edge.
                rim.stroke = 1.5f;
                rim.border = new Color(rarity.r, rarity.g, rarity.b, 0.85f);

                // The worn-item icon is made only when the hero holds an item. Its rect goes to
                // the order marker, which can fade it.
                var equipped = hero.item != ""
                    ? ItemArtwork("Equipped item placeholder", card.transform, hero.item,
                        99f, 20f, 45f, true) : null;
                BackpackOrderMarker(card.transform, hero, equipped, 14f, 136f);
                // Each card gets its own pointer target carrying the hero uid, as well as the
                // shared held flag.
                var pointer = card.gameObject.AddComponent<BackpackPointerTarget>();
                pointer.heroUid = hero.uid;
                pointer.hold = value => backpackPointerHeld = value;
            }
        }

        // An item-order mark on the hero card: the ordered item with an
        // incoming badge, the worn item faded with an outgoing or stop
        // badge, and a plate naming the order.
        void BackpackOrderMarker(Transform card, Hero hero, RectTransform worn, float inset, float windowWidth)
        {
            // The order naming this hero as its target, and the order that takes this hero's item
            // elsewhere.
            var order = ViewedPlayer.OrderFor(hero.uid);
            var taken = ViewedPlayer.OrderFrom(hero.uid);
            if (order == null && taken == null) return;
            var unequipping = order != null && order.unequip;
            // A recipient is looked up only when the hero's own order is not an unequip. It is the
            // hero whose uid equals the taking order's uid, or null if no such hero exists.
            var next = taken == null || unequipping ? null
                : ViewedPlayer.heroes.Find(h => h.uid == taken.uid);
            var left = inset + 6f;
            // Both icon columns lie 6 units inside the window, on the left and right of a 45-unit
            // icon.
            var right = inset + windowWidth - 6f - 45f;
            var top = inset + 6f;
            // An incoming item shows top-left with a dashed ring. Its badge overlaps the icon's
            // bottom-right corner by 5 units.
            if (order != null && !unequipping)
            {
                ItemArtwork("Ordered item", card, order.item, left, top, 45f, true);
                CardSymbol("Ordered item pending ring", card, HeroPanelIcon.Symbol.DashedRing,
                    left - 4f, top - 4f, 53f, 53f, Gold);
                OrderBadge("Order badge in", card, left + 45f - 20f + 5f,
                    top + 45f - 20f + 5f, 20f, OrderIn, HeroPanelIcon.Symbol.ArrowIn);
            }
            // The worn icon is faded only when it is leaving, whether unequipped or handed over;
            // an equip order alone leaves it untouched.
            if (worn != null && (unequipping || taken != null))
            {
                // The item it holds is still on — fade it so the order reads
                // as what the hero becomes.
                var faint = worn.gameObject.AddComponent<CanvasGroup>();
                // The CanvasGroup dims the icon and stops it catching pointer events.
                faint.alpha = 0.55f;
                faint.blocksRaycasts = false;
                faint.interactable = false;
                OrderBadge(unequipping ? "Order badge off" : "Order badge out",
                    card, right - 5f, top + 45f - 20f + 5f, 20f,
                    unequipping ? OrderOff : OrderOut, unequipping
                        ? HeroPanelIcon.Symbol.StopRing : HeroPanelIcon.Symbol.ArrowOut);
            }
            // The order plate, with the recipient beside it when the item is
            // handed to another hero.
            var tagTop = top + 45f + 8f;
            var tagLeft = inset + 2f;
            var tagWidth = 100f;
            // With a recipient, a 54-wide chip sits against the window's right edge and the plate
            // takes what remains. For inset 14 and width 136: chip at 95, plate from 15, 77 wide.
            if (next != null)
            {
                var toLeft = inset + windowWidth - 1f - 54f;
                var to = DockSurface("Item order recipient", card, toLeft, tagTop, 54f, 22f,
                    BenchShade(0.92f), BenchShade(0.92f), 11f);
                to.stroke = 1f;
                to.border = new Color(OrderOut.r, OrderOut.g, OrderOut.b, 0.85f);
                CardSymbol("Item order recipient arrow", to.transform, HeroPanelIcon.Symbol.ArrowOut,
                    5f, 6f, 10f, 10f, OrderOut);
                var toName = HudText(to.transform, BattleHeroName(Catalog.Hero(next.id)), 16f, 0f,
                    35f, 22f, 14, Cream, TextAnchor.MiddleLeft);
                toName.name = "Item order recipient name";
                toName.resizeTextForBestFit = true;
                toName.resizeTextMinSize = 8;
                toName.resizeTextMaxSize = 14;
                tagLeft = inset + 1f;
                tagWidth = toLeft - 3f - tagLeft;
            }
            else tagLeft = inset + (windowWidth - tagWidth) * 0.5f;
            var tag = DockSurface("Item order plate", card, tagLeft, tagTop, tagWidth, 22f,
                BenchShade(0.92f), BenchShade(0.92f), 11f);
            tag.stroke = 1f;
            tag.border = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
            CardSymbol("Item order hourglass", tag.transform, HeroPanelIcon.Symbol.Hourglass,
                6f, 5f, 9f, 12f, Gold);
            // The label fills the plate to the right of the hourglass, ending 3 units short of its
            // edge.
            var tagText = HudText(tag.transform, RiftText.Get("battle.backpack.after_wave_short"), 16f, 0f,
                tagWidth - 19f, 22f, 14, Gold, TextAnchor.MiddleCenter);
            tagText.name = "Item order label";
            tagText.resizeTextForBestFit = true;
            tagText.resizeTextMinSize = 8;
            tagText.resizeTextMaxSize = 14;
        }

        void OrderBadge(string name, Transform card, float x, float y, float size,
            Color fill, HeroPanelIcon.Symbol symbol)
        {
            // A corner radius of half the size turns the square into a circle.
            var badge = DockSurface(name, card, x, y, size, size, fill, fill, size * 0.5f);
            badge.stroke = 1.5f;
            badge.border = BadgeInk;
            var arrow = size * 0.56f;
            // With a 22% inset and a 56% symbol size, the margins on each side match and the
            // symbol sits centred.
            CardSymbol(name + " symbol", badge.transform, symbol, size * 0.22f,
                size * 0.22f, arrow, arrow, Cream);
        }

        // What an order on this hero means, in the words the panel shows.
        string ItemOrderText(Hero hero)
        {
            // An order aimed at this hero comes first: unequip, or equip the named item.
            var order = ViewedPlayer.OrderFor(hero.uid);
            if (order != null)
                return order.unequip ? RiftText.Get("battle.backpack.order_unequip")
                    : RiftText.Get("battle.backpack.order_equip", BattleItemName(Items.Get(order.item)));
            // With no order aimed at the hero, only the giving branch of ItemOrderTextFor can
            // still return text.
            return ItemOrderTextFor(hero);
        }

        // What the wearer's item is ordered to do: stop for good, or go to
        // another hero. Null when no such order stands.
        string ItemOrderTextFor(Hero wearer)
        {
            var order = ViewedPlayer.OrderFor(wearer.uid);
            if (order != null && order.unequip) return RiftText.Get("battle.backpack.order_unequip");
            var giving = ViewedPlayer.OrderFrom(wearer.uid);
            // If no hero has the recipient uid, no text is returned.
            var taking = giving == null ? null : ViewedPlayer.heroes.Find(h => h.uid == giving.uid);
            if (taking != null) return RiftText.Get("battle.backpack.order_gives", BattleHeroName(Catalog.Hero(taking.id)));
            return null;
        }

        // Every held item: the loose inventory, the pending equip orders
        // taken from it, then every equipped item in team order.
        System.Collections.Generic.List<BackpackEntry> BackpackEntries()
        {
            // Loose items carry their inventory index, so an entry can point back to its slot.
            var entries = ViewedPlayer.inventory.Select((id, index) => new BackpackEntry { index = index, id = id }).ToList();
            // Next come equip orders whose source is 0, each carrying its order uid and the item
            // it will equip.
            entries.AddRange(ViewedPlayer.itemOrders.Where(o => !o.unequip && o.source == 0)
                .Select(o => new BackpackEntry { order = o.uid, id = o.item }));
            // Equipped items come last, in the same bench-then-slot order as the hero list, each
            // tagged with its wearer's uid.
            entries.AddRange(ViewedPlayer.heroes.Where(h => h.item != "")
                .OrderBy(h => h.bench).ThenBy(h => h.slot)
                .Select(h => new BackpackEntry { owner = h.uid, id = h.item }));
            return entries;
        }
    }
}
