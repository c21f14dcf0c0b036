/*
 * Tracks the HD texture pack: whether this build knows it, whether its bundles are present, how
 * many bytes are done, and the job that downloads it. A real download is a ContentDownloader job
 * with the fixed id "hd:pack" over the bundles under the HD label. In an editor session with no HD
 * bundles, a coroutine fakes the download over SimulatedSeconds and flips EditorInstalled instead.
 * When a job finishes, or the pack is deleted, the Changed event is raised and HdTextures is
 * refreshed. ContentPacks starts the Ultra background resume during prefetch.
 */
using System.Collections;
using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace BrineTix.Content
{
    /// The HD skins: one downloadable pack of the high-resolution textures.
    public static class HdPack
    {
        public const string Label = "HD";
        public const string JobId = "hd:pack";

        /// Fails the simulated editor download partway, to exercise the
        /// failure path without a broken server.
        public static bool SimulateFailure;

        /// <summary>
        /// The latest job from Download, real or simulated; Delete sets it back to null.
        /// </summary>
        static ContentJob lastJob;

        public static event System.Action Changed;

        internal static void NotifyChanged() => Changed?.Invoke();

        static bool Ready => ContentPacks.IsReady;

        /// The bundles behind the pack's label; empty until Addressables is
        /// ready.
        public static List<ContentBundle> Bundles()
        {
            // A fresh empty list before readiness, so callers can count or iterate without
            // checking.
            return Ready ? ContentCache.Bundles(new object[] { Label }) : new List<ContentBundle>();
        }

        /// Whether Addressables knows the HD textures at all, i.e. whether
        /// this build can load them once the pack is present.
        public static bool Known
        {
            get
            {
                // Needs initialization plus at least one Texture2D location under the HD label.
                if (!Ready)
                    return false;
                foreach (var locator in Addressables.ResourceLocators)
                    if (locator.Locate(Label, typeof(Texture2D), out var locations) && locations.Count > 0)
                        return true;
                return false;
            }
        }

        /// An editor session without HD bundles has no pack to download and
        /// simulates one instead.
        static bool AssetDatabaseMode => Application.isEditor && Bundles().Count == 0;

        public static bool Installed
        {
            get
            {
                if (!Known)
                    return false;
                // Unknown packs are never installed. In the editor simulation only the
                // EditorInstalled flag counts.
                return AssetDatabaseMode ? EditorInstalled : ContentCache.AllPresent(Bundles());
            }
        }

        /// Whether the pack is known to this build but not yet installed.
        public static bool NeedsDownload => Known && !Installed;

        public static long TotalBytes()
        {
            if (!Known)
                return 0;
            if (AssetDatabaseMode)
                return EditorEstimateBytes();
            long total = 0;
            foreach (var bundle in Bundles())
                total += System.Math.Max(0, bundle.Size);
            return total;
        }

        public static long DoneBytes()
        {
            if (!Known)
                return 0;
            if (AssetDatabaseMode)
                return EditorInstalled ? EditorEstimateBytes() : 0;
            long done = 0;
            foreach (var bundle in Bundles())
            {
                // Partial bundles count their bytes on disk, capped at the bundle size, just as
                // the locale progress does.
                done += bundle.Present ? System.Math.Max(0, bundle.Size)
                                       : System.Math.Min(System.Math.Max(0, bundle.Size), ContentCache.PartLength(bundle));
            }
            return done;
        }

        public static long MissingBytes()
        {
            // Clamped so the result is never negative.
            return System.Math.Max(0, TotalBytes() - DoneBytes());
        }

        public static ContentJob Job
        {
            get
            {
                // A job the downloader can find comes first. Otherwise the remembered job is used
                // only while unfinished, which is how a simulated job, never enqueued, is reached.
                var running = ContentDownloader.Instance.Find(JobId);
                if (running != null)
                    return running;
                return lastJob != null && !lastJob.Finished ? lastJob : null;
            }
        }

        public static ContentJob LastJob => lastJob;

        public static bool Failed => lastJob != null && lastJob.State == ContentJobState.Failed && !Installed;

        public static ContentJob Download()
        {
            // In the editor simulation the fake job replaces the real download.
            if (AssetDatabaseMode)
                return lastJob = Simulate();

            var downloader = ContentDownloader.Instance;
            var job = downloader.Enqueue(JobId, Bundles(), background: false,
                                         allowMobileData: true, paused: false);
            // A job that comes back paused, for example after Cancel, is resumed for this explicit
            // request.
            if (job.Paused)
                downloader.Resume(job);
            job.Changed -= JobChanged;
            job.Changed += JobChanged;
            lastJob = job;
            // If the job is already finished, the handler is called directly so listeners and
            // HdTextures still refresh.
            if (job.Finished)
                JobChanged(job);
            return job;
        }

        /// Continues the pack download in the background while graphics
        /// quality is Ultra.
        public static void ResumeForUltra()
        {
            // Runs only at quality level 3 or higher, when HdTextures reports the pack
            // downloadable and it is still needed; never in the editor simulation.
            if (AssetDatabaseMode || GraphicsQuality.Level < 3 || !HdTextures.Downloadable || !NeedsDownload)
                return;
            // Background job that follows the saved mobile-data choice. It is not stored in
            // lastJob.
            var job = ContentDownloader.Instance.Enqueue(JobId, Bundles(), background: true,
                                                         allowMobileData: ContentPacks.MobileData == MobileDataChoice.Allow,
                                                         paused: false);
            job.Changed -= JobChanged;
            job.Changed += JobChanged;
        }

        /// Stops the transfer without removing what already arrived.
        public static void Cancel()
        {
            var job = Job;
            if (job == null)
                return;
            // The simulation stops at its next frame; a real download is only paused, so partial
            // data stays for a later resume.
            if (AssetDatabaseMode)
                simulationCancelled = true;
            else
                ContentDownloader.Instance.Pause(job);
        }

        public static void Delete()
        {
            var job = Job;
            if (job != null)
            {
                // Only Process reads the cancel flag, so a job paused by Cancel is resumed to end it.
                job.Cancel();
                ContentDownloader.Instance.Resume(job);
            }
            // Textures are unloaded before their bundles are deleted, and refreshed after
            // listeners hear the change.
            HdTextures.Unload();
            if (AssetDatabaseMode)
                EditorInstalled = false;
            else
                foreach (var bundle in Bundles())
                    ContentCache.Delete(bundle);
            lastJob = null;
            Changed?.Invoke();
            HdTextures.Refresh();
        }

        static void JobChanged(ContentJob job)
        {
            // Ignores progress updates and reacts only once the job has ended.
            if (!job.Finished)
                return;
            Changed?.Invoke();
            HdTextures.Refresh();
        }

        // MARK: - Editor simulation

        /// Whether an editor download is pretended to exist.
        public static bool EditorInstalled = true;
        /// <summary>
        /// Length of the fake download, in seconds; values below 0.1 are raised to 0.1.
        /// </summary>
        public static float SimulatedSeconds = 3f;

        /// The editor has no download size to report.
        public static long EditorEstimateBytes()
        {
            return 0;
        }

        static bool simulationCancelled;

        static ContentJob Simulate()
        {
            // Resets the flag first, so a Cancel from an earlier run does not stop this one.
            simulationCancelled = false;
            var total = EditorEstimateBytes();
            // The job has no bundles and is never enqueued. Only the coroutine, run on the
            // downloader's MonoBehaviour, moves it forward.
            var job = new ContentJob(JobId, new List<ContentBundle>(), background: false,
                                     allowMobileData: true, paused: false)
            {
                TotalBytes = total,
                DoneBytes = 0,
                State = ContentJobState.Running,
            };
            ContentDownloader.Instance.StartCoroutine(RunSimulation(job));
            return job;
        }

        static IEnumerator RunSimulation(ContentJob job)
        {
            var start = Time.realtimeSinceStartup;
            var length = Mathf.Max(0.1f, SimulatedSeconds);
            while (true)
            {
                // Progress comes from real elapsed time. Example: with SimulatedSeconds 3, after
                // 1.5 s the fraction is 0.5 and DoneBytes is half of TotalBytes, which stays 0
                // while the estimate is 0.
                var fraction = (Time.realtimeSinceStartup - start) / length;
                // Cancellation is checked before failure and completion, so a cancel always wins;
                // it completes the job with false and does not raise Changed.
                if (simulationCancelled)
                {
                    job.State = ContentJobState.Cancelled;
                    job.BytesPerSecond = 0;
                    job.Notify();
                    job.completion.TrySetResult(false);
                    yield break;
                }
                // With SimulateFailure set, the run fails once it is past 40% of its length,
                // raises Changed, but does not refresh HdTextures.
                if (SimulateFailure && fraction > 0.4f)
                {
                    job.State = ContentJobState.Failed;
                    job.Error = "simulated failure";
                    job.BytesPerSecond = 0;
                    job.Notify();
                    job.completion.TrySetResult(false);
                    Changed?.Invoke();
                    yield break;
                }
                if (fraction >= 1)
                    break;
                job.DoneBytes = (long)(job.TotalBytes * fraction);
                job.BytesPerSecond = job.TotalBytes / length;
                job.Notify();
                yield return null;
            }
            job.DoneBytes = job.TotalBytes;
            job.State = ContentJobState.Done;
            job.BytesPerSecond = 0;
            // The pretend install is marked before listeners are notified, so any Installed check
            // they make already reads true.
            EditorInstalled = true;
            job.Notify();
            job.completion.TrySetResult(true);
            // Reuses the finished-job handler to raise Changed and refresh the textures.
            JobChanged(job);
        }
    }
}
