using System.Collections.Generic;
using UnityEngine;

namespace BrineTix {

/// <summary>One tutorial step's overlay: the holes cut into the dim (each
/// optionally glowing), the text, footer and counter, an optional arrow and
/// finger gesture, and the plate's placement.</summary>
internal sealed class TutorialFrame {
	public readonly List<Rect> holes = new List<Rect>();
	public readonly List<Rect> glows = new List<Rect>();
	public bool closable, passThrough, finger, preferTop;
	public Rect? arrow;
	public string text = "", footer = "", count = "";
	public bool block = true, skip = true;
	public float dim = .86f;
	public Vector2 fingerFrom, fingerTo;
	public Rect? place;
	public float plateScale = 1f;

	public void Hole(Rect? r, bool glow = true) {
		// A null rect adds nothing, so callers can pass lookups that may fail.
		if (r == null) return;
		holes.Add(r.Value);
		// A glowing hole goes in both lists; glows is always a subset of holes.
		if (glow) glows.Add(r.Value);
	}
}

}
