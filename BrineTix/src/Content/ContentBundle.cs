/*
 * Keeps remote Addressables asset bundles on disk under persistentDataPath/content and makes
 * Addressables load the local copy once one exists. Before the first scene loads, Install hooks
 * Transform into Addressables, so each remote bundle location is checked against its cache file
 * and redirected when that file is present at the expected size. A ContentBundle describes one
 * bundle: its URL, a cache file name built from its name, CRC and size, and a ".part" file beside
 * it for partial data. Bundles and AllRemoteBundles walk locators and dependencies to list
 * bundles. MissingBytes and AllPresent measure progress, and CleanupStale, TrimPart, DropEmptyPart
 * and Delete maintain the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.Initialization;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;

namespace BrineTix.Content
{
    /// <summary>
    /// A plain description that Describe fills in; File is a full path inside the cache root, and
    /// PartFile is the same path with ".part" appended, such as "x.bundle.part".
    /// </summary>
    public sealed class ContentBundle
    {
        public string Url;
        public string File;
        public string Name;
        public string Hash;
        public long Size;
        public uint Crc;

        public string PartFile { get { return File + ".part"; } }

        public bool Present { get { return ContentCache.IsPresent(this); } }
    }

    /// <summary>Remote content lands on the first launch it is needed and is kept for every launch
    /// after, instead of being fetched each time Addressables reaches for it. The name is derived
    /// from the bundle's CRC and size, so a republished bundle never matches an old file.</summary>
    public static class ContentCache
    {
        private static string root;
        /// <summary>
        /// Combined on first access and kept for the rest of the process.
        /// </summary>
        public static string Root { get { return root ?? (root = Path.Combine(Application.persistentDataPath, "content")); } }

        /// <summary>
        /// Runs before the first scene loads, so the transform is in place before any scene's
        /// Addressables requests.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Assignment replaces any transform function set earlier.
            Addressables.InternalIdTransformFunc = Transform;
            // Load paths that name this property in braces resolve to ContentLocation.BaseUrl.
            AddressablesRuntimeProperties.SetPropertyValue("BrineTix.Content.ContentLocation.BaseUrl", ContentLocation.BaseUrl);
            ContentCatalog.GuardCachedCatalog();
            // A failure is only logged; IsPresent then reports false, so Transform leaves every id
            // unchanged.
            try { Directory.CreateDirectory(Root); }
            catch (Exception e) { Debug.LogWarning("[Content] cache folder: " + e.Message); }
        }

        private static string Transform(IResourceLocation location)
        {
            string id = location.InternalId;
            AssetBundleRequestOptions options = location.Data as AssetBundleRequestOptions;
            // Only asset bundle locations with a web-request id are redirected; other locations
            // pass through untouched.
            if (options != null && IsRemote(id))
            {
                ContentBundle bundle = Describe(location, options);
                // A complete cached file replaces the URL with a local path; otherwise the
                // original URL goes back and Addressables fetches it as usual.
                if (bundle != null && IsPresent(bundle)) return bundle.File;
            }
            return id;
        }

        public static bool IsRemote(string id)
        {
            // jar: paths are excluded even when they would use a web request.
            return !string.IsNullOrEmpty(id) && ResourceManagerConfig.ShouldPathUseWebRequest(id)
                   && !id.StartsWith("jar:", StringComparison.Ordinal);
        }

        private static ContentBundle Describe(IResourceLocation location, AssetBundleRequestOptions options)
        {
            string url = location.InternalId;
            string name = options.BundleName;
            // With no bundle name, the last URL segment without its extension is used, so
            // ".../abc/hero.bundle" gives "hero".
            if (string.IsNullOrEmpty(name))
            {
                int slash = url.LastIndexOf('/');
                name = Path.GetFileNameWithoutExtension(slash >= 0 ? url.Substring(slash + 1) : url);
            }
            // The CRC as 8 lowercase hex digits plus the decimal size: CRC 255 and size 1024 give
            // "000000ff-1024", and the file becomes Root/hero_000000ff-1024.bundle.
            string hash = options.Crc.ToString("x8") + "-" + options.BundleSize.ToString(CultureInfo.InvariantCulture);
            return new ContentBundle { Url = url, Name = name, Hash = hash, Size = options.BundleSize, Crc = options.Crc,
                                       File = Path.Combine(Root, Safe(name) + "_" + Safe(hash) + ".bundle") };
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_' and keeps the length
        /// unchanged.
        /// </summary>
        private static string Safe(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(Path.GetInvalidFileNameChars(), chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }

        public static bool IsPresent(ContentBundle bundle)
        {
            try
            {
                FileInfo info = new FileInfo(bundle.File);
                // A size of 0 or less counts as unknown, so the file only has to exist; otherwise
                // the length must match exactly, so a truncated file counts as missing. Any
                // exception also reports absent.
                return info.Exists && (bundle.Size <= 0 || info.Length == bundle.Size);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Every remote bundle the given keys pull in, with their dependencies.</summary>
        public static List<ContentBundle> Bundles(IEnumerable<object> keys,
                                                  IEnumerable<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> locators = null)
        {
            // seen is keyed by InternalId, so a bundle reached through several keys, locators or
            // dependencies is listed once.
            List<ContentBundle> result = new List<ContentBundle>();
            HashSet<string> seen = new HashSet<string>();
            // Each key is looked up in every locator; a null locators argument falls back to
            // Addressables.ResourceLocators.
            foreach (object key in keys)
                foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator in locators ?? Addressables.ResourceLocators)
                    if (locator.Locate(key, null, out IList<IResourceLocation> locations) && locations != null)
                        foreach (IResourceLocation location in locations)
                            Collect(location, result, seen);
            return result;
        }

        private static void Collect(IResourceLocation location, List<ContentBundle> result, HashSet<string> seen)
        {
            AssetBundleRequestOptions options = location.Data as AssetBundleRequestOptions;
            // Only remote bundle locations go through the seen check; dependencies below are
            // walked for every location, whether or not it was added.
            if (options != null && IsRemote(location.InternalId) && seen.Add(location.InternalId))
            {
                ContentBundle bundle = Describe(location, options);
                if (bundle != null) result.Add(bundle);
            }
            if (!location.HasDependencies) return;
            foreach (IResourceLocation dependency in location.Dependencies) Collect(dependency, result, seen);
        }

        /// <summary>Every remote bundle the catalogs know about, whatever a scene asks first; used to show
        /// where the whole game stands, not just the opening scene.</summary>
        public static List<ContentBundle> AllRemoteBundles(IEnumerable<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> locators = null)
        {
            List<ContentBundle> result = new List<ContentBundle>();
            HashSet<string> seen = new HashSet<string>();
            // Every key of every locator is looked up, not just the ones a caller asks for.
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator in locators ?? Addressables.ResourceLocators)
                foreach (object key in locator.Keys)
                    if (locator.Locate(key, null, out IList<IResourceLocation> locations) && locations != null)
                        foreach (IResourceLocation location in locations) Collect(location, result, seen);
            return result;
        }

        public static long MissingBytes(IEnumerable<ContentBundle> bundles)
        {
            long bytes = 0;
            foreach (ContentBundle bundle in bundles)
                if (!IsPresent(bundle)) bytes += Math.Max(0, bundle.Size - PartLength(bundle));
            return bytes;
        }

        public static long PartLength(ContentBundle bundle)
        {
            try { FileInfo part = new FileInfo(bundle.PartFile); return part.Exists ? part.Length : 0; }
            catch (Exception) { return 0; }
        }

        public static bool AllPresent(IEnumerable<ContentBundle> bundles)
        {
            // An empty sequence yields true.
            foreach (ContentBundle bundle in bundles) if (!IsPresent(bundle)) return false;
            return true;
        }

        /// <summary>Removes cached bundles this catalog no longer names. Only .bundle and .part files,
        /// and only once the catalog names something.</summary>
        public static int CleanupStale()
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(Root)) return 0;
                // Both the final name and the .part name are kept, so partial downloads for
                // current bundles survive. Names are compared without regard to case.
                HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ContentBundle bundle in AllRemoteBundles())
                { wanted.Add(Path.GetFileName(bundle.File)); wanted.Add(Path.GetFileName(bundle.PartFile)); }
                // When no remote bundle is known, it returns without deleting anything, so an
                // empty locator list cannot clear the folder.
                if (wanted.Count == 0) return 0;
                foreach (string file in Directory.GetFiles(Root))
                    if (!wanted.Contains(Path.GetFileName(file)))
                        if (file.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                            try { File.Delete(file); removed++; } catch (Exception) { }
            }
            catch (Exception e) { Debug.LogWarning("[Content] cleanup: " + e.Message); }
            return removed;
        }

        public static void DropEmptyPart(ContentBundle bundle)
        {
            // Only a zero-length part is removed; a part holding data stays for resuming.
            try { FileInfo part = new FileInfo(bundle.PartFile); if (part.Exists && part.Length == 0) part.Delete(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Cuts the part file down to length: nothing happens if it is missing or already no longer
        /// than that, and a length of 0 or less deletes it. A 5000-byte part with length 4096
        /// becomes 4096 bytes.
        /// </summary>
        public static void TrimPart(ContentBundle bundle, long length)
        {
            try
            {
                FileInfo part = new FileInfo(bundle.PartFile);
                if (!part.Exists || part.Length <= length) return;
                if (length <= 0) { part.Delete(); return; }
                using (FileStream stream = new FileStream(bundle.PartFile, FileMode.Open, FileAccess.Write))
                    stream.SetLength(length);
            }
            catch (Exception) { }
        }

        public static void Delete(ContentBundle bundle)
        {
            // Each file is removed in its own try, so a failure on one does not stop the other.
            try { if (File.Exists(bundle.File)) File.Delete(bundle.File); } catch (Exception) { }
            try { if (File.Exists(bundle.PartFile)) File.Delete(bundle.PartFile); } catch (Exception) { }
        }
    }
}
