using UnityEngine;
namespace BrineTix.Content
{
    /// <summary>Talks to Google Play's in-app updates through com.brinetix.update.PlayUpdate.
    /// A standard Unity APK has no other supported way to download an update or replace itself.
    /// Inside the editor, on other stores and while the Android bridge is missing, everything stays inert.</summary>
    public sealed class PlayUpdate : MonoBehaviour
    {
        private const string BridgeClass = "com.brinetix.update.PlayUpdate";
        private const int UpdateAvailable = 2, UpdateInProgress = 3;
        private const int InstallPending = 1, InstallDownloading = 2, InstallInstalling = 3, InstallDownloaded = 11;
        private const int CheckRunning = 1, CheckDone = 2, CheckFailed = 3;
        private const int RequestPending = 1, RequestStarted = 2, RequestUnavailable = 3;
        private const float FallbackSeconds = 10f;

        private static PlayUpdate instance;
        private static bool broken;

        /// <summary>Lives everywhere, even while the UI kit is still asynchronously loading.</summary>
        public static PlayUpdate Instance
        {
            get
            {
                if (instance) return instance;
                var owner = new GameObject("Play update");
                DontDestroyOnLoad(owner);
                return instance = owner.AddComponent<PlayUpdate>();
            }
        }

        public static bool Supported => Application.platform == RuntimePlatform.Android && !Application.isEditor && !broken && AppStore.UsesGooglePlay;

        /// <summary>The normal Download screen flow. The store is only opened when immediate update cannot run.</summary>
        public static void UpdateOrOpenStore(System.Action openStore)
        {
            if (Supported) Instance.StartImmediate(openStore);
            else openStore?.Invoke();
        }

        public PlayUpdateState State { get; private set; }
        public bool ImmediateAllowed { get; private set; }
        public bool FlexibleAllowed { get; private set; }
        public long DownloadedBytes { get; private set; }
        public long TotalBytes { get; private set; }
        public int AvailableVersionCode { get; private set; }

        public event System.Action Changed;

        private void Call(string method, bool withActivity)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            try
            {
                using var update = new AndroidJavaClass(BridgeClass);
                using var activity = withActivity ? new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity") : null;
                update.CallStatic(method, activity);
            }
            catch (System.Exception problem)
            {
                broken = true;
                if (Debug.isDebugBuild) Debug.LogWarning($"[PlayUpdate] {method} is unavailable: {problem.Message}");
            }
#endif
        }

        private void CallRequired(bool value)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            try
            {
                using var update = new AndroidJavaClass(BridgeClass);
                update.CallStatic("setStallRestartRequired", value);
            }
            catch (System.Exception problem)
            {
                broken = true;
                if (Debug.isDebugBuild) Debug.LogWarning($"[PlayUpdate] setStallRestartRequired is unavailable: {problem.Message}");
            }
#endif
        }

        private string ReadState()
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            try
            {
                using var update = new AndroidJavaClass(BridgeClass);
                return update.CallStatic<string>("state");
            }
            catch (System.Exception problem)
            {
                broken = true;
                if (Debug.isDebugBuild) Debug.LogWarning($"[PlayUpdate] bridge is unavailable: {problem.Message}");
                return "";
            }
#else
            return "";
