using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrineTix.Diagnostics
{
    /// <summary>
    /// By default reporting is on and includes background kills, but is off in the editor.
    /// </summary>
    [Serializable] public sealed class ErrorReportingSettings
    {
        public bool inEditor;
        public bool enabled = true;
        public bool reportBackgroundKills = true;
    }

    [Serializable] public sealed class ErrorReport
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string reportId = "";
        public string occurredAt = "";
        public string build = "";
        public string scene = "";
        public double uptime;
        public FeedbackDevice device = new FeedbackDevice();

        public string sessionId = "";
        public string launchVersion = "";
        public string kind = "";
        public string fingerprint = "";
        public string title = "";
        public string message = "";
        public string stack = "";
        public string log = "";
        /// <summary>
        /// Starts at 1, counting the occurrence the report itself records.
        /// </summary>
        public int repeats = 1;
        public bool background;
    }

    /// <summary>Record of a session's state, used to tell how the previous session ended.</summary>
    [Serializable] public sealed class ErrorSessionMarker
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string state = "";
        public string sessionId = "";
        public string appVersion = "";
        public string build = "";
        public string startedAt = "";
        public string beatAt = "";
        public double uptime;
        public bool background;
        public long beats;
        public string scene = "";
        public string screen = "";
        public string match = "";
        public string lastErrorTitle = "";
        public string lastErrorFingerprint = "";
    }

    /// <summary>Answer to POST /api/errors: one line a report, status stored, repeated or invalid;
    /// anything else, or no line, keeps the report for later.</summary>
    [Serializable] public sealed class ErrorReply
    {
        public ErrorResultLine[] results;
    }

    [Serializable] public sealed class ErrorResultLine
    {
        public string reportId = "";
        public string status = "";
    }

    /// <summary>
    /// Errors, exceptions and failed asserts from Unity's log, kept as one JSON file a report under
    /// the persistent data path until ErrorReporterPump has them stored by the server. A repeat of
    /// a fingerprint already reported this session is only counted, and the count goes out as a
    /// report of its own every FlushRepeats. A session marker beside the reports tells, at the next
    /// start, that a session ended without a clean exit: a crash, or a kill while in the background.
    /// The log callback may run on any thread, so it only queues; everything else runs on the main
    /// thread, called by the pump.
    /// </summary>
    public static class ErrorReporter
    {
        private const string SettingsResource = "ErrorReportingSettings";
        private const int MaxReports = 50;
        private const int LogBytes = 8000;
        private const double BeatSeconds = 5;

        /// <summary>Names the screen on show, for reports and the session marker.</summary>
        public static Func<string> ScreenContext;

        private sealed class Captured
        {
            public string kind, message, stack, occurredAt;
            public double uptime;
            public bool background;
        }

        private static readonly ConcurrentQueue<Captured> pending = new ConcurrentQueue<Captured>();
        /// <summary>Per fingerprint: the first report of this session and the repeats not yet sent.</summary>
        private static readonly Dictionary<string, KeyValuePair<ErrorReport, int>> seen = new Dictionary<string, KeyValuePair<ErrorReport, int>>();
        private static readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        private static ErrorSessionMarker marker;
        private static ErrorSessionMarker previous;
        private static volatile bool background;
        private static double nextBeat;
        private static string scene = "", screen = "", match = "";

        private static string Folder => Path.Combine(Application.persistentDataPath, "errors");
        private static string MarkerFile => Path.Combine(Folder, "session.marker");
        private static string Build => Debug.isDebugBuild ? "development" : "release";
        private static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (marker != null) return;
            ErrorReportingSettings settings = null;
            try
            {
                TextAsset asset = Resources.Load<TextAsset>(SettingsResource);
                if (asset) settings = JsonUtility.FromJson<ErrorReportingSettings>(asset.text);
            }
            catch (Exception) { }
            settings = settings ?? new ErrorReportingSettings();
            if (!settings.enabled || Application.isEditor && !settings.inEditor) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // The previous session's marker still says running: it never reached MarkCleanExit.
                // Its report is made by the first ProcessPending, once the game can describe the
                // device.
                var last = File.Exists(MarkerFile) ? JsonUtility.FromJson<ErrorSessionMarker>(File.ReadAllText(MarkerFile)) : null;
                if (last != null && last.state == "running" && (!last.background || settings.reportBackgroundKills)) previous = last;
            }
            catch (Exception) { }
            clock.Start();
            marker = new ErrorSessionMarker
            {
                state = "running", sessionId = Guid.NewGuid().ToString("N"), appVersion = Application.version,
                build = Build, startedAt = Now()
            };
            try { Beat(true); } catch (Exception) { }
            Application.logMessageReceivedThreaded += Receive;
        }

        private static void Receive(string message, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            pending.Enqueue(new Captured
            {
                kind = type == LogType.Exception ? "exception" : type == LogType.Assert ? "assert" : "error",
                message = message ?? "", stack = stackTrace ?? "", occurredAt = Now(),
                uptime = clock.Elapsed.TotalSeconds, background = background
            });
        }

        /// <summary>Reads what only the main thread may read, for the reports and the marker.</summary>
        public static void RefreshContext()
        {
            if (marker == null) return;
            try { scene = SceneManager.GetActiveScene().name ?? ""; } catch (Exception) { scene = ""; }
            try { screen = ScreenContext?.Invoke() ?? ""; } catch (Exception) { screen = ""; }
            try { match = Clip(AccountClient.FeedbackMatch?.Invoke() ?? "", 200); } catch (Exception) { match = ""; }
        }

        /// <summary>Turns the captured log entries into reports on disk, and the previous session's
        /// unclean end into one.</summary>
        public static void ProcessPending()
        {
            if (marker == null) return;
            if (previous != null)
            {
                var last = previous;
                previous = null;
                string kind = last.background ? "background_kill" : "crash";
                var device = AccountClient.CollectDevice(last.screen, true);
                device.match = last.match;
                Store(new ErrorReport
                {
                    reportId = NewId(), occurredAt = last.beatAt, build = last.build, scene = last.scene,
                    uptime = last.uptime, device = device, sessionId = last.sessionId, launchVersion = last.appVersion,
                    kind = kind, fingerprint = Fingerprint(kind, last.screen, last.lastErrorFingerprint),
                    title = last.background ? "Session killed in the background" : "Session ended without a clean exit",
                    message = "Last beat " + last.beatAt + " after " + last.beats + " beats, started " + last.startedAt
                        + ", screen " + last.screen + (!string.IsNullOrEmpty(last.lastErrorTitle) ? ", last error: " + last.lastErrorTitle : ""),
                    background = last.background
                });
            }
            while (pending.TryDequeue(out var entry))
            {
                string title = Clip(RuntimeLogBuffer.Scrub(FirstLine(entry.message)), 200);
                string fingerprint = Fingerprint(entry.kind, Normalize(title), StackHead(entry.stack));
                if (seen.TryGetValue(fingerprint, out var known))
                {
                    seen[fingerprint] = new KeyValuePair<ErrorReport, int>(known.Key, known.Value + 1);
                    continue;
                }
                var report = new ErrorReport
                {
                    reportId = NewId(), occurredAt = entry.occurredAt, build = Build, scene = scene, uptime = entry.uptime,
                    device = AccountClient.CollectDevice(screen, true), sessionId = marker.sessionId,
                    launchVersion = marker.appVersion, kind = entry.kind, fingerprint = fingerprint, title = title,
                    message = Clip(RuntimeLogBuffer.Scrub(entry.message), 4000),
                    stack = Clip(RuntimeLogBuffer.Scrub(entry.stack), 8000),
                    log = RuntimeLogBuffer.Snapshot(LogBytes), background = entry.background
                };
                seen[fingerprint] = new KeyValuePair<ErrorReport, int>(report, 0);
                marker.lastErrorTitle = title;
                marker.lastErrorFingerprint = fingerprint;
                Store(report);
            }
        }

        /// <summary>Writes the session marker, every BeatSeconds or at once when forced.</summary>
        public static void Beat(bool force)
        {
            if (marker == null) return;
            double now = clock.Elapsed.TotalSeconds;
            if (!force && now < nextBeat) return;
            nextBeat = now + BeatSeconds;
            marker.beatAt = Now();
            marker.uptime = now;
            marker.beats++;
            marker.scene = scene;
            marker.screen = screen;
            marker.match = match;
            Write(MarkerFile, JsonUtility.ToJson(marker));
        }

        /// <summary>Each fingerprint seen again since the last flush goes out as a copy of its first
        /// report carrying the count.</summary>
        public static void FlushRepeats()
        {
            if (marker == null) return;
            foreach (var fingerprint in seen.Keys.ToList())
            {
                var known = seen[fingerprint];
                if (known.Value == 0) continue;
                seen[fingerprint] = new KeyValuePair<ErrorReport, int>(known.Key, 0);
                var copy = JsonUtility.FromJson<ErrorReport>(JsonUtility.ToJson(known.Key));
                copy.reportId = NewId();
                copy.occurredAt = Now();
                copy.uptime = clock.Elapsed.TotalSeconds;
                copy.background = background;
                copy.log = "";
                copy.repeats = known.Value;
                Store(copy);
            }
        }

        public static void SetBackground(bool paused)
        {
            if (marker == null) return;
            // A kill in the background comes without warning, so the counts are kept first.
            if (paused) FlushRepeats();
            background = paused;
            marker.background = paused;
            Beat(true);
        }

        public static void MarkCleanExit()
        {
            if (marker == null) return;
            ProcessPending();
            FlushRepeats();
            marker.state = "clean";
            Beat(true);
        }

        /// <summary>The oldest reports, at most max, as the body {"reports":[...]}; files names
        /// them for Delete. A report that no longer reads is dropped.</summary>
        public static string NextBatch(int max, out List<string> files)
        {
            files = new List<string>();
            if (marker == null || !Directory.Exists(Folder)) return "";
            var body = new StringBuilder("{\"reports\":[");
            foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(File.GetLastWriteTimeUtc))
            {
                if (files.Count >= max) break;
                string json;
                try { json = File.ReadAllText(file); }
                catch (IOException) { continue; }
                ErrorReport report = null;
                try { report = JsonUtility.FromJson<ErrorReport>(json); } catch (ArgumentException) { }
                if (report == null || ReportIdOf(file) != report.reportId) { Delete(file); continue; }
                if (files.Count > 0) body.Append(',');
                body.Append(json);
                files.Add(file);
            }
            return body.Append("]}").ToString();
        }

        public static string ReportIdOf(string file) => Path.GetFileNameWithoutExtension(file);

        public static void Delete(string file)
        {
            try { File.Delete(file); } catch (Exception) { }
        }

        private static void Store(ErrorReport report)
        {
            try
            {
                // A full folder takes nothing more until the server has taken some.
                if (Directory.GetFiles(Folder, "*.json").Length >= MaxReports) return;
                Write(Path.Combine(Folder, report.reportId + ".json"), JsonUtility.ToJson(report));
            }
            catch (Exception) { }
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Folder);
            // Written aside and moved over, so a kill mid-write leaves the old file whole.
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        private static string Clip(string value, int limit) => value.Length > limit ? value.Substring(0, limit) + "…" : value;

        private static string FirstLine(string value)
        {
            int end = value.IndexOfAny(new[] { '\r', '\n' });
            return (end < 0 ? value : value.Substring(0, end)).Trim();
        }

        /// <summary>Numbers differ between repeats of one fault (ids, indices, sizes), so they do not
        /// count for the fingerprint.</summary>
        private static string Normalize(string value) => new string(value.Select(c => char.IsDigit(c) ? '#' : c).ToArray());

        private static string StackHead(string stack) =>
            string.Join("\n", stack.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3));

        private static string Fingerprint(params string[] parts)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }
}
