using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using BrineTix.Core;

namespace BrineTix.Content
{
    /// <summary>
    /// Downloads game content. Everything goes through here as a <see cref="ContentJob"/>.
    ///
    /// One job runs at a time, foreground jobs before background ones, in the order they were asked for, and a background job
    /// steps aside the moment a foreground one is queued. A foreground job stops at <see cref="MaxForegroundFailures"/> so the
    /// player gets the failure instead of a bar that never moves; a background job keeps retrying.
    ///
    /// Downloads resume from the partial file in Range requests, and a finished partial file is moved to its cached name.
    /// </summary>
    public sealed class ContentDownloader : MonoBehaviour
    {
        public const int ForegroundChunk = 4 * 1024 * 1024;
        public const int BackgroundChunk = 2 * 1024 * 1024;
        public const int MaxForegroundFailures = 3;
        public const int BattleRateLimit = 3 * 1024 * 1024;

        public static ContentDownloader Instance
        {
            get
            {
                // Unity's object test treats a destroyed instance as missing, so a new downloader
                // is made in that case.
                if (instance) return instance;
                // Created on first use and kept across scene loads.
                var go = new GameObject("Content downloader");
                DontDestroyOnLoad(go);
                return instance = go.AddComponent<ContentDownloader>();
            }
        }

        /// <summary>The device's reachability, or mobile data when that is simulated.</summary>
        public static NetworkReachability Network => SimulateMobileData && Application.internetReachability != NetworkReachability.NotReachable
            ? NetworkReachability.ReachableViaCarrierDataNetwork : Application.internetReachability;

        public ContentJob Current { get; private set; }
        public IReadOnlyList<ContentJob> Jobs => jobs;
        public event Action JobsChanged;

        private readonly List<ContentJob> jobs = new List<ContentJob>();
        private static ContentDownloader instance;
        public static bool SimulateMobileData;
        /// <summary>While this answers true, background jobs wait.</summary>
        public static Func<bool> Busy = () => false;
        public static Func<bool> InBattle = () => false;

        private Coroutine loop;

        /// <summary>The open job for these bundles, so asking twice (a map download, then entering the chapter) shares one.</summary>
        public ContentJob Find(string id)
        {
            // Finished jobs are skipped, so an id can be queued again after its job ends.
            foreach (var j in jobs) if (j.Id == id && !j.Finished) return j;
            return null;
        }

        /// <summary>
        /// Queue a job. Foreground jobs go ahead of background ones and run in the order they were asked for, so the second
        /// thing the player opens waits behind the first; a background job behind either. Paused jobs wait until asked to resume.
        /// </summary>
        /// <param name="allowMobileData">
        /// On cellular the job runs only when this is set.
        /// </param>
        public ContentJob Enqueue(string id, List<ContentBundle> bundles, bool background, bool allowMobileData, bool paused = false, bool first = false)
        {
            var existing = Find(id);
            if (existing != null)
            {
                // Permission for mobile data is only ever widened here, never taken back.
                if (allowMobileData) existing.AllowMobileData = true;
                if ((!background && existing.Background) || (first && existing.Background))
                {
                    // Asked for again in the foreground, or asked for first: move it ahead of the background queue.
                    existing.Background = background && existing.Background;
                    existing.Priority |= first;
                    jobs.Remove(existing);
                    // Reinserted right after the last foreground job, at the head of the
                    // background ones.
                    int slot = 0;
                    while (slot < jobs.Count && !jobs[slot].Background) slot++;
                    jobs.Insert(slot, existing);
                    existing.Notify();
                    JobsChanged?.Invoke();
                }
                return existing;
            }
            return Add(new ContentJob(id, bundles, background, allowMobileData, paused) { Priority = first }, first);
        }

        /// <summary>Hold a queued job; whatever part of it is already on disk stays.</summary>
        public void Pause(ContentJob job)
        {
            if (job == null || job.Finished || job.Paused) return;
            job.Paused = true;
            job.BytesPerSecond = 0;
            // The running job notices the pause at its next check and parks itself.
            if (Current != job)
            {
                job.State = ContentJobState.Waiting;
                job.Wait = ContentWait.Paused;
            }
            job.Notify();
            JobsChanged?.Invoke();
        }