#endif
        }

        /// <summary>Asks Google Play without downloading anything yet.</summary>
        public void Check()
        {
            if (!Supported) return;
            Call("check", true);
            pollAt = 0;
        }

        /// <summary>Open any urgent in-progress flow again when the player returns from another app.</summary>
        public bool Required
        {
            get => required;
            set
            {
                if (required == value || !Supported) return;
                required = value;
                CallRequired(value);
                pollAt = 0;
            }
        }

        /// <summary>Runs Google's full-screen immediate flow. The callback is only used if the store cannot start it,
        /// so a player is never locked until the fallback flow gets its answer.</summary>
        public void StartImmediate(System.Action fallback)
        {
            if (!Supported) { fallback?.Invoke(); return; }
            immediateFallback = fallback;
            immediateAt = Time.unscaledTime;
            Call("startImmediate", true);
            pollAt = 0;
        }

        /// <summary>Downloads in the background. When an immediate update is explicitly allowed, Google Play may
        /// also notify us when its longer stall timer expires.</summary>
        public void StartFlexible(System.Action fallback)
        {
            if (!Supported) { fallback?.Invoke(); return; }
            flexibleFallback = fallback;
            flexibleAt = Time.unscaledTime;
            Call("startFlexible", true);
            pollAt = 0;
        }

        /// <summary>Replaces the app with the downloaded version.</summary>
        public void CompleteUpdate()
        {
            if (Supported) Call("completeUpdate", false);
        }

        private void Update()
        {
            if (!Supported || Time.unscaledTime < pollAt) return;
            bool waiting = immediateFallback != null || flexibleFallback != null || State == PlayUpdateState.Checking || State == PlayUpdateState.Downloading;
            pollAt = Time.unscaledTime + (waiting ? 0.25f : 1f);

            string state = ReadState();
            if (state.Length == 0) { Fallbacks(true, true); return; }
            var parts = state.Split(',');
            if (parts.Length < 10) return;
            int check = Int(parts[0]), update = Int(parts[1]), allow = Int(parts[2]), install = Int(parts[3]);
            int immediate = Int(parts[6]), flexible = Int(parts[7]);

            bool immediateSettled = immediateFallback != null && (immediate == RequestStarted || immediate == RequestUnavailable);
            bool flexibleSettled = flexibleFallback != null && (flexible == RequestStarted || flexible == RequestUnavailable);
            if (immediateSettled || flexibleSettled) Call("clearRequests", false);
            Fallbacks(immediateSettled ? immediate == RequestUnavailable
                                       : immediateFallback != null && Time.unscaledTime - immediateAt > FallbackSeconds && immediate != RequestStarted,
                      flexibleSettled ? flexible == RequestUnavailable
                                      : flexibleFallback != null && Time.unscaledTime - flexibleAt > FallbackSeconds && flexible != RequestStarted);
            if (immediateSettled) immediateFallback = null;
            if (flexibleSettled) flexibleFallback = null;

            if (state == lastState) return;
            lastState = state;
            if (check == CheckDone) everChecked = true;

            ImmediateAllowed = (allow & 1) != 0;
            FlexibleAllowed = (allow & 2) != 0;
            DownloadedBytes = Long(parts[4]);
            TotalBytes = Long(parts[5]);
            AvailableVersionCode = Int(parts[8]);

            var next = check == CheckFailed && !everChecked ? PlayUpdateState.Failed
                       : check == CheckRunning && !everChecked ? PlayUpdateState.Checking
                       : !everChecked ? PlayUpdateState.Idle
                       : install == InstallDownloaded ? PlayUpdateState.Downloaded
                       : install == InstallInstalling ? PlayUpdateState.Installing
                       : install == InstallPending || install == InstallDownloading || update == UpdateInProgress ? PlayUpdateState.Downloading
                       : update == UpdateAvailable ? PlayUpdateState.Available
                       : PlayUpdateState.UpToDate;
            if (next != State)
            {
                State = next;
                if (Debug.isDebugBuild) Debug.Log($"[PlayUpdate] {next} ({state})");
                Changed?.Invoke();
            }
            else Changed?.Invoke();
        }

        private void Fallbacks(bool immediate, bool flexible)
        {
            if (immediate && immediateFallback != null) { var completed = immediateFallback; immediateFallback = null; completed(); }
            if (flexible && flexibleFallback != null) { var completed = flexibleFallback; flexibleFallback = null; completed(); }
        }

        private string lastState = "";
        private bool everChecked;
        private bool required;
        private System.Action immediateFallback, flexibleFallback;
        private float immediateAt, flexibleAt, pollAt;

        private static int Int(string s) => int.TryParse(s, out var value) ? value : 0;
        private static long Long(string s) => long.TryParse(s, out var value) ? value : 0;
    }
}
