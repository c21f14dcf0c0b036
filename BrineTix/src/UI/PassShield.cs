/*
 * Turns a variant string into a shield, either as cached artwork or as a vector outline painted in
 * code. Apply maps the variant to a resource name, loads the texture through a static cache shared
 * by every shield, and then sets the background image and the variant classes. Draw is hooked to
 * generateVisualContent and returns at once when a texture was found, so the painted outline
 * appears only when the art is missing. The variant setter and the constructor both run Apply, and
 * the fill setter only asks for a repaint.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // A pass or tier shield drawn as pixel art, chosen by variant. Without the
    // art, a stroked shield outline is drawn in the text colour instead.
    [UxmlElement]
    public partial class PassShield : VisualElement
    {
        /// <summary>
        /// Keyed by resource name; a failed load stores null, which Apply treats as a miss, so the
        /// load is tried again next time.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        public const string Pass = "pass";
        public const string Bronze = "bronze";
        public const string Silver = "silver";
        public const string Gold = "gold";

        private Color fill = new Color(0.03f, 0.09f, 0.14f, 0.96f);
        private string kind = Pass;
        private Texture2D texture;

        [UxmlAttribute]
        public Color fillColor
        {
            get => fill;
            set
            {
                fill = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute]
        public string variant
        {
            get => kind;
            set
            {
                // An unknown string is kept as is, gets the plain pass art and no
                // rg-shield-<token> class.
                kind = string.IsNullOrEmpty(value) ? Pass : value;
                Apply();
            }
        }

        public PassShield()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            Apply();
        }

        /// <summary>
        /// Every value other than the three tiers, Pass included, falls through to the pass art.
        /// </summary>
        private static string TextureName(string variant)
        {
            switch (variant)
            {
                case Bronze: return "ShieldBronze";
                case Silver: return "ShieldSilver";
                case Gold: return "ShieldGold";
                default: return "PassShield";
            }
        }

        private void Apply()
        {
            var name = TextureName(kind);
            if (!textures.TryGetValue(name, out texture) || texture == null)
            {
                textures[name] = texture = Resources.Load<Texture2D>("UI/Home/Shields/" + name);
            }
            var painted = texture != null;
            AddToClassList("rg-shield");
            EnableInClassList("rg-shield-painted", painted);
            // Every token class is turned off except the one matching kind, so switching variants
            // drops the previous class.
            foreach (var token in new[] { Pass, Bronze, Silver, Gold })
            {
                EnableInClassList("rg-shield-" + token, painted && token == kind);
            }
            // StyleKeyword.Null clears the inline value and hands the background back to the
            // stylesheets.
            style.backgroundImage = painted ? new StyleBackground(texture) : new StyleBackground(StyleKeyword.Null);
            style.backgroundSize = painted ? new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)) : new StyleBackgroundSize(StyleKeyword.Null);
            // Draw's early return depends on texture, so the mesh must be rebuilt whenever the art
            // changes.
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            if (texture != null)
            {
                return; // The artwork is already the shield.
            }
            var w = contentRect.width;
            var h = contentRect.height;
            if (w < 2f || h < 2f)
            {
                return;
            }
            var p = ctx.painter2D;

            // The path starts at the top centre, curves out to a shoulder at 12% of the height,
            // runs straight down to half height, curves into the bottom point and mirrors this on
            // the left side.
            void Shield(float inset)
            {
                var left = inset;
                var right = w - inset;
                var top = inset;
                var bottom = h - inset;
                var midX = w * 0.5f;
                p.BeginPath();
                p.MoveTo(new Vector2(midX, top));
                p.BezierCurveTo(new Vector2(midX + (right - midX) * 0.45f, top + (bottom - top) * 0.07f),
                    new Vector2(right - (right - midX) * 0.1f, top + (bottom - top) * 0.1f),
                    new Vector2(right, top + (bottom - top) * 0.12f));
                p.LineTo(new Vector2(right, top + (bottom - top) * 0.5f));
                p.BezierCurveTo(new Vector2(right, top + (bottom - top) * 0.78f),
                    new Vector2(midX + (right - midX) * 0.45f, top + (bottom - top) * 0.92f),
                    new Vector2(midX, bottom));
                p.BezierCurveTo(new Vector2(midX - (midX - left) * 0.45f, top + (bottom - top) * 0.92f),
                    new Vector2(left, top + (bottom - top) * 0.78f),
                    new Vector2(left, top + (bottom - top) * 0.5f));
                p.LineTo(new Vector2(left, top + (bottom - top) * 0.12f));
                p.BezierCurveTo(new Vector2(left + (midX - left) * 0.1f, top + (bottom - top) * 0.1f),
                    new Vector2(midX - (midX - left) * 0.45f, top + (bottom - top) * 0.07f),
                    new Vector2(midX, top));
                p.ClosePath();
            }

            // For example, a width of 40 gives a stroke of 1.8, an outer inset of 0.9, an inner
            // inset of 4.32 and an inner line of 1.
            var stroke = Mathf.Max(1.5f, w * 0.045f);
            // The stroke is centred on the path, so insetting by half of it keeps the outline
            // inside the content rect.
            Shield(stroke * 0.5f);
            p.fillColor = fill;
            p.Fill();
            p.strokeColor = resolvedStyle.color;
            p.lineWidth = stroke;
            p.lineJoin = LineJoin.Round;
            p.Stroke();
            // The inner outline is only stroked, and its colour keeps 55% of the text colour's
            // alpha.
            Shield(stroke * 2.4f);
            p.lineWidth = Mathf.Max(1f, stroke * 0.4f);
            var fainter = resolvedStyle.color;
            fainter.a *= 0.55f;
            p.strokeColor = fainter;
            p.Stroke();
        }
    }
}
