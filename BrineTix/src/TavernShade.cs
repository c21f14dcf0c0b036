using UnityEngine;
using UnityEngine.UI;

namespace BrineTix {

/// <summary>The tavern's shade: one mesh of a dark vertical gradient across
/// the rect's full width, transparent at the top and 0.97 opaque at the
/// bottom, with the alpha set at five stops.</summary>
public sealed class TavernShade : MaskableGraphic {

	static readonly Vector2[] Stops = {
		new Vector2(0f, 0f), new Vector2(.25f, .3f), new Vector2(.45f, .66f),
		new Vector2(.65f, .88f), new Vector2(1f, .97f),
	};

	protected override void OnPopulateMesh(VertexHelper vh) {
		vh.Clear();
		Rect r = rectTransform.rect;
		// Every stop shares this dark colour; only alpha changes.
		Color c = new Color(0.015f, 0.035f, 0.055f, 1f);
		for (int i = 0; i < Stops.Length; i++) {
			// x is the fraction down from the top (0 at yMax, 1 at yMin); y is that row's alpha.
			float y = Mathf.Lerp(r.yMax, r.yMin, Stops[i].x);
			Color stop = c;
			stop.a = Stops[i].y;
			vh.AddVert(new Vector3(r.xMin, y), stop, Vector2.zero);
			vh.AddVert(new Vector3(r.xMax, y), stop, Vector2.zero);
			if (i > 0) {
				// b is the left vertex of the previous row: rows i-1 and i hold b, b+1 and b+2,
				// b+3. For i = 1 the quad is 0, 1, 3, 2; five stops give four bands.
				int b = (i - 1) * 2;
				vh.AddTriangle(b, b + 1, b + 3);
				vh.AddTriangle(b + 3, b + 2, b);
			}
		}
	}
}

/// <summary>A texture drawn as a disc filling the rect (an ellipse on a
/// non-square rect); without a texture it draws in plain white.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class RoundPicture : MaskableGraphic {

	public Texture texture;

	public override Texture mainTexture {
		get { return texture ? texture : Graphic.s_WhiteTexture; }
	}

	protected override void OnPopulateMesh(VertexHelper mesh) {
		mesh.Clear();
		Rect r = GetPixelAdjustedRect();
		Vector2 center = r.center;
		Color32 tint = color;
		const int segments = 40;
		mesh.AddVert(center, tint, new Vector2(0.5f, 0.5f));
		// The loop runs to segments inclusive: 41 rim vertices, the last at the first one's angle,
		// so the fan closes.
		for (int i = 0; i <= segments; i++) {
			float a = i * Mathf.PI * 2f / segments;
			Vector2 unit = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
			// Half the width and height, so the rim touches every edge of the rect.
			mesh.AddVert(center + new Vector2(unit.x * r.width, unit.y * r.height) * 0.5f,
				tint, new Vector2(0.5f, 0.5f) + unit * 0.5f);
		}
		// Forty triangles, each from the centre to rim vertices i and i + 1.
		for (int i = 1; i <= segments; i++) mesh.AddTriangle(0, i + 1, i);
	}
}
}
