/*
 * A single persistent component runs the updater as a state machine and reports its progress to
 * the UI through Changed. Check runs CheckRoutine: it fetches latest.json, decides, fetches the
 * manifest and checks it against latest.json, fetches the installed version's manifest when
 * chunked files exist, hashes the folder on a worker thread, then builds and trims the diff and
 * ends in Available. Install requires that diff and manifest. It checks free disk space, makes
 * local copies, downloads in rounds, assembles chunked files and verifies every staged hash; a
 * damaged file is repaired in a later round, with at most three rounds, before Apply hands over to
 * the updater. Boot runs before the first scene to recover an unfinished update and clear staging.
 * Worker threads share only file paths and the hashing counters with the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using BrineTix.Core;

namespace BrineTix.Content
{
    /// <summary>
    /// Own-updater, the player side. Only the Windows standalone player
    /// updates itself: the editor, other platforms and a build without the
    /// updater beside it only see slamkeep-build.json and the site.
    ///
    /// A build is one folder. Its manifest lists every file with its size and
    /// SHA-256. The player reads latest.json, decides through
    /// PcUpdatePlan.Decide against its own slamkeep-build.json, reads the
    /// manifest, hashes every file already in the folder (a cache keyed by
    /// size and ticks makes the scan near-instant once installed) and moves
    /// only what differs. A file whose hash already is somewhere in the folder
    /// is copied from there instead of downloaded; big files may be built from
    /// installed pieces and downloaded chunks; the rest is downloaded from
    /// files/&lt;sha256&gt;. Every staged file's hash is checked again before
    /// the updater may swap anything.
    ///
    /// Applying is done by Slamkeep.Updater, not by this process: the player
    /// writes plan.json, starts a copy of the updater and quits. The updater
    /// writes a result this client reads on its next start (LastResult). A
    /// journal left behind means an unfinished update: the updater is started
    /// again to restore the old folder.
    ///
    /// Nothing downloads before Install is called.
    ///
    /// Development checks (editor or debug build): -pc-update-auto[-required]
    /// -pc-update-report file.jsonl -pc-update-quit, -pc-update-channel and
    /// -pc-update-url.
    /// </summary>
    public sealed class PcUpdate : MonoBehaviour
    {
        /// <summary>
        /// The single component, created by Instance and kept across scene loads.
        /// </summary>
        static PcUpdate instance;
        /// <summary>
        /// Configuration read once from a Resources text asset.
        /// </summary>
        static PcEnvironment environment;
        static PcBuildInfo own;
        /// <summary>
        /// Own may legitimately stay null, so this separate flag keeps the build file from being
        /// read twice.
        /// </summary>
        static bool ownRead;

        /// <summary>Created on demand.</summary>
        public static PcUpdate Instance {
            get {
                // A destroyed component compares false here, so a new one is created in its place.
                if (instance) return instance;
                var go = new GameObject("PC update");
                DontDestroyOnLoad(go);
                return instance = go.AddComponent<PcUpdate>();
            }
        }

        static PcEnvironment Environment {
            get {
                if (environment != null) return environment;
                try {
                    // A missing asset or unreadable JSON leaves the defaults of PcEnvironment's
                    // field initializers.
                    var res = Resources.Load<TextAsset>("AccountEnvironment");
                    environment = res ? JsonUtility.FromJson<PcEnvironment>(res.text) : new PcEnvironment();
                } catch (Exception) {
                    environment = new PcEnvironment();
                }
                return environment ?? (environment = new PcEnvironment());
            }
        }

        /// <summary>The configured Windows download address. A relative, non-https or empty address falls back to the /download/ page.</summary>
        public static string DownloadPage {
            get {
                var url = (Environment.windowsDownloadUrl ?? "").Trim();
                // A relative address, or one with an http scheme, fails this test and yields the
                // built-in page instead.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                    return "https://www.game.example/download/";
                return url;
            }
        }

        public static void OpenDownloadPage() => Application.OpenURL(DownloadPage);

        /// <summary>
        /// Command-line overrides of the channel and the base address only count in the editor or
        /// in debug builds.
        /// </summary>
        static bool Development =>
            Application.isEditor || Debug.isDebugBuild;

        static string[] Args => System.Environment.GetCommandLineArgs();
        /// <summary>
        /// A flag counts when any argument matches it exactly.
        /// </summary>
        static bool Flag(string name) => Array.IndexOf(Args, name) >= 0;

        static string Arg(string name) {
            var args = Args;
            var i = Array.IndexOf(args, name);
            // The value is the argument that follows the name: "-pc-update-channel stable" gives
            // "stable", and a name given last gives null.
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        public static string Channel {
            get {
                var value = Development ? Arg("-pc-update-channel") : null;
                if (string.IsNullOrEmpty(value)) value = Environment.windowsUpdateChannel;
                // An override or configured value that PcUpdatePlan rejects falls back to the beta
                // channel.
                return PcUpdatePlan.ValidChannel(value) ? value : "beta";
            }
        }

        static string BaseUrl {
            get {
                var arg = Development ? Arg("-pc-update-url") : null;
                // Only absolute http or https overrides count; the trailing slash is trimmed so
                // each path can be joined with a single "/".
                if (!string.IsNullOrEmpty(arg) && Uri.TryCreate(arg, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
                    return arg.TrimEnd('/');
                return ContentLocation.BaseUrl;
            }
        }

        /// <summary>Only the Windows standalone player updates itself.</summary>
        public static bool IsWindowsPlayer =>
            Application.platform == RuntimePlatform.WindowsPlayer;

        /// <summary>The folder the build runs from: the one holding the game's executable and its data folder.</summary>
        public static string InstallRoot =>
            Path.GetFullPath(Path.Combine(Application.dataPath, ".."));

        /// <summary>
        /// Staging lives inside the install root, and the downloads, chunks, hash cache, plan and
        /// updater copy all go under it.
        /// </summary>
        static string Staging => Path.Combine(InstallRoot, ".slamkeep-update");
        static string FilesFolder => Path.Combine(Staging, "files");
        static string ChunksFolder => Path.Combine(Staging, "chunks");
        static string HashesFile => Path.Combine(Staging, "hashes.json");

        /// <summary>What the installed folder is; null outside a Windows player or without slamkeep-build.json.</summary>
        public static PcBuildInfo Own {
            get {
                // The flag is set before reading, so a failed read leaves Own null for the whole
                // run.
                if (ownRead) return own;
                ownRead = true;
                if (!IsWindowsPlayer) return null;
                try {
                    var file = Path.Combine(InstallRoot, "slamkeep-build.json");
                    // Without this file Own stays null, which makes Supported false and leaves
                    // only the download page.
                    if (File.Exists(file)) own = JsonUtility.FromJson<PcBuildInfo>(File.ReadAllText(file));
                } catch (Exception error) {
                    Debug.LogWarning("[PcUpdate] slamkeep-build.json: " + error.Message);
                }
                return own;
            }
        }

        /// <summary>A Windows build that knows its version and carries its updater.</summary>
        public static bool Supported => IsWindowsPlayer && Own != null && File.Exists(Path.Combine(InstallRoot, "Slamkeep.Updater.exe"));

        /// <summary>What the last update said, read once at start when the updater left a result.</summary>
        public static PcResult LastResult { get; private set; }

        public PcUpdateState State { get; private set; }
        public string Error { get; private set; } = "";
        public PcUpdateDecision Decision { get; private set; }
        /// <summary>
        /// Set by Check or Auto and passed to Decide; it also turns an empty diff into NotReady.
        /// </summary>
        public bool Required { get; private set; }
        public PcLatest Latest { get; private set; }

        /// <summary>What the update downloads.</summary>
        public long DownloadBytes => diff?.DownloadBytes ?? 0;
        /// <summary>The size of the new build.</summary>
        public long TotalBytes => diff?.TotalBytes ?? 0;

        /// <summary>Scan progress from 0 to 1 while Hashing is the state.</summary>
        public float HashProgress { get; private set; }

        /// <summary>How much more room the disk would need, when Install found too little free; zero otherwise.</summary>
        public long MissingDiskBytes { get; private set; }

        /// <summary>The download while Downloading.</summary>
        public ContentJob Job { get; private set; }

        /// <summary>
        /// Manifest of the target version, kept after a failed install round so Install can run
        /// again.
        /// </summary>
        PcManifest manifest;
        /// <summary>
        /// Manifest of the installed version, fetched only to let UseChunks build big files from
        /// installed pieces; null means those files come whole.
        /// </summary>
        PcManifest installedManifest;
        /// <summary>
        /// Result of the last successful check. CheckRoutine clears it first, so after a failed
        /// check Install refuses to run.
        /// </summary>
        PcDiff diff;
        /// <summary>
        /// Written by Scan and HashFile on a worker thread and read by the progress loop; hashDone
        /// grows through Interlocked.
        /// </summary>
        long hashTotal, hashDone;
        /// <summary>
        /// True only while Auto drives the update, which turns Report on.
        /// </summary>
        bool auto;

        /// <summary>
        /// Available, Failed, UpToDate and NotReady are not busy, so a new Check may start from any
        /// of them.
        /// </summary>
        public bool Busy =>
            State == PcUpdateState.Checking || State == PcUpdateState.Hashing ||
            State == PcUpdateState.Downloading || State == PcUpdateState.Verifying ||
            State == PcUpdateState.Installing;

        /// <summary>State and progress changes, from the main thread.</summary>
        public event Action Changed;

        void Notify() {
            // A throwing listener is logged and swallowed, so it cannot stop a state change
            // halfway.
            try { Changed?.Invoke(); } catch (Exception error) { Debug.LogException(error); }
        }

        void Set(PcUpdateState state, string error = "") {
            State = state;
            // A null error is stored as an empty string, so Error.Length and callers never see
            // null.
            Error = error ?? "";
            if (state == PcUpdateState.Failed) Debug.LogWarning("[PcUpdate] failed: " + Error);
            else Debug.Log("[PcUpdate] " + state + (Error.Length > 0 ? ": " + Error : ""));
            Notify();
        }

        /// <summary>Before the first scene: starts the updater again while an unfinished update's journal is still on disk (it restores the old folder and relaunches the game), reads the last result and clears what an earlier update left in staging.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() {
            if (!IsWindowsPlayer) return;
            try {
                // A journal with no updater holding the folder's mutex means the apply stopped
                // midway; if an updater is running, it is still working and is left alone.
                if (File.Exists(Path.Combine(Staging, "journal.json")) && !UpdaterRunning()) {
                    Debug.LogWarning("[PcUpdate] unfinished update found: starting the updater to restore the game");
                    // The current game arguments, minus earlier update marks, are passed so the
                    // relaunch keeps them.
                    if (StartProcess(Path.Combine(InstallRoot, "Slamkeep.Updater.exe"),
                            new[] { "--recover", "--relaunch" }.Concat(GameArgs()).ToArray())) {
                        // If the updater fails to start, the game carries on and the rest of Boot
                        // still runs.
                        Application.Quit();
                        return;
                    }
                }
                var file = Path.Combine(Staging, "result.json");
                if (File.Exists(file)) {
                    // An unreadable result is ignored, and the file is deleted either way so it is
                    // reported only once.
                    try { LastResult = JsonUtility.FromJson<PcResult>(File.ReadAllText(file)); }
                    catch (Exception) { }
                    TryDelete(file);
                    if (LastResult != null) Debug.Log("[PcUpdate] last update " + LastResult.fromVersion + " -> " + LastResult.version + ": " +
                        (LastResult.ok ? "installed" : "failed (" + LastResult.error + ")" + (LastResult.rolledBack ? ", rolled back" : "")));
                }
                // Leftovers go only while no updater holds the mutex. The files and chunks folders
                // and the hash cache stay, for PruneStaged to trim after the next check.
                if (!UpdaterRunning()) {
                    foreach (var folder in new[] { "new", "backup", "updater" }) TryDeleteFolder(Path.Combine(Staging, folder));
                    TryDelete(Path.Combine(Staging, "plan.json"));
                }
                if (Own != null) Debug.Log("[PcUpdate] player " + Own.version + " (build " + Own.build + ")" + (Supported ? "" : ", no updater: the site only"));
            } catch (Exception error) {
                Debug.LogWarning("[PcUpdate] start: " + error.Message);
            }
            // Boot has already returned for anything but the Windows player, so the automatic run
            // only happens there.
            if (Development && (Flag("-pc-update-auto") || Flag("-pc-update-auto-required"))) Instance.StartCoroutine(Instance.Auto());
        }

        /// <summary>The updater holds a named mutex for this folder while it works.</summary>
        static bool UpdaterRunning() {
            try {
                // Opening succeeds only while some process has the named mutex open; the handle is
                // disposed at once, and any exception counts as not running.
                if (Mutex.TryOpenExisting(PcUpdatePlan.MutexName(InstallRoot), out var mutex)) {
                    mutex.Dispose();
                    return true;
                }
            } catch (Exception) { }
            return false;
        }

        /// <summary>This run's command line without the executable and without the marks (and their values) an earlier update added.</summary>
        static IEnumerable<string> GameArgs() {
            var args = Args;
            for (var i = 1; i < args.Length; i++) {
                // Each mark is skipped together with the value after it: [exe, -pc-updated, v, -x]
                // yields only -x.
                if (args[i] == "-pc-updated" || args[i] == "-pc-update-failed") i++;
                else yield return args[i];
            }
        }

        public void Check(bool required, int serverApi = 0, string serverRulesKey = "", string serverMap = "") {
            // A call while unsupported or busy is dropped silently, with no state change.
            if (!Supported || Busy) return;
            Required = required;
            StartCoroutine(CheckRoutine(serverApi, serverRulesKey ?? "", serverMap ?? ""));
        }

        IEnumerator CheckRoutine(int serverApi, string serverRulesKey, string serverMap) {
            // Earlier results are cleared, so a check that fails partway leaves no diff that
            // Install could act on.
            Set(PcUpdateState.Checking);
            HashProgress = 0;
            diff = null;
            manifest = null;
            installedManifest = null;
            Latest = null;
            // The base address is read once, so every request of one check goes to the same
            // server.
            var baseUrl = BaseUrl;

            byte[] latestBytes = null;
            string error = null;
            // latest.json gets one attempt with a 15-second timeout.
            yield return Get(baseUrl + "/" + PcUpdatePlan.LatestPath(Channel), 15, (bytes, e) => { latestBytes = bytes; error = e; });
            if (latestBytes == null) { Set(PcUpdateState.Failed, "latest.json: " + error); yield break; }

            PcLatest latest;
            try {
                latest = JsonUtility.FromJson<PcLatest>(Encoding.UTF8.GetString(latestBytes));
            } catch (Exception exception) {
                Set(PcUpdateState.Failed, "latest.json: " + exception.Message);
                yield break;
            }
            Latest = latest;
            Decision = PcUpdatePlan.Decide(latest, Own, Required, serverApi, serverRulesKey, serverMap);
            Debug.Log("[PcUpdate] latest " + latest?.version + " (build " + latest?.build + "), this " + Own?.version + ": " + Decision + (Required ? " (the server needs an update)" : ""));
            if (Decision == PcUpdateDecision.Invalid) { Set(PcUpdateState.Failed, "latest.json is not usable"); yield break; }
            if (Decision == PcUpdateDecision.UpToDate) { Set(PcUpdateState.UpToDate); yield break; }
            if (Decision == PcUpdateDecision.NotReady) { Set(PcUpdateState.NotReady); yield break; }
            // Any manifest path that Normalize would change or reject is refused before it is
            // joined to the base address.
            if (PcUpdatePlan.Normalize(latest.manifest) != latest.manifest) { Set(PcUpdateState.Failed, "bad manifest path"); yield break; }

            // The manifest is tried three times before the check fails.
            byte[] manifestBytes = null;
            yield return Get(baseUrl + "/" + latest.manifest, 30, (bytes, e) => { manifestBytes = bytes; error = e; }, 3);
            if (manifestBytes == null) { Set(PcUpdateState.Failed, "manifest: " + error); yield break; }
            // Hex produces lowercase digits, so latest.json has to carry the manifest hash in
            // lowercase for this comparison to pass.
            if (manifestBytes.Length != latest.manifestSize || Hex(SHA256Of(manifestBytes)) != latest.manifestSha256) {
                Set(PcUpdateState.Failed, "manifest: size or SHA-256 differs from latest.json");
                yield break;
            }
            try {
                manifest = JsonUtility.FromJson<PcManifest>(Encoding.UTF8.GetString(manifestBytes));
            } catch (Exception exception) {
                Set(PcUpdateState.Failed, "manifest: " + exception.Message);
                yield break;
            }
            var problems = PcUpdatePlan.Validate(manifest);
            // Only the first three problems go into the error text.
            if (problems.Count > 0) { Set(PcUpdateState.Failed, "manifest: " + string.Join("; ", problems.Take(3))); yield break; }
            if (manifest.version != latest.version) { Set(PcUpdateState.Failed, "manifest is of " + manifest.version + ", latest.json names " + latest.version); yield break; }

            // The installed manifest is fetched only when some file has chunks and the installed
            // version is valid and differs; failing to get it is logged and does not stop the
            // check.
            if (manifest.files.Any(file => file.chunks != null && file.chunks.Length > 0) &&
                Own != null && PcUpdatePlan.ValidVersion(Own.version) && Own.version != manifest.version) {
                byte[] installedBytes = null;
                yield return Get(baseUrl + "/" + PcUpdatePlan.ManifestPath(Own.version), 30, (bytes, e) => { installedBytes = bytes; error = e; }, 3);
                try {
                    var installed = installedBytes == null ? null : JsonUtility.FromJson<PcManifest>(Encoding.UTF8.GetString(installedBytes));
                    if (installed != null && installed.version == Own.version && PcUpdatePlan.Validate(installed).Count == 0)
                        installedManifest = installed;
                    else Debug.Log("[PcUpdate] manifest of the installed " + Own.version + " not usable (" + (installedBytes == null ? error : "invalid") + "): big files come whole");
                } catch (Exception exception) {
                    Debug.Log("[PcUpdate] manifest of the installed " + Own.version + ": " + exception.Message + "; big files come whole");
                }
            }

            Set(PcUpdateState.Hashing);
            // The root is read here on the main thread, because the worker cannot read the data
            // path.
            var root = InstallRoot;
            var scan = Task.Run(() => Scan(root));
            while (!scan.IsCompleted) {
                // Polled every 0.2 s of real time: 300 MiB hashed out of 1200 MiB shows 0.25.
                HashProgress = hashTotal > 0 ? Mathf.Clamp01((float)hashDone / hashTotal) : 0;
                Notify();
                yield return new WaitForSecondsRealtime(0.2f);
            }
            if (scan.IsFaulted) { Set(PcUpdateState.Failed, "reading the installed files: " + scan.Exception?.GetBaseException().Message); yield break; }
            HashProgress = 1;

            // Diff compares the manifest with the scanned hashes, then UseChunks moves what it can
            // into chunk-built files using the installed manifest.
            diff = PcUpdatePlan.Diff(manifest, scan.Result);
            PcUpdatePlan.UseChunks(diff, manifest, installedManifest, scan.Result);
            Debug.Log("[PcUpdate] diff to " + manifest.version + ": " + diff.Files.Count + " files (" + PcUpdatePlan.Mib(diff.ChangedBytes) + "), download " +
                PcUpdatePlan.Mib(diff.DownloadBytes) + " (" + diff.Downloads.Count + " whole files, " + diff.ChunkDownloads.Count + " chunks for " + diff.Assembled.Count + " files built from " +
                PcUpdatePlan.Mib(diff.ReusedChunkBytes) + " installed), local copies " + diff.LocalSources.Count + ", deletes " + diff.Deletes.Count +
                ", unchanged " + diff.Unchanged + " of " + manifest.files.Length + " (" + PcUpdatePlan.Mib(diff.TotalBytes) + ")");
            // Pruning runs after the new diff exists, so staged files from an earlier attempt that
            // are still needed are kept and not downloaded again.
            PruneStaged();
            // An empty diff means the folder already matches the manifest; when the server
            // required an update, that is reported as NotReady rather than UpToDate.
            if (diff.Empty) { Set(Required ? PcUpdateState.NotReady : PcUpdateState.UpToDate); yield break; }
            Set(PcUpdateState.Available);
        }

        /// <summary>Every file of the folder with its hash: cached hashes survive when size and ticks still match, everything else is read, and what was hashed becomes the next cache.</summary>
        Dictionary<string, PcLocalFile> Scan(string root) {
            // Windows paths compare without case, so the cache and the scan match entries whatever
            // their casing.
            var cached = new Dictionary<string, PcHashEntry>(StringComparer.OrdinalIgnoreCase);
            // Built from root, since the staging properties read the data path, which is main-thread only.
            var staging = Path.Combine(root, ".slamkeep-update");
            var hashesFile = Path.Combine(staging, "hashes.json");
            try {
                // An unreadable cache is dropped entirely, and every file is hashed again.
                if (File.Exists(hashesFile)) foreach (var entry in JsonUtility.FromJson<PcHashCache>(File.ReadAllText(hashesFile)).files ?? new PcHashEntry[0])
                    if (entry != null && entry.path != null) cached[entry.path] = entry;
            } catch (Exception) { cached.Clear(); }

            var paths = new List<(string path, FileInfo info)>();
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
                // Root "C:\G" and file "C:\G\Data\a.bin" give "Data/a.bin".
                var path = file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                // Paths that PcUpdatePlan marks Protected or cannot normalize are neither hashed
                // nor passed on to Diff.
                if (PcUpdatePlan.Protected(path) || PcUpdatePlan.Normalize(path) == null) continue;
                paths.Add((path, new FileInfo(file)));
            }

            hashTotal = 0;
            hashDone = 0;
            // The first pass adds up only the bytes that will really be read, so the progress bar
            // follows the actual work.
            foreach (var entry in paths) if (!(cached.TryGetValue(entry.path, out var mark) && mark.size == entry.info.Length &&
                mark.ticks == entry.info.LastWriteTimeUtc.Ticks)) hashTotal += entry.info.Length;

            var scan = new Dictionary<string, PcLocalFile>(StringComparer.OrdinalIgnoreCase);
            var fresh = new List<PcHashEntry>();
            foreach (var entry in paths) {
                var ticks = entry.info.LastWriteTimeUtc.Ticks;
                string hash;
                // A cached hash counts only when size, write ticks and hash format all still
                // match.
                if (cached.TryGetValue(entry.path, out var mark) && mark.size == entry.info.Length && mark.ticks == ticks && PcUpdatePlan.IsSha(mark.sha256)) hash = mark.sha256;
                else {
                    try { hash = HashFile(entry.info.FullName); }
                    catch (Exception) { hash = null; } // unreadable right now: no hash, never reused
                }
                // A file that could not be hashed is still reported, with its size and a null
                // hash.
                scan[entry.path] = new PcLocalFile(entry.info.Length, hash);
                // Only hashed files go into the new cache, so deleted and unreadable files drop
                // out of it.
                if (hash != null) fresh.Add(new PcHashEntry { path = entry.path, size = entry.info.Length, ticks = ticks, sha256 = hash });
            }
            try {
                Directory.CreateDirectory(staging);
                // Writing to a temp file and then moving it leaves either the old cache or the
                // complete new one; File.Move does not overwrite, so the old file is deleted
                // first.
                var temp = hashesFile + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(new PcHashCache { files = fresh.ToArray() }));
                if (File.Exists(hashesFile)) File.Delete(hashesFile);
                File.Move(temp, hashesFile);
            } catch (Exception error) {
                Debug.LogWarning("[PcUpdate] hash cache not written: " + error.Message);
            }
            return scan;
        }

        /// <summary>A file's SHA-256, counting the bytes read into the scan progress.</summary>
        string HashFile(string path) {
            // The file is opened with FileShare.ReadWrite so it can be read while another handle
            // has it open for writing; it is read in 1 MiB blocks.
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    // Interlocked is used because the main thread reads hashDone while this runs.
                    Interlocked.Add(ref hashDone, read);
                }
                // An empty final block completes the hash after the last full read.
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Only staged files and chunks the current diff still needs are kept between checks.</summary>
        void PruneStaged() {
            try {
                if (diff == null) return;
                // A staged file stays while its hash is still needed as a download, a local copy
                // or an assembled file.
                if (Directory.Exists(FilesFolder)) foreach (var file in Directory.GetFiles(FilesFolder)) {
                    var sha = StagedSha(file);
                    if (!diff.Downloads.ContainsKey(sha) && !diff.LocalSources.ContainsKey(sha) && !diff.Assembled.ContainsKey(sha)) TryDelete(file);
                }
                if (Directory.Exists(ChunksFolder)) foreach (var file in Directory.GetFiles(ChunksFolder)) {
                    // Chunks stay only while the diff still downloads them.
                    if (!diff.ChunkDownloads.ContainsKey(StagedSha(file))) TryDelete(file);
                }
            } catch (Exception) { }
        }

        static string StagedSha(string file) {
            // A staged file is named after its sha256, with a suffix while it is still being written.
            var name = Path.GetFileName(file);
            var marker = name.IndexOf('.');
            // "abc.build" gives "abc", so a half-built file is matched like the finished one; a
            // name that starts with a dot is returned whole.
            return marker > 0 ? name.Substring(0, marker) : name;
        }

        public void Install() {
            // Besides Available, a Failed state that still has a diff allows running the install
            // again, which reuses whatever is already staged.
            if (State != PcUpdateState.Available && !(State == PcUpdateState.Failed && diff != null)) return;
            StartCoroutine(InstallRoutine());
        }

        IEnumerator InstallRoutine() {
            if (diff == null || manifest == null) yield break;
            var root = InstallRoot;
            var filesFolder = FilesFolder;
            var chunksFolder = ChunksFolder;

            // Downloads, new files and built files together, with 64 MiB to spare.
            MissingDiskBytes = 0;
            try {
                // For example, 200 MiB to download, 500 MiB changed and 100 MiB assembled need 864
                // MiB free, counting the 64 MiB margin.
                var need = diff.DownloadBytes + diff.ChangedBytes + diff.Assembled.Values.Sum(assembly => assembly.size) + (64L << 20);
                var drive = new DriveInfo(Path.GetPathRoot(root));
                // If the drive cannot be read, MissingDiskBytes stays zero and the install goes
                // ahead.
                if (drive.AvailableFreeSpace < need) MissingDiskBytes = need - drive.AvailableFreeSpace;
            } catch (Exception) { }
            if (MissingDiskBytes > 0) { Set(PcUpdateState.Failed, "not enough disk space: " + PcUpdatePlan.Mib(MissingDiskBytes) + " more needed"); yield break; }

            Set(PcUpdateState.Downloading);
            string stagingError = null;
            try {
                Directory.CreateDirectory(filesFolder);
                Directory.CreateDirectory(chunksFolder);
            } catch (Exception exception) {
                stagingError = exception.Message;
            }
            if (stagingError != null) { Set(PcUpdateState.Failed, "staging folder: " + stagingError); yield break; }

            // Files the new build holds at other paths of this folder are copied, not downloaded.
            var copy = Task.Run(() => {
                foreach (var pair in diff.LocalSources) {
                    var target = Path.Combine(filesFolder, pair.Key);
                    // A copy is skipped when the target already has the size listed for the first
                    // manifest file with that hash; the copy runs on a worker while the coroutine
                    // waits frame by frame.
                    if (!File.Exists(target) || new FileInfo(target).Length != manifest.files.First(file => file.sha256 == pair.Key).size)
                        File.Copy(Path.Combine(root, pair.Value.Replace('/', '\\')), target, true);
                }
            });
            while (!copy.IsCompleted) yield return null;
            if (copy.IsFaulted) { Set(PcUpdateState.Failed, "local copy: " + copy.Exception?.GetBaseException().Message); yield break; }

            // Defaults apply when latest.json names no prefix; "/x/files" becomes the base address
            // plus "/x/files/".
            var filesPrefix = BaseUrl + "/" + (string.IsNullOrEmpty(Latest?.filesPrefix) ? "pc/files/" : Latest.filesPrefix.TrimStart('/'));
            if (!filesPrefix.EndsWith("/", StringComparison.Ordinal)) filesPrefix += "/";
            var chunkPrefix = BaseUrl + "/" + (string.IsNullOrEmpty(Latest?.chunksPrefix) ? "pc/chunks/" : Latest.chunksPrefix.TrimStart('/'));
            if (!chunkPrefix.EndsWith("/", StringComparison.Ordinal)) chunkPrefix += "/";

            // The loop ends through Apply or a failure; a repair round at attempt 2 fails, so
            // there are at most three rounds.
            for (var attempt = 0; ; attempt++) {
                var names = new Dictionary<string, string>();
                // Maps each hash to the first path that has it, for readable job and log names.
                foreach (var file in manifest.files) if (!names.ContainsKey(file.sha256)) names[file.sha256] = file.path;

                // Files served whole, each under its sha256.
                var downloads = diff.Downloads.Select(pair => new ContentBundle {
                    Url = filesPrefix + pair.Key,
                    File = Path.Combine(filesFolder, pair.Key),
                    Name = names[pair.Key] + " (" + pair.Key.Substring(0, 12) + ")",
                    Hash = pair.Key, Size = pair.Value
                }).ToList();

                // Chunks of the files built here; each is named after the first
                // file that needs it.
                var chunkOwner = new Dictionary<string, string>();
                foreach (var assembly in diff.Assembled.Values)
                    foreach (var piece in assembly.Pieces)
                        if (piece.local == null && !chunkOwner.ContainsKey(piece.sha256)) chunkOwner[piece.sha256] = assembly.path;
                downloads.AddRange(diff.ChunkDownloads.Select(pair => new ContentBundle {
                    Url = chunkPrefix + pair.Key,
                    File = Path.Combine(chunksFolder, pair.Key),
                    Name = (chunkOwner.TryGetValue(pair.Key, out var owner) ? owner : "chunk") + " (chunk " + pair.Key.Substring(0, 12) + ")",
                    Hash = pair.Key, Size = pair.Value
                }));

                // Detaching first keeps a listener from piling up on the finished job of the
                // previous round.
                if (Job != null) Job.Changed -= JobChanged;
                // The byte count from the first enqueue of this round. A failed job that still
                // moved forward since then is queued again, and one that made no progress ends the
                // install.
                long before = -1;
                while (true) {
                    Job = ContentDownloader.Instance.Enqueue("pc-update", downloads, background: false, allowMobileData: true, paused: false);
                    Job.Changed += JobChanged;
                    Notify();
                    if (before < 0) before = Job.DoneBytes;
                    while (!Job.Finished) yield return null;
                    Job.Changed -= JobChanged;
                    if (Job.State == ContentJobState.Done) break;
                    Job.Recount();
                    // The failed job is compared only after Recount has run on it.
                    if (Job.State == ContentJobState.Failed && Job.DoneBytes > before) {
                        Debug.Log("[PcUpdate] download continues after errors: " + PcUpdatePlan.Mib(Job.DoneBytes) + " of " + PcUpdatePlan.Mib(Job.TotalBytes));
                        before = Job.DoneBytes;
                        continue;
                    }
                    Set(PcUpdateState.Failed, Job.Error.Length > 0 ? Job.Error : "download " + Job.State);
                    yield break;
                }
                // Listens to the finished job again until the next round detaches it.
                Job.Changed += JobChanged;

                Set(PcUpdateState.Verifying);
                // Building runs on a worker thread; files whose built copy already has the right
                // size are skipped there.
                if (diff.Assembled.Count > 0) {
                    var assemblies = diff.Assembled.Values.ToList();
                    var assemble = Task.Run(() => Assemble(assemblies, root, filesFolder, chunksFolder));
                    while (!assemble.IsCompleted) yield return null;
                    if (assemble.IsFaulted) { Set(PcUpdateState.Failed, "building files from chunks: " + assemble.Exception?.GetBaseException().Message); yield break; }
                    if (assemble.Result.Count > 0) {
                        foreach (var entry in assemble.Result) {
                            var sha = entry.Item1;
                            var damaged = entry.Item2;
                            // When an installed piece was at fault, every piece is downloaded
                            // instead. A bad chunk was already deleted by Assemble and is fetched
                            // again, since ChunkDownloads still lists it.
                            if (damaged) PcUpdatePlan.DownloadAllPieces(diff, sha);
                            Debug.LogWarning("[PcUpdate] " + (names.TryGetValue(sha, out var path) ? path : sha) + " could not be built: " +
                                (damaged ? "every piece is downloaded" : "the damaged chunk is fetched again"));
                        }
                        // Three rounds that leave unbuilt files end the install.
                        if (attempt >= 2) { Set(PcUpdateState.Failed, "files could not be built from chunks (" + assemble.Result.Count + ")"); yield break; }
                        Set(PcUpdateState.Downloading);
                        continue;
                    }
                }

                // Every file this install stages must be in the files folder under its own hash.
                var needed = diff.Downloads.Keys.Concat(diff.LocalSources.Keys).Concat(diff.Assembled.Keys).ToList();
                var verify = Task.Run(() => needed.Where(sha => {
                    // A missing file, a different hash or a read error each counts as damaged.
                    try { return !File.Exists(Path.Combine(filesFolder, sha)) || HashFile(Path.Combine(filesFolder, sha)) != sha; }
                    catch (Exception) { return true; }
                }).ToList());
                while (!verify.IsCompleted) yield return null;
                if (verify.IsFaulted) { Set(PcUpdateState.Failed, "verify: " + verify.Exception?.GetBaseException().Message); yield break; }

                // Chunks are no longer needed once every staged file verifies.
                if (verify.Result.Count == 0) { TryDeleteFolder(chunksFolder); yield return Apply(); yield break; }
                foreach (var sha in verify.Result) {
                    TryDelete(Path.Combine(filesFolder, sha));
                    // An assembled file that fails verification is rebuilt from downloaded pieces
                    // only.
                    if (diff.Assembled.ContainsKey(sha)) PcUpdatePlan.DownloadAllPieces(diff, sha);
                    // A local copy that fails it is downloaded next round: its installed source no
                    // longer holds that content.
                    if (diff.LocalSources.Remove(sha)) diff.DownloadBytes += diff.Downloads[sha] = manifest.files.First(file => file.sha256 == sha).size;
                    Debug.LogWarning("[PcUpdate] damaged download " + (names.TryGetValue(sha, out var path) ? path : sha) + ": fetched again");
                }
                if (attempt >= 2) { Set(PcUpdateState.Failed, "downloaded files are damaged (" + verify.Result.Count + ")"); yield break; }
                Set(PcUpdateState.Downloading);
            }
        }

        void JobChanged(ContentJob job) => Notify();

        // Builds files from installed pieces and downloaded chunks, off the
        // main thread. Returns the sha256 of every file that could not be
        // built, and whether an installed piece rather than a chunk was at fault.
        static List<(string, bool)> Assemble(List<PcAssembly> assemblies, string root, string files, string chunks) {
            var failed = new List<(string, bool)>();
            foreach (var assembly in assemblies) {
                var output = Path.Combine(files, assembly.sha256);
                var temp = output + ".build";
                // A built output that already has the right size is left alone; verification
                // checks its hash afterwards.
                try { if (File.Exists(output) && new FileInfo(output).Length == assembly.size) continue; } catch (Exception) { }
                // One open stream per installed file, shared by all of its pieces and closed in
                // the finally block.
                var locals = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
                string problem = null;
                bool local = false;
                try {
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (var sha = SHA256.Create()) {
                        var buffer = new byte[0];
                        foreach (var piece in assembly.Pieces) {
                            // The buffer only grows, so it ends up the size of the largest piece.
                            if (buffer.Length < piece.size) buffer = new byte[piece.size];
                            var n = (int)piece.size;
                            if (piece.local != null) {
                                // local stays true while an installed piece is opened and read, so
                                // an exception there blames the installed file; it resets once the
                                // read succeeds.
                                local = true;
                                if (!locals.TryGetValue(piece.local, out var stream2))
                                    locals[piece.local] = stream2 = new FileStream(Path.Combine(root, piece.local.Replace('/', '\\')), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
                                stream2.Position = piece.offset;
                                if (!ReadAll(stream2, buffer, n)) { problem = piece.local + " is shorter than its manifest"; break; }
                                local = false;
                            } else {
                                var bundle = Path.Combine(chunks, piece.sha256);
                                bool fetched;
                                using (var stream2 = new FileStream(bundle, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    fetched = stream2.Length == n && ReadAll(stream2, buffer, n);
                                // A chunk of the wrong size is deleted, so the next round
                                // downloads it again.
                                if (!fetched) { problem = "chunk " + piece.sha256.Substring(0, 12) + " has a wrong size"; TryDelete(bundle); break; }
                            }
                            // Each piece's hash is checked before it is written. A bad installed
                            // piece marks the failure as local, and a bad chunk is deleted for
                            // another download.
                            if (Hex(sha.ComputeHash(buffer, 0, n)) != piece.sha256) {
                                problem = (piece.local != null ? piece.local + " at " + piece.offset : "chunk " + piece.sha256.Substring(0, 12)) + ": hash differs";
                                local = piece.local != null;
                                if (local) break;
                                TryDelete(Path.Combine(chunks, piece.sha256));
                                break;
                            }
                            stream.Write(buffer, 0, n);
                        }
                    }
                } catch (Exception exception) {
                    problem = exception.Message;
                } finally {
                    foreach (var stream2 in locals.Values) stream2.Dispose();
                }
                if (problem == null) {
                    // The temp file takes the output's place only after every piece was written;
                    // the ".build" suffix maps back to the same hash in StagedSha.
                    TryDelete(output);
                    try { File.Move(temp, output); } catch (Exception exception) { problem = exception.Message; }
                }
                // Reports the hash and whether an installed piece was to blame, so InstallRoutine
                // can pick the repair.
                if (problem != null) { TryDelete(temp); Debug.LogWarning("[PcUpdate] building " + assembly.path + ": " + problem); failed.Add((assembly.sha256, local)); }
            }
            return failed;
        }

        static bool ReadAll(Stream stream, byte[] buffer, int size) {
            // Loops because Read may return fewer bytes than asked; false means the stream ended
            // before size bytes.
            int total = 0, read;
            while (total < size && (read = stream.Read(buffer, total, size - total)) > 0) total += read;
            return total == size;
        }

        /// <summary>Writes the plan and a copy of the updater into staging, starts that copy and quits; the updater waits for this process before it swaps the folder and relaunches the game with the same arguments.</summary>
        IEnumerator Apply() {
            Set(PcUpdateState.Installing);
            var planFile = Path.Combine(Staging, "plan.json");
            var updaterFolder = Path.Combine(Staging, "updater");
            var updater = Path.Combine(updaterFolder, "Slamkeep.Updater.exe");
            string planError = null;
            try {
                // The plan carries this process's id, so the updater can wait for it, and the
                // arguments to relaunch with.
                var plan = PcUpdatePlan.Plan(diff, manifest, Own?.version, System.Diagnostics.Process.GetCurrentProcess().Id, GameArgs().ToArray());
                File.WriteAllText(planFile, JsonUtility.ToJson(plan));
                Directory.CreateDirectory(updaterFolder);
                // The updater runs from a copy in staging, leaving the installed executable free
                // to be replaced.
                File.Copy(Path.Combine(InstallRoot, "Slamkeep.Updater.exe"), updater, true);
            } catch (Exception error) {
                planError = error.Message;
            }
            if (planError != null) { Set(PcUpdateState.Failed, "plan: " + planError); yield break; }
            Report();
            yield return new WaitForSecondsRealtime(0.5f);
            // A failed start leaves the game running in the Failed state, with the plan still on
            // disk.
            if (!StartProcess(updater, new[] { "--apply", planFile })) {
                Set(PcUpdateState.Failed, "the updater did not start");
                yield break;
            }
            Debug.Log("[PcUpdate] the updater installs " + manifest.version + "; quitting");
            Application.Quit();
        }

        static bool StartProcess(string exe, string[] arguments) {
            try {
                // Each argument is quoted on its own, and they are joined with spaces; there is no
                // shell and no window, and the working folder is the install root.
                var info = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", arguments.Select(Quote))) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = InstallRoot
                };
                // Only the handle is disposed; the started process keeps running.
                System.Diagnostics.Process.Start(info)?.Dispose();
                return true;
            } catch (Exception error) {
                Debug.LogWarning("[PcUpdate] could not start " + exe + ": " + error.Message);
                return false;
            }
        }

        /// <summary>One argument as the Windows command line parser reads it back.</summary>
        static string Quote(string value) {
            // A non-empty value without spaces, tabs or quotes is returned as it is; an empty
            // value becomes "".
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            var text = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value) {
                if (c == '\\') backslashes++;
                else if (c == '"') {
                    // Backslashes before a quote are doubled and one more escapes the quote: a\"b
                    // becomes "a\\\"b".
                    text.Append('\\', backslashes * 2 + 1);
                    backslashes = 0;
                    text.Append('"');
                } else {
                    text.Append('\\', backslashes);
                    backslashes = 0;
                    text.Append(c);
                }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: a b\
            // becomes "a b\\".
            text.Append('\\', backslashes * 2).Append('"');
            return text.ToString();
        }

        // Development runs: check and install without asking, as the command
        // line says, reporting each step.
        IEnumerator Auto() {
            auto = true;
            yield return new WaitForSecondsRealtime(0.5f);
            if (!Supported) { Report("unsupported"); Quit(); yield break; }
            // A run started after a failed update reports and stops instead of trying again.
            if (Arg("-pc-update-failed") != null) { Report("after-failure"); Quit(); yield break; }

            int api = 0;
            string rules = "", map = "";
            if (Flag("-pc-update-auto-required")) {
                AccountClient account = null;
                // Waits up to 45 seconds of real time for an AccountClient that says the server
                // needs an update.
                var until = Time.realtimeSinceStartup + 45;
                while (Time.realtimeSinceStartup < until && (account == null || !account.UpdateRequired)) {
                    if (account == null) account = FindAnyObjectByType<AccountClient>();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Without that signal the required run reports and stops without checking.
                if (account == null || !account.UpdateRequired) { Report("server-did-not-require"); Quit(); yield break; }
                Required = true;
                api = account.ServerApiVersion;
                rules = account.ServerRulesKey;
                map = account.ServerMapVersion;
                Debug.Log("[PcUpdate] the server needs an update (api " + api + ")");
            }

            while (Busy) yield return null;
            // Runs only after any check already in progress has finished.
            yield return CheckRoutine(api, rules, map);
            if (State != PcUpdateState.Available) { Report(); Quit(); yield break; }

            Report();
            yield return InstallRoutine();
            // A successful install quits inside Apply, so only a failure is reported here.
            if (State == PcUpdateState.Failed) { Report(); Quit(); }
        }

        void Quit() { if (Flag("-pc-update-quit")) Application.Quit(); }

        /// <summary>The development test trail: one JSON line per observed point, appended to the file the command line names.</summary>
        void Report(string state = null) {
            if (!auto) return;
            var file = Arg("-pc-update-report");
            if (string.IsNullOrEmpty(file)) return;
            var report = new PcUpdateReport {
                at = DateTime.UtcNow.ToString("o"),
                own = Own?.version ?? "",
                state = state ?? State.ToString(),
                decision = Decision.ToString(),
                latest = Latest?.version ?? "",
                error = Error,
                lastResult = LastResult == null ? "" : (LastResult.ok ? "ok" : "failed" + (LastResult.rolledBack ? "-rolledback" : "")) + ":" + LastResult.error,
                updatedFrom = Arg("-pc-updated") != null ? "updated" : Arg("-pc-update-failed") != null ? "failed" : "",
                downloadBytes = diff?.DownloadBytes ?? 0,
                changedBytes = diff?.ChangedBytes ?? 0,
                totalBytes = diff?.TotalBytes ?? 0,
                reusedChunkBytes = diff?.ReusedChunkBytes ?? 0,
                changedFiles = diff?.Files.Count ?? 0,
                deletes = diff?.Deletes.Count ?? 0,
                localCopies = diff?.LocalSources.Count ?? 0,
                downloads = diff?.Downloads.Count ?? 0,
                assembled = diff?.Assembled.Count ?? 0,
                chunkDownloads = diff?.ChunkDownloads.Count ?? 0
            };
            try { File.AppendAllText(file, JsonUtility.ToJson(report) + "\n"); }
            catch (Exception error) { Debug.LogWarning("[PcUpdate] report: " + error.Message); }
        }

        /// <summary>One small file into memory, tried up to the given number of times unless the server answers 404.</summary>
        static IEnumerator Get(string url, int timeout, Action<byte[], string> done, int attempts = 1) {
            string lastError = null;
            for (var attempt = 0; attempt < attempts; attempt++) {
                // Waits 2 s before the second attempt and 3 s before the third.
                if (attempt > 0) yield return new WaitForSecondsRealtime(1 + attempt);
                using (var request = UnityWebRequest.Get(url)) {
                    request.timeout = timeout;
                    request.redirectLimit = 3;
                    request.SetRequestHeader("Cache-Control", "no-cache");
                    yield return request.SendWebRequest();
                    // Only a successful request with status 200 counts; other 2xx answers count as
                    // failures.
                    if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200) {
                        done(request.downloadHandler.data, null);
                        yield break;
                    }
                    lastError = request.result != UnityWebRequest.Result.Success && !string.IsNullOrEmpty(request.error)
                        ? request.error + (request.responseCode > 0 ? " (HTTP " + request.responseCode + ")" : "")
                        : "HTTP " + request.responseCode;
                    // A 404 stops retrying, since the file is not there.
                    if (request.responseCode == 404) break;
                }
            }
            // Called once when every attempt has failed; on success the callback ran earlier and
            // the routine returned.
            done(null, lastError);
        }

        static byte[] SHA256Of(byte[] data) {
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        static string Hex(byte[] bytes) {
            var text = new StringBuilder(bytes.Length * 2);
            // Lowercase hex, the form every hash comparison in this class uses.
            foreach (var b in bytes) text.Append(b.ToString("x2"));
            return text.ToString();
        }

        static void TryDelete(string file) {
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
        }

        static void TryDeleteFolder(string folder) {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (Exception) { }
        }
    }
}
