using System;
using System.Collections.Generic;
using BrineTix.Localization;
using UnityEngine;

namespace BrineTix
{
    // Per-hero ult visuals, built on UltFx/FxMesh so owned mesh+material render
    // without editing assets or shaders.

    // Brief hit flash on a creature the hero's ult just connected with. Uses the
    // existing MobTint flash mechanism.
    public sealed class UltHitFlash : MonoBehaviour
    {
        private MobTint tint;
        private float left;

        public static void Flash(ActorView actor, float seconds)
        {
            // Actors without a body get no flash.
            if (!actor || !actor.body)
            {
                return;
            }
            UltHitFlash existing = actor.GetComponent<UltHitFlash>();
            if (!existing)
            {
                existing = actor.gameObject.AddComponent<UltHitFlash>();
                existing.tint = MobTint.Of(actor);
            }
            // A repeat flash restarts the timer on the existing component rather than adding a
            // second one.
            existing.left = seconds;
            // MobTint.Of may find nothing, in which case only the timer runs.
            if (existing.tint)
            {
                existing.tint.SetFlash(true);
            }
        }

        private void Update()
        {
            // The countdown stops while play is paused, so the flash lasts its full time of play.
            if (Time.timeScale == 0f)
            {
                return;
            }
            left -= Time.deltaTime;
            if (left <= 0f)
            {
                // Removes only this component; OnDestroy turns the flash back off.
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            if (tint)
            {
                tint.SetFlash(false);
            }
        }
    }

    // Bran Fenrik's Flame Cleave: an amber arc sweeps around the hero from its
    // facing once the attack clip reaches its hit frame, dust blooms outward
    // behind it and settles, and ground cracks light up along the rim.
    public sealed class BranSweepVisual : MonoBehaviour
    {
        public const float HitFraction = 0.42f;
        public const float SweepSeconds = 0.30f;
        public const float HoldSeconds = 0.32f;
        public const float DustSeconds = 0.55f;
        public const float FlashSeconds = 0.1f;

        private const int Pairs = 97;
        private const int Cracks = 7;

        private HeroAnimationVisual anim;
        private int sequence;
        private bool started;
        private float age;
        // Creatures the sweep will reach, with their bearing precomputed.
        private readonly List<(ActorView victim, float angle)> victims = new List<(ActorView, float)>();
        /// <summary>
        /// Each victim flashes at most once per sweep.
        /// </summary>
        private readonly HashSet<ActorView> flashed = new HashSet<ActorView>();
        private Vector3 centre;
        private float radius;
        private float startAngle;
        private Color tint;
        private FxMesh arc, dust, cracks;

        public int Flashed => flashed.Count;
        public bool Started => started;

        public static BranSweepVisual Begin(ActorView hero, float radius, Color tint,
            IEnumerable<ActorView> hit)
        {
            BranSweepVisual v = UltFx.Object("Bran sweep", null).AddComponent<BranSweepVisual>();
            v.anim = hero.heroAnimation;
            v.sequence = v.anim ? v.anim.AttackSequence : 0;
            v.radius = radius;
            v.tint = tint;
            // The centre is fixed at cast time, and the object has no parent, so the sweep stays
            // where the hero stood.
            v.centre = hero.transform.position + Vector3.up * 0.07f;
            Vector3 dir = hero.transform.forward;
            v.startAngle = Mathf.Atan2(dir.z, dir.x);
            foreach (ActorView victim in hit)
            {
                if (victim)
                {
                    Vector3 offset = victim.transform.position - hero.transform.position;
                    v.victims.Add((victim, Mathf.Atan2(offset.z, offset.x)));
                }
            }
            return v;
        }

        private void Build()
        {
            // Every piece is a prebuilt mesh re-uploaded in place each frame.
            arc = FxMesh.Strip(UltFx.Object("Sweep arc", transform), Pairs);
            dust = FxMesh.Strip(UltFx.Object("Dust ring", transform), 49);
            cracks = FxMesh.Quads(UltFx.Object("Cracks", transform), Cracks);
        }

