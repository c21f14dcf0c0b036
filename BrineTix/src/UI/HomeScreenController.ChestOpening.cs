/*
 * Runs the home screen's chest-opening overlay as a phase machine. StartNextChest resets shared
 * state for one chest, and TickChestOpening advances the animation each frame by chestPhase:
 * Intro, Idle, Shake, Burst, Reveal and Done, plus a Collect phase that flies the cards off and
 * calls FinishChest. ChestTapped moves Idle into Shake or skips the Reveal. Server calls go
 * through SendChestRequest, guarded by chestRequestSent; replies land in ReceiveChestReply, which
 * drops any reply whose run token no longer matches chestRun and adds its rewards to the series
 * totals. SkipAllChests switches to Fast, where TickFastChests keeps requesting the remaining
 * chests until the series is done or a request fails, then ShowSeriesRewards shows the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Resets every per-chest field and UI element before the chest enters Intro. The request
        /// flags are cleared so the coming Shake phase sends a fresh request, and the old reply and
        /// error cannot leak into this chest.
        /// </summary>
        void StartNextChest()
        {
            chestRequestSent = chestRequestDone = false;
            chestReply = null;
            chestError = null;
            chestPhase = ChestPhase.Intro;
            chestTime = 0f;
            chestShake = 0f;
            // Matches the starting value of the Intro slide's Mathf.Lerp(-700f, 0f, ...), so the
            // first Intro frame does not jump.
            chestOffset = new Vector2(0f, -700f);
            chestLayer.RemoveFromClassList("is-summary");
            chestArt.RemoveFromClassList("is-hidden");
            chestSprite.quality = openingQuality;
            chestSprite.UseModel(true);
            chestSprite.yaw = 0f;
            chestSprite.open = 0f;
            // Math.Max clamps any negative index from QualityIndex to 0, so the QualityColors
            // lookup stays in range.
            chestSprite.lightColor = QualityColors[Math.Max(0, ChestLoot.QualityIndex(openingQuality))];
            LocalizeValue("chestOpenTitle", "chests.quality." + openingQuality);
            // The arena number shown is at least 1, even when rewardLevel is 0 or below.
            LocalizeValue("chestOpenSubtitle", phoneChestBackdrop != null ? "common.arena.number" : "chests.arena", Math.Max(1, openingStack.rewardLevel));
            RefreshChestCounter(false);
            chestHint.text = RiftText.Get("chests.open.tap");
            chestHint.style.opacity = 0f;
            chestHint.style.bottom = StyleKeyword.Null;
            // The label depends on whether another chest follows this one. For example, 2 opened
            // of 5 gives 3 < 5, so the first text is used; 4 opened of 5 gives 5 < 5, which is
            // false, so the second is used.
            chestCollect.text = chestSeriesOpened + 1 < chestSeriesTotal
                ? RiftText.Get("menu.chestopening.s5f28ccdb25") : RiftText.Get("menu.chestopening.s856888d8b9");
            chestCollect.AddToClassList("is-hidden");
            chestCollect.style.opacity = 0f;
            ShowChestFinish(false);
            chestSkipAll.RemoveFromClassList("is-hidden");
            // With 10 or more chests left, a separate label is used. For example, total 12 with 3
            // opened leaves 9, so the open-all text is used, in its short form on the phone
            // layout.
            chestSkipAll.text = chestSeriesTotal - chestSeriesOpened >= 10
                ? RiftText.Get("menu.chestopening.s09c24b4511")
                : RiftText.Get(phoneChestBackdrop != null ? "chests.open_all_short" : "chests.open_all");
            PhoneChestSummary(false);
            chestRewards.Clear();
            rewardViews.Clear();
            chestRewards.style.translate = StyleKeyword.Null;
            chestFlash.style.opacity = chestShade.style.opacity = chestHeader.style.opacity = 0f;
            chestArt.style.opacity = chestLayer.style.opacity = 1f;
            chestFx.Clear();
            chestFx.color = ChestLight(QualityColors[Math.Max(0, ChestLoot.QualityIndex(openingQuality))]);
            chestFx.glow = chestFx.rays = chestFx.beam = chestFx.spawnRate = 0f;
            chestFx.rayLength = 420f;
            chestFx.glowRadius = 260f;
            chestContainer.RemoveFromClassList("is-hidden");
            chestContainer.BringToFront();
            // Disables the home screen's safe-area element while the overlay is up, so its
            // controls stay inactive underneath.
            Find<VisualElement>("homeSafeArea").SetEnabled(false);
            ApplyChestInsets();
            ApplyChestTransform(1f, 1f, 0f, Vector2.zero);
        }

        /// <summary>
        /// The finish button and the layer's has-finish class are toggled together, so styles keyed
        /// on has-finish always match the button's visibility.
        /// </summary>
        void ShowChestFinish(bool show)
        {
            chestFinish.EnableInClassList("is-hidden", !show);
            chestLayer.EnableInClassList("has-finish", show);
        }

        /// <summary>
        /// Converts Screen.safeArea (pixels, origin bottom-left) into panel units and shifts the
        /// edge buttons inward by the insets. The early returns avoid dividing by a zero screen
        /// size and skip a NaN scale from a layout that is not yet resolved. Example: screen width
        /// 1000 and root width 500 give scaleX 0.5; a safe-area xMax of 960 gives right = 40 × 0.5
        /// = 20, so the skip button moves 20 units left.
        /// </summary>
        void ApplyChestInsets()
        {
            if (root?.panel == null || Screen.width == 0 || Screen.height == 0) return;
            Rect safeArea = Screen.safeArea;
            float scaleX = root.resolvedStyle.width / Screen.width;
            float scaleY = root.resolvedStyle.height / Screen.height;
            if (float.IsNaN(scaleX) || float.IsNaN(scaleY)) return;
            float right = Mathf.Max(0f, (Screen.width - safeArea.xMax) * scaleX);
            float bottom = Mathf.Max(0f, safeArea.yMin * scaleY);
            chestSkipAll.style.translate = new Translate(new Length(-right), 0f);
            if (phoneChestCounterRow != null)
                phoneChestCounterRow.style.translate = new Translate(new Length(Mathf.Max(0f, safeArea.xMin * scaleX)), 0f);
            chestCollect.style.translate = new Translate(0f, new Length(-bottom));
            chestFinish.style.translate = new Translate(0f, new Length(-bottom));
        }

        /// <summary>
        /// In summary mode the counter shows chests opened; otherwise it shows the chest now being
        /// opened, capped at the total, so 5 opened of 5 reads 5/5 rather than 6/5. The counter is
        /// hidden for a series of one chest or fewer.
        /// </summary>
        void RefreshChestCounter(bool summary)
        {
            LocalizeValue("chestOpenCounter", "chests.series.counter", summary ? chestSeriesOpened : Math.Min(chestSeriesTotal, chestSeriesOpened + 1), chestSeriesTotal);
            chestCounter.EnableInClassList("is-hidden", chestSeriesTotal <= 1);
            if (phoneChestCounterRow != null)
                phoneChestCounterRow.EnableInClassList("is-hidden", chestSeriesTotal <= 1);
        }

        /// <summary>
        /// Sends at most one request until chestRequestSent is cleared, and none while the account
        /// is busy; callers run every frame, so a busy account just delays the send. The captured
        /// run lets a late reply for an earlier chest be ignored. Fast mode asks for every
        /// remaining chest; for example, total 8 with 3 opened requests 5.
        /// </summary>
        void SendChestRequest()
        {
            if (chestRequestSent || account.Busy) return;
            chestRequestSent = true;
            int run = chestRun;
            int quantity = chestPhase == ChestPhase.Fast ? (int)(chestSeriesTotal - chestSeriesOpened) : 1;
            account.OpenChests(openingStack.id, openingStack.rewardLevel, openingStack.source, quantity, (reply, error) => ReceiveChestReply(run, reply, error));
        }

        /// <summary>
        /// Ignores stale runs, replies arriving after the overlay closed, and a second reply for
        /// the same request. A null reply keeps only the error for the phase logic to act on. The
        /// series count advances by the quantity the server reports, not the quantity requested.
        /// </summary>
        void ReceiveChestReply(int run, ChestOpenReply reply, string error)
        {
            if (run != chestRun || !chestOpening || chestRequestDone) return;
            chestRequestDone = true;
            chestReply = reply;
            chestError = error;
            if (reply == null) return;
            chestSeriesOpened += reply.quantity;
            // Merges rewards by id into seriesRewards, copying new entries so later additions
            // never change the reply's own objects; for example, coins 50 and then coins 30 become
            // one coins entry of 80.
            foreach (LootReward reward in reply.rewards ?? new List<LootReward>())
            {
                LootReward existing = seriesRewards.FirstOrDefault(r => r.reward == reward.reward);
                if (existing == null) seriesRewards.Add(new LootReward { reward = reward.reward, quantity = reward.quantity });
                else existing.quantity += reward.quantity;
            }
            foreach (LootReward made in reply.assembled ?? new List<LootReward>())
            {
                LootReward existing = seriesAssembled.FirstOrDefault(r => r.reward == made.reward);
                if (existing == null) seriesAssembled.Add(new LootReward { reward = made.reward, quantity = made.quantity });
                else existing.quantity += made.quantity;
            }
        }

        /// <summary>
        /// Builds the assembled-items line. It drops null entries and quantities of zero or less,
        /// sorts by reveal order, and formats each as a name, ×, and a culture-grouped count. It
        /// returns an empty string when nothing remains, which ShowSeriesRewards tests against "".
        /// </summary>
        static string AssembledText(IEnumerable<LootReward> assembled)
        {
            string[] made = (assembled ?? Enumerable.Empty<LootReward>())
                .Where(r => r != null && r.quantity > 0)
                .OrderBy(r => ChestLoot.RevealOrder(r.reward))
                .Select(r => RewardName(r.reward, r.quantity > 1) + " ×" + r.quantity.ToString("N0", RiftText.Culture)).ToArray();
            return made.Length == 0 ? "" : RiftText.Get("menu.shards.assembled", string.Join(", ", made));
        }

        /// <summary>
        /// Does nothing unless opening, and not when already in Fast, Summary or Collect. Switches
        /// straight to the summary layout; TickFastChests then sends the requests. The request
        /// flags are left alone, so a single-chest request already in flight from Shake is awaited,
        /// and its rewards still count.
        /// </summary>
        void SkipAllChests()
        {
            if (!chestOpening || chestPhase == ChestPhase.Fast || chestPhase == ChestPhase.Summary || chestPhase == ChestPhase.Collect)
                return;
            chestPhase = ChestPhase.Fast;
            chestLayer.AddToClassList("is-summary");
            PhoneChestSummary(true);
            chestSprite.UseModel(false);
            chestArt.AddToClassList("is-hidden");
            chestFx.Clear();
            chestFx.glow = chestFx.rays = chestFx.beam = chestFx.spawnRate = 0f;
            chestFlash.style.opacity = 0f;
            chestShade.style.opacity = chestHeader.style.opacity = chestLayer.style.opacity = 1f;
            chestRewards.Clear();
            rewardViews.Clear();
            chestRewards.style.translate = StyleKeyword.Null;
            chestCollect.AddToClassList("is-hidden");
            ShowChestFinish(false);
            chestSkipAll.AddToClassList("is-hidden");
            chestHint.text = RiftText.Get("menu.chestopening.s7aa60f05ac");
            chestHint.style.opacity = 1f;
        }

        /// <summary>
        /// Runs each frame in Fast: it waits while a request is pending, and a done request with a
        /// null reply ends the series with its error. Otherwise it stops once every chest is
        /// opened, or clears the finished request and asks for the rest. Example: total 10, opened
        /// 2, request 8; a reply of quantity 5 makes 7 opened, so the next tick requests 3.
        /// </summary>
        void TickFastChests()
        {
            if (chestRequestSent && !chestRequestDone) return;
            if (chestRequestDone && chestReply == null)
            {
                ShowSeriesRewards(chestError);
                return;
            }
            if (chestSeriesOpened >= chestSeriesTotal)
            {
                ShowSeriesRewards(null);
                return;
            }
            if (chestRequestDone) { chestRequestSent = chestRequestDone = false; chestReply = null; }
            RefreshChestCounter(false);
            SendChestRequest();
        }

        /// <summary>
        /// Rebuilds the reward area from the accumulated series totals rather than the last reply.
        /// The title switches to the unopened text when no chest was opened.
        /// </summary>
        void ShowSeriesRewards(string error)
        {
            chestPhase = ChestPhase.Summary;
            chestLayer.AddToClassList("is-summary");
            PhoneChestSummary(true);
            chestSprite.UseModel(false);
            chestArt.AddToClassList("is-hidden");
            chestFx.Clear();
            chestFlash.style.opacity = 0f;
            chestShade.style.opacity = chestHeader.style.opacity = chestLayer.style.opacity = 1f;
            chestRewards.Clear();
            rewardViews.Clear();
            chestRewards.style.translate = StyleKeyword.Null;
            foreach (LootReward reward in seriesRewards.OrderBy(r => ChestLoot.RevealOrder(r.reward))) { RewardView view = CreateRewardCard(reward); rewardViews.Add(view); LandReward(view); }
            LocalizeValue("chestOpenTitle", chestSeriesOpened > 0 ? "chests.summary.rewards" : "chests.summary.unopened");
            RefreshChestCounter(true);
            var made = AssembledText(seriesAssembled);
            chestHint.style.bottom = StyleKeyword.Null;
            // The error text and the assembled line are joined with a newline only when both are
            // present.
            chestHint.text = error == null ? made : RiftText.Get("menu.chestopening.s6f8826ace5", RiftText.Error(error)) + (made == "" ? "" : "\n" + made);
            chestHint.style.opacity = 1f;
            chestSkipAll.AddToClassList("is-hidden");
            ShowChestFinish(false);
            chestCollect.text = RiftText.Get("menu.chestopening.s133be3928e");
            chestCollect.style.opacity = 1f;
            chestCollect.RemoveFromClassList("is-hidden");
            account.RefreshSnapshot();
        }

        /// <summary>
        /// Taps matter only in Idle, which starts the shake and clears the hint, and in Reveal,
        /// which skips the remaining card animation.
        /// </summary>
        void ChestTapped()
        {
            if (chestPhase == ChestPhase.Idle)
            {
                chestPhase = ChestPhase.Shake;
                chestTime = 0f;
                chestHint.text = "";
                GameAudio.Play("chest_shake", 1f);
            }
            else if (chestPhase == ChestPhase.Reveal)
                SkipReveal();
        }

        /// <summary>
        /// Per-frame driver. The unscaled delta is capped at 0.05 s, so a 0.3 s hitch advances the
        /// animation by only 0.05 s. chestTime measures time in the current phase and is reset on
        /// each transition; chestClock keeps running to drive the looping sways.
        /// </summary>
        void TickChestOpening()
        {
            if (!chestOpening || chestLayer == null) return;
            if (chestPhase == ChestPhase.Fast) { TickFastChests(); return; }
            if (chestPhase == ChestPhase.Summary) return;
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            chestTime += delta;
            chestClock += delta;
            chestShake = Mathf.Max(0f, chestShake - delta);
            // The shake amplitude decays linearly: StartBurst sets chestShake to 0.3, so the
            // factor chestShake / 0.3 falls from 1 to 0 over 0.3 s.
            Vector2 shake = chestShake > 0f
                ? new Vector2(Mathf.Sin(chestClock * 83f) * 9f, Mathf.Cos(chestClock * 71f) * 7f) * (chestShake / 0.3f)
                : Vector2.zero;
            switch (chestPhase)
            {
                case ChestPhase.Intro:
                    // The shade fades in over 0.25 s and the header starts at 0.2 s. The chest
                    // slides down with a cubic ease-out over 0.5 s, then squashes in a 0.2 s
                    // bounce.
                    float fade = Ease(chestTime / 0.25f);
                    float slide = Mathf.Clamp01(chestTime / 0.5f);
                    chestShade.style.opacity = fade;
                    chestHeader.style.opacity = Ease((chestTime - 0.2f) / 0.4f);
                    chestOffset = new Vector2(0f, Mathf.Lerp(-700f, 0f, 1f - Mathf.Pow(1f - slide, 3f)));
                    float bounce = chestTime > 0.5f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01((chestTime - 0.5f) / 0.2f)) : 0f;
                    chestFx.glow = BurstSeconds * Ease(chestTime / IntroSeconds);
                    chestFx.rays = 0.5f * Ease((chestTime - 0.3f) / 0.4f);
                    ApplyChestTransform(1f + 0.1f * bounce, 1f - 0.14f * bounce, 0f, shake);
                    // Fires the landing burst once, on the frame where chestTime first crosses
                    // 0.5.
                    if (chestTime >= 0.5f && chestTime - delta < 0.5f) chestFx.Burst(14, 260f, chestFx.color);
                    if (chestTime >= IntroSeconds)
                    {
                        chestPhase = ChestPhase.Idle;
                        chestTime = 0f;
                        chestFx.spawnRate = 5f;
                    }
                    break;

                case ChestPhase.Idle:
                    chestOffset = new Vector2(0f, Mathf.Sin(chestClock * 2.2f) * 7f);
                    chestFx.glow = BurstSeconds + 0.08f * Mathf.Sin(chestClock * 2.6f);
                    chestFx.rays = 0.5f;
                    chestHint.style.opacity = CardSeconds + 0.45f * Mathf.Sin(chestClock * 3f);
                    ApplyChestTransform(1f, 1f, Mathf.Sin(chestClock * 1.3f) * 1.5f, shake);
                    break;

                case ChestPhase.Shake:
                    // Called every Shake frame, but only the first call sends; the rest return on
                    // chestRequestSent.
                    SendChestRequest();
                    // pulse is 0 and then 1 for the first two PulseSeconds, then stays at 2 with
                    // its phase wrapped, so the strongest wobble repeats while the reply is
                    // pending.
                    int pulse = Mathf.Min(2, (int)(chestTime / PulseSeconds));
                    float phase = chestTime / PulseSeconds - pulse;
                    if (pulse == 2) phase = Mathf.Repeat(phase, 1f);
                    float[] angles = { 4f, 6.5f, 9f };
                    float wind = angles[pulse] * (1f - phase * BurstSeconds);
                    float lunge = Mathf.Sin(Mathf.PI * phase) * (0.03f + 0.03f * pulse);
                    chestOffset = new Vector2(Mathf.Sin(phase * Mathf.PI * 8f) * (2 + pulse * 2), -Mathf.Sin(Mathf.PI * phase) * (6 + pulse * 4));
                    float waiting = Mathf.Clamp01(chestTime / 1.08f);
                    chestFx.glow = BurstSeconds + 0.5f * waiting;
                    chestFx.rays = 0.5f + 0.5f * waiting;
                    chestFx.rayLength = 420f + 120f * waiting;
                    chestFx.spawnRate = 5f + 25f * waiting;
                    chestSprite.open = pulse == 0 ? 0f : Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 5f)) * (pulse == 1 ? 0.025f : 0.05f);
                    ApplyChestTransform(1f + lunge + 0.04f * pulse, 1f + lunge + 0.04f * pulse, Mathf.Sin(phase * Mathf.PI * 6f) * wind, shake);
                    // Leaves Shake only after at least 1.08 s and once a reply is recorded; a
                    // failed reply goes to FailChest and returns, skipping the end-of-tick
                    // updates.
                    if (chestTime >= 1.08f && chestRequestDone)
                    {
                        if (chestReply == null)
                        {
                            FailChest(chestError);
                            return;
                        }
                        StartBurst();
                    }
                    break;

                case ChestPhase.Burst:
                    // The chest lifts to -ChestLift with a cubic ease-out over BurstSeconds. Its
                    // scale goes from 1.12 to 1.22 in the first 20 % of the burst, then eases to
                    // ChestOpenScale.
                    float burst = Mathf.Clamp01(chestTime / BurstSeconds);
                    float lift = 1f - Mathf.Pow(1f - burst, 3f);
                    chestFlash.style.opacity = IntroSeconds * Mathf.Clamp01(1f - chestTime / 0.3f);
                    chestSprite.open = BackOut(Mathf.Clamp01(chestTime / 0.38f));
                    chestOffset = new Vector2(0f, Mathf.Lerp(0f, -ChestLift, lift));
                    float scale = burst < 0.2f ? Mathf.Lerp(1.12f, 1.22f, burst / 0.2f) : Mathf.Lerp(1.22f, ChestOpenScale, Ease((burst - 0.2f) / 0.8f));
                    chestFx.rayLength = Mathf.Lerp(540f, 700f, lift);
                    chestFx.rays = 1f;
                    chestFx.glow = 1.1f;
                    chestFx.beam = Mathf.Lerp(1f, 0.75f, burst);
                    ApplyChestTransform(scale, scale, 0f, shake);
                    if (chestTime >= BurstSeconds)
                    {
                        chestPhase = ChestPhase.Reveal;
                        chestTime = 0f;
                        chestHint.text = RiftText.Get("menu.chestopening.scc7f75ae3c");
                    }
                    break;

                // Reveal and Done share the floating open-chest pose. The ray strength and ray
                // length drift toward rest values at a rate of delta × 3. The reward container
                // copies the shake offset so the cards shake with the chest.
                case ChestPhase.Reveal:
                case ChestPhase.Done:
                    chestOffset = new Vector2(0f, -ChestLift + Mathf.Sin(chestClock * 2f) * 4f);
                    chestSprite.open = 1f + 0.03f * Mathf.Sin(chestClock * 2.6f);
                    chestFx.glow = 0.85f + 0.1f * Mathf.Sin(chestClock * 2.4f);
                    chestFx.beam = BurstSeconds + 0.08f * Mathf.Sin(chestClock * 3f);
                    chestFx.spawnRate = 8f;
                    chestFx.rays = Mathf.Lerp(chestFx.rays, 0.5f, delta * 3f);
                    chestFx.rayLength = Mathf.Lerp(chestFx.rayLength, 500f, delta * 3f);
                    ApplyChestTransform(ChestOpenScale, ChestOpenScale, 0f, shake);
                    chestRewards.style.translate = new Translate(shake.x, shake.y);
                    if (chestPhase == ChestPhase.Reveal)
                    {
                        // landed stays true only if every view reports landed after AnimateReward.
                        // With no views, Reveal ends on the next frame.
                        chestHint.style.opacity = 0.5f + 0.3f * Mathf.Sin(chestClock * 3f); bool landed = true;
                        foreach (RewardView view in rewardViews)
                        {
                            AnimateReward(view, delta);
                            landed &= view.landed;
                        }
                        if (landed)
                        {
                            chestPhase = ChestPhase.Done;
                            chestTime = 0f;
                            // The hint shows only this reply's assembled items, and the finish
                            // button appears only while chests remain in the series.
                            chestHint.text = AssembledText(chestReply?.assembled); chestHint.style.opacity = 1f;
                            if (phoneChestBackdrop == null) chestHint.style.bottom = AssembledHintBottom;
                            chestCollect.RemoveFromClassList("is-hidden");
                            ShowChestFinish(chestSeriesOpened < chestSeriesTotal);
                        }
                    }
                    else
                        chestCollect.style.opacity = Ease(chestTime / 0.3f);
                    break;

                // Over 0.5 s, each card moves toward the coin balance element (coins only, when
                // that element is found) or 260 units down, shrinking to 25 % and fading out. The
                // layer fades from 0.2 s on, and FinishChest runs at 0.5 s.
                case ChestPhase.Collect:
                    float progress = Mathf.Clamp01(chestTime / 0.5f);
                    VisualElement balance = Find<VisualElement>("coinBalance");
                    foreach (RewardView view in rewardViews)
                    {
                        Vector2 origin = view.card.parent.LocalToWorld(view.card.layout.center);
                        Vector2 target = view.reward.reward == "coins" && balance != null
                            ? balance.worldBound.center
                            : origin + new Vector2(0f, 260f);
                        float eased = Ease(progress);
                        Vector2 move = (target - origin) * eased;
                        view.card.style.translate = new Translate(move.x, move.y);
                        float shrink = Mathf.Lerp(1f, 0.25f, eased);
                        view.card.style.scale = new Scale(new Vector3(shrink, shrink, 1f));
                        view.card.style.opacity = 1f - eased;
                    }
                    chestLayer.style.opacity = 1f - Ease((chestTime - 0.2f) / 0.3f);
                    if (chestTime >= 0.5f) FinishChest();
                    break;
            }
            // Skipped if chestOpening became false during this frame's phase step.
            if (chestOpening)
            {
                chestSprite.yaw = Mathf.Sin(chestClock * IntroSeconds) * (chestPhase == ChestPhase.Idle || chestPhase == ChestPhase.Intro ? 9f : 5f);
                chestFx.center = ChestCenter();
                chestFx.Tick(delta);
                phoneChestBackdrop?.Focus(chestFx.center.y);
            }
        }

        /// <summary>
        /// Enters Burst with a flash, a 0.3 s shake, a sound and 48 particles. It builds the cards
        /// from the reply in reveal order; Shake only calls this after confirming chestReply is not
        /// null.
        /// </summary>
        void StartBurst()
        {
            chestPhase = ChestPhase.Burst;
            chestTime = 0f;
            chestFlash.style.opacity = 1f;
            chestShake = 0.3f;
            GameAudio.Play("chest_open", 1f);
            chestFx.Burst(48, 900f, chestFx.color);
            chestFx.beam = 1f;
            foreach (LootReward reward in (chestReply.rewards ?? new List<LootReward>()).OrderBy(r => ChestLoot.RevealOrder(r.reward)))
            {
                rewardViews.Add(CreateRewardCard(reward));
            }
            // Staggers card start times: the first starts at 0.1 s and each later one CardGap
            // after the previous. A rarity-4 card adds 0.5 s before itself, which also delays
            // every card after it.
            float delay = 0.1f; foreach (RewardView view in rewardViews) { if (view.rarity == 4) delay += 0.5f; view.start = delay; delay += CardGap; }
            if (rewardViews.Count == 0)
            {
                // With no reward views, a single label fills the empty reward area instead.
                var empty = new Label(RiftText.Get("menu.chestopening.sac0a2199d9"));
                empty.AddToClassList("chest-reward-name");
                chestRewards.Add(empty);
            }
        }

        /// <summary>
        /// Builds one reward card and adds it to chestRewards at once. Rarity is 0 for coins, comes
        /// from Shards for shard ids, and otherwise comes from the catalog, or 0 when the id is not
        /// there.
        /// </summary>
        RewardView CreateRewardCard(LootReward reward)
        {
            var definition = CollectionCatalog.Resources.FirstOrDefault(r => r.id == reward.reward);
            bool shard = Shards.Is(reward.reward);
            int rarity = reward.reward == "coins" ? 0 : shard ? Shards.Rarity(reward.reward) : definition?.rarity ?? 0;
            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("chest-reward");
            card.AddToClassList("rarity-" + rarity);
            if (phoneChestBackdrop != null)
                card.Add(new RewardFrame(PhoneRewardColor(reward.reward, rarity)));
            card.EnableInClassList("is-coins", reward.reward == "coins");
            card.EnableInClassList("is-shard", shard);
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("chest-reward-icon");
            icon.AddToClassList("chest-reward-" + reward.reward);
            card.Add(icon);
            // The rarity class is already on the card, so shards keep their rarity styling. The
            // view's rarity is 0, so shards never trigger the rarity-4 pause in StartBurst.
            if (shard) rarity = 0;
            // The amount label starts at +0.
            var amount = new Label("+0") { pickingMode = PickingMode.Ignore };
            amount.AddToClassList("chest-reward-amount");
            card.Add(amount);
            var name = new Label(RewardName(reward.reward, reward.quantity > 1)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("chest-reward-name");
            card.Add(name);
            if (phoneChestBackdrop != null) PhoneCjkFit(name, 16f);
            chestRewards.Add(card);
            return new RewardView { card = card, amount = amount, reward = reward, rarity = rarity };
        }
    }
}