        public void Resume(ContentJob job)
        {
            if (job == null || job.Finished || !job.Paused) return;
            job.Paused = false;
            // Failures restart at zero, so a resumed foreground job gets the full
            // MaxForegroundFailures attempts again.
            job.Failures = 0;
            job.Error = "";
            if (job.Wait == ContentWait.Paused) { job.Wait = ContentWait.None; job.State = ContentJobState.Queued; }
            job.Notify();
            // The loop may have ended while every job was paused.
            if (loop == null) loop = StartCoroutine(Run());
            JobsChanged?.Invoke();
        }

        private ContentJob Add(ContentJob job, bool first = false)
        {
            // Jobs whose bundles are all cached never enter the queue. They come back Done with
            // completion already true, and Find will not return them.
            if (ContentCache.AllPresent(job.Bundles))
            {
                job.Paused = false;
                job.Wait = ContentWait.None;
                job.State = ContentJobState.Done;
                job.DoneBytes = job.TotalBytes;
                job.completion.TrySetResult(true);
                return job;
            }
            // First in line if asked for as such, otherwise behind the foreground jobs already waiting and in front of the background ones.
            int slot = jobs.Count;
            // A background job asked for first also goes right after the foreground jobs, ahead of
            // the other background ones.
            if (!job.Background || first)
            {
                slot = 0;
                while (slot < jobs.Count && !jobs[slot].Background) slot++;
            }
            jobs.Insert(slot, job);
            // A paused job does not start the loop; Resume does.
            if (loop == null && !job.Paused) loop = StartCoroutine(Run());
            JobsChanged?.Invoke();
            return job;
        }

        /// <summary>Cancel whatever is only being fetched for later. Foreground work stays.</summary>
        public void CancelBackground()
        {
            foreach (var j in jobs) if (j.Background) j.Cancel();
        }

        private IEnumerator Run()
        {
            while (true)
            {
                jobs.RemoveAll(j => j.Finished);
                ContentJob next = null;
                // Foreground jobs run in the order they were asked for; background work waits for all of them.
                foreach (var j in jobs)
                {
                    // List order is the run order, so the first runnable job wins; a job held only for mobile data
                    // lets a later job that may use it go first.
                    if (j.Finished || j.Paused) continue;
                    if (next == null) next = j;
                    if (WaitReason(j) != ContentWait.MobileData) { next = j; break; }
                }
                // The coroutine ends when nothing is runnable; Add and Resume start it again.
                if (next == null) break;
                Current = next;
                yield return Process(next);
                Current = null;
                JobsChanged?.Invoke();
            }
            loop = null;
            Current = null;
            JobsChanged?.Invoke();
        }

        private void Finish(ContentJob job, ContentJobState state, string error = "")
        {
            job.State = state;
            job.Error = error;
            job.Wait = ContentWait.None;
            job.BytesPerSecond = 0;
            // Done forces the counter to the total, so Progress reads 1 even for bundles of
            // unknown size.
            if (state == ContentJobState.Done) job.DoneBytes = job.TotalBytes;
            job.Notify();
            job.completion.TrySetResult(state == ContentJobState.Done);
        }

