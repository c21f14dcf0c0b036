using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using BrineTix.Content;
using BrineTix.Core;

namespace BrineTix {

/// <summary>
/// Player-facing rendering preset for the fighting arena.
///
/// Four tiers — Low, Medium, High and Ultra. The tiers set render scale,
/// shadows, MSAA, the shadow map resolution, anisotropic filtering,
/// post-processing and the HD pictures; a few extra settings (frame rate,
/// wind, fireflies, rift pulse) are kept alongside.
/// </summary>
public static class GraphicsQuality {

	public const string Preference = "graphics.quality";
	public const int Low = 0, Medium = 1, High = 2, Ultra = 3;
	public const int Max = 3;
	public static readonly string[] Names = { "Низкое", "Среднее", "Высокое", "Ультра" };

	public static int Level {
		get {
			if (PlayerPrefs.HasKey(Preference))
				return Mathf.Clamp(PlayerPrefs.GetInt(Preference), Low, Max);
			// The earlier two-state detail setting migrates without a visible
			// reset: 1 reads as Medium, anything else as High.
			if (PlayerPrefs.HasKey("arena.environment.detail"))
				return PlayerPrefs.GetInt("arena.environment.detail")
					== 1 ? Medium : High;
			// The device default is computed on each read and not stored.
			return DefaultForDevice();
		}
	}

	public static event Action<int> Changed;

	public static void Set(int level) {
		level = Mathf.Clamp(level, Low, Max);
		PlayerPrefs.SetInt(Preference, level);
		PlayerPrefs.Save();
		Apply();
		// Saved and applied before Changed, so listeners read the new state.
		Changed?.Invoke(level);
	}

	/// Ultra asks for pictures that have to be downloaded on this device.
	public static bool UltraNeedsDownload =>
		HdTextures.Downloadable && !HdPack.Installed;

#region Shadows and frame rate

	public const string ShadowsPreference = "graphics.shadows";
	/// Display refresh cap, a second graphics setting (not a quality tier).
	public const string FrameRatePreference = "graphics.fps";

	/// <summary>The default refresh target: chosen by FrameRateChoice from
	/// whether the device is strong (any desktop, or a strong mobile GPU).</summary>
	public static int DefaultFrameRate {
		get {
			// Every desktop counts as strong.
			bool strong = !Application.isMobilePlatform || StrongMobileGpu(SystemInfo.graphicsDeviceName);
			return FrameRateChoice.DefaultFor(strong);
		}
	}

	/// <summary>The saved refresh target, validated against the desktop
	/// display settings or against the highest refresh rate the device reports.</summary>
	public static int FrameRate {
		get {
			int fallback = DefaultFrameRate;
			// The saved value passes through FrameRateChoice on each read; the stored number
			// itself is left as saved.
			return DisplaySettings.Available
				? FrameRateChoice.ValidDesktop(PlayerPrefs.GetInt(FrameRatePreference, fallback), fallback)
				: FrameRateChoice.Valid(PlayerPrefs.GetInt(FrameRatePreference, fallback), MaxRefreshHz, fallback);
		}
	}

	public static void SetFrameRate(int fps) {
		// The validated rate is stored, not the raw request.
		int valid = DisplaySettings.Available
			? FrameRateChoice.ValidDesktop(fps, DefaultFrameRate)
			: FrameRateChoice.Valid(fps, MaxRefreshHz, DefaultFrameRate);
		PlayerPrefs.SetInt(FrameRatePreference, valid);
		PlayerPrefs.Save();
		ApplyFrameRate();
	}

	public static void ApplyFrameRate() {
		// Mobile turns vsync off so the target rate applies; desktop follows
		// the display settings' own vsync choice.
		if (Application.isMobilePlatform) QualitySettings.vSyncCount = 0;
		else if (DisplaySettings.Available) QualitySettings.vSyncCount = DisplaySettings.VSync ? 1 : 0;
		Application.targetFrameRate = FrameRateChoice.Target(FrameRate);
	}

