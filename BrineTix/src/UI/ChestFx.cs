/*
 * Draws a layered radiance into this element's generated mesh: a wide soft disc, a fan of rays, an
 * upward beam, a brighter inner disc, then the sparks, each painted over the ones before. Draw
 * only reads the public fields and the spark list, so the owner must call Tick every frame to turn
 * the rays, spawn and age sparks, and request a repaint. Burst adds a radial spray at center and
 * Clear empties the list; neither advances the simulation.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // A procedural radiance behind an open chest: warm rays turning slowly, a soft glow, a bright beam, and sparks
    // climbing up out of the chest. How much of each shows is set from outside through glow, rays, beam and spawnRate.
    [UxmlElement]
    public partial class ChestFx : VisualElement
    {
        public Vector2 center;       // chest center, viewport pixels
        public float glow;           // 0..1 - how present the light is
        public float rays;           // 0..1 - rays specifically
        public float rotation;       // degrees
        public float beam;           // 0..1
        /// <summary>
        /// Sparks per second; fractions carry over between ticks in spawnDebt.
        /// </summary>
        public float spawnRate;

        [UxmlAttribute]
        public Color color { get => tint; set { tint = value; MarkDirtyRepaint(); } }

        public float glowRadius = 260f;
        public float rayLength = 420f;
        public float beamWidth = 150f;
        public int rayCount = 14;
        public float rayStrength = 1f;
        public float beamStrength = 1f;
        public float glowStrength = 1f;

        private readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// Accumulated fractional sparks: with spawnRate 3 and dt 0.1 it goes 0.3, 0.6, 0.9, 1.2,
        /// so one spark spawns on the fourth tick and 0.2 carries on.
        /// </summary>
        private float spawnDebt;

        private Color tint = new Color(1f, 0.80f, 0.40f, 1f);

        public ChestFx()
        {
            // The overlay never takes pointer events, so elements beneath it stay clickable.
            pickingMode = PickingMode.Ignore;
            // Draw runs whenever the element repaints, which Tick and Clear request through
            // MarkDirtyRepaint.
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Each spark leaves center in a random direction at 45% to 100% of speed, tinted up to 60%
        /// toward white; it first appears on the next repaint.
        /// </summary>
        public void Burst(int count, float speed, Color burstColor)
        {
            for (int i = 0; i < count; i++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                float force = speed * Random.Range(0.45f, 1f);
                sparks.Add(new Spark
                {
                    position = center,
                    velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * force,
                    life = Random.Range(0.6f, 1.3f),
                    size = Random.Range(3f, 7f),
                    color = Color.Lerp(burstColor, Color.white, Random.value * 0.6f),
                });
            }
        }

        public void Clear()
        {
            sparks.Clear();
            spawnDebt = 0f;
            MarkDirtyRepaint();
        }

        public void Tick(float dt)
        {
            // Rays turn at 9 degrees per second; the angle grows without wrapping.
            rotation += dt * 9f;

            spawnDebt += spawnRate * dt;
            while (spawnDebt >= 1f)
            {
                spawnDebt -= 1f;
                // Ambient sparks start within 0.55 glowRadius either side of center and up to 0.35
                // glowRadius below it, since y grows downward here; their negative y velocity
                // carries them up.
                float x = center.x + Random.Range(-glowRadius * 0.55f, glowRadius * 0.55f);
                sparks.Add(new Spark
                {
                    position = new Vector2(x, center.y + Random.Range(0f, glowRadius * 0.35f)),
                    velocity = new Vector2(Random.Range(-14f, 14f), Random.Range(-90f, -40f)),
                    life = Random.Range(1.2f, 2.4f),
                    size = Random.Range(2f, 4.5f),
                    color = Color.Lerp(tint, Color.white, 0.5f),
                });
            }

            // Walking backward keeps RemoveAt from skipping the next spark.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                // Spark is a struct, so the copy is changed and written back at the end.
                Spark s = sparks[i];
                s.age += dt;
                s.position += s.velocity * dt;
                // Drag: at dt 0.1 the velocity keeps 84%; the Min stops a long frame (dt of 0.625
                // or more) from reversing it, zeroing it instead.
                s.velocity *= 1f - Mathf.Min(1f, dt * 1.6f);
                if (s.age >= s.life) sparks.RemoveAt(i);
                else sparks[i] = s;
            }

            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            // Before layout the element has no size, so nothing is drawn.
            if (contentRect.width < 1f || contentRect.height < 1f) return;

            if (glow > 0.001f)
                Disc(context, center, glowRadius, WithAlpha(tint, 0.55f * glow * glowStrength), WithAlpha(tint, 0f));

            if (rays > 0.001f)
                Rays(context);

            if (beam > 0.001f)
                Beam(context);

            // The bright core scales with glow but not with glowStrength.
            if (glow > 0.001f)
                Disc(context, center, glowRadius * 0.32f, WithAlpha(Color.Lerp(tint, Color.white, 0.7f), 0.75f * glow), WithAlpha(tint, 0f));

            foreach (Spark s in sparks)
            {
                float t = s.age / s.life;
                // Alpha traces half a sine over the spark's life, 0 at birth and death and 0.95 at
                // mid-life, while its radius shrinks from 1.6 to 1.0 times size.
                float alpha = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t)) * 0.95f;
                Disc(context, s.position, s.size * (1.6f - t * 0.6f), WithAlpha(s.color, alpha), WithAlpha(s.color, 0f), 8);
            }
        }

        private void Rays(MeshGenerationContext context)
        {
            // Each ray is its own triangle with its own copy of the center vertex, so no vertices
            // are shared.
            var mesh = context.Allocate(rayCount * 3, rayCount * 3);
            Color core = WithAlpha(tint, 0.42f * rays * rayStrength);
            Color tip = WithAlpha(tint, 0f);

            // With 14 rays each spans about 10.8 degrees, spaced 25.7 degrees apart.
            float halfAngle = Mathf.PI / rayCount * 0.42f;

            for (int i = 0; i < rayCount; i++)
            {
                float a = (rotation + i * 360f / rayCount) * Mathf.Deg2Rad;
                // Odd-numbered rays are 72% as long, alternating long and short.
                float length = rayLength * (i % 2 == 0 ? 1f : 0.72f);

                mesh.SetNextVertex(V(center, core));
                mesh.SetNextVertex(V(center + new Vector2(Mathf.Cos(a - halfAngle), Mathf.Sin(a - halfAngle)) * length, tip));
                mesh.SetNextVertex(V(center + new Vector2(Mathf.Cos(a + halfAngle), Mathf.Sin(a + halfAngle)) * length, tip));

                mesh.SetNextIndex((ushort)(i * 3));
                mesh.SetNextIndex((ushort)(i * 3 + 1));
                mesh.SetNextIndex((ushort)(i * 3 + 2));
            }
        }

        private void Beam(MeshGenerationContext context)
        {
            float top = center.y + glowRadius * 0.08f;
            // The beam reaches above the element's top edge.
            float bottom = -20f;
            float narrow = beamWidth * 0.5f;

            Color bright = WithAlpha(Color.Lerp(tint, Color.white, 0.55f), 0.8f * beam * beamStrength);
            Color bot = WithAlpha(tint, 0f);
            Color edge = WithAlpha(tint, 0f);

            // Trapezoid: narrow and bright at the chest, widening and fading out as it rises past the top edge.
            var mesh = context.Allocate(6, 12);

            mesh.SetNextVertex(V(new Vector2(center.x - narrow * 1.9f, bottom), edge));
            mesh.SetNextVertex(V(new Vector2(center.x, bottom), bot));
            mesh.SetNextVertex(V(new Vector2(center.x + narrow * 1.9f, bottom), edge));
            mesh.SetNextVertex(V(new Vector2(center.x - narrow, top), edge));
            mesh.SetNextVertex(V(new Vector2(center.x, top), bright));
            mesh.SetNextVertex(V(new Vector2(center.x + narrow, top), edge));

            // Two quads, left and right of the center column, each split into two triangles; only
            // the top center vertex carries colour.
            ushort[] tris = { 0, 1, 4, 0, 4, 3, 1, 2, 5, 1, 5, 4 };
            foreach (ushort t in tris) mesh.SetNextIndex(t);
        }

        private static void Disc(MeshGenerationContext context, Vector2 c, float radius, Color inner, Color outer, int segments = 40)
        {
            int verts = segments + 1;
            var mesh = context.Allocate(verts, segments * 3);

            mesh.SetNextVertex(V(c, inner));
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                mesh.SetNextVertex(V(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, outer));
            }

            for (int i = 0; i < segments; i++)
            {
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(1 + i));
                // The modulo joins the last triangle back to the first rim vertex.
                mesh.SetNextIndex((ushort)(1 + (i + 1) % segments));
            }
        }

        private static Vertex V(Vector2 p, Color c) => new Vertex
        {
            position = new Vector3(p.x, p.y, Vertex.nearZ),
            tint = c,
        };

        private static Color WithAlpha(Color c, float a)
        {
            // Clamping keeps strength multipliers above 1 from pushing alpha past 1.
            c.a = Mathf.Clamp01(a);
            return c;
        }

        private struct Spark
        {
            public Vector2 position;
            public Vector2 velocity;
            public float age;
            public float life;
            public float size;
            public Color color;
        }
    }
}
