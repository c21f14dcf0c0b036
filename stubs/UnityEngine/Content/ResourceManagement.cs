// Stand-in for Unity's Addressables package (com.unity.addressables), its ResourceManagement part: not Unity.
// Operation handles over one shared operation object (completed on the player loop's thread, released by count),
// resource locations, the asset bundle request options, and the resource manager's internal-id transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.StandIn;

namespace UnityEngine.ResourceManagement
{
    public partial class ResourceManager
    {
        /// <summary>Maps a location to the id it loads from (Addressables.InternalIdTransformFunc sets it).</summary>
        public Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        public string TransformInternalId(IResourceLocation location)
        {
            // A null location gives null here. Addressables reads location.InternalId without a
            // check, so it throws a NullReferenceException.
            if (location == null) return null;
            return InternalIdTransformFunc == null ? location.InternalId : InternalIdTransformFunc(location);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>The operation shared by every handle to it. Handles stay valid until its last reference is released.</summary>
    internal abstract class ResourceOperation
    {
        internal int Version;
        internal int References = 1;
        internal bool Done;
        internal bool AutoRelease;
        internal AsyncOperationStatus Status;
        internal Exception Error;
        internal float Progress;
        /// <summary>Runs when the last reference is released (e.g. drops the bundles an asset came from).</summary>
        internal Action OnRelease;
        readonly List<KeyValuePair<Delegate, Action>> m_Completed = new List<KeyValuePair<Delegate, Action>>();

        internal abstract object ResultObject { get; }
        internal abstract Task<object> TaskObject { get; }
        protected abstract void SetTask();

        /// <summary>Adding a callback to a finished operation runs it on the next frame, as Unity does.</summary>
        internal void AddCompleted(Delegate key, Action run)
        {
            if (key == null) return;
            if (Done) ContentThread.Post(run);
            else m_Completed.Add(new KeyValuePair<Delegate, Action>(key, run));
        }

        internal void RemoveCompleted(Delegate key)
        {
            int i = m_Completed.FindIndex(p => p.Key == (object)key);
            if (i >= 0) m_Completed.RemoveAt(i);
        }

        internal void Finish(AsyncOperationStatus status, Exception error)
        {
            if (Done) return;
            Done = true; Progress = 1f; Status = status; Error = error;
            if (error != null) Debug.LogException(error);
            var callbacks = m_Completed.ToArray();
            m_Completed.Clear();
            foreach (var callback in callbacks)
                try { callback.Value(); } catch (Exception e) { Debug.LogException(e); }
            SetTask();
            if (AutoRelease) Release();
        }

        internal void Acquire() => References++;

        internal void Release()
        {
            if (References <= 0) return;
            if (--References > 0) return;
            Version++;
            var release = OnRelease; OnRelease = null;
            release?.Invoke();
        }
    }

    internal sealed class ResourceOperation<T> : ResourceOperation
    {
        internal T Result;
        readonly TaskCompletionSource<T> m_Task = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task<object> m_TaskObject;

        internal Task<T> Task => m_Task.Task;
        internal override object ResultObject => Result;
        internal override Task<object> TaskObject => m_TaskObject ??= Box();
        async Task<object> Box() => await m_Task.Task.ConfigureAwait(false);
        protected override void SetTask() => m_Task.TrySetResult(Result);

        internal void Succeed(T result) { Result = result; Finish(AsyncOperationStatus.Succeeded, null); }
        internal void Fail(Exception error, T result = default) { Result = result; Finish(AsyncOperationStatus.Failed, error); }

        internal AsyncOperationHandle<T> Handle() => new AsyncOperationHandle<T>(this);

        /// <summary>An operation that finishes when the given task does (the task runs its continuations on the player loop).</summary>
        internal static AsyncOperationHandle<T> Run(Func<Task<T>> work, bool autoRelease = false)
        {
            var op = new ResourceOperation<T> { AutoRelease = autoRelease };
            var handle = op.Handle();
            Task<T> task;
            try { task = work(); }
            catch (Exception e) { op.Fail(e); return handle; }
            if (task.IsCompleted) Complete(op, task);
            else task.ContinueWith(t => ContentThread.Post(() => Complete(op, t)), TaskScheduler.Default);
            return handle;
        }

        static void Complete(ResourceOperation<T> op, Task<T> task)
        {
            if (task.IsCompletedSuccessfully) op.Succeed(task.Result);
            else op.Fail(task.Exception?.GetBaseException() ?? new OperationCanceledException());
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly ResourceOperation<TObject> m_Op;
        readonly int m_Version;

        internal AsyncOperationHandle(ResourceOperation<TObject> op) { m_Op = op; m_Version = op.Version; }

        public bool IsValid() => m_Op != null && m_Op.Version == m_Version;
        public bool IsDone => !IsValid() || m_Op.Done;
        /// <summary>
        /// A default handle gives None, default, null, 0 and a finished task of default for Status,
        /// Result, OperationException, PercentComplete and Task. A released handle still reads the
        /// operation. Addressables throws for both, because its handle reaches the operation only
        /// through a validity check.
        /// </summary>
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public TObject Result => m_Op != null ? m_Op.Result : default;
        public Exception OperationException => m_Op?.Error;
        public float PercentComplete => m_Op?.Progress ?? 0f;
        public Task<TObject> Task => m_Op != null ? m_Op.Task : System.Threading.Tasks.Task.FromResult(default(TObject));
        /// <summary>
        /// This is always the result type's name here. Addressables gives the operation's own debug
        /// name, or "InvalidHandle" for an invalid handle.
        /// </summary>
        public string DebugName => typeof(TObject).Name;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            // On a default handle the callback is dropped without an error. Addressables throws
            // there, because it reaches the operation through the same validity check.
            add { var self = this; m_Op?.AddCompleted(value, () => value(self)); }
            remove { m_Op?.RemoveCompleted(value); }
        }

        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add { AsyncOperationHandle self = this; m_Op?.AddCompleted(value, () => value(self)); }
            remove { m_Op?.RemoveCompleted(value); }
        }

        public void Release() { if (IsValid()) m_Op.Release(); }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.m_Op, handle.m_Version);

