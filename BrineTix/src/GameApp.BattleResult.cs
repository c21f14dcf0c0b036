/*
 * Builds the end-of-battle result window and handles back navigation and roster pointer input
 * during a battle. OpenBattleResult gathers rating, reward and rift-coin rows into a list, sizes
 * the window from the row count and the number of buttons, then lays out artwork, title, summary,
 * rows and buttons from top to bottom. ResultWindow cancels any open modal, roster drag and
 * backpack drag before it builds the overlay, and stores the overlay as the modal so CloseModal
 * can remove it. Touch tracking keeps the ids of fingers that began over the interface, and these
 * join the roster, backpack and book flags in HudRebuildHeld. Roster input runs Begin, then Drag,
 * then End: Begin records the hero or item under the pointer, Drag becomes a real drag past the
 * touch slop and shows a label ghost, and End drops, inspects, places or closes the hero panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        #region Results
        /// <summary>
        /// The overlay spans the whole ui rect, and the scaled window is centred inside it. For
        /// example, on a 1920-wide ui at scale 1, a 1640-wide window starts at x = (1920 − 1640) /
        /// 2 = 140.
        /// </summary>
        RectTransform ResultWindow(string name, float height = ResultWindowHeight, float width = ResultWindowWidth)
        {
            // Both drag handlers get canceled = true, so they discard their state and nothing is
            // dropped when the window opens mid-gesture.
            CloseModal(); EndRosterPointer(Vector2.zero, true); EndBackpackDrag(Vector2.zero, true); backpackPointerHeld = false;
            movingUid = -1; HideRange();
            var overlay = CardRect(name + " overlay", ui, 0, 0, ui.rect.width, ui.rect.height);
            modal = overlay.gameObject;
            FullScreenModalShade(overlay, new Color(0.002f, 0.009f, 0.018f, 0.76f)); BlockBattleHud(true);
            float scale = OrnateScale(width, height);
            return OrnateWindow(name, overlay, (ui.rect.width - width * scale) * 0.5f, (ui.rect.height - height * scale) * 0.5f, width, height, scale);
        }

        void ResultRule(Transform parent, float y, float width = 470f)
        {
            OrnateRule(parent, y, ResultWindowWidth, width);
        }

        /// <summary>
        /// Primary buttons use the gold skin. The others use a hero surface whose gradient is then
        /// overridden to dark blue. The caption is inset by 16 and narrowed by ResultRowStep, and
        /// it is drawn in Ink on gold and White on dark.
        /// </summary>
        Button ResultButton(Transform parent, string name, string caption, float x, float y, float width, float height,
            Action action, bool primary = false, bool enabled = true)
        {
            var b = primary
                ? SkinButton(name, parent, x, y, width, height, action, "button-gold", enabled)
                : HeroSurfaceButton(name, parent, x, y, width, height, new Color(0.76f, 0.65f, 0.38f, 0.8f), action,
                    enabled, 6);
            if (!primary)
            {
                var surface = b.GetComponent<HeroCardSurface>();
                surface.top = new Color(0.045f, 0.140f, 0.200f, 0.98f);
                surface.bottom = new Color(0.008f, 0.040f, 0.065f, 0.98f);
            }
            ResultText(b.transform, caption, 16, 0, width - ResultRowStep, height, 29, primary ? Ink : White, true);
            return b;
        }

        /// <summary>
        /// Returns at once without a state or a local player. Rows are collected first so the
        /// window height is known before ResultWindow creates the window.
        /// </summary>
        void OpenBattleResult()
        {
            if (state == null || Me == null) return;
            // The final result stays unacknowledged until ContinueWatching sets the flag again.
            if (state.phase == "ended") finalResultAcknowledged = false;
            bool watch = CanContinueWatching;
            ProfileMatch ours = battleResult;
            bool ranked = ours != null && ours.mode == "ranked";
            RankedBreakdown tally = ranked ? ours.breakdown : null;
            bool won = ResultWon(ours);
            // A draw is counted only when the player did not win and the ended state names "draw"
            // as its winner.
            bool draw = !won && state.phase == "ended" && state.winner == "draw";
            var rows = new List<(string name, string value, Color colour)>();
            // Ranked rows appear in a fixed order: streak, bots, penalty, check, cap, rating. Each
            // is added only when its condition holds, except the rating row, which every ranked
            // result ends with.
            if (ranked)
            {
                // The factor is shown with two decimals, so 1.25 becomes "×1.25".
                if (tally.streakFactor > 1f)
                    rows.Add((RiftText.Get("battle.result.streak", tally.streakAfter),
                        "×" + tally.streakFactor.ToString("0.00", RiftText.Culture), Gold));
                if (tally.botFactor < 1f)
                    rows.Add((RiftText.Get("battle.result.bots"),
                        "×" + tally.botFactor.ToString("0.00", RiftText.Culture), Muted));
                // A "timeout" reason selects the disconnect text, and any other reason selects the
                // surrender text. The penalty is prefixed with a typographic minus sign.
                if (tally.penalty > 0)
                    rows.Add((tally.reason == "timeout" ? RiftText.Get("battle.result.disconnect_penalty")
                        : RiftText.Get("battle.result.surrender_penalty"),
                        "−" + tally.penalty, new Color(0.9f, 0.4f, 0.35f)));
                // Rank-check progress is shown while check is positive. Otherwise a player still
                // in a check gets a note with an empty value.
                if (tally.check > 0)
                    rows.Add((RiftText.Get("battle.result.rank_check", tally.check, tally.checkMatches),
                        "×" + tally.checkFactor.ToString("0.##", RiftText.Culture), Gold));
                else if (tally.inCheck)
                    rows.Add((tally.reason == "timeout" ? RiftText.Get("battle.result.check_disconnect")
                        : RiftText.Get("battle.result.check_surrender"), "", Muted));
                if (tally.capped)
                    rows.Add((RiftText.Get("battle.result.check_cap", tally.checkLimit - tally.checkAnchor),
                        RiftText.Get("battle.result.not_above", tally.checkLimit), Muted));
                // The format "+0;-0;0" gives "+12" for 12 and "0" for 0. For −8 it gives "-8",
                // which Signed turns into "−8". The new rating follows, e.g. "+12 (1512)".
                int pts = tally.ratingAfter - tally.ratingBefore;
                rows.Add((RiftText.Get("battle.result.rating"), Signed(pts.ToString("+0;-0;0")) +
                    $" ({tally.ratingAfter})", Gold));
            }
            // When a guardian column is shown, the coin reward goes into that column through coins
            // instead of into rows. This is why the coin row below and the pass-XP row are skipped
            // in that case.
            var column = ResultProgressState(ours, out var block);
            var guardianColumn = column != ProgressColumn.None;
            (string name, string value, Color colour)? coins = null;
            if (ours != null && (ranked || ours.mode == "casual"))
                coins = (ours.coinsLimited ? RiftText.Get("battle.result.daily_reward") : RiftText.Get("battle.result.reward"),
                    RiftText.Get("battle.result.coins", ours.coins), ours.coinsLimited ? Muted : Gold);
            if (ours != null && (ranked || ours.mode == "casual") && !guardianColumn)
                rows.Add((ours.coinsLimited ? RiftText.Get("battle.result.daily_reward") : RiftText.Get("battle.result.reward"),
                    RiftText.Get("battle.result.coins", ours.coins), ours.coinsLimited ? Muted : Gold));
            // A limited pass-XP row is shown even when it grants 0.
            if (ranked && !guardianColumn && (ours.passXp > 0 || ours.passXpLimited))
                rows.Add((ours.passXpLimited ? RiftText.Get("battle.result.daily_pass_xp") : RiftText.Get("battle.result.pass_xp"),
                    $"+{ours.passXp}", ours.passXpLimited ? Muted : Gold));
            // Holds the list index of the rift-coin row so the layout loop can widen its value and
            // add a coin icon. A value of −1 means there is no such row.
            int riftCoinRow = -1;
            if (ours != null && (ranked || ours.mode == "casual") && (ours.riftCoins > 0 || ours.riftCoinsCut > 0))
            {
                riftCoinRow = rows.Count;
                rows.Add((RiftText.Get("menu.event.rift_coins"),
                    RiftText.Get(ours.riftCoinsCut > 0 ? "battle.result.rift_credited_limit" : "battle.result.rift_credited",
                        ours.riftCoins), TreasurerGold));
            }
            bool hasPlayerRows = rows.Count > 0;
            // Without rows, the rule sits at the fixed y of 478.
            float statsBottom = hasPlayerRows ? ResultRowsTop + rows.Count * ResultRowStep + ResultRowsTail : 478f;
            // Home and damage are always shown. Training is added offline, and spectating is added
            // while watching is possible.
            int controlCount = 2 + (!online ? 1 : 0) + (watch ? 1 : 0);
            float buttonGap = watch ? 70f : 76f;
            // For example, with rows and four buttons at a gap of 70, the height is statsBottom +
            // 30 + 280 + 36. It is never below ResultWindowHeight.
            float statsHeight = hasPlayerRows
                ? Mathf.Max(ResultWindowHeight, statsBottom + 30f + controlCount * buttonGap + 36f)
                : ResultWindowHeight;
            // Called with a null parent before the window exists; the height it returns can only
            // raise statsHeight. The call at the end draws the column with the final height.
            if (guardianColumn) statsHeight = Mathf.Max(statsHeight,
                GuardianColumn(null, column, block, coins, statsHeight));
            var window = ResultWindow("Battle result", statsHeight, guardianColumn ? 1640f : ResultWindowWidth);
            resultOpen = true; PlayResultSound(won, draw);
            if (state.phase == "ended") finalResultShown = true;
            if (ours != null) resultShownForSettled = true;
            // A draw shows a diamond emblem in place of the victory or defeat artwork.
            if (!draw) ResultArtwork(window, won ? "result-victory" : "result-defeat", 245, 10, 630, 210, true);
            else CardSymbol("Draw emblem", window, HeroPanelIcon.Symbol.Diamond, 525, 70, 70, 85, Gold);
            ResultTitle(window, draw ? RiftText.Get("battle.result.draw")
                : won ? RiftText.Get("battle.result.victory") : RiftText.Get("battle.result.defeat"), 190);
            ResultRule(window, 292);
            // Online play uses the state's clock and offline play uses its time, clamped at zero.
            // For example, 125 seconds becomes 2 and "05".
            int elapsed = Math.Max(0, (int)(online ? state.clock : state.time));
            string opponents = ours != null && ours.mode == "casual" ? RiftText.Get("battle.result.of_players", ours.players) : "";
            ResultText(window, RiftText.Get("battle.result.summary", state.wave, elapsed / 60,
                    (elapsed % 60).ToString("00", RiftText.Culture), ResultPlace(ours, ranked), opponents),
                100, 310, 920, 38, 25, Muted);
            int kills = Me.kills;
            ResultText(window, RiftText.Get("battle.result.kills", kills), 90, 368, 940, 64, 38, White, true);
            if (ours != null)
            {
                // While the match is still running and spectating is possible, the status reads as
                // spectating instead of win, loss or draw.
                ResultText(window, ResultStatus(watch && state.phase != "ended", draw, won), 90f, 429, 940, 36, 23, Muted);
                float rowY = ResultRowsTop;
                int rewardRow = 0;
                foreach (var (label, value, colour) in rows)
                {
                    ResultText(window, label, 140, rowY, 560, 30, 21, Muted, align: TextAnchor.MiddleLeft);
                    // rewardRow counts every row in step, so it matches riftCoinRow only on the
                    // rift-coin row.
                    bool riftRow = rewardRow++ == riftCoinRow;
                    // Both value boxes end at x = 980 and are right-aligned. The rift row's box is
                    // wider so the coin icon can sit to the left of its text.
                    var rewardValue = ResultText(window, value, riftRow ? 460 : 700, rowY, riftRow ? 520 : 280, 30, 21,
                        colour, align: TextAnchor.MiddleRight);
                    if (riftRow)
                    {
                        rewardValue.name = "Result rift coins";
                        // The icon sits one ResultRowStep left of the text's start. For a
                        // preferred width of 200.3, that is 980 − 201 − ResultRowStep.
                        RiftCoinImage("Result rift coin", window, 980 - Mathf.Min(520, Mathf.Ceil(rewardValue.preferredWidth)) - ResultRowStep,
                            rowY + 2, RiftCoinSize);
                    }
                    rowY += ResultRowStep;
                }
                // Shows the tier for the new rating. "Confirmed" is added once check reaches
                // checkMatches, and a streak suffix is added from a streak of 2 upward.
                if (ranked) ResultText(window, BattleTierName(tally.ratingAfter) +
                    (tally.check > 0 && tally.check >= tally.checkMatches ? RiftText.Get("battle.result.rank_confirmed") : "") +
                    (tally.streakAfter >= 2 ? RiftText.Get("battle.result.streak_suffix", tally.streakAfter) : ""),
                    90, rowY + 4, 940, 30, 21, Muted);
            }
            else ResultText(window, ResultStatus(watch && state.phase != "ended", draw, won), 90f, 429, 940, 36, 23, Muted);
            ResultRule(window, statsBottom);
            // Buttons are stacked so the last one ends 36 above the bottom: top + controlCount ×
            // buttonGap = statsHeight − 36.
            float top = statsHeight - 36f - controlCount * buttonGap;
            if (watch) { ResultButton(window, "Continue spectating", RiftText.Get("battle.result.spectate"), 295, top, 530, 60,
                ContinueWatching, true); top += buttonGap; }
            // The primary argument makes exactly one button gold: spectate while watching,
            // otherwise training offline or home online.
            if (!online) { ResultButton(window, "New training", RiftText.Get("battle.result.new_training"), 295, top, 530, 64, Training,
                !watch); top += buttonGap; }
            ResultButton(window, "Result main menu", RiftText.Get("battle.result.home"), 295, top, 530, 64,
                ReturnHome, online && !watch); top += buttonGap;
            ResultButton(window, "Result damage", RiftText.Get("battle.damage.action"), 295, top, 530, 64, () => OpenDamage(true));
            if (guardianColumn) GuardianColumn(window, column, block, coins, statsHeight);
            uiKey = Key();
        }

        /// <summary>
        /// A settled record decides by placement. A battle with fewer than two players is won only
        /// by being the named winner of an ended state. Otherwise the computed placement must be
        /// final, and its sharedTo must fall in the top half, so a tie straddling the midpoint is
        /// judged by its worst place.
        /// </summary>
        bool ResultWon(ProfileMatch r)
        {
            if (r != null) return MatchWins.TopHalf(r.placement, r.players);
            if (state.players.Count < 2) return state.phase == "ended" && state.winner == playerId;
            Placement mine = RankedPlacements.Compute(state).Find(x => x.id == playerId);
            return mine != null && mine.final && MatchWins.TopHalf(mine.sharedTo, state.players.Count);
        }

        static string ResultStatus(bool watch, bool draw, bool won) =>
            !watch ? draw ? RiftText.Get("battle.result.status_draw")
                : won ? RiftText.Get("battle.result.status_win") : RiftText.Get("battle.result.status_loss")
                : RiftText.Get("battle.result.status_spectate");

        string ResultPlace(ProfileMatch r, bool ranked)
        {
            // A tie is shown as a range such as "3–4". In unranked results the plain placement is
            // used.
            if (r != null) return ranked && r.breakdown.sharedTo > r.breakdown.sharedFrom
                ? $"{r.breakdown.sharedFrom}–{r.breakdown.sharedTo}" : r.placement.ToString();
            Placement p = RankedPlacements.Compute(state).Find(x => x.id == playerId);
            // An em dash stands in when the player has no computed placement.
            return p == null ? "—" : p.sharedTo > p.sharedFrom ? $"{p.sharedFrom}–{p.sharedTo}" : p.sharedFrom.ToString();
        }

        /// <summary>
        /// Replaces a leading ASCII hyphen with a typographic minus sign: "-8" becomes "−8", and
        /// other strings pass through unchanged.
        /// </summary>
        static string Signed(string value) => value.StartsWith("-") ? "−" + value.Substring(1) : value;
        void ContinueWatching()
        {
            // When watching is no longer possible, the result window is rebuilt instead.
            if (!CanContinueWatching) { OpenBattleResult(); return; }
            eliminationAcknowledged = true;
            finalResultAcknowledged = state.phase == "ended";
            CloseModal();
            // Prefers the currently viewed living opponent. After the end it keeps the current
            // view; during play it picks the living player with the most hp.
            Player pov = state.players.Find(p => p.id == viewedPlayerId && p.id != playerId && p.hp > 0)
                ?? (state.phase == "ended" ? ViewedPlayer
                    : state.players.Where(p => p.hp > 0).OrderByDescending(p => p.hp).First());
            // When the view already shows that player, uiKey is cleared and the HUD is rebuilt in
            // place.
            if (ViewedPlayer.id == pov.id) { uiKey = ""; BuildHud(); } else WatchPlayer(pov.id);
        }
        #endregion

        /// <summary>
        /// Converts TouchSlopMillimetres to pixels through the screen dpi. When dpi is unknown (0),
        /// it scales 14 px to the screen height, so a 1080-high screen gives 14 × 1080 / 720 = 21.
        /// The result is never below 6.
        /// </summary>
        static int TouchSlop => Mathf.Max(6, Mathf.RoundToInt(UnityEngine.Screen.dpi > 0
            ? UnityEngine.Screen.dpi * TouchSlopMillimetres / 25.4f : 14 * UnityEngine.Screen.height / 720f));
        static bool PastTouchSlop(Vector2 from, Vector2 to)
        {
            float slop = TouchSlop;
            // Compares squared lengths, and the boundary counts as past the slop.
            return (to - from).sqrMagnitude >= slop * slop;
        }
        void ApplyTouchSlop()
        {
            var system = EventSystem.current;
            // Writes the drag threshold only when it differs from the current slop.
            if (system && system.pixelDragThreshold != TouchSlop) system.pixelDragThreshold = TouchSlop;
        }
        bool InterfacePointerHeld => interfaceFingers.Count > 0 || interfaceMouseHeld;
        bool HudRebuildHeld => rosterPointerDown || backpackPointerHeld || bookPointerHeld || InterfacePointerHeld;
        void TrackInterfacePointers()
        {
            // Keyed by finger id, not by array index: an index reassigns to another
            // finger when one lifts mid-gesture, which would mis-track the survivor.
            int touches = Input.touchCount;
            // liveFingers is rebuilt every frame from the touches reported in that frame.
            liveFingers.Clear();
            for (int i = 0; i < touches; i++)
            {
                var touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
                    interfaceFingers.Remove(touch.fingerId);
                else
                {
                    liveFingers.Add(touch.fingerId);
                    if (touch.phase == TouchPhase.Began && OverInterface(touch.position))
                        interfaceFingers.Add(touch.fingerId);
                }
            }
            // Drops ids that are no longer reported at all, such as touches lost without an Ended
            // or Canceled phase.
            interfaceFingers.IntersectWith(liveFingers);
            // The mouse counts only when there are no touches. It is held from a press over the
            // interface until the button is up.
            if (touches == 0 && Input.GetMouseButtonDown(0) && OverInterface(Input.mousePosition))
                interfaceMouseHeld = true;
            if (!Input.GetMouseButton(0)) interfaceMouseHeld = false;
        }
        void UpdateBattleBack()
        {
            // Take is tried only after Down, and a failed take leaves the key to other handlers.
            if (!EscapeKey.Down || !EscapeKey.Take()) return;
            BattleBack();
        }
        /// <summary>
        /// Closes the innermost layer first, one per press, so the order of checks matters:
        /// augment, emotes, exit, inventory, hero panel, backpack (details before the window),
        /// tavern, damage, codex, settings, then any other modal. The result window and the
        /// tutorial ignore back. With nothing open in a started battle, it opens settings when
        /// Controls.Available, or else the exit menu with a sound.
        /// </summary>
        void BattleBack()
        {
            if (home || state == null) return;
            if (TutorialActive || resultOpen) return;
            if (AugmentWindowShown) { AugmentBack(); return; }
            if (battleEmotePicker) { CloseBattleEmotePicker(); return; }
            if (exitOpen) { CloseModal(); return; }
            if (inventoryOpen) { CloseModal(); return; }
            if (selected >= 0 || heroPanel) { CloseHeroPanel(); return; }
            if (backpackOpen) { if (backpackDetails) CloseBackpackDetails(); else CloseModal(); return; }
            if (tavernOpen) { CloseModal(); return; }
            if (damageOpen) { CloseDamage(); return; }
            if (codexRace >= 0) { CloseHeroBook(); return; }
            if (settingsOpen) { CloseModal(); return; }
            if (modal) { CloseModal(); uiKey = ""; return; }
            if (!started) return;
            if (Controls.Available) OpenSettings();
            else { GameAudio.Play("ui_open", 1); ExitMenu(); }
        }
        GameObject RosterSurfaceAt(Vector2 point)
        {
            // Returns the first result of the canvas raycast, or null when nothing was hit.
            var hits = new List<RaycastResult>();
            canvas.GetComponent<GraphicRaycaster>()
                .Raycast(new PointerEventData(EventSystem.current) { position = point }, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }
        RosterPointerTarget RosterUIAt(Vector2 point)
        {
            var surface = RosterSurfaceAt(point);
            return surface ? surface.GetComponentInParent<RosterPointerTarget>() : null;
        }
        TapTarget RosterWorldAt(Vector2 point)
        {
            // Spatial fallback for the roster: points over the interface are declined.
            if (OverInterface(point)) return null;
            // Syncs transforms so colliders moved this frame are hit. The ray reaches 100 units.
            Physics.SyncTransforms();
            Ray ray = camera3d.ScreenPointToRay(point);
            return Physics.Raycast(ray, out RaycastHit hit, 100) ? hit.collider.GetComponentInParent<TapTarget>() : null;
        }
        void BeginRosterPointer(Vector2 point)
        {
            // A press is ignored while a modal is open, so later Drag and End calls return early
            // as well.
            if (modal) return;
            rosterPointerDown = true; rosterStart = point; rosterDragging = false;
            rosterHero = rosterItem = -1; rosterItemId = null;
            rosterStartedOnUI = OverInterface(point);
            var surface = RosterSurfaceAt(point);
            // Button presses are remembered so that releasing one later is not also treated as a
            // tap.
            rosterStartedOnButton = surface && surface.GetComponentInParent<Button>();
            var row = surface ? surface.GetComponentInParent<RosterPointerTarget>() : null;
            if (row)
            {
                if (row.slot >= 0) rosterHero = row.heroUid;
                rosterItem = row.itemIndex;
                // The item id is read at press time, guarded against an index outside the
                // inventory.
                if (rosterItem >= 0 && rosterItem < Me.inventory.Count) rosterItemId = Me.inventory[rosterItem];
            }
            else
            {
                // With no roster row under the pointer, a hero in the world can still be picked
                // up.
                var tap = RosterWorldAt(point);
                if (tap && tap.kind == "hero") rosterHero = tap.id;
            }
        }
        void DragRosterPointer(Vector2 point)
        {
            if (!rosterPointerDown) return;
            // A spectator's movement only marks a drag, so release is not treated as a tap.
            if (IsSpectating) { if (PastTouchSlop(rosterStart, point)) rosterDragging = true; return; }
            if (!rosterDragging && PastTouchSlop(rosterStart, point))
            {
                rosterDragging = true;
                if (rosterHero < 0 && rosterItem < 0) return;
                // Outside prep, only items and benched heroes can be dragged. A hero that cannot
                // be found also counts as not benched and is refused.
                if (state.phase != "prep" && rosterItem < 0 &&
                    Me.heroes.Find(h => h.uid == rosterHero)?.bench != true)
                {
                    Refuse(RiftText.Get("battle.roster.field_between_waves"));
                    rosterHero = rosterItem = -1;
                    return;
                }
                if (rosterHero >= 0) CloseHeroPanel();
                UpdatePlacementFeedback();
                string label = rosterHero >= 0 ? BattleHeroName(Catalog.Hero(Me.heroes.Find(h => h.uid == rosterHero)?.id))
                    : rosterItemId == null ? null : BattleItemName(Items.Get(rosterItemId));
                // Without a label no ghost is created, but the drag stays active.
                if (label == null) return;
                dragGhost = HudBox("Dragged roster entry", canvas.transform, 0, 0, 180, 62f, new Color(0.09f, 0.18f, 0.21f, .9f));
                dragGhost.GetComponent<Image>().raycastTarget = false;
                HudText(dragGhost, label, 8, 4, 164, 54, 20, Gold, TextAnchor.MiddleCenter);
                // Neither the ghost image nor its group catches raycasts, so raycasts at the drop
                // point see the roster and world beneath it.
                dragGhost.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            }
            if (dragGhost)
            {
                // A null camera is what ScreenPointToLocalPointInRectangle expects for a
                // screen-space overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, point, null, out var local);
                dragGhost.anchorMin = dragGhost.anchorMax = new Vector2(0.5f, 0.5f);
                // Keeps the ghost above and to the right of the finger.
                dragGhost.anchoredPosition = local + new Vector2(18, 55);
            }
            if (rosterDragging && rosterHero >= 0 && FreePlacementMap) UpdateDragHover(point);
        }
        /// <summary>
        /// The drag flags and the ghost are cleared even when canceled. Only the action that
        /// follows is skipped.
        /// </summary>
        void EndRosterPointer(Vector2 point, bool canceled = false)
        {
            if (!rosterPointerDown) return;
            bool dragged = rosterDragging;
            rosterPointerDown = rosterDragging = false;
            if (FreePlacementMap) hoveredSlot = -1;
            UpdatePlacementFeedback();
            if (dragGhost) Destroy(dragGhost.gameObject);
            dragGhost = null;
            if (canceled || modal || Me == null) return;
            if (dragged)
            {
                // A spectator's drag places nothing.
                if (!IsSpectating) DropRoster(point);
                return;
            }
            // A release on the interface never reaches the world raycast below.
            if (rosterStartedOnUI)
            {
                if (rosterStartedOnButton) return;
                var hits = new List<RaycastResult>();
                canvas.GetComponent<GraphicRaycaster>().Raycast(new PointerEventData(EventSystem.current) { position = point }, hits);
                // Tests the release position, not the press position, for a button.
                bool clickedDetails = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>();
                // With a hero selected, a tap outside both the panel and its ability tooltip
                // closes the panel. A tap in the panel while an ability or buff view is open
                // resets to the plain panel.
                if (!clickedDetails && selected >= 0)
                {
                    bool abilityTooltip = heroAbilityTooltip && (RectTransformUtility.RectangleContainsScreenPoint(heroAbilityTooltip, point)
                        || (hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(heroAbilityTooltip)));
                    bool insidePanel = heroPanel && RectTransformUtility.RectangleContainsScreenPoint(heroPanel, point);
                    if (!abilityTooltip && !insidePanel) CloseHeroPanel();
                    else if (!abilityTooltip && (heroAbilityView >= 0 || heroBuffView != ""))
                    {
                        heroAbilityView = -1;
                        heroBuffView = "";
                        Inspect(selected);
                    }
                }
                return;
            }
            // A world tap inspects a hero. Otherwise it closes an open panel, and only when no
            // panel was open does it act on a slot or an orb.
            var world = RosterWorldAt(point);
            if (world && world.kind == "hero") Inspect(world.id);
            else if (selected >= 0) CloseHeroPanel();
            // A spectator's tap inspects a hero but places and opens nothing.
            else if (!IsSpectating && world)
            {
                if (world.kind == "slot") Slot(world.id);
                else if (world.kind == "orb") Send(new Command { type = "collect", uid = world.id });
            }
        }
    }
}
