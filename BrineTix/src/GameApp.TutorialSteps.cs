/*
 * Builds the tutorial overlay for the current step and runs the dialogs that end the tutorial.
 * DescribeTutorial reads tutorialStep, tutorialWatching, tavernOpen, FreePlacementMap and the
 * player's heroes, and fills a TutorialFrame with localized text, a dim level, highlight holes, an
 * arrow or an animated finger drag, and a pass-through flag. Helper methods work out the target
 * rects: tavern offers, the enlarged guild icon, and icon-plus-value pairs. tutorialCell and
 * tutorialMoveCell are kept pointing at an unoccupied board cell, and TutorialAllowsSlot lets only
 * tutorialCell be used. The rest shows the skip confirmation, which pauses combat and later
 * resumes it, and the finish window with its reward lines; every exit resets tutorialStep to 0 and
 * hides the layer.
 */
using BrineTix.Core;
using BrineTix.Localization;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp
    {
        /// <summary>
        /// A new frame is built on every call, but the call can also change the fields tutorialCell
        /// and tutorialMoveCell, so the highlighted cell stays the same across calls until a hero
        /// takes it. A step with no matching case, such as 0 or anything above 32, returns only the
        /// step counter.
        /// </summary>
        private TutorialFrame DescribeTutorial(Player me)
        {
            // The counter is filled with the current step and the TutorialSteps total, so step 3
            // reads as 3 of that total.
            TutorialFrame frame = new TutorialFrame
            {
                count = RiftText.Get("tutorial.step", tutorialStep, TutorialSteps)
            };
            // In watching mode the frame is not dimmed, lets clicks through and has no counter.
            // The pause and settings controls stay highlighted, and a missing element is added as
            // Rect.zero instead of null.
            if (tutorialWatching)
            {
                frame.dim = 0;
                frame.passThrough = true;
                frame.count = "";
                frame.holes.Add(TutorialUiRect("Training pause") ?? Rect.zero);
                frame.holes.Add(TutorialUiRect("Settings menu") ?? Rect.zero);
                return frame;
            }
            string tap = RiftText.Get("tutorial.tap");
            // These are looked up once and used by steps 3, 4, 16, 18 and 32. Either hero may be
            // null, and each use checks for that.
            Hero bran = TutorialHero("bran"), mira = TutorialHero("mira");
            switch (tutorialStep)
            {
                case 1: frame.text = RiftText.Get("tutorial.welcome"); frame.footer = tap; frame.dim = .9f; break;
                // Steps 2 and 5 share this logic; step 2 is about bran and step 5 about lira. On
                // free placement maps, once lira is on the bench at step 5 and the tavern is
                // closed, the step becomes a drag to the board. Otherwise it points at the tavern
                // offer when the tavern is open, or at the guild icon when it is closed.
                case 2:
                case 5:
                    if (FreePlacementMap)
                    {
                        Hero purchased = TutorialHero("lira");
                        if (tutorialStep == 5 && purchased != null && purchased.bench && !tavernOpen)
                        {
                            frame.text = RiftText.Get("tutorial.drag_lira");
                            TutorialDrag(frame, me, purchased);
                        }
                        else
                        {
                            frame.text = tutorialStep == 2 ? RiftText.Get("tutorial.first_guild") : RiftText.Get("tutorial.second_guild");
                            // The false argument highlights the offer without an arrow.
                            if (tavernOpen) TutorialAction(frame, TutorialOffer(me, tutorialStep == 5 ? "lira" : "bran"), false);
                            else TutorialAction(frame, TutorialGuildRect());
                        }
                    }
                    else
                    {
                        // Grid maps highlight a board cell, not the guild icon.
                        frame.text = tutorialStep == 2 ? RiftText.Get("tutorial.first_cell") : RiftText.Get("tutorial.second_cell");
                        // The break leaves cell selection until the tavern closes again.
                        if (tavernOpen) { TutorialAction(frame, TutorialOffer(me, tutorialStep == 5 ? "lira" : "bran"), false); break; }
                        // A new cell is picked when the stored one is unset (negative) or a board
                        // hero now stands on it. TutorialAllowsSlot accepts only this cell during
                        // steps 2, 5 and 29.
                        if (tutorialCell < 0 || System.Linq.Enumerable.Any(me.heroes, h => !h.bench && h.slot == tutorialCell)) tutorialCell = TutorialFreeCell();
                        TutorialAction(frame, TutorialSlotRect(tutorialCell));
                    }
                    break;
                case 3:
                    // On free placement maps a benched bran with the tavern closed gets drag
                    // guidance. Otherwise the text includes bran's catalog cost and points at his
                    // tavern offer.
                    if (tutorialStep == 3 && FreePlacementMap && bran != null && bran.bench && !tavernOpen)
                    {
                        frame.text = RiftText.Get("tutorial.drag_bran");
                        TutorialDrag(frame, me, bran);
                    }
                    else { if (tutorialStep == 3) frame.text = RiftText.Get(FreePlacementMap ? "tutorial.hire_bran_auto" : "tutorial.hire_bran", Catalog.HeroCost("bran")); TutorialAction(frame, TutorialOffer(me, tutorialStep == 5 ? "lira" : "bran"), false); }
                    break;
                case 4:
                    frame.text = RiftText.Get("tutorial.bran_range");
                    frame.footer = tap;
                    if (bran != null)
                    {
                        // Highlights bran's hero rect and, when one exists, his range rect, which
                        // is added straight to holes.
                        frame.Hole(TutorialHeroRect(bran.uid, .35f));
                        Rect? range = TutorialRangeRect(bran);
                        if (range != null) frame.holes.Add(range.Value);
                    }
                    break;
                case 6: frame.text = RiftText.Get("tutorial.opponent"); frame.footer = tap; frame.Hole(TutorialUiRect("Player tutorial-ai")); break;
                // Step 7 first points at the player's own panel so the emote picker opens, then at
                // the picker slot whose index is the position of "morr_like" in battleEmoteSlots.
                // An absent emote gives index -1 in the element name.
                case 7: frame.text = battleEmotePicker ? RiftText.Get("tutorial.send_emote") : RiftText.Get("tutorial.open_emotes"); int emote = Array.IndexOf(battleEmoteSlots, "morr_like");
                    TutorialAction(frame, TutorialUiRect(battleEmotePicker ? "Battle emotion slot " + emote : "Player " + playerId));
                    break;
                case 8:
                // Steps 8 and 9 target the same camera button with different text.
                case 9: frame.text = tutorialStep == 8 ? RiftText.Get("tutorial.camera_top") : RiftText.Get("tutorial.camera_back"); TutorialAction(frame, TutorialUiRect("Camera mode")); break;
                case 13: frame.text = RiftText.Get("tutorial.damage_open"); TutorialAction(frame, TutorialUiRect("Hero damage")); break;
                case 14: frame.text = RiftText.Get("tutorial.damage_close"); frame.dim = .35f; TutorialAction(frame, TutorialUiRect("Close damage")); break;
                case 20:
                case 21: frame.text = tutorialStep == 20 ? RiftText.Get("tutorial.alliance_collapse") : RiftText.Get("tutorial.alliance_expand"); TutorialAction(frame, TutorialUiRect("Alliance overlay")); break;
                case 22: frame.text = RiftText.Get("tutorial.codex_open"); TutorialAction(frame, TutorialUiRect("Hero book")); break;
                case 23: frame.text = RiftText.Get("tutorial.codex_sort"); TutorialAction(frame, TutorialUiRect("Book sort 1")); frame.Hole(TutorialUiRect("Book race list")); break;
                case 24: frame.text = RiftText.Get("tutorial.codex_alliances"); TutorialAction(frame, TutorialUiRect("Book tab 1")); break;
                case 25: frame.text = RiftText.Get("tutorial.codex_close"); TutorialAction(frame, TutorialUiRect("Close hero book")); frame.Hole(TutorialUiRect("Book alliance list")); frame.Hole(TutorialUiRect("Book alliance summary")); for (int tier = 0; tier < 3; tier++) frame.Hole(TutorialUiRect("Book alliance tier " + tier), false); break;
                case 27: frame.text = RiftText.Get("tutorial.watch_opponent"); TutorialAction(frame, TutorialUiRect("Player tutorial-ai")); break;
                case 28: frame.text = RiftText.Get("tutorial.return_field"); TutorialAction(frame, TutorialUiRect("Return to own field")); break;
                // Steps 10, 26 and 30 all point at the Ready button; only step 30 adds the boss
                // leak damage from Balance.
                case 10:
                case 26:
                case 30: frame.text = tutorialStep == 10 ? RiftText.Get("tutorial.ready") : tutorialStep == 26 ? RiftText.Get("tutorial.start_wave") : RiftText.Get("tutorial.boss", Balance.Data.enemies.waves.bossLeakDamage); TutorialAction(frame, TutorialUiRect("Ready for wave")); break;
                case 11:
                    // Step 11 shows the normal leak damage and uses TutorialPair to highlight the
                    // HP icon and its number as a single rect.
                    int hpLoss = Balance.Data.enemies.waves.normalLeakDamage;
                    frame.text = RiftText.Get("tutorial.enemy_leak", hpLoss); frame.dim = .74f; frame.Hole(TutorialPair("HP icon", "HP value")); break;
                case 12: frame.text = RiftText.Get("tutorial.wave_reward", Balance.Data.economy.waveRewardBase); frame.footer = tap; frame.Hole(TutorialPair("Gold gem", "Gold value")); break;
                // Steps 15 and 17 hire bran and then mira. The target is the hero's tavern offer
                // when the tavern is open, the guild icon on free placement maps, or else the free
                // bench slot from FreeBenchUI. A negative slot gives a null target.
                case 15: case 17:
                    string heroName = tutorialStep == 15 ? "bran" : "mira";
                    if (FreePlacementMap) frame.text = tutorialStep == 15 ? RiftText.Get("tutorial.bran_guild") : RiftText.Get("tutorial.mira_guild");
                    else frame.text = tutorialStep == 15 ? RiftText.Get("tutorial.bran_bench") : RiftText.Get("tutorial.mira_bench");
                    if (tavernOpen) TutorialAction(frame, TutorialOffer(me, heroName), false);
                    else if (FreePlacementMap) TutorialAction(frame, TutorialGuildRect());
                    else { int benchCell = FreeBenchUI(); TutorialAction(frame, benchCell < 0 ? null : TutorialUiRect("Bench slot " + benchCell)); }
                    break;
                case 16: frame.text = RiftText.Get("tutorial.merge"); frame.footer = tap; if (bran != null) frame.Hole(TutorialHeroRect(bran.uid, .6f)); break;
                // Step 18 drags mira to a free board cell. The drag starts from her hero on the
                // board when she is placed, or from her bench slot when she is benched. The finger
                // is hidden while rosterDragging so the hint does not run during a real drag.
                case 18:
                    if (mira != null && !mira.bench)
                    {
                        frame.text = RiftText.Get("tutorial.reposition_mira");
                        frame.passThrough = true;
                        if (tutorialMoveCell < 0 || System.Linq.Enumerable.Any(me.heroes, h => !h.bench && h.slot == tutorialMoveCell)) tutorialMoveCell = TutorialFreeCell();
                        Rect? source = TutorialHeroRect(mira.uid, .35f);
                        Rect? target = TutorialSlotRect(tutorialMoveCell);
                        frame.Hole(source); frame.Hole(target);
                        Vector2? grip = TutorialHeroGrip(mira.uid);
                        // On the board the finger starts at the hero's grip point from
                        // TutorialHeroGrip, not at the center of the highlighted rect.
                        if (grip != null && target != null && !rosterDragging) { frame.finger = true; frame.fingerFrom = grip.Value; frame.fingerTo = target.Value.center; }
                    }
                    else
                    {
                        frame.text = RiftText.Get("tutorial.move_mira");
                        frame.passThrough = true;
                        if (tutorialMoveCell < 0 || System.Linq.Enumerable.Any(me.heroes, h => !h.bench && h.slot == tutorialMoveCell)) tutorialMoveCell = TutorialFreeCell();
                        Rect? source = mira != null && mira.bench ? TutorialUiRect("Bench slot " + mira.slot) : null;
                        Rect? target = TutorialSlotRect(tutorialMoveCell);
                        frame.Hole(source); frame.Hole(target);
                        if (source != null && target != null && !rosterDragging) { frame.finger = true; frame.fingerFrom = source.Value.center; frame.fingerTo = target.Value.center; }
                    }
                    break;
                // Takes bran's race, formats its second-tier bonus through AllianceBonus, and
                // highlights the active alliance row named by the race id from Balance.
                case 19: int tribe = Catalog.Hero("bran").race; frame.text = RiftText.Get("tutorial.human_alliance", AllianceBonus(tribe)); frame.footer = tap; frame.Hole(TutorialUiRect("Active alliance " + Balance.Data.races[tribe].id)); break;
                // Step 29 targets like steps 2 and 5, except that with the tavern open it points
                // at the tavern upgrade button.
                case 29: frame.text = RiftText.Get("tutorial.guild_upgrade"); if (tavernOpen) TutorialAction(frame, TutorialUiRect("Tavern upgrade"), false); else if (FreePlacementMap) TutorialAction(frame, TutorialGuildRect()); else { if (tutorialCell < 0 || System.Linq.Enumerable.Any(me.heroes, h => !h.bench && h.slot == tutorialCell)) tutorialCell = TutorialFreeCell(); TutorialAction(frame, TutorialSlotRect(tutorialCell)); } break;
                // The tap footer appears only in the prep phase. In any other phase the step has
                // no tap prompt.
                case 31: frame.text = RiftText.Get("tutorial.boss_item"); frame.dim = .72f; if (state.phase == "prep") frame.footer = tap; frame.Hole(TutorialUiRect("Backpack button")); break;
                // If the backpack is closed, step 32 points at its button. If it is open, the
                // frame asks for the first item whose name matches the prefix to be dragged onto
                // bran's backpack slot, and keeps the text near the top. The finger is hidden
                // while backpackPointerHeld is set.
                case 32:
                    frame.text = RiftText.Get("tutorial.equip_item");
                    if (!backpackOpen) TutorialAction(frame, TutorialUiRect("Backpack button"));
                    else
                    {
                        frame.passThrough = true;
                        frame.preferTop = true;
                        Rect? item = TutorialUiPrefix("Backpack item ");
                        Rect? target = bran == null ? null : TutorialUiRect("Backpack hero " + bran.uid);
                        frame.Hole(item); frame.Hole(target);
                        if (item != null && target != null && !backpackPointerHeld) { frame.finger = true; frame.fingerFrom = item.Value.center; frame.fingerTo = target.Value.center; }
                    }
                    break;
            }
            return frame;
        }

        /// <summary>
        /// Used by steps 3 and 5. Clicks pass through, tutorialMoveCell is refreshed the same way
        /// tutorialCell is, and both the bench slot and the target cell are highlighted. A hero
        /// that is null or not benched gives a null source, so the finger is not shown.
        /// </summary>
        private void TutorialDrag(TutorialFrame f, Player me, Hero hero)
        {
            f.passThrough = true;
            if (tutorialMoveCell < 0 || System.Linq.Enumerable.Any(me.heroes, h => !h.bench && h.slot == tutorialMoveCell)) tutorialMoveCell = TutorialFreeCell();
            Rect? source = hero != null && hero.bench ? TutorialUiRect("Bench slot " + hero.slot) : null;
            Rect? target = TutorialSlotRect(tutorialMoveCell);
            f.Hole(source); f.Hole(target);
            if (source != null && target != null && !rosterDragging) { f.finger = true; f.fingerFrom = source.Value.center; f.fingerTo = target.Value.center; }
        }

        /// <summary>
        /// Grows the guild icon rect by 12 through Grow so the highlight has a margin. A null rect
        /// is returned unchanged.
        /// </summary>
        private Rect? TutorialGuildRect()
        {
            Rect? rect = TutorialUiRect("Guild basket icon");
            return rect == null ? rect : Grow(rect.Value, 12f);
        }

        /// <summary>
        /// Every action step lets clicks through so the highlighted control can be pressed. The
        /// arrow is set only when it is asked for and the target exists.
        /// </summary>
        private static void TutorialAction(TutorialFrame f, Rect? target, bool arrow = true)
        {
            f.passThrough = true;
            f.Hole(target);
            if (arrow && target != null) f.arrow = target;
        }

        /// <summary>
        /// Finds the hero's position in me.offers and maps it to the matching tavern offer element.
        /// If the hero is not offered, the result is null and the caller gets no target.
        /// </summary>
        private Rect? TutorialOffer(Player me, string hero)
        {
            int index = System.Array.IndexOf(me.offers, hero);
            return index < 0 ? null : TutorialUiRect("Tavern offer " + index);
        }
        /// <summary>
        /// Joins the icon rect with the filled part of the value label, then pads it by 4 on the
        /// left, 2 at the bottom, 6 on the right and 4 at the top. The width scales preferredWidth
        /// from local to layer units and adds 6, capped at the label width. For example, a layer
        /// width of 200, a local width of 100 and a preferredWidth of 30 give 30*200/100+6 = 66.
        /// Max(1, …) keeps a zero local width from dividing by zero. With no icon the result is
        /// null; with no label it is the icon rect alone.
        /// </summary>
        private Rect? TutorialPair(string gem, string value)
        {
            Rect? area = TutorialUiRect(gem);
            Text text = FindDeep(ui, value, false)?.GetComponent<Text>();
            if (area == null || !text) return area;
            Rect rect = LayerRect(text.rectTransform);
            float width = Mathf.Min(rect.width, text.preferredWidth * rect.width / Mathf.Max(1, text.rectTransform.rect.width) + 6);
            Rect combined = Union(area.Value, Rect.MinMaxRect(rect.xMin, rect.yMin, rect.xMin + width, rect.yMax));
            return Rect.MinMaxRect(combined.xMin - 4, combined.yMin - 2, combined.xMax + 6, combined.yMax + 4);
        }

        /// <summary>
        /// Uses bonuses[1], or 0 when there are fewer than two entries, times 100, with at most two
        /// decimals in RiftText.Culture, so 0.15 becomes "15%". The four known bonus types use
        /// tutorial strings. Any other type falls back to the race's own bonus description with its
        /// low-health threshold as a percent.
        /// </summary>
        private static string AllianceBonus(int race)
        {
            RaceConfig config = Balance.Data.races[race];
            string value = ((config.bonuses.Length > 1 ? config.bonuses[1] : 0) * 100).ToString("0.##", RiftText.Culture) + "%";
            switch (config.bonusType)
            {
                case "damage": return RiftText.Get("tutorial.alliance.damage", value);
                case "attackSpeed": return RiftText.Get("tutorial.alliance.attack_speed", value);
                case "lowHealthDamage": return RiftText.Get("tutorial.alliance.wounded", value);
                case "doubleAttack": return RiftText.Get("tutorial.alliance.double", value);
                default: return RiftText.Content("race." + config.id, "bonus_description", config.bonusDescription, (config.lowHealthThreshold * 100).ToString("0.##", RiftText.Culture) + "%");
            }
        }

        /// <summary>
        /// Outside the tutorial every slot is allowed. Inside it, only tutorialCell is allowed,
        /// only on steps 2, 5 and 29, and never while watching.
        /// </summary>
        private bool TutorialAllowsSlot(int slot) => !TutorialActive || (!tutorialWatching && (tutorialStep == 2 || tutorialStep == 5 || tutorialStep == 29) && slot == tutorialCell);

        /// <summary>
        /// Inspecting is blocked for the whole tutorial, watching mode included.
        /// </summary>
        private bool TutorialBlocksInspect => TutorialActive;

        /// <summary>
        /// The tutorialAsking flag stops repeated requests from opening more dialogs. The
        /// simulation is paused only if combat is running, and tutorialPausedForDialog records that
        /// so cancelling resumes only a pause this dialog made. Continue calls CancelSkipTutorial;
        /// skip calls LeaveTutorial with skipped set to true.
        /// </summary>
        private void AskSkipTutorial()
        {
            if (!TutorialActive || tutorialAsking) return;
            tutorialAsking = true;
            if (simulation != null && !simulation.Paused && state.phase == "combat") { simulation.SetPaused(true); tutorialPausedForDialog = true; }
            RectTransform panel = TutorialWindow("Tutorial skip window", 640, 330);
            TutorialTitle(panel, RiftText.Get("tutorial.skip.title"), 34, 640);
            HudText(panel, RiftText.Get("tutorial.skip.body"), 40, 128, 560, 60, 24, TutorialCream, TextAnchor.MiddleCenter).font = TutorialSerif;
            TutorialButton(panel, RiftText.Get("tutorial.skip.continue"), 44, 226, 300, true, CancelSkipTutorial);
            TutorialButton(panel, RiftText.Get("tutorial.skip.action"), 364, 226, 232, false, delegate { LeaveTutorial(true); });
        }

        /// <summary>
        /// Clears the asking flag, destroys the dialog if there is one, and resumes the simulation
        /// only if the skip prompt paused it.
        /// </summary>
        private void CancelSkipTutorial()
        {
            tutorialAsking = false;
            if (tutorialDialog) { Destroy(tutorialDialog.gameObject); tutorialDialog = null; }
            if (tutorialPausedForDialog && simulation != null) simulation.SetPaused(false);
            tutorialPausedForDialog = false;
        }

        /// <summary>
        /// tutorialFinishSent makes sure the account finish report and the victory sound happen
        /// once, even if the window is built again. newItem is true when the reward was not
        /// received before and the skin was not owned before. It makes the window 40 taller, adds a
        /// skin row, and moves both buttons from 412 down to 452.
        /// </summary>
        private void ShowTutorialFinish()
        {
            if (!tutorialFinishSent) { tutorialFinishSent = true; account?.FinishTutorial(false); GameAudio.Play("victory"); }
            bool newItem = !tutorialRewardedBefore && !tutorialSkinOwnedBefore;
            float dialogHeight = 520 + (newItem ? 40 : 0);
            RectTransform panel = TutorialWindow("Tutorial finish window", 860, dialogHeight);
            TutorialTitle(panel, RiftText.Get("tutorial.finish.title"), 30, 860);
            RectTransform portraitFrame = HudBox("Tutorial finish portrait", panel, 52, 128, 148, 148, WorldArt.Hex("071219"));
            portraitFrame.GetComponent<Image>().raycastTarget = false;
            RawImage image = CardRect("Portrait", portraitFrame, 4, 4, 140, 140).gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            HeroDef bran = Catalog.Hero("bran"); if (bran != null) image.texture = SkinPortrait(bran, "");
            TutorialGlow glow = CardRect("Rim", portraitFrame, 0, 0, 148, 148).gameObject.AddComponent<TutorialGlow>();
            glow.radius = 8; glow.stroke = 2.5f; glow.glow = 8; glow.color = Gold; glow.raycastTarget = false;
            HudText(panel, RiftText.Get("tutorial.bran_title"), 52, 284, 148, 24, 14, Gold, TextAnchor.MiddleCenter).font = TutorialSerif;
            Text body = HudText(panel, RiftText.Get("tutorial.finish.body", 3), 228, 128, 580, 150, 24, TutorialCream, TextAnchor.MiddleLeft);
            body.font = TutorialSerif;
            body.alignment = TextAnchor.UpperLeft;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.lineSpacing = 1.08f;
            RectTransform rewardPanel = SkinPanel("Tutorial reward", panel, 228, 300, 580, newItem ? 124 : 70, "frame-quiet");
            SkinPicture("Reward coin", rewardPanel, "tavern-coin", 18, newItem ? 8 : 13, 44, 44);
            // rewardReady picks between ready and pending wording for both the coin line and the
            // skin line. Text saying the reward was already received takes precedence over either.
            bool rewardReady = account != null && account.Ready;
            string status = tutorialRewardedBefore ? RiftText.Get("tutorial.finish.reward_received") : rewardReady ? RiftText.Get("tutorial.finish.reward_coins", TutorialRewardCoins) : RiftText.Get("tutorial.finish.reward_coins_pending", TutorialRewardCoins);
            Text rewardLine = HudText(rewardPanel, status, 64 + 12, newItem ? 13 : 0, 490, newItem ? 34 : 70, TutorialPlateTextSize, tutorialRewardedBefore ? Muted : Gold, TextAnchor.MiddleLeft);
            rewardLine.font = TutorialSerif;
            // Best-fit shrinking is turned on only when the coin and skin lines share the taller
            // panel. A single coin line keeps its full 70 height.
            if (newItem) TutorialRewardFit(rewardLine);
            if (newItem)
            {
                string skinId = "bran_winter";
                RectTransform skinIcon = HudBox("Reward skin frame", rewardPanel, 18, 70, 44, 44, WorldArt.Hex("071219"));
                skinIcon.GetComponent<Image>().raycastTarget = false;
                RawImage skinImage = CardRect("Reward skin", skinIcon, 2, 2, 40, 40).gameObject.AddComponent<RawImage>();
                skinImage.raycastTarget = false;
                if (bran != null) skinImage.texture = SkinPortrait(bran, skinId);
                string skinName = RiftText.ContentOr("skin." + skinId, "name", SkinCatalog.Find(skinId)?.name ?? skinId);
                Text skinLine = HudText(rewardPanel, RiftText.Get(rewardReady ? "tutorial.finish.reward_skin" : "tutorial.finish.reward_skin_pending", skinName), 64 + 12, 75, 490, 34, TutorialPlateTextSize, Gold, TextAnchor.MiddleLeft);
                skinLine.font = TutorialSerif;
                TutorialRewardFit(skinLine);
            }
            TutorialButton(panel, RiftText.Get("tutorial.finish.home"), 120, 412 + (float)(newItem ? 40 : 0), 290, true, delegate { LeaveTutorial(false); });
            TutorialButton(panel, RiftText.Get("tutorial.finish.training"), 440, 412 + (float)(newItem ? 40 : 0), 300, false, ContinueAfterTutorial);
        }

        /// <summary>
        /// Lets the line shrink from TutorialPlateTextSize down to TutorialPlateTextMinSize so long
        /// localized reward names fit in 490 width.
        /// </summary>
        private static void TutorialRewardFit(Text line)
        {
            line.resizeTextForBestFit = true;
            line.resizeTextMinSize = TutorialPlateTextMinSize;
            line.resizeTextMaxSize = TutorialPlateTextSize;
        }

        /// <summary>
        /// Reports a skip to the account only when skipped; the finish path has already reported
        /// its own result. tutorialFromEntry is read before the reset and ReturnHome, and the main
        /// screen's post-tutorial view is shown only when the tutorial was started from the entry
        /// and mainScreen exists.
        /// </summary>
        private void LeaveTutorial(bool skipped)
        {
            if (skipped) account?.FinishTutorial(true);
            bool fromEntry = tutorialFromEntry;
            tutorialAsking = false; tutorialStep = 0; tutorialWatching = false; HideTutorialLayer(); ReturnHome();
            if (fromEntry && mainScreen) mainScreen.ShowAfterTutorial();
        }

        /// <summary>
        /// Stays in the match rather than going home. It resets the tutorial flags, hides the
        /// layer, ends the simulation's tutorial mode, clears uiKey and rebuilds the HUD.
        /// </summary>
        private void ContinueAfterTutorial()
        {
            tutorialStep = 0; tutorialWatching = false; tutorialAsking = false; HideTutorialLayer(); simulation?.EndTutorial(); uiKey = ""; BuildHud();
        }

        /// <summary>
        /// Does nothing when no step is active. Unlike CancelSkipTutorial, it clears
        /// tutorialPausedForDialog without resuming the simulation.
        /// </summary>
        private void StopTutorial()
        {
            if (tutorialStep == 0) return; tutorialStep = 0; tutorialWatching = false; tutorialAsking = false; tutorialPausedForDialog = false; HideTutorialLayer();
        }

        /// <summary>
        /// Uses the current localized font when there is one. Otherwise it uses the cached serif,
        /// loaded from Resources on first use, and falls back to font when that load gives null.
        /// </summary>
        private Font TutorialSerif => LocalizedUGUIFont.CurrentFont != null ? LocalizedUGUIFont.CurrentFont : tutorialSerif ? tutorialSerif : (tutorialSerif = Resources.Load<Font>("UI/Toolkit/Spectral-Medium") ?? font);
        /// <summary>
        /// Falls back to 1600 by 900 when tutorialRoot does not exist.
        /// </summary>
        private float TutorialWidth => tutorialRoot ? tutorialRoot.rect.width : 1600;
        private float TutorialHeight => tutorialRoot ? tutorialRoot.rect.height : 900;
    }
}
