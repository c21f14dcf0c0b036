// Stand-in for Unity's AssetBundle (UnityEngine, used by the Addressables package), not Unity. A bundle is a file
// holding JSON:
//   { "name": "locale-fr", "assets": [ { "name": "RiftUI_fr", "text": "..." }, { "name": "Art/12" } ] }
// "name" is the bundle's name (default: the file name without extension); each asset is found by its name (the
// catalog's address for it). An asset with "text" loads as a TextAsset of that text; any other type loads as a blank
// placeholder of that type (an empty prefab for a GameObject) named after the last part of the asset's name. The CRC Unity checks is here the CRC-32
// (IEEE, as zip) of the bundle file's bytes. Two bundles of the same name are never loaded at once, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        readonly Dictionary<string, string> m_Assets = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<(string, Type), Object> m_Objects = new Dictionary<(string, Type), Object>();

        AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync(path, 0);

        /// <summary>Reads the file off the loop's thread; the request completes on it. A CRC of 0 is not checked.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
        {
            var request = new AssetBundleCreateRequest();
            Task.Run(() => { try { return File.ReadAllBytes(path); } catch (Exception e) { return (object)e; } })
                .ContinueWith(t => UnityEngine.StandIn.ContentThread.Post(() =>
                {
                    if (t.Result is byte[] bytes) request.assetBundle = Load(bytes, crc, path);
                    else Debug.LogError("Unable to open archive file: " + path + " (" + ((Exception)t.Result).Message + ")");
                    request.Complete();
                }));
            return request;
        }

        public static AssetBundle LoadFromFile(string path, uint crc = 0)
        {
            try { return Load(File.ReadAllBytes(path), crc, path); }
            catch (Exception e) { Debug.LogError("Unable to open archive file: " + path + " (" + e.Message + ")"); return null; }
        }

        /// <summary>The bundle in these bytes, or null (logged) when the CRC differs, the JSON is unreadable or a bundle of
        /// that name is already loaded.</summary>
        internal static AssetBundle Load(byte[] bytes, uint crc, string source)
        {
            if (crc != 0 && Crc32(bytes) != crc)
            {
                Debug.LogError("CRC Mismatch. Provided " + crc.ToString("x8") + ", calculated " + Crc32(bytes).ToString("x8") + " from data. Will not load AssetBundle '" + source + "'");
                return null;
            }
            var bundle = new AssetBundle();
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                bundle.name = root.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                    ? name.GetString() : Path.GetFileNameWithoutExtension(source);
                if (root.TryGetProperty("assets", out var assets))
                    foreach (var asset in assets.EnumerateArray())
                        bundle.m_Assets[asset.GetProperty("name").GetString()] =
                            asset.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + source + "': " + e.Message);
                return null;
            }
            foreach (var loaded in s_Loaded)
                if (loaded.name == bundle.name)
                {
                    Debug.LogError("The AssetBundle '" + source + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            s_Loaded.Add(bundle);
            return bundle;
        }

        public bool Contains(string name) => name != null && m_Assets.ContainsKey(name);

        public string[] GetAllAssetNames() { var names = new string[m_Assets.Count]; m_Assets.Keys.CopyTo(names, 0); return names; }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        /// <summary>The asset of that name as the given type (the same object each time), or null when the bundle lacks it.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (!Contains(name) || !Alive(this)) return null;
            string text = m_Assets[name];
            if (text != null && type.IsAssignableFrom(typeof(TextAsset))) type = typeof(TextAsset);
            if (m_Objects.TryGetValue((name, type), out var cached) && cached) return cached;
            string shortName = Path.GetFileNameWithoutExtension(name.Replace('\\', '/').Substring(name.Replace('\\', '/').LastIndexOf('/') + 1));
            Object asset = type == typeof(TextAsset) ? new TextAsset(text ?? "") : Blank(type, shortName);
            if (asset == null) return null;
            asset.name = shortName;
            m_Objects[(name, type)] = asset;
            return asset;
        }

        /// <summary>A blank asset of the type: an empty prefab for GameObject, a bare instance of an art or other asset
        /// type; null for components.</summary>
        static Object Blank(Type type, string name)
        {
            if (type == typeof(Object) || type == typeof(Texture)) type = typeof(Texture2D);
            if (type == typeof(GameObject))
            {
                var prefab = new GameObject(name);
                UnityEngine.StandIn.Loop.s_GameObjects.Remove(prefab);
                prefab.m_IsAsset = true; prefab.m_WasActive = false;
                return prefab;
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            try { return (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return null; }
        }

        /// <summary>Frees the bundle; with true its loaded assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (var asset in m_Objects.Values) if (asset) DestroyImmediate(asset);
            m_Objects.Clear();
            DestroyImmediate(this);
        }

        static uint[] s_CrcTable;

        internal static uint Crc32(byte[] bytes)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[i] = c;
                }
                s_CrcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }
}
