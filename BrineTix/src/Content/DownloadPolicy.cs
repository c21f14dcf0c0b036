/*
 * Holds the state of one download job and the two enums it reports through. ContentDownloader
 * writes the internal setters as the job is queued, run, waits or ends. Recount rebuilds DoneBytes
 * from what is on disk, Notify raises Changed, and Cancel only sets a flag the downloader checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix.Content
{
    public enum ContentJobState { Queued, Waiting, Running, Done, Failed, Cancelled }

    /// <summary>Why a job that wants to run cannot at this moment.</summary>
    public enum ContentWait { None, Paused, Offline, MobileData, Busy, Retry }

    /// <summary>
    /// One unit of download work: a set of bundles under an id, queued in <see cref="ContentDownloader"/>.
    /// </summary>
    public sealed class ContentJob
    {
        public readonly string Id;
        public readonly List<ContentBundle> Bundles;
        public bool Background { get; internal set; }
        public bool Priority { get; internal set; }
        public bool Paused { get; internal set; }
        public bool AllowMobileData;

        public ContentJobState State { get; internal set; }
        public ContentWait Wait { get; internal set; }
        public long TotalBytes { get; internal set; }
        public long DoneBytes { get; internal set; }
        /// <summary>
        /// Clamped at zero so that a DoneBytes above TotalBytes never shows a negative remainder.
        /// </summary>
        public long RemainingBytes => Math.Max(0, TotalBytes - DoneBytes);
        public double BytesPerSecond { get; internal set; }
        /// <summary>Seconds left at the current rate. Negative while not running or before a rate is known.</summary>
        public double SecondsLeft => BytesPerSecond > 1 && State == ContentJobState.Running ? RemainingBytes / BytesPerSecond : -1;
        public int Failures { get; internal set; }
        public string Error { get; internal set; } = "";
        /// <summary>
        /// With no known total, the bar reads 1 only once the job is Done. With a total of 4 MB and
        /// 3 MB done, it reads 0.75.
        /// </summary>
        public float Progress => TotalBytes <= 0 ? (State == ContentJobState.Done ? 1 : 0) : Mathf.Clamp01((float)DoneBytes / TotalBytes);
        public bool Finished => State == ContentJobState.Done || State == ContentJobState.Failed || State == ContentJobState.Cancelled;

        public event Action<ContentJob> Changed;
        internal bool cancelRequested;
        /// <summary>
        /// Finish sets this to true only for Done. TrySetResult ignores any later attempts once a
        /// result is set.
        /// </summary>
        internal readonly System.Threading.Tasks.TaskCompletionSource<bool> completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
        public System.Threading.Tasks.Task<bool> Completion => completion.Task;

        internal ContentJob(string id, List<ContentBundle> bundles, bool background, bool allowMobileData, bool paused = false)
        {
            Id = id; Bundles = bundles; Background = background; AllowMobileData = allowMobileData; Paused = paused;
            if (paused) { State = ContentJobState.Waiting; Wait = ContentWait.Paused; }
            // A bundle whose size is zero or negative adds nothing to the total.
            foreach (var b in bundles) TotalBytes += Math.Max(0, b.Size);
            Recount();
        }

        internal void Recount()
        {
            long done = 0;
            // A present bundle counts its full size, and a partial one counts its part length
            // capped at the size. A size of 10 with a 12-byte part counts 10, and a size of -1
            // counts 0.
            foreach (var b in Bundles) done += b.Present ? Math.Max(0, b.Size) : Math.Min(Math.Max(0, b.Size), ContentCache.PartLength(b));
            DoneBytes = done;
        }

        internal void Notify()
        {
            // A throwing handler is logged rather than thrown into the downloader coroutine that
            // called Notify.
            try { Changed?.Invoke(this); }
            catch (Exception caught) { Debug.LogException(caught); }
        }

        /// <summary>
        /// The job ends as Cancelled, with Completion false, only when Process next checks this
        /// flag.
        /// </summary>
        public void Cancel() => cancelRequested = true;
    }
}