        /// <summary>
        /// The sweep starts at once if there is no animation, if a newer attack has begun (sequence
        /// changed), if the clip is no longer attacking, or at 42% of the clip. For a 1 s clip that
        /// is 0.42 s.
        /// </summary>
        private bool HitReached => !anim || anim.AttackSequence != sequence
            || !anim.IsAttacking || anim.ClipTime >= anim.Duration * HitFraction;

        // Waits for the attack clip's hit frame, then runs on frame time.
        private void LateUpdate()
        {
            if (Time.timeScale == 0f) { return; }   // sim paused — the effect freezes with it
            if (!started)
            {
                if (!HitReached)
                {
                    return;
                }
                // No time is added on the starting frame, so the first drawn frame has age 0 and
                // an empty arc.
                started = true;
                Build();
            }
            else
            {
                age += Time.deltaTime;
            }

            // 0.62 is SweepSeconds + HoldSeconds (0.30 + 0.32), when the arc has fully faded. It
            // is longer than DustSeconds, so the arc sets the lifetime.
            if (age >= Mathf.Max(0.62f, DustSeconds))
            {
                Destroy(gameObject);
                return;
            }

            Draw();
        }

        private void Draw()
        {
            // The leading edge sweeps with an easeOutQuad over the sweep duration;
            // once the sweep completes the whole arc fades over the hold time.
            float u = Mathf.Clamp01(age / SweepSeconds);
            // easeOutQuad: at age 0.15 s, u is 0.5 before easing and 0.75 after, so the edge has
            // swept 270°.
            u = 1f - (1f - u) * (1f - u);
            float swept = u * 360f;
            // The fade starts when the sweep ends at 0.30 s and reaches zero at 0.62 s.
            float fade = 1f - Mathf.Clamp01((age - SweepSeconds) / HoldSeconds);
            arc.Ring(centre, radius, 0.4f, Pairs, delegate(float t)
            {
                float behind = swept - t * 360f;   // degrees behind the leading edge (0 at edge)
                if (behind < 0f) { return Color.clear; }   // angle not yet swept
                // At 70° behind the edge the trail is about 0.37. The 0.36 floor below keeps the
                // whole swept arc visible until it fades.
                float trail = Mathf.Exp(-behind / 70f);    // bright leading edge -> dim trail
                return UltFx.A(Color.Lerp(tint, new Color(1f, 0.95f, 0.8f), trail * 0.45f),
                    Mathf.Max(trail, 0.36f) * fade);
            }, startAngle);
            arc.Apply();

            // Impact flash: a creature flashes the instant the arc's leading edge
            // reaches its bearing.
            foreach ((ActorView victim, float bearing) in victims)
            {
                if (!victim || flashed.Contains(victim))
                {
                    continue;
                }
                // Bearings are Atan2(z, x) in radians, the same convention as startAngle, so the
                // difference is turned to degrees and wrapped into 0–360 ahead of the edge. With
                // startAngle 0, a victim at 90° flashes once swept reaches 89°; the extra degree
                // keeps a creature at the very end of the circle from being missed.
                if (Mathf.Repeat((bearing - startAngle) * Mathf.Rad2Deg, 360f) <= swept + 1f)
                {
                    flashed.Add(victim);
                    UltHitFlash.Flash(victim, FlashSeconds);
                }
            }

            // Dust ring blooms outward along the ground and fades quickly.
            float dustU = Mathf.Clamp01(age / DustSeconds);
            // The radius eases from 0.25 out to 1.2.
            float dustR = 0.25f + 0.95f * (1f - (1f - dustU) * (1f - dustU));
            Color dustColor = Color.Lerp(new Color(0.85f, 0.62f, 0.36f), tint, 0.35f);
            dust.Ring(centre + Vector3.up * 0.01f, dustR, 0.32f * (1f - dustU * 0.5f), 49, delegate(float t)
            {
                return UltFx.A(dustColor, 0.75f * Mathf.Pow(1f - dustU, 1.5f)
                    * (0.75f + 0.25f * Mathf.Sin(t * 41f)));
            }, 0f);
            dust.Apply();

            // Ground cracks: a few segments around the hero that grow out quickly
            // and fade with the dust.
            for (int c = 0; c < Cracks; c++)
            {
                // Seven cracks evenly spaced from the facing, each jittered by up to 0.31 rad.
                float angle = startAngle + c * Mathf.PI * 2f / Cracks + 0.31f * Mathf.Sin(c * 7.1f);
                Vector3 bearing = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // (c*5)%3 gives 0,2,1,0,2,1,0, so the cracks reach 0.35, 0.59 or 0.47 and grow to
                // full length over the first 0.08 s.
                float flare = (0.35f + 0.12f * ((c * 5) % 3)) * Mathf.Clamp01(age / 0.08f);
                Vector3 side = Vector3.Cross(Vector3.up, bearing) * 0.035f;
                cracks.Quad(c, centre + Vector3.up * 0.012f + bearing * (0.22f + flare * 0.5f),
                    bearing * flare * 0.5f, side, UltFx.A(Color.Lerp(tint, Color.white, 0.3f),
                        0.9f * Mathf.Pow(1f - dustU, 2f)));
            }
            cracks.Apply();
        }

