/*
 * Keeps a map's surrounding scenery within a quality budget and keeps the play board in view.
 * Prepare collects the occluders and LOD groups under this object, applies the quality-driven prop
 * toggles and marks the state stale; Start calls it if nothing else has. Each LateUpdate then
 * passes the main camera to EvaluateVisibility, which returns early unless the camera matrices,
 * this transform, the hide flag or the quality level changed. When it does run, it forces each LOD
 * group to a level from its screen size and distance, capped by quality. It also lets LOD1
 * renderers borrow LOD0's shadow at medium quality and hides occluders that block the board, all
 * of which OnDisable undoes.
 */
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// The frame shared by a map's terrain, outer boundary, and entrance/exit
    /// tiles.
    /// </summary>
    public sealed class ArenaEnvironment : MonoBehaviour
    {
        public bool replaceDefaultWater = true;
        public bool replaceEndpointMarkers = true;
        [Tooltip("Плавно скрывать только внешние объекты, перекрывающие игровое поле.")]
        public bool hideObstructions = true;
        [Tooltip("Скрываются на «Среднем» и «Низком» уровне (видны на «Высоком» и «Ультра»).")]
        public GameObject[] optionalDetails;
        [Tooltip("Дополнительно скрываются только на «Низком» уровне.")]
        public GameObject[] lowOnlyHidden;
        [Tooltip("Уровень GraphicsQuality: 0 «Низкое», 1 «Среднее», 2 «Высокое», 3 «Ультра» (как «Высокое» для окружения). Меняет только внешнее окружение, не игру и не героев.")]
        [Range(0, 3)] public int quality = 2;
        [Tooltip("Размер защищаемого поля в мировых единицах X/Z. В игре берётся из карты.")]
        public Vector2 boardSize = new Vector2(10f, 10f);
        [Tooltip("В игре брать уровень из настроек игрока (GraphicsQuality.Level).")]
        public bool automaticMobileDetail = true;
        public Transform entranceAnchor;
        public Transform exitAnchor;

        [Header("Map-specific surfaces")]
        public Material boardGrass;
        public Material boardGrassAlternate;
        public Material boardSoil;
        public GameObject boardTree;
        public ArenaBoardStyle boardStyle;
        [Tooltip("Свет и постобработка арены; пусто — общий дневной свет (WorldArt.Lighting).")]
        public ArenaLighting lighting;
        public const string DetailPreference = "arena.environment.detail";

        /// <summary>
        /// Set wherever the last evaluation may be stale; only EvaluateVisibility clears it, after
        /// recomputing.
        /// </summary>
        bool forceRefresh = true;
        ArenaOccluder[] occluders;
        LODGroup[] sceneryLods;
        bool castShadows = true;
        Camera view;
        /// <summary>
        /// Values from the last evaluation; when all match the current ones, EvaluateVisibility
        /// skips its work.
        /// </summary>
        Matrix4x4 lastView, lastProjection, lastTransform;
        bool initialized, previousHide;
        int previousQuality = -1;
        Renderer[][] shadowStandIns;
        UnityEngine.Rendering.ShadowCastingMode[][] standInModes;
        UnityEngine.Rendering.ShadowCastingMode[] standInCast;
        bool[] standInActive;

        /// <summary>True below the standard level (the trimmed "low" profile).</summary>
        public bool lowDetail
        {
            get => quality <= 1;
            // Setting true gives 1 and false gives 2, so clearing the flag on level 3 drops it to
            // 2.
            set => quality = value ? 1 : 2;
        }

        public static void SetDetailPreference(bool reduced)
        {
            // Writes the player setting only; this instance's quality changes through Prepare or
            // SetQuality.
            GraphicsQuality.Set(reduced ? 1 : 2);
        }

        /// <summary>Changes density immediately and refreshes adaptive visibility.</summary>
        public void SetQuality(int level)
        {
            SetQuality(level, GraphicsQuality.ShadowsSetting);
        }

        public void SetQuality(int level, bool shadows)
        {
            // Out-of-range input is clamped, e.g. 5 becomes 3; shadows are always off at level 0.
            quality = Mathf.Clamp(level, 0, 3);
            castShadows = shadows && quality != 0;
            // Before Prepare only the fields change; a first Prepare in play mode with
            // automaticMobileDetail then overwrites them from GraphicsQuality.
            if (initialized)
            {
                ApplyDetail();
                forceRefresh = true;
            }
        }

        public void Prepare()
        {
            if (!initialized && Application.isPlaying && automaticMobileDetail)
            {
                quality = GraphicsQuality.Level;
                castShadows = GraphicsQuality.ShadowsEnabled(quality);
            }
            occluders = GetComponentsInChildren<ArenaOccluder>(true);
            RestoreShadowStandIns();
            sceneryLods = GetComponentsInChildren<LODGroup>(true);
            PrepareShadowStandIns();
            foreach (var occluder in occluders) occluder.Prepare();
            initialized = true;
            ApplyDetail();
            forceRefresh = true;
        }

        void OnEnable() { forceRefresh = true; }
        void Start() { if (!initialized) Prepare(); }

        void LateUpdate()
        {
            if (!view) view = Camera.main;
            if (view) EvaluateVisibility(view);
        }

        /// <summary>Level-owned dressing: «Средний» carries fewer props than «Высокий».</summary>
        void ApplyDetail()
        {
            // Optional details are on only at 2 and 3, e.g. off at 1.
            if (optionalDetails != null)
                foreach (var detail in optionalDetails)
                    if (detail) detail.SetActive(quality >= 2);
            // Objects also listed in optionalDetails are left to the loop above, except that level
            // 0 always turns them off.
            if (lowOnlyHidden != null)
                foreach (var detail in lowOnlyHidden)
                    if (detail && quality == 0) detail.SetActive(false);
                    else if (detail && (optionalDetails == null || System.Array.IndexOf(optionalDetails, detail) < 0)) detail.SetActive(true);
            // Recorded so EvaluateVisibility notices quality written straight to the field or
            // through lowDetail.
            previousQuality = quality;
        }

        /// <summary>Forces scenery LODs and hides occluders that block the board from the given camera.</summary>
        public void EvaluateVisibility(Camera camera, bool force = false)
        {
            if (!initialized) Prepare();
            if (previousQuality != quality)
            {
                ApplyDetail();
                forceRefresh = true;
            }
            var environmentMatrix = transform.localToWorldMatrix;
            if (!force && !forceRefresh && previousHide == hideObstructions &&
                lastView == camera.worldToCameraMatrix && lastProjection == camera.projectionMatrix && lastTransform == environmentMatrix)
                return;
            // After the environment moves, each occluder is shown and prepared again before the
            // new obstruction test.
            if (lastTransform != environmentMatrix)
            {
                foreach (var occluder in occluders) { occluder.SetHidden(false); occluder.Prepare(); }
            }
            lastView = camera.worldToCameraMatrix;
            lastProjection = camera.projectionMatrix;
            lastTransform = environmentMatrix;
            previousHide = hideObstructions;
            forceRefresh = false;

            for (int index = 0; index < sceneryLods.Length; index++)
            {
                var lod = sceneryLods[index];
                if (!lod || !lod.enabled || !lod.gameObject.activeInHierarchy) { SetShadowStandIn(index, false); continue; }
                var local = transform.InverseTransformPoint(lod.transform.position);
                var planar = new Vector2(local.x, local.z).magnitude;
                float scale = Mathf.Max(lod.transform.lossyScale.x, lod.transform.lossyScale.y, lod.transform.lossyScale.z);
                // Object size over the view height at its distance, e.g. size 2, distance 20, 60°
                // field of view: 2 / (2·20·tan 30°) ≈ 0.087, so target 1.
                float projected = lod.size * scale / (camera.orthographic
                    ? camera.orthographicSize * 2f
                    : Mathf.Max(0.1f, Vector3.Distance(camera.transform.position, lod.transform.position)) * 2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
                int target = projected < 0.045f || planar > 24f ? 2 : projected < 0.18f || planar > 14f ? 1 : 0;
                int appliedLevel = target;
                // A level owns how much scenery detail it pays for: «Средний» caps the nearest
                // scenery at one step below «Высокий», «Низкий» two below.
                if (quality <= 1) appliedLevel = Mathf.Max(appliedLevel, 2 - quality);
                // Clamped to the group's last level, so a two-level group at quality 0 shows LOD1
                // rather than an absent LOD2.
                appliedLevel = Mathf.Min(appliedLevel, lod.lodCount - 1);
                lod.ForceLOD(appliedLevel);
                // Only when medium quality alone pushed a near group from LOD0 to LOD1 does LOD1
                // cast LOD0's shadow.
                SetShadowStandIn(index, castShadows && quality == 1 && target == 0 && appliedLevel == 1);
            }

            // The board box spans its footprint plus 0.05 on each side and heights -0.05 to 2.35,
            // e.g. ±5.05 on X and Z for a 10×10 board.
            var boardBounds = new Bounds(transform.TransformPoint(new Vector3(0f, 1.15f, 0f)), Vector3.zero);
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) for (int y = 0; y < 2; y++)
                boardBounds.Encapsulate(transform.TransformPoint(new Vector3(x * (boardSize.x * 0.5f + 0.05f), y == 0 ? -0.05f : 2.35f, z * (boardSize.y * 0.5f + 0.05f))));

            // boardFar is the deepest board corner along the view; occluders must begin in front
            // of it to count.
            ProjectBounds(camera, boardBounds, out var boardRect, out _, out float boardFar);
            foreach (var occluder in occluders)
            {
                ProjectBounds(camera, occluder.WorldBounds, out var occluderRect, out float occluderNear, out float occluderFar);
                // Orthographic views cast a ray along the view direction against the board grown
                // by the occluder's size; perspective views look for an occluder that starts in
                // front of the board and overlaps it on screen.
                bool obstructing;
                if (camera.orthographic)
                {
                    var visibleBoard = boardBounds;
                    visibleBoard.Expand(occluder.WorldBounds.size);
                    obstructing = visibleBoard.IntersectRay(new Ray(occluder.WorldBounds.center, camera.transform.forward));
                }
                else
                {
                    obstructing = occluderNear < boardFar - 0.05f && occluderRect.Overlaps(boardRect);
                }
                // Occluders lying wholly behind the near clip plane are never hidden, whatever the
                // overlap test says.
                occluder.SetHidden(hideObstructions && occluderFar > camera.nearClipPlane && obstructing);
            }
        }

        /// <summary>Finds LOD1 renderers that cast no shadow of their own, so they can carry
        /// LOD0's shadow while the group is forced down to LOD1.</summary>
        void PrepareShadowStandIns()
        {
            int count = sceneryLods.Length;
            shadowStandIns = new Renderer[count][];
            standInModes = new UnityEngine.Rendering.ShadowCastingMode[count][];
            standInCast = new UnityEngine.Rendering.ShadowCastingMode[count];
            standInActive = new bool[count];
            for (int index = 0; index < count; index++)
            {
                var lod = sceneryLods[index];
                var levels = lod ? lod.GetLODs() : null;
                if (levels == null || levels.Length < 2) continue;
                var near = System.Array.Find(levels[0].renderers, r => r && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off);
                if (!near) continue;
                // Renderers shared with LOD0 are excluded because they already keep their own
                // shadow setting.
                var ghosts = System.Array.FindAll(levels[1].renderers, r => r && r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off
                    && System.Array.IndexOf(levels[0].renderers, r) < 0);
                if (ghosts.Length == 0) continue;
                shadowStandIns[index] = ghosts;
                // The borrowed mode comes from the first casting LOD0 renderer found.
                standInCast[index] = near.shadowCastingMode;
                standInModes[index] = System.Array.ConvertAll(ghosts, r => r.shadowCastingMode);
            }
        }

        void SetShadowStandIn(int index, bool on)
        {
            if (shadowStandIns == null || index >= shadowStandIns.Length || shadowStandIns[index] == null || standInActive[index] == on) return;
            standInActive[index] = on;
            var ghosts = shadowStandIns[index];
            for (int g = 0; g < ghosts.Length; g++)
                if (ghosts[g]) ghosts[g].shadowCastingMode = on ? standInCast[index] : standInModes[index][g];
        }

        void RestoreShadowStandIns()
        {
            if (shadowStandIns == null) return;
            for (int index = 0; index < shadowStandIns.Length; index++) SetShadowStandIn(index, false);
        }

        static void ProjectBounds(Camera camera, Bounds bounds, out Rect rect, out float near, out float far)
        {
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            near = float.MaxValue;
            far = float.MinValue;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        // Each of the box's eight corners is converted to viewport x/y with z as
                        // depth along the view.
                        var viewport = camera.WorldToViewportPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                        min = Vector2.Min(min, viewport); max = Vector2.Max(max, viewport);
                        near = Mathf.Min(near, viewport.z); far = Mathf.Max(far, viewport.z);
                    }
            rect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            // A box straddling the near plane projects unreliably in perspective, so its rect is
            // widened to cover the whole screen and overlaps anything.
            if (!camera.orthographic && near <= camera.nearClipPlane && far > camera.nearClipPlane)
                rect = new Rect(-10000f, -10000f, 20000f, 20000f);
        }

        void OnDisable()
        {
            RestoreShadowStandIns();
            if (occluders != null)
                foreach (var occluder in occluders)
                    if (occluder) occluder.SetHidden(false);
            // Ensures the next enable recomputes everything instead of trusting the cached
            // matrices.
            forceRefresh = true;
        }
    }
}
