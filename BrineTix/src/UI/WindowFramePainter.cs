/*
 * Paints a framed card with Painter2D: an optional gradient fill, an outer line, an inset inner
 * line and, on large crested frames, a top ornament. Each UXML attribute setter stores its value
 * and marks a repaint, so a change shows on the next draw. Rounded builds the one
 * rounded-rectangle path used by the fill and both lines. Crest and Diamond draw the ornament. The
 * element ignores picking.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	/// <summary>Window and modal panel: charcoal-blue card, double gold line, and an optional crest.</summary>
	[UxmlElement]
	public partial class WindowFrame : VisualElement
	{
		private static readonly Color Gold = new Color(0.86f, 0.71f, 0.400f, 0.98f);
		private static readonly Color Deep = new Color(0.52f, 0.39f, 0.180f, 0.85f);
		private static readonly Color SoftGold = new Color(0.72f, 0.58f, 0.320f, 0.75f);
		private static readonly Color SoftDeep = new Color(0.40f, 0.30f, 0.140f, 0.55f);
		private static readonly Color Top = new Color(0.055f, 0.105f, 0.185f, 1);
		private static readonly Color Bottom = new Color(0.018f, 0.035f, 0.070f, 1);
		private static readonly Color TopSoft = new Color(0.045f, 0.085f, 0.155f, 0.97f);
		private static readonly Color BottomSoft = new Color(0.020f, 0.040f, 0.080f, 0.98f);

		private bool paint = true, crest = false, gentle = false;

		[UxmlAttribute]
		public bool fill { get => paint; set { paint = value; MarkDirtyRepaint(); } }

		[UxmlAttribute]
		public bool crested { get => crest; set { crest = value; MarkDirtyRepaint(); } }

		/// <summary>Quieter border and softer card colours.</summary>
		[UxmlAttribute]
		public bool soft { get => gentle; set { gentle = value; MarkDirtyRepaint(); } }

		private float radius = 6f;

		/// <summary>Corner radius of the card and its border lines.</summary>
		[UxmlAttribute]
		public float corner { get => radius; set { radius = value; MarkDirtyRepaint(); } }

		public WindowFrame()
		{
			pickingMode = PickingMode.Ignore;
			AddToClassList("rg-window-art");
			generateVisualContent += Draw;
		}

		private void Draw(MeshGenerationContext ctx)
		{
			float w = contentRect.width, h = contentRect.height;
			// Frames under 24 px on either side draw nothing at all, not even the fill.
			if (w < 24 || h < 24) return;
			var p = ctx.painter2D;
			p.lineJoin = LineJoin.Miter;
			p.lineCap = LineCap.Round;

			if (paint)
			{
				var cardGradient = new Gradient();
				Color paintTop = gentle ? TopSoft : Top;
				Color paintBottom = gentle ? BottomSoft : Bottom;
				cardGradient.SetKeys(new[] { new GradientColorKey(paintTop, 0), new GradientColorKey(paintBottom, 1) },
					new[] { new GradientAlphaKey(paintTop.a, 0), new GradientAlphaKey(paintBottom.a, 1) });
				// The gradient spans y 0 to h in content coordinates and clamps beyond that range.
				p.fillGradient = FillGradient.MakeLinearGradient(cardGradient, new Vector2(0, 0), new Vector2(0, h), AddressMode.Clamp);
				Rounded(p, 1f, 1f, w - 1f, h - 1f, radius);
				p.Fill();
				// The gradient is cleared after the card is filled, so later fills on the same
				// painter are not drawn with it.
				p.fillGradient = default;
			}

			p.strokeColor = gentle ? SoftGold : Gold;
			p.lineWidth = gentle ? 1.1f : 1.6f;
			Rounded(p, 1.5f, 1.5f, w - 1.5f, h - 1.5f, radius);
			p.Stroke();

			p.strokeColor = gentle ? SoftDeep : Deep;
			p.lineWidth = 1f;
			// The inner line is inset 6.5 px, or 4.5 px when soft. Its radius is 3 less than the
			// outer radius, but at least 2, so a radius of 6 gives 3.
			float i = gentle ? 4.5f : 6.5f;
			Rounded(p, i, i, w - i, h - i, Mathf.Max(2f, radius - 3f));
			p.Stroke();

			// The crest is drawn only on crested, non-soft frames that are large enough.
			if (gentle || !crest || w < 120 || h < 80) return;
			// The scale follows the shorter side over 520, clamped to 0.55–1. For example, a 300 ×
			// 200 frame gives 200 / 520 ≈ 0.38, which is raised to 0.55.
			Crest(p, w * 0.5f, 2f, Mathf.Clamp(Mathf.Min(w, h) / 520f, 0.55f, 1f));
		}

		private static void Rounded(Painter2D p, float l, float t, float r, float b, float rad)
		{
			// The radius is capped at half the width and half the height, so opposite arcs never
			// overlap. For example, a rectangle 10 px tall with radius 6 uses 5. The path runs
			// along the top edge, then round each corner in turn and back to the start.
			rad = Mathf.Min(rad, (r - l) * 0.5f, (b - t) * 0.5f);
			p.BeginPath();
			p.MoveTo(new Vector2(l + rad, t));
			p.LineTo(new Vector2(r - rad, t)); p.Arc(new Vector2(r - rad, t + rad), rad, Angle.Degrees(-90f), Angle.Degrees(0f));
			p.LineTo(new Vector2(r, b - rad)); p.Arc(new Vector2(r - rad, b - rad), rad, Angle.Degrees(0f), Angle.Degrees(90f));
			p.LineTo(new Vector2(l + rad, b)); p.Arc(new Vector2(l + rad, b - rad), rad, Angle.Degrees(90f), Angle.Degrees(180f));
			p.LineTo(new Vector2(l, t + rad)); p.Arc(new Vector2(l + rad, t + rad), rad, Angle.Degrees(180f), Angle.Degrees(270f));
			p.ClosePath();
		}

		/// <summary>Top wings and a diamond at the top centre of the frame.</summary>
		private static void Crest(Painter2D p, float cx, float y, float k)
		{
			p.strokeColor = Gold;
			p.lineWidth = 1.3f;
			p.BeginPath();
			// s takes the values -1 and 1 to mirror each wing across the centre. Each side gets a
			// long curve from 12k to 60k out and a short curl beneath it.
			for (int s = -1; s <= 1; s += 2)
			{
				p.MoveTo(new Vector2(cx + s * 12 * k, y + 3 * k));
				p.BezierCurveTo(new Vector2(cx + s * 28 * k, y + 14 * k), new Vector2(cx + s * 48 * k, y + 12 * k),
					new Vector2(cx + s * 60 * k, y + 4 * k));
				p.MoveTo(new Vector2(cx + s * 40 * k, y + 10 * k));
				p.BezierCurveTo(new Vector2(cx + s * 44 * k, y + 18 * k), new Vector2(cx + s * 36 * k, y + 21 * k),
					new Vector2(cx + s * 33 * k, y + 16 * k));
			}
			p.Stroke();
			// The outer diamond has a half-diagonal of 10k, a dark fill and a gold edge. The inner
			// diamond, 4.5k across, is solid gold. Both are centred 1 px below the crest's anchor.
			Diamond(p, new Vector2(cx, y + 1), 10 * k, new Color(0.03f, 0.06f, 0.11f, 1f), Gold);
			Diamond(p, new Vector2(cx, y + 1), 4.5f * k, Gold, Gold);
		}

		private static void Diamond(Painter2D p, Vector2 c, float r, Color fill, Color stroke)
		{
			p.fillColor = fill;
			p.strokeColor = stroke;
			p.lineWidth = 1.5f;
			p.BeginPath();
			p.MoveTo(c + new Vector2(0, -r)); p.LineTo(c + new Vector2(r, 0));
			p.LineTo(c + new Vector2(0, r)); p.LineTo(c + new Vector2(-r, 0));
			p.ClosePath();
			p.Fill();
			p.Stroke();
		}
	}
}
