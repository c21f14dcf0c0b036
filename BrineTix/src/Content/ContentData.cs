using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BrineTix.Core;

namespace BrineTix.Content
{
    /// <summary>Which answer the device gave when checking for a newer catalog.</summary>
    public enum CatalogCheck
    {
        /// <summary>The catalog on the server is the one the device already has.</summary>
        UpToDate,
        /// <summary>The catalog on the server differs from the one the device has.</summary>
        Update,
        /// <summary>The content address could not be reached; the device keeps what it has.</summary>
        Offline
    }

    /// <summary>
    /// The rules of the content catalog that can be checked without Unity's content service.
    /// </summary>
    public static class ContentCatalogPolicy
    {
        /// <summary>What a check of the server's catalog decides: nothing when unreachable.</summary>
        public static CatalogCheck Check(string remoteHash, string currentHash)
        {
            // A blank or whitespace-only remote hash means the server gave no answer, so the
            // result is Offline rather than Update. Both sides are trimmed, so " abc " and "abc"
            // count as UpToDate. A null current hash counts as empty, so any real remote hash then
            // yields Update.
            string remote = (remoteHash ?? "").Trim();
            if (remote.Length == 0) return CatalogCheck.Offline;
            return remote == (currentHash ?? "").Trim() ? CatalogCheck.UpToDate : CatalogCheck.Update;
        }

        /// <summary>
        /// Why a leftover of the catalog kept for an offline start must not be loaded, or null when
        /// it may be — one of the core bundles may have been deleted, and a catalog that points at
        /// missing content installs one half of it while it fails on the rest.
        /// </summary>
        public static string DropReason(string cachedHash, bool markerPresent, string markerHash,
            IEnumerable<string> core, Func<string, bool> present)
        {
            if (!markerPresent) return "no marker";
            // An empty cached hash is always dropped, even when the marker hash is empty too. Two
            // blank values must never count as a match.
            if ((markerHash ?? "").Trim() != (cachedHash ?? "").Trim() || (cachedHash ?? "").Trim().Length == 0)
                return "marker names another catalog";
            // A null core list skips the bundle check. Otherwise the first missing bundle ends the
            // scan and is named in the reason.
            if (core != null)
                foreach (string bundle in core)
                    if (!present(bundle)) return "core bundle missing: " + bundle;
            return null;
        }

        /// <summary>
        /// Cached content may only be cleaned up after a check found the catalog up to date, or
        /// when there is no remote catalog at all.
        /// </summary>
        public static bool CleanupAllowed(CatalogCheck? check, bool hasRemoteCatalog)
            => !hasRemoteCatalog || check == CatalogCheck.UpToDate;

        /// <summary>
        /// The bundles an offline start needs — every bundle no content pack holds plus those of
        /// the packaged language, each once.
        /// </summary>
        public static List<string> Core(IEnumerable<string> all, ICollection<string> inPacks,
            IEnumerable<string> builtInLanguage)
        {
            var result = new List<string>();
            // Duplicates are found ignoring case, so "Ui" and "ui" add one entry. The pack test
            // uses whatever comparer inPacks itself has.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string bundle in all)
                if (!inPacks.Contains(bundle) && seen.Add(bundle)) result.Add(bundle);
            // Language bundles are added even when a pack holds them, after all the others. The
            // order is pack-free bundles as listed in all, then language bundles.
            foreach (string bundle in builtInLanguage)
                if (seen.Add(bundle)) result.Add(bundle);
            return result;
        }

        /// <summary>The keys both versions carry whose value changed, sorted.</summary>
        public static List<string> Changed(IDictionary<string, string> before, IDictionary<string, string> now)
        {
            var result = new List<string>();
            // A null side yields an empty list. Keys present on only one side are ignored, so
            // additions and removals never show up here.
            if (before == null || now == null) return result;
            foreach (var pair in now)
                if (before.TryGetValue(pair.Key, out var old) && old != pair.Value) result.Add(pair.Key);
            // The ordinal sort gives the same order whatever the dictionaries' enumeration order.
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        /// <summary>The packs that were installed before and are gone now, except the packaged one, each once.</summary>
        public static List<string> Requeue(IEnumerable<string> installedBefore, Func<string, bool> installedNow,
            string builtIn)
        {
            var result = new List<string>();
            foreach (string pack in installedBefore)
                if (pack != builtIn && !installedNow(pack) && !result.Contains(pack)) result.Add(pack);
            return result;
        }
    }

