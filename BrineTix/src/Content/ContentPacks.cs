/*
 * Decides which downloadable content is installed, downloads it and reports its progress: locale
 * packs, per-address preview packs and music tracks, all located through Addressables keys and
 * labels and stored by ContentCache. Every transfer is a ContentDownloader job whose id is a
 * "locale:", "preview:" or "music:" prefix plus the key, and the prefix is how the pause,
 * mobile-data and current-job code picks out each family. Catalog initialization runs once through
 * ReadyAsync, and most queries report zero, false or nothing until IsReady holds. Pause flags and
 * the mobile-data choice are kept in PlayerPrefs, so they outlast a relaunch. The Changed event is
 * raised on setting changes and when a watched job finishes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace BrineTix.Content
{
    /// The downloadable packs: languages, previews and music, each behind
    /// an Addressables key or label.
    public static class ContentPacks
    {
        public const string BuiltInLocale = "en";
        public const string PreviewLabel = "Preview";

        /// <summary>
        /// PlayerPrefs keys; a pause key that is absent reads as not paused, and the mobile key
        /// defaults to 0.
        /// </summary>
        const string MobileKey = "content.previews.mobileData";
        const string PreviewsPausedKey = "content.previews.paused";

        /// <summary>
        /// The shared initialization task; once set it is never replaced, so later callers get the
        /// same result, even a failed one.
        /// </summary>
        static Task<bool> ready;
        /// <summary>
        /// Set only after the init attempt ends; IsReady needs both this and a completed task.
        /// </summary>
        static bool readySucceeded;
        static bool prefetchStarted;
        /// <summary>
        /// In the editor, background prefetch only runs while this is set.
        /// </summary>
        public static bool EditorPrefetch;

        public static event System.Action Changed;

        public static MobileDataChoice MobileData
        {
            get => (MobileDataChoice)PlayerPrefs.GetInt(MobileKey, 0);
            // Saves at once and then pushes the new choice onto queued jobs before listeners hear
            // of it.
            set
            {
                PlayerPrefs.SetInt(MobileKey, (int)value);
                PlayerPrefs.Save();
                ApplyMobilePolicy();
                Changed?.Invoke();
            }
        }

        /// Initializes Addressables once. Safe to await from several places.
        public static Task<bool> ReadyAsync()
        {
            // The first call creates the task and starts initialization; every later call returns
            // that same task, whether it is still running or already done.
            if (ready != null)
                return ready;

            var source = new TaskCompletionSource<bool>();
            ready = source.Task;
            Run(source);
            return ready;
        }

        /// <summary>
        /// Exceptions are caught and logged, so the task always completes: with the catalog's
        /// result, or with false if initialization threw.
        /// </summary>
        static async void Run(TaskCompletionSource<bool> source)
        {
            var ok = false;
            try { ok = await ContentCatalog.InitializeAsync(); }
            catch (System.Exception e) { Debug.LogException(e); }
            readySucceeded = ok;
            source.TrySetResult(ok);
        }

        internal static void NotifyChanged() => Changed?.Invoke();

        public static bool IsReady => ready != null && ready.IsCompleted && readySucceeded;

        static string LocaleKey(string code) => "Locale-" + code;

        /// <summary>
        /// Locale packs are found by the key "Locale-" plus the code, for example "Locale-de".
        /// </summary>
        public static List<ContentBundle> LocaleBundles(string code) =>
            ContentCache.Bundles(new object[] { LocaleKey(code) });

        /// English ships built in, so it is always installed.
        public static bool LocaleInstalled(string code)
        {
            // Null, empty and the built-in code count as installed without asking Addressables.
            if (string.IsNullOrEmpty(code) || code == BuiltInLocale)
                return true;
            // With no resource locators loaded nothing can be checked, so other locales read as
            // not installed.
            if (!AddressablesLoaded)
                return false;
            return ContentCache.AllPresent(LocaleBundles(code));
        }

        public static long LocaleDownloadBytes(string code)
        {
            return code == BuiltInLocale || !AddressablesLoaded ? 0 : ContentCache.MissingBytes(LocaleBundles(code));
        }

        public static ContentJob DownloadLocale(string code)
        {
            // An explicit download clears any remembered pause, so a relaunch does not treat this
            // locale as paused.
            if (PausedLocale != "") PausedLocale = "";
            var job = ContentDownloader.Instance.Enqueue(
                "locale:" + code, LocaleBundles(code), background: false,
                allowMobileData: true, paused: false);
            // If the job comes back paused, it is resumed so the explicit request runs now.
            if (job.Paused) ContentDownloader.Instance.Resume(job);
            // Remembered per code so LocaleFailed can still report the outcome later.
            return lastLocaleJobs[code] = job;
        }

        public static ContentJob LocaleJob(string code) =>
            ContentDownloader.Instance.Find("locale:" + code);

        /// <summary>
        /// The latest job started by DownloadLocale for each locale code; entries are overwritten
        /// and never removed.
        /// </summary>
        static readonly Dictionary<string, ContentJob> lastLocaleJobs = new Dictionary<string, ContentJob>();

        public static ContentJob LastLocaleJob(string code) =>
            code != null && lastLocaleJobs.TryGetValue(code, out var job) ? job : null;

        public static bool LocaleFailed(string code)
        {
            var job = LastLocaleJob(code);
            // A failure only counts while the pack is still missing, so a later install clears it.
            return job != null && job.State == ContentJobState.Failed && !LocaleInstalled(code);
        }

        const string LocalePausedKey = "content.locale.paused";

        /// Stored as the paused locale, or empty.
        public static string PausedLocale
        {
            get => PlayerPrefs.GetString(LocalePausedKey, "");
            set
            {
                // An empty or null value deletes the key instead of storing an empty string.
                if (string.IsNullOrEmpty(value)) PlayerPrefs.DeleteKey(LocalePausedKey);
                else PlayerPrefs.SetString(LocalePausedKey, value);
                PlayerPrefs.Save();
            }
        }

        /// Completed bytes of a locale pack, for its Settings progress bar.
        public static long LocaleDoneBytes(string code)
        {
            if (code == BuiltInLocale || !AddressablesLoaded)
                return 0;
            long done = 0;
            // Present bundles count their full size, and partial ones count the bytes already on
            // disk, capped at the size. Negative sizes count as 0. Example: a 10 MB bundle with 4
            // MB on disk adds 4 MB; with 12 MB on disk it adds 10 MB.
            foreach (var bundle in LocaleBundles(code))
                done += bundle.Present
                    ? System.Math.Max(0, bundle.Size)
                    : System.Math.Min(System.Math.Max(0, bundle.Size), ContentCache.PartLength(bundle));
            return done;
        }

        public static long LocaleTotalBytes(string code)
        {
            if (code == BuiltInLocale || !AddressablesLoaded)
                return 0;
            long total = 0;
            foreach (var bundle in LocaleBundles(code))
                total += System.Math.Max(0, bundle.Size);
            return total;
        }

        public static void PauseLocale(ContentJob job, string code)
        {
            if (job == null) return;
            // Pauses the transfer and records the code, so the pause is remembered after a
            // relaunch.
            ContentDownloader.Instance.Pause(job);
            PausedLocale = code;
        }

        public static void ResumeLocale(ContentJob job)
        {
            PausedLocale = "";
            // The stored pause is cleared even when there is no job to resume.
            if (job != null) ContentDownloader.Instance.Resume(job);
        }

        static bool AddressablesLoaded
        {
            get
            {
                // True as soon as any resource locator exists, which is the sign that Addressables
                // has loaded a catalog.
                foreach (var _ in Addressables.ResourceLocators)
                    return true;
                return false;
            }
        }

        public static List<ContentBundle> PreviewBundles(string address) =>
            ContentCache.Bundles(new object[] { address });

        /// Whether Addressables knows this address at all, i.e. the pack is
        /// built into the catalog rather than only on the server.
        public static bool PreviewKnown(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            foreach (var locator in Addressables.ResourceLocators)
                if (locator.Locate(address, typeof(GameObject), out var locations) && locations.Count > 0)
                    return true;
            return false;
        }

        public static bool PreviewInstalled(string address) =>
            ContentCache.AllPresent(PreviewBundles(address));

        static string PreviewJobId(string address) => "preview:" + address;

        public static ContentJob PreviewJob(string address) =>
            ContentDownloader.Instance.Find(PreviewJobId(address));

        /// An explicit preview request; it follows the mobile-data choice.
        public static ContentJob RequestPreview(string address) =>
            ContentDownloader.Instance.Enqueue(
                PreviewJobId(address), PreviewBundles(address),
                background: false, allowMobileData: MobileAllowed, paused: PreviewsPaused);

        /// Whether the preview downloads are paused. Stored rather than
        /// kept in memory, so a relaunch does not resume what the player
        /// paused.
        public static bool PreviewsPaused => PlayerPrefs.GetInt(PreviewsPausedKey, 0) == 1;

        public static void SetPreviewsPaused(bool paused)
        {
            if (paused) PlayerPrefs.SetInt(PreviewsPausedKey, 1);
            else PlayerPrefs.DeleteKey(PreviewsPausedKey);
            PlayerPrefs.Save();

            var downloader = ContentDownloader.Instance;
            // The loop runs over a copy of the job list, so Pause or Resume can change the
            // downloader's list without breaking it. Only jobs with the "preview:" prefix are
            // touched.
            foreach (var job in new List<ContentJob>(downloader.Jobs))
                if (job.Id.StartsWith("preview:", System.StringComparison.Ordinal))
                {
                    if (paused) downloader.Pause(job);
                    else downloader.Resume(job);
                }
            Changed?.Invoke();
        }

        /// Throughput of the running preview download, for the short
        /// estimate shown while one is in progress.
        public static double PreviewSpeed()
        {
            var job = CurrentPreviewJob();
            // Reports 0 unless the chosen preview job is running right now.
            return job != null && job.State == ContentJobState.Running ? job.BytesPerSecond : 0;
        }

        public static bool MobileAllowed => MobileData == MobileDataChoice.Allow;

        /// Every preview address the catalog knows about, sorted so batching
        /// is stable across runs.
        public static List<string> PreviewAddresses()
        {
            // Each locator is asked for GameObjects under the Preview label. Keys that more than
            // one locator returns are kept once, and the ordinal sort makes the order the same on
            // every machine and culture.
            var result = new List<string>();
            var seen = new HashSet<string>();
            foreach (var locator in Addressables.ResourceLocators)
                if (locator.Locate(PreviewLabel, typeof(GameObject), out var locations))
                    foreach (var location in locations)
                        if (seen.Add(location.PrimaryKey))
                            result.Add(location.PrimaryKey);
            result.Sort(System.StringComparer.Ordinal);
            return result;
        }

        public static List<ContentBundle> AllPreviewBundles() =>
            ContentCache.Bundles(new object[] { PreviewLabel });

        /// <summary>
        /// Both totals are 0 before initialization succeeds.
        /// </summary>
        public static long PreviewMissingBytes() => IsReady ? ContentCache.MissingBytes(AllPreviewBundles()) : 0;
        public static long PreviewTotalBytes()
        {
            long total = 0;
            if (IsReady)
                foreach (var bundle in AllPreviewBundles())
                    total += bundle.Size;
            return total;
        }

        public static bool PreviewsComplete => IsReady && ContentCache.AllPresent(AllPreviewBundles());

        /// The whole client: previews and music.
        public static bool ClientComplete => PreviewsComplete && MusicComplete;

        /// Starts downloading every missing preview and music track in the
        /// background, and resumes the HD pack where Ultra wants it. Call
        /// once Addressables is ready.
        public static void StartBackgroundPrefetch()
        {
            // Does nothing before IsReady, and does nothing in the editor unless EditorPrefetch is
            // set.
            if (!IsReady || (Application.isEditor && !EditorPrefetch))
                return;
            prefetchStarted = true;

            foreach (var address in PreviewAddresses())
            {
                var bundles = PreviewBundles(address);
                // Addresses with no bundles, or with every bundle already present, are skipped.
                if (bundles.Count == 0 || ContentCache.AllPresent(bundles))
                    continue;
                var job = ContentDownloader.Instance.Enqueue(
                    PreviewJobId(address), bundles, background: true,
                    allowMobileData: MobileAllowed, paused: PreviewsPaused);
                // Removing the handler before adding it means a job returned again by a later
                // prefetch is not subscribed twice.
                job.Changed -= JobChanged;
                job.Changed += JobChanged;
            }
            foreach (var address in MusicAddresses())
            {
                var musicBundles = MusicBundles(address);
                if (musicBundles.Count == 0 || ContentCache.AllPresent(musicBundles))
                    continue;
                var musicJob = ContentDownloader.Instance.Enqueue(
                    MusicJobId(address), musicBundles, background: true,
                    allowMobileData: MobileAllowed, paused: MusicPaused);
                musicJob.Changed -= JobChanged;
                musicJob.Changed += JobChanged;
            }
            // Called after all previews and music are queued, then listeners are told once.
            HdPack.ResumeForUltra();
            Changed?.Invoke();
        }

        public static bool PrefetchStarted => prefetchStarted;

        static void JobChanged(ContentJob job)
        {
            // Only finished jobs raise Changed; progress updates do not.
            if (job.Finished)
                Changed?.Invoke();
        }

        /// Applies the mobile-data choice to preview, skin, card picture and
        /// unrequested music jobs.
        static void ApplyMobilePolicy()
        {
            // Preview, skin and art jobs follow the choice, and so does music that nobody asked
            // for. Music that RequestMusic added to wantedMusic keeps its own permission.
            var allowed = MobileAllowed;
            foreach (var job in ContentDownloader.Instance.Jobs)
                if (job.Id.StartsWith("preview:", System.StringComparison.Ordinal)
                    || job.Id.StartsWith("skin:", System.StringComparison.Ordinal)
                    || job.Id.StartsWith("art:", System.StringComparison.Ordinal)
                    || (IsMusicJob(job) && !wantedMusic.Contains(job.Id)))
                    job.AllowMobileData = allowed;
        }

        public static ContentJob CurrentPreviewJob()
        {
            // The downloader's active job wins if it is a preview; otherwise the first unfinished
            // preview job in list order is used, and null if there is none.
            var current = ContentDownloader.Instance.Current;
            if (current != null && current.Id.StartsWith("preview:", System.StringComparison.Ordinal))
                return current;
            foreach (var job in ContentDownloader.Instance.Jobs)
                if (job.Id.StartsWith("preview:", System.StringComparison.Ordinal) && !job.Finished)
                    return job;
            return null;
        }

        /// Forgets a preview pack so it can be downloaded again.
        public static void Discard(string address)
        {
            // Deletes every cached bundle under the address, then tells listeners so the pack
            // shows as missing again.
            foreach (var bundle in ContentCache.Bundles(new object[] { address }))
                ContentCache.Delete(bundle);
            Changed?.Invoke();
        }

        // MARK: - Music

        public const string MusicLabel = "Music";

        static string MusicJobId(string key) => "music:" + key;
        /// <summary>
        /// Ids of music jobs started through RequestMusic; global music pause and mobile policy
        /// skip these. Entries are never removed.
        /// </summary>
        static readonly HashSet<string> wantedMusic = new HashSet<string>();

        static bool IsMusicJob(ContentJob job) => job.Id.StartsWith("music:", System.StringComparison.Ordinal);

        public static List<ContentBundle> MusicBundles(string address) =>
            ContentCache.Bundles(new object[] { address });

        /// Whether Addressables knows this address at all, i.e. the track
        /// is part of the catalog rather than only on the server.
        public static bool MusicKnown(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            foreach (var locator in Addressables.ResourceLocators)
                if (locator.Locate(address, typeof(AudioClip), out var locations) && locations.Count > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Unlike previews, this also needs IsReady, so it is false before initialization succeeds.
        /// </summary>
        public static bool MusicInstalled(string address) =>
            IsReady && ContentCache.AllPresent(MusicBundles(address));

        public static ContentJob MusicJob(string address) =>
            ContentDownloader.Instance.Find(MusicJobId(address));

        static readonly Dictionary<string, ContentJob> lastMusicJobs = new Dictionary<string, ContentJob>();

        public static ContentJob LastMusicJob(string address) =>
            address != null && lastMusicJobs.TryGetValue(address, out var job) ? job : null;

        public static bool MusicFailed(string address)
        {
            var job = LastMusicJob(address);
            return job != null && job.State == ContentJobState.Failed && !MusicInstalled(address);
        }

        const string MusicPausedKey = "content.music.paused";

        public static ContentJob RequestMusic(string address, bool asked)
        {
            var downloader = ContentDownloader.Instance;
            // asked is true for a track the player asked for; otherwise the call is treated as a
            // slot track. ContentDownloadPolicy turns this, together with the saved mobile choice
            // and music pause, into the job's settings. An unasked track runs in the background
            // and passes first: true.
            var wanted = ContentDownloadPolicy.MusicWanted(asked, slotTrack: !asked);
            var job = downloader.Enqueue(
                MusicJobId(address), MusicBundles(address),
                background: !asked,
                allowMobileData: ContentDownloadPolicy.MusicAllowsMobile(wanted, MobileAllowed),
                paused: ContentDownloadPolicy.MusicStartsPaused(wanted, MusicPaused),
                first: !asked);
            // Marked as wanted before any resume, so later SetMusicPaused and mobile-policy passes
            // leave this job alone.
            wantedMusic.Add(job.Id);
            // A job that comes back paused is resumed, even when background music is paused.
            if (job.Paused)
                downloader.Resume(job);
            job.Changed -= JobChanged;
            job.Changed += JobChanged;
            lastMusicJobs[address] = job;
            return job;
        }

        public static bool MusicPaused => PlayerPrefs.GetInt(MusicPausedKey, 0) == 1;

        public static void SetMusicPaused(bool paused)
        {
            if (paused) PlayerPrefs.SetInt(MusicPausedKey, 1);
            else PlayerPrefs.DeleteKey(MusicPausedKey);
            PlayerPrefs.Save();

            var downloader = ContentDownloader.Instance;
            // Only music jobs that were not explicitly requested are paused or resumed; requested
            // tracks keep running.
            foreach (var job in new List<ContentJob>(downloader.Jobs))
                if (IsMusicJob(job) && !wantedMusic.Contains(job.Id))
                {
                    if (paused) downloader.Pause(job);
                    else downloader.Resume(job);
                }
            Changed?.Invoke();
        }

        public static List<string> MusicAddresses()
        {
            var result = new List<string>();
            var seen = new HashSet<string>();
            // Same lookup as PreviewAddresses, but for AudioClips under the Music label; results
            // are deduplicated and sorted ordinally.
            foreach (var locator in Addressables.ResourceLocators)
                if (locator.Locate(MusicLabel, typeof(AudioClip), out var locations))
                    foreach (var location in locations)
                        if (seen.Add(location.PrimaryKey))
                            result.Add(location.PrimaryKey);
            result.Sort(System.StringComparer.Ordinal);
            return result;
        }

        public static List<ContentBundle> AllMusicBundles() =>
            ContentCache.Bundles(new object[] { MusicLabel });

        public static long MusicMissingBytes() => IsReady ? ContentCache.MissingBytes(AllMusicBundles()) : 0;

        public static long MusicTotalBytes()
        {
            long total = 0;
            if (IsReady)
                foreach (var bundle in AllMusicBundles())
                    total += bundle.Size;
            return total;
        }

        public static bool MusicComplete => IsReady && ContentCache.AllPresent(AllMusicBundles());

        public static ContentJob CurrentMusicJob()
        {
            // Same choice rule as CurrentPreviewJob, for music ids.
            var current = ContentDownloader.Instance.Current;
            if (current != null && IsMusicJob(current))
                return current;
            foreach (var job in ContentDownloader.Instance.Jobs)
                if (IsMusicJob(job) && !job.Finished)
                    return job;
            return null;
        }

        public static double MusicSpeed()
        {
            var job = CurrentMusicJob();
            return job != null && job.State == ContentJobState.Running ? job.BytesPerSecond : 0;
        }

        /// One decimal below 10 MB, whole megabytes above. Never 0 for a
        /// pack that is missing something.
        public static string FormatSize(long bytes)
        {
            var culture = RiftText.Culture;
            // Zero and negative sizes print "0"; every positive size prints at least "0.1".
            if (bytes <= 0)
                return "0";
            // Uses binary megabytes. Example: 5,242,880 bytes is 5.0 MB and prints "5.0"; 1,000
            // bytes is about 0.001 MB and is raised to "0.1"; 16,357,785 bytes is about 15.6 MB
            // and prints "16". The decimal separator follows RiftText.Culture.
            var megabytes = bytes / (1024.0 * 1024.0);
            return megabytes < 10
                ? System.Math.Max(megabytes, 0.1).ToString("0.0", culture)
                : System.Math.Round(megabytes).ToString("0", culture);
        }
    }
}
