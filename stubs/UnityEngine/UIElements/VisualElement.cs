// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: the VisualElement tree
// (hierarchy, content containers, panels), names and classes, enabled state, focus, coordinates
// taken from the resolved style (no layout engine), queries and the scheduler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public partial class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable && this is VisualElement e && e.panel != null && e.enabledInHierarchy && e.visible;
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;
        public virtual void Focus() { if (canGrabFocus) focusController.SwitchFocus(this); }
        public virtual void Blur() { if (focusController?.focusedElement == this) focusController.SwitchFocus(null); }
    }

    public partial class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>Moves the focus: FocusOut to the old element, then FocusIn to the new one.</summary>
        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next) return;
            if (previous != null) using (var e = FocusOutEvent.GetPooled(previous, next)) previous.SendEvent(e);
            focusedElement = next;
            VisualElement.Restyle();
            if (next != null) using (var e = FocusInEvent.GetPooled(next, previous)) next.SendEvent(e);
        }
    }

    public partial class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        readonly List<string> classes = new List<string>();
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal VisualElement physicalParent, logicalParent;
        internal readonly InlineStyle inlineStyle;
        ResolvedStyle resolved;
        string elementName;
        internal bool fill;
        internal bool repaint = true;
        internal readonly List<Scheduler.Item> scheduled = new List<Scheduler.Item>();

        public VisualElement() { inlineStyle = new InlineStyle(this); }

        public string name { get => elementName; set { elementName = value; Restyle(); } }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public IPanel panel { get; private set; }
        internal Panel elementPanel => panel as Panel;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public bool visible { get => resolvedStyle.visibility == Visibility.Visible; set => style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        public void MarkDirtyRepaint() { repaint = true; }

        // ---- hierarchy ----
        public VisualElement parent => logicalParent;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public int childCount => contentContainer.children.Count;
        public VisualElement this[int index] => contentContainer.children[index];
        public IEnumerable<VisualElement> Children() => contentContainer.children.ToArray();
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer.children.IndexOf(element);
        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            var host = contentContainer;
            if (host == this) hierarchy.Insert(index, child); else host.Insert(index, child);
            child.logicalParent = this;
        }

        public void Remove(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            var host = contentContainer;
            if (host != this) { host.Remove(child); return; }
            if (child.physicalParent != this) throw new ArgumentException("This VisualElement is not my child");
            hierarchy.Remove(child);
        }

        public void RemoveAt(int index) => Remove(this[index]);
        public void Clear() { var host = contentContainer; if (host != this) host.Clear(); else hierarchy.Clear(); }
        public void RemoveFromHierarchy() => physicalParent?.hierarchy.Remove(this);
        public void BringToFront() { var p = physicalParent; if (p == null) return; p.children.Remove(this); p.children.Add(this); Restyle(); }
        public void Sort(Comparison<VisualElement> comparison) { var host = contentContainer; var sorted = host.children.OrderBy(c => c, Comparer<VisualElement>.Create(comparison)).ToList(); host.children.Clear(); host.children.AddRange(sorted); Restyle(); }
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.physicalParent) if (e == this) return true; return false; }
        public T GetFirstAncestorOfType<T>() where T : class { for (var e = physicalParent; e != null; e = e.physicalParent) if (e is T t) return t; return null; }
        public object FindAncestorUserData() { for (var e = parent; e != null; e = e.parent) if (e.userData != null) return e.userData; return null; }

        public partial struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.physicalParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            public int IndexOf(VisualElement child) => owner.children.IndexOf(child);
            public void Add(VisualElement child) => Insert(owner.children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner || child.Contains(owner)) throw new ArgumentException("Cannot insert an element into itself or its descendant");
                if (child.physicalParent == owner)
                {
                    int at = owner.children.IndexOf(child);
                    owner.children.RemoveAt(at);
                    owner.children.Insert(Math.Min(at < index ? index - 1 : index, owner.children.Count), child);
                    Restyle();
                    return;
                }
                child.RemoveFromHierarchy();
                owner.children.Insert(index, child);
                child.physicalParent = child.logicalParent = owner;
                Restyle();
                if (owner.panel != null) child.SetPanel(owner.panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.physicalParent != owner) throw new ArgumentException("This VisualElement is not my child");
                if (child.panel != null) child.SetPanel(null);
                owner.children.Remove(child);
                child.physicalParent = child.logicalParent = null;
                Restyle();
            }

            public void Clear() { foreach (var c in owner.children.ToArray()) Remove(c); }
        }

        /// <summary>Attaches or detaches this subtree: AttachToPanelEvent after the panel is set, DetachFromPanelEvent before it is cleared.</summary>
        internal void SetPanel(IPanel next)
        {
            var previous = panel;
            if (previous == next) return;
            var subtree = new List<VisualElement>();
            Collect(subtree);
            if (previous != null)
            {
                var focus = previous.focusController;
                if (focus.focusedElement is VisualElement f && subtree.Contains(f)) focus.SwitchFocus(null);
                foreach (var e in subtree) { using var evt = DetachFromPanelEvent.GetPooled(previous, next); e.SendEvent(evt); }
                foreach (var e in subtree)
                {
                    ((Panel)previous).Forget(e);
                    Scheduler.Detached(e);
                    foreach (var id in PointerCaptureHelper.captures.Where(c => c.Value == e).Select(c => c.Key).ToList()) PointerCaptureHelper.ReleasePointer(id);
                }
            }
            foreach (var e in subtree) e.panel = next;
            Restyle();
            if (next != null)
                foreach (var e in subtree)
                {
                    e.repaint = true;
                    ((Panel)next).Dirty(e);
                    Scheduler.Attached(e);
                    using var evt = AttachToPanelEvent.GetPooled(previous, next);
                    e.SendEvent(evt);
                }
        }

        void Collect(List<VisualElement> into) { into.Add(this); foreach (var c in children) c.Collect(into); }

        // ---- names and classes ----
        public IEnumerable<string> GetClasses() => classes.ToArray();
        public bool ClassListContains(string className) => classes.Contains(className);
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) { classes.Add(className); Restyle(); } }
        public void RemoveFromClassList(string className) { if (classes.Remove(className)) Restyle(); }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        // ---- enabled state ----
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (physicalParent == null || physicalParent.enabledInHierarchy);
        public void SetEnabled(bool value) { if (enabledSelf == value) return; enabledSelf = value; Restyle(); }

        // ---- coordinates (from the resolved style; there is no layout engine) ----
        internal void StyleChanged(string property) { if (panel != null) elementPanel.Dirty(this); }

        public Rect layout
        {
            get
            {
                var r = resolvedStyle;
                var p = physicalParent?.resolvedStyle;
                float w = r.width, h = r.height;
                float x = ResolvedStyle.Computed(this, "left") == null && ResolvedStyle.Computed(this, "right") != null && p != null ? p.width - r.right - w - r.marginRight : r.left + r.marginLeft;
                float y = ResolvedStyle.Computed(this, "top") == null && ResolvedStyle.Computed(this, "bottom") != null && p != null ? p.height - r.bottom - h - r.marginBottom : r.top + r.marginTop;
                return new Rect(x, y, w, h);
            }
        }

        public Rect localBound => layout;
        public Rect contentRect
        {
            get
            {
                var l = layout; var r = resolvedStyle;
                float left = r.borderLeftWidth + r.paddingLeft, top = r.borderTopWidth + r.paddingTop;
                return new Rect(left, top, Math.Max(0, l.width - left - r.paddingRight - r.borderRightWidth), Math.Max(0, l.height - top - r.paddingBottom - r.borderBottomWidth));
            }
        }

        public Rect worldBound
        {
            get
            {
                var l = layout;
                var origin = physicalParent == null ? Vector2.zero : physicalParent.worldBound.position;
                var t = ResolvedStyle.Computed(this, "translate") is StyleTranslate st && st.keyword == StyleKeyword.Undefined ? st.value : default;
                return new Rect(origin.x + shift.x + l.x + (t.x.unit == LengthUnit.Pixel ? t.x.value : l.width * t.x.value / 100), origin.y + shift.y + l.y + (t.y.unit == LengthUnit.Pixel ? t.y.value : l.height * t.y.value / 100), l.width, l.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));
        public Rect ChangeCoordinatesTo(VisualElement dest, Rect rect) => dest.WorldToLocal(LocalToWorld(rect));

        // ---- scheduler ----
        public IVisualElementScheduler schedule => new Scheduler(this);

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    public static partial class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => new UQueryBuilder<T>(e, name, classes);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
    }

    /// <summary>A query over an element and its descendants (the element first, then depth first), by type, name and classes.</summary>
    public partial struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly Func<T, bool> filter;

        public UQueryBuilder(VisualElement visualElement) : this(visualElement, null, null) { }

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            filter = e => (name == null || e.name == name) && (classes == null || classes.All(c => c == null || e.ClassListContains(c)));
        }

        IEnumerable<T> All()
        {
            if (root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && filter(t)) yield return t;
                for (int i = e.children.Count - 1; i >= 0; i--) stack.Push(e.children[i]);
            }
        }

        public T First() => All().FirstOrDefault();
        public List<T> ToList() => All().ToList();
        public void ForEach(Action<T> action) { foreach (var e in All().ToList()) action(e); }
        public IEnumerator<T> GetEnumerator() => All().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public partial interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>Scheduled items, run once a frame by the player loop while their element is on a
    /// panel, as Unity's panel scheduler does: a first run after the delay, then every interval
    /// when Every was set, else once.</summary>
    internal sealed class Scheduler : IVisualElementScheduler
    {
        static readonly List<Item> running = new List<Item>();
        internal static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000);
        readonly VisualElement owner;
        internal Scheduler(VisualElement owner) { this.owner = owner; }

        public IVisualElementScheduledItem Execute(Action updateEvent) { var item = new Item(owner, updateEvent); item.Resume(); return item; }

        internal static void Tick()
        {
            long now = Now;
            foreach (var item in running.ToArray())
            {
                if (!item.isActive || item.element.panel == null) continue;
                if (item.until != null && item.until()) { item.Pause(); continue; }
                if (now - item.start < item.delay) continue;
                try { item.action(); }
                catch (Exception ex) { Debug.LogException(ex); }
                item.start = now;
                item.delay = item.interval;
                if (!item.repeat) item.Pause();
            }
        }

        /// <summary>An element's items run while it is on a panel; their delay starts again when it comes back.</summary>
        internal static void Attached(VisualElement e)
        {
            foreach (var item in e.scheduled) if (!running.Contains(item)) { item.start = Now; running.Add(item); }
        }

        internal static void Detached(VisualElement e) { foreach (var item in e.scheduled) running.Remove(item); }

        internal sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action action;
            internal long start, delay, interval;
            internal bool repeat;
            internal Func<bool> until;
            public VisualElement element { get; }
            public bool isActive { get; private set; }
            internal Item(VisualElement element, Action action) { this.element = element; this.action = action; }
            public void Resume()
            {
                start = Now;
                isActive = true;
                if (!element.scheduled.Contains(this)) element.scheduled.Add(this);
                if (element.panel != null && !running.Contains(this)) running.Add(this);
            }
            public void Pause() { isActive = false; element.scheduled.Remove(this); running.Remove(this); }
            public void ExecuteLater(long delayMs) { Resume(); delay = delayMs; }
            public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
            public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; repeat = true; return this; }
            public IVisualElementScheduledItem Until(Func<bool> stopCondition) { until = stopCondition; return this; }
        }
    }
}
