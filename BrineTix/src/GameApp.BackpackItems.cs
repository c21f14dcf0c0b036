/*
 * Builds the battle HUD's backpack: one card per backpack entry, a details popup for the selected
 * entry, and drag-and-drop from a card onto a hero. It also holds helpers that play plain
 * ultimates, clear effect visuals, size the bottom dock and make skinned panels and buttons.
 * Tapping a card stores the entry in the backpackSelected fields, and BuildBackpackDetails
 * rebuilds the popup from those fields on every call. Dragging runs through the
 * BackpackPointerTarget callbacks into Begin, Move and EndBackpackDrag, which share
 * backpackDragged and backpackGhost. The end of a drag raycasts for a hero target and passes an
 * equip or transferitem Command to Send.
 */
using System;
using System.Collections.Generic;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Action = System.Action;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Application = UnityEngine.Application;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        void BuildBackpackItems()
        {
            var entries = BackpackEntries();
            // The grid gets at least Items.Capacity slots even when there are fewer entries, and
            // more when entries overflow it. The setter lambda lets the list store its scroll
            // position back into backpackItemScroll. The hint line reads the spectating text
            // first, then the drag hint in the prep phase, otherwise the orders hint.
            var itemsGrid = BackpackList("Backpack items", 429, 329, Math.Max(Items.Capacity, entries.Count),
                166, backpackItemScroll, x => backpackItemScroll = x, RiftText.Get("battle.backpack.items", ViewedPlayer.ItemCount, Items.Capacity),
                IsSpectating ? RiftText.Get("battle.backpack.spectating") : state.phase == "prep" ? RiftText.Get("battle.backpack.drag_hint") : RiftText.Get("battle.backpack.orders_hint"));
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var def = Items.Get(entry.id);
                var rarity = ItemRarityColor(def.rarity);
                // Cards sit 166 apart and are 154 wide, which leaves a 12-unit gap: entry 2 starts
                // at x 332.
                var item = CardButton("Backpack item " + i, itemsGrid.Item2, i * 166, 0, 154, 249, Color.clear, () => SelectBackpackItem(entry));
                ItemArtwork("Item placeholder", item.transform, entry.id, 22, 0, 110, true);
                // When the entry has no owner, its order value is used as the uid to look up, so a
                // reserved item also shows a portrait.
                int ownerUid = entry.owner >= 0 ? entry.owner : entry.order;
                if (ownerUid >= 0)
                {
                    var owner = ViewedPlayer.heroes.Find(h => h.uid == ownerUid);
                    if (owner != null)
                    {
                        CardSymbol("Owner rim", item.transform, HeroPanelIcon.Symbol.EmptyItem,
                            104f, 0, 45f, 45f, Gold);
                        // The 37-unit mask sits 4 units inside the 45-unit rim drawn at x 104, so
                        // the rim frames the portrait evenly.
                        var ownerMask = CardRect("Item owner portrait mask", item.transform,
                            108, 4, 37, 37);
                        var ownerImage = ownerMask.gameObject.AddComponent<Image>();
                        ownerImage.sprite = OwnerCircle();
                        ownerImage.raycastTarget = false;
                        // showMaskGraphic is false, so the circle sprite only clips its children
                        // and is not drawn itself.
                        ownerMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                        // The 39-unit bounds at -1,-1 overfill the 37-unit mask by one unit on
                        // each side, so no gap shows at the circle's edge.
                        var ownerImageRoot = CardRect("Item owner portrait bounds", ownerMask, -1, -1,
                            39, 39);
                        HeroPortrait("Item owner portrait", ownerImageRoot, Catalog.Hero(owner.id));
                    }
                }
                var itemName = HudText(item.transform, BattleItemName(def), 2, 116, 150, 42, 18, White, TextAnchor.MiddleCenter);
                itemName.resizeTextForBestFit = true; itemName.resizeTextMinSize = 15; itemName.resizeTextMaxSize = 18;
                var ownership = entry.owner >= 0 ? ViewedPlayer.heroes.Find(candidate => candidate.uid == entry.owner) : null;
                // A reserved entry shows the reserved label, an owned entry shows its hero's order
                // text, and otherwise the summary is null and the item description is shown in
                // white instead of gold.
                var ownedSummary = entry.order >= 0 ? RiftText.Get("battle.backpack.reserved")
                    : ownership != null ? ItemOrderTextFor(ownership) : null;
                var itemInfo = HudText(item.transform, ownedSummary ?? RiftSkillText.ItemDescription(def), 3, 158, 148, 60, 15, ownedSummary != null ? Gold : White, TextAnchor.UpperCenter);
                itemInfo.name = "Backpack item description";
                itemInfo.resizeTextForBestFit = true; itemInfo.resizeTextMinSize = 12; itemInfo.resizeTextMaxSize = 15;
                var rarityBadge = SkinPanel("Item rarity", item.transform, 4, 219, 146, 26f,
                    "rarity-" + new[] { "common", "rare", "epic", "legendary" }[def.rarity]);
                rarityBadge.GetComponent<Image>().raycastTarget = false;
                rarityBadge.GetComponent<Image>().pixelsPerUnitMultiplier = 4;
                HudText(rarityBadge, BattleRarityName(def.rarity), 4, 0, 138, 26f, 16, rarity, TextAnchor.MiddleCenter);
                var drag = item.gameObject.AddComponent<BackpackPointerTarget>();
                // Only a non-consumable item that is not tied to a pending order can be moved, and
                // never while spectating.
                drag.canMoveItem = !IsSpectating && !def.consumable && entry.order < 0;
                drag.hold = held => backpackPointerHeld = held;
                drag.beginItem = point => BeginBackpackDrag(entry, point);
                drag.moveItem = point => MoveBackpackDrag(point);
                drag.endItem = (point, canceled) => EndBackpackDrag(point, canceled);
            }
        }

        // Rim mask for the equipped owner's portrait, cached like the frames.
        static Sprite OwnerCircle()
        {
            // The sprite is built once and then reused from the static cache.
            if (ownerCircle) return ownerCircle;
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Owner portrait circle", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            float radius = 32f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distances are measured from pixel centres. Pixel (0,0) sits at
                    // (-31.5,-31.5), about 44.5 from the centre, so it is transparent. Pixel
                    // (32,32) sits at (0.5,0.5), so it is opaque. The edge is hard, with no
                    // partial alpha.
                    float dx = x + .5f - radius, dy = y + .5f - radius;
                    pixels[y * size + x] = new Color32(255, 255, 255,
                        dx * dx + dy * dy <= radius * radius ? (byte)255 : (byte)0);
                }
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the second argument drops the CPU-side copy of the pixels,
            // which leaves the texture unreadable after this point.
            texture.Apply(false, true);
            // The pivot is centred and the sprite uses 100 pixels per unit.
            return ownerCircle = Sprite.Create(texture,
                new Rect(0, 0, size, size), Vector2.one * .5f, 100f);
        }

        /// <summary>
        /// Selecting a hero clears the item, index and order fields, so the details popup resolves
        /// its item from the hero alone.
        /// </summary>
        void SelectBackpackHero(int uid)
        {
            backpackSelectedHero = uid;
            backpackSelectedIndex = backpackSelectedOrder = -1;
            backpackSelectedItem = null;
            BuildBackpackDetails();
        }

        /// <summary>
        /// All four selection fields are copied from the entry, and BuildBackpackDetails checks
        /// them again against the live player state.
        /// </summary>
        void SelectBackpackItem(BackpackEntry entry)
        {
            backpackSelectedHero = entry.owner;
            backpackSelectedIndex = entry.index;
            backpackSelectedOrder = entry.order;
            backpackSelectedItem = entry.id;
            BuildBackpackDetails();
        }

        void CloseBackpackDetails()
        {
            backpackSelectedHero = backpackSelectedIndex = backpackSelectedOrder = -1;
            backpackSelectedItem = null;
            if (backpackDetails)
            {
                // Destroy only takes effect at the end of the frame, so the popup is deactivated
                // first to hide it at once.
                backpackDetails.gameObject.SetActive(false);
                Destroy(backpackDetails.gameObject);
            }
            backpackDetails = null;
        }

        /// <summary>
        /// Any existing popup is torn down and rebuilt from the selection fields. Stale selections
        /// close the popup instead of showing outdated data.
        /// </summary>
        void BuildBackpackDetails()
        {
            if (backpackDetails)
            {
                backpackDetails.gameObject.SetActive(false);
                Destroy(backpackDetails.gameObject);
            }
            backpackDetails = null;
            var hero = ViewedPlayer.heroes.Find(h => h.uid == backpackSelectedHero);
            var reserved = backpackSelectedOrder >= 0 ? ViewedPlayer.OrderFor(backpackSelectedOrder) : null;
            // An order counts as a reservation only if it is an equip order with source 0 for the
            // selected item. Any other order is ignored.
            if (reserved != null && (reserved.unequip || reserved.source != 0 ||
                reserved.item != backpackSelectedItem))
                reserved = null;
            var reservedHero = reserved == null ? null : ViewedPlayer.heroes.Find(h => h.uid == reserved.uid);
            // A selection that came from an order closes the popup once that order or its hero has
            // disappeared.
            if (backpackSelectedOrder >= 0 && reservedHero == null)
            {
                CloseBackpackDetails();
                return;
            }
            // The item id comes from the reservation first, then from the selected hero's equipped
            // item, then from the inventory slot at the selected index.
            var id = reserved != null ? reserved.item : hero != null ? hero.item
                : backpackSelectedIndex >= 0 && backpackSelectedIndex < ViewedPlayer.inventory.Count ? ViewedPlayer.inventory[backpackSelectedIndex] : null;
            // A plain inventory selection closes the popup when its slot is out of range or now
            // holds a different item, for example after a sale shifted the list.
            if (hero == null && reserved == null && (id == null || id != backpackSelectedItem))
            {
                CloseBackpackDetails();
                return;
            }
            // def is null when a hero with no item was selected, so the title falls back to the
            // hero's name.
            var def = string.IsNullOrEmpty(id) ? null : Items.Get(id);
            // The shade covers the whole 1360 by 780 window, and clicking it closes the popup.
            var shade = CardButton("Backpack detail shade", backpackWindow, 0, 0, 1360, 780,
                new Color(.016f, .039f, .086f, .7f), CloseBackpackDetails);
            backpackDetails = shade.transform as RectTransform;
            var card = SkinPanel("Backpack item details", backpackDetails, 430, 217, 500, 346, "frame-gold");
            // The empty listener gives the card its own click handler, so clicks on the card stop
            // there and do not reach the shade's close action.
            card.gameObject.AddComponent<Button>().onClick.AddListener(() => { });
            HudText(card, def == null ? BattleHeroName(Catalog.Hero(hero.id)) : BattleItemName(def),
                26f, 21, 391, 42, 27, Gold, TextAnchor.MiddleLeft);
            var close = BattleClose("Close item details", card, 432, 16, 46f, CloseBackpackDetails);
            TouchArea(close, 84, 76, -19, -15);
            var equippedHero = reservedHero ?? hero;
            HudText(card, def == null ? RiftText.Get("battle.backpack.unequipped")
                : BattleRarityName(def.rarity) + (equippedHero == null ? RiftText.Get("battle.backpack.free") : " · " + BattleHeroName(Catalog.Hero(equippedHero.id))), 26f, 72f, 448, 32f, 20, def == null ? Muted : ItemRarityColor(def.rarity), TextAnchor.MiddleLeft);
            var order = reserved != null ? RiftText.Get("battle.backpack.reserved") : hero != null ? ItemOrderText(hero) : null;
            var detail = HudText(card, def == null ? (IsSpectating ? RiftText.Get("battle.backpack.no_equipment") : RiftText.Get("battle.backpack.equip_hint")) : RiftSkillText.ItemDescription(def),
                26f, 117, 448, order != null ? 70 : 108, 22, null, TextAnchor.MiddleLeft);
            if (order != null)
            {
                detail.resizeTextForBestFit = true; detail.resizeTextMinSize = 15; detail.resizeTextMaxSize = 22;
                var orderText = HudText(card, order, 26f, 190, 448, 52f, 21, Gold, TextAnchor.MiddleLeft);
                orderText.name = "Backpack order line";
                orderText.resizeTextForBestFit = true; orderText.resizeTextMinSize = 14; orderText.resizeTextMaxSize = 21;
            }
            // Spectators get the read-only card without any action buttons.
            if (IsSpectating) return;
            // For a hero, the cancel target is the uid of an order made for that hero, or else one
            // made from it, or else -1.
            int cancelUid = reserved != null ? reserved.uid : hero != null
                ? (ViewedPlayer.OrderFor(hero.uid)?.uid ?? ViewedPlayer.OrderFrom(hero.uid)?.uid ?? -1) : -1;
            // Unequip is offered only when the hero holds an item and does not already have an
            // unequip order.
            bool unequip = hero != null && def != null && !(ViewedPlayer.OrderFor(hero.uid)?.unequip ?? false);
            if (cancelUid >= 0)
            {
                // Alone, the cancel button is centred: (500 - 260) / 2 = 120. When it shares the
                // row, it takes the right slot at 256, 218 wide, which ends at 474 and leaves the
                // same 26-unit margin as the left slot.
                int at = unequip || reserved != null ? 256 : 120, wide = unequip || reserved != null ? 218 : 260;
                var cancel = SkinButton("Backpack cancel order", card, at, 254, wide, 61,
                    () => { Send(new Command { type = "cancelitem", uid = cancelUid }); CloseBackpackDetails(); }, "frame-button");
                HudText(cancel.transform, RiftText.Get("battle.backpack.cancel_order"), 0, 0, wide, 61, 22, Gold);
            }
            if (reserved != null)
            {
                // The uid and item are copied into locals so the lambda sends the values seen at
                // build time.
                int target = reserved.uid; string reservedId = reserved.item;
                var sell = SkinButton("Backpack sell", card, 26f, 254, 216, 61,
                    () => { Send(new Command { type = "sellitem", index = -1, uid = target, hero = reservedId }); CloseBackpackDetails(); }, "frame-button");
                HudText(sell.transform, RiftText.Get("battle.backpack.sell", Relics.SellItem(ViewedPlayer, reservedId)), 0, 0, 216, 61, 22, Gold);
            }
            else if (def != null)
            {
                // A hero whose unequip is already pending gets no unequip button. The label key
                // differs between the prep phase and other phases.
                if (hero != null) { if (unequip)
                {
                int uid = hero.uid;
                // The unequip button moves to the left slot when a cancel button takes the right
                // one.
                int at = cancelUid >= 0 ? 26 : 120, wide = cancelUid >= 0 ? 216 : 260;
                var button = SkinButton("Backpack unequip", card, at, 254, wide, 61,
                    () => { Send(new Command { type = "unequip", uid = uid }); CloseBackpackDetails(); }, "button-gold");
                var unequipText = HudText(button.transform, RiftText.Get(state.phase == "prep" ? "battle.backpack.unequip" : "battle.backpack.unequip_order"),
                    0, 0, wide, 61, 24, Ink);
                unequipText.resizeTextForBestFit = true; unequipText.resizeTextMinSize = 15; unequipText.resizeTextMaxSize = 24;
            } }
                else
                {
                    // The index is captured now, so the lambdas keep it even if the selection
                    // changes later.
                    int index = backpackSelectedIndex;
                    if (def.consumable)
                    {
                        var use = SkinButton("Backpack use", card, 26f, 254, 216, 61,
                            () => { selectedItem = index; OpenInventory(); }, "button-gold");
                        HudText(use.transform, RiftText.Get("battle.backpack.use"), 0, 0, 216, 61, 22, Ink);
                    }
                    // A consumable splits the row with Use. Otherwise Sell is centred at 120 and
                    // is 260 wide.
                    var sell = SkinButton("Backpack sell", card, def.consumable ? 256 : 120, 254, def.consumable ? 218 : 260, 61,
                        () => { Send(new Command { type = "sellitem", index = index }); CloseBackpackDetails(); }, "frame-button");
                    HudText(sell.transform, RiftText.Get("battle.backpack.sell", Relics.SellItem(ViewedPlayer, id)), 0, 0, def.consumable ? 218 : 260, 61, 22, Gold);
                }
            }
        }

        /// <summary>
        /// Drags start only in the prep or combat phase, and never while spectating. Any open
        /// details popup is closed first.
        /// </summary>
        void BeginBackpackDrag(BackpackEntry entry, Vector2 point)
        {
            if (IsSpectating) return;
            if (state.phase != "prep" && state.phase != "combat") return;
            CloseBackpackDetails();
            backpackDragged = entry;
            backpackGhost = HudBox("Dragged backpack item", canvas.transform, 0, 0, 150, 152, new Color(.024f, .047f, .094f, .93f));
            // The ghost must not block raycasts, or the raycast at the drop would hit the ghost
            // instead of the hero underneath it.
            backpackGhost.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            ItemArtwork("Dragged item placeholder", backpackGhost, entry.id, 33, 5, 84, true);
            HudText(backpackGhost, BattleItemName(Items.Get(entry.id)), 5, 95, 140, 52f, 18, White);
            // The ghost is placed under the pointer right away, so it does not flash at the canvas
            // origin.
            MoveBackpackDrag(point);
        }

        void MoveBackpackDrag(Vector2 point)
        {
            if (!backpackGhost) return;
            // The camera is passed as null, which this utility treats as a Screen Space Overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, point, null, out var local);
            // Centred anchors make anchoredPosition relative to the canvas centre, which matches
            // the local point. The offset draws the ghost 14 right of the pointer and 45 above it.
            backpackGhost.anchorMin = backpackGhost.anchorMax = Vector2.one * .5f;
            backpackGhost.anchoredPosition = local + new Vector2(14, 45f);
        }

        void EndBackpackDrag(Vector2 point, bool canceled)
        {
            // Drag state is cleared before any early return, so every exit leaves no ghost or
            // dragged entry behind.
            var entry = backpackDragged;
            backpackDragged = null;
            if (backpackGhost) { Destroy(backpackGhost.gameObject); backpackGhost = null; }
            if (IsSpectating || canceled || entry == null || !backpackOpen || ViewedPlayer == null) return;
            var hits = new List<RaycastResult>();
            canvas.GetComponent<GraphicRaycaster>().Raycast(new PointerEventData(EventSystem.current) { position = point }, hits);
            // The topmost hit is walked up to its BackpackPointerTarget. A drop on anything whose
            // target heroUid is below zero does nothing.
            var target = hits.Count > 0 ? hits[0].gameObject.GetComponentInParent<BackpackPointerTarget>() : null;
            if (!target || target.heroUid < 0)
            {
                return;
            }
            if (entry.owner >= 0)
            {
                // The source hero must still hold the dragged item. Otherwise the drop is refused
                // with the item-changed message.
                if (ViewedPlayer.heroes.Find(h => h.uid == entry.owner)?.item != entry.id)
                {
                    Refuse(RiftText.Get("battle.item.changed"));
                    return;
                }
                // uid is the receiving hero, other is the current holder, and the item id travels
                // in the hero field.
                Send(new Command { type = "transferitem", uid = target.heroUid, other = entry.owner, hero = entry.id });
            }
            else
            {
                int index = entry.index;
                // The inventory slot is checked again because the list may have changed during the
                // drag.
                if (index < 0 || index >= ViewedPlayer.inventory.Count || ViewedPlayer.inventory[index] != entry.id)
                {
                    Refuse(RiftText.Get("battle.item.changed"));
                    return;
                }
                Send(new Command { type = "equip", uid = target.heroUid, index = index, hero = entry.id });
            }
        }

        static bool PlainUltimateArrow(Hero hero) => hero.id == "taire";

        /// <summary>
        /// True only when the actor shows none of the four special attack visuals and the hero is
        /// not one of the four listed ids. A splash hero qualifies only if it is vespa or gar and
        /// attack effects are off: vespa with effects on gets false.
        /// </summary>
        bool GenericAttackBolt(Hero hero, ActorView actor, HeroDef definition) =>
            !actor.miraThrow && !actor.shotVisual && !actor.taireShot && !actor.fangClaws &&
            hero.id != "bran" && hero.id != "aldren" && hero.id != "skoll" && hero.id != "azar" &&
            (definition.ability != "splash" || (hero.id is "vespa" or "gar") && !BattlePreferences.AttackEffects);

        /// <summary>
        /// Plays the reduced ultimate visual for each listed hero id. Any other id does nothing.
        /// </summary>
        void PlayPlainUltimate(Player p, Hero hero, ActorView actor, Effect fx)
        {
            switch (hero.id)
            {
                case "morr":
                    var morrMap = Catalog.Maps[mapIndex]; var morrEnemy = p.enemies.Find(enemy => enemy.uid == fx.target);
                    // Without a living target entry, both goal and travel stay 0.
                    float goal = morrEnemy != null ? morrEnemy.distance : 0, travel = goal;
                    // travel is a distance along the map road from the target point, searched
                    // between goal and goal + 3.75.
                    if (morrEnemy != null) travel = UltFx.RoadDistance(morrMap, WorldArt.V(fx.to, .15f),
                            goal, goal + 3.75f);
                    actors.TryGetValue(fx.target, out var morrVictim);
                    MorrGraveShotVisual.Begin(actor, WorldArt.V(fx.to, .45f), morrMap, travel, goal,
                        UltimateColor(p, hero, UltFx.Grave),
                        morrEnemy != null && morrEnemy.hp > 0 ? morrVictim : null, true);
                    break;
                case "runa": case "vespa": case "nox":
                    // A target of 0 means no target, so nothing plays.
                    if (fx.target != 0)
                    {
                        var color = HeroEffectColor(p, hero, out var accent); var kind = Catalog.Hero(hero.id).ability;
                        HeroAttackRelease.Begin(actor);
                        // The hit visuals start inside the callback handed to Show, not right
                        // away.
                        HeroAttackRelease.Show(actor, () =>
                        {
                            switch (hero.id)
                            {
                                case "runa":
                                    if (actors.TryGetValue(fx.target, out var hurt))
                                        HeldBurstVisual.Begin(hurt, color, false, accent);
                                    break;
                                // The plague radius is the hero's attack radius, or 0.5 when it
                                // has none, times 1.25: 0.5 gives 0.625.
                                case "vespa": actors.TryGetValue(fx.target, out var sick); VespaPlagueShotVisual.Begin(actor, sick, WorldArt.V(fx.to, .15f), (Catalog.Hero(hero.id).attack?.radius ?? .5f) * 1.25f, false, color); break;
                                // Nox uses the accent colour when one was returned, and the main
                                // colour otherwise.
                                case "nox": actors.TryGetValue(fx.target, out var reaped); NoxReapVisual.Begin(actor, reaped, WorldArt.V(fx.to, .45f), false, accent != default ? accent : color); break;
                            }
                        });
                    }
                    break;
                case "aldren":
                    var sun = UltimateColor(p, hero, UltFx.Sun);
                    foreach (var uid in UltimateVictimIds(p, fx)) NoteStop(uid, sun, false);
                    break;
                case "elion":
                    var root = UltimateColor(p, hero, UltFx.Root);
                    // Elion marks every living enemy, with true as the third argument, unlike
                    // Aldren and Gar, who mark only their victims with false.
                    foreach (var enemy in p.enemies) if (enemy.hp > 0) NoteStop(enemy.uid, root, true);
                    break;
                case "gar":
                    var storm = UltimateColor(p, hero, UltFx.Storm);
                    foreach (var strike in GarrStrikes(p, fx)) NoteStop(strike.target, storm, false);
                    break;
            }
        }

        // Switching the group off mid-battle removes its running prefabs
        // at once; turning it back on shows the next cast.
        void ApplyBattleEffects()
        {
            if (!BattlePreferences.AttackEffects)
            {
                EndViews<RunaFrostShotVisual>();
                EndViews<VespaPlagueShotVisual>();
                EndViews<TaireFrostArrowVisual>();
                EndViews<AldrenSealVisual>();
                EndViews<ElionThornVisual>();
                EndViews<NoxReapVisual>();
                EndViews<GarrBoltVisual>();
                EndLooks<ElionBloomVisual>();
                EndViews<SkollEclipseVisual>();
                EndViews<AzarSoulsVisual>();
                EndViews<AzarVerdictVisual>();
            }
            if (!BattlePreferences.UltimateEffects)
            {
                EndViews<BranSweepVisual>();
                EndViews<MorrGraveShotVisual>(v => !v.Plain);   // the flying hammer arc goes; the plain arrow stays
                EndViews<TaireFanVisual>();
                EndViews<RunaMoonVisual>();
                EndViews<VespaFogVisual>();
                EndViews<AldrenHammerVisual>();
                EndViews<ElionRootsVisual>();
                EndViews<NoxSoulVisual>();
                EndViews<GarrThunderVisual>();
                EndViews<SolaraDawnVisual>();
                EndViews<AeliraTideVisual>();
                EndLooks<FangRageVisual>();
                EndLooks<LiraSwiftVisual>();
                EndLooks<AeliraStarBuffView>();
                EndLooks<UltHitFlash>();
                EndLooks<AbyssHeldView>();
            }
            if (!BattlePreferences.ShowEnemyStatus) EndLooks<CrowdControlView>();
            // Views are synced again only while a battle state exists and the home screen is not
            // showing.
            if (state != null && !home) SyncViews();
        }

        // Removes a group's one-off prefabs without stopping the loop.
        static void EndViews<T>(Func<T, bool> which = null) where T : MonoBehaviour
        {
            // Destroys the whole GameObject of each match, and the optional filter spares the
            // views it rejects.
            foreach (var view in FindObjectsByType<T>(FindObjectsSortMode.None))
                if (view && (which == null || which(view))) Destroy(view.gameObject);
        }

        // Some visuals are components attached to an actor look and say
        // nothing about their group; they drop along with the
        // continuous loops they arise from.
        static void EndLooks<T>() where T : MonoBehaviour
        {
            // Destroys only the component, so the actor's GameObject and its other parts survive.
            foreach (var view in FindObjectsByType<T>(FindObjectsSortMode.None))
                if (view) Destroy(view);
        }

        // The equip roster always leaves this much height at the bottom
        // for a bottom dock, so the lowest row never slides under it.
        float DockHeight => Mathf.Min(228f * ui.rect.width / 1600f, ui.rect.height * .26f);
        /// <summary>
        /// DockHeight is 228 scaled by width over 1600, capped at 26% of the height. At 1600 by 900
        /// it is min(228, 234) = 228, so 228 + 28 + 12 = 268 is reserved. At 800 wide it is 114, so
        /// 140 is reserved.
        /// </summary>
        float DockReservedHeight => DockHeight + 28f * DockHeight / 228f + 12f;

        Sprite BattleSprite(string name)
        {
            // Only loaded sprites are cached, so a missing texture is looked up again on the next
            // call.
            if (battleSprites.TryGetValue(name, out var sprite)) return sprite;
            var texture = Resources.Load<Texture2D>("UI/Battle/" + name);
            if (!texture) return null;
            // Nine-sliced borders so the beaded frame keeps its thickness
            // under any header size; the red badge frame is thicker.
            float border = name == "badge-red" ? 116 : 96;
            // Each sprite uses 200 pixels per unit and a full-rect mesh, and the border is set
            // equally on all four sides.
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                Vector2.one * .5f, 200, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
            sprite.name = name;
            battleSprites[name] = sprite;
            return sprite;
        }

        RectTransform SkinPanel(string name, Transform parent, float x, float y, float width, float height,
            string skin = "frame-gold", Vector2? anchor = null)
        {
            // The white tint leaves the sprite's own colours unchanged.
            var panel = HudBox(name, parent, x, y, width, height, Color.white, anchor);
            var image = panel.GetComponent<Image>();
            image.sprite = BattleSprite(skin);
            // Sliced mode uses the borders set in BattleSprite, so the corners keep their size as
            // the panel stretches.
            image.type = Image.Type.Sliced;
            return panel;
        }

        // A button whose whole frame is bundled art (base, hover and pressed
        // tints over the one sheet image); text children fit as usual.
        Button SkinButton(string name, Transform parent, float x, float y, float width, float height,
            Action action, string skin = "frame-gold", bool enabled = true)
        {
            var panel = SkinPanel(name, parent, x, y, width, height, skin);
            var button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel.GetComponent<Image>();
            button.interactable = enabled;
            // Clicks go through Click rather than calling the action directly.
            button.onClick.AddListener(() => Click(action));
            var colors = button.colors;
            // Highlight components above 1 brighten the art on hover, while pressed and disabled
            // darken it, and disabled also fades it.
            colors.highlightedColor = new Color(1.12f, 1.12f, 1.08f);
            colors.pressedColor = new Color(0.8f, 0.85f, 0.85f);
            colors.disabledColor = new Color(.52f, .57f, .57f, 0.8f);
            button.colors = colors;
            return button;
        }

        // Modern raised panel: a restrained vertical gradient with a hairline
        // border and rounded corners; the optional anchor pins a screen
        // corner.
        RectTransform ModernPanel(string name, Transform parent, float x, float y, float width, float height,
            Color? border = null, float radius = 10f, Vector2? anchor = null)
        {
            var panel = CardRect(name, parent, x, y, width, height);
            if (anchor.HasValue) panel.anchorMin = panel.anchorMax = anchor.Value;
            var surface = panel.gameObject.AddComponent<HeroCardSurface>();
            surface.top = SurfaceTop; surface.bottom = SurfaceBottom;
            surface.border = border ?? SurfaceLine;
            // A stroke is drawn only when the border colour has some alpha, so a transparent
            // border means no outline.
            surface.radius = radius; surface.stroke = surface.border.a > 0 ? 1 : 0;
            return panel;
        }
    }
}