    /// <summary>
    /// Loads the music list, the skin list and the card pictures the content downloads carry into
    /// the application while it runs; without a download the packaged data stays untouched.
    /// </summary>
    public static class ContentData
    {
        public const string MusicCatalogAddress = "Catalog-music";
        public const string SkinCatalogAddress = "Catalog-skins";
        public const string CatalogLabel = "Catalog";
        public const string SkinLabel = "Skin";
        public const string ArtLabel = "Art";

        /// <summary>
        /// Set on the first load that had to wait and cleared only by Reset. At most one LoadAsync
        /// per run waits for the catalog job. The reload it starts cannot queue a further wait.
        /// </summary>
        private static bool retryQueued;

        public static string SkinAddress(string id) => "Skins/" + id;
        public static string ArtAddress(string name) => "Art/" + name;
        public static string SkinPackLabel(string id) => "SkinPack-" + id;

        /// <summary>Raised whenever the downloaded content changed what the game shows.</summary>
        public static event Action Changed;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. Static state from an earlier
        /// play session in the editor is cleared here, even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Changed = null;
            SkinSource = MusicSource = "built-in";
            retryQueued = false;
        }

        /// <summary>Where the installed music list and skin list come from — for tests.</summary>
        public static string MusicSource { get; private set; } = "built-in";
        public static string SkinSource { get; private set; } = "built-in";

        private static void Log(string text)
        {
            if (ContentLocation.Development) Debug.Log("[Content] data " + text);
        }

        internal static void NotifyChanged() => Changed?.Invoke();

        /// <summary>
        /// Loads the downloaded music and skin list and prepares the card pictures. Everything
        /// stays with the packaged data while the catalogs' groups are not downloaded yet; once the
        /// catalog download finishes, it loads again.
        /// </summary>
        public static async Task LoadAsync()
        {
            // Before the content packs are ready the locators are not usable. Nothing is touched
            // and no retry is queued.
            if (!ContentPacks.IsReady) return;
            bool waiting = false;

            // Music catalog.
            var music = await LoadText(MusicCatalogAddress);
            // A catalog still downloading does not stop the other one from loading. Both are
            // checked on every pass.
            if (music.waiting) waiting = true;
            else if (music.text != null)
            {
                // On rejection MusicSource keeps its earlier value, so a previously applied list
                // stays reported.
                if (GameMusic.Apply(music.text, out var reason))
                {
                    MusicSource = "content";
                }
                else Debug.LogError("[Content] music list of the content rejected: " + reason);
            }

            // Skin catalog.
            var skins = await LoadText(SkinCatalogAddress);
            if (skins.waiting) waiting = true;
            else if (skins.text != null)
            {
                // Parse, Validate and Configure share one try. A throwing document leaves the
                // current skin list in place.
                try
                {
                    var document = SkinCatalogSource.Parse(skins.text);
                    var problems = SkinCatalog.Validate(document);
                    // The skin list is replaced only by a document with no validation problems at
                    // all.
                    if (problems.Count == 0)
                    {
                        SkinCatalog.Configure(document);
                        SkinSource = "content";
                    }
                    else Debug.LogError("[Content] skin list of the content rejected: " + string.Join("; ", problems));
                }
                catch (Exception exception)
                {
                    Debug.LogError("[Content] skin list of the content rejected: " + exception.Message);
                }
            }

            // Card picture names are collected before skins load and before Changed is raised.
            // Listeners then see music, skins and pictures in one consistent state.
            CardArt.Refresh();
            SkinContent.LoadInstalled();
            Log("music list " + MusicSource + " (" + GameMusic.Tracks.Count + " tracks), skin list "
                + SkinSource + " (" + SkinCatalog.Skins.Count + " skins), downloadable skins "
                + SkinContent.Ids().Count + ", changed card pictures " + CardArt.Count);
            // Raised on every pass, also when nothing was replaced.
            Changed?.Invoke();

            if (waiting && !retryQueued)
            {
                retryQueued = true;
                // Without a running catalog job nothing waits. retryQueued still stays set, so no
                // later load waits either.
                var job = ContentDownloader.Instance.Find("core:catalog");
                if (job != null)
                {
                    await job.Completion;
                    // Only a finished, successful download loads again. A failed one leaves the
                    // packaged data in use.
                    if (job.State == ContentJobState.Done) await LoadAsync();
                }
            }
        }