        private IEnumerator Process(ContentJob job)
        {
            job.State = ContentJobState.Running;
            job.Notify();

            foreach (var bundle in job.Bundles)
            {
                // Each pass fetches at most one chunk, so pause, cancel and preemption are also
                // checked between chunks.
                while (!bundle.Present)
                {
                    if (job.cancelRequested) { Finish(job, ContentJobState.Cancelled); yield break; }

                    // A foreground job needs the link; a background one gets out of its way rather than competing.
                    if (Preempted(job)) { job.State = ContentJobState.Queued; job.Notify(); yield break; }

                    var wait = WaitReason(job);
                    // A paused job leaves Process, and Run skips it until Resume clears the flag.
                    if (wait == ContentWait.Paused)
                    {
                        job.Wait = wait; job.State = ContentJobState.Waiting; job.BytesPerSecond = 0;
                        job.Recount(); job.Notify();
                        yield break;
                    }
                    if (wait == ContentWait.MobileData && OtherCanRun(job))
                    {
                        job.Wait = wait; job.State = ContentJobState.Waiting; job.BytesPerSecond = 0; job.Notify();
                        yield break;
                    }
                    if (wait != ContentWait.None)
                    {
                        // Changed is raised only when the reason changes, not on every one-second
                        // poll.
                        if (job.Wait != wait || job.State != ContentJobState.Waiting)
                        {
                            job.Wait = wait; job.State = ContentJobState.Waiting; job.BytesPerSecond = 0; job.Notify();
                        }
                        // Real time, so the game's time scale does not slow the poll.
                        yield return new WaitForSecondsRealtime(1f);
                        continue;
                    }
                    if (job.Wait != ContentWait.None) { job.Wait = ContentWait.None; job.State = ContentJobState.Running; job.Notify(); }

                    string error = null;
                    bool fatal = false;
                    yield return Chunk(job, bundle, (e, f) => { error = e; fatal = f; });

                    // Only consecutive failures count toward the foreground limit.
                    if (error == null) { job.Failures = 0; continue; }

                    job.Failures++;
                    // Fatal decides only the log level here. A fatal error still counts as one
                    // failure and is retried.
                    if (fatal) Debug.LogError("[Content] " + error); else Debug.LogWarning("[Content] " + error);

                    if (!job.Background && job.Failures >= MaxForegroundFailures)
                    {
                        Finish(job, ContentJobState.Failed, error);
                        yield break;
                    }
                    job.Error = error;
                    job.Wait = ContentWait.Retry; job.State = ContentJobState.Waiting; job.BytesPerSecond = 0; job.Notify();
                    // The back-off is 2^failures seconds, with the exponent capped at 6 and the
                    // result at 60: 2, 4, 8, 16, 32, then 60 s. A foreground job fails at its
                    // third error, so it waits at most 4 s.
                    float until = Time.realtimeSinceStartup + Mathf.Min(60f, Mathf.Pow(2f, Mathf.Min(job.Failures, 6)));
                    while (Time.realtimeSinceStartup < until && !job.cancelRequested && WaitReason(job) == ContentWait.None && !Preempted(job)) yield return null;
                }
            }

            Finish(job, ContentJobState.Done);
        }

        private bool OtherCanRun(ContentJob job)
        {
            foreach (var j in jobs) if (j != job && !j.Finished && !j.Paused && WaitReason(j) != ContentWait.MobileData) return true;
            return false;
        }

        private bool HasForeground()
        {
            foreach (var j in jobs) if (!j.Background && !j.Finished && !j.Paused) return true;
            return false;
        }

        /// <summary>
        /// Foreground jobs are never preempted. A background job yields to any runnable job ahead
        /// of it that is foreground, or that has Priority when it has not.
        /// </summary>
        private bool Preempted(ContentJob job)
        {
            if (!job.Background) return false;
            foreach (var j in jobs)
            {
                // Only jobs ahead of this one in the queue can take the link from it.
                if (j == job) return false;
                if (j.Finished || j.Paused || WaitReason(j) == ContentWait.MobileData) continue;
                if (!j.Background || (j.Priority && !job.Priority)) return true;
            }
            // Reached only when the job is not in the list.
            return HasForeground();
        }

        /// <summary>
        /// A pause takes precedence over network state. Busy holds back background jobs only.
        /// </summary>
        private ContentWait WaitReason(ContentJob job)
        {
            if (job.Paused) return ContentWait.Paused;
            var net = Network;
            if (net == NetworkReachability.NotReachable) return ContentWait.Offline;
            if (net == NetworkReachability.ReachableViaCarrierDataNetwork && !job.AllowMobileData) return ContentWait.MobileData;
            if (job.Background && Busy()) return ContentWait.Busy;
            return ContentWait.None;
        }