        private void OnDestroy()
        {
            // Meshes exist only after Build, which waits for the hit frame, so they are null if
            // the object goes before then.
            arc?.Release(); dust?.Release(); cracks?.Release();
        }
    }

    // Fang One-Eye's Rage Howl: the head lifts in a howl, a ring bursts outward,
    // a flickering crimson aura and ground wash follow the focus level, glowing
    // eyes and a shadow silhouette sit over the head, and the claws are tinted.
    [DefaultExecutionOrder(150)]
    public sealed class FangRageVisual : MonoBehaviour
    {
        public const float HowlSeconds = 0.7f;
        public const float RingSeconds = 0.55f;
        public const float FadeSeconds = 1.0f;

        private ActorView actor;
        private FangClawVisual claws;
        private Transform head, neck, front;
        private Color tint;
        private FxMesh ring, aura, ground, eyes;
        private GameObject root;
        private float remaining;
        private float sampledRemaining;
        private float level;
        private float clock;
        /// <summary>
        /// Negative means no howl; after Trigger it counts up from zero.
        /// </summary>
        private float howl = -1f;

        public float Level => level;
        public bool Howling => howl >= 0f && howl < HowlSeconds;
        public int Triggers { get; private set; }

        public static FangRageVisual On(ActorView actor, Color tint)
        {
            FangRageVisual existing = actor.GetComponent<FangRageVisual>();
            if (!existing)
            {
                existing = actor.gameObject.AddComponent<FangRageVisual>();
                existing.Init(actor);
            }
            existing.tint = tint;
            return existing;
        }

        private void Init(ActorView owner)
        {
            actor = owner;
            claws = owner.fangClaws;
            foreach (Transform t in owner.body.GetComponentsInChildren<Transform>())
            {
                if (t.name == "Head") { head = t; }
                else if (t.name == "Neck") { neck = t; }
                else if (t.name == "headfront") { front = t; }
            }
            // Parented to the hero, so all pieces move with it and are removed with root.
            root = UltFx.Object("Fang rage", owner.transform);
            // Every piece below is a prebuilt mesh re-uploaded in place.
            ring = FxMesh.Strip(UltFx.Object("Howl ring", root.transform), 65);
            aura = FxMesh.Strip(UltFx.Object("Rage aura", root.transform), 41, 4f);
            ground = FxMesh.Strip(UltFx.Object("Rage ground", root.transform), 49);
            eyes = FxMesh.Quads(UltFx.Object("Rage eyes", root.transform), 5, 1f);
        }

        public void Trigger()
        {
            howl = 0f;
            Triggers++;
        }