        /// <summary>Loads a small text asset the downloaded catalogs carry.</summary>
        private static async Task<(string text, bool waiting)> LoadText(string address)
        {
            // An address no locator knows is not an error. The packaged data stays and no retry is
            // asked for.
            if (!Located(address, typeof(TextAsset))) return (null, false);
            // Without the finished download the asset would be empty — keep the packaged data
            // until the background download has delivered the whole group.
            var bundles = ContentCache.Bundles(new object[] { address }, null);
            // Loading before every bundle is present would give an empty asset, so the caller is
            // told to wait.
            if (!ContentCache.AllPresent(bundles))
            {
                Log(address + ": its bundle is not on the device yet");
                return (null, true);
            }
            var handle = Addressables.LoadAssetAsync<TextAsset>(address);
            await handle.Task;
            // A failed load or null result gives null text with waiting false. It is logged and
            // not retried.
            string text = handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null
                ? handle.Result.text : null;
            if (text == null) Debug.LogError("[Content] " + address + " failed to load: " + handle.OperationException?.Message);
            // Released on success and failure alike, once the text has been read.
            if (handle.IsValid()) Addressables.Release(handle);
            return (text, false);
        }

        /// <summary>Downloads the skins and card pictures ahead of time in the background.</summary>
        public static void StartPrefetch()
        {
            SkinContent.PrefetchAll();
            CardArt.PrefetchAll();
        }

        internal static bool Located(object key, Type type)
        {
            foreach (var locator in Addressables.ResourceLocators)
                if (locator.Locate(key, type, out var locations) && locations != null && locations.Count > 0)
                    return true;
            return false;
        }

