/*
 * Turns the clump list into 3D grass meshes on a background task, installs them on the matching
 * MeshFilters, and darkens or hides painted grass to suit the current graphics level. Each
 * LateUpdate first collects a finished build, then hides tile meshes that lie fully under the
 * Cover panel, then compares the quality level with the hybrid and only-3D thresholds. A level
 * change calls BuildMeshes, which frees meshes no longer needed and starts one task for the
 * missing ones. FinishBuild installs that task's results and calls BuildMeshes again for anything
 * that became needed meanwhile. Painted renderers get a darkened material copy or are disabled,
 * and their original materials are put back before every change.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace BrineTix
{
    // 3D-трава арены 1. Меши пучков собираются в игре из списка пучков, в фоновом потоке, и только на той графике,
    // где они нужны. Нарисованная трава при этом затемняется («гибрид») или скрывается («только 3D»).
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class ArenaGrass3D : MonoBehaviour
    {
        public ArenaGrass3DSettings settings;
        public GameObject hybridWheat;
        public GameObject only3DWheat;
        public GameObject grass;
        public GameObject ultraGrass;

        [Tooltip("Список пучков (Grass3D/Arena 1 grass 3D clumps.bytes, пишет построитель).")]
        public TextAsset clumps;
        [Tooltip("Модели пучков (FBX из Grass3D/Models) в порядке списка пучков.")]
        public Mesh[] sources;

        /// <summary>
        /// Maps each chunk to the MeshFilter of the same-named child under its group object; filled
        /// once, on the first build that wants any 3D grass.
        /// </summary>
        readonly Dictionary<ArenaGrass3DBaker.Chunk, MeshFilter> filters = new Dictionary<ArenaGrass3DBaker.Chunk, MeshFilter>();
        /// <summary>
        /// Meshes this component created and owns; a chunk is present only while its mesh is
        /// installed, and FreeMeshes destroys them.
        /// </summary>
        readonly Dictionary<ArenaGrass3DBaker.Chunk, Mesh> built = new Dictionary<ArenaGrass3DBaker.Chunk, Mesh>();
        /// <summary>
        /// Painted renderers currently darkened or hidden; emptied whenever SetPainted returns to
        /// the normal state.
        /// </summary>
        readonly List<Renderer> patches = new List<Renderer>();
        /// <summary>
        /// Material each renderer had before a dark copy replaced it, so the next SetPainted can
        /// put it back.
        /// </summary>
        readonly Dictionary<Renderer, Material> original = new Dictionary<Renderer, Material>();
        /// <summary>
        /// One darkened copy per source material, shared by every renderer using it; destroyed when
        /// the tint changes.
        /// </summary>
        readonly Dictionary<Material, Material> darkCopies = new Dictionary<Material, Material>();
        readonly Vector3[] coverCorners = new Vector3[4];
        List<ArenaGrass3DBaker.Chunk> chunks;
        ArenaGrass3DBaker.Source[] bakeSources;
        ArenaEnvironment environment;
        /// <summary>
        /// Frame counter for retrying FindPatches every 30 frames while painted patches are wanted
        /// but none were found.
        /// </summary>
        int recheck;
        /// <summary>
        /// Quality level last acted on; -1 makes the next LateUpdate treat the level as changed.
        /// </summary>
        int appliedLevel = -1;
        Painted applied;
        Color appliedTint;

        // Панель интерфейса, под которой тайлы травы можно не рисовать
        public static RectTransform Cover;

        /// <summary>
        /// Background build in flight, at most one at a time; its result list lines up index by
        /// index with pendingChunks.
        /// </summary>
        Task<List<ArenaGrass3DBaker.Prepared>> pending;
        List<ArenaGrass3DBaker.Chunk> pendingChunks;
        Stopwatch pendingWatch;
        /// <summary>
        /// Modes from the latest BuildMeshes call, read by Needed; LateUpdate's locals of the same
        /// names shadow these fields.
        /// </summary>
        bool wantHybrid;
        bool wantOnly3D;
        /// <summary>
        /// Written by the worker thread and read on the main thread only after the task has
        /// completed.
        /// </summary>
        volatile float workerMs;

        enum Painted
        {
            Normal,
            Dark,
            Hidden,
        }

        public static float LastBuildMs { get; private set; }
        public static int LastBuildChunks { get; private set; }
        /// <summary>
        /// True from starting a build until FinishBuild collects it or OnDestroy runs; static, so
        /// all instances share it.
        /// </summary>
        public static bool Pending { get; private set; }
        public static float LastPrepareMs { get; private set; }
        public static float LastCreateMs { get; private set; }
        public static float LastReadMs { get; private set; }

        void OnEnable()
        {
            environment = GetComponentInParent<ArenaEnvironment>();
            appliedLevel = -1;
        }

        void OnDisable()
        {
            SetPainted(Painted.Normal);
            appliedLevel = -1;
        }

        void OnDestroy()
        {
            // Detaches and destroys every owned mesh; a running task is left to finish and its
            // result is never collected.
            FreeMeshes(_ => true);
            if (pending != null) Pending = false;
            foreach (var copy in darkCopies.Values)
                if (copy) DestroyImmediate(copy);
            darkCopies.Clear();
        }

        public static int CoveredTiles { get; private set; }
        public static int Tiles { get; private set; }

        /// <summary>
        /// Runs only in play mode once some mesh is built; when Cover is missing or inactive or
        /// there is no main camera, every tile is shown again.
        /// </summary>
        void UpdateCover()
        {
            if (!Application.isPlaying || built.Count == 0) return;

            var camera = Camera.main;
            bool open = Cover && Cover.gameObject.activeInHierarchy && camera;
            var rect = new Rect();
            if (open)
            {
                var canvas = Cover.GetComponentInParent<Canvas>();
                canvas = canvas ? canvas.rootCanvas : null;
                // Overlay canvases map with a null camera, since their world corners are already
                // screen points; other render modes go through the canvas camera.
                var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Cover.GetWorldCorners(coverCorners);
                var a = RectTransformUtility.WorldToScreenPoint(cam, coverCorners[0]);
                var b = RectTransformUtility.WorldToScreenPoint(cam, coverCorners[2]);
                // Shrinks the panel by 16 reference pixels per side, scaled by the canvas; a 200
                // by 100 pixel panel at scale 1 becomes a 168 by 68 rectangle.
                float pad = 16f * (canvas ? canvas.scaleFactor : 1f);
                rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x) + pad, Mathf.Min(a.y, b.y) + pad, Mathf.Max(a.x, b.x) - pad, Mathf.Max(a.y, b.y) - pad);
            }

            int covered = 0, total = 0;
            foreach (var filter in filters)
            {
                var mesh = filter.Value;
                // Only chunks whose name contains " tile " with surrounding spaces take part; all
                // other meshes are left as they are.
                if (!mesh || !mesh.sharedMesh || filter.Key.name.IndexOf(" tile ", System.StringComparison.Ordinal) < 0) continue;
                var r = mesh.GetComponent<Renderer>();
                if (!r) continue;
                total++;
                // Inactive tiles are never hidden, and a tile comes back as soon as one frame's
                // test fails.
                bool hide = open && r.gameObject.activeInHierarchy && Under(camera, r.bounds, rect);
                if (r.forceRenderingOff != hide) r.forceRenderingOff = hide;
                if (hide) covered++;
            }
            Tiles = total;
            CoveredTiles = covered;
        }

        /// <summary>
        /// True only if all eight corners of the slightly grown bounds are in front of the camera
        /// and inside rect, so a tile reaching past the panel stays drawn.
        /// </summary>
        static bool Under(Camera camera, Bounds bounds, Rect rect)
        {
            bounds.Expand(new Vector3(0.15f, 0.1f, 0.15f));
            var c = bounds.center;
            var e = bounds.extents;
            for (int i = 0; i < 8; i++) // все восемь углов рамки должны попасть под панель
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 gives (+x, -y, +z).
                var p = camera.WorldToScreenPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                // A screen z at or below zero means the corner is behind the camera, where its x
                // and y cannot be trusted.
                if (p.z <= 0f || !rect.Contains(new Vector2(p.x, p.y))) return false;
            }
            return true;
        }

        void LateUpdate()
        {
            // Collecting a finished build first lets the cover test and level check see its meshes
            // in the same frame.
            FinishBuild();
            UpdateCover();
            // Without an environment, play mode uses the global level and the editor uses 2.
            int quality = environment ? environment.quality : (Application.isPlaying ? GraphicsQuality.Level : 2);
            int hybrid = settings ? settings.hybridLevel : 2;
            int only3D = settings ? settings.only3DLevel : 3;
            // With the default thresholds 2 and 3: level 1 keeps painted grass normal, level 2
            // darkens it, level 3 or more hides it; only-3D wins when both thresholds are met.
            bool wantOnly3D = quality >= only3D;
            bool wantHybrid = quality >= hybrid && !wantOnly3D;
            var want = wantOnly3D ? Painted.Hidden : wantHybrid ? Painted.Dark : Painted.Normal;
            var tint = settings ? settings.hybridPaintedTint : Color.white;
            // The counter advances only while painted patches are wanted; every 30th such frame
            // with none found, the search is redone.
            bool retry = want != Painted.Normal && ++recheck % 30 == 0 && patches.Count == 0;
            bool changed = quality != appliedLevel;

            // Nothing to do unless the level, wanted painted state or tint changed, or a retry is
            // due.
            if (!changed && want == applied && tint == appliedTint && !retry) return;

            if (changed)
                BuildMeshes(wantHybrid, wantOnly3D);
            appliedLevel = quality;

            if (hybridWheat) hybridWheat.SetActive(wantHybrid);
            if (only3DWheat) only3DWheat.SetActive(wantOnly3D);
            // The grass group is switched on at every level; which of its meshes exist is decided
            // by Needed.
            if (grass && !grass.activeSelf) grass.SetActive(true);
            if (ultraGrass) ultraGrass.SetActive(wantOnly3D);

            // Existing dark copies carry the old tint, so they are destroyed and SetPainted
            // rebuilds them.
            if (tint != appliedTint)
            {
                foreach (var copy in darkCopies.Values) if (copy) DestroyImmediate(copy);
                darkCopies.Clear();
            }
            // Restoring first puts back original materials and clears the patch list, so
            // FindPatches starts from the plain state.
            SetPainted(Painted.Normal);
            appliedTint = tint;
            if (want != Painted.Normal)
            {
                FindPatches();
                SetPainted(want);
            }
        }

        /// <summary>
        /// Grass is needed in both modes, HybridWheat only in hybrid, and any other group only in
        /// only-3D.
        /// </summary>
        bool Needed(int group)
        {
            switch (group)
            {
                case ArenaGrass3DBaker.Grass:
                    return wantHybrid || wantOnly3D;
                case ArenaGrass3DBaker.HybridWheat:
                    return wantHybrid;
            }
            return wantOnly3D;
        }

        /// <summary>
        /// Does nothing outside play mode or without clumps and sources, and reads the clump list
        /// only on the first call that wants some 3D grass.
        /// </summary>
        void BuildMeshes(bool hybrid, bool only3D)
        {
            if (!Application.isPlaying || !clumps || sources == null) return;
            wantHybrid = hybrid;
            wantOnly3D = only3D;
            var watch = Stopwatch.StartNew();
            if (chunks == null)
            {
                if (!hybrid && !only3D) return;
                Matrix4x4[] matrices;
                chunks = ArenaGrass3DBaker.Read(clumps.bytes, out matrices);
                bakeSources = new ArenaGrass3DBaker.Source[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                    bakeSources[i] = ArenaGrass3DBaker.Source.From(sources[i], matrices[i]);
                // Order matches group numbers 0 to 3, so chunk.group indexes it directly; chunks
                // without a matching child get no filter and are never built.
                var groups = new[] { hybridWheat, only3DWheat, grass, ultraGrass };
                foreach (var chunk in chunks)
                {
                    var child = groups[chunk.group] ? groups[chunk.group].transform.Find(chunk.name) : null;
                    if (child) filters[chunk] = child.GetComponent<MeshFilter>();
                }
            }

            FreeMeshes(c => !Needed(c.group));
            if (pending != null) return; // недостающее достроит FinishBuild

            var todo = chunks.FindAll(c => Needed(c.group) && !built.ContainsKey(c) && filters.TryGetValue(c, out var f) && f);
            if (todo.Count == 0) return;

            // Mul inside Prepare reads the gamma table, so the table is built here on the main
            // thread before the worker starts.
            ArenaGrass3DBaker.Init();
            var src = bakeSources;
            pendingChunks = todo;
            pendingWatch = watch;
            Pending = true;
            // Covers this call only, including the file read on the first call.
            LastReadMs = (float)watch.Elapsed.TotalMilliseconds;
            pending = Task.Run(() =>
            {
                var worker = Stopwatch.StartNew();
                var result = todo.ConvertAll(c => ArenaGrass3DBaker.Prepare(c, src));
                workerMs = (float)worker.Elapsed.TotalMilliseconds;
                return result;
            });
        }

        /// <summary>
        /// Polled each frame; a faulted task is logged and its chunks stay unbuilt until a later
        /// level change calls BuildMeshes.
        /// </summary>
        void FinishBuild()
        {
            if (pending == null || !pending.IsCompleted) return;
            var task = pending;
            var todo = pendingChunks;
            pending = null;
            pendingChunks = null;
            LastPrepareMs = workerMs;
            if (task.IsFaulted)
            {
                UnityEngine.Debug.LogException(task.Exception);
                Pending = false;
                return;
            }

            var watch = Stopwatch.StartNew();
            int count = 0;
            for (int i = 0; i < todo.Count; i++)
            {
                var chunk = todo[i];
                // Rechecked because the level may have changed while the worker ran; a chunk no
                // longer needed or already built is skipped and its prepared data dropped.
                if (Needed(chunk.group) && !built.ContainsKey(chunk) && filters.TryGetValue(chunk, out var filter) && filter)
                {
                    var prepared = task.Result[i];
                    // Vertices are stored relative to origin, so the child is moved there to put
                    // the grass back in place.
                    filter.transform.localPosition = prepared.origin;
                    var mesh = ArenaGrass3DBaker.Create(prepared);
                    filter.sharedMesh = mesh;
                    built[chunk] = mesh;
                    count++;
                }
            }
            LastCreateMs = (float)watch.Elapsed.TotalMilliseconds;
            LastBuildMs = LastReadMs + LastPrepareMs + LastCreateMs;
            LastBuildChunks = count;
            Pending = false;
            // Starts a task for chunks that became needed while this one ran; returns at once if
            // none are left.
            BuildMeshes(wantHybrid, wantOnly3D);
        }

        /// <summary>
        /// Keys are gathered first because removing from built while enumerating it would throw;
        /// each mesh is detached from its filter before it is destroyed.
        /// </summary>
        void FreeMeshes(System.Func<ArenaGrass3DBaker.Chunk, bool> which)
        {
            var free = new List<ArenaGrass3DBaker.Chunk>();
            foreach (var pair in built)
                if (which(pair.Key)) free.Add(pair.Key);
            foreach (var chunk in free)
            {
                if (filters.TryGetValue(chunk, out var filter) && filter) filter.sharedMesh = null;
                if (built[chunk]) Destroy(built[chunk]);
                built.Remove(chunk);
            }
        }

        /// <summary>
        /// Looks for a "Painted decor" sibling of the environment and gathers renderers, inactive
        /// ones included, under each child whose name starts with the prefix; if nothing is found
        /// the list stays empty and LateUpdate retries later.
        /// </summary>
        void FindPatches()
        {
            patches.Clear();
            var decor = environment && environment.transform.parent ? environment.transform.parent.Find("Painted decor") : null;
            if (!decor) return;
            string prefix = "Painted decor • " + (settings ? settings.hiddenPaintedPrefix : "autumn grass");
            foreach (Transform child in decor)
                if (child.name.StartsWith(prefix))
                    patches.AddRange(child.GetComponentsInChildren<Renderer>(true));
        }

        /// <summary>
        /// Each renderer first gets back any original material so states never stack, then is
        /// disabled for Hidden and enabled otherwise.
        /// </summary>
        void SetPainted(Painted state)
        {
            foreach (var r in patches)
            {
                if (!r) continue;
                if (original.TryGetValue(r, out var material))
                {
                    r.sharedMaterial = material;
                    original.Remove(r);
                }
                r.enabled = state != Painted.Hidden;
                // Dark copies multiply _Tint by appliedTint with alpha forced to 1, so the tint's
                // alpha is kept.
                if (state == Painted.Dark && r.sharedMaterial)
                {
                    var source = r.sharedMaterial;
                    if (!darkCopies.TryGetValue(source, out var dark) || !dark)
                    {
                        dark = new Material(source) { name = source.name + " (hybrid shade)", hideFlags = HideFlags.DontSave };
                        if (dark.HasProperty("_Tint"))
                            dark.SetColor("_Tint", source.GetColor("_Tint") * new Color(appliedTint.r, appliedTint.g, appliedTint.b, 1f));
                        darkCopies[source] = dark;
                    }
                    original[r] = source;
                    r.sharedMaterial = dark;
                }
            }
            applied = state;
            // Normal forgets the patches, so darkening again needs a fresh FindPatches.
            if (state == Painted.Normal) patches.Clear();
        }
    }
}
