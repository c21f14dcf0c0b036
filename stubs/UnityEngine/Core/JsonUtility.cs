// Stand-in for Unity's engine (not Unity): JsonUtility with Unity's rules, and the serialized-field rules that
// Instantiate shares. Serialized: public or [SerializeField] instance fields (not properties, not [NonSerialized],
// not readonly) of primitive, string, enum, UnityEngine.Object, [Serializable] class or struct (the engine's math
// structs included), or one-dimensional arrays and List<T> of those; no dictionaries. Enums are numbers; missing
// keys keep the initial values; a field named @event is "event". For the engine's own types a key may also name a public
// settable property. An Object reference is written as
// {"instanceID":N}; when read, a string names a Resources path (a stand-in extension for data files).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine.StandIn;
#pragma warning disable SYSLIB0050 // Unity's [Serializable]/[NonSerialized] rules read the metadata flags

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new System.IO.MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Serial.WriteObject(w, obj, obj.GetType(), 0);
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            // A ScriptableObject type is created and filled here. Unity's FromJson accepts only
            // plain classes and structs and rejects every UnityEngine.Object type,
            // ScriptableObject included.
            object obj = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Serial.CreateNew(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Serial.ReadInto(objectToOverwrite, doc.RootElement, null);
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Serial
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_AllFields = new ConcurrentDictionary<Type, FieldInfo[]>();

        static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;
        static IEnumerable<Type> Chain(Type t)
        {
            var list = new List<Type>();
            for (; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) list.Add(t);
            list.Reverse();
            return list;
        }

        /// <summary>Unity's serialized fields of <paramref name="t"/>, base classes first.</summary>
        internal static FieldInfo[] Fields(Type t) => s_Fields.GetOrAdd(t, type => Chain(type).SelectMany(c => c.GetFields(Declared))
            .Where(f => !f.IsNotSerialized && !f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType)).ToArray());

        /// <summary>Every instance field but the object model's bookkeeping ([NonSerialized]) and event delegates.</summary>
        internal static FieldInfo[] AllFields(Type t) => s_AllFields.GetOrAdd(t, type => Chain(type).SelectMany(c => c.GetFields(Declared))
            .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)).ToArray());

        static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        static bool IsSerializableStruct(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly
            && !t.IsAbstract && !t.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(t) && !t.IsInterface;
        static Type ListElement(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static Type ElementOf(Type t) => t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null) : ListElement(t);

        internal static bool IsSerializable(Type t)
        {
            if (IsPlain(t) || typeof(Object).IsAssignableFrom(t)) return true;
            var el = ElementOf(t);
            if (el != null) return ElementOf(el) == null && IsSerializable(el);
            if (t.IsArray) return false;
            return IsSerializableStruct(t);
        }

        internal static object CreateNew(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        internal static ICollection CopyCollection(ICollection c)
        {
            var t = c.GetType();
            if (c is Array a) return (Array)a.Clone();
            try { return (ICollection)Activator.CreateInstance(t, c); } catch { return c; }
        }

        // --- Instantiate: copy the fields of src onto dst, remapping references through map. ---

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var level in Chain(src.GetType()))
            {
                bool engine = IsEngine(level);
                var fields = engine ? AllFields(level).Where(f => f.DeclaringType == level) : Fields(level).Where(f => f.DeclaringType == level);
                foreach (var f in fields) f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, engine, depth));
            }
        }

        static object CopyValue(object v, Type type, Dictionary<Object, Object> map, bool engine, int depth)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var vt = v.GetType();
            var el = ElementOf(vt);
            if (el != null)
            {
                var items = ((IEnumerable)v).Cast<object>().Select(x => CopyValue(x, el, map, engine, depth + 1)).ToList();
                if (vt.IsArray) { var arr = Array.CreateInstance(el, items.Count); for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i); return arr; }
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var x in items) list.Add(x);
                return list;
            }
            if (IsEngine(vt) && vt.IsValueType) return v;
            if (IsSerializableStruct(vt) && depth < MaxDepth)
            {
                var copy = CreateNew(vt);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return engine && v is ICollection c ? CopyCollection(c) : v;
        }

        // --- JSON writing ---

        internal static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (var f in Fields(t))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (t == typeof(float) || t == typeof(double)) { double d = Convert.ToDouble(v); if (double.IsFinite(d)) { if (t == typeof(float)) w.WriteNumberValue((float)v); else w.WriteNumberValue(d); } else w.WriteNumberValue(0); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o ? o.GetInstanceID() : 0); w.WriteEndObject();
                return;
            }
            if (t == typeof(Rect))
            {
                var r = (Rect)v; w.WriteStartObject();
                w.WriteNumber("x", r.x); w.WriteNumber("y", r.y); w.WriteNumber("width", r.width); w.WriteNumber("height", r.height);
                w.WriteEndObject(); return;
            }
            var el = ElementOf(t);
            if (el != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, el, depth + 1);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? CreateNew(t), t, depth + 1);
        }

        // --- JSON reading ---

        /// <summary>Reads the keys present in <paramref name="e"/> into the serialized fields of <paramref name="target"/>.
        /// <paramref name="resolve"/> turns a string into an Object for an Object-typed field (default: Resources.Load).</summary>
        internal static void ReadInto(object target, JsonElement e, Func<string, Type, Object> resolve)
        {
            var t = target.GetType();
            var fields = Fields(t);
            foreach (var f in fields)
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target), resolve));
            if (!IsEngine(t)) return;
            // The engine's own types keep their state natively in Unity: a key may also name a public settable property.
            foreach (var p in e.EnumerateObject())
            {
                if (fields.Any(f => f.Name == p.Name)) continue;
                var pi = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == p.Name && x.CanWrite && x.GetIndexParameters().Length == 0);
                if (pi != null && IsSerializable(pi.PropertyType)) pi.SetValue(target, ReadValue(p.Value, pi.PropertyType, pi.CanRead ? pi.GetValue(target) : null, resolve));
            }
        }

        static object ReadValue(JsonElement e, Type t, object existing, Func<string, Type, Object> resolve)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String when t == typeof(string): return e.GetString();
                case JsonValueKind.Null when t == typeof(string): return "";
                case JsonValueKind.True when t == typeof(bool): return true;
                case JsonValueKind.False when t == typeof(bool): return false;
                case JsonValueKind.Number when t.IsEnum:
                    return Enum.ToObject(t, e.TryGetInt64(out long n) ? n : (long)e.GetDouble());
                // Unity reads enums only from numbers. Here a name is also accepted, matched
                // case-insensitively, and an unknown name keeps the field's current value.
                case JsonValueKind.String when t.IsEnum:
                    return Enum.TryParse(t, e.GetString(), true, out var ev) ? ev : existing;
                case JsonValueKind.Number when t.IsPrimitive && t != typeof(bool):
                    if (t == typeof(float)) return (float)e.GetDouble();
                    if (t == typeof(double)) return e.GetDouble();
                    if (t == typeof(ulong)) return e.TryGetUInt64(out ulong u) ? u : (ulong)e.GetDouble();
                    return Convert.ChangeType(e.TryGetInt64(out long l) ? l : (long)Math.Round(e.GetDouble()), t);
                case JsonValueKind.String when typeof(Object).IsAssignableFrom(t):
                    var s = e.GetString();
                    return string.IsNullOrEmpty(s) ? null : (resolve ?? Resources.Load)(s, t);
                case JsonValueKind.Null when typeof(Object).IsAssignableFrom(t): return null;
                case JsonValueKind.Object when t == typeof(Rect):
                    var r = (Rect)existing;
                    return new Rect(Num(e, "x", r.x), Num(e, "y", r.y), Num(e, "width", r.width), Num(e, "height", r.height));
                case JsonValueKind.Array:
                    var el = ElementOf(t);
                    if (el == null) return existing;
                    var items = e.EnumerateArray().Select(x => ReadValue(x, el, el.IsValueType ? Activator.CreateInstance(el) : null, resolve)).ToList();
                    if (t.IsArray) { var arr = Array.CreateInstance(el, items.Count); for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i); return arr; }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    return list;
                case JsonValueKind.Object when !typeof(Object).IsAssignableFrom(t) && !IsPlain(t) && ElementOf(t) == null:
                    var obj = existing ?? CreateNew(t);
                    ReadInto(obj, e, resolve);
                    return obj;
            }
            return existing;
        }

        static float Num(JsonElement e, string name, float dflt) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : dflt;
    }
}
