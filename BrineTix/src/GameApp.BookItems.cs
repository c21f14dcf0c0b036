/*
 * Lays out the hero book's item page, plays Skoll and Azar attack visuals worked out from a
 * player's effect list, keeps light spots and ground shades under placed heroes, and animates
 * looted items flying to a screen destination. The item page reads and writes shared selection
 * state (bookItem, bookItemQualities, bookItemScroll, bookItemInfoScroll), and clicking a catalog
 * card re-renders the whole book. The attack helpers scan p.effects forward from a triggering
 * effect and stop at that source's next attack or ultimate. StartLootFlight queues icons in
 * lootFlights, and UpdateLootPresentation advances them each frame and removes each one once it
 * lands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.EventSystems;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        void BuildBookItems(RectTransform screen, float width, float height)
        {
            // Subtracting 96 pays for four 24-pixel gutters: the outer left, the two between
            // columns and the outer right. The fractions 0.18 + 0.48 + 0.34 add up to 1, so at
            // width 1920 the columns are 328.32, 875.52 and 620.16 wide.
            float available = width - 48f - 48f;
            float left = available * 0.18f;
            float catalog = available * 0.48f;
            float right = available * 0.34f;
            float contentTop = 110f;
            // bookHeight leaves 235 pixels for the header above contentTop and the quote and hint
            // footer below.
            float bookHeight = height - 235f;
            RectTransform leftPanel = CardRect("Book item filters", screen, 24f, contentTop, left, bookHeight);
            RectTransform catalogPanel = CardRect("Book item catalog", screen, 24f + left + 24f, contentTop, catalog, bookHeight);
            RectTransform infoPanel = CardRect("Book item detail column", screen, 24f + left + 24f + catalog + 24f, contentTop, right, bookHeight);
            HudText(leftPanel, RiftText.Get("content.ui.quality"), 0f, 0f, left, 35f, 24, BookWhite);
            string[] qualities = { RiftText.Get("content.ui.common_plural"), RiftText.Get("content.ui.rare_plural"), RiftText.Get("content.ui.epic_plural"), RiftText.Get("content.ui.legendary_plural") };
            for (int quality = 0; quality < 4; quality++)
            {
                // The lambda captures tier, a per-iteration copy; a for-loop variable is shared
                // across iterations, so capturing quality would make every button toggle 4.
                int tier = quality;
                bool active = bookItemQualities.Contains(quality);
                Color qualityColor = ItemRarityColor(quality);
                Button button = BookButton("Book item quality " + quality, leftPanel, 0f, 40 + quality * 62, left, 54f, active ? BookGold : BookLine,
                    () => ToggleBookQuality(tier), true, 8f);
                if (active) BookSelectedSurface(button);
                BookQualityDot("Book quality dot " + quality, button.transform, 14f, 16f, 22f, quality);
                Text qualityText = HudText(button.transform, qualities[quality], 47f, 0f, left - 86f, 54f, 20, qualityColor);
                qualityText.resizeTextForBestFit = true; qualityText.resizeTextMinSize = 16; qualityText.resizeTextMaxSize = 20;
                // The count covers all items of that rarity and ignores the current filter, so the
                // numbers stay put while qualities are toggled.
                int count = Items.All.Count(item => item.rarity == tier);
                HudText(button.transform, count.ToString(RiftText.Culture), left - 34f, 0f, 22f, 54f, 18, BookMuted, TextAnchor.MiddleRight);
            }
            // An empty quality set means no filter, so the text shows the all-quality label
            // instead of a count.
            BookCopy(leftPanel, (bookItemQualities.Count == 0 ? RiftText.Get("content.ui.all_quality") : RiftText.Get("content.book.qualities_selected", bookItemQualities.Count)) + RiftText.Get("content.book.multiple_quality"), 0f, 290f, left, 16, BookMuted);
            BuildBookItemOdds(leftPanel, left);

            // Each divider sits 12 pixels into a 24-pixel gutter, centred between two columns.
            HudBox("Book items left divider", screen, 24f + left + 12f, contentTop, 1f, bookHeight, BookLine);
            HudBox("Book items right divider", screen, 24f + left + 12f + catalog + 24f, contentTop, 1f, bookHeight, BookLine);

            ItemDef[] items = BookItems();
            // A selection that isn't in the shown list falls back to the first item, or to null
            // when the list is empty, and the detail column scrolls back to the top (1 is the top
            // in normalized position).
            if (!items.Any(item => item.id == bookItem))
            {
                bookItem = items.FirstOrDefault()?.id;
                bookItemInfoScroll = 1f;
            }

            HudText(catalogPanel, RiftText.Get("content.ui.item_catalog"), 0f, 0f, catalog - 112f, 35f, 24, BookWhite);
            HudText(catalogPanel, items.Length + " / " + Items.All.Length, catalog - 104f, 0f, 90f, 35f, 21, BookMuted, TextAnchor.MiddleRight).name = "Book item count";
            // Four columns share the width after 36 pixels for three 12-pixel gaps; with catalog
            // 875.52 each card is (875.52 − 49) / 4 ≈ 206.6 wide.
            float width4 = (catalog - 13f - 36f) / 4f;
            // Rows are sized so three fit the visible area, capped at 190; at height 1080, (845 −
            // 76) / 3 ≈ 256 is capped to 190.
            float height4 = Mathf.Min(190f, (bookHeight - 48f - 28f) / 3f);
            float artworkSize = ItemArtworkVisual.CatalogSize(width4, height4);
            // Rows times the pitch, minus the last 14-pixel gap; 10 items make ceil(2.5) = 3 rows,
            // so 3 × 204 − 14 = 598.
            float listHeight = Mathf.Ceil(items.Length / 4f) * (height4 + 14f) - 14f;
            (ScrollRect scroll, RectTransform content) = BookScroll("Book item list", catalogPanel, 0f, 48f, catalog, bookHeight - 48f,
                listHeight, bookItemScroll, v => bookItemScroll = v);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The scrollbar appears only when the grid is taller than the visible area below the
            // 48-pixel title row.
            scroll.verticalScrollbar.gameObject.SetActive(listHeight > bookHeight - 48f);
            for (int index = 0; index < items.Length; index++)
            {
                ItemDef item = items[index];
                bool active = item.id == bookItem;
                // Column is index % 4 and row is index / 4 (integer division), so index 5 sits in
                // column 1, row 1.
                Button button = BookButton("Book item " + item.id, content, index % 4 * (width4 + 12f), index / 4 * (height4 + 14f), width4, height4,
                    active ? (Color)new Color32(124, 230, 178, 255) : BookLine, () => { bookItem = item.id; bookItemInfoScroll = 1f; RenderHeroBook(); }, true, 8f);
                if (active) { BookSelectedSurface(button); button.GetComponent<HeroCardSurface>().stroke = 1.6f; }
                // The artwork is centred horizontally in the card.
                ItemArtwork("Book item artwork " + item.id, button.transform, item.id, (width4 - artworkSize) * 0.5f, 8f, artworkSize, false);
                Text itemName = HudText(button.transform, RiftText.Content("item." + item.id, "name", item.name), 6f, artworkSize + 8f, width4 - 12f, 40f, 19, BookWhite, TextAnchor.MiddleCenter);
                itemName.resizeTextForBestFit = true; itemName.resizeTextMinSize = 15; itemName.resizeTextMaxSize = 19;
                BookQualityDot("Book item rarity " + item.id, button.transform, width4 * 0.5f - 7f, height4 - 22f, 14f, item.rarity);
                BookHold(button.gameObject);
            }
            if (bookItem != null) BuildBookItemInfo(infoPanel, Items.Get(bookItem), right, bookHeight);
            else BookCopy(infoPanel, RiftText.Get("content.ui.no_quality_items"), 0f, 8f, right, 24, BookMuted);
            Text quote = HudText(screen, RiftText.Get("content.ui.item_quote"), 48f, height - 96f, width * 0.53f, 68f, 22, BookMuted);
            quote.fontStyle = FontStyle.Italic; quote.name = "Book items quote";
            RectTransform hint = BookSurface("Book items footer hint", screen, width * 0.69f, height - 86f, width * 0.31f - 28f, 66f, BookLine);
            Text hintText = HudText(hint, RiftText.Get("content.ui.item_hint"), 18f, 5f, hint.rect.width - 36f, 56f, 20, BookWhite);
            hintText.name = "Book items footer hint text";
            hintText.verticalOverflow = VerticalWrapMode.Overflow;
            // The font steps down from 20 while the text is taller than the box, re-measuring
            // preferredHeight after each change. Because it sets size − 1 only while size >
            // HintFont, it never goes below HintFont.
            for (int size = 20; size > HintFont && hintText.preferredHeight > hint.rect.height - 4f; size--)
                hintText.fontSize = size - 1;
            CardSymbol("Book items footer diamond", screen, HeroPanelIcon.Symbol.Diamond, width * 0.5f - 7f, height - 22f, 14f, 14f, BookGold);
        }

        void BuildBookItemInfo(RectTransform parent, ItemDef item, float width, float height)
        {
            // The wheel position is saved before the scroll is built, so the position restored at
            // the end is the one from before this rebuild, even if the scroll callback writes
            // bookItemInfoScroll while content is resized.
            float wheel = bookItemInfoScroll;
            (ScrollRect scroll, RectTransform content) = BookScroll("Book item info", parent, 0f, 0f, width, height, height, wheel, value => bookItemInfoScroll = value);
            float contentWidth = content.rect.width, iconSize = ItemArtworkVisual.DetailSize(contentWidth), gap = 20f, textX = iconSize + gap, textWidth = contentWidth - textX;
            ItemArtwork("Book selected item artwork", content, item.id, 0f, 4f, iconSize, false);
            Text name = BookCopy(content, RiftText.Content("item." + item.id, "name", item.name), textX, 0f, textWidth, 29, BookWhite);
            name.name = "Book selected item name"; name.fontStyle = FontStyle.Bold;
            if (RiftCjkText.Active && name.preferredWidth > textWidth)
            {
                // CJK names shrink from 29 down to 26 at least (28, 27, 26). If the name still
                // overflows, it goes back to 29 and wraps instead.
                for (int size = 29; size > 26 && name.preferredWidth > textWidth; size--) name.fontSize = size - 1;
                if (name.preferredWidth > textWidth) name.fontSize = 29;
            }
            // The rect takes the wrapped name's measured height so the quality row starts below
            // the last line.
            name.rectTransform.sizeDelta = new Vector2(textWidth, Mathf.Ceil(name.preferredHeight));
            float y = name.rectTransform.rect.height + 15f;
            BookQualityDot("Book selected quality dot", content, textX, y + 5f, 16f, item.rarity);
            Text rarity = HudText(content, RiftText.Content("rarity." + item.rarity, "name", Catalog.Rarities[item.rarity]), textX + 28f, y, textWidth - 28f, 28f, 20, ItemRarityColor(item.rarity));
            rarity.name = "Book selected item quality";
            HudBox("Book item summary divider", content, textX, y + 42f, 34f, 1f, BookLine);
            Text stats = BookCopy(content, BookItemIntro(item), textX, y + 57f, textWidth, 21, BookMuted);
            // The effect panel starts below whichever is lower: the artwork plus 30 pixels or the
            // intro text plus 28.
            float effectY = Mathf.Max(iconSize + 30f, y + 57f + stats.rectTransform.rect.height + 28f);
            RectTransform effect = BookSurface("Book item effect", content, 0f, effectY, contentWidth, 1f, BookLine);
            // The pattern matches an optional plus or minus sign (U+2212), digits with an optional
            // dot or comma decimal, and an optional percent or fullwidth percent sign, possibly
            // after a word joiner. For example, "+12.5%" is wrapped in the same green used for the
            // selected card border (124, 230, 178).
            string description = System.Text.RegularExpressions.Regex.Replace(RiftSkillText.ItemDescription(item),
                "[+−]?\\d+(?:[.,]\\d+)?(?:\\u2060?[%％])?",
                match => "<color=#7CE6B2>" + match.Value + "</color>");
            Text effectText = BookCopy(effect, description, 22f, 20f, contentWidth - 44f, 25, BookWhite);
            // The panel is sized to the text plus 20 pixels of padding above and below.
            effectText.name = "Book item effect description"; effect.sizeDelta = new Vector2(contentWidth, effectText.rectTransform.rect.height + 40f);
            BookHold(effect.gameObject);
            content.sizeDelta = new Vector2(contentWidth, Mathf.Max(height, effectY + effect.rect.height + 18f));
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The 0.1 tolerance keeps float rounding from showing a scrollbar when content just
            // equals the viewport.
            scroll.verticalScrollbar.gameObject.SetActive(content.rect.height > height + 0.1f);
            // Canvases are updated first so the new content height is in effect before the saved
            // normalized position is applied.
            Canvas.ForceUpdateCanvases(); scroll.verticalNormalizedPosition = wheel;
        }

        /// <summary>
        /// Returns true when Skoll or Azar get their own legendary visual, and false for every
        /// other hero.
        /// </summary>
        bool PlayLegendaryAttack(Player p, Hero hero, ActorView actor, Effect fx)
        {
            actors.TryGetValue(fx.target, out ActorView target);
            if (hero.id == "skoll")
            {
                AbilityConfig attack = Catalog.Hero(hero.id).attack;
                bool cycled = false, reset = false; ActorView resetTarget = null; Vector3 resetTo = default;
                // If fx isn't in the list, first is −1 and the loop condition stops it at once,
                // leaving no cycle and no reset.
                int first = p.effects.IndexOf(fx);
                for (int i = first + 1; first >= 0 && i < p.effects.Count; i++)
                {
                    Effect next = p.effects[i];
                    if (next.source != fx.source) continue;
                    if (next.kind == "attack" || next.kind == "ultimate") break;
                    if (next.kind != "passive") continue;
                    // The first passive effect from the same source, before its next attack or
                    // ultimate, marks a cycle and gives the reset target and point.
                    cycled = true; actors.TryGetValue(next.target, out resetTarget); resetTo = WorldArt.V(next.to, 0.45f);
                    // A reset needs an Execute attack whose target was below the threshold
                    // fraction of max health just before that passive effect.
                    reset = attack != null && attack.kind == AbilityKind.Execute && HpBelowBefore(p, i, attack.threshold);
                    break;
                }
                SkollEclipseVisual.Begin(actor, target, WorldArt.V(fx.to, 0.45f), ExecuteDoubled(p, hero, fx), cycled, resetTarget, resetTo,
                    reset, UltimateColor(p, hero, SkollEclipse));
                return true;
            }
            if (hero.id == "azar")
            {
                var hops = new List<(ActorView actor, Vector3 to)>();
                foreach (Effect chain in ChainHits(p, fx))
                {
                    actors.TryGetValue(chain.target, out ActorView hopActor);
                    hops.Add((hopActor, WorldArt.V(chain.to, 0.45f)));
                }
                AzarSoulsVisual.Begin(actor, target, WorldArt.V(fx.to, 0.45f), hops, UltimateColor(p, hero, UltFx.Oblivion));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gathers later hit effects from the same source until its next attack or ultimate,
        /// leaving out the main target and repeats. For example, attack→A, hit→A, hit→B, hit→B,
        /// hit→C yields [B, C].
        /// </summary>
        static List<Effect> ChainHits(Player p, Effect attack)
        {
            var hops = new List<Effect>();
            int first = p.effects.IndexOf(attack);
            if (first < 0) return hops;
            for (int i = first + 1; i < p.effects.Count; i++)
            {
                Effect next = p.effects[i];
                if (next.source != attack.source) continue;
                if (next.kind == "attack" || next.kind == "ultimate") break;
                if (next.kind != "hit" || next.target == attack.target || hops.Exists(item => item.target == next.target)) continue;
                hops.Add(next);
            }
            return hops;
        }

        /// <summary>
        /// Estimates the target's health just before effect index hit. A living enemy's current hp
        /// gets back the damage from hit onward; otherwise the cached hp, taken as the value before
        /// the list's first effect, loses the damage before hit. Example: hp 30 of 100 with 20 and
        /// 15 damage from hit on gives 65, below 70 at threshold 0.7.
        /// </summary>
        bool HpBelowBefore(Player p, int hit, float threshold)
        {
            int target = p.effects[hit].target;
            Enemy standing = p.enemies.Find(item => item.uid == target);
            float hp, high;
            if (standing != null && standing.hp > 0f)
            {
                hp = standing.hp; high = standing.maxHp;
                for (int i = hit; i < p.effects.Count; i++)
                {
                    Effect e = p.effects[i];
                    if (e.target == target && e.damage > 0f && e.kind != "death") hp += e.damage;
                }
            }
            else
            {
                // With no cached health for a defeated target, the reset condition is treated as
                // false.
                if (!enemyHealth.TryGetValue(target, out (float hp, float max) cached)) return false;
                hp = cached.hp; high = cached.max;
                for (int i = 0; i < hit; i++)
                {
                    Effect e = p.effects[i];
                    if (e.target == target && e.damage > 0f && e.kind != "death") hp -= e.damage;
                }
            }
            return hp < high * threshold;
        }

        /// <summary>
        /// Each chain hop is drawn from the main impact point to the hop's target, not from hop to
        /// hop, and spawns when HeroAttackRelease fires for the actor.
        /// </summary>
        void PlainChainHops(Player p, Hero hero, ActorView actor, Effect fx)
        {
            List<Effect> hops = ChainHits(p, fx);
            if (hops.Count == 0) return;
            Color color = HeroEffectColor(p, hero, out Color accent);
            Vector3 from = WorldArt.V(fx.to, 0.45f);
            foreach (Effect hit in hops)
            {
                Vector3 to = WorldArt.V(hit.to, 0.45f);
                HeroAttackRelease.Show(actor, () =>
                {
                    MagicEffect effect = new GameObject("Magic • chain").AddComponent<MagicEffect>();
                    // The effect keeps its world position while being parented under world, when
                    // world exists.
                    if (world) effect.transform.SetParent(world, true);
                    effect.Init(from, to, color, "chain", accent);
                });
            }
        }

        /// <summary>
        /// Returns true when an Azar execute on this enemy hasn't played yet (its uid isn't in
        /// effects). Only one waiting verdict visual is begun per enemy.
        /// </summary>
        bool HoldVerdict(Player p, int id, ActorView actor)
        {
            // Nothing is held without an actor, with attack effects turned off, or while the actor
            // plays its own hero animation.
            if (!actor || !BattlePreferences.AttackEffects || actor.heroAnimation) return false;
            foreach (Effect fx in p.effects)
            {
                if (fx.kind != "execute" || fx.target != id || effects.Contains(fx.uid)) continue;
                Hero hero = p.heroes.Find(item => item.uid == fx.source);
                if (hero == null || hero.id != "azar") continue;
                if (!AzarVerdictVisual.Waiting(id))
                    AzarVerdictVisual.Begin(id, actor, actor.transform.position, UltimateColor(p, hero, UltFx.Oblivion));
                return true;
            }
            return false;
        }

        bool PlayAzarVerdict(Player p, Hero hero, ActorView actor, Effect fx)
        {
            if (hero == null || hero.id != "azar" || fx.kind != "execute") return false;
            // A visual begun by HoldVerdict is reused; otherwise one starts at the effect point
            // with no actor attached, and either way it is cued from the attacking hero's actor.
            AzarVerdictVisual eye = AzarVerdictVisual.Waiting(fx.target);
            if (!eye)
                eye = AzarVerdictVisual.Begin(fx.target, null, WorldArt.V(fx.to, 0.15f), UltimateColor(p, hero, UltFx.Oblivion));
            eye.Cue(actor);
            return true;
        }
        public static void RefreshHeroGroundMarks()
        {
            // Each GameApp instance refreshes the marks of the player it is viewing.
            foreach (GameApp app in FindObjectsByType<GameApp>(FindObjectsSortMode.None))
                if (app.ViewedPlayer != null) app.SyncHeroLightSpots(app.ViewedPlayer);
        }

        void SyncHeroLightSpots(Player p)
        {
            bool live = world && FreePlacementMap && p != null;
            // Outside a live free-placement board the list is empty rather than null, so SyncMarks
            // removes every mark and creates none.
            List<Hero> heroes = live ? p.heroes.Where(h => !h.bench).ToList() : new List<Hero>();
            float y = live ? GridWorldArt.BoardSurfaceY(MapAssetLibrary.Get(mapIndex)) + 0.006f : 0f;
            SyncMarks(heroLightSpots, HeroReadability.LightSpotOn ? heroes : null, y, (position, _) => GridWorldArt.HeroLightSpot(world, position), null);
            float size = HeroReadability.GroundShadeSize * HeroReadability.DefenderScale;
            // The shades sit 0.002 below the light spots. A null list, when the shade is off or
            // its size is zero, removes them all.
            SyncMarks(heroGroundShades, HeroReadability.GroundShadeOn && size > 0f ? heroes : null, y - 0.002f,
                (position, _) => GridWorldArt.HeroGroundShade(world, position, size),
                mark => mark.transform.localScale = new Vector3(size, size, 1f));
        }

        void SyncMarks(Dictionary<int, GameObject> marks, List<Hero> heroes, float y,
            Func<Vector3, Hero, GameObject> create, Action<GameObject> update)
        {
            // ToArray copies the stale keys first, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (int uid in marks.Keys.Where(uid => heroes == null || !heroes.Any(h => h.uid == uid)).ToArray())
            {
                if (marks[uid]) Destroy(marks[uid]);
                marks.Remove(uid);
            }
            if (heroes == null) return;
            MapDef map = Catalog.Maps[mapIndex];
            foreach (Hero h in heroes)
            {
                // Heroes whose slot is outside the map's slot array are skipped, and any mark they
                // already have is left where it is.
                if (h.slot < 0 || h.slot >= map.slots.Length) continue;
                Vector3 position = WorldArt.V(map.slots[h.slot], y);
                // Unity's overloaded check also catches marks that were destroyed, and those are
                // recreated.
                if (!marks.TryGetValue(h.uid, out GameObject mark) || !mark)
                    marks[h.uid] = mark = create(position, h);
                mark.transform.position = position;
                update?.Invoke(mark);
            }
        }

        void OnEnable()
        {
            // BeginContentCheck runs on every enable. The three handlers added here are removed in
            // OnDisable.
            RiftText.Changed += RefreshLocalizedBattle;
            BeginContentCheck();
            BattlePreferences.EffectsChanged += ApplyBattleEffects;
            ContentData.Changed += RefreshLocalizedBattle;
        }

        void OnDisable()
        {
            RiftText.Changed -= RefreshLocalizedBattle;
            BattlePreferences.EffectsChanged -= ApplyBattleEffects;
            ContentData.Changed -= RefreshLocalizedBattle;
        }

        void RefreshLocalizedBattle()
        {
            // uiKey is cleared first, even when there is no ui yet.
            uiKey = "";
            if (ui == null) return;
            RefreshPlayersLocalization();
            RefreshTutorialLocalization();
            // The battle HUD is rebuilt away from home, and the hero book only when it is open on
            // a race at home.
            if (!home && state != null) BuildHud();
            if (home && modal != null && codexRace >= 0) RenderHeroBook();
        }

        void ResetLootPresentation()
        {
            // Destroying the layer also destroys the icons parented to it, so the flight list only
            // needs clearing.
            if (lootLayer) Destroy(lootLayer.gameObject);
            lootLayer = null; lootDestination = null; lootGlow = null;
            lootFlights.Clear(); lootUnread = false;
        }

        void StartLootFlight(Effect effect)
        {
            if (home || !canvas || !camera3d) return;
            // The layer is created on first use and stretched over the whole canvas.
            if (!lootLayer)
            {
                lootLayer = new GameObject("Loot flights", typeof(RectTransform)).GetComponent<RectTransform>();
                lootLayer.SetParent(canvas.transform, false);
                lootLayer.anchorMin = Vector2.zero; lootLayer.anchorMax = Vector2.one;
                lootLayer.offsetMin = lootLayer.offsetMax = Vector2.zero;
            }
            // Moving it to the last sibling draws the flying icons above all other canvas
            // children.
            lootLayer.SetAsLastSibling();
            Vector3 screen = camera3d.WorldToScreenPoint(WorldArt.V(effect.from, 0.6f));
            // The start point is kept 40 pixels inside the screen edges; an x of −10 becomes 40.
            screen.x = Mathf.Clamp(screen.x, 40f, Screen.width - 40f);
            screen.y = Mathf.Clamp(screen.y, 40f, Screen.height - 40f);
            // The null camera is the screen-space overlay form of this conversion.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(lootLayer, screen, null, out Vector2 origin);
            RectTransform icon = ItemArtwork("Flying item " + effect.uid, lootLayer, effect.item, 0f, 0f, 72f, true);
            icon.anchorMin = icon.anchorMax = icon.pivot = Vector2.one * 0.5f;
            icon.anchoredPosition = origin;
            lootFlights.Add(new LootFlight { icon = icon, origin = origin });
        }

        void UpdateLootPresentation()
        {
            if (home) return;
            // While loot is unread and nobody is spectating, the glow alpha pulses between 0.30
            // and 0.95, a cycle of about 1.26 seconds.
            if (lootGlow) lootGlow.color = !IsSpectating && lootUnread
                ? new Color(1f, 0.83f, 0.38f, 0.30f + 0.65f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f)))
                : Color.clear;
            // Without a layer and destination, flights don't advance and keep their elapsed time.
            if (!lootLayer || !lootDestination) return;
            lootLayer.SetAsLastSibling();
            // The target is recomputed each frame so icons follow a destination that moves.
            Vector2 destination = RectTransformUtility.WorldToScreenPoint(null, lootDestination.TransformPoint(lootDestination.rect.center));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(lootLayer, destination, null, out Vector2 target);
            // Iterating backward lets RemoveAt drop landed flights without skipping the next one.
            for (int i = lootFlights.Count - 1; i >= 0; i--)
            {
                LootFlight flight = lootFlights[i];
                flight.elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(flight.elapsed / LootFlightSeconds);
                // Smoothstep easing with an upward arc peaking at 100 pixels mid-flight. At t =
                // 0.5, eased is 0.5, the lift is 100 and the scale is Lerp(1.1, 0.45, 0.25) =
                // 0.9375. Unscaled time keeps flights moving when the time scale changes.
                float eased = t * t * (3f - 2f * t);
                flight.icon.anchoredPosition = Vector2.Lerp(flight.origin, target, eased) + Vector2.up * (Mathf.Sin(Mathf.PI * t) * 100f);
                flight.icon.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.45f, t * t);
                if (t < 1f) continue;
                Destroy(flight.icon.gameObject);
                lootFlights.RemoveAt(i);
                // A landing marks loot unread unless the player is spectating or the backpack is
                // already open.
                if (!IsSpectating && !backpackOpen) lootUnread = true;
            }
        }

        void BindBalanceUpdates()
        {
            // A balance change is safe only at home: offline, with no simulation, network, queued
            // format or modal, and with the main screen active.
            account.BalanceSafeMoment = () => home && !online && simulation == null && network == null
                && queuedFormat == 0 && modal == null && mainScreen && mainScreen.gameObject.activeSelf;
            account.BalanceApplied += () =>
            {
                // After a balance is applied, uiKey is cleared and the main screen, if present, is
                // notified.
                uiKey = "";
                if (mainScreen) mainScreen.BalanceChanged();
            };
            account.Changed += OnAccountForBalance;
        }
    }
}
