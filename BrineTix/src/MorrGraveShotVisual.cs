using UnityEngine;
using BrineTix.Core;

namespace BrineTix
{
    /// <summary>
    /// Morr's forward Q shot: the bolt is launched on the idle shot's exact release
    /// beat, and only after it arrives does the target snap along the road, with a
    /// cold ground wave and a fog sheet over the distance it was pushed.
    /// </summary>
    public sealed class MorrGraveShotVisual : MonoBehaviour
    {
        /// <summary>
        /// These values are reused beyond their names: FogSeconds is the peak alpha of the
        /// after-flash, wave and trail, FlashLead is the fog sheet's height, BoltScale is the fog
        /// fade exponent, and BoltSeconds and WaveSeconds size the charge flash. Changing one
        /// changes all of those.
        /// </summary>
        public const float FlashLead = 0.2f, BoltScale = 1.6f, BoltSeconds = 0.18f,
            WaveSeconds = 0.45f, FogSeconds = 0.9f;

        /// <summary>
        /// The fog loop divides by 24, which is FogPairs - 1, so that its first pair sits at f = 0
        /// and its last at f = 1. Keep the two in step.
        /// </summary>
        const int FogPairs = 25;

        MorrShotVisual shot;
        Transform muzzle;
        Vector3 target;
        MapDef map;
        float fromDistance, toDistance;
        Color tint;
        /// <summary>
        /// A value of -1 in age or impact means not yet: age counts from release and impact counts
        /// from landing.
        /// </summary>
        float untilRelease, age = -1, impact = -1;
        bool released;
        GameObject bolt;
        TrailRenderer trail;
        FxMesh flash, wave, fog;
        PushKnockbackView knock;
        bool plain;

        /// <summary>Whether the bolt has left the crossbow.</summary>
        public bool Released => released;

        /// <summary>Seconds until the bolt is released.</summary>
        public float UntilRelease => untilRelease;

        /// <summary>Seconds since impact, or -1 before it.</summary>
        public float ImpactAge => impact;

        public float PushFrom => fromDistance;
        public float PushTo => toDistance;
        /// <summary>
        /// The fog shows only when the push moves the target more than 0.05 toward the road start.
        /// </summary>
        public bool HasFog => toDistance < fromDistance - 0.05f;

        /// <summary>How long the muzzle flash runs ahead of release: at most the
        /// FlashLead window, less when the shot is released sooner.</summary>
        public float FlashStartsBeforeRelease { get; private set; }

        /// <summary>The held pose for a struck enemy, or null when there is
        /// nothing to hold (no target, or no push).</summary>
        public PushKnockbackView Knockback => knock;

        /// <summary>A plain shot: no muzzle flash, no trail, no wave and no fog;
        /// it is gone as soon as the bolt lands.</summary>
        public bool Plain => plain;

        /// <summary>Starts one shot at the hero's crossbow toward the hit point.</summary>
        public static MorrGraveShotVisual Begin(ActorView hero, Vector3 hitPoint, MapDef road,
            float pushedFrom, float pushedTo, Color tint, ActorView target = null,
            bool plain = false)
        {
            var g = UltFx.Object(plain ? "Morr plain shot" : "Morr grave shot", null);
            var v = g.AddComponent<MorrGraveShotVisual>();
            v.plain = plain;
            v.shot = hero.shotVisual;
            v.muzzle = v.shot ? v.shot.muzzle : null;
            v.target = hitPoint; v.map = road;
            v.fromDistance = pushedFrom; v.toDistance = pushedTo;
            v.tint = tint;
            // wait for the running shot's own fire time, at its playback speed
            v.untilRelease = v.shot && v.shot.IsShooting
                ? Mathf.Max(0, (v.shot.fireTime - v.shot.ClipTime) / Mathf.Max(0.01f, v.shot.Speed)) : 0;
            // the flash opens FlashLead before release, or at once when release is nearer
            v.FlashStartsBeforeRelease = Mathf.Min(FlashLead, v.untilRelease);
            // A hold is only placed when a target is given and there is a real push to show.
            if (target && v.HasFog)
                v.knock = PushKnockbackView.Hold(target, road, pushedFrom, pushedTo);
            v.flash = FxMesh.Quads(UltFx.Object("Crossbow flash", g.transform), 2);
            // The strip size 65 must match the segment count passed to Ring.
            v.wave = FxMesh.Strip(UltFx.Object("Ghost shockwave", g.transform), 65);
            v.fog = FxMesh.Strip(UltFx.Object("Grave fog", g.transform), FogPairs, 3);
            return v;
        }

