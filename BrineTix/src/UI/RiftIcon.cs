/*
 * Renders a named icon inside a UI Toolkit element in one of two ways. Setting the icon name, from
 * code or a UXML attribute, first runs ShowLogo: for the logo name or any name in the Painted
 * table, it loads a texture from Resources, caches it statically and sets it as a contained
 * background image with matching USS classes. The setter then requests a repaint. The repaint
 * calls Draw, which stops early for those painted names. Otherwise Draw strokes and fills a vector
 * glyph on a 24-unit grid, scaled to the element's smaller side and coloured with its resolved
 * text colour; unknown names fall through to a shield.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// One glyph for the whole game, drawn with Painter2D from a stroke style that matches the rest of
    /// the UI: 24-unit grid, ~1.6px line, round caps and joins. The same icon set appears across the
    /// screens, so it has to read as one family rather than a handful of unrelated drawings.
    ///
    /// The Rift logo mark and the names in the painted table use textures instead of vector drawing.
    /// </summary>
    [UxmlElement]
    public partial class RiftIcon : VisualElement
    {
        /// <summary>
        /// Icon name reserved for the logo. Both IsPainted and ShowLogo check it before the Painted
        /// table, and it has its own texture path and USS class.
        /// </summary>
        public const string Logo = "rift";
        /// <summary>
        /// Resources-relative path, so it is loaded with Resources.Load and written without a file
        /// extension.
        /// </summary>
        private const string LogoTexture = "UI/Brand/logo-tile";

        /// <summary>
        /// Shared by every instance and filled on the first use of the logo name. It stays null
        /// until a load succeeds, so a failed load is tried again on the next assignment.
        /// </summary>
        private static Texture2D logoTexture;

        /// <summary>
        /// Names that are shown as painted tiles rather than drawn below. Painted icons live under
        /// Resources/UI/Home/MenuIcons/, one texture per MenuSymbol.
        /// </summary>
        private static readonly Dictionary<string, MenuSymbol> Painted = new Dictionary<string, MenuSymbol>
        {
            { "swords", MenuSymbol.Swords },
            { "home", MenuSymbol.Home },
            { "rift-event", MenuSymbol.RiftEvent },
            { "season", MenuSymbol.Season },
            { "pass", MenuSymbol.Pass },
            { "lock-painted", MenuSymbol.Lock },
            { "download-painted", MenuSymbol.Download },
            { "speaker", MenuSymbol.Speaker },
            { "music", MenuSymbol.Music },
            { "globe", MenuSymbol.Globe },
            { "tap", MenuSymbol.Tap },
            { "helmet", MenuSymbol.Helmet },
            { "gear", MenuSymbol.Settings },
            { "monitor", MenuSymbol.Graphics },
            { "gauge", MenuSymbol.Gauge },
            { "speed", MenuSymbol.Speed },
            { "account", MenuSymbol.Profile },
            { "emote", MenuSymbol.Emote },
            { "chat", MenuSymbol.Chat },
            { "mail-painted", MenuSymbol.Mail },
            { "list-painted", MenuSymbol.Tasks },
            { "profile-painted", MenuSymbol.Profile },
            { "book-painted", MenuSymbol.Codex },
            { "hourglass", MenuSymbol.Hourglass },
            { "brush", MenuSymbol.Skins },
            { "mask", MenuSymbol.Cosmetics },
            { "resources", MenuSymbol.Resources },
            { "tutorial", MenuSymbol.Tutorial },
            { "wave", MenuSymbol.Wave },
            { "star", MenuSymbol.Star },
            { "calendar", MenuSymbol.Calendar },
            { "sun", MenuSymbol.Sun },
            { "alliance", MenuSymbol.Alliance },
            { "trophy-painted", MenuSymbol.Achievements },
            { "friends-painted", MenuSymbol.Friends },
            { "medal", MenuSymbol.Medal },
            { "premium", MenuSymbol.Premium },
            { "gift-painted", MenuSymbol.Gift },
            { "chest-painted", MenuSymbol.Chest },
            { "crystal-painted", MenuSymbol.Crystal },
            { "shop-painted", MenuSymbol.Shop },
            { "tournament-painted", MenuSymbol.Tournament },
            { "wind", MenuSymbol.Wind },
            { "rift-pulse", MenuSymbol.RiftPulse }
        };

        /// <summary>
        /// Cache of loaded tiles, shared by all instances and keyed by enum value rather than by
        /// name. Names that map to the same symbol, such as "account" and "profile-painted" (both
        /// Profile), share one load; a null entry marks a failed load and is retried.
        /// </summary>
        private static readonly Dictionary<MenuSymbol, Texture2D> paintedTextures = new Dictionary<MenuSymbol, Texture2D>();

        /// <summary>
        /// Exposed to UXML as the icon attribute. The getter returns the stored name unchanged,
        /// null included.
        /// </summary>
        [UxmlAttribute]
        public string icon
        {
            get => symbol;
            set
            {
                // The name must be stored before ShowLogo reads it. The repaint comes last so Draw
                // sees both the new name and the updated background; for a painted name Draw adds
                // nothing, so only the background shows.
                symbol = value;
                ShowLogo();
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Starting name. It is in neither painted set, so a new element needs no ShowLogo call and
        /// draws the shield from the switch's default case until the attribute is set.
        /// </summary>
        private string symbol = "shield";

        public RiftIcon()
        {
            // With picking ignored, pointer events go to whatever lies beneath, so the icon itself
            // is never the target of a click.
            pickingMode = PickingMode.Ignore;
            // Draw runs each time UI Toolkit regenerates this element's content, for example after
            // MarkDirtyRepaint or after a layout change to contentRect.
            generateVisualContent += Draw;
        }

        /// <summary>True when this name comes from the painted tile set instead of the Painter drawing.</summary>
        public static bool IsPainted(string name)
        {
            // Null is never painted: it fails the Logo comparison, and the null guard keeps it
            // away from ContainsKey, which throws on a null key. The answer depends on the name
            // alone, not on whether a texture was found.
            return name == Logo || (name != null && Painted.ContainsKey(name));
        }

        private void ShowLogo()
        {
            // Two painted sets back this element: the logo tile for the Rift mark, and the MenuSymbol
            // tiles. Everything else is vector, drawn below.
            Texture2D texture = null;
            // The ?? keeps the logo after the first successful load. While Resources.Load keeps
            // returning null, the load repeats on every call.
            if (symbol == Logo)
            {
                texture = logoTexture ?? (logoTexture = Resources.Load<Texture2D>(LogoTexture));
            }
            else if (symbol != null && Painted.TryGetValue(symbol, out var menuSymbol))
            {
                // Load when the symbol has no entry yet or its entry is null, and store the result
                // either way.
                if (!paintedTextures.TryGetValue(menuSymbol, out texture) || texture == null)
                {
                    // The enum value's name becomes the file name, so "gear" maps to
                    // MenuSymbol.Settings and loads UI/Home/MenuIcons/Settings.
                    paintedTextures[menuSymbol] = texture = Resources.Load<Texture2D>("UI/Home/MenuIcons/" + menuSymbol);
                }
            }

            // A painted name whose texture did not load ends with isPainted false, so its
            // background is cleared below.
            var isPainted = texture != null;
            // The logo class follows the name alone, even if the logo texture failed to load. The
            // painted class needs a loaded tile and excludes the logo, so the two classes are
            // never set together.
            EnableInClassList("rg-icon-logo", symbol == Logo);
            EnableInClassList("rg-icon-painted", isPainted && symbol != Logo);
            // StyleKeyword.Null removes the inline value and hands control back to USS, so
            // switching from a painted name to a vector one leaves no old image behind. Contain
            // fits the texture inside the element and keeps its aspect ratio.
            style.backgroundImage = isPainted ? new StyleBackground(texture) : new StyleBackground(StyleKeyword.Null);
            style.backgroundSize = isPainted ? new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)) : new StyleBackgroundSize(StyleKeyword.Null);
        }

        private void Draw(MeshGenerationContext ctx)
        {
            // Glyphs are square: the smaller side of the content box sets the size, and P centres
            // the other axis. For a 48x32 box, size is 32 and s is 32/24, about 1.33.
            var size = Mathf.Min(contentRect.width, contentRect.height);
            // Below one pixel nothing is drawn, which also covers the zero-size box before the
            // first layout. Painted names rely on the background image set by ShowLogo.
            if (size < 1f || IsPainted(symbol))
            {
                return;
            }

            var p = ctx.painter2D;
            var s = size / 24f;
            // Colour, width, cap and join are reset on every Draw, so the per-icon changes below
            // (thicker lines, the faded ring colour) last only until this call ends. Stroke and
            // fill both take the element's resolved USS color.
            p.strokeColor = resolvedStyle.color;
            p.fillColor = resolvedStyle.color;
            // Line width scales with the grid: 1.55 units is 1.55 pixels at size 24 and 3.1 at
            // size 48.
            p.lineWidth = 1.55f * s;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            switch (symbol)
            {
                case "category-avatar":
                    // A filled head disc, then shoulders that ClosePath seals with a straight line
                    // along row 22.
                    p.BeginPath();
                    p.Arc(P(12, 7), 4.5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(3, 22));
                    p.BezierCurveTo(P(3, 11), P(21, 11), P(21, 22));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "category-frame":
                    // A corner-cut outline stroked at three units, then four filled squares over
                    // the corners.
                    p.lineWidth = 3f * s;
                    Poly(5, 3, 19, 3, 21, 5, 21, 19, 19, 21, 5, 21, 3, 19, 3, 5, 5, 3);
                    Solid(1, 1, 6, 1, 6, 6, 1, 6);
                    Solid(18, 1, 23, 1, 23, 6, 18, 6);
                    Solid(1, 18, 6, 18, 6, 23, 1, 23);
                    Solid(18, 18, 23, 18, 23, 23, 18, 23);
                    break;
                case "category-title":
                    p.lineWidth = 2.5f * s;
                    // A pole at two and a half units, then a filled pennant with a notch cut into
                    // its free end.
                    Poly(4, 2, 4, 22);
                    Solid(7, 3, 22, 3, 18, 9, 22, 15, 7, 15);
                    break;
                case "race-humans":
                    // A filled crown-like polygon with a separate stroked base line at row 21.
                    Solid(3, 18, 3, 8, 8, 13, 12, 5, 16, 13, 21, 8, 21, 18);
                    Poly(3, 21, 21, 21);
                    break;
                case "race-undead":
                    // An outline ring and jaw lines stroked at two units, then two filled eye
                    // discs, each on its own path.
                    p.lineWidth = 2f * s;
                    Circle(12, 10, 8);
                    Poly(8, 16, 8, 22, 16, 22, 16, 16);
                    Poly(11, 17, 11, 22);
                    Poly(13, 17, 13, 22);
                    p.BeginPath();
                    p.Arc(P(8.8f, 10), 2.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(15.2f, 10), 2.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "race-wolves":
                    // One large disc and four smaller discs, each begun as a new path so the fills
                    // never join.
                    p.BeginPath();
                    p.Arc(P(12, 16), 5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    Vector2[] paws = { new Vector2(4.5f, 11), new Vector2(9, 5.5f), new Vector2(15, 5.5f), new Vector2(19.5f, 11) };
                    foreach (var paw in paws)
                    {
                        p.BeginPath();
                        p.Arc(P(paw.x, paw.y), 2.4f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                        p.Fill();
                    }

                    break;
                case "race-elves":
                    // Two curves meeting at (4,20) and (21,3) form a filled leaf shape, and a
                    // separate line runs from its base.
                    p.BeginPath();
                    p.MoveTo(P(4, 20));
                    p.BezierCurveTo(P(3, 9), P(12, 3), P(21, 3));
                    p.BezierCurveTo(P(21, 12), P(15, 21), P(4, 20));
                    p.ClosePath();
                    p.Fill();
                    Poly(2, 22, 9, 15);
                    break;
                case "category-banner":
                    // A closed frame stroked at two units, a filled jagged ridge and a filled
                    // disc.
                    p.lineWidth = 2f * s;
                    Poly(2, 3, 22, 3, 22, 21, 2, 21, 2, 3);
                    Solid(4, 18, 10, 10, 15, 15, 18, 12, 20, 18);
                    p.BeginPath();
                    p.Arc(P(17, 8), 2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "category-emotion":
                    // One path holds the face, both eyes and the mouth, and the odd-even rule
                    // turns each inner shape into a hole. Each MoveTo places the pen on the next
                    // arc's 0° start point, for example (8.5 + 1.5, 9) = (10, 9), so no stray
                    // segment joins the shapes.
                    p.BeginPath();
                    p.Arc(P(12, 12), 10f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.MoveTo(P(10, 9));
                    p.Arc(P(8.5f, 9), 1.5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.MoveTo(P(17, 9));
                    p.Arc(P(15.5f, 9), 1.5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.MoveTo(P(6, 14));
                    p.LineTo(P(18, 14));
                    p.BezierCurveTo(P(16, 21), P(8, 21), P(6, 14));
                    p.ClosePath();
                    p.Fill(FillRule.OddEven);
                    break;
                case "category-chests":
                    // A filled lid, then a body whose top edge has a notch between x = 9 and 15,
                    // then a small square set into that notch.
                    Solid(2, 8, 5, 3, 19, 3, 22, 8);
                    Solid(2, 10, 9, 10, 9, 15, 15, 15, 15, 10, 22, 10, 22, 21, 2, 21);
                    Solid(11, 10, 13, 10, 13, 13, 11, 13);
                    break;
                case "category-fragments":
                    // Straight edges with a curved tab on each side. Some control points lie at
                    // -1, outside the grid, but a cubic from row 3 with both controls at -1
                    // reaches only 3 - 0.75 × 4 = 0 at its midpoint, so the tabs stay within the
                    // 24-unit square.
                    p.BeginPath();
                    p.MoveTo(P(3, 3));
                    p.LineTo(P(9, 3));
                    p.BezierCurveTo(P(7, -1), P(17, -1), P(15, 3));
                    p.LineTo(P(21, 3));
                    p.LineTo(P(21, 9));
                    p.BezierCurveTo(P(17, 7), P(17, 17), P(21, 15));
                    p.LineTo(P(21, 21));
                    p.LineTo(P(15, 21));
                    p.BezierCurveTo(P(17, 17), P(7, 17), P(9, 21));
                    p.LineTo(P(3, 21));
                    p.LineTo(P(3, 15));
                    p.BezierCurveTo(P(-1, 17), P(-1, 7), P(3, 9));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "category-other":
                    // A small filled trapezoid on top, a filled bulging body below, then a stroke
                    // across the join at row 8.
                    Solid(8, 2, 16, 2, 14, 7, 10, 7);
                    p.BeginPath();
                    p.MoveTo(P(9, 9));
                    p.BezierCurveTo(P(5, 12), P(1, 21), P(6, 22));
                    p.LineTo(P(18, 22));
                    p.BezierCurveTo(P(23, 21), P(19, 12), P(15, 9));
                    p.ClosePath();
                    p.Fill();
                    Poly(9, 8, 15, 8);
                    break;
                case "brush": // Skins tab: handle and a brush tip
                    // The second curve ends back at its start point (9,15), so the tip is already
                    // closed without ClosePath before it is filled.
                    Solid(9, 13, 17, 3, 22, 1, 20, 7, 13, 16);
                    p.BeginPath();
                    p.MoveTo(P(9, 15));
                    p.BezierCurveTo(P(2, 13), P(6, 20), P(1, 22));
                    p.BezierCurveTo(P(8, 24), P(14, 20), P(9, 15));
                    p.Fill();
                    break;
                case "mask": // Cosmetics tab
                    // The face outline, two eye quads and the mouth curve share one path. The
                    // odd-even rule cuts the three inner shapes out of the filled face.
                    p.BeginPath();
                    p.MoveTo(P(2, 3));
                    p.BezierCurveTo(P(7, 5), P(17, 5), P(22, 3));
                    p.LineTo(P(21, 13));
                    p.BezierCurveTo(P(19, 23), P(5, 25), P(3, 13));
                    p.ClosePath();
                    // Eye holes
                    p.MoveTo(P(6, 9));
                    p.LineTo(P(10, 10));
                    p.LineTo(P(9, 13));
                    p.LineTo(P(5, 11));
                    p.ClosePath();
                    p.MoveTo(P(14, 10));
                    p.LineTo(P(18, 9));
                    p.LineTo(P(19, 11));
                    p.LineTo(P(15, 13));
                    p.ClosePath();
                    // Mouth
                    p.MoveTo(P(8, 16));
                    p.BezierCurveTo(P(10, 20), P(14, 20), P(16, 16));
                    p.ClosePath();
                    p.Fill(FillRule.OddEven);
                    break;
                case "resources":
                    // Three filled five-sided shapes, one across the top and two below it.
                    Solid(8, 2, 16, 2, 18, 7, 12, 11, 6, 7);
                    Solid(3, 12, 9, 11, 12, 17, 7, 22, 1, 18);
                    Solid(15, 11, 21, 12, 23, 18, 17, 22, 12, 17);
                    break;
                case "expand":
                    // Corners pulling in rather than one square on its own.
                    Poly(3, 8, 3, 3, 8, 3);
                    Poly(3, 3, 9, 9);
                    Poly(16, 3, 21, 3, 21, 8);
                    Poly(21, 3, 15, 9);
                    Poly(3, 16, 3, 21, 8, 21);
                    Poly(3, 21, 9, 15);
                    Poly(16, 21, 21, 21, 21, 16);
                    Poly(21, 21, 15, 15);
                    break;
                case "search":
                    // A ring of radius 6 and a diagonal stroke that starts just outside it.
                    Circle(10, 10, 6);
                    Poly(15, 15, 21, 21);
                    break;
                case "edit":
                    // A closed pencil outline that returns to its start point, plus a short cross
                    // line near the upper end.
                    Poly(4, 17, 4, 21, 8, 20, 21, 7, 17, 3, 4, 17);
                    Poly(14, 6, 18, 10);
                    break;
                case "copy":
                    // The front sheet is closed by repeating its first point. The back sheet is an
                    // open L that shows only its exposed edges.
                    Poly(9, 8, 20, 8, 20, 21, 9, 21, 9, 8);
                    Poly(15, 4, 4, 4, 4, 16);
                    break;
                case "home":
                    // A roof line, then walls and a door opening traced as one open polyline.
                    Poly(3, 11, 12, 3, 21, 11);
                    Poly(5, 10, 5, 21, 10, 21, 10, 15, 14, 15, 14, 21, 19, 21, 19, 10);
                    break;
                case "profile":
                    // Shoulders are the top half of a circle centred on the base line. Going
                    // clockwise from 180° to 360° passes 270°, which points up because the
                    // painter's y axis runs down; the base line closes the half-circle.
                    Circle(12, 7, 4);
                    p.BeginPath();
                    p.Arc(P(12, 21), 8f * s, Angle.Degrees(180), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Stroke();
                    Poly(4, 21, 20, 21);
                    break;
                case "collection":
                    // Four 7-unit squares, each closed by repeating its first point because Poly
                    // never closes a path.
                    Poly(3, 3, 10, 3, 10, 10, 3, 10, 3, 3);
                    Poly(14, 3, 21, 3, 21, 10, 14, 10, 14, 3);
                    Poly(3, 14, 10, 14, 10, 21, 3, 21, 3, 14);
                    Poly(14, 14, 21, 14, 21, 21, 14, 21, 14, 14);
                    break;
                case "shop": // Shop tab
                    // An open polyline from the handle around the basket, then two small wheel
                    // rings.
                    Poly(3, 3, 6, 3, 9, 16, 19, 16, 22, 7, 7, 7);
                    Circle(10, 21, 1);
                    Circle(18, 21, 1);
                    break;
                case "tasks":
                    // The board sides run from each side of the clip around the bottom. The clip
                    // is a closed rectangle across the gap, and a tick sits inside.
                    Poly(8, 4, 4, 4, 4, 21, 20, 21, 20, 4, 16, 4);
                    Poly(8, 2, 16, 2, 16, 6, 8, 6, 8, 2);
                    Poly(8, 13, 11, 16, 17, 10);
                    break;
                case "trophy":
                    Poly(7, 3, 17, 3, 17, 10, 15, 14, 12, 15, 9, 14, 7, 10, 7, 3);
                    Poly(7, 5, 3, 5, 3, 9, 7, 11);
                    Poly(17, 5, 21, 5, 21, 9, 17, 11);
                    Poly(12, 15, 12, 21);
                    Poly(8, 21, 16, 21);
                    break;
                case "book":
                    // One polyline traces the left page, then the right page back to the top of
                    // the spine, and ends by running down the spine.
                    Poly(12, 5, 8, 3, 3, 3, 3, 19, 8, 19, 12, 21, 16, 19, 21, 19, 21, 3, 16, 3, 12, 5, 12, 21);
                    break;
                case "mail":
                    // After closing the rectangle at (3,5), the polyline continues to the centre
                    // (12,12) and back up to (21,5), which draws the flap.
                    Poly(3, 5, 21, 5, 21, 19, 3, 19, 3, 5, 12, 12, 21, 5);
                    break;
                case "swords":
                    // The closed outline is one blade. The other diagonal is drawn as separate
                    // pieces that stop short of it, and two short strokes cross the lower ends.
                    Poly(3, 3, 8, 5, 19, 18, 16, 21, 5, 8, 3, 3);
                    Poly(21, 3, 16, 5, 13, 9);
                    Poly(9, 13, 3, 19);
                    Poly(2, 16, 8, 22);
                    Poly(16, 16, 22, 22);
                    break;
                case "crown":
                    // A stroked crown outline closed by its repeated first point, with a base line
                    // half a unit further down at 21.5.
                    Poly(3, 19, 3, 8, 8, 13, 12, 5, 16, 13, 21, 8, 21, 19, 3, 19);
                    Poly(3, 21.5f, 21, 21.5f);
                    break;
                case "eye":
                    // An almond outline from two mirrored curves between (2,12) and (22,12),
                    // stroked, with a filled pupil.
                    p.BeginPath();
                    p.MoveTo(P(2, 12));
                    p.BezierCurveTo(P(6, 5), P(18, 5), P(22, 12));
                    p.BezierCurveTo(P(18, 19), P(6, 19), P(2, 12));
                    p.ClosePath();
                    p.Stroke();
                    p.BeginPath();
                    p.Arc(P(12, 12), 3.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "eye-off":
                    // The same outline as eye, but the pupil is a stroked ring and a diagonal
                    // slash runs from (4,20) to (20,4).
                    p.BeginPath();
                    p.MoveTo(P(2, 12));
                    p.BezierCurveTo(P(6, 5), P(18, 5), P(22, 12));
                    p.BezierCurveTo(P(18, 19), P(6, 19), P(2, 12));
                    p.ClosePath();
                    p.Stroke();
                    Circle(12, 12, 3.2f);
                    Poly(4, 20, 20, 4);
                    break;
                case "bust":
                    // A filled head and shoulders, slightly larger than category-avatar and set
                    // half a unit lower.
                    p.BeginPath();
                    p.Arc(P(12, 7.5f), 5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(2.5f, 22));
                    p.BezierCurveTo(P(2.5f, 13), P(21.5f, 13), P(21.5f, 22));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "ring": // a broken circle: a full-colour arc and a faded remainder
                    p.lineWidth = 2.6f * s;
                    p.BeginPath();
                    // -90° points up. Going clockwise from -90° to 190° covers 280°, and the faded
                    // arc from 190° to 270° covers the remaining 80°, ending back at the top (270°
                    // = -90°).
                    p.Arc(P(12, 12), 9f * s, Angle.Degrees(-90), Angle.Degrees(190), ArcDirection.Clockwise);
                    p.Stroke();
                    // Only the alpha changes. The full-colour arc has already been stroked, and
                    // the next Draw resets strokeColor.
                    p.strokeColor = new Color(resolvedStyle.color.r, resolvedStyle.color.g, resolvedStyle.color.b, 0.3f);
                    p.BeginPath();
                    p.Arc(P(12, 12), 9f * s, Angle.Degrees(190), Angle.Degrees(270), ArcDirection.Clockwise);
                    p.Stroke();
                    break;
                case "crown-solid":
                    // A filled crown and a separate filled bar underneath, from row 20 to 22.5.
                    Solid(2.5f, 18, 2.5f, 7, 7.5f, 12, 12, 4, 16.5f, 12, 21.5f, 7, 21.5f, 18);
                    Solid(2.5f, 20, 21.5f, 20, 21.5f, 22.5f, 2.5f, 22.5f);
                    break;
                case "training": // a target
                    Circle(12, 12, 9);
                    Circle(12, 12, 4);
                    // Four ticks run from radius 10 to radius 6: they cross the outer ring and
                    // stop short of the inner one.
                    Poly(12, 2, 12, 6);
                    Poly(18, 12, 22, 12);
                    Poly(12, 18, 12, 22);
                    Poly(2, 12, 6, 12);
                    break;
                case "group": // two figures
                    Circle(8, 7, 3);
                    Circle(18, 8, 2.5f);
                    // The front figure's body is an open outline; on the right, a partial body
                    // stands for the figure behind.
                    Poly(2, 21, 2, 17, 5, 13, 11, 13, 14, 17, 14, 21);
                    Poly(17, 14, 21, 16, 22, 20);
                    break;
                case "gear":
                    // A hub of radius 4 and a rim of radius 8, then eight teeth at 45° steps from
                    // the rim out to 11. For i = 2 the angle is π/2, and with y pointing down that
                    // tooth runs from (12,20) to (12,23).
                    Circle(12, 12, 4);
                    Circle(12, 12, 8);
                    for (var i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        Poly(12 + Mathf.Cos(angle) * 8, 12 + Mathf.Sin(angle) * 8, 12 + Mathf.Cos(angle) * 11, 12 + Mathf.Sin(angle) * 11);
                    }

                    break;
                case "lock":
                    p.BeginPath();
                    p.MoveTo(P(5, 10));
                    p.LineTo(P(19, 10));
                    p.LineTo(P(19, 21));
                    p.LineTo(P(5, 21));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(12, 9), 5f * s, Angle.Degrees(180), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Stroke();
                    break;
                case "coin":
                    Circle(12, 12, 9);
                    // A ring with an S-shaped stroke and a vertical bar through it.
                    Poly(14, 7, 10, 7, 9, 9, 15, 15, 14, 17, 10, 17);
                    Poly(12, 5, 12, 19);
                    break;
                case "crystal":
                    // The outline closes at the top vertex, and the same polyline then drops down
                    // the middle to the bottom point. The second stroke adds the upper facet line.
                    Poly(12, 2, 19, 7, 17, 18, 12, 22, 5, 17, 5, 7, 12, 2, 12, 22);
                    Poly(5, 7, 12, 10, 19, 7);
                    break;
                case "arrow":
                    // A single chevron pointing right.
                    Poly(9, 5, 16, 12, 9, 19);
                    break;
                case "download":
                    // A shaft, an arrowhead meeting the shaft's end at (12,15), and an open tray
                    // below.
                    Poly(12, 3, 12, 15);
                    Poly(7, 10, 12, 15, 17, 10);
                    Poly(4, 16, 4, 21, 20, 21, 20, 16);
                    break;
                case "close":
                    Poly(6, 6, 18, 18);
                    Poly(18, 6, 6, 18);
                    break;
                case "plus":
                    Poly(12, 5, 12, 19);
                    Poly(5, 12, 19, 12);
                    break;
                case "chest":
                    // The polyline closes at (3,9) and continues to (21,9), adding the lid line in
                    // the same stroke. The clasp is an open box hanging from that line.
                    Poly(3, 9, 5, 4, 19, 4, 21, 9, 21, 20, 3, 20, 3, 9, 21, 9);
                    Poly(10, 9, 10, 14, 14, 14, 14, 9);
                    break;
                case "gift":
                    // A lid band closed by its repeated first point, an open box body beneath it,
                    // and a line through both.
                    Poly(3, 8, 21, 8, 21, 12, 3, 12, 3, 8);
                    Poly(5, 12, 5, 21, 19, 21, 19, 12);
                    Poly(12, 8, 12, 21);
                    p.BeginPath();
                    // Each loop leaves (12,8) and returns to it. The MoveTo before the second loop
                    // starts a separate subpath, so the two loops are stroked as distinct curves.
                    p.MoveTo(P(12, 8));
                    p.BezierCurveTo(P(8, 1), P(3, 5), P(12, 8));
                    p.MoveTo(P(12, 8));
                    p.BezierCurveTo(P(16, 1), P(21, 5), P(12, 8));
                    p.Stroke();
                    break;
                case "clock":
                    // A dial ring centred at (12,13), hands meeting at its centre, and a short bar
                    // above it.
                    Circle(12, 13, 9);
                    Poly(12, 8, 12, 13, 16, 15);
                    Poly(9, 2, 15, 2);
                    break;
                case "check":
                    // A thicker stroke, 2.6 units instead of 1.55, for a plain polyline tick.
                    p.lineWidth = 2.6f * s;
                    Poly(4, 12, 10, 18, 20, 6);
                    break;
                case "star":
                    // Ten vertices alternate between outer tips and inner notches, filled as one
                    // polygon.
                    Solid(12, 2, 14.9f, 8.6f, 22, 9.3f, 16.6f, 14, 18.2f, 21, 12, 17.3f, 5.8f, 21, 7.4f, 14, 2, 9.3f, 9.1f, 8.6f);
                    break;
                case "wave":
                    // Two stroked curves of the same shape, the second shifted five units down.
                    p.BeginPath();
                    p.MoveTo(P(2, 15));
                    p.BezierCurveTo(P(5, 8), P(9, 8), P(12, 12));
                    p.BezierCurveTo(P(15, 16), P(19, 16), P(22, 9));
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(2, 20));
                    p.BezierCurveTo(P(5, 13), P(9, 13), P(12, 17));
                    p.BezierCurveTo(P(15, 21), P(19, 21), P(22, 14));
                    p.Stroke();
                    break;
                case "calendar":
                    // A frame, a header line and two binding tabs, then four filled cells. The
                    // lone cell in the last row is 2.5 units tall instead of 3.
                    Poly(3, 5, 21, 5, 21, 21, 3, 21, 3, 5);
                    Poly(3, 9, 21, 9);
                    Poly(8, 2, 8, 6);
                    Poly(16, 2, 16, 6);
                    Solid(6, 12, 9, 12, 9, 15, 6, 15);
                    Solid(11, 12, 14, 12, 14, 15, 11, 15);
                    Solid(16, 12, 19, 12, 19, 15, 16, 15);
                    Solid(6, 17, 9, 17, 9, 19.5f, 6, 19.5f);
                    break;
                case "sun":
                    // A core ring of radius 4.5 and eight rays at 45° steps from radius 7 to 10.5,
                    // which leaves a 2.5-unit gap outside the ring.
                    Circle(12, 12, 4.5f);
                    for (var k = 0; k < 8; k++)
                    {
                        float angle = k * Mathf.PI / 4f;
                        Poly(12 + Mathf.Cos(angle) * 7, 12 + Mathf.Sin(angle) * 7, 12 + Mathf.Cos(angle) * 10.5f, 12 + Mathf.Sin(angle) * 10.5f);
                    }

                    break;
                case "info":
                    // A ring, a stem below the centre, and a filled dot above the stem.
                    Circle(12, 12, 9.5f);
                    Poly(12, 11, 12, 17);
                    p.BeginPath();
                    p.Arc(P(12, 7.5f), 1.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "speaker":
                    // A filled body, then two arcs from -50° to 50°. Clockwise in y-down space,
                    // that sweep passes 0°, which points right, so both waves open to the right.
                    Solid(3, 9, 7, 9, 12, 4, 12, 20, 7, 15, 3, 15);
                    p.BeginPath();
                    p.Arc(P(12, 12), 4.5f * s, Angle.Degrees(-50), Angle.Degrees(50), ArcDirection.Clockwise);
                    p.Stroke();
                    p.BeginPath();
                    p.Arc(P(12, 12), 8.5f * s, Angle.Degrees(-50), Angle.Degrees(50), ArcDirection.Clockwise);
                    p.Stroke();
                    break;
                case "keyboard":
                    // A key case, then two staggered rows: for i = 0 to 3, x is 5, 9, 13 and 17,
                    // and each lower key is shifted one unit right, so the last lower key spans 18
                    // to 20. The line at 15.8 runs along the bottom.
                    Poly(2, 6, 22, 6, 22, 18, 2, 18, 2, 6);
                    for (var i = 0; i < 4; i++)
                    {
                        float x = 5 + i * 4;
                        Solid(x, 9, x + 2, 9, x + 2, 11, x, 11);
                        Solid(x + 1, 12.5f, x + 3, 12.5f, x + 3, 14.5f, x + 1, 14.5f);
                    }

                    Poly(7, 15.8f, 17, 15.8f);
                    break;
                case "monitor":
                    // A screen rectangle, a stand and a foot.
                    Poly(2, 4, 22, 4, 22, 16, 2, 16, 2, 4);
                    Poly(12, 16, 12, 20);
                    Poly(7, 20, 17, 20);
                    break;
                case "people":
                    // A central filled head and shoulders, flanked by two smaller heads with
                    // partial shoulders that taper toward the middle figure.
                    p.BeginPath();
                    p.Arc(P(12, 7.5f), 3.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(6, 19.5f));
                    p.BezierCurveTo(P(6, 12.5f), P(18, 12.5f), P(18, 19.5f));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(5, 9.5f), 2.4f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(19, 9.5f), 2.4f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(0.5f, 18));
                    p.BezierCurveTo(P(0.5f, 13), P(7.5f, 12.5f), P(7.5f, 14.5f));
                    p.LineTo(P(4.5f, 18));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(23.5f, 18));
                    p.BezierCurveTo(P(23.5f, 13), P(16.5f, 12.5f), P(16.5f, 14.5f));
                    p.LineTo(P(19.5f, 18));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "list":
                    // Three rows six units apart, at y = 6, 12 and 18, each made of a filled
                    // bullet and a line.
                    for (var i = 0; i < 3; i++)
                    {
                        p.BeginPath();
                        p.Arc(P(4.5f, 6 + i * 6), 1.5f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                        p.Fill();
                        Poly(9, 6 + i * 6, 21, 6 + i * 6);
                    }

                    break;
                case "account":
                    // A shield outline is stroked, then a small filled head and shoulders are
                    // placed inside it.
                    p.BeginPath();
                    p.MoveTo(P(12, 2));
                    p.LineTo(P(20, 5));
                    p.LineTo(P(20, 11));
                    p.BezierCurveTo(P(20, 16), P(16, 20), P(12, 22));
                    p.BezierCurveTo(P(8, 20), P(4, 16), P(4, 11));
                    p.LineTo(P(4, 5));
                    p.ClosePath();
                    p.Stroke();
                    p.BeginPath();
                    p.Arc(P(12, 9), 2.4f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(7.5f, 16.5f));
                    p.BezierCurveTo(P(7.5f, 12.5f), P(16.5f, 12.5f), P(16.5f, 16.5f));
                    p.ClosePath();
                    p.Fill();
                    break;
                case "play":
                    // A filled triangle pointing right; Solid closes it.
                    Solid(7, 4, 20, 12, 7, 20);
                    break;
                case "stop":
                    // A filled 12-unit square.
                    Solid(6, 6, 18, 6, 18, 18, 6, 18);
                    break;
                case "music": // beamed eighth notes
                    // Two stems and their beam as one polyline, then two filled heads set left of
                    // the stem bottoms.
                    Poly(9, 18, 9, 5, 19, 3, 19, 16);
                    p.BeginPath();
                    p.Arc(P(6.5f, 18), 2.6f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(16.5f, 16), 2.6f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "pointer":
                    // A filled cursor outline of seven vertices.
                    Solid(6, 2, 6, 19, 10, 15, 13, 21.5f, 15.5f, 20.5f, 12.5f, 14.5f, 18, 14.5f);
                    break;
                case "gauge":
                    // A speedometer: arc with bracketing ticks, a thicker needle and a filled centre
                    // so it reads instantly at small sizes.
                    p.BeginPath();
                    // The dial is the upper semicircle around (12,16), followed by ticks at both
                    // ends, at the top and on the two diagonals. The ticks must be drawn before
                    // the width is raised.
                    p.Arc(P(12, 16), 9f * s, Angle.Degrees(180), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Stroke();
                    Poly(3, 16, 5, 16);
                    Poly(19, 16, 21, 16);
                    Poly(12, 7, 12, 9);
                    Poly(5.6f, 9.6f, 7, 11);
                    Poly(18.4f, 9.6f, 17, 11);
                    // Raised to 2.2 units for the needle only. The centre disc after it is filled,
                    // so the width does not affect it.
                    p.lineWidth = 2.2f * s;
                    Poly(12, 16, 16.5f, 10.5f);
                    p.BeginPath();
                    p.Arc(P(12, 16), 1.8f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                case "speed": // forward chevrons
                    // Two filled triangles of the same shape, ten units apart.
                    Solid(2, 6, 11, 12, 2, 18);
                    Solid(12, 6, 21, 12, 12, 18);
                    break;
                case "hourglass":
                    // Top and bottom caps, two sides pinched to meet at (12,12), then filled
                    // triangles above and below that point.
                    Poly(5, 3, 19, 3);
                    Poly(5, 21, 19, 21);
                    Poly(7, 3, 7, 6, 12, 12, 7, 18, 7, 21);
                    Poly(17, 3, 17, 6, 12, 12, 17, 18, 17, 21);
                    Solid(9, 7, 15, 7, 12, 10.5f);
                    Solid(12, 15.5f, 15.5f, 19, 8.5f, 19);
                    break;
                case "signal":
                    // Four filled bars on a shared baseline at 21, with tops at 17, 13, 9 and 4
                    // from left to right.
                    Solid(2, 17, 5, 17, 5, 21, 2, 21);
                    Solid(8, 13, 11, 13, 11, 21, 8, 21);
                    Solid(14, 9, 17, 9, 17, 21, 14, 21);
                    Solid(20, 4, 23, 4, 23, 21, 20, 21);
                    break;
                case "swap":
                    // A right arrow on top and a left arrow below, each made of a shaft and an
                    // open head.
                    Poly(4, 8, 19, 8);
                    Poly(15, 4, 19, 8, 15, 12);
                    Poly(20, 16, 5, 16);
                    Poly(9, 12, 5, 16, 9, 20);
                    break;
                case "logout":
                    // An open frame facing right, with an arrow leaving through the gap.
                    Poly(13, 3, 4, 3, 4, 21, 13, 21);
                    Poly(9, 12, 21, 12);
                    Poly(17, 8, 21, 12, 17, 16);
                    break;
                case "server":
                    // Two stacked closed rectangles, each with a filled dot near its left edge.
                    Poly(4, 3, 20, 3, 20, 10, 4, 10, 4, 3);
                    Poly(4, 14, 20, 14, 20, 21, 4, 21, 4, 14);
                    p.BeginPath();
                    p.Arc(P(8, 6.5f), 1.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(8, 17.5f), 1.2f * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    p.Fill();
                    break;
                default: // shield
                    // Reached for any name not listed, including null and the starting value
                    // "shield". The outline is closed by its repeated first point, and a cross
                    // sits inside.
                    Poly(12, 2, 21, 6, 20, 14, 17, 19, 12, 22, 7, 19, 4, 14, 3, 6, 12, 2);
                    Poly(12, 6, 12, 17);
                    Poly(8, 10, 16, 10);
                    break;
            }

            // 24-grid point to local painter space, centred in the element.
            Vector2 P(float x, float y)
            {
                // Maps grid units to pixels: scale by s, then add half of the leftover width or
                // height. For a 48x32 box, size is 32, the x offset is 8 and the y offset is 0, so
                // P(12,12) is (24,16).
                return new Vector2((contentRect.width - size) * 0.5f + x * s, (contentRect.height - size) * 0.5f + y * s);
            }

            // An open polyline: the path ends at the last pair, so closed outlines must repeat
            // their first point. Points come as flat x,y pairs and need at least one pair; an odd
            // count would index past the end.
            void Poly(params float[] points)
            {
                p.BeginPath();
                p.MoveTo(P(points[0], points[1]));
                for (var i = 2; i < points.Length; i += 2)
                {
                    p.LineTo(P(points[i], points[i + 1]));
                }

                p.Stroke();
            }

            // A stroked full circle of radius r grid units around (x, y). Filled discs are written
            // out with Arc and Fill instead.
            void Circle(float x, float y, float r)
            {
                p.BeginPath();
                p.Arc(P(x, y), r * s, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Stroke();
            }

            // Filled region: the outline is closed and filled.
            void Solid(params float[] points)
            {
                // Follows the same pair rules as Poly, but ClosePath joins the last point to the
                // first, so callers do not repeat the start. Fill uses the default rule here,
                // unlike the odd-even fills used for shapes with holes.
                p.BeginPath();
                p.MoveTo(P(points[0], points[1]));
                for (var i = 2; i < points.Length; i += 2)
                {
                    p.LineTo(P(points[i], points[i + 1]));
                }

                p.ClosePath();
                p.Fill();
            }
        }
    }
}
