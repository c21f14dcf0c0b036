/*
 * Draws a layered frame with chamfered corners using UI Toolkit vector painting, and repaints when
 * the --plate-light custom style changes. Draw stacks outlines inset by 0, 0.75, 2.75 and 4 from
 * the edge, each filled with a top-to-bottom gradient. It then adds a thin shine strip and 24
 * horizontal slices that form the inner face, with a glow centred across its width. Fill, Band and
 * Slice all take the corner cut from CutAt, so every layer has the same outline shape at its own
 * inset. A final tint, warm above 1 and black below 1, covers everything inside the outermost rim.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>角を斜めに切った多層の額縁を描く要素。--plate-light で明暗を変える。</summary>
    public sealed class ProfilePlate : VisualElement
    {
        /// <summary>
        /// Read on each style resolve; when the property is absent the plate falls back to 1.
        /// </summary>
        static readonly CustomStyleProperty<float> LightProperty = new("--plate-light");

        /// <summary>
        /// Corner cut at the outer edge; CutAt shortens it for inner layers, e.g. 9 at inset 0 and
        /// about 6.07 at inset 5.
        /// </summary>
        const float Cut = 9f;
        /// <summary>
        /// Edge, Rim, Gap and Inner are successive layer thicknesses; Draw sums them into insets
        /// 0.75, 2.75, 4 and 5.
        /// </summary>
        const float Edge = 0.75f;
        const float Rim = 2f;
        const float Gap = 1.25f;
        const float Inner = 1f;
        const int Bands = 24;

        static readonly Color Lit = new Color32(200, 150, 70, 255);
        static readonly Color Shine = new Color32(240, 214, 150, 255);

        /// <summary>
        /// FaceAt and FaceEdge give the face's base colour from top (0) to bottom (1); Sample
        /// interpolates between neighbouring keys.
        /// </summary>
        static readonly float[] FaceAt = { 0f, 0.45f, 0.7f, 1f };
        static readonly Color[] FaceEdge =
        {
            new Color32(96, 80, 48, 255), new Color32(83, 69, 42, 255),
            new Color32(75, 64, 38, 255), new Color32(73, 63, 38, 255),
        };
        /// <summary>
        /// Glow is how far the face moves toward Lit at each height, 0.34 at the top falling to 0
        /// at the bottom; Across scales it by horizontal position, 1 in the middle and 0 at both
        /// sides.
        /// </summary>
        static readonly float[] GlowAt = { 0f, 0.3f, 0.4f, 0.64f, 0.8f, 1f };
        static readonly float[] Glow = { 0.34f, 0.27f, 0.2f, 0.085f, 0.017f, 0f };
        static readonly float[] AcrossAt = { 0f, 0.15f, 0.32f, 0.5f, 0.68f, 0.85f, 1f };
        static readonly float[] Across = { 0f, 0.1f, 0.4f, 1f, 0.4f, 0.1f, 0f };

        // 斜め45°の切り込み量。
        static float CutAt(float d) => Cut - d * 0.5858f;

        /// <summary>
        /// Values above 1.001 add a warm tint with alpha (light - 1) * 0.7, so 1.5 gives 0.35;
        /// values below 0.999 add black with alpha (1 - light) * 1.1, so 0.5 gives 0.55; 1 adds
        /// nothing.
        /// </summary>
        float light = 1f;

        public ProfilePlate()
        {
            // Pointer picking is ignored so clicks reach the elements beneath the plate.
            pickingMode = PickingMode.Ignore;
            AddToClassList("profile-plate");
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(_ =>
            {
                float next = customStyle.TryGetValue(LightProperty, out float value) ? value : 1f;
                // Repaints only when the resolved value actually changes.
                if (Mathf.Approximately(next, light)) return;
                light = next;
                MarkDirtyRepaint();
            });
        }

        void Draw(MeshGenerationContext ctx)
        {
            float w = contentRect.width;
            float h = contentRect.height;
            // Content smaller than 36 by 27 draws nothing.
            if (w < 36f || h < 27f) return;

            var p = ctx.painter2D;

            float tl = Edge;
            float tr = tl + Rim;
            float wo = tr + Gap;
            float ws = wo + Inner;

            // The translucent dark backing is drawn first so every later layer sits on top of it.
            Fill(p, w, h, 0f, Vertical(h, new[] { 0f, 1f }, new Color[]
            {
                (Color)new Color32(4, 12, 18, 230), new Color32(4, 12, 18, 230),
            }));

            Fill(p, w, h, tl, Vertical(h, new[] { 0f, 0.12f, 0.5f, 0.88f, 1f }, new Color[]
            {
                (Color)new Color32(236, 226, 196, 255), new Color32(214, 196, 150, 255),
                new Color32(132, 104, 62, 255), new Color32(190, 168, 122, 255),
                new Color32(212, 194, 150, 255),
            }));

            Fill(p, w, h, tr, Vertical(h, new[] { 0f, 0.5f, 1f }, new Color[]
            {
                (Color)new Color32(98, 78, 42, 255), new Color32(88, 70, 38, 255),
                new Color32(66, 50, 20, 255),
            }));

            Fill(p, w, h, wo, Vertical(h, new[] { 0f, 0.5f, 1f }, new Color[]
            {
                (Color)new Color32(152, 130, 90, 255), new Color32(114, 94, 60, 255),
                new Color32(118, 100, 66, 255),
            }));

            // Shine strip from y 4 to y 5, just above the inner face, with alpha 0.5 times Across
            // so it fades out at both sides.
            Band(p, w, h, wo, wo, ws, Across, Shine, 0.5f);

            float innerTop = ws;
            float innerBottom = h - ws;
            // The face height is split evenly, e.g. h 100 gives (95 - 5) / 24 = 3.75 per slice.
            float step = (innerBottom - innerTop) / Bands;
            for (int i = 0; i < Bands; i++)
            {
                float y0 = innerTop + i * step;
                // Each slice reaches 0.75 past the next one's start so adjacent fills overlap
                // instead of leaving a seam; the clamp keeps the last slice inside the face.
                float y1 = Mathf.Min(innerBottom, y0 + step + 0.75f);
                // u samples the slice's middle; for i 0 it is about 0.021, which gives a glow of
                // about 0.335, so the centre colour lies about a third of the way to Lit.
                float u = (i + 0.5f) / Bands;
                var edge = Sample(FaceAt, FaceEdge, u);
                float glow = Sample(GlowAt, Glow, u);
                var colors = new Color[AcrossAt.Length];
                for (int k = 0; k < colors.Length; k++)
                    colors[k] = Color.Lerp(edge, Lit, glow * Across[k]);
                p.fillGradient = FillGradient.MakeLinearGradient(MakeGradient(AcrossAt, colors),
                    new Vector2(ws, 0f), new Vector2(w - ws, 0f));
                p.BeginPath();
                Slice(p, w, h, ws, y0, y1);
                p.Fill();
            }

            // 状態光。
            if (light > 1.001f)
                Fill(p, w, h, tl, Vertical(h, new[] { 0f, 1f }, new[]
                {
                    new Color(1f, 0.93f, 0.75f, (light - 1f) * 0.7f),
                    new Color(1f, 0.93f, 0.75f, (light - 1f) * 0.7f),
                }));
            else if (light < 0.999f)
                Fill(p, w, h, tl, Vertical(h, new[] { 0f, 1f }, new[]
                {
                    new Color(0, 0, 0, (1f - light) * 1.1f), new Color(0, 0, 0, (1f - light) * 1.1f),
                }));
        }

        /// <summary>
        /// Fills an octagon inset by d on every side, with each corner cut back by CutAt(d) along
        /// both edges.
        /// </summary>
        static void Fill(Painter2D p, float w, float h, float d, FillGradient fill)
        {
            float a = CutAt(d);
            p.fillGradient = fill;
            p.BeginPath();
            p.MoveTo(new Vector2(d + a, d));
            p.LineTo(new Vector2(w - d - a, d));
            p.LineTo(new Vector2(w - d, d + a));
            p.LineTo(new Vector2(w - d, h - d - a));
            p.LineTo(new Vector2(w - d - a, h - d));
            p.LineTo(new Vector2(d + a, h - d));
            p.LineTo(new Vector2(d, h - d - a));
            p.LineTo(new Vector2(d, d + a));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Fills the strip y0 to y1 of the inset-d outline in one colour, with each key's alpha set
        /// to strength times across; across is read at the AcrossAt positions, so it must have the
        /// same length.
        /// </summary>
        static void Band(Painter2D p, float w, float h, float d, float y0, float y1, float[] across, Color color, float strength)
        {
            var colors = new Color[AcrossAt.Length];
            for (int k = 0; k < colors.Length; k++)
                colors[k] = new Color(color.r, color.g, color.b, strength * across[k]);
            p.fillGradient = FillGradient.MakeLinearGradient(MakeGradient(AcrossAt, colors),
                new Vector2(d, 0f), new Vector2(w - d, 0f));
            p.BeginPath();
            Slice(p, w, h, d, y0, y1);
            p.Fill();
        }

        /// <summary>
        /// Left(y) is the outline's left x at height y. Inside the top or bottom chamfer it moves
        /// inward by the remaining cut, and elsewhere it is d; the right edge mirrors it at w -
        /// Left(y).
        /// </summary>
        static void Slice(Painter2D p, float w, float h, float d, float y0, float y1)
        {
            float c = CutAt(d);
            float Left(float y) => d + Mathf.Max(0f, Mathf.Max(c - (y - d), c - (h - d - y)));
            p.MoveTo(new Vector2(Left(y0), y0));
            p.LineTo(new Vector2(w - Left(y0), y0));
            // These are the heights where the chamfers meet the vertical sides. A vertex is added
            // there when it lies strictly inside the strip, so the edge follows the corner. The
            // right side is walked downward and the left side upward in reverse order, which keeps
            // the path a simple polygon.
            float[] kinks = { d + c, h - d - c };
            foreach (float y in kinks)
                if (y > y0 && y < y1) p.LineTo(new Vector2(w - Left(y), y));
            p.LineTo(new Vector2(w - Left(y1), y1));
            p.LineTo(new Vector2(Left(y1), y1));
            for (int i = kinks.Length - 1; i >= 0; i--)
                if (kinks[i] > y0 && kinks[i] < y1) p.LineTo(new Vector2(Left(kinks[i]), kinks[i]));
            p.ClosePath();
        }

        /// <summary>
        /// The gradient runs from y 0 to y h in element space, so each layer's colours span the
        /// full height, not its own inset box.
        /// </summary>
        static FillGradient Vertical(float h, float[] at, Color[] colors)
            => FillGradient.MakeLinearGradient(MakeGradient(at, colors), Vector2.zero, new Vector2(0f, h));

        /// <summary>
        /// Colour and alpha keys share positions, and each alpha comes from its colour; at and
        /// colors must be the same length.
        /// </summary>
        static Gradient MakeGradient(float[] at, Color[] colors)
        {
            var color = new GradientColorKey[at.Length];
            var alpha = new GradientAlphaKey[at.Length];
            for (int i = 0; i < at.Length; i++)
            {
                color[i] = new GradientColorKey(colors[i], at[i]);
                alpha[i] = new GradientAlphaKey(colors[i].a, at[i]);
            }
            var gradient = new Gradient();
            gradient.SetKeys(color, alpha);
            return gradient;
        }

        /// <summary>
        /// Piecewise linear lookup over ascending keys that lerps from the first key at or above t
        /// back to the one before it; t beyond the last key returns the last value, and t below the
        /// first is clamped by Lerp.
        /// </summary>
        static Color Sample(float[] at, Color[] values, float t)
        {
            for (int i = 1; i < at.Length; i++)
                if (t <= at[i]) return Color.Lerp(values[i - 1], values[i], (t - at[i - 1]) / (at[i] - at[i - 1]));
            return values[values.Length - 1];
        }

        static float Sample(float[] at, float[] values, float t)
        {
            for (int i = 1; i < at.Length; i++)
                if (t <= at[i]) return Mathf.Lerp(values[i - 1], values[i], (t - at[i - 1]) / (at[i] - at[i - 1]));
            return values[values.Length - 1];
        }
    }
}
