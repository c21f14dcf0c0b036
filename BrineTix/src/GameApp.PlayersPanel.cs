/*
 * Drives two parts of the match HUD: colouring the board's placement plates while a hero is placed
 * or dragged, and the scrollable panel listing every player. RebuildPlacementFeedback caches one
 * renderer per slot. UpdateDragHover and BeginPlacement then change hoveredSlot or movingUid and
 * call UpdatePlacementFeedback, which asks CanPlaceAt about each plate and tints it through the
 * one shared MaterialPropertyBlock. Free-placement maps switch plates on and off through
 * UpdateCellPlates instead of recolouring and rescaling them. The players panel is built lazily by
 * EnsurePlayersPanel, filled with rows from CreatePlayerRow, and torn down by ResetPlayersPanel so
 * that the next call builds it again.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix {
public sealed partial class GameApp : MonoBehaviour {
    /// <summary>
    /// The refusal text quotes the current limit, for example 7 when one augment grants an extra
    /// field place.
    /// </summary>
    void RefuseFieldFull() => Refuse(RiftText.Error("На поле не больше " + FieldLimit(Me) + " героев"));
    void RebuildPlacementFeedback() {
        // Slots are ordered by id so an array index can be used as the slot number by
        // PlacementBounds and the colouring loops; with no world the array is empty and those
        // loops do nothing.
        placementSlots = world ? world.GetComponentsInChildren<TapTarget>().Where(t => t.kind == "slot")
            .OrderBy(t => t.id).Select(t => {
                Renderer plate = t.GetComponent<Renderer>();
                // Uses the target's own renderer if it has one, else the first child renderer,
                // including inactive children.
                return plate ? plate : t.GetComponentInChildren<Renderer>(true);
            }).ToArray() : Array.Empty<Renderer>();
        // The old hover index may point at a plate that no longer exists, so it is cleared before
        // recolouring.
        hoveredSlot = -1;
        UpdatePlacementFeedback();
    }
    Bounds? PlacementBounds(int slot) {
        // Returns null for an out-of-range slot or a destroyed renderer, so callers must handle a
        // missing value.
        if (slot < 0 || slot >= placementSlots.Length || !placementSlots[slot]) return null;
        TapTarget target = placementSlots[slot].GetComponentInParent<TapTarget>();
        Collider collider = target ? target.GetComponent<Collider>() : null;
        // The collider on the owning TapTarget is preferred; the plate renderer's bounds are used
        // only when there is no collider.
        return collider ? collider.bounds : placementSlots[slot].bounds;
    }
    bool CanPlaceAt(int slot) {
        Player p = Me;
        // Placing is refused while spectating, before the start, when the local player is dead or
        // missing, after the end, or for a slot the current map does not define.
        if (IsSpectating || p == null || !started || p.hp <= 0 || state.phase == "ended" ||
            slot < 0 || slot >= Catalog.Maps[mapIndex].slots.Length) return false;
        Hero moving = p.heroes.Find(h => h.uid == PlacementHeroUid);
        // A hero being placed must still belong to the player, and moving one is only allowed in
        // the prep phase.
        if (PlacementHeroUid >= 0 && (moving == null || state.phase != "prep")) return false;
        // A roster drag onto a fielded hero's slot is accepted without checking the field limit.
        if (rosterDragging && moving != null && p.heroes.Any(h => !h.bench && h.slot == slot)) return true;
        // Otherwise the slot must hold no other fielded hero, and the moving hero is left out of
        // the count: with a limit of 6 and 6 on the field, moving one of them counts 5 and passes,
        // while a benched hero counts 6 and fails.
        return !p.heroes.Any(h => h != moving && !h.bench && h.slot == slot) &&
               p.heroes.Count(h => h != moving && !h.bench) < FieldLimit(p);
    }
    void BeginPlacement(int uid) {
        if (IsSpectating) return;
        // Clearing uiKey and closing the modal hands the screen over to placement before the
        // plates are recoloured.
        CloseModal(); movingUid = uid; uiKey = ""; UpdatePlacementFeedback();
    }
    void UpdatePlacementFeedback() {
        slotProperties ??= new MaterialPropertyBlock();
        // A stale move is cancelled when the hero has left the roster or prep has ended, so no
        // plate stays highlighted for it.
        if (movingUid >= 0 && (Me == null || !Me.heroes.Any(h => h.uid == movingUid) || state.phase != "prep")) {
            movingUid = -1;
            uiKey = "";
        }
        bool active = !home && started && Me != null && state.phase != "ended";
        bool placingHero = PlacementHeroUid >= 0;
        if (FreePlacementMap) {
            UpdateCellPlates(active && placingHero);
        } else {
        ArenaEnvironment environment = BrineTix.Core.MapAssetLibrary.Get(mapIndex)?.environmentPrefab;
        ArenaBoardStyle style = environment ? environment.boardStyle : null;
        for (int slot = 0; slot < placementSlots.Length; slot++) {
            Renderer plate = placementSlots[slot];
            if (!plate) continue;
            // A plate counts as selected when the tavern is open and targets this slot on the
            // board, not the bench.
            bool selected = tavernOpen && !targetBench && targetSlot == slot;
            // Occupancy is read from the viewed player's board, so it follows whoever is being
            // watched.
            bool occupied = ViewedPlayer != null && ViewedPlayer.heroes.Any(h => !h.bench && h.slot == slot);
            bool allowed = active && (placingHero ? CanPlaceAt(slot) : !occupied);
            // Colours are checked in order: inactive, selected, hovered and allowed (white),
            // allowed, refused while placing, then occupied.
            Color color = !active ? WorldArt.Hex("ded3aa") : selected ? Gold :
                (hoveredSlot == slot && allowed) ? Color.white :
                allowed ? (style ? style.Vacant : WorldArt.Hex("98d9b0")) : placingHero ? WorldArt.Hex("a86669") :
                (style ? style.Occupied : WorldArt.Hex("8998a0"));
            slotProperties.Clear();
            slotProperties.SetColor("_BaseColor", color);
            slotProperties.SetColor("_Color", color);
            // When inactive, the property block is removed with null so the plate falls back to
            // its own material colours.
            plate.SetPropertyBlock(active ? slotProperties : null);
            // Selected or hovered-and-allowed plates are raised from 0.1 to 0.14 in height to
            // stand out.
            plate.transform.localScale = new Vector3(1.02f, selected || (hoveredSlot == slot && allowed) ? 0.14f : 0.1f, 1.02f);
        }
        }
    }
    /// <summary>
    /// On free-placement maps the plates show only while a hero is being placed, in one of four
    /// colours for allowed or refused, hovered or not.
    /// </summary>
    void UpdateCellPlates(bool visible) {
        for (int slot = 0; slot < placementSlots.Length; slot++) {
            Renderer plate = placementSlots[slot];
            if (!plate) continue;
            plate.enabled = visible;
            if (!visible) continue;
            bool allowed = CanPlaceAt(slot), hover = hoveredSlot == slot;
            slotProperties.Clear();
            slotProperties.SetColor("_BaseColor", allowed ? (hover ? CellAllowedHover : CellAllowed) : (hover ? CellRefusedHover : CellRefused));
            plate.SetPropertyBlock(slotProperties);
        }
    }
    void UpdateDragHover(Vector2 point) {
        // Hovering over a fielded hero counts as hovering over its slot, so dropping onto an
        // occupied slot highlights correctly.
        TapTarget hit = RosterWorldAt(point);
        int slot = -1;
        if (hit && hit.kind == "slot") slot = hit.id;
        else if (hit && hit.kind == "hero") {
            Hero hero = Me?.heroes.Find(h => h.uid == hit.id && !h.bench);
            if (hero != null) slot = hero.slot;
        }
        // Plates are repainted only when the hovered slot changes, not on every pointer move.
        if (slot != hoveredSlot) { hoveredSlot = slot; UpdatePlacementFeedback(); }
    }
    bool DropOnBlockedCell(Vector2 point) {
        // Applies only to free-placement maps with a 3D camera.
        if (!FreePlacementMap || !camera3d) return false;
        MapDef def = Catalog.Maps[mapIndex];
        MapDefAsset asset = BrineTix.Core.MapAssetLibrary.Get(mapIndex);
        Plane table = new Plane(Vector3.up, new Vector3(0, GridWorldArt.BoardSurfaceY(asset), 0));
        Ray ray = camera3d.ScreenPointToRay(point);
        // The pointer ray is cast onto a horizontal plane at the board surface height; a ray that
        // misses it returns false.
        if (!table.Raycast(ray, out float hit)) return false;
        Vector3 p = ray.GetPoint(hit);
        // The checked area is the map grid scaled by 1.25 and centred on the origin: a map 8 wide
        // gives a half width of 5.
        float halfW = def.width * 1.25f * 0.5f, halfH = def.height * 1.25f * 0.5f;
        return Mathf.Abs(p.x) < halfW && Mathf.Abs(p.z) < halfH;
    }
    void UpdatePlacementInput() {
        UpdateRosterPointer();
    }
    /// <summary>
    /// While the roster is being dragged its hero takes precedence over a hero picked through
    /// BeginPlacement.
    /// </summary>
    int PlacementHeroUid => rosterDragging && rosterHero >= 0 ? rosterHero : movingUid;
    /// <summary>
    /// The index is range-checked first so an unset or out-of-range map index reads as not free
    /// placement.
    /// </summary>
    bool FreePlacementMap => mapIndex >= 0 && mapIndex < Catalog.Maps.Length && Catalog.Maps[mapIndex].freePlacement;

    float HeroStandY => GridWorldArt.HeroStandY(BrineTix.Core.MapAssetLibrary.Get(mapIndex));
    // state
    /// <summary>6 slots plus augment-granted extras.</summary>
    static int FieldLimit(Player p) => 6 + Augments.ExtraField(p);
    /// <summary>Player whose board is being viewed.</summary>
    Player ViewedPlayer => FindPlayer(string.IsNullOrEmpty(viewedPlayerId) ? playerId : viewedPlayerId) ?? Me;
    /// <summary>True after the match has ended or while viewing another player's board.</summary>
    bool IsSpectating => state?.phase == "ended" || (ViewedPlayer != null && ViewedPlayer.id != playerId);
    /// <summary>
    /// A solo match gets no panel because there is only one row to show.
    /// </summary>
    bool HasPlayersPanel => !home && started && state != null && state.players.Count > 1;
    void ResetPlayersPanel() {
        ResetBattleEmotes();
        // The object is deactivated before Destroy so it disappears at once instead of at the end
        // of the frame.
        if (playersPanel) { playersPanel.gameObject.SetActive(false); Destroy(playersPanel.gameObject); }
        // All cached references are cleared so EnsurePlayersPanel sees a missing panel and builds
        // a new one.
        playersPanel = null; playersViewport = playersContent = null; playersScroll = null;
        playerRows.Clear(); nextPlayersRefresh = 0;
    }
    void EnsurePlayersPanel() {
        // When the panel is not needed it is only hidden, keeping the object for reuse.
        if (!HasPlayersPanel) { if (playersPanel) playersPanel.gameObject.SetActive(false); return; }
        if (!playersPanel) {
            playersPanel = ModernPanel("Players panel", ui, 16f, PlayersTop, PlayersWidth, 268f, Color.clear, 12f);
            // Placed first among its siblings so other HUD elements draw over it.
            playersPanel.SetAsFirstSibling();
            ArenaGrass3D.Cover = playersPanel; // board greenery sits behind this card, never atop its text
            playersTitle = HudText(playersPanel, "", 16f, 8f, 292f, 44f, 25, Cream, TextAnchor.MiddleCenter);
            LocalizedUGUIFont.SetRole(playersTitle, RiftFontRole.Heading);
            BuildPlayerDivider("Players header divider", playersPanel, 56f);
            playersTitle.name = "Players count";
            RectTransform viewport = HudBox("Players scroll", playersPanel, 0, 60f, PlayersWidth, 200f, Color.clear);
            playersScroll = viewport.gameObject.AddComponent<ScrollRect>();
            playersScroll.horizontal = false; playersScroll.vertical = true;
            playersScroll.movementType = ScrollRect.MovementType.Clamped;
            playersScroll.scrollSensitivity = 32f;
            playersViewport = HudBox("Players viewport", viewport, 0, 0, PlayersWidth, 200f, Color.white);
            // The mask clips rows to the viewport while its own white graphic stays hidden.
            playersViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            playersContent = CardRect("Players content", playersViewport, 0, 0, PlayersWidth, 0);
            VerticalLayoutGroup layout = playersContent.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childForceExpandWidth = true;
            layout.childControlHeight = true; layout.childForceExpandHeight = false; layout.spacing = 0;
            // The fitter sizes content to the stacked rows, which gives the ScrollRect its scroll
            // range.
            playersContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            playersScroll.viewport = playersViewport; playersScroll.content = playersContent;
            // Minimal rail inside the gutter: see where we are without stealing width from the rows
            RectTransform bar = HudBox("Players scrollbar", viewport, PlayersWidth - 7f, 0, 3f, 200f, new Color(.30f, .48f, .52f, .22f));
            RectTransform area = CardRect("Scrollbar area", bar, 0, 0, 3f, 200f);
            RectTransform rail = HudBox("Players scroll handle", area, 0, 0, 3f, 0, Muted);
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = rail; scrollbar.targetGraphic = rail.GetComponent<Image>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            playersScroll.verticalScrollbar = scrollbar;
            // AutoHide hides the rail when every row fits in the viewport.
            playersScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }
        playersPanel.gameObject.SetActive(true);
        UpdatePlayersPanel(true);
    }
    PlayerRow CreatePlayerRow(Player player) {
        // The whole row is the pointer: no second button to miss, and inspecting replaces leaving
        RectTransform rect = HudBox("Player " + player.id, playersContent, 0, 0, PlayersWidth, PlayerRowHeight, Color.clear);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() => {
            // Your own row toggles emotes while the match runs; any other row, or your own after
            // the end, switches the board to that player.
            if (player.id == playerId && state.phase != "ended") ToggleBattleEmotes();
            else { CloseBattleEmotePicker(); WatchPlayer(player.id); }
        });
        PlayerRow row = new PlayerRow { rect = rect };
        // The layout group reads this fixed height, since the row's children do not set one.
        rect.gameObject.AddComponent<LayoutElement>().preferredHeight = PlayerRowHeight;
        row.group = rect.gameObject.AddComponent<CanvasGroup>();
        // Wide, unmistakable surface: being on the spectated board is never guesswork
        const float MarkLeft = 6f, MarkTop = 3f, MarkWidth = 308f, MarkHeight = 116f;
        HeroCardSurface focus = CardRect("Selected player", row.rect, MarkLeft, MarkTop, MarkWidth, MarkHeight).gameObject.AddComponent<HeroCardSurface>();
        focus.radius = 10f; focus.stroke = 2f; focus.border = WorldArt.Hex("42E4B8");
        focus.top = focus.bottom = new Color(.26f, .89f, .72f, .07f);
        focus.raycastTarget = false; row.focus = focus.gameObject;
        // Opponent marker: frames the whole row
        RectTransform opponentRect = CardRect("Opponent marker", row.rect, 2, 0, MarkLeft + MarkWidth + 2, MarkHeight + 6);
        row.opponent = opponentRect.gameObject;
        // Ignoring parent groups keeps this marker independent of the row's CanvasGroup, and it
        // never catches clicks.
        CanvasGroup outerGroup = opponentRect.gameObject.AddComponent<CanvasGroup>(); outerGroup.ignoreParentGroups = true;
        outerGroup.blocksRaycasts = false; outerGroup.interactable = false;
        HeroCardSurface defeatMark = opponentRect.gameObject.AddComponent<HeroCardSurface>();
        defeatMark.radius = 12f; defeatMark.stroke = 2.5f; defeatMark.border = WorldArt.Hex("F17970");
        defeatMark.top = new Color(.95f, .47f, .44f, .09f); defeatMark.bottom = new Color(.95f, .47f, .44f, .02f);
        defeatMark.raycastTarget = false;
        RectTransform avatar = CardRect("Player portrait", row.rect, 6, 2, 120, 120);
        const float AvatarSize = 80f, AvatarInset = 20f;
        // Portrait stays in its own square crop
        const float petalInset = AvatarInset;
        // A radius of half the 80-unit square makes the mask a circle.
        row.portraitMask = CardRect("Avatar crop", avatar, petalInset, petalInset, AvatarSize, AvatarSize)
            .gameObject.AddComponent<HeroCardSurface>();
        row.portraitMask.top = row.portraitMask.bottom = Color.white;
        row.portraitMask.stroke = 0f; row.portraitMask.raycastTarget = false;
        row.portraitMask.radius = 40f;
        row.portraitMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        RectTransform portraitRect = CardRect("Avatar image", row.portraitMask.transform, 0, 0, AvatarSize, AvatarSize);
        // Stretched anchors with zero offsets make the image fill the mask exactly.
        portraitRect.anchorMin = Vector2.zero; portraitRect.anchorMax = Vector2.one; portraitRect.offsetMin = portraitRect.offsetMax = Vector2.zero;
        row.portrait = portraitRect.gameObject.AddComponent<RawImage>();
        row.portrait.raycastTarget = false;
        row.frame = CardRect("Avatar frame", avatar, 0, 0, 120, 120).gameObject.AddComponent<RawImage>();
        row.frame.raycastTarget = false;
        UpdatePlayerPortrait(row, player);
        // The cross is drawn over the portrait area.
        row.eliminated = HudText(row.rect, "×", 26, 22f, 80f, 80f, 48, new Color(1f, .30f, .30f), TextAnchor.MiddleCenter).gameObject;
        // Swords tab marking an opponent
        RectTransform pip = CardRect("Opponent swords", row.rect, 88f, PlayerRelicTop, 36, 36);
        row.opponentPip = pip.gameObject;
        // Like the opponent marker, this tab ignores the row's CanvasGroup and takes no input.
        CanvasGroup pipGroup = pip.gameObject.AddComponent<CanvasGroup>(); pipGroup.ignoreParentGroups = true;
        pipGroup.blocksRaycasts = false; pipGroup.interactable = false;
        HeroCardSurface tab = pip.gameObject.AddComponent<HeroCardSurface>();
        tab.radius = 18f; tab.stroke = 2f; tab.border = WorldArt.Hex("F17970");
        tab.top = WorldArt.Hex("3A1E22"); tab.bottom = WorldArt.Hex("22121A");
        tab.raycastTarget = false;
        RawImage sword = CardRect("Opponent swords icon", tab.transform, 5, 5, 26, 26).gameObject.AddComponent<RawImage>();
        sword.texture = Resources.Load<Texture2D>("UI/Home/MenuIcons/Swords");
        sword.raycastTarget = false;
        // Name, HP and guild share the column right of the portrait
        row.guild = HudText(row.rect, "", 132, 78, 164, 24, 15, White, TextAnchor.MiddleLeft);
        row.guild.name = "Player guild level";
        row.name = HudText(row.rect, "", 132, 22f, 164, 27f, 21, null, TextAnchor.MiddleLeft);
        // Rich text is off so a player name containing markup tags is shown literally.
        row.name.supportRichText = false;
        row.name.horizontalOverflow = HorizontalWrapMode.Wrap;
        row.name.resizeTextForBestFit = true; row.name.resizeTextMinSize = 14; row.name.resizeTextMaxSize = 21;
        row.hp = HudText(row.rect, "", 132, 50f, 164, 24, 17, White, TextAnchor.MiddleLeft);
        row.hp.resizeTextForBestFit = true; row.hp.resizeTextMinSize = 12; row.hp.resizeTextMaxSize = 17;
        HeroCardSurface youBadge = CardRect("You badge", row.rect, 256f, 24, 44, 26)
            .gameObject.AddComponent<HeroCardSurface>();
        youBadge.radius = 6f; youBadge.stroke = 0f; youBadge.top = WorldArt.Hex("4FE8C0");
        youBadge.bottom = WorldArt.Hex("2FB896"); youBadge.raycastTarget = false;
        Text you = HudText(youBadge.transform, RiftText.Get("battle.player.you_badge"), 0, 0, 44, 26, 16, Ink, TextAnchor.MiddleCenter);
        you.fontStyle = FontStyle.Bold;
        you.horizontalOverflow = HorizontalWrapMode.Overflow;
        row.you = youBadge.gameObject;
        // The badge is refitted after its localized text is set, since its length varies by
        // language.
        FitYouBadge(row);
        BuildPlayerDivider("Player divider", row.rect, PlayerPortraitFrameSize);
        CreatePlayerGuardian(row, player);
        return row;
    }

    static void FitYouBadge(PlayerRow row) {
        RectTransform rect = (RectTransform)row.you.transform;
        Text text = row.you.GetComponentInChildren<Text>();
        if (!text) return;
        // Width is the text width plus 12 padding, rounded up and kept between 44 and 64: text 40
        // wide gives 52.
        float required = text.preferredWidth + 12f;
        float width = Mathf.Clamp(Mathf.Ceil(required), 44f, 64f);
        // A resize is skipped when the width already matches.
        if (Mathf.Approximately(rect.sizeDelta.x, width)) return;
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        // The badge grows to the left so its right edge stays at YouBadgeRight.
        rect.anchoredPosition = new Vector2(YouBadgeRight - width, rect.anchoredPosition.y);
        text.rectTransform.sizeDelta = new Vector2(width, text.rectTransform.sizeDelta.y);
    }

    void BuildPlayerDivider(string name, RectTransform parent, float y) {
        CardRect(name, parent, 16f, y, 292f, 4f).gameObject.AddComponent<PlayerDividerSurface>().raycastTarget = false;
    }
    void UpdatePlayerPortrait(PlayerRow row, Player player) {
        // Cached ids skip reloading textures when neither avatar nor frame has changed.
        if (row.avatarId == player.avatar && row.frameId == player.frame) return;
        row.avatarId = player.avatar; row.frameId = player.frame;
        // An avatar unknown to the profile catalog falls back to avatar_1.
        string avatarId = ProfileCatalog.Cosmetic("avatar", player.avatar) != null ? player.avatar : "avatar_1";
        row.portrait.texture = Resources.Load<Texture2D>("UI/Profile/" + avatarId);
        // An empty or unknown frame id gives no texture, and the frame object is hidden.
        Texture2D frame = string.IsNullOrEmpty(player.frame) || ProfileCatalog.Cosmetic("frame", player.frame) == null ?
            null : Resources.Load<Texture2D>("UI/Profile/" + player.frame);
        row.frame.texture = frame;
        row.frame.gameObject.SetActive(frame != null);
        bool portraitFrame = player.frame == "border_3";
        // Source frames have mid-height apertures: normalize both to the same visible circle.
        float frameSize = (portraitFrame ? 80f / .70f : 80f / .67f);
        // The inset centres the frame within PlayerPortraitFrameSize.
        float frameInset = (PlayerPortraitFrameSize - frameSize) * .5f;
        float frameCenter = portraitFrame ? .494f : .518f;
        row.frame.rectTransform.sizeDelta = new Vector2(frameSize, frameSize);
        row.frame.rectTransform.anchoredPosition =
            new Vector2(frameInset, -frameInset + frameSize * (frameCenter - .5f));
        // Crop the portrait to a centred square.
        Texture portraitTexture = row.portrait.texture;
        // A missing texture is treated as square, so the full image is used.
        float aspect = portraitTexture ? (float)portraitTexture.width / portraitTexture.height : 1f;
        // Wide images are cropped at the sides and tall ones at top and bottom: a 200×100 texture
        // has aspect 2 and uses x from .25 with width .5.
        row.portrait.uvRect = aspect > 1f ? new Rect((1 - 1 / aspect) * .5f, 0, 1 / aspect, 1) :
            new Rect(0, (1 - aspect) * .5f, 1, aspect);
    }
}
}
