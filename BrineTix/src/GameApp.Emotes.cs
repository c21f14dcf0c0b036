/*
 * Drives the battle emote feature: a 2×2 picker opened from the HUD, bubbles shown beside each
 * sender's row in the player list, and top and bottom strips that gather bubbles whose rows are
 * scrolled out of view. Sending goes through SendBattleEmote, which either sends a request when
 * online or calls ShowBattleEmote directly. UpdateBattleEmotes is the refresh pass: it positions
 * the picker and bubbles with PositionBattleEmote, expires old bubbles and hands hidden ones to
 * UpdateEmoteStrip. The methods share battleEmoteBubbles (one per sender), the nextBattleEmote
 * cooldown and the per-wave send counter, and ResetBattleEmotes clears all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrineTix {
  public sealed partial class GameApp {
    /// <summary>
    /// A second call while the picker is open closes it instead of opening another.
    /// </summary>
    void ToggleBattleEmotes() {
      if (battleEmotePicker) { CloseBattleEmotePicker(); return; }
      if (!CanUseBattleEmotes) return;
      EndRosterPointer(Vector2.zero, true);
      EndBackpackDrag(Vector2.zero, true);
      // Offline, the equipped slots are read from the profile once and then kept until
      // ResetBattleEmotes sets them back to null; online they are left as they are.
      if (battleEmoteSlots == null && !online)
        battleEmoteSlots = ProfileCatalog.EquippedEmotes(account?.Progress);
      EnsureBattleEmoteLayer();
      // A clear full-screen box stretched by its anchors sits behind the picker, so any tap
      // outside the picker lands on it.
      var dismiss = HudBox("Dismiss battle emotions", battleEmoteLayer, 0, 0, ui.rect.width, ui.rect.height, Color.clear);
      dismiss.anchorMin = Vector2.zero; dismiss.anchorMax = Vector2.one;
      dismiss.offsetMin = dismiss.offsetMax = Vector2.zero;
      battleEmoteDismiss = dismiss.gameObject;
      var trigger = dismiss.gameObject.AddComponent<EventTrigger>();
      var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
      // The tap position is passed on so that a tap on another player's row can close the picker
      // and open that player at the same time.
      entry.callback.AddListener(data => DismissBattleEmotesAt(((PointerEventData)data).position));
      trigger.triggers.Add(entry);
      battleEmotePicker = EmoteFrame("Battle emotion picker", 280, true,
        out battleEmotePointer);
      // Slots form a 2×2 grid with a 130-unit step: column is slot % 2 and row is slot / 2, so
      // slot 3 sits at (146, 146).
      for (var slot = 0; slot < 4; slot++) {
        // The loop variable is copied because the click lambda would otherwise capture the shared
        // variable and see 4.
        var slotIndex = slot;
        // An empty id marks a slot with no emote; it gets no art and shows the localized empty
        // label instead.
        var id = BattleEmotes.Resolve(battleEmoteSlots, slot);
        var button = SkinButton("Battle emotion slot " + slot, battleEmotePicker,
          16 + slot % 2 * 130, 16 + slot / 2 * 130,
          118, 118, () => SendBattleEmote(slotIndex), "frame-slot",
          id != "");
        battleEmoteButtons[slot] = button;
        // Availability is remembered so UpdateBattleEmotes can re-enable the button after the
        // cooldown without resolving the slot again.
        battleEmoteAvailable[slot] = id != "";
        battleEmoteArt[slot] = id != "" ? EmoteArt(button.transform, id, 5,
          108) : null;
        if (id == "") HudText(button.transform, RiftText.Get("battle.emote.empty"), 4,
          40f, 110, 36, 17, Muted,
          TextAnchor.MiddleCenter);
      }
      // Positions the picker straight away; if the player's own row is not visible it closes again
      // here.
      UpdateBattleEmotes();
    }
    /// <summary>
    /// The picker always closes. The tap is forwarded only if it falls inside the player list, and
    /// the player's own row is skipped.
    /// </summary>
    void DismissBattleEmotesAt(Vector2 point) {
      CloseBattleEmotePicker();
      if (!playersViewport || !RectTransformUtility.RectangleContainsScreenPoint(
        playersViewport, point)) return;
      foreach (var pair in playerRows)
        if (pair.Key != playerId && RectTransformUtility.RectangleContainsScreenPoint(
          pair.Value.rect, point)) { WatchPlayer(pair.Key); return; }
    }
    void CloseBattleEmotePicker() {
      // SetActive(false) hides the object in this frame, because Unity's Destroy only takes effect
      // at the end of the frame.
      if (battleEmotePicker) { battleEmotePicker.gameObject.SetActive(false);
        Destroy(battleEmotePicker.gameObject); }
      if (battleEmoteDismiss) { battleEmoteDismiss.SetActive(false); Destroy(battleEmoteDismiss); }
      battleEmotePicker = battleEmotePointer = null; battleEmoteDismiss = null;
      // Button and art references are cleared so the refresh loop skips the destroyed slots.
      for (var slot = 0; slot < battleEmoteButtons.Length; slot++) {
        battleEmoteButtons[slot] = null; battleEmoteArt[slot] = null;
      }
    }
    /// <summary>
    /// Checks run in order: feature allowed, emotes left, the 2-second cooldown, a filled slot, and
    /// a connected network with no reconnect pending when online.
    /// </summary>
    void SendBattleEmote(int slot) {
      if (!CanUseBattleEmotes) return;
      // With none left this wave, a tap closes the picker without sending.
      if (BattleEmotesLeft == 0) { CloseBattleEmotePicker(); return; }
      if (Time.unscaledTime < nextBattleEmote) return;
      var id = BattleEmotes.Resolve(battleEmoteSlots, slot);
      if (id == "") return;
      if (online && (network == null || nextReconnect > 0)) return;
      // The cooldown starts before sending, so a second tap within 2 unscaled seconds is ignored
      // even when online.
      nextBattleEmote = Time.unscaledTime + 2;
      CloseBattleEmotePicker();
      // Online, only the slot index is sent and nothing is shown here; offline, the bubble is
      // shown at once.
      if (online) { network.Send(new Request { type = "emote", emoteSlot = slot }); return; }
      ShowBattleEmote(playerId, id);
    }
    void ShowBattleEmote(string sender, string id) {
      // Emotes are dropped outside a running match, for ids BattleEmotes does not know, and for
      // senders who are not in the current state's players.
      if (home || !started || state == null || state.phase == "ended" || !BattleEmotes.Known(id)
        || !state.players.Any(p => p.id == sender)) return;
      if (sender == playerId) {
        nextBattleEmote = Time.unscaledTime + 2;
        // The count restarts for each wave: in the same wave as the last send, 2 becomes 3; in a
        // new wave it resets to 1.
        battleEmotesSent = state.wave == battleEmoteWave ? battleEmotesSent + 1 : 1;
        battleEmoteWave = state.wave;
      } else if (!ShowOthersEmotes) return;
      EnsureBattleEmoteLayer();
      // Each sender has at most one bubble, so a new emote replaces the one still on screen.
      if (battleEmoteBubbles.TryGetValue(sender, out var old)) {
        old.rect.gameObject.SetActive(false); Destroy(old.rect.gameObject);
      }
      var rect = EmoteFrame("Battle emotion · " + sender, EmoteBubbleSize, false,
        out var pointer);
      var group = rect.gameObject.AddComponent<CanvasGroup>();
      // The bubble blocks no raycasts, so taps pass through to the rows underneath.
      group.interactable = false; group.blocksRaycasts = false;
      EmoteArt(rect, id, 5, 84);
      // Bubbles last 2 unscaled seconds; UpdateBattleEmotes removes them after that.
      battleEmoteBubbles[sender] = new EmoteBubble { rect = rect, pointer = pointer,
        sender = sender, id = id, expires = Time.unscaledTime + 2 };
    }
    // The server's per-wave cap is authoritative when it disagrees with the
    // client's wave counter.
    bool AcceptBattleEmoteError(string error) {
      // Only this exact message, and only while a state exists, is treated as the cap; any other
      // error returns false.
      if (error != "Не больше 3 эмоций за волну" || state == null) return false;
      // Marking 3 sent for the current wave makes the local count match the server's cap.
      battleEmoteWave = state.wave; battleEmotesSent = 3;
      return true;
    }
    /// <summary>
    /// Draws a round avatar: the outer cell is a circle with a 1.5 stroke border, and the inner
    /// crop is inset by 2 units and masked by an invisible circle, so the image is clipped round.
    /// </summary>
    void EmoteSenderPortrait(RectTransform parent, Player player, float x, float y, float size) {
      var cell = CardRect("Emotion sender", parent, x, y, size, size);
      var border = cell.gameObject.AddComponent<HeroCardSurface>();
      border.radius = size * 0.5f; border.stroke = 1.5f;
      border.top = border.bottom = new Color(0.018f, 0.055f, 0.085f, 1f);
      border.border = new Color(0.91f, 0.78f, 0.51f, 1f);
      border.raycastTarget = false;
      var crop = CardRect("Sender crop", cell, 2, 2,
        size - 4, size - 4);
      var maskSurface = crop.gameObject.AddComponent<HeroCardSurface>();
      maskSurface.radius = (size - 4) * 0.5f; maskSurface.stroke = 0;
      maskSurface.top = maskSurface.bottom = Color.white; maskSurface.raycastTarget = false;
      crop.gameObject.AddComponent<Mask>().showMaskGraphic = false;
      var image = CardRect("Sender avatar", crop, 0, 0,
        size - 4, size - 4)
        .gameObject.AddComponent<RawImage>();
      image.raycastTarget = false;
      // Remote profiles carry only ids. An unknown id falls back to the base
      // portrait instead of trying to open a missing bundled asset.
      var avatarId = player != null &&
        ProfileCatalog.Cosmetic("avatar", player.avatar) != null
        ? player.avatar : "avatar_1";
      image.texture = Resources.Load<Texture2D>("UI/Profile/" + avatarId);
      // Crop the texture into the circle; never stretch non-square art.
      var ratio = image.texture ? (float)image.texture.width / image.texture.height : 1;
      // The central square is kept: a 200×100 texture gives ratio 2 and uvRect (0.25, 0, 0.5, 1),
      // and a 100×200 texture gives (0, 0.25, 1, 0.5).
      image.uvRect = ratio > 1 ? new Rect((1 - 1 / ratio) * 0.5f, 0, 1 / ratio, 1)
        : new Rect(0, (1 - ratio) * 0.5f, 1, ratio);
    }
    // Places an emote to the right of the player list, level with the row; if
    // the row is scrolled out of view, returns the side it is hidden on instead.
    bool PositionBattleEmote(RectTransform rect, RectTransform pointer, string id, out int side) {
      side = 0; PlayerRow row;
      if (!playersPanel || !playersViewport || !playerRows.TryGetValue(id, out row))
        return false;
      var center = row.rect.TransformPoint(row.rect.rect.center);
      var local = playersViewport.InverseTransformPoint(center);
      var clip = playersViewport.rect;
      // The row is compared in viewport space: above yMax sets side -1, below yMin sets side 1.
      if (local.y > clip.yMax) side = -1; else if (local.y < clip.yMin) side = 1;
      if (side != 0) return false;
      playersPanel.GetWorldCorners(emoteCorners);
      // Gives the players panel's right edge as a distance from the left edge of the UI.
      var panelWidth = ui.InverseTransformPoint(emoteCorners[2]).x - ui.rect.xMin;
      var width = rect.rect.height;
      // The bubble sits 8 units right of the panel but never closer than 12 units to the right
      // screen edge.
      var x = Mathf.Min(panelWidth + 8, ui.rect.width - rect.rect.width - 12);
      // The lowest allowed top offset keeps the bubble above the reserved dock height, and never
      // above 12.
      var minY = Mathf.Max(12, ui.rect.height - DockReservedHeight - width - 8);
      // Measured downward from the top of the UI, matching the negative anchoredPosition y below.
      var centerY = ui.rect.yMax - ui.InverseTransformPoint(center).y;
      // The bubble is centred on the row where it can be: a row centre at 300 with a bubble height
      // of 100 gives 250, then clamped to 12..minY.
      var bubbleY = Mathf.Clamp(centerY - width * 0.5f, 12, minY);
      rect.anchoredPosition = new Vector2(x, -bubbleY);
      // Once the bubble is clamped, the pointer moves so it still aims at the row: row centre 20
      // with bubbleY 12 gives -7, which is raised to 12.
      pointer.anchoredPosition = new Vector2(-5, -Mathf.Clamp(centerY - bubbleY - 15,
        12, width - 42));
      return true;
    }
    // One strip per edge of the player list collects the emotes whose rows are
    // out of view; tapping the strip opens the newest sender, a cell its own.
    void UpdateEmoteStrip(EmoteStrip strip, List<EmoteBubble> hidden) {
      // An empty list or a missing viewport removes the strip.
      if (hidden.Count == 0 || !playersViewport) { DestroyEmoteStrip(strip); return; }
      playersViewport.GetWorldCorners(emoteCorners);
      var left = ui.InverseTransformPoint(emoteCorners[0]).x - ui.rect.xMin;
      var right = ui.InverseTransformPoint(emoteCorners[2]).x - ui.rect.xMin;
      var top = ui.rect.yMax - ui.InverseTransformPoint(emoteCorners[1]).y;
      var bottom = ui.rect.yMax - ui.InverseTransformPoint(emoteCorners[0]).y;
      var width = right - left - 16;
      // The top strip sits 6 units below the viewport top; the 58-unit-high bottom strip ends 6
      // units above the viewport bottom.
      var y = strip.side < 0 ? top + 6 : bottom - 58 - 6;
      // At least one cell is always allowed, even in a very narrow viewport.
      var cells = Mathf.Max(1, (int)((width - EmoteStripCells) / EmoteCellStep));
      // Newest first: the lead cell shows the most recent sender.
      hidden.Sort((a, b) => b.expires.CompareTo(a.expires));
      // The key changes whenever the cell count or any sender, id or expiry changes; an unchanged
      // key only moves the existing strip instead of rebuilding it.
      var key = cells + "|" + string.Join(",", hidden.Select(b =>
        b.sender + ":" + b.id + ":" + b.expires));
      if (strip.rect && strip.key == key) {
        strip.rect.anchoredPosition = new Vector2(left + 8, -y); return;
      }
      DestroyEmoteStrip(strip); strip.key = key;
      var frame = CardRect("Battle emotion strip " + (strip.side < 0 ? "top" : "bottom"),
        battleEmoteLayer, left + 8, y, width, 58);
      var surface = frame.gameObject.AddComponent<HeroCardSurface>();
      surface.radius = 14; surface.stroke = 2;
      surface.top = surface.bottom = new Color(0.018f, 0.055f, 0.085f, 0.97f);
      surface.border = new Color(0.91f, 0.78f, 0.51f, 1f);
      // After the sort, the first entry has the latest expiry, and since every bubble lasts 2
      // seconds that is the newest emote.
      var newest = hidden[0].sender;
      var openLatest = frame.gameObject.AddComponent<Button>();
      openLatest.transition = Selectable.Transition.None;
      openLatest.onClick.AddListener(() => ScrollToPlayerRow(newest));
      var pointer = CardRect("Emotion strip arrow", frame, 14, 20f,
        24, 18).gameObject.AddComponent<BattleEmotePointer>();
      pointer.SetSide(strip.side); pointer.raycastTarget = false;
      // When there are more bubbles than cells, the last cell is kept for a "+N" label: 4 cells
      // and 6 bubbles show 3 and "+3".
      var shown = hidden.Count > cells ? cells - 1 : hidden.Count;
      for (var i = 0; i < shown; i++) {
        var bubble = hidden[i]; var sender = bubble.sender;
        var item = CardRect("Emotion strip · " + sender, frame,
          EmoteStripCells + i * EmoteCellStep, 5,
          EmoteCell, EmoteCell);
        var itemSurface = item.gameObject.AddComponent<HeroCardSurface>();
        itemSurface.radius = 9; itemSurface.stroke = 1.5f;
        itemSurface.top = itemSurface.bottom = new Color(0.05f, 0.12f, 0.18f, 1f);
        itemSurface.border = new Color(0.91f, 0.78f, 0.51f, 1f);
        var openSender = item.gameObject.AddComponent<Button>();
        openSender.transition = Selectable.Transition.None;
        openSender.onClick.AddListener(() => ScrollToPlayerRow(sender));
        EmoteArt(item, bubble.id, 3, 42);
        // A sender missing from state gives null, which EmoteSenderPortrait turns into the base
        // avatar.
        EmoteSenderPortrait(item, state.players.FirstOrDefault(p => p.id == sender),
          -8, 26f, 24);
      }
      if (shown < hidden.Count)
        HudText(frame, "+" + (hidden.Count - shown), EmoteStripCells + shown * EmoteCellStep,
          5, EmoteCell, EmoteCell, 22, Gold, TextAnchor.MiddleCenter);
      strip.rect = frame;
    }
    void DestroyEmoteStrip(EmoteStrip strip) {
      if (strip.rect) { strip.rect.gameObject.SetActive(false); Destroy(strip.rect.gameObject); }
      // Clearing the key makes the next update build a new strip.
      strip.rect = null; strip.key = "";
    }
    // Scrolls the player list so the given player's row is centered; called
    // when an edge emote is selected.
    void ScrollToPlayerRow(string id) {
      if (!playersScroll || !playersContent || !playerRows.TryGetValue(id, out var row))
        return;
      var local = playersViewport.InverseTransformPoint(
        row.rect.TransformPoint(row.rect.rect.center));
      // The scroll range is the content height minus the viewport height, and never below 0.
      var maxY = Mathf.Max(0, playersContent.rect.height - playersViewport.rect.height);
      // Stopping the scroll's inertia keeps leftover motion from pulling the list away from the
      // target.
      playersScroll.StopMovement();
      var position = playersContent.anchoredPosition;
      // Content moves by the gap between the viewport centre and the row centre: a row at -150
      // with the viewport centre at -100 adds 50, clamped to 0..maxY.
      playersContent.anchoredPosition = new Vector2(position.x, Mathf.Clamp(
        position.y + playersViewport.rect.center.y - local.y, 0, maxY));
    }
    void UpdateBattleEmotes() {
      if (!battleEmoteLayer) return;
      var visible = CanUseBattleEmotes;
      if (!visible) CloseBattleEmotePicker();
      battleEmoteLayer.gameObject.SetActive(visible);
      // Moving the layer to the last sibling draws it above the rest of the HUD.
      if (visible) battleEmoteLayer.SetAsLastSibling();
      if (battleEmotePicker) {
        // The picker follows the player's own row and closes when that row scrolls out of view.
        if (!PositionBattleEmote(battleEmotePicker, battleEmotePointer, playerId,
          out _)) CloseBattleEmotePicker();
        else { var spent = BattleEmotesLeft == 0;
          for (var slot = 0; slot < battleEmoteButtons.Length; slot++) {
          if (!battleEmoteButtons[slot]) continue;
            // Once none are left, buttons stay tappable but grey, so a tap reaches SendBattleEmote
            // and closes the picker; otherwise a slot needs an emote, an elapsed cooldown and a
            // ready connection when online.
            battleEmoteButtons[slot].interactable = spent
              || battleEmoteAvailable[slot] && Time.unscaledTime >= nextBattleEmote
                && (!online || network != null && nextReconnect <= 0);
            battleEmoteButtons[slot].image.color = spent ? SpentEmote : Color.white;
            if (battleEmoteArt[slot]) battleEmoteArt[slot].color = spent
              ? SpentEmote : Color.white;
          }
        }
      }
      // These lists are reused on each pass, so they are emptied first.
      expiredEmotes.Clear(); hiddenAbove.Clear(); hiddenBelow.Clear();
      var otherEmotes = ShowOthersEmotes;
      var edgeEmotes = otherEmotes && ShowEdgeEmotes;
      foreach (var pair in battleEmoteBubbles) {
        var bubble = pair.Value;
        // A bubble is removed when it expires, when the match is left or ended, or when other
        // players' emotes are turned off and it is not the player's own.
        if (Time.unscaledTime >= bubble.expires || home || state == null ||
          state.phase == "ended" || !otherEmotes && pair.Key != playerId) {
          bubble.rect.gameObject.SetActive(false); Destroy(bubble.rect.gameObject);
          expiredEmotes.Add(pair.Key); continue;
        }
        var direction = 0;
        // The player's own bubble is hidden while the picker is open, because both are placed at
        // the same row.
        var visibleBubble = visible && !(battleEmotePicker && pair.Key == playerId) &&
          PositionBattleEmote(bubble.rect, bubble.pointer, pair.Key, out direction);
        bubble.rect.gameObject.SetActive(visibleBubble);
        // Bubbles whose rows are scrolled away go to a strip only when edge emotes are on.
        if (visible && edgeEmotes && direction != 0)
          (direction < 0 ? hiddenAbove : hiddenBelow).Add(bubble);
      }
      // Removal waits until after the loop because a Dictionary cannot be changed while it is
      // being enumerated.
      foreach (var id in expiredEmotes) battleEmoteBubbles.Remove(id);
      // Strip 0 holds rows hidden above the list, and strip 1 holds rows hidden below it.
      UpdateEmoteStrip(emoteStrips[0], hiddenAbove);
      UpdateEmoteStrip(emoteStrips[1], hiddenBelow);
    }
    void ResetBattleEmotes() {
      CloseBattleEmotePicker(); battleEmoteBubbles.Clear(); nextBattleEmote = 0;
      // Setting the wave to -1 makes the next own emote start the count at 1, and null slots make
      // the next offline toggle reload them from the profile.
      battleEmoteWave = -1; battleEmotesSent = 0; battleEmoteSlots = null;
      foreach (var strip in emoteStrips) DestroyEmoteStrip(strip);
      if (battleEmoteLayer) { battleEmoteLayer.gameObject.SetActive(false);
        Destroy(battleEmoteLayer.gameObject); }
      battleEmoteLayer = null;
    }
  }
}
