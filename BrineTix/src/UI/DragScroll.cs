using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// Gives a horizontal ScrollView an inertial mouse drag.
    ///
    /// Everything here is this component's own pointer capture, its own inertial drive
    /// and its own rubber band — none of the base's machinery. The base's own drag handling
    /// is stopped; wheel steps are eased here as well. The 0.32 s exponential decay and
    /// max |v| = 7000 px/s set the glide.
    /// </summary>
    public sealed class DragScroll
    {
        enum Mode { Idle, Drag, Fling, Spring, Wheel, Tween }

        public const float ClickSlop = 8f;
        public const float InertiaTime = 0.32f;  // un-scaled.
        public const float StopSpeed = 12f;
        public const float MinFling = 60f;
        public const float MaxFling = 7000f;
        public const float VelocityWindow = 0.1f; // s
        public const float StillTime = 0.07f;
        public const float RubberShare = 0.12f;
        public const float RubberStiffness = 0.55f;
        public const float SpringRate = 15f;
        public const float WheelTime = 0.075f;
        public const float CatchSpeed = 40f;

        readonly ScrollView scroll;
        readonly IVisualElementScheduledItem ticker;
        VisualElement listening;

        Mode mode = Mode.Idle;
        bool dragging;
        bool caught;
        float x;                                 // continuous, unclamped position
        float v;                                 // velocity, signed
        float lastTime;
        int pointer = PointerId.invalidPointerId;
        float overscroll;                        // signed offset currently applied
        float written = float.NaN;               // last offset we wrote ourselves

        float pressPointer, pressRaw;
        Vector2 pressPosition;

        // the bound a spring pulls back to; once the position is back inside the range
        // the inertia runs the rest. Outward speed is capped to the travel the band has left.
        float springBound;

        // wheel
        float wheelTarget;

        // inertia sample ring (Sample fills, ReleaseSpeed reads)
        float[] sampleTime = new float[16];
        float[] samplePos = new float[16];
        int samples;
        int sampleHead;

        public float Position => x;
        /// <summary>
        /// Reported only while gliding or springing, zero otherwise.
        /// </summary>
        public float Velocity => (mode == Mode.Fling || mode == Mode.Spring) ? v : 0f;
        public float Overscroll => overscroll;
        public bool Dragging => dragging;
        public bool Moving => mode != Mode.Idle && mode != Mode.Drag;
        public string State => mode.ToString();
        /// <summary>
        /// Read on every use so a resize is seen.
        /// </summary>
        public float Max => scroll.horizontalScroller == null ? 0f
            : Mathf.Max(0f, scroll.horizontalScroller.highValue); // live, never cached

        public static DragScroll Attach(ScrollView scroll) => new DragScroll(scroll);

        DragScroll(ScrollView scroll)
        {
            this.scroll = scroll;
            scroll.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown); // claim first
            scroll.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown); // before the ScrollView reads it
            scroll.RegisterCallback<MouseDownEvent>(e =>
            {
                if (caught && dragging) e.StopPropagation();
            }, TrickleDown.TrickleDown);
            scroll.RegisterCallback<ClickEvent>(e =>
            {
                if (Time.frameCount <= swallowClickFrame) e.StopPropagation();
            }, TrickleDown.TrickleDown);
            // losing the capture any other way than our own release ends the drag:
            // take the spring with us so the viewport cannot stay held past a bound
            scroll.RegisterCallback<PointerCaptureOutEvent>(e =>
            {
                // Only a capture lost by the ScrollView itself ends the drag, and without a fling.
                if (dragging && e.target == scroll) Release(false);
            });
            scroll.RegisterCallback<DetachFromPanelEvent>(_ => { EndPress(); Stop(); });
            // Every(0) runs on each scheduler update; it stays paused until Run resumes it.
            ticker = scroll.schedule.Execute(Tick).Every(0);
            ticker.Pause();
        }

        /// <summary>
        /// Glide to a horizontal scroll position, decelerating.
        /// </summary>
        public void AnimateTo(float target)
        {
            if (dragging) return;                 // a drag owns the scroll
            // adopt the composed position, or the target is measured from a stale x
            Sync();
            tweenFrom = x;
            tweenTo = Mathf.Clamp(target, 0f, Max);
            // Under half a pixel there is nothing to animate, so it lands exactly and stops.
            if (Mathf.Abs(tweenTo - tweenFrom) < 0.5f) { Set(tweenTo); Stop(); return; }
            // a quarter second plus one second per 9000 px, at most 0.6 s
            tweenLength = Mathf.Clamp(0.25f + Mathf.Abs(tweenTo - tweenFrom) / 9000f,
                                      0.25f, 0.6f);
            // With the length above, 1800 px takes 0.45 s; 3150 px and more take 0.6 s.
            tweenStart = Time.unscaledTime;
            Run(Mode.Tween);
        }

        /// <summary>
        /// Jump a horizontal ScrollView to a position within its range. A DragScroll attached to it
        /// adopts the new offset as one the base made.
        /// </summary>
        public static void ScrollTo(ScrollView scroll, float target)
        {
            float max = scroll.horizontalScroller == null ? 0f : Mathf.Max(0f, scroll.horizontalScroller.highValue);
            scroll.scrollOffset = new Vector2(Mathf.Clamp(target, 0f, max), scroll.scrollOffset.y);
        }

        /// <summary>Animate to the far end.</summary>
        public void ScrollToEnd() => AnimateTo(Max);

        /// <summary>Hold the position.</summary>
        public void Stop()
        {
            // During a drag Stop keeps Drag mode and leaves the ticker running.
            mode = dragging ? Mode.Drag : Mode.Idle;
            v = 0f;
            if (!dragging)
            {
                ticker.Pause();
                // Outside a drag an open band closes at once, without animation.
                if (overscroll != 0f) Set(Mathf.Clamp(x, 0f, Max)); // snap the band shut
            }
        }

        // ---------------- internals ----------------

        /// <summary>
        /// Adopt whatever the base ScrollView did behind our back since our last write:
        /// a non-drag MakeVisible/pager assignment, a resize reclamp, a panel detach.
        /// Without this a glide would snap to the stale position on its first frame.
        /// </summary>
        void Sync()
        {
            float actual = scroll.scrollOffset.x;
            if (mode == Mode.Idle || float.IsNaN(written) || Mathf.Abs(actual - written) > 0.5f)
            {
                // Set keeps the open band as clamped - x, so taking it off keeps the overscroll on screen.
                x = actual - overscroll;
                written = actual;
            }
        }

        void Run(Mode next)
        {
            mode = next;
            lastTime = Time.unscaledTime;
            ticker.Resume();
        }

        // writes the clamped part to the base's offset and the rest as a translate of the content
        void Set(float position)
        {
            x = position;
            float max = Max;
            float clamped = Mathf.Clamp(x, 0f, max);
            if (Mathf.Abs(scroll.scrollOffset.x - clamped) > 0.01f)
                scroll.scrollOffset = new Vector2(clamped, scroll.scrollOffset.y);
            // Read back from the base rather than taken from clamped, so a later mismatch means
            // something else moved the offset.
            written = scroll.scrollOffset.x;
            float shift = clamped - x;
            // Shifts under 0.05 px count as closed, so the inline translate is removed rather than
            // left near zero.
            if (Mathf.Abs(shift) < 0.05f) shift = 0f;
            // Children are restyled only when the shift changes.
            if (shift == overscroll) return;
            overscroll = shift;
            foreach (var child in scroll.contentContainer.Children())
                child.style.translate = shift == 0f
                    ? new StyleTranslate(StyleKeyword.Null)
                    : new StyleTranslate(new Translate(shift, 0f));
        }

        void Tick()
        {
            // Once detached from a panel, the motion is dropped.
            if (scroll.panel == null) { Stop(); return; }
            float now = Time.unscaledTime;
            // A 200 ms hitch is stepped as 50 ms, so a stall cannot throw a glide or spring far in
            // one frame.
            float dt = Mathf.Clamp(now - lastTime, 0f, 0.05f); // first frame, long hitches
            lastTime = now;

            // a non-drag, non-animated assignment (MakeVisible when an item is focused,
            // a pager step) has moved the base's offset behind our back — adopt it, or
            // Set() would snap the content back to our stale position next frame
            if (!float.IsNaN(written) && Mathf.Abs(scroll.scrollOffset.x - written) > 0.5f
                && mode != Mode.Spring)
            { x = scroll.scrollOffset.x; Stop(); return; }

            float max = Max;
            switch (mode)
            {
                case Mode.Fling:
                {
                    float d = Mathf.Exp(-dt / InertiaTime);
                    // Exact integral of v·e^(−t/τ) over dt, so the glide does not depend on frame
                    // rate. Example: v 1000 px/s and dt 0.016 s give d ≈ 0.951, a step of about
                    // 15.6 px and a new v of about 951; a full glide covers v·τ, which is 320 px.
                    float next = x + v * InertiaTime * (1f - d);
                    v *= d;
                    if (next < 0f || next > max)            // hit a bound: become a band
                    {
                        springBound = next < 0f ? 0f : max;
                        Set(springBound);
                        v = OutwardCap(v);
                        mode = Mode.Spring;
                        return;
                    }
                    Set(next);
                    if (Mathf.Abs(v) < StopSpeed) Stop();
                    break;
                }
                case Mode.Spring:
                {
                    const float k = SpringRate;
                    float o = x - springBound;
                    // Exact critically damped step. The offset follows (o + (v + k·o)·t)·e^(−k·t),
                    // and its derivative gives the new speed, so a long frame cannot overshoot or
                    // blow up.
                    float e = Mathf.Exp(-k * dt);
                    float xi = v + k * o, target = o + xi * dt;
                    float offset = target * e, offsetV = (v - k * xi * dt) * e;
                    // Settles once within 0.3 px of the bound and under 6 px/s.
                    if (Mathf.Abs(offset) < 0.3f && Mathf.Abs(offsetV) < 6f)
                        { Set(springBound); Stop(); break; }
                    v = offsetV;
                    Set(springBound + offset);
                    // back inside the range: the inertia runs the rest
                    if (x > 0f && x < max) { mode = Mode.Fling; break; }
                    break;
                }
                case Mode.Wheel:
                {
                    wheelTarget = Mathf.Clamp(wheelTarget, 0f, max);
                    // Each frame covers 1 − e^(−dt/0.075) of the gap, about 19% at 16 ms.
                    float next = x + (wheelTarget - x) * (1f - Mathf.Exp(-dt / WheelTime));
                    // Within half a pixel it lands exactly and stops.
                    if (Mathf.Abs(wheelTarget - next) < 0.5f) { Set(wheelTarget); Stop(); }
                    else Set(next);
                    break;
                }
                case Mode.Tween:
                {
                    // ease-out cubic: fast, settles
                    float t = Mathf.Clamp01((now - tweenStart) / tweenLength);
                    // At t = 0.5 the curve is already at 0.875.
                    float e = 1f - (1f - t) * (1f - t) * (1f - t);
                    // The target is clamped again each frame because Max is read live.
                    Set(Mathf.Lerp(tweenFrom, Mathf.Clamp(tweenTo, 0f, max), e));
                    if (t >= 1f) Stop();
                    break;
                }
                default:
                    ticker.Pause();
                    break;
            }
        }

        // tween
        float tweenFrom, tweenTo, tweenStart, tweenLength;

        // ---------------- event handling ----------------

        float Limit => Mathf.Max(24f, scroll.contentViewport.layout.width * RubberShare);
        int swallowClickFrame = -1;

        float Rubber(float raw)
        {
            float max = Max, limit = Limit;
            // Shown overscroll approaches the limit but never reaches it, and its slope at the
            // bound is RubberStiffness. Example: limit 24 and raw −24 show about −8.5.
            if (raw < 0f) return -limit * (1f - 1f / (1f + (-raw) * RubberStiffness / limit));
            if (raw > max) return max + limit * (1f - 1f / (1f + (raw - max) * RubberStiffness / limit));
            return raw;
        }

        float Unrubber(float shown)
        {
            float max = Max, limit = Limit;
            // inverse of Rubber(), held short of its asymptote at the limit
            float Inv(float o) { o = Mathf.Min(o, limit * 0.99f); return limit / RubberStiffness * (1f / (1f - o / limit) - 1f); }
            if (shown < 0f) return -Inv(-shown);
            if (shown > max) return max + Inv(shown - max);
            return shown;
        }

        void OnDown(PointerDownEvent e)
        {
            if (e.pointerType != PointerType.mouse || e.button != 0) return;
            // A new press while one is tracked removes the old listeners first.
            if (pointer != PointerId.invalidPointerId) EndPress(); // never two presses
            // a press on the scroller belongs to the scroller
            if (e.target is VisualElement t && scroll.horizontalScroller != null
                && scroll.horizontalScroller.Contains(t)) return;

            Sync();
            // a press on a running glide, an open band, a tween or a pending wheel step
            // catches it and starts the drag at once
            caught = ((mode == Mode.Fling || mode == Mode.Spring) && Mathf.Abs(v) > CatchSpeed)
                || (mode == Mode.Spring && overscroll != 0f)
                || mode == Mode.Tween || (mode == Mode.Wheel && Mathf.Abs(wheelTarget - x) > 4f);
            // Whatever was running is dropped; the press decides what happens next.
            mode = Mode.Idle;
            v = 0f;                // a suspended glide must not resume
            ticker.Pause();
            pointer = e.pointerId;
            pressPointer = e.position.x;
            pressPosition = e.position;
            // Starting from the unrubbered position keeps an open band where it is, so the content
            // stays under the pointer from the first move.
            pressRaw = Unrubber(x);       // finger 1:1 wherever we stop the fling
            samples = 0;
            Sample(e.timestamp, e.position.x);

            // listen at the root (trickle-down) and along the path from the target up to the ScrollView
            listening = scroll.panel?.visualTree;
            if (listening != null) Listen(listening, trickle: true);
            for (var p = e.target as VisualElement; p != null; p = p.parent)
            {
                Listen(p, trickle: false);       // descendant first at target
                path.Add(p);
                if (p == scroll) break;
            }

            if (caught)
            {
                // our capture keeps a real ScrollView off the stream. It does not stop it
                // arriving at the target: StopPropagation in OnMove/OnUp is what silences it.
                BeginDrag();
                e.StopPropagation();     // the base must not start its own drag
            }
        }

        // the same event reaches us at the root and along the path: handle it once,
        // keyed by the event, its timestamp and its position.
        UnityEngine.UIElements.EventBase lastEvent;
        long lastStamp;
        Vector2 lastPosition;

        bool Seen(EventBase e, long stamp, Vector2 position)
        {
            // The root trickle-down listener and the path bubble listeners both receive the same
            // event; matching reference, timestamp and position lets it be handled once.
            if (ReferenceEquals(e, lastEvent) && stamp == lastStamp && position == lastPosition) return true;
            lastEvent = e;
            lastStamp = stamp;
            lastPosition = position;
            return false;
        }
        readonly System.Collections.Generic.List<VisualElement> path = new System.Collections.Generic.List<VisualElement>();

        // the root listens on the trickle-down phase, the path on bubble-up.
        void Listen(VisualElement el, bool trickle)
        {
            var t = trickle ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown;
            el.RegisterCallback<PointerMoveEvent>(OnMove, t);
            el.RegisterCallback<PointerUpEvent>(OnUp, t);
            el.RegisterCallback<PointerCancelEvent>(OnCancel, t);
        }

        void Unlisten(VisualElement el, bool trickle)
        {
            var t = trickle ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown;
            el.UnregisterCallback<PointerMoveEvent>(OnMove, t);
            el.UnregisterCallback<PointerUpEvent>(OnUp, t);
            el.UnregisterCallback<PointerCancelEvent>(OnCancel, t);
        }

        void BeginDrag()
        {
            dragging = true;
            mode = Mode.Drag;
            // capture on the ScrollView, the target the base would otherwise capture
            if (!PointerCaptureHelper.HasPointerCapture(scroll, pointer))
                scroll.CapturePointer(pointer);
        }

        void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != pointer || Seen(e, e.timestamp, e.position)) return;
            // Bit 0 is the left button; a move without it means the release was never seen.
            if ((e.pressedButtons & 1) == 0)     // mouse up eaten: recover to idle, silently
            {
                if (dragging) Release(false);
                else EndPress();
                return;
            }

            if (!dragging)
            {
                // Within 8 px of the press it is still a click.
                if (((Vector2)e.position - pressPosition).sqrMagnitude < ClickSlop * ClickSlop) return;
                BeginDrag();
            }

            Sample(e.timestamp, e.position.x);
            // A pointer moving right lowers the position.
            float raw = pressRaw - (e.position.x - pressPointer);
            Set(Rubber(raw));                    // fed to the rubber
            e.StopPropagation();
            // the base sees no pointer move
        }

        void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != pointer || Seen(e, e.timestamp, e.position)) return;
            if (!dragging) { EndPress(); return; }
            Sample(e.timestamp, e.position.x);
            Set(Rubber(pressRaw - (e.position.x - pressPointer)));
            e.StopPropagation();
            // Frame plus one, so a click dispatched in this frame or the next is swallowed after a
            // drag.
            swallowClickFrame = Time.frameCount + 1;
            Release(fling: true, now: e.timestamp / 1000f);
        }

        void OnCancel(PointerCancelEvent e)
        {
            if (e.pointerId != pointer) return;
            // a cancelled drag gets no fling
            if (dragging) Release(fling: false); else EndPress();
        }

        void Release(bool fling, float now = 0f)
        {
            float released = fling ? ReleaseSpeed(now) : 0f;
            // Copied first because EndPress resets the field to the invalid id before the capture
            // is released.
            int pointer = this.pointer;
            bool wasDragging = dragging;
            EndPress();
            if (wasDragging && PointerCaptureHelper.HasPointerCapture(scroll, pointer))
                scroll.ReleasePointer(pointer);
            // The content moves against the pointer, so the sign flips; the result stays within
            // ±MaxFling.
            v = Mathf.Clamp(-released, -MaxFling, MaxFling); // the content moves against the finger
            // already past a bound: spring back
            if (overscroll != 0f)
            {
                // The bound is chosen by the side of the range that x is on.
                springBound = x < 0f ? 0f : Max;
                v = OutwardCap(v); // a fast outward lift may spend only the band that is left
                Run(Mode.Spring);
            }
            else if (Mathf.Abs(v) >= MinFling) Run(Mode.Fling);
            else Stop();
        }

        /// <summary>Speed towards the bound may spend only the travel that bound has.</summary>
        float OutwardCap(float speed)
        {
            // which side of the bound is outward; exactly at the lower bound counts as below it
            float sign = (x < springBound || (x == springBound && springBound == 0f)) ? -1f : 1f;
            // Speed already pointing back inside is returned unchanged.
            if (speed * sign <= 0f) return speed;
            // Travel left in the band on this side; zero once the band is fully open.
            float pull = Mathf.Max(0f, Limit - Mathf.Abs(x - springBound));
            // A critically damped spring that starts at the bound with speed v peaks at v / (k·e),
            // so capping v at pull·k·e keeps the swing inside the band that is left. Example: pull
            // 96 and k 15 allow at most about 3914 px/s.
            return sign * Mathf.Min(Mathf.Abs(speed), pull * SpringRate * 2.718f);
        }

        void EndPress()
        {
            if (listening != null) { Unlisten(listening, true); listening = null; }
            foreach (var el in path) Unlisten(el, false);
            path.Clear();
            pointer = PointerId.invalidPointerId;
            dragging = false;
            caught = false;
            // Fling, spring, wheel and tween modes survive EndPress; only Drag falls back to Idle.
            if (mode == Mode.Drag) mode = Mode.Idle;
        }

        // samples in seconds; two within half a millisecond share a slot, the later position wins
        void Sample(long timestamp, float position)
        {
            float t = timestamp / 1000f;
            int last = (sampleHead + samplePos.Length - 1) % samplePos.Length;
            // Samples under half a millisecond apart would give a near-zero dt, so they share a
            // slot.
            if (samples > 0 && Mathf.Abs(sampleTime[last] - t) < 0.5f / 1000f)
            {
                samplePos[last] = position;
                return;
            }
            sampleTime[sampleHead] = t;
            samplePos[sampleHead] = position;
            sampleHead = (sampleHead + 1) % samplePos.Length;
            samples = Mathf.Min(samples + 1, samplePos.Length);
        }

        /// <summary>
        /// Speed over the samples within VelocityWindow of the last one; zero when the
        /// finger rested before the release.
        /// </summary>
        float ReleaseSpeed(float now)
        {
            if (samples < 2) return 0f;
            int ring = samplePos.Length;
            int head = (sampleHead + ring - 1) % ring;
            float tHead = sampleTime[head];
            // A pointer held still for more than 0.07 s before the lift gives no fling.
            if (now - tHead > StillTime) return 0f;
            int oldest = head;
            for (int k = 1; k < samples; k++)
            {
                int i = (head - k + ring) % ring;
                if (tHead - sampleTime[i] > VelocityWindow) break;
                oldest = i;
            }
            // With only the head inside the window, the sample before it is used anyway.
            if (oldest == head) oldest = (head - 1 + ring) % ring; // need two to measure
            float dt = tHead - sampleTime[oldest];
            // Spans under 4 ms would divide into spikes, so they count as no speed.
            if (dt < 4f / 1000f) return 0f;          // too short to measure

            // a finger that rested between the last two samples has no speed
            int older = (head - 1 + ring) % ring;
            // Two samples more than 0.07 s apart that moved under 1 px mean the pointer rested.
            if (tHead - sampleTime[older] > StillTime && Mathf.Abs(samplePos[head] - samplePos[older]) < 1f) return 0f;
            return (samplePos[head] - samplePos[oldest]) / dt;
        }

        void OnWheel(WheelEvent e)
        {
            if (dragging) return;
            // The larger axis wins, so a vertical wheel scrolls the list sideways.
            float raw = Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y) ? e.delta.x : e.delta.y;
            if (raw == 0f) return;
            Sync();
            float max = Max;
            // successive ticks add up on the pending target
            float basis = mode == Mode.Wheel ? wheelTarget : Mathf.Clamp(x, 0f, max);
            // Clamped, so ticks past an end do not pile up beyond it.
            wheelTarget = Mathf.Clamp(basis + raw * scroll.mouseWheelScrollSize, 0f, max);
            if (overscroll != 0f) Set(Mathf.Clamp(x, 0f, max)); // close an open band first
            v = 0f;
            // A step under half a pixel does not start the ticker.
            if (Mathf.Abs(wheelTarget - x) > 0.5f) Run(Mode.Wheel);
            // Immediate, so other callbacks on the ScrollView miss it too.
            e.StopImmediatePropagation();        // the base must not add its own notches
        }
    }
}