        // Small changes in the sampled time left are smoothed; large jumps are taken as they are.
        public void Sample(float left)
        {
            sampledRemaining = left;
            if (left <= 0f || Mathf.Abs(remaining - left) > 0.5f)
            {
                remaining = left;
            }
            else
            {
                // Within 0.5 s of the sample, remaining is only pulled into the range left-0.1 to
                // left. With remaining 2.0 and left 1.95 it becomes 1.95; with remaining 1.9 it
                // stays.
                remaining = Mathf.Clamp(remaining, left - 0.1f, left);
            }
        }

        private void LateUpdate()
        {
            if (!actor || Time.timeScale == 0f) { return; }   // sim paused — the effect freezes with it
            float dt = Time.deltaTime;
            clock += dt;
            // Remaining counts down at frame rate but never drops more than 0.1 s below the last
            // sample, and never below zero.
            remaining = Mathf.Max(0f, Mathf.Max(sampledRemaining - 0.1f, remaining - dt));
            if (sampledRemaining <= 0f) { remaining = 0f; }
            // Full strength while more than FadeSeconds remain, then it ramps down over the last
            // second. With 0.5 s left the target is 0.5.
            float target = remaining > 0f ? Mathf.Clamp01(remaining / FadeSeconds) : 0f;
            // Rises at 5 per second (0 to 1 in 0.2 s) and falls at 3 per second (about 0.33 s).
            level = Mathf.MoveTowards(level, target, dt * (target > level ? 5f : 3f));
            if (howl >= 0f) { howl += dt; }
            // Keeps the component alive until max(0.7, 0.55) = 0.7 s after a trigger, so a howl
            // that fires with no time left still plays out.
            bool burst = howl >= 0f && howl < Mathf.Max(HowlSeconds, RingSeconds);
            if (level <= 0f && !burst && sampledRemaining <= 0f)
            {
                Destroy(this);
                return;
            }
            Vector3 origin = actor.transform.position;

            // Head up, then back down — eases in over the first beats of the howl
            // and back out as it ends.
            if (howl >= 0f && howl < HowlSeconds && head)
            {
                float phase = Mathf.Sin(Mathf.PI * Mathf.Clamp01(howl / HowlSeconds));
                // Scaling by 1.6 and clamping holds the full lift while the sine is at least
                // 0.625. That is from about 0.15 s to 0.55 s of a 0.7 s howl.
                phase = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, phase * 1.6f));
                // Bend around the hero's lateral axis so the snout rises whatever the yaw.
                Vector3 lateral = actor.transform.right;
                // Pre-multiplying turns the bones about a world-space axis on top of their current
                // pose.
                if (neck) { neck.rotation = Quaternion.AngleAxis(-15f * phase, lateral) * neck.rotation; }
                head.rotation = Quaternion.AngleAxis(-23f * phase, lateral) * head.rotation;
            }

            // Howl ring bursts outward and fades.
            float burstU = howl >= 0f ? Mathf.Clamp01(howl / RingSeconds) : 1f;
            // The radius eases from 0.3 to 2.4; halfway through it is 0.3 + 2.1 × 0.75 = 1.875.
            float burstR = 0.3f + (2.4f - 0.3f) * (1f - (1f - burstU) * (1f - burstU));
            ring.Ring(origin + Vector3.up * 0.06f, burstR, 0.32f * (1f - burstU * 0.6f), 65, delegate(float t)
            {
                return UltFx.A(Color.Lerp(tint, new Color(1f, 0.6f, 0.3f), 0.3f),
                    burstU >= 1f ? 0f : (1f - burstU) * 0.95f);
            }, 0f);
            ring.Apply();

