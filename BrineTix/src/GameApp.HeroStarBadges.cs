/*
 * Draws star badges above the viewed player's on-board heroes each frame, runs one-time tips shown
 * after the tutorial, switches between the login, home and codex screens, and opens matchmaking or
 * private-match connections. LateUpdate decides whether world overlays may show, then builds the
 * shared layer once and updates one badge per hero. It projects each hero's bounds to the screen
 * and pushes badges upward so they do not overlap boss badges or each other, then destroys badges
 * whose hero is gone. Hints are picked at most once per device through PlayerPrefs and painted as
 * a non-blocking tutorial frame. The queue and private-match entry points reset per-session fields
 * before connecting with a JSON request.
 */
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Diagnostics;
using BrineTix.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix {
  public sealed partial class GameApp : MonoBehaviour {
    /// <summary>
    /// Builds one hero's badge. It is anchored at the canvas centre with a bottom-centre pivot, so
    /// anchoredPosition later marks the bottom middle of the bar. Images do not take raycasts, so
    /// the badge never blocks input. The charge bar is created with a zero-width fill and gets its
    /// real size and position in LateUpdate.
    /// </summary>
    HeroStarBadge CreateHeroStarBadge(int uid) {
      var barRect = HudBox("World hero stars " + uid, heroStarsLayer, 0, 0, 1, 22, new Color(0.025f, .06f, .075f, .86f));
      barRect.anchorMax = barRect.anchorMin = new Vector2(.5f, .5f);
      barRect.pivot = new Vector2(.5f, 0);
      barRect.GetComponent<Image>().raycastTarget = false;
      var barOutline = barRect.gameObject.AddComponent<Outline>();
      barOutline.effectColor = new Color(0.8f, .68f, .4f, .5f);
      barOutline.effectDistance = new Vector2(1, -1);
      var badge = new HeroStarBadge { rect = barRect };
      // Stars start 5 px from the left and are 17 px apart. LateUpdate always reads indexes 0 to
      // 3, so this array needs at least four slots.
      for (var i = 0; i < badge.stars.Length; i++) badge.stars[i] = CardSymbol("World star " + i, barRect, HeroPanelIcon.Symbol.Star, 5 + i * 17, 3, 16, 16, Gold).gameObject;
      badge.charge = HudBox("Ultimate charge", barRect, 0, 0, 44, 5, new Color32(41, 51, 58, 255));
      badge.charge.GetComponent<Image>().raycastTarget = false;
      badge.chargeFill = HudBox("Ultimate charge fill", badge.charge, 0, 0, 0, 5, new Color32(216, 184, 90, 255));
      badge.chargeFill.GetComponent<Image>().raycastTarget = false;
      return badge;
    }
    void LateUpdate() {
      if (!booted) return;
      UpdateBattleEmotes();

      // Overlays show only with a canvas and 3D camera, outside home, in a started match with a
      // viewed player, and with no modal open. After the match ends, the final result must be
      // acknowledged first.
      var stars = !!canvas && !!camera3d && !home && started && ViewedPlayer != null && (state.phase != "ended" || finalResultAcknowledged) && modal == null;
      // Boss and treasurer indicators get the flag before the early return, so they also hide when
      // it is false.
      UpdateBossIndicators(stars);
      UpdateTreasurerIndicators(stars);
      if (heroStarsLayer) heroStarsLayer.gameObject.SetActive(stars);
      if (!stars) return;
      // The layer is created lazily on the first visible frame. As the first sibling it draws
      // behind the rest of the canvas, and its CanvasGroup stops it from catching clicks.
      if (!heroStarsLayer) {
        heroStarsLayer = new GameObject("World hero stars", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
        heroStarsLayer.SetParent(canvas.transform, false);
        heroStarsLayer.SetAsFirstSibling();
        heroStarsLayer.anchorMin = Vector2.zero;
        heroStarsLayer.anchorMax = Vector2.one;
        heroStarsLayer.offsetMin = heroStarsLayer.offsetMax = Vector2.zero;
        var group = heroStarsLayer.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
      }
      visibleStarHeroes.Clear();
      placedStarBadges.Clear();
      // Visible boss badges are reserved first as obstacles, padded 2 px on every side. Their
      // anchored position is treated as bottom-centre, the same as star badges.
      foreach (var badge in bossBadges.Values) if (badge.rect && badge.rect.gameObject.activeInHierarchy) placedStarBadges.Add(new Rect(badge.rect.anchoredPosition.x - badge.rect.rect.size.x * .5f - 2, badge.rect.anchoredPosition.y - 2, badge.rect.rect.size.x + 4, badge.rect.rect.size.y + 4));
      foreach (var hero in ViewedPlayer.heroes) {
        // Benched heroes and heroes without a live actor are not added to visibleStarHeroes, so
        // the cleanup at the end destroys their badge.
        if (hero.bench || !actors.TryGetValue(hero.uid, out var actor) || !actor) continue;
        visibleStarHeroes.Add(hero.uid);
        if (!heroStarBadges.TryGetValue(hero.uid, out var badge)) {
          badge = CreateHeroStarBadge(hero.uid);
          heroStarBadges.Add(hero.uid, badge);
        }
        // The shown star count is clamped to 1 to 4. For example, stars 0 shows one star and stars
        // 6 shows four.
        var count = Mathf.Clamp(hero.stars, 1, 4);
        var def = Catalog.Hero(hero.id);
        var skill = SkillPresentation.Get(def, SkillSlot.Ultimate);
        // The charge bar appears only when the hero has an ultimate skill and enough stars to
        // unlock it.
        var charged = skill != null && hero.stars >= SkillPresentation.UnlockStars(def, SkillSlot.Ultimate);
        float chargeWidth = Mathf.Max(12, ultimateChargeSize.x), chargeHeight = Mathf.Max(2, ultimateChargeSize.y);
        // Width fits both the star row and the padded charge bar. For example, 3 stars and no
        // charge gives max(9 + 51, 0) = 60 wide and 22 high. With charge, the height grows by
        // chargeHeight + 5.
        float width = Mathf.Max(9 + 17 * count, charged ? chargeWidth + 4 : 0), height = 22 + (charged ? chargeHeight + 5 : 0);
        badge.rect.sizeDelta = new Vector2(width, height);
        for (var starIndex = 0; starIndex < 4; starIndex++) {
          badge.stars[starIndex].SetActive(starIndex < count);
          ((RectTransform)badge.stars[starIndex].transform).anchoredPosition = new Vector2((width - 17 * count) * .5f + starIndex * 17, -3);
        }
        badge.charge.gameObject.SetActive(charged);
        if (charged) {
          // Centres the charge bar horizontally and places it at the badge's lower edge, below the
          // star row.
          badge.charge.anchoredPosition = new Vector2((width - chargeWidth) * .5f, -(height - chargeHeight - 2));
          badge.charge.sizeDelta = new Vector2(chargeWidth, chargeHeight);
          // The fill fraction is ultimateCharge divided by skill.every, clamped to 0..1. The
          // divisor is floored at 1 so a zero value cannot divide by zero. For example, charge 3
          // of every 6 on a 44 px bar fills 22 px.
          badge.chargeFill.sizeDelta = new Vector2(chargeWidth * Mathf.Clamp01((float)hero.ultimateCharge / Mathf.Max(1, skill.every)), chargeHeight);
        }
        var bounds = actor.visualBounds;
        // Grows the box by .12 per axis so the badge clears the model's silhouette.
        bounds.Expand(.12f);
        var mn = new Vector2(float.MaxValue, float.MaxValue);
        var mx = -mn;
        var visible = true;
        for (var corner = 0; corner < 8; corner++) {
          // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z. For example, corner 5
          // (binary 101) is +x, -y, +z, so the loop covers all eight corners.
          var local = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
          var screen = camera3d.WorldToScreenPoint(actor.transform.TransformPoint(local));
          // If any corner is behind the camera, its projected point is not usable, so the badge is
          // hidden.
          if (screen.z <= 0) visible = false;
          mn = Vector2.Min(mn, screen); mx = Vector2.Max(mx, screen);
        }
        // Also hides the badge when the projected screen box lies wholly outside the screen.
        visible &= mx.x >= 0 && mn.x <= Screen.width && mx.y >= 0 && mn.y <= Screen.height;
        badge.rect.gameObject.SetActive(visible);
        if (visible) {
          // The badge is anchored at the top-centre of the projected box. An overlay canvas needs
          // a null camera for the conversion, while other modes use the canvas camera.
          RectTransformUtility.ScreenPointToLocalPointInRectangle(heroStarsLayer, new Vector2((mn.x + mx.x) * .5f, mx.y), canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, out var point);
          point.y += Mathf.Max(0, heroIndicatorGap);
          var localBounds = new Rect(point.x - badge.rect.rect.width * .5f, point.y, badge.rect.rect.width, badge.rect.rect.height + 3);
          // Moving above one rect can create a new overlap with an earlier one. So passes repeat,
          // up to one per reserved rect, and stop early once a pass moves nothing.
          for (var pass = 0; pass < placedStarBadges.Count; pass++) {
            var changed = false;
            foreach (var placed in placedStarBadges) if (localBounds.Overlaps(placed)) { localBounds.y = placed.yMax + 2; changed = true; }
            if (!changed) break;
          }
          placedStarBadges.Add(localBounds);
          badge.rect.anchoredPosition = new Vector2(point.x, localBounds.y);
        }
      }
      // Removals are gathered first because removing from heroStarBadges while enumerating it
      // would throw.
      removedStarHeroes.Clear();
      foreach (var pair in heroStarBadges) if (!visibleStarHeroes.Contains(pair.Key)) removedStarHeroes.Add(pair.Key);
      // Destroy takes effect at the end of the frame, so the badge is also deactivated at once to
      // drop it from this frame's canvas.
      foreach (var uid in removedStarHeroes) { heroStarBadges[uid].rect.gameObject.SetActive(false); Destroy(heroStarBadges[uid].rect.gameObject); heroStarBadges.Remove(uid); }
    }
    string laterHint { get { return notices.Hint; } }
    /// <summary>
    /// Each hint id has its own PlayerPrefs flag, so a seen hint stays seen across matches on this
    /// device.
    /// </summary>
    static bool HintSeen(string id) { return PlayerPrefs.GetInt("tutorial.hint." + id, 0) == 1; }
    static void MarkHint(string id) { PlayerPrefs.SetInt("tutorial.hint." + id, 1); PlayerPrefs.Save(); }
    void UpdateLaterHints() {
      var me = Me;
      // Hints are hidden for spectators, after the match ends, before the device tutorial is done,
      // while settings are open, or while the link is lost.
      if (me == null || IsSpectating || state.phase == "ended" || !AccountClient.TutorialDoneOnDevice || settingsOpen) { HideLaterHint(); return; }
      if (LinkLost) { HideLaterHint(); return; }
      // The key changes per room or training seed. The HP baseline is then reset so the leak hint
      // does not compare against the previous match's HP.
      var match = (online ? roomCode : "training") + ":" + state.seed;
      if (match != laterHintMatch) { laterHintMatch = match; laterHintHp = me.hp; }
      // A new hint is picked only when none is active. laterHintHp is updated after the pick, so
      // the leak check compares against the previous frame's HP.
      if (laterHint == "") PickLaterHint(me);
      laterHintHp = me.hp;
      if (laterHint == "") { HideLaterHint(); return; }
      if (notices.HintExpired(Time.unscaledTime)) { CloseLaterHint(); return; }
      // The frame has no dim and does not block input, so play continues while the hint is shown.
      var f = new TutorialFrame { dim = 0, block = false, skip = false, closable = true };
      switch (laterHint) {
        case "copies":
          f.text = RiftText.Get("tutorial.hint.copies", 3);
          // Highlights the enemy stored when the copies hint was picked. If that enemy is no
          // longer in the list, there is no glow.
          var enemy = me.enemies.Find(item => item.uid == laterHintEnemy);
          var target = enemy == null ? null : TutorialHeroRect(enemy.uid, .1f);
          if (target != null) f.glows.Add(target.Value);
          break;
        case "upgrade":
          f.text = RiftText.Get("tutorial.hint.upgrade");
          // The upgrade button glow and the plate placement inside the tavern apply only while the
          // tavern is open.
          var button = tavernOpen ? TutorialUiRect("Tavern upgrade") : null; if (button != null) f.glows.Add(button.Value);
          var window = tavernOpen ? TutorialUiRect("Tavern window") : null;
          if (window != null) GuildHintPlace(f, window.Value);
          break;
        case "leak": f.text = RiftText.Get("tutorial.hint.leak"); var pair = TutorialPair("HP icon", "HP value"); if (pair != null) f.glows.Add(pair.Value); break;
        case "crystal": f.text = RiftText.Get("tutorial.hint.crystal"); var cpair = TutorialPair("HP icon", "HP value"); if (cpair != null) f.glows.Add(cpair.Value); break;
      }
      PaintTutorial(f);
    }
    void PickLaterHint(Player me) {
      var fire = "";
      // Checks run in a fixed priority and at most one hint fires per call: copies (any enemy with
      // a hero id), crystal (HP from 1 to 10), leak (HP fell since the last frame), then upgrade
      // (tavern open during prep, tier below 5, gold covering the cost).
      if (!HintSeen("copies") && me.enemies.Any(e => !string.IsNullOrEmpty(e.heroId))) { fire = "copies"; laterHintEnemy = me.enemies.First(e => !string.IsNullOrEmpty(e.heroId)).uid; }
      else if (!HintSeen("crystal") && me.hp > 0 && me.hp <= 10) fire = "crystal";
      else if (!HintSeen("leak") && laterHintHp > me.hp) fire = "leak";
      else if (!HintSeen("upgrade") && tavernOpen && state.phase == "prep" && me.tavern < 5 && me.gold >= Relics.TavernCost(me)) fire = "upgrade";
      if (fire == "") return;
      // The hint is marked seen as soon as it is shown, so it never fires again on this device
      // even if it is dismissed right away.
      MarkHint(fire);
      notices.ShowHint(fire, Time.unscaledTime, 6);
    }
    void CloseLaterHint() {
      // Does nothing while a guided tutorial step is running, so that step's frame stays up.
      if (tutorialStep > 0) return;
      notices.CloseHint();
      laterHintEnemy = -1;
      HideLaterHint();
    }
    void GuildHintPlace(TutorialFrame f, Rect window) {
      // The plate scale follows the window height, clamped to the range 80 to 168 and divided by
      // 168. For example, height 400 gives 74.5, clamped to 80, so the scale is about .48. Height
      // 900 gives 177.7, clamped to 168, so the scale is 1.
      var scale = Mathf.Clamp(window.height * .20631067f - 8, 80, 168) / 168;
      f.plateScale = scale;
      // The plate sits 16 scaled px in from the window's left edge and 4 px below its top, at 660
      // by 168 scaled.
      f.place = new Rect(window.xMin + 16 * scale, window.yMax - 4 - 168 * scale, 660 * scale, 168 * scale);
    }
    /// <summary>
    /// The active hint notice is closed only at home or with no state. Otherwise only the tutorial
    /// root is hidden, and the hint's expiry still applies.
    /// </summary>
    void HideLaterHint() { if (tutorialStep > 0 || !tutorialRoot) return; if (laterHint != "") { if (home || state == null) notices.CloseHint(); } tutorialRoot.gameObject.SetActive(false); }
    void InitializeAccount() {
      account = gameObject.AddComponent<AccountClient>();
      account.Initialize();
      AccountClient.FeedbackMatch = FeedbackMatchContext;
      ErrorReporter.ScreenContext = ErrorScreenContext;
      gameObject.AddComponent<ErrorReporterPump>();
      // Account changes rebuild home only while home is shown and no modal is open, so an open
      // dialog is not torn down.
      account.Changed += () => { if (home && !modal) BuildHome(); };
      InitializeGroup();
      BindBalanceUpdates();
    }
    /// <summary>
    /// Prefers a loaded preview model. That model's materials are left untouched and only its skin
    /// field is set. The generated hero model gets skin materials applied instead.
    /// </summary>
    ActorView SkinActor(string heroId, string skinId) {
      var definition = Catalog.Hero(heroId); if (definition == null) return null;
      var skin = EffectiveSkin(definition, skinId);
      var actor = new GameObject("Skin preview " + heroId + "|" + skin).AddComponent<ActorView>();
      var preview = PreviewModels.Loaded(SkinPreviewAddress(heroId, skinId));
      actor.Setup(preview ?? HeroModel(definition, skin), WorldArt.RaceColor(definition.race), 1.8f, false); Decorate(actor, definition, 1);
      if (preview) actor.skin = skin; else ApplySkinMaterials(actor, definition, skin); return actor;
    }
    string SkinPreviewAddress(string heroId, string skinId) {
      var definition = Catalog.Hero(heroId); if (definition == null) return "";
      skinId = EffectiveSkin(definition, skinId);
      var skin = BalanceAssetLibrary.FindSkin(skinId); var hero = BalanceAssetLibrary.Find(heroId);
      // Uses the skin asset's preview model. The hero's own preview is used only when the
      // effective skin id is empty. Otherwise the result is empty, and a null path is also turned
      // into "".
      var path = skin ? skin.previewModel : string.IsNullOrEmpty(skinId) && hero ? hero.previewModel : "";
      return path ?? "";
    }
    void EnsureHomeBackdrop() {
      if (homeBackdrop) return;
      var root = new GameObject("Castle home background", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter)).GetComponent<RectTransform>();
      root.SetParent(canvas.transform, false); root.SetAsFirstSibling(); root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero;
      var image = root.GetComponent<RawImage>(); image.texture = Resources.Load<Texture2D>("UI/Home/castle-home"); image.raycastTarget = false;
      // EnvelopeParent fills the screen and crops the overflow. If the texture fails to load, it
      // falls back to a 16:9 ratio.
      var fitter = root.GetComponent<AspectRatioFitter>(); fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; fitter.aspectRatio = image.texture ? (float)image.texture.width / image.texture.height : 16f / 9;
      homeBackdrop = root.gameObject;
    }
    void BuildStartScreen() {
      // A pending guest refusal is read and cleared first, then shown on the welcome screen, so it
      // appears only once.
      if (account != null && account.GuestRefusal != "") { var refusal = account.GuestRefusal; account.ClearGuestRefusal(); OpenWelcome(); loginScreen.ShowGuestError(refusal); return; }
      // The entry gate stays set, so later BuildHome calls keep returning to the login screen
      // until EnterMainMenu clears it.
      if (entryGate || (account != null && account.DeletionPending)) { entryGate = true; BuildEntryScreen(); return; }
      HideLoginScreen(); home = true;
      // Heavy teardown runs only when the home screen is not already showing. The screen is
      // spawned and wired once, then reactivated.
      if (!mainScreen || !mainScreen.gameObject.activeSelf) {
        ResetLootPresentation(); ApplyPresentation(); ClearUI();
        if (world) world.gameObject.SetActive(false);
        if (homeBackdrop) homeBackdrop.SetActive(false);
        if (!mainScreen) {
          mainScreen = BrineTix.UI.PhoneLayout.Spawn(Resources.Load<GameObject>("UI/Toolkit/Home/HomeScreen"), transform).GetComponent<BrineTix.UI.HomeScreenController>();
          mainScreen.Initialize(account,
            (index, ai, difficulty, count) => { mapIndex = index; trainingWithAI = ai; trainingBotDifficulty = difficulty; trainingPlayerCount = count; Training(); }, OpenHomeCodex, OpenHomeEmail, () => { ClearSearchPenalty(); entryGate = true; BuildHome(); }, LeavePrivateLobby, QueueMatch, CancelQueue, SkinPortrait, SkinActor);
          mainScreen.AccountDeleted += OnAccountDeleted; mainScreen.CancelGroupSearch = CancelGroupSearch;
          mainScreen.SoloSearching = () => Searching && groupSearch == "";
          mainScreen.GroupSearchHere = groupSearch != "";
          mainScreen.MatchAnswered = AnswerMatch;
          mainScreen.SearchPenaltyUntil = searchPenaltyUntil; mainScreen.QueueCasual = QueueCasual;
        } else mainScreen.gameObject.SetActive(true);
      }
      // The uGUI canvas is disabled while the toolkit home screen is up, and the Hide methods turn
      // it back on.
      mainScreen.BindTutorial(StartTutorialFromMenu); canvas.enabled = false;
      mainScreen.RefreshAccount(); RememberHomeStatus(); StartContentPrefetch();
    }
    /// <summary>
    /// The status key joins readiness, busy state and nickname, so a change in any of them changes
    /// the key.
    /// </summary>
    void RememberHomeStatus() { homeStatusKey = account?.Ready + "" + account?.Busy + account?.Nickname; }
    void HideLoginScreen() { if (loginScreen) loginScreen.gameObject.SetActive(false); if (canvas) canvas.enabled = true; }
    void HideMainScreen() { if (mainScreen) mainScreen.gameObject.SetActive(false); if (canvas) canvas.enabled = true; }
    void BuildEntryScreen() {
      home = true; HideMainScreen();
      if (!loginScreen || !loginScreen.gameObject.activeSelf) {
        ApplyPresentation(); ClearUI(); if (world) world.gameObject.SetActive(false); if (homeBackdrop) homeBackdrop.SetActive(false);
        if (!loginScreen) loginScreen = BrineTix.UI.PhoneLayout.Spawn(Resources.Load<GameObject>("UI/Toolkit/Login/LoginScreen"), transform).GetComponent<BrineTix.UI.LoginScreenController>();
        else loginScreen.gameObject.SetActive(true);
        // Initialize runs on every show so the continue callback is reset to EnterMainMenu.
        // OpenHomeEmail overrides it with its own Back.
        loginScreen.Initialize(account, EnterMainMenu);
      }
      canvas.enabled = false; loginScreen.RefreshAccount(); RememberHomeStatus();
    }
    void EnterMainMenu() { entryGate = false; HideLoginScreen(); if (TutorialOnEntry()) return; BuildHome(); }
    void OnAccountDeleted(string at) { entryGate = true; BuildHome(); loginScreen.ShowDeletionNotice(RiftText.Get("battle.home.deletion", AccountClient.DeletionDate(at))); }
    void OpenWelcome() { entryGate = true; CloseModal(); BuildEntryScreen(); loginScreen.Initialize(account, EnterMainMenu); loginScreen.ShowGuest(); }
    void OpenHomeEmail(bool link) {
      entryGate = true; BuildEntryScreen(); loginScreen.Initialize(account, Back); loginScreen.ShowEmailFlow(link, Back);
      // Back returns from the email flow to the home screen with the account panel open.
      void Back() { entryGate = false; HideLoginScreen(); BuildHome(); mainScreen.ShowAccount(); }
    }
    void OpenHomeCodex() { HideMainScreen(); EnsureHomeBackdrop(); homeBackdrop.SetActive(true); OpenHeroBook(0); }
    void HomeMessage(string title, string text) { if (mainScreen && mainScreen.gameObject.activeSelf) mainScreen.ShowMessage(title, RiftText.Get("battle.home.brand"), text); }
    void OpenAccountSettings() { if (mainScreen && mainScreen.gameObject.activeSelf) mainScreen.ShowAccount(); }
    /// <summary>
    /// Training needs a nickname and is refused while in a group of two or more.
    /// </summary>
    void OpenTrainingSelection() { if (account != null && !account.HasNickname) { OpenWelcome(); return; } if (account != null && account.InGroup && account.Group.members.Length >= 2) { mainScreen.ShowError(RiftText.Get("battle.home.leave_group")); return; } mainScreen.ShowTraining(); }
    void ConnectPrivateMatch(string type, string code, int capacity) {
      if (!account.CanPrivateMatch) { HomeMessage(RiftText.Get("battle.home.offline_title"), RiftText.Get("battle.home.offline_body")); return; }
      // Maps an https endpoint to wss and any other scheme to ws. It then drops the old connection
      // and clears per-session fields before connecting.
      var uri = new UriBuilder(account.Endpoint); uri.Scheme = uri.Scheme == "https" ? "wss" : "ws"; server = uri.Uri.ToString(); viewedPlayerId = ""; ResetPlayersPanel(); network?.Dispose(); network = new OnlineClient(); online = true; started = false; firstHeroPlaced = false; movingUid = -1; ResetCameraGesture(); HideRange(); token = ""; queuedFormat = 0; cancelPending = false; rankedPlayers = 0;
      // Only a created lobby takes the arena picked on the home screen, and joins keep the current
      // map index.
      if (type == "create") mapIndex = mainScreen ? mainScreen.SelectedArena : 0;
      network.Connect(server, JsonUtility.ToJson(new Request { type = type, name = account.Nickname, code = code, capacity = capacity, map = mapIndex, mapVersion = MapCatalog.Version, balanceVersion = Balance.Version, accessToken = account.AccessToken }));
    }
    void QueueMatch(int players) { QueueMatch(players, "", "ranked"); }
    void QueueMatch(int players, string searchId, string kind) {
      // Ranked checks CanRanked and solo casual checks CanCasual. Group searches and any other
      // kind check CanPrivateMatch.
      if (!(kind == "ranked" ? account.CanRanked : kind == "casual" && searchId == "" ? account.CanCasual : account.CanPrivateMatch)) { HomeMessage(RiftText.Get("battle.home.offline_title"), RiftText.Get("battle.home.offline_body")); return; }
      var uri = new UriBuilder(account.Endpoint); uri.Scheme = uri.Scheme == "https" ? "wss" : "ws"; server = uri.Uri.ToString(); viewedPlayerId = ""; ResetPlayersPanel(); network?.Dispose(); network = new OnlineClient(); online = true; started = false; firstHeroPlaced = false; movingUid = -1; ResetCameraGesture(); HideRange(); token = ""; nextReconnect = 0; queuedFormat = players; queuedCasual = kind == "casual"; cancelPending = false; rankedPlayers = 0; queueCancelDeadline = 0; queueHeardAt = Time.unscaledTime; queueHeard = heartbeatLate = searchCancelledInBackground = rearmCancel = false;
      // The mode is sent only for solo searches. A group search is identified by its group id
      // instead.
      network.Connect(server, JsonUtility.ToJson(new Request { type = "queue", capacity = players, mapVersion = MapCatalog.Version, balanceVersion = Balance.Version, accessToken = account.AccessToken, group = searchId, mode = searchId == "" ? kind : "" }));
    }
    void CancelQueue() {
      // cancelPending stops duplicate cancel sends. Without a connection, the queue is left
      // locally at once, and otherwise the server gets 3 seconds to answer.
      if (cancelPending) return;
      if (network == null || !network.Connected) { LeaveQueue(null); return; }
      cancelPending = true; queueCancelDeadline = Time.unscaledTime + 3; network.Send(new Request { type = "cancel" });
    }
    void LeaveQueue(string message = null) {
      // A cancel that happened in the background takes priority over the passed message as the
      // toast text.
      var toast = searchCancelledInBackground ? BackgroundNotice : message;
      searchCancelledInBackground = false;
      SetGroupSearch("");
      network?.Dispose(); network = null; state = null; online = false; started = false; token = ""; queuedFormat = 0; cancelPending = false; queueCancelDeadline = 0; heartbeatLate = false; nextReconnect = 0; ClearMatchFound(); if (mainScreen) mainScreen.SoloSearchEnded();
      if (toast != null) Toast(toast, null, false);
    }
    /// <summary>
    /// A search is in progress while a format is queued and no match token has arrived yet.
    /// </summary>
    bool Searching { get { return queuedFormat > 0 && token == ""; } }
    void QueueCasual(int players) { QueueMatch(players, "", "casual"); }
    /// <summary>
    /// The wording depends on whether the queue was ever heard from before the connection dropped.
    /// </summary>
    string QueueLostText { get { return queueHeard ? RiftText.Get("battle.queue.disconnected") : RiftText.Get("battle.queue.unreachable"); } }
  }
}
