using System;
using System.Collections.Generic;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrineTix
{
public sealed partial class GameApp : MonoBehaviour
{
/// <summary>
/// Online speed follows the shared state, clamped to 1..4, and defaults to 1 without a state. The
/// tutorial always runs at 1.
/// </summary>
private int CombatSpeed => online ? Mathf.Clamp(state?.speed ?? 1, 1, 4) : (TutorialActive ? 1 : trainingSpeed);

// Dev: freeze/restore local combat clocks without changing server-authoritative multiplayer pace.
void UpdateTrainingClock() => Time.timeScale = online ? (!home && started && state != null && state.phase == "combat" ? CombatSpeed : 1) : (!IsTraining || state.phase == "ended" ? 1 : IsTrainingPaused ? 0 : state.phase == "combat" ? CombatSpeed : 1);
/// <summary>
/// This only acts when not already paused, so a manual pause is never mistaken for an automatic one
/// and undone on resume.
/// </summary>
void AutoPauseLocalBattle() { if (!Application.isMobilePlatform || !IsTraining || state == null || state.phase == "ended" || simulation.Paused) return; simulation.SetPaused(true); trainingAutoPaused = true; accumulator = 0f; UpdateTrainingClock(); uiKey = ""; }
/// <summary>
/// The flag is cleared either way. Only a tutorial that is not held by a dialog unpauses here;
/// other battles stay paused until the player resumes.
/// </summary>
void ResumeLocalBattleAfterBackground() { if (!trainingAutoPaused) return; trainingAutoPaused = false; accumulator = 0f; if (TutorialActive && IsTraining && simulation.Paused && !tutorialPausedForDialog) { simulation.SetPaused(false); UpdateTrainingClock(); uiKey = ""; } }
void ToggleTrainingPause()
{
    if (!IsTraining || state.phase == "ended") return;
    // A manual toggle takes over from any background pause, so a later resume from background
    // leaves the player's choice alone.
    trainingAutoPaused = false;
    simulation.SetPaused(!simulation.Paused);
    // The accumulator is dropped so time gathered before the toggle is not carried across it.
    accumulator = 0f;
    UpdateTrainingClock();
    uiKey = ""; BuildHud(); UpdateClocks();
}
void BuildPauseAction(RectTransform overlay)
{
    if (!IsTraining) return;
    var r = HudBox("Pause action", overlay, -78f, -(DockReservedHeight + 206f), BarHeight, BarHeight, Color.clear, Vector2.right);
    r.GetComponent<Image>().raycastTarget = false;
    var button = CardButton("Training pause", r, 0f, 0f, BarHeight, BarHeight, Color.clear, ToggleTrainingPause);
    CardSymbol("Pause symbol", button.transform, IsTrainingPaused ? HeroPanelIcon.Symbol.PlayCircle : HeroPanelIcon.Symbol.PauseCircle, 0f, 0f, BarHeight, BarHeight, Gold);
    TouchArea(button, 92f, 68f, -15f, 0f);
    KeyHint(button.transform, HotkeyAction.Pause, -6f, 20f);
}
void ApplyTrainingSpeed() => UpdateTrainingClock();

// Dev: apply a new preparation time in training and record it when the simulation accepts it.
void ApplyTrainingPreparation(int seconds) { if (IsTraining && simulation.SetPreparationSeconds(seconds)) RecordTrainingPreparation(seconds); UpdateClocks(); }

RiftEventState ActiveRiftEvent => account ? account.Event is { status: "active" } e ? e : null : null;       // live Rift event only
bool TreasurerInLocalBattles => ActiveRiftEvent != null;
bool RiftLootMode => online && (battleMode == "ranked" || battleMode == "casual");
 // Dev: Rift counters only show in a started online Rift run with a treasurer seen.
 bool RiftCounterShown => started && RiftLootMode && treasurerSeen && ActiveRiftEvent != null;
 // Dev: one guardian's Rift coins on the shared scale (whole sacks from the captain's table).
 int RiftCoinsOf(Player p) { var e = ActiveRiftEvent; if (e == null || p == null) return 0; var (rates, mult) = RiftRates(e); var goldSacks = Mathf.Min(p.treasurerKills, p.goldenTreasurerQuarters / 4); return (int)Mathf.Min(int.MaxValue, TreasurerRules.RiftCoins(rates, mult, LocalSackTable ?? new TreasurerSack(), p.treasurerLoot, p.treasurerQuarters, p.goldenTreasurerLoot, p.goldenTreasurerQuarters, p.treasurerSacks, p.goldenTreasurerSacks, p.treasurerKills - goldSacks, goldSacks)); }
 // Dev: event rates (plain treasurer per quarter + golden multiplier; normalized for 4-value payloads).
 static (int[] quarters, int golden) RiftRates(RiftEventState e)
 {
     // A four-value quarter table is used as given. The multiplier is floored at 1 so a golden
     // sack is never worth less than a plain one.
     if (e.coinsByQuarter is { Length: 4 } q) return (q, Mathf.Max(1, e.goldenMultiplier));
     var perQuarter = Mathf.Max(0, e.coinsPerQuarter);
     // The golden multiplier comes from whole-number division, so coinsPerQuarter 5 and
     // coinsPerGoldenQuarter 12 give 12 / 5 = 2. A zero or negative plain rate skips the division
     // and falls back to a multiplier of 1.
     return (new[] { perQuarter, perQuarter, perQuarter, perQuarter }, perQuarter > 0 ? Mathf.Max(1, e.coinsPerGoldenQuarter / perQuarter) : 1);
 }
 // Dev: value of one whole sack of this treasurer under the live event's rates.
 int RiftCoinsOfTreasurer(bool golden) { var e = ActiveRiftEvent; if (e == null) return 0; var (rates, mult) = RiftRates(e); var sum = 0; foreach (var q in rates) sum += q; return sum * (golden ? mult : 1); }
 // Dev: the captain's sack table, but only once it passes bounded validation — a hostile or corrupt table must never drive local side effects.
 TreasurerSack LocalSackTable => ActiveRiftEvent?.sack is TreasurerSack t && t.Error() == null ? t : null;
void ResetTreasurer()
{
    treasurerSeen = false; treasurerPlateUntil = 0f; treasurerAnnounced.Clear(); treasurerUids.Clear(); treasurerQuartersShown.Clear(); treasurerSacked.Clear(); ResetTreasurerPresentation();
}
 // Dev: drop world celebrations and cached instances/counter refs when restart or a new battle replaces those worlds.
 void ResetTreasurerPresentation()
 {
     // The layers are destroyed, then every cached reference is cleared so the next battle builds
     // fresh ones.
     foreach (var layer in new[] { treasurerBadgeLayer, riftCoinLayer, treasurerPlateLayer, treasurerRevealLayer }) if (layer) Destroy(layer.gameObject);
     treasurerBadgeLayer = riftCoinLayer = treasurerPlateLayer = treasurerRevealLayer = null; treasurerPlate = null; treasurerPlateKey = ""; treasurerBadges.Clear(); riftCoinFlights.Clear(); treasurerReveals.Clear(); riftCounterValue = null; riftCounterIcon = null; riftCounterRolled = -1f;
 }
// Dev: a spawning treasurer takes the goblin body with the sack visual and no health bar.
void DressTreasurer(ActorView actor, Enemy enemy)
{
    actor.gameObject.name = enemy.golden ? "Golden treasurer" : "Treasurer";
    actor.Setup("GoblinThief", Color.red, 1.05f, true);
    TreasurerVisual.Begin(actor, enemy.golden);
    if (actor.health) actor.health.parent.gameObject.SetActive(false);
}
void SyncTreasurer(ActorView actor, Enemy enemy)
{
    var vis = actor.GetComponent<TreasurerVisual>(); // Dev: late spawns reconcile by deltas — rebuild once if the quarters drifted.
    // The sack is rebuilt only when it is missing or shows a different quarter count, not every
    // sync.
    if (vis && (!vis.HasSack || vis.Quarters != enemy.quarters)) vis.Show(enemy.quarters);
    treasurerUids[enemy.uid] = enemy.golden;
    // HashSet.Add returns false for a uid already seen, so the plate and toast fire once per
    // treasurer.
    if (!treasurerAnnounced.Add(enemy.uid)) return;
    // Unscaled time keeps the plate timer running while the clock is frozen at timeScale 0.
    treasurerPlateUntil = Time.unscaledTime + TreasurerPlateSeconds;
    treasurerPlateGolden = enemy.golden;
    if (!RiftLootMode && !IsSpectatingOther) Toast(RiftText.Get("battle.treasurer.no_loot"), "treasurer", false);
}
// Dev: true while the viewed board belongs to another player.
bool IsSpectatingOther => ViewedPlayer != null && ViewedPlayer.id != playerId;
// Dev: marks the treasurer as seen once one is queued, has paid out quarters or runs on the viewed board.
void NoteTreasurer(Player viewed)
{
    if (treasurerSeen || state == null) return;
    var own = Me;
    // The && operators bind tighter than ||, so these are three independent reasons to mark the
    // treasurer as seen.
    if (state.treasurerNext || own != null && (own.treasurerQuarters > 0 || own.goldenTreasurerQuarters > 0) || viewed != null && viewed.enemies.Exists(e => e.treasurer)) treasurerSeen = true;
}
// Dev: plays treasurer effects; false leaves the effect to the regular handling.
 bool TreasurerEffect(Player p, Effect fx)
 {
     if (fx.kind == "treasurerLoot")
     {
         actors.TryGetValue(fx.target, out var actor);
         var vis = actor ? actor.GetComponent<TreasurerVisual>() : null;
         treasurerQuartersShown.TryGetValue(fx.target, out var before);
         // The effect's duration field carries how many quarters this payout covers, clamped to
         // 1..4. The running total is capped at 4, so 3 shown plus 2 gives 4, not 5.
         var now = Mathf.Min(4, before + Mathf.Clamp((int)fx.duration, 1, 4));
         treasurerQuartersShown[fx.target] = now;
         var anchor = vis ? vis.SackMouth : WorldArt.V(fx.to, 0.7f);
         StartRiftCoins(anchor, before, now, fx.uid);
         // The pitch follows the last quarter finished, rising by 0.12 per quarter.
         if (!IsSpectatingOther) GameAudio.Play("ui_claim", QuarterPitch(now - 1));
         if (now >= 4) StartTreasurerFlash(anchor, fx.item == "golden", false);
         return true;
     }
     if (fx.kind == "treasurerSack")
     {
         // This is recorded here because the death effect arrives later and reads this set to
         // decide how the scatter plays.
         treasurerSacked.Add(fx.target); // Dev: a full sack pops open; whether it scatters rides the kill's death effect.
         StartSackReveal(fx);
         return true;
     }
     if (fx.kind == "treasurerEscape")
     {
         if (world) TreasurerVanish.Spawn(world, WorldArt.V(fx.to, 0.15f), fx.item == "golden");
         treasurerUids.Remove(fx.target);
         treasurerQuartersShown.Remove(fx.target);
         return true;
     }
     if (fx.kind == "death" && treasurerUids.TryGetValue(fx.target, out var gold))
     {
         treasurerUids.Remove(fx.target);
         // The sack's Remove result tells the scatter whether this treasurer was sacked. It also
         // clears the entry in the same step.
         if (world) TreasurerScatter.Spawn(world, WorldArt.V(fx.to, 0.55f), gold, fx.uid, treasurerSacked.Remove(fx.target));
         treasurerQuartersShown.Remove(fx.target);
         return false; // Dev: let the normal death flash/farewell play on top of the scatter.
     }
     return false;
}
// Dev: every treasurer celebration layer — full-screen and click-through.
static RectTransform ScreenLayer(string name, Transform canvas, bool first)
{
    var layer = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
    layer.SetParent(canvas, false);
    // Only the first-sibling layer draws behind the rest of the canvas. Flight and reveal layers
    // are moved to last instead.
    if (first) layer.SetAsFirstSibling();
    layer.anchorMin = Vector2.zero;
    layer.anchorMax = Vector2.one;
    layer.offsetMin = layer.offsetMax = Vector2.zero;
    var group = layer.GetComponent<CanvasGroup>();
    // Every layer passes clicks through to the HUD beneath.
    group.blocksRaycasts = false;
    group.interactable = false;
    return layer;
}
// Dev: a four-part quarter health bar shown above a treasurer.
TreasurerBadge CreateTreasurerBadge(int uid, bool golden)
{
    float width = 97f, subHeight = 9f + (golden ? 2 : 0);
    var rect = new GameObject("Treasurer HP " + uid, typeof(RectTransform)).GetComponent<RectTransform>();
    rect.SetParent(treasurerBadgeLayer, false);
    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0f);
    rect.sizeDelta = new Vector2(width + 4f, subHeight + 4f);
    var badge = new TreasurerBadge { rect = rect };
    for (var i = 0; i < 4; i++)
    {
        var frame = HudBox("HP part " + i, rect, i * 25f, 0f, 26f, subHeight + 4f, golden ? TreasurerViolet : new Color32(120, 92, 36, 255));
        frame.GetComponent<Image>().raycastTarget = false;
        var back = HudBox("HP part back", frame, 1.5f, 1.5f, 23f, subHeight + 1f, new Color32(30, (byte)24, 14, 255));
        back.GetComponent<Image>().raycastTarget = false;
        var part = HudBox("HP part fill", back, 0f, 0f, 23f, subHeight + 1f, TreasurerGold).GetComponent<Image>();
        part.raycastTarget = false;
        badge.parts[i] = part;
    }
    return badge;
}
// Dev: pin badges over living treasurers on screen; drop the badges of those that are gone.
void UpdateTreasurerIndicators(bool show)
{
    if (treasurerBadgeLayer) treasurerBadgeLayer.gameObject.SetActive(show);
    // When hidden, the layer is switched off but the badges are kept. With nothing to place or
    // remove, the enumeration is skipped.
    if (!show || treasurerUids.Count == 0 && treasurerBadges.Count == 0) return;
    if (!treasurerBadgeLayer) treasurerBadgeLayer = ScreenLayer("World treasurer indicators", canvas.transform, true);
    visibleTreasurers.Clear();
    foreach (var enemy in ViewedPlayer.enemies)
    {
        if (!enemy.treasurer || enemy.hp <= 0f || !actors.TryGetValue(enemy.uid, out var actor) || !actor) continue;
        visibleTreasurers.Add(enemy.uid);
        if (!treasurerBadges.TryGetValue(enemy.uid, out var badge))
        {
            badge = CreateTreasurerBadge(enemy.uid, enemy.golden);
            treasurerBadges.Add(enemy.uid, badge);
        }
        var screen = camera3d.WorldToScreenPoint(actor.transform.position + Vector3.up * (actor.visualHeight + 0.12f));
        // Requiring z > 0 rejects points behind the camera, which would otherwise project onto the
        // screen mirrored.
        var onScreen = screen.z > 0f && screen.x >= 0f && screen.x <= camera3d.pixelWidth && screen.y >= 0f && screen.y <= camera3d.pixelHeight;
        badge.rect.gameObject.SetActive(onScreen);
        if (!onScreen) continue;
        // Screen-space overlay canvases need a null camera for this conversion; other modes use
        // the canvas camera.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(treasurerBadgeLayer, screen, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, out var local);
        badge.rect.anchoredPosition = local + new Vector2(0f, 4f);
        var hpQuarters = enemy.maxHp > 0f ? Mathf.Clamp01(enemy.hp / enemy.maxHp) * 4f : 0f;
        for (var i = 0; i < badge.parts.Length; i++)
        {
            // Quarters already taken empty parts from the right: with 1 quarter taken, part 3 is
            // always empty. The rest follow health. At 60% health, hpQuarters is 2.4, so parts 0
            // and 1 are full and part 2 is 0.4 full.
            var filled = i >= 4 - enemy.quarters ? 0f : Mathf.Clamp01(hpQuarters - i);
            var part = badge.parts[i];
            part.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 23f * filled);
            part.enabled = filled > 0f;
        }
    }
    removedTreasurers.Clear();
    // Stale uids are collected first because the dictionary cannot be changed while it is being
    // enumerated.
    foreach (var pair in treasurerBadges) if (!visibleTreasurers.Contains(pair.Key)) removedTreasurers.Add(pair.Key);
    foreach (var uid in removedTreasurers) { Destroy(treasurerBadges[uid].rect.gameObject); treasurerBadges.Remove(uid); }
}
// Dev: the Rift counter — coin art + number laid out leftward from the right edge; returns the next free x.
float BuildRiftCounter(RectTransform top, float center, float right)
{
    // The width is measured from three digits. Larger totals spill leftward, since the text is
    // right-aligned with overflow allowed.
    var probe = MeasuredText(top, "999", 0, center, 25, TreasurerGold);
    var width = probe.rectTransform.sizeDelta.x;
    // The probe is deactivated first because Destroy only takes effect at the end of the frame.
    probe.gameObject.SetActive(false);
    Destroy(probe.gameObject);
    var shown = RiftCoinsOf(ViewedPlayer);
    riftCounterValue = HudText(top, shown.ToString(), right - width, center - 20f, width, 40f, 25, TreasurerGold, TextAnchor.MiddleRight);
    riftCounterValue.name = "Rift coins value";
    riftCounterValue.horizontalOverflow = HorizontalWrapMode.Overflow;
    riftCounterShown = shown;
    // The target and rolled values start equal, so a freshly built counter does not roll up from
    // zero.
    riftCounterRolled = shown;
    var iconX = right - width - 6f - 28f;
    riftCounterIcon = RiftCoinImage("Rift coin", top, iconX, center - 14f, 28f);
    BarDividerLine(top, iconX - 12f, center, 30f);
    return iconX - 24f;
}
UnityEngine.UI.RawImage RiftCoinImage(string name, Transform parent, float x, float y, float size)
{
    var raw = CardRect(name, parent, x, y, size, size).gameObject.AddComponent<RawImage>();
    raw.raycastTarget = false;
    raw.texture = Resources.Load<Texture2D>(RiftCoinPicture);
    // Without the coin texture, the image falls back to a plain gold tint.
    if (!raw.texture) raw.color = TreasurerGold;
    return raw;
}
// Dev: track the new total; drops snap the shown number at once, rises are left to the roll.
void UpdateRiftCounterInPlace()
{
    if (!riftCounterValue) return;
    var shown = RiftCoinsOf(ViewedPlayer);
    if (shown == riftCounterShown) return;
    riftCounterShown = shown;
    // A negative rolled value means nothing has been shown yet, so it snaps. A drop also snaps,
    // because the roll only counts upward.
    if (riftCounterRolled < 0f || shown < riftCounterRolled) { riftCounterRolled = shown; riftCounterValue.text = shown.ToString(); }
}
// Test/assurance hook: the authoritative shown sum (what the roll chases), robust to rendered-rate shifts mid-roll.
public int RiftCounterTarget => riftCounterShown;
// Dev: the number rolls up onto each new total instead of popping, so a chip burst reads as a stream.
void UpdateRiftCounterRoll()
{
    if (!riftCounterValue || riftCounterShown < 0) return;
    if (riftCounterRolled < 0f) riftCounterRolled = riftCounterShown;
    if (riftCounterRolled >= riftCounterShown) return;
    // The roll speed is 5 times the remaining gap, never below 24 per second, so large jumps close
    // fast and then ease in. A gap of 40 rolls at 200 per second. It uses unscaled time so the
    // count keeps moving while training is paused at timeScale 0.
    var speed = Mathf.Max(24f, (riftCounterShown - riftCounterRolled) * 5f);
    riftCounterRolled = Mathf.Min(riftCounterShown, riftCounterRolled + speed * Time.unscaledDeltaTime);
    // Flooring means the shown digits never pass the target before the roll reaches it.
    var text = Mathf.FloorToInt(riftCounterRolled).ToString();
    if (riftCounterValue.text != text) riftCounterValue.text = text;
}
// Test/assurance hook: flights currently in the air (proves the chip fan reached the HUD layer).
public int RiftCoinsInFlight => riftCoinFlights.Count;
// Dev: each finished quarter launches 3 + its index + 0..1 chips from the sack.
void StartRiftCoins(Vector3 from, int first, int to, int seed)
{
    // Seeding from the effect uid gives every viewer the same chip count for the same payout.
    var rng = new System.Random(seed); // Dev: board mirrors recompute identical counts and launch positions.
    var total = 0;
    // Each quarter launches 3 + index + 0..1 chips. Going from 1 to 3 quarters runs quarters 1 and
    // 2, which give 4–5 plus 5–6, so 9 to 11 chips in all.
    for (var i = first; i < to; i++) total += 3 + i + rng.Next(2);
    StartRiftCoinBurst(from, total, seed);
}
// Dev: quarters pitch up, 0.12 per quarter finished.
static float QuarterPitch(int quarter) => 1.0f + 0.12f * Mathf.Clamp(quarter, 0, 3);
// Dev: chips spring up off the treasurer in a fan, then each waits its turn to fly.
void StartRiftCoinBurst(Vector3 from, int count, int seed)
{
    if (home || !canvas || !camera3d) return;
    if (!riftCoinLayer) riftCoinLayer = ScreenLayer("Rift coin flights", canvas.transform, false);
    riftCoinLayer.SetAsLastSibling();
    var start = camera3d.WorldToScreenPoint(from);
    // A 30 px margin keeps bursts from off-screen or behind-camera treasurers visible at the
    // screen edge.
    start.x = Mathf.Clamp(start.x, 30f, Screen.width - 30f);
    start.y = Mathf.Clamp(start.y, 30f, Screen.height - 30f);
    RectTransformUtility.ScreenPointToLocalPointInRectangle(riftCoinLayer, start, null, out var origin);
    // A second stream from the same seed keeps the angles and spreads independent of the count
    // draws.
    var rng = new System.Random(seed ^ 753);
    for (var i = 0; i < count; i++)
    {
        var icon = RiftCoinImage("Flying rift coin", riftCoinLayer, 0f, 0f, RiftCoinSize).rectTransform;
        icon.anchorMin = icon.anchorMax = icon.pivot = Vector2.one * 0.5f;
        icon.anchoredPosition = origin;
        // A zero scale hides each chip until its staggered delay has run out.
        icon.localScale = Vector3.zero;
        var angle = (float)(rng.NextDouble() * Mathf.PI * 2);
        var spread = RiftCoinSize + (float)rng.NextDouble() * 34f;
        riftCoinFlights.Add(new RiftCoinFlight
        {
            icon = icon,
            origin = origin,
            burst = new Vector2(Mathf.Cos(angle) * spread, Mathf.Abs(Mathf.Sin(angle)) * spread + 18f),
            delay = i * 0.06f
        });
    }
}
// Dev: chips fly an arc to the counter and pulse it on arrival; without a counter they float up and fade.
void UpdateRiftCoins()
{
    // The roll and the reveals advance every frame, even when no chips are in flight.
    UpdateRiftCounterRoll();
    UpdateTreasurerReveals();
    if (riftCounterIcon && riftCounterPulse >= 0f)
    {
        riftCounterPulse += Time.unscaledDeltaTime;
        var t = Mathf.Clamp01(riftCounterPulse / 0.25f);
        riftCounterIcon.rectTransform.localScale = Vector3.one * (1f + 0.35f * Mathf.Sin(t * Mathf.PI));
        // A value of -1 marks the pulse as idle.
        if (t >= 1f) riftCounterPulse = -1f;
    }
    if (!riftCoinLayer || riftCoinFlights.Count == 0) return;
    var unified = riftCounterIcon;
    Vector2 endLocal = default;
    if (unified)
    {
        var counterScreen = RectTransformUtility.WorldToScreenPoint(null, riftCounterIcon.rectTransform.TransformPoint(riftCounterIcon.rectTransform.rect.center));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(riftCoinLayer, counterScreen, null, out endLocal);
    }
    // The list is walked backwards so RemoveAt does not skip the next flight.
    for (var i = riftCoinFlights.Count - 1; i >= 0; i--)
    {
        var flight = riftCoinFlights[i];
        flight.delay -= Time.unscaledDeltaTime;
        if (flight.delay > 0f) continue;
        flight.elapsed += Time.unscaledDeltaTime;
        var t = Mathf.Clamp01(flight.elapsed / RiftCoinFlightSeconds);
        // Smoothstep: starts and ends slowly along the straight path.
        var arc = t * t * (3f - 2f * t);
        var bloom = flight.origin + flight.burst * Mathf.Min(1f, t * 3.5f); // Dev: the popped coin flies clear of the body first.
        if (unified)
        {
            // The sine lift peaks at 70 px mid-flight and returns to 0 on arrival.
            flight.icon.anchoredPosition = Vector2.Lerp(bloom, endLocal, arc) + Vector2.up * (Mathf.Sin(Mathf.PI * t) * 70f);
            flight.icon.localScale = Vector3.one * Mathf.Lerp(1.05f, RiftCoinFlightSeconds, t);
        }
        else
        {
            flight.icon.anchoredPosition = bloom + Vector2.up * (60f * t);
            flight.icon.localScale = Vector3.one; // Dev: no counter to fly to — float away and fade.
            flight.icon.GetComponent<RawImage>().color = new Color(1f, 1f, 1f, 1f - t * t);
        }
        if (t < 1f) continue;
        Destroy(flight.icon.gameObject);
        riftCoinFlights.RemoveAt(i);
        // Each arrival restarts the counter pulse, so a stream of chips keeps it pulsing.
        if (unified) riftCounterPulse = 0f;
    }
}
// Test/assurance hook: live reveal rect names (sack celebration / golden flash visibility).
public string TreasurerRevealsShown { get { var shown = new List<string>(); foreach (var r in treasurerReveals) if (r.rect) shown.Add(r.rect.name); return string.Join(",", shown); } }
// Dev: world point → local point on the global treasurer overlay.
bool TreasurerScreenPoint(Vector3 world, out Vector2 local)
{
    local = default;
    if (home || !canvas || !camera3d) return false;
    if (!treasurerRevealLayer) treasurerRevealLayer = ScreenLayer("Treasurer catch", canvas.transform, false);
    treasurerRevealLayer.SetAsLastSibling();
    var screen = camera3d.WorldToScreenPoint(world);
    screen.x = Mathf.Clamp(screen.x, 90f, Screen.width - 90f);
    screen.y = Mathf.Clamp(screen.y, 90f, Screen.height - 120f);
    RectTransformUtility.ScreenPointToLocalPointInRectangle(treasurerRevealLayer, screen, null, out local);
    return true;
}
// Dev: shared arc/pop/fade driver for sack recaps and catch flashes.
TreasurerReveal AddReveal(RectTransform rect, Vector2 at, float seconds, float rise, bool pop, bool flash = false)
{
    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = at;
    var group = rect.gameObject.GetComponent<CanvasGroup>();
    // An existing CanvasGroup is reused rather than stacked.
    if (!group) group = rect.gameObject.AddComponent<CanvasGroup>();
    group.blocksRaycasts = false;
    group.interactable = false;
    var reveal = new TreasurerReveal { rect = rect, group = group, origin = at, seconds = seconds, rise = rise, pop = pop ? 1 : 0, flash = flash };
    treasurerReveals.Add(reveal);
    return reveal;
}
// Dev: a round glow at the treasurer's screen point; larger for golden and big catches.
void StartTreasurerFlash(Vector3 world, bool golden, bool big)
{
    if (!TreasurerScreenPoint(world, out var at)) return;
    var side = big ? 220f : golden ? 170f : 130f;
    var flash = CardRect("flash", treasurerRevealLayer, 0f, 0f, side, side).gameObject.AddComponent<HeroCardSurface>();
    flash.radius = side * 0.5f;
    flash.stroke = 0f;
    flash.raycastTarget = false;
    flash.top = new Color(1f, 0.93f, 0.62f, 0.85f);
    flash.bottom = new Color(1f, 0.72f, 0.2f, JackpotFlashSeconds);
    AddReveal(flash.rectTransform, at, TreasurerFlashSeconds, 0f, false, true);
}
}
}