        private IEnumerator Chunk(ContentJob job, ContentBundle bundle, Action<string, bool> failed)
        {
            long offset = ContentCache.PartLength(bundle);
            // A part file longer than the declared size cannot be resumed and is discarded.
            if (bundle.Size > 0 && offset > bundle.Size) { ContentCache.Delete(bundle); offset = 0; }
            // A part already at full size skips the request and goes straight to the checks.
            if (bundle.Size > 0 && offset == bundle.Size)
            {
                yield return Complete(job, bundle, failed);
                yield break;
            }

            int chunk = job.Background ? BackgroundChunk : ForegroundChunk;
            // The Range end is inclusive. At offset 6 MB, with a 7 MB bundle and a 4 MB chunk,
            // this gives bytes=6291456-7340031. With an unknown size, no Range is sent and the
            // whole file comes in one request.
            long end = bundle.Size > 0 ? Math.Min(bundle.Size, offset + chunk) - 1 : -1;

            long size;
            try { System.IO.Directory.CreateDirectory(ContentCache.Root); }
            catch (Exception caught) { failed("cache folder: " + caught.Message, true); yield break; }

            // The handler appends when resuming and keeps written bytes on abort, so an
            // interrupted chunk still counts. The request has no timeout of its own;
            // ContentDownloadPolicy.Check decides when to give up.
            var request = new UnityWebRequest(bundle.Url, UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerFile(bundle.PartFile, append: offset > 0) { removeFileOnAbort = false },
                disposeDownloadHandlerOnDispose = true,
                timeout = 0
            };
            if (end >= 0) request.SetRequestHeader("Range", "bytes=" + offset + "-" + end);

            string error = null;
            bool fatal = false;
            bool restart = false;
            bool httpError = false;
            float windowStart;

            using (request)
            {
                var op = request.SendWebRequest();
                float started = Time.realtimeSinceStartup;
                ulong lastBytes = 0;
                float lastChange = started;
                // The rate is sampled over one-second windows and averaged half and half with the previous rate.
                windowStart = started;
                long windowBytes = 0;
                bool aborted = false;
                bool answered = false;
                var verdict = ContentRequestVerdict.Continue;

                while (!op.isDone)
                {
                    float now = Time.realtimeSinceStartup;
                    ulong got = request.downloadedBytes;

                    // The host counts as answered once it sends a status code or any bytes.
                    if (!answered)
                    {
                        if (request.responseCode > 0 || got > 0) { answered = true; lastChange = now; }
                    }

                    if (got != lastBytes)
                    {
                        windowBytes += (long)(got - lastBytes);
                        lastBytes = got;
                        lastChange = now;
                        // Estimate while in flight: earlier bundles at full size, plus this
                        // bundle's part before the chunk, plus the bytes received so far.
                        job.DoneBytes = BytesBefore(job, bundle) + offset + (long)got;
                    }
                    if (now - windowStart >= 1f)
                    {
                        double sample = windowBytes / (double)(now - windowStart);
                        // Smoothed half and half: a 2 MB/s rate and a 1 MB/s sample give 1.5 MB/s.
                        job.BytesPerSecond = job.BytesPerSecond <= 0 ? sample : job.BytesPerSecond * .5 + .5 * sample;
                        windowStart = now;
                        windowBytes = 0;
                        job.Notify();
                    }

                    verdict = ContentDownloadPolicy.Check(now - started, now - lastChange, answered);
                    // Any reason to stop aborts the request; bytes already written stay in the
                    // part file.
                    if (job.cancelRequested || verdict != ContentRequestVerdict.Continue || WaitReason(job) != ContentWait.None || Preempted(job))
                    {
                        aborted = true;
                        request.Abort();
                        break;
                    }
                    yield return null;
                }
                var host = ContentDownloadPolicy.Host(bundle.Url);
                long code = request.responseCode;

                if (aborted)
                {
                    if (verdict == ContentRequestVerdict.NoAnswer) error = "no answer from " + host + " in 10 s (" + bundle.Name + ")";
                    else if (verdict == ContentRequestVerdict.Stalled) error = "download stalled: " + bundle.Name + " from " + host;
                }
                else if (request.result == UnityWebRequest.Result.ConnectionError || (request.result != UnityWebRequest.Result.Success && code == 0))
                    error = "network: " + request.error + " (" + bundle.Name + " from " + host + ")";
                else if (code == 416) { restart = true; error = "range rejected, restarting " + bundle.Name; }
                else if (code >= 400) { httpError = true; error = "HTTP " + code + " for " + bundle.Url; fatal = code != 408 && code != 429 && code < 500 || code == 501; }
                else if (code == 200 && offset > 0) { restart = true; error = "server ignored Range for " + bundle.Name; }

                // An abort for pause, cancel, preemption or a wait reason is not a failure: no
                // error is reported and Failures is left unchanged.
                if (aborted && error == null)
                {
                    job.Recount();
                    yield break;
                }
            }

            // An HTTP error may have written its error body after the bytes already on disk, so the part file is cut back to
            // where this chunk started.
            if (restart) ContentCache.Delete(bundle);
            else if (httpError) ContentCache.TrimPart(bundle, offset);
            else if (offset == 0 && error != null) ContentCache.DropEmptyPart(bundle);

            if (error != null) { job.Recount(); failed(error, fatal); yield break; }

            job.Recount();
            // During battle a background job pauses between chunks so the battle's own requests get the link.
            if (job.Background && InBattle())
            {
                // This gives about 0.67 s between chunks; windowStart is reused as the deadline.
                float wait = 1f / 1.5f;
                windowStart = Time.realtimeSinceStartup + wait;
                while (Time.realtimeSinceStartup < windowStart) yield return null;
            }

            size = ContentCache.PartLength(bundle);
            // With an unknown size, one request is the whole file, so it is completed right away.
            if (bundle.Size <= 0 || size >= bundle.Size) yield return Complete(job, bundle, failed);
        }

