/*
 * Draws an elliptical glow that fills the element's content box as a generated mesh. The glow
 * colour and the core size come from custom USS properties. They are read whenever styles resolve,
 * and the repaint that follows rebuilds the mesh. The element ignores pointer picking, so it never
 * takes clicks from the controls beneath it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	/// <summary>Centered radial glow from custom USS properties.</summary>
	[UxmlElement]
	public partial class StyleGlow : VisualElement
	{
		private static readonly CustomStyleProperty<Color> ColorProperty = new CustomStyleProperty<Color>("--glow-color");
		private static readonly CustomStyleProperty<float> CoreProperty = new CustomStyleProperty<float>("--glow-core");

		/// <summary>
		/// With these counts the mesh has 1 + 48 × 11 = 529 vertices and 48 × 3 + 10 × 48 × 6 =
		/// 3024 indices. Indices are cast to ushort, so the vertex count must stay under 65536.
		/// </summary>
		private const int Segments = 48, Rings = 10;
		private Color color = Color.clear;
		private float core = 0.45f;

		public StyleGlow()
		{
			pickingMode = PickingMode.Ignore;
			generateVisualContent += Draw;
			RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
		}

		private void OnStyle(CustomStyleResolvedEvent evt)
		{
			var style = evt.customStyle;
			color = style.TryGetValue(ColorProperty, out var c) ? c : Color.clear;
			// Core is clamped to 0–0.95. A missing core falls back to 0.45. A missing colour falls
			// back to clear, which makes Draw skip the mesh entirely.
			core = style.TryGetValue(CoreProperty, out var k) ? Mathf.Clamp(k, 0f, 0.95f) : 0.45f;
			MarkDirtyRepaint();
		}

		/// <summary>Smoothstep falloff from the core to the element's edge.</summary>
		private void Draw(MeshGenerationContext context)
		{
			float w = contentRect.width, h = contentRect.height;
			if (w < 1 || h < 1 || color.a <= 0) return;
			var mesh = context.Allocate(1 + Segments * (Rings + 1), Segments * 3 + Rings * Segments * 6);
			Vector2 centre = new Vector2(w * 0.5f, h * 0.5f);
			mesh.SetNextVertex(new Vertex { position = new Vector3(centre.x, centre.y, Vertex.nearZ), tint = color });
			for (int ring = 0; ring <= Rings; ring++)
			{
				// Ring 0 sits at the core and ring 10 at the edge. With core 0.45, ring 5 has r
				// 0.5, radius 0.725 and alpha times 0.5² = 0.25. Ring 0 keeps full alpha, so the
				// centre and core are solid.
				float r = ring / (float)Rings, radius = core + (1f - core) * r;
				float fall = 1f - Mathf.SmoothStep(0f, 1f, r);
				Color rc = color;
				rc.a *= fall * fall;
				for (int s = 0; s < Segments; s++)
				{
					float a = s * Mathf.PI * 2f / Segments;
					mesh.SetNextVertex(new Vertex
					{
						position = new Vector3(centre.x + Mathf.Cos(a) * w * 0.5f * radius, centre.y + Mathf.Sin(a) * h * 0.5f * radius, Vertex.nearZ),
						tint = rc
					});
				}
			}
			// Triangle fan on the first ring, then quad strips between rings.
			for (int s = 0; s < Segments; s++) { mesh.SetNextIndex(0); mesh.SetNextIndex((ushort)(1 + s)); mesh.SetNextIndex((ushort)(1 + (s + 1) % Segments)); }
			for (int ring = 0; ring < Rings; ring++)
				for (int s = 0; s < Segments; s++)
				{
					// a and b are neighbours on one ring, and c and d are the same pair one ring
					// further out. The modulo joins the last segment back to the first.
					ushort a = (ushort)(1 + ring * Segments + s), b = (ushort)(1 + ring * Segments + (s + 1) % Segments);
					ushort c = (ushort)(a + Segments), d = (ushort)(b + Segments);
					mesh.SetNextIndex(a); mesh.SetNextIndex(c); mesh.SetNextIndex(d);
					mesh.SetNextIndex(d); mesh.SetNextIndex(b); mesh.SetNextIndex(a);
				}
		}
	}
}
