/*
 * Phone-only behaviour for the home screen: it fits arena names on mode plates, refreshes the solo
 * and group mode pages, and rebuilds the battle pass into a phone layout with a snapping reward
 * track. BindPhonePass runs first and sets phonePassCard only when the phone layout is active.
 * Every pass hook later checks that field and returns early or gives a neutral result when it is
 * null. PhonePassSnap runs on a 40 ms timer and shares phonePassSnapX and phonePassStill with
 * PhonePassAlignWhenLaidOut. Resetting phonePassSnapX to NaN makes the snap wait for fresh
 * stillness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Uses the static pending set to collapse repeat requests for the same plate into one
        /// deferred fit. Add returns false while a fit is queued, so later calls do nothing until
        /// the scheduled callback has run.
        /// </summary>
        private static void PhoneModesArenaNameLater(VisualElement plate)
        {
            if (plate == null || !phoneModesArenaPending.Add(plate)) return;
            plate.schedule.Execute(() =>
            {
                // The plate leaves the set before fitting, so a later request can queue again. A
                // plate detached from its panel in the meantime is skipped.
                phoneModesArenaPending.Remove(plate);
                if (plate.panel != null) PhoneModesArenaNameFit(plate);
            });
        }

        private static void PhoneModesArenaNameFit(VisualElement plate)
        {
            var name = plate.Q<Label>();
            if (name == null || string.IsNullOrEmpty(name.text)) return;
            // Walks up to the first ancestor tagged phone-modes and stops there; only that
            // ancestor's narrow class chooses between the 19 and 22 ideal sizes.
            bool narrow = false;
            for (var deck = plate.parent; deck != null; deck = deck.parent)
            {
                if (deck.ClassListContains("phone-modes"))
                {
                    narrow = deck.ClassListContains("phone-modes--narrow");
                    break;
                }
            }
            float ideal = narrow ? 19f : 22f;
            const float floor = 15f;
            float current = name.resolvedStyle.fontSize;
            var margin = name.resolvedStyle;
            // The plate's content width, less the label's horizontal padding and margins, is the
            // room the name may fill.
            float available = plate.contentRect.width - margin.paddingLeft -
                margin.paddingRight - margin.marginLeft - margin.marginRight;
            // NaN or tiny values mean layout has not resolved yet, so nothing is changed until a
            // later fit.
            if (float.IsNaN(available) || available < 8f || float.IsNaN(current) || current < 1f)
                return;
            float width = name.MeasureTextSize(name.text, 0, VisualElement.MeasureMode.Undefined,
                0, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(width) || width < 1f) return;
            // Text width is treated as proportional to font size. For example, 100 px measured at
            // size 20 with ideal 22 gives a natural width of 110.
            float natural = width * ideal / current;
            // If the name fits at the ideal size with 1 px to spare, that size is used. Otherwise
            // ideal is scaled by (available − 2) / natural and floored to half points, with 15 as
            // the minimum. With available 102 and natural 110: 22 × 100 / 110 = 20.
            float fit = natural <= available - 1f ? ideal :
                Mathf.Max(floor, Mathf.Floor(ideal * (available - 2f) / natural * 2f) / 2f);
            // Differences of a quarter point or less are left alone, so a repeated fit settles
            // instead of rewriting the style each time.
            if (Mathf.Abs(fit - current) > 0.25f)
                name.style.fontSize = fit;
        }

        private void PhoneModesSoloRefresh()
        {
            // A null plate means the phone mode deck was never built, so there is nothing to
            // refresh.
            if (phoneModesPlate == null) return;
            PhoneModesPlateRefresh();
            bool casual = draftCategory == "casual";
            foreach (int size in new[] { 8, 4, 2 })
            {
                PhoneModesCardLines("pmSolo", size, casual);
                // The casual chain notice sits under each size card on the desktop
                // deck; this page carries only a single bridge notice.
                var due = root.Q<Label>("pmSoloFormat" + size + "Reason");
                // Clears any per-size reason text so no card shows its own notice on this page.
                if (due != null) due.text = "";
            }
            // The notice is hidden only when the account is ready and either the draft is not
            // casual or the account may play casual. In every other case it stays visible.
            Find<Label>("pvpNotice").EnableInClassList("is-hidden", account.Ready && (!casual || account.CanCasual));
            PhoneModesArena(phoneModesSoloThumb, draftArena);
            for (int chip = 0; chip < phoneModesBotChips.Count; chip++)
                phoneModesBotChips[chip].EnableInClassList("is-selected", draftAI && chip == draftDifficulty);
            phoneModesBotRow.SetEnabled(draftAI);
            // The standing crowd line is a desktop aside — away from the keys.
            phoneModesSeatsNote.EnableInClassList("is-hidden", true);
        }

        private void PhoneModesGroupRefresh(int members, bool casual, bool pvpOpen)
        {
            if (phoneModesPlate == null) return;
            PhoneModesPlateRefresh();
            foreach (int size in new[] { 8, 4, 2 })
            {
                PhoneModesCardLines("pmGroup", size, casual);
                var key = Find<Button>("groupFormat" + size);
                // The locked look mirrors the button's own enabled state, which is set outside
                // this method.
                bool locked = !key.enabledSelf;
                key.EnableInClassList("phone-modes-card--locked", locked);
                var why = root.Q<Label>("pmGroupFormat" + size + "Reason");
                // A reason appears only on locked 4 and 8 cards while PvP is open, and it quotes
                // the member count. Size 2 and unlocked cards get an empty string.
                if (why != null) why.text = locked && pvpOpen && size != 2
                    ? RiftText.Get("menu.modes.phone_party_size", members) : "";
            }
            // The seats note is shown only for parties of three or more, with its text cleared
            // otherwise.
            bool standing = members > 2;
            phoneModesGroupSeatsNote.text = standing ? RiftText.Get("menu.modes.phone_group_has", members) : "";
            phoneModesGroupSeatsNote.EnableInClassList("is-hidden", !standing);
            PhoneModesArena(phoneModesGroupThumb, groupArenaDraft);
            Find<Button>("groupTrainingSolo").EnableInClassList("is-hidden", groupModeCategory != "training");
            // A party fights at one seat per hero — never on their own.
            foreach (int size in new[] { 2, 4, 8 })
                root.Q<VisualElement>("pmGroupTraining" + size)?.EnableInClassList("phone-modes-card--locked", members > 1);
        }

        private void BindPhonePages()
        {
            // Shop and collection are bound on every layout; only the dialog scroll hint depends
            // on the phone layout.
            BindPhoneShop();
            BindPhoneCollection();
            if (!PhoneLayout.Active) return;
            ScrollHint.Attach(Find<VisualElement>("dialogCard").Q<ScrollView>(className: "dialog-scroll"));
        }

        /// <summary>
        /// Keeps the scroll content's inline width equal to the widest child's right edge, so
        /// horizontal scrolling covers every child. Only children present at call time get a
        /// listener.
        /// </summary>
        private static void PhoneFitContent(ScrollView scroll)
        {
            var content = scroll.contentContainer;
            bool pending = false;
            // A geometry change on the container itself also clears the flag, so a pass
            // interrupted by its own resize can queue again.
            content.RegisterCallback<GeometryChangedEvent>(_ => pending = false);
            foreach (var child in content.Children().ToList())
                child.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // Many child resizes in one frame queue a single recompute; the flag drops
                    // when that recompute starts.
                    if (pending) return;
                    pending = true;
                    content.schedule.Execute(() =>
                    {
                        pending = false;
                        float width = 0f;
                        foreach (var item in content.Children())
                            width = Mathf.Max(width, item.layout.xMax - item.style.marginRight.value.value);
                        if (float.IsNaN(width) || width <= 0f) return;
                        var want = new Vector2(Mathf.Ceil(width), 0f);
                        // An unset inline width counts as 0. The width is written only when its
                        // ceiling differs, which avoids needless layout passes.
                        if ((content.style.width.keyword == StyleKeyword.Null ? 0f : content.style.width.value.value) != want.x)
                            content.style.width = want.x;
                        // Any inline height is removed so the content's height is decided by the
                        // stylesheet rather than a fixed value.
                        if (content.style.height.keyword != StyleKeyword.Null)
                            content.style.height = StyleKeyword.Null;
                    });
                });
        }

        private static ScrollView PhoneSideScroll(string name)
        {
            // Both scrollbars are hidden, so the strip scrolls only by drag or by code.
            var scroll = new ScrollView(ScrollViewMode.Horizontal)
            {
                name = name,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            scroll.AddToClassList("phone-hscroll");
            return scroll;
        }

        private static void PhoneRevealSideways(ScrollView scroll, VisualElement item)
        {
            if (scroll == null || item == null) return;
            // Deferred so the item and viewport have up-to-date layout before bounds are read.
            scroll.schedule.Execute(() =>
            {
                if (item.panel == null || scroll.panel == null) return;
                // Converts the item's world bounds into content coordinates, the same space as
                // scrollOffset.
                var bounds = scroll.contentContainer.WorldToLocal(item.worldBound);
                float viewport = scroll.contentViewport.layout.width;
                float range = scroll.contentContainer.layout.width - viewport;
                float x = scroll.scrollOffset.x;
                if (float.IsNaN(bounds.xMin) || float.IsNaN(viewport) || float.IsNaN(range) || range <= 0f) return;
                const float pad = 40f;
                // Keeps a 40 px margin on whichever side the item crosses. For example, with
                // viewport 300, offset 0 and item edges 350–420, the right rule gives 420 + 40 −
                // 300 = 160.
                if (bounds.xMin - pad < x) x = bounds.xMin - pad;
                else if (bounds.xMax + pad > x + viewport) x = bounds.xMax + pad - viewport;
                // Clamped to the scrollable range; the vertical offset is always set to 0.
                scroll.scrollOffset = new Vector2(Mathf.Clamp(x, 0f, range), 0f);
            });
        }

        private void BindPhonePass()
        {
            // Clearing these fields first means a non-phone layout leaves phonePassCard null,
            // which switches off every phone pass hook below.
            phonePassCard = null;
            phonePassScroll = null;
            phonePassUpgradeButton = null;
            phonePassSnapX = float.NaN;
            phonePassStill = 0;
            if (!PhoneLayout.Active) return;
            var pane = root.Q<VisualElement>(className: "pass-content");
            var card = root.Q<VisualElement>("passLevelPanel");
            // An existing phonePassScroll means this pane was already rebuilt, so a second call
            // leaves it as is.
            if (pane == null || card == null || pane.Q<ScrollView>("phonePassScroll") != null) return;
            phonePassCard = card;
            card.AddToClassList("phone-pass-card");
            var strip = card.Q<VisualElement>(className: "pass-xp-row");
            var season = Find<Label>("passSeasonTitle");
            if (strip != null)
            {
                season.AddToClassList("phone-pass-season");
                // The season title moves into the XP strip only when that strip exists.
                strip.Insert(0, season);
            }
            var timer = new VisualElement { name = "phonePassTimerSlot" };
            timer.AddToClassList("phone-pass-timer-slot");
            // The timer box moves into a new slot placed just before the claim-all element.
            // passTimerHome records that slot as its new parent.
            card.Insert(card.IndexOf(Find<VisualElement>("passClaimAll")), timer);
            timer.Add(Find<VisualElement>("passTimerBox"));
            passTimerHome = timer;
            phonePassScroll = PhoneScroll("phonePassScroll", "phone-scroll");
            phonePassScroll.AddToClassList("phone-pass-scroll");
            // Track row, status and retry are moved out of the card into the phone scroll, in this
            // order.
            foreach (var name in new[] { "passTrackRow", "passStatus", "passRetry" })
                phonePassScroll.Add(Find<VisualElement>(name));
            pane.Add(phonePassScroll);
            ScrollHint.Attach(phonePassScroll);
            PhoneFitContent(phonePassScroll);

            var bottom = new VisualElement { name = "phonePassBottom" };
            bottom.AddToClassList("phone-pass-bottom");
            // The side blocks ignore picking, so taps pass through them. The left side is an empty
            // counterweight that keeps the upgrade button centred.
            var left = new VisualElement { pickingMode = PickingMode.Ignore };
            left.AddToClassList("phone-pass-bottom-side");
            bottom.Add(left);
            phonePassUpgradeButton = new PrimaryButton { name = "phonePassUpgrade" };
            phonePassUpgradeButton.AddToClassList("phone-pass-upgrade-button");
            phonePassUpgradeButton.clicked += ShowPhonePassUpgrade;
            bottom.Add(phonePassUpgradeButton);
            var right = new VisualElement { pickingMode = PickingMode.Ignore };
            right.AddToClassList("phone-pass-bottom-side");
            right.AddToClassList("phone-pass-bottom-side--right");
            bottom.Add(right);
            var more = Find<VisualElement>("passMore");
            right.Add(more);
            // passMoreHome records the right side block as the new parent of the passMore element.
            passMoreHome = right;
            pane.Add(bottom);
            LocalizeValue("phonePassUpgrade", "battlepass.upgrade.button");

            var track = Find<ScrollView>("passScroll");
            track.AddToClassList("phone-hscroll");
            track.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            track.nestedInteractionKind = ScrollView.NestedInteractionKind.ForwardScrolling;
            // Polls the snap every 40 ms for the life of the track; PhonePassSnap itself bails out
            // while the pass is closed or detached.
            track.schedule.Execute(() => PhonePassSnap(track)).Every(40);
            var messagePanel = Find<VisualElement>("messagePanel");
            // The whole sheet holding the plan offers is moved, not copied, into a hidden dialog
            // view beside the message panel. Its name lets ShowDialog open it.
            var planSheet = Find<VisualElement>("passOfferPlus").parent;
            if (messagePanel != null && planSheet != null)
            {
                var moneyPanel = new VisualElement { name = PhonePassUpgradePanel };
                moneyPanel.AddToClassList("dialog-view");
                moneyPanel.AddToClassList("is-hidden");
                moneyPanel.AddToClassList("phone-pass-upgrade");
                moneyPanel.Add(planSheet);
                messagePanel.parent.Add(moneyPanel);
                foreach (var name in new[] { "passBuyPlus", "passBuyPremium" })
                {
                    var offer = Find<Button>(name);
                    // Each buy button gets a lock icon as its first child, ignoring picking so
                    // presses still reach the button.
                    var mark = new RiftIcon { icon = "lock", pickingMode = PickingMode.Ignore };
                    mark.AddToClassList("phone-pass-buy-lock");
                    offer.Insert(0, mark);
                }
            }
            var moneyTitle = Find<Label>("dialogTitle");
            // The class check keeps repeated binds from stacking more than one gold rule under the
            // dialog title.
            if (moneyTitle != null && moneyTitle.parent.Q(className: "phone-pass-upgrade-rule") == null)
                moneyTitle.parent.Insert(moneyTitle.parent.IndexOf(moneyTitle) + 1, PhoneGoldRule("phone-pass-upgrade-rule"));
        }

        // At least three columns fill the track edge to edge.
        private float PhonePassColumnWidth(float visible) =>
            phonePassCard == null ? 0f : visible / Mathf.Max(3, Mathf.FloorToInt(visible / PhonePassColumnTarget));

        /// <summary>
        /// True whenever the phone pass layout is bound.
        /// </summary>
        private bool PhonePassNoSide => phonePassCard != null;

        /// <summary>
        /// Returns false off phone so the caller can use its own alignment; otherwise alignment is
        /// taken over here with retries.
        /// </summary>
        private bool PhonePassAlign(ScrollView scroll, VisualElement column)
        {
            if (phonePassCard == null) return false;
            PhonePassAlignWhenLaidOut(scroll, column, 0);
            return true;
        }

        private void PhonePassAlignWhenLaidOut(ScrollView scroll, VisualElement column, int tries)
        {
            // Alignment stops quietly if the pass was closed or the column left the panel during
            // the retries.
            if (scroll == null || column == null || column.panel == null || !passOpen) return;
            float x = column.layout.x;
            float width = column.layout.width;
            float range = scroll.contentContainer.layout.width - scroll.contentViewport.layout.width;
            bool firstColumn = column.parent != null && column.parent.IndexOf(column) == 0;
            // A non-first column at x ≤ 0 is treated as not yet positioned, like NaN sizes or no
            // scroll range.
            if (float.IsNaN(x) || float.IsNaN(range) || width < 1f || range <= 0f || (x <= 0f && !firstColumn))
            {
                // A reopened wheel can measure itself on a frame past its pending aim;
                // a short retry then lands flush instead of resting mid-track.
                if (tries < 40)
                    scroll.schedule.Execute(() => PhonePassAlignWhenLaidOut(scroll, column, tries + 1)).StartingIn(50);
                return;
            }
            // The first column always rests at offset 0; other columns put their left edge at the
            // viewport's left, clamped to the range.
            scroll.scrollOffset = new Vector2(firstColumn ? 0f : Mathf.Clamp(x, 0f, range), scroll.scrollOffset.y);
            // Resetting the snap reference makes the snap timer measure stillness afresh from this
            // new offset.
            phonePassSnapX = float.NaN;
        }

        private void PhonePassSnap(ScrollView track)
        {
            if (phonePassCard == null || !passOpen || track.panel == null) return;
            float x = track.scrollOffset.x;
            // Any move of more than 0.05 px records the new offset and restarts the count.
            if (float.IsNaN(phonePassSnapX) || Mathf.Abs(x - phonePassSnapX) > 0.05f)
            {
                phonePassSnapX = x;
                phonePassStill = 0;
                return;
            }
            // The offset must match on three ticks after it was recorded, about 120 ms at the 40
            // ms poll, before a snap is considered.
            if (++phonePassStill < 3) return;
            // Fingers down, or a gesture still travelling (finger up, inertia running out):
            // the snap waits for the strip to come to rest.
            if (Input.touchCount > 0 || Input.GetMouseButton(0) || (passDrag != null && (passDrag.Dragging || passDrag.Moving)))
                return;
            float step = passColumnWidth;
            float range = track.contentContainer.layout.width - track.contentViewport.layout.width;
            if (step < 1f || float.IsNaN(range) || range <= 0f) return;
            // Rounds to the nearest column and caps at the range. With step 120: x 170 gives 120,
            // x 190 gives 240, unless the range is smaller.
            float target = Mathf.Min(Mathf.Round(x / step) * step, range);
            if (Mathf.Abs(target - x) <= 0.5f) return;
            // The count restarts so the strip must come to rest again after this move before any
            // further snap.
            phonePassStill = 0;
            if (passDrag != null) passDrag.AnimateTo(target);
            else track.scrollOffset = new Vector2(target, track.scrollOffset.y);
        }

        private void PhonePassOpened()
        {
            // Each opening starts the phone pass scroll back at its top-left.
            if (phonePassScroll != null) phonePassScroll.scrollOffset = Vector2.zero;
        }

        private void PhonePassCell(Button cell, BattlePassRewardView v)
        {
            if (phonePassCard == null) return;
            // The portrait class is set or cleared on every call, so it follows the reward type.
            cell.EnableInClassList("phone-pass-cell--portrait", v.type == "avatar");
            if (v.type == "crystals")
            {
                var stamp = cell.Q<Label>(className: "pass-cell-amount");
                // Crystal amounts use group separators from the current text culture, after a
                // multiplication sign.
                if (stamp != null) stamp.text = "×" + v.amount.ToString("N0", RiftText.Culture);
            }
            // Only one state mark is added, by priority: claimed, then available, then locked.
            if (v.claimed)
            {
                var mark = new PassDoneMark();
                mark.AddToClassList("phone-pass-done");
                cell.Add(mark);
            }
            else if (v.available)
            {
                var mark = new AttentionMark();
                mark.AddToClassList("phone-pass-attention");
                cell.Add(mark);
            }
            else if (v.locked)
            {
                var lock_ = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                lock_.AddToClassList("phone-pass-lock");
                cell.Add(lock_);
            }
        }

        /// <summary>
        /// Only on phone, coin and crystal rewards count as quiet taps.
        /// </summary>
        private bool PhonePassQuietTap(BattlePassRewardView v) =>
            phonePassCard != null && (v.type == "coins" || v.type == "crystals");

        private void PhonePassNodeRow(VisualElement nodeRow, int level, BattlePassState pass)
        {
            // Only the node row at the player's current level gets the half line, and never at
            // level 1. It goes in at index 1 with the reached style.
            if (phonePassCard == null || level != pass.level || level <= 1) return;
            var half = new VisualElement { pickingMode = PickingMode.Ignore };
            half.AddToClassList("pass-line");
            half.AddToClassList("is-reached");
            half.AddToClassList("phone-pass-line-half");
            nodeRow.Insert(1, half);
        }

        private void PhonePassFinal(VisualElement host, BattlePassRewardView v)
        {
            if (phonePassCard == null || host == null || v == null) return;
            host.EnableInClassList("is-available", v.available);
            host.EnableInClassList("is-claimed", v.claimed);
            var caption = host.Q<Label>(className: "pass-final-name");
            // The caption is refitted after every geometry change, so its size follows the cell's
            // live width.
            if (caption != null) caption.RegisterCallback<GeometryChangedEvent>(_ => PhonePassFinalName(host, caption));
            if (v.claimed)
            {
                var mark = new PassDoneMark();
                mark.AddToClassList("phone-pass-done");
                host.Add(mark);
            }
            else if (v.available)
            {
                var mark = new AttentionMark();
                mark.AddToClassList("phone-pass-attention");
                host.Add(mark);
            }
            else if (v.locked)
            {
                var lock_ = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                lock_.AddToClassList("phone-pass-lock");
                host.Add(lock_);
            }
        }

        // One measure for the name, laid at the cell's live width on every layout change.
        private static void PhonePassFinalName(VisualElement cell, Label caption)
        {
            if (caption.panel == null || string.IsNullOrEmpty(caption.text)) return;
            var style = caption.resolvedStyle;
            float available = cell.contentRect.width - style.marginLeft - style.marginRight;
            // Below 10 px the width is taken as not laid out yet, and the font is left unchanged.
            if (float.IsNaN(available) || available < 10f) return;
            // Sizes run between 18 and 14. When PhoneFitKept reports true for this width and text,
            // no new plan is computed. After planning, PhoneFitKeep is called with the same
            // arguments.
            if (PhoneFitKept(caption, available, caption.text, 18f, 14f)) return;
            var fit = PhoneTextPlan(caption, caption.text, available, 18f, 14f, 0f, 1f);
            PhoneFitKeep(caption, available, caption.text, 18f, 14f);
            // Quarter-point changes or less are skipped, which avoids rewriting the style for
            // every small geometry change.
            if (Mathf.Abs(fit.size - style.fontSize) > 0.25f)
                caption.style.fontSize = fit.size;
        }

        /// <summary>
        /// The null check makes this a no-op off phone; on phone the upgrade button is visible only
        /// once the pass has loaded.
        /// </summary>
        private void PhonePassLoaded(bool loaded) => phonePassUpgradeButton?.EnableInClassList("is-hidden", !loaded);

        private void ShowPhonePassUpgrade()
        {
            // Without loaded pass data the dialog is not opened.
            if (account.Pass == null) return;
            ShowDialog(PhonePassUpgradePanel, RiftText.Get("battlepass.upgrade.button"), "");
        }

        /// <summary>
        /// Returns null off phone so the caller can build its own list.
        /// </summary>
        private List<string> PhonePassPerks(BattlePassState pass, bool premium)
        {
            if (phonePassCard == null) return null;
            var lines = new List<string>();
            if (premium)
                lines.Add(RiftText.Get("menu.battlepass.sbd1f39a61d"));
            else
            {
                lines.Add(RiftText.Get("menu.battlepass.s5f2c1ab1d3"));
                lines.Add(RiftText.Get("menu.battlepass.reached_rewards"));
                // The non-premium list names one reward for each entry in pass.access.
                lines.AddRange(pass.access.Select(a => PassRewardName(a.type, a.id, a.amount, a.coins)));
            }
            var access = premium ? pass.premium : pass.plus;
            // Bonus levels and the XP bonus come from the premium or plus tier and are listed only
            // when positive.
            if (access.bonusLevels > 0) lines.Add(RiftText.Get("menu.battlepass.bonus_levels", access.bonusLevels));
            if (access.xpBonusPercent > 0) lines.Add(RiftText.Get("menu.battlepass.xp_bonus_short", access.xpBonusPercent));
            return lines;
        }

        private void PhonePassMessageFrame()
        {
            // The phone shade class is only ever added here, never removed.
            if (phonePassCard != null) Find<VisualElement>("dialogShade").AddToClassList("dialog-shade--phone");
        }
    }
}
