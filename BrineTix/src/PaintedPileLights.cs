/*
 * Feeds up to six point lights to shaders through two global vector arrays: slots 0–3 for arena
 * flames, 4 for a portal and 5 for a short flash. One hidden, scene-persistent instance is created
 * by Ensure and rewrites both arrays every LateUpdate. Other code steers it through Flash and the
 * static Portal and colour fields. Each position vector carries the light radius in w, and an
 * unused slot is sent as all zeros.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    public sealed class PaintedPileLights : MonoBehaviour
    {
        private static readonly int PosId = Shader.PropertyToID("_RgPileLightPos");
        private static readonly int ColId = Shader.PropertyToID("_RgPileLightCol");
        public static Color FireColour = new Color(1f, .55f, .2f);
        public static Color PortalColour = new Color(.75f, .32f, 1f);
        public static float FireRadius = 4.6f, FireIntensity = 1.2f, PortalRadius = 4.6f, PortalIntensity = .7f;
        public static Vector3? Portal;
        public static float PortalBoost;
        static PaintedPileLights instance;
        readonly Vector4[] pos = new Vector4[6], col = new Vector4[6];
        ArenaFlame[] flames;
        float rescan, flashStart = -10f, flashLength = .7f, flashRadius = 4.2f;
        Vector3 flashAt;
        Color flashColour;
        public static void Ensure()
        {
            // Does nothing if an instance already exists or outside play mode, so edit-mode calls
            // create no object.
            if (instance || !Application.isPlaying) return;
            var o = new GameObject("Painted pile lights") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(o);
            instance = o.AddComponent<PaintedPileLights>();
        }
        public static void Flash(Vector3 at, Color colour, float radius = 4.2f, float seconds = .7f)
        {
            if (!instance) return;
            instance.flashAt = at + Vector3.up * .8f;
            instance.flashColour = colour;
            instance.flashRadius = radius;
            // Length is floored at 0.05 s, keeping the fade division in LateUpdate away from zero.
            instance.flashLength = Mathf.Max(.05f, seconds);
            instance.flashStart = Time.time;
        }
        void LateUpdate()
        {
            // Rescans when there is no cache, every 2 unscaled seconds, or as soon as any cached
            // flame is destroyed. Only the first four flames found get a light slot.
            if (flames == null || Time.unscaledTime > rescan || Array.Exists(flames, f => !f))
            {
                flames = FindObjectsByType<ArenaFlame>(FindObjectsSortMode.None);
                rescan = Time.unscaledTime + 2f;
            }
            for (var i = 0; i < 4; i++)
            {
                var flame = i < flames.Length ? flames[i] : null;
                if (flame && flame.isActiveAndEnabled)
                {
                    // Two sines at different rates, offset by each flame's phase, keep brightness
                    // between 0.73 and 1.27 times FireIntensity.
                    var flicker = 1f + Mathf.Sin(Time.time * 5.2f + flame.phase) * .18f + Mathf.Sin(Time.time * 9.7f + flame.phase) * .09f;
                    pos[i] = flame.transform.position + Vector3.up * .35f;
                    pos[i].w = FireRadius;
                    col[i] = FireColour * (FireIntensity * flicker);
                }
                else { pos[i] = Vector4.zero; col[i] = Vector4.zero; }
            }
            if (Portal.HasValue)
            {
                // glow swings between 0.6 and 1.0, and PortalBoost adds on top. For example, a
                // boost of 0.5 at the peak gives 0.7 × 1.5 = 1.05 with the default intensity.
                var glow = .8f + .2f * Mathf.Sin(Time.time * 1.9f);
                pos[4] = Portal.Value + Vector3.up * .8f;
                pos[4].w = PortalRadius;
                col[4] = PortalColour * (PortalIntensity * (glow + PortalBoost));
            }
            else { pos[4] = Vector4.zero; col[4] = Vector4.zero; }
            // age runs from 1 at Flash down to 0 after flashLength, and brightness is 3·age². With
            // 0.7 s, 0.35 s in gives age 0.5 and 0.75 times the colour. The initial flashStart of
            // -10 keeps this slot dark until the first Flash.
            var age = 1f - (Time.time - flashStart) / flashLength;
            if (age > 0f)
            {
                pos[5] = flashAt; pos[5].w = flashRadius;
                col[5] = flashColour * (3f * age * age);
            }
            else { pos[5] = Vector4.zero; col[5] = Vector4.zero; }
            Shader.SetGlobalVectorArray(PosId, pos);
            Shader.SetGlobalVectorArray(ColId, col);
        }
        void OnDestroy()
        {
            // Only the registered instance clears the globals. The zeroed position array is sent
            // for both properties, blanking every light.
            if (instance != this) return;
            Array.Clear(pos, 0, pos.Length);
            Shader.SetGlobalVectorArray(PosId, pos);
            Shader.SetGlobalVectorArray(ColId, pos);
        }
    }
}