        /// <summary>
        /// Earlier bundles are counted at their full size.
        /// </summary>
        private static long BytesBefore(ContentJob job, ContentBundle current)
        {
            long before = 0;
            foreach (var b in job.Bundles)
            {
                if (b == current) break;
                before += Math.Max(0, b.Size);
            }
            return before;
        }

        private IEnumerator Complete(ContentJob job, ContentBundle bundle, Action<string, bool> failed)
        {
            long got = ContentCache.PartLength(bundle);
            if (bundle.Size > 0 && got != bundle.Size)
            {
                ContentCache.Delete(bundle);
                failed("size mismatch " + bundle.Name + ": " + got + " / " + bundle.Size, true);
                yield break;
            }
            try
            {
                // File.Move fails when the target exists, so the old cached file is removed first.
                if (System.IO.File.Exists(bundle.File)) System.IO.File.Delete(bundle.File);
                System.IO.File.Move(bundle.PartFile, bundle.File);
            }
            catch (Exception caught) { failed("cache write " + bundle.Name + ": " + caught.Message, true); yield break; }

            // A foreground download checks the CRC by loading the bundle once; a background fetch skips the check.
            if (!job.Background && bundle.Crc != 0)
            {
                var check = AssetBundle.LoadFromFileAsync(bundle.File, bundle.Crc);
                yield return check;
                if (check.assetBundle == null) { ContentCache.Delete(bundle); failed("CRC mismatch " + bundle.Name, true); yield break; }
                // Loaded only to verify the CRC, then unloaded together with its objects.
                check.assetBundle.Unload(true);
            }
            Debug.Log("[Content] downloaded " + bundle.Name + " (" + bundle.Size + " bytes) for " + job.Id + (job.Background ? " in background" : "") + (InBattle() ? " during battle" : ""));
            job.Recount();
            job.Notify();
        }
    }
}