        void LateUpdate()
        {
            // While the game is paused, nothing here advances, including the release countdown.
            // For example, fireTime 0.5, ClipTime 0.3 and Speed 2 give a wait of 0.1 s.
            if (Time.timeScale == 0) return;
            var dt = Time.deltaTime;
            UltFx.Facing(out var right, out var up);

            if (!released)
            {
                untilRelease -= dt;
                // The flash grows only during the last FlashLead seconds. For example,
                // untilRelease 0.1 gives charge 0.5.
                if (untilRelease <= FlashLead && muzzle && !plain)
                {
                    float charge = 1f - Mathf.Clamp01(untilRelease / FlashLead);
                    flash.Quad(0, muzzle.position, right * (0.18f + 0.12f * charge),
                        up * (0.18f + 0.12f * charge), UltFx.A(tint, 0.45f + 0.5f * charge));
                    flash.Quad(1, muzzle.position, right * 0.07f, up * 0.07f,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.6f), 0.7f + 0.3f * charge));
                }
                // Release sets age to 0, so the short after-flash branch runs from the next frame.
                if (untilRelease <= 0) Release();
            }
            else if (age >= 0 && age < 0.12f && muzzle && !plain)
            {
                // The after-flash fades out over 0.12 s.
                float fade = age / 0.12f;
                flash.Quad(0, muzzle.position, right * 0.32f, up * 0.32f, UltFx.A(tint, (1 - fade) * 0.9f));
                flash.Hide(1);
            }
            else
            {
                flash.Hide(0);
                flash.Hide(1);
            }
            // Apply runs every frame so that hidden quads also take effect.
            flash.Apply();

            if (released)
            {
                age += dt;
                if (bolt && trail) trail.transform.position = bolt.transform.position;
                // the bolt lands BoltSeconds after release, or at once when none flew
                if (impact < 0)
                    if (age >= BoltSeconds || !bolt)
                    {
                        // The held enemy starts sliding only when the bolt lands, not when it is
                        // released.
                        impact = 0;
                        if (knock) knock.Release();
                        // A plain shot ends here. OnDestroy frees the meshes, and its second
                        // knock.Release has no effect on a slide already running.
                        if (plain) { Destroy(gameObject); return; }
                    }
                // The trail stops emitting at impact but fades out over its own time.
                if (trail && impact >= 0) trail.emitting = false;
            }

