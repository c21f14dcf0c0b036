/*
 * Spawns a short-lived burst of gold coin billboards that fly out from a point and fall back. It
 * is either a small scatter or a larger, longer-lived fountain. Spawn fixes each coin's launch
 * velocity once from a seeded random source. Update then advances the age while time runs and
 * redraws every coin from that velocity and the current age, so each position is computed directly
 * rather than accumulated frame by frame. Once the age reaches the lifetime the object destroys
 * itself, and OnDestroy frees the mesh.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    public sealed class TreasurerScatter : MonoBehaviour
    {
        public const float ScatterSeconds = 0.75f;
        public const float FountainSeconds = 1.05f;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.26f, 1f);

        private FxMesh mesh;
        private Vector3 at;
        private Vector3[] velocity;
        private float age;
        /// <summary>
        /// Lifetime used by Update and by the fade; Spawn replaces it with FountainSeconds for
        /// fountains.
        /// </summary>
        private float Seconds = ScatterSeconds;
        public bool Fountain { get; private set; }
        public int Count => velocity.Length;

        public static TreasurerScatter Spawn(Transform parent, Vector3 from, bool golden, int seed, bool fountain = false)
        {
            var go = UltFx.Object(fountain ? "Treasurer sack fountain" : "Treasurer coins", parent);
            var scatter = go.AddComponent<TreasurerScatter>();
            scatter.at = from;
            scatter.Fountain = fountain;
            if (fountain)
            {
                scatter.Seconds = FountainSeconds;
            }
            // Coin count by mode: a fountain has 40 golden or 28 plain, and a scatter has 16
            // golden or 10 plain.
            var count = fountain ? (golden ? 40 : 28) : (golden ? 16 : 10);
            scatter.velocity = new Vector3[count];
            // A given seed always produces the same spray.
            var rng = new System.Random(seed);
            var lift = fountain ? 3.6f : 2.4f;
            var spread = fountain ? 0.7f : 0.9f;
            for (var i = 0; i < count; i++)
            {
                // Coins are spaced evenly round the circle, then each is nudged by up to 0.5 rad;
                // with 10 coins the base step is 0.628 rad.
                var angle = i * Mathf.PI * 2f / count + (float)rng.NextDouble() * 0.5f;
                var outward = spread + (float)rng.NextDouble() * 1.1f;
                scatter.velocity[i] = new Vector3(Mathf.Cos(angle) * outward,
                    lift + (float)rng.NextDouble() * 1.5f, Mathf.Sin(angle) * outward);
            }
            scatter.mesh = FxMesh.Quads(go, count, UltFx.Disc);
            scatter.Draw();
            return scatter;
        }

        void Update()
        {
            if (Time.timeScale > 0f)
            {
                // Age freezes while time is paused, so the burst holds still instead of running
                // out.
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
            UltFx.Facing(out var right, out var up);
            var fade = age / Seconds;
            // Coins stay at full brightness for the first 70% of life, then fade linearly to zero;
            // at fade 0.85, shade is 1 - 0.15/0.3 = 0.5.
            var shade = fade < 0.7f ? 1f : 1f - (fade - 0.7f) / 0.3f;
            for (var i = 0; i < velocity.Length; i++)
            {
                // Ballistic position: launch velocity times age, minus half of 9.8 times age
                // squared. Coins that reach the floor are held at height 0.08, so they rest just
                // above the ground.
                var at = this.at + velocity[i] * age + Vector3.down * (4.9f * age * age);
                if (at.y < 0.08f)
                {
                    at.y = 0.08f;
                }
                // Width swings between 35% and 100% with a per-coin phase, so coins seem to spin
                // edge-on at different moments.
                var flip = 0.35f + 0.65f * Mathf.Abs(Mathf.Cos(age * 14f + i * 1.3f));
                var size = Fountain ? 0.11f : 0.075f;
                mesh.Quad(i, ShotDraw.Front(at, 0.2f), right * size * flip, up * size,
                    UltFx.A(Gold, shade));
            }
            mesh.Apply();
        }

        void OnDestroy()
        {
            mesh?.Release();
        }
    }
}