	public static int DefaultForDevice() {
		// In the editor the device is not consulted.
		if (Application.isEditor) return High;        // editor play is a developer GPU
		if (!Application.isMobilePlatform) {
			// Desktop decides between Ultra and High only, by the GPU class.
			if (GpuClass.DesktopUltraDefault(SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize))
				return Ultra;
			return High;
		}
		// Memory (0 = unknown: trust the GPU from here); a small memory gets Low.
		int mb = SystemInfo.systemMemorySize;
		// Example: 3072 MB gets Low; 4096 MB or an unknown 0 goes on to the GPU check.
		if (mb > 0 && mb <= 3500) return Low;
		return StrongMobileGpu(SystemInfo.graphicsDeviceName) ? High : Medium;
	}

	/// <summary>True for the strong mobile GPUs.</summary>
	public static bool StrongMobileGpu(string gpu) => GpuClass.Strong(gpu);

	/// <summary>Game resolution as a fraction of the screen, per tier.</summary>
	public static float RenderScale(int level) {
		switch (level) {
			case Low: return 0.75f;
			case Medium: return 0.9f;
			// High, Ultra and any other value render at full resolution.
			default: return 1f;
		}
	}

	public static float ShadowDistance(int level) => ShadowDistance(level, true);
	/// <summary>Shadow distance: 35 when shadows are on above Low, else 0.</summary>
	public static float ShadowDistance(int level, bool shadows) =>
		level != Low && shadows ? 35f : 0f;

	/// <summary>MSAA sample count for a tier; 0 keeps the asset's own value.</summary>
	public static int Msaa(int level) => level < Ultra ? 0 : 4;

	/// <summary>Main light shadow map resolution for a tier; 0 (below Ultra,
	/// or on mobile) keeps the asset's own value.</summary>
	public static int ShadowResolution(int level, bool mobile) =>
		level < Ultra || mobile ? 0 : 4096;

	/// <summary>True while the current tier is Ultra.</summary>
	public static bool UltraEffects => Level >= Ultra;

	/// <summary>The toggle saved in the preferences (default on).</summary>
	public static bool ShadowsSetting => PlayerPrefs.GetInt(ShadowsPreference, 1) != 0;

	/// <summary>Shadows are on above Low when the player's toggle is on.</summary>
	public static bool ShadowsEnabled(int level) => level != Low && ShadowsSetting;

	public static bool Shadows => ShadowsEnabled(Level);

	public static void SetShadows(bool on) {
		PlayerPrefs.SetInt(ShadowsPreference, on ? 1 : 0);
		PlayerPrefs.Save();
		Apply();
		// Raised with the unchanged tier, so listeners refresh on a shadow toggle too.
		Changed?.Invoke(Level);
	}

	#endregion

	#region Desktop settings — refresh ceiling

	/// <summary>The highest refresh rate the current resolution or any listed
	/// resolution reports.</summary>
	public static float MaxRefreshHz {
		get {
			float hz = (float)Screen.currentResolution.refreshRateRatio.value;
			// Example: a 60 Hz current mode with a 144 Hz mode listed gives 144.
			foreach (var res in Screen.resolutions) hz = Mathf.Max(hz, (float)res.refreshRateRatio.value);
			return hz;
		}
	}

	#endregion

	#region Desktop settings — post processing

	/// <summary>The post-processing preference key prefix; each tier keeps its
	/// own key.</summary>
	public const string PostProcessingPreference = "graphics.postfx";

	/// <summary>True if this tier offers the post-processing setting at all.</summary>
	public static bool PostProcessingAvailable(int level) => level >= Medium;

	/// <summary>Default: off at Medium, on from High up.</summary>
	public static bool DefaultPostProcessing(int level) => level >= High;

	/// <summary>The toggle saved in the preferences for the given tier.</summary>
	public static bool PostProcessingSetting(int level) =>
		PostProcessingAvailable(level) && PlayerPrefs.GetInt(
			PostProcessingPreference + "." + level, DefaultPostProcessing(level) ? 1 : 0) != 0;

