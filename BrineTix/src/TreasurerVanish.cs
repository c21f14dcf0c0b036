/*
 * Plays a 0.8-second vanish burst at a ground point: a violet flash with a smaller inner core, a
 * ring expanding on the ground, and six smoke puffs that rise and spread. Spawn builds three child
 * meshes and draws them once: smoke on the overlay material, two flash quads, and a 25-pair ring
 * strip. Update advances the age only while time runs and redraws all three from the normalised
 * time k. At the end of the lifetime the object is destroyed and OnDestroy frees each mesh. The
 * golden flag only changes the inner core's colour.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    public sealed class TreasurerVanish : MonoBehaviour
    {
        public const float Seconds = 0.8f;
        private const int Puffs = 6;
        private const int RingPairs = 25;
        private static readonly Color Flash = new Color(0.72f, 0.36f, 1f, 1f);
        private static readonly Color Smoke = new Color(0.20f, 0.07f, 0.34f, 1f);
        private static readonly Color Spark = new Color(1f, 0.8f, 0.3f, 1f);

        private FxMesh flash;
        private FxMesh smoke;
        private FxMesh ring;
        private float age;
        private Vector3 at;
        private bool golden;

        public static TreasurerVanish Spawn(Transform parent, Vector3 ground, bool golden)
        {
            var go = UltFx.Object("Treasurer vanish", parent);
            var vanish = go.AddComponent<TreasurerVanish>();
            vanish.at = ground;
            vanish.golden = golden;
            vanish.smoke = FxMesh.Quads(UltFx.Object("Vanish smoke", go.transform), Puffs, UltFx.Puff).Over();
            vanish.flash = FxMesh.Quads(UltFx.Object("Vanish flash", go.transform), 2, UltFx.Disc);
            // Passing 0f selects the same shape id as UltFx.Band.
            vanish.ring = FxMesh.Strip(UltFx.Object("Vanish ring", go.transform), RingPairs, 0f);
            vanish.Draw();
            return vanish;
        }

        void Update()
        {
            if (Time.timeScale > 0f)
            {
                age += Time.deltaTime;
            }
            if (age >= Seconds)
            {
                Destroy(gameObject);
                return;
            }
            Draw();
        }

        private void Draw()
        {
            var k = Mathf.Clamp01(age / Seconds);
            UltFx.Facing(out var right, out var up);
            var core = at + Vector3.up * 0.45f;

            // The flash grows quickly and then slows, following the square root of k: at k = 0.25
            // its half-size is 0.35 + 1.1 * 0.5 = 0.9. Alpha falls with (1 - k) squared, so it is
            // mostly gone by mid-life.
            var pop = 0.35f + 1.1f * Mathf.Sqrt(k);
            flash.Quad(0, ShotDraw.Front(core, 0.3f), right * pop, up * pop,
                UltFx.A(Flash, (1f - k) * (1f - k) * 0.95f));
            flash.Quad(1, ShotDraw.Front(core, 0.35f), right * pop * 0.35f, up * pop * 0.35f,
                UltFx.A(golden ? Spark : Color.Lerp(Flash, Color.white, 0.5f), (1f - k) * (1f - k)));
            flash.Apply();

            // The ring widens from radius 0.25 to 1.0 while its band thins from 0.15 to 0.03, and
            // it sits 0.03 above the ground point.
            ring.Ring(at + Vector3.up * 0.03f, 0.25f + 0.75f * k, 0.12f * (1f - k) + 0.03f,
                RingPairs, u => UltFx.A(Flash, (1f - k) * 0.85f));
            ring.Apply();

            for (var i = 0; i < Puffs; i++)
            {
                // Puffs sit at six evenly spaced angles offset by 0.4 rad. The term i % 3 staggers
                // their heights in a repeating pattern of 0.6, 0.72 and 0.84 of the rise.
                var angle = i * Mathf.PI * 2f / Puffs + 0.4f;
                var rise = 0.2f + 0.9f * k;
                var spread = 0.18f + 0.3f * k;
                var size = 0.3f + 0.45f * k;
                var centre = ShotDraw.Front(at + new Vector3(Mathf.Cos(angle) * spread, rise * (0.6f + 0.12f * (i % 3)),
                    Mathf.Sin(angle) * spread), 0.1f);
                // Smoke alpha follows sin(k·π): it is zero at start and end and peaks at 0.85 at
                // half life.
                smoke.Quad(i, centre, right * size, up * size * 0.8f,
                    UltFx.A(Smoke, Mathf.Sin(k * Mathf.PI) * 0.85f));
            }
            smoke.Apply();
        }

        void OnDestroy()
        {
            flash?.Release();
            smoke?.Release();
            ring?.Release();
        }
    }
}
