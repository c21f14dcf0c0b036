using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrineTix {

/// <summary>
/// The back (cancel) path of the hero book. Escape is read directly through
/// EscapeKey as well as through the UI cancel event, so the book closes even
/// when no cancel event arrives; the key is taken, so the same press does not
/// also reach the game's own Escape handling.
/// </summary>
public sealed class HeroBookBackNavigation : MonoBehaviour, ICancelHandler {

	[NonSerialized] public Action close;
	/// <summary>
	/// When false, only the UI cancel event closes the book.
	/// </summary>
	[NonSerialized] public bool pollEscape = true;

	void Update() {
		// close runs only when the press was taken here, so a press already taken elsewhere does
		// nothing.
		if (pollEscape && EscapeKey.Down && EscapeKey.Take())
			close?.Invoke();
	}

	public void OnCancel(BaseEventData evt) {
		if (EscapeKey.Take()) close?.Invoke();
		// The cancel event is marked used even when the key was already taken and nothing closes.
		evt.Use();
	}
}
}
