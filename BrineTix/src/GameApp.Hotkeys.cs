/*
 * Runs the ranked queue from search to match answer, handles battle hotkeys, draws key-cap hints
 * and builds the hero book's item list and drop-odds table. Server responses go to OnMatchFound,
 * OnMatchProgress and OnMatchCancelled. These set matchId and queueHeardAt, which
 * TickQueueTimeouts then reads to decide whether the search went silent. On mobile,
 * StopQueueInBackground only sets the rearmCancel and rearmHeartbeat flags, and TickQueueTimeouts
 * consumes them on its next pass. Hotkeys flow from UpdateHotkeys to Hotkey and on to PressHud,
 * which clicks HUD buttons found by their object name, so renaming a button silently unbinds its
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Ends a search that has gone quiet, either after an unanswered cancel or after missed
        /// heartbeats; outside a search it only runs the group tick.
        /// </summary>
        void TickQueueTimeouts()
        {
            // The group tick runs before the Searching check, so it keeps going when no search is
            // active.
            TickGroup();
            // Clearing the flag here keeps a stale late mark from carrying into the next search.
            if (!Searching) { heartbeatLate = false; return; }
            if (queueCancelDeadline > 0)        // cancel was posted; silence means it was lost
            {
                // While a cancel is pending, the heartbeat check is suspended and its late mark is
                // dropped.
                heartbeatLate = false;
                // Set on resume, so the cancel gets a fresh 3-second window measured from the
                // moment the app returns.
                if (rearmCancel) { rearmCancel = false; queueCancelDeadline = Time.unscaledTime + 3f; }
                if (Time.unscaledTime >= queueCancelDeadline)
                    LeaveQueue(null);           // server is gone — don't spin forever
                return;
            }
            // After a resume with a match on screen, the last-heard time restarts from now, so the
            // pause is not counted as silence.
            if (rearmHeartbeat) { rearmHeartbeat = false; queueHeardAt = Time.unscaledTime; heartbeatLate = false; }
            // The silence limit is three heartbeat intervals with a 1-second floor. For example, a
            // 5-second heartbeat gives 15 seconds, and a value of 0 gives 3.
            bool late = Time.unscaledTime - queueHeardAt > 3f * Mathf.Max(1, RankedRules.Current.queueHeartbeatSeconds);
            // Two late checks in a row are needed to leave: the first late check only sets
            // heartbeatLate, and any check in time clears it. The message says the match was lost
            // when one was shown.
            if (late && heartbeatLate)
                LeaveQueue(matchId != "" ? RiftText.Get("battle.queue.match_lost") : QueueLostText);
            else heartbeatLate = late;
        }

        string BackgroundNotice => RiftText.Get("battle.queue.background");

        // On mobile, pausing the app ends a search that has no match yet: a dropped socket
        // leaves the queue outright, a live one posts a cancel. Resuming shows the pending
        // notice or re-arms the queue timeouts.
        void StopQueueInBackground(bool paused)
        {
            if (!Application.isMobilePlatform) return;
            if (!paused)
            {                                   // back in the app: say what the pause ended
                // A pending notice takes the whole resume; no rearm flag is set on that pass.
                if (backgroundNoticePending)
                {
                    backgroundNoticePending = false;
                    Toast(BackgroundNotice);
                    return;
                }
                // A cancel was already posted: restart its deadline.
                if (Searching && queueCancelDeadline > 0) { rearmCancel = true; return; }
                // A search with no match was already ended or cancelled on pause, so only a shown
                // match needs its heartbeat restarted.
                if (Searching && matchId != "") rearmHeartbeat = true;
                return;
            }
            // Pausing needs a live search and a network object; with either missing, nothing is
            // done.
            if (!Searching || network == null) return;
            // A shown match, or a match.found message still waiting in the queue, keeps the search
            // alive so the player can answer it after resuming.
            if (matchId != "" || network.messages.Any(raw => raw.Contains("\"type\":\"match.found\""))) return;

            if (network.messages.Any(raw => raw.Contains("\"type\":\"welcome\""))) return;
            if (!network.Connected)            // this pause killed the socket
            {
                // In a group search, the group is cancelled through the account before the local
                // queue is left.
                if (groupSearch != "") account.GroupCancel();
                LeaveQueue();
                // The notice is shown by the resume branch above, once the player is back.
                backgroundNoticePending = true;
                return;
            }
            // A cancel is already in flight, so a second one is not posted.
            if (cancelPending) return;

            CancelQueue();
            // Records that this cancel came from backgrounding rather than from the player.
            searchCancelledInBackground = true;
        }

        void OnMatchFound(Response r)
        {
            // A match that arrives after a cancel was posted is ignored, not shown.
            if (cancelPending) return;
            matchId = r.match; matchSeats = r.seats; matchAccepted = r.accepted;
            // matchMine stays false until AnswerMatch(true) marks the local accept.
            matchMine = false;
            // The deadline uses realtimeSinceStartup and is half a second early. For example, at
            // 100 s with a 10 s deadline it becomes 109.5.
            matchDeadline = Time.realtimeSinceStartup + r.deadline - 0.5f;  // safety margin
            // A found match counts as hearing from the queue, which resets the heartbeat window.
            queueHeardAt = Time.unscaledTime; queueHeard = true;
            GameAudio.Play("ui_notify");
            if (home)
            {
                // On the home screen, the hero book is closed when the main screen is missing or
                // hidden.
                if (!mainScreen || !mainScreen.gameObject.activeSelf) CloseHeroBook();
            }
            // The dialog is casual when the mode says "casual", or when the mode is empty and the
            // local search was queued as casual.
            if (mainScreen) mainScreen.ShowMatchFound(r.seats, r.accepted, matchDeadline,
                                                     r.deadline, false, r.mode == "casual" || (r.mode == "" && queuedCasual));
        }

        void OnMatchProgress(Response r)
        {
            // queueHeardAt is only refreshed by progress for the match being shown.
            if (r.match != matchId) return;   // not the match on screen
            queueHeardAt = Time.unscaledTime;
            matchAccepted = r.accepted;
            if (mainScreen) mainScreen.UpdateMatchFound(r.accepted, matchMine);
        }

        /// <summary>
        /// Returns true when the search was left and false when it continues; unknown reasons
        /// change nothing and also return false.
        /// </summary>
        bool OnMatchCancelled(Response r)
        {
            // On a requeue, the dialog is cleared and the heartbeat window restarts, while the
            // search itself keeps running.
            if (r.reason == "requeued")
            {
                ClearMatchFound();
                queueHeardAt = Time.unscaledTime;
                Toast(RiftText.Get("battle.queue.requeued"));
                return false;                 // searching simply continues
            }
            if (r.reason == "penalty")
            {
                // In a group search, this player's own decline counts as already shown.
                if (groupSearch != "") account.NoteDeclinedShown(account.Nickname);
                ClearMatchFound();
                // The penalty duration in seconds starts the search lockout before the leave
                // message is built.
                SetSearchPenalty(r.penalty);
                // Cleared so the leave is not treated as a background cancel.
                searchCancelledInBackground = false;
                LeaveQueue(RiftText.Get("battle.queue.declined") + RiftText.Error(MatchAccept.Unavailable(r.penalty)));
                return true;
            }
            if (r.reason == "group")
            {
                ClearMatchFound();
                searchCancelledInBackground = false;
                // The declining group member, named by r.by, is recorded as already shown before
                // the leave message names them.
                account.NoteDeclinedShown(r.by);
                LeaveQueue(RiftText.Get("battle.queue.player_declined", r.by));
                return true;
            }
            return false;
        }

        void AnswerMatch(bool accept)
        {
            // Without a shown match or a network object, nothing is sent.
            if (matchId == "" || network == null) return;
            // Only accepting sets matchMine; a decline leaves it as it was, and UpdateMatchFound
            // receives it on each progress message.
            if (accept) matchMine = true;
            network.Send(new Request { type = accept ? "match.accept" : "match.decline", match = matchId });
        }

        void ClearSearchPenalty()
        {
            // Zero means no penalty; the main screen keeps its own copy, so both are cleared
            // together.
            searchPenaltyUntil = 0;
            if (mainScreen) mainScreen.SearchPenaltyUntil = 0;
        }

        void ClearMatchFound()
        {
            matchId = ""; matchSeats = matchAccepted = 0; matchMine = false;
            if (mainScreen) mainScreen.HideMatchFound();
        }

        void SetSearchPenalty(int seconds)
        {
            // Uses the same realtimeSinceStartup clock as matchDeadline and stores an absolute end
            // time.
            searchPenaltyUntil = Time.realtimeSinceStartup + seconds;
            if (mainScreen) mainScreen.SearchPenaltyUntil = searchPenaltyUntil;
        }

        /// <summary>
        /// Drops the connection and session fields, resets the reconnect timer to 0 and clears the
        /// lobby view.
        /// </summary>
        void LeavePrivateLobby()
        {
            network?.Dispose();
            network = null;
            state = null;
            online = false; started = false; token = "";
            nextReconnect = 0;
            mainScreen.ClearLobby();
        }

        // Scales the home screen's modal to fit, keeping the 1600×900 design aspect.
        void FitHomeScreen()
        {
            if (!home || !ui) return;
            // The smaller ratio wins, so the modal fits both ways. For example, 1920×1080 gives
            // 1.2, and 1920×900 gives 1.0.
            float scale = Mathf.Min(ui.rect.width / 1600f,
                                    ui.rect.height / 900f);
            foreach (Transform child in ui)
                if (child.name == "Modal")
                {
                    RectTransform rtChild = (RectTransform)child;
                    rtChild.localScale = Vector3.one * scale;
                    // Shifts left by half the scaled 1600 width and down by half the height left
                    // over. For example, a 1600×1200 area at scale 1 gives (-800, -150).
                    rtChild.anchoredPosition = new Vector2(-800f * scale,
                        -(ui.rect.height - 900f * scale) * .5f);
                }
        }

        // Battle hotkeys: the first pressed action runs unless settings, a result screen,
        // the tutorial or a text field owns the keyboard.
        void UpdateHotkeys()
        {
            // The cheapest checks come first, so most frames return before any action is polled.
            if (!Controls.Available || home || state == null || !started || Controls.KeyboardTaken || !Controls.AnyKeyDown) return;
            if (settingsOpen || resultOpen || TutorialActive || NeedsBattleResult) return;
            if (settingsOverlay && settingsOverlay.IsOpen) return;
            HotkeyAction? action = null;
            foreach (HotkeyAction a in Controls.Actions)
                if (Controls.Pressed(a)) { action = a; break; }   // first pressed action wins
            if (action == null || Controls.TextInputFocused()) return;   // digits may type into chat
            // While the augment choice is open only pause and the speed steppers pass through.
            if (AugmentWindowShown && action.Value != HotkeyAction.Pause
                && action.Value != HotkeyAction.SpeedUp && action.Value != HotkeyAction.SpeedDown) return;
            Hotkey(action.Value);
        }

        void Hotkey(HotkeyAction action)
        {
            // Seat keys return here and never reach the switch; the watched player only changes
            // when no modal is open.
            int pi = Controls.PlayerIndex(action);
            if (pi >= 0) { if (!modal) WatchPlayerAt(pi); return; }
            switch (action)
            {
                // In each toggle below, the close button is pressed even while a modal is up, but
                // the open button is pressed only when no modal is open.
                case HotkeyAction.Guild: if (tavernOpen) PressHud("Tavern close");
                    else if (!modal) PressHud("Guild basket"); break;
                case HotkeyAction.Backpack: if (backpackOpen) PressHud("Close backpack");
                    else if (!modal) PressHud("Backpack button"); break;
                case HotkeyAction.Damage: if (damageOpen) PressHud("Close damage");
                    else if (!modal) PressHud("Hero damage"); break;
                case HotkeyAction.HeroBook:
                    // The same key opens and closes the book.
                    if (codexRace >= 0) PressHud("Close hero book");
                    else if (!modal) PressHud("Hero book"); break;
                case HotkeyAction.TavernRefresh: if (tavernOpen) PressHud("Tavern refresh"); break;
                case HotkeyAction.Camera: if (!modal) PressHud("Camera mode"); break;
                case HotkeyAction.Ready: if (!modal) PressHud("Ready for wave"); break;
                // Pause works only in training.
                case HotkeyAction.Pause: if (!modal && IsTraining) PressHud("Training pause"); break;
                case HotkeyAction.Emotes:
                    // Emotes need the local player's own row in the panel.
                    if (!modal && playerRows.ContainsKey(playerId)) ToggleBattleEmotes(); break;
                // The speed steppers skip the modal check here because StepTrainingSpeed checks it
                // itself.
                case HotkeyAction.SpeedUp: StepTrainingSpeed(+1); break;
                case HotkeyAction.SpeedDown: StepTrainingSpeed(-1); break;
            }
        }

        // Clicks the first active, interactable HUD button with this name.
        bool PressHud(string name)
        {
            if (!ui) return false;
            // Passing false skips inactive objects, and the first match wins; the caller ignores
            // whether anything was clicked.
            foreach (Button button in ui.GetComponentsInChildren<Button>(false))
                if (button.name == name && button.IsActive() && button.interactable)
                {
                    button.onClick.Invoke();
                    return true;
                }
            return false;
        }

        // Survivors first by health, then the eliminated by the wave they fell on.
        Player[] PlayersPanelOrder() =>
            state.players.OrderByDescending(p => p.hp > 0)
                .ThenByDescending(p => p.hp > 0 ? p.hp : p.eliminatedWave)
                .ThenBy(p => state.players.IndexOf(p)).ToArray();

        void WatchPlayerAt(int index)
        {
            if (!HasPlayersPanel || !playersPanel || !playersPanel.gameObject.activeInHierarchy) return;
            // Sorting example: survivors at 30 and 50 hp and players eliminated on waves 7 and 12
            // come out as 50, 30, 12, 7. Ties keep the original player order.
            Player[] order = PlayersPanelOrder();
            // A seat key beyond the number of players does nothing.
            if (index >= order.Length) return;
            CloseBattleEmotePicker();
            string id = order[index].id;
            // An empty viewedPlayerId means the local player is being watched; re-selecting the
            // current player gives no sound and no change.
            if ((string.IsNullOrEmpty(viewedPlayerId) ? playerId : viewedPlayerId) == id) return;
            GameAudio.Play("ui_click");
            WatchPlayer(id);
        }

        void StepTrainingSpeed(int direction)
        {
            // Training only, with no modal open, and never once the battle has ended.
            if (!IsTraining || modal || state.phase == "ended") return;
            int[] speeds = BattlePreferences.TrainingSpeeds;
            // IndexOf gives -1 when the stored speed is not in the list, and the clamp then lands
            // on the first speed in either direction.
            int current = Array.IndexOf(speeds, BattlePreferences.TrainingSpeed);
            int next = Mathf.Clamp(current + direction, 0, speeds.Length - 1);
            // Pressing past either end plays the error sound. For example, +1 at the last of three
            // speeds clamps back to index 2.
            if (current >= 0 && next == current) { GameAudio.Play("ui_error"); return; }
            BattlePreferences.TrainingSpeed = speeds[next];
            ApplyTrainingSpeed();
            GameAudio.Play("ui_click");
            Toast(RiftText.Get("battle.training.speed_notice", speeds[next]), "training-speed");
        }

        // Draws the key cap of a bound hotkey at (x, y) while hints are shown. Returns the
        // drawn card (null = none) so a caller can measure what its surface must clear.
        RectTransform KeyHint(Transform parent, HotkeyAction action, float x, float y, bool anchorRight = false)
        {
            // Returns null when hints are hidden or the action has no key bound.
            if (!Controls.HintsShown || Controls.Get(action) == KeyCode.None) return null;
            string cap = Controls.Caption(action);
            // The caption is measured before the card exists because the card sizes to it.
            Text measured = HudText(parent, cap, 0, 0, 10, 22, HintFont, HintInk, TextAnchor.MiddleCenter);
            measured.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Ten units of padding with a 22-unit minimum. For example, a 7.3-wide caption gives
            // ceil 8 + 10 = 18, which is raised to 22.
            float width = Mathf.Max(22f, Mathf.Ceil(measured.preferredWidth) + 10f);
            // With anchorRight, x is the hint's right edge rather than its left.
            if (anchorRight) x -= width;
            RectTransform hint = CardRect("Key hint · " + action, parent, x, y, width, 22f);
            // Rounded key-cap background with a thin edge.
            HeroCardSurface cap2 = hint.gameObject.AddComponent<HeroCardSurface>();
            cap2.radius = 5f;
            cap2.stroke = 1f;
            cap2.border = HintEdge;
            cap2.top = cap2.bottom = HintGround;
            cap2.raycastTarget = false;                 // never steal a tap from what it caps
            // The caption is moved into the card and sized to it, so it is centred on the key cap.
            measured.transform.SetParent(hint, false);
            measured.rectTransform.anchoredPosition = Vector2.zero;
            measured.rectTransform.sizeDelta = new Vector2(width, 22f);
            measured.name = "Key hint caption";
            measured.raycastTarget = false;
            return hint;
        }

        // The width a key hint would take, measured with a throwaway caption.
        float KeyHintWidth(HotkeyAction action)
        {
            // Returns 0 exactly when KeyHint would draw nothing.
            if (!Controls.HintsShown || Controls.Get(action) == KeyCode.None) return 0;
            Text measured = HudText(ui, Controls.Caption(action), 0, 0, 10, 22, HintFont, HintInk, TextAnchor.MiddleLeft);
            measured.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Uses the same formula as KeyHint, so the measured width matches the drawn card.
            float width = Mathf.Max(22f, Mathf.Ceil(measured.preferredWidth) + 10f);
            // Destroy only takes effect at the end of the frame, so the caption is hidden first to
            // keep it from showing for that frame.
            measured.gameObject.SetActive(false);
            Destroy(measured.gameObject);
            return width;
        }

        void UpdatePlayerRowHint(PlayerRow row, int index)
        {
            HotkeyAction action = HotkeyAction.Player1 + index;
            // Only the first eight rows have seat hotkeys; Player1 + index relies on the seat
            // actions being consecutive.
            bool shown = index < 8 && Controls.HintsShown && Controls.Get(action) != KeyCode.None;
            string caption = shown ? Controls.Caption(action) : "";
            // Rebuild the cap only when its caption or visibility actually changes.
            if (row.hintCaption == caption && (row.hint != null) == shown) return;
            row.hintCaption = caption;
            // Same hide-then-destroy order as in KeyHintWidth.
            if (row.hint) { row.hint.gameObject.SetActive(false); Destroy(row.hint.gameObject); row.hint = null; }
            if (shown)
                row.hint = KeyHint(row.rect, action, 10, 92);
        }

        /// <summary>
        /// An empty quality filter lists every item; the result is sorted by rarity, then by
        /// catalog position.
        /// </summary>
        BrineTix.Core.ItemDef[] BookItems() =>
            BrineTix.Core.Items.All.Where(i => bookItemQualities.Count == 0
                || bookItemQualities.Contains(i.rarity))
                .OrderBy(i => i.rarity).ThenBy(i => System.Array.IndexOf(BrineTix.Core.Items.All, i)).ToArray();

        void ToggleBookQuality(int quality)
        {
            // Add returns false when the quality is already selected, and the quality is then
            // removed, so each call toggles it.
            if (!bookItemQualities.Add(quality)) bookItemQualities.Remove(quality);
            // Both scroll values are reset to 1 before the book is redrawn.
            bookItemScroll = bookItemInfoScroll = 1f;
            RenderHeroBook();
        }

        void BookQualityDot(string name, Transform parent, float x, float y, float size, int quality)
        {
            // A corner radius of half the size makes the dot a circle.
            HeroCardSurface dot = BookSurface(name, parent, x, y, size, size, Color.clear, size / 2f).GetComponent<HeroCardSurface>();
            dot.stroke = 0f; dot.top = dot.bottom = ItemRarityColor(quality);
            dot.raycastTarget = false;
        }

        void BuildBookItemOdds(RectTransform parent, float width)
        {
            RectTransform panel = CardRect("Book item drop odds", parent, 0, 333, width, 218);
            HudBox("Book odds divider", panel, 0, 0, width, 1, BookLine);
            HudText(panel, RiftText.Get("content.ui.drop_odds"), 0, 8, width, 27, 21, BookWhite, TextAnchor.MiddleLeft).verticalOverflow = VerticalWrapMode.Overflow;
            // Four equal quality columns follow a 48-wide wave label. For example, a width of 448
            // gives columns 100 wide.
            float labelW = 48f, colW = (width - labelW) / 4f;
            OddsHeader(panel, RiftText.Get("content.ui.wave"), 0, labelW, BookMuted, TextAnchor.MiddleLeft).name = "Book item odds wave header";
            string[] names = {RiftText.Get("content.ui.common_short"), RiftText.Get("content.ui.rare_short"),
                RiftText.Get("content.ui.epic_short"), RiftText.Get("content.ui.legendary_short")};
            Text[] headers = new Text[4];
            bool headersFit = true;
            for (int quality = 0; quality < 4; quality++)
            {
                headers[quality] = OddsHeader(panel, names[quality], labelW + quality * colW,
                    colW, ItemRarityColor(quality), TextAnchor.MiddleCenter);
                headers[quality].name = "Book item odds header " + quality;
                // A single header wider than its column less 2 switches all four columns to dots,
                // so the row stays uniform.
                headersFit &= headers[quality].preferredWidth <= colW - 2f;
            }
            if (!headersFit) for (int quality = 0; quality < 4; quality++)   // the quality dot says what the three letters did
            {
                headers[quality].gameObject.SetActive(false);
                // The 12-unit dot is centred by taking 6 off the column's midpoint.
                BookQualityDot("Book item odds header dot " + quality, panel, labelW + quality * colW + colW * .5f - 6,
                    44, 12, quality);
            }
            // Each tier's odds are read at its first wave, and each range label matches that wave.
            int[] waves = {1, 4, 7, 10, 19};
            string[] ranges = {"1–3", "4–6", "7–9", "10–18", "19+"};
            for (int tier = 0; tier < waves.Length; tier++)
            {
                float y = 64 + tier * 22;
                int[] odds = Items.Odds(waves[tier]);
                // Percentages are divided by the sum, so the weights need not total 100. For
                // example, {3,1,0,0} shows 75%, 25%, 0%, 0%.
                float sum = odds.Sum();
                OddsCell(panel, ranges[tier], 0, y, labelW, 16, BookMuted, TextAnchor.MiddleLeft);
                for (int quality = 0; quality < 4; quality++)
                    OddsCell(panel, (100f * odds[quality] / sum).ToString("0.#", RiftText.Culture) + "%",
                        labelW + quality * colW, y, colW, 17, ItemRarityColor(quality), TextAnchor.MiddleCenter).name = "Book item odds " + tier + " " + quality;
            }
            BookCopy(panel, RiftText.Get("content.ui.odds_note"), 0, 179, width, 15, BookMuted).name = "Book item odds note";
        }

        // A column heading of the odds table, level with the fallback dots at 44 to 56. It does not
        // wrap, so its preferred width tells whether it fits the column.
        Text OddsHeader(Transform parent, string text, float x, float width, Color color, TextAnchor align)
        {
            Text header = HudText(parent, text, x, 38, width, 24, 15, color, align);
            header.horizontalOverflow = HorizontalWrapMode.Overflow;
            return header;
        }

        // One cell of an odds row; rows are 22 apart.
        Text OddsCell(Transform parent, string text, float x, float y, float width, int size, Color color, TextAnchor align)
        {
            // Every cell is 22 high to match the row spacing; size is passed as the font size.
            return HudText(parent, text, x, y, width, 22, size, color, align);
        }

        string BookItemIntro(BrineTix.Core.ItemDef item)
        {
            // Consumables share one intro whatever their id; totem and crown share the support
            // intro, and ids not listed fall back to the damage intro.
            if (item.consumable) return RiftText.Get("content.ui.item_intro_consumable");
            switch (item.id)
            {
                case "hunter": return RiftText.Get("content.ui.item_intro_hunter");
                case "range": return RiftText.Get("content.ui.item_intro_range");
                case "totem": case "crown": return RiftText.Get("content.ui.item_intro_support");
                case "destruction": return RiftText.Get("content.ui.item_intro_destruction");
                case "undead": return RiftText.Get("content.ui.item_intro_undead");
                case "elf": return RiftText.Get("content.ui.item_intro_elf");
                case "first": return RiftText.Get("content.ui.item_intro_first");
                case "wolf": return RiftText.Get("content.ui.item_intro_wolf");
                case "double": return RiftText.Get("content.ui.item_intro_double");
                case "seal": return RiftText.Get("content.ui.item_intro_boss");
                case "chain": return RiftText.Get("content.ui.item_intro_chain");
                case "fate": return RiftText.Get("content.ui.item_intro_fate");
                default: return RiftText.Get("content.ui.item_intro_damage");
            }
        }
    }
}
