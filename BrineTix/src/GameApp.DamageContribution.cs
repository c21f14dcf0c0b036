/*
 * Builds and refreshes a paged modal table of each hero's damage for one player, and holds small
 * helpers for slow-effect frost colours and the battle emote layer. OpenDamage creates every
 * widget once and stores it in the damage fields. RefreshDamageContents then fills those widgets
 * from DamageStats.Rows, and every later OpenDamage call made while the window is open only
 * refreshes it. The tab, sort and page buttons change the view fields (damageWholeMatch,
 * damageSortPosition, damageSortAscending, damagePage) and then call OpenDamage again.
 * ReleaseDamageView drops the stored references so that the next open rebuilds the window.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// On a free-placement map every field location shares one generic cell caption and the
        /// slot is ignored. Otherwise the slot is shown 1-based, so slot 0 reads as 1.
        /// </summary>
        string FieldPlaceText(int slot) => FreePlacementMap
            ? RiftText.Get("battle.damage.field_cell") : RiftText.Get("battle.damage.field_slot", slot + 1);

        /// <summary>Frost colour of the strongest active slow on the enemy,
        /// chosen by the hero behind it.</summary>
        Color FrostColor(Player p, Enemy e, out float sheen)
        {
            // The sheen stays 0.3 for every fallback return and for "taire". Only "runa" and an
            // active "vespa" slow change it.
            sheen = 0.3f;
            EnemyStatus best = null;
            // Only unexpired slows count. Because the comparison is strict, a tie in power keeps
            // the status found first.
            foreach (var es in e.statuses)
                if (es.kind == AbilityKind.Slow && es.expires > state.time
                    && (best == null || es.power > best.power)) best = es;
            if (best == null) return UltFx.Ice;
            // The source hero is looked up by uid in this player's roster. A slow whose source is
            // not on that roster falls back to plain ice.
            var hero = p.heroes.Find(q => q.uid == best.source);
            if (hero == null) return UltFx.Ice;
            // A status in slot 2 counts as the active case. Every other slot takes the non-active
            // branch.
            bool active = best.slot == 2;
            switch (hero.id)
            {
                case "runa": sheen = active ? 1f : 0.6f; return UltimateColor(p, hero, UltFx.Moon);
                // A non-active "vespa" slow returns before touching the sheen, so the sheen stays
                // at 0.3.
                case "vespa": if (!active) return UltFx.Ice; sheen = 0f; return UltimateColor(p, hero, UltFx.Plague);
                case "taire": return UltimateColor(p, hero, UltFx.Ice);
                default: return UltFx.Ice;
            }
        }

        // ---- Damage contribution ----
        void ReleaseDamageView()
        {
            // This only drops the references and destroys nothing itself. Once damagePanel is
            // null, OpenDamage's reuse check fails and the next open builds the whole window
            // again.
            damagePanel = damageContent = null;
            damageTotalLabel = damageScopeLabel = damagePageLabel = null;
            damagePositionLabel = damageSortLabel = damageEmptyLabel = null;
            damageUnavailableLabel = null;
            damagePrevious = damageNext = null;
            damagePositionMark = damageSortMark = damagePreviousMark = damageNextMark = null;
            damageWaveTab = damageMatchTab = null;
            damageRows = null;
        }

        DamageArrowView CreateDamageArrow(string name, Transform parent, float x, float y,
                                          float width, float height, float picture, DamageArrow direction)
        {
            // The arrow always ends up with either the vector icon or the three RawImages, never
            // both. SetDamageArrow checks view.vector to tell which one it has.
            var view = new DamageArrowView
            {
                root = CardRect(name, parent, x, y, width, height),
                picture = picture
            };
            // If the arrow texture cannot be loaded, a gold HeroPanelIcon drawn on the root is
            // used instead.
            var svg = Resources.Load<Texture2D>("UI/Battle/damage-arrow");
            // Each picture is a child centred on the root with a centre pivot. It ignores
            // raycasts, so the button underneath still receives clicks.
            RawImage Picture(string part)
            {
                var go = new GameObject(name + " " + part, typeof(RectTransform));
                var r = go.GetComponent<RectTransform>();
                r.SetParent(view.root, false);
                r.pivot = new Vector2(.5f, .5f);
                r.anchorMin = r.anchorMax = new Vector2(.5f, .5f);
                var image = go.AddComponent<RawImage>();
                image.texture = svg;
                image.raycastTarget = false;
                return image;
            }
            if (!svg)
            {
                view.vector = view.root.gameObject.AddComponent<HeroPanelIcon>();
                view.vector.color = Gold;
                view.vector.raycastTarget = false;
            }
            else
            {
                view.single = Picture("arrow");
                view.upper = Picture("up");
                view.lower = Picture("down");
            }
            // Applies the starting direction in its active look, so the arrow is correct before
            // the first refresh.
            SetDamageArrow(view, direction, true);
            return view;
        }

        void SetDamageArrow(DamageArrowView view, DamageArrow direction, bool active)
        {
            if (view.vector != null)
            {
                // Any direction not listed here, which in practice means Both, maps to SortBoth.
                view.vector.symbol = direction == DamageArrow.Left ? HeroPanelIcon.Symbol.ChevronLeft
                    : direction == DamageArrow.Right ? HeroPanelIcon.Symbol.ChevronRight
                    : direction == DamageArrow.Down ? HeroPanelIcon.Symbol.SortDown
                    : direction == DamageArrow.Up ? HeroPanelIcon.Symbol.SortUp : HeroPanelIcon.Symbol.SortBoth;
                // An inactive vector arrow keeps its gold colour at 25% alpha.
                view.vector.color = active ? Gold : new Color(Gold.r, Gold.g, Gold.b, 0.25f);
                view.vector.SetVerticesDirty();
                return;
            }
            // Alpha is 0.4 for Both whatever the active flag is. Otherwise it is 1 when active and
            // 0.3 when inactive.
            var tint = new Color(1f, 1f, 1f, direction == DamageArrow.Both ? 0.4f : active ? 1f : 0.3f);
            // Place sizes each picture as a square, moves it vertically, rotates it and optionally
            // mirrors it horizontally.
            void Place(RawImage picture, float side, float centreY, float angle, bool mirror)
            {
                var rt = picture.rectTransform;
                rt.sizeDelta = new Vector2(side, side);
                rt.anchoredPosition = new Vector2(0f, centreY);
                rt.localEulerAngles = new Vector3(0f, 0f, angle);
                rt.localScale = new Vector3(mirror ? -1f : 1f, 1f, 1f);
                picture.color = tint;
            }
            float size = view.picture;
            bool both = direction == DamageArrow.Both;
            view.single.gameObject.SetActive(!both);
            view.upper.gameObject.SetActive(both);
            view.lower.gameObject.SetActive(both);
            if (both)
            {
                // Both shows two smaller arrows at 62% of the picture size, offset by 42% of that
                // size. For a picture of 20 each arrow is 12.4 wide and centred at about ±5.2.
                float each = size * .62f;
                Place(view.upper, each, each * .42f, 90f, false);
                Place(view.lower, each, -each * .42f, -90f, false);
                return;
            }
            // The unrotated picture serves as Right. Up and Down rotate it by ±90°, and Left
            // mirrors it through a negative x scale.
            Place(view.single, size,
                0f,
                direction == DamageArrow.Up ? 90f : direction == DamageArrow.Down ? -90f : 0f,
                direction == DamageArrow.Left);
        }

        void CloseDamage()
        {
            // The decision is read before CloseModal runs, so it uses the flags as they were while
            // the window was open. The result window reopens if the damage view came from it or a
            // result is still required; otherwise uiKey is cleared.
            bool returnToResult = damageFromResult || NeedsBattleResult;
            CloseModal();
            if (returnToResult) OpenBattleResult();
            else uiKey = "";
        }

        void SortDamage(bool position)
        {
            // Clicking the column that is already sorted flips its direction. Switching columns
            // sets ascending to the value of position, so position starts ascending and amount
            // starts descending.
            damageSortAscending = damageSortPosition == position ? !damageSortAscending : position;
            damageSortPosition = position;
            // The default resetPage of true sends every sort change back to the first page.
            OpenDamage();
        }

        DamageTabView CreateDamageTab(Transform parent, string name, string caption,
                                      float x, Action action)
        {
            // Tabs share a fixed y of 173 and a size of 306×56, and only x differs. The selected
            // surface is added behind the caption as the first sibling.
            var button = ResultButton(parent, name, caption, x, 173f, 306f,
                56f, action, false, true);
            var active = HeroSurface("Selected tab", button.transform,
                0f, 0f, 306f, 56f, new Color(1f, .95f, .78f), 6f);
            active.SetAsFirstSibling();
            var surface = active.GetComponent<HeroCardSurface>();
            surface.raycastTarget = false;
            surface.top = new Color(1f, .87f, 0.55f);
            surface.bottom = new Color(.88f, .68f, .32f);
            return new DamageTabView
            {
                button = button,
                normal = button.targetGraphic,
                selected = surface,
                caption = button.GetComponentInChildren<Text>()
            };
        }

        void RefreshDamageTab(DamageTabView tab, bool active)
        {
            // The early return skips the work when the state is unchanged, which matters because
            // every refresh calls this for both tabs.
            if (tab.active == active) return;
            tab.active = active;
            tab.selected.gameObject.SetActive(active);
            // Swapping the targetGraphic makes the button's state transitions tint whichever
            // surface is visible.
            tab.button.targetGraphic = active ? tab.selected : tab.normal;
            tab.caption.color = active ? Ink : White;
        }

        void OpenDamage(bool resetPage = true)
        {
            // Without a viewed player nothing is built, even when the window is entered from the
            // result view.
            if (ViewedPlayer == null) return;
            if (resetPage) damagePage = 0;
            // When the window is already up, only its contents are refreshed. This is the path
            // taken by the tab, sort and page callbacks.
            if (damageOpen && modal && damagePanel)
            {
                RefreshDamageContents();
                return;
            }
            // Once the window has been opened from the result view it stays marked that way across
            // reopenings.
            bool fromResult = resultOpen || damageFromResult;
            var panel = ResultWindow("Hero damage window", ResultWindowHeight, ResultWindowWidth);
            damagePanel = panel;
            damageOpen = true;
            damageFromResult = fromResult;

            ResultTitle(panel, RiftText.Get("battle.damage.title"), 18f, ResultWindowWidth);
            ResultRule(panel, 103f, 470f);
            var close = BattleClose("Close damage", panel, 1048f, 24f, 48f, CloseDamage);
            TouchArea(close, 88f, 76f);
            ResultText(panel, RiftText.Get("battle.damage.explanation"), 60f, 121f, 1000f,
                32f, 17, Muted, false, TextAnchor.MiddleCenter);
            // The unsupported message sits on the panel rather than in damageContent, so it can
            // stay visible while all of the content is hidden.
            damageUnavailableLabel = ResultText(panel, RiftText.Get("battle.damage.unsupported"),
                100f, 330f, 920f, 100f, 27, White, false, TextAnchor.MiddleCenter);

            // Everything that depends on damage-data support goes under this full-window
            // container, so a single SetActive call shows or hides it all.
            damageContent = CardRect("Damage content", panel, 0f, 0f, ResultWindowWidth, ResultWindowHeight);
            damageWaveTab = CreateDamageTab(damageContent, "Damage current wave",
                RiftText.Get("battle.damage.wave"), 40f, () =>
                {
                    damageWholeMatch = false;
                    OpenDamage();
                });
            damageMatchTab = CreateDamageTab(damageContent, "Damage whole match",
                RiftText.Get("battle.damage.match"), 360f, () =>
                {
                    damageWholeMatch = true;
                    OpenDamage();
                });
            damageTotalLabel = ResultText(damageContent, "", 710f, 169f, 366f, 62f, 33, Gold,
                false, TextAnchor.MiddleRight);
            damageTotalLabel.name = "Damage total";
            damageScopeLabel = ResultText(damageContent, "", 44f, 237f, 600f, 27f,
                17, Muted, false, TextAnchor.MiddleLeft);

            var header = HeroSurface("Damage table header", damageContent, 36f, 272f, 1048f, 38f,
                new Color(.25f, .44f, .51f, .45f), 3f);
            ResultText(header, RiftText.Get("battle.damage.hero"), 18f, 0f, 320f, 38f, 20, Muted,
                false, TextAnchor.MiddleLeft);
            var positionButton = CardButton("Sort damage position", header,
                460f, 0f, 285f, 38f, Color.clear, () => SortDamage(true), true);
            damagePositionLabel = ResultText(positionButton.transform, "", 12f, 0f, 260f,
                38f, 20, Muted, false, TextAnchor.MiddleLeft);
            var sortButton = CardButton("Sort damage amount", header,
                870f, 0f, 162f, 38f, Color.clear, () => SortDamage(false), true);
            damageSortLabel = ResultText(sortButton.transform, "", 0f, 0f, 134f, 38f, 20, Muted,
                false, TextAnchor.MiddleRight);
            // The x of 0 is temporary. RefreshDamageContents moves this mark to just after the
            // position label's text.
            damagePositionMark = CreateDamageArrow("Damage position sort mark",
                positionButton.transform, 0f, 10f, 12f, 18f,
                20f, DamageArrow.Both);
            damageSortMark = CreateDamageArrow("Damage amount sort mark",
                sortButton.transform, 142f, 10f, 12f, 18f, 20f, DamageArrow.Down);

            damageEmptyLabel = ResultText(damageContent, RiftText.Get("battle.damage.empty"),
                100f, 430f, 920f, 70f, 27, Muted, false, TextAnchor.MiddleCenter);
            // Seven row views are reused for every page. Rows sit 54 apart starting at y 315, so
            // the last row is at 639, above the pager at 716.
            damageRows = new DamageRowView[7];
            for (int i = 0; i < damageRows.Length; ++i)
            {
                var card = HeroSurface("Damage row", damageContent,
                    36f, 315 + i * 54, 1048f, 50f, new Color(.28f, .48f, .57f, .54f), 3f);
                var table = card.GetComponent<HeroCardSurface>();
                table.top = new Color(.032f, .085f, .12f, .96f);
                table.bottom = new Color(.008f, .03f, .05f, .96f);
                table.raycastTarget = false;
                // The circular mask clips the portrait with showMaskGraphic off, so the ring shape
                // is never drawn. The 48-unit portrait bounds overhang the 44-unit mask by 2 on
                // each side so the portrait fills the circle.
                var mask = CardRect("Damage portrait mask", card, 8f, 3f, 44f, 44f);
                var ring = mask.gameObject.AddComponent<Image>();
                ring.sprite = OwnerCircle();
                ring.raycastTarget = false;
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var row = new DamageRowView
                {
                    root = card,
                    portrait = CardRect("Damage portrait bounds", mask, -2f, -2f, 48f, 48f),
                    name = ResultText(card, "", 66f, 0f, 240f, 50f, 25, White,
                        true, TextAnchor.MiddleLeft),
                    stars = new GameObject[4]
                };
                // Four stars are placed 22 apart from x 300. Each star is shown or hidden per row
                // during refresh.
                for (int star = 0; star < row.stars.Length; ++star)
                    row.stars[star] = CardSymbol("Damage star", card, HeroPanelIcon.Symbol.Star,
                        300 + star * 22, 14f, 20f, 20f, Gold).gameObject;
                row.location = ResultText(card, "", 472f, 0f, 320f, 50f, 20, Muted,
                    false, TextAnchor.MiddleLeft);
                row.amount = ResultText(card, "", 805f, 0f, 224f, 50f, 29, Gold,
                    true, TextAnchor.MiddleRight);
                damageRows[i] = row;
            }

            // The pager callbacks pass false so the page is not reset. RefreshDamageContents
            // clamps an out-of-range page back into bounds.
            damagePrevious = ResultButton(damageContent, "Previous damage page", "", 54f, 716f, 84f, 44f,
                () => { --damagePage; OpenDamage(false); }, false, true);
            damagePreviousMark = CreateDamageArrow("Previous damage page chevron",
                damagePrevious.transform, 32f, 10f, 20f, 24f, 28f,
                DamageArrow.Left);
            damagePageLabel = ResultText(damageContent, "", 155f, 716f, 100f, 44f, 24, White,
                false, TextAnchor.MiddleCenter);
            damagePageLabel.name = "Damage page";
            damageNext = ResultButton(damageContent, "Next damage page", "", 274f, 716f, 84f, 44f,
                () => { ++damagePage; OpenDamage(false); }, false, true);
            damageNextMark = CreateDamageArrow("Next damage page chevron",
                damageNext.transform, 32f, 10f, 20f, 24f, 28f,
                DamageArrow.Right);
            ResultText(damageContent, RiftText.Get("battle.damage.kept_contribution"), 410f, 715f,
                665f, 48f, 17, Muted, false, TextAnchor.MiddleRight);
            RefreshDamageContents();
            // uiKey is recorded after the first fill.
            uiKey = Key();
        }

        void RefreshDamageContents()
        {
            // Each refresh path calls this, so it must tolerate a closed window or a missing
            // state.
            if (!damageOpen || !damagePanel || state == null) return;
            // A window opened from the result view shows Me; otherwise it shows the currently
            // viewed player.
            Player player = damageFromResult ? Me : ViewedPlayer;
            if (player == null) return;
            // With a damageVersion below 2 only the unsupported message is shown, and the method
            // stops before touching any rows.
            bool supported = state.damageVersion >= 2;
            damageUnavailableLabel.gameObject.SetActive(!supported);
            damageContent.gameObject.SetActive(supported);
            if (!supported) return;
            RefreshDamageTab(damageWaveTab, !damageWholeMatch);
            RefreshDamageTab(damageMatchTab, damageWholeMatch);
            // The wave tab's caption gains a wave number only once the player's hp is 0 or less.
            int clearedWave = DamageStats.Wave(player, state.wave);
            damageWaveTab.caption.text = player.hp <= 0
                ? RiftText.Get("battle.damage.wave_number", clearedWave)
                : RiftText.Get("battle.damage.wave");
            var rows = DamageStats.Rows(player, damageWholeMatch).ToList();
            // A row's amount is its whole-match total or its damage in the shown wave.
            double Amount(DamageRecord record) => damageWholeMatch ? record.total : record.wave;
            // The position column orders by uid. For the amount column, ties are broken by
            // ascending uid, which keeps the order stable from one refresh to the next.
            if (damageSortPosition)
                rows = (damageSortAscending ? rows.OrderBy(x => x.uid)
                    : rows.OrderByDescending(x => x.uid))
                    .ThenBy(x => x.uid).ToList();
            else rows = (damageSortAscending ? rows.OrderBy(x => Amount(x))
                : rows.OrderByDescending(x => Amount(x))).ThenBy(x => x.uid).ToList();
            // The total adds up every row, not just the rows on the current page. N0 gives group
            // separators and no decimals.
            damageTotalLabel.text = RiftText.Get("battle.damage.total",
                rows.Sum(x => Amount(x)).ToString("N0", RiftText.Culture));
            // The completed suffix is added only for a wave above 0 and only when the player is
            // out or the phase is no longer combat.
            damageScopeLabel.text = damageWholeMatch
                ? RiftText.Get("battle.damage.since_start")
                : RiftText.Get("battle.damage.wave_number", clearedWave)
                    + ((player.hp <= 0 || state.phase != "combat") && clearedWave > 0
                        ? RiftText.Get("battle.damage.completed") : "");
            damagePositionLabel.text = RiftText.Get("battle.damage.position");
            damageSortLabel.text = RiftText.Get("battle.damage.amount");
            // A column that is not the sort key shows the neutral double arrow.
            DamageArrow SortArrow(bool sorted) => !sorted ? DamageArrow.Both
                : damageSortAscending ? DamageArrow.Up : DamageArrow.Down;
            SetDamageArrow(damagePositionMark, SortArrow(damageSortPosition), true);
            // The mark sits 8 units after the label's preferred width, with that width capped at
            // 234. A width of 100 puts the mark at x 120, and the cap keeps x at 254 or less.
            damagePositionMark.root.anchoredPosition = new Vector2(
                12f + Mathf.Min(234f, damagePositionLabel.preferredWidth) + 8f,
                damagePositionMark.root.anchoredPosition.y);
            SetDamageArrow(damageSortMark, SortArrow(!damageSortPosition), true);
            // This is ceiling division with a floor of one page. For 15 rows, (15+6)/7 gives 3
            // pages; for 0 rows it gives 0, which is raised to 1.
            int pageCount = Math.Max(1, (rows.Count + damageRows.Length - 1) / damageRows.Length);
            // Clamping absorbs pages that overshoot after rows shrink or the pager moves too far.
            damagePage = Mathf.Clamp(damagePage, 0, pageCount - 1);
            damageEmptyLabel.gameObject.SetActive(rows.Count == 0);
            for (int i = 0; i < damageRows.Length; ++i)
            {
                var row = damageRows[i];
                // The index is absolute across pages. On page 1, row view 2 shows record 9.
                int rowIndex = damagePage * damageRows.Length + i;
                bool used = rowIndex < rows.Count;
                row.root.gameObject.SetActive(used);
                if (!used) continue;
                DamageRecord record = rows[rowIndex];
                // unit is null when the hero is no longer on the roster, and def is null for a
                // record with no heroId.
                Hero unit = player.heroes.Find(h => h.uid == record.uid);
                HeroDef def = string.IsNullOrEmpty(record.heroId) ? null : Catalog.Hero(record.heroId);
                row.root.name = "Damage row " + record.uid;
                // The portrait is rebuilt only when the hero id or skin changes, keyed as
                // "heroId|skin". Old children are hidden before Destroy because Unity destroys
                // them only at the end of the frame.
                string skin = OwnerSkin(player, def), key = record.heroId + "|" + skin;
                if (row.heroId != key)
                {
                    foreach (Transform child in row.portrait)
                    {
                        child.gameObject.SetActive(false);
                        Destroy(child.gameObject);
                    }
                    if (def != null) HeroPortrait("Damage portrait", row.portrait, def, skin);
                    row.heroId = key;
                }
                // When BattleHeroName returns null, the generic other label is shown instead.
                row.name.text = BattleHeroName(def) ?? RiftText.Get("battle.damage.other");
                // The match view prefers the hero's current stars and falls back to the recorded
                // stars when the hero is gone. The wave view always uses the recorded stars.
                int stars = damageWholeMatch ? unit?.stars ?? record.stars : record.stars;
                for (int star = 0; star < row.stars.Length; ++star)
                    row.stars[star].SetActive(def != null && star < stars);
                // The wave view uses the slot recorded for that wave, where a negative slot means
                // outside the squad. The match view uses the hero's current bench or field slot.
                row.location.text = !damageWholeMatch
                    ? record.waveSlot >= 0 ? FieldPlaceText(record.waveSlot)
                        : RiftText.Get("battle.damage.outside_squad")
                    : unit == null ? RiftText.Get("battle.damage.outside_squad")
                    : unit.bench ? RiftText.Get("battle.damage.bench_slot", unit.slot + 1)
                    : FieldPlaceText(unit.slot);
                row.amount.text = Amount(record).ToString("N0", RiftText.Culture);
                row.amount.name = "Damage amount " + record.uid;
            }
            // The page is stored 0-based and shown 1-based, for example "1 / 3".
            damagePageLabel.text = (damagePage + 1) + " / " + pageCount;
            damagePrevious.interactable = damagePage > 0;
            damageNext.interactable = damagePage + 1 < pageCount;
            // The chevrons follow their buttons, so a disabled pager button shows a dimmed arrow.
            SetDamageArrow(damagePreviousMark, DamageArrow.Left, damagePrevious.interactable);
            SetDamageArrow(damageNextMark, DamageArrow.Right, damageNext.interactable);
        }

        static bool ShowOthersEmotes => BattlePreferences.ShowOthersEmotes;
        static bool ShowEdgeEmotes => BattlePreferences.ShowEdgeEmotes;
        /// <summary>
        /// A player gets three emotes per wave. The sent count only applies while battleEmoteWave
        /// matches the current wave; any other wave reports the full 3. The result never goes below
        /// 0.
        /// </summary>
        int BattleEmotesLeft => state == null || state.wave != battleEmoteWave
            ? 3 : Mathf.Max(0, 3 - battleEmotesSent);
        bool CanUseBattleEmotes => HasPlayersPanel && Me != null && state.phase != "ended"
            && modal == null && !NeedsBattleResult;
        void EnsureBattleEmoteLayer()
        {
            // The layer is created lazily once and stretched to the full ui rect with zero
            // offsets, so it follows later resizes.
            if (battleEmoteLayer) return;
            battleEmoteLayer = CardRect("Battle emotions", ui, 0f, 0f, ui.rect.width, ui.rect.height);
            battleEmoteLayer.anchorMin = Vector2.zero;
            battleEmoteLayer.anchorMax = Vector2.one;
            battleEmoteLayer.offsetMin = battleEmoteLayer.offsetMax = Vector2.zero;
        }
        RectTransform EmoteFrame(string name, float size, bool interactive, out RectTransform pointer)
        {
            // The frame is a square panel with a decorative pointer child at its left edge. The
            // frame image accepts raycasts only when the caller asks for interaction, and the
            // pointer is returned through the out parameter.
            var panel = CardRect(name, battleEmoteLayer, 0f, 0f, size, size);
            pointer = CardRect("Emotion pointer", panel, -5f, 35f, 22f, 30f);
            var tip = pointer.gameObject.AddComponent<BattleEmotePointer>();
            tip.raycastTarget = false;
            var frame = SkinPanel("Emotion frame", panel, 0f, 0f, size, size, "frame-gold")
                .GetComponent<Image>();
            frame.raycastTarget = interactive;
            return panel;
        }

        RawImage EmoteArt(Transform parent, string id, float inset, float size)
        {
            var art = CardRect("Emotion art · " + id, parent, inset, inset, size, size)
                .gameObject.AddComponent<RawImage>();
            art.texture = Resources.Load<Texture2D>("UI/Profile/Emotions/" + id);
            art.raycastTarget = false;
            // A missing texture leaves the art at the full square with no adjustment.
            if (!art.texture) return art;
            float aspect = (float)art.texture.width / art.texture.height;
            // The art is fitted inside the square while keeping its aspect ratio. A 200×100
            // texture in an 80 square draws at 80×40.
            Vector2 drawn = aspect > 1f ? new Vector2(size, size / aspect) : new Vector2(size * aspect, size);
            // The art is shifted right and down by half the spare space to centre it. For the
            // 80×40 case that shift is (0, −20).
            art.rectTransform.anchoredPosition += new Vector2((size - drawn.x) * .5f,
                -(size - drawn.y) * .5f);
            art.rectTransform.sizeDelta = drawn;
            return art;
        }
    }
}
