/*
 * Draws a circular badge with an exclamation mark through the UI Toolkit vector painter, then
 * animates it from a scheduled callback. Attaching to a panel starts a job that calls Wobble about
 * every 33 ms, and detaching pauses and drops it, so a reattached badge gets a fresh job. Wobble
 * reads one shared real-time clock, so every badge on screen shakes in the same phase.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>A round red "!" badge that gives a short shake every few seconds while shown.</summary>
    [UxmlElement]
    public partial class AttentionMark : VisualElement
    {
        /// <summary>
        /// Cycle is the period in seconds and Shake is the shaking part at its start, so the badge
        /// rests for the remaining 1.6 seconds.
        /// </summary>
        const float Cycle = 2.2f;
        const float Shake = 0.6f;

        static readonly Color Rim = new Color(0.47058824f, 0.039215688f, 0.047058824f);
        static readonly Color Face = new Color(0.87058824f, 0.13333334f, 0.14901961f);
        static readonly Color Shine = new Color(1f, 0.5882353f, 0.54901963f, 0.55f);
        static readonly Color Mark = Color.white;

        IVisualElementScheduledItem wobble;
        /// <summary>
        /// Set while a rotate or scale style is applied, so the rest phase resets the styles once
        /// instead of on every tick.
        /// </summary>
        bool moving;

        public AttentionMark()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("attention-mark");
            generateVisualContent += Draw;
            RegisterCallback<AttachToPanelEvent>(_ => wobble = schedule.Execute(Wobble).Every(33));
            RegisterCallback<DetachFromPanelEvent>(_ => { wobble?.Pause(); wobble = null; });
        }

        void Wobble()
        {
            // Real time keeps the shake going when Time.timeScale is zero.
            float t = Time.realtimeSinceStartup % Cycle;
            if (t >= Shake)
            {
                if (moving)
                {
                    moving = false;
                    style.rotate = new Rotate(new Angle(0f));
                    style.scale = new Scale(Vector2.one);
                }
                return;
            }
            // Returning here leaves the last styles in place; they are reset once t passes Shake.
            if (!Shown(this)) return;
            // u runs 0 to 1 across the shake and fade damps it to nothing; for t = 0.15, u = 0.25,
            // fade = 0.75, the angle is 0 (sin 2π) and pop is about 1.064.
            float u = t / Shake, fade = 1f - u;
            float angle = 14f * Mathf.Sin(u * Mathf.PI * 8f) * fade;
            float pop = 1f + 0.12f * Mathf.Sin(u * Mathf.PI) * fade;
            moving = true;
            style.rotate = new Rotate(new Angle(angle));
            style.scale = new Scale(new Vector2(pop, pop));
        }

        internal static bool Shown(VisualElement e)
        {
            // Walks up the parent chain and fails at the first element with display none.
            for (; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        void Draw(MeshGenerationContext context)
        {
            float w = contentRect.width, h = contentRect.height;
            if (w < 4f || h < 4f) return;
            // Half the smaller side, so a non-square rect still gets a centred circle.
            float r = Mathf.Min(w, h) * 0.5f;
            var c = new Vector2(w * 0.5f, h * 0.5f);
            var p = context.painter2D;
            Disc(p, c, r, Rim);
            Disc(p, c, r * 0.86f, Face);
            Disc(p, c + new Vector2(-r * 0.28f, -r * 0.32f), r * 0.22f, Shine);

            // The stroke is a tapered quad, 0.3r wide at top and 0.16r at bottom; y grows
            // downward.
            float top = c.y - r * 0.52f, bottom = c.y + r * 0.16f;
            float topHalf = r * 0.15f, bottomHalf = r * 0.08f;
            p.fillColor = Mark;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            p.MoveTo(new Vector2(c.x - topHalf, top));
            p.LineTo(new Vector2(c.x + topHalf, top));
            p.LineTo(new Vector2(c.x + bottomHalf, bottom));
            p.LineTo(new Vector2(c.x - bottomHalf, bottom));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            Disc(p, new Vector2(c.x, c.y + r * 0.4f), r * 0.12f, Mark);
        }

        static void Disc(Painter2D p, Vector2 center, float radius, Color color)
        {
            p.fillColor = color;
            p.BeginPath();
            p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }
    }
}
