using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix {
/// <summary>The instant a trial is picked: emerald runes settle around the hero, a flash of root leaves rises, and a rolling road of small emerald hills passes along the path to the goal.</summary>
public sealed class ElionRootsVisual : MonoBehaviour {
    public const float WaveSeconds = 0.55f, RuneSeconds = 0.9f, Tail = 3.5f;
    const int RunePairs = 65, WavePairs = 41, Glyphs = 6;
    Vector3 feet;
    MapDef map;
    float age;
    Color tint;
    FxMesh rune, glyphs, wave;

    public float Age => age;
    /// <summary>Distance along the road at which the rolling wave currently stands.</summary>
    public float WaveHead => map != null ? Mathf.Lerp(0f, map.length + Tail, UltDraw.EaseOut(age / WaveSeconds)) : 0f;

    public static ElionRootsVisual Begin(ActorView hero, MapDef road, Color tint) {
        var v = UltFx.Object("Elion roots").AddComponent<ElionRootsVisual>();
        v.feet = hero.transform.position;
        v.map = road;
        v.tint = tint;
        v.rune = FxMesh.Strip(UltFx.Object("Rune circle", v.transform), RunePairs, shape: 10);
        v.glyphs = FxMesh.Quads(UltFx.Object("Rune leaves", v.transform), Glyphs + 1, shape: 2);
        v.wave = FxMesh.Strip(UltFx.Object("Root wave", v.transform), WavePairs);
        return v;
    }

    void LateUpdate() {
        // While the game is paused the age stops, so the effect freezes instead of playing out
        // unseen.
        if (Time.timeScale == 0f) return;
        age += Time.deltaTime;
        // Fades in over 0.1 s, holds until 0.4 s, then fades to zero at RuneSeconds. For example,
        // at 0.65 s alpha is 1 × (1 − 0.25/0.5) = 0.5.
        float alpha = Mathf.Clamp01(age / 0.1f) * (1f - Mathf.Clamp01((age - 0.4f) / (RuneSeconds - 0.4f)));
        // This is a brightness kick that starts at 1.6 and decays quickly. At 0.1 s it is 1 +
        // 0.6·e^−0.9 ≈ 1.24.
        float boost = 1f + 0.6f * Mathf.Exp(-age * 9f);
        // The glow circle: emerald at the feet with a soft brighter core.
        rune.Ring(feet + Vector3.up * 0.05f, 0.62f, 0.24f, RunePairs,
            u => UltFx.A(Color.Lerp(tint, Color.white, 0.15f * boost), (alpha * Mathf.Min(1f, 0.8f * boost))), startAngle: age * 0.8f);
        rune.Apply();
        // The six leaves of light turning slowly around the wearer (leaf shape: a lens pointed along the rotation).
        for (int i = 0; i < Glyphs; i++) {
            float a = i * Mathf.PI * 2f / Glyphs - age * 0.8f;
            var radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            glyphs.Quad(i, feet + Vector3.up * 0.055f + radial * 0.36f, radial * 0.13f,
                new Vector3(-radial.z, 0f, radial.x) * 0.06f, UltFx.A(tint, alpha * 0.9f));
        }
        glyphs.Quad(Glyphs, feet + Vector3.up * 0.06f, new Vector3(0.55f, 0f, 0f), new Vector3(0f, 0f, 0.12f), UltFx.A(tint, 0f));
        glyphs.Hide(Glyphs);
        glyphs.Apply();
        // The rolling road: a wavefront that slides along the map with a trailing curtain of small hills behind it (base-free
        // hill silhouettes — no flat earth is left behind the roll).
        if (map != null) {
            float head = WaveHead;
            // The wave reaches its end at WaveSeconds and then fades over 0.25 s. It is fully gone
            // at 0.8 s, before the object is destroyed at 0.9 s.
            float fade = 1f - Mathf.Clamp01((age - WaveSeconds) / 0.25f);
            for (int i = 0; i < WavePairs; i++) {
                // u runs from 0 at the far end of the curtain to 1 at the front, which sits at the
                // head.
                float u = i / (float)(WavePairs - 1);
                // The front sits at `head`; the highest hill is just behind it and the rest trail further back.
                float s = Mathf.Clamp(head - Tail * (1f - u), 0f, map.length);
                Vec c = map.At(s), ahead = map.At(Mathf.Min(map.length, s + 0.4f)), behind = map.At(Mathf.Max(0f, s - 0.4f));
                // At a degenerate road point the tangent has no length, so a fixed direction
                // stands in for it to keep Normalize from failing.
                Vector2 along = new Vector2(ahead.x - behind.x, ahead.z - behind.z); if (along.sqrMagnitude < 1e-6f) along = Vector2.right;
                along.Normalize();
                Vector3 rightV = new Vector3(-along.y, 0f, along.x) * 0.62f;
                Vector3 center = WorldArt.V(c, 0.2f);
                // Points whose unclamped distance falls off either end of the road are given zero
                // alpha. Without this, the clamped copies piled at the start or goal would draw.
                bool traveled = head - Tail * (1f - u) >= 0f && head - Tail * (1f - u) <= map.length;
                // The trail fades toward the back: at u = 0.5 the alpha is about 0.33 × fade ×
                // 0.95. The front also whitens.
                Color col = Color.Lerp(tint, Color.white, 0.35f * u * u); col.a = traveled ? Mathf.Pow(u, 1.6f) * fade * 0.95f : 0f;
                wave.Pair(i, center - rightV, center + rightV, col);
            }
            wave.Apply();
        }
        // The rune fade ends exactly at RuneSeconds, so nothing is still visible at destruction.
        if (age >= Mathf.Max(RuneSeconds, 0.85f)) Destroy(gameObject);
    }
    void OnDestroy() { rune?.Release(); glyphs?.Release(); wave?.Release(); }
}

/// <summary>Nox drinks the life of the thing it killed: a violet death-mask at that body rises (and dissolves), becomes a small
/// spirit that streams around in an ethereal wisp to Nox, arrives, and blooms a violet flash on him. When damage was dealt,
/// its number drifts up above the body and fades.</summary>
public sealed class NoxSoulVisual : MonoBehaviour {
    public static readonly Color NumberPurple = new Color(0.8f, 0.42f, 1f, 1f);
    public const float SkullIn = 0.15f, WispStart = 0.32f, WispSeconds = 0.5f;
    public const float SkullOut = 0.75f, NumberSeconds = 1.15f;
    public const float ArriveFlash = 0.22f;
    const int Trail = 7;
    ActorView target, hero;
    Vector3 at, heroAt;
    float age;
    Color tint;
    FxMesh skull, wisp;
    TextMesh number, shadow;

    public float Age => age;
    public string Number => number ? number.text : "";
    public float NumberSize => number ? number.characterSize : 0f;
    public Color NumberColor => number ? number.color : Color.clear;
    public bool WispFlying => age >= WispStart && age < 0.82f;

    public static NoxSoulVisual Begin(ActorView hero, ActorView target, Vector3 point, float damage, Color tint) {
        var v = UltFx.Object("Nox soul").AddComponent<NoxSoulVisual>();
        // The hero's point is captured now, so the wisp still has a destination if the hero is
        // gone later.
        v.hero = hero; v.target = target; v.at = point; v.heroAt = hero.transform.position + Vector3.up * hero.visualHeight * 0.6f;
        v.tint = tint;
        v.skull = FxMesh.Quads(UltFx.Object("Skull sigil", v.transform), 2, shape: 6);
        v.wisp = FxMesh.Quads(UltFx.Object("Soul wisp", v.transform), Trail + 2, shape: 1);
        // With no positive damage no labels are made. The number branch in LateUpdate is then
        // skipped entirely.
        if (damage > 0f) {
            v.number = v.Label("Damage", NumberPurple, 0);
            // Sorting order −1 keeps the shadow behind the number at order 0.
            v.shadow = v.Label("Damage shadow", new Color(0.12f, 0.02f, 0.18f, 0.8f), -1);
            // Mathf.RoundToInt rounds halves to even, so 12.5 shows as 12.
            string t = Mathf.RoundToInt(damage).ToString();
            v.number.text = v.shadow.text = t;
        }
        return v;
    }

    TextMesh Label(string name, Color color, int order) {
        var go = UltFx.Object(name, transform);
        var t = go.AddComponent<TextMesh>();
        var f = LiraSwiftVisual.GameFont();
        t.font = f; go.GetComponent<MeshRenderer>().sharedMaterial = f.material;
        t.fontSize = 96; t.characterSize = 0.05f; t.fontStyle = FontStyle.Bold; t.anchor = TextAnchor.MiddleCenter;
        t.color = color; go.GetComponent<MeshRenderer>().sortingOrder = order;
        return t;
    }

    void LateUpdate() {
        if (Time.timeScale == 0f) return;
        age += Time.deltaTime;
        float bodyHeight = target ? target.visualHeight : 0.8f;
        Vector3 body = UltDraw.Body(target, ref at, 0.55f);
        Vector3 skullAt = body + Vector3.up * (bodyHeight * 0.45f + 0.32f);
        if (hero) heroAt = hero.transform.position + Vector3.up * hero.visualHeight * 0.6f;
        UltFx.Facing(out var side, out var up);
        // The mask fades from WispStart to 0.75 s, which is SkullOut.
        float appear = UltDraw.EaseOut(age / 0.15f), stay = 1f - Mathf.Clamp01((age - WispStart) / 0.43f);
        float alpha = appear * stay, size = 0.3f * (0.6f + 0.4f * appear) * (1f + 0.05f * Mathf.Sin(age * 20f));
        if (alpha > 0f) {
            skull.Quad(0, skullAt, side * size, up * size, UltFx.A(Color.Lerp(tint, Color.white, 0.12f) * 0.62f, alpha));
            skull.Quad(1, skullAt, side * size * 1.6f, up * size * 1.6f, UltFx.A(tint, alpha * 0.25f));
        } else { skull.Hide(0); skull.Hide(1); }
        skull.Apply();
        // The spirit: a gentle lift from the round, eased along a slack arc (a flat eased line would pass through Nox's feet),
        // trailing as a short ribbon of fading particles.
        var p0 = body; var mid = (p0 + heroAt) * 0.5f + Vector3.up * 1.1f;
        // A smoothstep is applied to z, then a quadratic Bezier is taken through a control point
        // raised 1.1 above the midpoint.
        Vector3 Arc(float z) { z = Mathf.Clamp01(z); z = z * z * (3f - 2f * z); return (1f - z) * (1f - z) * p0 + 2f * (1f - z) * z * mid + z * z * heroAt; }
        float w = (age - WispStart) / WispSeconds;
        for (int i = 0; i < Trail + 1; i++) {
            // Each trailing particle lags 0.06 of the flight behind the one before it.
            float z = w - i * 0.06f;
            // w <= 1 hides the whole trail once the head arrives, so the tail doesn't hang short
            // of Nox.
            bool on = z >= 0f && z <= 1f && w <= 1f;
            float s = 0.14f - 0.013f * i;
            if (on) wisp.Quad(i, Arc(z), side * s, up * s, UltFx.A(i == 0 ? Color.Lerp(tint, Color.white, 0.55f) : tint, (1f - i / (float)(Trail + 1)) * 0.95f));
            else wisp.Hide(i);
        }
        // The flash runs from 0.82 s to 1.04 s, which is the 1.04 in the final destroy check.
        float arrive = (age - WispStart - WispSeconds) / ArriveFlash;
        if (arrive >= 0f && arrive < 1f) wisp.Quad(Trail + 1, heroAt, side * (0.25f + 0.3f * arrive), up * (0.25f + 0.3f * arrive), UltFx.A(tint, (1f - arrive) * 0.85f));
        else wisp.Hide(Trail + 1);
        wisp.Apply();

        if (number) {
            float e = age / NumberSeconds;
            float pop = 1f + 0.3f * Mathf.Exp(-age * 14f);
            var cam = UltFx.View;
            var at2 = skullAt + Vector3.up * (0.3f + 0.5f * UltDraw.EaseOut(e)) + side * 0.12f;
            // The labels fade from SkullOut to NumberSeconds (0.75 s to 1.15 s).
            float correct = 1f - Mathf.Clamp01((age - SkullOut) / 0.4f);
            foreach (var t in new[] { shadow, number }) {
                t.transform.localScale = Vector3.one * pop;
                if (cam) t.transform.rotation = cam.transform.rotation;
                var c = t.color; c.a = (t == shadow ? 0.8f : 1f) * correct; t.color = c;
            }
            // The number is nudged 0.02 toward the camera so it stays in front of its offset
            // shadow.
            number.transform.position = at2 - (cam ? cam.transform.forward * 0.02f : Vector3.zero);
            shadow.transform.position = at2 + (side * 0.012f - up * 0.012f) * pop;
            if (age >= NumberSeconds) { Destroy(number.gameObject); Destroy(shadow.gameObject); number = shadow = null; }
        }
        // The object outlives the arrival flash and is removed only after the labels are gone.
        if (age >= Mathf.Max(NumberSeconds, 1.04f) && !number) Destroy(gameObject);
    }
    void OnDestroy() { skull?.Release(); wisp?.Release(); }
}
}