	/// <summary>Flips the toggle for the current tier only — the other tiers keep
	/// their own answers.</summary>
	public static void SetPostProcessing(bool on) {
		int level = Level;
		// A request below Medium is dropped without saving.
		if (!PostProcessingAvailable(level)) return;
		PlayerPrefs.SetInt(PostProcessingPreference + "." + level, on ? 1 : 0);
		PlayerPrefs.Save();
		Apply();   // PostProcessingActive, then Changed → the settings panel
		Changed?.Invoke(level);
	}

	/// <summary>What actually renders: the setting, gated by the arena lighting
	/// being ready and by the theme not forbidding post processing.</summary>
	public static bool PostProcessing(int level, ArenaLighting lighting, ArenaTheme theme = null) =>
		PostProcessingSetting(level)
		&& lighting != null && lighting.postProcessingReady
		&& (theme == null || !theme.noPostProcessing);

	/// <summary>True while the post-processing theme forbids the filter.</summary>
	public static bool ThemeForbidsPostProcessing {
		get {
			ArenaTheme theme = ArenaThemes.PostProcessingTheme;
			// A null theme never forbids.
			return theme != null && theme.noPostProcessing;
		}
	}

	/// <summary>What the cameras were last told — the settings panel reads this to
	/// report the real state.</summary>
	public static bool PostProcessingActive { get; private set; }

	#endregion

	#region High tier — atmosphere

	public const string WindPreference = "graphics.wind";

	/// <summary>Wind is offered from High up.</summary>
	public static bool WindAvailable(int level) => level >= High;

	public static bool WindSetting => PlayerPrefs.GetInt(WindPreference, 1) != 0;

	/// <summary>
	/// Unlike SetShadows, neither applies nor raises Changed.
	/// </summary>
	public static void SetWind(bool on) {
		PlayerPrefs.SetInt(WindPreference, on ? 1 : 0);
		PlayerPrefs.Save();
	}

	#endregion

	#region High tier — rift pulse

	/// <summary>
	/// Rift pulse signalling mode: 0 off, 1 portal ring only, 2 portal ring
	/// plus body (the default).
	/// </summary>
	public const string RiftPulsePreference = "graphics.riftpulse";
	public const int RiftPulseOff = 0, RiftPulsePortal = 1, RiftPulseFull = 2;

	public static int RiftPulse =>
		Mathf.Clamp(PlayerPrefs.GetInt(RiftPulsePreference, RiftPulseFull), 0, RiftPulseFull);

	public static void SetRiftPulse(int mode) {
		PlayerPrefs.SetInt(RiftPulsePreference, Mathf.Clamp(mode, 0, RiftPulseFull));
		PlayerPrefs.Save();
	}

	#endregion

	#region High tier — fireflies

	public const string FirefliesPreference = "graphics.fireflies";

	/// <summary>Fireflies are offered from High up.</summary>
	public static bool FirefliesAvailable(int level) => level >= High;

	public static bool FirefliesSetting => PlayerPrefs.GetInt(FirefliesPreference, 1) != 0;

	public static void SetFireflies(bool on) {
		PlayerPrefs.SetInt(FirefliesPreference, on ? 1 : 0);
		PlayerPrefs.Save();
	}

	#endregion