            // Crimson aura: columns around the hero flickering with the level.
            float flicker = 0.8f + 0.2f * Mathf.Sin(clock * 23f) * Mathf.Sin(clock * 7.3f);
            float height = actor.visualHeight * 0.9f;
            float aRadius = 0.38f;
            for (int column = 0; column < 41; column++)
            {
                // Dividing by 40 across 41 columns puts the last column at 2π, on top of the
                // first, so the band closes.
                float angle = column / 40f * Mathf.PI * 2f;
                Vector3 sideV = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * aRadius;
                // Tops are pulled in to 80% of the radius, so the aura tapers upward.
                aura.Pair(column, origin + sideV, origin + sideV * 0.8f + Vector3.up * height,
                    UltFx.A(Color.Lerp(tint, new Color(1f, 0.55f, 0.12f),
                        0.3f + 0.25f * Mathf.Sin(angle * 3f + clock * 4f)), 0.95f * level * flicker));
            }
            aura.Phase(clock);
            aura.Apply();

            // Ground wash under the body.
            ground.Ring(origin + Vector3.up * 0.05f, 0.5f, 0.16f, 49, delegate(float t)
            {
                return UltFx.A(tint, 0.6f * level * flicker);
            }, 0f);
            ground.Apply();

            // A shadow silhouette facing the camera and glowing eyes over the head.
            Vector3 right, up;
            UltFx.Facing(out right, out up);
            if (level > 0f)
            {
                Camera view = UltFx.View;
                Vector3 toward = view ? view.transform.forward : Vector3.forward;
                float silhouette = actor.visualHeight * 0.62f;
                // Quad 4 is the silhouette. Quads 0–1 are the eye glows and 2–3 their bright
                // cores.
                eyes.Quad(4, origin + Vector3.up * actor.visualHeight * 0.5f + toward * 0.3f,
                    right * silhouette, up * (silhouette * 1.15f), UltFx.A(tint, 0.5f * level * flicker));
            }
            else
            {
                eyes.Hide(4);
            }
            if (head && level > 0f)
            {
                // Without a headfront bone, the muzzle defaults to 0.12 along the hero's forward.
                // Its length scales the eyes.
                Vector3 muzzle = front ? front.position - head.position : actor.transform.forward * 0.12f;
                float size = muzzle.magnitude;
                Vector3 side = actor.transform.right;
                Vector3 over = head.position + muzzle * 0.78f + Vector3.up * size * 0.18f;
                for (int e = 0; e < 2; e++)
                {
                    Vector3 place = over + side * size * (e == 0 ? -0.3f : 0.3f) + muzzle.normalized * size * 0.05f;
                    eyes.Quad(e, place, right * size * 0.42f, up * (size * 0.42f), UltFx.A(tint, level));
                    eyes.Quad(e + 2, place, right * size * 0.14f, up * (size * 0.14f),
                        UltFx.A(new Color(1f, 0.6f, 0.4f), level));
                }
            }
            else
            {
                for (int e = 0; e < 4; e++)
                {
                    eyes.Hide(e);
                }
            }
            eyes.Apply();
            if (claws)
            {
                claws.Tint(tint, level);
            }
        }

