using System;
using System.IO;
using UnityEngine;
using BrineTix.Content;

namespace BrineTix {
/// <summary>
/// Launch flags that put the content state into a known starting point for
/// testing; honoured only in the editor and in debug builds.
/// </summary>
public static class ContentTestHooks {

	/// <summary>
	/// Applies the -content-* / -consent-* / -buff-layout flags of this launch.
	/// </summary>
	public static void Apply() {
		// In other builds every flag below is ignored.
		if (!Application.isEditor && !Debug.isDebugBuild) return;
		string[] args = Environment.GetCommandLineArgs();
		// Matches whole arguments only, so "-content-reset-mobilex" does not count.
		bool Has(string flag) { return Array.IndexOf(args, flag) >= 0; }
		if (Has("-content-reset-language")) {
			// The language choice and the consents in one step
			// (-consent-reset resets the consents alone).
			PlayerPrefs.DeleteKey("ui.locale");
			PlayerPrefs.DeleteKey("ui.locale.confirmed");
			PlayerPrefs.DeleteKey("ui.locale.pending");
			// Writes the deletions now instead of waiting for a normal quit.
			PlayerPrefs.Save();
			PrivacyConsent.Reset();
			Debug.Log("[Content] test: language choice and consents reset");
		} else if (Has("-consent-reset")) {
			// The language choice survives; only the consent prompt repeats.
			PrivacyConsent.Reset();
			Debug.Log("[Consent] test: consents reset");
		}
		if (Has("-content-clear-cache")) {
			// A failed delete or create only logs a warning; the remaining flags still apply.
			try {
				if (Directory.Exists(ContentCache.Root))
					Directory.Delete(ContentCache.Root, true);
				Directory.CreateDirectory(ContentCache.Root);
				Debug.Log("[Content] test: cache cleared");
			} catch (Exception exc) { Debug.LogWarning("[Content] test: " + exc.Message); }
		}
		// -content-reset-mobile forgets the mobile data answer; the simulate
		// flag makes the downloader treat the connection as mobile data.
		if (Has("-content-reset-mobile")) {
			PlayerPrefs.DeleteKey("content.previews.mobileData");
			PlayerPrefs.Save();
		}
		// Assigned on every launch, so without the flag the simulation is off.
		ContentDownloader.SimulateMobileData = Has("-content-simulate-mobile");
		// -buff-layout a|b picks the hero buff layout for this launch only;
		// nothing is saved.
		int layoutAt = Array.IndexOf(args, "-buff-layout");
		// The value is the next argument; anything other than "b" (case and spaces ignored) picks
		// A, and a trailing flag with no value leaves the layout as it was.
		if (layoutAt >= 0 && layoutAt + 1 < args.Length) GameApp.HeroBuffLayout = args[layoutAt + 1].Trim().ToLowerInvariant() == "b"
			? GameApp.HeroBuffLayoutVariant.B : GameApp.HeroBuffLayoutVariant.A;
	}
}

/// <summary>
/// Watches the frame time in a battle: for a warm-up after entering and while
/// frames run slow it reports busy, so background work can hold back.
/// </summary>
public sealed class ContentLoadMonitor : MonoBehaviour {

	const float WarmupSeconds = 8f;
	const float SlowFactor = 1.3f;
	const float CalmSeconds = 3f;

	bool wasInBattle;
	bool slow;
	float battleSince;
	float calmSince;
	float smoothed;

	/// Wired by the bootstrap to «is the battle scene the active one».
	public Func<bool> inBattle = () => false;

	/// Busy only in a battle; outside a battle nothing is held back.
	public bool Busy() {
		// Example: entering at 100 s reports busy until 108 s whatever the frame time, then only
		// while slow.
		return wasInBattle && (Time.realtimeSinceStartup - battleSince < WarmupSeconds || slow);
	}

	void Update() {
		bool inBattleNow = inBattle();
		// Entering a battle restarts the warm-up and forgets the previous battle's smoothing and
		// slow state.
		if (inBattleNow && !wasInBattle) {
			battleSince = Time.realtimeSinceStartup;
            smoothed = 0;
			slow = false;
			}
        wasInBattle = inBattleNow;
        if (!inBattleNow) return;
		// The smoothed frame time drives the state (hysteresis): a slow frame
		// raises it instantly, recovery needs a few calm seconds.
		float dt = Time.unscaledDeltaTime;
		// Zero marks "no sample yet", so the first frame is taken as is. Example: smoothed 16 ms
		// and a 50 ms frame give 19.4 ms.
		smoothed = smoothed <= 0 ? dt : Mathf.Lerp(smoothed, dt, 0.1f);
		// A targetFrameRate of zero or below counts as 60, a budget of 16.7 ms; slow begins above
		// 21.7 ms.
		int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
		float budget = 1f / rate;
		if (smoothed > budget * SlowFactor) {
			slow = true;
			// Any frame over the limit restarts the calm period.
			calmSince = 0;
		} else if (slow) {
			// Slow clears only after more than CalmSeconds of smoothed frames within the limit.
			if (calmSince <= 0) calmSince = Time.realtimeSinceStartup;
			else if (Time.realtimeSinceStartup - calmSince > CalmSeconds) slow = false;
		}
    }

}
}
