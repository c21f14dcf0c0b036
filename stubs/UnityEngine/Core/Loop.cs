// Stand-in for Unity's engine (not Unity): the object registry, lifecycle messages found by reflection, Instantiate's
// cloning, timers and the frame of the headless player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Component
    {
        // Lifecycle state of MonoBehaviours: Awake called, Start called, OnEnable called (and no OnDisable since).
        [NonSerialized] internal bool m_Awoken, m_Started, m_OnEnabled;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Unity's messages, found by reflection on the script's class and its bases.</summary>
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethods(Flags).Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                return s_Cache[(type, name)] = m;
            }
        }

        internal static bool Has(object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the message if the target has it; exceptions are logged, as Unity does.</summary>
        internal static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            return null;
        }
    }

    /// <summary>The registry of live objects and the frame of the player loop.</summary>
    public static partial class Loop
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<Object> s_Assets = new List<Object>();
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Timer> s_Timers = new List<Timer>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        sealed class Timer { internal double at; internal Action action; }

        /// <summary>Runs <paramref name="action"/> after <paramref name="seconds"/> of scaled time (Destroy with a delay).</summary>
        internal static void After(float seconds, Action action) => s_Timers.Add(new Timer { at = Time.timeAsDouble + Math.Max(0, seconds), action = action });

        static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o)) s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static Type FindType(string name)
        {
            var asms = new[] { Assembly.GetEntryAssembly(), typeof(Object).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != null);
            foreach (var a in asms) { var t = a.GetType(name); if (t != null) return t; }
            foreach (var a in asms) { var t = a.GetTypes().FirstOrDefault(x => x.Name == name); if (t != null) return t; }
            return null;
        }

        // --- lifecycle ---

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb) || c.gameObject.m_IsAsset) return;
            Register(mb);
            var go = c.gameObject;
            if (go.m_WasActive && go.activeInHierarchy) Activate(mb);
        }

        static void Register(MonoBehaviour mb)
        {
            int o = OrderOf(mb.GetType()), i = s_Behaviours.Count;
            while (i > 0 && OrderOf(s_Behaviours[i - 1].GetType()) > o) i--;
            s_Behaviours.Insert(i, mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken) { mb.m_Awoken = true; Messages.Call(mb, "Awake"); }
            if (mb.enabled && !mb.m_OnEnabled && Object.Alive(mb) && mb.gameObject.activeInHierarchy) { mb.m_OnEnabled = true; Messages.Call(mb, "OnEnable"); }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnabled) return;
            mb.m_OnEnabled = false;
            Messages.Call(mb, "OnDisable");
        }

        /// <summary>Delivers Awake/OnEnable or OnDisable to the objects whose activeInHierarchy changed under <paramref name="go"/>.</summary>
        internal static void RefreshActive(GameObject go)
        {
            if (go == null || go.m_IsAsset) return;
            bool now = go.activeInHierarchy;
            if (now != go.m_WasActive)
            {
                go.m_WasActive = now;
                foreach (var c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || !Object.Alive(mb)) continue;
                    if (now) Activate(mb);
                    else { Deactivate(mb); Coroutines.Stop(mb, _ => true); }
                }
            }
            foreach (var ch in go.transform.m_Children.ToArray()) RefreshActive(ch.m_GameObject);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || b.gameObject == null || b.gameObject.m_IsAsset || !b.gameObject.m_WasActive) return;
            if (b.enabled) Activate(mb); else Deactivate(mb);
        }

        /// <summary>Destroys now: OnDisable, then OnDestroy (if awoken), children first removed with their parent.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.Descendants(true).ToList();
                    foreach (var g in all) foreach (var c in g.m_Components.OfType<MonoBehaviour>().ToArray()) Deactivate(c);
                    foreach (var g in all)
                    {
                        foreach (var c in g.m_Components.ToArray()) Release(c);
                        g.m_Destroyed = true;
                        s_GameObjects.Remove(g);
                    }
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    return;
                case Component comp:
                    if (comp is MonoBehaviour mb) Deactivate(mb);
                    Release(comp);
                    comp.gameObject?.m_Components.Remove(comp);
                    break;
                default:
                    obj.m_Destroyed = true;
                    s_Assets.Remove(obj);
                    break;
            }
        }

        static void Release(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Coroutines.Stop(mb, _ => true);
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                s_Behaviours.Remove(mb);
            }
            c.m_Destroyed = true;
        }

        // --- the frame ---

        static IEnumerable<MonoBehaviour> Running() => s_Behaviours.ToArray().Where(b => b.m_Started && b.m_OnEnabled && Object.Alive(b));

        internal static void Broadcast(string message, object arg = null)
        {
            foreach (var b in s_Behaviours.ToArray()) if (Object.Alive(b) && b.m_Awoken) Messages.Call(b, message, arg);
        }

        static void RunStarts()
        {
            foreach (var b in s_Behaviours.ToArray())
            {
                if (b.m_Started || !b.m_OnEnabled || !Object.Alive(b)) continue;
                b.m_Started = true;
                // As in Unity, a starting object hears that the application has focus and is not paused.
                Messages.Call(b, "OnApplicationFocus", true);
                Messages.Call(b, "OnApplicationPause", false);
                if (Messages.Call(b, "Start") is IEnumerator e && b.gameObject.activeInHierarchy) b.StartCoroutine(e);
            }
        }

        static void RunTimers()
        {
            double now = Time.timeAsDouble;
            foreach (var t in s_Timers.ToArray())
            {
                if (now < t.at) continue;
                s_Timers.Remove(t);
                try { t.action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>One frame: Start, Update, delayed destroys, coroutines, main-thread continuations, LateUpdate,
        /// PlayerHooks.Frame, end-of-frame coroutines, then the destroys of the frame.</summary>
        internal static void Frame()
        {
            RunStarts();
            // FixedUpdate runs exactly once per frame here, just before Update. Unity runs it on a
            // fixed timestep, which can mean zero or several calls in one frame.
            foreach (var b in Running()) if (Messages.Has(b, "FixedUpdate")) Messages.Call(b, "FixedUpdate");
            foreach (var b in Running()) if (Messages.Has(b, "Update")) Messages.Call(b, "Update");
            RunTimers();
            Coroutines.Tick(false);
            MainThreadContext.Pump();
            foreach (var b in Running()) if (Messages.Has(b, "LateUpdate")) Messages.Call(b, "LateUpdate");
            foreach (var f in PlayerHooks.Frame.ToArray()) { try { f(); } catch (Exception e) { Debug.LogException(e); } }
            Coroutines.Tick(true);
            FlushDestroys();
        }

        internal static void FlushDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                var list = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var o in list) { o.m_DestroyPending = false; DestroyNow(o); }
            }
        }

        /// <summary>At quit: OnApplicationQuit, then every object is disabled and destroyed.</summary>
        internal static void Shutdown()
        {
            Broadcast("OnApplicationQuit");
            foreach (var g in s_GameObjects.Where(g => g.transform.m_Parent == null).ToArray()) DestroyNow(g);
        }
    }

    /// <summary>Instantiate: clones a GameObject hierarchy (or an asset), copying the components' serialized fields and
    /// remapping references to objects inside the cloned hierarchy onto their clones.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                foreach (var f in Serial.AllFields(copy.GetType())) if (f.GetValue(copy) is ICollection col && !(col is Array a && a.Rank > 1)) f.SetValue(copy, Serial.CopyCollection(col));
                Loop.s_Assets.Add(copy);
                if (copy is ScriptableObject) { Messages.Call(copy, "Awake"); Messages.Call(copy, "OnEnable"); }
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) Serial.CopyFields(src, pair.Value, map);
            var t = root.transform;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent != null && worldSpace) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
            Loop.RefreshActive(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            go.m_WasActive = false;
            go.SetActiveRaw(src.activeSelf);
            if (src.transform is RectTransform) go.m_Transform = Transform.Promote(go.m_Transform);
            Serial.CopyFields(src.transform, go.transform, map);
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledRaw(b.enabled);
                if (copy is MonoBehaviour mb) Loop.RegisterClone(mb);
                map[c] = copy;
            }
            foreach (var ch in src.transform.m_Children)
            {
                var cc = CloneTree(ch.m_GameObject, map);
                cc.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cc.transform);
            }
            return go;
        }
    }

    public static partial class Loop
    {
        internal static void RegisterClone(MonoBehaviour mb) => Register(mb);
    }
}

namespace UnityEngine
{
    public partial class Object
    {
        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            o.m_Destroyed = o.m_DestroyPending = false;
            return o;
        }
    }

    public partial class GameObject
    {
        [NonSerialized] internal bool m_IsAsset;
        internal void SetActiveRaw(bool value) => m_Active = value;
    }

    public partial class Behaviour
    {
        internal void SetEnabledRaw(bool value) => m_Enabled = value;
    }
}
