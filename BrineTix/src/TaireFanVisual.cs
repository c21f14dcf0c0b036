/*
 * Four self-destroying effects for hero abilities. Each one starts from a static Begin that makes
 * a game object through UltFx.Object, builds child FxMesh quad or strip meshes, and stores the
 * target, radius and tint. LateUpdate then advances an age clock, does nothing while
 * Time.timeScale is zero, rebuilds every quad against the right/up basis from UltFx.Facing, calls
 * Apply, and destroys the object once its timeline ends. OnDestroy releases the meshes. The fan,
 * moon and fog effects first wait on the hero's animation before their clock starts, and they
 * expose that phase through public properties such as Released, Impacted and Age.
 */
using UnityEngine;
namespace BrineTix
{
    /// <summary>
    /// age holds -1 while the bow is still drawing. Release sets it to 0, and the flight, shard and
    /// ring timings are all measured from that moment.
    /// </summary>
    public sealed class TaireFanVisual : MonoBehaviour
    {
        // three gestures on one clock: the frost arrow sailing (its own projectile), the burst
        // of shards where it lands, and the ice ring
        public const float FlightSeconds = 0.18f, RingSeconds = 0.32f, ShardSeconds = 0.42f, LifeSeconds = 0.8f;
        private const int Shards = 9, RingPairs = 81;
        TaireShotVisual shot;
        /// <summary>
        /// aim is the target point and ground is its grounded copy. last follows the drawn arrow's
        /// tip every frame and is frozen into from when the arrow releases.
        /// </summary>
        Vector3 aim, ground, from, last;
        float age = -1f, radius;
        bool drawing;
        Color tint;
        FxMesh glow, shards, ring;
        GameObject arrowCopy;
        /// <summary>
        /// Both flags read the age sentinel, so Impacted can only be true after Released.
        /// </summary>
        public bool Released { get { return age >= 0f; } }
        public bool Impacted { get { return age >= FlightSeconds; } }
        public float Age { get { return age; } }
        public float Radius { get { return radius; } }
        public static TaireFanVisual Begin(ActorView hero, Vector3 target, float radius, Color tint)
        {
            TaireFanVisual fan = UltFx.Object("Taire fan").AddComponent<TaireFanVisual>();
            fan.shot = hero.taireShot; fan.aim = target; fan.ground = UltDraw.Ground(target, 0.06f);
            fan.radius = radius; fan.tint = tint;
            // drawing is true only when the hero has a shot visual that is mid-shot. Otherwise the
            // arrow releases at once from the fallback point set below.
            fan.drawing = fan.shot && fan.shot.IsShooting;
            // the fallback launch point sits at 0.7 of the hero's visual height. The drawing
            // branch of LateUpdate overwrites it while an arrow is visible.
            fan.last = hero.transform.position + Vector3.up * hero.visualHeight * 0.7f;
            fan.glow = FxMesh.Quads(UltFx.Object("Ice glow", fan.transform), 4);  // 0 flight ribbon, 1 draw glow, 2 impact puff, 3 ground pool
            fan.shards = FxMesh.Quads(UltFx.Object("Ice shards", fan.transform), Shards, 9f);
            fan.ring = FxMesh.Strip(UltFx.Object("Frost ring", fan.transform), RingPairs);
            if (!fan.drawing) fan.Release();
            return fan;
        }
        /// <summary>
        /// fixes the launch point, then clones the bow's arrow so the copy can fly on its own
        /// TaireArrowFlight while the original stays on the bow.
        /// </summary>
        void Release()
        {
            age = 0f; from = last;
            if (shot && shot.arrow)
            {
                arrowCopy = Object.Instantiate(shot.arrow.gameObject, from, shot.arrow.rotation);
                arrowCopy.name = "Taire ice arrow";
                // the clone is made without a parent, so copying the world (lossy) scale into
                // localScale keeps it the same size as the held arrow.
                arrowCopy.transform.localScale = shot.arrow.lossyScale;
                // passing true includes inactive children, so every renderer in the clone is
                // switched on even if the held arrow had some hidden.
                foreach (Renderer r in arrowCopy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                arrowCopy.AddComponent<TaireArrowFlight>().Launch(from, aim, shot.arrowForward);
            }
        }
        void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            Vector3 right, up; UltFx.Facing(out right, out up);
            if (age < 0f)
            {
                // release happens when the shooter is gone, the shot has ended, or the clip has
                // passed releaseTime. This also covers an animation that stops early.
                if (!shot || !shot.IsShooting || shot.ClipTime >= shot.releaseTime) { Release(); }
                else if (shot.arrow)
                {
                    // draw is 0 to 1 across the pull. The Max guard keeps a zero releaseTime from
                    // dividing by zero.
                    float draw = Mathf.Clamp01(shot.ClipTime / Mathf.Max(0.01f, shot.releaseTime));
                    Vector3 travel = shot.arrow.TransformDirection(shot.arrowForward).normalized;
                    Bounds arrow = new Bounds(shot.arrow.position, Vector3.zero);
                    foreach (Renderer r in shot.arrow.GetComponentsInChildren<Renderer>()) if (r.enabled) arrow.Encapsulate(r.bounds);
                    // length is the arrow's bounds projected onto its travel axis, with
                    // FlightSeconds (0.18) as the lower bound. For example, travel (1,0,0) and
                    // size (0.9,0.1,0.1) give 0.9.
                    float length = Mathf.Max(FlightSeconds, Mathf.Abs(Vector3.Dot(arrow.size,
                        new Vector3(Mathf.Abs(travel.x), Mathf.Abs(travel.y), Mathf.Abs(travel.z)))));
                    // sideways is perpendicular to both the travel direction and the normal of the
                    // right/up plane. When the arrow points along that normal the cross product
                    // collapses, so up is used instead.
                    Vector3 sideways = Vector3.Cross(travel, Vector3.Cross(right, up)).normalized;
                    if (sideways.sqrMagnitude < 0.01f) sideways = up;
                    glow.Quad(0, arrow.center, travel * length * 0.62f, sideways * 0.07f,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.25f), 0.5f + 0.5f * draw));
                    glow.Quad(1, arrow.center + travel * length * 0.45f, right * (0.1f + 0.08f * draw),
                        up * (0.1f + 0.08f * draw),
                        UltFx.A(Color.Lerp(tint, Color.white, 0.5f), 0.6f + 0.4f * draw));
                    glow.Hide(2); glow.Hide(3);
                    // 0.45 of the length ahead of the bounds centre is roughly the tip. This is
                    // where the release will launch from.
                    last = arrow.center + travel * length * 0.45f;
                }
                glow.Apply();
                // when Release ran this frame, control falls through so the flight begins with age
                // 0+delta instead of losing a frame.
                if (age < 0f) return;
            }
            age += delta;
            if (age < FlightSeconds)
            {
                // the nose moves linearly from the launch point to the target. At age 0.09 it is
                // halfway there.
                float flight = age / FlightSeconds; Vector3 nose = Vector3.Lerp(from, aim, flight);
                Vector3 dir = (aim - from).normalized;
                UltDraw.Segment(glow, 0, nose - dir * 0.55f, nose, 0.06f, UltFx.A(tint, 0.8f));  // the streak behind the arrow
                glow.Quad(1, nose, right * 0.13f, up * 0.13f, UltFx.A(Color.Lerp(tint, Color.white, 0.5f), 1f));
                glow.Hide(2); glow.Hide(3);
            }
            else
            {
                // the impact puff grows from 0.3 to 0.8 and fades over 0.25 s. The ground pool
                // fades with it at a fixed 0.55 of the radius.
                float burst = (age - FlightSeconds) / 0.25f;
                glow.Hide(0); glow.Hide(1);
                if (burst < 1f)
                {
                    glow.Quad(2, aim, right * (0.3f + 0.5f * burst), up * (0.3f + 0.5f * burst),
                        UltFx.A(Color.Lerp(Color.white, tint, burst), (1f - burst) * 0.95f));
                    glow.Quad(3, ground + Vector3.up * 0.02f, new Vector3(radius * 0.55f, 0f, 0f),
                        new Vector3(0f, 0f, radius * 0.55f), UltFx.A(tint, (1f - burst) * 0.5f));
                }
                else { glow.Hide(2); glow.Hide(3); }
            }
            glow.Apply();
            float late = age - FlightSeconds;
            if (late >= 0f)
            {
                // outward is the shot's horizontal heading. For a nearly vertical shot it falls
                // back to world forward so the shard fan still has a direction.
                Vector3 outward = aim - from; outward.y = 0f;
                if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward; outward.Normalize();
                float t = Mathf.Clamp01(late / ShardSeconds), burst = UltDraw.EaseOut(t);
                // shards stay fully opaque until 60% of ShardSeconds (0.252 s after impact), then
                // fade to zero at 0.42 s.
                float shardFade = 1f - Mathf.Clamp01((late - ShardSeconds * 0.6f) / (ShardSeconds * 0.4f));
                for (int i = 0; i < Shards; i++)
                {
                    // the nine shards spread evenly from -68 to +68 degrees around outward, for
                    // example shard 0 at -68 and shard 8 at +68. A sine term adds up to 7 degrees
                    // of jitter.
                    float a = Mathf.Lerp(-68f, 68f, i / (Shards - 1f)) + 7f * Mathf.Sin(i * 2.3f);
                    Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * outward;
                    // (i*7%4)/3 varies the reach per shard. Shard 0 gets 0.95, and shard 1 gets
                    // 7%4=3, so 0.95+0.45=1.4.
                    float length = 0.95f + 0.45f * (i * 7 % 4) / 3f;
                    // height follows a sine hop over t, and the burst-squared term pulls the
                    // shards down as they spread.
                    Vector3 c = aim + d * (0.15f + length * burst) + Vector3.up * (0.12f * Mathf.Sin(t * Mathf.PI) - 0.35f * burst * burst);
                    Vector3 travel = (d + Vector3.up * (0.35f - 0.9f * burst)).normalized;
                    Vector3 width = Vector3.Cross(travel, Vector3.Cross(right, up)).normalized;
                    if (late < ShardSeconds) shards.Quad(i, c, travel * 0.16f, width * 0.045f, UltFx.A(Color.Lerp(tint, Color.white, 0.35f), shardFade));
                    else shards.Hide(i);
                }
                shards.Apply();
                // the ring eases from 0.3 out to the full radius over RingSeconds and thins to 60%
                // of its width. The fade starts only after RingSeconds and takes 0.3 s.
                float spread = Mathf.Lerp(0.3f, radius, UltDraw.EaseOut(late / RingSeconds));
                float fade = 1f - Mathf.Clamp01((late - RingSeconds) / 0.3f);
                ring.Ring(ground + Vector3.up * 0.03f, spread, 0.16f * (1f - 0.4f * Mathf.Clamp01(late / RingSeconds)), RingPairs,
                    u => UltFx.A(Color.Lerp(tint, Color.white, 0.2f + 0.2f * Mathf.Sin(u * Mathf.PI * 18f)), fade * 0.9f), 0f);
                ring.Apply();
            }
            // the whole object, including every child mesh, goes at 0.8 s, regardless of where the
            // arrow copy is.
            if (age >= LifeSeconds) Destroy(gameObject);
        }
        /// <summary>
        /// the null-conditional calls cover a component destroyed before Begin finished building
        /// its meshes.
        /// </summary>
        void OnDestroy() { glow?.Release(); shards?.Release(); ring?.Release(); }
    }

    /// <summary>
    /// with no life constant, the moon destroys itself when hit reaches 1, which is
    /// FallSeconds+ImpactSeconds = 0.74 s after the cast is reached.
    /// </summary>
    public sealed class RunaMoonVisual : MonoBehaviour
    {
        // the crescent falls on the foe turning as it drops, then a bright flash and a
        // widening ring on contact
        public const float HitFraction = 0.4f, MaxWait = 0.4f, FallSeconds = 0.24f, ImpactSeconds = 0.5f;
        public const float DropHeight = 2.4f;
        private const int RingPairs = 65;
        /// <summary>
        /// sequence snapshots the attack counter at Begin, so a newer attack also counts as the
        /// cast being reached.
        /// </summary>
        HeroAnimationVisual anim; int sequence; ActorView target; Vector3 point; float radius, wait;
        Color tint;
        FxMesh moon, ring;
        float age = -1f;
        public bool Falling { get { return age >= 0f && age < FallSeconds; } }
        public bool Impacted { get { return age >= FallSeconds; } }
        public float Age { get { return age; } }
        public static RunaMoonVisual Begin(ActorView hero, ActorView target, Vector3 point, float radius, Color tint)
        {
            RunaMoonVisual v = UltFx.Object("Runa moon").AddComponent<RunaMoonVisual>();
            v.anim = hero.heroAnimation; v.sequence = v.anim ? v.anim.AttackSequence : 0;
            v.target = target; v.point = point; v.radius = radius; v.tint = tint;
            v.moon = FxMesh.Quads(UltFx.Object("Crescent", v.transform), 3, 7f);  // 0 crescent and contact flash, 1 glow
            v.ring = FxMesh.Strip(UltFx.Object("Moon ring", v.transform), RingPairs);
            return v;
        }
        /// <summary>
        /// true once there is no animator, a different attack has started, the attack has ended,
        /// the clip passes 40% of its duration, or 0.4 s have been waited. For a 1 s clip it fires
        /// at 0.4 s.
        /// </summary>
        bool CastReached { get { return !anim || anim.AttackSequence != sequence || !anim.IsAttacking || anim.ClipTime >= anim.Duration * HitFraction || wait >= MaxWait; } }
        void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            // wait only counts before the start. On the frame the cast is reached age is exactly
            // 0, so that frame draws fully transparent.
            if (age < 0f) { wait += delta; if (!CastReached) return; age = 0f; }
            else age += delta;
            // point is passed by ref, so the call can change it. The drop follows the body it
            // returns every frame.
            Vector3 body = UltDraw.Body(target, ref point, 0.5f);
            Vector3 ground = UltDraw.Ground(body, 0.06f);
            Vector3 right, up; UltFx.Facing(out right, out up);
            if (age < FallSeconds)
            {
                // squaring p speeds the fall up. At age 0.12, p=0.25 and the centre is
                // 2.4*0.75+0.25=2.05 above the body.
                float p = age / FallSeconds; p *= p;
                Vector3 c = body + Vector3.up * (DropHeight * (1f - p) + 0.25f);
                // the value goes straight into Cos and Sin, so it is in radians. The crescent
                // starts turned 1.6 and ends aligned with the right/up basis.
                float degrees = (1f - p) * 1.6f;  // the crescent coming over as it drops
                Vector3 r = right * Mathf.Cos(degrees) + up * Mathf.Sin(degrees);
                Vector3 blade = -right * Mathf.Sin(degrees) + up * Mathf.Cos(degrees);
                // both quads fade in over the first 0.06 s of the fall.
                moon.Quad(0, c, r * 0.42f, blade * 0.42f, UltFx.A(Color.Lerp(tint, Color.white, 0.35f), Mathf.Clamp01(age / 0.06f)));
                moon.Quad(1, c + Vector3.up * 0.25f, r * 0.3f, blade * 0.3f, UltFx.A(tint, 0.35f * Mathf.Clamp01(age / 0.06f)));
                moon.Hide(2);
            }
            else
            {
                float hit = Mathf.Clamp01((age - FallSeconds) / ImpactSeconds);
                moon.Quad(0, body + Vector3.up * 0.25f, right * (0.42f + 0.3f * hit), up * (0.42f + 0.3f * hit),
                    UltFx.A(Color.Lerp(Color.white, tint, hit), (1f - hit) * (1f - hit)));   // contact flash
                moon.Hide(1); moon.Hide(2);
                // the ease argument reaches 1 at hit ≈ 0.45 (about 0.23 s after contact), so the
                // ring hits full radius while still fading.
                float spread = Mathf.Lerp(0.25f, radius, UltDraw.EaseOut(hit * 2.2f));
                ring.Ring(ground + Vector3.up * 0.035f, spread, 0.14f * (1f - 0.4f * hit), RingPairs,
                    u => UltFx.A(Color.Lerp(tint, Color.white, 0.3f + 0.3f * Mathf.Sin(u * Mathf.PI * 10f)), (1f - hit) * 0.95f), 0f);
                ring.Apply();
                // the destroy returns before moon.Apply, because the object is finished.
                if (hit >= 1f) { Destroy(gameObject); return; }
            }
            moon.Apply();
        }
        void OnDestroy() { moon?.Release(); ring?.Release(); }
    }

    /// <summary>
    /// two clocks run here. age counts from Begin and drives the lifetime fade, while fog counts
    /// from release and drives spread and motion. A long staff charge therefore shortens how long
    /// the cloud holds.
    /// </summary>
    public sealed class VespaFogVisual : MonoBehaviour
    {
        // the staff flashes, then a cloud boils out over the point and just holds there for
        // its lifetime. the billows rotate and swell so it never looks frozen.
        public const float SpreadSeconds = 0.45f, FadeSeconds = 0.6f;
        private const int Floor = 7, Billows = 5, EdgePairs = 49;  // puffs 0-6 floor, 7-11 billows
        VespaAttackVisual cast; Transform staff; Vector3 point; float radius, lifetime, age;
        Color tint;
        FxMesh flash, puffs, edge;
        float fog = -1f;
        public bool Released { get { return fog >= 0f; } }
        public float FogAge { get { return fog; } }
        public float Lifetime { get { return lifetime; } }
        public float Radius { get { return radius; } }
        public static VespaFogVisual Begin(ActorView hero, Vector3 point, float radius, float seconds, Color tint)
        {
            VespaFogVisual v = UltFx.Object("Vespa fog").AddComponent<VespaFogVisual>();
            v.cast = hero.plagueVisual; v.staff = v.cast ? v.cast.staff : null;
            v.point = UltDraw.Ground(point, 0.06f); v.radius = radius; v.lifetime = seconds; v.tint = tint;
            v.flash = FxMesh.Quads(UltFx.Object("Staff flash", v.transform), 2);
            v.puffs = FxMesh.Quads(UltFx.Object("Fog puffs", v.transform), 12, 11f).Over();
            v.edge = FxMesh.Strip(UltFx.Object("Fog edge", v.transform), EdgePairs, 3f).Over();
            // without a cast visual, or when it isn't attacking, the fog starts immediately with
            // no charge flash.
            if (!v.cast || !v.cast.IsAttacking) v.fog = 0f;
            return v;
        }
        /// <summary>
        /// returns a point 85% of the way up the staff's visible bounds from its centre, or the
        /// effect's own position when there is no staff.
        /// </summary>
        Vector3 StaffTip()
        {
            if (!staff) return transform.position;
            Bounds b = new Bounds(staff.position, Vector3.zero);
            foreach (Renderer r in staff.GetComponentsInChildren<Renderer>()) if (r.enabled) b.Encapsulate(r.bounds);
            return b.center + Vector3.up * b.extents.y * 0.85f;
        }
        void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            float delta = Time.deltaTime;
            age += delta;
            Vector3 right, up; UltFx.Facing(out right, out up);
            if (fog < 0f)
            {
                // release follows the same rule as the fan: no caster, attack over, or clip past
                // releaseTime.
                if (!cast || !cast.IsAttacking || cast.ClipTime >= cast.releaseTime) { fog = 0f; }
                else if (staff)
                {
                    float charge = Mathf.Clamp01(cast.ClipTime / Mathf.Max(0.01f, cast.releaseTime));
                    Vector3 tip = StaffTip();
                    flash.Quad(0, tip, right * (0.16f + 0.14f * charge), up * (0.16f + 0.14f * charge),
                        UltFx.A(tint, 0.45f + 0.5f * charge));
                    flash.Quad(1, tip, right * 0.06f, up * 0.06f, UltFx.A(Color.Lerp(tint, Color.white, FadeSeconds), 0.7f + 0.3f * charge));
                }
            }
            else
            {
                fog += delta;
                // after release the staff gives one bright flash that fades over 0.15 s.
                if (fog < 0.15f && staff)
                {
                    float f = fog / 0.15f;
                    flash.Quad(0, StaffTip(), right * 0.34f, up * 0.34f, UltFx.A(tint, (1f - f) * 0.9f));
                    flash.Hide(1);
                }
                else { flash.Hide(0); flash.Hide(1); }
            }
            flash.Apply();
            // until release only the staff flash exists, and the cloud is not drawn at all.
            if (fog < 0f) return;
            // holding eases from 0.3 to the full radius over SpreadSeconds. All puff sizes and the
            // edge scale from it.
            float spread = UltDraw.EaseOut(fog / SpreadSeconds), holding = Mathf.Lerp(0.3f, radius, spread);
            // life stays 1 until age passes lifetime, then drops over FadeSeconds. With lifetime
            // 3, life is 0.5 at age 3.3 and the object goes at 3.6.
            float life = 1f - Mathf.Clamp01((age - lifetime) / FadeSeconds);
            // the cloud fades in over the first 0.2 s after release, multiplied by the end-of-life
            // fade.
            float alpha = Mathf.Clamp01(fog / 0.2f) * life;
            Color thick = Color.Lerp(tint * 0.62f, new Color(0.3f, 0.34f, 0.28f), 0.5f);
            for (int i = 0; i < Floor; i++)   // the soft floor cloud: one centred puff and a ring that rolls
            {
                float a = i * Mathf.PI * 2f / Floor + fog * 0.25f + 0.4f * Mathf.Sin(i * 2.1f);
                // puff 0 sits on the centre at 0.95 of holding. The other six ring it at 0.55 of
                // holding, each sized 0.62 of holding.
                float reach = i == 0 ? 0f : holding * 0.55f;
                // the 0.004*i lift keeps overlapping floor puffs at slightly different heights.
                Vector3 c = point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * reach + Vector3.up * (0.04f + 0.004f * i);
                float s = (i == 0 ? holding * 0.95f : holding * 0.62f) * (1f + 0.06f * Mathf.Sin(fog * 1.3f + i));
                puffs.Quad(i, c, new Vector3(s, 0f, 0f), new Vector3(0f, 0f, s), UltFx.A(thick, 0.9f * alpha));
            }
            for (int i = 0; i < Billows; i++)  // rolling billows each tumbling on its own clock
            {
                // billows circle the opposite way to the floor ring, at 0.35 rad per second of fog
                // time.
                float a = i * Mathf.PI * 2f / Billows - fog * 0.35f;
                Vector3 c = point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * holding * 0.5f
                    + Vector3.up * (0.2f + 0.08f * Mathf.Sin(fog * 1.1f + i * 1.7f));
                float s = holding * 0.42f * (1f + 0.1f * Mathf.Sin(fog * 0.9f + i));
                puffs.Quad(Floor + i, c, right * s, up * s * 0.7f, UltFx.A(Color.Lerp(thick, new Color(0.7f, 0.76f, 0.66f), 0.3f), 0.7f * alpha));
            }
            puffs.Phase(fog);
            puffs.Apply();
            // the edge band sits at 0.92 of holding and is 0.45 of holding wide, so it overlaps
            // the floor puffs.
            edge.Ring(point + Vector3.up * 0.05f, holding * 0.92f, holding * 0.45f, EdgePairs,
                u => UltFx.A(thick, 0.8f * alpha), 0f);  // the rolling edge
            edge.Phase(fog * 1.5f);
            edge.Apply();
            if (age >= lifetime + FadeSeconds) Destroy(gameObject);
        }
        void OnDestroy() { flash?.Release(); puffs?.Release(); edge?.Release(); }
    }

    /// <summary>
    /// with no wait on an animation, the timeline starts at Begin. The hammer lands at 0.22 s,
    /// holds until 0.36 s and is gone by 0.56 s. The flash ends at 0.52 s, the ring at 0.67 s and
    /// the object at 0.77 s.
    /// </summary>
    public sealed class AldrenHammerVisual : MonoBehaviour
    {
        // the war hammer drops onto the foe's head, then a sunburst opens where it lands
        public const float FallSeconds = 0.22f, HoldSeconds = 0.14f, FadeSeconds = 0.2f;
        public const float FlashSeconds = 0.3f, RingSeconds = 0.45f, LifeSeconds = 0.77f, DropHeight = 1.8f;
        private const int Rays = 8, RingPairs = 49;
        ActorView target; Vector3 point; float radius, age;
        Color tint;
        FxMesh hammer, halo, sun, ring;
        public bool Impacted { get { return age >= FallSeconds; } }
        public float Age { get { return age; } }
        public static AldrenHammerVisual Begin(ActorView target, Vector3 point, float radius, Color tint)
        {
            AldrenHammerVisual v = UltFx.Object("Aldren hammer").AddComponent<AldrenHammerVisual>();
            v.target = target; v.point = point; v.radius = radius; v.tint = tint;
            v.hammer = FxMesh.Quads(UltFx.Object("Hammer", v.transform), 4, 8f).Over();  // grip, shaft, head, pommel
            v.halo = FxMesh.Quads(UltFx.Object("Hammer glow", v.transform), 1);
            v.sun = FxMesh.Quads(UltFx.Object("Sun flash", v.transform), 2 + Rays);  // 0 dome, 1 burst disc, 2..9 rays
            v.ring = FxMesh.Strip(UltFx.Object("Sun ring", v.transform), RingPairs);
            return v;
        }
        void LateUpdate()
        {
            if (Time.timeScale == 0f) return;
            age += Time.deltaTime;
            Vector3 body = UltDraw.Body(target, ref point, 0.55f);
            Vector3 ground = UltDraw.Ground(body, 0.06f);
            // the hammer stops 0.45 of the target's visual height above the body point, or 0.4
            // above it when the target is missing.
            float bigness = target ? target.visualHeight * 0.45f : 0.4f;
            Vector3 right, up; UltFx.Facing(out right, out up);
            // the swing: down over FallSeconds and stops on the head
            float p = Mathf.Clamp01(age / FallSeconds);
            // drop starts at 1.8 and reaches 0 when p is 1. At p=0.5 it is 1.8*0.75=1.35.
            float drop = DropHeight * (1f - p * p);
            // the hammer fades in over 0.05 s, holds after landing for HoldSeconds, then fades
            // over FadeSeconds. At age 0.46 alpha is 1-(0.46-0.36)/0.2=0.5.
            float alpha = age < FallSeconds ? Mathf.Clamp01(age / 0.05f) : 1f - Mathf.Clamp01((age - FallSeconds - HoldSeconds) / FadeSeconds);
            // as with the moon, this is an angle in radians fed to Cos and Sin, turning from 0.6
            // to 0 as the hammer lands.
            float degrees = (1f - p) * 0.6f;   // the head comes around as it falls
            Vector3 r = right * Mathf.Cos(degrees) + up * Mathf.Sin(degrees);
            Vector3 blade = -right * Mathf.Sin(degrees) + up * Mathf.Cos(degrees);
            Vector3 head = body + Vector3.up * (bigness + drop) + blade * 0.12f;
            if (alpha > 0f)
            {
                Color iron = Color.Lerp(tint, new Color(0.62f, 0.4f, 0.12f), 0.25f);
                // every part is offset along the rotated blade axis from head, so the whole hammer
                // turns as one piece.
                hammer.Quad(0, head + blade * 0.44f, r * 0.06f, blade * 0.32f, UltFx.A(iron * 0.8f, alpha));   // grip
                hammer.Quad(1, head, r * 0.32f, blade * 0.16f, UltFx.A(iron, alpha));   // shaft
                hammer.Quad(2, head + blade * 0.05f, r * 0.27f, blade * 0.05f, UltFx.A(Color.Lerp(iron, Color.white, 0.55f), alpha * 0.9f));  // head
                hammer.Quad(3, head + blade * 0.78f, r * 0.09f, blade * 0.05f, UltFx.A(iron, alpha));   // pommel
                halo.Quad(0, head + blade * 0.25f, r * 0.75f, blade * 0.75f, UltFx.A(tint, alpha * 0.3f));
            }
            else
            {
                for (int i = 0; i < 4; i++) hammer.Hide(i);
                halo.Hide(0);
            }
            hammer.Apply();
            halo.Apply();
            // the burst opens when the hammer lands
            float done = age - FallSeconds;
            if (done >= 0f)
            {
                // q runs 0 to 1 over FlashSeconds. The dome grows and its alpha falls with (1-q)
                // squared.
                float q = Mathf.Clamp01(done / FlashSeconds);
                sun.Quad(0, body + Vector3.up * 0.15f, right * (0.45f + 0.65f * q), up * (0.45f + 0.65f * q),
                    UltFx.A(Color.Lerp(Color.white, tint, q * 0.7f), (1f - q) * (1f - q)));
                sun.Quad(1, ground + Vector3.up * 0.03f, new Vector3(radius * 1.3f, 0f, 0f), new Vector3(0f, 0f, radius * 1.3f),
                    UltFx.A(tint, (1f - q) * 0.6f));   // the burst disc
                for (int i = 0; i < Rays; i++)
                {
                    // the eight rays are spaced 45 degrees apart with a 0.2 rad offset. Odd rays
                    // are 0.12 longer, and the ease argument reaches 1 by q=0.5, which is 0.15 s.
                    float a = i * Mathf.PI * 2f / Rays + 0.2f;
                    Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    float length = (0.35f + 0.12f * (i % 2)) * UltDraw.EaseOut(q * 2f);
                    // each ray starts 0.35 of the radius out. (-d.z,0,d.x) is d turned 90 degrees
                    // on the ground, which gives the ray its width.
                    sun.Quad(2 + i, ground + Vector3.up * 0.04f + d * (radius * 0.35f + length),
                        d * length, new Vector3(-d.z, 0f, d.x) * 0.05f,
                        UltFx.A(Color.Lerp(tint, Color.white, 0.3f), (1f - q) * 0.9f));
                }
                // w reaches 1 at RingSeconds, while the ring's ease argument w*1.6 reaches 1 at
                // w=0.625. So the ring is fully spread before it finishes fading.
                float w = Mathf.Clamp01(done / RingSeconds);
                ring.Ring(ground + Vector3.up * 0.035f, Mathf.Lerp(0.12f, radius, UltDraw.EaseOut(w * 1.6f)),
                    0.13f * (1f - 0.5f * w), RingPairs, u => UltFx.A(Color.Lerp(tint, Color.white, 0.25f), (1f - w) * 0.95f), 0f);
                ring.Apply();
            }
            else for (int i = 0; i < Rays + 2; i++) sun.Hide(i);
            sun.Apply();
            if (age >= LifeSeconds) Destroy(gameObject);
        }
        void OnDestroy() { hammer?.Release(); halo?.Release(); sun?.Release(); ring?.Release(); }
    }
}
