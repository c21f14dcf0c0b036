/*
 * Builds the full-screen world codex as a modal and rebuilds it completely through RenderHeroBook
 * whenever a tab, race filter, sort or hero selection changes. The choices live in fields such as
 * bookTab, bookRaces, bookSort, bookHero and the saved scroll positions. Click handlers change
 * those fields and then call RenderHeroBook again, so the new screen restores them. BookScroll
 * makes vertical lists whose position is reported back through a callback, so a list can keep its
 * place across rebuilds. During a match a header shows the wave and phase, and UpdateBookClock
 * refreshes it.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Builds a clipped vertical list and returns the ScrollRect with its content rect, which
        /// callers position rows in. The right 13 units are kept for the rail, which sits at width
        /// - 7 and is 5 wide. For example, width 300 gives a 287-wide viewport with the rail at x
        /// 293.
        /// </summary>
        private (ScrollRect scroll, RectTransform content) BookScroll(string name, Transform parent, float x, float y, float width, float height, float contentHeight, float saved, Action<float> save)
        {
            var box = HudBox(name, parent, x, y, width, height, Color.clear);
            var scroll = box.gameObject.AddComponent<ScrollRect>();
            var viewport = HudBox(name + " viewport", box, 0, 0, width - 13, height, Color.clear);
            viewport.gameObject.AddComponent<RectMask2D>();
            // The content is never shorter than the viewport, so a short list clamps in place
            // instead of moving.
            var content = CardRect(name + " content", viewport, 0, 0, width - 13, Mathf.Max(height, contentHeight));
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 42;
            var rail = HudBox(name + " rail", box, width - 7, 0, 5, height, new Color(.08f, .19f, .23f));
            var bar = rail.gameObject.AddComponent<Scrollbar>();
            var area = CardRect("Scrollbar area", rail, 0, 0, 5, height);
            // The thumb starts with zero size and is then stretched to fill its area through its
            // anchors, because the Scrollbar sizes the handle by changing those anchors.
            var thumb = HudBox("Scrollbar thumb", area, 0, 0, 0, 0, new Color(.41f, .57f, .59f));
            thumb.anchorMin = Vector2.zero;
            thumb.anchorMax = Vector2.one;
            thumb.offsetMin = thumb.offsetMax = Vector2.zero;
            bar.handleRect = thumb;
            bar.targetGraphic = thumb.GetComponent<Image>();
            // BottomToTop matches the ScrollRect's normalized position, where 1 is the top;
            // callers pass 1f to start at the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = bar;
            // Only the vertical component is handed back, since horizontal scrolling is off.
            scroll.onValueChanged.AddListener(v => save(v.y));
            BookHold(viewport.gameObject);
            // Layout is forced first so the content and viewport sizes are current when the saved
            // position is applied.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = saved;
            return (scroll, content);
        }

        /// <summary>
        /// Tears down any open modal and other panels before building, so only one book screen
        /// exists at a time.
        /// </summary>
        private void RenderHeroBook()
        {
            if (modal)
            {
                modal.SetActive(false);
                Destroy(modal);
            }
            CloseHeroPanel();
            tavernOpen = inventoryOpen = false;
            openAlliance = -1;

            // Lays the book out in a 1600x900 reference space scaled by s, which fits the limiting
            // dimension. At 2560x1080, s = min(1.6, 1.2) = 1.2, giving a logical width of 2133.3
            // and a height of 900.
            float s = Mathf.Min(ui.rect.width / 1600f, ui.rect.height / 900f);
            float width = ui.rect.width / s;
            float height = ui.rect.height / s;
            var screen = BookSurface("Hero book screen", ui, 0, 0, width, height, Color.clear, 0);
            screen.localScale = Vector3.one * s;
            var bookPlate = screen.GetComponent<HeroCardSurface>();
            bookPlate.top = bookPlate.bottom = Color.clear;
            bookPlate.stroke = 0;
            // Stored as modal so the next rebuild or a close can destroy this screen.
            modal = screen.gameObject;
            FullScreenModalShade(screen, new Color32(5, 12, 24, 255));
            var normalizedBookBounds = FullScreenArea(screen);
            var bookBackdrop = BookSurface("Book backdrop", screen, normalizedBookBounds.x,
                normalizedBookBounds.y, normalizedBookBounds.width,
                normalizedBookBounds.height, Color.clear, 0).GetComponent<HeroCardSurface>();
            bookBackdrop.stroke = 0;
            bookBackdrop.top = new Color32(9, 17, 32, 235);
            bookBackdrop.bottom = new Color32(3, 9, 19, 248);
            bookBackdrop.raycastTarget = false;

            bool inMatch = !home && state != null;
            // These header references are cleared on every rebuild, so outside a match
            // UpdateBookClock finds no status label and returns at once.
            bookMatchStatus = bookMatchPhase = null;
            bookMatchNotice = null;
            bookMatchDot = null;
            // In a match, 88 units are kept at the top for the wave/phase header. The panel keeps
            // a 50-unit side margin and a 24-unit bottom margin.
            float topHeight = inMatch ? 88 : 24;
            float panelWidth = width - 100;
            float panelHeight = height - topHeight - 24;
            if (inMatch)
            {
                HudText(screen, RiftText.Get("brand.wordmark"), 64, 20, 300f, 35, 18, new Color32(106, 144, 157, 255), TextAnchor.MiddleLeft).name = "Book brand wordmark";
                bookMatchStatus = HudText(screen, "", width / 2 - 300f, 1, 600, 36, 25, BookGold, TextAnchor.MiddleCenter);
                bookMatchStatus.fontStyle = FontStyle.Bold;
                bookMatchStatus.name = "Book match status";
                bookMatchPhase = HudText(screen, "", width / 2 - 300f, 37, 600, 34, 22, new Color32(202, 223, 229, 255), TextAnchor.MiddleCenter);
                bookMatchPhase.name = "Book match phase";
                float dotX = width - 340;
                bookMatchDot = BookSurface("Book match dot", screen, dotX, 39, 8, 8, Color.clear, 4).GetComponent<HeroCardSurface>();
                bookMatchDot.stroke = 0;
                bookMatchNotice = HudText(screen, "", dotX + 17, 26, 270, 34f, 20, BookMuted, TextAnchor.MiddleLeft);
                bookMatchNotice.name = "Book match notice";
                // Fills the new header labels right away instead of leaving them empty until the
                // next refresh.
                UpdateBookClock();
            }
            var card = BookSurface("Book frame", screen,
                50f, topHeight, panelWidth, panelHeight, BookGold, 22);
            var bookFrame = card.GetComponent<HeroCardSurface>();
            bookFrame.top = bookFrame.bottom = BookPanel;
            bookFrame.stroke = 1.4f;
            var innerFrame = BookSurface("Book inset frame", card,
                4, 4, panelWidth - 8, panelHeight - 8,
                new Color32(123, 101, 64, 255), 18).GetComponent<HeroCardSurface>();
            innerFrame.top = innerFrame.bottom = BookPanel; innerFrame.stroke = .7f;
            innerFrame.raycastTarget = false;
            CardIcon("Book header emblem", card, "codex-book", HeroPanelIcon.Symbol.BookOutline, 24, 19, 48, 48, BookGold);
            ResultText(card, RiftText.Get("content.ui.world_codex"), 86, 18, 330, 56f, 36, BookGold, true, TextAnchor.MiddleLeft).name = "Book title";
            // Sets the x of the first of three 192-wide tabs spaced 204 apart. With panelWidth
            // 1500: max(420, 450 + 100) = 550, so the tabs sit at 550, 754 and 958.
            float topContentY = Mathf.Max(420f, (panelWidth - 600) * .5f + 100);
            string[] tabs = { RiftText.Get("content.ui.heroes"), RiftText.Get("content.ui.alliances"), RiftText.Get("content.ui.items") };
            for (int i = 0; i < tabs.Length; i++)
            {
                // The loop index is copied so each click closure keeps its own tab number.
                int tab = i;
                var w = BookButton("Book tab " + tab, card, topContentY + i * 204, 19, 192, 52, bookTab == tab ? BookGold : BookLine, () => { bookTab = tab; RenderHeroBook(); });
                if (bookTab == tab) BookSelectedSurface(w);
                var label = HudText(w.transform, tabs[i], 0, 0, 192, 52, 24, bookTab == tab ? BookGold : BookMuted, TextAnchor.MiddleCenter);
                label.fontStyle = FontStyle.Bold;
            }
            var closeButton = BattleClose("Close hero book", card, panelWidth - 82, 23, 48, CloseHeroBook);
            var backNavigation = closeButton.gameObject.AddComponent<HeroBookBackNavigation>();
            // Escape is polled by this component only outside a match.
            backNavigation.close = CloseHeroBook; backNavigation.pollEscape = !inMatch;
            HudBox("Book header divider", card, 1, 89, panelWidth - 2, 1, BookLine);
            // The hint shows only on the heroes tab outside a match. The reference line below
            // shows on the heroes tab in both cases.
            if (!inMatch && bookTab == 0) HudText(card, RiftText.Get("content.ui.codex_hint"), 24, panelHeight - 47f, panelWidth - 390f, 29, 16, BookMuted, TextAnchor.MiddleLeft);
            if (bookTab == 0)
                HudText(card, RiftText.Get("content.ui.codex_reference"), panelWidth - 335, panelHeight - 47, 310, 29, 16, BookMuted, TextAnchor.MiddleRight);
            // On the items tab the footer divider sits higher, 105 instead of 58 units from the
            // bottom.
            HudBox("Book footer divider", card, 24, panelHeight - (bookTab == 2 ? 105 : 58), panelWidth - 48f, 1, BookLine);
            if (bookTab == 0) BuildBookHeroes(card, panelWidth, panelHeight);
            else if (bookTab == 1) BuildBookAlliances(card, panelWidth, panelHeight);
            else BuildBookItems(card, panelWidth, panelHeight);
            // Large codex copy takes the heading role; button and tab
            // typography keeps the size it was authored with.
            foreach (var text in card.GetComponentsInChildren<Text>())
            {
                // The 36-point title qualifies here. Any text inside a Button keeps its font role
                // whatever its size.
                if (text.fontSize >= 27 &&
                    !text.GetComponentInParent<Button>())
                    LocalizedUGUIFont.SetRole(text, RiftFontRole.Heading);
            }
            uiKey = Key();
        }

        /// <summary>
        /// Refreshes the in-match header. It does nothing when no status label exists, and it
        /// blanks the labels when there is no longer a match to report.
        /// </summary>
        private void UpdateBookClock()
        {
            if (!bookMatchStatus) return;
            if (home || state == null)
            {
                bookMatchStatus.text = "";
                if (bookMatchPhase) bookMatchPhase.text = "";
                if (bookMatchNotice) bookMatchNotice.text = "";
                return;
            }
            bool paused = IsTrainingPaused;
            // Phase text comes from state.phase. In prep the remaining time is rounded up, so 4.2
            // seconds shows as 5. Any phase other than "ended" or "prep" shows as combat.
            var phase = state.phase == "ended" ? RiftText.Get("content.ui.match_ended") : state.phase == "prep" ? RiftText.Get("content.book.prep_seconds", Mathf.CeilToInt(state.remaining)) : RiftText.Get("content.ui.combat");
            // While the first training wave is still awaited, the prep countdown is replaced by a
            // waiting message.
            if (state.phase == "prep" && simulation != null && simulation.WaitingForFirstTrainingWave) phase = RiftText.Get("content.ui.prep_waiting");
            // Wave 0 is shown as wave 1.
            bookMatchStatus.text = RiftText.Get("content.book.wave", Math.Max(1, state.wave));
            if (bookMatchPhase) bookMatchPhase.text = phase;
            if (bookMatchDot)
            {
                // The dot turns gold when paused or ended and green while running. The vertices
                // are marked dirty so the custom surface redraws in the new color.
                bookMatchDot.top = bookMatchDot.bottom = paused || state.phase == "ended" ? BookGold : (Color)new Color32(119, 218, 172, 255);
                bookMatchDot.SetVerticesDirty();
            }
            if (bookMatchNotice)
                bookMatchNotice.text = state.phase == "ended" ? RiftText.Get("content.ui.match_ended") : paused ? RiftText.Get("content.ui.match_paused") : RiftText.Get("content.ui.match_running");
        }

        /// <summary>
        /// Splits the panel into race filter, hero grid and detail columns at 20/30/50% of the
        /// width left after 24-unit outer margins and two 18-unit gaps. With width 1500: usable
        /// 1416, columns 283.2/424.8/708, catalogX 325.2, infoX 768.
        /// </summary>
        private void BuildBookHeroes(RectTransform screen, float width, float height)
        {
            float usable = width - 48f - 36;
            float raceWidth = usable * .2f;
            float catalogWidth = usable * .3f;
            float infoWidth = usable * .5f;
            float catalogX = 24 + raceWidth + 18;
            float infoX = catalogX + catalogWidth + 18;
            // Columns start at y 115 and stop 73 units above the panel bottom, above the footer
            // divider.
            float columnHeight = height - 188;
            var races = CardRect("Book races column", screen, 24, 115, raceWidth, columnHeight);
            var catalog = CardRect("Book catalog column", screen, catalogX, 115, catalogWidth, columnHeight);
            var info = CardRect("Book info column", screen, infoX, 115, infoWidth, columnHeight);
            HudText(races, RiftText.Get("content.ui.races"), 8, 0, raceWidth - 16, 36, 23, BookWhite, TextAnchor.MiddleLeft);
            // The race list is capped at 284 units and always leaves 240 units for the sort and
            // reset controls, which are placed from sortY.
            float raceListHeight = Mathf.Min(284f, columnHeight - 240);
            // The race list always opens at the top and discards its position, so it is not
            // remembered across rebuilds. Each row is 66 units tall.
            var raceList = BookScroll("Book race list", races, 0, 47f, raceWidth, raceListHeight, Catalog.Races.Length * 66, 1f, _ => { }).content;
            for (int i = 0; i < Catalog.Races.Length; i++)
            {
                int race = i;
                // bookRaces holds the selected race indices. An empty set means no filter, as the
                // label below shows.
                bool selected = bookRaces.Contains(i);
                var button = BookButton("Book race " + i, raceList, 3, i * 66, raceList.rect.width - 6, 57, selected ? BookGold : BookLine, () => ToggleBookRace(race), true, 8f);
                if (selected) BookSelectedSurface(button);
                SkinPicture("Book race emblem " + i, button.transform, RaceEmblem(i), 9, 6, 44, 44);
                HudText(button.transform, RiftText.Content("race." + Balance.Data.races[i].id, "name", Catalog.Races[i]), 65, 0, button.GetComponent<RectTransform>().rect.width - 77, 57, 22, selected ? WorldArt.RaceColor(i) : BookMuted, TextAnchor.MiddleLeft);
                BookHold(button.gameObject);
            }
            float sortY = raceListHeight + 71;
            HudText(races, RiftText.Get("content.ui.sort"), 8, sortY, raceWidth - 16, 32f, 18, BookMuted, TextAnchor.MiddleLeft);
            for (int i = 0; i < 2; i++)
            {
                int sort = i;
                // Changing the sort sends the hero grid back to the top.
                var button = BookButton("Book sort " + i, races, 3, sortY + 42 + i * 52, raceWidth - 19, 43f, bookSort == i ? BookGold : BookLine, () => { bookSort = sort; bookHeroScroll = 1f; RenderHeroBook(); }, true, 8f);
                if (bookSort == i) BookSelectedSurface(button);
                HudText(button.transform, i == 0 ? RiftText.Get("content.ui.sort_rarity") : RiftText.Get("content.ui.sort_race"), 15, 0, raceWidth - 49, 43f, 19, bookSort == i ? BookGold : BookMuted, TextAnchor.MiddleLeft);
            }
            var reset = CardButton("Book reset races", races, 3, sortY + 158, raceWidth - 19, 34f, Color.clear, () => { bookRaces.Clear(); bookHeroScroll = bookInfoScroll = 1f; RenderHeroBook(); }, true);
            HudText(reset.transform, RiftText.Get("content.ui.reset_races"), 7, 0, raceWidth - 34f, 34f, 17, BookMuted, TextAnchor.MiddleLeft);
            BookCopy(races, bookRaces.Count == 0 ? RiftText.Get("content.ui.all_races") : RiftText.Get("content.book.races_selected", bookRaces.Count), 8, sortY + 207, raceWidth - 27, 16, BookMuted);

            var heroes = BookHeroes();
            // If the selected hero is not among those BookHeroes returned, the first one is
            // selected instead, or none when the list is empty. Stars and detail scroll are reset
            // as well.
            if (!heroes.Any(h => h.id == bookHero))
            {
                bookHero = heroes.FirstOrDefault()?.id;
                bookStars = 1;
                bookInfoScroll = 1f;
            }
            HudText(catalog, RiftText.Get("content.ui.catalog"), 0, 0, catalogWidth - 110, 36, 23, BookWhite, TextAnchor.MiddleLeft);
            HudText(catalog, heroes.Length + " / " + Catalog.Heroes.Length, catalogWidth - 100, 0, 87, 36, 19, BookMuted, TextAnchor.MiddleRight).name = "Book catalog count";
            // Two cards per row, after the 13-unit scrollbar reserve and one 12-unit gap. With
            // catalogWidth 424.8, each card is 199.9 wide and 275.9 tall, the extra 76 holding the
            // name and rarity rows.
            float cardWidth = (catalogWidth - 13 - 12) / 2;
            float cardHeight = cardWidth + 76;
            // Content height is rows × (cardHeight + 12) minus the trailing gap. Five heroes give
            // 3 rows, so 3 × 287.9 − 12 = 851.7.
            var list = BookScroll("Book hero list", catalog, 0, 47f, catalogWidth, columnHeight - 47f, Mathf.Ceil(heroes.Length / 2f) * (cardHeight + 12) - 12, bookHeroScroll, v => bookHeroScroll = v);
            for (int i = 0; i < heroes.Length; i++)
            {
                var hero = heroes[i];
                bool selected = hero.id == bookHero;
                // Cards fill left to right: i % 2 picks the column and i / 2 the row. Picking a
                // hero resets stars to 1 and scrolls the detail column to the top.
                var button = BookButton("Book hero " + hero.id, list.content, i % 2 * (cardWidth + 12), i / 2 * (cardHeight + 12), cardWidth, cardHeight, selected ? BookGold : BookLine, () => { bookHero = hero.id; bookStars = 1; bookInfoScroll = 1f; RenderHeroBook(); }, true, 8f);
                if (selected) BookSelectedSurface(button);
                var bounds = CardRect("Book portrait bounds " + hero.id, button.transform, 6, 4, HeroArtworkLayout.CatalogSize(cardWidth), HeroArtworkLayout.CatalogSize(cardWidth));
                HeroPortrait("Book portrait " + hero.id, bounds, hero);
                CardDivider(button.transform, "Portrait divider", 9, cardWidth - 7, cardWidth - 18, 1);
                bool onField = BookOnField(hero.id);
                // The name is narrowed by 84 units to make room for the on-field badge, but never
                // below 55.
                float nameWidth = cardWidth - 20f - (onField ? 84 : 0);
                var heroName = HudText(button.transform, RiftText.Content("hero." + hero.id, "name", hero.name), 10, cardWidth, Mathf.Max(55f, nameWidth), 30, 22, BookWhite, TextAnchor.MiddleLeft);
                heroName.name = "Book name " + hero.id;
                // Best fit shrinks long names down to 15 points instead of letting them overflow.
                heroName.resizeTextForBestFit = true;
                heroName.resizeTextMinSize = 15;
                heroName.resizeTextMaxSize = 22;
                if (onField) BookStatus(button.transform, cardWidth - 88, cardWidth, 82, 30, 13);
                HudText(button.transform, RiftText.Content("rarity." + hero.rarity, "name", Catalog.Rarities[hero.rarity]), 10, cardWidth + 34f, cardWidth - 20f, 25, 17, ItemRarityColor(hero.rarity), TextAnchor.MiddleLeft);
                BookHold(button.gameObject);
            }
            // With no hero selected, for example when the filter leaves none, the detail column
            // stays empty.
            if (bookHero != null)
                BuildBookHeroInfo(info, Catalog.Hero(bookHero), infoWidth, columnHeight);
        }
    }
}
