/*
 * Builds the in-battle augment choice window in uGUI and handles its button actions. There are
 * three screens: the regular cards phase with a reroll row, the mighty phase with larger decorated
 * cards and a footer caption, and a param phase where a class, race or legend is chosen for the
 * picked augment. Every screen builder creates the window through AugmentWindowAt and stores it in
 * augmentWindow. Each one also stores its countdown label in augmentTimer. The action methods
 * change the shared augmentExpanded and augmentParam fields (augmentParam below zero means no
 * param screen), or send a command, and every action sets augmentDirty. Shared helpers supply the
 * title, chevron, timer ring and one-line text fitting.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrineTix.Core;
using LocalizedUGUIFont = BrineTix.Localization.LocalizedUGUIFont;
using RiftFontRole = BrineTix.Localization.RiftFontRole;
using RiftText = BrineTix.Localization.RiftText;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        // ---------------- Augment window

        void SendAugment(int index, string param)
        {
            // When spectating, WatchPlayer is called with the local playerId before the pick is
            // recorded and sent.
            if (IsSpectating) WatchPlayer(playerId);
            // Reads the offer at index before sending, so index must be a valid position in
            // Me.augmentOffers. The offer id and the unscaled time, which ignores Time.timeScale,
            // record which augment was chosen and when.
            augmentPickId = Me.augmentOffers[index];
            augmentPickAt = Time.unscaledTime;
            // A null param is sent as an empty string, so the command's hero field is never null.
            Send(new Command { type = "augment", index = index, hero = param ?? "" });
            // Sets augmentDirty after every state change in this section, flagging that the
            // augment window changed.
            augmentDirty = true;
        }

        /// <summary>
        /// Asks for a new set of offers. It is guarded here as well as by the disabled button, so a
        /// call with the window closed or no rerolls left sends nothing.
        /// </summary>
        void AugmentReroll()
        {
            if (!AugmentChoiceOpen || Me.augmentRerolls <= 0) return;
            if (IsSpectating) WatchPlayer(playerId);
            Send(new Command { type = "augmentreroll" });
            augmentDirty = true;
        }

        // --- the descriptive window (collapse / param phases)

        void AugmentCollapse()
        {
            // Collapsing also leaves any param screen by resetting augmentParam to -1. Reopening
            // with AugmentExpand therefore always starts on the cards.
            augmentExpanded = false;
            augmentParam = -1;
            augmentDirty = true;
        }

        /// <summary>
        /// Reopens the window on the card screen. Like SendAugment, it first calls WatchPlayer when
        /// spectating.
        /// </summary>
        void AugmentExpand()
        {
            if (IsSpectating) WatchPlayer(playerId);
            augmentExpanded = true;
            augmentParam = -1;
            augmentDirty = true;
        }

        /// <summary>
        /// Leaves the param screen but keeps the window expanded. This is what the param window's
        /// back button calls.
        /// </summary>
        void AugmentBackToCards()
        {
            augmentParam = -1;
            augmentDirty = true;
        }

        /// <summary>
        /// Two-step back: from a param screen (augmentParam of 0 or more) it returns to the cards,
        /// and from the cards it collapses the window.
        /// </summary>
        void AugmentBack()
        {
            if (augmentParam >= 0) AugmentBackToCards();
            else AugmentCollapse();
        }

        /// <summary>The augment window: an ornate window on the augment
        /// layer, centred horizontally, with a navy veil behind its content.
        /// <paramref name="top"/> is clamped so the scaled window stays on
        /// screen.</summary>
        RectTransform AugmentWindowAt(string name, float width, float height, float top)
        {
            // The scale comes from OrnateScale, and all later positions use width * scale and
            // height * scale, the drawn size.
            float scale = OrnateScale(width, height);
            // Clamps top to the range from 0 to the UI height minus the scaled height minus an
            // 8-unit margin. If the window is taller than that space, the upper bound is negative
            // and Max makes top 0, pinning the window to the top.
            top = Mathf.Max(0f, Mathf.Min(top, ui.rect.height - height * scale - 8f));
            // The left offset is half of the leftover scaled width, which centres the window
            // horizontally.
            var panel = OrnateWindow(name, augmentLayer, (ui.rect.width - width * scale) * 0.5f,
                top, width, height, scale);
            // The veil covers the whole unscaled window rect. It is a plain surface with no stroke
            // and does not take raycasts.
            var veil = CardRect("Augment navy veil", panel, 0f, 0f, width, height);
            var veilSurface = veil.gameObject.AddComponent<HeroCardSurface>();
            veilSurface.top = new Color(0.035f, 0.075f, 0.14f, 0.86f);
            veilSurface.bottom = new Color(0.02f, 0.045f, 0.09f, 0.9f);
            veilSurface.radius = 10f;
            veilSurface.stroke = 0f;
            veilSurface.raycastTarget = false;
            // Moves the veil to second place among the panel's children. It then draws above the
            // panel's first child and below all content added after this method returns.
            veil.transform.SetSiblingIndex(1);
            return panel;
        }

        /// <summary>A gold window title with a dark drop shadow, fit to one
        /// line; <paramref name="size"/> is the font size.</summary>
        Text AugmentTitle(Transform parent, string title, float left, float right,
            float centerY, int size)
        {
            // The text box is size + 36 tall and centred on centerY, so the top is centerY minus
            // half that height. The box spans left to right.
            var text = ResultText(parent, title, left, centerY - (size + 36) * 0.5f,
                right - left, size + 36, size, Color.white, true, TextAnchor.MiddleCenter);
            LocalizedUGUIFont.SetRole(text, RiftFontRole.Heading);
            // Shrinks the font to fit the span on one line, with 13 as the lowest size.
            FitLine(text, right - left, size, 13);
            // Decoration goes on after FitLine, so the gold component and the 2-unit downward
            // shadow apply to the final font size.
            text.gameObject.AddComponent<ResultGoldText>();
            var shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0.08f, 0.025f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(0f, -2f);
            return text;
        }

        // --- shared window decoration ---

        static void FitLine(Text text, float width, int size, int min = 13)
        {
            // Overflow stops wrapping, so preferredWidth measures the whole string as one line.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.fontSize = size;
            // The preferred width is read at the full size, and then the size is scaled by the
            // ratio of available width to measured width. For example, size 34 with width 400 and
            // a measured 500 gives floor(34 * 400 / 500) = 27. The result is never below min, so
            // very long text can still overflow.
            float full = text.preferredWidth;
            // The full > 0f check stops a zero width (an empty string) from dividing by zero. Text
            // that already fits keeps size.
            if (full > width && full > 0f)
                text.fontSize = Mathf.Max(min, Mathf.FloorToInt(size * width / full));
        }

        /// <summary>A left-pointing chevron centred on the given point;
        /// <paramref name="angle"/> turns it about its centre.</summary>
        HeroPanelIcon AugmentChevron(Transform parent, float centerX, float centerY,
            float size, float angle, Color color)
        {
            // The symbol is placed by its corner at centre minus half the size, so the square is
            // centred on the given point.
            var icon = CardSymbol("Augment chevron", parent, HeroPanelIcon.Symbol.ChevronLeft,
                centerX - size * 0.5f, centerY - size * 0.5f, size, size, color);
            // The pivot moves to the middle so the rotation below turns the icon about its centre.
            // The half-size shift in anchoredPosition pairs with the pivot move and keeps the icon
            // on the same spot.
            icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchoredPosition += new Vector2(size * 0.5f, -size * 0.5f);
            // An angle of 0 leaves the chevron pointing left, as on the back button. The collapse
            // button passes 90.
            icon.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            return icon;
        }

        /// <summary>The countdown ring: a dark disc with a gold edge and the
        /// seconds-left label the caller drives.</summary>
        Text AugmentTimerRing(Transform parent, float x, float y, float size, int font)
        {
            // A square rect whose radius is half its side, drawn as a round disc with a 1.6-unit
            // gold edge.
            var rect = CardRect("Augment timer", parent, x, y, size, size);
            var ring = rect.gameObject.AddComponent<HeroCardSurface>();
            ring.top = new Color(0.03f, 0.07f, 0.13f, 0.92f);
            ring.bottom = new Color(0.01f, 0.03f, 0.07f, 0.92f);
            ring.border = AugmentGoldEdge;
            ring.radius = size * 0.5f;
            ring.stroke = 1.6f;
            ring.raycastTarget = false;
            // The label starts empty; the caller fills it in through the returned Text, which the
            // builders store in augmentTimer.
            var text = HudText(rect, "", 0f, 0f, size, size, font, Cream, TextAnchor.MiddleCenter);
            text.name = "Augment timer text";
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        /// <summary>The collapse button: a rounded button with a turned
        /// chevron and the caption beside it, widened to fit the
        /// caption.</summary>
        void AugmentCollapseButton(RectTransform window, float x, float y)
        {
            // The caption is measured first because the button width depends on it.
            float height = Px(46f);
            var caption = MeasuredText(window, RiftText.Get("battle.augment.collapse"), 0f,
                height * 0.5f, 20, Cream, null);
            // The button is at least Px(201) wide. Otherwise it is wide enough for the Px(72) left
            // inset that holds the chevron, plus the caption width and 18 units of right padding.
            float width = Mathf.Max(Px(201f), Px(72f) + caption.rectTransform.sizeDelta.x + 18f);
            var button = ModernButton("Augment collapse", window, x, y, width, height,
                AugmentCollapse, AugmentLightEdge, 6f, true);
            button.GetComponent<HeroCardSurface>().stroke = 1.6f;
            // Puts a 90-degree chevron centred Px(32) from the button's left edge.
            AugmentChevron(button.transform, Px(32f), height * 0.5f, 20f, 90f, Cream);
            // The caption is created on the window and then moved under the button with
            // worldPositionStays false. It keeps its local y (half the height), and then its x is
            // set to the Px(72) inset.
            caption.transform.SetParent(button.transform, false);
            caption.rectTransform.anchoredPosition = new Vector2(Px(72f), caption.rectTransform.anchoredPosition.y);
        }

        // --- cards phase ---

        void BuildAugmentCards(string[] offers)
        {
            // Builds the regular cards screen. Each builder stores the window and timer label in
            // the shared fields.
            float width = Px(1340f);
            float height = Px(674f);
            var panel = augmentWindow = AugmentWindowAt("Augment window", width, height,
                AugmentTop);
            AugmentTitle(panel, RiftText.Get("battle.augment.title"),
                Px(260f), width - Px(260f), Px(50f), 34);
            OrnateRule(panel, Px(78f) - 2f, width, Px(756f));
            AugmentCollapseButton(panel, Px(38f), Px(33f));
            augmentTimer = AugmentTimerRing(panel, Px(1247f), Px(19f), Px(62f), 18);
            int count = offers.Length;
            float cardWidth = Px(390f);
            float cardGap = Px(32f);
            // Centres the row of cards. The row width is count * cardWidth + (count - 1) *
            // cardGap, and left is half of what remains of the window width. For example, three
            // offers give a row of 3 * 390 + 2 * 32 = 1234 of the 1340 Px units.
            float left = (width - (count * cardWidth + (count - 1) * cardGap)) * 0.5f;
            // An id that Augments.Get cannot resolve leaves its slot empty, because AugmentCard
            // returns on null. The other cards keep their places.
            for (int i = 0; i < count; i++)
                AugmentCard(panel, i, Augments.Get(offers[i]),
                    left + i * (cardWidth + cardGap), Px(108f));
            // --- reroll row ---
            bool spent = Me.augmentRerolls <= 0;
            // When no rerolls are left, the button is built disabled with the "used" caption, and
            // the hint line below is skipped.
            AugmentRerollButton(panel, width, Px(572f),
                RiftText.Get(spent ? "battle.augment.reroll_used" : "battle.augment.reroll"),
                !spent);
            // The hint text is formatted with the number of rerolls left.
            if (!spent)
                ResultText(panel, RiftText.Get("battle.augment.reroll_hint", Me.augmentRerolls),
                    0f, Px(650f) - 12f, width, 24f, 16, Cream, false, TextAnchor.MiddleCenter)
                        .name = "Augment reroll hint";
        }

        /// <summary>One augment card: the picture, the name under it and the
        /// description; greyed out with a no-room badge when the augment
        /// cannot be taken.</summary>
        void AugmentCard(RectTransform window, int index, AugmentConfig a, float x, float y)
        {
            // A missing config draws nothing for this slot.
            if (a == null) return;
            float width = Px(390f);
            float height = Px(457f);
            float seal = Px(210f);
            // ready decides the look. When it is false, the picture is greyed, the name is tan,
            // the description is dim and a no-room badge is added.
            bool ready = AugmentFitsUI(a);
            float centerX = width * 0.5f;
            // The whole card is one button. The click passes the card's index, not the augment id,
            // to AugmentPickCard.
            var button = HeroSurfaceButton("Augment card " + index, window, x, y, width, height,
                new Color(0.6f, 0.68f, 0.8f, 0.55f), () => AugmentPickCard(index), true, 6f);
            var surface = button.GetComponent<HeroCardSurface>();
            surface.top = new Color(0.05f, 0.10f, 0.17f, 0.97f);
            surface.bottom = new Color(0.03f, 0.06f, 0.11f, 0.97f);
            surface.stroke = 1.5f;

            // The picture is centred horizontally with Px(17) of top inset. Its square side is the
            // seal size.
            var emblem = SkinPicture("Augment picture", button.transform, AugmentIcon(a.id),
                centerX - seal * 0.5f, Px(17f), seal, seal);
            if (!ready) emblem.color = new Color(0.4f, 0.4f, 0.44f, 1f);

            AugmentCardName(button.transform, a, Px(260f), width, 28, ready);

            var flavor = ResultText(button.transform, AugmentDescription(a),
                Px(30f), Px(292f), width - Px(60f), Px(150f), 19,
                ready ? Cream : AugmentDim, false, TextAnchor.UpperCenter);
            flavor.lineSpacing = 1.12f;
            flavor.name = "Augment description";
            // The badge sits near the card's top right, Px(152) in from the right edge.
            if (!ready) AugmentNoRoom(button.transform, width - Px(152f), Px(12f));
        }

        /// <summary>The augment's name, fit to one line; on ready cards it is
        /// gold with a warm drop shadow, otherwise a muted tan.</summary>
        void AugmentCardName(Transform card, AugmentConfig a, float centerY, float width,
            int size, bool bright)
        {
            // The text box is size + 20 tall and centred on centerY. It has 12 units of side
            // inset, which matches the width - 24f passed to FitLine.
            var name = ResultText(card, AugmentName(a), 12f, centerY - (size + 20) * 0.5f,
                width - 24f, size + 20, size,
                bright ? Color.white : new Color(0.62f, 0.57f, 0.47f),
                true, TextAnchor.MiddleCenter);
            name.name = "Augment name";
            name.raycastTarget = false;
            LocalizedUGUIFont.SetRole(name, RiftFontRole.Heading);
            FitLine(name, width - 24f, size, 13);
            // Non-ready names stop here, keeping only the tan colour, with no gold component and
            // no shadow.
            if (!bright) return;
            name.gameObject.AddComponent<ResultGoldText>();
            var shade = name.gameObject.AddComponent<Shadow>();
            shade.effectColor = new Color(0.05f, 0.02f, 0f, 0.8f);
            shade.effectDistance = new Vector2(0f, -2f);
        }

        void AugmentNoRoom(Transform card, float x, float y)
        {
            // A small red badge with rounded corners that takes no raycasts.
            float width = Px(140f);
            float height = Px(36f);
            var rect = CardRect("Augment no room", card, x, y, width, height);
            var badge = rect.gameObject.AddComponent<HeroCardSurface>();
            badge.top = new Color(0.8f, 0.2f, 0.24f, 1f);
            badge.bottom = new Color(0.62f, 0.11f, 0.16f, 1f);
            badge.border = new Color(1f, 0.55f, 0.52f, 0.75f);
            badge.radius = 3f;
            badge.stroke = 1f;
            badge.raycastTarget = false;
            var text = HudText(rect, RiftText.Get("battle.augment.no_room"), 4f, 0f,
                width - 8f, height, 18, White, TextAnchor.MiddleCenter);
            // The localized caption may shrink down to size 11 to fit inside the badge's 4-unit
            // side padding.
            FitLine(text, width - 8f, 18, 11);
        }

        /// <summary>The reroll button: a gold skin button with the refresh
        /// icon and the caption, widened to fit the caption and greyed out
        /// when no reroll is left.</summary>
        void AugmentRerollButton(RectTransform window, float windowWidth, float y,
            string caption, bool enabled)
        {
            // The label is measured before the button is built so the button can widen to fit it.
            float height = Px(63f);
            float iconSize = Px(46f);
            float iconCenter = Px(42f);
            // Label text starts 8 units past the right edge of the icon, which is centred at
            // iconCenter.
            float labelStart = iconCenter + iconSize * 0.5f + 8f;
            var label = MeasuredText(window, caption, 0f, height * 0.5f, 27,
                enabled ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.75f), Serif);
            float labelWidth = label.rectTransform.sizeDelta.x;
            // The button is at least Px(317) wide; otherwise it fits the icon area, the label and
            // 30 units of padding. It is centred in the window.
            float width = Mathf.Max(Px(317f), labelStart + labelWidth + 30f);
            var button = SkinButton("Augment reroll", window, (windowWidth - width) * 0.5f, y,
                width, height, AugmentReroll, "button-gold", enabled);
            var icon = SkinPicture("Augment reroll icon", button.transform, TavernRefreshIcon,
                iconCenter - iconSize * 0.5f, (height - iconSize) * 0.5f, iconSize, iconSize);
            if (!enabled) icon.color = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            label.transform.SetParent(button.transform, false);
            // Centres the label between labelStart and 22 units short of the right edge. At the
            // minimum fitted width, the leftover is 8 units, so the label sits 4 units past
            // labelStart.
            label.rectTransform.anchoredPosition = new Vector2(
                labelStart + (width - 22f - labelStart - labelWidth) * 0.5f,
                label.rectTransform.anchoredPosition.y);
        }

        // --- mighty phase ---

        /// <summary>The mighty window: wider ornate cards in place of the
        /// regular ones and a footer caption instead of the reroll
        /// row.</summary>
        void BuildAugmentMighty(string[] offers)
        {
            // The mighty screen keeps the regular screen's header layout but uses wider cards and
            // has no reroll row.
            float width = Px(1340f);
            float height = Px(658f);
            var panel = augmentWindow = AugmentWindowAt("Augment window mighty", width, height,
                AugmentTop);
            AugmentTitle(panel, RiftText.Get("battle.augment.title_mighty"),
                Px(260f), width - Px(260f), Px(53f), 34);
            OrnateRule(panel, Px(81f) - 2f, width, Px(756f));
            AugmentCollapseButton(panel, Px(38f), Px(37f));
            augmentTimer = AugmentTimerRing(panel, Px(1247f), Px(19f), Px(62f), 18);
            int count = offers.Length;
            float cardWidth = Px(565f);
            float cardGap = Px(30f);
            // Same centring as the regular row. Two mighty cards give 2 * 565 + 30 = 1160 of the
            // 1340 Px units.
            float left = (width - (count * cardWidth + (count - 1) * cardGap)) * 0.5f;
            for (int i = 0; i < count; i++)
                AugmentMightyCard(panel, i, Augments.Get(offers[i]),
                    left + i * (cardWidth + cardGap), Px(106f));
            // The footer caption takes the place of the reroll row.
            AugmentFooter(panel, width, Px(606f), RiftText.Get("battle.augment.no_reroll"));
        }

        /// <summary>
        /// Children are added to a plain shell in drawing order: glow rings, the clickable surface,
        /// sparks, the gold frame layers, the side gems, then picture, name and text. Decorations
        /// added after the button have raycastTarget false so taps reach the button beneath.
        /// </summary>
        void AugmentMightyCard(RectTransform window, int index, AugmentConfig a, float x, float y)
        {
            if (a == null) return;
            float width = Px(565f);
            float height = Px(467f);
            float seal = Px(237f);
            bool ready = AugmentFitsUI(a);
            float centerX = width * 0.5f;
            // The shell is a plain rect sized like the card. The glows and sparks can extend past
            // its edges.
            var shell = CardRect("Augment mighty card " + index, window, x, y, width, height);

            // a soft violet glow spreading out from the card's edge
            for (int g = 8; g >= 1; g--)
            {
                // The rings are added outermost first (g = 8, grow 20.8) down to g = 1 (grow 2.6),
                // so each smaller, brighter ring draws over the larger ones.
                float grow = g * 2.6f;
                var glow = CardRect("Mighty glow", shell, -grow, -grow, width + 2f * grow,
                    height + 2f * grow).gameObject.AddComponent<HeroCardSurface>();
                glow.top = glow.bottom = Color.clear;
                // The alpha fades with distance: 0.2 for the innermost ring, and 0.2 * 0.72^7,
                // about 0.02, for the outermost.
                glow.border = new Color(0.7f, 0.42f, 1f, 0.2f * Mathf.Pow(0.72f, g - 1));
                // The radius grows with the offset, so each ring's corners stay concentric with
                // the card's.
                glow.radius = 12f + grow;
                glow.stroke = 3f;
                glow.raycastTarget = false;
            }
            // The button fills the shell at its origin and has a clear edge colour. The gold frame
            // drawn later provides the visible border.
            var button = HeroSurfaceButton("Augment card " + index, shell, 0f, 0f, width, height,
                Color.clear, () => AugmentPickCard(index), true, 10f);
            var surface = button.GetComponent<HeroCardSurface>();
            surface.top = new Color(0.04f, 0.08f, 0.16f, 0.98f);
            surface.bottom = new Color(0.02f, 0.05f, 0.11f, 0.98f);
            surface.stroke = 0f;

            // scattered sparkling dots around and over the card
            AugmentSparks(shell, width, height, index);

            // the ornate frame: a gold band with thin rules inside it
            var band = CardRect("Mighty gold band", shell, 0f, 0f, width, height)
                .gameObject.AddComponent<HeroCardSurface>();
            // An 11-unit stroke with clear fill forms the gold band around the edge.
            band.top = band.bottom = Color.clear;
            band.border = new Color(0.84f, 0.63f, 0.27f, 1f);
            band.radius = 10f;
            band.stroke = 11f;
            band.raycastTarget = false;
            var sheen = CardRect("Mighty gold sheen", shell, 0f, 0f, width, height)
                .gameObject.AddComponent<ResultFrameSurface>();
            sheen.raycastTarget = false;
            var outer = CardRect("Mighty outer line", shell, 9f, 9f,
                width - 18f, height - 18f).gameObject.AddComponent<HeroCardSurface>();
            outer.top = outer.bottom = Color.clear;
            outer.border = new Color(0.35f, 0.18f, 0.04f, 0.9f);
            outer.radius = 5f;
            outer.stroke = 1.4f;
            outer.raycastTarget = false;
            var inner = CardRect("Mighty inner line", shell, 15f, 15f,
                width - 30f, height - 30f).gameObject.AddComponent<HeroCardSurface>();
            inner.top = inner.bottom = Color.clear;
            inner.border = new Color(1f, 0.86f, 0.52f, 0.85f);
            inner.radius = 4f;
            inner.stroke = 1.4f;
            inner.raycastTarget = false;
            // gems centred on each side edge
            foreach (float cx in new[] { 5.5f, width - 5.5f })
            {
                // Each gem is a gold diamond 18 by 30 with a violet diamond 8 by 14 on top. Both
                // are centred on the point (cx, height / 2). The cx values of 5.5 and width - 5.5
                // are the middle of the 11-unit band.
                CardSymbol("Mighty side jewel", shell, HeroPanelIcon.Symbol.Diamond,
                    cx - 9f, height * 0.5f - 15f, 18f, 30f,
                    new Color(1f, 0.82f, 0.45f, 1f));
                CardSymbol("Mighty side gem", shell, HeroPanelIcon.Symbol.Diamond,
                    cx - 4f, height * 0.5f - 7f, 8f, 14f,
                    new Color(0.78f, 0.52f, 1f, 1f));
            }

            // The picture is parented to the shell, not the button, and takes no raycasts.
            var emblem = SkinPicture("Augment picture", shell, AugmentIcon(a.id),
                centerX - seal * 0.5f, Px(32f), seal, seal);
            emblem.raycastTarget = false;
            if (!ready) emblem.color = new Color(0.4f, 0.4f, 0.44f, 1f);

            AugmentCardName(shell, a, Px(302f), width, 30, ready);

            var flavor = ResultText(shell, AugmentDescription(a),
                Px(50f), Px(332f), width - Px(100f), Px(110f), 20,
                ready ? Cream : AugmentDim, false, TextAnchor.UpperCenter);
            flavor.lineSpacing = 1.1f;
            flavor.raycastTarget = false;
            flavor.name = "Augment description";
            // The badge sits Px(172) in from the right edge, clear of the frame.
            if (!ready) AugmentNoRoom(shell, width - Px(172f), Px(30f));
        }

        /// <summary>Sparks scattered around the mighty card — along its
        /// edges and over the upper body — leaving the middle column around
        /// the picture clear. Positions come from a seeded random so the
        /// cards in one offer don't sparkle identically.</summary>
        void AugmentSparks(RectTransform card, float width, float height, int seed)
        {
            // A seed derived from the card index (17 for card 0, 48 for card 1) gives each card
            // its own layout. The same index always gives the same layout.
            var rand = new System.Random(17 + seed * 31);
            // Of the 54 draws, the first 30 go to the edges and the rest to the upper body.
            for (int s = 0; s < 54; s++)
            {
                float x, y;
                // Zones 0 and 1 place the spark beyond the two horizontal edges, at a random x
                // along the width. Zones 2 and 3 place it beyond the two vertical edges, at a
                // random y. Each spark sits 3 to 18 units outside the edge.
                if (s < 30)
                {
                    // along one of the four edges, partly off the card
                    int zone = rand.Next(4);
                    float along = (float)rand.NextDouble();
                    float bleed = 3f + (float)rand.NextDouble() * 15f;
                    x = zone < 2 ? along * width : (zone == 2 ? -bleed : width + bleed);
                    y = zone == 0 ? -bleed : (zone == 1 ? height + bleed : along * height);
                }
                else
                {
                    // over the upper body of the card
                    x = 24f + (float)rand.NextDouble() * (width - 48f);
                    // Body sparks stay 24 units in from the sides. Vertically they fall from 24
                    // units down to 64% of the card height.
                    y = 24f + (float)rand.NextDouble() * (height * 0.64f - 24f);
                    // Any body spark within Px(150) of the centre line is skipped, so the card
                    // gets fewer than 54 sparks. The skip comes after the random draws, so the
                    // layout stays fixed for a given seed.
                    if (Mathf.Abs(x - width * 0.5f) < Px(150f)) continue; // emblem spot clear
                }
                // Sizes range from 2 to 5.5 units and alpha from 0.45 to 1. Each diamond is 1.3
                // times taller than it is wide.
                float size = 2f + (float)rand.NextDouble() * 3.5f;
                float alpha = 0.45f + (float)rand.NextDouble() * 0.55f;
                CardSymbol("Mighty spark", card, HeroPanelIcon.Symbol.Diamond,
                    x - size * 0.5f, y - size * 0.65f, size, size * 1.3f,
                    new Color(1f, 0.86f, 0.5f, alpha));
            }
        }

        /// <summary>Mighty footer: a centred cream caption flanked by gold
        /// diamonds with thin rules beyond them, on
        /// <paramref name="centerY"/>.</summary>
        void AugmentFooter(RectTransform window, float width, float centerY, string caption)
        {
            // The footer is measured first so its width can centre it and place the ornaments.
            var footer = MeasuredText(window, caption, 0f, centerY, 19, Cream, null);
            footer.name = "Augment footer";
            float textWidth = footer.rectTransform.sizeDelta.x;
            float left = (width - textWidth) * 0.5f;
            footer.rectTransform.anchoredPosition = new Vector2(left,
                footer.rectTransform.anchoredPosition.y);
            foreach (int side in new[] { -1, 1 })
            {
                // On the left, the 11-unit-wide diamond starts 24 units before the text, leaving a
                // 13-unit gap. On the right, it starts 12 units after the text.
                float tip = side < 0 ? left - 24f : left + textWidth + 12f;
                CardSymbol("Augment footer diamond", window, HeroPanelIcon.Symbol.Diamond,
                    tip, centerY - 7f, 11f, 14f, Gold);
                // Each Px(172) rule is placed 10 units beyond its diamond. On the left it ends at
                // tip - 10. On the right it starts at tip + 21, which is the 11-unit diamond width
                // plus 10.
                CardDivider(window, "Augment footer line",
                    side < 0 ? tip - 10f - Px(172f) : tip + 21f,
                    centerY, Px(172f), 1f, BarDivider);
            }
        }

        // --- param phase ---

        /// <summary>The follow-up choice for an augment: banners pick a
        /// class, blood picks a race, anything else picks a legend.</summary>
        void BuildAugmentParam(AugmentConfig a)
        {
            // The choice depends only on the kind string. Every kind other than "banner" and
            // "blood" opens the legend picker.
            if (a.kind == "banner") BuildAugmentClasses();
            else if (a.kind == "blood") BuildAugmentRaces();
            else BuildAugmentLegends(a);
        }

        /// <summary>The param screens' window: a back button on the left, the
        /// timer ring on the right, the title between both and, when asked,
        /// a rule across the width.</summary>
        RectTransform AugmentParamWindow(string name, string title, float width, float height,
            bool rule)
        {
            // The param window's top is fixed at Px(265), subject to the on-screen clamp in
            // AugmentWindowAt.
            var panel = augmentWindow =
                AugmentWindowAt(name, width, height, Px(265f));
            float ring = Px(50f);
            float ringY = Px(41f);
            float ringX = Px(45f);
            // The timer ring is centred ringX in from the right edge, and the back button is
            // centred ringX in from the left, so the two mirror each other.
            augmentTimer = AugmentTimerRing(panel, width - ringX - ring * 0.5f,
                ringY - ring * 0.5f, ring, 16);
            // The back button is a circle (radius half its size) that calls AugmentBackToCards,
            // not AugmentCollapse.
            var backCaption = ModernButton("Augment back", panel,
                ringX - ring * 0.5f, ringY - ring * 0.5f, ring, ring,
                AugmentBackToCards, AugmentGoldEdge, ring * 0.5f, true);
            backCaption.GetComponent<HeroCardSurface>().stroke = 1.6f;
            // The chevron is nudged one unit left of the button's centre.
            AugmentChevron(backCaption.transform, ring * 0.5f - 1f, ring * 0.5f, 18f, 0f, Gold);
            // The title spans titleLeft to width - titleLeft, which centres it between the two
            // round controls with an 8-unit gap on each side.
            float titleLeft = ringX + ring * 0.5f + 8f;
            AugmentTitle(panel, title, titleLeft, width - titleLeft, ringY, 28);
            if (rule) OrnateRule(panel, Px(78f) - 2f, width, Px(355f));
            return panel;
        }

        /// <summary>One param-screen tile: a navy tappable card.</summary>
        UnityEngine.UI.Button AugmentTile(string name, RectTransform window, float x, float y,
            float width, float height, System.Action action)
        {
            // Each tile is a button; the caller places its picture and label under the returned
            // button.
            var caption = HeroSurfaceButton(name, window, x, y, width, height,
                AugmentTileEdge, action, true, 6f);
            var surface = caption.GetComponent<HeroCardSurface>();
            surface.top = new Color(0.06f, 0.13f, 0.22f, 0.97f);
            surface.bottom = new Color(0.03f, 0.08f, 0.15f, 0.97f);
            surface.stroke = 1.4f;
            return caption;
        }

        // --- class, race and legend pickers ---

        void BuildAugmentClasses()
        {
            // one tile per class side by side, the window sizing to them
            int count = Marks.Classes.Length;
            // The window widens to fit the tiles plus Px(46) of margin, with Px(568) as the
            // minimum width.
            float plateW = Px(169f);
            float gap = Px(6f);
            float width = Mathf.Max(Px(568f), count * plateW + (count - 1) * gap + Px(46f));
            var panel = AugmentParamWindow("Augment param classes",
                RiftText.Get("battle.augment.pick_class"), width, Px(445f), true);
            // Centres the row of tiles inside the window width chosen above.
            float plateX = (width - (count * plateW + (count - 1) * gap)) * 0.5f;
            float badge = Px(120f);
            for (int i = 0; i < count; i++)
            {
                // The id is copied into a local inside the loop, so each tile's lambda captures
                // its own id. The loop variable i is shared by every iteration.
                string id = Marks.Classes[i].id;
                var caption = AugmentTile("Augment class " + id, panel,
                    plateX + i * (plateW + gap), Px(132f), plateW, Px(223f),
                    () => AugmentPickParam(id));
                // The crest is centred horizontally, with its centre Px(78) down the tile.
                SkinPicture("Class crest", caption.transform, ClassIcon(id),
                    (plateW - badge) * 0.5f, Px(78f) - badge * 0.5f, badge, badge);
                // The class name is looked up by index i, while the tile's id comes from
                // Marks.Classes[i]. It is fit to one line at size 13 to 20.
                FitLine(ResultText(caption.transform,
                    ClassName(i), 6f, Px(193f) - 18f,
                    plateW - 12f, 36f, 20, Cream, false, TextAnchor.MiddleCenter),
                    plateW - 12f, 20, 13);
            }
        }

        void BuildAugmentRaces()
        {
            // two columns of race tiles, the window growing taller with the rows
            int count = Balance.Data.races.Length;
            // The row count rounds up: five races give three rows, with the fifth tile alone in
            // the left column.
            int rows = (count + 1) / 2;
            float plateW = Px(249f);
            float plateH = Px(139f);
            float stepX = Px(264f);
            float stepY = Px(151f);
            float width = Px(566f);
            // The window is tall enough for two rows and adds stepY for each row after that. Three
            // rows make it Px(445) plus stepY.
            float height = Px(445f) + Mathf.Max(0, rows - 2) * stepY;
            var panel = AugmentParamWindow("Augment param races",
                RiftText.Get("battle.augment.pick_race"), width, height, true);
            float badge = Px(66f);
            for (int i = 0; i < count; i++)
            {
                string id = Balance.Data.races[i].id;
                // Tile i goes to column i % 2 and row i / 2, each offset by stepX or stepY from
                // the Px(27), Px(106) origin.
                var caption = AugmentTile("Augment race " + id, panel,
                    Px(27f) + (i % 2) * stepX, Px(106f) + (i / 2) * stepY, plateW, plateH,
                    () => AugmentPickParam(id));
                SkinPicture("Race emblem", caption.transform, RaceEmblem(i),
                    (plateW - badge) * 0.5f, Px(49f) - badge * 0.5f, badge, badge);
                FitLine(ResultText(caption.transform,
                    BattleRaceName(i), 6f, Px(110f) - 18f,
                    plateW - 12f, 36f, 20, Cream, false, TextAnchor.MiddleCenter),
                    plateW - 12f, 20, 13);
            }
        }

        void BuildAugmentLegends(AugmentConfig a)
        {
            // Only heroes with rarity 3 are offered. If none exist, the window keeps its Px(627)
            // minimum width and shows no tiles.
            var heroes = Catalog.Heroes.Where(h => h.rarity == 3).ToArray();
            int count = heroes.Length;
            float cardW = Px(140f);
            float gap = Px(9f);
            // As with classes, the window widens with the card count; the margin here is Px(32).
            float width = Mathf.Max(Px(627f), count * cardW + (count - 1) * gap + Px(32f));
            var panel = AugmentParamWindow("Augment param legends",
                RiftText.Get("battle.augment.pick_legend"), width, Px(445f), false);
            float cardX = (width - (count * cardW + (count - 1) * gap)) * 0.5f;
            // The star count is the augment's power rounded to an integer and clamped from 1 to 4;
            // for example, 2.6 rounds to 3 stars. Mathf.RoundToInt rounds halves to even, so 2.5
            // gives 2.
            int power = Mathf.Clamp(Mathf.RoundToInt(a.power), 1, 4);
            for (int i = 0; i < count; i++)
            {
                var hero = heroes[i];
                string id = hero.id;
                var caption = AugmentTile("Augment legend " + id, panel, cardX + i * (cardW + gap),
                    Px(132f), cardW, Px(238f), () => AugmentPickParam(id));
                // the hero's framed portrait above the name
                var frame = CardRect("Legend portrait frame", caption.transform,
                    Px(8f), Px(10f), cardW - Px(16f), Px(164f));
                // The frame is a dark surface with a gold edge. The portrait sits inside it, inset
                // by 2 units on every side.
                var frameSurface = frame.gameObject.AddComponent<HeroCardSurface>();
                frameSurface.top = frameSurface.bottom = new Color(0.02f, 0.04f, 0.08f, 1f);
                frameSurface.border = AugmentGoldEdge;
                frameSurface.radius = 3f;
                frameSurface.stroke = 1.6f;
                frameSurface.raycastTarget = false;
                var frameBox = frame.sizeDelta;
                var portrait = CardRect("Legend portrait", frame, 2f, 2f,
                    frameBox.x - 4f, frameBox.y - 4f);
                // RectMask2D clips the portrait to the inset rect, so artwork larger than the
                // frame does not spill out.
                portrait.gameObject.AddComponent<RectMask2D>();
                HeroPortrait("Legend portrait " + id, portrait, hero);
                // Every Graphic under the portrait is told not to take raycasts, so taps on the
                // picture reach the tile button.
                foreach (var graphic in portrait.GetComponentsInChildren<Graphic>())
                    graphic.raycastTarget = false;
                // The hero name gets the heading font and gold styling and may shrink to size 12
                // to fit.
                var plate = ResultText(caption.transform, BattleHeroName(hero),
                    4f, Px(193f) - 18f, cardW - 8f, 36f, 20,
                    Color.white, true, TextAnchor.MiddleCenter);
                LocalizedUGUIFont.SetRole(plate, RiftFontRole.Heading);
                FitLine(plate, cardW - 8f, 20, 12);
                plate.gameObject.AddComponent<ResultGoldText>();
                // The stars are joined with spaces, so a power of 3 shows as "★ ★ ★" near the
                // bottom of the tile.
                ResultText(caption.transform, string.Join(" ",
                    Enumerable.Repeat("★", power)), 0f, Px(220f) - 12f, cardW, 24f,
                    17, Gold, false, TextAnchor.MiddleCenter).name = "Legend stars";
            }
        }
    }
}
