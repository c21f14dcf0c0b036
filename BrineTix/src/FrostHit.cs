using UnityEngine;

namespace BrineTix
{
    // A radial frost burst for the frost shot's impact: a quick bright cold
    // core with a small pale heart, then a handful of sharp ice splinters
    // bursting outward. The caller owns the `FxMesh` and reserves `Quads`
    // slots for it, shaped by `Shapes`.
    internal static class FrostHit
    {
        // Core plays out in this window; the splinters keep flying a beat
        // longer, so `Life` is the longer of the two.
        public const float Seconds = 0.26f;
        /// <summary>
        /// SplinterSeconds also sets the splinter jitter amplitude and how far the shards travel,
        /// so changing it changes the fan's shape as well as its timing.
        /// </summary>
        public const float SplinterSeconds = 0.3f;
        public const int Splinters = 5;

        // 0 = core disc, 1 = bright heart, 2..2+Splinters = the shards.
        public const int Quads = 7;

        public static void Shapes(FxMesh m, int q)
        {
            m.Shape(q, 1f);     // core disc
            m.Shape(q + 1, 1f); // bright heart
            for (var i = 0; i < Splinters; i++) m.Shape(q + 2 + i, 9f); // shard slivers
        }

        // One frost beat at world point `at`, local time `t` since impact, in
        // slots `q..q+Quads-1` of the caller's mesh. `seed` staggers the splinter
        // fan per hit so two layered impacts don't fan identically.
        public static void Draw(FxMesh m, int q, Vector3 at, float t, Color tint, float seed)
        {
            UltFx.Facing(out var right, out var up);
            // Both clocks run from the same impact time: the core ends at k = 1 (0.26 s) and the
            // splinters at burst = 1 (0.3 s).
            var k = t / Seconds;
            var burst = t / SplinterSeconds;
            at = ShotDraw.Front(at, 0.35f);
            var ice = ShotDraw.Cool(tint);

            // Core: a frost disc that snaps wide and fades almost at once - the
            // bright "shatter" frame - with a small pale-blue heart.
            if (k < 1f)
            {
                // Half-size grows from 0.2 to 0.52 while alpha falls as (1-k)², for example 0.24
                // at k = 0.5.
                m.Quad(q, at, right * (0.2f + 0.32f * k), up * (0.2f + 0.32f * k),
                    UltFx.A(ice, (1f - k) * (1f - k) * 0.95f));
                m.Quad(q + 1, at, right * 0.09f, up * 0.09f,
                    UltFx.A(Color.Lerp(tint, Color.white, 0.6f), 1f - k));
            }
            else { m.Hide(q); m.Hide(q + 1); }

            // Splinters: thin chips fanned around the hit in the screen plane,
            // racing outward and fading as they ride.
            for (var i = 0; i < Splinters; i++)
            {
                // Spent shards are hidden every frame, so the slots stay empty until the mesh is
                // reused.
                if (burst >= 1f) { m.Hide(q + 2 + i); continue; }
                // The shards are spread 72° apart, plus a jitter of at most ±0.3 rad (about 17°).
                // That is under half the spacing, so neighbouring shards never cross.
                var theta = seed + i * Mathf.PI * 2f / Splinters
                            + 0.3f * Mathf.Sin(i * 2.7f + seed); // decorrelate the ring
                var radial = right * Mathf.Cos(theta) + up * Mathf.Sin(theta);
                // The result lies in the screen plane at right angles to radial, so it gives each
                // shard its thin width.
                var tangent = Vector3.Cross(radial, Vector3.Cross(right, up)).normalized;
                // Each shard's centre travels from 0.08 to 0.38 units out from the hit.
                var along = 0.08f + 0.3f * UltDraw.EaseOut(burst);
                m.Quad(q + 2 + i, at + radial * along,
                    radial * 0.08f, tangent * 0.025f,
                    UltFx.A(Color.Lerp(ice, Color.white, 0.25f), 1f - burst));
            }
        }

        // Time for the whole effect to finish, so a pooled visual knows when
        // every one is spent.
        public static float Life => Mathf.Max(Seconds, SplinterSeconds);
    }
}
