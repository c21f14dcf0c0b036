// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: panels, UIDocument and
// PanelSettings, and the headless player's part of UI Toolkit. Each frame the player runs the
// scheduler, sends GeometryChangedEvent and CustomStyleResolvedEvent where they changed, calls
// generateVisualContent for elements marked dirty, and turns key presses into keyboard and
// navigation events for the focused element. The `screen`, `click` and `type` commands act on the
// panels of the active, enabled UIDocuments, in sorting order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public partial interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public partial class PanelSettings : ScriptableObject
    {
        [SerializeField] PanelScaleMode m_ScaleMode = PanelScaleMode.ConstantPhysicalSize;
        [SerializeField] Vector2Int m_ReferenceResolution = new Vector2Int(1200, 800);
        [SerializeField] PanelScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_Match;
        [SerializeField] float m_Scale = 1;
        [SerializeField] float m_SortingOrder;
        public PanelScaleMode scaleMode { get => m_ScaleMode; set => m_ScaleMode = value; }
        public Vector2Int referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public PanelScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float match { get => m_Match; set => m_Match = value; }
        public float scale { get => m_Scale; set => m_Scale = value; }
        public float sortingOrder { get => m_SortingOrder; set { m_SortingOrder = value; Panel.Sort(); } }
    }

    /// <summary>One panel per PanelSettings, as in Unity: the roots of the documents that use those
    /// settings sit under its visual tree, in the documents' sorting order.</summary>
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> panels = new List<Panel>();
        internal readonly PanelSettings settings;
        internal readonly List<UIDocument> documents = new List<UIDocument>();
        readonly Dictionary<VisualElement, Rect> geometry = new Dictionary<VisualElement, Rect>();
        readonly HashSet<VisualElement> pending = new HashSet<VisualElement>();
        readonly ConditionalWeakTable<VisualElement, string> customSent = new ConditionalWeakTable<VisualElement, string>();
        int styleSeen = -1;

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = settings.name + "-root", pickingMode = PickingMode.Ignore };
            visualTree.AddToClassList("unity-panel");
            visualTree.SetPanel(this);
            Resize();
        }

        /// <summary>The root's size: the screen in panel units, after the settings' scale mode.</summary>
        void Resize()
        {
            float scale = settings.scale;
            if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && settings.referenceResolution.x > 0 && settings.referenceResolution.y > 0)
            {
                float w = Screen.width / (float)settings.referenceResolution.x, h = Screen.height / (float)settings.referenceResolution.y;
                scale = settings.screenMatchMode switch
                {
                    PanelScreenMatchMode.Shrink => Math.Min(w, h),
                    PanelScreenMatchMode.Expand => Math.Max(w, h),
                    _ => MathF.Pow(2, Mathf.Lerp(MathF.Log2(w), MathF.Log2(h), settings.match)),
                };
            }
            if (scale <= 0) scale = 1;
            float width = Screen.width / scale, height = Screen.height / scale;
            if (visualTree.style.width.value.value != width) visualTree.style.width = width;
            if (visualTree.style.height.value.value != height) visualTree.style.height = height;
        }

        internal static Panel For(PanelSettings settings)
        {
            var panel = panels.FirstOrDefault(p => p.settings == settings);
            if (panel == null) { panels.Add(panel = new Panel(settings)); Sort(); }
            return panel;
        }

        internal static void Sort()
        {
            var sorted = panels.Where(p => p.settings).OrderBy(p => p.settings.sortingOrder).ToList();
            panels.Clear();
            panels.AddRange(sorted);
        }

        internal void Add(UIDocument document)
        {
            documents.Remove(document);
            documents.Add(document);
            foreach (var d in documents.OrderBy(d => d.sortingOrder).ToList())
            {
                documents.Remove(d); documents.Add(d);
                if (d.rootVisualElement != null) visualTree.hierarchy.Add(d.rootVisualElement);
            }
        }

        internal void Dirty(VisualElement e) => pending.Add(e);
        internal void Forget(VisualElement e) { pending.Remove(e); geometry.Remove(e); }

        /// <summary>The panel's frame: screen size, geometry changes, custom styles, repaints.</summary>
        void Tick()
        {
            Resize();
            foreach (var e in pending.ToArray())
            {
                pending.Remove(e);
                if (e.panel != this) continue;
                var now = e.layout;
                bool seen = geometry.TryGetValue(e, out var old);
                if (seen && old == now) continue;
                geometry[e] = now;
                e.repaint = true;
                using var evt = GeometryChangedEvent.GetPooled(seen ? old : Rect.zero, now);
                e.SendEvent(evt);
            }
            bool restyled = styleSeen != VisualElement.styleVersion;
            styleSeen = VisualElement.styleVersion;
            Walk(visualTree, restyled);
        }

        void Walk(VisualElement e, bool restyled)
        {
            if (restyled && e.Listens(typeof(CustomStyleResolvedEvent)))
            {
                var signature = e.CustomSignature();
                if (signature != "" && (!customSent.TryGetValue(e, out var last) || last != signature))
                {
                    customSent.AddOrUpdate(e, signature);
                    using var evt = CustomStyleResolvedEvent.GetPooled();
                    e.SendEvent(evt);
                }
            }
            if (e.repaint)
            {
                e.repaint = false;
                if (e.generateVisualContent != null)
                {
                    try { e.generateVisualContent(new MeshGenerationContext()); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            foreach (var c in e.children.ToArray()) if (c.panel == this) Walk(c, restyled);
        }

        // ---- the player ----

        [ModuleInitializer]
        internal static void Register()
        {
            PlayerHooks.Frame.Add(Frame);
            PlayerHooks.Screen.Add(Print);
            PlayerHooks.Click.Add(Click);
            PlayerHooks.Type.Add(Type);
            Resources.Loaders[typeof(VisualTreeAsset)] = (path, type) => Resources.FindFile(path, ".uxml") is string file ? Uxml.Read(File.ReadAllText(file), path) : null;
            Resources.Loaders[typeof(StyleSheet)] = (path, type) => Resources.FindFile(path, ".uss") is string file ? StyleSheet.Parse(File.ReadAllText(file), path) : null;
            // Art is not shipped: vector images and font assets are blank placeholders named for their path.
            Resources.Loaders[typeof(VectorImage)] = (path, type) => type == typeof(VectorImage) ? Placeholder<VectorImage>(path) : null;
            Resources.Loaders[typeof(TextCore.Text.FontAsset)] = (path, type) => type == typeof(TextCore.Text.FontAsset) ? Placeholder<TextCore.Text.FontAsset>(path) : null;
        }

        static T Placeholder<T>(string path) where T : ScriptableObject { var o = ScriptableObject.CreateInstance<T>(); o.name = path.Substring(path.LastIndexOf('/') + 1); return o; }

        /// <summary>The panels shown now: those of active, enabled documents, bottom first.</summary>
        static IEnumerable<Panel> Shown => panels.Where(p => p.settings && p.documents.Any(d => d && d.isActiveAndEnabled)).ToList();

        static void Frame()
        {
            Keys();
            Scheduler.Tick();
            foreach (var p in panels.ToArray()) p.Tick();
        }

        static readonly KeyCode[] AllKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Distinct().Where(k => k < KeyCode.Mouse0 || k > KeyCode.Mouse6).ToArray();

        /// <summary>Key presses of this frame as KeyDown and navigation events, sent to the focused
        /// element (else to the top panel's root).</summary>
        static void Keys()
        {
            if (!Input.anyKeyDown) return;
            var shown = Shown.ToList();
            var panel = shown.LastOrDefault(p => p.focusController.focusedElement != null) ?? shown.LastOrDefault();
            if (panel == null) return;
            var target = (CallbackEventHandler)panel.focusController.focusedElement ?? panel.visualTree;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            foreach (var key in AllKeys)
            {
                if (!Input.GetKeyDown(key)) continue;
                char c = key >= KeyCode.A && key <= KeyCode.Z ? (char)('a' + (key - KeyCode.A)) : key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? (char)('0' + (key - KeyCode.Alpha0)) : key == KeyCode.Space ? ' ' : '\0';
                using (var down = KeyDownEvent.GetPooled(c, key)) target.SendEvent(down);
                EventBase nav = key switch
                {
                    KeyCode.Return or KeyCode.KeypadEnter => NavigationSubmitEvent.GetPooled(),
                    KeyCode.Escape => NavigationCancelEvent.GetPooled(),
                    KeyCode.LeftArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Left),
                    KeyCode.RightArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Right),
                    KeyCode.UpArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Up),
                    KeyCode.DownArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Down),
                    KeyCode.Tab => NavigationMoveEvent.GetPooled(shift ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next),
                    _ => null,
                };
                if (nav != null) using (nav) target.SendEvent(nav);
            }
        }

        static bool Hidden(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden;
        static string Plain(string text) => text == null ? null : Regex.Replace(text, "<[^>]*>", "").Replace("\r", "").Replace("\n", "\\n").Trim();
        static bool Clickable(VisualElement e) => e is Button || e.Listens(typeof(ClickEvent), typeof(PointerDownEvent), typeof(PointerUpEvent), typeof(MouseDownEvent));

        /// <summary>`screen`: each shown panel's visible tree; an element is listed when it has a name
        /// (other than Unity's own unity-* parts), a text or a value, or can be clicked; the others
        /// only hold their children's place.</summary>
        static void Print(TextWriter output)
        {
            foreach (var panel in Shown)
            {
                output.WriteLine($"panel {panel.settings.name} (sorting {panel.settings.sortingOrder})");
                foreach (var d in panel.documents.Where(d => d && d.isActiveAndEnabled && d.rootVisualElement != null))
                {
                    output.WriteLine($"  document {d.gameObject.name} (sorting {d.sortingOrder})");
                    Print(output, d.rootVisualElement, 2);
                }
                // Elements added to the panel's root outside any document (popup menus).
                foreach (var e in panel.visualTree.children.Where(e => !panel.documents.Any(d => d && d.rootVisualElement == e)))
                    Print(output, e, 2);
            }
        }

        static void Print(TextWriter output, VisualElement e, int depth)
        {
            if (Hidden(e)) return;
            var text = Plain(e.ShownText);
            var value = Plain(e.ShownValue);
            bool named = !string.IsNullOrEmpty(e.name) && !e.name.StartsWith("unity-");
            bool listed = named || !string.IsNullOrEmpty(text) || value != null || Clickable(e);
            if (listed)
            {
                if (text?.Length > 300) text = text.Substring(0, 300) + "...";
                output.WriteLine(new string(' ', depth * 2) + e.GetType().Name
                    + (named ? " #" + e.name : "")
                    + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"")
                    + (value == null ? "" : " = " + value)
                    + (e.enabledInHierarchy ? "" : " [disabled]"));
            }
            foreach (var c in e.children.ToArray()) Print(output, c, listed ? depth + 1 : depth);
        }

        /// <summary>The visible elements of the shown panels, top panel first, each tree in order.</summary>
        static IEnumerable<VisualElement> Visible()
        {
            IEnumerable<VisualElement> Walk(VisualElement e)
            {
                if (Hidden(e)) yield break;
                yield return e;
                foreach (var c in e.children.ToArray()) foreach (var d in Walk(c)) yield return d;
            }
            return Shown.Reverse().SelectMany(p => Walk(p.visualTree));
        }

        /// <summary>`click NAME|TEXT`: presses and releases the pointer on the first visible element
        /// with that name or text, whose nearest enabled clickable element (itself or an ancestor)
        /// gets PointerDown (and MouseDown), PointerUp (to the capturing element, if any) and ClickEvent;
        /// the focus moves to the nearest focusable element under the pointer.</summary>
        static bool Click(string what)
        {
            foreach (var e in Visible())
            {
                if (e.name != what && !string.Equals(Plain(e.ShownText), what.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                var clickable = e;
                while (clickable != null && !Clickable(clickable)) clickable = clickable.hierarchy.parent;
                if (clickable == null || !clickable.enabledInHierarchy) continue;
                var target = e;
                while (target != clickable && target.pickingMode == PickingMode.Ignore) target = target.hierarchy.parent;
                var at = (Vector3)target.worldBound.center;
                var focus = target.panel.focusController;
                Focusable focused = null;
                for (var f = target; f != null && focused == null; f = f.hierarchy.parent) if (f.focusable && f.canGrabFocus) focused = f;
                focus.SwitchFocus(focused);
                int id = PointerId.mousePointerId;
                bool prevented;
                using (var down = PointerDownEvent.GetPooled(at, id, 0, 1)) { target.SendEvent(down); prevented = down.isDefaultPrevented; }
                // As in Unity, a pointer press whose default is prevented sends no mouse press.
                if (!prevented) using (var down = new MouseDownEvent { mousePosition = at, pressedButtons = 1 }) target.SendEvent(down);
                var receiver = PointerCaptureHelper.captures.TryGetValue(id, out var captured) ? captured : target;
                using (var up = PointerUpEvent.GetPooled(at, id, 0, 0)) receiver.SendEvent(up);
                PointerCaptureHelper.ReleasePointer(id);
                using (var click = ClickEvent.GetPooled(at, id, 0, 0)) target.SendEvent(click);
                return true;
            }
            return false;
        }

        /// <summary>`type NAME TEXT`: focuses the visible, enabled field with that name and sets its
        /// value (its ChangeEvent follows); text fields keep at most maxLength characters.</summary>
        static bool Type(string name, string text)
        {
            foreach (var e in Visible())
            {
                if (e.name != name || !e.enabledInHierarchy) continue;
                if (e.canGrabFocus) e.Focus();
                switch (e)
                {
                    case TextInputBaseField<string> t: t.value = t.maxLength >= 0 && text.Length > t.maxLength ? text.Substring(0, t.maxLength) : text; return true;
                    case BaseField<string> f: f.value = text; return true;
                    case BaseField<int> f when int.TryParse(text, out var i): f.value = i; return true;
                    case BaseField<float> f when float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v): f.value = v; return true;
                    case BaseField<bool> f when bool.TryParse(text, out var b): f.value = b; return true;
                }
            }
            return false;
        }
    }

    /// <summary>Shows a visual tree asset on the panel of its PanelSettings while the component is
    /// enabled: the root is made anew (and the asset cloned into it) on each enable and leaves the
    /// panel on disable.</summary>
    [DefaultExecutionOrder(-100)]
    public partial class UIDocument : MonoBehaviour
    {
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;
        TemplateContainer root;

        public VisualElement rootVisualElement => root;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; Detach(); m_PanelSettings = value; Attach(); }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set { sourceAsset = value; if (root == null) return; root.Clear(); sourceAsset?.CloneTree(root); }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set { m_SortingOrder = value; Attach(); }
        }

        void OnEnable()
        {
            root = new TemplateContainer(gameObject.name + "-container") { fill = true, pickingMode = PickingMode.Ignore };
            root.AddToClassList("unity-ui-document__root");
            sourceAsset?.CloneTree(root);
            Attach();
        }

        void OnDisable() { Detach(); root = null; }

        void Attach() { if (root != null && isActiveAndEnabled && m_PanelSettings) Panel.For(m_PanelSettings).Add(this); }

        void Detach()
        {
            if (m_PanelSettings && Panel.panels.FirstOrDefault(p => p.settings == m_PanelSettings) is Panel panel) panel.documents.Remove(this);
            root?.RemoveFromHierarchy();
        }
    }
}
