/*
 * Shows a short spell effect chosen by a kind string. "pierce", "execute" and "minion" fly a
 * crystal along an arc, and "minion" also draws a streak behind it. "collect" flies a larger,
 * slower crystal, and "summon" grows rings at the target. Any other kind draws a jagged line. Init
 * must run right after creation, since it builds the shape and sets the duration. Update then ages
 * the effect, moves or grows it, and destroys its object once age reaches duration.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    public sealed class MagicEffect : MonoBehaviour
    {
        public Vector3 from, to;
        public bool projectile;
        public Color color;
        private float age;
        /// <summary>
        /// Projectile kinds keep 0.3 s; collect, ring and line kinds replace it in Init.
        /// </summary>
        public float duration = 0.3f;
        private LineRenderer line, trail;

        public static bool IsRing(string kind)
        {
            return kind == "summon";
        }

        public void Init(Vector3 from, Vector3 to, Color color, string kind, Color accent = default)
        {
            this.from = from; this.to = to; this.color = color;
            projectile = kind == "pierce" || kind == "execute" || kind == "minion";
            if (projectile)
            {
                WorldArt.Crystal(transform, Vector3.zero, kind == "minion" ? 0.16f : 0.12f, WorldArt.Mat(color, 0f, 2f));
                transform.position = from;
                if (kind == "minion")
                {
                    // A two-point line from the crystal back to an earlier point on the arc,
                    // narrowing to zero width.
                    trail = new GameObject("Streak").AddComponent<LineRenderer>();
                    trail.transform.SetParent(transform, false);
                    trail.positionCount = 2;
                    trail.startWidth = 0.07f;
                    trail.endWidth = 0f;
                    trail.material = WorldArt.Mat(color, 0f, 2f);
                    trail.SetPosition(0, from);
                    trail.SetPosition(1, from);
                }
            }
            else if (kind == "collect")
            {
                // Collect is treated as a projectile but is not placed here, so Update puts it on
                // the arc in its first frame.
                duration = 0.7f;
                projectile = true;
                WorldArt.Crystal(transform, Vector3.zero, 0.2f, WorldArt.Mat(color, 0f, 2f));
            }
            else if (IsRing(kind))
            {
                transform.position = to;
                WorldArt.Ring(transform, Vector3.zero, 0.15f, 0.03f, WorldArt.Mat(color, 0f, 2f), 24);
                duration = 0.45f;
                // A default Color has alpha 0, so leaving accent out draws no inner ring or line.
                if (accent.a > 0)
                    WorldArt.Ring(transform, Vector3.zero, 0.09f, 0.015f, WorldArt.Mat(accent, 0f, 2f), 24);
            }
            else
            {
                line = gameObject.AddComponent<LineRenderer>();
                line.positionCount = 6;
                line.startWidth = 0.045f;
                line.endWidth = 0.015f;
                line.material = WorldArt.Mat(color, 0f, 2f);
                // Six points at t = 0, 0.2 … 1 from `from` to `to`; the ends stay exact and the
                // four inner points are jittered up to 0.15 vertically.
                for (int i = 0; i < 6; i++)
                    line.SetPosition(i, Vector3.Lerp(from, to, i / 5f)
                        + new Vector3(0, i == 0 || i == 5 ? 0 : UnityEngine.Random.Range(-0.15f, 0.15f), 0));
                duration = 0.18f;
                if (accent.a > 0)
                {
                    LineRenderer inner = new GameObject("Accent").AddComponent<LineRenderer>();
                    inner.transform.SetParent(transform, false);
                    inner.positionCount = 6;
                    inner.startWidth = 0.015f;
                    inner.endWidth = 0.006f;
                    inner.material = WorldArt.Mat(accent, 0f, 2f);
                    // The accent copies the jittered points so both lines share one shape.
                    for (int i = 0; i < 6; i++) inner.SetPosition(i, line.GetPosition(i));
                }
            }
        }

        private Vector3 Arc(float t)
        {
            // Adds a sine bump, 0 at both ends and 0.3 at t = 0.5.
            return Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.3f;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Progress from 0 to 1; with duration 0.3, p is 0.5 after 0.15 s.
            float p = age / duration;
            if (projectile)
            {
                transform.position = Arc(Mathf.Min(1f, p));
                if (trail)
                {
                    trail.SetPosition(0, transform.position);
                    // The tail trails 0.3 of progress behind the head and is clamped to the start
                    // for the first 30%.
                    trail.SetPosition(1, Arc(Mathf.Clamp01(p - 0.3f)));
                }
            }
            else if (line == null)
                transform.localScale = Vector3.one * (1 + p * 5);
            if (p >= 1f) Destroy(gameObject);
        }
    }
}
