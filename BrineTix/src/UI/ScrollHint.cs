/*
 * Shows a shaded strip along an edge of a ScrollView on phone layouts, visible only while more
 * content lies past that edge. The static attach methods find or create one hint per edge among
 * the scroll view's own hierarchy children, so repeated calls reuse a hint instead of stacking
 * copies. The constructor ties Refresh to scroller value changes, to geometry changes of content
 * and viewport, and to panel attach, so visibility follows scrolling and layout. Refresh flips
 * opacity and a shown class, and Draw paints a gradient that is clear on the inner side and
 * reaches full shade at the edge, with an optional chevron.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// Phone-only scroll affordances for boards where clipped content is part of the design.
    /// </summary>
    public sealed class ScrollHint : VisualElement
    {
        public const string Class = "scroll-hint";

        public const float Height = 44, Width = 40;
        /// <summary>
        /// A leftover of 2 pixels or less counts as scrolled to the end, so a tiny rounding
        /// remainder does not keep the hint visible.
        /// </summary>
        const float Slack = 2;

        readonly ScrollView scroll;
        readonly Edge edge;
        /// <summary>
        /// Last visibility state; Refresh only touches style and classes when this flips.
        /// </summary>
        bool shown;
        bool chevron;
        Color shade = new(0.012f, 0.071f, 0.118f, 0.94f);
        Color arrow = new(0.886f, 0.757f, 0.518f, 1);

        public Color Shade
        {
            get => shade;
            set
            {
                shade = value;
                MarkDirtyRepaint();
            }
        }

        public bool Shown => shown;
        /// <summary>
        /// Draw reads this flag, so the setter requests a repaint.
        /// </summary>
        public bool Chevron
        {
            get => chevron;
            set
            {
                chevron = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Returns null off phone layouts or for a null view; otherwise returns the bottom hint,
        /// reused if one already exists.
        /// </summary>
        public static ScrollHint Attach(ScrollView scroll)
        {
            if (scroll == null || !PhoneLayout.Active)
                return null;
            return AddHint(scroll, Edge.Bottom);
        }

        public static void AttachSideways(ScrollView scroll)
        {
            if (scroll == null || !PhoneLayout.Active)
                return;
            AddHint(scroll, Edge.Right);
            AddHint(scroll, Edge.Left);
        }

        /// <summary>
        /// Searches hierarchy children rather than contentContainer, because the hint is added
        /// there too. It is positioned against the ScrollView itself and does not move with the
        /// scrolled content.
        /// </summary>
        static ScrollHint AddHint(ScrollView scroll, Edge edge)
        {
            var hint = scroll.hierarchy.Children().OfType<ScrollHint>().FirstOrDefault(h => h.edge == edge);
            if (hint == null)
            {
                hint = new ScrollHint(scroll, edge);
                scroll.hierarchy.Add(hint);
            }

            // A reused hint is refreshed as well, so its state matches the current layout and
            // offset.
            hint.Refresh();
            return hint;
        }

        /// <summary>
        /// Matches a view by either its name or a class. Only bottom hints are attached this way.
        /// </summary>
        public static void Attach(VisualElement root, string nameOrClass)
        {
            if (root == null || !PhoneLayout.Active)
                return;
            root.Query<ScrollView>().ForEach(view =>
            {
                if (view.name == nameOrClass || view.ClassListContains(nameOrClass))
                    Attach(view);
            });
        }

        enum Edge
        {
            Bottom,
            Right,
            Left
        }

        ScrollHint(ScrollView owner, Edge side)
        {
            scroll = owner;
            edge = side;
            // Ignoring picking lets touches reach the scroll view underneath. Opacity starts at 0
            // until Refresh finds content past the edge.
            pickingMode = PickingMode.Ignore;
            AddToClassList(Class);
            style.position = Position.Absolute;
            style.opacity = 0;
            // The bottom strip spans the full width at 44 high. Side strips span the full height
            // at 40 wide.
            if (edge == Edge.Bottom)
            {
                style.left = 0;
                style.right = 0;
                style.bottom = 0;
                style.height = Height;
            }
            else
            {
                style.top = 0;
                style.bottom = 0;
                style.width = Width;
                if (edge == Edge.Right)
                    style.right = 0;
                else
                    style.left = 0;
            }

            generateVisualContent += Draw;
            scroll.verticalScroller.valueChanged += _ => Refresh();
            scroll.horizontalScroller.valueChanged += _ => Refresh();
            scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => Refresh());
            scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => Refresh());
            RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        }

        void Refresh()
        {
            // Distance still hidden past this edge. Example: content height 1000, viewport 600 and
            // offset 350 leave 50, which shows the bottom hint. For the left edge this is simply
            // how far the view has scrolled right.
            float remaining = edge == Edge.Bottom
                ? scroll.contentContainer.layout.height - scroll.contentViewport.layout.height - scroll.scrollOffset.y
                : edge == Edge.Right
                    ? scroll.contentContainer.layout.width - scroll.contentViewport.layout.width - scroll.scrollOffset.x
                    : scroll.scrollOffset.x;
            // NaN layout values before the first layout pass count as hidden.
            bool now = !float.IsNaN(remaining) && remaining > Slack;
            if (now == shown)
                return;
            shown = now;
            style.opacity = now ? 1 : 0;
            // The class lets stylesheets react to the shown state.
            EnableInClassList("scroll-hint--shown", now);
        }

        void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width, h = contentRect.height;
            if (w < 1 || h < 1)
                return;

            var p = context.painter2D;
            Color clear = shade;
            clear.a = 0;
            var fade = new Gradient();
            // Alpha rises from 0 to the shade's alpha by 0.8 and then holds, so the outermost
            // fifth of the strip is solid.
            fade.SetKeys(
                new[] { new GradientColorKey(clear, 0), new GradientColorKey(shade, 1) },
                new[]
                {
                    new GradientAlphaKey(0, 0), new GradientAlphaKey(shade.a, .8f), new GradientAlphaKey(shade.a, 1)
                });
            // The gradient runs toward the edge: top to bottom for Bottom, left to right for
            // Right, right to left for Left. Clamp holds the end colours beyond the gradient's
            // ends.
            p.fillGradient = FillGradient.MakeLinearGradient(fade,
                edge == Edge.Bottom
                    ? Vector2.zero
                    : edge == Edge.Right
                        ? Vector2.zero
                        : new Vector2(w, 0),
                edge == Edge.Bottom
                    ? new Vector2(0, h)
                    : edge == Edge.Right
                        ? new Vector2(w, 0)
                        : Vector2.zero, AddressMode.Clamp);
            // The whole element rectangle is filled; the gradient supplies the fade.
            p.BeginPath();
            p.MoveTo(Vector2.zero);
            p.LineTo(new Vector2(w, 0));
            p.LineTo(new Vector2(w, h));
            p.LineTo(new Vector2(0, h));
            p.ClosePath();
            p.Fill();

            if (!chevron)
                return;
            p.strokeColor = arrow;
            p.lineWidth = 3;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            if (edge == Edge.Bottom)
            {
                // With h = 44 the arms sit at y 28 and the apex at 36, a downward V 22 wide.
                float cx = w * .5f, my = h - 16;
                p.MoveTo(new Vector2(cx - 11, my));
                p.LineTo(new Vector2(cx, my + 8));
                p.LineTo(new Vector2(cx + 11, my));
            }
            else
            {
                float cy = h * .5f;
                // With w = 40 the right chevron's apex is at x 26 and its arms at 18, pointing
                // right. The left one uses a negative dir, putting the apex at 14 and the arms at
                // 22, pointing left.
                float x = edge == Edge.Right ? w - 14 : 14;
                float dir = edge == Edge.Right ? 8 : -8;
                p.MoveTo(new Vector2(x - dir, cy - 11));
                p.LineTo(new Vector2(x, cy));
                p.LineTo(new Vector2(x - dir, cy + 11));
            }

            p.Stroke();
        }
    }
}
