using UnityEngine;

namespace BrineTix
{
    // Shared mesh-FX geometry for the ult VFX a–d: glow billboards, wedge facet planes and lit strip
    // segments, drawn through an FxMesh triangle slot. Y is up. Extracted from UltFx once the d tier
    // gave three classes identical copies of EaseOut/Ground/Bill/Body (views r41 §3).
    static class UltDraw
    {
        // A camera-facing quad centred on `at` (triangle slot; quads are 2 triangles).
        public static void Bill(FxMesh m, int q, Vector3 at, float s, Color c)
        {
            UltFx.Facing(out var right, out var up);
            m.Quad(q, at, right * s, up * s, c);
        }
        // A camera-facing strip from a to b with half-width w (zero length draws nothing).
        public static void Segment(FxMesh m, int q, Vector3 a, Vector3 b, float w, Color c)
        {
            var cam = UltFx.View;
            // With no view camera, the view is assumed to face +Z.
            var view = cam ? cam.transform.forward : Vector3.forward;
            var along = (b - a) * .5f;
            // The width axis is perpendicular to both the segment and the view. When the segment
            // runs along the view, world up is used instead.
            var side = Vector3.Cross(along, view);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(along, Vector3.up);
            m.Quad(q, (a + b) * .5f, along, side.normalized * w, c);
        }
        // Decelerating request-ramp envelope, clamped to [0,1].
        public static float EaseOut(float k)
        {
            k = Mathf.Clamp01(k);
            // Example: k = .5 gives .75, and k = 1 gives 1.
            return 1f - (1f - k) * (1f - k);
        }
        /// <summary>
        /// Flattens a point to height y, which defaults to .06.
        /// </summary>
        public static Vector3 Ground(Vector3 p, float y = .06f) => new Vector3(p.x, y, p.z);
        // Anchor on the actor's body; unchanged when the actor is gone (caller keeps `last`).
        public static Vector3 Body(ActorView a, ref Vector3 last, float heightShare)
        {
            if (a) last = a.transform.position + Vector3.up * a.visualHeight * heightShare;
            return last;
        }
    }
}
