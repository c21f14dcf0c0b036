/*
 * Builds the guardian level-up card on the result screen, the guardian shield and relic badge in
 * each player row, and the nameplate for a watched player. It also runs the relic tooltip and
 * holds small hero-book helpers. The tooltip's state lives in shared fields: relicTip,
 * relicTipPlayer, relicTipPlate, relicTipAnchor and relicTipHeight. ToggleRelicTip sets these
 * fields, BuildRelicTip creates the panel and PlaceRelicTip positions it. UpdateRelicTip then
 * re-checks the tip, closes it or places it again. The hero-book openers call OpenHeroBook first,
 * which resets every filter, then change the filter and render again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;
using TextAnchor = UnityEngine.TextAnchor;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        void BuildGuardianCard(RectTransform card, GuardianLevelCell gain, float w, bool last)
        {
            var back = HeroSurface("Guardian card backdrop", card, 0, 0, w, GuardianCardHeight(gain), new Color(Gold.r, Gold.g, Gold.b, .55f), 8);
            var surface = back.GetComponent<HeroCardSurface>();
            surface.top = new Color(0.1f, 0.18f, 0.22f, .92f);
            surface.bottom = new Color(0.03f, 0.08f, 0.11f, .92f);
            surface.raycastTarget = false;
            // A positive star count picks the star-up text with the star number; otherwise the
            // level-up text with the level is shown.
            var level = gain.star > 0 ? RiftText.Get("battle.guardian.star_up") + "  ★ " + gain.star : RiftText.Get("battle.guardian.level_up") + "  " + gain.level;
            var head = ResultText(card, level, 12, 4, w - 24, 42, 30, Gold, true, TextAnchor.MiddleCenter);
            head.name = "Guardian level up";
            head.gameObject.AddComponent<ResultGoldText>();
            var y = 50f;
            var rewards = AccountClient.Rewards(gain).Take(2).ToArray();
            if (rewards.Length > 0)
            {
                // Splits the inner width evenly between rewards; for example, w 424 with two
                // rewards gives cells of 200, and the second starts at x 212.
                var cell = (w - 24) / rewards.Length;
                for (int i = 0; i < rewards.Length; i++)
                {
                    var reward = rewards[i];
                    var x = 12 + cell * i;
                    var icon = GuardianText.RewardTexture(reward);
                    // With no texture the name uses the whole cell; with an icon it is pushed
                    // right by the 50 px icon plus an 8 px gap.
                    float start = 0;
                    if (icon)
                    {
                        var view = CardRect("Guardian reward icon", card, x, y, 50f, 50f).gameObject.AddComponent<RawImage>();
                        view.texture = icon; view.raycastTarget = false;
                        start = 50f + 8;
                    }
                    var text = ResultText(card, GuardianText.RewardName(reward), x + start, y, cell - start - 6, 50f, 18, White, false, TextAnchor.MiddleLeft);
                    text.name = "Guardian reward";
                    text.horizontalOverflow = HorizontalWrapMode.Wrap;
                    text.resizeTextForBestFit = true;
                    text.resizeTextMinSize = 13;
                    text.resizeTextMaxSize = 18;
                }
                // y moves down only when a reward row was drawn, so unlocks move up to y 50 when
                // there are no rewards.
                y += 50f + 8;
            }
            foreach (var item in GuardianText.UnlockLines(AccountClient.Unlocks(gain)).Take(2))
            {
                var row = ResultText(card, item, 12, y, w - 24, 26f, 18, Cream, false, TextAnchor.MiddleLeft);
                row.name = "Guardian unlock";
                row.resizeTextForBestFit = true;
                row.resizeTextMinSize = 13;
                row.resizeTextMaxSize = 18;
                y += 26f;
            }
            // Unlocks are queried again over the full list, so the button appears for a
            // battle_pass unlock even if it is not among the two lines shown. The button's right
            // edge ends 12 px inside the card.
            if (AccountClient.Unlocks(gain).Any(u => u.kind == "battle_pass"))
            {
                var button = HeroSurfaceButton("Guardian view pass", card, w - 232, y + 4, 220, 38,
                    new Color(0.76f, 0.65f, 0.38f, .8f), OpenPassFromResult, last, 6);
                ResultText(button.transform, RiftText.Get("battle.guardian.view"), 8, 0, 204, 38, 19, Gold, false, TextAnchor.MiddleCenter);
            }
        }
        /// <summary>
        /// Goes back home before asking the main screen for the pass; nothing opens if mainScreen
        /// is missing.
        /// </summary>
        void OpenPassFromResult()
        {
            ReturnHome();
            if (mainScreen) mainScreen.OpenPassAfterResult();
        }
        /// <summary>
        /// The shield's CanvasGroup ignores parent groups and blocks no raycasts, so it keeps its
        /// own state and clicks pass through it. The relic icon is the row's only click target
        /// here.
        /// </summary>
        void CreatePlayerGuardian(PlayerRow row, Player player)
        {
            var shield = CardRect("Player guardian shield", row.rect, 4, 2, 44, 44);
            row.guardianShield = shield.gameObject;
            var group = shield.gameObject.AddComponent<CanvasGroup>();
            group.ignoreParentGroups = true; group.blocksRaycasts = false; group.interactable = false;
            var icon = shield.gameObject.AddComponent<RawImage>();
            icon.texture = GuardianText.Shield; icon.raycastTarget = false;
            row.guardianLevel = HudText(shield, "", 0, -1, 44, 44, 14, Cream, TextAnchor.MiddleCenter);
            row.guardianLevel.fontStyle = FontStyle.Bold; row.guardianLevel.name = "Player guardian level";
            var relic = CardRect("Player relic", row.rect, PlayerTextRight - 44, PlayerRelicTop, 44, 44);
            row.relic = relic.gameObject.AddComponent<RawImage>(); row.relic.raycastTarget = true;
            var button = relic.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            var playerKey = player.id;
            // The player id is captured per row. A click does nothing while the row has no relic
            // id.
            button.onClick.AddListener(() => { if (!string.IsNullOrEmpty(row.relicId)) ToggleRelicTip(playerKey, relic, false); });
            // Clearing relicId makes the next UpdatePlayerGuardian see a change and load the
            // texture for any non-null relic.
            row.relicId = null;
            UpdatePlayerGuardian(row, player);
        }
        /// <summary>
        /// Returns early for rows built without a shield. The shield shows only for level above 0.
        /// The relic texture reloads only when the relic id changes, and an id unknown to Relics
        /// gives no texture, which hides the icon.
        /// </summary>
        void UpdatePlayerGuardian(PlayerRow row, Player p)
        {
            if (!row.guardianShield) return;
            var active = p.level > 0;
            row.guardianShield.SetActive(active);
            if (active) row.guardianLevel.text = p.level.ToString();
            if (row.relicId != p.relic) { row.relicId = p.relic; row.relic.texture = Relics.Get(p.relic) != null ? GuardianText.RelicTexture(p.relic) : null; }
            var visible = row.relic.texture != null;
            row.relic.gameObject.SetActive(visible);
            // Narrows the guild label while the relic icon shows: 248 − 132 = 116 wide, otherwise
            // PlayerTextRight − 132.
            row.guild.rectTransform.sizeDelta = new Vector2((visible ? 248f : PlayerTextRight) - 132, row.guild.rectTransform.sizeDelta.y);
        }
        /// <summary>
        /// Builds a suffix such as " / 30" when the starting HP for the player's relic is 30.
        /// </summary>
        static string MaxHpText(Player p) { return " / " + Relics.StartHp(Relics.Of(p)); }
        /// <summary>
        /// Does nothing when no one is viewed or the local player is viewed. The plate is at most
        /// 560 wide or half the UI width, and its bottom-centre pivot places it above + 56 px up
        /// from the overlay bottom.
        /// </summary>
        void BuildWatchedPlate(RectTransform overlay, float above)
        {
            var p = ViewedPlayer;
            if (p == null || p.id == playerId) return;
            var guarded = p.level > 0;
            var relic = Relics.Get(p.relic) != null;
            var width = Mathf.Min(560, ui.rect.width * .5f);
            var plate = HudBox("Watched player plate", overlay, -width * .5f, -(above + 48f + 8), width, 48f, Color.clear, new Vector2(.5f, 0));
            // DestroyImmediate is needed because a GameObject can hold only one Graphic. A
            // deferred Destroy would still leave the Image in place when HeroCardSurface is added.
            DestroyImmediate(plate.GetComponent<Image>());
            var surface = plate.gameObject.AddComponent<HeroCardSurface>();
            surface.radius = 10; surface.stroke = 1.5f; surface.border = new Color(Gold.r, Gold.g, Gold.b, .6f);
            surface.top = new Color(.05f, .12f, .16f, .9f); surface.bottom = new Color(.02f, .06f, .09f, .9f);
            // Text starts at x 10 and moves 46 px right when the shield is drawn.
            var left = 10f;
            if (guarded)
            {
                var icon = CardRect("Watched guardian shield", plate, left - 2, 2, 44, 44).gameObject.AddComponent<RawImage>();
                icon.texture = GuardianText.Shield; icon.raycastTarget = false;
                HudText(icon.transform, p.level.ToString(), 0, -1, 44, 44, 14, Cream, TextAnchor.MiddleCenter).fontStyle = FontStyle.Bold;
                left += 46f;
            }
            // Reserves 230 px on the right for the relic button when there is one. Rich text is
            // off so markup in names shows literally.
            var text = HudText(plate, BattlePlayerName(p), left, 0, width - left - (relic ? 230 : 12), 48f, 21, Cream);
            text.supportRichText = false;
            text.resizeTextForBestFit = true; text.resizeTextMinSize = 14; text.resizeTextMaxSize = 21;
            if (relic)
            {
                var id = p.id;
                // anchor is declared before the button so the click lambda reads the button's
                // transform, which is assigned just after.
                RectTransform anchor = null;
                var button = CardButton("Watched relic", plate, width - 222, 2, 214, 44, Color.clear, () => ToggleRelicTip(id, anchor, true), true);
                anchor = (RectTransform)button.transform;
                var icon = CardRect("Watched relic icon", button.transform, 0, 1, 42, 42).gameObject.AddComponent<RawImage>();
                icon.texture = GuardianText.RelicTexture(p.relic); icon.raycastTarget = false;
                var name = HudText(button.transform, GuardianText.RelicName(p.relic), 48f, 0, 166, 44, 17, Gold);
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 12; name.resizeTextMaxSize = 17;
                // If the tip is already open for this player from the plate, it is pointed at this
                // newly built button. Placement and closing then follow the new button.
                if (relicTip && relicTipPlate && relicTipPlayer == p.id) relicTipAnchor = anchor;
            }
        }

        /// <summary>
        /// A second press from the same player and the same source closes the tip. Any other press
        /// closes the current tip and opens a new one. It gives up when the player, a known relic
        /// or the anchor is missing. Open modals, hero panels or selections are closed and the HUD
        /// is rebuilt after the tip is built; otherwise only the alliance tip and emote picker are
        /// closed.
        /// </summary>
        void ToggleRelicTip(string id, RectTransform anchor, bool plate)
        {
            if (relicTip && relicTipPlayer == id && relicTipPlate == plate) { CloseRelicTip(); return; }
            CloseRelicTip();
            var p = FindPlayer(id);
            if (p == null || Relics.Get(p.relic) == null || !anchor) return;
            var switchSurface = modal || heroPanel || selected >= 0;
            if (switchSurface) CloseModal();
            else { CloseAllianceTip(); CloseBattleEmotePicker(); }
            relicTipPlayer = id;
            relicTipPlate = plate;
            relicTipAnchor = anchor;
            BuildRelicTip(p);
            if (switchSurface) BuildHud();
            PlaceRelicTip();
        }
        /// <summary>
        /// Hides the tip first because Destroy only takes effect at the end of the frame. Resets
        /// all tip state, with the player set to "" rather than null.
        /// </summary>
        void CloseRelicTip()
        {
            if (relicTip) { relicTip.gameObject.SetActive(false); Destroy(relicTip.gameObject); }
            relicTip = relicTipAnchor = null; relicTipPlayer = ""; relicTipPlate = false;
        }
        /// <summary>
        /// Sets the title at y 12, the kind line at y 49 and the description at y 89. The height is
        /// the body plus 107. For example, in a UI 700 high the room is 622. A body taller than 515
        /// is capped at room − 107 = 515 (never below 40) and switched to best-fit text.
        /// </summary>
        void BuildRelicTip(Player p)
        {
            var surface = new Color(SurfaceTop.r, SurfaceTop.g, SurfaceTop.b, 1);
            // Created 1 px high and resized once the body has been measured.
            relicTip = HudBox("Relic tooltip", ui, 0, 0, RelicTipWidth, 1, surface);
            var textWidth = RelicTipWidth - RelicTipPadding * 2;
            var title = HudText(relicTip, GuardianText.RelicName(p.relic), RelicTipPadding, 12, textWidth, 34f, 22, Gold);
            title.name = "Relic tooltip title"; title.resizeTextForBestFit = true; title.resizeTextMinSize = 16; title.resizeTextMaxSize = 22;
            var kind = HudText(relicTip, RiftText.Get("menu.guardian.relic") + " · " + BattlePlayerName(p), RelicTipPadding, 49, textWidth, 28, 16, Muted);
            kind.name = "Relic tooltip kind"; kind.supportRichText = false; kind.resizeTextForBestFit = true; kind.resizeTextMinSize = 12; kind.resizeTextMaxSize = 16;
            // Starts 1000 high so preferredHeight measures the wrapped text at textWidth before
            // the real height is set.
            var body = HudText(relicTip, GuardianText.RelicDescription(p.relic), RelicTipPadding, 89, textWidth, 1000, 19, White, TextAnchor.UpperLeft);
            body.name = "Relic tooltip description";
            var room = ui.rect.height - 62f - 16f;
            var bodyHeight = Mathf.Ceil(body.preferredHeight);
            if (bodyHeight + 10f + 97f > room)
            {
                bodyHeight = Mathf.Max(40f, room - 107f);
                body.resizeTextForBestFit = true; body.resizeTextMinSize = 13; body.resizeTextMaxSize = 19;
            }
            body.rectTransform.sizeDelta = new Vector2(textWidth, bodyHeight);
            relicTipHeight = bodyHeight + 10f + 97f;
            relicTip.sizeDelta = new Vector2(RelicTipWidth, relicTipHeight);
            CardBorder(relicTip, RelicTipWidth, relicTipHeight, SurfaceLine);
            // PlaceRelicTip finds the pointer by this exact name, so renaming it stops the pointer
            // from being moved.
            var pointer = CardSymbol("Relic tooltip pointer", relicTip, HeroPanelIcon.Symbol.TooltipPointer, -10, 0, 12, RelicTipPadding, surface);
            pointer.raycastTarget = true;
        }
        /// <summary>
        /// UiBox rectangles have y growing downward, which is why the position is written as −y.
        /// Tips from the plate go 14 px right of the plate. If that would run past the right margin
        /// of 8, the tip is centred on the anchor and kept between the 8 px margins. Tips from rows
        /// go 14 px right of the players panel and stay above the dock.
        /// </summary>
        void PlaceRelicTip()
        {
            if (!relicTip || !relicTipAnchor) return;
            var rect = UiBox(relicTipAnchor);
            var center = rect.y + rect.height * .5f;
            const float topLimit = 70f;
            float x, limitBottom, y;
            var below = false;
            if (relicTipPlate)
            {
                var plate = relicTipAnchor.parent as RectTransform;
                var platePage = plate ? UiBox(plate) : rect;
                x = platePage.xMax + 14f;
                limitBottom = platePage.yMax;
                if (x + RelicTipWidth > ui.rect.width - 8f)
                {
                    below = true;
                    x = Mathf.Clamp(rect.x + rect.width * .5f - RelicTipWidth * .5f, 8, Mathf.Max(8, ui.rect.width - RelicTipWidth - 8f));
                }
            }
            else
            {
                x = (playersPanel ? UiBox(playersPanel).xMax : rect.xMax) + 14f;
                limitBottom = ui.rect.height - DockReservedHeight - 8f;
            }
            // In the below case the tip's bottom sits 14 px above the anchor's top, but never
            // above y 70. Otherwise the tip is centred on the anchor. For example, centre 400 and
            // height 200 give y 300, clamped between 70 and limitBottom − height, and 70 wins when
            // space is short.
            y = below
                ? Mathf.Max(topLimit, rect.y - relicTipHeight - 14f)
                : Mathf.Clamp(center - relicTipHeight * .5f, topLimit, Mathf.Max(topLimit, limitBottom - relicTipHeight));
            relicTip.anchoredPosition = new Vector2(x, -y);
            var pointer = relicTip.Find("Relic tooltip pointer") as RectTransform;
            if (pointer != null)
            {
                // In the below case the pointer turns 90° and sits under the tip at the anchor's
                // horizontal centre, kept within the padding.
                if (below)
                {
                    pointer.localRotation = Quaternion.Euler(0, 0, 90f);
                    var icon = Mathf.Clamp(rect.x + rect.width * .5f - x, RelicTipPadding, RelicTipWidth - RelicTipPadding);
                    pointer.anchoredPosition = new Vector2(icon - 10, -(relicTipHeight + 10f));
                    return;
                }
                pointer.localRotation = Quaternion.identity;
                // Keeps the side pointer level with the anchor's centre and at least 16 px from
                // the tip's top and bottom.
                var iconY = Mathf.Clamp(center - y, 16f, relicTipHeight - 16f);
                pointer.anchoredPosition = new Vector2(-10, -(iconY - 10f));
            }
        }
        /// <summary>
        /// Closes the tip in any of these cases: home, a modal or hero panel is open, the anchor is
        /// gone or hidden, the player or relic is gone, or a plate tip's player is no longer
        /// viewed. Row tips also close once the icon's centre scrolls outside the players viewport.
        /// </summary>
        void UpdateRelicTip()
        {
            if (!relicTip) return;
            var viewed = FindPlayer(relicTipPlayer);
            var gone = home || modal || heroPanel || !relicTipAnchor || !relicTipAnchor.gameObject.activeInHierarchy
                || viewed == null || Relics.Get(viewed.relic) == null
                || relicTipPlate && ViewedPlayer?.id != relicTipPlayer;
            if (!gone && !relicTipPlate && playersViewport)
            {
                var visible = UiBox(playersViewport);
                var iconY = UiBox(relicTipAnchor).y + UiBox(relicTipAnchor).height * .5f;
                gone = iconY < visible.y || iconY > visible.yMax;
            }
            if (gone)
            {
                CloseRelicTip();
                return;
            }
            // Takes the last touch that began this frame. A mouse press counts only when no
            // touches are active.
            Vector2? press = null;
            for (int i = 0; i < Input.touchCount; i++)
            {
                var touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Began) press = touch.position;
            }
            if (!press.HasValue && Input.touchCount == 0 && Input.GetMouseButtonDown(0)) press = Input.mousePosition;
            if (press.HasValue && canvas && EventSystem.current)
            {
                var hits = new List<RaycastResult>();
                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                raycaster.Raycast(new PointerEventData(EventSystem.current) { position = press.Value }, hits);
                var top = hits.Count > 0 ? hits[0].gameObject.transform : null;
                // A press that hits nothing, or hits something outside the tip, closes it. Relic
                // icons are exempt so their own click handler can toggle the tip or switch it to
                // another player.
                if (!top || !top.IsChildOf(relicTip) && !IsRelicIcon(top))
                {
                    CloseRelicTip();
                    return;
                }
            }
            // Keeps the tip as the UI's last child so it draws above anything built later, then
            // places it again to follow a moving anchor.
            if (relicTip.GetSiblingIndex() != ui.childCount - 1) relicTip.SetAsLastSibling();
            PlaceRelicTip();
        }
        /// <summary>
        /// Checks the hit and at most two parents for the names given in CreatePlayerGuardian and
        /// BuildWatchedPlate. Renaming those objects breaks this check.
        /// </summary>
        static bool IsRelicIcon(Transform t)
        {
            for (int i = 0; t && i < 3; i++, t = t.parent) if (t.name == "Player relic" || t.name == "Watched relic") return true;
            return false;
        }
        /// <summary>
        /// The attached target's callback writes its held state into bookPointerHeld.
        /// </summary>
        void BookHold(GameObject target) => target.AddComponent<BackpackPointerTarget>().hold = value => bookPointerHeld = value;
        /// <summary>
        /// A hero surface with a fixed dark blue gradient in place of the default colours.
        /// </summary>
        RectTransform BookSurface(string name, Transform parent, float x, float y, float width, float height, Color edge, float radius = 8f)
        {
            var panel = HeroSurface(name, parent, x, y, width, height, edge, radius);
            var surface = panel.GetComponent<HeroCardSurface>();
            surface.top = new Color32(15, 27, 44, 255);
            surface.bottom = new Color32(6, 14, 27, 255);
            return panel;
        }
        /// <summary>
        /// Clicks go through Click, and the surface is the target graphic for the button's
        /// transitions.
        /// </summary>
        Button BookButton(string name, Transform parent, float x, float y, float width, float height, Color edge, Action action, bool enabled = true, float radius = 8f)
        {
            var panel = BookSurface(name, parent, x, y, width, height, edge, radius);
            var button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel.GetComponent<HeroCardSurface>();
            button.interactable = enabled;
            button.onClick.AddListener(() => Click(action));
            return button;
        }
        /// <summary>
        /// Sets top and bottom to the same colour for a flat selected fill.
        /// </summary>
        void BookSelectedSurface(Component component)
        {
            var surface = component.GetComponent<HeroCardSurface>();
            surface.top = surface.bottom = BookSelected;
        }
        /// <summary>
        /// Resets every filter, selection and scroll field, then renders, so each open starts from
        /// the same state.
        /// </summary>
        void OpenHeroBook(int tab = 0)
        {
            CloseModal(); bookTab = tab; bookRaces.Clear(); bookSort = 0; bookStars = 1; bookHero = null; bookHeroScroll = bookInfoScroll = 1; bookAllianceRace = -1; bookAllianceScroll = 1;
            bookMarkKind = 0; bookMarkIndex = 0; bookAllianceListScroll = 1;
            bookItemQualities.Clear(); bookItem = null; bookItemScroll = bookItemInfoScroll = 1; codexRace = 0; RenderHeroBook();
        }
        /// <summary>
        /// Renders once inside OpenHeroBook and again after the filter is set. An out-of-range race
        /// leaves the list unfiltered.
        /// </summary>
        void Codex(int race) { OpenHeroBook(0); if (race >= 0 && race < Catalog.Races.Length) { bookRaces.Add(race); codexRace = race; } RenderHeroBook(); }
        void OpenBookAlliance(int race) { OpenHeroBook(1); bookAllianceRace = race; RenderHeroBook(); }
        /// <summary>
        /// Rebuilds the home screen or the HUD, whichever was showing.
        /// </summary>
        void CloseHeroBook() { CloseModal(); if (home) BuildHome(); else BuildHud(); }
        /// <summary>
        /// An empty race set means every hero is shown. Sort 0 orders by rarity then race, and
        /// other sorts order by race then rarity. Ties keep catalog order.
        /// </summary>
        HeroDef[] BookHeroes() => Catalog.Heroes.Where(h => bookRaces.Count == 0 || bookRaces.Contains(h.race)).OrderBy(h => bookSort == 0 ? h.rarity : h.race).ThenBy(h => bookSort == 0 ? h.race : h.rarity).ThenBy(h => Array.IndexOf(Catalog.Heroes, h)).ToArray();
        /// <summary>
        /// Never true at home. Otherwise true for a viewed player's hero that is not on the bench.
        /// </summary>
        bool BookOnField(string id) => !home && ViewedPlayer != null && ViewedPlayer.heroes.Any(h => h.id == id && !h.bench);
        /// <summary>
        /// The "humans" id maps to "race-alliance"; every other id becomes "race-" plus the id.
        /// </summary>
        string RaceEmblem(int race)
        {
            var id = Balance.Data.races[race].id;
            return "race-" + (id == "humans" ? "alliance" : id);
        }
        /// <summary>
        /// Add returns false for a race already chosen, so the same call switches the filter on or
        /// off. Scroll fields reset before rendering.
        /// </summary>
        void ToggleBookRace(int race) { if (!bookRaces.Add(race)) bookRaces.Remove(race); bookHeroScroll = bookInfoScroll = 1; RenderHeroBook(); }
        /// <summary>
        /// An 8 px dot centred vertically, with the label 15 px to its right.
        /// </summary>
        void BookStatus(Transform parent, float x, float y, float width, float height, int size)
        {
            var dot = BookSurface("On field dot", parent, x, y + height * .5f - 4f, 8, 8, Color.clear, 4).GetComponent<HeroCardSurface>();
            dot.stroke = 0; dot.top = dot.bottom = new Color(.34f, .88f, .65f); dot.raycastTarget = false;
            HudText(parent, RiftText.Get("content.ui.on_field"), x + 15, y, width - 15, height, size, new Color(.48f, .9f, .72f), TextAnchor.MiddleLeft).name = "On field label";
        }
        /// <summary>
        /// The flag passed to ResultText is on for sizes 27 and up. The text is created 1 px high
        /// and then sized to its preferred height, rounded up.
        /// </summary>
        Text BookCopy(Transform parent, string text, float x, float y, float width, int size, Color color)
        {
            var item = ResultText(parent, text, x, y, width, 1, size, color, size >= 27, TextAnchor.UpperLeft);
            item.rectTransform.sizeDelta = new Vector2(width, Mathf.Ceil(item.preferredHeight));
            return item;
        }
    }
}
