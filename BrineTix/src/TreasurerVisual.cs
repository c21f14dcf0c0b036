/*
 * Dresses an actor in two stages. Begin adds the component, rebinds each skinned renderer whose
 * bones match by name onto a body mesh loaded once, and fills every material slot with the dress
 * material. The sack, the key ring and the effect meshes are built on the first Show, which also
 * picks a sack mesh for a quarter count clamped to 0–4. After that, LateUpdate redraws the glow,
 * the rim, the coin trail and, on the golden variant, the glints every frame on the component's
 * own clock. Loaded meshes and materials sit in static caches shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Dresses an actor as the treasurer: binds the treasurer body onto the actor's rig, swaps
    /// in the treasurer materials, and hangs a coin sack and a key ring on her bones. A glow and
    /// a rim ring sit under her feet, and coins rise from the sack's mouth and fall back down.
    /// The golden treasurer has a bigger sack, more coins and glints on the sack.
    /// </summary>
    public sealed class TreasurerVisual : MonoBehaviour
    {
        public const float HeightScale = 1.5f;

        static Material dress;
        static Material goldenDress;
        /// <summary>
        /// Caches in a static field; the implicit Unity-object test treats a failed load as absent,
        /// so a missing material is requested again on the next call.
        /// </summary>
        public static Material Dress(bool golden)
        {
            if (golden) return goldenDress ? goldenDress : (goldenDress = Resources.Load<Material>("Materials/TreasurerGolden"));
            return dress ? dress : (dress = Resources.Load<Material>("Materials/Treasurer"));
        }

        ActorView actor;
        Transform sack;
        MeshFilter sackMesh;
        FxMesh glow;
        FxMesh rim;
        FxMesh trail;
        FxMesh glints;
        /// <summary>
        /// Per coin slot: launch point, launch velocity in units per second, and launch time on
        /// clock.
        /// </summary>
        Vector3[] trailFrom;
        Vector3[] trailDrift;
        float[] trailBorn;
        /// <summary>
        /// Advances only while time is running, so the trail and the glints freeze during a pause.
        /// </summary>
        float clock;
        float size;
        /// <summary>
        /// Uniform scale that makes the Sack_0 mesh exactly size tall; it is set once, so the
        /// emptier meshes shown later keep it.
        /// </summary>
        float scale;
        float footprint;
        float soles;

        public bool Golden { get; private set; }
        public int Quarters { get; private set; }

        /// <summary>
        /// Index of the sack mesh now shown; -1 makes the first Show always assign one.
        /// </summary>
        int state = -1;

        static Material sackCloth;
        static Material goldenSackCloth;
        static Material SackCloth(bool golden)
        {
            if (golden) return goldenSackCloth ? goldenSackCloth : (goldenSackCloth = Resources.Load<Material>("Materials/TreasurerSackGolden"));
            return sackCloth ? sackCloth : (sackCloth = Resources.Load<Material>("Materials/TreasurerSack"));
        }

        const int RimPairs = 33;
        const int TrailCoins = 5;
        const int GoldenTrailCoins = 8;
        const int Glints = 4;
        const float TrailSeconds = 0.7f;
        static readonly Color Glow = new Color(1.0f, 0.74f, 0.22f), Violet = new Color(0.62f, 0.26f, 1f), Coin = new Color(1.0f, 0.8f, 0.28f), Glint = new Color(1.0f, 0.78f, 0.3f);

        /// <summary>How full the sack is at each number of quarters.</summary>
        public static readonly float[] Fullness = { 1.000f, 0.845f, 0.700f, 0.510f, 0.510f };
        static readonly int[] CoinsOnTop = { 6, 4, 3, 1, 1 };

        public float SackFullness => Fullness[Mathf.Clamp(Quarters, 0, Fullness.Length - 1)];

        /// <summary>Coins shown in the sack's mouth; none before the sack is built.</summary>
        public int CoinsShown => sack ? CoinsOnTop[Mathf.Clamp(Quarters, 0, CoinsOnTop.Length - 1)] : 0;

        public bool HasSack => sack;

        /// <summary>Name of the sack mesh on show, or empty when there is none.</summary>
        public string SackMesh => sackMesh && sackMesh.sharedMesh ? sackMesh.sharedMesh.name : "";

        static Dictionary<string, Mesh> props;
        /// <summary>
        /// The first call loads every mesh under the props folder into a table keyed by name; a
        /// later mesh with the same name replaces an earlier one, and an unknown name returns null.
        /// </summary>
        static Mesh Prop(string name)
        {
            if (props == null)
            {
                props = new Dictionary<string, Mesh>();
                foreach (var m in Resources.LoadAll<Mesh>("Treasurer/TreasurerProps")) props[m.name] = m;
            }
            return props.TryGetValue(name, out var mesh) ? mesh : null;
        }

        static Mesh bodyMesh;
        static string[] bodyBones;
        static bool bodyLoaded;

        /// <summary>
        /// The flag is set before loading, so a missing prefab or mesh is tried only once and
        /// bodyMesh stays null, which makes Begin skip the rebind; bone names are kept so they can
        /// be matched on each actor's rig.
        /// </summary>
        static void LoadBody()
        {
            if (bodyLoaded) return;
            bodyLoaded = true;
            var go = Resources.Load<GameObject>("Treasurer/GoblinTreasurer");
            var smr = go ? go.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (!smr || !smr.sharedMesh) return;
            bodyMesh = smr.sharedMesh;
            var bones = smr.bones;
            bodyBones = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) bodyBones[i] = bones[i] ? bones[i].name : "";
        }

        /// <summary>Whether the treasurer body mesh was bound onto the actor's rig.</summary>
        public bool OwnBody { get; private set; }

        Transform Bone(string name)
        {
            foreach (var t in actor.body.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>Whether the key ring was attached to her hip.</summary>
        public bool HasKeys { get; private set; }

        /// <summary>
        /// Returns null without an actor or body; otherwise each call adds a new component to the
        /// actor.
        /// </summary>
        public static TreasurerVisual Begin(ActorView actor, bool golden)
        {
            if (!actor || !actor.body) return null;
            var v = actor.gameObject.AddComponent<TreasurerVisual>();
            v.actor = actor;
            v.Golden = golden;
            LoadBody();
            if (bodyMesh)
                foreach (var smr in actor.body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var byName = new Dictionary<string, Transform>();
                    foreach (var t in actor.body.GetComponentsInChildren<Transform>(true))
                        if (!byName.ContainsKey(t.name)) byName[t.name] = t;
                    var bones = new Transform[bodyBones.Length];
                    // A renderer is rebound only when the body has one bind pose per bone and
                    // every bone name exists on the actor's rig; otherwise it keeps its own mesh,
                    // and OwnBody is set if at least one renderer was rebound.
                    bool ok = bodyMesh.bindposes.Length == bodyBones.Length;
                    for (int i = 0; ok && i < bones.Length; i++) ok = byName.TryGetValue(bodyBones[i], out bones[i]);
                    if (ok)
                    {
                        // Restores the renderer's previous local bounds after the mesh swap, so
                        // culling keeps the actor's box rather than the new mesh's.
                        var bounds = smr.localBounds;
                        smr.sharedMesh = bodyMesh;
                        smr.bones = bones;
                        smr.localBounds = bounds;
                        v.OwnBody = true;
                    }
                }
            var mat = Dress(golden);
            // Every slot of every renderer under the body, inactive ones included, gets the same
            // material; if the load failed, the materials are left unchanged.
            if (mat)
                foreach (var r in actor.body.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                    r.sharedMaterials = mats;
                }
            return v;
        }

        void Build()
        {
            float height = Mathf.Max(0.4f, actor.visualHeight);
            // Height never drops below 0.4. A 1.8-high figure gets a 1.152-high plain sack or a
            // golden one of about 1.405, and a Sack_0 mesh 0.5 high then takes scale 2.304.
            size = height * SackShare * (Golden ? GoldenSack : 1);
            var m0 = Prop("Sack_0");
            scale = m0 ? size / Mathf.Max(0.01f, m0.bounds.size.y) : 1;

            var go = new GameObject("Treasurer sack", typeof(MeshFilter), typeof(MeshRenderer));
            var t = go.transform;
            // The sack is placed in the actor's space first, and the later reparent keeps its
            // world position, so it is pinned to the bone without moving.
            t.SetParent(actor.transform, false);
            // At the waist, tilted a little; the golden sack sits lower and further out.
            t.localPosition = new Vector3(0, height * (Golden ? 0.25f : 0.29f), -height * (Golden ? 0.40f : 0.345f));
            t.localRotation = Quaternion.Euler(6, 0, 0);
            t.localScale = Vector3.one * scale;
            sackMesh = go.GetComponent<MeshFilter>();
            go.GetComponent<MeshRenderer>().sharedMaterial = SackCloth(Golden);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            sack = t;
            // Follows the spine bone, or else the bone nearest the sack's middle.
            var spine = Bone("Bone_004") ?? Nearest(t.position + Vector3.up * size * 0.5f);
            if (spine) t.SetParent(spine, true);

            // The key ring hangs from the hip bone.
            var keyMesh = Prop("Keys");
            var hip = Bone("Bone_001");
            if (keyMesh && hip)
            {
                var kt = new GameObject("Treasurer keys", typeof(MeshFilter), typeof(MeshRenderer)).transform;
                kt.SetParent(actor.transform, false);
                kt.GetComponent<MeshFilter>().sharedMesh = keyMesh;
                kt.GetComponent<MeshRenderer>().sharedMaterial = SackCloth(Golden);
                kt.localPosition = new Vector3(-height * 0.105f, height * 0.47f, height * 0.235f);
                kt.localRotation = Quaternion.Euler(-8, 14, 6);
                kt.localScale = Vector3.one * (height * 0.20f / Mathf.Max(0.01f, keyMesh.bounds.size.y));
                kt.SetParent(hip, true);
                HasKeys = true;
            }

            var ex = actor.visualBounds.extents;
            // Radius from the wider horizontal extent, clamped: extents of 0.25 give 0.2375, which
            // is raised to 0.30, while 0.5 gives 0.475.
            footprint = Mathf.Clamp(Mathf.Max(ex.x, ex.z) * 0.95f, 0.30f, 0.80f);
            soles = actor.visualBounds.min.y;
            glow = FxMesh.Quads(UltFx.Object(Golden ? "Golden treasurer glow" : "Treasurer glow", actor.transform), 1);
            rim = FxMesh.Strip(UltFx.Object(Golden ? "Golden treasurer rim" : "Treasurer rim", actor.transform), RimPairs);
            int coins = Golden ? GoldenTrailCoins : TrailCoins;
            trail = FxMesh.Quads(UltFx.Object("Treasurer coin trail", actor.transform), coins);
            trailFrom = new Vector3[coins];
            trailDrift = new Vector3[coins];
            trailBorn = new float[coins];
            for (int i = 0; i < coins; i++)
            {
                // Staggers the launches: five coins get times -0.7, -0.56, -0.42, -0.28 and -0.14.
                // Coin 0 launches on the first frame and the others follow 0.14 seconds apart,
                // because a coin with no launch point stays hidden until its age reaches
                // TrailSeconds.
                trailBorn[i] = TrailSeconds * (i / (float)coins - 1f);
                trail.Hide(i);
            }
            if (Golden) glints = FxMesh.Quads(UltFx.Object("Golden treasurer glints", actor.transform), 12);
        }

        /// <summary>
        /// Compares squared distances over the bones of renderers on active objects, skipping
        /// missing bones; returns null if there are none.
        /// </summary>
        Transform Nearest(Vector3 near)
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (var smr in actor.body.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var b in smr.bones)
                {
                    if (!b) continue;
                    float d = (b.position - near).sqrMagnitude;
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = b;
                    }
                }
            return best;
        }

        /// <summary>
        /// Builds the sack on first use and shows the sack mesh for the given number of quarters.
        /// </summary>
        public void Show(int quarters)
        {
            if (!sack) Build();
            Quarters = Mathf.Clamp(quarters, 0, 4);
            int drawn = Mathf.Min(Quarters, 3); // four quarters reuse the third mesh
            // The mesh changes only when the drawn index changes, and state advances only once a
            // mesh is found, so a missing prop is looked up again on the next call.
            if (drawn != state && sackMesh)
            {
                var mesh = Prop("Sack_" + drawn);
                if (mesh)
                {
                    sackMesh.sharedMesh = mesh;
                    state = drawn;
                }
            }
        }

        /// <summary>Sack height as a share of the figure's height.</summary>
        public const float SackShare = 0.64f;

        /// <summary>Size multiplier of the golden sack.</summary>
        public const float GoldenSack = 1.22f;
        public float SackHeight => size;

        // Top centre of the sack's current mesh, or a point at chest height when there is no sack.
        public Vector3 SackMouth
        {
            get
            {
                var m = sack && sackMesh ? sackMesh.sharedMesh : null;
                // Top centre of the mesh's local bounds, carried into world space through the
                // sack's transform so it follows the bone.
                if (m) return sack.TransformPoint(new Vector3(m.bounds.center.x, m.bounds.max.y, m.bounds.center.z));
                return actor ? actor.transform.position + Vector3.up * actor.visualHeight * 0.6f : transform.position;
            }
        }

        void LateUpdate()
        {
            // Nothing is drawn before the first Show, because the sack and the glow are created
            // there.
            if (!actor || !sack || glow == null) return;
            // Own clock, paused while time is stopped.
            if (Time.timeScale > 0) clock += Time.deltaTime;
            float height = actor.visualHeight;
            var at = actor.transform.position;
            // Floor at the figure's soles, just above the ground.
            var floor = new Vector3(at.x, actor.transform.TransformPoint(new Vector3(0, soles, 0)).y + 0.03f, at.z);
            float breath = 0.85f + 0.15f * Mathf.Sin(clock * 2.6f);
            float radius = footprint * (Golden ? 1.55f : 1.3f);
            glow.Quad(0, floor, Vector3.right * radius * 1.25f, Vector3.forward * radius * 1.25f, UltFx.A(Golden ? Glow : Violet, (Golden ? 0.36f : 0.46f) * breath));
            glow.Apply();

            // The rim is violet for both variants; its alpha ripples in eight waves around the
            // ring, with a factor from 0.8 to 1.0, and the waves drift with the clock.
            rim.Ring(floor, radius, Golden ? 0.085f : 0.075f, RimPairs, u => UltFx.A(Violet, (Golden ? 0.95f : 0.9f) * (0.8f + 0.2f * Mathf.Sin(u * Mathf.PI * 8 + clock * 1.9f))));
            rim.Apply();

            UltFx.Facing(out var right, out var up);
            for (int i = 0; i < trailBorn.Length; i++)
            {
                float age = clock - trailBorn[i];
                // An expired coin relaunches from the current sack mouth; the launch point is
                // captured, so the coin does not follow the sack afterwards.
                if (age >= TrailSeconds)
                {
                    trailBorn[i] = clock;
                    age = 0;
                    trailFrom[i] = SackMouth;
                    // Each coin leaves the mouth with its own drift and then falls under gravity.
                    float a = i * 2.4f + clock * 3.1f;
                    // Horizontal drift is 0.35 of the height in a direction that turns with the
                    // clock, and the upward speed is 0.6 to 1.2 heights per second.
                    trailDrift[i] = new Vector3(Mathf.Cos(a) * 0.35f, 0.9f + 0.3f * Mathf.Sin(a * 1.7f), Mathf.Sin(a) * 0.35f) * height;
                }
                if (age < 0 || trailFrom[i] == Vector3.zero)
                {
                    trail.Hide(i);
                    continue;
                }
                float life = age / TrailSeconds;
                // Ballistic path with downward acceleration 8.4 × height: at height 1.8 and an
                // upward speed of 0.9 heights per second, a coin peaks about 0.11 s after launch
                // and is about 0.36 below the mouth by 0.35 s.
                var p = trailFrom[i] + trailDrift[i] * age + Vector3.down * (height * 4.2f * age * age);
                if (p.y < floor.y + 0.04f) p.y = floor.y + 0.04f;
                float flash = 0.35f + 0.65f * Mathf.Abs(Mathf.Cos(age * 13 + i * 1.3f)); // the coin spinning edge-on to face-on
                float rx = height * (Golden ? 0.05f : 0.042f);
                // Alpha stays full for 60% of the life and then fades linearly, reaching 0.5 at
                // life 0.8; only the width flashes, and the height stays rx.
                trail.Quad(i, ShotDraw.Front(p, 0.15f), right * rx * flash, up * rx, UltFx.A(Coin, life < 0.6f ? 1 : 1 - (life - 0.6f) / 0.4f));
            }
            trail.Apply();

            if (glints != null)
            {
                for (int i = 0; i < Glints; i++)
                {
                    float phase = clock * 0.8f + i / (float)Glints; // staggered phases
                    float life = phase % 1f;
                    // Jumps each time the cycle wraps, so each wink appears at a new spot on the
                    // sack.
                    float local = i * 2.1f + Mathf.Floor(phase) * 1.7f;
                    float wink = Mathf.Sin(life * Mathf.PI);
                    float span = height * 0.03f * wink;
                    var p = ShotDraw.Front(sack.position + Vector3.up * size * (0.2f + 0.6f * Mathf.Abs(Mathf.Sin(local * 1.3f))) + (right * Mathf.Cos(local) + up * Mathf.Sin(local) * 0.3f) * size * 0.36f, size * 0.55f);
                    var c = UltFx.A(Glint, 0.85f * wink);
                    // Each glint is a small square with a horizontal and a vertical streak.
                    glints.Quad(i * 3, p, right * span, up * span, c);
                    glints.Quad(i * 3 + 1, p, right * span * 3.2f, up * span * 0.3f, c);
                    glints.Quad(i * 3 + 2, p, right * span * 0.3f, up * span * 3.2f, c);
                }
                glints.Apply();
            }
        }

        void OnDestroy()
        {
            // Null-conditional because these meshes exist only after Build, and glints only on the
            // golden variant.
            glow?.Release();
            rim?.Release();
            trail?.Release();
            glints?.Release();
        }
    }
}
