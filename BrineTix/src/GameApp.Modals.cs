/*
 * Builds, reopens and tears down the battle screen's modal dialogs and HUD, plus the button, input
 * and clock helpers they use. Modal swaps whatever dialog is open for a shaded full-screen root,
 * and CloseModal destroys it and resets the panel flags and selection. BuildHud reads those flags,
 * wipes the UI through ClearUI and reopens the panel the flags point to. The slot, inventory and
 * exit handlers send commands and then close the dialog. ReturnHome ends the session and rebuilds
 * the start screen; it relies on `online` and `battleResult` being read before they are reset.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Primary buttons get the Gold fill, others Panel. Clicks go through Click(action) rather
        /// than calling action directly. The tint colors multiply the graphic, so the highlight
        /// above 1 brightens it. The caption fills the button inset by 10×3 and ignores raycasts,
        /// so clicks land on the button's own graphic.
        /// </summary>
        UnityEngine.UI.Button Button(Transform parent, string title, float x, float y, float w, float h, Action action, bool primary = false, bool enabled = true)
        {
            var rect = Box(parent, x, y, w, h, primary ? Gold : Panel, "Button • " + title);
            var button = rect.gameObject.AddComponent<UnityEngine.UI.Button>(); button.interactable = enabled;
            button.onClick.AddListener(() => Click(action));
            var colors = button.colors; colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f); colors.pressedColor = new Color(0.8f,0.8f,0.8f); colors.disabledColor = new Color(.5f,.5f,.5f,.65f); button.colors = colors;
            var bevel = rect.gameObject.AddComponent<Outline>(); bevel.effectColor = primary ? new Color(1,1,.85f,.3f) : new Color(.55f,.7f,.7f,.3f); bevel.effectDistance = new Vector2(1,-1);
            var label = new GameObject("Caption", typeof(RectTransform), typeof(RiftUGUIText)); label.transform.SetParent(rect, false);
            var rt = label.GetComponent<RectTransform>(); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(10, 3); rt.offsetMax = new Vector2(-10, -3);
            var text = label.GetComponent<Text>(); text.font = font; LocalizedUGUIFont.Attach(text); text.text = title; text.fontSize = 20; text.color = primary ? Ink : White; text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false;
            return button;
        }
        void ClearUI()
        {
            // Login and main screens are hidden only when leaving home. The backdrop shows only at
            // home and the world only in battle.
            if (!home) { HideLoginScreen(); HideMainScreen(); }
            if (homeBackdrop) homeBackdrop.SetActive(home);
            if (world) world.gameObject.SetActive(!home);
            heroPanel = null; heroAbilityTooltip = null;
            // The emote, players, notice and augment layers survive and are shown only outside
            // home. The ping layer is never touched, and the relic tip survives outside home. All
            // other children are hidden and then destroyed; Destroy is deferred, so the hide takes
            // effect immediately.
            foreach (Transform child in ui) if (child == battleEmoteLayer) child.gameObject.SetActive(!home); else if (child == playersPanel) child.gameObject.SetActive(!home); else if (child == noticeLayer) child.gameObject.SetActive(!home); else if (child == augmentLayer) child.gameObject.SetActive(!home); else if (child == pingLayer) continue; else if (child != relicTip || home) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            // Both fields pointed into children destroyed above.
            modal = null; waveClock = null;
        }
        RectTransform FullScreenModalShade(RectTransform parent, Color color)
        {
            var area = FullScreenArea(parent);
            return HudBox("Full screen modal shade", parent, area.x, area.y, area.width, area.height, color);
        }
        /// <summary>
        /// Maps the canvas corners into the parent's local space and measures from the parent's
        /// left and top edges, with y growing downward. If the parent exactly covers the canvas,
        /// lower.x equals xMin and upper.y equals yMax, giving (0, 0, width, height).
        /// </summary>
        Rect FullScreenArea(RectTransform parent)
        {
            var corners = new Vector3[4];
            ((RectTransform)canvas.transform).GetWorldCorners(corners);
            var lower = parent.InverseTransformPoint(corners[0]); var upper = parent.InverseTransformPoint(corners[2]);
            return new Rect(lower.x - parent.rect.xMin, parent.rect.yMax - upper.y, upper.x - lower.x, upper.y - lower.y);
        }

        /// <summary>
        /// The panel flags and selection are reset so that the next BuildHud reopens nothing.
        /// Placement feedback is refreshed last, because `selected` changes here.
        /// </summary>
        void CloseModal()
        {
            CloseBattleEmotePicker();
            ReleaseDamageView(); BlockBattleHud(false); resultOpen=damageFromResult=false; backpackOpen=false; CloseHeroPanel(); inventoryChoiceIndex=-1; damageOpen=false; settingsOpen=false; codexRace=-1; bookPointerHeld=false;
            bookMatchStatus=bookMatchPhase=bookMatchNotice=null; bookMatchDot=null;
            opponentsOpen=exitOpen=false;
            // Hidden first because Destroy only runs at the end of the frame.
            if (modal) { modal.SetActive(false); Destroy(modal); }
            modal = null; HideBattleSettings();
            tavernOpen=inventoryOpen=false; selected=-1; selectedItem=-1; openAlliance=-1; CloseAllianceTip(); UpdatePlacementFeedback();
        }
        /// <summary>
        /// Clears the same panel flags as CloseModal but leaves tavern, inventory and selection
        /// state, which callers such as OpenInventory set themselves. The root uses a 1600×900
        /// layout. With custom set, only the shade is added.
        /// </summary>
        RectTransform Modal(string title, string subtitle, bool custom = false)
        {
            CloseHeroPanel(); CloseAllianceTip(); backpackOpen=false; damageOpen=false; settingsOpen=false; HideBattleSettings(); codexRace=-1; bookPointerHeld=false;
            bookMatchStatus=bookMatchPhase=bookMatchNotice=null; bookMatchDot=null; opponentsOpen=exitOpen=false;
            if (modal) { modal.SetActive(false); Destroy(modal); }
            var root = Box(ui, 0f, 0f, 1600f, 900f, Color.clear, "Modal"); modal = root.gameObject;
            FullScreenModalShade(root, new Color(.02f, .06f, .09f, .65f));
            if (custom)
                return root;
            Box(root, 230f, 118f, 1140f, 666f, new Color(.055f,.115f,.145f,.97f), "Panel");
            Box(root, 230f, 118f, 1140f, 3f, Gold, "Panel");
            Label(root, title, 266f, 141f, 970f, 50f, 32, Gold);
            Label(root, subtitle, 266f, 196f, 990f, 45f, 18, Muted);
            // The close button's touch area is widened to 88×84 around the 46-unit glyph.
            TouchArea(BattleClose("Modal close", root, 1298f, 137f, 46f, CloseModal), 88f,84f);
            return root;
        }
        void BuildHome()
        {
            BuildStartScreen();
        }
        void BuildHud()
        {
            if (home) return;
            // Taken before any rebuild, because the Open* calls below go through Modal, which
            // resets these same flags.
            bool backpack = backpackOpen, damage = damageOpen, settings = settingsOpen, hero = codexRace >= 0, opponents = opponentsOpen, exit = exitOpen, tavern = tavernOpen, inventory = inventoryOpen;
            var index = selected; var item = selectedItem; var tip = allianceTipCard ? "" : allianceTip; var augments = MyAugmentsOpen;
            ClearUI();
            var viewed = ViewedPlayer; if (viewed == null) return;
            BuildBattleOverlay(viewed);
            // Before the match starts, a lobby lists the players. Start is enabled only with at
            // least two players and when the local player is listed first.
            if (!started)
            {
                var modal = Modal(RiftText.Get("battle.room.title", roomCode), RiftText.Get("battle.room.share"));
                Label(modal, string.Join("\n", state.players.Select(x => x.name)), 290, 280, 1000, 190, 32);
                Button(modal, RiftText.Get("battle.room.start"), 540, 590, 520, 70, () => network.Send(new Request { type = "start" }), true, state.players.Count >= 2 && state.players[0].id == playerId); return;
            }
            // A pending battle result takes precedence unless the damage view is open, and this
            // path skips the notice update.
            if (NeedsBattleResult && !damage) { OpenBattleResult(); UpdateClocks(); uiKey = Key(); return; }
            // Only the first open flag in this order is reopened.
            if (damage) OpenDamage(false);
            else if (settings) OpenSettings();
            else if (exit) ExitMenu();
            else if (hero) RenderHeroBook();
            else if (opponents) ShowOpponents();
            else if (tavern) OpenTavern();
            else if (backpack) OpenBackpack();
            else if (augments) OpenMyAugments(true);
            else if (inventory) { selectedItem = item; OpenInventory(); }
            else if (index >= 0) Inspect(index);
            else if (openAlliance >= 0) OpenAlliance(openAlliance);
            // The alliance tip is rebuilt only when it is unchanged and not attached to a card.
            if (tip != "" && allianceTip == tip && !allianceTipCard) BuildAllianceTip(viewed);
            UpdateClocks();
            // Records the key of the state just rendered.
            uiKey = Key();
            UpdateBattleNotices();
        }
        string Stars(int n) => new string('★', n);
        /// <summary>
        /// Returns -1 when the field is at its limit. On free-placement maps it returns the first
        /// unoccupied cell in PlacementOrder.
        /// </summary>
        int FreeFieldUI()
        {
            if (Me.heroes.Count(h => !h.bench) >= FieldLimit(Me)) return -1;
            var map = Catalog.Maps[mapIndex];
            if (map.freePlacement) return map.PlacementOrder.Where(i => !Me.heroes.Any(h => !h.bench && h.slot == i)).DefaultIfEmpty(-1).First();
            // Otherwise it ranks the free slots by how many path samples lie within 2.5 units,
            // sampling At(0), At(0.2), and so on, length×5 times. For length 3 that is 15 samples
            // up to 2.8. Ordering is stable, so ties go to the lower index.
            return Enumerable.Range(0, map.slots.Length).Where(i => !Me.heroes.Any(h => !h.bench && h.slot == i)).OrderByDescending(
                        i => Enumerable.Range(0, Mathf.Max(1, (int)(map.length * 5))).Count(j =>
                            Vec.Distance(map.slots[i], map.At(j * .2f)) < 2.5f)).DefaultIfEmpty(-1)
                        .First();
        }

        /// <summary>
        /// Checks bench slots 0 to 4 and returns the lowest free one, or -1.
        /// </summary>
        int FreeBenchUI()
        {
            for (int i = 0; i < 5; i++)
                if (!Me.heroes.Any(h => h.bench && h.slot == i))
                    return i;
            return -1;
        }
        /// <summary>
        /// Messages are checked in order: ended, paused, offline training waits, then prep
        /// countdown, then combat. Combat waves come in groups of nine split into three tiers. For
        /// wave 13, (12 % 9) / 3 = 1 gives medium and 12 / 9 + 1 = 2 is the round; wave 0 counts as
        /// 1. The speed suffix appears only in online combat above ×1.
        /// </summary>
        void UpdateClocks()
        {
            UpdateBookClock();
            if (!waveClock || state == null) return;
            waveClock.text = state.phase == "ended" ? RiftText.Get("battle.clock.ended")
                : IsTrainingPaused ? RiftText.Get("battle.clock.paused")
                : simulation != null && !online && (simulation.WaitingForFirstTrainingWave || simulation.HoldingPreparation)
                    ? RiftText.Get(state.wave == 0 ? "battle.clock.first_waiting" : "battle.clock.waiting")
                : state.phase == "prep" ? RiftText.Get("battle.clock.preparation", Mathf.CeilToInt(state.remaining))
                : RiftText.Get("battle.clock.combat", RiftText.Get(new[] { "battle.wave.weak", "battle.wave.medium", "battle.wave.strong" }[(Math.Max(1, state.wave) - 1) % 9 / 3]), (Math.Max(1, state.wave) - 1) / 9 + 1) +
                  (online && state.phase == "combat" && CombatSpeed > 1 ? "  ×" + CombatSpeed : "");
            FitWaveClock();
        }
        void PortraitUI(Transform parent, HeroDef d, float x, float y, float w, float h)
        {
            var rect = LayoutRect("Portrait " + d.id, parent, x, y, w, h);
            HeroPortrait("Portrait image " + d.id, rect, d);
        }
        /// <summary>
        /// An occupied slot opens the hero. A hero being moved is placed here if allowed. On
        /// free-placement maps nothing else happens. Otherwise, if the field has room, the tavern
        /// opens to recruit into this slot.
        /// </summary>
        void Slot(int slot)
        {
            if (IsSpectating || !started || Me == null || state.phase == "ended" || !TutorialAllowsSlot(slot)) return;
            var hero = Me.heroes.Find(h => !h.bench && h.slot == slot);
            if (hero != null)
            {
                Inspect(hero.uid);
                return;
            }
            if (movingUid >= 0)
            {
                if (!CanPlaceAt(slot)) { Refuse(RiftText.Get(FreePlacementMap ? "battle.placement.unavailable_cell" : "battle.placement.unavailable")); return; }
                Send(new Command { type = "move", uid = movingUid, slot = slot });
                // The move state is cleared before closing, so it does not carry over to the next
                // click.
                movingUid = -1; CloseModal(); return;
            }
            if (FreePlacementMap) return;
            if (Me.heroes.Count(h => !h.bench) >= FieldLimit(Me)) { RefuseFieldFull(); return; }
            targetBench = false; targetSlot = slot; tavernPadChosen = true; OpenTavern();
        }
        void OpenTavern()
        {
            if (!IsSpectating) RenderTavern();
        }

        /// <summary>
        /// An out-of-range selection closes the dialog. Consumables show a hero picker, and other
        /// items show the owned heroes they can be equipped to. The sell button is added in both
        /// cases.
        /// </summary>
        void OpenInventory()
        {
            if (IsSpectating) return;
            inventoryOpen = true; tavernOpen = false; openAlliance = -1;
            var me = Me;
            if (me == null || selectedItem < 0 || selectedItem >= me.inventory.Count) { CloseModal(); return; }
            int index = selectedItem;
            var item = Items.Get(me.inventory[index]);
            var root = Modal(BattleItemName(item), RiftText.Get("battle.inventory.description", RiftText.Content("rarity." + item.rarity, "name", Catalog.Rarities[item.rarity]), RiftSkillText.ItemDescription(item)));
            if (item.consumable)
            {
                // Switching to a different item resets the picker to its first page.
                if (inventoryChoiceIndex != index) { inventoryChoicePage = 0; inventoryChoiceIndex = index; }
                int rarity = item.heroRarity;
                var eligible = Catalog.Heroes.Where(h => h.rarity == rarity).ToArray();
                // Four heroes per page, or one page for a random hero. With 9 eligible heroes,
                // (9+3)/4 = 3 pages, and the last page shows 9 − 8 = 1.
                int pages = item.randomHero ? 1 : Math.Max(1, (eligible.Length + 3) / 4);
                // The clamp keeps the page valid if the eligible count shrank; pages is at least
                // 1.
                inventoryChoicePage = Mathf.Clamp(inventoryChoicePage, 0, pages - 1);
                for (int i = 0; i < Math.Min(4, eligible.Length - inventoryChoicePage * 4); i++)
                {
                    var d = eligible[inventoryChoicePage * 4 + i];
                    float x = 283 + i * 260; PortraitUI(root, d, x + 35, 285, 175, 176);
                    Button(root, item.randomHero ? RiftText.Get("battle.inventory.random") : BattleHeroName(d), x, 495, 240, 57, () => {
                        // The target bench slot is looked up again at click time. The button is
                        // enabled only while the bench has a free slot.
                        Send(new Command { type = "use", index = index, hero = d.id, bench = true, slot = FreeBenchUI() }); CloseModal(); }, true, FreeBenchUI() >= 0);
                    // A random-hero item gets a single button.
                    if (item.randomHero) break;
                }
                if (pages > 1)
                {
                    // Paging changes the page and rebuilds the dialog through OpenInventory.
                    Button(root, RiftText.Get("battle.inventory.previous"), 480, 586, 180, 48f,
                        () => { inventoryChoicePage--; OpenInventory(); }, false, inventoryChoicePage > 0);
                    Label(root, $"{inventoryChoicePage + 1} / {pages}", 680, 586, 220, 48f, 22, Muted, TextAnchor.MiddleCenter);
                    Button(root, RiftText.Get("battle.inventory.next"), 920, 586, 180, 48f,
                        () => { inventoryChoicePage++; OpenInventory(); }, false, inventoryChoicePage < pages - 1);
                }
            }
            else
            {
                Label(root, state.phase == "prep" ? RiftText.Get("battle.inventory.choose_hero") : state.phase == "combat" ? RiftText.Get("battle.inventory.after_wave") : RiftText.Get("battle.inventory.between_waves"), 283, 268, 1015, 40f, 20, Gold);
                int c = 0;
                foreach (var ownedHero in me.heroes)
                {
                    // Six per row. For c = 7 that gives column 1 and row 1, so x = 453 and y =
                    // 457.
                    int id = ownedHero.uid; float x = 282 + c % 6 * 171, y = 326 + c / 6 * 131;
                    PortraitUI(root, Catalog.Hero(ownedHero.id), x + 24, y, 112, 85);
                    Button(root, BattleHeroName(Catalog.Hero(ownedHero.id)) + " " + Stars(ownedHero.stars), x, y + 87, 158, 38,
                        () => { Send(new Command { type = "equip", uid = id, index = index, hero = item.id }); CloseModal(); }, false, state.phase == "prep" || state.phase == "combat"); c++;
                }
            }
            Button(root, RiftText.Get("battle.inventory.sell", Relics.SellItem(me, item.id)), 978, 680, 322, 54,
                () => { Send(new Command { type = "sellitem", index = index }); CloseModal(); });
        }

        /// <summary>
        /// Rich text is off so that typed markup shows literally, and input is capped at 200
        /// characters.
        /// </summary>
        UnityEngine.UI.InputField InputBox(Transform parent, string value, float x, float y, float w)
        {
            var rect = Box(parent, x, y, w, 57, Panel, "Panel");
            var input = rect.gameObject.AddComponent<InputField>();
            var textObject = new GameObject("Input text", typeof(RectTransform), typeof(Text)); textObject.transform.SetParent(rect, false);
            var rt = textObject.GetComponent<RectTransform>(); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(15, 5); rt.offsetMax = new Vector2(-15, -5);
            var text = textObject.GetComponent<Text>(); text.font = font; LocalizedUGUIFont.Attach(text); text.fontSize = 23; text.color = White; text.supportRichText = false;
            input.textComponent = text; input.text = value; input.characterLimit = 200;
            return input;
        }
        void OnlineMenu()
        {
            if (mainScreen && mainScreen.gameObject.activeSelf) mainScreen.ShowPrivateRoom();
        }
        /// <summary>
        /// The checks run in order: offline training, no ranked players, already settled,
        /// eliminated. Only the last case quotes the surrender penalty for the current rules.
        /// </summary>
        string ExitWarning()
        {
            if (!online) return RiftText.Get("battle.exit.training");
            if (rankedPlayers <= 0) return RiftText.Get("battle.exit.surrender");
            if (battleResult != null || state?.phase == "ended") return RiftText.Get("battle.exit.settled");
            if (Me != null && Me.hp <= 0) return RiftText.Get("battle.exit.eliminated");
            return RiftText.Get("battle.exit.penalty", RankedRules.Penalty(RankedRules.Current, rankedPlayers, "surrender"));
        }
        void ExitMenu()
        {
            openAlliance = -1;
            selected = -1;
            tavernOpen = inventoryOpen = false;
            var panel = Modal(RiftText.Get("battle.exit.title"), ExitWarning());
            // Set after Modal, because Modal clears exitOpen.
            exitOpen = true;
            Button(panel, RiftText.Get("battle.exit.stay"), 370, 410, 380, 75, CloseModal, true);
            Button(panel, RiftText.Get("battle.exit.leave"), 850, 410, 380, 75, ReturnHome);
        }
        void ReturnHome()
        {
            // Both values are read first because the resets below clear them.
            bool publishedRankedBattle = battleResult != null, wasOnline = online;
            SaveTrainingProgress(true);
            ResetBattleResults(); viewedPlayerId = ""; ResetPlayersPanel();
            if (mainScreen) mainScreen.ClearLobby();
            // Restores normal time in case the battle altered it.
            Time.timeScale = 1f; FlushCameraPreferences();
            if (wasOnline) BattleSession.Clear();
            resumePending = resumeFromMenu = false;
            home = true;
            // The connection is detached before shutdown. Only an unfinished online match with no
            // published result is left through LeaveMatch; every other case is disposed.
            var disconnected = network; network = null;
            if (disconnected != null && online && started && state?.phase != "ended" && !publishedRankedBattle) disconnected.LeaveMatch();
            else disconnected?.Dispose();
            token = ""; nextReconnect = 0; simulation = null; state = null; started = false; online = false; firstHeroPlaced = false;
            movingUid = -1; rankedPlayers = 0;
            CloseModal();
            ResetWorld();
            BuildHome();
            // After an online match, the account snapshot is refreshed for the home screen.
            if (wasOnline) account?.RefreshSnapshot();
        }
    }
}
