using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	/// <summary>Stored face positions per art asset, used to steer the background crop of a cover on phone layouts.</summary>
	public static class SkinArtFocus
	{
		/// <summary>
		/// Shares of the picture, 0 to 1 from the top-left; half is measured as a share of the
		/// picture's height.
		/// </summary>
		public readonly struct Face
		{
			public readonly float x;
			public readonly float y;
			public readonly float half;

			public Face(float x, float y, float half)
			{
				this.x = x;
				this.y = y;
				this.half = half;
			}
		}

		private static Dictionary<string, Face> faces;

		/// <summary>Visual review aid only: true skips the face placement and keeps the default framing.</summary>
		public static bool ReviewOff;

		public const float Room = 0.20f;
		public const float RoomLeast = 0.025f;
		public const float Above = 0.42f;

		public static bool TryGet(string art, out Face face)
		{
			face = default;
			if (string.IsNullOrEmpty(art)) return false;
			// Loaded once. A missing or unreadable asset leaves the table empty, so later calls
			// return false without loading again.
			if (faces == null)
			{
				faces = new Dictionary<string, Face>(StringComparer.Ordinal);
				var asset = Resources.Load<TextAsset>("UI/SkinArtFocus");
				if (asset != null)
				{
					try
					{
						var table = JsonUtility.FromJson<Table>(asset.text);
						if (table?.faces != null)
							foreach (var entry in table.faces)
								if (!string.IsNullOrEmpty(entry.art)) faces[entry.art] = new Face(entry.x, entry.y, entry.half);
					}
					catch (Exception e) { Debug.LogWarning("SkinArtFocus.json: " + e.Message); }
				}
			}
			return faces.TryGetValue(art, out face);
		}

		[Serializable] private class Table { public Entry[] faces; }
		[Serializable] private class Entry { public string art; public float x, y, half; }

		/// <summary>Where to put a crop of size v, preferring start, so a subject at c with half size h keeps room around it.</summary>
		public static float Start(float c, float h, float v, float start)
		{
			// A crop covering about the whole picture has no room to move.
			if (v >= 0.999f) return 0;
			// Margin scales with the crop but has a floor: v = 0.5 gives 0.1, while v = 0.1 gives
			// 0.025 rather than 0.02.
			float room = Mathf.Max(RoomLeast, Room * v);
			// Keep the preferred start when the subject fits inside it with the margin on both
			// sides.
			if ((c - h) >= start + room && (c + h) <= start + v - room) return start;
			// Not enough room at the preferred start: place the subject a fixed share below the crop's top.
			return Mathf.Clamp(c - Above * v, 0, 1 - v);
		}

		/// <summary>
		/// Converts a height share to a width share, tightened by 0.8: half 0.1 on a 1000x2000
		/// picture gives 0.16.
		/// </summary>
		public static float HalfAcross(Face f, Vector2 picture) => f.half * picture.y / Mathf.Max(1, picture.x) * 0.8f;

		public static void Attach(VisualElement cover, UnityEngine.Object art)
		{
			// Only phone layouts are steered; other layouts keep the element's own framing.
			if (!PhoneLayout.Active || cover == null || art == null) return;
			if (!TryGet(art.name, out var face)) return;
			Vector2 picture = art is Sprite sprite ? sprite.rect.size
				: art is Texture texture ? new Vector2(texture.width, texture.height) : Vector2.zero;
			if (picture.x < 1 || picture.y < 1) return;
			// Placed again on every geometry change, because the visible share depends on the
			// element's size.
			cover.RegisterCallback<GeometryChangedEvent>(_ => Place(cover, picture, face));
		}

		private static void Place(VisualElement cover, Vector2 picture, Face face)
		{
			float W = cover.contentRect.width, H = cover.contentRect.height;
			// Before layout the content rect can be NaN or empty.
			if (float.IsNaN(W) || float.IsNaN(H) || W < 1 || H < 1) return;
			// Cover, not contain: the larger scale is used and the overflow is cropped.
			float scale = Mathf.Max(W / picture.x, H / picture.y);
			// Example: picture 1000x2000 in a 400x400 element gives scale 0.4, so cropBottom is
			// 0.5 and cropRight is 1.
			float cropBottom = Mathf.Min(1, H / (picture.y * scale));   // visible share of the picture
			float cropRight = Mathf.Min(1, W / (picture.x * scale));
			if (cropBottom < 0.999f)
			{
				float p = ReviewOff ? 0 : Start(face.y, face.half, cropBottom, 0);
				// A percentage spreads the crop start over the movable range 1 - v: p 0.25 with v
				// 0.5 gives 50%.
				cover.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Top,
					Length.Percent(p / (1 - cropBottom) * 100));
			}
			if (cropRight < 0.999f)
			{
				// The horizontal default is centred; the vertical default above is the top.
				float m = (1 - cropRight) * 0.5f;
				float p = ReviewOff ? m : Start(face.x, HalfAcross(face, picture), cropRight, m);
				// A start within 0.0005 of centre uses the Center keyword.
				cover.style.backgroundPositionX = Mathf.Abs(p - m) < 0.0005f ? new BackgroundPosition(BackgroundPositionKeyword.Center)
					: new BackgroundPosition(BackgroundPositionKeyword.Left, Length.Percent(p / (1 - cropRight) * 100));
			}
		}
	}
}
