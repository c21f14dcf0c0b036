using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    // One world-space quad, shaped like the product reference: soft edge, bright centre, then knife line.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class PlayerDividerSurface : MaskableGraphic
    {
        /// <summary>
        /// Horizontal falloff. Stops are x fractions across the rect and Strength is the alpha
        /// multiplier at each. Alpha is zero at both ends and peaks in the middle.
        /// </summary>
        static readonly float[] Stops = { 0f, .12f, .3f, .5f, .7f, .88f, 1f };
        static readonly float[] Strength = { 0f, .18f, .6f, 1f, .6f, .18f, 0f };

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            // Keep the centre line on the nearest physical pixel after Canvas/UI scaling. Reusing the
            // canvas local 1 px as physical width made UI scales such as 1.2 create an unlit center gap.
            var vertical = Mathf.Max(.001f, Mathf.Abs(rectTransform.lossyScale.y));
            var pixelInCanvas = 1f / vertical;
            var centrePixels = rectTransform.TransformPoint(rect.center).y;
            // Moves the centre onto the middle of a physical pixel. Example: a world centre of
            // 100.3 with scale 2 gives an offset of (100 + .5 − 100.3) / 2 = .1.
            var exactCentre = rect.center.y + (Mathf.Floor(centrePixels) + .5f - centrePixels) / vertical;
            // The glow reaches at most two physical pixels on each side, and never beyond half the
            // rect height.
            var half = Mathf.Min(rect.height * .5f, 2f * pixelInCanvas);
            AddBand(mesh, rect, exactCentre - half, exactCentre - pixelInCanvas * .5f, 0f, .045f);
            AddBand(mesh, rect, exactCentre + pixelInCanvas * .5f, exactCentre + half, .045f, 0f);
            // The core band is one physical pixel tall at alpha .24. The side bands fade outward
            // from .045 to 0.
            AddBand(mesh, rect, exactCentre - pixelInCanvas * .5f, exactCentre + pixelInCanvas * .5f, .24f, .24f);
        }

        void AddBand(VertexHelper mesh, Rect rect, float bottom, float top, float bottomAlpha, float topAlpha)
        {
            var firstVertex = mesh.currentVertCount;
            for (var i = 0; i < Stops.Length; i++)
            {
                var x = Mathf.Lerp(rect.xMin, rect.xMax, Stops[i]);
                mesh.AddVert(new Vector3(x, bottom),
                    new Color(1f, 1f, 1f, bottomAlpha * Strength[i]) * color, Vector2.zero);
                mesh.AddVert(new Vector3(x, top),
                    new Color(1f, 1f, 1f, topAlpha * Strength[i]) * color, Vector2.zero);
                if (i == 0) continue;
                // Each stop adds a bottom and top vertex pair, so column i−1 starts at first +
                // 2(i−1). Two triangles join it to column i.
                var left = firstVertex + (i - 1) * 2;
                mesh.AddTriangle(left, left + 1, left + 3);
                mesh.AddTriangle(left, left + 3, left + 2);
            }
        }
    }
}
