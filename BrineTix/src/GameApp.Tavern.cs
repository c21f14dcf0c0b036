/*
 * Handles roster drag-and-drop and builds the tavern (guild) shop window for the local player.
 * UpdateRosterPointer polls touch or mouse input each call and drives the Begin, Drag and
 * EndRosterPointer steps; DropRoster then turns a drop into an "equip" or "move" command, or a
 * refusal message. RenderTavern rebuilds the whole modal: it retargets the placement pad first,
 * then draws the odds, three offers, the refresh, upgrade and freeze buttons, and the wallet. It
 * stores those buttons and the gold label in fields so UpdateTavernInPlace can update them when
 * gold changes without rebuilding. Purchases sent to the server stay pending per offer slot until
 * the offer changes, the client goes offline, or a deadline passes.
 */
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour {
        /// <summary>
        /// Resolves a drop at a screen point. A UI roster target wins over a world hit, and only a
        /// world "hero" tap yields a hero uid; otherwise heroUid stays -1.
        /// </summary>
        void DropRoster(Vector2 point)
        {
            if (IsSpectating) return;
            RosterPointerTarget rosterTarget = RosterUIAt(point);
            TapTarget world = rosterTarget ? null : RosterWorldAt(point);
            int heroUid = rosterTarget ? rosterTarget.heroUid :
                world != null && world.kind == "hero" ? world.id : -1;
            // Item drag: the index and id captured when the drag began must still match the
            // inventory, because the inventory can change under the drag.
            if (rosterItem >= 0) {
                if (rosterItem >= Me.inventory.Count || Me.inventory[rosterItem] != rosterItemId) {
                    Refuse(RiftText.Get("battle.item.changed")); return;
                }
                // Dropping an item anywhere except a hero cancels it with no message.
                if (heroUid < 0) return;
                if (Items.Get(rosterItemId).consumable) {
                    Refuse(RiftText.Get("battle.roster.summon_orb")); return;
                }
                Send(new Command { type = "equip", uid = heroUid, index = rosterItem });
            }
            else if (rosterHero >= 0) {
                // A UI target with a slot is a bench slot, so the hero moves to the bench there.
                if (rosterTarget && rosterTarget.slot >= 0) {
                    Send(new Command { type = "move", uid = rosterHero, bench = true, slot = rosterTarget.slot });
                    return;
                }
                var target = Me.heroes.Find(h => h.uid == heroUid);
                // Dropping on another hero sends the move with that hero's own bench flag and
                // slot.
                if (target != null) Send(new Command { type = "move", uid = rosterHero, bench = target.bench, slot = target.slot });
                else if (world != null && world.kind == "slot") {
                    var source = Me.heroes.Find(h => h.uid == rosterHero);
                    // Free-placement maps check the field limit on the client, and only for a hero
                    // coming from the bench; a hero already on the field just repositions.
                    if (FreePlacementMap && source != null && source.bench &&
                        Me.heroes.Count(h => !h.bench) >= FieldLimit(Me)) {
                        RefuseFieldFull(); return;
                    }
                    Send(new Command { type = "move", uid = rosterHero, slot = world.id });
                }
                else if (!rosterTarget && world == null && DropOnBlockedCell(point))
                    Refuse(RiftText.Get("battle.placement.unavailable_cell"));
            }
        }
        void UpdateRosterPointer()
        {
            // Any blocking state cancels an active drag. Because && binds tighter than ||, the
            // ended phase blocks only until the final result is acknowledged.
            if (!started || Me == null || state.phase == "ended" && !finalResultAcknowledged || modal) { EndRosterPointer(Vector2.zero, true); return; }
            // A second finger turns the gesture into a multi-touch: the drag is cancelled and
            // suppressFieldTap stays set until every finger lifts.
            if (Input.touchCount > 1) { suppressFieldTap = true; rosterFinger = -1; EndRosterPointer(Vector2.zero, true); return; }
            if (Input.touchCount == 1) {
                // Touch input can also produce mouse events, so mouse handling is skipped for 0.3
                // seconds after the latest touch frame.
                ignoreRosterMouseUntil = Time.unscaledTime + .3f;
                var touch = Input.GetTouch(0);
                if (touch.phase == TouchPhase.Began && !suppressFieldTap) {
                    rosterFinger = touch.fingerId; BeginRosterPointer(touch.position);
                }
                // Only the finger that started the drag is followed. After a multi-touch
                // rosterFinger is -1, so a finger left behind never starts a drag.
                if (touch.fingerId != rosterFinger) return;
                DragRosterPointer(touch.position);
                if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) {
                    // The drag ends as a cancel if the touch was cancelled or a multi-touch
                    // happened during it.
                    EndRosterPointer(touch.position, touch.phase == TouchPhase.Canceled || suppressFieldTap);
                    rosterFinger = -1;
                }
                return;
            }
            // Reached only with zero touches, so the multi-touch suppression resets here.
            suppressFieldTap = false;
            if (Time.unscaledTime < ignoreRosterMouseUntil) return;
            Vector2 point = Input.mousePosition;
            if (Input.GetMouseButtonDown(0)) BeginRosterPointer(point);
            if (rosterPointerDown) DragRosterPointer(point);
            if (Input.GetMouseButtonUp(0)) EndRosterPointer(point, false);
            // Slot hover tracking runs only when no drag is active. It calls
            // UpdatePlacementFeedback only when the hovered slot changes, so an unchanged hover
            // costs nothing per frame.
            if (!rosterPointerDown) {
                TapTarget slot = RosterWorldAt(point);
                int next = !IsSpectating && slot && slot.kind == "slot" ? slot.id : -1;
                if (next != hoveredSlot) { hoveredSlot = next; UpdatePlacementFeedback(); }
            }
        }
        /// <summary>
        /// Returns the skin's effect colour when the skin defines one with nonzero alpha, and sets
        /// accent from the skin too. Otherwise it returns the race colour and leaves accent clear.
        /// </summary>
        Color HeroEffectColor(Player owner, Hero hero, out Color accent)
        {
            HeroDef def = Catalog.Hero(hero.id);
            accent = Color.clear;
            HeroSkinDefinition skin = BalanceAssetLibrary.FindSkin(
                EffectiveSkin(def, SkinCatalog.For(owner, hero.id)));
            if (skin && skin.effectColor.a > 0f) { accent = skin.effectAccent; return skin.effectColor; }
            return WorldArt.RaceColor(def.race);
        }
        /// <summary>
        /// The frame ignores raycasts so it does not swallow clicks meant for the controls beneath
        /// it.
        /// </summary>
        void TavernFrame(string name, Transform parent, float x, float y, float w, float h, Color color)
        {
            var frame = SkinPanel(name, parent, x, y, w, h, "frame-rarity");
            frame.GetComponent<Image>().color = color;
            frame.GetComponent<Image>().raycastTarget = false;
        }
        void TavernCoin(Transform parent, float x, float y, float size) =>
            SkinPicture("Tavern coin", parent, "tavern-coin", x, y, size, size);
        void TavernFade(Transform parent)
        {
            var shade = CardRect("Tavern portrait fade", parent, 5f, 265f, 370f, 260f)
                .gameObject.AddComponent<TavernShade>();
            shade.raycastTarget = false;
        }
        /// <summary>
        /// Crops the texture like CSS "cover" so it fills the panel without stretching. Example: a
        /// 370x260 panel (ratio 1.423) with a 1024x512 image (ratio 2.0) keeps 0.7115 of the width,
        /// starting at u = 0.144. Zero-size or missing textures return early to avoid dividing by
        /// zero.
        /// </summary>
        static void TavernCover(RawImage picture, float width, float height)
        {
            Texture texture = picture.texture;
            if (!texture || texture.width <= 0 || texture.height <= 0) return;
            float panel = width / height, image = (float)texture.width / texture.height;
            // A wider image crops its sides; a taller image crops top and bottom, centred either
            // way.
            picture.uvRect = image > panel
                ? new Rect((1f - panel / image) * .5f, 0f, panel / image, 1f)
                : new Rect(0f, (1f - image / panel) * .5f, 1f, image / panel);
        }
        Button TavernAction(string name, Transform parent, float x, float y, float w, float h,
            System.Action action, bool enabled, Color tint, bool gold = false)
        {
            var rect = CardRect(name, parent, x, y, w, h);
            var surface = rect.gameObject.AddComponent<TavernButtonSurface>();
            // The finish is picked by the first match: the gold flag, then any name starting
            // "Tavern buy", then the exact names of the refresh and freeze buttons, then bronze.
            // Renaming a button changes its look.
            surface.finish = gold ? TavernButtonSurface.Finish.Gold
                : name.StartsWith("Tavern buy") ? TavernButtonSurface.Finish.Sold
                : name == "Tavern refresh" ? TavernButtonSurface.Finish.Blue
                : name == "Tavern freeze" ? (Me.tavernFrozen
                    ? TavernButtonSurface.Finish.Locked
                    : TavernButtonSurface.Finish.Red)
                : TavernButtonSurface.Finish.Bronze;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = surface;
            button.interactable = enabled;
            // Click wraps the action, so every tavern button goes through the shared click path.
            button.onClick.AddListener(() => Click(action));
            var colors = button.colors;
            // Components above 1 brighten the surface on hover, and values below 1 darken it when
            // pressed.
            colors.highlightedColor = new Color(1.13f, 1.13f, 1.13f);
            colors.pressedColor = new Color(.72f, .72f, .72f);
            colors.disabledColor = new Color(.58f, .61f, .65f, .9f);
            button.colors = colors;
            return button;
        }
        void RenderTavern()
        {
            Player p = Me;
            if (p == null) return;
            // Retargets before drawing so the hint text below reflects the current
            // tavernPadChosen.
            RetargetTavern();
            // Saves the open tip because guildBadges is cleared and refilled as the offers are
            // drawn.
            string preservedBadge = guildTipBadge, preservedTip = guildTip;
            guildBadges.Clear();
            RectTransform root = Modal("", "", custom: true);
            // The tavern replaces the other panels: inventory closes, the selection clears and any
            // alliance panel closes.
            tavernOpen = true; inventoryOpen = false; selected = -1; openAlliance = -1;
            var window = HudBox("Tavern window", root, 140, 38, 1320, 824, new Color(.018f, .035f, .06f));
            TavernFrame("Tavern outer frame", window, 0f, 0f, 1320f, 824f, Gold);
            SkinPicture("Guild crest", window, "guild-crest", 29f, 11f, 70f, 70f);
            LocalizedUGUIFont.SetRole(
                HudText(window, RiftText.Get("battle.guild.title"), 109f, 18f, 460f, 60f,
                    43, Gold, TextAnchor.MiddleLeft), RiftFontRole.Heading);
            if (p.tavernFrozen) CardIcon("Tavern title lock", window,
                TavernLockIcon,
                HeroPanelIcon.Symbol.Lock, 370, 28, 40, 40, Gold);
            Button close = BattleClose("Tavern close", window, 1242f, 24f, 48, () => CloseModal());
            TouchArea(close, 88, 84);
            string hint = p.tavernFrozen ? RiftText.Get("battle.guild.frozen_hint")
                : state.phase == "combat" ? RiftText.Get("battle.guild.combat_hint")
                : tavernPadChosen ? RiftText.Get("battle.guild.merge_hint")
                : RiftText.Get("battle.guild.place_hint");
            var hintText = HudText(window, hint, 44, 80, 1225, 32, 20,
                Muted, TextAnchor.MiddleLeft);
            hintText.resizeTextForBestFit = true; hintText.resizeTextMinSize = 15; hintText.resizeTextMaxSize = 20;
            HudBox("Tavern header line", window, 34, 117, 1252, 1, new Color(.6f, .66f, .66f, .3f));
            HudText(window, GuildLevelText(p, Augments.GuildLevel(p)), 55, 124, 270, 42, 29,
                Gold, TextAnchor.MiddleLeft);
            // Odds rows are indexed by guild level minus one, so levels are 1-based. Each row
            // needs at least four entries, one per rarity shown.
            int[] odds = Catalog.Odds[Augments.GuildLevel(p) - 1];
            for (int i = 0; i < 4; i++)
                HudText(window, BattleRarityName(i) + " " + odds[i] + "%", 355 + i * 226, 129, 226, 34,
                    20, ItemRarityColor(i), TextAnchor.MiddleCenter);
            // Records the gold this frame shows so UpdateTavernInPlace can tell when it changes.
            tavernGoldShown = p.gold;
            for (int i = 0; i < 3; i++) TavernOffer(window, p, i);
            Button refresh = TavernAction("Tavern refresh", window, 20, 714, 360, 92,
                () => Send(new Command { type = "reroll" }), TavernRefreshEnabled(p),
                new Color(.3f, .8f, 1f), false);
            tavernRefreshButton = refresh;
            CardIcon("Tavern refresh icon", refresh.transform,
                TavernRefreshIcon,
                HeroPanelIcon.Symbol.Refresh, 32, 23, 46, 46,
                new Color(.25f, .8f, 1f));
            KeyHint(refresh.transform, HotkeyAction.TavernRefresh, 10, 35, false);
            HudText(refresh.transform, RiftText.Get("battle.guild.refresh"), 92, 26, 161, 40, 24, White, TextAnchor.MiddleLeft);
            // Free rerolls of either kind replace the coin and cost with a "free" label, matching
            // TavernRefreshEnabled, which ignores gold in that case.
            if (p.freeRerolls > 0 || p.relicRerolls > 0) {
                var free = HudText(refresh.transform, RiftText.Get("battle.guild.free"), 246, 26, 104, 40, 22,
                    White, TextAnchor.MiddleCenter);
                free.name = "Tavern refresh free"; free.resizeTextForBestFit = true;
                free.resizeTextMinSize = 14; free.resizeTextMaxSize = 22;
            } else {
                TavernCoin(refresh.transform, 262f, 29f, 34f);
                HudText(refresh.transform, Relics.RerollCost(p).ToString(), 306, 26, 42, 40, 25,
                    White, TextAnchor.MiddleLeft);
            }
            int upgradeCost = Relics.TavernCost(p);
            Button upgrade = TavernAction("Tavern upgrade", window, 392, 714, 360, 92,
                () => { Send(new Command { type = "tavern" }); GameAudio.Play("tavern_upgrade"); }, TavernUpgradeEnabled(p), Gold);
            tavernUpgradeButton = upgrade;
            // Draws the texture icon when the resource loads, and falls back to procedurally drawn
            // chevrons when it does not.
            if (Resources.Load<Texture2D>("UI/Battle/tavern-upgrade"))
                SkinPicture("Tavern upgrade icon", upgrade.transform,
                    TavernUpgradeIcon, 20, 23, 46, 46);
            else {
                var chevrons = CardRect("Tavern upgrade chevrons", upgrade.transform, 24, 23, 38, 45)
                    .gameObject.AddComponent<TavernChevrons>();
                chevrons.raycastTarget = false;
            }
            // Tavern 5 is the cap here: the title becomes the max label with a smaller font, and
            // the cost row is left out.
            var title = HudText(upgrade.transform, p.tavern < 5 ? RiftText.Get("battle.guild.upgrade") : RiftText.Get("battle.guild.max"), 73, 9, 273, 40,
                p.tavern < 5 ? 24 : 18, Gold, TextAnchor.MiddleCenter);
            title.resizeTextForBestFit = true; title.resizeTextMinSize = 16;
            title.resizeTextMaxSize = p.tavern < 5 ? 24 : 18;
            var level = HudText(upgrade.transform, p.tavern < 5 ? RiftText.Get("battle.guild.upgrade_level", Augments.GuildLevel(p), Augments.GuildLevel(p) + 1) : GuildLevelText(p, Augments.GuildMaxLevel(p)), 78, 46, 182, 38,
                20, White, TextAnchor.MiddleCenter);
            level.resizeTextForBestFit = true; level.resizeTextMinSize = 15;
            level.resizeTextMaxSize = 20;
            if (p.tavern < 5) {
                TavernCoin(upgrade.transform, 266f, 49f, 28f);
                var cost = HudText(upgrade.transform, upgradeCost.ToString(), 302, 46, 44, 38, 23, Gold, TextAnchor.MiddleLeft);
                cost.resizeTextForBestFit = true; cost.resizeTextMinSize = 16; cost.resizeTextMaxSize = 23;
            }
            // Freeze stays clickable in both states because the same command toggles the lock on
            // and off.
            Button freeze = TavernAction("Tavern freeze", window, 764, 714, 360, 92,
                () => Send(new Command { type = "freeze" }), true,
                p.tavernFrozen ? Gold : new Color(.8f, .43f, .28f), false);
            CardIcon("Tavern lock", freeze.transform,
                p.tavernFrozen ? TavernLockIcon : TavernUnlockIcon,
                p.tavernFrozen ? HeroPanelIcon.Symbol.Lock : HeroPanelIcon.Symbol.Unlock, 20, 18, 42, 42, Gold);
            HudText(freeze.transform, p.tavernFrozen ? RiftText.Get("battle.guild.locked") : RiftText.Get("battle.guild.lock"), 67, 16, 276, 35, 24,
                p.tavernFrozen ? Gold : White, TextAnchor.MiddleCenter);
            HudText(freeze.transform, p.tavernFrozen ? RiftText.Get("battle.guild.unlock_hint") : RiftText.Get("battle.guild.keep_hint"), 15, 57, 330, 24,
                16, Muted, TextAnchor.MiddleCenter);
            var wallet = ModernPanel("Tavern wallet", window, 1136, 714, 164, 92);
            HudText(wallet, RiftText.Get("battle.guild.gold"), 10, 12, 144, 25, 17, Muted,
                TextAnchor.MiddleCenter);
            TavernCoin(wallet, 13f, 43f, 35f);
            var walletAmount = HudText(wallet, p.gold.ToString(), 57, 40, 96, 38, 28, Gold,
                TextAnchor.MiddleLeft);
            walletAmount.resizeTextForBestFit = true; walletAmount.resizeTextMinSize = 18;
            walletAmount.resizeTextMaxSize = 28; walletAmount.name = "Tavern gold amount";
            tavernGoldAmount = walletAmount;
            // Reopens the tip only if a badge with the same key was rebuilt, for example when the
            // same offer still sits in the same slot.
            if (preservedBadge != "" && guildBadges.ContainsKey(preservedBadge)) {
                guildTipBadge = preservedBadge; guildTip = preservedTip; BuildAllianceTip(p);
            }
        }
        /// <summary>
        /// Stacks up to two badges on an offer card. The pair badge moves up to y 58 when the class
        /// index is out of range.
        /// </summary>
        void GuildBadges(Transform card, Player p, HeroDef d, int offer)
        {
            float y = 58f;
            if (d.classIndex >= 0 && d.classIndex < Marks.Classes.Length) {
                GuildBadge("Class badge", card, ClassIcon(Marks.Classes[d.classIndex].id),
                    y, false, offer + ":class:" + d.classIndex, "class:" + d.classIndex); y += 66;
            }
            if (d.pairIndex >= 0 && d.pairIndex < Marks.Pairs.Length)
                GuildBadge("Pair badge", card, PairIcon(Marks.Pairs[d.pairIndex].id),
                    y, !PairLit(p, d.pairIndex), offer + ":pair:" + d.pairIndex,
                    "pair:" + d.pairIndex);
        }
        void GuildBadge(string name, Transform card, string icon, float y, bool grey, string badge, string tip)
        {
            var surface = DockSurface(name, card, 18, y, 60, 60, new Color(.07f, .1f, .17f),
                new Color(.03f, .045f, .09f), 30);
            // Greyed badges keep a 60% gold border instead of a full one.
            surface.raycastTarget = true; surface.stroke = 2; surface.border = new Color(Gold.r, Gold.g, Gold.b, grey ? .6f : 1f);
            var picture = SkinPicture(name + " icon", surface.transform, icon, 3, 3, 54, 54);
            if (grey) { Greyed(picture); picture.color = Color.white; }
            // The hover overlay starts invisible. Because it is the button's target graphic, the
            // button's colour tint only ever shows through this overlay.
            var hover = DockSurface(name + " hover", surface.transform, 0, 0, 60, 60, new Color(1f, .9f, .55f, .30f),
                new Color(1f, .8f, .4f, .18f), 30);
            hover.stroke = 3; hover.border = new Color(1f, .93f, .66f); hover.canvasRenderer.SetAlpha(0);
            var button = surface.gameObject.AddComponent<Button>();
            button.targetGraphic = hover;
            button.onClick.AddListener(() => Click(() => ToggleGuildTip(badge, tip)));
            // Navigation is turned off so keyboard or pad focus never lands on badges.
            var nav = button.navigation; nav.mode = Navigation.Mode.None; button.navigation = nav;
            var colors = button.colors;
            colors.normalColor = Color.clear;
            // The highlight shows only when Controls.Available; otherwise hovering leaves the
            // overlay clear.
            colors.highlightedColor = Controls.Available ? Color.white : Color.clear;
            colors.pressedColor = new Color(1f, 1f, 1f, .75f);
            colors.selectedColor = Color.clear; colors.disabledColor = Color.clear;
            colors.fadeDuration = .08f;
            button.colors = colors;
            // Forces the overlay clear at once so it does not flash before the first tint
            // transition.
            hover.CrossFadeColor(Color.clear, 0f, true, true);
            TouchArea(surface, 96, 66);
            // A later badge with the same key replaces the earlier entry.
            guildBadges[badge] = (RectTransform)surface.transform;
        }
        /// <summary>The open panel describes the synergy badge that was clicked,
        /// and clicking the same badge closes it without opening another panel.</summary>
        void ToggleGuildTip(string badge, string tip)
        {
            // The comparison happens before closing so it sees the badge that was open. Clicking
            // the open badge then just closes it.
            bool same = guildTipBadge == badge;
            CloseAllianceTip();
            if (same) return;
            guildTipBadge = badge; guildTip = tip; BuildAllianceTip(Me);
        }
        bool TavernBuyEnabled(Player p, int index)
        {
            // An empty id marks a slot with nothing to buy. A slot with a purchase in flight is
            // disabled so it cannot be bought twice.
            string id = p.offers[index];
            return !string.IsNullOrEmpty(id) && p.gold >= Catalog.HeroCost(id) &&
                !TavernOfferPending(index);
        }
        /// <summary>Keep the target the guildmaster previews through a repaint.</summary>
        void RetargetTavern()
        {
            // Without a player or state there is no target, so the slot becomes -1.
            Player p = Me;
            if (p == null || state == null) { targetSlot = -1; return; }
            bool prep = state.phase == "prep";
            // Keeps the chosen field pad only while it is still valid: prep phase, fixed-slot map,
            // an in-range slot index, no field hero already on it, and room under the field limit.
            if (tavernPadChosen && !FreePlacementMap && prep && !targetBench &&
                targetSlot >= 0 && targetSlot < Catalog.Maps[mapIndex].slots.Length &&
                !p.heroes.Exists(h => !h.bench && h.slot == targetSlot) &&
                p.heroes.Count(h => !h.bench) < FieldLimit(p)) return;
            tavernPadChosen = false;
            // Otherwise it picks the first free field slot (prep only), then a free bench slot,
            // and finally the bench with slot -1 when both are full.
            int freeField = prep ? FreeFieldUI() : -1;
            if (freeField >= 0) { targetBench = false; targetSlot = freeField; return; }
            int freeBench = FreeBenchUI();
            if (freeBench >= 0) { targetBench = true; targetSlot = freeBench; return; }
            targetBench = true; targetSlot = -1;
        }
        void OpenGuild()
        {
            if (IsSpectating || !started || Me == null || state == null || state.phase == "ended") return;
            // Opening the guild cancels any hero move in progress and refreshes the placement
            // highlight.
            if (movingUid >= 0) { movingUid = -1; UpdatePlacementFeedback(); }
            // Clears the manual pad choice so the next retarget picks a slot automatically.
            tavernPadChosen = false; targetSlot = -1;
            OpenTavern();
        }
        /// <summary>
        /// An offer counts as a merge when the player owns a one-star copy. During combat only
        /// bench copies count, because field heroes are excluded outside prep.
        /// </summary>
        bool TavernMerges(Player p, string id) => !string.IsNullOrEmpty(id) &&
            p.heroes.Exists(h => h.id == id && h.stars == 1 && (state.phase == "prep" || h.bench));
        bool TavernRefreshEnabled(Player p) => !p.tavernFrozen &&
            (p.freeRerolls > 0 || p.relicRerolls > 0 || p.gold >= Relics.RerollCost(p));
        /// <summary>
        /// With a max of 5, the text shows a plain level or the max label at the cap. Any other max
        /// shows "level of max", for example 3 of 6.
        /// </summary>
        static string GuildLevelText(Player p, int level)
        {
            int max = Augments.GuildMaxLevel(p);
            return max == 5 ? level >= max
                ? RiftText.Get("battle.guild.max_level") : RiftText.Get("battle.guild.level", level)
                : RiftText.Get("battle.guild.level_of", level, max);
        }
        /// <summary>
        /// The upgrade is enabled only below tavern 5 and only when gold covers the cost.
        /// </summary>
        bool TavernUpgradeEnabled(Player p) => p.tavern < 5 && p.gold >= Relics.TavernCost(p);
        /// <summary>A gold change (buying, merging, selling) redraws what the click will do now.</summary>
        void UpdateTavernInPlace()
        {
            Player p = Me;
            // Does nothing unless the tavern panel is the open modal and gold differs from what
            // was last drawn, so other state changes do not touch these buttons here.
            if (!tavernOpen || !modal || p == null || !tavernGoldAmount || p.gold == tavernGoldShown) return;
            tavernGoldShown = p.gold;
            tavernGoldAmount.text = p.gold.ToString();
            // Null entries are skipped, so offer slots without a buy button are left alone.
            for (int i = 0; i < tavernBuyButtons.Length; i++)
                if (tavernBuyButtons[i]) tavernBuyButtons[i].interactable = TavernBuyEnabled(p, i);
            if (tavernRefreshButton) tavernRefreshButton.interactable = TavernRefreshEnabled(p);
            if (tavernUpgradeButton) tavernUpgradeButton.interactable = TavernUpgradeEnabled(p);
        }
        /// <summary>True while the server purchase for this slot has not answered yet.</summary>
        bool TavernOfferPending(int index)
        {
            // No recorded offer means nothing is pending.
            if (tavernPendingOffer[index] == null) return false;
            Player p = Me;
            if (!online || p == null || index >= p.offers.Length ||
                p.offers[index] != tavernPendingOffer[index] ||
                Time.unscaledTime > tavernPendingUntil[index]) {
                // An answer (success or refusal) settles the offer in either direction.
                tavernPendingOffer[index] = null;
                // Reached when the client is offline, the slot is gone or now holds a different
                // offer, or the deadline has passed. Any of these ends the wait.
                return false;
            }
            return true;
        }
        void ClearTavernPending()
        {
            // Forgets every in-flight purchase at once, so all buy buttons can be enabled again.
            for (int i = 0; i < tavernPendingOffer.Length; i++) tavernPendingOffer[i] = null;
        }
        /// <summary>Which offers the open panel is still waiting on.</summary>
        string TavernPendingKey()
        {
            // Returns an empty key while the tavern is closed.
            if (!tavernOpen) return "";
            string key = "";
            // Builds one digit per slot, for example "010" when only slot 1 is waiting. Each
            // TavernOfferPending call also clears slots that have settled.
            for (int i = 0; i < tavernPendingOffer.Length; i++)
                key += TavernOfferPending(i) ? "1" : "0";
            return key;
        }
    }
}
