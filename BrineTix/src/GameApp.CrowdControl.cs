/*
 * Builds the battle HUD's notice pills and the boot splash with its startup timing log. It
 * projects world-space boss HP badges onto the canvas and saves and restores the camera angle
 * through PlayerPrefs. It also handles app background and foreground transitions, and holds
 * localized text until the content check ends or a bounded wait runs out. The enemy crowd-control
 * visuals (chill, stun stars, poison) are driven each frame from simulation state. Mark holds from
 * HoldMarks and stop sources from NoteStop are both pruned at the end of each SyncCrowdControl
 * pass.
 */
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.UI;
using BrineTix.Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix {
    public sealed partial class GameApp : MonoBehaviour {
        /// <summary>
        /// Builds a red error pill above the dock, sized to its message. MeasuredText fixes the
        /// text's natural width first, and the pill width and wrapping are derived from that.
        /// </summary>
        private RectTransform ErrorPill(string name, Transform parent, string message) {
            RectTransform pill = ModernPanel(name, parent, 0f, 0f, 10f, 46f,
                new Color(0.93f, 0.42f, 0.50f, 0.85f), 6f, new Vector2(0.5f, 0f));
            HeroCardSurface skin = pill.GetComponent<HeroCardSurface>();
            skin.top = new Color(0.48f, 0.10f, 0.17f, 0.96f);
            skin.bottom = new Color(0.36f, 0.06f, 0.11f, 0.96f);
            skin.stroke = 1.2f;
            skin.raycastTarget = false;
            Text text = MeasuredText(pill, message, 0f, 23, 20, new Color(1f, 0.95f, 0.92f));
            float textWidth = text.rectTransform.sizeDelta.x;
            // The width is the smaller of 60% of the UI width and the text plus side padding. For
            // example, with a 1000 px UI and 2 * Px(95f) at 190, a 300 px message gives min(600,
            // 490) = 490.
            float pillWidth = Mathf.Min(ui.rect.width * 0.60f, textWidth + 2f * Px(95f));
            // This wraps only when the text can't fit inside 16 px margins on each side. A 700 px
            // message capped at 600 wraps into a 568 x 40 box, with best-fit sizing between 13 and
            // 20.
            if (textWidth > pillWidth - 32f) {
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 13;
                text.resizeTextMaxSize = 20;
                text.alignment = TextAnchor.MiddleCenter;
                text.rectTransform.sizeDelta = new Vector2(pillWidth - 32f, 40f);
                text.rectTransform.anchoredPosition = new Vector2(16f, -3f);
            } else {
                // A single line is centred in the pill. In the 490 px example it is offset by (490
                // - 300) / 2 = 95.
                text.rectTransform.anchoredPosition = new Vector2((pillWidth - textWidth) * 0.5f, text.rectTransform.anchoredPosition.y);
            }
            pill.sizeDelta = new Vector2(pillWidth, 46f);
            // The pill is shifted left by half its width. Its y is 12 px plus the 46 px pill
            // height above the dock's reserved height.
            pill.anchoredPosition = new Vector2(-pillWidth * 0.5f, DockReservedHeight + 12f + 46f);
            return pill;
        }
        /// <summary>
        /// Returns the shared noticeObstacles list, which is cleared and refilled on each call, so
        /// a caller must not keep it across calls. The corner array is reused in the same way.
        /// </summary>
        private List<Rect> NoticeObstacles() {
            noticeObstacles.Clear();
            Vector3[] corners = noticeCorners;
            void Add(RectTransform rect) {
                // Destroyed or inactive rects are not obstacles.
                if (!rect || !rect.gameObject.activeInHierarchy) {
                    return;
                }
                rect.GetWorldCorners(corners);
                // GetWorldCorners gives bottom-left first and top-right third, which span the
                // rectangle; both are turned into the notice layer's space, where the pills sit.
                Vector3 min = noticeLayer.InverseTransformPoint(corners[0]), max = noticeLayer.InverseTransformPoint(corners[2]);
                noticeObstacles.Add(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
            }
            Add(hudGuidePill);
            // The tutorial plate counts only while tutorialRoot is active in the hierarchy.
            if (tutorialRoot && tutorialRoot.gameObject.activeInHierarchy) {
                Add(tutorialPlate);
            }
            return noticeObstacles;
        }

        // hint cards above the dock, with an optional close button
        private RectTransform HintPill(string name, Transform parent, string message,
                                       float lift = 0f, Action close = null, bool success = false) {
            // The text starts at x 54, which leaves room for the 30 px mark icon at its left.
            RectTransform pill = ModernPanel(name, parent, 0f, 0f, 10f, 46f, Color.clear, 23f, new Vector2(0.5f, 0f));
            pill.GetComponent<HeroCardSurface>().raycastTarget = false;
            // a checkmark after a do-it task, a small (i) otherwise
            string markName = success ? NoticeCheckIcon : NoticeInfoIcon;
            // Artwork under UI/Battle is used when it exists; otherwise a drawn ring stands in.
            if (Resources.Load<Texture2D>("UI/Battle/" + markName)) {
                SkinPicture("Hint mark", pill, markName, 14f, 8f, 30f, 30f);
            } else {
                // without artwork, the (i): a thin ring with a serif 'i'
                var ringRect = CardRect("Hint mark", pill, 16f, 10f, 26f, 26f);
                HeroCardSurface ring = ringRect.gameObject.AddComponent<HeroCardSurface>();
                ring.radius = 13f;
                ring.stroke = 1.5f;
                ring.border = Cream;
                ring.top = ring.bottom = Color.clear;
                ring.raycastTarget = false;
                Text dot = HudText(ring.transform, "i", 0f, -4f, 26f, 34f, 18, Cream, TextAnchor.MiddleCenter);
                dot.font = Serif;
                dot.fontStyle = FontStyle.Bold;
            }
            // fit the pill to its text
            Text text = MeasuredText(pill, message, 54f, 23, 19, Cream);
            // The width is the text plus 54 px left, 24 px right and 40 px more when a close
            // button is present, capped at 60% of the UI width. For example, 400 px of text with a
            // close button gives 518.
            float wantWidth = Mathf.Min(ui.rect.width * 0.60f, text.rectTransform.sizeDelta.x + 54f + 24f + (close != null ? 40 : 0));
            // This wraps only when the text exceeds the room left between the icon, the right
            // margin and the close button. At exactly 400 in the 518 example it does not wrap. A
            // 600 px text capped at 600 wraps into 482 px.
            if (text.rectTransform.sizeDelta.x > wantWidth - 78f - (close != null ? 40 : 0)) {
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 13;
                text.resizeTextMaxSize = 19;
                text.rectTransform.sizeDelta = new Vector2(wantWidth - 78f - (close != null ? 40 : 0), 40f);
                text.rectTransform.anchoredPosition = new Vector2(54f, -3f);
            }
            pill.sizeDelta = new Vector2(wantWidth, 46f);
            // lift raises the pill above the base position so it can sit above another notice.
            pill.anchoredPosition = new Vector2(-wantWidth * 0.5f, DockReservedHeight + 12f + lift + 46f);
            // Only these two names register as hudGuidePill, which NoticeObstacles then reports as
            // an obstacle.
            if (name == "First action" || name == "Range guide") {
                hudGuidePill = pill;
            }
            if (close != null) {
                // The close button sits inside the 40 px reserved at the right edge.
                BattleClose(name + " close", pill, wantWidth - 46f, 4, 38f, close);
            }
            return pill;
        }
        /// <summary>
        /// Starts the startup clocks and builds a standalone splash. The camera's culling mask of 0
        /// draws only its clear colour, and depth -100 lets any other camera draw over it.
        /// </summary>
        private void ShowBootScreen() {
            bootClock = Stopwatch.StartNew();
            bootStarted = Time.realtimeSinceStartup;
            bootScreen = new GameObject("Boot screen");
            Camera cameraForScreen = new GameObject("Boot camera", typeof(Camera)).GetComponent<Camera>();
            cameraForScreen.transform.SetParent(bootScreen.transform, false);
            cameraForScreen.clearFlags = CameraClearFlags.SolidColor;
            cameraForScreen.backgroundColor = new Color(0.02f, 0.05f, 0.09f);
            cameraForScreen.cullingMask = 0;
            cameraForScreen.depth = -100f;
            Canvas canvasForScreen = new GameObject("Boot canvas", typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
            canvasForScreen.transform.SetParent(bootScreen.transform, false);
            canvasForScreen.renderMode = RenderMode.ScreenSpaceOverlay;
            // The highest sorting order puts this overlay above the other canvases.
            canvasForScreen.sortingOrder = short.MaxValue;
            // the castle frame, letterboxed
            Texture2D illustration = Resources.Load<Texture2D>("UI/Home/castle-home");
            // Without the illustration, the dark camera and the empty canvas remain as the splash,
            // and no "boot frame" stage is logged.
            if (!illustration) {
                return;
            }
            GameObject picture = new GameObject("Boot illustration", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            picture.transform.SetParent(canvasForScreen.transform, false);
            picture.GetComponent<RawImage>().texture = illustration;
            picture.GetComponent<RawImage>().raycastTarget = false;
            picture.GetComponent<RawImage>().color = new Color(0.7f, 0.7f, 0.72f);
            AspectRatioFitter fit = picture.GetComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // FitInParent letterboxes the art to the texture's aspect. Max(1, height) avoids a
            // division by zero.
            fit.aspectRatio = (float)illustration.width / Mathf.Max(1, illustration.height);
            BootStage("boot frame");
        }

        // client start-up, measured for the startup log
        private void BootStage(string name) {
            if (bootClock == null) {
                return;
            }
            bootStages.Append(bootStages.Length == 0 ? "" : ", ").Append(name).Append(' ').Append(bootClock.ElapsedMilliseconds).Append(" ms");
        }

        /// <summary>
        /// A coroutine that keeps the splash up across three frame waits, so the menu has rendered
        /// before the splash is destroyed.
        /// </summary>
        private IEnumerator HideBootScreen() {
            yield return null;
            yield return new WaitForEndOfFrame();
            yield return null;                       // give the splash three full frames
            BootStage("first menu frame");
            if (bootScreen) {
                Destroy(bootScreen);
            }
            bootScreen = null;
            UnityEngine.Debug.Log("[Startup] since app start " + Mathf.RoundToInt(Time.realtimeSinceStartup * 1000f) + " ms; " + bootStages);
            // Clearing the clock makes any later BootStage calls no-ops.
            bootClock = null;
        }
        /// <summary>
        /// Builds a 110 x 28 badge: a 28 px boss mask, then a gold 78 x 10 border holding a 76 x 8
        /// track and a fill. The bottom-centre pivot makes anchoredPosition the badge's bottom
        /// edge. No image is a raycast target, so badges don't block input or OverInterface.
        /// </summary>
        private BossBadge CreateBossBadge(int uid) {
            RectTransform rect = new GameObject("Boss HP " + uid, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(bossIndicatorsLayer, false);
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(110f, 28f);
            Image boss = HudBox("Boss mask", rect, 0f, 0f, 28f, 28f, Color.white).GetComponent<Image>();
            boss.sprite = BossVisuals.Mask;
            boss.preserveAspect = true;
            boss.raycastTarget = false;
            RectTransform limit = HudBox("HP border", rect, 32f, 9f, 78f, 10f, Gold);
            limit.GetComponent<Image>().raycastTarget = false;
            RectTransform track = HudBox("HP background", limit, 1f, 1f, 76f, 8f, new Color32(30, 27, 29, 255));
            track.GetComponent<Image>().raycastTarget = false;
            Image fill = HudBox("HP fill", track, 0f, 0f, 76f, 8f, new Color32(220, 91, 82, 255)).GetComponent<Image>();
            fill.raycastTarget = false;
            return new BossBadge { rect = rect, fill = fill };
        }

        /// <summary>
        /// Destroying the layer takes every badge under it, so the dictionary only needs clearing.
        /// </summary>
        private void ResetBossIndicators() {
            if (bossIndicatorsLayer) {
                Destroy(bossIndicatorsLayer.gameObject);
            }
            bossIndicatorsLayer = null;
            bossBadges.Clear();
        }

        /// <summary>
        /// Called with show false, it only hides the layer; the badges are kept.
        /// </summary>
        private void UpdateBossIndicators(bool show) {
            if (bossIndicatorsLayer) {
                bossIndicatorsLayer.gameObject.SetActive(show);
            }
            if (!show) {
                return;
            }
            if (!bossIndicatorsLayer) {
                // The layer is created lazily, stretched over the canvas as its first child so it
                // draws behind the other UI. Its CanvasGroup lets input pass through.
                bossIndicatorsLayer = new GameObject("World boss indicators", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
                bossIndicatorsLayer.SetParent(canvas.transform, false);
                bossIndicatorsLayer.SetAsFirstSibling();
                bossIndicatorsLayer.anchorMin = Vector2.zero;
                bossIndicatorsLayer.anchorMax = Vector2.one;
                bossIndicatorsLayer.offsetMin = bossIndicatorsLayer.offsetMax = Vector2.zero;
                CanvasGroup screen = bossIndicatorsLayer.GetComponent<CanvasGroup>();
                screen.blocksRaycasts = false;
                screen.interactable = false;
            }
            visibleBosses.Clear();
            foreach (Enemy boss in ViewedPlayer.enemies) {
                // Only boss enemies with a live actor view get a badge.
                if (!boss.boss || !actors.TryGetValue(boss.uid, out ActorView actor) || !actor) {
                    continue;
                }
                visibleBosses.Add(boss.uid);
                if (!bossBadges.TryGetValue(boss.uid, out BossBadge badge)) {
                    badge = CreateBossBadge(boss.uid);
                    bossBadges.Add(boss.uid, badge);
                }
                if (actor.health) {
                    // The actor's own health bar is switched off while the projected badge is
                    // shown.
                    actor.health.parent.gameObject.SetActive(false);  // projected bar is the only copy
                }
                Bounds box = actor.visualBounds;
                Vector2 low = new Vector2(float.MaxValue, float.MaxValue);
                Vector2 high = -low;
                bool inFront = true;
                for (int corner = 0; corner < 8; corner++) {
                    // The bits of corner index select the sign on each axis, so corners 0 to 7
                    // cover all eight corners of the local bounds. Corner 0 is (-,-,-) and corner
                    // 7 is (+,+,+).
                    Vector3 world = actor.transform.TransformPoint(box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
                    Vector3 screenPoint = camera3d.WorldToScreenPoint(world);
                    // A corner at or behind the camera plane gives an unusable projection, so the
                    // whole badge is hidden.
                    if (screenPoint.z <= 0f) {
                        inFront = false;
                    }
                    low = Vector2.Min(low, screenPoint);
                    high = Vector2.Max(high, screenPoint);
                }
                // The projected screen rectangle must overlap the camera's pixel area.
                bool visible = inFront && high.x >= 0f && low.x <= camera3d.pixelWidth && high.y >= 0f && low.y <= camera3d.pixelHeight;
                badge.rect.gameObject.SetActive(visible);
                if (!visible) {
                    continue;
                }
                // The anchor point is the top-centre of the projected box. An overlay canvas needs
                // a null camera for the conversion.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(bossIndicatorsLayer, new Vector2((low.x + high.x) * 0.5f, high.y), canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, out Vector2 place);
                // The badge sits 5 px above the top of the box, nudged 16 px left.
                badge.rect.anchoredPosition = place + new Vector2(-16f, 5f);
                // The fill width is 76 px times the hp/maxHp ratio clamped to 0..1. A maxHp of 0
                // or less gives an empty bar.
                badge.fill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 76f * (boss.maxHp > 0 ? Mathf.Clamp01(boss.hp / boss.maxHp) : 0f));
            }
            // Bosses seen this pass, including off-screen ones, keep their badge (deactivated if
            // off-screen). Badges of dead or viewless bosses are destroyed. Keys are collected
            // first because the dictionary can't change while it is enumerated.
            removedBosses.Clear();
            foreach (KeyValuePair<int, BossBadge> item in bossBadges) {
                if (!visibleBosses.Contains(item.Key)) {
                    removedBosses.Add(item.Key);
                }
            }
            foreach (int uid in removedBosses) {
                Destroy(bossBadges[uid].rect.gameObject);
                bossBadges.Remove(uid);
            }
        }
        private string CameraModeCaption => cameraTopDown ? RiftText.Get("battle.camera.top")
                                                            : RiftText.Get("battle.camera.inclined");
        /// <summary>
        /// This is ignored on the home screen, under a modal, before the start, or without a battle
        /// camera. An active roster drag is cancelled before the projection flips.
        /// </summary>
        private void ToggleCameraMode() {
            if (home || modal || !started || !camera3d) {
                return;
            }
            EndRosterPointer(Vector2.zero, true);
            cameraTopDown = !cameraTopDown;
            FitBattleCamera(presentationSafeArea);
            if (cameraModeLabel) {
                cameraModeLabel.text = CameraModeCaption;
            }
            if (Controls.HintsShown) {
                uiKey = "";                        // restate the edge hints for the new angle
            }
            // The new angle is persisted at once rather than only on pause or quit.
            RememberCameraView();
            FlushCameraPreferences();
        }
        // ends only the gesture state; the selected projection stays unchanged
        private void ResetCameraGesture() {
            suppressFieldTap = false;
        }
        /// <summary>
        /// Raycasts only this canvas's GraphicRaycaster at the point; any hit counts as being over
        /// the interface. Graphics with raycastTarget off are not hit. The PointerEventData belongs
        /// to one EventSystem, so it is rebuilt when EventSystem.current changes.
        /// </summary>
        private bool OverInterface(Vector2 point) {
            if (!EventSystem.current || !canvas) return false;
            // Hit testing happens at controller cadence; avoid event/list garbage.
            if (interfacePointer == null || interfacePointerSystem != EventSystem.current) {
                interfacePointerSystem = EventSystem.current;
                interfacePointer = new PointerEventData(interfacePointerSystem);
            }
            interfacePointer.Reset();
            interfacePointer.position = point;
            interfaceHits.Clear();
            canvas.GetComponent<GraphicRaycaster>().Raycast(interfacePointer, interfaceHits);
            bool blocked = interfaceHits.Count > 0;
            interfaceHits.Clear();
            return blocked;
        }

        // the last camera angle, so reopening the stage restores the view
        private void LoadCameraPreferences() {
            // The defaults (version 2, no top-down) stay in place whenever loading bails out.
            savedCamera = new SavedCamera {
                version = 2
            };
            cameraSaveDirty = false;
            try {
                // When the current key is absent, the legacy key is read instead and must carry
                // version 1. The current key must carry version 2.
                bool migrating = !PlayerPrefs.HasKey(CameraPrefsKey);
                string key = migrating ? LegacyCameraPrefsKey : CameraPrefsKey;
                string raw = PlayerPrefs.GetString(key, "");
                // Empty values and values longer than 4096 characters are rejected before JSON
                // parsing.
                if (raw.Length == 0 || raw.Length > 4096) {
                    return;
                }
                SavedCamera loaded = JsonUtility.FromJson<SavedCamera>(raw);
                if (loaded == null || loaded.version != (migrating ? 1 : 2)) {
                    return;
                }
                // Only topDown is carried over. For example, legacy {"version":1,"topDown":true}
                // becomes {version 2, topDown true}.
                savedCamera = new SavedCamera {
                    version = 2,
                    topDown = loaded.topDown
                };
                // A migrated value is written under the current key right away, so later loads
                // read that key. The legacy key is left as it is.
                if (migrating) {
                    cameraSaveDirty = true;
                    FlushCameraPreferences();
                }
            } catch (ArgumentException) {        // corrupt value from an old install
            }
        }

        // every opening starts at the remembered angle
        private void RestoreCameraView() {
            ResetCameraGesture();
            // Only the field changes here; the camera itself is not refitted.
            cameraTopDown = savedCamera.topDown;
        }

        // marks the current angle for the next write
        private void RememberCameraView() {
            // On the home screen or without a camera, nothing is marked, and the dirty flag keeps
            // its previous value.
            if (home || !camera3d) {
                return;
            }
            savedCamera = new SavedCamera {
                version = 2,
                topDown = cameraTopDown
            };
            cameraSaveDirty = true;
        }

        /// <summary>
        /// Writes only when something changed, then forces PlayerPrefs to disk. Toggle, migration,
        /// leaving the foreground and quit all end up here.
        /// </summary>
        private void FlushCameraPreferences() {
            if (!cameraSaveDirty) {
                return;
            }
            string raw = JsonUtility.ToJson(savedCamera);
            PlayerPrefs.SetString(CameraPrefsKey, raw);
            PlayerPrefs.Save();
            cameraSaveDirty = false;
        }
        /// <summary>
        /// Ignored before boot. A single backgrounding can reach LeaveForeground through both this
        /// and OnApplicationFocus. The dirty flag keeps the second flush a no-op.
        /// </summary>
        private void OnApplicationPause(bool paused) {
            if (!booted) {
                return;
            }
            StopQueueInBackground(paused);
            if (paused) {
                LeaveForeground();
            } else {
                ReturnToForeground();
            }
        }
        private void OnApplicationFocus(bool focused) {
            if (!booted) {
                return;
            }
            if (!focused) {
                LeaveForeground();
            } else {
                ReturnToForeground();
            }
        }
        // the transition into background: release touch state, write the
        // camera preferences, pause a local battle and keep the battle session
        private void LeaveForeground() {
            ReleasePointerGestures();
            FlushCameraPreferences();
            AutoPauseLocalBattle();
            KeepBattleSession();
        }
        private void ReturnToForeground() {
            RearmBattleLink();
            ResumeLocalBattleAfterBackground();
        }
        /// <summary>
        /// Cancels the roster and backpack drags. Each enabled BackpackPointerTarget is briefly
        /// disabled and re-enabled, which makes Unity run its OnDisable and OnEnable if it defines
        /// them. The held-pointer flags are then cleared.
        /// </summary>
        private void ReleasePointerGestures() {
            EndRosterPointer(Vector2.zero, true);
            EndBackpackDrag(Vector2.zero, true);
            if (canvas) {
                foreach (BackpackPointerTarget target in canvas.GetComponentsInChildren<BackpackPointerTarget>()) {
                    if (target.enabled) {
                        target.enabled = false;
                        target.enabled = true;
                    }
                }
            }
            backpackPointerHeld = bookPointerHeld = false;
        }
        private void OnApplicationQuit() {
            FlushCameraPreferences();
        }

        /// <summary>
        /// The seconds WaitForContentCheck spent before releasing the held texts.
        /// </summary>
        public static double LocalizationWaitSeconds { get; private set; }
        /// <summary>
        /// Runs once. The hold is placed before the async release starts, so no text request slips
        /// through before the check.
        /// </summary>
        private void BeginContentCheck() {
            if (contentCheckStarted) {
                return;
            }
            contentCheckStarted = true;
            ContentTestHooks.Apply();
            RiftText.Hold();                   // any texts asked meanwhile are filled later
            contentCheckClock = Stopwatch.StartNew();
            ReleaseLocalizationAfterCheck();
        }
        // Releases the held texts as soon as the catalog check is over, which can be before the
        // bounded wait in WaitForContentCheck ends; a failed check releases them too.
        private async void ReleaseLocalizationAfterCheck() {
            // An async void method must catch its own exceptions. On an exception, the hold stays,
            // and WaitForContentCheck's bounded wait releases the texts.
            try {
                await ContentPacks.ReadyAsync();
                ContentCheckSeconds = contentCheckClock.Elapsed.TotalSeconds;
                ReleaseLocalization("content check, " + ContentCheckSeconds.ToString("0.00") + " s");
            } catch (Exception error) {
                UnityEngine.Debug.LogException(error);
            }
        }
        /// <summary>
        /// Idempotent: whichever of the two release paths arrives second returns here. The log is
        /// written only in development builds.
        /// </summary>
        private void ReleaseLocalization(string why) {
            if (!RiftText.Held) {
                return;
            }
            RiftText.ReleaseHold();
            if (ContentLocation.Development) {
                UnityEngine.Debug.Log("[Content] startup: localization starts (" + why + ") at "
                    + (contentCheckClock?.Elapsed.TotalSeconds ?? 0.0).ToString("0.00")
                    + " s, catalog " + ContentCatalog.Status + ", texts asked meanwhile "
                    + RiftText.HeldRequests);
            }
        }
        private IEnumerator WaitForContentCheck() {
            // a bounded wait for the catalog check before the held texts are released
            Stopwatch waited = Stopwatch.StartNew();
            // Keeps waiting while the texts are held and either the basic wait hasn't run out, or
            // the catalog is updating within the longer update wait. With waits of 2 s and 8 s, an
            // update seen at 3 s extends the wait to 8 s. If the async release already happened,
            // the loop exits immediately and the release call does nothing.
            while (RiftText.Held && (waited.Elapsed.TotalSeconds < ContentCheckWaitSeconds
                                     || (ContentCatalog.Status == ContentCatalog.State.Updating
                                         && waited.Elapsed.TotalSeconds < ContentUpdateWaitSeconds))) {
                yield return null;
            }
            LocalizationWaitSeconds = waited.Elapsed.TotalSeconds;
            ReleaseLocalization("menu set-up, waited " + LocalizationWaitSeconds.ToString("0.00") + " s");
            BootStage("content check");
        }
        /// <summary>
        /// The `this &amp;&amp;` in each delegate makes it return false once this component is
        /// destroyed, rather than reading home from a dead object.
        /// </summary>
        private void InitializeContent() {
            HeroPreviewStage.AddressOf = SkinPreviewAddress;
            ContentLoadMonitor monitor = gameObject.AddComponent<ContentLoadMonitor>();
            monitor.inBattle = () => this && !home;
            ContentDownloader.InBattle = () => this && !home;
            ContentDownloader.Busy = monitor.Busy;
            PrepareContent();
        }
        /// <summary>
        /// The steps run in order: data loads only after the packs are ready, and prefetch and the
        /// pending locale selection follow the data. If the packs are not ready, nothing else runs.
        /// </summary>
        private async void PrepareContent() {
            try {
                if (!await ContentPacks.ReadyAsync()) {
                    return;
                }
                await ContentData.LoadAsync();
                ContentData.StartPrefetch();
                await RiftLocaleSelection.ResumePendingAsync();
            } catch (Exception error) {
                UnityEngine.Debug.LogException(error);
            }
        }

        // starts the background pack prefetch once the packs are ready, at most once
        private async void StartContentPrefetch() {
            try {
                // PrefetchStarted keeps a second call from starting another prefetch.
                if (await ContentPacks.ReadyAsync() && !ContentPacks.PrefetchStarted) {
                    ContentPacks.StartBackgroundPrefetch();
                }
            } catch (Exception error) {
                UnityEngine.Debug.LogException(error);
            }
        }
        // remembers who stopped an enemy, for the colour of its stars
        private void NoteStop(int enemy, Color color, bool roots) {
            // A new stop replaces the previous source for that enemy. The simulation timestamp is
            // matched against the stun in SyncCrowdControl and dropped after 3 s.
            stopSources[enemy] = (color, roots, state.time);
        }

        // the marks stay hidden until the attack has landed or the hold runs out
        private void HoldMarks(IEnumerable<int> enemies, Func<bool> landed) {
            // Enemies that already show a cage are not held, so visuals already on screen aren't
            // blanked.
            foreach (int uid in enemies) {
                // an actor that carries no cage yet waits for the attack to land
                if (!actors.TryGetValue(uid, out ActorView view) || !view
                    || !view.GetComponent<CrowdControlView>()) {
                    // The hold ends when landed() reports true or 1.5 s of Unity time passes,
                    // whichever comes first.
                    markHolds[uid] = (landed, Time.time + 1.5f);
                }
            }
        }

        // a full-duration chill the ultimate just laid (freshly entered or
        // refreshed) - repeats wait only for their star, not their chill
        private List<int> FreshlySlowed(Player p, Hero hero) {
            // An enemy counts when its ultimate-slot (slot 2) slow from this hero still has almost
            // the full duration left. The duration is the shorter of duration and a non-negative
            // bossDuration, minus 0.05 s. With duration 4, bossDuration 2 and time 10, an expiry
            // of 11.98 qualifies and one at 11.5 does not.
            var cfg = Catalog.Hero(hero.id).ultimateSkill;
            var fresh = new List<int>();
            foreach (Enemy enemy in p.enemies) {
                foreach (EnemyStatus status in enemy.statuses) {
                    if (status.kind == AbilityKind.Slow && status.source == hero.uid
                        && status.slot == 2) {
                        if (status.expires > state.time + Mathf.Min(cfg.duration,
                            cfg.bossDuration >= 0f ? cfg.bossDuration : cfg.duration) - 0.05f) {
                            fresh.Add(enemy.uid);
                            // The break keeps each enemy in the list at most once.
                            break;
                        }
                    }
                }
            }
            return fresh;
        }
        /// <summary>
        /// True while the enemy's marks are still being held back by HoldMarks.
        /// </summary>
        public bool MarksHeld(int enemy) => markHolds.ContainsKey(enemy);
        // frost, stars and poison around every actor, driven by live simulation state
        private void SyncCrowdControl(Player p) {
            // Without simulation state, there is nothing to sample and nothing to prune.
            if (state == null) {
                return;
            }
            // With status display off, no view is sampled, but the pruning below still runs.
            bool showStatus = BattlePreferences.ShowEnemyStatus;
            foreach (Enemy enemy in p.enemies) {
                ActorView view;
                if (showStatus && actors.TryGetValue(enemy.uid, out view) && view) {
                    // Dead enemies and expired effects contribute nothing.
                    float slow = enemy.hp > 0f && enemy.slowUntil > state.time ? enemy.slowPower : 0f;
                    bool stopped = enemy.hp > 0f && enemy.stoppedUntil > state.time;
                    EnemyStatus poison = enemy.hp > 0f ? PoisonOf(enemy) : null;
                    bool poisoned = poison != null;
                    // attack marks still in their wind-up or unlanded
                    if (markHolds.TryGetValue(enemy.uid, out var hold)) {
                        // Once the attack lands or the hold runs out, the hold is removed and the
                        // real values show this same frame.
                        if (hold.landed() || Time.time > hold.until) {
                            markHolds.Remove(enemy.uid);
                        } else {
                            slow = 0f;          // keep everything hidden
                            stopped = false;
                            poisoned = false;
                        }
                    }
                    // A view that already has a cage is still sampled with zero values, so it can
                    // be updated to empty.
                    if (slow <= 0f && !stopped && !poisoned && !view.GetComponent<CrowdControlView>()) {
                        continue;               // un-cooled, un-stunned and un-marked - no cage
                    }
                    Color tint = FrostColor(p, enemy, out float tintWeight);
                    Color stopColor = NeutralStars;
                    bool stopRoots = false;
                    // The stars take the source's colour only when the stop was noted at or before
                    // now (1 ms tolerance) and the stun ends within 1.6 s of that note. Noted at
                    // 10.0 with stoppedUntil 11.5 gives 1.5, so the colour is used. A stun
                    // extended to 12.0 gives 2.0 and falls back to neutral stars.
                    if (stopped && stopSources.TryGetValue(enemy.uid, out var src)
                        && src.born <= state.time + 0.001f
                        && enemy.stoppedUntil - src.born <= 1.6f) {
                        stopColor = src.color;
                        stopRoots = src.roots;
                    }
                    Color poisonColor = Color.clear;
                    if (poisoned) {
                        // tinted by the hero who laid it
                        Hero owner = p.heroes.Find(h => h.uid == poison.source);
                        poisonColor = owner != null ? UltimateColor(p, owner, UltFx.Soul) : UltFx.Soul;
                    }
                    CrowdControlView.Sample(view, slow, tint, tintWeight, stopped,
                        stopColor, stopRoots, poisoned, poisonColor);
                }
            }
            // forget holds of enemies that are gone or whose hold ran out,
            // and stop sources older than three seconds
            if (markHolds.Count > 0) {
                List<int> stale = null;
                foreach (var hold in markHolds) {
                    // Holds are dropped when their enemy is gone or their Unity-time limit has
                    // passed. Keys are gathered first because the dictionary can't change during
                    // enumeration.
                    if (!p.enemies.Exists(e => e.uid == hold.Key) || Time.time > hold.Value.until) {
                        (stale ?? (stale = new List<int>())).Add(hold.Key);
                    }
                }
                if (stale != null) {
                    foreach (int uid in stale) {
                        markHolds.Remove(uid);
                    }
                }
            }
            if (stopSources.Count > 0) {
                List<int> staleStops = null;
                foreach (var item in stopSources) {
                    // Stop sources expire after 3 s of simulation time, unlike mark holds, which
                    // use Unity time.
                    if (state.time - item.Value.born > 3f) {
                        (staleStops ??= new List<int>()).Add(item.Key);
                    }
                }
                if (staleStops != null) {
                    foreach (int uid in staleStops) {
                        stopSources.Remove(uid);
                    }
                }
            }
        }

        // the longest-running active poison
        private EnemyStatus PoisonOf(Enemy e) {
            EnemyStatus best = null;
            foreach (EnemyStatus status in e.statuses) {
                // A poison whose expiry equals the current time still counts. Among equal
                // expiries, the first one found is kept.
                if (status.kind != AbilityKind.Poison || status.expires < state.time) {
                    continue;
                }
                if (best == null || status.expires > best.expires) {
                    best = status;
                }
            }
            return best;
        }
    }
}
