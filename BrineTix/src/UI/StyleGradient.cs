/*
 * Fills the element's content box with a vertical gradient whose top colour, bottom colour and
 * optional stop come from custom USS properties. Without a stop strictly between 0 and 1, it draws
 * a single quad that blends from top to bottom. With a stop, the top colour is held solid down to
 * the seam and the blend runs from the seam to the bottom. Picking is ignored.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	/// <summary>Flat two-stop gradient from custom USS properties.</summary>
	[UxmlElement]
	public partial class StyleGradient : VisualElement
	{
		private static readonly CustomStyleProperty<Color> TopProperty = new CustomStyleProperty<Color>("--gradient-top");
		private static readonly CustomStyleProperty<Color> BottomProperty = new CustomStyleProperty<Color>("--gradient-bottom");
		private static readonly CustomStyleProperty<float> StopProperty = new CustomStyleProperty<float>("--gradient-stop");

		private Color top = Color.clear, bottom = Color.clear;
		private float stop = -1;

		public StyleGradient()
		{
			pickingMode = PickingMode.Ignore;
			generateVisualContent += Draw;
			RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
		}

		private void OnStyle(CustomStyleResolvedEvent evt)
		{
			var style = evt.customStyle;
			top = style.TryGetValue(TopProperty, out var color) ? color : Color.clear;
			bottom = style.TryGetValue(BottomProperty, out color) ? color : Color.clear;
			// A missing stop becomes -1. That value, like 0 or 1, turns off the seam in Draw.
			stop = style.TryGetValue(StopProperty, out var ratio) ? ratio : -1;
			MarkDirtyRepaint();
		}

		private void Draw(MeshGenerationContext context)
		{
			float width = contentRect.width, height = contentRect.height;
			if (width < 1 || height < 1 || (top.a <= 0 && bottom.a <= 0)) return;

			bool proportional = stop > 0 && stop < 1;
			// For example, a height of 200 with stop 0.25 puts the seam at y 50: solid top colour
			// over 0–50, then a blend over 50–200.
			float seam = height * stop;
			var mesh = context.Allocate(proportional ? 6 : 4, proportional ? 12 : 6);
			mesh.SetNextVertex(new Vertex { position = new Vector3(0, 0, Vertex.nearZ), tint = top });
			mesh.SetNextVertex(new Vertex { position = new Vector3(width, 0, Vertex.nearZ), tint = top });
			if (proportional)
			{
				mesh.SetNextVertex(new Vertex { position = new Vector3(width, seam, Vertex.nearZ), tint = top });
				mesh.SetNextVertex(new Vertex { position = new Vector3(0, seam, Vertex.nearZ), tint = top });
			}
			mesh.SetNextVertex(new Vertex { position = new Vector3(width, height, Vertex.nearZ), tint = bottom });
			mesh.SetNextVertex(new Vertex { position = new Vector3(0, height, Vertex.nearZ), tint = bottom });

			// Vertex order is top-left, top-right, then seam-right and seam-left when
			// proportional, then bottom-right and bottom-left. In the plain case, indices 2 and 3
			// are therefore the bottom corners.
			foreach (var index in proportional
				? new ushort[] { 0, 1, 2, 2, 3, 0, 3, 2, 4, 4, 5, 3 }
				: new ushort[] { 0, 1, 2, 2, 3, 0 })
			{
				mesh.SetNextIndex(index);
			}
		}
	}
}
