// Stand-in for Unity's Addressables package (com.unity.addressables), not Unity. Catalogs are plain JSON files:
//   {
//     "locatorId":  "AddressablesMainContentCatalog",                          optional (this is the default)
//     "remoteHash": "{BrineTix.Content.ContentLocation.BaseUrl}/catalog_1.hash",  optional: the updatable remote catalog
//     "bundles": [ { "name": "locale-fr", "url": "{BrineTix.Content.ContentLocation.BaseUrl}/locale-fr_3f2a.bundle",
//                    "crc": 1058281983, "size": 5120, "hash": "3f2a", "dependencies": [ "shared" ] } ],
//     "assets":  [ { "address": "RiftUI_fr", "type": "TextAsset", "labels": [ "Locale-fr" ], "bundle": "locale-fr" } ]
//   }
// - The built-in catalog is Resources/Addressables/catalog.json (none: no locators, and every key loads through
//   Resources). Its version (LocalHash) is the lowercase hex MD5 of its text.
// - "remoteHash" (read from the built-in catalog) names the content host's catalog_N.hash; the catalog itself is the same
//   URL ending in .bin and has the form above. The .hash file holds the remote catalog's version (any text; the MD5 hex
//   of the .bin by convention). UpdateCatalogs fetches both and keeps them as
//   {persistentDataPath}/com.unity.addressables/catalog_N.hash and .bin; at start that cached pair is loaded in place of
//   the built-in catalog when both files are there (no network at start).
// - {Name.Member} in a url or remoteHash is replaced through AddressablesRuntimeProperties.
// - Keys are the addresses and labels. "type" is an engine type name (TextAsset, Texture2D, Sprite, AudioClip,
//   GameObject, Material, Font, ...) or a full type name (default UnityEngine.Object). An asset's location depends on its
//   bundle and that bundle's "dependencies" (bundle names), whose locations carry AssetBundleRequestOptions (name, crc,
//   size, hash). A bundle loads from the path ResourceManager.TransformInternalId gives: a file, or a URL fetched into
//   memory. The asset is found in the bundle by its address (see AssetBundle.cs for the bundle file).
// - An asset without "bundle", or a key that no catalog knows (under any type), loads through Resources.Load with the
//   key as the path (LoadAssetsAsync: Resources.LoadAll).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.Initialization;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;

