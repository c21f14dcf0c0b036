/*
 * Builds the alliances tab of the book: a scrolling left column of alliance tiles, followed by
 * class and pair marks, and a right-hand page detailing the selected alliance. When a mark is
 * selected, the right-hand page shows that mark's detail instead. Scroll offsets live in
 * bookAllianceListScroll and bookAllianceScroll. Callbacks write them back on change, and each
 * rebuild restores them once the canvas layout is forced. The rest of the file builds MarkTile
 * records for races, classes and pairs, collects the lit ones into a panel list, maps tile ids
 * back to object names, recognises mark tiles in the hierarchy and draws a blood-drop icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrineTix.Core;
using BrineTix.Localization;
using Balance = BrineTix.Core.Balance;

namespace BrineTix {
public sealed partial class GameApp : MonoBehaviour {
// ---- Alliances book tab -------------------------------------------
// Index, name, count, bonus, and guidance for all Alliances.

void BuildBookAlliances(RectTransform screen, float width, float height) {
  // Pulls a stale race selection back to 0, since it indexes Catalog.Races and Balance.Data.races
  // below.
  if (bookAllianceRace < 0 || bookAllianceRace >= Catalog.Races.Length) bookAllianceRace = 0;
  // Kind 1 indexes Marks.Classes and kind 2 indexes Marks.Pairs; an out-of-range mark index falls
  // back to kind 0, the alliance view.
  if (bookMarkKind == 1 && (bookMarkIndex < 0 || bookMarkIndex >= Marks.Classes.Length) ||
      bookMarkKind == 2 && (bookMarkIndex < 0 || bookMarkIndex >= Marks.Pairs.Length)) bookMarkKind = 0;
  // The scroll body is the screen height minus fixed space above and below it; both columns start
  // at y 110.
  float bodyH = height - 188f;
  // The list takes 24% of the width left after 24-unit side margins and a 28-unit gap; at width
  // 1920 that is (1920-76)*0.24 = 442.56.
  float pageW = (width - 48f - 28f) * 0.24f;
  // At width 1920 the detail page starts at 24+442.56+28 = 494.56 and is 1920-24-494.56 = 1401.44
  // wide.
  float detailX = 24f + pageW + 28f, detailW = width - 24f - detailX;
  // Race tiles start at 70 on a 108 pitch, so with 6 races the class section begins at 718; each
  // later section adds a 58 header gap.
  float classY = 70 + Catalog.Races.Length * 108;
  float pairY = classY + 58f + Marks.Classes.Length * 108;
  float marksBottom = pairY + 58f + Marks.Pairs.Length * 108;
  // A negative stored offset means none is set yet, so BookListReveal chooses the opening
  // position; the result is stored so later rebuilds keep it.
  float alliancePage = bookAllianceListScroll < 0f ? BookListReveal(marksBottom + 66f,
      bodyH, classY, pairY) : bookAllianceListScroll;
  bookAllianceListScroll = alliancePage;
  var (listScroll, list) = BookScroll("Book alliance list", screen, 24f, 110f, pageW, bodyH,
      marksBottom + 66f, alliancePage, v => { bookAllianceListScroll = v; });
  listScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
  // Shows the scrollbar only when the content is taller than the body; the 0.1 margin absorbs
  // float rounding.
  listScroll.verticalScrollbar.gameObject.SetActive(list.rect.height > bodyH + 0.1f);
  float listW = list.rect.width;
  HudText(list, RiftText.Get("content.ui.all_alliances"), 0, 0, listW, 30f, 23, BookWhite);
  int activeCount = Enumerable.Range(0, Catalog.Races.Length).Count(i => BookRaceCount(i) > 0);
  // Uses the singular string only for exactly one; zero and larger counts go through the formatted
  // string.
  HudText(list, activeCount == 1 ? RiftText.Get("content.ui.one_alliance") : RiftText.Get("content.book.alliances_active", activeCount), 0, 32f, listW, 28f, 19, BookMuted).name = "Book active alliances";
  for (int i = 0; i < Catalog.Races.Length; i++) {
    // Copies the loop index so each tile's click lambda captures its own race rather than the
    // shared loop variable.
    int race = i;
    // A tile is highlighted only while the alliance view, not a mark, is selected.
    bool selected = bookMarkKind == 0 && i == bookAllianceRace;
    Color emblem = WorldArt.RaceColor(i);
    var tile = BookButton("Book alliance " + i, list, 0, 70 + i * 108, listW, 94f, selected ? Color.Lerp(BookLine, emblem, 0.6f) : BookLine,
      () => SelectBookAlliance(race), radius: 8);
    if (selected) {
      var face = tile.GetComponent<HeroCardSurface>();
      face.top = face.bottom = Color.Lerp(BookPanel, emblem, 0.13f); face.stroke = 1.5f;
    }
    SkinPicture("Book alliance emblem " + i, tile.transform, RaceEmblem(i), 14f, 19f, 50f, 50f);
    HudText(tile.transform, RiftText.Content("race." + Balance.Data.races[i].id, "name", Catalog.Races[i]), 80f, 12f, listW - 164f, 34f,
      25, emblem, TextAnchor.MiddleLeft);
    // Counts are shown against a cap of 4 and take the emblem colour once any hero is present.
    HudText(tile.transform, BookRaceCount(i) + " / 4", listW - 77f, 12f, 64f, 34f,
      23, BookRaceCount(i) > 0 ? emblem : BookMuted, TextAnchor.MiddleRight).name = "Book alliance count " + i;
    HudText(tile.transform, BookAllianceEffect(i, true), 80f, 52f, listW - 94f, 27f,
      17, BookMuted);
    BookHold(tile.gameObject);
  }
  BuildBookMarkList(list, listW, classY, pairY);
  BookCopy(list, RiftText.Get("content.ui.inactive_study"), 0, marksBottom + 5, listW, 19, BookMuted);
  // Forces layout so the content size is current before the normalized scroll position is applied.
  Canvas.ForceUpdateCanvases();
  listScroll.verticalNormalizedPosition = alliancePage;
  // A selected mark replaces the alliance detail; the return also skips the alliance footer.
  if (bookMarkKind != 0) { BuildBookMarkDetail(screen, detailX, 110f, detailW, bodyH, width, height); return; }
  int selectedRace = bookAllianceRace;
  int selectedCount = BookRaceCount(selectedRace);
  // Tier index: 4+ heroes gives 2, 2–3 gives 1, 1 gives 0, and none gives -1; for example 3 heroes
  // gives tier 1.
  int active = selectedCount >= 4 ? 2 : selectedCount >= 2 ? 1 : selectedCount > 0 ? 0 : -1;
  // Next threshold in heroes: 0 gives 1, 1 gives 2, 2–3 gives 4, and 4+ gives 0, meaning no
  // further tier.
  int next = selectedCount == 0 ? 1 : selectedCount < 2 ? 2 : selectedCount < 4 ? 4 : 0;
  Color emblemColor = WorldArt.RaceColor(selectedRace);
  var heroes = Catalog.Heroes.Where(h => h.race == selectedRace).OrderBy(h => h.rarity).ToArray();
  // A fixed 448-unit header plus 136 per row of four cards; 6 heroes need 2 rows, so the page is
  // 720 tall.
  float detailH = 448f + Mathf.Ceil(heroes.Length / 4f) * 136f;
  float alliancePageOffset = bookAllianceScroll;
  var (scroll, page) = BookScroll("Book alliance details", screen, detailX, 110f, detailW, bodyH,
      detailH, alliancePageOffset, v => { bookAllianceScroll = v; });
  scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
  scroll.verticalScrollbar.gameObject.SetActive(detailH > bodyH + 0.1f);
  var pg = page; float w = pg.rect.width;
  var badge = BookSurface("Book alliance large emblem", pg, 0, 0, 70f, 70f, Color.Lerp(BookLine, emblemColor, 0.4f), 35f);
  var badgeFace = badge.GetComponent<HeroCardSurface>(); badgeFace.top = badgeFace.bottom = Color.Lerp(BookPanel, emblemColor, 0.12f);
  SkinPicture("Book alliance selected emblem", badge, RaceEmblem(selectedRace), 12f, 12f, 46f, 46f);
  HudText(pg, RiftText.Content("race." + Balance.Data.races[selectedRace].id, "name", Catalog.Races[selectedRace]), 90f, -2, w - 300f, 44f,
    34, BookWhite, TextAnchor.MiddleLeft).name = "Book alliance title";
  HudText(pg, RiftText.Get("content.book.alliance_progress", selectedCount), 90f, 43f, w - 100f, 30f, 22, BookMuted)
    .name = "Book alliance progress";
  var status = BookSurface("Book alliance status badge", pg, w - 164f, 0, 164f, 36f, Color.clear, 18f);
  var statusFace = status.GetComponent<HeroCardSurface>(); statusFace.stroke = 0; statusFace.top = statusFace.bottom = selectedCount == 0 ? BookSelected : Color.Lerp(BookPanel, emblemColor, 0.2f);
  // Label is inactive at 0 heroes, maximum at 4 or more, and active otherwise.
  HudText(status, selectedCount == 0 ? RiftText.Get("content.ui.inactive") : selectedCount >= 4 ? RiftText.Get("content.ui.maximum") : RiftText.Get("content.ui.active"), 0, 0, 164f, 36f, 19, selectedCount == 0 ? BookMuted : emblemColor, TextAnchor.MiddleCenter).name = "Book alliance status";
  var summary = BookSurface("Book alliance summary", pg, 0, 83f, w, 80f, Color.Lerp(BookLine, emblemColor, 0.4f), 8f);
  var summaryFace = summary.GetComponent<HeroCardSurface>(); summaryFace.top = summaryFace.bottom = Color.Lerp(BookPanel, emblemColor, 0.11f);
  HudText(summary, selectedCount == 0 ? RiftText.Get("content.ui.activation") : RiftText.Get("content.ui.current_bonus"), 14f, 8f, w - 28f, 23f, 16,
    Color.Lerp(BookMuted, emblemColor, 0.4f), TextAnchor.MiddleLeft);
  // Math.Max turns -1 into 0, so an inactive alliance previews its first-tier bonus.
  string selectedBonus = BookAlliancePercent(selectedRace, Math.Max(0, active)) + " " + BookAllianceEffect(selectedRace, false);
  string benefit = RiftText.Get(selectedCount == 0 ? "content.book.first_bonus" : "content.book.current_bonus", selectedBonus);
  // The doubleAttack bonus uses its own strings that take only the percentage, without the effect
  // text.
  if (Balance.Data.races[selectedRace].bonusType == "doubleAttack") benefit = RiftText.Get(selectedCount == 0 ? "content.book.first_double" : "content.book.current_double", BookAlliancePercent(selectedRace, Math.Max(0, active)));
  var benefitText = HudText(summary, benefit, 14f, 36f, w - 28f, 34f, 25, BookWhite, TextAnchor.MiddleLeft);
  benefitText.name = "Book alliance benefit"; benefitText.resizeTextForBestFit = true;
  benefitText.resizeTextMinSize = 19; benefitText.resizeTextMaxSize = 25;
  for (int t = 0; t < 3; t++) {
    // Maps tier 0/1/2 to 1/2/4 heroes, the same values next holds, so targetTier can compare them
    // directly.
    int threshold = t == 0 ? 1 : t == 1 ? 2 : 4;
    bool currentTier = active == t, targetTier = next == threshold;
    var tier = BookSurface("Book alliance tier " + t, pg, 0, 176 + t * 61, w, 53f,
      currentTier || targetTier ? Color.Lerp(BookLine, emblemColor, 0.6f) : BookLine, 8f);
    if (currentTier) { var currentFace = tier.GetComponent<HeroCardSurface>(); currentFace.top = currentFace.bottom = Color.Lerp(BookPanel, emblemColor, 0.12f); }
    var badgeBox = BookSurface("Book alliance threshold " + t, tier, 13f, 8f, 62f, 37f, Color.clear, 6f);
    var thresholdFace = badgeBox.GetComponent<HeroCardSurface>(); thresholdFace.top = thresholdFace.bottom = BookSelected;
    HudText(badgeBox, t == 0 ? "1" : t == 1 ? "2–3" : "4", 0, 0, 62f, 37f, 23, BookWhite, TextAnchor.MiddleCenter);
    HudText(tier, t == 0 ? RiftText.Get("content.ui.hero_singular") : RiftText.Get("content.ui.hero_plural"), 91f, 0, 100f, 53f, 20,
      BookMuted, TextAnchor.MiddleLeft);
    HudText(tier, BookAlliancePercent(selectedRace, t), w * 0.22f, 0, 124f, 53f, 27, BookWhite, TextAnchor.MiddleLeft).name = "Book alliance bonus " + t;
    var tierEffect = HudText(tier, BookAllianceEffect(selectedRace, false), w * 0.35f, 0, w * 0.65f - 194f, 53f, 22, BookMuted, TextAnchor.MiddleLeft);
    tierEffect.resizeTextForBestFit = true; tierEffect.resizeTextMinSize = 16; tierEffect.resizeTextMaxSize = 22;
    // The first matching label wins: in effect, then next, then passed for tiers below the active
    // one, then maximum for the last tier, else boost.
    string state = currentTier ? RiftText.Get("content.ui.in_effect") : targetTier ? RiftText.Get("content.ui.next") : t < active ? RiftText.Get("content.ui.passed") : t == 2 ? RiftText.Get("content.ui.maximum") : RiftText.Get("content.ui.boost");
    HudText(tier, state, w - 177f, 0, 161f, 53f, 20, currentTier ? emblemColor : targetTier ? BookGold : BookMuted, TextAnchor.MiddleLeft).name = "Book alliance tier state " + t;
  }
  // When next is 0 this goes negative, but the max-alliance text below takes no count.
  int needed = next - selectedCount;
  // With 1 hero, next is 2 and needed is 1, which picks the single-hero upgrade wording.
  string guidance = next == 0 ? RiftText.Get("content.ui.max_alliance") : RiftText.Get(selectedCount == 0 ? "content.book.activate_guidance" : needed == 1 ? "content.book.upgrade_one_guidance" : "content.book.upgrade_guidance", needed);
  HudText(pg, guidance, 0, 364f, w, 32f, 21, BookGold, TextAnchor.MiddleLeft).name = "Book alliance guidance";
  HudText(pg, RiftText.Get("content.ui.alliance_heroes"), 0, 405f, w, 32f, 24, BookWhite, TextAnchor.MiddleLeft);
  // Four cards per row share the width minus three 12-unit gaps.
  float allianceCardW = (w - 36f) / 4;
  for (int i = 0; i < heroes.Length; i++) {
    var hero = heroes[i];
    var card = BookButton("Book alliance hero " + hero.id, pg, i % 4 * (allianceCardW + 12f), 448 + i / 4 * 136, allianceCardW, 124f, BookLine,
      () => { bookHero = hero.id; bookRaces.Clear(); bookRaces.Add(hero.race); bookStars = 1; bookHeroScroll = bookInfoScroll = 1; bookTab = 0; RenderHeroBook(); }, radius: 8);
    // The portrait is square, capped at 96 or 40% of the card width, and the text column starts 8
    // units past it.
    float dim = Mathf.Min(96f, allianceCardW * 0.4f), textX = dim + 8f;
    var frame = CardRect("Book alliance portrait bounds " + hero.id, card.transform, 3f, (124f - dim) * 0.5f, dim, dim);
    HeroPortrait("Book alliance portrait " + hero.id, frame, hero, new Rect(0.18f, 0.28f, 0.64f, 0.64f));
    var heroName = HudText(card.transform, RiftText.Content("hero." + hero.id, "name", hero.name), textX, 12f, allianceCardW - textX - 6f, 33f, 24, BookWhite, TextAnchor.MiddleLeft);
    heroName.resizeTextForBestFit = true; heroName.resizeTextMinSize = 17; heroName.resizeTextMaxSize = 24;
    HudText(card.transform, RiftText.Content("rarity." + hero.rarity, "name", Catalog.Rarities[hero.rarity]), textX, 50f, allianceCardW - textX - 6f, 26f, 16, ItemRarityColor(hero.rarity), TextAnchor.MiddleLeft);
    // Bench status is checked only off the home screen and when a viewed player exists.
    bool onField = BookOnField(hero.id), onBench = !home && ViewedPlayer != null && ViewedPlayer.heroes.Any(h => h.id == hero.id && h.bench);
    HudText(card.transform, onField ? RiftText.Get("content.ui.on_field") : onBench ? RiftText.Get("content.ui.on_bench") : RiftText.Get("content.ui.not_in_squad"), textX, 82f, allianceCardW - textX - 6f, 27f, 16, onField ? emblemColor : BookMuted, TextAnchor.MiddleLeft).name = "Book alliance hero status " + hero.id;
    BookHold(card.gameObject);
  }
  BookAllianceFooter(screen, width, height, RiftText.Get("content.ui.alliance_rule"));
  Canvas.ForceUpdateCanvases();
  // Restores the detail page offset after layout, as with the list.
  scroll.verticalNormalizedPosition = alliancePageOffset;
}

/// <summary>
/// Draws the rule text just above the bottom edge, with a small gold diamond centred beneath it.
/// </summary>
void BookAllianceFooter(RectTransform screen, float width, float height, string rule) {
  HudText(screen, rule, 28f, height - 48f, width - 56f, 32f, 19, BookMuted, TextAnchor.MiddleLeft)
    .name = "Book alliance rule";
  CardSymbol("Book alliance footer diamond", screen, HeroPanelIcon.Symbol.Diamond, width * 0.5f - 6f, height - 15f, 12f, 12f, BookGold);
}

/// <summary>
/// Lists the race indexes where the viewed player has at least one hero; with no viewed player it
/// returns an empty array.
/// </summary>
int[] ActiveAllianceRaces() { return ViewedPlayer == null ? new int[0] : Enumerable.Range(0, Balance.Data.races.Length).Where(race => ViewedPlayer.RaceCount(race) > 0).ToArray(); }

/// <summary>
/// Ids take the form "kind:index", e.g. "class:3", which PanelTileName splits back apart.
/// </summary>
static string MarkTileId(string kind, int index) { return kind + ":" + index; }

/// <summary>
/// RaceShown supplies both the count and the blood flag; with no player the count is 0 and blood
/// stays false.
/// </summary>
MarkTile RaceTile(Player p, int race) {
  bool blood = false;
  int n = p == null ? 0 : p.RaceShown(race, out blood);
  return new MarkTile { id = MarkTileId("race", race), icon = RaceEmblem(race), name = BattleRaceName(race),
    count = n + "/" + 4, active = n > 0, blood = blood, destroyers = -1 };
}

/// <summary>
/// A class counts as lit when ClassStep is 0 or more; destroyers carries the class index only for
/// the destroyers bonus type, and -1 otherwise.
/// </summary>
MarkTile ClassTile(Player p, int cls) {
  int count = p == null ? 0 : ClassShown(p, cls);
  return new MarkTile { id = MarkTileId("class", cls), icon = ClassIcon(Marks.Classes[cls].id),
    name = ClassName(cls), count = count + "/" + ClassTop(cls), active = p != null && ClassStep(p, cls) >= 0,
    destroyers = Marks.Classes[cls].bonusType == "destroyers" ? cls : -1 };
}

/// <summary>
/// A lit pair shows a full count (top/top) rather than its live count.
/// </summary>
MarkTile PairTile(Player p, int pair) {
  bool lit = p != null && PairLit(p, pair);
  int n = lit ? PairTop(pair) : p == null ? 0 : PairCount(p, pair);
  return new MarkTile { id = MarkTileId("pair", pair), icon = PairIcon(Marks.Pairs[pair].id),
    name = PairName(pair), count = n + "/" + PairTop(pair), active = lit, destroyers = -1 };
}

// A panel: every alliance that stands (even non-full strength still counts), then the lit
// classes, then the lit pairs.
List<MarkTile> PanelTiles(Player p) {
  List<MarkTile> tiles = new List<MarkTile>();
  if (p == null) return tiles;
  // Race tiles are added in race index order, before any class or pair tiles.
  for (int race = 0; race < Balance.Data.races.Length; race++) if (p.RaceCount(race) > 0) tiles.Add(RaceTile(p, race));
  foreach (int cls in ActiveClasses(p)) tiles.Add(ClassTile(p, cls));
  foreach (int pair in ActivePairs(p)) tiles.Add(PairTile(p, pair));
  return tiles;
}

// The object name of the tile a mark id stands for.
static string PanelTileName(string id) {
  // Expects "kind:index"; any kind other than race or class is treated as a pair.
  string[] parts = id.Split(':');
  int index = int.Parse(parts[1]);
  switch (parts[0]) { case "race": return "Active alliance " + Balance.Data.races[index].id;
                      case "class": return "Active class " + Marks.Classes[index].id;
                      default: return "Active pair " + Marks.Pairs[index].id; }
}

/// <summary>
/// Walks from t up through its ancestors. Because &amp;&amp; binds tighter than ||, the
/// tavern-offer parent check applies only to the two badge names.
/// </summary>
static bool IsMarkTile(Transform t) {
  while (t) {
    if (t.name.StartsWith("Active alliance ") || t.name.StartsWith("Active class ") || t.name.StartsWith("Active pair ")
        || t.name.StartsWith("Hero mark tile ")
        || (t.name == "Class badge" || t.name == "Pair badge") && t.parent && t.parent.name.StartsWith("Tavern offer ")) return true;
    t = t.parent;
  }
  return false;
}

// A lit tile's count is gold, a fallow one's is grey.
static Color MarkCountColor(MarkTile t) { return t.active ? Gold : MarkGrey; }

// The Destroyer haste during a battle; blank outside a battle.
string DestroyerHaste(Player p) {
  // Blank unless a battle is in its combat phase and the player's Destroyer percent is positive.
  if (p == null || state == null || state.phase != "combat" || DestroyerPercent(p) <= 0) return "";
  return "+" + MarkPercent(DestroyerPercent(p));
}

// ---- Drawing the marks ----

// A falling drop: a diamond tip over a circle, both blood red.
void BloodDrop(Transform parent, float x, float y, float size) {
  // The tip is 60% as wide, offset to centre it, and the circle starts 0.32 of the size lower so
  // the shapes overlap; neither catches raycasts.
  Color32 red = new Color32(214, 38, 46, 255);
  CardSymbol("Blood drop tip", parent, HeroPanelIcon.Symbol.Diamond, x + size * 0.2f, y, size * 0.6f, size * 0.75f, red).raycastTarget = false;
  DockSurface("Blood drop", parent, x, y + size * 0.32f, size, size, red, new Color32(150, 18, 26, 255), size * 0.5f).raycastTarget = false;
}
}}
