/*
 * Keeps the Addressables remote content catalog current at startup. Before the manager starts, it
 * deletes cached catalogs that the policy rejects. It then initializes Addressables, fetches the
 * remote hash with a bounded wait and compares it with the loaded one. A newer catalog is
 * downloaded to a temporary file and loaded once in throwaway locators, which checks it and reads
 * its bundle sets. If this run has already loaded bundles that the new catalog changes, the update
 * is cached for the next start; otherwise Addressables switches now. Most outcomes write a marker
 * holding the hash and the core bundle names, which the guard reads at the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.Initialization;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BrineTix.Content
{
    /// <summary>
    /// Holds its state in static members, so callers read Status, Detail, CurrentHash, FromCache
    /// and Requeued after InitializeAsync has finished.
    /// </summary>
    public static class ContentCatalog
    {
        /// <summary>
        /// Timeout for downloading the catalog binary; DownloadFile stops waiting one second after
        /// this.
        /// </summary>
        public const int CatalogSeconds = 20;
        /// <summary>
        /// Checking and Updating are passing states; every path through CheckAndUpdate ends in one
        /// of the others, and NotStarted remains when initialization fails.
        /// </summary>
        public enum State { NotStarted, Checking, Updating, LocalOnly, Offline, UpToDate, Updated, Deferred, Failed }
        public static State Status { get; private set; } = State.NotStarted;
        public static string Detail { get; private set; } = "";
        /// <summary>
        /// Trimmed hash of the catalog in use; it is replaced only after a successful switch.
        /// </summary>
        public static string CurrentHash { get; private set; } = "";
        /// <summary>
        /// True when the loaded catalog is the cached remote copy, or after a switch whose result
        /// loads at the next start.
        /// </summary>
        public static bool FromCache { get; private set; }

        /// <summary>
        /// Evaluated at each access: the Addressables cache directory under the app's persistent
        /// data path.
        /// </summary>
        static string CacheFolder => AddressablesRuntimeProperties.EvaluateString("{UnityEngine.Application.persistentDataPath}/com.unity.addressables");
        /// <summary>
        /// Lives under ContentCache.Root rather than the Addressables cache, so dropping cached
        /// catalogs does not remove it.
        /// </summary>
        static string MarkerPath => Path.Combine(ContentCache.Root, MarkerName);
        const string MarkerName = "catalog-state.json";

        /// <summary>
        /// Timeout for fetching the small remote hash file.
        /// </summary>
        public const int CheckSeconds = 8;
        public const int CoreWaitSeconds = 20;
        /// <summary>
        /// Shared job id, so EnsureCore and Defer enqueue the same core download.
        /// </summary>
        public const string CoreJobId = "core:catalog";

        /// <summary>
        /// Messages appear only in development builds.
        /// </summary>
        static void Log(string text) { if (ContentLocation.Development) Debug.Log("[Content] catalog " + text); }

        // Before any Addressables manager reads the cache: drops the cached
        // catalogs the policy rejects, with no network.
        internal static void GuardCachedCatalog()
        {
            // Any I/O error stops the loop with a warning; catalogs not yet visited are kept.
            try
            {
                var folder = CacheFolder;
                if (!Directory.Exists(folder)) return;
                var marker = ReadMarker();
                // Each cached catalog is judged by its hash text, whether a marker exists, the
                // marker's hash and core names, and whether each named core file exists under the
                // content cache root.
                foreach (var hash in Directory.GetFiles(folder, "catalog_*.hash"))
                {
                    var reason = ContentCatalogPolicy.DropReason(SafeRead(hash),
                        marker != null, marker?.hash, marker?.core, n => File.Exists(Path.Combine(ContentCache.Root, n)));
                    // A null reason means the policy keeps this catalog.
                    if (reason == null) continue;
                    // Deletes the .hash, .bin and .json siblings so that Addressables finds no
                    // cached catalog; each deletion fails on its own without stopping the others.
                    foreach (var ext in new[] { ".hash", ".bin", ".json" })
                        try { File.Delete(Path.ChangeExtension(hash, ext)); } catch (Exception) { }
                    Log("cache " + Path.GetFileName(hash) + " dropped (" + reason + "): the built-in catalog is used until the next check");
                }
            }
            catch (Exception exception) { Debug.LogWarning("[Content] catalog guard: " + exception.Message); }
        }

        /// <summary>
        /// Returns "" when the file cannot be read; trimming lets a trailing newline still compare
        /// equal.
        /// </summary>
        static string SafeRead(string path) { try { return File.ReadAllText(path).Trim(); } catch (Exception) { return ""; } }

        /// <summary>
        /// JsonUtility needs [Serializable] and public fields; fields missing from the JSON keep
        /// these defaults.
        /// </summary>
        [Serializable] sealed class Marker { public string hash = ""; public string[] core = new string[0]; }
        static Marker ReadMarker()
        {
            // Null both when the file is absent and when it does not parse, so the guard treats a
            // broken marker like no marker.
            try { return File.Exists(MarkerPath) ? JsonUtility.FromJson<Marker>(File.ReadAllText(MarkerPath)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes to a .tmp file and then moves it into place, so an interrupted write never leaves
        /// a truncated marker. Errors only log a warning.
        /// </summary>
        static void WriteMarker(string hash, IEnumerable<string> core)
        {
            try
            {
                Directory.CreateDirectory(ContentCache.Root);
                // A null hash becomes "" and a null core list becomes an empty array; the list is
                // copied into a new array.
                var marker = new Marker { hash = (hash ?? "").Trim(), core = core == null ? new string[0] : new List<string>(core).ToArray() };
                var temporary = MarkerPath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(marker));
                // File.Move throws when the destination exists, so the old marker is removed
                // first.
                if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
                File.Move(temporary, MarkerPath);
            }
            catch (Exception exception) { Debug.LogWarning("[Content] catalog marker: " + exception.Message); }
        }

        // The packs queued again by the last update: locale codes and "hd".
        public static readonly List<string> Requeued = new List<string>();

        /// <summary>
        /// Bundle sets read from a probed catalog; Locales, Previews and Music are keyed by locale
        /// code, preview address and music address.
        /// </summary>
        sealed class CatalogProbe
        {
            public List<ContentBundle> All = new List<ContentBundle>(), Core = new List<ContentBundle>(), Hd = new List<ContentBundle>();
            public readonly Dictionary<string, List<ContentBundle>> Locales = new Dictionary<string, List<ContentBundle>>();
            public readonly Dictionary<string, List<ContentBundle>> Previews = new Dictionary<string, List<ContentBundle>>();
            public readonly Dictionary<string, List<ContentBundle>> Music = new Dictionary<string, List<ContentBundle>>();
        }

        /// <summary>
        /// True once any locator is registered, which shows that the manager already holds a
        /// catalog.
        /// </summary>
        static bool HasLocators { get { foreach (var unused in Addressables.ResourceLocators) return true; return false; } }

        /// <summary>
        /// Returns the first locator that can update its content, which is the remote catalog; null
        /// in a build without one.
        /// </summary>
        static ResourceLocatorInfo Updatable()
        {
            foreach (var locator in Addressables.ResourceLocators)
            {
                var info = Addressables.GetLocatorInfo(locator);
                if (info != null && info.CanUpdateContent) return info;
            }
            return null;
        }

        // Initialization hook: reuse verified cached remote catalogs without a
        // network wait, then check for a newer one (bounded).
        internal static async Task<bool> InitializeAsync()
        {
            // Before the manager is ever created.
            if (!HasLocators) GuardCachedCatalog();
            // Turns the Completed callback into an awaitable result.
            var initialized = new TaskCompletionSource<bool>();
            // The handle is kept, so its status can be read in the callback; it is released there
            // explicitly.
            var init = Addressables.InitializeAsync(autoReleaseHandle: false);
            // An invalid handle counts as success only if locators already exist.
            if (!init.IsValid()) initialized.TrySetResult(HasLocators);
            else init.Completed += handle =>
            {
                bool ok; string failure = null;
                // If reading the status throws, the presence of locators decides the outcome.
                try { ok = handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded; failure = handle.OperationException?.Message; }
                catch (Exception) { ok = HasLocators; }
                try { if (handle.IsValid()) Addressables.Release(handle); } catch (Exception) { }
                if (!ok) Debug.LogError("[Content] Addressables initialization failed: " + failure);
                initialized.TrySetResult(ok);
            };
            // Only a failed initialization returns false; the catalog check is then skipped and
            // Status stays NotStarted.
            if (!await initialized.Task) return false;
            // A failing check marks Failed but still reports initialization as successful.
            try { await CheckAndUpdate(); }
            catch (Exception exception) { Status = State.Failed; Detail = exception.Message; Debug.LogException(exception); }
            return true;
        }

        /// <summary>
        /// Runs once after initialization and moves through these steps: no remote catalog, host
        /// not configured, hash check, catalog download, probe, then either defer or switch. Every
        /// exit after the hash check first runs EnsureCore with the hash that is in use.
        /// </summary>
        static async Task CheckAndUpdate()
        {
            var info = Updatable();
            if (info == null)
            {
                // No remote catalog can change, so stale cached files are cleaned up right away.
                Status = State.LocalOnly; Detail = "no remote catalog";
                Log("built in, no remote catalog in this build: nothing to check");
                Cleanup(); return;
            }
            CurrentHash = (info.LocalHash ?? "").Trim();
            // A cached update is loaded at the first frame, so FromCache is
            // already true there; a built-in catalog can be switched later.
            var cached = CachedHash(info);
            // With a cached hash file reading "abc" and a loaded hash "abc", FromCache is true; a
            // missing file reads as "", which gives false.
            FromCache = cached != "" && cached == CurrentHash;
            Log("loaded " + (FromCache ? "cached update" : "built-in") + " " + Short(CurrentHash));
            // Without a host there is no check and no EnsureCore; the marker is left as it was.
            if (!ContentLocation.Configured)
            {
                Status = State.Offline; Detail = "content host not configured";
                Log("check skipped: content host not configured");
                return;
            }
            Status = State.Checking;
            // Applies any internal-id transform configured in the manager to the hash file
            // location.
            var url = Addressables.ResourceManager.TransformInternalId(info.HashLocation);
            var (remote, failure) = await FetchText(url, CheckSeconds);
            // The policy compares the fetched text (null on failure) with the current hash and
            // decides between offline, up to date and update.
            var check = ContentCatalogPolicy.Check(remote, CurrentHash);
            if (check == CatalogCheck.Offline)
            {
                // The hash answer is the only evidence: a failure keeps the
                // verified cache and never fails launch or readiness.
                Status = State.Offline; Detail = failure;
                Log("check: " + failure + " — " + (FromCache ? "the cached update" : "the built-in catalog") + " stays");
                // download: false records the core set in the marker but fetches nothing without a
                // network answer.
                await EnsureCore(CurrentHash, download: false);
                return;
            }
            if (check == CatalogCheck.UpToDate)
            {
                Status = State.UpToDate; Detail = Short(remote);
                Log("up to date " + Short(remote));
                await EnsureCore(CurrentHash, download: true);
                // Stale files are removed only when the policy allows it for this result.
                if (ContentCatalogPolicy.CleanupAllowed(check, true)) Cleanup();
                return;
            }
            // The packs the player has, recorded before switching:
            var installedLocales = new List<string>();
            // Must run before the switch: afterwards these queries see the new catalog, where
            // changed bundles look not installed.
            foreach (var code in LocaleCodes()) if (ContentPacks.LocaleInstalled(code)) installedLocales.Add(code);
            // HD counts as installed only if some catalog locates the HD key and all of its
            // bundles are cached.
            var hdInstalled = Located("HD") && ContentCache.AllPresent(ContentCache.Bundles(new object[] { "HD" }, null));
            var previewsBefore = new HashSet<string>();
            foreach (var address in ContentPacks.PreviewAddresses()) if (ContentPacks.PreviewInstalled(address)) previewsBefore.Add(address);
            var musicBefore = new HashSet<string>();
            foreach (var address in ContentPacks.MusicAddresses())
                if (ContentCache.AllPresent(ContentPacks.MusicBundles(address))) musicBefore.Add(address);
            Status = State.Updating;
            Log("update " + Short(CurrentHash) + " → " + Short(remote) + ": downloading the catalog");
            if (ContentLocation.Development)
            {
                var loaded = new List<string>();
                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles()) if (bundle) loaded.Add(bundle.name);
                Log("bundles loaded before the update: " + (loaded.Count == 0 ? "none" : string.Join(", ", loaded)));
            }

            // Download first, switch second.
            string cacheRoot = CacheFolder;
            // The cached binary takes the hash file's name: a hash location ending in
            // catalog_1.hash gives catalog_1.bin in the cache folder.
            var cacheBin = Path.Combine(cacheRoot, Path.ChangeExtension(Path.GetFileName(info.HashLocation.InternalId), ".bin"));
            var temp = Path.Combine(cacheRoot, "ota-download.bin");
            // The binary URL is the hash URL with its extension replaced, for example
            // .../catalog_1.hash becomes .../catalog_1.bin.
            var (downloaded, downloadFailure) = await DownloadFile(url.Substring(0, url.Length - Path.GetExtension(url).Length) + ".bin", temp, CatalogSeconds);
            if (!downloaded)
            {
                Status = State.Failed; Detail = downloadFailure;
                Debug.LogWarning("[Content] catalog update failed (" + downloadFailure + "): " + (FromCache ? "the cached update" : "the built-in catalog") + " stays");
                await EnsureCore(CurrentHash, download: false);
                return;
            }
            // Load it once in a throwaway locator to check it and read its
            // bundle sets.
            var probe = await Probe(temp);
            if (probe == null)
            {
                Status = State.Failed; Detail = "the downloaded catalog does not load";
                Debug.LogWarning("[Content] catalog update failed (" + Detail + "): " + (FromCache ? "the cached update" : "the built-in catalog") + " stays");
                TryDelete(temp);
                await EnsureCore(CurrentHash, download: false);
                return;
            }
            // Non-empty when the new catalog would replace bundles that are already loaded under
            // the same name.
            var conflicts = LoadedChanged(probe.All);
            if (conflicts.Count > 0)
            {
                await Defer(probe, temp, cacheBin, remote, conflicts, installedLocales, hdInstalled, previewsBefore, musicBefore);
                return;
            }
            // UpdateCatalogs fetches the catalog itself, so the probe copy is no longer needed
            // here.
            TryDelete(temp);
            // Clears the marker before switching; EnsureCore afterwards writes either the new hash
            // or, on failure, the current one again.
            WriteMarker("", null);
            // Updates the remote locator in place by its id.
            var update = Addressables.UpdateCatalogs(new[] { info.Locator.LocatorId }, autoReleaseHandle: false);
            await update.Task;
            var ok = update.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded;
            var failureText = update.OperationException?.Message;
            if (update.IsValid()) Addressables.Release(update);
            // The locator is read again because the update replaces it.
            var after = Updatable();
            if (!ok || after == null)
            {
                Status = State.Failed; Detail = failureText ?? "update failed";
                Debug.LogWarning("[Content] catalog update failed (" + Detail + "): " + (FromCache ? "the cached update" : "the built-in catalog") + " stays");
                await EnsureCore(CurrentHash, download: false);
                return;
            }
            // Prefers the hash reported by the new locator, falling back to the fetched remote
            // text.
            CurrentHash = string.IsNullOrEmpty(after.LocalHash) ? remote : after.LocalHash.Trim();
            FromCache = true; // the cached remote catalog loads on the next start
            Status = State.Updated; Detail = Short(CurrentHash);
            await EnsureCore(CurrentHash, download: true);
            Requeued.Clear();
            // Queues each locale code that the policy returns for the locales installed before the
            // switch; a paused job is resumed. Locales always allow mobile data.
            foreach (var code in ContentCatalogPolicy.Requeue(installedLocales, ContentPacks.LocaleInstalled, "en"))
            {
                var relocale = ContentDownloader.Instance.Enqueue("locale:" + code, ContentPacks.LocaleBundles(code), background: true, allowMobileData: true);
                if (relocale.Paused) ContentDownloader.Instance.Resume(relocale);
                Requeued.Add(code);
            }
            var hdBundles = ContentCache.Bundles(new object[] { "HD" }, null);
            // HD is queued only if the player had it before, the new catalog still locates it,
            // some of its bundles are missing and HD textures can be downloaded; mobile data
            // follows the player's choice.
            if (hdInstalled && Located("HD") && !ContentCache.AllPresent(hdBundles) && HdTextures.Downloadable)
            {
                ContentDownloader.Instance.Enqueue("hd:pack", hdBundles, background: true, allowMobileData: ContentPacks.MobileData == MobileDataChoice.Allow);
                Requeued.Add("hd");
            }
            var previewsRequeued = 0;
            // Previews and music are only counted for the log here; nothing is queued for them in
            // this path.
            foreach (var address in previewsBefore)
            {
                if (!ContentPacks.PreviewInstalled(address)) previewsRequeued++;
            }
            var musicRequeued = 0;
            foreach (var address in musicBefore)
            {
                if (!ContentCache.AllPresent(ContentPacks.MusicBundles(address))) musicRequeued++;
            }
            Log("updated to " + Short(CurrentHash) + "; changed packs: languages [" + string.Join(", ", Requeued.FindAll(x => x != "hd")) + "]" + (Requeued.Contains("hd") ? ", HD" : "") + ", preview models " + previewsRequeued + ", music " + musicRequeued + " (queued in the background)");
            // Lets pack and HD listeners refresh against the new catalog.
            ContentPacks.NotifyChanged();
            HdPack.NotifyChanged();
        }

        // Loads a downloaded catalog into temporary locators, reads its bundle
        // sets and removes those locators again; locators the manager already
        // holds are excluded.
        static async Task<CatalogProbe> Probe(string path)
        {
            // Snapshot taken before loading, so the locators that the probe adds can be told apart
            // afterwards.
            var before = new HashSet<IResourceLocator>(Addressables.ResourceLocators);
            var done = new TaskCompletionSource<bool>();
            AsyncOperationHandle<IResourceLocator> handle;
            try
            {
                // A synchronous throw from the load call ends the probe with null.
                handle = Addressables.LoadContentCatalogAsync(path, autoReleaseHandle: false);
            }
            catch (Exception exception) { Debug.LogWarning("[Content] catalog probe: " + exception.Message); return null; }
            if (!handle.IsValid()) return null;
            handle.Completed += h => { bool loaded; try { loaded = h.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded; } catch (Exception) { loaded = false; } done.TrySetResult(loaded); };
            var succeeded = await done.Task;
            var added = new List<IResourceLocator>();
            // Only locators that appeared during the load belong to the probe.
            foreach (var locator in Addressables.ResourceLocators) if (!before.Contains(locator)) added.Add(locator);
            CatalogProbe result = null;
            try
            {
                if (succeeded)
                {
                    // Every set is read only from the added locators, never from the running
                    // catalog.
                    result = new CatalogProbe { All = ContentCache.AllRemoteBundles(added), Core = CoreBundles(added), Hd = ContentCache.Bundles(new object[] { "HD" }, added) };
                    foreach (var locale in LocaleCodes(added)) result.Locales[locale] = ContentCache.Bundles(new object[] { "Locale-" + locale }, added);
                    foreach (var address in ContentPacks.PreviewAddresses()) result.Previews[address] = ContentCache.Bundles(new object[] { address }, added);
                    foreach (var address in ContentPacks.MusicAddresses()) result.Music[address] = ContentCache.Bundles(new object[] { address }, added);
                }
            }
            finally
            {
                // Runs even if reading throws, so the running manager never keeps the probe's
                // locators.
                foreach (var locator in added) Addressables.RemoveResourceLocator(locator);
                try { if (handle.IsValid()) Addressables.Release(handle); } catch (Exception) { }
            }
            return result;
        }

        // The bundles of the new catalog that the current catalog does not
        // list but that this run has already loaded under the same name.
        static List<string> LoadedChanged(List<ContentBundle> next)
        {
            // File names of the running catalog; a bundle whose file is already listed there is
            // unchanged.
            var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bundle in ContentCache.AllRemoteBundles()) current.Add(bundle.File);
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names of the AssetBundles loaded in this run, compared without the .bundle suffix.
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles()) if (bundle) loaded.Add(StripBundle(bundle.name));
            var conflicts = new List<string>();
            // For example, a new bundle named ui.bundle whose file the current catalog does not
            // list, while an AssetBundle named ui is loaded, is a conflict. Unity does not load
            // two AssetBundles with the same name at once.
            foreach (var bundle in next) if (!current.Contains(bundle.File) && loaded.Contains(StripBundle(bundle.Name))) conflicts.Add(bundle.Name);
            return conflicts;
        }

        /// <summary>
        /// Case-insensitive: "Ui.BUNDLE" gives "Ui"; null or empty gives "".
        /// </summary>
        static string StripBundle(string name) => string.IsNullOrEmpty(name) ? "" : (name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - ".bundle".Length) : name);

        // The pending update must not switch this run: the downloaded catalog
        // is cached for the next start and the packs the player has are
        // fetched from it now.
        static async Task Defer(CatalogProbe probe, string temp, string cacheBin, string remote, List<string> conflicts, List<string> installedLocales, bool hdInstalled, HashSet<string> previewsBefore, HashSet<string> musicBefore)
        {
            // The marker stores only file names, matching what the guard checks under the content
            // cache root.
            var coreNames = new List<string>();
            foreach (var bundle in probe.Core) coreNames.Add(Path.GetFileName(bundle.File));
            // The marker takes the new hash and core list before the binary moves into the cache.
            WriteMarker(remote, coreNames);
            try
            {
                if (File.Exists(cacheBin)) File.Delete(cacheBin);
                File.Move(temp, cacheBin);
                // The .hash sibling holds the remote hash, so at the next start the cached pair
                // matches what the host reported.
                File.WriteAllText(Path.ChangeExtension(cacheBin, ".hash"), remote);
            }
            catch (Exception exception)
            {
                Status = State.Failed; Detail = "cache: " + exception.Message;
                Debug.LogWarning("[Content] catalog update could not be cached (" + exception.Message + "): it is tried again at the next start");
                // Restores the marker to the running hash with an empty core list.
                WriteMarker(CurrentHash, null);
                TryDelete(temp);
                return;
            }
            Status = State.Deferred; Detail = Short(remote) + " at the next start (loaded: " + string.Join(", ", conflicts) + ")";
            Log("update " + Short(remote) + " prepared, applies at the next start: this run already loaded changed bundles " + string.Join(", ", conflicts));
            Requeued.Clear();
            var mobileAllowed = ContentPacks.MobileData == MobileDataChoice.Allow;
            foreach (var code in installedLocales)
            {
                // English is skipped, as are locales the new catalog lacks or whose bundles are
                // already cached.
                if (code == "en" || !probe.Locales.TryGetValue(code, out var bundles) || ContentCache.AllPresent(bundles)) continue;
                // The update: prefix keeps these job ids apart from the ones queued after a direct
                // switch.
                ContentDownloader.Instance.Enqueue("update:locale:" + code, bundles, background: true, allowMobileData: true);
                Requeued.Add(code);
            }
            // Same conditions as after a switch, but the bundle set comes from the probe.
            if (hdInstalled && probe.Hd.Count > 0 && !ContentCache.AllPresent(probe.Hd) && HdTextures.Downloadable)
            {
                ContentDownloader.Instance.Enqueue("update:hd", probe.Hd, background: true, allowMobileData: mobileAllowed);
                Requeued.Add("hd");
            }
            var previews = 0;
            foreach (var address in previewsBefore)
            {
                if (!probe.Previews.TryGetValue(address, out var bundles) || ContentCache.AllPresent(bundles)) continue;
                ContentDownloader.Instance.Enqueue("update:preview:" + address, bundles, background: true, allowMobileData: mobileAllowed);
                previews++;
            }
            var music = 0;
            foreach (var address in musicBefore)
            {
                if (!probe.Music.TryGetValue(address, out var bundles) || ContentCache.AllPresent(bundles)) continue;
                ContentDownloader.Instance.Enqueue("update:music:" + address, bundles, background: true, allowMobileData: mobileAllowed);
                music++;
            }
            Log("prepared update: changed packs: languages [" + string.Join(", ", Requeued.FindAll(x => x != "hd")) + "]" + (Requeued.Contains("hd") ? ", HD" : "") + ", preview models " + previews + ", music " + music + " (queued in the background)");
            // The core bundles of the prepared update are fetched too; the
            // wait for them is bounded.
            if (probe.Core.Count > 0 && !ContentCache.AllPresent(probe.Core))
            {
                // Foreground job with mobile data allowed; a paused job is resumed.
                var core = ContentDownloader.Instance.Enqueue(CoreJobId, probe.Core, background: false, allowMobileData: true);
                if (core.Paused) ContentDownloader.Instance.Resume(core);
                // Waits at most 20 s; the job keeps running after the wait ends.
                await Task.WhenAny(core.Completion, Task.Delay(20000));
                Log(core.State == ContentJobState.Done ? "core bundles of the prepared update downloaded" : "core bundles of the prepared update: " + core.State + " " + core.Error + " (continues in the background)");
            }
        }

        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }

        // Bounded download to a file.
        static async Task<(bool ok, string failure)> DownloadFile(string url, string path, int seconds)
        {
            try
            {
                // A leftover file from an earlier attempt is removed before downloading.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                TryDelete(path);
            }
            catch (Exception exception) { return (false, exception.Message); }
            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                // The response streams to the file; an aborted request deletes the partial file.
                request.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
                request.timeout = seconds;
                // Asks intermediary caches not to serve a stale copy.
                request.SetRequestHeader("Cache-Control", "no-cache");
                var operation = request.SendWebRequest();
                var done = new TaskCompletionSource<bool>();
                operation.completed += _ => done.TrySetResult(true);
                // Covers a request that finished before the handler was attached.
                if (operation.isDone) done.TrySetResult(true);
                // One second longer than the request timeout, so the request's own timeout
                // normally reports first; 20 s gives a 21000 ms wait.
                await Task.WhenAny(done.Task, Task.Delay((seconds + 1) * 1000));
                if (!operation.isDone) { request.Abort(); return (false, "no answer in " + seconds + " s from " + Host(url)); }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    TryDelete(path);
                    // A status code gives text such as "HTTP 404 from" plus the host; without one,
                    // the request's error text is used.
                    return (false, (request.responseCode > 0 ? "HTTP " + request.responseCode : request.error) + " from " + Host(url));
                }
                return (true, null);
            }
        }

        /// <summary>
        /// Reads the hash file of the same name in the Addressables cache; "" when it is missing or
        /// unreadable.
        /// </summary>
        static string CachedHash(ResourceLocatorInfo info)
        {
            try
            {
                var name = Path.GetFileName(info.HashLocation.InternalId);
                return SafeRead(Path.Combine(CacheFolder, name));
            }
            catch (Exception) { return ""; }
        }

        static async Task<(string text, string failure)> FetchText(string url, int seconds)
        {
            using (var request = UnityWebRequest.Get(url))
            {
                // Bundles are versioned, the small files are not: ask around
                // any stale intermediary cache.
                request.timeout = seconds;
                request.SetRequestHeader("Cache-Control", "no-cache");
                var operation = request.SendWebRequest();
                var done = new TaskCompletionSource<bool>();
                operation.completed += _ => done.TrySetResult(true);
                if (operation.isDone) done.TrySetResult(true);
                await Task.WhenAny(done.Task, Task.Delay((seconds + 1) * 1000));
                if (!operation.isDone) { request.Abort(); return (null, "no answer in " + seconds + " s from " + Host(url)); }
                if (request.result != UnityWebRequest.Result.Success) return (null, (request.responseCode > 0 ? "HTTP " + request.responseCode : request.error) + " from " + Host(url));
                // A blank body counts as a failure, so an empty answer never compares as a hash.
                var text = (request.downloadHandler.text ?? "").Trim();
                return text.Length == 0 ? ((string)null, "empty hash from " + Host(url)) : (text, null);
            }
        }

        static string Host(string url)
        {
            // Keeps only scheme, host and port for messages; an unparsable URL is returned whole.
            try { return new Uri(url).GetLeftPart(UriPartial.Authority); }
            catch (Exception) { return url; }
        }
        /// <summary>
        /// The first 12 characters of the hash, or "(none)" for null or empty.
        /// </summary>
        static string Short(string hash) => string.IsNullOrEmpty(hash) ? "(none)" : (hash.Length > 12 ? hash.Substring(0, 12) : hash);

        // True when any loaded catalog can locate the key.
        static bool Located(string key)
        {
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (locator.Locate(key, null, out var found) && found != null && found.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Codes taken from "Locale-" keys without duplicates, in order of first appearance; loaded
        /// locators are used when none are given.
        /// </summary>
        static List<string> LocaleCodes(IEnumerable<IResourceLocator> locators = null)
        {
            var codes = new List<string>();
            var seen = new HashSet<string>();
            foreach (var locator in locators ?? Addressables.ResourceLocators)
                foreach (var key in locator.Keys)
                {
                    // For example, the key "Locale-fr" yields "fr".
                    if (key is string text && text.StartsWith("Locale-", StringComparison.Ordinal) && seen.Add(text)) codes.Add(text.Substring("Locale-".Length));
                }
            return codes;
        }

        /// <summary>
        /// Builds three lists for the policy: all remote bundle files, files referenced by pack
        /// keys, and files of the English locale.
        /// </summary>
        public static List<ContentBundle> CoreBundles(IEnumerable<IResourceLocator> locators = null)
        {
            // The set to keep: what the policy keeps of the remote bundles,
            // given the bundles the pack keys reference and those of the
            // built-in English locale.
            var keys = new List<object> { "Preview", "Music", "HD", "Skin", "Art" };
            // English is left out of the referenced keys; its bundles go into the built list
            // instead.
            foreach (var code in LocaleCodes(locators)) if (code != "en") keys.Add("Locale-" + code);
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bundle in ContentCache.Bundles(keys, locators)) referenced.Add(bundle.File);
            var byFile = new Dictionary<string, ContentBundle>(StringComparer.OrdinalIgnoreCase);
            var current = new List<string>();
            var built = new List<string>();
            foreach (var bundle in ContentCache.AllRemoteBundles(locators))
            {
                // A file listed twice keeps its last bundle entry.
                byFile[bundle.File] = bundle;
                current.Add(bundle.File);
            }
            foreach (var bundle in ContentCache.Bundles(new object[] { "Locale-en" }, locators))
            {
                byFile[bundle.File] = bundle;
                built.Add(bundle.File);
            }
            var result = new List<ContentBundle>();
            // Each file the policy returns must come from the current or built lists, or this
            // lookup throws.
            foreach (var file in ContentCatalogPolicy.Core(current, referenced, built)) result.Add(byFile[file]);
            return result;
        }

        // Records the core set in the marker and, when allowed, fetches the
        // missing part with a bounded wait.
        static async Task EnsureCore(string hash, bool download)
        {
            // Computed from the catalog the manager holds now.
            var core = CoreBundles();
            var names = new List<string>();
            foreach (var bundle in core) names.Add(Path.GetFileName(bundle.File));
            // The marker is written on every call, even when the core set is empty.
            WriteMarker(hash, names);
            if (core.Count == 0) return;
            var missing = ContentCache.MissingBytes(core);
            if (ContentCache.AllPresent(core)) { Log("core bundles present (" + core.Count + ")"); return; }
            // Without download, missing core bundles are only logged.
            if (!download) { Log("core bundles missing (" + ContentPacks.FormatSize(missing) + " MB), no download now"); return; }
            Log("core bundles: downloading " + core.Count + " (" + ContentPacks.FormatSize(missing) + " MB)");
            var job = ContentDownloader.Instance.Enqueue(CoreJobId, core, background: false, allowMobileData: true);
            if (job.Paused) ContentDownloader.Instance.Resume(job);
            // Bounded at 20 s; an unfinished job continues in the background.
            await Task.WhenAny(job.Completion, Task.Delay(20000));
            Log(job.State == ContentJobState.Done ? "core bundles downloaded" : "core bundles: " + job.State + " " + job.Error + " (continues in the background)");
        }

        static void Cleanup()
        {
            // Logs only when some stale files were removed.
            var removed = ContentCache.CleanupStale();
            if (removed > 0) Log("cleanup: removed " + removed + " stale cached files");
        }
    }
}
