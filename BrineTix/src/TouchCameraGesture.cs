using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Two-finger orbit and pinch. A gesture is classified once, as rotate or zoom, and keeps
    /// that kind until it restarts. Twist scores one unit per 3 degrees and pinch one unit per
    /// 0.04 of log scale; the larger score wins as soon as either reaches one unit.
    /// Finger spans of 20px or less restart the gesture.
    /// </summary>
    public sealed class TouchCameraGesture
    {
        public enum Kind { Pending, Rotate, Zoom }
        public readonly struct Delta
        {
            public readonly float yaw;
            public readonly float zoom;
            public Delta(float yaw, float zoom) { this.yaw = yaw; this.zoom = zoom; }
        }

        public Kind Mode { get; private set; }
        Vector2 start, previous;

        public void Begin(Vector2 vector) { start = previous = vector; Mode = Kind.Pending; }

        public Delta Step(Vector2 vector)
        {
            // Near zero the angle and the span ratio swing wildly. Any short span restarts the
            // gesture and returns a neutral delta: no yaw and a zoom of 1.
            if (start.magnitude <= 20 || previous.magnitude <= 20 || vector.magnitude <= 20)
            { Begin(vector); return new Delta(0, 1); }
            if (Mode == Kind.Pending)
            {
                // While pending, the gesture measures from start, not previous, so slow motion
                // adds up until it reaches one unit. For example, a span grown by 1.05 scores ln
                // 1.05 / 0.04 ≈ 1.22, so zoom wins unless the twist exceeds about 3.66°.
                float twist = Vector2.SignedAngle(start, vector);
                float scale = vector.magnitude / start.magnitude;
                float rotate = Mathf.Abs(twist) / 3f;
                float zoom = Mathf.Abs(Mathf.Log(scale)) / 0.04f;
                if (Mathf.Max(rotate, zoom) < 1f) return new Delta(0, 1);
                // Ties go to Rotate. The first delta covers all motion since start.
                Mode = rotate >= zoom ? Kind.Rotate : Kind.Zoom;
                previous = vector;
                return Mode == Kind.Rotate ? new Delta(twist, 1) : new Delta(0, scale);
            }
            var delta = Mode == Kind.Rotate
                ? new Delta(Vector2.SignedAngle(previous, vector), 1)
                : new Delta(0, vector.magnitude / previous.magnitude);
            previous = vector;
            return delta;
        }
    }
}
