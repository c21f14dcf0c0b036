using System.Linq;
using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
    // Which mode and resolution the window draws at. Standalone builds only: on a phone or tablet the picker is unavailable, and
    // in the editor the stored preference stands in for the screen — the editor window is not the game window.
    //
    // A choice is applied at once so it can be judged, but it is stored only on confirm; without a confirmation the previous
    // mode and size come back after a countdown.
    public static class DisplaySettings
    {
        public const string ModePreference = "display.mode";
        public const string WidthPreference = "display.width";
        public const string HeightPreference = "display.height";
        public const string VSyncPreference = "display.vsync";

        public static readonly FullScreenMode[] Modes = { FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };

        /// <summary>
        /// Starting 100 s in the past keeps Settling false at launch, because the gap is already
        /// beyond SettleSeconds.
        /// </summary>
        static float appliedAt = -100f;            // Settling reads this; -100 means no apply has run yet

        // The mode and resolution this class last told Screen to become.
        public static string LastApplied { get; private set; } = "";

        // Set on every apply. A mode switch resizes a few frames late, so while settling or confirming, Mode and Size report
        // this target rather than reading back the screen.
        static FullScreenMode targetMode;
        static (int width, int height) targetSize;

        // Lets tests force the platform; otherwise the picker is present exactly when the build is not on mobile.
        public static bool? MobileOverride;

        public static bool Available => !(MobileOverride ?? Application.isMobilePlatform);

        // The resize after a mode switch lands a few frames late; within this window the target is believed.
        const float SettleSeconds = 2f;

        // Changing the display's mode can lose the window, which a picker scaled for the previous resolution cannot bring back.
        // After the countdown the previous configuration comes back without input. Purely in memory, guarded by `confirming`.
        public const float ConfirmSeconds = 15f;
        static bool confirming;
        static float confirmUntil;
        static FullScreenMode chosenMode;
        static FullScreenMode backMode;
        static (int width, int height) chosenSize;
        static (int width, int height) backSize;

        static bool Settling => Time.realtimeSinceStartup - appliedAt < SettleSeconds;

        public static bool Confirming => confirming;
        public static float ConfirmSecondsLeft => confirming ? Mathf.Max(0f, confirmUntil - Time.realtimeSinceStartup) : 0f;
        /// <summary>
        /// Empty when no choice is pending.
        /// </summary>
        public static string RevertTarget => confirming ? $"{backMode} {backSize.width}×{backSize.height}" : "";

        public static bool VSync => PlayerPrefs.GetInt(VSyncPreference, 1) != 0;

        // Takes effect now rather than at the next launch: the pacing call is cheap and there is no window side to it.
        public static void SetVSync(bool on)
        {
            PlayerPrefs.SetInt(VSyncPreference, on ? 1 : 0);
            PlayerPrefs.Save();
            GraphicsQuality.ApplyFrameRate();
        }

        /// <summary>
        /// A stored or reported mode that the picker does not list still maps to one it does:
        /// maximized becomes windowed, and anything else unlisted becomes borderless full screen.
        /// </summary>
        static FullScreenMode Known(FullScreenMode mode) =>
            mode == FullScreenMode.MaximizedWindow ? FullScreenMode.Windowed
            : Modes.Contains(mode)                  ? mode
            :                                         FullScreenMode.FullScreenWindow;

        // True outside the editor; the editor window is never the game window and is not read back.
        static bool Real => !Application.isEditor;

        public static FullScreenMode StoredMode =>
            PlayerPrefs.HasKey(ModePreference) ? Known((FullScreenMode)PlayerPrefs.GetInt(ModePreference))
            // The display's own mode until something is stored.
            : Known(Screen.fullScreenMode);

        /// <summary>
        /// Precedence: a pending or settling target comes first, then the live screen outside the
        /// editor, then the stored preference.
        /// </summary>
        public static FullScreenMode Mode => confirming || Settling ? targetMode : Real ? Known(Screen.fullScreenMode) : StoredMode;

        // The *display's* resolution, not the window's content area.
        public static (int width, int height) Native
        {
            get
            {
                var display = Display.main;
                // A display that reports zero size falls back to the current resolution.
                if (display != null && display.systemWidth > 0 && display.systemHeight > 0) return (display.systemWidth, display.systemHeight);
                var best = Screen.currentResolution;
                return (best.width, best.height);
            }
        }

        static (int width, int height) ScreenSize => (Screen.width, Screen.height);

        public static (int width, int height)[] Options =>
            ResolutionChoice.Options(Screen.resolutions.Select(r => (r.width, r.height)).ToArray(), Size);

        public static (int width, int height) StoredSize =>
            PlayerPrefs.HasKey(WidthPreference) && PlayerPrefs.HasKey(HeightPreference)
                ? (PlayerPrefs.GetInt(WidthPreference), PlayerPrefs.GetInt(HeightPreference))
                : Real ? ScreenSize : Native;

        public static (int width, int height) Size => confirming || Settling ? targetSize : Real ? ScreenSize : StoredSize;

        /// <summary>
        /// While a choice is pending, the other half comes from that choice, so changing the mode
        /// after the resolution keeps the new resolution.
        /// </summary>
        public static void SetMode(FullScreenMode mode) => Choose(Known(mode), confirming ? chosenSize : StoredSize);

        public static void SetResolution(int width, int height) => Choose(confirming ? chosenMode : StoredMode, (width, height));

        // Applies immediately so the screen can be judged, but touches no preference. The previous config is captured on the
        // first choice only — picking again within the window revises the same pending change, it does not stack reverts.
        static void Choose(FullScreenMode mode, (int width, int height) size)
        {
            if (!Available) return;
            var t = Target(mode, size);
            // With nothing pending, a choice that matches the current state does nothing. While
            // confirming, every choice is applied again and restarts the countdown.
            if (!confirming && t.mode == Mode && t.width == Size.width && t.height == Size.height) return;
            if (!confirming)
            {
                // Mode and Size may still report a settling target here, and that target is what a
                // revert restores.
                backMode = Mode;
                backSize = Size;
                DisplayConfirmTicker.Ensure();
            }
            confirming = true;
            chosenMode = mode;
            chosenSize = size;
            // Every choice restarts the full countdown.
            confirmUntil = Time.realtimeSinceStartup + ConfirmSeconds;
            Apply(t);
        }

        public static void Keep()
        {
            if (!confirming) return;
            // The raw choice is stored without being applied again; Target() validates it once
            // more whenever it is replayed.
            confirming = false;
            PlayerPrefs.SetInt(ModePreference, (int)chosenMode);
            PlayerPrefs.SetInt(WidthPreference, chosenSize.width);
            PlayerPrefs.SetInt(HeightPreference, chosenSize.height);
            PlayerPrefs.Save();
        }

        public static void Revert()
        {
            if (!confirming) return;
            confirming = false;
            // Preferences stay untouched, and the captured pair is applied directly without going
            // through Target.
            Apply((backMode, backSize.width, backSize.height));
        }

        // Driven by DisplayConfirmTicker, so the countdown runs out whether or not the picker is open.
        internal static void Tick()
        {
            // Real time is used, so the countdown still runs out when game time is paused or
            // scaled.
            if (confirming && Time.realtimeSinceStartup >= confirmUntil) Revert();
        }

        // The stored choice made valid against the supported list, and a windowed size kept within the display. Mode and size
        // are returned together so a caller can neither get nor set the two out of step.
        public static (FullScreenMode mode, int width, int height) Target() => Target(StoredMode, StoredSize);

        static (FullScreenMode mode, int width, int height) Target(FullScreenMode mode, (int width, int height) stored)
        {
            var supported = ResolutionChoice.Options(Screen.resolutions.Select(r => (r.width, r.height)).ToArray(), (0, 0));
            (int width, int height) size = ResolutionChoice.Valid(stored, supported, Native);
            // A windowed size is constrained further so the window fits the display.
            if (mode == FullScreenMode.Windowed) size = ResolutionChoice.Windowed(size, supported, Native);
            return (mode, size.width, size.height);
        }

        public static void Apply() => Apply(Target());

        // Records the requested target so Mode and Size report it while settling.
        static void Apply((FullScreenMode mode, int width, int height) target)
        {
            if (!Available) return;
            targetMode = target.mode;
            targetSize = (target.width, target.height);
            appliedAt = Time.realtimeSinceStartup;
            LastApplied = $"{target.mode} {target.width}×{target.height}";
            // Exclusive gets the fastest refresh rate the chosen resolution supports.
            if (target.mode == FullScreenMode.ExclusiveFullScreen)
                Screen.SetResolution(target.width, target.height, target.mode, RefreshFor(target.width, target.height));
            else
                Screen.SetResolution(target.width, target.height, target.mode);
        }

        // The fastest rate listed for this resolution, never below the current one.
        static RefreshRate RefreshFor(int width, int height)
        {
            // The search starts from the current rate, so the result is never slower than it.
            var fastest = Screen.currentResolution.refreshRateRatio;
            foreach (var r in Screen.resolutions)
                if (r.width == width && r.height == height && r.refreshRateRatio.value > fastest.value) fastest = r.refreshRateRatio;
            return fastest;
        }

        // Startup replay of the stored choice, skipped when the screen already matches it.
        public static void ApplyAtStartup()
        {
            // Without a stored mode nothing is replayed, so the first launch keeps whatever the
            // display starts in. The editor never replays.
            if (!Available || !Real || !PlayerPrefs.HasKey(ModePreference)) return;
            var t = Target();
            // A screen that already matches is left alone, which avoids a needless resize at
            // launch.
            if (Known(Screen.fullScreenMode) == t.mode && Screen.width == t.width && Screen.height == t.height) return;
            Apply();
        }

        // Adopts a mode changed outside the picker into the stored preference. The recorded resolution is left alone.
        public static void SyncFromScreen()
        {
            // Skipped while settling or confirming, so a pending change never reaches the
            // preferences before Keep.
            if (!Available || !Real || Settling || confirming || !PlayerPrefs.HasKey(ModePreference)) return;
            var mode = Known(Screen.fullScreenMode);
            if (mode == StoredMode) return;
            PlayerPrefs.SetInt(ModePreference, (int)mode);
            PlayerPrefs.Save();
        }
    }

    // Keeps the confirmation countdown running across scenes while a display choice is pending.
    public sealed class DisplayConfirmTicker : MonoBehaviour
    {
        static DisplayConfirmTicker instance;

        public static void Ensure()
        {
            if (instance) return;
            // Hidden and kept across scene loads, so a scene change cannot stop a pending revert.
            // The instance check keeps it to one.
            var go = new GameObject("Display confirm ticker") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<DisplayConfirmTicker>();
        }

        void Update() => DisplaySettings.Tick();
    }
}
