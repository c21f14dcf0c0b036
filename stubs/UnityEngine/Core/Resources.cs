// Stand-in for Unity's engine (not Unity): Resources, reading the folder "Resources" beside the game's binary.
// Load(path, type) finds the file whose path under that folder, less its extension, is `path`:
//   - a type with a loader registered in Resources.Loaders (e.g. VisualTreeAsset from .uxml): that loader decides;
//   - GameObject: a .prefab file (format below), built once as a prefab asset (no messages until instantiated);
//   - ScriptableObject subclasses: a .json (or .asset) file of their serialized fields as JsonUtility writes them;
//   - TextAsset: any file, its text and bytes;
//   - no file: Texture, Texture2D, Sprite, Font, Material, Shader, Mesh, AudioClip, and GameObject (a model, a unit cube): a
//     blank placeholder named for the path (art is not shipped); any other type: null.
// Each asset is loaded once; later loads return the same object.
//
// Prefab file (.prefab), a JSON object:
//   { "name": "Root", "active": true, "tag": "Untagged", "layer": 0,
//     "rect": false,                                   (true: the object has a RectTransform)
//     "transform": { "localPosition": {"x":0,"y":0,"z":0}, "localEulerAngles": {...}, "localScale": {...},
//                    "anchorMin": {...}, "anchorMax": {...}, "anchoredPosition": {...}, "sizeDelta": {...}, "pivot": {...} },
//     "components": [ { "type": "Full.Type.Name", "enabled": true, "fields": { serialized fields as JsonUtility reads them;
//                       for the engine's own components also public settable properties, e.g. "color" } } ],
//     "children": [ { ...the same form... } ] }
// Every key but "name" may be left out. In "fields", an Object-typed value is a string: "./A/B" ("." the root) names
// an object of this prefab by its path from the root (the GameObject, or its component of the field's type); any
// other string is a Resources path loaded as the field's type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>Loaders for asset types of other parts, keyed by asset type: (path, requested type) -> asset or null.
        /// A loader is asked when the requested type is its key, a subclass of it, or a base of it (Load&lt;Object&gt;).
        /// Use <see cref="FindFile"/> to find the file. Register from a module initializer.</summary>
        public static readonly Dictionary<Type, Func<string, Type, Object>> Loaders = new Dictionary<Type, Func<string, Type, Object>>();

        /// <summary>The Resources folder beside the game's binary.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static readonly Dictionary<string, List<Object>> s_Loaded = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Type[] s_Art = { typeof(Texture2D), typeof(Sprite), typeof(Font), typeof(Material), typeof(Shader), typeof(Mesh), typeof(AudioClip) };

        /// <summary>The full path of the file under Root whose path less its extension is <paramref name="path"/>, with one of
        /// <paramref name="extensions"/> (any extension if none given); null if there is none.</summary>
        public static string FindFile(string path, params string[] extensions)
        {
            var full = Path.Combine(Root, path.Replace('\\', '/').Trim('/'));
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(full);
            return Directory.EnumerateFiles(dir).Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                .Where(f => extensions.Length == 0 || extensions.Any(x => f.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => extensions.Length == 0 ? 0 : Array.FindIndex(extensions, x => f.EndsWith(x, StringComparison.OrdinalIgnoreCase))).ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            var type = systemTypeInstance ?? typeof(Object);
            if (!s_Loaded.TryGetValue(path, out var list)) s_Loaded[path] = list = new List<Object>();
            var hit = list.FirstOrDefault(o => o && type.IsInstanceOfType(o));
            if (hit != null) return hit;
            var asset = Produce(path, type, list);
            if (asset != null && !list.Contains(asset)) list.Add(asset);
            return asset;
        }

        static Object Produce(string path, Type type, List<Object> cache)
        {
            foreach (var pair in Loaders.ToArray().Where(p => p.Key.IsAssignableFrom(type) || type.IsAssignableFrom(p.Key)).OrderByDescending(p => Depth(p.Key)))
            {
                var o = pair.Value(path, type);
                if (o != null && type.IsInstanceOfType(o)) return o;
            }
            string file;
            if (type.IsAssignableFrom(typeof(GameObject)) && (file = FindFile(path, ".prefab")) != null) return LoadPrefab(file, cache);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(ScriptableObject) && (file = FindFile(path, ".json", ".asset")) != null)
            {
                var so = ScriptableObject.CreateInstance(type);
                so.name = Path.GetFileNameWithoutExtension(file);
                cache.Add(so);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)) && (file = FindFile(path)) != null)
                return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            var name = path.Substring(path.LastIndexOf('/') + 1);
            return type == typeof(GameObject) ? ModelPlaceholder(name) : Placeholder(type, name);
        }

        /// <summary>A blank model: a unit cube body (MeshFilter with the built-in cube, MeshRenderer), so a model's
        /// renderers and bounds exist as they do for real art.</summary>
        static GameObject ModelPlaceholder(string name)
        {
            var go = AssetObject(name, false);
            var asm = typeof(GameObject).Assembly;
            var filter = asm.GetType("UnityEngine.MeshFilter") is Type mf ? go.AddComponent(mf) : null;
            if (asm.GetType("UnityEngine.MeshRenderer") is Type mr) go.AddComponent(mr);
            filter?.GetType().GetProperty("sharedMesh")?.SetValue(filter, Mesh.Builtin("Cube"));
            return go;
        }

        static int Depth(Type t) { int d = 0; for (; t != null; t = t.BaseType) d++; return d; }

        /// <summary>A blank art asset (the game ships no art): Texture2D, Sprite, Font, Material, Shader, Mesh, AudioClip.</summary>
        static Object Placeholder(Type type, string name)
        {
            if (type == typeof(Texture)) type = typeof(Texture2D);
            if (!s_Art.Contains(type)) return null;
            var o = (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return o;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        /// <summary>Every asset of the type in the folder <paramref name="path"/> and its subfolders (or the file at path).</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            var dir = Path.Combine(Root, path);
            var names = new List<string>();
            if (Directory.Exists(dir))
                names.AddRange(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    .Select(f => Path.GetRelativePath(Root, f).Replace('\\', '/')).Select(f => f.Substring(0, f.Length - Path.GetExtension(f).Length)));
            else if (FindFile(path) != null) names.Add(path);
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => Load(n, systemTypeInstance)).Where(o => o != null).Distinct().ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var req = new ResourceRequest { m_Asset = Load(path, type) };
            req.Complete();
            return req;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            var key = "builtin:" + path;
            if (!s_Loaded.TryGetValue(key, out var list)) s_Loaded[key] = list = new List<Object>();
            var hit = list.FirstOrDefault(o => o && type.IsInstanceOfType(o));
            if (hit != null) return hit;
            var o = Placeholder(type, path);
            if (o != null) list.Add(o);
            return o;
        }

        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        // --- prefabs ---

        static GameObject LoadPrefab(string file, List<Object> cache)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var pending = new List<(Component, JsonElement)>();
            var root = BuildNode(doc.RootElement, null, pending);
            cache.Add(root);
            Object Resolve(string s, Type t)
            {
                if (!(s == "." || s.StartsWith("./"))) return Load(s, t);
                var tr = s == "." ? root.transform : root.transform.Find(s.Substring(2));
                if (tr == null) return null;
                if (t.IsAssignableFrom(typeof(GameObject))) return tr.gameObject;
                return typeof(Component).IsAssignableFrom(t) ? tr.gameObject.GetComponent(t) : null;
            }
            foreach (var (c, fields) in pending) Serial.ReadInto(c, fields, Resolve);
            return root;
        }

        static GameObject BuildNode(JsonElement e, Transform parent, List<(Component, JsonElement)> pending)
        {
            string Str(string k, string d) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : d;
            var go = AssetObject(Str("name", "GameObject"), e.TryGetProperty("rect", out var r) && r.ValueKind == JsonValueKind.True);
            go.tag = Str("tag", "Untagged");
            if (e.TryGetProperty("layer", out var layer) && layer.ValueKind == JsonValueKind.Number) go.layer = layer.GetInt32();
            if (e.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.False) go.SetActiveRaw(false);
            if (parent != null) { go.transform.m_Parent = parent; parent.m_Children.Add(go.transform); }
            if (e.TryGetProperty("transform", out var tr) && tr.ValueKind == JsonValueKind.Object) ReadTransform(go.transform, tr);
            if (e.TryGetProperty("components", out var comps) && comps.ValueKind == JsonValueKind.Array)
                foreach (var ce in comps.EnumerateArray())
                {
                    var typeName = ce.TryGetProperty("type", out var tn) ? tn.GetString() : null;
                    var type = typeName == null ? null : Loop.FindType(typeName);
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) { Debug.LogWarning($"Prefab {go.name}: unknown component type '{typeName}'"); continue; }
                    var c = go.GetComponent(type) is Component existing && (typeof(Transform).IsAssignableFrom(type) || type.IsDefined(typeof(DisallowMultipleComponent), true)) ? existing : go.AddComponent(type);
                    if (c is Behaviour b && ce.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False) b.SetEnabledRaw(false);
                    if (ce.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Object) pending.Add((c, f.Clone()));
                }
            if (e.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var ch in children.EnumerateArray()) BuildNode(ch, go.transform, pending);
            return go;
        }

        /// <summary>A GameObject of a prefab asset: outside the scene, no messages until it is instantiated.</summary>
        static GameObject AssetObject(string name, bool rect)
        {
            var go = new GameObject(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            Loop.s_GameObjects.Remove(go);
            go.m_IsAsset = true; go.m_WasActive = false;
            return go;
        }

        static void ReadTransform(Transform t, JsonElement e)
        {
            Vector3 V(string k, Vector3 d) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? MergeV(v, d) : d;
            t.localScale = V("localScale", Vector3.one);
            t.localEulerAngles = V("localEulerAngles", Vector3.zero);
            if (t is RectTransform rt)
            {
                rt.anchorMin = V("anchorMin", rt.anchorMin); rt.anchorMax = V("anchorMax", rt.anchorMax);
                rt.pivot = V("pivot", rt.pivot); rt.sizeDelta = V("sizeDelta", rt.sizeDelta);
                rt.anchoredPosition = V("anchoredPosition", rt.anchoredPosition);
                if (e.TryGetProperty("localPosition", out _)) rt.localPosition = V("localPosition", rt.localPosition);
            }
            else t.localPosition = V("localPosition", Vector3.zero);
        }

        static Vector3 MergeV(JsonElement v, Vector3 d)
        {
            float C(string k, float x) => v.TryGetProperty(k, out var n) && n.ValueKind == JsonValueKind.Number ? (float)n.GetDouble() : x;
            return new Vector3(C("x", d.x), C("y", d.y), C("z", d.z));
        }
    }
}
