/*
 * Builds the in-battle HUD with Unity UI: button and panel factories, the five-slot hero bench
 * with its book and backpack flanks, the ready-for-wave control, and the floating notice pills.
 * BuildBattleOverlay is the assembly point; it stretches one overlay over the UI root and calls
 * the top bar, alliance, dock, players-panel and action builders in that order. The builders share
 * the class's match state (started, state.phase, movingUid, selected, IsSpectating), so each
 * rebuild reflects whatever placement or phase is current. UpdateBattleNotices runs separately: it
 * lazily creates its own layer and stacks the status and toast pills so they avoid other panels.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp
    {
        /// <summary>
        /// Wraps a rounded ModernPanel in a Button whose target graphic is the panel's
        /// HeroCardSurface, so hover, press and disabled tints recolour the card itself. Unity
        /// multiplies these tints with the graphic's colour, which is why the highlight uses
        /// components above 1.
        /// </summary>
        private Button ModernButton(string name, Transform parent,
            float x, float y, float width, float height,
            Action action, Color? border = null, float radius = 10f,
            bool enabled = true)
        {
            var rect = ModernPanel(name, parent, x, y, width, height,
                border, radius);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = rect.GetComponent<HeroCardSurface>();
            button.interactable = enabled;
            // Every press goes through Click with the action rather than invoking the action
            // directly.
            button.onClick.AddListener(() => Click(action));
            var colors = button.colors;
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.2f);
            colors.pressedColor = new Color(.75f, .78f, 0.8f);
            colors.disabledColor = new Color(.6f, .6f, .6f, .5f);
            button.colors = colors;
            return button;
        }

        /// <summary>
        /// Makes a round close button: the corner radius is half the side, so a square button
        /// becomes a circle.
        /// </summary>
        private Button BattleClose(string name, Transform parent,
            float x, float y, float size, Action action)
        {
            var button = ModernButton(name, parent, x, y, size, size,
                action, SurfaceLine, size * .5f);
            button.GetComponent<HeroCardSurface>().stroke = 1.6f;
            // The icon takes 56% of the side, rounded, and is centred by an equal inset. With size
            // 40, glyph is round(22.4) = 22 and inset is 9.
            var glyph = Mathf.Round(size * .56f);
            var inset = (size - glyph) * .5f;
            CardIcon(name + " icon", button.transform, BattleCloseIcon,
                HeroPanelIcon.Symbol.Close, inset, inset, glyph, glyph,
                Gold);
            return button;
        }

        /// <summary>
        /// Puts a RawImage textured from Resources under "UI/Battle/". Raycasts are off so taps
        /// fall through to whatever button the picture sits on.
        /// </summary>
        private RawImage SkinPicture(string name, Transform parent,
            string asset, float x, float y, float width, float height)
        {
            var image = CardRect(name, parent, x, y, width, height)
                .gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            image.texture = Resources.Load<Texture2D>(
                "UI/Battle/" + asset);
            return image;
        }

        /// <summary>
        /// Adds a diamond on each side edge of a panel. The vertical offset is half the panel
        /// height less half the diamond's 18-unit height, so a 100-high panel gives 41. The left
        /// diamond starts 5 units outside the left edge, and the right one starts 9 units before
        /// the right edge; with a width of 14, both overhang by 5.
        /// </summary>
        private void FrameDiamonds(RectTransform panel)
        {
            var drop = panel.rect.height * .5f - 9f;
            CardSymbol("Left ornament", panel,
                HeroPanelIcon.Symbol.Diamond, -5f, drop, 14f, 18f,
                Gold);
            CardSymbol("Right ornament", panel,
                HeroPanelIcon.Symbol.Diamond,
                panel.rect.width - 9f, drop, 14f, 18f, Gold);
        }

        /// <summary>
        /// Dark backdrop colour with a caller-chosen alpha, used for the portrait fade gradients.
        /// </summary>
        private static Color BenchShade(float alpha)
        {
            return new Color(.024f, .043f, .086f, alpha);
        }

        /// <summary>
        /// Makes a borderless gradient surface with raycasts off, so it decorates a bench slot
        /// without taking its taps.
        /// </summary>
        private HeroCardSurface DockSurface(string name, Transform parent,
            float x, float y, float width, float height,
            Color top, Color bottom, float radius)
        {
            var surface = CardRect(name, parent, x, y, width, height)
                .gameObject.AddComponent<HeroCardSurface>();
            surface.top = top;
            surface.bottom = bottom;
            surface.radius = radius;
            surface.stroke = 0f;
            surface.raycastTarget = false;
            return surface;
        }

        /// <summary>
        /// Lays out the bottom dock. The book button is on the left, five bench slots are in the
        /// middle and the backpack is on the right. Every measure is authored for a 228-high dock
        /// and multiplied by scale, so scale is 1 when DockHeight is 228.
        /// </summary>
        private void BuildHeroDock(RectTransform overlay, Player player,
            float width)
        {
            var scale = DockHeight / 228f;
            var dock = new GameObject("Hero dock",
                typeof(RectTransform)).GetComponent<RectTransform>();
            dock.SetParent(overlay, false);
            // Anchored and pivoted at the bottom-left corner, then raised 28 scaled units above
            // the bottom of the overlay.
            dock.anchorMin = dock.anchorMax = dock.pivot =
                Vector2.zero;
            dock.anchoredPosition = new Vector2(0f, 28f * scale);
            dock.sizeDelta = new Vector2(width, DockHeight);
            // The gold frame is inset 2.2% of the screen width on each side.
            var edge = width * .022f;
            var frameWidth = width - edge * 2f;
            var frame = SkinPanel("Bench frame", dock, edge, 0f, frameWidth,
                DockHeight, "frame-gold");
            var inset = 14f * scale;
            var bookWidth = frameWidth * .155f;
            var slotIcon = 22f * scale;
            var slotGap = 14f * scale;
            var slotHeight = DockHeight - inset * 2f;
            // Splits what remains after both flanks into five slots separated by four gaps. Each
            // flank takes inset + book width + slot icon. With frameWidth 1000 and scale 1,
            // slotWidth is (1000 − 2·191 − 56) / 5 = 112.4, and slot 0 starts at x = 191.
            var slotWidth = (frameWidth - 2f * (inset + bookWidth +
                slotIcon) - 4f * slotGap) / 5f;
            for (var i = 0; i < 5; i++)
            {
                // The for-loop variable is shared by every iteration's closures. Copying it to
                // slot gives each Tap and each Find predicate its own index.
                var slot = i;
                // Takes the first benched hero on this slot. No match leaves the slot empty.
                var hero = player.heroes.Find(h => h.bench && h.slot == slot);
                var slotX = inset + bookWidth + slotIcon +
                    i * (slotWidth + slotGap);
                // A tap on an occupied slot inspects that hero. A spectator's tap on an empty slot
                // does nothing. While a hero is being moved, the tap sends a move to this bench
                // slot and clears the move state. Otherwise it opens the guild.
                void Tap()
                {
                    if (hero != null) Inspect(hero.uid);
                    else if (IsSpectating) return;
                    else if (movingUid >= 0)
                    {
                        Send(new Command
                            { type = "move", uid = movingUid, bench = true,
                              slot = slot });
                        movingUid = -1;
                        UpdatePlacementFeedback();
                    }
                    else OpenGuild();
                }
                // Nothing is tappable before the match starts. Spectators can tap only occupied
                // slots, and players can tap any slot until the phase is "ended".
                var canInteract = started && (IsSpectating
                    ? hero != null
                    : state.phase != "ended");
                var button = SkinButton("Bench slot " + i, frame,
                    slotX, inset, slotWidth, slotHeight,
                    Tap, hero == null ? "frame-slot" : "frame-gold",
                    canInteract);
                if (!IsSpectating)
                {
                    // Only players get the roster pointer target; an empty slot records uid −1.
                    var rosterRow = button.gameObject
                        .AddComponent<RosterPointerTarget>();
                    rosterRow.slot = slot;
                    rosterRow.heroUid = hero?.uid ?? -1;
                }
                // An empty slot shows only a muted "+" and skips all portrait decoration below.
                if (hero == null)
                {
                    HudText(button.transform, "+", 0f,
                        50f * scale, slotWidth,
                        90f * scale, 58,
                        new Color(Muted.r, Muted.g, Muted.b, .75f),
                        TextAnchor.MiddleCenter);
                    continue;
                }
                // The recess inset never drops below 14 units, even on docks smaller than the 228
                // design height.
                var recessInset = Mathf.Max(14f, 14f * scale);
                var recessWidth = slotWidth - recessInset * 2f;
                var recessHeight = slotHeight - recessInset * 2f;
                var windowRadius = 12f * scale;
                var window = DockSurface("Bench window", button.transform,
                    recessInset, recessInset, recessWidth, recessHeight,
                    BenchWindowTop, BenchWindowBottom, windowRadius);
                // The mask clips the portrait and caption bands to the rounded window, and the
                // window's own graphic stays visible as the backdrop.
                window.gameObject.AddComponent<Mask>().showMaskGraphic =
                    true;
                // The portrait is a square as large as the longer window side and is centred
                // horizontally with a zero or negative x. The mask crops whatever overflows.
                var cardSide = Mathf.Max(recessWidth, recessHeight);
                var portrait = CardRect("Portrait " + hero.id,
                    window.transform,
                    (recessWidth - cardSide) * .5f, 0f, cardSide,
                    cardSide);
                HeroPortrait("Bench portrait", portrait,
                    Catalog.Hero(hero.id));
                // Two stacked gradient bands darken the lower window for the caption. Alpha goes
                // from 0 to .82 between 40% and 66% of the height, then from .82 to .97 down to
                // the bottom, so the join is seamless.
                var captionTop = recessHeight * .4f;
                var captionBottom = recessHeight * .66f;
                DockSurface("Bench shade", window.transform,
                    0f, captionTop, recessWidth,
                    captionBottom - captionTop,
                    BenchShade(0f), BenchShade(.82f), 0f);
                DockSurface("Bench caption", window.transform,
                    0f, captionBottom, recessWidth,
                    recessHeight - captionBottom,
                    BenchShade(.82f), BenchShade(.97f), 0f);
                // Star icons are 16 scaled units and sit 7 units above the window's bottom. The
                // name line goes directly above them.
                var stars = 16f * scale;
                var starY = recessHeight - 7f * scale - stars;
                var name = HudText(window.transform,
                    BattleHeroName(Catalog.Hero(hero.id)),
                    6f, starY - 27f * scale, recessWidth - 12f,
                    26f * scale, 22, Cream,
                    TextAnchor.MiddleCenter);
                // Best fit shrinks long hero names down to 13 points instead of letting them
                // overflow the window width.
                name.resizeTextForBestFit = true;
                name.resizeTextMinSize = 13;
                name.resizeTextMaxSize = 22;
                // Stars are spaced 18 scaled units apart and the row is centred. With 3 stars,
                // scale 1 and a 100-wide window, they start at 24, 42 and 60 and span 24–76 around
                // the centre at 50.
                for (var star = 0; star < hero.stars; star++)
                    CardSymbol("Bench star " + star, window.transform,
                        HeroPanelIcon.Symbol.Star,
                        recessWidth * .5f - hero.stars * 9f * scale +
                        star * 18 * scale + scale, starY,
                        stars, stars, Gold);
                // The gold rim is a separate transparent surface added after the window, as a
                // sibling rather than a child. That draws it above the masked content, and its
                // stroke is not clipped by the mask.
                var rim = DockSurface("Bench window rim", button.transform,
                    recessInset, recessInset, recessWidth, recessHeight,
                    Color.clear, Color.clear, windowRadius);
                rim.stroke = 1.5f * scale;
                rim.border = new Color(Gold.r, Gold.g, Gold.b,
                    0.85f);
                MarkBadges(button.transform, player,
                    Catalog.Hero(hero.id),
                    recessInset + 5f * scale, recessInset + 5f * scale,
                    32f * scale, 35f * scale);
            }

            // the bookshelf stays the left flank; big backpack button right
            var book = SkinButton("Hero book", frame, inset, inset,
                bookWidth, slotHeight,
                () => OpenHeroBook(0), "frame-gold");
            // Uses the dock-codex texture when it exists in Resources and falls back to "book"
            // otherwise.
            SkinPicture("Book emblem", book.transform,
                Resources.Load<Texture2D>("UI/Battle/dock-codex")
                    ? "dock-codex" : "book",
                (bookWidth - 112f * scale) * .5f, 22f * scale,
                112f * scale, 112f * scale);
            var bookLabel = HudText(book.transform,
                RiftText.Get("battle.codex"),
                8f, 136f * scale, bookWidth - 16f,
                48f * scale, 30, Cream, TextAnchor.MiddleCenter);
            bookLabel.font = Serif;
            KeyHint(book.transform, HotkeyAction.HeroBook, 30f,
                26f, false);
            // The backpack mirrors the book: it is placed one inset plus one book width in from
            // the frame's right edge.
            var bag = SkinButton("Backpack button", frame,
                frameWidth - inset - bookWidth, inset,
                bookWidth, slotHeight, OpenBackpack, "frame-gold");
            SkinPicture("Backpack emblem", bag.transform, "backpack",
                (bookWidth - 124f * scale) * .5f, 14f * scale,
                124f * scale, 124f * scale);
            // Shows the item count against Items.Capacity. Best fit keeps it between 16 and 28
            // points.
            var bagCount = HudText(bag.transform,
                RiftText.Get("battle.backpack.counter", player.ItemCount,
                    Items.Capacity),
                8f, 138f * scale, bookWidth - 16f,
                48f * scale, 28, Cream, TextAnchor.MiddleCenter);
            bagCount.font = Serif;
            bagCount.name = "Backpack count";
            bagCount.resizeTextForBestFit = true;
            bagCount.resizeTextMinSize = 16;
            bagCount.resizeTextMaxSize = 28;
            // The backpack's rect and its glow image are kept in fields for code elsewhere in the
            // class.
            lootDestination = bag.transform as RectTransform;
            // The glow frame extends 3 units beyond the backpack on every side. It starts fully
            // transparent and has raycasts off, so it neither shows nor blocks taps until
            // recoloured.
            var glowRect = SkinPanel("New item glow", bag.transform,
                -3f, -3f, bookWidth + 6f, slotHeight + 6f,
                "frame-gold");
            lootGlow = glowRect.GetComponent<Image>();
            lootGlow.raycastTarget = false;
            lootGlow.color = Color.clear;
            KeyHint(bag.transform, HotkeyAction.Backpack, 30f,
                26f, false);
        }

        // Ready works only between waves.
        private void BuildWaveAction(RectTransform overlay, Player player)
        {
            // Treated as waiting for the first placement only offline, and only while the local
            // simulation is waiting for the first training wave.
            var awaitingPlace = !online && simulation != null &&
                simulation.WaitingForFirstTrainingWave;
            var noHeroes = awaitingPlace &&
                !simulation.CanStartFirstTrainingWave;
            // Anchored at the bottom-right with a top-left pivot. The box's top sits 312 units
            // left of the corner and DockReservedHeight + 132 above it, so its 114-unit height
            // ends 18 units above the reserved dock height.
            var action = HudBox("Wave action", overlay, -312f,
                -(DockReservedHeight + 132f),
                296f, 114f, Color.clear,
                Vector2.right);
            action.GetComponent<Image>().raycastTarget = false;
            var note = ModernPanel("Wave note", action, 10f,
                56f, 276f, 56f, Color.clear, 10f);
            note.GetComponent<HeroCardSurface>().raycastTarget = false;
            // The note picks one of three texts. "Place a hero" wins when no hero can start the
            // wave, then the first-wave note, then the general ready text.
            var noteText = HudText(note,
                noHeroes ? RiftText.Get("battle.ready.place_hero") :
                awaitingPlace ? RiftText.Get("battle.ready.first") :
                    RiftText.Get("battle.ready.all"),
                8f, 16f, 260f, 38f, 17,
                Cream, TextAnchor.MiddleCenter);
            noteText.resizeTextForBestFit = true;
            noteText.resizeTextMinSize = 12;
            noteText.resizeTextMaxSize = 17;
            // Ready stays disabled while training is paused, after this player has readied, or
            // when the first training wave cannot start yet.
            var button = ModernButton("Ready for wave", action, 0f, 0f,
                296f, 72f, () => Send(new Command { type = "ready" }),
                Color.clear, 10f,
                !IsTrainingPaused && !player.ready && !noHeroes);
            var surface = button.GetComponent<HeroCardSurface>();
            surface.top = Gold;
            surface.bottom = new Color(.68f, .48f, .2f, 1);
            var buttonColors = button.colors;
            // The disabled tint is almost opaque, so an already-ready button still shows its gold
            // and its "done" caption legibly.
            buttonColors.disabledColor = new Color(0.8f,
                .76f, .68f, 1f);
            button.colors = buttonColors;
            HudText(button.transform, player.ready ?
                RiftText.Get("battle.ready.done") : RiftText.Get("battle.ready.action"),
                8f, 2f, 280f, 68f, 28, Ink,
                TextAnchor.MiddleCenter).font = Serif;
            // The hotkey hint appears only when the button can actually be pressed.
            if (button.interactable)
                KeyHint(button.transform, HotkeyAction.Ready, 12f, -11f, false);
        }

        /// <summary>
        /// Looks up the localized hero name under "hero." + id and passes the definition's own name
        /// alongside. A null definition yields null.
        /// </summary>
        private static string BattleHeroName(HeroDef definition)
        {
            return definition == null ? null :
                RiftText.Content("hero." + definition.id, "name",
                    definition.name);
        }

        private static string BattleItemName(ItemDef definition)
        {
            return definition == null ? null :
                RiftText.Content("item." + definition.id, "name",
                    definition.name);
        }

        /// <summary>
        /// Indexes Balance.Data.races and Catalog.Races with the same number, so a race index has
        /// to be valid in both.
        /// </summary>
        private static string BattleRaceName(int race)
        {
            return RiftText.Content("race." + Balance.Data.races[race].id,
                "name", Catalog.Races[race]);
        }

        private static string BattleRarityName(int rarity)
        {
            return RiftText.Content("rarity." + rarity, "name",
                Catalog.Rarities[rarity]);
        }

        /// <summary>
        /// A null player gives "". The local human player is labelled "you" unless the account has
        /// a nickname. In matchmade battles, bots whose names are not legacy show their plain name
        /// like people; every other bot gets an AI label.
        /// </summary>
        private string BattlePlayerName(Player player)
        {
            if (player == null) return "";
            if (!player.bot)
                return player.id == playerId && (account == null ||
                    !account.HasNickname)
                    ? RiftText.Get("battle.player.you") : player.name;
            return MatchmadeBattle && !BotNames.IsLegacy(player.name)
                ? player.name : BattleBotName(player);
        }

        /// <summary>
        /// Only online ranked and casual modes count as matchmade.
        /// </summary>
        private bool MatchmadeBattle =>
            online && (battleMode == "ranked" ||
                battleMode == "casual");

        /// <summary>
        /// Legacy bot names are replaced by a generic AI label, and other names are wrapped in the
        /// named-AI text.
        /// </summary>
        private static string BattleBotName(Player bot)
        {
            return BotNames.IsLegacy(bot.name)
                ? RiftText.Get("battle.player.ai")
                : RiftText.Get("battle.player.ai_named", bot.name);
        }

        /// <summary>
        /// Tiers at or beyond the arena count read as the league. Lower tiers are clamped to 0–9
        /// and shown as Roman numerals I–X, so tier 2 becomes "III".
        /// </summary>
        private static string BattleTierName(int rating)
        {
            var ranking = RankedRules.Current;
            var tier = RankedRules.Tier(ranking, rating);
            if (tier >= ranking.arenas) return RiftText.Get("battle.rank.league");
            return RiftText.Get("battle.rank.arena",
                RiftText.Roman(Math.Clamp(tier, 0, 9) + 1));
        }

        /// <summary>
        /// Forces a players-panel update so names and labels pick up the new language.
        /// </summary>
        private void RefreshPlayersLocalization()
        {
            UpdatePlayersPanel(true);
        }

        /// <summary>
        /// Re-renders whatever tutorial view is open in the current language. The skip prompt is
        /// re-asked after its flag is cleared, the last step reshows the finish screen, and any
        /// other active step is repainted from the local player's state.
        /// </summary>
        private void RefreshTutorialLocalization()
        {
            if (!tutorialRoot) return;
            if (tutorialAsking)
            {
                tutorialAsking = false;
                AskSkipTutorial();
                return;
            }
            if (TutorialActive && tutorialStep == TutorialSteps)
                ShowTutorialFinish();
            else if (TutorialActive && Me != null)
                PaintTutorial(DescribeTutorial(Me));
        }

        /// <summary>
        /// Creates a coloured Image box. It is anchored at the top-left unless told otherwise, and
        /// its pivot is always top-left. y counts downward, so it is negated into anchoredPosition.
        /// </summary>
        private RectTransform HudBox(string name, Transform parent, float x, float y,
            float width, float height, Color color, Vector2? anchor = null)
        {
            var rect = new GameObject(name, typeof(RectTransform),
                typeof(Image)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Vector2 a = anchor ?? Vector2.up;
            rect.anchorMin = rect.anchorMax = a;
            rect.pivot = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            rect.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Creates a non-interactive text line in the same top-left coordinates as HudBox. Vertical
        /// overflow is truncated, and the localized font and inline boss icons are attached before
        /// it is returned.
        /// </summary>
        private Text HudText(Transform parent, string value, float x, float y,
            float width, float height, int size = 20, Color? color = null,
            TextAnchor align = TextAnchor.MiddleLeft)
        {
            var rect = new GameObject("Text", typeof(RectTransform),
                typeof(RiftUGUIText)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Vector2 a = Vector2.up;
            rect.anchorMin = rect.anchorMax = rect.pivot = a;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            var text = rect.GetComponent<Text>();
            text.font = font;
            LocalizedUGUIFont.Attach(text);
            text.text = value;
            text.fontSize = size;
            text.color = color ?? White;
            text.alignment = align;
            text.raycastTarget = false;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            BossInlineIcons.Attach(text);
            return text;
        }

        /// <summary>
        /// A flat box button. A primary button is gold with ink text; any other uses the panel
        /// colour with white text. An outline offset by one unit down and right frames it.
        /// </summary>
        private Button HudButton(Transform parent, string caption, float x, float y,
            float width, float height, Action action, bool primary = false,
            bool enabled = true)
        {
            var rect = HudBox("Button • " + caption, parent, x, y, width, height,
                primary ? Gold : Panel);
            var button = rect.gameObject.AddComponent<Button>();
            button.interactable = enabled;
            button.onClick.AddListener(() => Click(action));
            var colors = button.colors;
            colors.disabledColor =
                new Color(.45f, .5f, .5f, 0.8f);
            button.colors = colors;
            var outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.7f, .78f, .72f, .4f);
            outline.effectDistance = new Vector2(1f, -1f);
            HudText(rect, caption, 6f, 2f, width - 12f, height - 4f, 20,
                    primary ? Ink : White, TextAnchor.MiddleCenter);
            return button;
        }

        /// <summary>
        /// Rebuilds the whole battle HUD on a full-screen overlay stretched over the UI root, then
        /// refreshes placement feedback so highlights match the new controls.
        /// </summary>
        private void BuildBattleOverlay(Player p)
        {
            ApplyPresentation();
            var overlay = new GameObject("Battle overlay",
                typeof(RectTransform)).GetComponent<RectTransform>();
            overlay.SetParent(ui, false);
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            var width = ui.rect.width;
            BuildBattleTopBar(overlay, p);
            BuildActiveAlliances(overlay, p);
            BuildHeroDock(overlay, p, width);
            EnsurePlayersPanel();
            if (IsSpectating) BuildSpectatorAction(overlay);
            // Prompts, pause, cancel-placement and ready controls appear only for a player, only
            // after the start, and only before the phase is "ended".
            if (started && state.phase != "ended" && !IsSpectating)
            {
                // The ready window is open while the first hero has not been placed, or offline
                // while the first training wave cannot start.
                var readyWindow = !firstHeroPlaced ||
                    (!online && simulation != null &&
                        simulation.WaitingForFirstTrainingWave &&
                        !simulation.CanStartFirstTrainingWave);
                if (!TutorialActive)
                {
                    // The range guide wins over the hint pill. The pill shows only when nothing is
                    // selected, and it has no dismiss button.
                    if (selected < 0 && rangeHeroUid >= 0 &&
                        movingUid < 0) BuildRangeGuide(overlay);
                    else if (selected < 0 && (readyWindow || movingUid >= 0))
                        HintPill("First action", overlay,
                            movingUid >= 0
                                ? RiftText.Get(FreePlacementMap
                                    ? "battle.placement.choose_cell"
                                    : "battle.placement.choose")
                                : !readyWindow
                                    ? RiftText.Get(!online
                                        ? "battle.placement.offline_ready"
                                        : "battle.placement.online_ready")
                                    : !p.heroes.Any(h => h.bench)
                                        ? RiftText.Get("battle.placement.hero")
                                        : RiftText.Get(FreePlacementMap
                                            ? "battle.placement.drag_cell"
                                            : "battle.placement.drag"));
                }
                // While a hero is being moved, the wave action gives way to a cancel button.
                // Cancelling clears the moving uid and uiKey and refreshes placement feedback.
                BuildPauseAction(overlay);
                if (movingUid >= 0)
                {
                    var abort = HudBox("Placement action", overlay,
                        -292f, -(DockReservedHeight + 106f),
                        276f, 64f, Color.clear, Vector2.right);
                    HudButton(abort, RiftText.Get("battle.placement.cancel"), 0f, 0f,
                        276f, 56f, () =>
                        {
                            movingUid = -1;
                            uiKey = "";
                            UpdatePlacementFeedback();
                        });
                }
                else if (state.phase == "prep")
                    BuildWaveAction(overlay, p);
            }
            UpdatePlacementFeedback();
        }

        private void OpenAlliance(int race)
        {
            OpenBookAlliance(race);
        }

        private void ShowOpponents()
        {
            CloseModal();
            EnsurePlayersPanel();
        }

        /// <summary>
        /// Keeps the notice layer current. It ticks the notice queue on unscaled time so pausing
        /// does not freeze toasts, hides the layer outside battle, and positions the status and
        /// toast pills.
        /// </summary>
        private void UpdateBattleNotices()
        {
            var now = Time.unscaledTime;
            notices.Tick(now);
            if (home || state == null || !ui)
            {
                // Going home drops pending toasts, and the layer is hidden whenever no battle view
                // can be drawn.
                if (home) notices.ClearToasts();
                if (noticeLayer) noticeLayer.gameObject.SetActive(false);
                return;
            }
            if (!noticeLayer)
            {
                noticeLayer = new GameObject("Battle notices",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                noticeLayer.SetParent(ui, false);
                noticeLayer.anchorMin = Vector2.zero;
                noticeLayer.anchorMax = Vector2.one;
                noticeLayer.pivot = new Vector2(.5f, 0f);
                noticeLayer.offsetMin = noticeLayer.offsetMax = Vector2.zero;
            }
            noticeLayer.gameObject.SetActive(true);
            // The layer is moved to the last sibling whenever something else has been added after
            // it, so notices draw above every other HUD element.
            if (noticeLayer.GetSiblingIndex() != ui.childCount - 1)
                noticeLayer.SetAsLastSibling();
            var linkLost = LinkLost;
            // A lost link takes precedence over the await-place status. The toast is blanked while
            // the result view is open, which removes its pill.
            var statusText = linkLost
                ? RiftText.Get("battle.network.link_lost") :
                AwaitingPlace ? RiftText.Get("battle.result.await_place") : "";
            noticeStatusPill = NoticePill(noticeStatusPill,
                ref noticeStatusShown,
                linkLost ? "Battle connection notice" : "Awaiting place",
                statusText);
            noticeToastPill = NoticePill(noticeToastPill,
                ref noticeToastShown,
                notices.ToastError ? "Battle error" : "Battle notice",
                resultOpen ? "" : notices.Toast);
            var obstacles = NoticeObstacles();
            var noticeY = DockReservedHeight + 12f;
            var augmentTop = AugmentNoticeTop();
            for (var i = 0; i < 2; i++)
            {
                var pill = i == 0 ? noticeStatusPill : noticeToastPill;
                if (!pill) continue;
                var width = pill.sizeDelta.x;
                // When the augment window is shown, the pills stack downward from just below it,
                // each 10 units under the previous one, and obstacle avoidance is skipped.
                if (augmentTop != null)
                {
                    pill.anchoredPosition = new Vector2(-width * .5f,
                        augmentTop.Value);
                    augmentTop = augmentTop.Value - NoticeHeight - 10f;
                    continue;
                }
                var y = noticeY;
                // Starts just above the dock and, for up to eight tries, moves the spot to 10
                // units above whichever obstacle it overlaps. After eight clashes, the last
                // position is kept.
                for (var pass = 0; pass < 8; pass++)
                {
                    var spot = new Rect(-width * .5f, y, width, NoticeHeight);
                    var clash = obstacles.FindIndex(o => o.Overlaps(spot));
                    if (clash < 0) break;
                    y = obstacles[clash].yMax + 10f;
                }
                // Caps the height at 150 units plus one notice below the layer's top, but never
                // below the dock line.
                y = Mathf.Min(y, Mathf.Max(DockReservedHeight + 12f,
                    noticeLayer.rect.height - 150f - NoticeHeight));
                // A link that just dropped nudges the connection notice.
                var shake = pill == noticeStatusPill && linkLost &&
                    now < linkNudgeUntil
                    ? Mathf.Sin(now * 48f) * 7f *
                      (linkNudgeUntil - now) / .6f : 0f;
                pill.anchoredPosition = new Vector2(-width * .5f + shake,
                    y + NoticeHeight);
                // Records the placed pill as an obstacle so the second pill cannot land on top of
                // it, and starts the next search 56 units higher.
                obstacles.Add(new Rect(-width * .5f, y,
                    width, NoticeHeight));
                noticeY = y + 56f;
            }
        }

        /// <summary>
        /// Reuses the existing pill when both its name and its text are unchanged. Otherwise it
        /// tears the pill down and builds an error or hint pill. Null or empty text returns null,
        /// and shown records "".
        /// </summary>
        private RectTransform NoticePill(RectTransform pill,
            ref string shown, string name, string text)
        {
            if (pill && shown == text && pill.name == name) return pill;
            if (pill)
            {
                // Destroy takes effect only at the end of the frame. Deactivating first hides the
                // old pill immediately, so it never overlaps its replacement.
                pill.gameObject.SetActive(false);
                Destroy(pill.gameObject);
            }
            shown = text ?? "";
            return string.IsNullOrEmpty(text) ? null :
                name == "Battle error" ? ErrorPill(name, noticeLayer, text) :
                HintPill(name, noticeLayer, text);
        }

        /// <summary>
        /// Returns the y, in notice-layer space, 22 units below the augment window's bottom-left
        /// world corner, or null when that window is not shown.
        /// </summary>
        private float? AugmentNoticeTop()
        {
            if (!AugmentWindowShown) return null;
            augmentWindow.GetWorldCorners(noticeCorners);
            return noticeLayer.InverseTransformPoint(
                noticeCorners[0]).y - 22f;
        }
    }
}
