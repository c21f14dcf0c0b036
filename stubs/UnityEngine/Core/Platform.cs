// Stand-in for Unity's engine (not Unity): the platform of the headless player — Time, Application (a development
// build on the Windows player platform), Screen, Display, SystemInfo, Debug (to standard error) and PlayerPrefs.
//
// Settings: Application.productName, companyName and version come from the game assembly's Product, Company and
// Version build properties (defaults: the assembly's name and "1.0.0"). Application.persistentDataPath is the
// environment variable UNITY_PERSISTENT_DATA_PATH if set, else <local app data>/<companyName>/<productName>.
// Screen size: the player arguments -screen-width and -screen-height (default 1600x900).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, PS5 = 44, LinuxServer = 43, WindowsServer = 42 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static partial class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrame, s_Time, s_UnscaledTime;
        static float s_TimeScale = 1f;
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }
        /// <summary>
        /// Fixed at a third of a second. In Unity, maximumDeltaTime is a settable property with
        /// that default. Here the cap also limits unscaledDeltaTime, so a 2 s stall gives a frame
        /// of about 0.333 s.
        /// </summary>
        const float maximumDeltaTime = 1f / 3f;
        /// <summary>When above zero, each frame advances time by exactly this much (frame capture).</summary>
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get => captureDeltaTime > 0 ? (int)Math.Round(1 / captureDeltaTime) : 0; set => captureDeltaTime = value > 0 ? 1f / value : 0; }

        internal static void Begin() => s_LastFrame = realtimeSinceStartupAsDouble;
        internal static void NextFrame()
        {
            double now = realtimeSinceStartupAsDouble, real = now - s_LastFrame;
            s_LastFrame = now;
            float dt = captureDeltaTime > 0 ? captureDeltaTime : (float)Math.Min(real, maximumDeltaTime);
            if (frameCount == 0 && captureDeltaTime <= 0) dt = Math.Min(dt, 1f / 60f);
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * s_TimeScale;
            s_UnscaledTime += dt;
            s_Time += deltaTime;
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static int s_ExitCode;
        static string s_Persistent;

        static Assembly Game => Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;
        public static string productName => Game.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Game.GetName().Name;
        public static string companyName => Game.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? Game.GetName().Name;
        /// <summary>The game's Version build property, less any "+build" suffix.</summary>
        public static string version => (Game.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0").Split('+')[0];
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        /// <summary>
        /// This stub always reports WindowsPlayer, whatever the host system is, while Unity reports
        /// the platform that is actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed at local network reachability, where Unity queries the device's current
        /// connection.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>UNITY_PERSISTENT_DATA_PATH, else a folder under the user's local application data named for the product.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_Persistent != null) return s_Persistent;
                var env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                // Unity's Windows player puts this path under the LocalLow folder.
                // LocalApplicationData here is the Local folder, so saved data lands in a
                // different place than Unity's.
                var path = !string.IsNullOrEmpty(env) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), companyName, productName);
                Directory.CreateDirectory(path);
                return s_Persistent = path;
            }
        }
        /// <summary>The player's data folder: &lt;product&gt;_Data beside the executable.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");

        /// <summary>Ends the loop after the current frame; OnApplicationQuit and quitting run then.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            s_ExitCode = exitCode;
            Player.s_Quit = true;
        }
        internal static void RunQuit()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        /// <summary>
        /// Only logs the URL, where Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(condition, stack, type); } catch { }
            if (MainThreadContext.IsMainThread) { try { logMessageReceived?.Invoke(condition, stack, type); } catch { } }
        }
    }


    public partial struct RefreshRate : IEquatable<RefreshRate>, IComparable<RefreshRate>
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public bool Equals(RefreshRate o) => value == o.value;
        public int CompareTo(RefreshRate o) => value.CompareTo(o.value);
        public override string ToString() => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public partial struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public static partial class Screen
    {
        static int s_Width = 1600, s_Height = 900;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;
        static RefreshRate Hz60 => new RefreshRate { numerator = 60, denominator = 1 };

        /// <summary>Reads Unity's player arguments -screen-width, -screen-height and -screen-fullscreen.</summary>
        internal static void ReadArgs(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (!int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) continue;
                switch (args[i])
                {
                    case "-screen-width": if (v > 0) s_Width = v; break;
                    case "-screen-height": if (v > 0) s_Height = v; break;
                    case "-screen-fullscreen": s_Mode = v != 0 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; break;
                }
            }
            s_Desktop = new Resolution { width = Math.Max(1920, s_Width), height = Math.Max(1080, s_Height), refreshRateRatio = Hz60 };
        }
        static Resolution s_Desktop = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Fixed at 96, where Unity reports the monitor's DPI.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static FullScreenMode fullScreenMode { get => s_Mode; set => s_Mode = value; }
        /// <summary>The desktop's resolution.</summary>
        public static Resolution currentResolution => s_Desktop;
        public static Resolution[] resolutions
        {
            get
            {
                // A fixed list of common sizes that fit the desktop, plus the desktop size itself,
                // all at 60 Hz. Unity lists the modes the monitor reports instead. For example,
                // the default 1600x900 gives a desktop of 1920x1080 and four entries, 1280x720 up
                // to 1920x1080, with Distinct dropping the repeated desktop size.
                var sizes = new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) };
                return sizes.Where(s => s.Item1 <= s_Desktop.width && s.Item2 <= s_Desktop.height).Append((s_Desktop.width, s_Desktop.height)).Distinct()
                    .Select(s => new Resolution { width = s.Item1, height = s.Item2, refreshRateRatio = Hz60 }).ToArray();
            }
        }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        /// <summary>
        /// The refreshRate argument is ignored and no window or display changes. Only the values
        /// that width, height and fullScreenMode return are updated, unlike Unity, which switches
        /// the actual mode.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode, RefreshRate refreshRate) { s_Width = Math.Max(1, width); s_Height = Math.Max(1, height); s_Mode = mode; }
        public static void SetResolution(int width, int height, FullScreenMode mode) => SetResolution(width, height, mode, Hz60);
    }

    public partial class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.currentResolution.width;
        public int systemHeight => Screen.currentResolution.height;
    }

    public static partial class SystemInfo
    {
        public static string deviceModel => "PC";
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// Counts the memory the .NET garbage collector may use, which a heap or container limit
        /// can lower. Unity reports installed system memory.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>The headless player has no graphics device.</summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }

    public static partial class Debug
    {
        static readonly object s_Lock = new object();
        public static bool isDebugBuild => true;

        static void Write(LogType type, string message, string stack)
        {
            lock (s_Lock)
            {
                var err = Console.Error;
                err.WriteLine(type == LogType.Log ? message : type + ": " + message);
                if (type == LogType.Exception && stack.Length > 0) err.WriteLine(stack);
                err.Flush();
            }
            Application.RaiseLog(message, stack, type);
        }
        static string Stack() => new StackTrace(2, true).ToString();
        static string Text(object m) => m is null ? "Null" : m is Object o && !o ? "null" : m.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, Text(message), Stack());
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    /// <summary>Preferences kept in PlayerPrefs.json under the persistent data path; written on Save and at quit.</summary>
    public static partial class PlayerPrefs
    {
        sealed class Store { public Dictionary<string, int> ints = new(); public Dictionary<string, string> strings = new(); }
        static Store s_Store;
        static bool s_Dirty;
        static readonly object s_Lock = new object();
        /// <summary>
        /// Unity's Windows player keeps PlayerPrefs in the registry, not in a JSON file.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store != null) return s_Store;
                try { s_Store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Options) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable file, starting empty: " + e.Message); }
                return s_Store ??= new Store();
            }
        }
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        static void Remove(string key) { Data.ints.Remove(key); Data.strings.Remove(key); }
        public static void SetInt(string key, int value) { lock (s_Lock) { Remove(key); Data.ints[key] = value; s_Dirty = true; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Remove(key); Data.strings[key] = value ?? ""; s_Dirty = true; } }
        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (s_Lock) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static bool HasKey(string key) { lock (s_Lock) return Data.ints.ContainsKey(key) || Data.strings.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) { Remove(key); s_Dirty = true; } }
        public static void Save()
        {
            lock (s_Lock)
            {
                if (!s_Dirty) return;
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Data, Options));
                File.Move(tmp, FilePath, true);
                s_Dirty = false;
            }
        }
    }
}
