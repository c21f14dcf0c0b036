/*
 * Builds the hero detail page of the book inside a scroll view, then provides the small layout
 * helpers that this page and the hero panel use. The page is laid out top to bottom: name and
 * on-field badge, subtitle, portrait, a four-step star picker, four preview stats, an alliance
 * button, optional hero marks and quote, and one card per skill slot. Each card's height is
 * measured from its wrapped text. The star and alliance buttons only change GameApp fields and
 * call RenderHeroBook. The saved scroll position is read first and applied last, after the content
 * height is final. CardRect is the base of the helpers: it places a top-left anchored rect, with y
 * counted downward.
 */
using System;
using System.Globalization;
using BrineTix.Core;
using static BrineTix.Core.Balance;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        private void BuildBookHeroInfo(RectTransform parent, HeroDef d, float width, float height)
        {
            // The position is captured before BookScroll runs, because its callback writes
            // bookInfoScroll while the view moves; it is applied again at the end, once the
            // content size is known.
            var scrollTo = bookInfoScroll;
            var scroll = BookScroll("Book hero info", parent, 0, 0, width, height, height,
                scrollTo, v => bookInfoScroll = v);
            var content = scroll.Item2;
            var contentWidth = content.rect.width;
            // The name leaves 155 px free at the right for the status badge.
            var nameText = ResultText(content, RiftText.Content($"hero.{d.id}", "name", d.name), 0, 0,
                contentWidth - 155, 48f, 34, BookWhite, true, TextAnchor.MiddleLeft);
            nameText.name = "Book selected name";
            if (BookOnField(d.id))
            {
                // The badge sits 20 px after the rendered name but is clamped so its 130 px width
                // stays inside the content; with contentWidth 500 and a 420 px name, x = min(370,
                // 440) = 370.
                BookStatus(content, Mathf.Min(contentWidth - 130f, nameText.preferredWidth + 20f),
                    5, 130f, 40f, 19);
            }
            HudText(content, RiftText.Content($"hero.{d.id}", "role", d.role) + " · " +
                RiftText.Content($"race.{Data.races[d.race].id}", "name", Catalog.Races[d.race]) + " · " +
                RiftText.Content($"rarity.{d.rarity}", "name", Catalog.Rarities[d.rarity]),
                0, 53, contentWidth, 30, 19, BookMuted).name = "Book selected subtitle";
            var artSize = HeroArtworkLayout.DetailSize(contentWidth);
            // Despite its name, artTop is used as the x where the right-hand column starts: the
            // portrait width plus a 14 and an 8 px gap, so an artSize of 200 gives 222.
            var artTop = artSize + 14 + 8;
            var selectedWidth = contentWidth - artTop;
            var artFrame = BookSurface("Book large portrait frame", content, 0, 98, artSize, 270, BookLine, 12);
            // The square portrait is centred vertically in the 270 px frame.
            var artBounds = CardRect("Book selected portrait bounds", artFrame, 0, (270 - artSize) / 2,
                artSize, artSize);
            HeroPortrait("Book selected portrait", artBounds, d);
            HudText(content, RiftText.Get("content.ui.star_preview"), artTop, 98, selectedWidth, 33, 22, BookWhite);
            // Four buttons and three 8 px gaps share the column, so a selectedWidth of 278 gives
            // (278 - 24) / 4 = 63.5 px per button.
            var starWidth = (selectedWidth - 24) / 4;
            for (var step = 1; step <= 4; step++)
            {
                // The copy gives each click closure its own value; a C# for loop shares one
                // variable, so capturing step directly would make every button see 5.
                var stars = step;
                var star = BookButton($"Book star {step}", content, artTop + (step - 1) * (starWidth + 8),
                    141, starWidth, 46f, bookStars == step ? BookGold : BookLine, () =>
                    {
                        bookStars = stars;
                        RenderHeroBook();
                    });
                if (bookStars == step)
                {
                    // The active step's surface gets a flat dark gold fill, with the same colour
                    // at top and bottom.
                    var active = star.GetComponent<HeroCardSurface>();
                    active.top = active.bottom = new Color32(75, 73, 51, 255);
                }
                HudText(star.transform, $"{step} ★", 0, 0, starWidth, 46f, 22,
                    bookStars == step ? BookGold : BookMuted, TextAnchor.MiddleCenter);
                BookHold(star.gameObject);
            }
            HudText(content, RiftText.Get("content.ui.no_bonuses"), artTop, 197, selectedWidth, 31, 16, BookMuted);

            // A preview hero with only id and stars set, so the metric helpers compute values for
            // the picked star level.
            var preview = new Hero { id = d.id, stars = bookStars };
            var statNames = new[] { RiftText.Get("content.ui.damage"), RiftText.Get("content.ui.attacks_sec"),
                RiftText.Get("content.ui.health"), RiftText.Get("content.ui.range") };
            var statValues = new[] { HeroMetrics.BaseDamage(preview).ToString("0.##", CardCulture),
                HeroMetrics.BaseRate(preview).ToString("0.##", CardCulture),
                HeroMetrics.Health(preview).ToString("0.##", CardCulture), RangeLabel(preview, null) };
            // Cells fill two columns with a 10 px gap: column = stat % 2 and row = stat / 2, so
            // stat 3 sits in the right column at y 237 + 47 = 284.
            var statColumn = (selectedWidth - 10) / 2;
            for (var stat = 0; stat < 4; stat++)
            {
                var row = stat / 2;
                var cell = BookSurface($"Book stat {stat}", content, artTop + stat % 2 * (statColumn + 10),
                    237 + row * 47, statColumn, 38, BookLine, 7);
                // The label takes the left 49% and the value is right-aligned from 48%, so the two
                // boxes overlap by 1%.
                HudText(cell, statNames[stat], 10, 0, statColumn * 0.49f, 38, 15, BookMuted);
                var statValue = HudText(cell, statValues[stat], statColumn * 0.48f, 0,
                    statColumn * 0.52f - 10, 38, 18, BookWhite, TextAnchor.MiddleRight);
                statValue.name = $"Book stat value {stat}";
                statValue.resizeTextForBestFit = true;
                statValue.resizeTextMinSize = 13;
                statValue.resizeTextMaxSize = 18;
            }

            var sharedAllies = BookRaceCount(d.race);
            var heroMarks = BookButton("Book hero alliance", content, artTop, 337, selectedWidth,
                47f, BookLine, () =>
                {
                    // The click jumps to book tab 1 with this hero's race chosen, resets the mark
                    // kind to 0 and sets both alliance scroll fields to 1 before re-rendering.
                    bookTab = 1;
                    bookAllianceRace = d.race;
                    bookMarkKind = 0;
                    bookAllianceScroll = 1;
                    bookAllianceListScroll = 1;
                    RenderHeroBook();
                });
            SkinPicture("Book selected race emblem", heroMarks.transform, RaceEmblem(d.race), 8, 5, 37, 37);
            HudText(heroMarks.transform, RiftText.Get("content.book.alliance_title",
                RiftText.Content($"race.{Data.races[d.race].id}", "name", Catalog.Races[d.race])),
                43 + 11, 0, selectedWidth - 115, 47f, 18,
                WorldArt.RaceColor(d.race), TextAnchor.MiddleLeft);
            HudText(heroMarks.transform, $"{sharedAllies} / 4", selectedWidth - 61, 0, 51,
                47f, 18, BookMuted, TextAnchor.MiddleRight);
            BookHold(heroMarks.gameObject);
            // A true result means a marks row was added, so everything below it moves down 47 px.
            var markRows = BuildBookHeroMarks(content, d, contentWidth);
            // Without a quote, the skill cards start here.
            var infoTop = 408 + (markRows ? 47f : 0);
            // A hero with no balance asset yields a null quote and skips the block.
            var quote = BalanceAssetLibrary.Find(d.id)?.quote;
            if (!string.IsNullOrWhiteSpace(quote))
            {
                // The quote is trimmed before it is used as the fallback for the localized text.
                var quoteText = BookCopy(content, $"«{RiftText.Content($"hero.{d.id}", "quote", quote.Trim())}»", 12, 405 + (markRows ? 47f : 0),
                    contentWidth - 24, 20, BookMuted);
                quoteText.name = "Book hero quote";
                // With rich text off, markup characters in a quote show as written.
                quoteText.supportRichText = false;
                quoteText.fontStyle = FontStyle.Italic;
                // Setting the height to the rounded-up preferred height lets the wrapped quote
                // fit, so the skills can start 22 px below its real bottom.
                quoteText.rectTransform.sizeDelta = new Vector2(contentWidth - 24, Mathf.Ceil(quoteText.preferredHeight));
                infoTop = 405 + (markRows ? 47f : 0) + quoteText.rectTransform.rect.height + 22;
            }
            foreach (var slot in new[] { SkillSlot.Attack, SkillSlot.Passive, SkillSlot.Ultimate })
            {
                var part = SkillPart(slot);
                var unlock = SkillPresentation.UnlockStars(d, slot);
                // Outside home, a skill counts as locked while the picked star level is below its
                // unlock level; at home nothing is locked.
                var locked = !home && bookStars < unlock;
                // Each card is created 1 px tall and resized once its description has been
                // measured.
                var skill = BookSurface($"Book {part} skill", content, 0, infoTop, contentWidth, 1, BookLine, 10);
                var art = BookSurface($"Book {part} artwork", skill, 14, 14, 54, 54, BookLine, 6);
                art.GetComponent<HeroCardSurface>().raycastTarget = false;
                AbilityArtwork(art, d, slot);
                if (locked)
                {
                    // The shade and lock ignore raycasts so the card underneath still receives
                    // input.
                    HudBox("Book locked shade", art, 2, 2, 50, 50, new Color(0, 0, 0, 0.42f)).GetComponent<Image>().raycastTarget = false;
                    CardSymbol($"Book {part} lock", art, HeroPanelIcon.Symbol.Lock, 16, 12, 22, 28, BookMuted);
                }
                var name = HudText(skill, RiftSkillText.Name(d, slot), 82, 12, contentWidth - 96, 30, 22, BookWhite);
                name.name = $"Book {part} name";
                name.resizeTextForBestFit = true;
                name.resizeTextMinSize = 16;
                name.resizeTextMaxSize = 22;
                HudText(skill, SkillHeading(d, slot) + (locked ? RiftText.Get("content.book.locked_suffix") : ""),
                    82, 43f, contentWidth - 96, 26, 17, locked ? BookMuted : BookGold).name = $"Book {part} availability";
                var detail = BookCopy(skill, BossInlineIcons.MarkBossReferences(RiftSkillText.Describe(d, slot)), 16, 82, contentWidth - 32, 19, BookWhite);
                detail.name = $"Book {part} description";
                // The description starts at y 82, so the fixed 98 px leaves a 16 px margin below
                // it; a 60 px description gives a 158 px card.
                var skillHeight = 98 + detail.rectTransform.rect.height;
                skill.sizeDelta = new Vector2(contentWidth, skillHeight);
                BookHold(skill.gameObject);
                // Cards are stacked with a 12 px gap.
                infoTop += skillHeight + 12;
            }
            // The content is never shorter than the viewport, so short pages still fill it.
            content.sizeDelta = new Vector2(contentWidth, Mathf.Max(height, infoTop + 4));
            // The layout is forced up to date first, because a normalized scroll position depends
            // on the current content height.
            Canvas.ForceUpdateCanvases();
            scroll.Item1.verticalNormalizedPosition = scrollTo;
        }

        /// <summary>
        /// Numbers on cards follow the text system's current culture.
        /// </summary>
        private static CultureInfo CardCulture => RiftText.Culture;
        private RectTransform CardRect(string name, Transform parent, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Vector2.up is (0, 1), the top-left corner; with y negated, callers give distances
            // downward from the parent's top.
            rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private void CardBorder(RectTransform parent, float width, float height, Color color)
        {
            // Each band is (x, y, width, height): top, bottom, left and right edges 1.5 px thick,
            // overlapping at the corners.
            foreach (var band in new[] { new Vector4(0, 0, width, 1.5f), new Vector4(0, height - 1.5f, width, 1.5f),
                new Vector4(0, 0, 1.5f, height), new Vector4(width - 1.5f, 0, 1.5f, height) })
            {
                HudBox("Card border", parent, band.x, band.y, band.z, band.w, color).GetComponent<Image>().raycastTarget = false;
            }
        }

        private HeroPanelIcon CardSymbol(string name, Transform parent, HeroPanelIcon.Symbol symbol,
            float x, float y, float width, float height, Color color)
        {
            var icon = CardRect(name, parent, x, y, width, height).gameObject.AddComponent<HeroPanelIcon>();
            icon.symbol = symbol;
            icon.color = color;
            // Icons ignore raycasts so they never block clicks meant for buttons beneath them.
            icon.raycastTarget = false;
            return icon;
        }

        private Graphic CardIcon(string name, Transform parent, string asset, HeroPanelIcon.Symbol fallback,
            float x, float y, float width, float height, Color fallbackColor)
        {
            // A missing texture under UI/Battle draws the vector symbol in fallbackColor instead
            // of the picture.
            return Resources.Load<Texture2D>($"UI/Battle/{asset}") == null
                ? CardSymbol(name, parent, fallback, x, y, width, height, fallbackColor)
                : SkinPicture(name, parent, asset, x, y, width, height);
        }

        private Graphic BuffIcon(string id, string name, Transform parent, float x, float y, float size)
        {
            // Any id that is not item, alliance or aura uses the skill asset. Both alliance and
            // unknown ids fall back to the down arrow, ArrowIn.
            var asset = id == "item" ? "stat-item-buff" : id == "alliance" ? "stat-alliance-buff"
                : id == "aura" ? "stat-aura-buff" : "stat-skill-buff";
            var fallback = id == "item" ? HeroPanelIcon.Symbol.Shield : id == "aura" ? HeroPanelIcon.Symbol.Plus : HeroPanelIcon.Symbol.ArrowIn;
            return CardIcon(name, parent, asset, fallback, x, y, size, size, CardSilver);
        }

        /// <summary>
        /// Any source other than item, alliance or skill, including "aura" and an empty string,
        /// gets the ally auras title.
        /// </summary>
        private static string BuffTitle(string source)
            => source == "item" ? RiftText.Get("content.ui.item_bonus")
                : source == "alliance" ? RiftText.Get("content.ui.alliance_bonus")
                : source == "skill" ? RiftText.Get("content.ui.skill_bonus") : RiftText.Get("content.ui.ally_auras");

        private void CardDivider(Transform parent, string name, float x, float y, float width,
            float height = 1, Color? color = null)
        {
            // A null color gives the default CardLine; the divider ignores raycasts.
            HudBox(name, parent, x, y, width, height, color ?? CardLine).GetComponent<Image>().raycastTarget = false;
        }

        private Button CardButton(string name, Transform parent, float x, float y, float width, float height,
            Color color, Action action, bool enabled = true)
        {
            var button = HudBox(name, parent, x, y, width, height, color).gameObject.AddComponent<Button>();
            button.interactable = enabled;
            // Listeners go through Click rather than calling the action directly.
            button.onClick.AddListener(() => Click(action));
            return button;
        }

        private void CloseHeroPanel()
        {
            // Recorded before selected is reset below, to know whether a panel or a selection
            // existed.
            var selectedHero = heroPanel || selected >= 0;
            if (heroPanel)
            {
                // Deactivating first hides the panel at once, since Unity's Destroy only takes
                // effect at the end of the frame.
                heroPanel.gameObject.SetActive(false);
                Destroy(heroPanel.gameObject);
            }
            heroPanel = null;
            heroAbilityTooltip = null;
            selected = -1;
            heroItemDescription = false;
            heroAbilityView = -1;
            heroBuffView = "";
            if (allianceTipCard) CloseAllianceTip();
            // An active range display is hidden; otherwise uiKey is cleared only when something
            // had been selected.
            if (rangeHeroUid >= 0) HideRange();
            else if (selectedHero) uiKey = "";
        }

        private RectTransform HeroSurface(string name, Transform parent, float x, float y, float width,
            float height, Color edge, float radius = 10)
        {
            var rect = CardRect(name, parent, x, y, width, height);
            var surface = rect.gameObject.AddComponent<HeroCardSurface>();
            surface.border = edge;
            surface.radius = radius;
            return rect;
        }

        private Button HeroSurfaceButton(string name, Transform parent, float x, float y, float width,
            float height, Color edge, Action action, bool enabled = true, float radius = 10)
        {
            var rect = HeroSurface(name, parent, x, y, width, height, edge, radius);
            var button = rect.gameObject.AddComponent<Button>();
            // The card surface becomes the target graphic, so the button's state transitions act
            // on it.
            button.targetGraphic = rect.GetComponent<HeroCardSurface>();
            button.interactable = enabled;
            button.onClick.AddListener(() => Click(action));
            return button;
        }

        private void HeroSection(string name, string title, float y, float right = 376)
        {
            var rect = CardRect(name, heroPanel, 0, y, 400, 22);
            var text = MeasuredText(rect, title, 0, 11, 17, Gold, Serif);
            text.name = "Section title";
            var textWidth = text.rectTransform.sizeDelta.x;
            // Centres the measured title in the 400 px row; a 120 px title starts at 140.
            var left = (400 - textWidth) * 0.5f;
            text.rectTransform.anchoredPosition = new Vector2(left, text.rectTransform.anchoredPosition.y);
            foreach (var direction in new[] { -1, 1 })
            {
                // For that 120 px title, the left diamond sits at 119 with a line from 24 to 113,
                // and the right diamond at 271 with a line from 287 to the right limit, 376 by
                // default.
                var symbolX = direction < 0 ? left - 21 : left + textWidth + 11;
                var lineLeft = direction < 0 ? 24 : symbolX + 16;
                var lineRight = direction < 0 ? symbolX - 6 : right;
                CardSymbol("Section diamond", rect, HeroPanelIcon.Symbol.Diamond, symbolX, 5, 10, 13, Gold);
                // A line is skipped when the title leaves no room on that side.
                if (lineRight > lineLeft)
                {
                    CardDivider(rect, "Section line", lineLeft, 11, lineRight - lineLeft, 1, BarDivider);
                }
            }
        }
    }
}
