/*
 * Builds and maintains the alliance interface: a collapsible badge with a grid of mark tiles on
 * the battle overlay, a row of mark tiles on the hero card, and a tip panel describing one race,
 * class or pair bonus. Each tile's RectTransform is stored by tile id in panelTiles or cardTiles,
 * and guild badges are kept in guildBadges. ToggleAllianceTip records the chosen id and origin,
 * then rebuilds the HUD or the inspected hero; BuildAllianceTip looks that id up to place the tip
 * beside its tile. UpdateAllianceTip closes the tip when a new press lands elsewhere, and
 * UpdateAlliancesInPlace refreshes the Destroyers texts cached during building without a full
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the badge, and unless the list is collapsed or empty, the tile list below it.
        /// Cached references are reset first so later refreshes never reach objects from an earlier
        /// build.
        /// </summary>
        void BuildActiveAlliances(RectTransform overlay, Player player)
        {
            panelTiles.Clear();
            // alliancePanel stays null when no list is drawn, and BuildAllianceTip then anchors a
            // rail tip to the badge instead.
            alliancePanel = null;
            destroyerTileText = null;
            destroyerTileCount = "";

            // Active tiles come first; OrderBy is a stable sort, so tiles keep their original
            // order within each group.
            var tiles = PanelTiles(player).OrderBy(t => t.active ? 0 : 1).ToList();
            string label = RiftText.Get("battle.alliances.header");
            // Despite its name, this value is used as the badge's vertical offset and as the base
            // for tilesTop.
            const float width = 78f;
            float height = 42f;
            RectTransform badge = ModernPanel("Alliance overlay", overlay, 0f, width, 10f, height, Color.clear, height * 0.5f, Vector2.one);
            Button bb = badge.gameObject.AddComponent<Button>();
            bb.targetGraphic = badge.GetComponent<HeroCardSurface>();
            // With no tiles, the badge opens hero book page 1. Otherwise it toggles the collapsed
            // state and clears uiKey.
            bb.onClick.AddListener(() => Click(delegate
            {
                if (tiles.Count == 0) OpenHeroBook(1);
                else
                {
                    alliancesCollapsed = !alliancesCollapsed;
                    // A tip opened from the rail is closed when the list collapses or expands,
                    // while a tip opened from a hero card is left alone.
                    if (!allianceTipCard) CloseAllianceTip();
                    uiKey = "";
                }
            }));
            var header = MeasuredText(badge, label, 24f, height * 0.5f, 20, Cream);
            header.fontStyle = FontStyle.Normal;
            // The header is sized to its measured text. A preferred width of 100.3 becomes 103,
            // the badge becomes max(169, 210) = 210, and the header x is (210 - 36 - 103) / 2 =
            // 35.5, which centres it in the space left of the 36-pixel chevron column.
            header.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(header.preferredWidth) + 2f, header.rectTransform.sizeDelta.y);
            float badgeW = Mathf.Max(header.rectTransform.sizeDelta.x + 66f, 210f);
            header.rectTransform.anchoredPosition = new Vector2((badgeW - 36f - header.rectTransform.sizeDelta.x) * 0.5f, header.rectTransform.anchoredPosition.y);
            badge.sizeDelta = new Vector2(badgeW, height);
            badge.anchoredPosition = new Vector2(-16f - badgeW, -width);
            // The chevron points left only when a list is actually drawn below the badge.
            HudText(badge, tiles.Count > 0 && !alliancesCollapsed ? "‹" : "›", badgeW - 36f, 0f, 20f, height - 2f, 28, Gold, TextAnchor.MiddleCenter).name = "Alliance chevron";
            if (tiles.Count == 0 || alliancesCollapsed) return;

            // 4 tiles per row.
            int rows = (tiles.Count + 4 - 1) / 4;
            float tilesTop = width + height + 8f;
            // Bottom limit for the list, keeping clear of the dock's reserved height plus a
            // 206-pixel margin and another 10 pixels.
            float maxListBottom = ui.rect.height - (DockReservedHeight + 206f) - 10f;
            float listH = rows * 72f - 8f;
            // The rows are spaced 72 pixels apart and each tile is 64 high, so the list height has
            // no trailing gap. The visible height is capped by the room above the dock and is
            // never below 64. For example, 3 rows give listH 208, tilesTop is 78 + 42 + 8 = 128,
            // and with maxListBottom 484 the room is 292, so cardH is 208 and panelH is 8 + 208 +
            // 6 + 50 = 272.
            float cardH = Mathf.Min(listH, Mathf.Max(64f, maxListBottom - tilesTop - 8f - 6f - 50f));
            float panelH = 8f + cardH + 6f + 50f;
            alliancePanel = ModernPanel("Alliance list", overlay, -286f, tilesTop, 270f, panelH, SurfaceLine, 12f, Vector2.one);
            alliancePanel.GetComponent<HeroCardSurface>().stroke = 1.5f;
            float listLeft = 8f;
            float listTop = 8f;
            RectTransform grid;
            // A scroll view is used only when the content is more than half a pixel taller than
            // the visible area.
            if (listH > cardH + .5f)
            {
                // allianceScroll is written back through the callback, so the scroll position
                // survives rebuilds.
                var sr = BookScroll("Alliance tiles scroll", alliancePanel, listLeft, listTop, 260f, cardH, listH, allianceScroll, delegate(float v) { allianceScroll = v; });
                // Tints the scrollbar's nested handle image gold at 55% alpha and its track white
                // at 6% alpha.
                sr.Item1.verticalScrollbar.transform.GetChild(0).GetChild(0).GetComponent<Image>().color = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
                sr.Item1.verticalScrollbar.GetComponent<Image>().color = new Color(1f, 1f, 1f, .06f);
                grid = sr.Item2;
            }
            else grid = CardRect("Alliance tiles", alliancePanel, listLeft, listTop, 254f, listH);
            // Computed once for all tiles. An empty string means no haste text is shown.
            string destroyerHaste = DestroyerHaste(player);
            for (int i = 0; i < tiles.Count; i++)
            {
                MarkTile tile = tiles[i];
                string id = tile.id;
                // A rail tile is highlighted only when the open tip shows its id and was opened
                // from the rail, not from a hero card.
                bool open = allianceTip == id && !allianceTipCard;
                // Four columns at a 62-pixel pitch. For example, i = 5 gives column 1 at x = 62
                // and row 1 at y = 72.
                Button b = ModernButton(PanelTileName(id), grid, i % 4 * 62f, i / 4 * 72f, 60f, 64f, delegate { ToggleAllianceTip(id, false); }, open ? Gold : SurfaceLineFaint, 6f, true);
                HeroCardSurface surface = b.GetComponent<HeroCardSurface>();
                surface.top = TileTop; surface.bottom = TileBottom;
                if (open) surface.stroke = 1.5f;
                RawImage icon = SkinPicture("Alliance tile icon", b.transform, tile.icon, 13f, 6f, 34f, 34f);
                if (!tile.active) Greyed(icon, 0.8f);
                if (tile.blood) BloodDrop(b.transform, 45f, 3f, 8f);
                // A non-negative destroyers value marks the Destroyers tile. When haste text
                // exists, it replaces the tile's count and is drawn in amber.
                bool haste = tile.destroyers >= 0 && destroyerHaste != "";
                Text count = HudText(b.transform, haste ? destroyerHaste : tile.count, 0f, 41f, 60f, 22f, 17, haste ? MarkAmber : MarkCountColor(tile), TextAnchor.MiddleCenter);
                count.name = "Alliance tile count";
                count.horizontalOverflow = HorizontalWrapMode.Overflow; count.fontStyle = FontStyle.Normal;
                // Caches the text, base count and colour so UpdateAlliancesInPlace can switch
                // between haste and count. If several tiles qualify, the last one wins.
                if (tile.destroyers >= 0) { destroyerTileText = count; destroyerTileCount = tile.count; destroyerTileColor = MarkCountColor(tile); }
                // BuildAllianceTip looks up this map by id to find the tile that a rail tip
                // anchors to.
                panelTiles[id] = b.transform as RectTransform;
            }
            // The footer starts 6 pixels below the visible list, inside the 50 pixels that panelH
            // reserves for the divider and the 42-pixel button.
            float footerTop = listTop + cardH + 6f;
            CardDivider(alliancePanel, "Alliance footer line", 12f, footerTop, 246f, 1f, BarDivider);
            Button all = ModernButton("All alliances", alliancePanel, 6f, footerTop + 4f, 258f, 42f, delegate { OpenHeroBook(1); }, Color.clear, 8f, true);
            HudText(all.transform, RiftText.Get("battle.alliances.all"), 10f, 1f, 200f, 40f, 19, Cream).fontStyle = FontStyle.Normal;
            HudText(all.transform, "→", 218f, 1f, 28f, 40f, 25, Gold, TextAnchor.MiddleCenter);
        }

        // The rail's Destroyers count and tip are built once; this keeps them true while open.
        void UpdateAlliancesInPlace()
        {
            // Does nothing without a viewed player. Each field is touched only while its cached
            // object still exists; Unity's bool conversion is false for destroyed objects.
            Player p = ViewedPlayer;
            if (p == null) return;
            if (destroyerTileText)
            {
                string haste = DestroyerHaste(p);
                string text = haste != "" ? haste : destroyerTileCount;
                if (destroyerTileText.text != text) destroyerTileText.text = text;
                // The colour is set on every call, while the text is assigned only when it
                // differs.
                destroyerTileText.color = haste != "" ? MarkAmber : destroyerTileColor;
            }
            if (destroyerTipText)
            {
                string line = DestroyerNowLine(p);
                if (destroyerTipText.text != line) destroyerTipText.text = line;
            }
            if (bookDestroyerNow)
            {
                string line = DestroyerNowLine(p);
                if (bookDestroyerNow.text != line) bookDestroyerNow.text = line;
            }
        }

        /// <summary>
        /// Choosing the same id from the same origin closes the tip. Otherwise the tip opens: card
        /// tips reset the hero ability and buff views, and rail tips first close any modal, hero
        /// panel or selection. The following rebuild either re-inspects the selected hero or
        /// rebuilds the HUD, which redraws tile highlights and the tip.
        /// </summary>
        void ToggleAllianceTip(string id, bool card)
        {
            if (allianceTip == id && allianceTipCard == card)
            {
                CloseAllianceTip();
                // Rebuilds the same way as opening, so the previously highlighted tile loses its
                // gold rim.
                if (card && selected >= 0) Inspect(selected); else BuildHud();
                return;
            }
            if (card) { heroAbilityView = -1; heroBuffView = ""; }
            else if (modal || heroPanel || selected >= 0) CloseModal();
            allianceTip = id; allianceTipCard = card;
            if (card && selected >= 0) Inspect(selected); else BuildHud();
        }

        void CloseAllianceTip()
        {
            // Clears both alliance and guild tip state. Nulling destroyerTipText stops refreshes
            // from writing to a destroyed Text.
            allianceTip = "";
            allianceTipCard = false;
            destroyerTipText = null;
            guildTip = guildTipBadge = "";
            if (allianceTipView)
            {
                // Destroy is deferred to the end of the frame, so the view is deactivated first to
                // hide it at once.
                allianceTipView.gameObject.SetActive(false);
                Destroy(allianceTipView.gameObject);
            }
            allianceTipView = null;
        }

        void UpdateAllianceTip()
        {
            // Closes an open tip when a new press lands outside it. Returns early if there is no
            // tip, no view, no canvas or no EventSystem.
            if ((allianceTip == "" && guildTip == "") || !allianceTipView || !canvas || EventSystem.current == null) return;
            Vector2? point = null;
            // Among the touches that began this frame, the last one wins. The mouse is checked
            // only when there are no touches at all.
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Began) point = touch.position;
            }
            if (!point.HasValue && Input.touchCount == 0 && Input.GetMouseButtonDown(0)) point = (Vector2)Input.mousePosition;
            if (!point.HasValue) return;
            var hits = new List<UnityEngine.EventSystems.RaycastResult>();
            // Raycasts the canvas and uses the first hit. A press on the tip or on any mark tile
            // keeps the tip open, so the tile's own click can toggle it.
            canvas.GetComponent<GraphicRaycaster>().Raycast(new PointerEventData(EventSystem.current) { position = point.Value }, hits);
            Transform target = hits.Count > 0 ? hits[0].gameObject.transform : null;
            if (target && (target.IsChildOf(allianceTipView) || IsMarkTile(target))) return;
            CloseAllianceTip();
        }

        /// <summary>
        /// Converts a RectTransform's world rectangle into ui-local coordinates with the origin at
        /// the top left and y pointing down. GetWorldCorners returns bottom-left as c[0] and
        /// top-right as c[2]. For example, with ui yMax 500 and a top edge at 400, the result's y
        /// is 100.
        /// </summary>
        Rect UiBox(RectTransform target)
        {
            var c = new Vector3[4];
            target.GetWorldCorners(c);
            Vector2 a = ui.InverseTransformPoint(c[0]), b = ui.InverseTransformPoint(c[2]);
            return new Rect(a.x - ui.rect.xMin, ui.rect.yMax - b.y, b.x - a.x, b.y - a.y);
        }

        void BuildAllianceTip(Player p)
        {
            // Any earlier tip is torn down before a new one is built, so at most one tip view
            // exists at a time.
            if (allianceTipView)
            {
                allianceTipView.gameObject.SetActive(false);
                Destroy(allianceTipView.gameObject);
            }
            allianceTipView = null;
            destroyerTipText = null;
            bool onGuild = guildTip != "";
            // Keys have the form "kind:index", such as "class:3". Guild tips read their bonus from
            // guildTip but anchor to guildTipBadge in guildBadges.
            string key = onGuild ? guildTip : allianceTip;
            var tiles = onGuild ? guildBadges : allianceTipCard ? cardTiles : panelTiles;
            // If the player, key or anchor tile is missing or destroyed, or if a card tip's hero
            // panel is gone, all tip state is reset and nothing is drawn.
            if (p == null || key == "" || !tiles.TryGetValue(onGuild ? guildTipBadge : key, out RectTransform badge) || !badge || (allianceTipCard && !heroPanel))
            {
                allianceTip = "";
                allianceTipCard = false;
                guildTip = guildTipBadge = "";
                return;
            }
            string[] bonus = key.Split(':');
            string kind = bonus[0];
            // Requires an integer after the colon.
            int index = int.Parse(bonus[1]);
            bool openedFromHeroCard = allianceTipCard;
            float width = 392f, pad = 10f, portrait = 44f;
            float rowSize = 44f;
            int titleSize = 32, stepSize = 22, noteSize = 22;
            MarkTile current;
            string[] heroIds, steps;
            int lit;
            var extraRows = new List<(string text, Color color, bool haste)>();
            if (kind == "race")
            {
                current = RaceTile(p, index);
                int shown = p.RaceShown(index, out bool _);
                heroIds = (from h in Catalog.Heroes where h.race == index orderby h.rarity select h.id).ToArray();
                int[] raceThresholds = { 1, 2, 4 };
                steps = new string[raceThresholds.Length];
                for (int i = 0; i < raceThresholds.Length; i++)
                    steps[i] = RiftText.Get("bonus.tip.race_step", raceThresholds[i], BookAlliancePercent(index, i) + " " + BookAllianceEffect(index, false));
                // Race steps unlock at 1, 2 and 4 shown heroes, and lit is the highest step
                // reached. For example, 3 shown gives step 1, and 0 shown gives -1, meaning no
                // step is lit.
                lit = shown >= 4 ? 2 : shown >= 2 ? 1 : shown >= 1 ? 0 : -1;
            }
            else if (kind == "class")
            {
                current = ClassTile(p, index);
                heroIds = Marks.Classes[index].heroes;
                steps = ClassTipLines(index);
                lit = ClassStep(p, index);
                // A Destroyers class with a lit step gets a live haste row, flagged so it is
                // cached in destroyerTipText for in-place refresh.
                if (Marks.Classes[index].bonusType == "destroyers" && lit >= 0) extraRows.Add((DestroyerNowLine(p), MarkAmber, true));
            }
            else
            {
                current = PairTile(p, index);
                heroIds = Marks.Pairs[index].heroes;
                steps = new[] { PairLine(index) };
                // A pair has a single step, so lit is either 0 or -1. A non-empty missing line is
                // added as a grey note.
                lit = PairLit(p, index) ? 0 : -1;
                string missing = PairMissingLine(p, index);
                if (missing != "") extraRows.Add((missing, MarkGrey, false));
            }
            // The count has the form "have/need", such as "2/4", and both parts are parsed for the
            // title.
            string[] cv = current.count.Split('/');
            string title = MarkTitle(current.name, int.Parse(cv[0]), int.Parse(cv[1]));
            // Hero ids that the catalogue cannot resolve are dropped.
            HeroDef[] heroes = heroIds.Select(Catalog.Hero).Where(d => d != null).ToArray();
            // Two hero columns, each (392 - 20 - 10) / 2 = 181 wide.
            float rowWidth = (width - pad * 2f - 10f) * .5f;
            var panel = ModernPanel("Alliance tip", ui, 0f, 0f, width, 10f, SurfaceLine, 10f);
            allianceTipView = panel;
            panel.GetComponent<HeroCardSurface>().stroke = 1.5f;
            float lineY = 10f;
            RawImage art = SkinPicture("Alliance tip icon", panel, current.icon, pad, lineY, portrait, portrait);
            if (!current.active) Greyed(art, 0.8f);
            Text tipTitle = HudText(panel, title, pad + portrait + 10f, lineY, width - pad * 2f - portrait - 10f, portrait, titleSize, Cream);
            tipTitle.name = "Alliance tip title"; tipTitle.fontStyle = FontStyle.Normal;
            tipTitle.color = new Color32(240, 226, 196, 255);
            lineY += portrait + 8f;
            float heroTop = lineY;
            for (int i = 0; i < heroes.Length; i++)
            {
                HeroDef details = heroes[i];
                // Owned means the hero is on the board and not benched. Benched heroes count as
                // recruited only in guild tips.
                bool owned = p.heroes.Any(h => !h.bench && h.id == details.id);
                bool recruited = owned || onGuild && p.heroes.Any(h => h.id == details.id);
                // For example, i = 3 gives column 1 at x = 10 + 191 = 201 and row 1 at y = heroTop
                // + 49.
                float rowX = pad + i % 2 * (rowWidth + 10f), rowY = heroTop + i / 2 * (rowSize + 5f);
                var rowPortrait = DockSurface("Alliance tip hero " + details.id, panel, rowX, rowY, rowSize, rowSize, BenchWindowTop, BenchWindowBottom, 8f);
                rowPortrait.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                UnityEngine.Object rowArt = PortraitArt(details, ViewSkin(details));
                float rowAspect = rowArt is Sprite rowSprite ? rowSprite.rect.width / rowSprite.rect.height
                    : rowArt is Texture rowTexture ? rowTexture.width / (float)rowTexture.height : 1f;
                // The crop always covers the square and is clipped by the Mask. An aspect of 2
                // gives 88 by 44, shifted 22 pixels left to centre it. An aspect of 0.5 gives 44
                // by 88, overflowing downward.
                float rowImageHeight = Mathf.Max(rowSize, rowSize * rowAspect);
                var rowCrop = CardRect("Alliance tip portrait bounds", rowPortrait.transform, (rowSize - rowImageHeight) * .5f, 0f, rowImageHeight, rowImageHeight / rowAspect);
                HeroPortrait("Alliance tip portrait", rowCrop, details, ViewSkin(details), new Rect(.12f, .30f, .76f, .62f));
                if (!recruited) foreach (Graphic g in rowCrop.GetComponentsInChildren<Graphic>()) Greyed(g, .70f);
                var rowCard = DockSurface("Alliance tip hero rim", panel, rowX, rowY, rowSize, rowSize, Color.clear, Color.clear, 8f);
                rowCard.stroke = 1.5f;
                // The rim is gold for owned heroes, pale blue for heroes that are only recruited,
                // and faint grey otherwise.
                rowCard.border = owned ? new Color(Gold.r, Gold.g, Gold.b, 0.8f) : recruited ? new Color(0.85f, .9f, 1f, 0.85f) : new Color(.5f, 0.55f, .6f, .5f);
                float nameW = rowWidth - rowSize - 6f;
                Text name = HudText(panel, BattleHeroName(details), rowX + rowSize + 6f, rowY, nameW, rowSize, noteSize, recruited ? Cream : MarkGrey);
                name.name = "Alliance tip name " + details.id; name.fontStyle = FontStyle.Normal; name.resizeTextForBestFit = true; name.resizeTextMinSize = 16; name.resizeTextMaxSize = noteSize;
            }
            // Steps start below the last hero row: 3 heroes give 2 rows, so lineY is heroTop + 98
            // + 4.
            lineY = heroTop + (heroes.Length + 1) / 2 * (rowSize + 5f) + 4f;
            float rowsWidth = width - pad * 2f - 12f;
            for (int i = 0; i < steps.Length; i++)
            {
                // Pair steps never get the gold background; their text is cream when the pair is
                // lit.
                bool currentStep = i == lit && kind != "pair";
                // The text is created 1 pixel high so its preferredHeight can be measured before
                // the row is sized.
                Text rowText = HudText(panel, steps[i], 0f, 0f, rowsWidth, 1f, stepSize, currentStep || kind == "pair" && lit == 0 ? Cream : MarkGrey);
                rowText.name = "Alliance tip step " + i; rowText.fontStyle = FontStyle.Normal;
                float rowHeight = Mathf.Ceil(rowText.preferredHeight) + 8f;
                if (currentStep)
                {
                    var current2 = ModernPanel("Alliance tip current step", panel, pad, lineY, width - pad * 2f, rowHeight, new Color(Gold.r, Gold.g, Gold.b, 0.8f), 6f);
                    var ring = current2.GetComponent<HeroCardSurface>();
                    ring.top = new Color32(64, (byte)50, 22, 235); ring.bottom = new Color32(46, 36, 16, 235);
                    ring.raycastTarget = false;
                    // The highlight panel is created after the text, so the text is moved to last
                    // sibling to draw above it.
                    rowText.transform.SetAsLastSibling();
                }
                rowText.rectTransform.anchoredPosition = new Vector2(pad + 6f, -lineY);
                rowText.rectTransform.sizeDelta = new Vector2(rowsWidth, rowHeight);
                lineY += rowHeight + 2f;
            }
            foreach (var extra in extraRows)
            {
                Text rowText = HudText(panel, extra.text, 0f, 0f, rowsWidth, 1f, stepSize, extra.color);
                rowText.name = extra.haste ? "Alliance tip haste" : "Alliance tip note"; rowText.fontStyle = FontStyle.Normal;
                float rowHeight = Mathf.Ceil(rowText.preferredHeight) + 8f;
                rowText.rectTransform.anchoredPosition = new Vector2(pad + 6f, -lineY);
                rowText.rectTransform.sizeDelta = new Vector2(rowsWidth, rowHeight);
                // Only the haste row is cached, so UpdateAlliancesInPlace can keep it current.
                if (extra.haste) destroyerTipText = rowText;
                lineY += rowHeight + 2f;
            }
            float height = lineY + 8f;
            // The final height is known only after all rows are laid out, and placement below
            // depends on it.
            panel.sizeDelta = new Vector2(width, height);
            Rect box = UiBox(badge);
            // anchorY is the vertical centre of the anchor tile in top-down ui coordinates. For
            // example, an anchorY of 300 places the tip at py 270 unless clamped.
            float anchorY = box.y + box.height * .5f;
            float px, py, ux;
            if (onGuild)
            {
                // Guild tips sit to the right of their badge and are clamped to the screen.
                // Mathf.Max keeps the upper bound from falling below the lower one when the tip is
                // taller than the space.
                px = Mathf.Clamp(box.xMax + 16f, 8f, Mathf.Max(8f, ui.rect.width - width - 8f));
                ux = ui.rect.height - 8f;
                py = Mathf.Clamp(anchorY - 30f, 8f, Mathf.Max(8f, ux - height));
            }
            else if (openedFromHeroCard)
            {
                // Card tips sit right of the hero panel, stay above the dock and stay at least 70
                // pixels from the top.
                px = Mathf.Min(UiBox(heroPanel).xMax + 14f, ui.rect.width - width - 8f);
                ux = ui.rect.height - DockReservedHeight + 4f;
                py = Mathf.Clamp(anchorY - 30f, 70f, Mathf.Max(70f, ux - height));
            }
            else
            {
                // Rail tips sit left of the alliance list, or left of the badge when no list is
                // drawn, and stay above the dock plus another 150 pixels.
                float right = alliancePanel ? UiBox(alliancePanel).x : box.x;
                px = Mathf.Max(8f, right - 14f - width);
                ux = ui.rect.height - (DockReservedHeight + 132f) - 18f;
                py = Mathf.Clamp(anchorY - 30f, 70f, Mathf.Max(70f, ux - height));
            }
            panel.anchoredPosition = new Vector2(px, -py);
            // The pointer takes the panel's surface colour.
            Color tipWindow = new Color(SurfaceTop.r, SurfaceTop.g, SurfaceTop.b, 1f);
            bool calloutOnRight = openedFromHeroCard || onGuild;
            // The pointer sits on the left edge for right-side tips and on the right edge
            // otherwise. Its y is clamped between 22 and height - 22 to stay off the corners,
            // minus 15 for half of its 30-pixel height.
            HeroPanelIcon callout = CardSymbol("Alliance tip pointer", panel, HeroPanelIcon.Symbol.TooltipPointer, calloutOnRight ? -17f : width - 1f, Mathf.Clamp(anchorY - py, 22f, height - 22f) - 15f, 18f, 30f, tipWindow);
            callout.raycastTarget = false;
            if (!calloutOnRight)
            {
                callout.rectTransform.pivot = new Vector2(.5f, .5f);
                // Moving the pivot to the centre shifts the graphic, so the offset of half its
                // size compensates before the 180-degree turn makes it point right.
                callout.rectTransform.anchoredPosition += new Vector2(9f, -15f);
                callout.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
            }
            // Making the tip the last sibling draws it above other ui elements.
            panel.SetAsLastSibling();
        }

        /// <summary>
        /// Builds the race tile plus class and pair tiles when their indices are valid. Each name
        /// is measured with a temporary Text that is destroyed right after.
        /// </summary>
        void BuildHeroMarkTiles(Player p, HeroDef d)
        {
            cardTiles.Clear();
            var current = new List<MarkTile> { RaceTile(p, d.race) };
            if (d.classIndex >= 0 && d.classIndex < Marks.Classes.Length) current.Add(ClassTile(p, d.classIndex));
            if (d.pairIndex >= 0 && d.pairIndex < Marks.Pairs.Length) current.Add(PairTile(p, d.pairIndex));
            float[] baseWidth = new float[current.Count];
            float baseTotal = 0f;
            for (int i = 0; i < current.Count; i++)
            {
                Text measure = HudText(heroPanel, current[i].name, 0, 0, 10, 10, 14);
                measure.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Base width is the 46-pixel icon area, plus the name width (at least 40), plus 8
                // pixels of padding.
                baseWidth[i] = 46f + Mathf.Max(measure.preferredWidth, 40f) + 8f;
                baseTotal += baseWidth[i];
                Destroy(measure.gameObject);
            }
            const float rowWidth = 264f + 92f;
            float tileTotal = rowWidth - 5f * (current.Count - 1);
            // The 356-pixel row minus 5-pixel gaps leaves 346 for three tiles. If the base widths
            // fit, the spare space is shared equally: bases of 100, 120 and 90 total 310 and
            // become 112, 132 and 102. If they don't fit, widths are scaled proportionally: a
            // total of 400 scales each by 346 / 400.
            float tileExtra = (tileTotal - baseTotal) / current.Count;
            float tileX = 22f;
            for (int i = 0; i < current.Count; i++)
            {
                MarkTile tile = current[i];
                string id = tile.id;
                float width = baseTotal <= tileTotal ? baseWidth[i] + tileExtra : baseWidth[i] * tileTotal / baseTotal;
                // Highlighted only when the open tip came from the hero card.
                bool open = allianceTipCard && allianceTip == id;
                Button b = ModernButton("Hero mark tile " + id, heroPanel, tileX, MarkTilesTop, width, MarkTilesHeight, delegate { ToggleAllianceTip(id, true); }, open ? Gold : SurfaceLineFaint, 8f, true);
                HeroCardSurface surface = b.GetComponent<HeroCardSurface>();
                surface.top = TileTop; surface.bottom = TileBottom;
                if (open) surface.stroke = 1.5f;
                RawImage icon = SkinPicture("Hero mark icon", b.transform, tile.icon, 7f, 8f, 34f, 34f);
                if (!tile.active) Greyed(icon, 0.8f);
                if (tile.blood) BloodDrop(b.transform, 35f, 3f, 8f);
                Text tileName = HudText(b.transform, tile.name, 46f, 4f, width - 46f - 4f, 19f, 14, CardSilver);
                tileName.name = "Hero mark name"; tileName.fontStyle = FontStyle.Normal; tileName.resizeTextForBestFit = true; tileName.resizeTextMinSize = 10; tileName.resizeTextMaxSize = 14;
                Text tileCount = HudText(b.transform, tile.count, 46f, 22, width - 46f - 4f, 25f, 20, MarkCountColor(tile));
                tileCount.name = "Hero mark count"; tileCount.fontStyle = FontStyle.Normal;
                // BuildAllianceTip looks up this map to anchor card tips.
                cardTiles[id] = b.transform as RectTransform;
                tileX += width + 5f;
            }
        }
    }
}