namespace UnityEngine.AddressableAssets
{
    public partial class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base("No Location found for Key=" + key + ", Type=" + type?.Name) { Key = key; Type = type; }
    }

    public static partial class Addressables
    {
        public const string kMainCatalogId = "AddressablesMainContentCatalog";
        const string BuiltInCatalog = "Addressables/catalog";

        static readonly ResourceManager s_ResourceManager = new ResourceManager();
        static readonly List<IResourceLocator> s_Locators = new List<IResourceLocator>();
        static readonly Dictionary<IResourceLocator, ResourceLocatorInfo> s_Infos = new Dictionary<IResourceLocator, ResourceLocatorInfo>();
        static readonly Dictionary<string, BundleUse> s_Bundles = new Dictionary<string, BundleUse>();
        static bool s_Initialized;
        static Exception s_InitializationError;

        sealed class BundleUse { internal Task<AssetBundle> Load; internal int Count; }

        public static ResourceManager ResourceManager => s_ResourceManager;

        public static Func<IResourceLocation, string> InternalIdTransformFunc
        {
            get => s_ResourceManager.InternalIdTransformFunc;
            set => s_ResourceManager.InternalIdTransformFunc = value;
        }

        /// <summary>The loaded catalogs' locators (empty until initialized).</summary>
        public static IEnumerable<IResourceLocator> ResourceLocators => s_Locators.ToArray();

        static string CacheFolder => Path.Combine(Application.persistentDataPath, "com.unity.addressables");

        public static ResourceLocatorInfo GetLocatorInfo(string locatorId)
        {
            foreach (var locator in s_Locators) if (locator.LocatorId == locatorId) return s_Infos[locator];
            return null;
        }

        public static ResourceLocatorInfo GetLocatorInfo(IResourceLocator locator)
            => locator != null && s_Infos.TryGetValue(locator, out var info) ? info : null;

        public static void AddResourceLocator(IResourceLocator locator, string localCatalogHash = null, IResourceLocation remoteCatalogLocation = null)
        {
            s_Locators.Add(locator);
            s_Infos[locator] = new ResourceLocatorInfo(locator, localCatalogHash, remoteCatalogLocation);
        }

        public static void RemoveResourceLocator(IResourceLocator locator)
        {
            s_Locators.Remove(locator);
            if (locator != null) s_Infos.Remove(locator);
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() => InitializeAsync(true);

        /// <summary>Loads the cached remote catalog, else the built-in one; no network.</summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle)
        {
            Initialize();
            var op = new ResourceOperation<IResourceLocator> { AutoRelease = autoReleaseHandle };
            var handle = op.Handle();
            if (s_InitializationError != null) op.Fail(s_InitializationError);
            else op.Succeed(s_Locators.FirstOrDefault());
            return handle;
        }

        internal static void Initialize()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            try
            {
                var asset = Resources.Load<TextAsset>(BuiltInCatalog);
                if (asset == null) return;
                var builtIn = Catalog.Parse(asset.text);
                var catalog = builtIn;
                string hash = Md5(asset.text);
                IResourceLocation hashLocation = null;
                if (!string.IsNullOrEmpty(builtIn.RemoteHash))
                {
                    string remote = AddressablesRuntimeProperties.EvaluateString(builtIn.RemoteHash);
                    hashLocation = new ResourceLocationBase(remote, remote, "TextDataProvider", typeof(string));
                    string cachedHash = Path.Combine(CacheFolder, Path.GetFileName(remote));
                    string cachedBin = Path.ChangeExtension(cachedHash, ".bin");
                    if (File.Exists(cachedHash) && File.Exists(cachedBin))
                    {
                        try { catalog = Catalog.Parse(File.ReadAllText(cachedBin)); hash = File.ReadAllText(cachedHash).Trim(); }
                        catch (Exception e) { Debug.LogWarning("[Addressables] cached catalog " + cachedBin + " unreadable, the built-in one is used: " + e.Message); }
                    }
                }
                AddResourceLocator(catalog.CreateLocator(builtIn.LocatorId ?? kMainCatalogId), hash, hashLocation);
            }
            catch (Exception e) { s_InitializationError = e; }
        }

        /// <summary>Loads a catalog file (a path or URL) as a further locator, whose id is the path. A .hash file beside a
        /// local catalog makes it updatable.</summary>
        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle = true, string providerSuffix = null)
        {
            Initialize();
            return ResourceOperation<IResourceLocator>.Run(async () =>
            {
                string path = AddressablesRuntimeProperties.EvaluateString(catalogPath);
                bool remote = ResourceManagerConfig.ShouldPathUseWebRequest(path);
                string text = remote ? Encoding.UTF8.GetString(await UnityWebRequest.Fetch(path)) : File.ReadAllText(path);
                var locator = Catalog.Parse(text).CreateLocator(catalogPath + (providerSuffix ?? ""));
                string hashPath = path.Substring(0, path.Length - Path.GetExtension(path).Length) + ".hash";
                bool updatable = remote || File.Exists(hashPath);
                AddResourceLocator(locator, !remote && File.Exists(hashPath) ? File.ReadAllText(hashPath).Trim() : Md5(text),
                    updatable ? new ResourceLocationBase(hashPath, hashPath, "TextDataProvider", typeof(string)) : null);
                return locator;
            }, autoReleaseHandle);
        }

        /// <summary>For each updatable locator (all, or those named): fetches the remote hash and, when it differs from
        /// the local one, the remote catalog; keeps both in the cache folder and puts the new locator in the old one's
        /// place. The result lists the replaced locators.</summary>
        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true)
        {
            Initialize();
            var ids = catalogs?.ToList();
            return ResourceOperation<List<IResourceLocator>>.Run(async () =>
            {
                var updated = new List<IResourceLocator>();
                foreach (var old in s_Locators.ToArray())
                {
                    var info = s_Infos[old];
                    if (!info.CanUpdateContent || (ids != null && !ids.Contains(old.LocatorId))) continue;
                    string hashUrl = s_ResourceManager.TransformInternalId(info.HashLocation);
                    string remoteHash = Encoding.UTF8.GetString(await UnityWebRequest.Fetch(hashUrl)).Trim();
                    if (remoteHash == info.LocalHash) continue;
                    string text = Encoding.UTF8.GetString(await UnityWebRequest.Fetch(hashUrl.Substring(0, hashUrl.Length - Path.GetExtension(hashUrl).Length) + ".bin"));
                    var locator = Catalog.Parse(text).CreateLocator(old.LocatorId);
                    string cachedHash = Path.Combine(CacheFolder, Path.GetFileName(info.HashLocation.InternalId));
                    Directory.CreateDirectory(CacheFolder);
                    File.WriteAllText(Path.ChangeExtension(cachedHash, ".bin"), text);
                    File.WriteAllText(cachedHash, remoteHash);
                    int index = s_Locators.IndexOf(old);
                    if (index < 0) continue;
                    s_Locators[index] = locator;
                    s_Infos.Remove(old);
                    s_Infos[locator] = new ResourceLocatorInfo(locator, remoteHash, info.HashLocation);
                    updated.Add(locator);
                }
                return updated;
            }, autoReleaseHandle);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Initialize();
            var location = Locate(key, typeof(TObject)).FirstOrDefault();
            var used = new List<string>();
            var handle = ResourceOperation<TObject>.Run(async () => (TObject)await Load(location, key, typeof(TObject), used));
            handle.m_Op.OnRelease = () => ReleaseBundles(used);
            return handle;
        }

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback)
            => LoadAssetsAsync(key, callback, true);

        /// <summary>Every asset of that type under the key (an address or label), in catalog order; the callback sees each.</summary>
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback, bool releaseDependenciesOnFailure)
        {
            Initialize();
            var locations = Locate(key, typeof(TObject));
            var used = new List<string>();
            var handle = ResourceOperation<IList<TObject>>.Run(async () =>
            {
                var results = new List<TObject>();
                try
                {
                    if (locations.Count == 0)
                    {
                        if (Locate(key, null).Count == 0 && key is string path && path.Length > 0 && typeof(Object).IsAssignableFrom(typeof(TObject)))
                            foreach (var asset in Resources.LoadAll(path, typeof(TObject))) results.Add((TObject)(object)asset);
                        if (results.Count == 0) throw new InvalidKeyException(key, typeof(TObject));
                    }
                    foreach (var location in locations) results.Add((TObject)await Load(location, key, typeof(TObject), used));
                }
                catch (Exception) { if (releaseDependenciesOnFailure) ReleaseBundles(used); throw; }
                foreach (var result in results) callback?.Invoke(result);
                return (IList<TObject>)results;
            });
            handle.m_Op.OnRelease = () => ReleaseBundles(used);
            return handle;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
        public static void Release(AsyncOperationHandle handle) => handle.Release();

        /// <summary>The locations under the key, from every locator in order, without repeats.</summary>
        static List<IResourceLocation> Locate(object key, Type type)
        {
            var result = new List<IResourceLocation>();
            var seen = new HashSet<string>();
            foreach (var locator in s_Locators)
                if (key != null && locator.Locate(key, type, out var found) && found != null)
                    foreach (var location in found) if (seen.Add(location.InternalId)) result.Add(location);
            return result;
        }

        static async Task<object> Load(IResourceLocation location, object key, Type type, List<string> used)
        {
            if (location == null && Locate(key, null).Count > 0) throw new InvalidKeyException(key, type);
            if (location == null || !location.HasDependencies)
            {
                string path = location?.InternalId ?? key as string;
                var builtIn = string.IsNullOrEmpty(path) ? null : Resources.Load(path, typeof(Object).IsAssignableFrom(type) ? type : typeof(Object));
                if (builtIn == null || !type.IsInstanceOfType(builtIn)) throw new InvalidKeyException(key, type);
                return builtIn;
            }
            AssetBundle bundle = null;
            foreach (var dependency in location.Dependencies)
            {
                var loaded = await AcquireBundle(dependency);
                used.Add(dependency.InternalId);
                bundle ??= loaded;
            }
            var asset = bundle.LoadAsset(location.InternalId, type);
            if (asset == null) throw new Exception("Unable to load asset of type " + type.Name + " from location " + location.InternalId + " (not in bundle " + bundle.name + ")");
            return asset;
        }

        static async Task<AssetBundle> AcquireBundle(IResourceLocation location)
        {
            if (!s_Bundles.TryGetValue(location.InternalId, out var use))
                s_Bundles[location.InternalId] = use = new BundleUse { Load = LoadBundle(location) };
            use.Count++;
            try { return await use.Load; }
            catch (Exception) { ReleaseBundles(new List<string> { location.InternalId }); throw; }
        }

        static async Task<AssetBundle> LoadBundle(IResourceLocation location)
        {
            var options = location.Data as AssetBundleRequestOptions;
            string path = s_ResourceManager.TransformInternalId(location);
            byte[] bytes = ResourceManagerConfig.ShouldPathUseWebRequest(path) ? await UnityWebRequest.Fetch(path) : File.ReadAllBytes(path);
            return AssetBundle.Load(bytes, options?.Crc ?? 0, path) ?? throw new Exception("Unable to load asset bundle " + (options?.BundleName ?? path) + " from " + path);
        }

        static void ReleaseBundles(List<string> ids)
        {
            foreach (var id in ids)
            {
                if (!s_Bundles.TryGetValue(id, out var use) || --use.Count > 0) continue;
                s_Bundles.Remove(id);
                if (use.Load.IsCompletedSuccessfully && use.Load.Result) use.Load.Result.Unload(true);
            }
            ids.Clear();
        }

        static string Md5(string text)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>A catalog file as read (see the top of this file).</summary>
        sealed class Catalog
        {
            internal string LocatorId, RemoteHash;
            internal readonly List<(string name, string url, uint crc, long size, string hash, string[] dependencies)> Bundles = new List<(string, string, uint, long, string, string[])>();
            internal readonly List<(string address, Type type, string[] labels, string bundle)> Assets = new List<(string, Type, string[], string)>();

            internal static Catalog Parse(string text)
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                var catalog = new Catalog { LocatorId = Text(root, "locatorId"), RemoteHash = Text(root, "remoteHash") };
                if (root.TryGetProperty("bundles", out var bundles))
                    foreach (var b in bundles.EnumerateArray())
                        catalog.Bundles.Add((Text(b, "name"), Text(b, "url"), b.TryGetProperty("crc", out var crc) ? crc.GetUInt32() : 0,
                            b.TryGetProperty("size", out var size) ? size.GetInt64() : 0, Text(b, "hash"), Texts(b, "dependencies")));
                if (root.TryGetProperty("assets", out var assets))
                    foreach (var a in assets.EnumerateArray())
                        catalog.Assets.Add((Text(a, "address"), ResolveType(Text(a, "type")), Texts(a, "labels"), Text(a, "bundle")));
                return catalog;
            }

            static string Text(JsonElement element, string name)
                => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

            static string[] Texts(JsonElement element, string name)
                => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(v => v.GetString()).ToArray() : new string[0];

            static Type ResolveType(string name)
            {
                if (string.IsNullOrEmpty(name)) return typeof(Object);
                var engine = typeof(Object).Assembly;
                return engine.GetType(name) ?? engine.GetType("UnityEngine." + name)
                       ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                       ?? throw new FormatException("Unknown asset type in catalog: " + name);
            }

            internal ResourceLocationMap CreateLocator(string id)
            {
                var map = new ResourceLocationMap(id);
                var bundleLocations = new Dictionary<string, IResourceLocation>();
                var dependencies = new Dictionary<string, string[]>();
                foreach (var b in Bundles)
                {
                    string url = AddressablesRuntimeProperties.EvaluateString(b.url ?? b.name);
                    bundleLocations[b.name] = new ResourceLocationBase(b.name, url, "AssetBundleProvider", typeof(AssetBundle))
                    { Data = new AssetBundleRequestOptions { BundleName = b.name, Crc = b.crc, BundleSize = b.size, Hash = b.hash } };
                    dependencies[b.name] = b.dependencies;
                }
                foreach (var a in Assets)
                {
                    var chain = new List<IResourceLocation>();
                    if (a.bundle != null) Collect(a.bundle, bundleLocations, dependencies, chain);
                    var location = new ResourceLocationBase(a.address, a.address, a.bundle != null ? "BundledAssetProvider" : "LegacyResourcesProvider", a.type, chain.ToArray());
                    map.Add(a.address, location);
                    foreach (var label in a.labels) map.Add(label, location);
                }
                return map;
            }

            static void Collect(string bundle, Dictionary<string, IResourceLocation> locations, Dictionary<string, string[]> dependencies, List<IResourceLocation> chain)
            {
                if (!locations.TryGetValue(bundle, out var location)) throw new FormatException("The catalog names an unknown bundle: " + bundle);
                if (chain.Contains(location)) return;
                chain.Add(location);
                foreach (var dependency in dependencies[bundle]) Collect(dependency, locations, dependencies, chain);
            }
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public partial interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>A catalog's keys (addresses and labels) and their locations.</summary>
    public partial class ResourceLocationMap : IResourceLocator
    {
        public ResourceLocationMap(string id) { LocatorId = id; }

        public string LocatorId { get; }
        public Dictionary<object, IList<IResourceLocation>> Locations { get; } = new Dictionary<object, IList<IResourceLocation>>();
        public IEnumerable<object> Keys => Locations.Keys;

        public void Add(object key, IResourceLocation location)
        {
            if (!Locations.TryGetValue(key, out var list)) Locations[key] = list = new List<IResourceLocation>();
            list.Add(location);
        }

        /// <summary>The locations under the key whose type is the given one or derives from it (any type when null).</summary>
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            if (key == null || !Locations.TryGetValue(key, out var found)) return false;
            locations = type == null ? found : found.Where(l => type.IsAssignableFrom(l.ResourceType)).ToList();
            if (locations.Count > 0) return true;
            locations = null;
            return false;
        }
    }

    public partial class ResourceLocatorInfo
    {
        public ResourceLocatorInfo(IResourceLocator locator, string localHash, IResourceLocation hashLocation)
        {
            Locator = locator; LocalHash = localHash; HashLocation = hashLocation;
        }

        public IResourceLocator Locator { get; }
        /// <summary>The loaded catalog's version.</summary>
        public string LocalHash { get; }
        /// <summary>Where the remote catalog's version is read (null: not updatable).</summary>
        public IResourceLocation HashLocation { get; }
        public bool CanUpdateContent => !string.IsNullOrEmpty(HashLocation?.InternalId);
    }
}

