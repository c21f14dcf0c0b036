/*
 * Handles two account events and builds the book's class and pair pages. OnBalanceOutdated asks
 * the account for a new balance version and pulls a waiting search out of the queue; for a solo
 * search it stores the player count and kind in balanceRetryPlayers and balanceRetryKind.
 * OnAccountForBalance later uses those fields to queue again once the account is idle on the home
 * screen, and it also shows a one-time maintenance toast during network battles. The book code
 * draws a scrolling list of class and pair rows, a detail page for the row picked through
 * bookMarkKind and bookMarkIndex, and the mark cells on a hero page. Each of these reads counts
 * from ViewedPlayer, and at home they show zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using BrineTix.Core;
using BrineTix.Localization;


namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        private void OnAccountForBalance()
        {
            // Every condition must hold before the stored search is retried: a retry is pending,
            // the account is ready and has no balance version left to load, the app is at home and
            // offline, no search is queued, and the main screen is showing. If any one fails, the
            // retry waits for a later call.
            if (balanceRetryPlayers > 0 && account.Ready && account.BalanceTarget == "" && home && !online && queuedFormat == 0 && mainScreen && mainScreen.gameObject.activeSelf)
            {
                // A solo search that left over a stale balance goes back into the queue.
                int was = balanceRetryPlayers;
                string kind = balanceRetryKind;
                // The field is cleared before QueueMatch, so this pending retry is used only once.
                // If the new search also runs into an outdated balance, OnBalanceOutdated can set
                // it again.
                balanceRetryPlayers = 0;
                QueueMatch(was, "", kind);
            }
            // The maintenance toast is shown only during a network battle, and
            // battleMaintenanceNoted records the startsAt value already announced. Each scheduled
            // window therefore gives at most one toast, and only if its start time parses.
            MaintenanceInfo window = account.Maintenance;
            if (InNetworkBattle && window.Scheduled && battleMaintenanceNoted != window.startsAt && MaintenanceInfo.TryTime(window.startsAt, out DateTime whenText))
            {
                MaintenancePhase phase = account.MaintenancePhase;
                if (phase == MaintenancePhase.Announced || phase == MaintenancePhase.Closed)
                {
                    // The start time is stored only when the phase is Announced or Closed. A
                    // window seen in any other phase will be checked again on later calls.
                    battleMaintenanceNoted = window.startsAt;
                    Toast(RiftText.Get("maintenance.battle", MaintenanceRules.MinutesUntil(account.ServerNow.UtcDateTime, whenText)));
                }
            }
        }

        /// <summary>
        /// Returns true when a waiting search that had not yet started was left. Otherwise the
        /// request is refused with the updating message and the method returns false. In both cases
        /// the newer balance version from the response is requested first.
        /// </summary>
        private bool OnBalanceOutdated(Response response)
        {
            account.RequestBalance(response.balanceVersion);
            if (queuedFormat > 0 && !started)
            {
                // An empty groupSearch means a solo search. A group search is left with a visible
                // message and is not stored for a retry.
                if (groupSearch == "")
                {
                    // A solo search leaves quietly and is queued again once the fresh version is in.
                    balanceRetryPlayers = queuedFormat;
                    // The kind is saved as the string "casual" or "ranked" so that
                    // OnAccountForBalance can pass it back to QueueMatch.
                    balanceRetryKind = queuedCasual ? "casual" : "ranked";
                    LeaveQueue();
                }
                else
                {
                    LeaveQueue(RiftText.Get("balance.updating"));
                }
                return true;
            }
            Refuse(RiftText.Get("balance.updating"));
            return false;
        }


        private static Color ClassTint(int cls)
        {
            ClassConfig config = Marks.Classes[cls];
            // Uses the class's hex color when one is configured and falls back to BookGold when
            // the string is null or empty.
            return !string.IsNullOrEmpty(config.color) ? WorldArt.Hex(config.color) : BookGold;
        }

        private int BookClassCount(int cls)
        {
            // At home, or with no viewed player, the count is zero. Otherwise it is the shown
            // count, which includes any augment bonus and is capped at the class's top threshold.
            return home || ViewedPlayer == null ? 0 : ClassShown(ViewedPlayer, cls);
        }

        private bool BookClassActive(int cls)
        {
            // A class counts as active when the viewed player has reached step 0 or higher,
            // because ClassStep reports -1 below the first threshold.
            return !home && ViewedPlayer != null && ClassStep(ViewedPlayer, cls) >= 0;
        }

        private bool BookPairLit(int pair)
        {
            return !home && ViewedPlayer != null && PairLit(ViewedPlayer, pair);
        }

        private int BookPairCount(int pair)
        {
            // A lit pair shows its full top count. An unlit pair shows the viewed player's current
            // count.
            return home || ViewedPlayer == null ? 0 : (BookPairLit(pair) ? PairTop(pair) : PairCount(ViewedPlayer, pair));
        }

        /// <summary>
        /// Returns a normalized vertical scroll position, where 1 is the top, that brings the
        /// selected list row into view. Example: marksTop 0, index 3, content 1000 and view 600
        /// give a row top of 58 + 324 = 382. Subtracting 78 leaves 304, and 1 - 304/400 = 0.24.
        /// </summary>
        private float BookListReveal(float contentHeight, float viewHeight, float marksTop, float pairsTop)
        {
            // With no selection (kind 0), or when all the content fits in the view, the list stays
            // at the top.
            if (bookMarkKind == 0 || contentHeight <= viewHeight)
            {
                return 1f;
            }
            // Rows start 58 below their section top and repeat every 108. The extra 58 + 20
            // subtracted leaves room above the row, and the clamp keeps the offset inside the
            // scrollable range.
            float scrollY = Mathf.Clamp((bookMarkKind == 1 ? marksTop + 58f + bookMarkIndex * 108 : pairsTop + 58f + bookMarkIndex * 108) - 58f - 20f, 0f, contentHeight - viewHeight);
            return 1f - scrollY / (contentHeight - viewHeight);
        }

        private void OpenBookMark(int kind, int index)
        {
            // Switches to the marks tab and points at the chosen class (kind 1) or pair (kind 2).
            // The detail scroll goes back to its top (1), the list scroll is set to -1, and the
            // whole book is then redrawn.
            bookTab = 1;
            bookMarkKind = kind;
            bookMarkIndex = index;
            bookAllianceScroll = 1f;
            bookAllianceListScroll = -1f;
            RenderHeroBook();
        }

        /// <summary>
        /// Draws one 94-high button per class and then one per pair, spaced 108 apart below their
        /// section titles. The same row pitch is used by BookListReveal, so the two must change
        /// together.
        /// </summary>
        private void BuildBookMarkList(RectTransform list, float sw, float marksTop, float pairsTop)
        {
            BookSectionTitle(list, RiftText.Get("content.book.classes"), marksTop, sw, "Book classes header");
            for (int changedSlot = 0; changedSlot < Marks.Classes.Length; changedSlot++)
            {
                // The index is copied into a local for each pass. A C# for loop shares one loop
                // variable, so without the copy every click handler would see the final value.
                int cls = changedSlot;
                bool open = bookMarkKind == 1 && bookMarkIndex == changedSlot;
                Color tint = ClassTint(changedSlot);
                int recruited = BookClassCount(changedSlot);
                bool active = BookClassActive(changedSlot);
                Button row = BookButton("Book class " + Marks.Classes[changedSlot].id, list, 0f, marksTop + 58f + changedSlot * 108, sw, 94f, open ? Color.Lerp(BookLine, tint, 0.6f) : BookLine, () => SelectBookMark(1, cls));
                if (open)
                {
                    HeroCardSurface surface = row.GetComponent<HeroCardSurface>();
                    // The open row gets a tinted fill and a thicker stroke on top of the tinted
                    // border set when the button was created.
                    surface.top = surface.bottom = Color.Lerp(BookPanel, tint, 0.13f);
                    surface.stroke = 1.5f;
                }
                RawImage crest = SkinPicture("Book class crest " + changedSlot, row.transform, ClassIcon(Marks.Classes[changedSlot].id), 14f, 19f, 50f, 50f);
                // The crest is greyed only away from home. At home every crest stays in color even
                // though the counts read zero.
                if (!home && !active) Greyed(crest);
                Text name = HudText(row.transform, ClassName(changedSlot), 80f, 12f, sw - 80f - 84f, 34f, 25, tint);
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 17; name.resizeTextMaxSize = 25;
                HudText(row.transform, recruited + " / " + ClassTop(changedSlot), sw - 77f, 12f, 64f, 34f, 23, active ? tint : BookMuted, TextAnchor.MiddleRight).name = "Book class count " + changedSlot;
                // Shows the class's thresholds in config order, for example "2 / 4 / 6".
                HudText(row.transform, string.Join(" / ", Marks.Classes[changedSlot].thresholds), 80f, 52f, sw - 94f, 27f, 17, BookMuted).name = "Book class steps " + changedSlot;
                BookHold(row.gameObject);
            }
            BookSectionTitle(list, RiftText.Get("content.book.pairs"), pairsTop, sw, "Book pairs header");
            for (int changedSlot = 0; changedSlot < Marks.Pairs.Length; changedSlot++)
            {
                int pair = changedSlot;
                bool open = bookMarkKind == 2 && bookMarkIndex == changedSlot;
                bool lit = BookPairLit(changedSlot);
                int count = BookPairCount(changedSlot);
                Button row = BookButton("Book pair " + Marks.Pairs[changedSlot].id, list, 0f, pairsTop + 58f + changedSlot * 108, sw, 94f, open ? Color.Lerp(BookLine, PairTint, 0.6f) : BookLine, () => SelectBookMark(2, pair));
                if (open)
                {
                    HeroCardSurface surface = row.GetComponent<HeroCardSurface>();
                    surface.top = surface.bottom = Color.Lerp(BookPanel, PairTint, 0.13f);
                    surface.stroke = 1.5f;
                }
                RawImage badge = SkinPicture("Book pair badge " + changedSlot, row.transform, PairIcon(Marks.Pairs[changedSlot].id), 14f, 19f, 50f, 50f);
                if (!home && !lit) Greyed(badge);
                Text name = HudText(row.transform, PairName(changedSlot), 80f, 12f, sw - 80f - 84f, 34f, 25, PairTint);
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 16; name.resizeTextMaxSize = 25;
                HudText(row.transform, count + " / " + PairTop(changedSlot), sw - 77f, 12f, 64f, 34f, 23, lit ? PairTint : BookMuted, TextAnchor.MiddleRight).name = "Book pair count " + changedSlot;
                // Hero names are looked up in the catalog, and the raw id is used when the name
                // lookup returns null.
                Text heroes = HudText(row.transform, string.Join(" + ", Marks.Pairs[changedSlot].heroes.Select(id => BattleHeroName(Catalog.Hero(id)) ?? id)), 80f, 52f, sw - 94f, 27f, 17, BookMuted);
                heroes.name = "Book pair heroes " + changedSlot;
                heroes.resizeTextForBestFit = true; heroes.resizeTextMinSize = 12; heroes.resizeTextMaxSize = 17;
                BookHold(row.gameObject);
            }
        }

        private void BookSectionTitle(Transform list, string title, float y, float width, string name)
        {
            // The divider line is not a raycast target, so it cannot catch clicks meant for the
            // rows under it.
            HudBox(name + " line", list, 0f, y + 8f, width, 1f, BookLine).GetComponent<Image>().raycastTarget = false;
            HudText(list, title, 0f, y + 16f, width, 32f, 23, BookWhite).name = name;
        }

        /// <summary>
        /// Lays out the selected class or pair top to bottom: emblem and title, a summary of the
        /// current bonus, one row per tier, optional destroyer and missing-hero lines, and then a
        /// grid of heroes, four per row. All positions come from fixed heights, and the total
        /// height is worked out before the scroll view is created.
        /// </summary>
        private void BuildBookMarkDetail(RectTransform screen, float x, float top, float width, float bodyHeight, float screenWidth, float screenHeight)
        {
            // Cleared on every build, and set again further down only when the destroyer line is
            // drawn. A reference from an earlier build is therefore not kept.
            bookDestroyerNow = null;
            bool isClass = bookMarkKind == 1;
            int changed = bookMarkIndex;
            // Hero ids the catalog cannot find are dropped, so the grid can hold fewer cells than
            // the config lists.
            HeroDef[] cast = (isClass ? Marks.Classes[changed].heroes : Marks.Pairs[changed].heroes)
                .Select(id => Catalog.Hero(id)).Where(h => h != null).ToArray();
            // A pair has a single tier, with PairTop as its only threshold. A class has one line
            // per threshold.
            string[] lines = isClass ? ClassStepLines(changed) : new[] { PairLine(changed) };
            int[] steps = isClass ? Marks.Classes[changed].thresholds : new[] { PairTop(changed) };
            int have = isClass ? BookClassCount(changed) : BookPairCount(changed);
            int topCount = isClass ? ClassTop(changed) : PairTop(changed);
            bool active = isClass ? BookClassActive(changed) : BookPairLit(changed);
            // -1 means inactive. A lit pair is always on its only tier, 0.
            int stepReached = !active ? -1 : isClass ? ClassStep(ViewedPlayer, changed) : 0;
            int nextStep = -1;
            // Finds the first tier after the one reached, for example tier 2 when step 1 of 3 is
            // reached. At the last tier nothing follows, so nextStep stays -1.
            for (int changedSlot = 0; changedSlot < steps.Length; changedSlot++) { if (changedSlot > stepReached) { nextStep = changedSlot; break; } }
            // The live destroyer line appears only for a class with the "destroyers" bonus type
            // that has reached a step while the viewed player is in combat, away from home.
            bool destroyerRow = isClass && Marks.Classes[changed].bonusType == "destroyers" && !home && state != null && state.phase == "combat" && stepReached >= 0;
            string missing = !isClass && !home && ViewedPlayer != null ? PairMissingLine(ViewedPlayer, changed) : "";
            Color tint = isClass ? ClassTint(changed) : PairTint;
            const float bonusRow = 176f;
            // Tiers start at 176, below the summary box that ends at 163, and repeat every 67.
            // Example: 3 tiers, a destroyer line and 6 heroes give statusRows 377 and stepTop 377
            // + 40 + 12 = 429. The list bottom is then 429 + 43 + 2 × 136 = 744.
            float statusRows = bonusRow + lines.Length * 67;
            float rows = (destroyerRow ? 40f : 0f) + (missing != "" ? 40f : 0f);
            float stepTop = statusRows + rows + 12f;
            float listBottom = stepTop + 43f + Mathf.Ceil(cast.Length / 4f) * 136f;
            // The saved position is copied into a local before the scroll view exists. The value
            // restored at the end is then the one held when the build began, even if the change
            // callback writes bookAllianceScroll in the meantime.
            float scrollY = bookAllianceScroll;
            var (scrollView, content) = BookScroll("Book alliance details", screen, x, top, width, bodyHeight, listBottom, scrollY, value => bookAllianceScroll = value);
            scrollView.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The scrollbar is shown only when the content is taller than the body by more than
            // 0.1, which keeps rounding from showing a bar on content that fits.
            scrollView.verticalScrollbar.gameObject.SetActive(listBottom > bodyHeight + 0.1f);
            float inner = content.rect.width;
            RectTransform emblem = BookSurface("Book alliance large emblem", content, 0f, 0f, 70f, 70f, Color.Lerp(BookLine, tint, 0.4f), 35f);
            HeroCardSurface emblemSurface = emblem.GetComponent<HeroCardSurface>(); emblemSurface.top = emblemSurface.bottom = Color.Lerp(BookPanel, tint, 0.12f);
            RawImage crest = SkinPicture("Book mark selected icon", emblem, isClass ? ClassIcon(Marks.Classes[changed].id) : PairIcon(Marks.Pairs[changed].id), 8f, 8f, 54f, 54f);
            if (!home && !active) Greyed(crest);
            Text title = HudText(content, isClass ? ClassName(changed) : PairName(changed), 90f, -2f, inner - 300f, 44f, 34, BookWhite);
            title.name = "Book alliance title";
            title.resizeTextForBestFit = true; title.resizeTextMinSize = 22; title.resizeTextMaxSize = 34;
            HudText(content, RiftText.Get("content.book.mark_progress", have, topCount), 90f, 43f, inner - 100f, 30f, 22, BookMuted).name = "Book alliance progress";
            // A class shows inactive, maximum at its last step, or active in between. A pair has
            // only active and inactive texts.
            string status = isClass ? (!active ? RiftText.Get("content.ui.inactive") : stepReached == steps.Length - 1 ? RiftText.Get("content.ui.maximum") : RiftText.Get("content.ui.active")) : RiftText.Get(active ? "content.book.pair_active" : "content.book.pair_inactive");
            RectTransform badge = BookSurface("Book alliance status badge", content, inner - 164f, 0f, 164f, 36f, Color.clear, 18f);
            HeroCardSurface badgeSurface = badge.GetComponent<HeroCardSurface>(); badgeSurface.stroke = 0f; badgeSurface.top = badgeSurface.bottom = active ? Color.Lerp(BookPanel, tint, 0.2f) : BookSelected;
            HudText(badge, status, 0f, 0f, 164f, 36f, 19, active ? tint : BookMuted, TextAnchor.MiddleCenter).name = "Book alliance status";
            RectTransform summary = BookSurface("Book alliance summary", content, 0f, 83f, inner, 80f, Color.Lerp(BookLine, tint, 0.4f), 8f);
            HeroCardSurface summarySurface = summary.GetComponent<HeroCardSurface>(); summarySurface.top = summarySurface.bottom = Color.Lerp(BookPanel, tint, 0.11f);
            HudText(summary, active ? RiftText.Get("content.ui.current_bonus") : RiftText.Get("content.ui.activation"), 14f, 8f, inner - 28f, 23f, 16, Color.Lerp(BookMuted, tint, 0.4f));
            // When nothing is active, stepReached is -1 and is raised to 0, so the summary shows
            // the first tier as the activation goal.
            Text summaryBody = HudText(summary, lines[Math.Max(0, stepReached)], 14f, 34f, inner - 28f, 40f, 23, BookWhite);
            summaryBody.name = "Book alliance benefit"; summaryBody.resizeTextForBestFit = true; summaryBody.resizeTextMinSize = 15; summaryBody.resizeTextMaxSize = 23;
            for (int tier = 0; tier < lines.Length; tier++)
            {
                bool current = tier == stepReached;
                bool next = tier == nextStep;
                RectTransform row = BookSurface("Book alliance tier " + tier, content, 0f, bonusRow + tier * 67, inner, 59f, current || next ? Color.Lerp(BookLine, tint, 0.6f) : BookLine, 8f);
                if (current) { HeroCardSurface rowSurface = row.GetComponent<HeroCardSurface>(); rowSurface.top = rowSurface.bottom = Color.Lerp(BookPanel, tint, 0.12f); }
                RectTransform stepChip = BookSurface("Book alliance threshold " + tier, row, 13f, 11f, 62f, 37f, Color.clear, 6f);
                stepChip.GetComponent<HeroCardSurface>().top = stepChip.GetComponent<HeroCardSurface>().bottom = BookSelected;
                HudText(stepChip, steps[tier].ToString(), 0f, 0f, 62f, 37f, 23, BookWhite, TextAnchor.MiddleCenter);
                Text body = HudText(row, lines[tier], 91f, 2f, inner - 91f - 185f, 55f, 19, current ? BookWhite : BookMuted);
                body.name = "Book alliance bonus " + tier; body.horizontalOverflow = HorizontalWrapMode.Wrap; body.resizeTextForBestFit = true; body.resizeTextMinSize = 13; body.resizeTextMaxSize = 19;
                // Labels are chosen in this order: in effect, next, passed (below the reached
                // tier), maximum (the last tier), and boost for any later tier.
                string tierState = current ? RiftText.Get("content.ui.in_effect") : next ? RiftText.Get("content.ui.next") : tier < stepReached ? RiftText.Get("content.ui.passed") : tier == lines.Length - 1 ? RiftText.Get("content.ui.maximum") : RiftText.Get("content.ui.boost");
                HudText(row, tierState, inner - 177f, 0f, 161f, 59f, 20, current ? tint : next ? BookGold : BookMuted).name = "Book alliance tier state " + tier;
            }
            float messageY = statusRows;
            // Each optional line is 40 high. messageY moves past the destroyer line so that the
            // missing-hero line sits below it, matching the rows value used to work out stepTop.
            if (destroyerRow) { bookDestroyerNow = HudText(content, DestroyerNowLine(ViewedPlayer), 0f, messageY + 4f, inner, 32f, 21, MarkAmber); bookDestroyerNow.name = "Book destroyers now"; messageY += 40f; }
            if (missing != "") { HudText(content, missing, 0f, messageY + 4f, inner, 32f, 20, BookMuted).name = "Book pair missing"; messageY += 40f; }
            HudText(content, RiftText.Get(isClass ? "content.book.class_heroes" : "content.book.pair_heroes"), 0f, stepTop, inner, 32f, 24, BookWhite).name = "Book mark heroes title";
            float cellWidth = (inner - 36f) / 4f;
            for (int changedSlot = 0; changedSlot < cast.Length; changedSlot++)
            {
                HeroDef hero = cast[changedSlot];
                // Cells sit in four columns with 12 between them and repeat every 136 in height.
                // Clicking a cell switches to the hero tab for that hero, narrows the race filter
                // to its race, resets the star filter and both scrolls, and redraws the book.
                Button cell = BookButton("Book alliance hero " + hero.id, content, changedSlot % 4 * (cellWidth + 12f), stepTop + 43f + changedSlot / 4 * 136, cellWidth, 124f, BookLine, () => { bookHero = hero.id; bookRaces.Clear(); bookRaces.Add(hero.race); bookStars = 1; bookHeroScroll = bookInfoScroll = 1f; bookTab = 0; RenderHeroBook(); });
                // The portrait is at most 96 wide and never more than 40 percent of the cell
                // width, and it is centered vertically in the 124-high cell.
                float portraitSize = Mathf.Min(96f, cellWidth * 0.4f);
                float textLeft = portraitSize + 8f;
                RectTransform bounds = CardRect("Book alliance portrait bounds " + hero.id, cell.transform, 3f, (124f - portraitSize) * 0.5f, portraitSize, portraitSize);
                HeroPortrait("Book alliance portrait " + hero.id, bounds, hero, new Rect(0.18f, 0.28f, 0.64f, 0.64f));
                Text name = HudText(cell.transform, RiftText.Content("hero." + hero.id, "name", hero.name), textLeft, 12f, cellWidth - textLeft - 6f, 33f, 24, BookWhite);
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 17; name.resizeTextMaxSize = 24;
                HudText(cell.transform, BattleRaceName(hero.race), textLeft, 50f, cellWidth - textLeft - 6f, 26f, 16, WorldArt.RaceColor(hero.race));
                bool on = BookOnField(hero.id);
                // A hero counts as benched when the viewed player owns an entry with this id that
                // has the bench flag. On-field status is checked first by BookOnField, so it takes
                // precedence.
                bool benched = !home && ViewedPlayer != null && ViewedPlayer.heroes.Any(h => h.id == hero.id && h.bench);
                HudText(cell.transform, on ? RiftText.Get("content.ui.on_field") : benched ? RiftText.Get("content.ui.on_bench") : RiftText.Get("content.ui.not_in_squad"), textLeft, 82f, cellWidth - textLeft - 6f, 27f, 16, on ? tint : BookMuted).name = "Book alliance hero status " + hero.id;
                BookHold(cell.gameObject);
            }
            BookAllianceFooter(screen, screenWidth, screenHeight, RiftText.Get(isClass ? "content.book.class_rule" : "content.book.pair_rule"));
            // Settle the layout first so it does not overwrite the restored scroll position.
            Canvas.ForceUpdateCanvases();
            scrollView.verticalNormalizedPosition = scrollY;
        }

        /// <summary>
        /// Returns false without drawing anything when the hero's class and pair indices are both
        /// outside the configured arrays. Otherwise it splits the width among the one or two cells,
        /// for example (500 - 10) / 2 = 245 each for a 500 width with both, and each cell opens the
        /// matching detail page.
        /// </summary>
        private bool BuildBookHeroMarks(Transform content, HeroDef d, float w)
        {
            bool hasClass = d.classIndex >= 0 && d.classIndex < Marks.Classes.Length;
            bool hasPair = d.pairIndex >= 0 && d.pairIndex < Marks.Pairs.Length;
            if (!hasClass && !hasPair) return false;
            int count = (hasClass ? 1 : 0) + (hasPair ? 1 : 0);
            float gap = 10f;
            float cellWidth = (w - gap * (count - 1)) / count;
            float x = 0f;
            if (hasClass)
            {
                int cls = d.classIndex;
                Button cell = BookButton("Book hero class", content, x, BookHeroMarksTop, cellWidth, BookHeroMarksHeight, BookLine, () => OpenBookMark(1, cls));
                RawImage crest = SkinPicture("Book selected class crest", cell.transform, ClassIcon(Marks.Classes[cls].id), 8f, 5f, 37f, 37f);
                if (!home && !BookClassActive(cls)) Greyed(crest);
                HudText(cell.transform, ClassName(cls), 54f, 0f, cellWidth - 115f, BookHeroMarksHeight, 18, ClassTint(cls)).name = "Book hero class name";
                HudText(cell.transform, BookClassCount(cls) + " / " + ClassTop(cls), cellWidth - 61f, 0f, 51f, BookHeroMarksHeight, 18, BookMuted, TextAnchor.MiddleRight);
                BookHold(cell.gameObject);
                x += cellWidth + gap;
            }
            if (hasPair)
            {
                int pair = d.pairIndex;
                Button cell = BookButton("Book hero pair", content, x, BookHeroMarksTop, cellWidth, BookHeroMarksHeight, BookLine, () => OpenBookMark(2, pair));
                RawImage badge = SkinPicture("Book selected pair badge", cell.transform, PairIcon(Marks.Pairs[pair].id), 8f, 5f, 37f, 37f);
                if (!home && !BookPairLit(pair)) Greyed(badge);
                Text name = HudText(cell.transform, PairName(pair), 54f, 0f, cellWidth - 115f, BookHeroMarksHeight, 18, PairTint);
                name.name = "Book hero pair name";
                name.resizeTextForBestFit = true; name.resizeTextMinSize = 13; name.resizeTextMaxSize = 18;
                HudText(cell.transform, BookPairCount(pair) + " / " + PairTop(pair), cellWidth - 61f, 0f, 51f, BookHeroMarksHeight, 18, BookMuted, TextAnchor.MiddleRight);
                BookHold(cell.gameObject);
            }
            return true;
        }

        private static string ClassIcon(string classId) { return "MatchDepth/class-" + classId; }
        private static string PairIcon(string pairId) { return "MatchDepth/pair-" + pairId; }
        private static string AugmentIcon(string augmentId) { return "MatchDepth/augment-" + augmentId; }
        private static string ClassName(int cls) { ClassConfig c = Marks.Classes[cls]; return RiftText.Content("class." + c.id, "name", c.name); }
        private static string PairName(int pair) { PairConfig p = Marks.Pairs[pair]; return RiftText.Content("pair." + p.id, "name", p.name); }
        private static string AugmentName(AugmentConfig a) { return a == null ? "" : RiftText.Content("augment." + a.id, "name", a.name); }
        private static string AugmentDescription(AugmentConfig a) { return a == null ? "" : RiftText.Content("augment." + a.id, "description", a.description); }

        /// <summary>
        /// Formats with up to two decimals using CardCulture, so 0.125 becomes "12.5%" and 0.5
        /// becomes "50%".
        /// </summary>
        private static string MarkPercent(float fraction) { return (fraction * 100f).ToString("0.##", CardCulture) + "%"; }
        private static string MarkNumber(float value) { return value.ToString("0.##", CardCulture); }
        /// <summary>
        /// Only the out flag from RaceShown is kept, and its returned value is discarded.
        /// </summary>
        private static bool RaceBlood(Player p, int race) { p.RaceShown(race, out bool blood); return blood; }
        /// <summary>
        /// The top count is the last threshold in the array, or 0 for a class with no thresholds.
        /// </summary>
        private static int ClassTop(int cls) { int[] t = Marks.Classes[cls].thresholds; return t.Length == 0 ? 0 : t[t.Length - 1]; }

        /// <summary>
        /// Augment bonuses are added only when at least one hero of the class is recruited, and the
        /// total is capped at the top threshold. Example: thresholds 2, 4, 6 with 5 recruited and a
        /// bonus of 2 give min(6, 7) = 6, with banner true. banner reports whether any bonus
        /// applied, even when the cap hides part of it.
        /// </summary>
        private static int ClassShown(Player p, int cls, out bool banner)
        {
            int recruited = Marks.ClassCount(p, cls);
            int bonus = recruited > 0 ? Augments.ClassBonus(p, cls) : 0;
            banner = bonus > 0;
            return Math.Min(ClassTop(cls), recruited + bonus);
        }
        private static int ClassShown(Player p, int cls) { return ClassShown(p, cls, out _); }
        private static int ClassStep(Player p, int cls) { return Marks.Step(p, cls); }
        /// <summary>
        /// Returns the first threshold, in config order, above the shown count, or 0 once the count
        /// meets or passes every threshold.
        /// </summary>
        private static int ClassNextThreshold(Player p, int cls) { int count = ClassShown(p, cls); foreach (int t in Marks.Classes[cls].thresholds) if (t > count) return t; return 0; }
        /// <summary>
        /// Lists class indices with at least one recruited hero, counting without augment bonuses.
        /// The list is empty for a null player.
        /// </summary>
        private static List<int> ActiveClasses(Player p) { var list = new List<int>(); if (p == null) return list; for (int i = 0; i < Marks.Classes.Length; i++) if (Marks.ClassCount(p, i) > 0) list.Add(i); return list; }
    }
}