        private void OnDestroy()
        {
            if (claws)
            {
                // Clears the claw tint when the effect ends.
                claws.Tint(default, 0f);
            }
            ring?.Release(); aura?.Release(); ground?.Release(); eyes?.Release();
            if (root)
            {
                Destroy(root);
            }
        }
    }

    // Lira Windarrow's Arrow Storm: golden glow on the arrow while drawing, a
    // release burst and a swirl of golden leaves around the hero, plus a ground
    // ring, trailing markers and a count badge for the stacks. One visual per
    // caster, created on first use and kept across repeat casts.
    public sealed class LiraSwiftVisual : MonoBehaviour
    {
        public const float SwirlSeconds = 1.3f;
        public const float BurstSeconds = 0.35f;
        private const int SwirlLeaves = 8;
        private const int Markers = 5;

        private ActorView actor;
        private TaireShotVisual shot;
        private Color tint;
        private GameObject root;
        private FxMesh glow, swirl, ring, markers;
        private TextMesh label;
        private bool drawing;
        /// <summary>
        /// A swirlAge of -1 means no swirl is running.
        /// </summary>
        private float level, swirlAge = -1f, clock, pulse;
        /// <summary>
        /// shownStacks holds last frame's count, so an increase can be detected.
        /// </summary>
        private int stacks, shownStacks;
        private Vector3 burstAt;

        public int Stacks => stacks;
        public float Level => level;
        public bool Swirling => swirlAge >= 0f && swirlAge < SwirlSeconds;
        public int Triggers { get; private set; }
        // Empty while the count badge is hidden.
        public string Label => label && label.gameObject.activeSelf ? label.text : "";
        // Null until the visual has been built.
        public Font LabelFont => label ? label.font : null;

        // The game's heading font, else the bundled heading font resource, else
        // Unity's built-in font.
        public static Font GameFont()
        {
            Font desired = LocalizedUGUIFont.CurrentHeadingFont;
            if (!desired)
            {
                desired = Resources.Load<Font>("UI/Toolkit/Spectral-Medium");
            }
            if (!desired)
            {
                return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            return desired;
        }

        private void UseGameFont()
        {
            Font game = GameFont();
            // Skipping an unchanged font avoids reassigning the material every frame.
            if (label.font == game)
            {
                return;
            }
            label.font = game;
            // A TextMesh renders with its font's material, so font and material are changed
            // together.
            label.GetComponent<MeshRenderer>().sharedMaterial = game.material;
        }

        public static LiraSwiftVisual On(ActorView actor, Color tint)
        {
            // One visual per actor. Later calls reuse it and only replace the tint.
            LiraSwiftVisual existing = actor.GetComponent<LiraSwiftVisual>();
            if (!existing)
            {
                existing = actor.gameObject.AddComponent<LiraSwiftVisual>();
                existing.Init(actor);
            }
            existing.tint = tint;
            return existing;
        }

        private void Init(ActorView owner)
        {
            actor = owner;
            shot = owner.taireShot;
            root = UltFx.Object("Lira swift", owner.transform);
            // Every piece is a prebuilt mesh re-uploaded in place.
            glow = FxMesh.Quads(UltFx.Object("Arrow glow", root.transform), 3, 1f);
            swirl = FxMesh.Quads(UltFx.Object("Leaf swirl", root.transform), SwirlLeaves, 2f);
            ring = FxMesh.Strip(UltFx.Object("Swift ring", root.transform), 65);
            markers = FxMesh.Quads(UltFx.Object("Leaf markers", root.transform), Markers, 2f);
            GameObject text = UltFx.Object("Stacks label", root.transform);
            label = text.AddComponent<TextMesh>();
            label.fontSize = 72;                 // sharper re-rasterisation on scale-up
            label.characterSize = 0.036f;
            label.fontStyle = FontStyle.Normal;
            label.anchor = TextAnchor.MiddleCenter;
            label.color = new Color(0.8f, 1f, 0.6f);
            // Hidden until the stack count exceeds the markers.
            text.SetActive(false);
        }

        public void Trigger()
        {
            Triggers++;
            // If the bow is mid-draw, the swirl waits for release (handled in LateUpdate);
            // otherwise it starts now.
            drawing = shot && shot.IsShooting;   // mid-draw: tint now, burst on release
            if (!drawing)
            {
                StartSwirl();
            }
        }

        private void StartSwirl()
        {
            drawing = false;
            swirlAge = 0f;
            pulse = 1f;
            // Burst at the arrow, or at eye height if the prop isn't there.
            burstAt = shot && shot.arrow ? shot.arrow.position
                : actor.transform.position + Vector3.up * actor.visualHeight * 0.7f;
        }

        public void Sample(int count)
        {
            stacks = count;
        }

        private void LateUpdate()
        {
            if (!actor || Time.timeScale == 0f) { return; }   // sim paused — the effect freezes with it
            float dt = Time.deltaTime;
            clock += dt;
            // Pulse decays from 1 to 0 in 0.4 s.
            pulse = Mathf.Max(0f, pulse - dt * 2.5f);
            Vector3 right, up;
            UltFx.Facing(out right, out up);

            // Arrow glow while drawing, or the release burst at swirl start, then it fades.
            // The glow is fitted to the arrow's visible renderers along its own axis.
            if (drawing)
            {
                // Drawing ends when the shot stops or its clip passes the release time, and the
                // burst starts then.
                if (!shot || !shot.IsShooting || shot.ClipTime >= shot.releaseTime)
                {
                    StartSwirl();
                }
                else if (shot.arrow)
                {
                    // Draw progress from 0 to 1. The 0.01 floor avoids dividing by zero when
                    // releaseTime is 0.
                    float e = Mathf.Clamp01(shot.ClipTime / Mathf.Max(0.01f, shot.releaseTime));
                    Vector3 axis = shot.arrow.TransformDirection(shot.arrowForward).normalized;
                    Vector3 half = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
                    // Starting from a zero-size box at the arrow's pivot keeps a valid centre even
                    // if no renderer is enabled.
                    Bounds arrow = new Bounds(shot.arrow.position, Vector3.zero);
                    foreach (Renderer r in shot.arrow.GetComponentsInChildren<Renderer>())
                    {
                        if (r.enabled) { arrow.Encapsulate(r.bounds); }
                    }
                    float along = Mathf.Max(0.18f,
                        Mathf.Abs(Vector3.Dot(arrow.size, half)));   // Bounds is an AABB, not an ellipse
                    // Perpendicular to the arrow's axis and to the view direction.
                    Vector3 tangent = Vector3.Cross(axis, Vector3.Cross(right, up)).normalized;
                    if (tangent.sqrMagnitude < 0.01f) { tangent = up; }   // axis parallel to the view
                    glow.Quad(0, arrow.center, axis * (along * 0.62f), tangent * 0.07f,
                        UltFx.A(Color.Lerp(tint, new Color(1f, 0.9f, 0.45f), 0.35f), 0.5f + 0.5f * e));
                    // Second glow at the tip so the ramp reads as travelling.
                    glow.Quad(1, arrow.center + axis * (along * 0.45f), right * (0.1f + 0.08f * e),
                        up * (0.1f + 0.08f * e), UltFx.A(new Color(1f, 0.95f, 0.6f), 0.6f + 0.4f * e));
                    glow.Hide(2);
                }
            }
            else if (swirlAge >= 0f && swirlAge < BurstSeconds)
            {
                float burst = swirlAge / BurstSeconds;
                glow.Quad(2, burstAt, right * (0.25f + 0.4f * burst), up * (0.25f + 0.4f * burst),
                    UltFx.A(Color.Lerp(new Color(1f, 0.92f, 0.55f), tint, burst), (1f - burst) * 0.95f));
                glow.Hide(0); glow.Hide(1);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    glow.Hide(i);
                }
            }
            glow.Apply();

            // Leaf swirl around the hero while the wind is still there.
            Vector3 origin = actor.transform.position;
            if (swirlAge >= 0f)
            {
                swirlAge += dt;
                float t = Mathf.Clamp01(swirlAge / SwirlSeconds);
                // Fades in over 0.15 s and out over the last 0.4 s. At 1.1 s the alpha is (1.3 -
                // 1.1) / 0.4 = 0.5.
                float fade = Mathf.Clamp01(swirlAge / 0.15f) * Mathf.Clamp01((SwirlSeconds - swirlAge) / 0.4f);
                for (int i = 0; i < SwirlLeaves; i++)
                {
                    // Leaves orbit at 4.2, 4.5 or 4.8 rad/s depending on i % 3, so they drift
                    // apart.
                    float angle = i * Mathf.PI * 2f / SwirlLeaves + swirlAge * (4.2f + 0.3f * (i % 3));
                    float orbit = 0.42f + 0.3f * t + 0.05f * Mathf.Sin(i * 1.7f);
                    // Spiral upwards so the cloud collects around the hero, not a flat ring.
                    float lift = 0.1f + actor.visualHeight * (0.15f + 0.75f * t) * (0.7f + 0.3f * (i * 3 % 4) / 3f);
                    Vector3 centre = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * orbit
                        + Vector3.up * lift;
                    // A leaf's long axis follows its motion along the orbit; its short
                    // axis is perpendicular to that and to the view direction.
                    Vector3 along = new Vector3(-Mathf.Sin(angle), 0.25f, Mathf.Cos(angle)).normalized;
                    Vector3 across = Vector3.Cross(Vector3.Cross(right, up), along).normalized;
                    swirl.Quad(i, centre, along * 0.17f, across * 0.075f,
                        UltFx.A(Color.Lerp(tint, new Color(0.9f, 0.75f, 0.2f), (i % 3) / 3f) * 0.85f, fade));
                }
                if (swirlAge >= SwirlSeconds)
                {
                    swirlAge = -1f;
                    for (int i = 0; i < SwirlLeaves; i++)
                    {
                        swirl.Hide(i);
                    }
                }
            }
            swirl.Apply();

            if (stacks > shownStacks)
            {
                pulse = 1f;   // each new stack flashes the ring
            }
            shownStacks = stacks;
            // Level rises at 4 per second and falls at 1.6 per second (about 0.63 s to vanish).
            level = Mathf.MoveTowards(level, stacks > 0 ? 1f : 0f, dt * (stacks > 0 ? 4f : 1.6f));

            // Goes only once stacks, draw, swirl and fade have all ended. OnDestroy then removes
            // root as well.
            if (level <= 0f && stacks == 0 && !drawing && swirlAge < 0f)
            {
                Destroy(this);
                return;
            }

            // Ground ring brightening with stacks, pulsing on each new stack.
            float bright = (0.3f + 0.11f * Mathf.Min(Mathf.Max(1, stacks), 6) - 0.11f) * level
                + 0.5f * pulse * level;
            ring.Ring(origin + Vector3.up * 0.05f, 0.5f, 0.07f + 0.03f * pulse, 65, delegate(float t)
            {
                return UltFx.A(tint, bright * (0.85f + 0.15f * Mathf.Sin(t * Mathf.PI * 12f + clock * 2f)));
            }, 0f);
            ring.Apply();

            // Up to five small trailing markers at the ring — beyond that, the count badge.
            int trail = Mathf.Min(stacks, Markers);
            for (int i = 0; i < Markers; i++)
            {
                if (i >= trail || level <= 0f)
                {
                    markers.Hide(i);
                }
                else
                {
                    float angle = clock * 0.6f + i * Mathf.PI * 2f / Markers;
                    Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 trailDir = new Vector3(-radial.z, 0f, radial.x);
                    markers.Quad(i, origin + radial * 0.5f + Vector3.up * 0.07f,
                        trailDir * 0.13f, radial * 0.06f,
                        UltFx.A(Color.Lerp(tint, new Color(0.9f, 0.8f, 0.25f), 0.25f) * 0.9f, level));
                }
            }
            markers.Apply();

            // The badge appears only past five stacks, when markers can no longer show the count;
            // six stacks reads "×6".
            bool showLabel = stacks > Markers && level > 0f;
            if (label.gameObject.activeSelf != showLabel)
            {
                label.gameObject.SetActive(showLabel);
            }
            if (showLabel)
            {
                // Use the game's font; fall back to a plain "x" if it can't draw "×".
                UseGameFont();
                // Dynamic fonts are taken as able to draw "×".
                label.text = (label.font.dynamic || label.font.HasCharacter('×') ? "×" : "x") + stacks;
                Camera view = UltFx.View;
                // Placed below the ring in screen terms and pulled 0.05 toward the camera. It
                // copies the camera's rotation, so it faces the viewer.
                label.transform.position = origin + Vector3.up * 0.12f
                    + (view ? -view.transform.forward * 0.05f : Vector3.zero) - up * 0.62f;
                if (view)
                {
                    label.transform.rotation = view.transform.rotation;
                }
                Color c = label.color;
                c.a = level;
                label.color = c;
            }
        }

        private void OnDestroy()
        {
            glow?.Release(); swirl?.Release(); ring?.Release(); markers?.Release();
            if (root)
            {
                Destroy(root);
            }
        }
    }
}
