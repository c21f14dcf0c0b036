/*
 * Builds and drives one character's visual. Setup loads or takes a prefab and instantiates it
 * under a child transform. It measures the renderers to scale the model to a requested height with
 * its lowest point on the actor's origin, and picks idle, walk and attack clip names from a legacy
 * Animation component. Enemies also get a health bar. Each frame Update eases the actor toward
 * `target` and swaps idle and walk clips. Attack, Swing and Play send work to whichever
 * specialized visual component the prefab carries, with plain clips as fallback. After
 * SetInvaderMotion, LateUpdate samples the walk clip by hand instead. Setup must run first, since
 * it fills every clip name and component reference.
 */
using System.Linq;
using UnityEngine;

namespace BrineTix
{
    public sealed class ActorView : MonoBehaviour
    {
        public string skin = "";
        /// <summary>
        /// Box in this actor's local space around the scaled model plus any SkinOrnament meshes;
        /// filled by Setup.
        /// </summary>
        public Bounds visualBounds;
        public MorrShotVisual shotVisual;
        public VespaAttackVisual plagueVisual;
        public HeroAnimationVisual heroAnimation;
        public TaireShotVisual taireShot;
        public FangClawVisual fangClaws;
        public MiraThrowVisual miraThrow;
        /// <summary>
        /// Legacy Animation found on the instance root or its children; null when the prefab has
        /// none, and every clip path checks for that.
        /// </summary>
        public Animation animationPlayer;
        public Transform body, health;
        /// <summary>
        /// World position that Update and the invader mode move toward; in normal mode it is
        /// followed only while `moving` or `struggling` is set.
        /// </summary>
        public Vector3 target;
        public bool moving;
        public float visualHeight;
        /// <summary>
        /// Kept in 0..1 by SetInvaderMotion; scales the time-driven walk phase in invader mode, and
        /// 0 freezes movement.
        /// </summary>
        private float invaderRate = 1f;
        /// <summary>
        /// Time.time until which an attack counts as running; Update will not switch to idle or
        /// walk before it.
        /// </summary>
        private float attackUntil;
        /// <summary>
        /// Clip names chosen in Setup; walk and attack fall back to idle, so code compares against
        /// idle to tell whether a real walk or attack clip exists.
        /// </summary>
        private string idle, walk, attack;

        /// <summary>
        /// Loads "Models/" + model from Resources and falls back to the Warrior prefab when that
        /// name is missing; if that also fails, the other overload throws.
        /// </summary>
        public void Setup(string model, Color tint, float height, bool enemy = false)
        {
            GameObject prefab = Resources.Load<GameObject>("Models/" + model);
            if (prefab == null) prefab = Resources.Load<GameObject>("Models/Warrior");
            Setup(prefab, tint, height, enemy);
        }

