/*
 * Builds the hero detail panel for one hero of the viewed player, plus at most one floating
 * tooltip beside it. Inspect rebuilds the whole panel each time it runs: it keeps the per-hero
 * view state (item text expanded, open ability, open buff view, alliance tip) only when the same
 * uid is inspected again, then lays out the header, portrait, stats, buff row, ability tiles, item
 * slot and sell area, and finally one tooltip. The tap handlers (ability tiles, buff buttons, item
 * slot) change that shared view state and call Inspect(selected) again to redraw. All tooltips are
 * placed in the panel's unscaled units and pulled back inside the right and bottom edges of the ui
 * rect.
 */
using System;
using System.Collections.Generic;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp
    {
        /// <summary>
        /// Returns without doing anything while the tutorial blocks inspection. Otherwise it looks
        /// up the hero by uid among the viewed player's heroes, or closes the panel if there is
        /// none (including when there is no viewed player).
        /// </summary>
        void Inspect(int uid) { // open the hero's panel — everything you can see or do to them
            if (TutorialBlocksInspect)
            {
                return;
            }
            Hero h = ViewedPlayer?.heroes.Find(x => x.uid == uid);
            if (h == null) { CloseHeroPanel(); return; } // heroes change quickly: a swap can close it
            // Each saved value falls back to its default unless the same uid is being inspected
            // again. They are read before CloseModal and written back after it, so a redraw keeps
            // what was open whatever CloseModal does to these fields.
            bool sameHero = selected == uid && heroItemDescription; // a fresh tile inspection starts unexpanded
            int localView = selected == uid ? heroAbilityView : -1; // a skill inspection may survive roster updates
            string savedBuffView = selected == uid ? heroBuffView : "";
            string savedAllianceTip = selected == uid && allianceTipCard ? allianceTip : "";
            CloseModal();
            selected = uid; heroItemDescription = sameHero; heroAbilityView = localView; heroBuffView = savedBuffView;
            allianceTip = savedAllianceTip;
            allianceTipCard = savedAllianceTip != "";
            // GetComponentsInChildren without includeInactive only finds active objects. Any
            // matching guide under ui is switched off while the panel is open, not just those
            // inside the panel.
            foreach (RectTransform part in ui.GetComponentsInChildren<RectTransform>())
            {
                if (part.name == "First action" || part.name == "Range guide")
                {
                    part.gameObject.SetActive(false); // device guides are not details about the selected hero
                }
            }
            HeroDef d = Catalog.Hero(h.id);
            var shown = RiftSkillText.Bonuses(ViewedPlayer, h, Catalog.Maps[mapIndex], state.time); // what it really does in this room
            // The panel scales with the viewport, then shrinks further only as far as its height must to clear the dock.
            float focusAreaHeight = ui.rect.height - DockReservedHeight + 12f;
            // Fit scale example: a 853 by 1600 viewport gives 1. If focusAreaHeight is 700, the
            // dock terms give (700-78)/650 = 0.957 and (700-108)/620 = 0.955, so the scale becomes
            // 0.955. The 0.85 floor wins over both terms, so in very short viewports the panel can
            // be taller than the focus area.
            float detailFitScale = Mathf.Min(ui.rect.height / 853f, ui.rect.width / 1600f);
            detailFitScale = Mathf.Max(0.85f, Mathf.Min(detailFitScale,
                Mathf.Min((focusAreaHeight - 10f - 68f) / 650f,
                    (focusAreaHeight - 40f - 68f) / 620f)));
            // Leftover height becomes the top margin, clamped to between 0 and 68. Continuing the
            // example at scale 0.955: 700-10-620.6 = 69.4 and 700-40-592.1 = 67.9, so the margin
            // is 67.9.
            float detailVerticalMargin = Mathf.Max(0f, Mathf.Min(68f,
                Mathf.Min(focusAreaHeight - 10f - 650f * detailFitScale,
                    focusAreaHeight - 40f - 620f * detailFitScale)));
            // Every x, y and size inside the panel is in unscaled units of a 400 by 650 card. The
            // localScale set next shrinks or grows all of them together.
            heroPanel = SkinPanel("Hero details", ui, 50f * detailFitScale, detailVerticalMargin,
                400f, 650f, "frame-gold");
            heroPanel.localScale = Vector3.one * detailFitScale;
            Text name = HudText(heroPanel,
                RiftText.Content("hero." + d.id, "name", d.name), 50f, 14f, 150f, 40f,
                31, Gold, TextAnchor.MiddleLeft);
            name.name = "Hero name";
            LocalizedUGUIFont.SetRole(name, RiftFontRole.Heading);
            // The name box shrinks to the text plus 3, with an upper limit of 150, and the stars
            // follow right after it.
            float nameWidth = Mathf.Min(150f, name.preferredWidth + 3f);
            name.rectTransform.sizeDelta = new Vector2(nameWidth, 40f);
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 22;
            name.resizeTextMaxSize = 31;
            float starX = 50f + nameWidth + 16f;
            // Star example: a 100-wide name puts the stars at x 166, with size min(33,
            // (304-166)/4) = 33. A 150-wide name gives x 216 and size 22. Either way the row ends
            // by x 304, before the close button at 314.
            float starSize = Mathf.Min(33f, (304f - starX) / 4f);
            RectTransform stars = CardRect("Hero stars", heroPanel, starX, 20f, starSize * 4f, 28f);
            // Four star slots are always drawn, and only those below h.stars are gold.
            for (int star = 0; star < 4; star++)
            {
                CardSymbol("Star " + star, stars, HeroPanelIcon.Symbol.Star, star * starSize, 0f, starSize - 3f, 28f,
                    star < h.stars ? Gold : DimStar);
            }
            BattleClose("Close hero", heroPanel, 314f, 16f, 36f, CloseHeroPanel);
            Text lineage = HudText(heroPanel, RiftText.Content("race." + Balance.Data.races[d.race].id, "name",
                Catalog.Races[d.race]) + " / " + RiftText.Content("rarity." + d.rarity, "name", Catalog.Rarities[d.rarity])
                + " / " + RiftText.Content("hero." + d.id, "role", d.role),
                24f, 55f, 352f, 24f, 15, Cream, TextAnchor.MiddleLeft);
            lineage.resizeTextForBestFit = true;
            lineage.resizeTextMinSize = 12;
            lineage.resizeTextMaxSize = 15;
            CardDivider(heroPanel, "Header portrait divider", 22f, 83f, 128f, 1f, BarDivider);
            CardDivider(heroPanel, "Header stats divider", 160f, 83f, 218f, 1f, BarDivider);
            HeroCardSurface portraitFrame = DockSurface("Hero portrait frame", heroPanel, 22f, 90f, 128f,
                166f, BenchWindowTop, BenchWindowBottom, 12f); // keep the portrait inside the panel's display lane
            // The mask clips the portrait content to the rounded frame, which lets oversized art
            // be cropped.
            portraitFrame.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            UnityEngine.Object portaitArt = PortraitArt(d, ViewSkin(d));
            // Aspect is width over height, taken from a Sprite's rect or a Texture's pixel size.
            // Any other object, or null, counts as square.
            float portraitAspect = portaitArt is Sprite art ? art.rect.width / art.rect.height
                : portaitArt is Texture texture ? (float)texture.width / texture.height : 1f;
            // Cover fit: width is at least 128 and height = width / aspect is at least 166, so the
            // art always fills the 128 by 166 frame. For aspect 1: width 166, height 166, x offset
            // (128-166)/2 = -19, which centres it. For aspect 0.5: width 128, height 256.
            float portraitWidth = Mathf.Max(128f, 166f * portraitAspect);
            RectTransform portraitContent = CardRect("Hero portrait bounds", portraitFrame.transform,
                (128f - portraitWidth) * 0.5f, 0f, portraitWidth, portraitWidth / portraitAspect);
            HeroPortrait("Hero portrait", portraitContent, d, new Rect(0.08f, 0.08f, 0.84f, 0.84f)); // let the art be trimmed by the enclosing card rather than turned into a square thumbnail
            // A second, clear-filled surface with the same bounds, made after the portrait, draws
            // the gold rim above the masked art.
            HeroCardSurface bust = DockSurface("Hero portrait rim", heroPanel, 22f, 90f, 128f,
                166f, Color.clear, Color.clear, 12f);
            bust.stroke = 1.5f; bust.border = new Color(Gold.r, Gold.g, Gold.b, 0.85f);
            // StatRow reads statSilver, so it must be set before the four rows below.
            statSilver = CardSilver;
            StatRow(RiftText.Get("content.ui.health"), shown.health, 0, "stat-health", HeroPanelIcon.Symbol.Heart, 0);
            StatRow(RiftText.Get("content.ui.attack"), shown.attack, shown.AttackBonus, "stat-attack",
                HeroPanelIcon.Symbol.Sword, 1);
            StatRow(RiftText.Get("content.ui.speed"), shown.rate, shown.RateBonus, "stat-attack-speed", HeroPanelIcon.Symbol.Speed, 2);
            // The range bonus adds the item's range to RangeBonusCells, and the value gets the
            // localized cell suffix.
            StatRow(RiftText.Get("content.ui.attack_radius"), shown.range, shown.itemRange + RangeBonusCells(ViewedPlayer, h),
                "stat-range", HeroPanelIcon.Symbol.Range, 3, RiftText.Get("content.book.cell_suffix"));
            // Sources are collected in a fixed order (item, alliance, aura, skill), and a source
            // with empty text is left out. Both layouts and the tooltips index into this list.
            var buffRows = new List<(string id, string detail)>();
            if (shown.itemText != "")
            {
                buffRows.Add(("item", shown.itemText));
            }
            if (shown.allianceText != "")
            {
                buffRows.Add(("alliance", shown.allianceText));
            }
            if (shown.auraText != "")
            {
                buffRows.Add(("aura", shown.auraText));
            }
            if (shown.skillText != "")
            {
                buffRows.Add(("skill", shown.skillText));
            }
            // Layout B gives each source its own 34-wide button, spaced 46 apart from x 160. With
            // all four, the last one ends at 160+138+34 = 332, inside the lane.
            if (buffRows.Count > 0 && HeroBuffLayout == HeroBuffLayoutVariant.B)
            {
                for (int i = 0; i < buffRows.Count; i++)
                {
                    // targetId is copied into a local for each iteration, so each button's lambda
                    // opens its own source.
                    string targetId = buffRows[i].id; bool targetOpen = heroBuffView == targetId;
                    Button buff = ModernButton("Hero buff " + targetId, heroPanel, 160 + i * 46f, 216f,
                        34f, 34f, () => InspectHeroBuff(targetId), targetOpen ? Gold : SurfaceLineFaint, 8f);
                    if (targetOpen) { buff.GetComponent<HeroCardSurface>().stroke = 1.5f; }
                    BuffIcon(targetId, "Buff " + targetId + " icon", buff.transform, 5f, 5f, 24f);
                }
            }
            // Layout A has one button across the whole lane: the source icons 32 apart from the
            // left, then a count caption aligned to the right.
            if (buffRows.Count > 0 && HeroBuffLayout == HeroBuffLayoutVariant.A)
            {
                bool readingSummary = heroBuffView == BuffSummaryView;
                Button buff = ModernButton("Hero buffs button", heroPanel, 160f, 216f, 218f, 34f,
                    InspectHeroBuffSummary, readingSummary ? SurfaceLine : SurfaceLineFaint, 10f);
                for (int i = 0; i < buffRows.Count; i++) // small source marks first, then a terse caption owns the lane
                {
                    BuffIcon(buffRows[i].id, "Hero buffs icon " + buffRows[i].id, buff.transform, 8 + i * 32, 4f, 26f);
                }
                // Caption space example: three sources give captionWidth 8+96 = 104, so the
                // caption spans 216-8-104 = 104 units after the icons.
                float captionWidth = 8 + buffRows.Count * 32;
                // Removes trailing ASCII or full-width colons and spaces from the localized label
                // before the count is added.
                string title = RiftText.Get("content.ui.buffs").TrimEnd(':', '：', ' ');
                Text caption = HudText(buff.transform, title + " · " + buffRows.Count, captionWidth, 0f,
                    216f - 8f - captionWidth, 34f, 15,
                    readingSummary ? Gold : Muted, TextAnchor.MiddleRight);
                caption.name = "Hero buffs caption";
                caption.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Overflow mode makes preferredWidth measure a single line. The font then drops
                // one point at a time, but not below 11, until the caption fits.
                while (caption.fontSize > 11 && caption.preferredWidth > 216f - 8f - captionWidth) { caption.fontSize--; }
            }
            BuildHeroMarkTiles(ViewedPlayer, d);
            // Ability tiles sit at x 25, 145 and 265, each 110 wide, which leaves 10-unit gaps.
            HeroSection("Ability section", RiftText.Get("content.ui.abilities"), 310f, 376f);
            AbilityTile(SkillSlot.Attack, 25);
            AbilityTile(SkillSlot.Passive, 145f);
            AbilityTile(SkillSlot.Ultimate, 265f);
            HeroSection("Item section", RiftText.Get("content.ui.item"), 438f, 376f);

            // An empty item id means an empty slot. Only a filled slot becomes a button, and
            // tapping it toggles the long description through InspectHeroItem.
            bool hasRelic = h.item != "";
            RectTransform itemT = hasRelic ? (RectTransform)CardButton("Hero item", heroPanel, 22f, 459f, 356f, 80f,
                Color.clear, () => InspectHeroItem()).transform : CardRect("Hero item", heroPanel, 22f, 459f, 356f, 80f);
            if (hasRelic) { ItemArtwork("Item icon frame", itemT, h.item, 0f, -3f, 86f, true); }
            // With an item, the text frame starts 90 to the right so it clears the 86-wide
            // artwork.
            float itemDescriptionCameraLead = hasRelic ? 90f : 0f;
            RectTransform bulletin = ModernPanel("Item description frame", itemT, itemDescriptionCameraLead, 0f,
                356f - itemDescriptionCameraLead, 80f, SurfaceLineFaint, 10f);
            bulletin.GetComponent<HeroCardSurface>().raycastTarget = false;
            Text itemTitle = HudText(bulletin, hasRelic ? RiftText.Content(
                "item." + h.item, "name", Items.Get(h.item).name) : RiftText.Get("content.ui.item_empty"),
                12f, 2f, 332f - itemDescriptionCameraLead, 22f, 17, White, TextAnchor.MiddleLeft);
            itemTitle.name = "Hero item name";
            itemTitle.resizeTextForBestFit = true;
            itemTitle.resizeTextMinSize = 13; itemTitle.resizeTextMaxSize = 17;
            // An empty slot explains itself. A full one starts terse, then expands on inspection.
            string itemLore = (!hasRelic ? RiftText.Get("content.ui.item_empty_hint")
                : heroItemDescription ? RiftSkillText.ItemDescription(Items.Get(h.item))
                    : RiftText.Get("content.ui.item_describe_hint"));
            // ItemOrderText replaces the lore unless there is no viewed player or the expanded
            // description of an equipped item is showing. The replacement is drawn in gold.
            string itemOrder = ViewedPlayer == null || (hasRelic && heroItemDescription) ? null : ItemOrderText(h);
            if (itemOrder != null)
            {
                itemLore = itemOrder;
            }
            // coinLead picks the large 22-point, 52-tall layout for the short hints. The order
            // text and the expanded description use 13 points in a 27-tall line.
            bool coinLead = itemOrder == null && (!hasRelic || !heroItemDescription);
            Text relicDesc = HudText(bulletin, itemLore,
                12f, coinLead ? 25 : 23, 332f - itemDescriptionCameraLead - 6f, coinLead ? 52 : 27,
                coinLead ? 22 : 13, itemOrder != null ? Gold : Muted, TextAnchor.MiddleLeft);
            relicDesc.name = "Hero item description";
            relicDesc.lineSpacing = coinLead ? 0.82f : 0.9f;
            relicDesc.resizeTextForBestFit = true;
            relicDesc.resizeTextMinSize = coinLead ? 18 : 9; relicDesc.resizeTextMaxSize = coinLead ? 22 : 13;

            CardDivider(heroPanel, "Sale divider", 22f, 546.75f, 356f, 1.5f, BarDivider);
            if (!IsSpectating)
            {
                // The pointer target that carries the hero's uid is only added for a player's own
                // view, not while spectating.
                heroPanel.gameObject.AddComponent<RosterPointerTarget>().heroUid = uid;
            }
            if (!IsSpectating)
            {
                // Selling is open during preparation, and during combat only for heroes on the bench.
                Button sell = SkinButton("Sell hero", heroPanel, 50f, 556f, 300f,
                    64f, () => HeroSell(), "badge-red", (Me != null && Me.hp > 0) && (state.phase == "prep" || (state.phase == "combat" && h.bench)));
                sell.GetComponent<Image>().pixelsPerUnitMultiplier = 3f;
                Text sellLabel = HudText(sell.transform, RiftText.Get("content.ui.sell"), 0f, 0f, 10f, 64f,
                    24, White, TextAnchor.MiddleLeft);
                sellLabel.name = "Hero sale label";
                // The price label shows Relics.SellGold for the viewed player and this hero, after
                // a plus sign.
                Text sellPrice = HudText(sell.transform, "+ " + Relics.SellGold(ViewedPlayer, h), 0f, 0f, 10f, 64f,
                    24, White, TextAnchor.MiddleLeft);
                sellPrice.name = "Hero sale price";
                sellLabel.horizontalOverflow = sellPrice.horizontalOverflow = HorizontalWrapMode.Overflow;
                float saleTextCluster = 177f;
                // Shrink example: label 100 plus price 110 = 210 > 177, so the size becomes
                // floor(24*177/210) = 20 for both texts. It never goes below 18, even if they
                // still overflow.
                if (sellLabel.preferredWidth + sellPrice.preferredWidth > saleTextCluster)
                {
                    int resizedPrice = sellPrice.fontSize = Mathf.Max(18,
                        Mathf.FloorToInt(24f * saleTextCluster
                            / (sellLabel.preferredWidth + sellPrice.preferredWidth)));
                    sellLabel.fontSize = resizedPrice;
                }
                // priceWidth holds the label's measured width and coinWidth the price text's, each
                // rounded up plus 2.
                float priceWidth = Mathf.Ceil(sellLabel.preferredWidth) + 2f, coinWidth = Mathf.Ceil(sellPrice.preferredWidth) + 2f;
                sellLabel.rectTransform.sizeDelta = new Vector2(priceWidth, 64f);
                sellPrice.rectTransform.sizeDelta = new Vector2(coinWidth, 64f);
                // Measure before positioning, so a larger platform font cannot be clipped by a
                // stale estimate; the coin is therefore anchored from the measured width it follows.
                float saleStart = (300f - (41f + priceWidth + 16f + coinWidth + 8f + 26f)) * 0.5f;
                CardIcon("Trash icon", sell.transform, "card-trash", HeroPanelIcon.Symbol.Trash,
                    saleStart, 17.5f, 29f, 29f, White);
                sellLabel.rectTransform.anchoredPosition = new Vector2(saleStart + 29f + 12f, 0f);
                sellPrice.rectTransform.anchoredPosition = new Vector2(saleStart + 29f + 12f + priceWidth + 16f, 0f);
                CardIcon("Sale coin", sell.transform, "tavern-coin", HeroPanelIcon.Symbol.Coin,
                    saleStart + 29f + 12f + priceWidth + 16f + coinWidth + 8f, 19f, 26f, 26f, Gold);
            }
            else
            {
                // Spectators get a centred note where the sell button would be.
                HudText(heroPanel, RiftText.Get("content.ui.spectate_view"), 22f, 556f, 356f, 64f, 18, Muted, TextAnchor.MiddleCenter);
            }
            // At most one tooltip is built, chosen in this order: alliance tip, ability tooltip,
            // then the buff view of the active layout. Layout A only opens the summary, and any
            // other layout opens a single source.
            if (allianceTipCard && allianceTip != "")
            {
                BuildAllianceTip(ViewedPlayer);
            }
            else if (heroAbilityView >= 0)
            {
                BuildHeroAbilityTooltip(h, d, heroAbilityView);
            }
            else if (HeroBuffLayout == HeroBuffLayoutVariant.A)
            {
                if (heroBuffView == BuffSummaryView && buffRows.Count > 0)
                {
                    BuildHeroBuffSummary(buffRows);
                }
            }
            else
            {
                // Find returns a default tuple when no id matches, including an empty
                // heroBuffView. Its detail is then null, and no tooltip is built.
                string source = buffRows.Find(row => row.id == heroBuffView).detail;
                if (!string.IsNullOrEmpty(source))
                {
                    BuildHeroBuffTooltip(heroBuffView, source);
                }
            }
            rangeHeroUid = h.bench ? -1 : uid; // the range is shown only for a hero on the board, never on the bench
            UpdateRangeView();
            uiKey = "";
        }
        /// <summary>
        /// Despite its name, source is the buff source id (for example "alliance"), which BuffTitle
        /// turns into the heading. Its position logic is the same as the summary's.
        /// </summary>
        void BuildHeroBuffTooltip(string source, string detail)
        {
            heroAbilityTooltip = SkinPanel("Hero buff tooltip", heroPanel, 414f, 0f, 390f, 100f, "frame-quiet");
            HudText(heroAbilityTooltip, BuffTitle(source), 20f, 13f, 350f, 32f, 22,
                Gold, TextAnchor.MiddleLeft).name = "Hero buff title";
            // The body starts 1 tall so preferredHeight can measure the wrapped text at 350 width.
            // It is then set to that height, but no taller than 480.
            Text body = HudText(heroAbilityTooltip, detail, 20f, 53f, 350f, 1f,
                19, White, TextAnchor.UpperLeft);
            body.name = "Hero buff description";
            float bodyHeight = Mathf.Min(480f, Mathf.Ceil(body.preferredHeight));
            body.rectTransform.sizeDelta = new Vector2(350f, bodyHeight);
            body.resizeTextForBestFit = true;
            body.resizeTextMinSize = 14;
            body.resizeTextMaxSize = 19;
            // 73 is the body's 53 top offset plus a 20 bottom margin.
            float tipHeight = bodyHeight + 73f;
            heroAbilityTooltip.sizeDelta = new Vector2(390f, tipHeight);
            float panelScale = heroPanel.localScale.x;
            // Space left to the right of the panel is turned into panel units by dividing by the
            // scale. If there is room, the tip sits at 414, 14 right of the 400-wide card.
            // Otherwise it moves left, and it may overlap the card.
            float rightLimit = (ui.rect.width - heroPanel.anchoredPosition.x - 16f) / panelScale;
            // Bottom limit in panel units: the ui height adjusted by the panel's vertical anchored
            // position, minus 16. The tip is centred on the buff row, and then clamped so it stays
            // at least 8 from the top and inside that limit.
            float tooltipBottomLimit = (ui.rect.height + heroPanel.anchoredPosition.y - 16f) / panelScale;
            heroAbilityTooltip.anchoredPosition = new Vector2(
                Mathf.Min(414f, rightLimit - 390f),
                -Mathf.Clamp(BuffRowCentre - tipHeight / 2f, 8f,
                    Mathf.Max(8f, tooltipBottomLimit - tipHeight)));
        }
        /// <summary>
        /// Lists every buff source in one tooltip. It picks the largest body size from 17 down to
        /// 13 at which the list fits under the bottom limit, and scrolls if even 13 does not fit.
        /// </summary>
        void BuildHeroBuffSummary(List<(string id, string detail)> sources)
        {
            float panelScale = heroPanel.localScale.x;
            float tooltipBottomLimit = (ui.rect.height + heroPanel.anchoredPosition.y - 16f) / panelScale;
            heroAbilityTooltip = SkinPanel("Hero buff tooltip", heroPanel, 414f, 0f, 390f, 100f, "frame-quiet");
            RectTransform entries = CardRect("Hero buff entries", heroAbilityTooltip, 0f, 0f, 390f, 1f);
            List<Text> titles = new List<Text>();
            List<Text> bodies = new List<Text>();
            // Measures, and when place is true also positions, the stacked entries: 16 top
            // padding, 32 per title, each body's preferred height, 21 between entries with a
            // divider at +10, and 18 bottom padding. Two bodies of 40 and 60 give
            // 16+32+40+21+32+60+18 = 219. Dry runs still set the font size on every body.
            float Layout(int size, bool place)
            {
                float y = 16f;
                for (int i = 0; i < bodies.Count; i++)
                {
                    if (i > 0)
                    {
                        if (place) { CardDivider(entries, "Hero buff divider", 20f, y + 10f, 350f, 1f, CardLine); }
                        y += 21f;
                    }
                    if (place) { titles[i].rectTransform.anchoredPosition = new Vector2(20f, -y); }
                    y += 32f;
                    bodies[i].fontSize = size;
                    float bodyHeight = Mathf.Ceil(bodies[i].preferredHeight);
                    if (place)
                    {
                        bodies[i].rectTransform.anchoredPosition = new Vector2(20f, -y);
                        bodies[i].rectTransform.sizeDelta = new Vector2(350f, bodyHeight);
                    }
                    y += bodyHeight;
                }
                return y + 18f;
            }
            // All texts are created at y 0 first, because Layout can only measure and place texts
            // that already exist.
            foreach ((string id, string detail) in sources)
            {
                Text title = HudText(entries, BuffTitle(id), 20f, 0f, 350f, 28f, 20, Gold, TextAnchor.MiddleLeft);
                title.name = "Hero buff title " + id;
                title.resizeTextForBestFit = true;
                title.resizeTextMinSize = 15;
                title.resizeTextMaxSize = 20;
                Text body = HudText(entries, detail, 20f, 0f, 350f, 1f, 17, White, TextAnchor.UpperLeft);
                body.name = "Hero buff description " + id;
                titles.Add(title);
                bodies.Add(body);
            }
            int size = 17;
            float height = Layout(size, false);
            // --size lowers the size before each new measurement. The loop stops at 13 even if the
            // list still does not fit.
            while (size > 13 && height > tooltipBottomLimit - 8f) { height = Layout(--size, false); }
            // The final pass at the chosen size places the dividers and texts, and its height is
            // the one used.
            height = Layout(size, true);
            // Best fit may then only shrink bodies further, down to 13, and never above the chosen
            // size.
            foreach (Text body in bodies)
            {
                body.resizeTextForBestFit = true;
                body.resizeTextMinSize = 13;
                body.resizeTextMaxSize = size;
            }
            float viewportHeight = Mathf.Min(tooltipBottomLimit - 8f, height);
            entries.sizeDelta = new Vector2(390f, height);
            // When the list is taller than the viewport, the entries move into a scroll view that
            // is 12 shorter, inset 6. Forcing a canvas update before setting the normalized
            // position to 1 starts the view at the top of the new content height.
            if (height > viewportHeight)
            {
                (ScrollRect scroll, RectTransform content) = BookScroll("Hero buff scroll", heroAbilityTooltip,
                    0f, 6f, 384f, viewportHeight - 12f, height, 1f, _ => { });
                entries.SetParent(content, false);
                entries.anchoredPosition = Vector2.zero;
                content.sizeDelta = new Vector2(content.rect.width, height);
                Canvas.ForceUpdateCanvases();
                scroll.verticalNormalizedPosition = 1f;
            }
            heroAbilityTooltip.sizeDelta = new Vector2(390f, viewportHeight);
            float rightLimit = (ui.rect.width - heroPanel.anchoredPosition.x - 16f) / panelScale;
            heroAbilityTooltip.anchoredPosition = new Vector2(
                Mathf.Min(414f, rightLimit - 390f),
                -Mathf.Clamp(BuffRowCentre - viewportHeight / 2f, 8f,
                    Mathf.Max(8f, tooltipBottomLimit - viewportHeight)));
        }
        /// <summary>
        /// Returns the English slot word used only in the tile's object name. Any slot that is
        /// neither Passive nor Attack counts as Ultimate.
        /// </summary>
        static string SkillPart(SkillSlot slot)
        {
            return slot == SkillSlot.Passive ? "Passive" : slot == SkillSlot.Attack ? "Basic" : "Ultimate";
        }
        static string SkillLabel(SkillSlot slot)
        {
            return slot == SkillSlot.Passive ? RiftText.Get("content.ui.passive")
                : slot == SkillSlot.Attack ? RiftText.Get("content.ui.basic_attack") : RiftText.Get("content.ui.ultimate");
        }
        /// <summary>
        /// Example heading: the localized label, a dot, then the unlock star count and a star, such
        /// as "Passive · 2 ★".
        /// </summary>
        static string SkillHeading(HeroDef definition, SkillSlot slot)
        {
            return SkillLabel(slot) + " · " + SkillPresentation.UnlockStars(definition, slot) + " ★";
        }
        /// <summary>A skill's floating explanation beside the hero panel, holding its name, unlock level and
        /// description; a description too long for the screen scrolls.</summary>
        void BuildHeroAbilityTooltip(Hero hero, HeroDef definition, int view)
        {
            // view is the int that AbilityTile stored from (int)slot, so casting it back gives the
            // same slot.
            SkillSlot slot = (SkillSlot)view;
            // An opaque copy of SurfaceTop, which the pointer reuses so it looks joined to the
            // box.
            Color panelColor = new Color(SurfaceTop.r, SurfaceTop.g, SurfaceTop.b, 1f);
            float panelScale = heroPanel.localScale.x;
            float tooltipBottomLimit = (ui.rect.height + heroPanel.anchoredPosition.y - 16f) / panelScale;
            heroAbilityTooltip = HudBox("Hero ability tooltip", heroPanel, 0f, 0f, 390f, 1f, panelColor);
            Text title = HudText(heroAbilityTooltip, RiftSkillText.Name(definition, slot), 20f,
                12f, 350f, 34f, 22, Gold, TextAnchor.MiddleLeft);
            title.name = "Hero ability title";
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 16; title.resizeTextMaxSize = 22;
            // A skill is locked while the hero has fewer stars than its unlock level, and then the
            // availability line gets the locked suffix.
            bool locked = hero.stars < SkillPresentation.UnlockStars(definition, slot);
            HudText(heroAbilityTooltip, SkillHeading(definition, slot) + (locked ? RiftText.Get("content.book.locked_suffix") : ""),
                20f, 49f, 350f, 28f, 16, Muted, TextAnchor.MiddleLeft).name = "Hero ability availability";
            string abilityBody = BossInlineIcons.MarkBossReferences(RiftSkillText.Describe(definition, slot));
            Text body = HudText(heroAbilityTooltip, abilityBody, 20f, 89f, 350f, 1f, 19, White, TextAnchor.UpperLeft);
            body.name = "Hero ability description";
            float bodyHeight = Mathf.Ceil(body.preferredHeight);
            // 107 is the body's 89 top offset plus an 18 bottom margin. Example: a bottom limit of
            // 600 and a body of 550 give a tipHeight of min(592, 657) = 592 and a viewport of 485,
            // so the body scrolls. The 70 floor keeps some text area even on tiny screens.
            float tipHeight = Mathf.Min(tooltipBottomLimit - 8f, bodyHeight + 107f);
            float bodyViewport = Mathf.Max(70f, tipHeight - 107f);
            if (bodyHeight > bodyViewport)
            {
                (ScrollRect scroll, RectTransform content) = BookScroll("Hero ability scroll", heroAbilityTooltip,
                    20f, 89f, 350f, bodyViewport, bodyHeight, 1f, _ => { });
                // After moving into the scroll content, the body is set to the content's width and
                // measured again, because its wrapping changes with width.
                body.rectTransform.SetParent(content, false);
                body.rectTransform.anchoredPosition = Vector2.zero;
                body.rectTransform.sizeDelta = new Vector2(content.rect.width, 1f);
                bodyHeight = Mathf.Ceil(body.preferredHeight);
                content.sizeDelta = new Vector2(content.rect.width, bodyHeight);
                body.rectTransform.sizeDelta = new Vector2(content.rect.width, bodyHeight);
                Canvas.ForceUpdateCanvases();
                scroll.verticalNormalizedPosition = 1f;
            }
            else
            {
                body.rectTransform.sizeDelta = new Vector2(350f, bodyHeight);
            }
            heroAbilityTooltip.sizeDelta = new Vector2(390f, tipHeight);
            float rightLimit = (ui.rect.width - heroPanel.anchoredPosition.x - 16f) / panelScale;
            float tipX = Mathf.Min(414f, rightLimit - 390f);
            // The tip is centred on the ability tiles, then clamped to stay at least 8 from the
            // top and inside the bottom limit. Its x follows the same right-edge rule as the buff
            // tooltips.
            float tipY = Mathf.Clamp(AbilityTilesCentre - tipHeight / 2f,
                8f, Mathf.Max(8f, tooltipBottomLimit - tipHeight));
            heroAbilityTooltip.anchoredPosition = new Vector2(tipX, -tipY);
            CardBorder(heroAbilityTooltip, 390f, tipHeight, SurfaceLine); // hairline rim
            // A pointer on the tooltip's left edge marks the ability tiles it explains.
            float pointerY = Mathf.Clamp(AbilityTilesCentre - tipY, 16f, tipHeight - 16f);
            CardSymbol("Tooltip pointer", heroAbilityTooltip, HeroPanelIcon.Symbol.TooltipPointer,
                -10f, pointerY - 10f, 12f, 20f, panelColor).raycastTarget = true;
        }

        /// <summary>The colour of the stat icons and labels, set before the stat rows are built.</summary>
        Color statSilver;

        /// <summary>
        /// One stat line beside the portrait, in the lane from 160 to 378: the icon, the label, and
        /// the value with its bonus in green. Rows start level with the portrait and sit 30 apart,
        /// so the four end above the buff row.
        /// </summary>
        void StatRow(string label, float value, float bonus, string icon, HeroPanelIcon.Symbol symbol, int row,
            string suffix = "")
        {
            // Values show at most two decimals, so 1.25 stays "1.25" and 2.50 becomes "2.5". A
            // bonus appears in a green rich-text tag only when it is positive, and health passes
            // 0, so it never shows one.
            float y = 90f + row * 30f;
            CardIcon("Stat icon " + icon, heroPanel, icon, symbol, 160f, y + 2f, 24f, 24f, statSilver);
            Text name = HudText(heroPanel, label, 192f, y, 96f, 28f, 16, statSilver, TextAnchor.MiddleLeft);
            name.name = "Stat label " + icon;
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 11; name.resizeTextMaxSize = 16;
            string amount = value.ToString("0.##", CardCulture) + suffix;
            if (bonus > 0) amount += " <color=#7CE6B2>+" + bonus.ToString("0.##", CardCulture) + "</color>";
            Text shown = HudText(heroPanel, amount, 288f, y, 90f, 28f, 19, White, TextAnchor.MiddleRight);
            shown.name = "Stat value " + icon;
            shown.resizeTextForBestFit = true;
            shown.resizeTextMinSize = 12; shown.resizeTextMaxSize = 19;
        }

        /// <summary>
        /// One of the three skill tiles in the ability section, 110 wide from x: the skill's art,
        /// shaded with a lock below its unlock stars, over the skill's kind. A tap opens its
        /// tooltip, or closes it when it is already open.
        /// </summary>
        void AbilityTile(SkillSlot slot, float x)
        {
            // Looks the selected hero up again, and builds no tile if the hero is missing.
            Hero hero = ViewedPlayer?.heroes.Find(h => h.uid == selected);
            if (hero == null) return;
            HeroDef definition = Catalog.Hero(hero.id);
            int view = (int)slot;
            // open and view are captured when the tile is built. Every tap ends in a full rebuild,
            // so the captured values always match the current state.
            bool open = heroAbilityView == view;
            bool locked = hero.stars < SkillPresentation.UnlockStars(definition, slot);
            Button tile = ModernButton("Hero ability " + SkillPart(slot), heroPanel, x, AbilityTilesTop, 110f,
                AbilityTilesHeight, () =>
                {
                    // An ability view replaces the buff view and the alliance card tip.
                    heroAbilityView = open ? -1 : view;
                    heroBuffView = "";
                    if (allianceTipCard) CloseAllianceTip();
                    Inspect(selected);
                }, open ? Gold : SurfaceLineFaint, 8f);
            if (open) tile.GetComponent<HeroCardSurface>().stroke = 1.5f;
            RectTransform art = CardRect("Hero ability artwork", tile.transform, 27f, 8f, 56f, 56f);
            AbilityArtwork(art, definition, slot);
            if (locked)
            {
                HudBox("Hero ability locked shade", art, 0f, 0f, 56f, 56f, new Color(0, 0, 0, 0.42f))
                    .GetComponent<Image>().raycastTarget = false;
                CardSymbol("Hero ability lock", art, HeroPanelIcon.Symbol.Lock, 17f, 14f, 22f, 28f, Muted);
            }
            Text label = HudText(tile.transform, SkillLabel(slot), 4f, 68f, 102f, 30f, 15,
                open ? Gold : locked ? Muted : CardSilver, TextAnchor.MiddleCenter);
            label.name = "Hero ability label";
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10; label.resizeTextMaxSize = 15;
        }

        /// <summary>
        /// Opens one buff source's tooltip (or, with BuffSummaryView, the summary of all), or
        /// closes it when it is already open. A buff view replaces the ability view and the
        /// alliance card tip.
        /// </summary>
        void InspectHeroBuff(string id)
        {
            // Pressing the open source again clears the view. Any other id, including the summary,
            // replaces it.
            heroBuffView = heroBuffView == id ? "" : id;
            heroAbilityView = -1;
            if (allianceTipCard) CloseAllianceTip();
            Inspect(selected);
        }

        void InspectHeroBuffSummary() => InspectHeroBuff(BuffSummaryView);

        /// <summary>Expands the equipped item's full description, or folds it back.</summary>
        void InspectHeroItem()
        {
            // Inspect keeps this flag because the uid is unchanged. Inspecting a different hero
            // resets it.
            heroItemDescription = !heroItemDescription;
            Inspect(selected);
        }

        /// <summary>The sell button: sells the inspected hero, whose panel then closes.</summary>
        void HeroSell()
        {
            // The uid is read before CloseHeroPanel, so the sell command names the inspected hero
            // whatever closing does to selected.
            int uid = selected;
            CloseHeroPanel();
            Send(new Command { type = "sell", uid = uid });
        }
    }
}
