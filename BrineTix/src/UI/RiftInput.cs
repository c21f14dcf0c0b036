using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // An input field styled by ControlStyles; invalid toggles the invalid style class and is
    // cleared as soon as the text changes
    [UxmlElement]
    public partial class RiftInput : TextField
    {
        [UxmlAttribute]
        public bool invalid
        {
            get { return ClassListContains("rg-input--invalid"); }
            set { EnableInClassList("rg-input--invalid", value); }
        }

        public RiftInput()
        {
            ControlStyles.Apply(this);
            AddToClassList("rg-input");
            this.RegisterValueChangedCallback(_ => invalid = false);
            // the keyboard watcher registers when the field attaches to a panel, not at construction
            RegisterCallback<AttachToPanelEvent>(evt => KeyboardLift.Watch(evt.destinationPanel));
        }

        /// <summary>
        /// The digits of the text read as a number, any other character skipped: "1 200" gives
        /// 1200. No digits give 0, and a number past int.MaxValue stops there.
        /// </summary>
        public int CleanValue()
        {
            long number = 0;
            foreach (char c in value ?? "")
                if (c >= '0' && c <= '9' && (number = number * 10 + (c - '0')) > int.MaxValue) return int.MaxValue;
            return (int)number;
        }
    }

    // Shifts the popup or page that holds the focused field up, so the field stays above the
    // on-screen keyboard
    public static class KeyboardLift
    {
        /// <summary>
        /// The nearest ancestor carrying any of these classes becomes the lifted window; the order
        /// of names here does not matter.
        /// </summary>
        static readonly string[] WindowClasses = { "rg-keyboard-lift", "rg-window", "chat-panel", "group-chat" };
        /// <summary>
        /// Background color of the underlay strip that fills the gap uncovered below a lifted page.
        /// </summary>
        static readonly Color MenuColor = new Color32(4, 16, 26, 255);
        static readonly System.Collections.Generic.HashSet<IPanel> watched = new System.Collections.Generic.HashSet<IPanel>();

        public const string LiftClass = "rg-keyboard-lift";
        const float Gap = 16f, TopMargin = 8f;

        // Keyboard override: 0 = off; otherwise the fraction of the screen height a simulated
        // on-screen keyboard covers
        public static float ReviewKeyboard;

        // Static state outlives a play session without a domain reload, so it is reset when the
        // subsystems register
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetReview()
        {
            ReviewKeyboard = 0f;
            watched.Clear();
            active = null;
            moved = null;
            underlay = null;
            tick = null;
            shift = 0f;
        }

        // Whether the platform shows an on-screen keyboard: not in the Editor, not on desktop
        // platforms and not where the touch keyboard is unsupported; the override forces it on
        public static bool Enabled
            => ReviewKeyboard > 0f
               || (!Application.isEditor && Application.isMobilePlatform
                   && TouchScreenKeyboard.isSupported);

        /// <summary>
        /// With the override, the keyboard is a fraction of the screen, e.g. 0.4 × 2400 = 960 px.
        /// Otherwise the keyboard only counts while it is visible.
        /// </summary>
        static float KeyboardPixels
            => ReviewKeyboard > 0f
            ? Screen.height * ReviewKeyboard
            : TouchScreenKeyboard.visible ? TouchScreenKeyboard.area.height : 0f;

        static TextField active;
        static VisualElement moved;
        static VisualElement underlay;
        static float shift;
        static IVisualElementScheduledItem tick;

        // The field under focus, while the keyboard is plausibly up
        public static TextField Typing
            => active != null && active.panel != null && KeyboardPixels > 0f ? active : null;

        // Each panel is watched once; the root listens in the trickle-down phase, so focus changes
        // are seen before the fields' own handlers run
        public static void Watch(IPanel panel)
        {
            // Watching is skipped where there is no on-screen keyboard. HashSet.Add returns false
            // for a panel already seen, so each panel gets one pair of root handlers.
            if (!Enabled || panel == null || !watched.Add(panel)) return;
            panel.visualTree.RegisterCallback<FocusInEvent>(FocusIn, TrickleDown.TrickleDown);
            panel.visualTree.RegisterCallback<FocusOutEvent>(FocusOut, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// The focus target can be an element inside the field, so the search walks up to the
        /// nearest TextField.
        /// </summary>
        static TextField FieldOf(EventBase evt)
        {
            for (var node = evt.target as VisualElement; node != null; node = node.parent)
            {
                var field = node as TextField;
                if (field != null) return field;
            }
            return null;
        }

        static void FocusIn(FocusInEvent evt)
        {
            var field = FieldOf(evt);
            // Focusing the active field again keeps its running tick, so no second tick is
            // scheduled.
            if (field == null || field == active) return;
            // The previous field's shift, tick and detach handler are dropped before the new field
            // takes over.
            Release();
            active = field;
            // every frame: the shift follows the keyboard's animated height
            tick = field.schedule.Execute(Update).Every(0);
            // A field that leaves its panel while active releases the lift.
            field.RegisterCallback<DetachFromPanelEvent>(Detached);
            Update();
        }

        static void FocusOut(FocusOutEvent evt)
        {
            if (active == null || FieldOf(evt) != active) return;
            // focus moving inside the same field keeps it active
            var next = evt.relatedTarget as VisualElement;
            for (var node = next; node != null; node = node.parent)
            {
                if (node == active) return;
            }
            Release();
        }

        static void Detached(DetachFromPanelEvent evt)
        {
            if (evt.currentTarget == (object)active)
            {
                Release();
            }
        }

        static void Release()
        {
            tick?.Pause();
            tick = null;
            active?.UnregisterCallback<DetachFromPanelEvent>(Detached);
            // Clears the translate and removes the underlay.
            Move(null, 0f, null);
            active = null;
        }

        // The popup a field belongs to (marked with one of the window classes); else the panel
        // root's grandchild on the way up, or the document root
        public static VisualElement Target(TextField field, out VisualElement documentRoot, out bool page)
        {
            documentRoot = null;
            page = false;
            var tree = field?.panel?.visualTree;
            if (tree == null) return null;
            VisualElement popup = null, fromRoot = null;
            // The walk stops below the visual tree. For tree > A > B > … > field, documentRoot is
            // A and fromRoot is B. A field directly under A yields A. A field directly under the
            // tree yields null.
            for (var node = field.parent; node != null && node != tree; node = node.parent)
            {
                // Only the nearest window is kept, but the walk continues so documentRoot is still
                // found.
                if (popup == null)
                {
                    foreach (var name in WindowClasses)
                    {
                        if (node.ClassListContains(name)) { popup = node; break; }
                    }
                }
                if (node.parent == tree) documentRoot = node;
                else if (node.parent != null && node.parent.parent == tree) fromRoot = node;
            }
            if (popup != null) return popup;
            page = true;
            return fromRoot ?? documentRoot;
        }

        static bool Shown(VisualElement element)
        {
            for (; element != null; element = element.parent)
            {
                if (element.resolvedStyle.display == DisplayStyle.None) return false;
            }
            return true;
        }

        static void Update()
        {
            var field = active;
            if (field?.panel == null) { Release(); return; }
            // A hidden field drops the shift but keeps its tick, so the lift comes back when the
            // field is shown again.
            if (!Shown(field)) { Move(null, 0f, null); return; }
            VisualElement target = null, underlayHost = null;
            bool page = false;
            target = Target(field, out underlayHost, out page);
            if (target == null) return;   // not laid out yet: the next ticks place it
            var root = field.panel.visualTree;
            float veTotal = root.layout.height;
            float pixels = KeyboardPixels;
            if (Screen.height <= 0 || float.IsNaN(veTotal) || veTotal <= 0f || pixels <= 0f)
            {
                // With no keyboard height or no usable layout, any shift is cleared.
                Move(target, 0f, null);
                return;
            }
            // screen px -> panel px
            float scale = veTotal / Screen.height;
            float keyboardTop = veTotal - pixels * scale;
            var host = target.parent;
            // Both worldBound and WorldToLocal include the target's current translate, and
            // layout.y excludes it. The area therefore comes out where it would sit unshifted, and
            // the result does not depend on the shift already applied.
            var rect = target.WorldToLocal(field.worldBound);
            if (float.IsNaN(rect.yMin) || float.IsNaN(rect.yMax)) return;
            float areaTop = target.layout.y + rect.yMin;
            float areaBottom = target.layout.y + rect.yMax;
            // host-local -> world mapping: the host's origin and vertical scale
            float worldScale = 1f;
            if (host != null)
            {
                float origin = host.LocalToWorld(Vector2.zero).y;
                worldScale = host.LocalToWorld(new Vector2(0, 1)).y - origin;
                if (float.IsNaN(worldScale) || worldScale < 0.01f) worldScale = 1f;
                areaTop = origin + areaTop * worldScale;
                areaBottom = origin + areaBottom * worldScale;
            }
            // E.g. areaBottom 700 + 16 − 680 = 36 px of lift needed. A field top at 20 caps the
            // lift at 12.
            float required = areaBottom + Gap - keyboardTop;
            // the field's top stays below the margin; the shift goes back to the host's scale
            Move(target, Mathf.Clamp(required, 0f,
                Mathf.Max(0f, areaTop - TopMargin)) / worldScale, page ? underlayHost : null);
        }

        // translate only changes rendering: no layout, so nothing feeds back and fights this
        static void Move(VisualElement target, float value, VisualElement underlayHost)
        {
            // The old target loses its translate when another target takes over or the shift drops
            // to zero.
            if (moved != null && (moved != target || value <= 0f))
            {
                moved.style.translate = StyleKeyword.Null;
                moved = null;
                shift = 0f;
            }
            // The underlay is the app's background color that fills the revealed strip: without
            // it the scene shows through below the moved page
            if (target == null || value <= 0f || underlayHost == null || underlayHost == target)
            {
                RemoveUnderlay();
            }
            if (target == null || value <= 0f) return;
            // The underlay is rebuilt only when its host changes. Index 0 keeps it behind the
            // host's other children.
            if (underlayHost != null && underlayHost != target && underlay?.parent != underlayHost)
            {
                RemoveUnderlay();
                underlay = new VisualElement { name = "keyboardUnderlay", pickingMode = PickingMode.Ignore };
                underlay.style.position = Position.Absolute;
                underlay.style.left = underlay.style.right = underlay.style.top = underlay.style.bottom = 0;
                underlay.style.backgroundColor = MenuColor;
                underlayHost.Insert(0, underlay);
            }
            // Changes under half a pixel are ignored, so the style is not rewritten every frame.
            if (moved == target && Mathf.Abs(value - shift) < 0.5f) return;
            moved = target;
            shift = value;
            // A negative y moves the target up.
            target.style.translate = new Translate(0, -value);
        }

        static void RemoveUnderlay()
        {
            underlay?.RemoveFromHierarchy();
            underlay = null;
        }
    }
}