namespace UnityEngine.AddressableAssets.Initialization
{
    /// <summary>The values that {Name} tokens in catalog paths stand for: a value set here, else the static property or
    /// field that the dotted name points at (e.g. {UnityEngine.Application.persistentDataPath}).</summary>
    public static partial class AddressablesRuntimeProperties
    {
        static readonly Dictionary<string, string> s_Values = new Dictionary<string, string>();

        public static void SetPropertyValue(string name, string val) => s_Values[name] = val;

        public static void ClearCachedPropertyValues() => s_Values.Clear();

        /// <summary>The value of the name, or null when nothing answers to it.</summary>
        public static string EvaluateProperty(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Values.TryGetValue(name, out var value)) return value;
            int dot = name.LastIndexOf('.');
            if (dot <= 0) return null;
            string typeName = name.Substring(0, dot), member = name.Substring(dot + 1);
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(typeName);
                if (type == null) continue;
                var property = type.GetProperty(member, flags);
                if (property != null) return property.GetValue(null)?.ToString();
                var field = type.GetField(member, flags);
                if (field != null) return field.GetValue(null)?.ToString();
            }
            return null;
        }

        /// <summary>Replaces each {Name} token that evaluates; others stay as they are.</summary>
        public static string EvaluateString(string inputString)
        {
            if (string.IsNullOrEmpty(inputString)) return inputString;
            var result = new StringBuilder();
            int index = 0;
            while (index < inputString.Length)
            {
                int open = inputString.IndexOf('{', index);
                int close = open < 0 ? -1 : inputString.IndexOf('}', open + 1);
                if (close < 0) { result.Append(inputString, index, inputString.Length - index); break; }
                result.Append(inputString, index, open - index);
                string value = EvaluateProperty(inputString.Substring(open + 1, close - open - 1));
                result.Append(value ?? inputString.Substring(open, close - open + 1));
                index = close + 1;
            }
            return result.ToString();
        }
    }
}
