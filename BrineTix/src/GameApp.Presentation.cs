/*
 * Drives the battle screen's presentation: the scrolling roster of player rows, switching whose
 * field is watched, fitting the orthographic 3D camera to the safe area, attack-range rings,
 * recording of offline training replays and the gating of battle-result screens.
 * UpdatePresentation is polled and, on a screen or safe-area change, calls ApplyPresentation,
 * which anchors the UI and then FitBattleCamera, which builds on BattleCameraField. WatchPlayer
 * tears down every actor, orb and effect of the previous board, then rebuilds through SyncViews,
 * BuildHud and a forced UpdatePlayersPanel. BeginProfileTraining must run before
 * RecordTrainingAction and SaveTrainingProgress, which share profileTraining and the trainingSaved
 * flag.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix {

public sealed partial class GameApp : MonoBehaviour {
        /// <summary>
        /// Rows are kept in playerRows keyed by player id and reused between refreshes, so only
        /// joining players get a new row and departed ones are destroyed.
        /// </summary>
        private void UpdatePlayersPanel(bool force = false) {
            if (!playersPanel) return;
            if (!HasPlayersPanel) { playersPanel.gameObject.SetActive(false); return; }
            // Throttled to one refresh per 0.2 s of unscaled time, so a zero time scale does not
            // stall it; force skips the wait.
            if (!force && Time.unscaledTime < nextPlayersRefresh) return;
            nextPlayersRefresh = Time.unscaledTime + 0.20f;
            Player[] ordered = PlayersPanelOrder();
            playersTitle.text = RiftText.Get("battle.players.count", ordered.Count(p => p.hp > 0), ordered.Length);
            // The 06 playing-card rows stay in their authored square size. The
            // boundary shortens the list itself and enables the scrollbar instead
            // of shrinking portraits on small screens — cards must never deform.
            float rosterHeight = ordered.Length * PlayerRowHeight;
            // Visible height is the full roster, capped at 496 and at the space left after the
            // dock, the top offset, the 60-unit header and a 20-unit margin. If rows were 80 tall,
            // 8 players (640) would be cut to 496 and the rest scrolled.
            float visibleRoster = Mathf.Min(rosterHeight, Mathf.Min(496f, ui.rect.height - DockReservedHeight - PlayersTop - 60f - 20f));
            // At least one full row stays visible even when the screen-derived cap drops below a
            // row.
            visibleRoster = Mathf.Max(PlayerRowHeight, visibleRoster);
            // Panel height is the roster plus the 60-unit title band and 8 units of padding.
            playersPanel.sizeDelta = new Vector2(PlayersWidth, visibleRoster + 60 + 8);
            playersViewport.sizeDelta = new Vector2(PlayersWidth, visibleRoster);
            ((RectTransform)playersScroll.transform).sizeDelta = playersViewport.sizeDelta;
            var bar = (RectTransform)playersScroll.verticalScrollbar.transform;
            bar.sizeDelta = new Vector2(3f, visibleRoster);
            ((RectTransform)bar.GetChild(0)).sizeDelta = new Vector2(3f, visibleRoster);
            // Keys are copied with ToArray before removal, since changing a Dictionary while
            // enumerating it throws.
            foreach (string id in playerRows.Keys.Where(id => !ordered.Any(p => p.id == id)).ToArray()) { Destroy(playerRows[id].rect.gameObject); playerRows.Remove(id); }
            for (int i = 0; i < ordered.Length; i++) {
                Player p = ordered[i];
                PlayerRow row;
                if (!playerRows.TryGetValue(p.id, out row)) { row = CreatePlayerRow(p); playerRows.Add(p.id, row); }
                UpdatePlayerPortrait(row, p);
                // Sibling order mirrors PlayersPanelOrder; SetSiblingIndex is only called when a
                // row is out of place.
                if (row.rect.GetSiblingIndex() != i) row.rect.SetSiblingIndex(i);
                UpdatePlayerRowHint(row, i);
                bool viewing = ViewedPlayer?.id == p.id;
                row.focus.SetActive(viewing);
                // The opponent marker needs a non-empty opponentId on the local player that
                // matches this row.
                bool opponent = Me != null && !string.IsNullOrEmpty(Me.opponentId) && Me.opponentId == p.id;
                row.opponent.SetActive(opponent);
                row.opponentPip.SetActive(opponent);
                row.name.text = BattlePlayerName(p);
                row.name.color = Cream;
                Text youBadge = row.you.GetComponentInChildren<Text>();
                if (youBadge) youBadge.text = RiftText.Get("battle.player.you_badge");
                FitYouBadge(row);
                row.guild.text = RiftText.Get("battle.player.level", Augments.GuildLevel(p));
                row.guild.color = Cream;
                // objectId records which player the row's name object was last labelled for, so
                // the GameObject is renamed only when that changes.
                if (row.objectId != p.id) { row.objectId = p.id; row.name.gameObject.name = "Player name · " + p.id; }
                UpdatePlayerGuardian(row, p);
                // Negative HP shows as 0. The suffix is chosen in priority order: ghost opponent,
                // then eliminated (hp ≤ 0), then offline, otherwise " HP".
                row.hp.text = Mathf.Max(0, p.hp) + MaxHpText(p) + (opponent && Me.opponentIsGhost ? RiftText.Get("battle.player.ghost")
                    : p.hp <= 0 ? RiftText.Get("battle.player.eliminated")
                    : !p.connected ? RiftText.Get("battle.player.offline") : " HP");
                // Tint thresholds: above 12 HP the first hex colour, 6 to 12 Gold, 5 or less the
                // second hex colour.
                Color hpTint = p.hp > 12 ? WorldArt.Hex("42E4B8") : p.hp > 5 ? Gold : WorldArt.Hex("F17970");
                row.hp.color = hpTint;
                // Eliminated rows are dimmed to 52% opacity rather than removed.
                row.group.alpha = p.hp > 0 ? 1f : 0.52f;
                row.eliminated.SetActive(p.hp <= 0);
                row.you.SetActive(p.id == playerId);
                // The local player's name stops 6 units left of the "you" badge; other names run
                // to PlayerTextRight. Width is that edge minus the 132-unit left offset.
                float nameRight = p.id == playerId ? ((RectTransform)row.you.transform).anchoredPosition.x - 6f : PlayerTextRight;
                row.name.rectTransform.sizeDelta = new Vector2(nameRight - 132f, row.name.rectTransform.sizeDelta.y);
            }
        }
        /// <summary>
        /// When the watched player has left the state, the view falls back to the local player's
        /// own field.
        /// </summary>
        private void ValidateViewedPlayer() {
            if (!string.IsNullOrEmpty(viewedPlayerId) && !state.players.Any(p => p.id == viewedPlayerId)) WatchPlayer(playerId);
        }
        private void WatchPlayer(string id) {
            // No-op at home, without state, for an unknown id, or when that player is already
            // shown; an empty viewedPlayerId means the local player is being viewed.
            if (home || state == null || !state.players.Any(p => p.id == id) || (string.IsNullOrEmpty(viewedPlayerId) ? playerId : viewedPlayerId) == id) return;
            // Pending pointer, drag and modal interactions are cancelled first so none of them act
            // on the next player's board.
            EndRosterPointer(Vector2.zero, true);
            EndBackpackDrag(Vector2.zero, true);
            backpackPointerHeld = false;
            CloseModal();
            movingUid = -1;
            hoveredSlot = -1;
            HideRange();
            alliancePage = 0;
            // The local player is stored as an empty string, matching the check in the guard
            // above.
            viewedPlayerId = id == playerId ? "" : id;
            ResetGroundZones();
            ResetBossIndicators();
            ResetLootPresentation();
            // Views belong to the previous board; deactivating before Destroy hides them at once,
            // because Unity defers destruction to the end of the frame.
            foreach (var view in actors.Values) if (view) { view.gameObject.SetActive(false); Destroy(view.gameObject); }
            actors.Clear();
            foreach (var orb in orbs.Values) if (orb) { orb.SetActive(false); Destroy(orb); }
            orbs.Clear();
            if (world) foreach (var effect in world.GetComponentsInChildren<MagicEffect>()) { effect.gameObject.SetActive(false); Destroy(effect.gameObject); }
            effects.Clear();
            // The effects set is refilled from the newly viewed player's current effect uids
            // before SyncViews builds that board.
            foreach (Effect e in ViewedPlayer.effects) effects.Add(e.uid);
            SyncViews();
            uiKey = ""; BuildHud(); UpdatePlayersPanel(true);
        }
        private void BuildSpectatorAction(RectTransform overlay) {
            // Spectating may render behind the command dock, but its primary action
            // must never slide under any shipped tab label or action.
            float width = Mathf.Min(480f, ui.rect.width * 0.48f);
            // Width is 48% of the UI, capped at 480; for an 800-unit-wide UI that is 384.
            float height = 76;
            // The button sits just above the reserved dock height with a 4-unit gap, anchored at
            // the bottom centre.
            float y = DockReservedHeight + height + 4f;
            var holder = HudBox("Spectator action", overlay, -width * .5f, -y, width, height, Color.clear, new Vector2(.5f, 0));
            // The transparent holder does not catch raycasts; only the button inside it does.
            holder.GetComponent<Image>().raycastTarget = false;
            BuildWatchedPlate(overlay, DockReservedHeight + height + 4f);
            // After the battle ends the button opens the result screen; before that it returns to
            // the local player's field.
            bool finished = state.phase == "ended";
            Button b = SkinButton(finished ? "Show battle result" : "Return to own field", holder, 0, 0, width, height, () => {
                if (finished) OpenBattleResult(); else WatchPlayer(playerId);
            }, "button-gold", true);
            HudText(b.transform, finished ? RiftText.Get("battle.player.results") : RiftText.Get("battle.player.return_field"), 16f, 0, width - 32f, height, 26, Ink, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// uiScale converts UI units to safe-area pixels. With a 1080 px safe height, a 1080-unit
        /// UI and a 1920 px width, the side margin is 350 when the players panel exists, leaving a
        /// field 1220 px wide; without the panel each side is 5% of the width.
        /// </summary>
        private Rect BattleCameraField(Rect safe) {
            float uiScale = safe.height / Mathf.Max(1, ui.rect.height);
            float side = HasPlayersPanel ? 350f * uiScale : safe.width * .05f;
            float top = (DockReservedHeight + 4f) * uiScale;
            return new Rect(safe.x + side, safe.y + top, safe.width - side * 2, safe.height - (DockReservedHeight + 138f) * uiScale);
        }
        private void UpdatePresentation() {
            UpdateBattleAudio();
            // Only a change in screen size or safe area triggers re-layout; home rebuilds
            // immediately, battle defers the HUD rebuild.
            if (presentationSize != new Vector2(Screen.width, Screen.height) || presentationSafeArea != Screen.safeArea) {
                ApplyPresentation();
                if (home) { presentationRebuildPending = false; BuildHome(); }
                else presentationRebuildPending = true;
            }
            if (presentationRebuildPending) {
                // Do not rebuild an existing drag sidecar or interrupt a hold; wait
                // for the player's pointer to settle. Home has no such claim.
                if (home || !HudRebuildHeld) { presentationRebuildPending = false; if (!home) { uiKey = ""; BuildHud(); } }
            }
        }
        private void ApplyPresentation() {
            if (!ui || !camera3d) return;
            presentationSize = new Vector2(Screen.width, Screen.height);
            presentationSafeArea = Screen.safeArea;
            // The UI root is anchored to the safe area as screen fractions; a safe xMin of 44 on a
            // 2436 px screen gives anchorMin.x of about 0.018.
            ui.anchorMin = new Vector2(presentationSafeArea.xMin / Screen.width, presentationSafeArea.yMin / Screen.height);
            ui.anchorMax = new Vector2(presentationSafeArea.xMax / Screen.width, presentationSafeArea.yMax / Screen.height);
            ui.offsetMin = ui.offsetMax = Vector2.zero;
            // Forcing a canvas update makes ui.rect reflect the new anchors before FitBattleCamera
            // reads ui.rect.height.
            Canvas.ForceUpdateCanvases();
            MapDefAsset fieldAsset = MapAssetLibrary.Get(mapIndex);
            // Environment lighting applies only in battle and only when the map asset has an
            // environment prefab; otherwise null is passed.
            WorldArt.ApplyLighting(!home && fieldAsset && fieldAsset.environmentPrefab
                ? fieldAsset.environmentPrefab.lighting : null);
            if (home) {
                camera3d.transform.position = new Vector3(0, 10f, -13f);
                camera3d.transform.LookAt(Vector3.zero);
                camera3d.orthographicSize = 5.9f;
            } else FitBattleCamera(presentationSafeArea);
        }
        /// <summary>
        /// Fits the orthographic camera so the map fills BattleCameraField and no hero or path
        /// point falls under HUD panels. Points are rotated into camera space with the inverse
        /// pitch, so x and y become screen axes. scale is world units per pixel.
        /// </summary>
        private void FitBattleCamera(Rect safe) {
            float uiScale = safe.height / Mathf.Max(1, ui.rect.height);
            Rect field = BattleCameraField(safe);
            Quaternion rot = Quaternion.Euler(cameraTopDown ? TopCameraPitch : InclinedCameraPitch, 0, 0);
            Quaternion inverse = Quaternion.Inverse(rot);
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = -min;
            MapDef candidateMap = Catalog.Maps[mapIndex];
            MapDefAsset mapAsset = MapAssetLibrary.Get(mapIndex);
            // Map half-extents use 1.25 world units per cell plus a margin; an 8-cell-wide map
            // with no asset gives 8 × 1.25 / 2 + 0.05 = 5.05.
            float halfX = candidateMap.width * 1.25f * .5f + (mapAsset ? mapAsset.cameraMarginX : 0.05f);
            float halfZ = candidateMap.height * 1.25f * .5f + (mapAsset ? mapAsset.cameraMarginY : 0.05f);
            // Only the near (negative z) edge takes the extra bottom margin, clamped to be
            // non-negative.
            float halfBottomZ = halfZ + (mapAsset ? Mathf.Max(0f, mapAsset.cameraMarginBottom) : 0f);
            foreach (float x in new[] { -halfX, halfX })
            foreach (float z in new[] { -halfBottomZ, halfZ }) {
                Vector3 candidate = inverse * new Vector3(x, 0.15f, z);
                min = Vector2.Min(min, candidate); max = Vector2.Max(max, candidate);
            }
            // The larger of the two ratios is kept so the whole board fits both the field's width
            // and its height.
            float scale = Mathf.Max((max.x - min.x) / field.width, (max.y - min.y) / field.height);
            // extent is the centre of the board's camera-space bounding box.
            Vector2 extent = (min + max) * .5f;
            var heroPoints = new System.Collections.Generic.List<Vector2>();
            float heroStandY = HeroStandY - 0.48f;
            // Each slot adds 8 points: a box around the hero at foot and head height, 0.52 wide
            // low and 0.2 high. Each waypoint adds 2 points at two heights.
            foreach (Vec slot in Catalog.Maps[mapIndex].slots)
                foreach (float sampleY in new[] { 0.42f + heroStandY, 2.05f + heroStandY })
                foreach (float signX in new[] { -1f, 1f })
                foreach (float signZ in new[] { -1f, 1f }) {
                    float margin = sampleY < 1f + heroStandY ? 0.52f : 0.2f;
                    heroPoints.Add(inverse * new Vector3(slot.x + signX * margin, sampleY, slot.z + signZ * margin));
                }
            foreach (Vec waypoint in Catalog.Maps[mapIndex].path)
                foreach (float sampleY in new[] { .3f, 1.7f })
                    heroPoints.Add(inverse * new Vector3(waypoint.x, sampleY, waypoint.z));
            // Clearance is the safe area inset 16 on each side, above the dock and 128 units below
            // the top.
            var clearance = new Rect(safe.x + 16 * uiScale,
                safe.y + DockReservedHeight * uiScale,
                safe.width - 32f * uiScale,
                safe.height - (DockReservedHeight + 128) * uiScale);
            // These three HUD rectangles are areas no sampled point may cover.
            var sideSidecars = new[] {
                new Rect(safe.xMax - 288 * uiScale, safe.yMax - 444 * uiScale, 280 * uiScale, 352 * uiScale),
                new Rect(safe.x + 12 * uiScale, safe.y + (DockReservedHeight + 4) * uiScale, 328 * uiScale, 116 * uiScale),
                new Rect(safe.xMax - PlayerTextRight * uiScale, safe.y + (DockReservedHeight + 24) * uiScale, 288 * uiScale, 96 * uiScale)
            };
            Vector2 anchoredCenter = field.center;
            // Each pass places the board vertically, within 96 UI units of the field centre, then
            // zooms out by 2% if any point leaves the clearance or enters a sidecar. After 100
            // passes the scale can reach about 7.2 times its start.
            for (int iteration = 0; iteration < 100; iteration++) {
                float lowest = float.MaxValue, highest = float.MinValue;
                foreach (Vector2 p in heroPoints) {
                    lowest = Mathf.Min(lowest, (p.y - extent.y) / scale); highest = Mathf.Max(highest, (p.y - extent.y) / scale);
                }
                float minCenterY = Mathf.Max(clearance.yMin + 1f - lowest, field.center.y - 96 * uiScale);
                float maxCenterY = Mathf.Min(clearance.yMax - 1f - highest, field.center.y + 96 * uiScale);
                // If no centre satisfies both bounds, the field centre is used unchanged.
                anchoredCenter.y = minCenterY <= maxCenterY ? Mathf.Clamp(field.center.y, minCenterY, maxCenterY) : field.center.y;
                bool crosses = false;
                foreach (Vector2 p in heroPoints) {
                    Vector2 screen = anchoredCenter + (p - extent) / scale;
                    if (!clearance.Contains(screen)) { crosses = true; break; }
                    for (int i = 0; i < sideSidecars.Length; i++)
                        if (sideSidecars[i].Contains(screen)) { crosses = true; break; }
                    if (crosses) break;
                }
                if (!crosses) break;
                scale *= 1.02f;
            }
            // Orthographic size is half the screen height in world units at the chosen scale.
            camera3d.orthographicSize = scale * Screen.height * .5f;
            camera3d.transform.rotation = rot;
            // The camera is offset from extent by the centre's pixel displacement times scale, so
            // the board centre lands at anchoredCenter instead of mid-screen; -25 pulls it back
            // along the view axis.
            Vector2 screenDelta = anchoredCenter - new Vector2(Screen.width, Screen.height) * 0.5f;
            camera3d.transform.position = rot * new Vector3(extent.x - screenDelta.x * scale,
                extent.y - screenDelta.y * scale, -25f);
        }
        private void BeginProfileTraining() {
            // The "N" format gives a 32-digit GUID without hyphens. The replay stores the balance
            // and map versions and the match settings; the sack table is set only when the
            // treasurer is enabled.
            profileTraining = new TrainingReplay { id = Guid.NewGuid().ToString("N"), balanceVersion = Balance.Version,
                mapVersion = MapCatalog.Version, map = mapIndex, withAi = trainingWithAI,
                playerCount = trainingPlayerCount, difficulty = trainingBotDifficulty,
                preparation = trainingPreparation,
                treasurer = TreasurerInLocalBattles,
                sack = TreasurerInLocalBattles ? LocalSackTable : null };
            // The relic is empty unless an account exists and is Ready.
            profileTraining.relic = account != null && account.Ready ? account.GuardianRelic : "";
            trainingOwner = account?.TrainingOwner ?? "";
            trainingSaved = false;
            account?.BeginTraining(profileTraining);
            simulation = profileTraining.CreateSimulation();
            profileTrainingSimulation = simulation;
            // Unsubscribing first keeps repeated trainings from registering the handler twice.
            if (account != null) { account.TrainingProgressChanged -= OnTrainingProgress; account.TrainingProgressChanged += OnTrainingProgress; }
            // Player 0 of the simulation is the local player; missing account data falls back to
            // level 0, the default avatar and an empty frame.
            simulation.State.players[0].level = account?.GuardianLevel ?? 0;
            // Only commands applied for the id "you" are recorded.
            simulation.CommandApplied += (id, command) => { if (id == "you") RecordTrainingAction(command); };
            var appearance = account?.Progress.appearance;
            simulation.State.players[0].avatar = appearance?.avatar ?? "avatar_1";
            simulation.State.players[0].frame = appearance?.frame ?? "";
            simulation.State.players[0].skins = BrineTix.Core.SkinCatalog.MatchChoices(account?.Progress);
            simulation.State.players[0].name = account?.HasNickname == true ? account.Nickname : "Вы";
            BotNames.AvoidHumanNames(simulation.State);
        }
        private void RecordTrainingAction(Command command) {
            // Recording stops once the replay is saved or holds 20000 actions.
            if (profileTraining == null || trainingSaved || profileTraining.actions.Count >= 20000) return;
            // The JSON round trip yields a separate Command, so later changes to the live one do
            // not alter the recorded action.
            profileTraining.actions.Add(new TrainingAction { tick = state.tick,
                // Snapshot only the public action payload; transient debugging/name
                // fields in a client instance must not enter the deterministic file.
                command = JsonUtility.FromJson<Command>(JsonUtility.ToJson(command)) });
        }
        private void RecordTrainingPreparation(int seconds) {
            // Preparation time is stored as its own action at the current tick.
            if (profileTraining != null && !trainingSaved) profileTraining.actions.Add(new TrainingAction { tick = state.tick, preparation = seconds });
        }
        /// <summary>
        /// Saves an offline training once. Leaving saves at any point; otherwise the match must
        /// have ended, or the local player must be out with a final placement. The tick count is
        /// stored before handing the replay to the account.
        /// </summary>
        private void SaveTrainingProgress(bool leaving = false) {
            if (online || profileTraining == null || trainingSaved || state == null) return;
            if (!leaving && state.phase != "ended") {
                if (Me == null || Me.hp > 0 || !OwnPlaceFinal) return;
            }
            trainingSaved = true;
            profileTraining.ticks = state.tick;
            account?.CompleteTraining(profileTraining, trainingOwner);
        }
        /// <summary>
        /// No owner means no bonus; pair and augment bonuses are counted in cells.
        /// </summary>
        private static float RangeBonusCells(Player p, Hero hero) {
            return p == null ? 0 : Marks.PairRangeCells(p, hero) + Augments.RangeCells(p, hero);
        }
        // Charter scale for circles, including explicit pair and augment bonuses.
        private static float CombatRange(Player p, Hero hero) { return HeroMetrics.Range(hero) + RangeBonusCells(p, hero) * 1.25f; }
        /// <summary>
        /// The label adds bonus cells directly to the displayed range and rounds to 2 decimals,
        /// whereas CombatRange converts bonus cells to world units at 1.25 each (1 bonus cell adds
        /// 1.25).
        /// </summary>
        private string RangeLabel(Hero hero, Player owner = null) {
            return RiftText.Get("battle.range.cells",
                Math.Round(HeroMetrics.DisplayRangeInCells(hero) + RangeBonusCells(owner, hero), 2));
        }
        /// <summary>
        /// Clearing uiKey alongside showing or hiding the range keeps the HUD in step with the
        /// ring.
        /// </summary>
        private void ShowRange(int uid) { CloseModal(); rangeHeroUid = uid; uiKey = ""; UpdateRangeView(); }
        private void HideRange() { rangeHeroUid = -1; if (rangeRing) rangeRing.SetActive(false); uiKey = ""; }
        private void UpdateRangeView() {
            Hero hero = ViewedPlayer?.heroes.Find(h => h.uid == rangeHeroUid && !h.bench);
            // The ring is hidden when the hero is gone or benched, at home, or after the battle
            // ends; HideRange runs only if a hero was selected.
            if (home || hero == null || state.phase == "ended") { if (rangeHeroUid >= 0) HideRange(); return; }
            // Created lazily once and then reused.
            if (!rangeRing) rangeRing = WorldArt.Ring(null, Vector3.zero, 1, 0.008f, WorldArt.Mat(Gold, 0, 1f), 96);
            rangeRing.name = "Attack range";
            // Hidden while a modal is open.
            rangeRing.SetActive(!modal);
            Vec slot = Catalog.Maps[mapIndex].slots[hero.slot];
            rangeRing.transform.position = new Vector3(slot.x, HeroStandY + 0.05f, slot.z);
            // Ring scale equals the combat range in world units, centred on the hero's slot just
            // above the stand height.
            rangeRing.transform.localScale = Vector3.one * CombatRange(ViewedPlayer, hero);
        }
        private void BuildRangeGuide(RectTransform overlay) {
            // Unlike UpdateRangeView, benched heroes are matched here too.
            Hero hero = ViewedPlayer?.heroes.Find(h => h.uid == rangeHeroUid);
            if (hero == null) return;
            HintPill("Range guide", overlay, RiftText.Get("battle.range.hint", RangeLabel(hero, ViewedPlayer)), 0, () => HideRange(), false);
        }
        /// <summary>
        /// Rebuilds actor views in every GameApp in the scene.
        /// </summary>
        public static void RebuildBattleActors() {
            foreach (GameApp self in UnityEngine.Object.FindObjectsByType<GameApp>(FindObjectsSortMode.None)) self.RebuildActorViews();
        }
        private void RebuildActorViews() {
            Player p = ViewedPlayer;
            if (p == null) return;
            // Views of the viewed player's fielded heroes and enemies are destroyed and unmapped,
            // so SyncViews recreates them.
            foreach (int uid in p.heroes.Where(h => !h.bench).Select(h => h.uid).Concat(p.enemies.Select(e => e.uid)).ToList()) {
                if (actors.TryGetValue(uid, out ActorView view)) {
                    if (view) Destroy(view.gameObject);
                    actors.Remove(uid);
                }
            }
            SyncViews();
        }
        /// <summary>
        /// After the end, a result is needed until acknowledged. Before it, one is needed when the
        /// local player is out, unacknowledged and settled, or when a battle result exists that has
        /// not been shown yet.
        /// </summary>
        private bool NeedsBattleResult {
            get { return !home && started && state != null && (state.phase == "ended" ? !finalResultAcknowledged :
                    Me != null && Me.hp <= 0 && !eliminationAcknowledged && PlaceSettled || battleResult != null && !resultShownForSettled); }
        }
        private bool PlaceSettled {
            get {
                // Offline, a final placement settles at once; online it must have stayed final for
                // 5 s since placeFinalSince.
                return state.phase == "ended" || battleResult != null ||
                    OwnPlaceFinal && (!online || placeFinalSince >= 0 && Time.unscaledTime - placeFinalSince >= 5f);
            }
        }
        private bool OwnPlaceFinal {
            get {
                // Placements are recomputed from the state on every read.
                Placement own = RankedPlacements.Compute(state).Find(x => x.id == playerId);
                return own != null && own.final;
            }
        }
        private bool AwaitingPlace {
            get { return !home && started && state != null && state.phase != "ended" && Me != null && Me.hp <= 0 && !eliminationAcknowledged && !PlaceSettled; }
        }
        private bool CanContinueWatching {
            // Once ended, watching is always allowed; before that only for a defeated player while
            // at least two others live.
            get { return state != null && Me != null && (state.phase != "ended" ? Me.hp <= 0 && state.players.Count(p => p.hp > 0) > 1 : true); }
        }
        /// <summary>
        /// Only the top-level "Battle overlay" and the players panel are affected; a CanvasGroup is
        /// added only when blocking is requested.
        /// </summary>
        private void BlockBattleHud(bool blocked) {
            if (!ui) return;
            foreach (Transform child in ui) {
                if (child.name != "Battle overlay" && child != playersPanel) continue;
                CanvasGroup group = child.GetComponent<CanvasGroup>();
                if (!group && blocked) group = child.gameObject.AddComponent<CanvasGroup>();
                if (group) { group.interactable = !blocked; group.blocksRaycasts = !blocked; }
            }
        }
        /// <summary>
        /// Clears every result, damage-table and acknowledgement flag, and resets placeFinalSince
        /// to -1 so the online grace timer restarts.
        /// </summary>
        private void ResetBattleResults() { resultOpen = finalResultShown = finalResultAcknowledged = eliminationAcknowledged = resultShownForSettled = damageFromResult = resultSoundPlayed = false; placeFinalSince = -1f; damageWholeMatch = damageSortPosition = damageSortAscending = false; damagePage = 0; battleResult = null; ResetGuardianResult(); ResetTreasurer(); }
        // R1: a placement is not authoritatively final until the reducer emits the
        // defeat or the completed PvE board survives the acknowledgement grace.
        private void EnsureBattleResult() {
            // The grace timer starts on the first frame an online, defeated player without a
            // result has a final place; any other frame resets it.
            if (online && Me != null && Me.hp <= 0 && battleResult == null && state.phase != "ended") {
                if (placeFinalSince < 0 && OwnPlaceFinal) placeFinalSince = Time.unscaledTime;
            } else placeFinalSince = -1f;
            if (!NeedsBattleResult) return;
            // The HUD is rebuilt when the final result is still unshown after the end, or when
            // neither the result nor the damage window is open.
            if (state.phase == "ended" && !finalResultShown || !resultOpen && !damageOpen) { CloseModal(); BuildHud(); }
        }
        private Text ResultText(Transform parent, string text, float x, float y, float w, float h, int size, Color tint, bool serif = false, TextAnchor align = TextAnchor.MiddleCenter) {
            Text created = HudText(parent, text, x, y, w, h, size, tint, align);
            // The heading font applies only to text outside a Button; vertical overflow keeps
            // large titles from being clipped.
            if (serif && !created.GetComponentInParent<Button>()) LocalizedUGUIFont.SetRole(created, RiftFontRole.Heading);
            created.verticalOverflow = VerticalWrapMode.Overflow; return created;
        }
        private void ResultTitle(Transform parent, string title, float y, float width = ResultWindowWidth, int size = 52) {
            // The title is placed at ResultRowsTail, 80 narrower than the window and 36 taller
            // than its font size.
            Text text = ResultText(parent, title, ResultRowsTail, y, width - 80, size + 36, size, Color.white, true);
            text.gameObject.AddComponent<ResultGoldText>();
            Shadow shadow = text.gameObject.AddComponent<Shadow>(); shadow.effectColor = new Color(.08f, .025f, 0, 0.85f); shadow.effectDistance = new Vector2(0, -2);
        }
        /// <summary>
        /// With contain the image is letterboxed: resized and centred in the box. Otherwise it
        /// covers the box by cropping uvRect. A 2:1 texture in a square box gets a uvRect starting
        /// at 0.25 with width 0.5; contained in 200×200 it becomes 200×100, shifted down 50.
        /// </summary>
        private RawImage ResultArtwork(Transform parent, string asset, float x, float y, float width, float height, bool contain = false) {
            RawImage image = SkinPicture(asset, parent, asset, x, y, width, height);
            if (image.texture) {
                float source = image.texture.width / (float)image.texture.height, view = width / height;
                if (contain) {
                    Vector2 fit = source > view ? new Vector2(width, width / source) : new Vector2(height * source, height);
                    image.rectTransform.anchoredPosition += new Vector2((width - fit.x) * 0.5f, -(height - fit.y) * 0.5f);
                    image.rectTransform.sizeDelta = fit;
                }
                else image.uvRect = source > view
                ? new Rect((1 - view / source) * .5f, 0, view / source, 1)
                : new Rect(0, (1 - source / view) * .5f, 1, source / view);
            }
            return image;
        }
}
}