        public void Setup(GameObject prefab, Color tint, float height, bool enemy = false)
        {
            if (!prefab)
            {
                throw new System.ArgumentException("Не задана модель персонажа");
            }
            string modelName = prefab.name;
            visualHeight = height;
            // A new child holds the instance so that height scaling and the vertical offset never
            // touch the actor's own transform.
            body = new GameObject("Visual scale").transform;
            body.SetParent(transform, false);
            GameObject instance = Instantiate(prefab, body);
            instance.transform.localPosition = Vector3.zero;
            // Each optional visual is looked up on the instance root only, and InitializePose is
            // called on those found; FangClawVisual is stored without it.
            shotVisual = instance.GetComponent<MorrShotVisual>();
            if (shotVisual) shotVisual.InitializePose();
            plagueVisual = instance.GetComponent<VespaAttackVisual>();
            if (plagueVisual) plagueVisual.InitializePose();
            miraThrow = instance.GetComponent<MiraThrowVisual>();
            if (miraThrow) miraThrow.InitializePose();
            fangClaws = instance.GetComponent<FangClawVisual>();
            heroAnimation = instance.GetComponent<HeroAnimationVisual>();
            if (heroAnimation) heroAnimation.InitializePose();
            taireShot = instance.GetComponent<TaireShotVisual>();
            if (taireShot) taireShot.InitializePose();
            // The default clip is played and sampled at time 0 so the skinned meshes baked below
            // are measured in that clip's first frame.
            Animation posePlayer = instance.GetComponent<Animation>();
            if (posePlayer == null) posePlayer = instance.GetComponentInChildren<Animation>();
            if (posePlayer != null && posePlayer.clip != null)
            {
                posePlayer.Play(posePlayer.clip.name);
                posePlayer[posePlayer.clip.name].time = 0;
                posePlayer.Sample();
            }
            // Bounds are collected in world space; SkinOrnament renderers are skipped here so they
            // cannot change the scale, and are added to visualBounds later.
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
            Bounds allBounds = new Bounds();
            bool first = true;
            foreach (Renderer r in renderers)
            {
                if (r.GetComponent<SkinOrnament>()) continue;
                Mesh bakedMesh = null;
                bool ownsBakedMesh = false;
                // Skinned renderers are baked into a temporary mesh that this loop owns and
                // destroys; a MeshFilter's shared mesh is only borrowed and left alone.
                var skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    bakedMesh = new Mesh();
                    skinned.BakeMesh(bakedMesh, false);
                    ownsBakedMesh = true;
                    // Makes Unity recompute this renderer's bounds every frame instead of keeping
                    // fixed ones.
                    skinned.updateWhenOffscreen = true;
                }
                else
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter) bakedMesh = filter.sharedMesh;
                }
                if (bakedMesh != null)
                {
                    if (ownsBakedMesh) bakedMesh.RecalculateBounds();
                    Bounds localBounds = bakedMesh.bounds;
                    // Visits the eight box corners: bit 0 picks the x sign, bit 1 y, bit 2 z, so i
                    // = 5 (binary 101) gives (+x, −y, +z). Each corner goes to world space so
                    // rotated or scaled parts are fully enclosed.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = localBounds.center + Vector3.Scale(localBounds.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 world = r.transform.TransformPoint(corner);
                        // The first corner seeds a zero-size box; starting from the default Bounds
                        // would wrongly include the world origin.
                        if (first) { allBounds = new Bounds(world, Vector3.zero); first = false; }
                        else allBounds.Encapsulate(world);
                    }
                }
                if (ownsBakedMesh)
                {
                    // Destroy is only allowed in play mode, so edit-mode calls use
                    // DestroyImmediate.
                    if (Application.isPlaying) Destroy(bakedMesh);
                    else DestroyImmediate(bakedMesh);
                }
            }
            // Example: height 1.8 and a measured height of 0.9 give scale 2. If no mesh was
            // measured the size is 0, the 0.01 floor applies, and the scale becomes height × 100.
            float scale = height / Mathf.Max(0.01f, allBounds.size.y);
            body.localScale = Vector3.one * scale;
            // Moves the lowest point onto the actor's y. Measured 0.2 above it at scale 1, the
            // bottom would sit 0.4 above at scale 2, so the body is lowered by 0.4.
            body.localPosition -= Vector3.up * (allBounds.min.y - transform.position.y) * scale;
            // The centre is turned into actor-local space, scaled to match the enlarged body, and
            // shifted by the body offset just applied.
            visualBounds = new Bounds(
                transform.InverseTransformPoint(allBounds.center) * scale + body.localPosition,
                allBounds.size * scale);
            // Ornament meshes widen visualBounds using their current, already scaled transforms,
            // but never affect the scale.
            foreach (Renderer range in renderers)
            {
                MeshFilter filter = range.GetComponent<SkinOrnament>()
                    ? range.GetComponent<MeshFilter>() : null;
                if (!filter || !filter.sharedMesh) continue;
                Bounds b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                    visualBounds.Encapsulate(transform.InverseTransformPoint(
                        range.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1)))));
            }
            if (Debug.isDebugBuild)
                Debug.Log("ACTOR " + modelName + ": bounds " + allBounds + ", scale " + scale
                    + ", renderers " + renderers.Length);
            // Every renderer casts shadows, ornaments included.
            foreach (Renderer r in renderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            animationPlayer = instance.GetComponent<Animation>();
            if (animationPlayer == null) animationPlayer = instance.GetComponentInChildren<Animation>();
            if (animationPlayer != null)
            {
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                foreach (AnimationState s in animationPlayer) names.Add(s.name);
                // Idle is chosen in this order: a name that is exactly "Idle" or ends in "|Idle",
                // then one ending in "_Idle", then any name containing "idle" in any case, then
                // the first clip. For example, "Armature|Walk" and "Armature|Idle" give
                // "Armature|Idle".
                idle = names.FirstOrDefault(n => n == "Idle" || n.EndsWith("|Idle"))
                       ?? names.FirstOrDefault(n => n.EndsWith("_Idle"))
                       ?? names.FirstOrDefault(n => n.ToLower().Contains("idle")) ?? names.FirstOrDefault();
                walk = names.FirstOrDefault(n => n.ToLower().Contains("walk"))
                       ?? names.FirstOrDefault(n => n.ToLower().Contains("running") || n.ToLower().Contains("flying")) ?? idle;
                // Names containing "idle" are excluded from the "attack" match so that a name like
                // "Attack_Idle" is not taken as the attack; with no shoot, attack or punch clip
                // this falls back to idle.
                attack = names.FirstOrDefault(n => n.ToLower().Contains("shoot"))
                         ?? names.FirstOrDefault(n => n.ToLower().Contains("attack") && !n.ToLower().Contains("idle"))
                         ?? names.FirstOrDefault(n => n.ToLower().Contains("punch")) ?? idle;
                Play(idle);
            }
            // Enemies get a cube bar placed 0.15 above the model height, with the fill cube as its
            // child; the fill's transform is kept in `health`.
            if (enemy)
            {
                Material bar = WorldArt.Mat(WorldArt.Hex("263640"), 0f, 0f);
                GameObject barBack = WorldArt.Shape("Health", PrimitiveType.Cube, transform, new Vector3(0, height + 0.15f, 0), new Vector3(0.55f, 0.04f, 0.035f), bar, false);
                health = WorldArt.Shape("Health fill", PrimitiveType.Cube, barBack.transform, new Vector3(0, 0, -0.1f), Vector3.one, WorldArt.Mat(WorldArt.Hex("e87570"), 0, 0.4f), false).transform;
            }
        }

        private bool invaderMotion;
        private float invaderTime;
        private LiraHeadPoseCorrection invaderHeadPose;
        public bool struggling;
        private Vector3 invaderWalkPosition;
        /// <summary>
        /// The first call switches into invader mode for good, since only this method ever sets the
        /// flag. It disables the visual components except FangClawVisual, stops all clips, caches
        /// the head-pose helper next to the Animation, and starts measuring walked distance from
        /// here.
        /// </summary>
        public void SetInvaderMotion(float rate)
        {
            if (!invaderMotion)
            {
                invaderMotion = true;
                if (heroAnimation) heroAnimation.enabled = false;
                if (taireShot) taireShot.enabled = false;
                if (miraThrow) miraThrow.enabled = false;
                if (plagueVisual) plagueVisual.enabled = false;
                if (shotVisual) shotVisual.enabled = false;
                if (animationPlayer)
                {
                    animationPlayer.Stop();
                    invaderHeadPose = animationPlayer.GetComponent<LiraHeadPoseCorrection>();
                }
                invaderWalkPosition = transform.position;
            }
            invaderRate = Mathf.Clamp01(rate);
            // A rate of 0 snaps straight to target and resets the walk start, so LateUpdate sees
            // no distance walked.
            if (invaderRate == 0)
            {
                transform.position = target;
                invaderWalkPosition = transform.position;
            }
        }

        /// <summary>
        /// Takes the smaller of scaled and unscaled time. At timeScale 2 with a 0.016 s frame,
        /// 0.016 is used instead of 0.032, so following never speeds up; it slows with lower time
        /// scales and stops at 0.
        /// </summary>
        private static float FollowDelta =>
            Mathf.Min(Time.deltaTime, Time.unscaledDeltaTime);

        public void Attack(Vector3 to, float interval = 0f, bool launchProjectile = true)
        {
            // Ignored in invader mode, or when a visual has already started an attack this frame,
            // so two calls in one frame trigger only one attack.
            if (invaderMotion || (miraThrow && miraThrow.StartedThisFrame)
                || (plagueVisual && plagueVisual.StartedThisFrame)
                || (heroAnimation && heroAnimation.StartedThisFrame)
                || (taireShot && taireShot.StartedThisFrame)) return;
            // Holds off idle and walk switching for 0.45 s; Swing may replace this window with the
            // real play length.
            attackUntil = Time.time + 0.45f;
            Vector3 f = to - transform.position; f.y = 0;
            // Targets within 0.1 units horizontally (0.01 squared) leave the facing as it is,
            // keeping LookRotation away from a near-zero vector.
            if (f.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(f);
            // Only the first visual present gets the call, in the order Mira, Morr shot, Vespa,
            // hero, Taire, and otherwise the attack clip plays.
            if (miraThrow) miraThrow.Attack(to, interval);
            else if (shotVisual) shotVisual.Attack(to, interval, launchProjectile);
            else if (plagueVisual) plagueVisual.Attack(interval);
            else if (heroAnimation) heroAnimation.Attack(interval);
            else if (taireShot) taireShot.Attack(to, interval, launchProjectile);
            else Play(attack);
        }

        /// <summary>
        /// Compress the actor's existing attack clip into an authored wind-up
        /// interval. This deliberately changes timing only, never the clip's
        /// authored hand/weapon path.
        /// </summary>
        public float Swing(float interval)
        {
            // Returns 0 without playing anything when there is no distinct attack clip.
            if (!animationPlayer || attack == null || attack == idle) return 0f;
            AnimationState state = animationPlayer[attack];
            if (state == null) return 0f;
            float clipDuration = Mathf.Max(0.05f, state.length);
            // Plays the clip in 85% of the interval, but never in less than 0.3 s and never slower
            // than its own speed. For a 1.2 s clip, an interval of 1.0 gives speed about 1.41 and
            // 0.85 s. An interval of 0.2 hits the floor: speed 4 and 0.3 s. A 0.5 s clip with an
            // interval of 2 keeps speed 1.
            state.speed = Mathf.Max(1f, clipDuration / Mathf.Max(0.3f, interval * 0.85f));
            // ClampForever holds the last frame until Update crossfades away after attackUntil.
            state.wrapMode = WrapMode.ClampForever;
            if (!animationPlayer.IsPlaying(attack)) animationPlayer.CrossFade(attack, 0.06f);
            // Rewinds even when the clip is already playing, so repeated swings restart from the
            // start.
            state.time = 0;
            float playDuration = clipDuration / state.speed;
            attackUntil = Time.time + playDuration;
            return playDuration;
        }

        /// <summary>
        /// True only while a distinct attack clip is playing and the window set by Attack or Swing
        /// has not passed.
        /// </summary>
        public bool AttackPlaying => animationPlayer && attack != null && attack != idle
                                      && animationPlayer.IsPlaying(attack) && Time.time <= attackUntil;

        /// <summary>Render a deterministic rest pose.</summary>
        public void PreviewIdle()
        {
            moving = false;
            attackUntil = 0f;
            // The first visual found takes the rest pose and the method returns; clip fallback
            // happens only when there is none.
            if (miraThrow)
            {
                if (miraThrow.character) miraThrow.character.Stop();
                miraThrow.InitializePose();
                return;
            }
            if (shotVisual) { shotVisual.InitializePose(); return; }
            if (plagueVisual) { plagueVisual.SetMoving(false); plagueVisual.InitializePose(); return; }
            if (heroAnimation) { heroAnimation.InitializePose(); return; }
            if (taireShot) { taireShot.InitializePose(); return; }
            if (!animationPlayer || idle == null || animationPlayer[idle] == null) return;
            animationPlayer.Stop();
            animationPlayer.Play(idle);
            AnimationState s = animationPlayer[idle];
            s.wrapMode = WrapMode.Loop;
            s.speed = 1;
            s.time = 0;
            s.weight = 1;
            // Sampling applies the idle pose at once instead of on the next animation update.
            animationPlayer.Sample();
        }

        private void Play(string name)
        {
            // Visual components get only a moving flag, true when walk is requested and is a
            // distinct clip, so an idle fallback never counts as walking.
            if (miraThrow) { miraThrow.SetMoving(name == walk && walk != idle); return; }
            if (taireShot) { taireShot.SetMoving(name == walk && walk != idle); return; }
            if (heroAnimation) { heroAnimation.SetMoving(name == walk && walk != idle); return; }
            if (plagueVisual) { plagueVisual.SetMoving(name == walk && walk != idle); return; }
            if (shotVisual) { shotVisual.SetMoving(name == walk && walk != idle); return; }
            if (animationPlayer == null || name == null) return;
            if (!animationPlayer.IsPlaying(name))
            {
                // The attack plays once and everything else loops; a clip already playing is left
                // alone, so repeated calls do not restart the fade.
                animationPlayer[name].wrapMode = name == attack && attack != idle ? WrapMode.Once : WrapMode.Loop;
                animationPlayer.CrossFade(name, 0.12f);
            }
        }

        private void Update()
        {
            // The gap is measured before moving, so it reflects this frame's starting position.
            Vector3 gap = target - transform.position;
            if (invaderMotion)
            {
                // Nothing moves while paused or when the rate is 0.
                if (invaderRate == 0 || Time.timeScale == 0) return;
                // Lerp by 14 × delta covers about 22% of the remaining distance on a 0.016 s
                // frame, an ease-out that slows near the target.
                transform.position = Vector3.Lerp(transform.position, target, FollowDelta * 14f);
                gap.y = 0;
                if (gap.sqrMagnitude > 0.000001f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(gap), FollowDelta * 10f);
                return;
            }
            // A struggling actor walks toward the target at 0.4 speed whether or not `moving` is
            // set, and attack windows are ignored.
            if (struggling && animationPlayer && walk != null && animationPlayer[walk] != null)
            {
                transform.position = Vector3.Lerp(transform.position, target, FollowDelta * 14f);
                Play(walk);
                animationPlayer[walk].speed = 0.4f;
                return;
            }
            // Puts the walk speed back to normal once struggling ends.
            if (animationPlayer && walk != null && animationPlayer[walk] != null && animationPlayer[walk].speed != 1f)
                animationPlayer[walk].speed = 1f;
            // Within about 0.045 units (0.002 squared) the actor counts as arrived and returns to
            // idle once any attack window has passed.
            if (moving && gap.sqrMagnitude > 0.002f)
            {
                Vector3 old = transform.position;
                transform.position = Vector3.Lerp(transform.position, target, FollowDelta * 14f);
                gap.y = 0;
                // Facing uses only the horizontal part, re-checked after dropping y, so a purely
                // vertical gap does not rotate the actor.
                if (gap.sqrMagnitude > 0.002f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(gap), FollowDelta * 10f);
                if (Time.time > attackUntil) Play(walk);
                if (shotVisual)
                {
                    // The horizontal distance covered this frame is passed to AdvanceWalk.
                    Vector3 walked = transform.position - old;
                    walked.y = 0;
                    shotVisual.AdvanceWalk(walked.magnitude);
                }
            }
            else if (Time.time > attackUntil) Play(idle);
        }

        private void LateUpdate()
        {
            // Runs after the Animation update each frame and drives the frozen walk clip by hand,
            // only in invader mode.
            if (!invaderMotion || !animationPlayer || Time.timeScale == 0) return;
            AnimationState state = animationPlayer[walk];
            if (state == null) return;
            if (shotVisual)
            {
                Vector3 walked = transform.position - invaderWalkPosition;
                walked.y = 0;
                invaderWalkPosition = transform.position;
                if (invaderRate > 0)
                    invaderTime += walked.magnitude
                        / Mathf.Max(0.001f, shotVisual.WorldWalkCycleDistance) * state.length;
            }
            else invaderTime += Time.deltaTime * invaderRate;
            // Restarts walk if it is not playing, for example after the Stop in SetInvaderMotion.
            if (!animationPlayer.IsPlaying(walk)) { animationPlayer.Stop(); animationPlayer.Play(walk); }
            state.wrapMode = WrapMode.ClampForever;
            state.speed = 0;
            // Speed 0 with a manual time keeps the clip where this method puts it; the modulo
            // wraps the accumulated phase into one cycle.
            state.time = invaderTime % Mathf.Max(0.001f, state.length);
            animationPlayer.Sample();
            // The head correction runs after Sample, because sampling rewrites the bones.
            if (invaderHeadPose) invaderHeadPose.ApplySampledPose();
        }
    }
}
