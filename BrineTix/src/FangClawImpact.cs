/*
 * Spawns a brief claw-mark effect at a hit point. Create builds an upright object that faces the
 * given direction and gives it five local-space line renderers: three curved rake strokes and a
 * small two-stroke cross. Update fades the strokes each frame and destroys the object after 0.16
 * seconds.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
public sealed class FangClawImpact : MonoBehaviour
{
    static readonly Color Silver = new(.68f, .76f, .79f, .65f);
    LineRenderer[] lines;
    float age;
    Color colour = Silver;

    public static void Create(Vector3 point, Vector3 forward, Material material, Color? colour = null)
    {
        var go = new GameObject("Fang claw impact");
        go.transform.position = point;
        // Flattening removes pitch so the mark stands upright; a near-zero vector (sqrMagnitude at
        // most 0.001) falls back to world forward, since LookRotation needs a non-zero direction.
        forward.y = 0;
        go.transform.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward : Vector3.forward);
        var impact = go.AddComponent<FangClawImpact>();
        impact.lines = new LineRenderer[5];
        impact.colour = colour ?? Silver;
        for (int m = 0; m < 5; m++)
        {
            var line = new GameObject("Claw mark " + m).AddComponent<LineRenderer>();
            line.transform.SetParent(go.transform, false);
            impact.lines[m] = line;
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            // Marks 0 to 2 are nine-point curved rake strokes; marks 3 and 4 are two-point
            // straight strokes that form the cross.
            line.positionCount = m < 3 ? 9 : 2;
            line.startWidth = m < 3 ? 0.024f : 0.015f;
            line.endWidth = 0.002f;
            line.numCapVertices = 2;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            for (int i = 0; i < line.positionCount; i++)
            {
                // k runs from -0.5 to 0.5, so nine points step by 0.125 and two points sit at the
                // ends.
                float k = i / (float)(line.positionCount - 1) - 0.5f;
                // Rake strokes shift sideways by (m-1)*0.07, which gives -0.07, 0 and 0.07, run
                // diagonally, and bulge 0.045 toward z at their midpoint; mark 3 is horizontal,
                // mark 4 vertical, and both sit 0.015 back.
                line.SetPosition(i, m < 3
                    ? new Vector3(k * 0.21f + (m - 1) * 0.07f, -k * 0.29f, Mathf.Sin((k + 0.5f) * Mathf.PI) * 0.045f)
                    : m == 3 ? new Vector3(k * 0.12f, 0, -0.015f) : new Vector3(0, k * 0.12f, -0.015f));
            }
            line.startColor = impact.colour;
            line.endColor = new Color(impact.colour.r, impact.colour.g, impact.colour.b, 0.15f);
        }
    }

    void Update()
    {
        age += Time.deltaTime;
        // Rakes fade linearly over 0.16 s, while the cross fades over 0.065 s; at age 0.08 the
        // rakes are at 0.5 and the cross is already gone.
        float rake = Mathf.Clamp01(1 - age / 0.16f);
        for (int m = 0; m < lines.Length; m++)
        {
            float fade = m < 3 ? rake : Mathf.Clamp01(1 - age / 0.065f);
            var c = colour;
            c.a *= fade;
            lines[m].startColor = c;
            // The end alpha stays a quarter of the start alpha.
            c.a *= 0.25f;
            lines[m].endColor = c;
        }
        if (age >= 0.16f) Destroy(gameObject);
    }
}
}