        public bool Equals(AsyncOperationHandle<TObject> other) => m_Op == other.m_Op && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> other && Equals(other);
        public override int GetHashCode() => m_Op == null ? 0 : m_Op.GetHashCode() * 17 + m_Version;

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly ResourceOperation m_Op;
        readonly int m_Version;

        internal AsyncOperationHandle(ResourceOperation op, int version) { m_Op = op; m_Version = version; }

        public bool IsValid() => m_Op != null && m_Op.Version == m_Version;
        public bool IsDone => !IsValid() || m_Op.Done;
        /// <summary>
        /// As in the typed handle, these give defaults or read a released operation where
        /// Addressables throws for an invalid handle.
        /// </summary>
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public object Result => m_Op?.ResultObject;
        public Exception OperationException => m_Op?.Error;
        public float PercentComplete => m_Op?.Progress ?? 0f;
        public Task<object> Task => m_Op != null ? m_Op.TaskObject : System.Threading.Tasks.Task.FromResult<object>(null);

        public event Action<AsyncOperationHandle> Completed
        {
            add { var self = this; m_Op?.AddCompleted(value, () => value(self)); }
            remove { m_Op?.RemoveCompleted(value); }
        }

        public AsyncOperationHandle<T> Convert<T>()
        {
            if (m_Op == null) return default;
            if (!(m_Op is ResourceOperation<T> typed)) throw new InvalidCastException("The operation's result is not a " + typeof(T).Name);
            return new AsyncOperationHandle<T>(typed);
        }

        public void Release() { if (IsValid()) m_Op.Release(); }

        public bool Equals(AsyncOperationHandle other) => m_Op == other.m_Op && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle other && Equals(other);
        public override int GetHashCode() => m_Op == null ? 0 : m_Op.GetHashCode() * 17 + m_Version;

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public partial interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
        bool HasDependencies { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public partial class ResourceLocationBase : IResourceLocation
    {
        readonly List<IResourceLocation> m_Dependencies;

        public ResourceLocationBase(string name, string id, string providerId, Type resourceType, params IResourceLocation[] dependencies)
        {
            // A null or empty id or providerId is accepted. Addressables' ResourceLocationBase
            // throws ArgumentNullException for either.
            PrimaryKey = name; InternalId = id; ProviderId = providerId; ResourceType = resourceType;
            m_Dependencies = new List<IResourceLocation>(dependencies ?? new IResourceLocation[0]);
        }

        public string InternalId { get; }
        public string ProviderId { get; }
        public IList<IResourceLocation> Dependencies => m_Dependencies;
        public bool HasDependencies => m_Dependencies.Count > 0;
        public object Data { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; }
        public override string ToString() => InternalId;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>What a bundle location carries: its name, CRC (0 = unchecked), size in bytes and content hash.</summary>
    public partial class AssetBundleRequestOptions
    {
        public string BundleName { get; set; }
        public uint Crc { get; set; }
        public long BundleSize { get; set; }
        public string Hash { get; set; }
    }
}

namespace UnityEngine.ResourceManagement.Util
{
    public static partial class ResourceManagerConfig
    {
        /// <summary>True for an address fetched over the network: a URL that is not a file on this machine.</summary>
        public static bool ShouldPathUseWebRequest(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.Contains("://")) return false;
            try { return !File.Exists(path); } catch (Exception) { return true; }
        }
    }
}