            if (impact >= 0)
            {
                impact += dt;
                float t = Mathf.Clamp01(impact / WaveSeconds);
                float fogT = Mathf.Clamp01(impact / FogSeconds);
                // The radius eases out from 0.15 to 1.3 over WaveSeconds while the width halves
                // from 0.28 to 0.14.
                wave.Ring(target + 0.05f * Vector3.up, 0.15f + 1.15f * (1 - (1 - t) * (1 - t)),
                    0.28f * (1 - t * 0.5f), 65,
                    u => UltFx.A(Color.Lerp(tint, new Color(0.85f, 1, 0.95f), 0.35f),
                        t >= 1 ? 0 : (1 - t) * 0.9f));
                wave.Apply();

                if (HasFog && map != null)
                {
                    // a sheet along the road from the destination back to the start,
                    // thinning at both ends and fading over the fog's own time
                    const int pairs = FogPairs;
                    for (int i = 0; i < pairs; i++)
                    {
                        float f = i / 24f;
                        // The sheet overhangs both ends of the push by 0.25.
                        float d = Mathf.Lerp(toDistance - 0.25f, fromDistance + 0.25f, f);
                        var center = map.At(d);
                        // The road direction is taken from points 0.4 either side, clamped to the
                        // road's ends. A degenerate direction falls back to +x.
                        var ahead = map.At(Mathf.Min(map.length, d + 0.4f));
                        var behind = map.At(Mathf.Max(0, d - 0.4f));
                        Vector2 dir = new Vector2(ahead.x - behind.x, ahead.z - behind.z);
                        if (dir.sqrMagnitude < 1e-6f) dir = Vector2.right;
                        dir.Normalize();
                        // The half-width runs perpendicular to the road in the ground plane and
                        // widens from 0.5 to 0.6 as the fog ages.
                        var beam = new Vector3(-dir.y, 0, dir.x) * (0.5f + 0.1f * fogT);
                        var p = WorldArt.V(center, 0.2f);
                        // The sheet ramps in over the outer 20% at each end, so f = 0.1 gives 0.5.
                        float wall = Mathf.Clamp01(Mathf.Min(f, 1 - f) * 5);
                        var fogTint = tint * 1.35f;
                        // Alpha is 1 - fogT^1.6, so it is about 0.67 at half the fog time.
                        fogTint.a = (1 - Mathf.Pow(fogT, BoltScale)) * wall;
                        fog.Pair(i, p - beam, p + beam, fogTint);
                    }
                    fog.Phase(impact * 2);
                    fog.Apply();
                }

                // The whole effect lives max(0.45, 0.9) + 0.05 = 0.95 s after impact.
                if (impact >= Mathf.Max(WaveSeconds, FogSeconds) + 0.05f)
                {
                    Destroy(gameObject); return;
                }
            }
        }

        void Release()
        {
            released = true;
            age = 0;
            // Without a shot visual no bolt exists, so the next frame treats the shot as landed.
            if (!shot) return;
            // the plain shot keeps the normal bolt scale and adds no ghost trail
            bolt = shot.LaunchBolt(target, plain ? 1f : BoltScale);
            // When no bolt could be launched, the shot counts as landed at once.
            if (!bolt) { impact = 0; return; }
            if (plain) return;
            var tg = UltFx.Object("Ghost trail", transform);
            tg.transform.position = bolt.transform.position;
            trail = tg.AddComponent<TrailRenderer>();
            trail.sharedMaterial = UltFx.Material;
            trail.time = 0.34f; trail.minVertexDistance = 0.03f; trail.startWidth = 0.3f;
            trail.endWidth = 0.04f; trail.numCapVertices = 2;
            trail.alignment = LineAlignment.View; trail.textureMode = LineTextureMode.Stretch;
            trail.startColor = UltFx.A(tint, 0.9f); trail.endColor = UltFx.A(tint, 0);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        // a held knockback is let go and the meshes are freed whenever this
        // controller is destroyed
        void OnDestroy()
        {
            if (knock) knock.Release();
            flash?.Release(); wave?.Release(); fog?.Release();
        }
    }

    /// <summary>
    /// Holds a struck actor at its place on the road until released, then slides
    /// it over the road toward the push destination.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class PushKnockbackView : MonoBehaviour
    {
        public const float SlideSeconds = 0.28f;
        /// <summary>
        /// A hold that is never released starts its slide by itself after 1.2 s.
        /// </summary>
        public const float MaxHold = 1.2f;
        ActorView actor;
        MapDef map;
        /// <summary>
        /// A slide value of -1 means holding. From 0 upward it counts seconds into the slide.
        /// </summary>
        float from, to, held, slide = -1, shown;
        Quaternion facing;

        /// <summary>True from the moment of the hit until <see cref="Release"/>.</summary>
        public bool Holding => slide < 0;

        /// <summary>Where the actor is drawn right now, map distance.</summary>
        public float ShownDistance => shown;

        /// <summary>Where the actor stays until released, map distance.</summary>
        public float HeldDistance => from;

        /// <summary>Hold an actor until <see cref="Release"/> (the caller drives it); a
        /// second cast's destination replaces the first's until the caller releases.</summary>
        public static PushKnockbackView Hold(ActorView actor, MapDef map, float from, float to)
        {
            var v = actor.GetComponent<PushKnockbackView>();
            if (v)
            {
                // a hold already in place takes the new destination and restarts
                // its hold window; one already sliding is held again where it is shown
                v.to = to; v.held = 0;
                // A re-hold mid-slide freezes the enemy where it is drawn, so it does not jump
                // back to the old start.
                if (v.slide >= 0)
                {
                    v.from = v.shown;
                    v.slide = -1;
                }
                return v;
            }
            v = actor.gameObject.AddComponent<PushKnockbackView>();
            v.actor = actor; v.map = map; v.from = from; v.to = to; v.shown = from;
            // The facing is captured once and kept through the hold and the slide.
            v.facing = actor.transform.rotation;
            v.Place(from);
            return v;
        }

        /// <summary>The shot has reached the actor: start the slide. A slide
        /// already in flight is left alone.</summary>
        public void Release()
        {
            if (slide < 0) slide = 0;
        }

        void Place(float distance)
        {
            shown = distance;
            var p = map.At(distance);
            // Height comes from the actor's target. Only x and z follow the road.
            transform.position = new Vector3(p.x, actor.target.y, p.z);
            transform.rotation = facing;
        }

        /// <summary>
        /// With execution order 60 this runs after default-order scripts, so this placement wins
        /// for the frame. If the actor or map is gone, the component removes itself.
        /// </summary>
        void Update()
        {
            if (!actor || map == null)
            {
                Destroy(this);
                return;
            }
            var dt = Time.deltaTime;
            if (slide < 0)
            {
                held += dt;
                // a hold that is never released ends on its own
                if (held >= MaxHold) slide = 0;
                Place(from); return;
            }
            slide += dt;
            var t = Mathf.Clamp01(slide / SlideSeconds);
            // This is a cubic ease-out, so half the slide time covers 87.5% of the distance.
            t = 1 - (1 - t) * (1 - t) * (1 - t);
            // The end point is resolved again every frame, searching within 1.5 of the stored
            // destination, with the low end never below 0.
            float to = UltFx.RoadDistance(map, actor.target, Mathf.Max(0, this.to - 1.5f), this.to + 1.5f);
            Place(Mathf.Lerp(from, to, t));
            // The component removes itself when the slide ends and leaves the actor at the final
            // spot.
            if (slide >= SlideSeconds) Destroy(this);
        }
    }
}
