using UnityEngine;
using UnityEngine.UI;

namespace BrineTix {
/// <summary>The victory panel's copper-and-gold frame drawn once: a continuous inset line with a soft warm bloom, a dark
/// backing line, a metallic line (a gold gradient by height) over it, and a thin warm ring further inside. Every vertex is
/// scaled by the graphic's own colour, so it fades with the banner's entrance.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ResultFrameSurface : MaskableGraphic {
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        var r = GetPixelAdjustedRect();
        // Below 24 px in either direction nothing is drawn.
        if (r.width < 24f || r.height < 24f) return;
        // The rings are drawn in this order so that each later one covers the earlier ones: bloom,
        // dark backing, metal, then the inner line.
        Ring(r, 0.5f, 6f, new Color(1f, 0.7f, 0.25f, 0.08f), false, mesh);
        Ring(r, 0.7f, 2.8f, new Color(0.06f, 0.025f, 0.008f, 0.85f), false, mesh);
        Ring(r, 1.1f, 1.6f, Color.white, true, mesh);
        Ring(r, 4.8f, 0.65f, new Color(0.92f, 0.7f, 0.35f, 0.62f), false, mesh);
    }

    static Color Metallic(Vector2 p, Rect r) {
        var t = Mathf.InverseLerp(r.yMin, r.yMax, p.y);
        // 3.2π gives 1.6 bright and dark bands over the frame's height.
        var band = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 3.2f + 0.35f);
        return Color.Lerp(new Color(0.52f, 0.31f, 0.095f), new Color(1f, 0.88f, 0.56f), 0.35f + 0.65f * band);
    }

    /// <summary>A rounded rectangular ring's filled band; metallic rings get per-vertex colours by height, the rest are flat (tint included —
    /// vertex colours carry no tinting, so it is applied here).</summary>
    void Ring(Rect r, float inset, float thickness, Color tint, bool metallic, VertexHelper mesh) {
        var b = new Rect(r.x + inset, r.y + inset, r.width - 2 * inset, r.height - 2 * inset);
        const int PerCorner = 12;
        // All corner centres land 10 px inside the rect's corners, whatever the inset. The rings
        // stay concentric: an inset of 4.8 gives a radius of 5.2.
        float pad = 10f - inset;
        Vector2[] centers = { new Vector2(b.xMax - pad, b.yMax - pad), new Vector2(b.xMin + pad, b.yMax - pad),
            new Vector2(b.xMin + pad, b.yMin + pad), new Vector2(b.xMax - pad, b.yMin + pad) };
        int startVert = mesh.currentVertCount;
        for (int c = 0; c < 4; c++)
            for (int i = 0; i <= PerCorner; i++) {
                // Corner c sweeps from 90c° to 90c + 90°, matching the order of the centres:
                // top-right, top-left, bottom-left, bottom-right.
                float ang = (c * 90 + i * 90f / PerCorner) * Mathf.Deg2Rad;
                var d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                var outer = centers[c] + d * pad;
                var innerP = centers[c] + d * (pad - thickness);
                // Multiplying by the graphic's colour is what lets the frame fade with the banner.
                var col = (metallic ? Metallic(outer, r) : Color.white) * tint * color;
                mesh.AddVert(outer, col, Vector2.zero);
                mesh.AddVert(innerP, col, Vector2.zero);
            }
        int segments = 4 * (PerCorner + 1);
        for (int i = 0; i < segments; i++) {
            // The modulo joins the last of the 52 vertex pairs back to the first, closing the
            // loop.
            int a = startVert + i * 2, c2 = startVert + ((i + 1) % segments) * 2;
            mesh.AddTriangle(a, c2, a + 1);
            mesh.AddTriangle(a + 1, c2, c2 + 1);
        }
    }
}

/// <summary>A high-contrast vertical gold on whatever text it sits on: the glyph vertices are tinted by their height, so each
/// letter runs from copper at the bottom to near-white at the top — the banner reads as metal rather than flat yellow text.</summary>
public sealed class ResultGoldText : BaseMeshEffect {
    public override void ModifyMesh(VertexHelper mesh) {
        if (!IsActive() || mesh.currentVertCount == 0) return;
        var v = new UIVertex(); float lo = float.MaxValue, hi = float.MinValue;
        // The height range is taken over the whole mesh, so the gradient spans all of the text
        // rather than each glyph.
        for (int i = 0; i < mesh.currentVertCount; i++) { mesh.PopulateUIVertex(ref v, i); lo = Mathf.Min(lo, v.position.y); hi = Mathf.Max(hi, v.position.y); }
        for (int i = 0; i < mesh.currentVertCount; i++) {
            mesh.PopulateUIVertex(ref v, i);
            // When every vertex sits at one height, InverseLerp gives 0 and the text is all
            // copper.
            var t = Mathf.InverseLerp(lo, hi, v.position.y);
            var metal = Color.Lerp(new Color(0.67f, 0.36f, 0.075f), new Color(1f, 0.95f, 0.7f), t);
            // The vertex alpha is a byte, so it is rescaled to keep the text's own transparency.
            metal.a = v.color.a / 255f;
            v.color = metal;
            mesh.SetUIVertex(v, i);
        }
    }
}
}
