/*
 * Keeps a painted stream in step with the graphics level. Each LateUpdate publishes the stream
 * clock to shaders. When the level changes or the reed objects are gone, Apply swaps the water and
 * lily materials and, if wind sway turned on or off, rebuilds the reeds. BuildReeds discards the
 * old run-time hierarchy, builds one painted pile per reed under a DontSave child, and collects
 * glow quads for the inclined and top views through AddGlows; GlowRenderer turns each list into
 * one mesh behind a disabled renderer. Before each camera renders, BeforeCamera enables only the
 * glow set matching that camera's view, and only while glowOn is set.
 */
using System.Collections.Generic;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    /// <summary>
    /// Нарисованный ручей: вода и русло — один меш, материал которого выбирается по уровню графики.
    /// Кувшинки покачиваются с уровня <see cref="animationLevel"/>. Камыши — нарисованные кучи наклонного
    /// и верхнего видов (<see cref="PaintedPile"/>). Мягкие ореолы у светящихся бутонов — аддитивные квадраты,
    /// собранные в run time из координат бутонов; показывается набор, подходящий к виду камеры.
    /// Ниже уровня <see cref="glowLevel"/> ореолы не видны.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class ArenaStream : MonoBehaviour
    {
        [Tooltip("Доска (набор плит) не кладёт плиты и насыпь на клетки этой декорации: русло лежит ниже плит.")]
        public bool replacesBoardCells = true;

        [Header("Вода и русло (один непрозрачный меш)")]
        public MeshRenderer water;
        /// <summary>
        /// Indexed by the level clamped to the array bounds, so with three entries level 3 uses the
        /// last material; a null entry leaves the current material in place.
        /// </summary>
        [Tooltip("Материалы по уровням: 0 «Низкое», 1 «Среднее», 2 «Высокое» и «Ультра».")]
        public Material[] waterLevels = new Material[3];

        [Header("Кувшинки")]
        public MeshRenderer lilies;
        [Tooltip("Неподвижные кувшинки («Низкое», «Среднее»).")]
        public Material liliesStill;
        [Tooltip("Покачивающиеся кувшинки (с уровня animationLevel).")]
        public Material liliesBobbing;
        /// <summary>
        /// Crossing this threshold in either direction also forces a reed rebuild in Apply, because
        /// the piles are built with or without sway.
        /// </summary>
        [Tooltip("С какого уровня кувшинки покачиваются и камыши качаются ветром (2 — «Высокое»).")]
        [Range(0, 3)]
        public int animationLevel = 2;

        [Header("Камыши (нарисованные кучи)")]
        public Reed[] reeds = System.Array.Empty<Reed>();
        [Tooltip("Мягкие голубые ореолы у светящихся бутонов камышей (аддитивные квадраты, шейдер Arena Stream Glow).")]
        public Material glowMaterial;
        /// <summary>
        /// Only decides glowOn in Apply; the glow objects are built regardless of this level, and
        /// BeforeCamera just keeps them disabled below it.
        /// </summary>
        [Tooltip("С какого уровня видны ореолы (1 — «Среднее»). Ниже светятся только осветлённые бутоны картинки.")]
        [Range(0, 3)]
        public int glowLevel = 1;

        /// <summary>
        /// Если не меньше нуля — используется вместо уровня качества из <see cref="ArenaEnvironment"/>.
        /// </summary>
        public static int LevelOverride = -1;

        /// <summary>Если задано — время течения вместо часов игры.</summary>
        public static float? ClockOverride;

        /// <summary>
        /// Resolves the level in priority order: the static override, then the quality of a scene
        /// ArenaEnvironment found once and cached, then GraphicsQuality.Level in play mode or 2 in
        /// edit mode.
        /// </summary>
        public int Level
        {
            get
            {
                if (LevelOverride >= 0) return LevelOverride;
                // The search runs only while nothing is cached; a destroyed environment compares
                // false and triggers a new search.
                if (!environment) environment = FindAnyObjectByType<ArenaEnvironment>();
                if (!environment) return Application.isPlaying ? GraphicsQuality.Level : 2;
                return environment.quality;
            }
        }

        /// <summary>
        /// Static, so every ArenaStream shares one cached environment.
        /// </summary>
        private static ArenaEnvironment environment;
        /// <summary>
        /// Last level applied; -1 means nothing applied yet, which makes LateUpdate call Apply and
        /// makes Apply rebuild the reeds.
        /// </summary>
        private int applied = -1;
        /// <summary>
        /// Root of the run-time reed hierarchy; if it is missing while reeds are configured,
        /// LateUpdate reapplies and Apply rebuilds.
        /// </summary>
        private Transform reedRoot;
        private readonly List<Mesh> glowMeshes = new List<Mesh>();
        private MeshRenderer glowInclined;
        private MeshRenderer glowTop;
        /// <summary>
        /// Set by Apply and read by BeforeCamera for every camera.
        /// </summary>
        private bool glowOn;
        public static readonly int ClockId = Shader.PropertyToID("_RgStreamTime");

        /// <summary>
        /// Resetting applied forces the next LateUpdate to reapply; the camera callback is added
        /// here and removed in OnDisable, so each enable adds exactly one handler.
        /// </summary>
        private void OnEnable()
        {
            applied = -1;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        private void OnDisable()
        {
            applied = -1;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        }

        private void OnDestroy()
        {
            // Glow meshes are created in code with DontSave and must be destroyed here and on each
            // rebuild (ClearReeds). In edit mode only DestroyImmediate is allowed.
            foreach (var mesh in glowMeshes)
            {
                if (!mesh) continue;
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
            glowMeshes.Clear();
        }

        /// <summary>
        /// Ореолы собраны в два объекта: для наклонного вида и для верхнего; показывается тот,
        /// который подходит к рисующейся камере.
        /// </summary>
        private void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // Skips a destroyed component and preview and reflection cameras, so those keep the
            // glow state set for the last other camera.
            if (!this || camera.cameraType == CameraType.Preview || camera.cameraType == CameraType.Reflection) return;
            bool top = PaintedPile.IsTopView(camera);
            if (glowInclined) glowInclined.enabled = glowOn && !top;
            if (glowTop) glowTop.enabled = glowOn && top;
        }

        private void LateUpdate()
        {
            // ClockOverride wins; otherwise play mode uses scaled game time and edit mode real
            // time since startup, so the value keeps advancing in the editor.
            Shader.SetGlobalFloat(ClockId, ClockOverride ?? (Application.isPlaying ? Time.time : Time.realtimeSinceStartup));
            var level = Level;
            if (level != applied || (!(bool)reedRoot && reeds.Length > 0)) Apply(level);
        }

        public void Apply(int level)
        {
            // Rebuild when nothing was applied yet, when the sway state differs from the last
            // applied one, or when the root is gone. Example: with animationLevel 2, going from
            // level 3 to 2 keeps sway on and skips the rebuild, while 2 to 1 turns it off and
            // rebuilds.
            var sway = level >= animationLevel;
            var rebuild = applied < 0 || (applied >= animationLevel) != sway || !reedRoot;
            // Stored only after rebuild is computed, since that comparison needs the previous
            // value.
            applied = level;
            glowOn = level >= glowLevel;
            if (water && waterLevels != null && waterLevels.Length > 0)
            {
                var m = waterLevels[Mathf.Clamp(level, 0, waterLevels.Length - 1)];
                // Assigned only when different, so repeated Apply calls leave the renderer
                // untouched.
                if (m && water.sharedMaterial != m) water.sharedMaterial = m;
            }
            if (lilies)
            {
                // Lilies follow the same animationLevel threshold as reed sway.
                var mat = sway ? liliesBobbing : liliesStill;
                if (mat && lilies.sharedMaterial != mat) lilies.sharedMaterial = mat;
            }
            if (rebuild) BuildReeds(sway);
        }

        private void BuildReeds(bool sway)
        {
            // Old reeds and their glow meshes go first, so a rebuild never stacks hierarchies.
            ClearReeds();
            // Nothing is built without reeds or outside a valid scene; reedRoot then stays null.
            if (reeds == null || reeds.Length == 0 || !gameObject.scene.IsValid()) return;
            // DontSave keeps the generated objects out of saved scenes.
            var root = new GameObject("Stream reeds (run time)") { hideFlags = HideFlags.DontSave };
            var incBlooms = new List<(Vector3 center, Vector3 right, Vector3 up, float hue)>();
            var topBlooms = new List<(Vector3 center, Vector3 right, Vector3 up, float hue)>();
            reedRoot = root.transform;
            reedRoot.SetParent(transform, false);
            foreach (var reed in reeds)
            {
                // Reeds without an inclined texture are skipped entirely, glows included.
                if (reed == null || reed.inclined == null || !reed.inclined.texture) continue;
                var inclined = reed.inclined.Copy();
                // Below animationLevel sway is zeroed, so the piles stay still.
                inclined.sway = sway ? reed.sway : 0f;
                PaintedPileView top = null;
                if (reed.top != null && reed.top.texture)
                {
                    top = reed.top.Copy();
                    top.sway = sway ? reed.sway : 0f;
                }
                // Reed position is x along and y across the stream in local space; it becomes a
                // world-space centre at base height.
                var center = transform.TransformPoint(new Vector3(reed.position.x, reed.baseY, reed.position.y));
                float hx = reed.size.x * 0.5f, hz = reed.size.y * 0.5f;
                // The pile rectangle is laid out in world X and Z, half the size on each side of
                // the centre; size (0.6, 0.3) gives a 0.6 by 0.3 m rect.
                var pile = PaintedPile.BuildRect(reedRoot.transform, "Reeds • " + reed.name,
                    center.x - hx, center.x + hx, center.z - hz, center.z + hz, center.y,
                    inclined, top, false, null, null);
                pile.gameObject.hideFlags = HideFlags.DontSave;
                AddGlows(reed, center, incBlooms, topBlooms);
            }
            // Without a glow material no glow objects are made and the collected lists are
            // dropped.
            if (glowMaterial)
            {
                glowInclined = GlowRenderer("Reed glow inclined", incBlooms);
                glowTop = GlowRenderer("Reed glow top", topBlooms);
            }
        }

        /// <summary>
        /// Ореолы наклонного вида лежат в наклонной плоскости картинки, ореолы верхнего вида — горизонтально
        /// над пучком.
        /// </summary>
        private void AddGlows(Reed r, Vector3 c, List<(Vector3 center, Vector3 right, Vector3 up, float hue)> inc,
            List<(Vector3 center, Vector3 right, Vector3 up, float hue)> top)
        {
            const float angle = 0.7853982f; // 45°
            float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
            // The picture plane is tilted 45 degrees: up rises while leaning toward +Z, forward
            // points down and deeper into +Z; both are unit length.
            var up = new Vector3(0f, cos, sin);     // плоскость картинки: вертикаль
            var forward = new Vector3(0f, -sin, cos); // плоскость картинки: глубина
            float width = r.size.x, halfZ = r.size.y * 0.5f;
            var view = r.inclined;
            // Picture width is rect width times widthScale, never below 1% of it; height follows
            // the texture's height-to-width ratio and heightScale, where a non-positive
            // heightScale counts as 1.
            float ew = width * Mathf.Max(0.01f, view.widthScale);
            float eh = ew * PaintedTextureAspects.HeightOverWidth(view.texture) * (view.heightScale > 0f ? view.heightScale : 1f);
            // Anchor is the front edge of the rect (−halfZ) moved by the view offset, then shifted
            // 0.05 along −forward, upward and toward −Z, so glows sit just off the picture plane.
            var local = c + new Vector3(view.offset.x, 0f, -halfZ + view.offset.y) - forward * 0.05f;
            // Counts glows across both views so every glow of a reed gets a distinct hue seed.
            int slot = 0;
            foreach (var g in r.glowInclined ?? System.Array.Empty<Vector3>())
            {
                // Mirrored views flip u so the glow follows the flipped picture.
                float u = view.mirror ? 1f - g.x : g.x;
                // Size is 2.2 times the bud's share of picture width, held to 0.05–0.14 m; e.g.
                // g.z 0.05 on a 0.6 m picture gives 0.066 m.
                float size = Mathf.Clamp(g.z * ew * 2.2f, 0.05f, 0.14f);
                // Offsets are measured from the view pivot: u along world X scaled by picture
                // width, v along the tilted up vector scaled by height. The hue seed steps 2.39
                // per slot plus the reed's world X, e.g. slot 2 at x 1.0 gives 5.78.
                inc.Add((local + Vector3.right * ((u - view.pivot.x) * ew)
                            + up * ((g.y - view.pivot.y) * eh),
                    Vector3.right * size, up * size, slot++ * 2.39f + c.x));
            }
            var topView = r.top;
            // Top glows need a top view with a texture; inclined glows are kept either way.
            if (topView == null || !topView.texture) return;
            float tw = width * Mathf.Max(0.01f, topView.widthScale);
            float th = tw * PaintedTextureAspects.HeightOverWidth(topView.texture)
                * (topView.heightScale > 0f ? topView.heightScale : 1f);
            foreach (var g in r.glowTop ?? System.Array.Empty<Vector3>())
            {
                float u = topView.mirror ? 1f - g.x : g.x;
                float size = Mathf.Clamp(g.z * tw * 2.2f, 0.05f, 0.14f); // плоскость горизонтальна — вид сверху
                // Top glows lie flat 0.06 m above the base, centred on the picture middle instead
                // of the pivot, spanning world right and forward.
                top.Add((c + new Vector3(
                        topView.offset.x + (u - 0.5f) * tw,
                        0.06f,
                        topView.offset.y + (g.y - 0.5f) * th),
                    Vector3.right * size, Vector3.forward * size, slot++ * 2.39f + c.x));
            }
        }

        private MeshRenderer GlowRenderer(string name, List<(Vector3 center, Vector3 right, Vector3 up, float hue)> quads)
        {
            // An empty list yields null, so that view has no glow object and BeforeCamera skips
            // it.
            if (quads.Count == 0) return null;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var uvs1 = new List<Vector2>();
            var indices = new List<int>();
            foreach (var quad in quads)
            {
                int start = verts.Count;
                // Quads are converted into reedRoot space because the glow object sits under it
                // with identity local transform.
                var p = reedRoot.InverseTransformPoint(quad.center);
                // Right and up are full edge lengths, so they are halved into extents.
                var ex = reedRoot.InverseTransformVector(quad.right) * 0.5f;
                var ey = reedRoot.InverseTransformVector(quad.up) * 0.5f;
                // Corners run bottom-left, top-left, top-right, bottom-right to match UVs (0,0),
                // (0,1), (1,1), (1,0); triangles 0-1-2 and 0-2-3 cover the quad.
                verts.Add(p - ex - ey);
                verts.Add(p - ex + ey);
                verts.Add(p + ex + ey);
                verts.Add(p + ex - ey);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, 1f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(1f, 0f));
                // UV channel 1 carries the quad's hue seed on all four corners.
                for (int i = 0; i < 4; i++) uvs1.Add(new Vector2(quad.hue, 0f));
                indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uvs1);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            // Tracked so OnDestroy and ClearReeds can free it; destroying the glow object does not
            // destroy its mesh.
            glowMeshes.Add(mesh);
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { hideFlags = HideFlags.DontSave };
            o.transform.SetParent(reedRoot, false);
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = glowMaterial;
            // The glow quads cast and receive no shadows and skip light and reflection probes.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Starts hidden; BeforeCamera sets visibility per camera.
            r.enabled = false;
            return r;
        }

        private void ClearReeds()
        {
            // The glow meshes go with the reeds they lit.
            OnDestroy();
            // A destroyed root compares false; the field is reset to a real null.
            if (!reedRoot)
            {
                reedRoot = null;
                return;
            }
            var go = reedRoot.gameObject;
            // Cleared before destruction so later checks already see no root.
            reedRoot = null;
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        /// <summary>
        /// Пучок камыша ручья: куча из нарисованных картинок наклонного вида и (по желанию) вида сверху.
        /// Координаты — в prefab: x вдоль ручья, z поперёк, y от корня префаба.
        /// </summary>
        [System.Serializable]
        public sealed class Reed
        {
            public string name = "reeds";
            [Tooltip("Середина основания пучка в координатах prefab (x вдоль ручья, z поперёк; 0 — середина ручья), м.")]
            public Vector2 position;
            [Tooltip("Высота основания над корнем prefab, м (корень — 0,10 м над землёй рощи).")]
            public float baseY = -0.06f;
            [Tooltip("Ширина и глубина прямоугольника под пучком, м (ширина — ширина картинки наклонного вида с полями).")]
            public Vector2 size = new(0.6f, 0.3f);
            public PaintedPileView inclined = new();
            public PaintedPileView top = new();
            [Tooltip("Сила покачивания ветром (PaintedPileView.sway) на уровнях с ветром; ниже — 0.")]
            public float sway = 3f;
            [Tooltip("Светящиеся бутоны: точки картинки наклонного вида (u, v от низа, размер — доли картинки).")]
            public Vector3[] glowInclined = System.Array.Empty<Vector3>();
            /// <summary>
            /// Top points are placed around the picture centre, not the view pivot, and their z
            /// sizes against top-view width.
            /// </summary>
            [Tooltip("Те же бутоны на картинке вида сверху.")]
            public Vector3[] glowTop = System.Array.Empty<Vector3>();
        }
    }
}
