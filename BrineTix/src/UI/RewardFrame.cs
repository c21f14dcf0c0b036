using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// The frame behind a reward chest on the phone: a tinted rounded plate with a glow around it
    /// (the tint passing straight through <see cref="PhoneChestPaint"/>), drawn in code.
    /// </summary>
    public sealed class RewardFrame : VisualElement
    {
        readonly Color tint;

        public RewardFrame(Color tint)
        {
            this.tint = tint;
            pickingMode = PickingMode.Ignore;
            AddToClassList("phone-reward-frame");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var width = contentRect.width;
            var height = contentRect.height;
            if (width < 10f || height < 10f) return;
            var painter = ctx.painter2D;
            // Glow bands, wide and faint to narrow and strong, so the halo spills past the hull.
            float[] widths = { 8f, 5f, 2.6f };
            float[] alphas = { 0.08f, 0.16f, 0.30f };
            for (var i = 0; i < widths.Length; i++)
            {
                painter.strokeColor = PhoneChestPaint.Alpha(tint, alphas[i]);
                painter.lineWidth = widths[i];
                painter.BeginPath();
                // Each band is centred on the hull's edge and its radius grows by half the band
                // width, so the curves stay concentric. The 8-wide band starts at −4 with radius
                // 16.
                PhoneChestPaint.RoundRect(painter, -widths[i] * 0.5f, -widths[i] * 0.5f, width + widths[i], height + widths[i], 12f + widths[i] * 0.5f);
                painter.Stroke();
            }
            var navy = PhoneChestPaint.Rgb(8, 18, 36);
            // The navy is mixed with 24%, 11% and 20% of the tint, so the plate is darkest just
            // below the middle.
            painter.fillGradient = PhoneChestPaint.Vertical(0f, height,
                new[] { 0f, 0.55f, 1f },
                new[] { Color.Lerp(navy, tint, 0.24f), Color.Lerp(navy, tint, 0.11f), Color.Lerp(navy, tint, 0.20f) });
            painter.BeginPath();
            PhoneChestPaint.RoundRect(painter, 0f, 0f, width, height, 12f);
            painter.Fill();
            PhoneChestPaint.RadialDisc(painter, new Vector2(width * 0.5f, height * 0.30f), Mathf.Min(width, height) * 0.42f, PhoneChestPaint.Alpha(tint, 0.22f));
            painter.strokeColor = Color.Lerp(tint, Color.white, 0.20f);
            painter.lineWidth = 2.6f;
            painter.BeginPath();
            // The inset of 1.2 is half the 2.4 line width, so this stroke stays inside the plate.
            // Its radius is 12 − 1.2 = 10.8.
            PhoneChestPaint.RoundRect(painter, 1.2f, 1.2f, width - 2.4f, height - 2.4f, 10.8f);
            painter.Stroke();
        }
    }
}