	/// <summary>
	/// Pushes the current tier to the pipeline asset, anisotropic filtering,
	/// the world art, post-processing, the arena environments and the HD
	/// pictures.
	/// </summary>
	public static void Apply() {
		int level = Level;
		bool shadows = ShadowsEnabled(level);

		// The asset's authored values are captured once per asset, so repeated
		// calls never compound; in the editor they are put back on quit.
		var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
		if (asset != null) {
			// Capture runs on the first call and whenever the pipeline asset changes; in the
			// editor the previous asset is put back first.
			if (edited != asset) {
				if (Application.isEditor) RestoreEditorAsset();
				edited = asset;
				originalScale = asset.renderScale;
				originalShadows = asset.shadowDistance;
				originalMsaa = asset.msaaSampleCount;
				originalShadowResolution = asset.mainLightShadowmapResolution;
				if (Application.isEditor) {
					// Removing before adding keeps one subscription across asset switches.
					Application.quitting -= RestoreEditorAsset;
					Application.quitting += RestoreEditorAsset;
				}
			}
			asset.renderScale = RenderScale(level);
			asset.shadowDistance = ShadowDistance(level, shadows);
			int msaa = Msaa(level);
			// A zero from Msaa or ShadowResolution means the captured authored value.
			asset.msaaSampleCount = msaa > 0 ? msaa : originalMsaa;
			int shadowResolution = ShadowResolution(level, HdTextures.MobileDevice);
			asset.mainLightShadowmapResolution = shadowResolution > 0 ? shadowResolution : originalShadowResolution;
		}

		// Ultra forces anisotropic filtering on at 16x; the tiers below go back
		// to the original setting.
		if (!anisoSaved) {
			originalAniso = QualitySettings.anisotropicFiltering;
			anisoSaved = true;
		}
		if (level >= Ultra) {
			QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
			Texture.SetGlobalAnisotropicFilteringLimits(16, 16);
		} else {
			QualitySettings.anisotropicFiltering = originalAniso;
			Texture.SetGlobalAnisotropicFilteringLimits(9, 16);
		}

		WorldArt.ApplyQuality(level, shadows);
		ApplyPostProcessing();

		HeroReadability.GraphicsChanged();
		foreach (var env in UnityEngine.Object.FindObjectsByType<ArenaEnvironment>(
			FindObjectsInactive.Exclude, FindObjectsSortMode.None))
			env.SetQuality(level, shadows);

		HdTextures.Refresh();
		// Ultra effects are announced only when the Ultra state changes.
		bool ultra = level >= Ultra;
		if (ultra != lastUltraEffects) {
			lastUltraEffects = ultra;
			UltraEffectsChanged?.Invoke(ultra);
		}
	}

	public static event Action<bool> UltraEffectsChanged;
	static bool lastUltraEffects;

	/// <summary>Turns the main cameras' post-processing on or off from the
	/// current setting.</summary>
	public static void ApplyPostProcessing() {
		// Recorded even when no camera is found, so the panel still reports the setting's outcome.
		PostProcessingActive = PostProcessing(Level, WorldArt.CurrentLighting, WorldArt.CurrentTheme);
		// Cameras without URP data are skipped.
		foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			if (cam.CompareTag("MainCamera") && cam.TryGetComponent(out UniversalAdditionalCameraData data))
				data.renderPostProcessing = PostProcessingActive;
	}

	#region Authored asset restore

	static void RestoreEditorAsset() {
		if (anisoSaved) {
			QualitySettings.anisotropicFiltering = originalAniso;
			Texture.SetGlobalAnisotropicFilteringLimits(9, 16);
		}
		// Filtering and the HD pictures are put back even when no asset was edited.
		HdTextures.RestoreAll();
		if (edited == null) return;
		edited.renderScale = originalScale;
		edited.shadowDistance = originalShadows;
		// MSAA and resolution only when they were captured.
		if (originalMsaa > 0) edited.msaaSampleCount = originalMsaa;
		if (originalShadowResolution > 0)
			edited.mainLightShadowmapResolution = originalShadowResolution;
		// Cleared so the next Apply captures the authored values again.
		edited = null;
	}

	static UniversalRenderPipelineAsset edited;
	static float originalScale, originalShadows;
	// Authored MSAA and main light shadow map resolution, captured with the
	// two above.
	static int originalMsaa = -1, originalShadowResolution = -1;
	static AnisotropicFiltering originalAniso;
	static bool anisoSaved;

	#endregion
}
}
