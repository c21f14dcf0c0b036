// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: events and their dispatch.
// Callbacks run as in Unity: trickle-down from the root to the target's parent, both phases at the
// target, then bubble-up to the root; StopPropagation ends the walk after the current element,
// StopImmediatePropagation at once. Input events do not reach disabled elements; a callback that
// throws is logged and dispatch goes on.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
    }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        sealed class Callback { public Type type; public Delegate key; public Action<EventBase> run; public bool trickle, once; }
        readonly List<Callback> callbacks = new List<Callback>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Register(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown, false);

        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Register(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown, true);

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, callback) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));

        void Register(Type type, Delegate key, Action<EventBase> run, TrickleDown phase, bool once)
        {
            bool trickle = phase == TrickleDown.TrickleDown;
            // As in Unity, the same callback is registered once per phase.
            if (callbacks.Exists(c => c.type == type && Equals(c.key, key) && c.trickle == trickle)) return;
            callbacks.Add(new Callback { type = type, key = key, run = run, trickle = trickle, once = once });
        }

        internal bool Listens(params Type[] types) => callbacks.Exists(c => Array.IndexOf(types, c.type) >= 0);

        /// <summary>Runs this element's callbacks for the event's current phase.</summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            bool trickle = evt.propagationPhase == PropagationPhase.TrickleDown;
            foreach (var c in callbacks.ToArray())
            {
                if (evt.isImmediatePropagationStopped) return;
                if (c.trickle != trickle || !c.type.IsInstanceOfType(evt) || !callbacks.Contains(c)) continue;
                if (c.once) callbacks.Remove(c);
                try { c.run(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            Dispatch(e);
        }

        static void Dispatch(EventBase e)
        {
            // Pointer capture plays no part in routing here: a captured pointer's events still go
            // to their own target, whereas Unity sends them to the capturing element.
            var target = e.target as CallbackEventHandler;
            var path = new List<CallbackEventHandler>();
            for (var p = (target as VisualElement)?.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Insert(0, p);
            bool Reaches(CallbackEventHandler h) => e.reachesDisabled || !(h is VisualElement v) || v.enabledInHierarchy;
            void Run(CallbackEventHandler h, PropagationPhase phase)
            {
                if (e.isPropagationStopped || !Reaches(h)) return;
                e.currentTarget = h; e.propagationPhase = phase;
                h.HandleEvent(e);
            }
            // No default-action phase follows, unlike Unity: DefaultActionAtTarget and
            // DefaultAction are never set, so PreventDefault changes nothing in this dispatch.
            if (e.tricklesDown) foreach (var h in path) Run(h, PropagationPhase.TrickleDown);
            if (!e.isPropagationStopped && Reaches(target))
            {
                e.currentTarget = target;
                e.propagationPhase = PropagationPhase.TrickleDown;
                target.HandleEvent(e);
                e.propagationPhase = PropagationPhase.AtTarget;
                target.HandleEvent(e);
            }
            if (e.bubbles) for (int i = path.Count - 1; i >= 0; i--) Run(path[i], PropagationPhase.BubbleUp);
            e.currentTarget = target;
            e.propagationPhase = PropagationPhase.None;
        }
    }

    public abstract partial class EventBase : IDisposable
    {
        protected EventBase() { Init(); }
        public long timestamp { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        internal virtual bool reachesDisabled => true;
        public void PreventDefault() => isDefaultPrevented = true;
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        protected virtual void Init()
        {
            timestamp = Scheduler.Now;
            target = null; currentTarget = null; propagationPhase = PropagationPhase.None;
            isPropagationStopped = isImmediatePropagationStopped = isDefaultPrevented = false;
        }
        /// <summary>
        /// Empty in this stub: Unity's Dispose releases a pooled event back to its pool, while
        /// these events are never reused.
        /// </summary>
        public virtual void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Gives a fresh event on every call, unlike Unity, which takes an instance from a pool and
        /// reinitializes it.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public static partial class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
    }

    public static partial class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
    }

    public abstract partial class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        /// <summary>
        /// Converted into the target's local space in this stub, whereas Unity gives the position
        /// in the current target's space, which changes as the event propagates.
        /// </summary>
        public Vector3 localPosition => target is VisualElement v ? (Vector3)v.WorldToLocal(position) : position;
        internal override bool reachesDisabled => false;

        public static T GetPooled(Vector3 position, int pointerId = 0, int button = 0, int pressedButtons = 0, string pointerType = null)
        {
            var e = GetPooled();
            e.position = position; e.pointerId = pointerId; e.button = button; e.pressedButtons = pressedButtons;
            e.pointerType = pointerType ?? (pointerId == PointerId.mousePointerId ? PointerType.mouse : PointerType.touch);
            return e;
        }
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed partial class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
        public static PointerCaptureOutEvent GetPooled(IEventHandler target, int pointerId) { var e = GetPooled(); e.target = target; e.pointerId = pointerId; return e; }
    }

    public abstract partial class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector2 mousePosition { get; set; }
        internal override bool reachesDisabled => false;
    }

    public sealed partial class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed partial class WheelEvent : MouseEventBase<WheelEvent> { public Vector3 delta { get; set; } }

    public sealed partial class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        internal override bool reachesDisabled => false;
        public static KeyDownEvent GetPooled(char c, KeyCode keyCode) { var e = GetPooled(); e.character = c; e.keyCode = keyCode; return e; }
    }

    public abstract partial class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        internal override bool reachesDisabled => false;
    }

    public sealed partial class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }
        public static NavigationMoveEvent GetPooled(Direction direction)
        {
            var e = GetPooled();
            e.direction = direction;
            e.move = direction switch { Direction.Left => Vector2.left, Direction.Right => Vector2.right, Direction.Up => Vector2.up, Direction.Down => Vector2.down, _ => Vector2.zero };
            return e;
        }
    }

    public sealed partial class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed partial class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }
        public static T GetPooled(IEventHandler target, Focusable relatedTarget) { var e = GetPooled(); e.target = target; e.relatedTarget = relatedTarget; return e; }
    }

    public sealed partial class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) { var e = GetPooled(); e.previousValue = previousValue; e.newValue = newValue; return e; }
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = tricklesDown = false; }
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) { var e = GetPooled(); e.oldRect = oldRect; e.newRect = newRect; return e; }
    }

    public abstract partial class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase() { bubbles = tricklesDown = false; }
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }
        public static T GetPooled(IPanel originPanel, IPanel destinationPanel) { var e = GetPooled(); e.originPanel = originPanel; e.destinationPanel = destinationPanel; return e; }
    }

    public sealed partial class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed partial class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed partial class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public CustomStyleResolvedEvent() { bubbles = tricklesDown = false; }
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    // ---- pointer capture ----
    public static partial class PointerCaptureHelper
    {
        internal static readonly Dictionary<int, IEventHandler> captures = new Dictionary<int, IEventHandler>();
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => captures.TryGetValue(pointerId, out var h) && h == handler;
        /// <summary>
        /// Unity also sends PointerCaptureEvent to the new holder and applies capture changes
        /// later, during dispatch. This stub records the capture at once, and only the released
        /// holder hears of it, through PointerCaptureOutEvent.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) return;
            ReleasePointer(pointerId);
            captures[pointerId] = handler;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (HasPointerCapture(handler, pointerId)) ReleasePointer(pointerId); }

        internal static void ReleasePointer(int pointerId)
        {
            if (!captures.Remove(pointerId, out var old)) return;
            using var e = PointerCaptureOutEvent.GetPooled(old, pointerId);
            old.SendEvent(e);
        }
    }

    // ---- manipulators ----
    public partial interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract partial class Manipulator : IManipulator
    {
        VisualElement element;
        public VisualElement target
        {
            get => element;
            set { if (element != null) UnregisterCallbacksFromTarget(); element = value; if (element != null) RegisterCallbacksOnTarget(); }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    /// <summary>Raises clicked when a pointer pressed on the target is released (the pointer is captured meanwhile).</summary>
    public partial class Clickable : Manipulator
    {
        int pressed = PointerId.invalidPointerId;
        public event Action clicked;
        public bool active => pressed != PointerId.invalidPointerId;
        public Clickable(Action handler) { clicked = handler; }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerUpEvent>(OnUp);
            target.RegisterCallback<PointerCancelEvent>(OnCancel);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            target.UnregisterCallback<PointerCancelEvent>(OnCancel);
        }

        void OnDown(PointerDownEvent e)
        {
            // Only button 0 starts a press here; Unity's activator filters and its repeat delay
            // and interval are absent.
            if (e.button != 0 || active) return;
            pressed = e.pointerId;
            target.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != pressed) return;
            pressed = PointerId.invalidPointerId;
            target.ReleasePointer(e.pointerId);
            // Unlike Unity's Clickable, nothing checks that the pointer is still over the target
            // on release: any release of the pressed pointer while the target is enabled raises
            // clicked.
            if (target.enabledInHierarchy) clicked?.Invoke();
            e.StopPropagation();
        }

        void OnCancel(PointerCancelEvent e) { if (e.pointerId == pressed) { pressed = PointerId.invalidPointerId; target.ReleasePointer(e.pointerId); } }
        internal void SimulateSingleClick() => clicked?.Invoke();
    }

    public static partial class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = ele; }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null && manipulator.target == ele) manipulator.target = null; }
    }
}
