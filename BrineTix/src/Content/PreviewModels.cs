using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BrineTix.Content
{
    /// <summary>Loads the 3D model of a preview pack and keeps it alive until released, so the pack's bundles
    /// are not unloaded while the model is on screen.</summary>
    public static class PreviewModels
    {
        private static readonly Dictionary<string, AsyncOperationHandle<GameObject>> handles = new Dictionary<string, AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Each address gets one discard-and-reload after a failed load. The set is never cleared,
        /// so a second failure for the same address stays failed.
        /// </summary>
        private static readonly HashSet<string> retried = new HashSet<string>();
        /// <summary>
        /// Holds addresses still asked for. A finished download reloads only these, so a Release
        /// made during the download stops the model from loading afterwards.
        /// </summary>
        private static readonly HashSet<string> Wanted = new HashSet<string>();

        public static bool Known(string address) => !string.IsNullOrEmpty(address) && ContentPacks.IsReady && ContentPacks.PreviewKnown(address);

        /// <summary>The prefab once it has loaded, otherwise null. Never loads anything.</summary>
        public static GameObject Loaded(string address)
        {
            if (string.IsNullOrEmpty(address) || !handles.TryGetValue(address, out var handle) || !handle.IsValid() || !handle.IsDone) return null;
            return handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
        }

        /// <summary>Starts downloading the pack and then loading the model. Repeated calls do nothing while it is going.</summary>
        public static void Request(string address)
        {
            // A handle present means the load is running or done, so repeated calls return here.
            if (!Known(address) || handles.ContainsKey(address)) return;
            if (!ContentPacks.PreviewInstalled(address))
            {
                var job = ContentPacks.RequestPreview(address);
                // Removing before adding keeps repeated calls during one download from subscribing
                // twice to the same job.
                job.Changed -= Downloaded;
                job.Changed += Downloaded;
                return;
            }
            var handle = Addressables.LoadAssetAsync<GameObject>(address);
            // Stored before Completed is attached, so a callback that runs at once still finds and
            // removes its entry.
            handles[address] = handle;
            handle.Completed += done =>
            {
                if (done.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogError($"[Content] preview {address} failed to load: {done.OperationException?.Message}");
                    handles.Remove(address);
                    Addressables.Release(done);
                    // Only the first failure discards the pack and requests it again. Later
                    // failures keep the Failed state.
                    if (retried.Add(address))
                    {
                        ContentPacks.Discard(address);
                        Request(address);
                    }
                }
            };
        }

        private static void Downloaded(ContentJob job)
        {
            // Until the job is Done, the handler stays subscribed.
            if (job.State != ContentJobState.Done || !job.Id.StartsWith("preview:", System.StringComparison.Ordinal)) return;
            job.Changed -= Downloaded;
            var address = job.Id.Substring("preview:".Length);
            if (Wanted.Contains(address)) Request(address);
        }

        /// <summary>Marks the pack as wanted; it is downloaded right now if allowed, otherwise as soon as that
        /// becomes possible. Release gives it up again.</summary>
        public static void Want(string address)
        {
            if (string.IsNullOrEmpty(address)) return;
            Wanted.Add(address);
            Request(address);
        }

        public static PreviewState State(string address, out float progress)
        {
            progress = 0;
            if (!Known(address)) return PreviewState.None;
            if (handles.TryGetValue(address, out var handle) && handle.IsValid())
            {
                // The pack is already on the device here, so download progress reads as complete.
                if (!handle.IsDone) { progress = 1; return PreviewState.Loading; }
                return handle.Status == AsyncOperationStatus.Succeeded ? PreviewState.Ready : PreviewState.Failed;
            }
            var job = ContentPacks.PreviewJob(address);
            if (job == null)
            {
                // With no handle and no job, an installed pack only waits for its load to start,
                // unless its one retry is spent. Otherwise it is reported as failed.
                return ContentPacks.PreviewInstalled(address) && !retried.Contains(address) ? PreviewState.Loading : PreviewState.Failed;
            }
            progress = job.Progress;
            if (job.State == ContentJobState.Failed) return PreviewState.Failed;
            if (job.Paused) return PreviewState.Paused;
            if (job.Wait == ContentWait.MobileData) return PreviewState.WaitingWifi;
            if (job.Wait == ContentWait.Offline) return PreviewState.Offline;
            return PreviewState.Downloading;
        }

        /// <summary>Gives up on every wanted preview at once.</summary>
        public static void ReleaseAll()
        {
            Wanted.Clear();
            if (handles.Count == 0) return;
            foreach (var handle in handles.Values) if (handle.IsValid()) Addressables.Release(handle);
            handles.Clear();
        }

        public static void Release(string address)
        {
            Wanted.Remove(address);
            if (address != null && handles.TryGetValue(address, out var handle))
            {
                handles.Remove(address);
                if (handle.IsValid()) Addressables.Release(handle);
            }
        }
    }
}
