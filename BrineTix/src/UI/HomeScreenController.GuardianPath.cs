/*
 * Builds the two guardian overlays on the home screen: a full path screen with a level lane and
 * relic grid, and a modal relic picker over it. Both are placed in the element returned by
 * GuardianHost. They are rebuilt from scratch from account.GuardianLadder and account.Guardian
 * whenever a tab, focus or choice changes. Shared fields carry state between rebuilds: the open
 * element, the selected tab, the focused relic, the ladder each overlay was built from, and a
 * choosing flag that stays set while a relic choice is in flight. The path's relic tiles open the
 * picker, and the picker's choose button sends the choice to account.ChooseRelic, whose callback
 * closes the picker on success.
 */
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
        /// Returns null when there is no guardian or its level has reached the training cap.
        /// Otherwise it returns the AI line, which names the difficulty, or the solo line. Example:
        /// level 3 with no ladder loaded gives a cap of 5, and 3 &lt; 5 returns text.
        /// </summary>
        string GuardianTrainingLine(bool ai, string difficultyName)
        {
            GuardianBootstrapInfo guardian = account?.Guardian;
            if (guardian == null) return null;
            // The cap is today's trainingUntilLevel when it is positive, otherwise 5. account is
            // known to be non-null here because guardian came from it.
            if (guardian.level >= (account.GuardianLadder?.today?.trainingUntilLevel > 0
                ? account.GuardianLadder.today.trainingUntilLevel : 5)) return null;
            return ai ? RiftText.Get("menu.guardian.mode_training_xp", difficultyName)
                      : RiftText.Get("menu.guardian.mode_training_solo_xp");
        }

        /// <summary>Ranked battles open at the guardian gate level. Real battles have no retry,
        /// so ranked answers with an honest message instead of opening a rejected battle.</summary>
        bool GuardianBlocksPlay()
        {
            // Only ranked mode is ever blocked. A missing account or an open gate lets play go on.
            if (mode != "ranked" || account == null || !account.GuardianGateClosed("ranked")) return false;
            // The message carries the gate level the guardian must reach.
            ShowError(RiftText.Get("error.guardian.ranked_level", account.GuardianGateLevel("ranked")));
            return true;
        }

        /// <summary>Where the guardian layers live: above the tab bar, inside the phone column.</summary>
        VisualElement GuardianHost()
        {
            // The screen is added to the safe area's parent, not to the safe area. It falls back
            // to root when the safe area is missing or has no parent.
            VisualElement safeArea = root.Q<VisualElement>("homeSafeArea");
            return safeArea?.parent ?? root;
        }

        // ── Guardian path screen: tabs, level lane, relic tiles. ──

        void ShowGuardianPath()
        {
            // Does nothing without an account or while the guardian feature is unavailable.
            if (account == null || !account.GuardianAvailable) return;
            // Removes any earlier instance first, so repeated calls never stack two path screens.
            CloseGuardianPath();
            // The screen always opens on the levels tab.
            guardianPathRelics = false;
            guardianPath = new VisualElement { name = "guardianPath" };
            guardianPath.AddToClassList("guardian-path");
            GuardianHost().Add(guardianPath);
            // The build runs before the load request, so it uses whatever ladder the account
            // already holds. With no ladder it shows only the loading or error label in the body.
            BuildGuardianPathContent();
            account.LoadGuardianLadder();
            GameAudio.Play("ui_open");
        }

        void CloseGuardianPath()
        {
            if (guardianPath == null) return;
            // Captures are released while the elements are still in the panel, before the tree is
            // detached.
            ReleaseGuardianPointers();
            guardianPath.RemoveFromHierarchy();
            guardianPath = null;
            // Clears the record of which ladder the content was built from, so nothing treats a
            // closed screen as current.
            guardianPathBuiltFor = null;
        }

        /// <summary>Releases every pointer capture in the screen being torn down: a content
        /// rebuild clears children in place, and a button pressed through it would otherwise
        /// keep the fresh copy armed under the same pointer id for the rest of the session.</summary>
        void ReleaseGuardianPointers()
        {
            if (guardianPath == null) return;
            // Collects every element under the screen, and adds the screen root itself so a
            // capture held there is released too.
            List<VisualElement> parts = guardianPath.Query<VisualElement>().ToList();
            parts.Add(guardianPath);
            // Checks every pointer id for each element, so the cost is elements ×
            // PointerId.maxPointers. This only runs on teardown and rebuild.
            foreach (VisualElement part in parts)
                for (int id = 0; id < PointerId.maxPointers; id++)
                    if (part.HasPointerCapture(id)) part.ReleasePointer(id);
        }

        /// <summary>
        /// Rebuilds all content in place from the current ladder and guardian state. The tab
        /// buttons, the relic tiles (through the picker) and ShowGuardianPath all call back into
        /// it.
        /// </summary>
        void BuildGuardianPathContent()
        {
            if (guardianPath == null) return;
            GuardianLadderInfo ladder = account.GuardianLadder;
            // Stores the ladder instance this build used, before anything below can return early.
            guardianPathBuiltFor = ladder;
            GuardianBootstrapInfo state = account.Guardian;
            // Must run before Clear, because Clear removes the children that may still hold
            // captures.
            ReleaseGuardianPointers();
            guardianPath.Clear();
            // Both tabs build the same lane and relic grid below. Only this class on the root
            // changes with the selected tab.
            guardianPath.EnableInClassList("tab-relics", guardianPathRelics);

            VisualElement head = GBox("guardian-path-head");
            Button back = new Button(CloseGuardianPath) { name = "guardianPathBack" };
            back.AddToClassList("guardian-path-back");
            back.Add(GLabel("guardian-path-back-arrow", "‹"));
            back.Add(GLabel("guardian-path-back-text", RiftText.Get("home.nav.home")));
            head.Add(back);
            head.Add(GLabel("guardian-path-title", RiftText.Get("menu.guardian.title")));
            VisualElement tabs = GBox("guardian-path-tabs");
            tabs.pickingMode = PickingMode.Position;
            foreach (bool relicsTab in new[] { false, true })
            {
                // Each button gets its own copy of the tab value. A click sets the tab flag and
                // rebuilds the whole screen, header included.
                bool value = relicsTab;
                Button tab = new Button(() => { guardianPathRelics = value; BuildGuardianPathContent(); })
                { text = RiftText.Get(value ? "menu.guardian.relics_title" : "menu.guardian.levels_title") };
                tab.AddToClassList("guardian-path-tab");
                // Marks the tab whose value matches the current flag.
                tab.EnableInClassList("is-selected", guardianPathRelics == value);
                tabs.Add(tab);
            }
            head.Add(tabs);
            guardianPath.Add(head);
            // With no guardian state, only the header with back button and tabs is shown.
            if (state == null) return;
            // goal stays null when no ladder is loaded or it has no next goal. Everything that
            // reads it checks for null.
            GuardianGoalInfo goal = ladder?.next;

            // The selected guardian, big: level in a star-pip shield, XP progress, and the
            // single next reward; the full ladder with the reward arts is the lane below.
            VisualElement summary = GBox("guardian-path-summary");
            Label pipCount;
            // GShield hands back its pip-count label through the out parameter. This build does
            // not use that label further.
            summary.Add(GShield("guardian-path-shield", state.level, out pipCount));
            VisualElement summaryCopy = GBox("guardian-path-summary-copy");
            // A maxLevel of 0 or less counts as no cap, so atMax is false and the label shows the
            // plain level without stars.
            bool atMax = state.maxLevel > 0 && state.level >= state.maxLevel;
            summaryCopy.Add(GLabel("guardian-path-level", atMax
                ? RiftText.Get("battle.guardian.level_stars", state.level, state.stars)
                : RiftText.Get("battle.guardian.level", state.level)));
            VisualElement bar = GBox("guardian-path-bar");
            VisualElement fill = GBox("guardian-path-fill");
            // Width is xpInLevel / xpToNext, clamped to 0–1. Example: 30 / 120 gives 25%. An
            // xpToNext of 0 or less shows a full bar.
            fill.style.width = Length.Percent(state.xpToNext > 0
                ? Mathf.Clamp01((float)state.xpInLevel / state.xpToNext) * 100f : 100f);
            bar.Add(fill);
            summaryCopy.Add(bar);
            summaryCopy.Add(GLabel("guardian-path-xp", RiftText.Get("menu.guardian.xp_progress",
                state.xpInLevel, state.xpToNext)));
            summary.Add(summaryCopy);
            // The next reward as its own titled block with its own reward art on the right.
            summary.Add(GBox("guardian-path-summary-rule"));
            // The next-reward block appears only when the goal still has XP left and at least one
            // non-null reward. It shows the first such reward.
            GuardianRewardInfo nextReward = goal != null && goal.rewardXpLeft > 0
                ? goal.rewards?.FirstOrDefault(r => r != null) : null;
            if (nextReward != null)
            {
                VisualElement goalBlock = GBox("guardian-path-goal-block");
                goalBlock.Add(GLabel("guardian-path-goal-caption", RiftText.Get("menu.guardian.next_reward_title")));
                // A goal with a positive rewardStar is worded as a star milestone. Otherwise it is
                // worded as a level milestone.
                goalBlock.Add(GLabel("guardian-path-goal", goal.rewardStar > 0
                    ? RiftText.Get("menu.guardian.next_reward_star", GuardianRewardName(nextReward), goal.rewardStar)
                    : RiftText.Get("menu.guardian.next_reward_at", GuardianRewardName(nextReward), goal.rewardLevel)));
                summary.Add(goalBlock);
                VisualElement goalArt = GBox("guardian-path-goal-art");
                FillGuardianRewardArt(goalArt, nextReward);
                summary.Add(goalArt);
            }
            guardianPath.Add(summary);

            // The body: the ladder lane + the relic collection.
            VisualElement body = GBox("guardian-path-body");
            body.pickingMode = PickingMode.Position;
            guardianPath.Add(body);
            // A missing or empty level list stops the build after the body, so neither the lane
            // nor the relic grid is built.
            if (ladder == null || ladder.levels == null || ladder.levels.Length == 0)
            {
                // The error text is shown only when the ladder is not loading and an error string
                // is present. Otherwise the loading text is shown.
                body.Add(GLabel("guardian-path-loading", account.GuardianLadderLoading || string.IsNullOrEmpty(account.GuardianLadderError)
                    ? RiftText.Get("menu.guardian.loading") : RiftText.Error(account.GuardianLadderError)));
                return;
            }
            VisualElement lanePanel = GBox("guardian-lane-panel");   // the whole ladder block is one panel
            lanePanel.pickingMode = PickingMode.Position;
            ScrollView lane = new ScrollView(ScrollViewMode.Horizontal) { name = "guardianLane" };
            lane.AddToClassList("guardian-lane");   // same full-bleed surface as the home lane
            lane.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            lane.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            lane.AddToClassList("phone-hscroll");   // see DragScroll: touch without a display needs a mouse
            lane.mode = ScrollViewMode.Horizontal;
            lane.nestedInteractionKind = ScrollView.NestedInteractionKind.ForwardScrolling;
            lane.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
            // Null cells are dropped and the rest are sorted by level. Child index equals level −
            // 1 only when levels run 1, 2, 3… without gaps.
            GuardianLevelCell[] cells = ladder.levels.Where(c => c != null).OrderBy(c => c.level).ToArray();
            foreach (GuardianLevelCell cell in cells)
                lane.Add(GuardianLevelCellView(cell, state.level));
            // The star cell is appended after the levels but is not counted in total below.
            if (ladder.starXp > 0)
                lane.Add(GuardianStarCell(ladder));   // the repeating star cycle at the end of the road
            lanePanel.Add(lane);
            body.Add(lanePanel);
            // Lets the lane be dragged as well as swiped (see DragScroll).
            DragScroll.Attach(lane);
            // The range scrollbar, a sibling of the lane.
            VisualElement scrollRange = GBox("guardian-lane-range");
            VisualElement scrollTrack = GBox("guardian-lane-track");
            VisualElement scrollThumb = GBox("guardian-lane-thumb");
            scrollTrack.Add(scrollThumb);
            scrollRange.Add(scrollTrack);
            Label scrollRangeText = GLabel("guardian-lane-range-text", "");
            scrollRange.Add(scrollRangeText);
            lanePanel.Add(scrollRange);
            // Counts only level cells, so the range caption never counts the star cell.
            int total = cells.Length; 
            // Adds one to the raw scroll offset before passing it on. LaneRange subtracts it
            // again.
            lane.horizontalScroller.valueChanged += value => LaneRange.Refresh(scrollThumb, scrollRangeText, 1 + value, total, state.level);
            // A layout pass also refreshes the bar, so the thumb and caption are set before the
            // first scroll.
            lane.RegisterCallback<GeometryChangedEvent>(_ => LaneRange.Refresh(scrollThumb, scrollRangeText, 1 + lane.horizontalScroller.value, total, state.level));
            // A guardian at level 0 gives −1, which makes CentreLane do nothing.
            int current = state.level - 1;   // levels start at 1: level L is child L - 1
            // Centring the current level must not be a one-shot: the viewport and content
            // widths land a frame or two after the first build, so the lane centres again
            // on every content size change.
            bool centred = false;
            void CentreLane()
            {
                // Requires at least one child after the current one in the lane.
                if (centred || current < 0 || lane.contentContainer.childCount <= current + 1) return;
                float viewport = lane.contentViewport.layout.width;
                float width = lane.contentContainer.layout.width;
                // Waits until the viewport is wider than 100 and the content is wider than the
                // viewport. The negated comparisons also reject NaN widths from a layout that has
                // not happened yet.
                if (!(viewport > 100f) || !(width > viewport)) return;
                // The target is lead + half a pitch + pitch × index − half the viewport, which
                // puts the current cell's centre in the middle of the view. Example: index 2 in a
                // 400-wide viewport gives 28 + 96 + 384 − 200 = 308.
                DragScroll.ScrollTo(lane, 28 + (220 - 28) * 0.5f + (220 - 28) * current - viewport * 0.5f);
            }
            // Runs on every content size change, so later layout passes can still centre the lane.
            lane.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => CentreLane());
            // Also tries once 30 ms after the build, in case no geometry event arrives.
            lane.schedule.Execute(CentreLane).StartingIn(30);

            // The relic collection under the lane.
            VisualElement relicsPanel = GBox("guardian-relics-panel");
            relicsPanel.pickingMode = PickingMode.Position;
            relicsPanel.Add(GLabel("guardian-relics-heading", RiftText.Get("menu.guardian.relics_title")));
            VisualElement relicGrid = GBox("guardian-relics-grid");
            relicGrid.pickingMode = PickingMode.Position;
            // Relics that are null or unknown to Relics.Get are skipped, so every tile has a known
            // relic.
            foreach (GuardianRelicCell cell in (ladder.relics ?? new GuardianRelicCell[0])
                .Where(r => r != null && Relics.Get(r.id) != null))
            {
                string relicId = cell.id;
                // A null equipped relic is compared as "", so no tile is marked as chosen.
                Button tile = GuardianRelicTile(relicId, cell.open, cell.level, relicId == (state.relic ?? ""), false);
                // Opens the picker already focused on the tapped relic.
                tile.clicked += () => { guardianPickerFocus = relicId; ShowRelicPicker(relicId); };
                relicGrid.Add(tile);
            }
            relicsPanel.Add(relicGrid);
            body.Add(relicsPanel);
        }

        /// <summary>
        /// Frames and titles only ever use a texture. Other types try FillPassArt first and fall
        /// back to the texture only when FillPassArt added no children. A null texture leaves the
        /// element empty.
        /// </summary>
        void FillGuardianRewardArt(VisualElement art, GuardianRewardInfo r)
        {
            if (r.type == "frame" || r.type == "title")
            {
                Texture2D art2d = GuardianRewardTexture(r);
                if (art2d != null) art.style.backgroundImage = new StyleBackground(art2d);
            }
            else
            {
                FillPassArt(art, r.type, r.id, false);
                if (art.childCount == 0)
                {
                    Texture2D art2d = GuardianRewardTexture(r);
                    if (art2d != null) art.style.backgroundImage = new StyleBackground(art2d);
                }
            }
        }

        /// <summary>One lane node: two halves of the road, lit on both sides for a passed
        /// level and on the left half for the current one — a road around the node, not a
        /// framed box.</summary>
        VisualElement GuardianNode(string state, string text, bool leftGold, bool rightGold)
        {
            // Builds the left road half, the right road half, then the numbered node, in that
            // order in the wrapper. The node's class is "node-" plus the state passed in.
            VisualElement roadWrap = GBox("guardian-cell-road");
            VisualElement left = GBox("guardian-road-left");
            left.AddToClassList(leftGold ? "is-gold" : "is-dim");
            roadWrap.Add(left);
            VisualElement right = GBox("guardian-road-right");
            right.AddToClassList(rightGold ? "is-gold" : "is-dim");
            roadWrap.Add(right);
            VisualElement node = GBox("guardian-cell-node");
            node.AddToClassList("node-" + state);
            node.Add(GLabel("guardian-cell-number", text));
            roadWrap.Add(node);
            return roadWrap;
        }

        VisualElement GuardianLevelCellView(GuardianLevelCell cell, int current)
        {
            // A cell counts as reached when the server flags it or when its level is at or below
            // the guardian's level.
            bool reached = cell.reached || cell.level <= current;
            bool isCurrent = cell.level == current;
            VisualElement wrap = GBox("guardian-cell");
            wrap.EnableInClassList("is-reached", reached);
            wrap.EnableInClassList("is-current", isCurrent);
            wrap.EnableInClassList("is-skipped", cell.skipped);
            wrap.Add(GLabel("guardian-cell-current", isCurrent ? RiftText.Get("menu.guardian.current_level") : ""));
            wrap.Add(GuardianNode(isCurrent ? "current" : reached ? "reached" : "locked", cell.level.ToString(),
                leftGold: cell.level <= current, rightGold: cell.level < current));
            VisualElement card = GBox("guardian-cell-card");
            // At most two non-null rewards appear on a card.
            GuardianRewardInfo[] rewards = (cell.rewards ?? new GuardianRewardInfo[0])
                .Where(r => r != null).Take(2).ToArray();
                // The reward arts: each reward's illustration drawn in the well, raw.
                VisualElement rewardWell = GBox("guardian-cell-rewards");
                VisualElement arts = GBox("guardian-cell-arts");
                // The glow is added only behind the art of reached cells that have rewards.
                if (reached && rewards.Length > 0) arts.Add(GBox("guardian-cell-glow"));
                foreach (GuardianRewardInfo r in rewards)
                {
                    VisualElement art = GBox("guardian-cell-art");
                    FillGuardianRewardArt(art, r);
                    arts.Add(art);
                }
                rewardWell.Add(arts);
                // The reward's name under the icon, like a collection tile — unlocked and
                // locked levels alike, so the whole lane is named.
                if (rewards.Length > 0)
                    rewardWell.Add(GLabel("guardian-cell-reward-name", string.Join("\n", rewards.Select(GuardianRewardName))));
                card.Add(rewardWell);
            // The level's unlocks follow the rewards on the card: relics show their icon,
            // other unlocks a lock until the level is reached.
            foreach (GuardianUnlockInfo u in (cell.unlocks ?? new GuardianUnlockInfo[0]).Where(u => u != null).Take(3))
            {
                VisualElement quote = GBox("guardian-cell-unlock");
                bool opened = reached;
                quote.EnableInClassList("is-opened", opened);
                // Relic unlocks always show their icon. Other unlocks show a lock only while
                // unopened, so opened non-relic unlocks have no icon.
                if (u.kind == "relic")
                    quote.Add(GRelicIcon(u.id, "guardian-cell-unlock-icon"));
                else if (!opened)
                {
                    RiftIcon lockIcon = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                    lockIcon.AddToClassList("guardian-cell-unlock-icon");
                    quote.Add(lockIcon);
                }
                quote.Add(GLabel("guardian-cell-unlock-name", GuardianText.UnlockName(u)));
                card.Add(quote);
            }
            // A skipped cell never shows the reached label, even if it is also granted.
            if (cell.skipped) card.Add(GLabel("guardian-cell-state", RiftText.Get("menu.guardian.skipped")));
            else if (cell.granted) card.Add(GLabel("guardian-cell-state", RiftText.Get("menu.guardian.reached")));
            wrap.Add(card);
            return wrap;
        }

        /// <summary>The star cycle past the level cap: one more node at the end of the road,
        /// with the cycle rewards and requirement.</summary>
        /// <summary>
        /// The range bar under the guardian lane. position is the lane's scroll offset plus one; the
        /// level cells stand Pitch apart after a Lead, as CentreLane places them. The thumb, one
        /// level wide, stands where the first level in view stands among all of them; the caption
        /// reads that level out of total, marked while it is the guardian's own.
        /// </summary>
        static class LaneRange
        {
            /// <summary>
            /// These must match the 28 and 220 − 28 used in CentreLane, or the thumb and caption
            /// drift from the cells.
            /// </summary>
            const float Lead = 28f, Pitch = 220f - 28f;
            public static void Refresh(VisualElement thumb, Label caption, float position, int total, int current)
            {
                // Leaves the thumb and caption as they were when there are no cells or the scroll
                // value is NaN.
                if (total <= 0 || float.IsNaN(position)) return;
                // position − 1 is the scroll offset. Example: offset 500 gives (500 − 28) / 192 =
                // 2.46, floor 2, so the first level is 3. Offset 0 gives level 1.
                int first = Mathf.Clamp(1 + Mathf.FloorToInt(Mathf.Max(0f, position - 1f - Lead) / Pitch), 1, total);
                thumb.style.width = Length.Percent(100f / total);
                // Example with total 10 and first 3: the thumb is 10% wide and starts at 20%.
                thumb.style.left = Length.Percent(100f * (first - 1) / total);
                caption.text = first + " / " + total;
                caption.EnableInClassList("is-current", first == current);
            }
        }

        /// <summary>
        /// The star cell counts as reached once the ladder has at least one star. Its right road
        /// half is never gold because nothing follows it.
        /// </summary>
        VisualElement GuardianStarCell(GuardianLadderInfo ladder)
        {
            VisualElement wrap = GBox("guardian-cell");
            wrap.AddToClassList("guardian-cell--stars");
            wrap.EnableInClassList("is-reached", ladder.stars > 0);
            wrap.Add(GLabel("guardian-cell-current", ""));
            wrap.Add(GuardianNode(ladder.stars > 0 ? "reached" : "locked", "★",
                leftGold: ladder.stars > 0, rightGold: false));
            VisualElement card = GBox("guardian-cell-card");
            card.Add(GLabel("guardian-cell-stars-title", RiftText.Get("menu.guardian.unlock.stars")));
            card.Add(GLabel("guardian-cell-stars-rule",
                RiftText.Get("menu.guardian.stars_rule", ladder.maxLevel, ladder.starXp)));
            // Lists every non-null reward in the star cycle, each with a star prefix.
            foreach (GuardianRewardInfo r in (ladder.starCycle ?? new GuardianRewardInfo[0]).Where(r => r != null))
                card.Add(GLabel("guardian-cell-stars-reward", "★ " + GuardianRewardName(r)));
            // The star count is shown only after a first star has been earned.
            if (ladder.stars > 0)
                card.Add(GLabel("guardian-cell-state", RiftText.Get("menu.guardian.stars", ladder.stars)));
            wrap.Add(card);
            return wrap;
        }

        Button GuardianRelicTile(string id, bool open, int level, bool chosen, bool focused)
        {
            // The empty id is the no-relic option, and its element name uses "none".
            Button tile = new Button { name = "guardianRelic_" + (id == "" ? "none" : id) };
            tile.AddToClassList("guardian-relic-tile");
            tile.EnableInClassList("is-locked", !open);
            tile.EnableInClassList("is-chosen", chosen);
            tile.EnableInClassList("is-focused", focused);
            tile.Add(GRelicIcon(id, "guardian-relic-tile-icon"));
            tile.Add(GLabel("guardian-relic-tile-name", GuardianText.RelicName(id)));
            // Chosen wins over open. A locked tile states its unlock level, and an open tile that
            // is not chosen has no state text.
            tile.Add(GLabel("guardian-relic-tile-state",
                chosen ? RiftText.Get("menu.guardian.relic_chosen")
                : open ? "" : RiftText.Get("menu.guardian.relic_locked", level)));
            if (!open)
            {
                RiftIcon lockIcon = new RiftIcon { icon = "lock-painted", pickingMode = PickingMode.Ignore };
                lockIcon.AddToClassList("guardian-relic-tile-lock");
                tile.Add(lockIcon);
            }
            return tile;
        }

        // ── Relic picker: modal over the path, every relic with its level and state. ──

        void ShowRelicPicker(string focus = null)
        {
            // Uses the same guard as ShowGuardianPath.
            if (account == null || !account.GuardianAvailable) return;
            CloseRelicPicker();
            // Focus is the given id if there is one, else the equipped relic when Relics knows it,
            // else "" for the no-relic option.
            guardianPickerFocus = focus
                ?? (Relics.Get(account.GuardianRelic) != null ? account.GuardianRelic : "");
            guardianPicker = new VisualElement { name = "guardianRelicPicker" };
            guardianPicker.AddToClassList("guardian-shade");
            // Only a press on the shade itself closes the picker. Presses inside the panel target
            // the panel or its children.
            guardianPicker.RegisterCallback<PointerDownEvent>(e =>
            {
                if (ReferenceEquals(e.target, guardianPicker)) CloseRelicPicker();
            });
            GuardianHost().Add(guardianPicker);
            BuildRelicPickerContent();
            // Unlike the path screen, the picker loads the ladder only when none is held yet.
            if (account.GuardianLadder == null) account.LoadGuardianLadder();
            GameAudio.Play("ui_open");
        }

        void CloseRelicPicker()
        {
            if (guardianPicker == null) return;
            guardianPicker.RemoveFromHierarchy();
            guardianPicker = null;
            guardianPickerBuiltFor = null;
        }

        /// <summary>
        /// Rebuilt completely on every focus change, on the start of a choice, and after a failed
        /// choice.
        /// </summary>
        void BuildRelicPickerContent()
        {
            if (guardianPicker == null) return;
            GuardianLadderInfo ladder = account.GuardianLadder;
            guardianPickerBuiltFor = ladder;
            guardianPicker.Clear();
            VisualElement panel = GBox("guardian-picker");
            panel.pickingMode = PickingMode.Position;
            guardianPicker.Add(panel);
            VisualElement head = GBox("guardian-picker-head");
            head.Add(GLabel("guardian-picker-title", RiftText.Get("menu.guardian.relics_title")));
            Button pickerClose = new Button(CloseRelicPicker) { name = "guardianPickerClose", tooltip = RiftText.Get("common.close") };
            pickerClose.AddToClassList("guardian-picker-close");
            RiftIcon closeIcon = new RiftIcon { icon = "close", pickingMode = PickingMode.Ignore };
            closeIcon.AddToClassList("guardian-picker-close-icon");
            pickerClose.Add(closeIcon);
            head.Add(pickerClose);
            panel.Add(head);
            panel.Add(GLabel("guardian-picker-subtitle", RiftText.Get("menu.guardian.relic_pick_subtitle")));
            // Without relic data the panel shows only the header, subtitle and loading text.
            if (ladder == null || ladder.relics == null)
            {
                panel.Add(GLabel("guardian-path-loading", RiftText.Get("menu.guardian.loading")));
                return;
            }
            // An equipped id that Relics does not know counts as "", so the no-relic option shows
            // as chosen.
            string equipped = Relics.Get(account.GuardianRelic) != null ? account.GuardianRelic : "";
            VisualElement grid = GBox("guardian-picker-grid");
            grid.pickingMode = PickingMode.Position;
            // The uncarried option always leads.
            var options = new List<(string id, bool open, int level)> { ("", true, 0) };
            options.AddRange((ladder.relics ?? new GuardianRelicCell[0])
                .Where(r => r != null && Relics.Get(r.id) != null)
                .Select(r => (r.id, r.open, r.level)));
            foreach ((string id, bool open, int level) in options)
            {
                string relic = id;
                Button tile = GuardianRelicTile(relic, open, level, relic == equipped, relic == guardianPickerFocus);
                tile.clicked += () => { guardianPickerFocus = relic; BuildRelicPickerContent(); };
                grid.Add(tile);
            }
            panel.Add(grid);

            // Detail + the choice.
            var focus = options.FirstOrDefault(e => e.id == guardianPickerFocus);
            VisualElement detail = GBox("guardian-picker-detail");
            detail.Add(GRelicIcon(focus.id ?? "", "guardian-picker-detail-icon"));
            VisualElement copy = GBox("guardian-picker-detail-copy");
            copy.Add(GLabel("guardian-picker-detail-name", GuardianText.RelicName(focus.id ?? "")));
            copy.Add(GLabel("guardian-picker-detail-text", GuardianText.RelicDescription(focus.id ?? "")));
            detail.Add(copy);
            // Choosing needs an open relic that differs from the equipped one, with no choice
            // already in flight.
            bool choosable = focus.open && (focus.id ?? "") != equipped && !guardianChoosing;
            PrimaryButton choose = new PrimaryButton { name = "guardianRelicChoose" };
            // The label order is: locked with its level, then already chosen, then choose.
            choose.text = !focus.open ? RiftText.Get("menu.guardian.relic_locked", focus.level)
                : (focus.id ?? "") == equipped ? RiftText.Get("menu.guardian.relic_chosen")
                : RiftText.Get("menu.guardian.relic_choose");
            choose.AddToClassList("guardian-picker-choose");
            choose.SetEnabled(choosable);
            // The click sends the id captured at this build. Each rebuild makes a new button with
            // the current focus.
            choose.clicked += () => ChooseGuardianRelic(focus.id ?? "");
            detail.Add(choose);
            panel.Add(detail);
        }

        void ChooseGuardianRelic(string id)
        {
            // Ignores repeat calls while a choice is pending.
            if (guardianChoosing) return;
            // A choice is refused with an error while a solo search is running.
            if (SoloSearchNow)
            {
                ShowError(RiftText.Get("error.authored.d121147bb1e2"));
                return;
            }
            guardianChoosing = true;
            // Rebuilding after the flag is set makes the choose button appear disabled until the
            // callback runs.
            BuildRelicPickerContent();
            account.ChooseRelic(id, error =>
            {
                // The flag is cleared before the root check, so a later picker is never left
                // locked.
                guardianChoosing = false;
                if (root == null) return;   // scene went away during the call
                if (!string.IsNullOrEmpty(error))
                {
                    ShowError(error);
                    // A rebuild after an error turns the choose button back on for a retry.
                    BuildRelicPickerContent();
                    return;
                }
                GameAudio.Play("ui_toggle");
                CloseRelicPicker();
                // On success the picker closes first, then RefreshGuardian updates the guardian
                // display.
                RefreshGuardian();
            });
        }
    }
}
