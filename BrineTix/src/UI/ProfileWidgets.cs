/*
 * ProfileEmblem shows one cell of a four-by-two emblem texture loaded from Resources. It cuts each
 * cell's sprite on first use and caches it in a static array shared by every instance. Setting
 * emblem clamps the index and swaps the image. ProfileTrim paints a two-line hook at each corner,
 * choosing its stroke colours from gold when it draws.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// Emblem control: one of the eight emblems cut from the profile emblem sheet (four columns,
    /// two rows).
    /// </summary>
    [UxmlElement]
    public partial class ProfileEmblem : VisualElement
    {
        /// <summary>
        /// One slot per index 0 to 7, shared across all instances and never cleared here. A sprite
        /// is cut once per index, from whichever texture load came first.
        /// </summary>
        static readonly Sprite[] sprites = new Sprite[8];
        /// <summary>
        /// The crossed blades of a match, and the rift crest of ranked play and its seasons.
        /// </summary>
        public const int Crossed = 0, Rift = 5;
        readonly Image artwork;
        int selected;

        [UxmlAttribute]
        public int emblem
        {
            get => selected;
            set
            {
                // Out-of-range values are clamped: -3 shows emblem 0 and 12 shows emblem 7.
                selected = Mathf.Clamp(value, 0, 7);
                UpdateArt();
            }
        }

        public ProfileEmblem()
        {
            pickingMode = PickingMode.Ignore;
            artwork = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
            artwork.AddToClassList("emblem-art");
            Add(artwork);
            UpdateArt();
        }

        void UpdateArt()
        {
            // If there is no artwork or the texture fails to load, this returns and the image
            // keeps the sprite it had.
            if (artwork == null) return;
            var texture = Resources.Load<Texture2D>("UI/Profile/profile-emblems-v2");
            if (texture == null) return;
            if (sprites[selected] == null)
            {
                // Sprite rects start at the texture's bottom-left, so indices 0 to 3 take the top
                // half and 4 to 7 the bottom half; the column is index modulo 4. For a 1024x512
                // texture, index 5 gives x 256, y 0, size 256x256.
                sprites[selected] = Sprite.Create(texture, new Rect((selected % 4) * texture.width / 4f, selected < 4 ? texture.height / 2f : 0f, texture.width / 4f, texture.height / 2f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprites[selected].hideFlags = HideFlags.DontSave;
            }
            artwork.sprite = sprites[selected];
        }
    }

    /// <summary>
    /// The emblem frame: a double line with a hook at each of its four corners. <c>gold</c> swaps
    /// the petrol pair of colors for a gold pair.
    /// </summary>
    [UxmlElement]
    public partial class ProfileTrim : VisualElement
    {
        [UxmlAttribute] public bool gold { get; set; }

        public ProfileTrim()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("profile-trim");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var width = contentRect.width;
            var height = contentRect.height;
            // Below 24 px on either side nothing is drawn.
            if (width < 24f || height < 24f) return;
            var p = ctx.painter2D;
            for (var i = 0; i < 4; i++)
            {
                // Corners run i = 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right, each
                // inset 3 px. hx and hy point into the element, so i = 3 in a 100x60 rect starts
                // at (97, 57) with hx = hy = -1.
                var x = i % 2 == 0 ? 3f : width - 3f;
                var y = i < 2 ? 3f : height - 3f;
                var hx = i % 2 == 0 ? 1 : -1;
                var hy = i < 2 ? 1 : -1;
                p.strokeColor = gold ? new Color(0.88f, 0.73f, 0.43f, 0.95f) : new Color(0.46f, 0.66f, 0.74f, 0.65f);
                p.lineWidth = 1.4f;
                p.BeginPath();
                // The outer line runs from 24 px along the side to 7 px, cuts across the corner,
                // then runs out to 31 px along the edge. The inner line follows 3 px further in,
                // reaching 17 px and 24 px.
                p.MoveTo(new Vector2(x, y + hy * 24f));
                p.LineTo(new Vector2(x, y + hy * 7f));
                p.LineTo(new Vector2(x + hx * 7f, y));
                p.LineTo(new Vector2(x + hx * 31f, y));
                p.Stroke();
                p.strokeColor = gold ? new Color(0.46f, 0.32f, 0.13f, 0.9f) : new Color(0.12f, 0.27f, 0.35f, 0.8f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(new Vector2(x + hx * 3f, y + hy * 17f));
                p.LineTo(new Vector2(x + hx * 3f, y + hy * 8f));
                p.LineTo(new Vector2(x + hx * 8f, y + hy * 3f));
                p.LineTo(new Vector2(x + hx * 24f, y + hy * 3f));
                p.Stroke();
            }
        }
    }
}
