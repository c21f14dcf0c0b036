using System.Collections.Generic;

namespace BrineTix {

/// <summary>
/// The battle's notice board. The toast shows one line for at least
/// ToastMinSeconds and up to ToastSeconds, then the next waiting one. The hint
/// channel is independent, so hints never take the toast line.
/// </summary>
internal sealed class BattleNoticeBoard {

	public const float ToastSeconds = 4f;
	public const float ToastMinSeconds = 1.5f;
	const int MaxWaiting = 3;

	readonly List<(string text, string kind, bool error)> waiting
		= new List<(string, string, bool)>();
	float toastSince;
	string toastKind = "";
	float hintUntil;

	public string Toast { get; private set; } = "";
	public bool ToastError { get; private set; }
	public string Hint { get; private set; } = "";

	/// A notice. A non-empty kind is a channel: a new line replaces the
	/// channel's shown toast in place and drops the channel's waiting lines.
	/// A text already waiting is not queued twice; the queue keeps the newest
	/// MaxWaiting lines.
	public void Post(string text, float now, string kind = null, bool error = false) {
		if (string.IsNullOrEmpty(text)) return;
		kind = kind ?? "";
		// Only text and error are refreshed; the shown line keeps its channel.
		if (text == Toast) {
			// The very line on screen: a re-post refreshes it, not a second showing.
			toastSince = now; ToastError = error;
			return;
		}
		if (kind != "") {
			// A channel shows ONE line at a time: a new line replaces the
			// channel's shown notice now, and drops its backlog.
			if (toastKind == kind && Toast != "") {
				Toast = text; ToastError = error; toastSince = now; return;
			}
			// Runs after the check against the shown toast, so a channel's own backlog never
			// outlives a newer line.
			waiting.RemoveAll(w => w.kind == kind);
		}
		if (waiting.Exists(w => w.text == text)) return;
		waiting.Add((text, kind, error));
		// The oldest waiting line goes first: after posts A, B, C, D the queue holds B, C, D.
		if (waiting.Count > MaxWaiting) waiting.RemoveAt(0);
	}

	public void Tick(float now) {
		if (Toast != "") {
			float age = now - toastSince;
			// A toast waits behind this one: it ends as soon as the
			// minimum has shown; otherwise the hard limit ends it.
			if (age >= ToastSeconds || (waiting.Count > 0 && age >= ToastMinSeconds)) {
				Toast = "";
				toastKind = "";
				ToastError = false;
			}
		}
		// The next line takes over in the same Tick that cleared the previous one, so the toast is
		// never blank for a frame.
		if (Toast == "" && waiting.Count > 0) {
			var next = waiting[0];
			Toast = next.text;
			toastKind = next.kind;
			ToastError = next.error;
			waiting.RemoveAt(0);
			toastSince = now;
		}
	}

	/// <summary>
	/// Hints are left as they are.
	/// </summary>
	public void ClearToasts() {
		waiting.Clear();
		Toast = "";
		toastKind = "";
		ToastError = false;
	}

	public void ShowHint(string id, float now, float seconds) {
		// A null id leaves Hint empty, which HintExpired never reports as expired.
		Hint = id ?? "";
		hintUntil = now + seconds;
	}

	public bool HintExpired(float now) { return Hint != "" && now >= hintUntil; }
	public void CloseHint() { Hint = ""; }
}

}