        internal static List<string> Addresses(string label, Type type)
        {
            var result = new List<string>();
            // Addresses are deduplicated across locators by primary key, case-sensitively. The
            // ordinal sort makes the order independent of locator order.
            var seen = new HashSet<string>();
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (!locator.Locate(label, type, out var locations) || locations == null) continue;
                foreach (var location in locations)
                    if (seen.Add(location.PrimaryKey)) result.Add(location.PrimaryKey);
            }
            result.Sort(StringComparer.Ordinal);
            return result;
        }
    }

    /// <summary>
    /// What a downloadable hero skin describes — the addresses of its assets in the skin's own
    /// content bundle and the effect colors of its HeroSkinDefinition.
    /// </summary>
    [Serializable]
    public sealed class SkinBundleData
    {
        /// <summary>
        /// JsonUtility fills these public fields by name, so the JSON keys must match the field
        /// names exactly.
        /// </summary>
        public string id = "";
        public string previewModel = "";
        /// <summary>The hero model the skin changes.</summary>
        public string model = "";
        /// <summary>Card, portrait and tavern artwork addresses — each a Texture2D or a Sprite.</summary>
        public string card = "";
        /// <summary>
        /// Chooses whether card is loaded as a Sprite or a Texture2D. The same applies to
        /// portraitSprite and tavernSprite.
        /// </summary>
        public bool cardSprite;
        public string portrait = "";
        public bool portraitSprite;
        public string tavernArtwork = "";
        public bool tavernSprite;
        public string[] materials = new string[0];
        public Color effectColor = Color.clear;
        public Color effectAccent = Color.clear;
        public Color ultimateColor = Color.clear;
    }

    /// <summary>What one downloadable skin is doing right now.</summary>
    public enum SkinContentState
    {
        /// <summary>The packaged skin of the game — always ready.</summary>
        BuiltIn,
        Ready,
        Waiting,
        Downloading,
        Loading,
        Failed,
        /// <summary>The skin is not in the skin catalog and not packaged.</summary>
        Unknown
    }

    /// <summary>
    /// The game's hero skins that arrive as content downloads — one content bundle each, loaded
    /// and registered once its bundles are on the device.
    /// </summary>
    public static class SkinContent
    {
        /// <summary>
        /// An entry exists while a skin is loading or loaded. It is removed again on failure, so
        /// its presence blocks a second load.
        /// </summary>
        private static readonly Dictionary<string, List<AsyncOperationHandle>> handles
            = new Dictionary<string, List<AsyncOperationHandle>>();
        /// <summary>
        /// Ids whose download was asked for. Their missing bytes count in MissingBytes.
        /// </summary>
        private static readonly HashSet<string> requested = new HashSet<string>();
        /// <summary>
        /// Ids that already used their one reload after a failure. Cleared only by Reset.
        /// </summary>
        private static readonly HashSet<string> retried = new HashSet<string>();
        /// <summary>
        /// Ids the catalog did not name once the packs were ready. Cleared by LoadInstalled.
        /// </summary>
        private static readonly HashSet<string> unknown = new HashSet<string>();
        private static readonly HashSet<string> loaded = new HashSet<string>();

        private static string JobId(string id) => "skin:" + id;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            handles.Clear();
            requested.Clear();
            retried.Clear();
            unknown.Clear();
            loaded.Clear();
        }

        /// <summary>The ids the downloaded skin catalog names — one address each — sorted by id.</summary>
        public static List<string> Ids()
        {
            var result = new List<string>();
            if (!ContentPacks.IsReady) return result;
            foreach (var address in ContentData.Addresses(ContentData.SkinLabel, typeof(TextAsset)))
            {
                if (!address.StartsWith("Skins/", StringComparison.Ordinal)) continue;
                // Only direct children of "Skins/" (6 characters) count. "Skins/knight" gives
                // "knight"; "Skins/a/b" is skipped. The order stays sorted from Addresses.
                if (address.IndexOf('/', 6) >= 0) continue;
                result.Add(address.Substring(6));
            }
            return result;
        }

        /// <summary>True when the downloaded skin catalog names the id.</summary>
        public static bool Known(string id)
            => !string.IsNullOrEmpty(id) && ContentPacks.IsReady
               && ContentData.Located(ContentData.SkinAddress(id), typeof(TextAsset));

        /// <summary>True when every bundle of the skin is on the device.</summary>
        public static bool Installed(string id) => Known(id) && ContentCache.AllPresent(Bundles(id));

        public static List<ContentBundle> Bundles(string id)
            => ContentCache.Bundles(new object[] { ContentData.SkinPackLabel(id) }, null);

        /// <summary>The total size of the requested skins that are known but not on the device yet.</summary>
        public static long MissingBytes()
        {
            long total = 0;
            // Requested ids the catalog does not name add nothing.
            foreach (var id in requested) if (Known(id)) total += ContentCache.MissingBytes(Bundles(id));
            return total;
        }

        /// <summary>Starts the skin's download — call this only with the player interested in it.</summary>
        public static void Request(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (BalanceAssetLibrary.BuiltInSkin(id)) return;
            // A skin already loading, loaded or known to be missing is never requested again.
            if (handles.ContainsKey(id) || unknown.Contains(id)) return;
            // The first request always goes on. A repeat goes on only when its job is no longer
            // found.
            if (!requested.Add(id) && ContentDownloader.Instance.Find(JobId(id)) != null) return;
            if (!Known(id))
            {
                requested.Remove(id);
                // Only remembered as unknown once the packs are ready. Before that the catalog may
                // still name it later.
                if (ContentPacks.IsReady) unknown.Add(id);
                return;
            }
            if (!ContentCache.AllPresent(Bundles(id)))
            {
                var job = ContentDownloader.Instance.Enqueue(JobId(id), Bundles(id), background: false,
                    ContentPacks.MobileAllowed, false, false);
                // A paused job is resumed, because the player is waiting for this skin.
                if (job.Paused) ContentDownloader.Instance.Resume(job);
                // Removing before adding keeps one handler, even when the same job is returned to
                // repeated requests.
                job.Changed -= Downloaded;
                job.Changed += Downloaded;
                return;
            }
            Load(id);
        }

        private static void Downloaded(ContentJob job)
        {
            // Only a job in a final state is handled. The id follows the 5-character "skin:"
            // prefix.
            if (!job.Finished || !job.Id.StartsWith("skin:", StringComparison.Ordinal)) return;
            job.Changed -= Downloaded;
            string id = job.Id.Substring(5);
            // A finished job no longer counts as requested.
            requested.Remove(id);
            if (job.State == ContentJobState.Done) Load(id);
            else ContentData.NotifyChanged();
        }

        private static async Task<T> LoadPart<T>(List<AsyncOperationHandle> owned, string address) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(address)) return null;
            var handle = Addressables.LoadAssetAsync<T>(address);
            // The handle is recorded before awaiting, so even a failed load's handle is released
            // by the caller.
            owned.Add(handle);
            await handle.Task;
            if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
                throw new Exception(address + ": " + handle.OperationException?.Message);
            return handle.Result;
        }

        /// <summary>Loads a card, portrait or artwork picture of a skin — a Texture2D or a Sprite.</summary>
        private static async Task<UnityEngine.Object> Picture(List<AsyncOperationHandle> owned, string address,
            bool sprite)
        {
            if (string.IsNullOrEmpty(address)) return null;
            return sprite
                ? (UnityEngine.Object)await LoadPart<Sprite>(owned, address)
                : await LoadPart<Texture2D>(owned, address);
        }

        /// <summary>
        /// Exceptions are all caught inside, which async void requires. The handles entry is
        /// claimed before the first await, so overlapping calls load a skin once.
        /// </summary>
        private static async void Load(string id)
        {
            if (handles.ContainsKey(id)) return;
            var owned = new List<AsyncOperationHandle>();
            handles[id] = owned;
            try
            {
                var text = await LoadPart<TextAsset>(owned, ContentData.SkinAddress(id));
                var data = JsonUtility.FromJson<SkinBundleData>(text.text);
                // A description naming another id is rejected. This also catches an empty or
                // unparsable text.
                if (data == null || data.id != id)
                    throw new Exception("the description names " + (data?.id));
                var skin = ScriptableObject.CreateInstance<HeroSkinDefinition>();
                skin.name = id;
                skin.id = id;
                skin.previewModel = data.previewModel ?? "";
                skin.model = await LoadPart<GameObject>(owned, data.model);
                // A missing materials array becomes an empty one. Materials load one after another
                // in listed order.
                var materials = new Material[data.materials?.Length ?? 0];
                for (int i = 0; i < materials.Length; i++)
                    materials[i] = await LoadPart<Material>(owned, data.materials[i]);
                skin.materials = materials;
                skin.card = await Picture(owned, data.card, data.cardSprite);
                skin.portrait = await Picture(owned, data.portrait, data.portraitSprite);
                skin.tavernArtwork = await Picture(owned, data.tavernArtwork, data.tavernSprite);
                skin.effectColor = data.effectColor;
                skin.effectAccent = data.effectAccent;
                skin.ultimateColor = data.ultimateColor;
                // Registered only after every part loaded. Any failure leaves nothing registered.
                BalanceAssetLibrary.RegisterDownloadedSkin(skin);
                loaded.Add(id);
                if (ContentLocation.Development) Debug.Log("[Content] skin " + id + " loaded from the downloadable content");
                ContentData.NotifyChanged();
            }
            catch (Exception exception)
            {
                Debug.LogError("[Content] skin " + id + " failed to load: " + exception.Message);
                foreach (var handle in owned) if (handle.IsValid()) Addressables.Release(handle);
                // Dropping the entry lets a later Request load the skin again.
                handles.Remove(id);
                // One new try: a damaged copy of the skin's bundles is deleted and downloaded
                // again; without that the skin would stay unavailable until the next start.
                if (retried.Add(id))
                {
                    // Deleting the bundles makes the following Request queue a fresh download
                    // instead of loading the same copy again.
                    foreach (var bundle in Bundles(id)) ContentCache.Delete(bundle);
                    Request(id);
                }
            }
        }

        /// <summary>Loads every downloaded skin whose content is on the device.</summary>
        public static void LoadInstalled()
        {
            // A reloaded catalog may now name ids that were unknown before.
            unknown.Clear();
            foreach (var id in Ids())
            {
                if (BalanceAssetLibrary.BuiltInSkin(id)) continue;
                if (ContentCache.AllPresent(Bundles(id))) Load(id);
            }
        }

        /// <summary>Queues the download of every downloadable skin that is not on the device yet.</summary>
        public static void PrefetchAll()
        {
            foreach (var id in Ids())
            {
                if (BalanceAssetLibrary.BuiltInSkin(id) || handles.ContainsKey(id)) continue;
                if (ContentCache.AllPresent(Bundles(id))) continue;
                var job = ContentDownloader.Instance.Enqueue(JobId(id), Bundles(id), true,
                    ContentPacks.MobileData == MobileDataChoice.Allow, false, false);
                job.Changed -= Downloaded;
                job.Changed += Downloaded;
            }
        }

        public static SkinContentState State(string id, out float progress)
        {
            progress = 0f;
            // Order matters: a registered skin reports Ready even after its job is gone, and a
            // running load reports Loading before any catalog lookup.
            if (BalanceAssetLibrary.BuiltInSkin(id)) return SkinContentState.BuiltIn;
            if (loaded.Contains(id))
            {
                progress = 1f;
                return SkinContentState.Ready;
            }
            if (handles.ContainsKey(id)) return SkinContentState.Loading;
            if (!Known(id)) return SkinContentState.Unknown;
            var job = ContentDownloader.Instance.Find(JobId(id));
            if (job == null)
            {
                // No job and bundles missing: Failed after the one retry was used, otherwise
                // Waiting. No job with all bundles present means the load is about to start.
                if (!ContentCache.AllPresent(Bundles(id))) return retried.Contains(id) ? SkinContentState.Failed : SkinContentState.Waiting;
                return SkinContentState.Loading;
            }
            progress = job.Progress;
            if (job.State == ContentJobState.Failed) return SkinContentState.Failed;
            // Any wait reason other than None is shown as Waiting, with the job's progress kept.
            return job.Wait == ContentWait.None ? SkinContentState.Downloading : SkinContentState.Waiting;
        }
    }

    /// <summary>
    /// The hero cards' pictures provided as download updates — replaced one by one: a picture the
    /// update does not deliver keeps the one packaged with the game.
    /// </summary>
    public static class CardArt
    {
        private static readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, AsyncOperationHandle> handles
            = new Dictionary<string, AsyncOperationHandle>();
        private static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();
        private static readonly HashSet<string> failed = new HashSet<string>();

        private static string JobId(string name) => "art:" + name;

        /// <summary>How many pictures the downloaded content provides.</summary>
        public static int Count => names.Count;
        public static IReadOnlyCollection<string> Names => names;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            names.Clear();
            handles.Clear();
            loaded.Clear();
            failed.Clear();
        }

        /// <summary>Collects the picture names the content groups name — call after the groups are known.</summary>
        public static void Refresh()
        {
            names.Clear();
            if (!ContentPacks.IsReady) return;
            foreach (var address in ContentData.Addresses(ContentData.ArtLabel, null))
                if (address.StartsWith("Art/", StringComparison.Ordinal)) names.Add(address.Substring(4));
        }

        /// <summary>
        /// Returns the downloaded picture for a packaged picture of the same name — the packaged
        /// picture while there is no download. The first access starts the load; the change event
        /// reports when the downloaded picture is ready.
        /// </summary>
        public static UnityEngine.Object Resolve(UnityEngine.Object builtIn)
        {
            // Unity's null check also passes destroyed objects through unchanged.
            if (!builtIn || names.Count == 0) return builtIn;
            string name = builtIn.name;
            if (!names.Contains(name)) return builtIn;
            bool sprite = builtIn is Sprite;
            // Sprite and Texture2D loads of one name are kept apart: "hero" and "hero#sprite".
            string key = name + (sprite ? "#sprite" : "");
            if (loaded.TryGetValue(key, out var cached) && cached) return cached;
            // A key that failed once is not loaded again until Reset. The packaged picture is used
            // from then on.
            if (!failed.Contains(key)) Request(name, sprite);
            return builtIn;
        }

        /// <summary>True when a picture's content bundle is on the device.</summary>
        public static bool Installed(string name)
            => ContentCache.AllPresent(ContentCache.Bundles(new object[] { ContentData.ArtAddress(name) }, null));

        /// <summary>Downloads the picture's bundle when it is missing, then loads the picture.</summary>
        private static void Request(string name, bool sprite)
        {
            string key = name + (sprite ? "#sprite" : "");
            // An entry exists while a load runs or after it succeeded, so at most one load per key
            // is started.
            if (handles.ContainsKey(key)) return;
            var bundles = ContentCache.Bundles(new object[] { ContentData.ArtAddress(name) }, null);
            if (!ContentCache.AllPresent(bundles))
            {
                // A download of the picture is already queued.
                if (ContentDownloader.Instance.Find(JobId(name)) != null) return;
                ContentDownloader.Instance
                    .Enqueue(JobId(name), bundles, true, ContentPacks.MobileAllowed, false, true)
                    .Changed += finished =>
                    {
                        // Calling Request again after the download finds the bundles present and
                        // starts the load.
                        if (finished.State == ContentJobState.Done) Request(name, sprite);
                        else if (finished.Finished) ContentData.NotifyChanged();
                    };
                return;
            }
            var handle = sprite ? (AsyncOperationHandle)Addressables.LoadAssetAsync<Sprite>(ContentData.ArtAddress(name))
                : Addressables.LoadAssetAsync<Texture2D>(ContentData.ArtAddress(name));
            // Stored before completion, so further Resolve calls during the load do not start
            // another one.
            handles[key] = handle;
            handle.Completed += done =>
            {
                if (done.Status == AsyncOperationStatus.Succeeded && done.Result is UnityEngine.Object image && image)
                {
                    loaded[key] = image;
                    if (ContentLocation.Development) Debug.Log("[Content] card picture " + name + " loaded from the content update");
                    ContentData.NotifyChanged();
                }
                else
                {
                    Debug.LogError("[Content] card picture " + name + " failed to load: " + done.OperationException?.Message);
                    failed.Add(key);
                    // Removed with the failed mark. Resolve then stops requesting the key.
                    handles.Remove(key);
                    if (done.IsValid()) Addressables.Release(done);
                }
            };
        }

        /// <summary>The downloaded picture, when it is already loaded (used by tests).</summary>
        public static UnityEngine.Object Loaded(string name, bool sprite = false)
            => loaded.TryGetValue(name + (sprite ? "#sprite" : ""), out var image) && image ? image : null;

        /// <summary>Queues the download of every card picture that is not on the device yet.</summary>
        public static void PrefetchAll()
        {
            foreach (var name in names)
            {
                var bundles = ContentCache.Bundles(new object[] { ContentData.ArtAddress(name) }, null);
                // A name without bundles has nothing to download.
                if (bundles.Count == 0 || ContentCache.AllPresent(bundles)) continue;
                if (ContentDownloader.Instance.Find(JobId(name)) != null) continue;
                ContentDownloader.Instance.Enqueue(JobId(name), bundles, true, ContentPacks.MobileData == MobileDataChoice.Allow, false, false);
            }
        }
    }
}
